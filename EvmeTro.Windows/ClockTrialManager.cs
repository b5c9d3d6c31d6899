using System.Text.Json;
using EvmeTro.Amd;
using EvmeTro.Core;

namespace EvmeTro.Windows;

public static class DirectClockDevices
{
    /// <summary>Opens the vendor's direct clock control; a null id means the one GPU of that vendor.</summary>
    public static IDirectClockDevice Open(GpuVendor vendor, string? deviceId) => vendor switch
    {
        GpuVendor.Amd => new AmdClockDevice(deviceId),
        GpuVendor.Intel => new IntelClockDevice(deviceId),
        GpuVendor.Nvidia => throw new NotSupportedException("NVIDIA offers no clock-control interface EvmeTro can use. Tune in NVIDIA App instead."),
        _ => throw new NotSupportedException("This graphics adapter's vendor is not recognized, so EvmeTro has no clock control for it.")
    };
}

/// <summary>What the helper reports about its clock trial: the window polls it while a trial runs.</summary>
public sealed record ClockTrialStatus(bool Running, ClockTrialJournal? Journal, ClockReading? Sensors, bool CanKeep, string? Error);

/// <summary>Runs one manual clock trial at a time for the helper's connection and records it in clock-trial.json.</summary>
public sealed class ClockTrialManager : IAsyncDisposable
{
    static string JournalPath => Path.Combine(AppPaths.Data, "clock-trial.json");

    readonly object _gate = new();
    ClockTrial? _trial;
    Task? _running;
    CancellationTokenSource? _stop;
    string? _error;
    (GpuVendor Vendor, string? DeviceId, int Target)? _passed;

    public static ClockTrialJournal? ReadJournal() =>
        File.Exists(JournalPath) ? JsonSerializer.Deserialize<ClockTrialJournal>(File.ReadAllText(JournalPath), LocalJson.Options) : null;

    internal static void Save(ClockTrialJournal journal) => LocalJson.WriteAtomic(JournalPath, journal);

    /// <summary>Puts an interrupted trial's original clock back; the trial writes only when its own value is still active.</summary>
    public static void Recover()
    {
        if (ReadJournal() is not { State: not ClockTrialState.Restored } journal) return;
        using var device = DirectClockDevices.Open(journal.Before.Vendor, journal.Before.DeviceId);
        ClockTrial.Restore(device, journal, Save);
    }

    public void Start(GpuVendor vendor, string? deviceId, int expected, int target, int seconds, CancellationToken token)
    {
        lock (_gate)
        {
            if (_running is { IsCompleted: false }) throw new InvalidOperationException("A clock trial is already running.");
            if (vendor == GpuVendor.Amd) AmdModuleLicense.RequireAcceptance();
            var device = DirectClockDevices.Open(vendor, deviceId);
            try
            {
                if (device.ReadControl().Current != expected)
                    throw new InvalidOperationException("The clock setting changed since it was read. Read driver support again.");
            }
            catch { device.Dispose(); throw; }
            _passed = null;
            Launch(device, (trial, stop) => trial.RunAsync(target, seconds, stop), trial => { if (trial.Journal?.TrialPassed == true) _passed = (vendor, deviceId, target); }, token);
        }
    }

    /// <summary>After a passed trial, keeps its tested clock, monitored, until stopped or the token ends.</summary>
    public void KeepAfterTrial(CancellationToken token)
    {
        lock (_gate)
        {
            if (_running is { IsCompleted: false }) throw new InvalidOperationException("A clock trial is already running.");
            if (_passed is not { } passed) throw new InvalidOperationException("Only the clock of a passed trial can be kept.");
            _passed = null;
            Launch(DirectClockDevices.Open(passed.Vendor, passed.DeviceId), (trial, stop) => trial.RunSessionAsync(passed.Target, stop), _ => { }, token);
        }
    }

    void Launch(IDirectClockDevice device, Func<ClockTrial, CancellationToken, Task> run, Action<ClockTrial> passed, CancellationToken token)
    {
        // A change in the number of GPUs stops the trial, which then restores the original.
        var gpus = InventoryService.GpuCount();
        var trial = new ClockTrial(device, Save, () => InventoryService.GpuCount() != gpus ? "The number of graphics adapters changed. The trial was stopped." : null);
        _stop?.Dispose();
        var stop = _stop = CancellationTokenSource.CreateLinkedTokenSource(token);
        _trial = trial;
        _error = null;
        _running = Task.Run(async () =>
        {
            try { await run(trial, stop.Token); passed(trial); }
            catch (Exception error) { _error = error is OperationCanceledException ? "Stopped. The original clock was restored." : error.Message; }
            finally { device.Dispose(); }
        });
    }

    public ClockTrialStatus Status
    {
        get
        {
            var running = _running is { IsCompleted: false };
            return new(running, _trial?.Journal ?? ReadJournal(), _trial?.LastReading, !running && _passed is not null, _error);
        }
    }

    public async Task StopAsync()
    {
        Task? running;
        lock (_gate) { _stop?.Cancel(); running = _running; }
        if (running is not null) await running;
    }

    public void RecoverPending() => Recover();

    public async ValueTask DisposeAsync()
    {
        await StopAsync();
        _stop?.Dispose();
    }
}
