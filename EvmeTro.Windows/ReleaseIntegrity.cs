/*
 * Verifies the installed release once per process: a signed JSON manifest beside the executable is
 * checked against an RSA public key embedded in the assembly, then every file it lists is hashed
 * and compared with its entry. The lazy value runs Load on the first access to Id or Require, and
 * ExecutionAndPublication lets only one thread run it. A thrown exception is cached and rethrown
 * on every later access. Handles opened for hashing stay in the result with FileShare.Read, so
 * other processes cannot write or delete those files while this process lives.
 */
namespace EvmeTro.Windows;

using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

/// <summary>Verifies the complete release before background workers or mutating operations start.</summary>
public static class ReleaseIntegrity
{
    /// <summary>
    /// Id is the lowercase hex SHA-256 of the raw manifest bytes; Handles exists only to keep the
    /// verified files open.
    /// </summary>
    private sealed record CheckedRelease(string Id, List<FileStream> Handles);

    private static readonly Lazy<CheckedRelease> Release = new(Load, LazyThreadSafetyMode.ExecutionAndPublication);

    /// <summary>The intrinsic identity of the signed manifest verified before launch.</summary>
    public static string Id => Release.Value.Id;

    /// <summary>Holds the verified build until the process has completed every startup preflight.</summary>
    public static void Require() => _ = Release.Value;

    private static CheckedRelease Load()
    {
        // Normalised here so the containment prefix built below compares against the same form
        // GetFullPath gives each entry.
        string directory = Path.GetFullPath(AppContext.BaseDirectory);
        byte[] manifest = File.ReadAllBytes(Path.Combine(directory, "evmetro-release.json"));
        byte[] signature = File.ReadAllBytes(Path.Combine(directory, "evmetro-release.sig"));
        using RSA key = RSA.Create();
        using Stream keyResource = typeof(ReleaseIntegrity).Assembly.GetManifestResourceStream("EvmeTro.LicensePublicKey")
            ?? throw new InvalidDataException("Release verification key missing.");
        using StreamReader reader = new(keyResource);
        key.ImportFromPem(reader.ReadToEnd());
        // The signed message is the fixed prefix followed by the exact manifest bytes, checked
        // before any JSON parsing.
        if (!key.VerifyData(Encoding.UTF8.GetBytes("evmetro-release:v1\n").Concat(manifest).ToArray(), signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
        {
            throw new UnauthorizedAccessException("EvmeTro release verification failed. Download a fresh ZIP from teldadex.lol/downloads.");
        }
        using JsonDocument document = JsonDocument.Parse(manifest);
        JsonElement root = document.RootElement;
        // A missing property throws KeyNotFoundException, and a value of the wrong JSON kind
        // throws InvalidOperationException, instead of reaching this check.
        if (root.GetProperty("schema").GetInt32() != 1 || root.GetProperty("product_id").GetString() != "evmetro")
        {
            throw new InvalidDataException("Wrong EvmeTro release manifest.");
        }
        JsonElement files = root.GetProperty("files");
        // Only presence is checked here; the hashes of these entries are verified in the loop
        // below with the rest.
        foreach (string required in new[] { "EvmeTro.exe", "EvmeTro.dll", "EvmeTro.Windows.dll", "EvmeTro.Core.dll", "EvmeTro.Helper.exe", "EvmeTro.Helper.dll", "EvmeTro.Launcher.exe", "EvmeTro.Launcher.dll" })
        {
            if (!files.TryGetProperty(required, out _))
            {
                throw new InvalidDataException("The release is incomplete. Extract the entire EvmeTro ZIP.");
            }
        }
        List<FileStream> handles = [];
        try
        {
            foreach (JsonProperty property in files.EnumerateObject())
            {
                string path = Path.GetFullPath(Path.Combine(directory, property.Name));
                // The trailing separator keeps a sibling such as "app2" from passing as inside
                // "app", and entries whose ".." segments escape the directory fail the test.
                if (!path.StartsWith(directory + (directory.EndsWith(Path.DirectorySeparatorChar) ? "" : Path.DirectorySeparatorChar.ToString()), StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("Invalid release file path.");
                }
                // Added to the list before hashing, so a mismatching file's handle is still closed
                // by the catch.
                FileStream handle = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                handles.Add(handle);
                // The hash is compared ordinally with the manifest value, so that value must be
                // lowercase hex; a non-string value makes GetString throw.
                if (!string.Equals(Convert.ToHexStringLower(SHA256.HashData(handle)), property.Value.GetString(), StringComparison.Ordinal))
                {
                    throw new UnauthorizedAccessException("A EvmeTro file was changed or damaged. Extract a fresh ZIP from teldadex.lol/downloads. Recovery remains available.");
                }
            }
            return new(Convert.ToHexStringLower(SHA256.HashData(manifest)), handles);
        }
        catch
        {
            // Any failure closes every handle opened so far, then rethrows the original exception.
            foreach (FileStream handle in handles) handle.Dispose();
            throw;
        }
    }
}
