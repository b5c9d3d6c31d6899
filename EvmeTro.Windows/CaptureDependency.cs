using System.Security.Cryptography;

namespace EvmeTro.Windows;

/// <summary>Intel's PresentMon console program, downloaded once into EvmeTro's data folder and checked before every use.</summary>
public static class CaptureDependency
{
    const string Url = "https://github.com/GameTechDev/PresentMon/releases/download/v2.3.1/PresentMon-2.3.1-x64.exe";
    const string Sha256 = "364e5d98d4d134bd54dd25c22ed2ca2f4883f8bc3ed6502bee0c151e3436d30c";
    static readonly HttpClient Client = new() { Timeout = TimeSpan.FromMinutes(5) };

    public static string Path => System.IO.Path.Combine(AppPaths.Data, "tools", "PresentMon-2.3.1-x64.exe");

    /// <summary>Downloads to a temporary file, checks its SHA-256 and Intel signature, and only then moves it into place.</summary>
    public static async Task InstallAsync(IProgress<double> percent, CancellationToken token)
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
        var temporary = Path + "." + Guid.NewGuid().ToString("N") + ".download";
        try
        {
            using (var response = await Client.GetAsync(Url, HttpCompletionOption.ResponseHeadersRead, token))
            {
                response.EnsureSuccessStatusCode();
                var total = response.Content.Headers.ContentLength;
                await using var source = await response.Content.ReadAsStreamAsync(token);
                await using var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                var buffer = new byte[81920];
                long done = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, token)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, read), token);
                    done += read;
                    if (total > 0) percent.Report(100.0 * done / total.Value);
                }
            }
            await VerifyAsync(temporary, token);
            File.Move(temporary, Path, overwrite: true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>Throws CryptographicException unless the file is the official 2.3.1 build signed by Intel Corporation.</summary>
    public static async Task VerifyAsync(string path, CancellationToken token)
    {
        await using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            if (!Convert.ToHexStringLower(await SHA256.HashDataAsync(file, token)).Equals(Sha256, StringComparison.Ordinal))
                throw new CryptographicException("PresentMon's SHA-256 does not match Intel's 2.3.1 release. The file was not used.");
        if (SignatureTrust.Organization(path) != "Intel Corporation")
            throw new CryptographicException("PresentMon is not signed by Intel Corporation. The file was not used.");
    }
}
