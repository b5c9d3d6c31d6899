/*
 * Runs the elevated administrator helper, which connects back to the EvmeTro parent over a named
 * pipe and serves its requests until the parent exits or the pipe closes. RunAsync checks
 * arguments, elevation, release integrity and the parent's executable, then connects, confirms the
 * pipe server is the parent, and requires a "hello" frame carrying the nonce from the command
 * line. ServeAsync reads JSON requests in a loop, checks license leases, sends clock operations to
 * one ClockTrialManager and capture to CaptureAsync, and passes the rest to HandleAsync.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using EvmeTro.Core;

namespace EvmeTro.Windows;

public static class HelperHost
{
    public static async Task<int> RunAsync(string[] args)
    {
        // Expects the pipe name as "EvmeTro-" plus 32 characters, the parent process id, and a
        // 64-character nonce; any other shape exits with code 2.
        if (args.Length != 3 || !args[0].StartsWith("EvmeTro-", StringComparison.Ordinal) || args[0].Length != "EvmeTro-".Length + 32 || !int.TryParse(args[1], out var parentPid) || args[2].Length != 64) return 2;
        // Exits with 3 before any parent or pipe checks when the process is not elevated.
        if (!Elevation.IsElevated) return 3;
        ReleaseIntegrity.Require();
        using var parent = Process.GetProcessById(parentPid);
        var expected = Path.Combine(AppContext.BaseDirectory, "EvmeTro.exe");
        // The helper only serves a parent running EvmeTro.exe from its own directory.
        if (!string.Equals(parent.MainModule?.FileName, expected, StringComparison.OrdinalIgnoreCase)) return 4;
        // The parent's signature is pinned only when a thumbprint is configured; an empty
        // thumbprint skips this check.
        if (AppSignatureTrust.ExpectedThumbprint.Length > 0) SignatureTrust.Verify(expected, AppSignatureTrust.ExpectedThumbprint);
        using var lifetime = new CancellationTokenSource();
        // Exited only fires with EnableRaisingEvents set; the parent's exit cancels the lifetime
        // token, which ends the connect wait, the request loop and any running capture.
        parent.EnableRaisingEvents = true;
        parent.Exited += (_, _) => lifetime.Cancel();
        // Identification level lets the pipe server identify this client but not act as it.
        await using var pipe = new NamedPipeClientStream(".", args[0], PipeDirection.InOut, PipeOptions.Asynchronous, System.Security.Principal.TokenImpersonationLevel.Identification);
        // Any failure not handled inside, such as a connect timeout, is written to the audit log
        // and ends with exit code 7.
        try
        {
            await pipe.ConnectAsync(15000, lifetime.Token);
            // Comparing the server's process id with the parent id confirms the pipe is served by
            // the parent itself and not by another process using the same name; a mismatch exits
            // with 5.
            if (!PipeIdentity.GetNamedPipeServerProcessId(pipe.SafePipeHandle, out var peer) || peer != parentPid)
                return 5;
            var hello = await HelperFrames.ReadJsonAsync<HelperRequest>(pipe, lifetime.Token);
            var nonce = hello?.Nonce;
            // FixedTimeEquals takes the same time for any content of equal length; the
            // 64-character checks on both sides keep the lengths equal.
            if (hello?.Operation != "hello" || nonce is null || nonce.Length is not 64 || !CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(nonce), Encoding.ASCII.GetBytes(args[2])))
            {
                await HelperFrames.WriteJsonAsync(pipe, new HelperResponse(false, "Authentication failed."), lifetime.Token);
                return 6;
            }
            await HelperFrames.WriteJsonAsync(pipe, new HelperResponse(true, Detail: "EvmeTro administrator helper ready."), lifetime.Token);
            // Parent exit and pipe I/O errors end serving normally with exit code 0.
            try { await ServeAsync(pipe, Privileged(TweakCatalog.Create()), lifetime.Token); }
            catch (OperationCanceledException) { } catch (IOException) { }
            return 0;
        }
        catch (Exception error) { Log.Append(AppPaths.AuditLog, error); return 7; }
    }

    /// <summary>
    /// Only catalog entries implementing IPrivilegedChange and marked Administrator are exposed,
    /// keyed by descriptor id with ordinal comparison; a duplicate id makes ToDictionary throw.
    /// </summary>
    public static IReadOnlyDictionary<string, IPrivilegedChange> Privileged(IEnumerable<IChange> catalog) => catalog.OfType<IPrivilegedChange>().Where(c => c.Descriptor.Administrator).ToDictionary(c => c.Descriptor.Id, StringComparer.Ordinal);

    public static async Task ServeAsync(Stream pipe, IReadOnlyDictionary<string, IPrivilegedChange> catalog, CancellationToken token)
    {
        // One manager serves the whole connection and is disposed in the finally block when the
        // loop ends or fails.
        var clocks = new ClockTrialManager();
        try
        {
        // This token is shared by every clock operation of the connection; each valid lease moves
        // its cancel time to that lease's expiry.
        using var licensedClock = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The loop ends when ReadJsonAsync yields null instead of a request.
        while (await HelperFrames.ReadJsonAsync<HelperRequest>(pipe, token) is { } request)
        {
        HelperResponse response;
        try
        {
            // A failed lease check throws here and becomes a false response before the operation
            // runs.
            if (request.Operation is "capture" or "clock-start" or "clock-keep" or "purge-standby" or "restore-point" or "watch-session") LicenseSession.Verify(request.LicenseLease);
            if (request.Operation is "clock-start" or "clock-keep" or "clock-status")
                try
                {
                    var expiry = LicenseSession.Verify(request.LicenseLease);
                    // A lease expiring in ten minutes cancels the clock token ten minutes from now
                    // unless a later clock request moves the deadline.
                    licensedClock.CancelAfter(expiry - DateTimeOffset.UtcNow);
                }
                catch (Exception) when (request.Operation == "clock-status")
                {
                    // Only for clock-status does an invalid lease cancel the clock token at once
                    // instead of failing; for clock-start and clock-keep the error becomes the
                    // response.
                    licensedClock.Cancel();
                }
            // Capture writes its own frames, so continue skips the shared response write.
            if (request.Operation == "capture") { await CaptureAsync(pipe, request, token); continue; }
            if (request.Operation == "clock-start")
            {
                if (!request.ClockRiskAccepted) throw new InvalidOperationException("Manual clock trials require explicit risk acceptance in EvmeTro.");
                clocks.Start(request.ClockVendor, request.ClockDevice ?? "", request.ClockExpected, request.ClockTarget, request.Duration, licensedClock.Token);
                response = new(true, Detail: "Manual clock trial requested. It always restores the original setting.");
            }
            else if (request.Operation == "clock-keep")
            {
                if (!request.ClockRiskAccepted) throw new InvalidOperationException("Keeping a manual clock for this app session requires explicit risk acceptance in EvmeTro.");
                clocks.KeepAfterTrial(licensedClock.Token);
                response = new(true, Detail: "The passed trial clock is active for this app session and will be monitored and restored when stopped or when EvmeTro closes.");
            }
            else if (request.Operation == "clock-status")
                response = new(true, Detail: JsonSerializer.Serialize(clocks.Status, LocalJson.Options));
            else if (request.Operation == "clock-stop")
            { await clocks.StopAsync(); response = new(true); }
            else if (request.Operation == "clock-recover")
            { clocks.RecoverPending(); response = new(true); }
            else response = await HandleAsync(request, catalog, token);
        }
        catch (Exception error) when (error is not OperationCanceledException) { response = new(false, error.Message); }
        // Every non-capture request gets exactly one response frame; cancellation is not caught
        // above and ends the loop instead.
        await HelperFrames.WriteJsonAsync(pipe, response, token);
        }
        }
        finally { await clocks.DisposeAsync(); }
    }

    public static async Task<HelperResponse> HandleAsync(HelperRequest request, IReadOnlyDictionary<string, IPrivilegedChange> catalog, CancellationToken token)
    {
        // A write needs no lease when the journal holds an open entry for this change whose Before
        // value equals the requested Desired value, which is a write restoring a journaled
        // original.
        if (request.Operation is "write" or "watch-session" or "purge-standby" or "restore-point")
        {
            var preauthorizedRecovery = false;
            if (request.Operation == "write" && File.Exists(AppPaths.Journal))
            {
                using var file = File.OpenRead(AppPaths.Journal);
                preauthorizedRecovery = JsonSerializer.Deserialize<JournalDocument>(file, LocalJson.Options)?.Entries.Any(e => e.Open && e.ChangeId == request.ChangeId && e.Before == request.Desired) == true;
            }
            if (!preauthorizedRecovery) LicenseSession.Verify(request.LicenseLease);
        }
        switch (request.Operation)
        {
            case "watch-session":
                SessionWatch.StartWatchdog();
                return new(true, Detail: "Elevated session watchdog started.");
            case "purge-standby":
                Native.PurgeStandbyList();
                return new(true, Detail: "Standby memory list purged.");
            case "restore-point":
                return new(true, Detail: RestorePoint.Create("EvmeTro: before first optimization"));
            case "ping": return new(true, Detail: "ready");
            case "write":
                // Only ids present in the administrator dictionary can be written; any other id is
                // refused without touching the system.
                if (request.ChangeId is null || !catalog.TryGetValue(request.ChangeId, out var change))
                    return new(false, "Only catalog administrator operations are accepted.");
                if (request.Expected is null || request.Desired is null)
                    return new(false, "Missing operation values.");
                await change.WriteLocalAsync(request.Expected, request.Desired, token);
                return new(true);
            default:
                return new(false, "Unsupported helper operation.");
        }
    }

    /// <summary>
    /// Streams a capture as one JSON head response, raw data frames, an empty frame marking the end
    /// of data, then a JSON tail response with the outcome.
    /// </summary>
    static async Task CaptureAsync(Stream pipe, HelperRequest request, CancellationToken token)
    {
        var headSent = false;
        Process? capture = null;
        try
        {
            CaptureService.ValidateTarget(request.ProcessId);
            // Holding the dependency open with read-only sharing keeps it from being rewritten
            // between verification and start.
            using var dependency = new FileStream(CaptureDependency.Path, FileMode.Open, FileAccess.Read, FileShare.Read);
            await CaptureDependency.VerifyAsync(CaptureDependency.Path, token);
            capture = Process.Start(CaptureService.StartInfo(request.ProcessId, request.Duration, request.Warmup, true))
                      ?? throw new IOException("PresentMon did not start.");
            // Standard error is drained concurrently so a full error pipe cannot stall the process
            // while standard output is being read.
            var errorTask = capture.StandardError.ReadToEndAsync(token);
            await HelperFrames.WriteJsonAsync(pipe, new HelperResponse(true), token);
            headSent = true;
            var buffer = new byte[64 * 1024];
            int read;
            while ((read = await capture.StandardOutput.BaseStream.ReadAsync(buffer, token)) > 0)
                await HelperFrames.WriteAsync(pipe, buffer.AsMemory(0, read), token);
            await HelperFrames.WriteAsync(pipe, ReadOnlyMemory<byte>.Empty, token);
            await capture.WaitForExitAsync(token);
            var stderr = (await errorTask).Trim();
            await HelperFrames.WriteJsonAsync(pipe, capture.ExitCode == 0
                ? new HelperResponse(true)
                : new HelperResponse(false, $"PresentMon exited with code {capture.ExitCode}. {stderr}"), token);
        }
        catch (Exception error) when (error is not OperationCanceledException and not IOException || !headSent)
        {
            // Before the head, the error itself becomes the head; after it, an empty frame closes
            // the data stream first, and cancellation or pipe errors then propagate without a
            // tail.
            if (!headSent)
            {
                await HelperFrames.WriteJsonAsync(pipe, new HelperResponse(false, error.Message), token);
                return;
            }
            await HelperFrames.WriteAsync(pipe, ReadOnlyMemory<byte>.Empty, token);
            await HelperFrames.WriteJsonAsync(pipe, new HelperResponse(false, error.Message), token);
        }
        finally
        {
            // A still-running capture, for example after cancellation, is killed with its process
            // tree; the exception from an already exited process is ignored.
            try { if (capture is not null && !capture.HasExited) capture.Kill(entireProcessTree: true); }
            catch (InvalidOperationException) { }
            capture?.Dispose();
        }
    }
}
