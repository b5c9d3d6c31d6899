/*
 * Builds fixed CPU-clock capability messages and runs short, bounded GPU clock trials through an
 * IDirectClockDevice. A trial reads the device's ClockControl, checks the target with Validate,
 * and writes it in Apply, which confirms the write by reading it back. It then checks sensors once
 * per second until time runs out, the token is cancelled, or a check fails. Restore puts back the
 * pre-trial value only while the driver still shows the trial value. The ClockTrialJournal is
 * passed to the save callback at each state change, so a record of the original value exists
 * before any write.
 */
using System.Text.RegularExpressions;

namespace EvmeTro.Core;

/// <summary>
/// Honest CPU-clock capability information.
/// </summary>
public sealed record CpuTuningInfo(string Name, string Status, string Detail, string Source)
{
    /// <summary>
    /// Returns one of four fixed messages, checked in order: no CPU, a model-name regex match,
    /// vendor text in Details or Name, then a generic fallback; no hardware is queried, only the
    /// text fields are read.
    /// </summary>
    public static CpuTuningInfo Inspect(HardwareItem? cpu)
    {
        if (cpu is null) return new("CPU not detected", "Support unknown", "Read hardware again in This PC. No CPU clock-control interface is connected.", "");
        // The word boundaries and the [-\s] class accept a hyphen or a space between family and
        // model, ignoring case, so both spellings give the same result.
        if (Regex.IsMatch(cpu.Name, @"\bi7[-\s]12700F\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            return new(cpu.Name, "Multiplier locked", "This i7-12700F does not support Intel's unlocked-processor ratio overclocking. Turbo Boost is normal processor behavior, not an overclock applied by EvmeTro. Windows performance profiles remain available; they do not unlock CPU ratios.", "https://cdrdv2-public.intel.com/754112/Getting-Started-and-Core-Concepts-of-Overclocking-OC-Guide-Part-1-r1.1.pdf");
        // A match in either field is enough, and Name only needs to contain the substring
        // anywhere.
        if (cpu.Details.Contains("AuthenticAMD", StringComparison.OrdinalIgnoreCase) || cpu.Name.Contains("AMD", StringComparison.OrdinalIgnoreCase))
            return new(cpu.Name, "Direct CPU control unavailable", "AMD's public Ryzen Master Monitoring SDK is read-only. EvmeTro has no licensed, validated CPU clock-control interface for this processor. It does not treat every Ryzen model as unlocked or write undocumented SMU registers.", "https://www.amd.com/en/developer/ryzen-master-monitoring-sdk.html");
        return new(cpu.Name, "Direct CPU control unavailable", "CPU overclock support depends on the exact processor, firmware and motherboard. An unlocked model name alone does not provide an application control API. No supported CPU clock writer is connected in this build.", "https://www.intel.com/content/www/us/en/gaming/resources/overclocking-xtu-guide.html");
    }
}

/// <summary>
/// Minimum, Maximum and Step describe the driver's adjustment grid; Restore compares these and
/// Context with the saved snapshot to detect a changed control setup.
/// </summary>
public sealed record ClockControl(
    string DeviceId, string Name, GpuVendor Vendor, string Label,
    int Current, int Minimum, int Maximum, int Step, string? Context = null);

/// <summary>
/// CheckSensors treats a null temperature, power or clock as missing and stops the trial, while
/// HotspotC is checked only when present.
/// </summary>
public sealed record ClockReading(
    DateTimeOffset At, double? TemperatureC, double? PowerWatts,
    double? ClockMhz, double? HotspotC = null, string? Fault = null);

/// <summary>
/// Before keeps the whole control snapshot that Restore matches against, and Target is the value
/// that was written.
/// </summary>
public sealed class ClockTrialJournal
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTimeOffset At { get; set; } = DateTimeOffset.UtcNow;
    public required ClockControl Before { get; set; }
    public int Target { get; set; }
    public ClockTrialState State { get; set; }
    public bool TrialPassed { get; set; }
    public string Detail { get; set; } = "";
}

public sealed class ClockTrial
{
    private IDirectClockDevice device;
    private Action<ClockTrialJournal> save;
    private Func<string?> systemFault;
    private Func<TimeSpan,CancellationToken,Task> delay;
    /// <summary>
    /// Leaving delay null makes it Task.Delay; injecting one lets the one-second polling run
    /// without real waiting.
    /// </summary>
    public ClockTrial(IDirectClockDevice device, Action<ClockTrialJournal> save, Func<string?> systemFault, Func<TimeSpan,CancellationToken,Task>? delay = null)
    { this.device=device; this.save=save; this.systemFault=systemFault; this.delay=delay??Task.Delay; }

