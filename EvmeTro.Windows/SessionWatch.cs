namespace EvmeTro.Windows;

using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Text.Json;
using EvmeTro.Core;

/// <summary>The crash-safe service marker plus its elevated watchdog that persists a cleanup job before restoring.</summary>
public sealed record SessionMarker(Guid Session, DateTimeOffset ArmedAt, bool PurgeStandby);

/// <summary>Observes the game after YAY exits and hands persisted recovery to the elevated helper.</summary>
public static class SessionWatch
{
    /// <summary>Continuous game absence required before cleanup, bridging matchmaking/translation restarts.</summary>
    public static readonly TimeSpan Grace = TimeSpan.FromMinutes(2);

    /// <summary>How long the watchdog waits for the game to first appear before declaring an abandoned session.</summary>
    public static readonly TimeSpan MaxWaitForGame = TimeSpan.FromHours(12);

    /// <summary>Short discovery interval before a waited-for game is observed; exit itself is event-driven.</summary>
    public static readonly TimeSpan Discovery = TimeSpan.FromSeconds(5);

    /// <summary>Per-user session-owner mutex name; holding it proves a watchdog owns the marker.</summary>
    public static string MutexName => @"Local\EvmeTro-SessionWatch-" + WindowsIdentity.GetCurrent().User?.Value;

    /// <summary>True while another EvmeTro instance or a watchdog still owns the session.</summary>
    public static bool IsRunning()
    {
        try
        {
            // Only existence matters here; the handle is closed at once and ownership is never
            // taken.
            if (!Mutex.TryOpenExisting(MutexName, out Mutex? mutex)) return false;
            mutex.Dispose();
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            return true; // Exists, owned elevated/other user: still a live session.
        }
    }

    /// <summary>Publishes the marker atomically so a crash can never leave a half-written session.</summary>
    public static void Arm(Guid session, bool purgeStandby)
        => LocalJson.WriteAtomic(AppPaths.SessionMarker, new SessionMarker(session, DateTimeOffset.UtcNow, purgeStandby));

    /// <summary>The current marker, null when absent or unreadable, or an empty one when corrupt (reads never mutate state).</summary>
    public static SessionMarker? Marker()
    {
        try
        {
            return File.Exists(AppPaths.SessionMarker)
                ? JsonSerializer.Deserialize<SessionMarker>(File.ReadAllText(AppPaths.SessionMarker), LocalJson.Options)
                : null;
        }
        catch (JsonException)
        {
            // A corrupt file yields an empty-session marker rather than null, so callers still see
            // a session as present and do not treat it as absent.
            return new SessionMarker(Guid.Empty, DateTimeOffset.MinValue, false);
        }
        catch (IOException)
        {
            // An IO failure reads as no marker; the file is left untouched.
            return null;
        }
    }

    /// <summary>Removes the marker; only called after a successful verified restore.</summary>
    public static void Disarm()
    {
        if (File.Exists(AppPaths.SessionMarker)) File.Delete(AppPaths.SessionMarker);
    }

    /// <summary>Starts the ordinary-user relay. The watchdog keeps its own elevated mutex; no second elevation is requested.</summary>
    public static void StartWatchdog()
    {
        string recovery = Path.Combine(AppContext.BaseDirectory, "EvmeTro.Recovery.exe");
        if (!File.Exists(recovery)) throw new FileNotFoundException("Session recovery tool is missing. Repair the installation before starting a session.", recovery);
        ProcessStartInfo startInfo = new(recovery)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
        };
        startInfo.ArgumentList.Add("--watch-session");
        using Process process = Process.Start(startInfo) ?? throw new IOException("The session watchdog could not start.");
    }

    /// <summary>Decides whether the session has truly ended: no marker, a clean start, or the game continuously
    /// absent for the grace window. A persistently missing game cannot hold the cleanup forever.</summary>
    public static async Task<bool> WatchAsync(
        Func<bool> armed,
        Func<bool> gameRunning,
        Func<Task> waitForGameExit,
        Func<DateTimeOffset> now,
        Func<TimeSpan, Task> delay,
        Action? gameStarted = null)
    {
        DateTimeOffset start = now();
        DateTimeOffset? lastSeen = null;
        // Re-checked each pass, so disarming the marker ends the watch with false instead of
        // cleanup.
        while (armed())
        {
            if (gameRunning())
            {
                // Fires only on the first sighting; later reappearances within the grace window do
                // not repeat it.
                if (lastSeen is null) gameStarted?.Invoke();
                await waitForGameExit();
                // Absence is timed from the moment the last exit was observed, not from when the
                // watch began.
                lastSeen = now();
                continue;
            }
            // Exit is event-driven. A game that never started is awaited up to the abandonment limit;
            // once it has been seen, flaps are bridged by the grace window.
            if (lastSeen is null ? now() - start >= MaxWaitForGame : now() - lastSeen.Value >= Grace) return true;
            await delay(Discovery);
        }
        return false;
    }

    /// <summary>Waits until every observed game process is gone, without busy-waiting. Watchers are disposed.</summary>
    public static async Task WaitForGameExitAsync()
    {
        Process[] games = FortniteProvider.GameProcesses();
        try
        {
            IEnumerable<Task> waits = games.Select(async game =>
            {
                try
                {
                    await game.WaitForExitAsync();
                }
                catch (InvalidOperationException)
                {
                    // Already exited before the handle could observe it.
                }
                // No SYNCHRONIZE access (process owned by another token): fall back to existence polling.
                catch (System.ComponentModel.Win32Exception)
                {
                    // Id and name are captured before polling so a recycled PID under another
                    // executable counts as exit.
                    int pid = game.Id;
                    string? name = game.ProcessName;
                    while (true)
                    {
                        try
                        {
                            using Process probe = Process.GetProcessById(pid);
                            // Same name on a reused PID is treated as the game still running.
                            if (probe.ProcessName != name) break; // PID was recycled: original game is gone.
                        }
                        catch (ArgumentException)
                        {
                            break;
                        }

                        await Task.Delay(Discovery);
                    }
                }
            });
            await Task.WhenAll(waits);
        }
        finally
        {
            // Every Process object from the scan is disposed, including those whose wait threw.
            foreach (Process game in games) game.Dispose();
        }
    }
}
