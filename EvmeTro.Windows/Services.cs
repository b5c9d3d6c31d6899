/*
 * Gates AMD trials on a recorded agreement and runs a timed frame capture of one target process.
 * AmdModuleLicense loads the agreement text from an embedded resource and hashes it. It then
 * compares that hash with a JSON receipt on disk, so any change to the text voids earlier
 * acceptance. CaptureService checks the target process name and holds the capture executable open
 * while calling VerifyAsync on it. It then launches the executable with a fixed argument list,
 * writing a timestamped CSV under the data folder. On failure or cancellation it kills the process
 * tree and deletes the partial file.
 */
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Win32;
using EvmeTro.Core;

namespace EvmeTro.Windows;

public static class AmdModuleLicense
{
    public static string Text { get; } = ReadText();
    /// <summary>
    /// Uppercase hex SHA-256 of the UTF-8 text. It must be declared after Text, because static
    /// initializers run in declaration order and Text would otherwise still be null here.
    /// </summary>
    public static string DocumentHash { get; } =
        Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Text)));
    public static string ReceiptPath => Path.Combine(AppPaths.Data, "amd-module-agreement.json");

    /// <summary>
    /// Runs inside a static initializer, so a missing resource surfaces as a
    /// TypeInitializationException on first use of the class.
    /// </summary>
    private static string ReadText()
    {
        using Stream stream = typeof(AmdModuleLicense).Assembly.GetManifestResourceStream(
            "EvmeTro.AmdModuleAgreement") ?? throw new InvalidDataException(
            "The AMD module agreement is missing. Repair the installation.");
        using StreamReader reader = new(stream);
        return reader.ReadToEnd();
    }

    public static bool IsAccepted(string? path = null)
    {
        // Any read or parse failure, including malformed JSON, counts as not accepted rather than
        // propagating.
        try
        {
            var receipt = File.Exists(path ?? ReceiptPath)
                ? System.Text.Json.JsonSerializer.Deserialize<Receipt>(
                    File.ReadAllText(path ?? ReceiptPath), LocalJson.Options)
                : null;
            // A missing file, or JSON that deserializes to null, yields false. A receipt stamped
            // more than one minute ahead of the clock is also rejected.
            return receipt?.DocumentHash == DocumentHash &&
                receipt.AcceptedAt <= DateTimeOffset.UtcNow.AddMinutes(1);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Overwrites any existing receipt with the current hash and UTC time.
    /// </summary>
    public static void Accept(string? path = null)
        => LocalJson.WriteAtomic(path ?? ReceiptPath,
            new Receipt(DocumentHash, DateTimeOffset.UtcNow));

    public static void RequireAcceptance()
    {
        if (!IsAccepted())
            throw new InvalidOperationException("Read and accept the AMD module agreement in the Overclock " +
                "page before starting an AMD trial.");
    }

    private sealed record Receipt(
        string DocumentHash, DateTimeOffset AcceptedAt);
}

public sealed class CaptureService
{
    public static System.Diagnostics.ProcessStartInfo StartInfo(
        int pid, int duration, int warmup, bool stdout, string? output = null)
    {
        // Bounds are inclusive: duration 20 and warmup 0 pass, while duration 19 throws. The
        // exception names duration even when warmup or pid caused it.
        if (duration is < 20 or > 600 || warmup is < 0 or > 300 || pid <= 0)
            throw new ArgumentOutOfRangeException(
                nameof(duration), "Capture must be 20–600 s, warmup 0–300 s, with a valid process ID.");
        System.Diagnostics.ProcessStartInfo info = new(
            CaptureDependency.Path)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = stdout,
            RedirectStandardError = true
        };
        // Each call gets a fresh 32-hex-digit session name, so repeated captures never reuse one.
        string[] args =
        [
            "--process_id", pid.ToString(),
            "--timed", duration.ToString(),
            "--delay", warmup.ToString(),
            "--terminate_after_timed",
            "--terminate_on_proc_exit", "--no_console_stats",
            "--session_name", $"EvmeTro-{Guid.NewGuid():N}",
            "--track_frame_type"
        ];
        foreach (string argument in args) info.ArgumentList.Add(argument);
        // With stdout true, output is ignored. Otherwise a null output throws before anything
        // starts.
        if (stdout) info.ArgumentList.Add("--output_stdout");
        else
        {
            info.ArgumentList.Add("--output_file");
            info.ArgumentList.Add(output ?? throw new ArgumentNullException(nameof(output)));
        }
        return info;
    }

    public static void ValidateTarget(int pid)
    {
        using var process = System.Diagnostics.Process.GetProcessById(pid);
        if (!process.ProcessName.Equals(
                FortniteProvider.ShippingProcess, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Capture supports the Fortnite shipping process only in this release.");
    }

    public async Task<string> CaptureAsync(int pid, int seconds, int warmup,
        CancellationToken token)
    {
        ValidateTarget(pid);
        // The read-only handle with FileShare.Read blocks other writers and deletion of the
        // executable while it is verified and launched.
        await using var verifiedExecutable = new FileStream(
            CaptureDependency.Path, FileMode.Open, FileAccess.Read, FileShare.Read);
        await CaptureDependency.VerifyAsync(CaptureDependency.Path, token);
        string directory = Path.Combine(AppPaths.Data, "captures");
        Directory.CreateDirectory(directory);
        string path = Path.Combine(directory,
            $"capture-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.csv");
        using var process = System.Diagnostics.Process.Start(
            StartInfo(pid, seconds, warmup, false, path)) ?? throw new IOException("PresentMon did not start.");
        try
        {
            // Stderr is drained concurrently so the child cannot stall on a full pipe before
            // exiting.
            var errorTask = process.StandardError.ReadToEndAsync(token);
            // InvalidOperationException is swallowed because the process may already be gone when
            // cancellation fires.
            using var cancellation = token.Register(() =>
            {
                try { if (!process.HasExited) process.Kill(entireProcessTree: true); }
                catch (InvalidOperationException) { }
            });
            await process.WaitForExitAsync(token);
            string error = await errorTask;
            // A zero exit code alone is not enough; the CSV must also exist.
            if (process.ExitCode != 0 || !File.Exists(path))
                throw new IOException(
                    $"ETW capture failed (exit {process.ExitCode}). {error.Trim()} " +
                    "Administrator or Performance Log Users permissions may be required. " +
                    "Import an external PresentMon CSV or use the signed release helper when available.");
            return path;
        }
        catch
        {
            // Waits with CancellationToken.None because the caller's token may already be
            // cancelled. The partial CSV is then removed and the original exception rethrown.
            try
            {
                if (!process.HasExited)
                {
                    process.Kill(entireProcessTree: true);
                    await process.WaitForExitAsync(CancellationToken.None);
                }
            }
            catch (InvalidOperationException) { }
            if (File.Exists(path)) File.Delete(path);
            throw;
        }
    }
}