    public ClockTrialJournal? Journal { get; private set; }
    public ClockReading? LastReading { get; private set; }

    /// <summary>
    /// Example: with Min 0, Max 300, Step 15 and Current 100, a target of 105 passes (105 % 15 = 0,
    /// change 5 ≤ max(25, 15)), 115 fails the step check, and 135 fails the size check (change 35
    /// &gt; 25); the long casts keep the subtractions from overflowing.
    /// </summary>
    public static void Validate(ClockControl control, int target, int seconds)
    {
        if (control.Minimum >= control.Maximum || control.Step <= 0 || control.Current < control.Minimum || control.Current > control.Maximum)
            throw new InvalidOperationException("The driver did not report a valid current clock and adjustment range.");
        if (target < control.Minimum || target > control.Maximum || ((long)target - control.Minimum) % control.Step != 0 || target == control.Current)
            throw new InvalidOperationException("Choose a different clock setting on the driver's supported range and step.");
        if (Math.Abs((long)target - control.Current) > Math.Max(25, control.Step))
            throw new InvalidOperationException("Each manual trial is limited to one small change (25 MHz or one driver step). Repeated trials restore the original setting.");
        if (seconds is < 15 or > 120)
            throw new InvalidOperationException("A manual trial must last 15–120 seconds and always restores afterwards.");
    }

    private void CheckSensors()
    {
        var reading = device.ReadSensors(); LastReading = reading;
        // A reading older than 5 s or more than 1 s in the future counts as stale; temperature,
        // power and clock must be present, finite and inside their ranges.
        bool bad = DateTimeOffset.UtcNow - reading.At > TimeSpan.FromSeconds(5) || reading.At > DateTimeOffset.UtcNow.AddSeconds(1) ||
            (reading.TemperatureC is not { } tempC || !double.IsFinite(tempC) || tempC < 0 || tempC >= 80) || (reading.PowerWatts is not { } watts || !double.IsFinite(watts) || watts < 0 || watts > 1500) || (reading.ClockMhz is not { } mhz || !double.IsFinite(mhz) || mhz < 0 || mhz > 10000) || (reading.HotspotC is { } hotspotC && (!double.IsFinite(hotspotC) || hotspotC < 0 || hotspotC >= 95));
        if (bad) throw new InvalidOperationException("Manual trial stopped: required sensors are missing/stale or a conservative temperature limit was reached (80°C GPU / 95°C hotspot). These are software stop points, not a hardware safety guarantee.");
        if (!string.IsNullOrEmpty(reading.Fault)) throw new InvalidOperationException(reading.Fault);
        // systemFault lets the caller stop a trial for an outside reason, and is checked only
        // after the sensor and driver checks pass.
        if (systemFault() is { } fault) throw new InvalidOperationException(fault);
    }

    public async Task RunAsync(int target, int seconds, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var control = device.ReadControl();
        Validate(control, target, seconds);
        // Apply sets Journal and, if it fails, has already restored and rethrown, so the try below
        // is never entered in that case.
        Apply(control, target, token);
        try
        {
            // Each pass waits first and then checks, so the first check comes one second after the
            // write.
            for (int i = 0; i < seconds; i++)
            {
                await delay(TimeSpan.FromSeconds(1), token);
                CheckSensors();
            }
            // The passed state is saved here, and then Restore in finally updates the state and
            // saves again.
            Journal!.TrialPassed = true;
            Journal.Detail = "Manual trial ended. No performance or stability certification was made.";
            save(Journal);
        }
        catch (Exception ex)
        {
            // The message is stored but not saved here; Restore in finally appends its own outcome
            // and saves.
            Journal!.Detail = ex.Message;
            throw;
        }
        finally
        {
            Restore(device, Journal!, save);
        }
    }

