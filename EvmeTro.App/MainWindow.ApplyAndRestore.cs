/*
 * Handles three main-window actions: moving a benchmark experiment past its Applying phase by
 * applying its changes, probing direct GPU clock control, and restoring changed settings.
 * ApplyContinue and RestoreChanges run their work through Run. ProbeDirectClock catches its own
 * errors and shows them in DirectClockStatus. A successful apply advances the experiment phase and
 * saves it through _benchmarks. A restore stops any running clock trial before the engine rolls
 * settings back.
 */
using System.Windows;
using EvmeTro.Core;
using EvmeTro.Windows;

namespace EvmeTro.App;

public partial class MainWindow : Window
{
    private async void ApplyContinue(object sender, RoutedEventArgs e) => await Run(ApplyExperimentChanges);

    private async Task ApplyExperimentChanges()
    {
        var experiment = _benchmarks.Current;
        if (experiment is null || experiment.Phase != ExperimentPhase.Applying)
            throw new InvalidOperationException("Finish the baseline runs first.");
        // When external tuning is recorded, the user is sent to the Overclock page and the phase
        // stays at Applying.
        if (experiment.ExternalTuning is not null)
        {
            NavOverclock.IsChecked = true;
            Notify(Kind.Info, "Use the Overclock page to record and confirm your vendor-app tuning. No Windows changes will be applied.");
            return;
        }
        if (FortniteProvider.IsRunning())
            throw new InvalidOperationException("Close Fortnite first, then press Apply changes and continue.");
        // Only ids whose row exists and is Actionable are kept. An id with no matching row is
        // dropped because the null-conditional falls back to false.
        string[] ids = experiment.ChangeIds
            .Where(id => _rows.FirstOrDefault(r => r.Id == id)?.Actionable ?? false)
            .ToArray();
        // A failed apply leaves the phase at Applying so the user can retry; with no
        // actionable ids the phase still advances.
        if (ids.Length != 0 && !await ApplyChanges(ids)) return;
        experiment.Phase = ExperimentPhase.Optimized;
        _benchmarks.Save();
        Notify(Kind.Success, "Changes applied. Start Fortnite, go to the same scene and record the optimized runs.");
    }

    private async Task ProbeDirectClock()
    {
        try
        {
            var route = _tuningRoute ?? throw new InvalidOperationException("Select a GPU first.");
            if (route.Vendor == GpuVendor.Amd && !AmdAgreementDialog.EnsureAccepted(this))
            {
                DirectClockStatus.Text = "AMD module disabled: agreement declined. Other features remain available.";
                return;
            }
            // matching is null when no inventory is loaded, and null also fails the check below.
            // For example, two adapters from the route's vendor give 2 and throw
            // NotSupportedException.
            int? matching = _inventory?.Items.Count(i => i.Category == "GPU" && GpuTuningRoute.For(i).Vendor == route.Vendor);
            if (matching != 1)
                throw new NotSupportedException("Direct tuning currently requires exactly one GPU from this vendor, so a different adapter cannot be selected accidentally.");
            // Opening and reading the device runs off the UI thread. The using disposes the device
            // before the readings come back.
            var (control, reading) = await Task.Run(() =>
            {
                using var device = DirectClockDevices.Open(route.Vendor, null);
                return (device.ReadControl(), device.ReadSensors());
            });
            ApplyDirectClockProbe(control, reading);
        }
        catch (Exception ex)
        {
            // Any failure clears _directClock and hides the controls, so earlier clock values are
            // no longer offered.
            _directClock = null;
            DirectClockControls.Visibility = Visibility.Collapsed;
            DirectClockStatus.Text = "Direct control unavailable: " + ex.Message;
        }
    }

    private Task RestoreChanges(bool temporary) => Run(async () =>
    {
        // A full restore asks for confirmation first, and any answer other than index 0 cancels
        // it. A session restore skips the dialog.
        if (!temporary && YayDialog.Show(this, "Restore everything?",
                "Every setting EvmeTro changed goes back to its original value. Settings that something else changed afterwards are kept and listed for you to decide.",
                "Restore everything", "Cancel", null, false) != 0)
            return;
        // An active clock trial is stopped and the monitor refreshed before settings are restored.
        if (_directClockRunning)
        {
            await _helper.SendAsync(new HelperRequest("clock-stop"), _operation.Token);
            await RefreshClockMonitorAsync();
        }
        // A journal that exists but is not in the Restored state makes the helper recover the
        // clock trial before the engine restore runs.
        var journal = ClockTrialManager.ReadJournal();
        if (journal is not null && journal.State != ClockTrialState.Restored)
            await _helper.SendAsync(new HelperRequest("clock-recover"), _operation.Token);
        ExplainApproval(temporary);
        await Task.Run(() => _engine.RestoreAsync(temporary, null, _operation.Token));
        SessionWatch.Disarm();
        await CheckAll();
        // Applied, Conflict and RollbackFailed entries in the restored scope all count as
        // unresolved after a restore; a session restore leaves lasting changes alone.
        int open = _engine.Entries().Count(x => (!temporary || x.Temporary) && x.Status is EntryStatus.Applied or EntryStatus.Conflict or EntryStatus.RollbackFailed);
        if (open == 0)
            Notify(Kind.Success, temporary ? "Session changes undone." : "Everything is back to its original value.");
        else
            Notify(Kind.Warning, $"Done, but {open} setting(s) need your decision below.");
    });
}
