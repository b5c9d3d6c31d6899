/*
 * Starts an elevated helper process, authenticates it, and then exchanges commands with it over
 * one named pipe. StartLockedAsync checks the helper file's integrity, launches the helper with a
 * fresh pipe name and secret, and checks the connecting process id and the hello reply before it
 * stores the pipe and process. Every public operation runs through Exclusive, which holds _gate,
 * starts the helper if needed, and discards the connection after transport failures. SendAsync
 * covers request/response commands, and CaptureAsync streams raw frames into a file.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using EvmeTro.Core;

namespace EvmeTro.Windows;

/// <summary>
/// Owns the one elevated helper process.  EvmeTro launches it with runas,
/// a fresh random pipe name and hex secret; the helper must connect to this
/// process and answer the secret before any command is accepted.
/// Exclusive ownership: concurrent apply/rollback/diagnostics queue on one lock.
/// </summary>
public sealed class HelperClient : IAsyncDisposable
{
    public const string ReleaseCertificateThumbprint = "";

    private readonly SemaphoreSlim _gate = new(1, 1);
    private NamedPipeServerStream? _pipe;
    private Process? _process;

    public static string HelperPath => Path.Combine(AppContext.BaseDirectory, "EvmeTro.Helper.exe");

    /// <summary>
    /// True only while both the pipe and the process are alive; if either one drops, the next
    /// operation relaunches the helper.
    /// </summary>
    public bool IsRunning => _pipe?.IsConnected == true && _process?.HasExited == false;

    public async Task EnsureStartedAsync(CancellationToken token)
    {
        await _gate.WaitAsync(token).ConfigureAwait(false);
        try { await StartLockedAsync(token).ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    private async Task StartLockedAsync(CancellationToken token)
    {
        // An existing live session is reused; otherwise Reset disposes stale handles before a new
        // launch.
        if (IsRunning) return;
        Reset();
        if (!File.Exists(HelperPath)) throw new FileNotFoundException("The EvmeTro administrator helper is missing. Repair the installation.", HelperPath);
        // Before the elevated process starts, the signed release manifest pins the helper's hash
        // and keeps the file locked against replacement; when a release certificate is pinned,
        // the helper's signature is verified against it too.
        ReleaseIntegrity.Require();
        if (ReleaseCertificateThumbprint.Length > 0)
            SignatureTrust.Verify(HelperPath, ReleaseCertificateThumbprint);

        // The "N" format gives 32 hex digits with no hyphens, so each launch gets a name that has
        // not been used before.
        var pipeName = "EvmeTro-" + Guid.NewGuid().ToString("N");
        // 32 random bytes become a 64-character hex string.
        var secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));

        // Allowing only one server instance means a single client can connect to this name, and
        // CurrentUserOnly limits access to the current user.
        var pipe = new NamedPipeServerStream(
            pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
            PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);

        Process? process = null;
        try
        {
            var start = new ProcessStartInfo(HelperPath)
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden
            };
            // The pipe name, this process's id and the secret are passed as separate arguments, in
            // that order.
            foreach (var argument in new[] { pipeName, Environment.ProcessId.ToString(), secret })
                start.ArgumentList.Add(argument);

            process = await Elevation.StartElevatedAsync(start).ConfigureAwait(false);

            // One helper, one connection, bounded waits.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            // The wait ends after 60 seconds or when the caller cancels; either way the catch
            // below disposes the pipe and process.
            deadline.CancelAfter(TimeSpan.FromSeconds(60));
            await pipe.WaitForConnectionAsync(deadline.Token).ConfigureAwait(false);
            // A client is rejected unless its process id matches the process that was just
            // launched.
            if (!PipeIdentity.GetNamedPipeClientProcessId(pipe.SafePipeHandle, out var connectingPid) || connectingPid != process.Id)
                throw new UnauthorizedAccessException("Administrator helper authentication failed.");

            await HelperFrames.WriteJsonAsync(pipe, new HelperRequest("hello", null, null, null, 0, 0, 0, Nonce: secret), token).ConfigureAwait(false);
            var answer = await HelperFrames.ReadJsonAsync<HelperResponse>(pipe, token).ConfigureAwait(false);
            if (answer is null || !answer.Ok)
                throw new UnauthorizedAccessException("Administrator helper rejected the session: " + (answer?.Error ?? "no response"));

            // Fields are assigned only after the handshake succeeds, so a failed start leaves
            // IsRunning false.
            _pipe = pipe;
            _process = process;
        }
        catch
        {
            await pipe.DisposeAsync();
            process?.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Callers must hold _gate; StartLockedAsync, Exclusive and DisposeAsync all do.
    /// </summary>
    private void Reset()
    {
        _pipe?.Dispose();
        _pipe = null;
        _process?.Dispose();
        _process = null;
    }

    /// <summary>Serialize exclusive use of the one helper connection.</summary>
    private async Task<T> Exclusive<T>(Func<NamedPipeServerStream, Task<T>> work, CancellationToken token)
    {
        await _gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            await StartLockedAsync(token).ConfigureAwait(false);
            // The null-forgiving operator holds because StartLockedAsync either returned on a live
            // session or assigned _pipe.
            return await work(_pipe!).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or InvalidDataException)
        {
            Reset(); // the connection can no longer be trusted: force a fresh, authenticated helper
            throw;
        }
        finally { _gate.Release(); }
    }

    public Task<HelperResponse> SendAsync(HelperRequest request, CancellationToken token = default) => Exclusive(async pipe =>
    {
        // The `with` copy stamps the current lease on every request, replacing any lease the
        // caller set.
        await HelperFrames.WriteJsonAsync(pipe, request with { LicenseLease = LicenseSession.Current.Lease }, token).ConfigureAwait(false);
        var response = await HelperFrames.ReadJsonAsync<HelperResponse>(pipe, token).ConfigureAwait(false)
                       ?? throw new IOException("The administrator helper closed the connection.");
        // This exception falls outside Exclusive's reset filter, so the connection stays open.
        if (!response.Ok) throw new InvalidOperationException(response.Error ?? "The administrator helper reported an error.");
        return response;
    }, token);

    public Task WriteAsync(string changeId, SettingState expected, SettingState desired, CancellationToken token) =>
        SendAsync(new HelperRequest("write", changeId, expected, desired, 0, 0, 0), token);

    /// <summary>Stream a capture from the helper into the output file.</summary>
    public Task<string> CaptureAsync(int pid, int duration, int warmup, string output, CancellationToken token) =>
        Exclusive(async pipe =>
        {
            // The exchange is an acknowledgement, then raw data frames ending in an empty frame,
            // then a final JSON status.
            await HelperFrames.WriteJsonAsync(pipe,
                new HelperRequest("capture", null, null, null, pid, duration, warmup, LicenseLease: LicenseSession.Current.Lease), token).ConfigureAwait(false);
            var ack = await HelperFrames.ReadJsonAsync<HelperResponse>(pipe, token).ConfigureAwait(false)
                      ?? throw new IOException("The administrator helper closed the connection.");
            if (!ack.Ok) throw new InvalidOperationException(ack.Error);

            // The output file is kept only after the helper's final status
            // reports success; otherwise it is deleted.
            var created = false;
            try
            {
                // CreateNew throws if the file already exists; because created is still false
                // then, a pre-existing file is never deleted.
                await using (var file = new FileStream(output, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, useAsync: true))
                {
                    created = true;
                    long total = 0;
                    while (await HelperFrames.ReadAsync(pipe, token).ConfigureAwait(false) is { Length: > 0 } chunk)
                    {
                        total += chunk.Length;
                        // The cumulative check runs before the write. With the limit at
                        // 536,870,912 bytes, a chunk that brings the total to 536,870,913 throws,
                        // nothing from it is written, and Exclusive resets the session because
                        // frames remain unread.
                        if (total > 512L * 1024 * 1024) throw new InvalidDataException("Capture exceeds size limit.");
                        await file.WriteAsync(chunk, token).ConfigureAwait(false);
                    }
                }
                // The file is already closed at this point, so the delete in the catch can
                // succeed.
                var done = await HelperFrames.ReadJsonAsync<HelperResponse>(pipe, token).ConfigureAwait(false)
                           ?? throw new IOException("The administrator helper closed the connection.");
                if (!done.Ok) throw new IOException(done.Error);
                return output;
            }
            catch
            {
                if (created && File.Exists(output)) File.Delete(output);
                throw;
            }
        }, token);

    public async ValueTask DisposeAsync()
    {
        // No token is used, so disposal waits for any in-flight operation before it tears the
        // session down.
        await _gate.WaitAsync().ConfigureAwait(false);
        try { Reset(); } finally { _gate.Release(); }
    }
}