    /// <summary>
    /// Works like RunAsync with no time limit, ending only on cancellation or a failed check; 60 is
    /// passed only to satisfy Validate's duration range.
    /// </summary>
    public async Task RunSessionAsync(int target, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var control = device.ReadControl();
        Validate(control, target, 60);
        Apply(control, target, token);
        try
        {
            while (true)
            {
                await delay(TimeSpan.FromSeconds(1), token);
                CheckSensors();
            }
        }
        catch (OperationCanceledException)
        {
            Journal!.Detail = "Session clock stopped. Original clock restored; no stability certification was made.";
            throw;
        }
        catch (Exception ex)
        {
            Journal!.Detail = ex.Message;
            throw;
        }
        finally
        {
            Restore(device, Journal!, save);
        }
    }

    private void Apply(ClockControl before, int target, CancellationToken token)
    {
        // The journal is saved in Prepared state after a sensor check and before any write, so the
        // original value is on record first.
        Journal = new ClockTrialJournal { Before = before, Target = target, State = ClockTrialState.Prepared };
        CheckSensors(); save(Journal);
        try
        {
            token.ThrowIfCancellationRequested(); device.WriteClock(before.Current, target);
            // The readback check makes sure the driver actually holds the target before the trial
            // counts as Applied.
            if (device.ReadControl().Current != target) throw new IOException("The driver did not read back the requested clock setting.");
            Journal.State = ClockTrialState.Applied; save(Journal);
        }
        catch (Exception ex) { Journal.Detail = ex.Message; Restore(device, Journal, save); throw; }
    }

    /// <summary>Returns the driver to the value read before this trial. Refuses to write if another setting has replaced our active trial value.</summary>
    public static void Restore(IDirectClockDevice device, ClockTrialJournal journal, Action<ClockTrialJournal> save)
    {
        try
        {
            var current = device.ReadControl();
            if (current.DeviceId != journal.Before.DeviceId) throw new IOException("Device identity changed. Original settings were not written to another GPU.");
            // Restore refuses to write if the vendor, context or range changed, if the saved
            // original lies outside the current range, or if the recorded change exceeds one
            // allowed step.
            if (current.Vendor != journal.Before.Vendor || current.Context != journal.Before.Context || current.Minimum != journal.Before.Minimum || current.Maximum != journal.Before.Maximum || current.Step != journal.Before.Step || journal.Before.Current < current.Minimum || journal.Before.Current > current.Maximum || Math.Abs((long)journal.Target - journal.Before.Current) > Math.Max(25, current.Step)) throw new IOException("Saved clock trial no longer matches the driver's reported controls. Restore manually in the vendor app.");
            // Three outcomes: the original is already active, so nothing is written; some third
            // value is active, so it is kept as a Conflict; the trial value is still active, so it
            // is written back and verified.
            if (current.Current == journal.Before.Current) journal.State = ClockTrialState.Restored;
            else if (current.Current != journal.Target)
            {
                journal.State = ClockTrialState.Conflict;
                journal.Detail += " Another clock value is now active; it was preserved. Restore manually in the vendor app.";
            }
            else
            {
                device.WriteClock(journal.Target, journal.Before.Current);
                if (device.ReadControl().Current != journal.Before.Current) throw new IOException("Restored clock readback did not match the original.");
                journal.State = ClockTrialState.Restored;
            }
        }
        catch (Exception ex) { journal.State = ClockTrialState.RestoreFailed; journal.Detail += " Restoration failed: " + ex.Message; }
        // Failures are caught above rather than rethrown, so every path ends by saving the
        // journal, and the outcome is reported only through State and Detail.
        save(journal);
    }
}
