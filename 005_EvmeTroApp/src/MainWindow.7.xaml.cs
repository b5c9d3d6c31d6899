using System;
using System.Threading.Tasks;
using System.Windows;
using EvmeTro.Core;
using EvmeTro.Windows;

namespace EvmeTro.App;

public partial class MainWindow
{
    private enum Kind { Info, Success, Warning, Error }

    private async Task RefreshClockMonitorAsync()
    {
        // The helper answers with the trial status serialized as JSON in Detail; an empty or null
        // body fails to deserialize rather than yielding a default status.
        var response = await _helper.SendAsync(new HelperRequest("clock-status"));
        var status = System.Text.Json.JsonSerializer.Deserialize<ClockTrialStatus>(
                         response.Detail ?? "", LocalJson.Options)
                     ?? throw new System.IO.InvalidDataException("Empty trial status.");
        _directClockRunning = status.Running;
        if (status.Sensors is not null)
            DirectClockSensorsText.Text = SensorText(status.Sensors);
        string state = status.Journal?.State.ToString() ?? "No clock applied";
        // Keeping is offered only after a finished trial, never while the clock is still active.
        bool canKeep = !status.Running && status.CanKeep;
        KeepDirectClockButton.Visibility = canKeep
            ? Visibility.Visible
            : Visibility.Collapsed;
        DirectClockStatus.Text = state + ". " + (status.Error ?? status.Journal?.Detail ?? "")
            + (status.Running
                ? " Clock is active and monitored; stop it or close EvmeTro to restore the original."
                : canKeep
                    ? " Trial passed and the original is restored. You can keep the tested value for this app session."
                    : " Read driver support before another trial.");
        // Once the trial is no longer running, polling stops and the handle is dropped, so the
        // buttons below see no active clock.
        if (!status.Running)
        {
            _clockTimer.Stop();
            _directClock = null;
        }
        // Recovery is only useful when the app itself is no longer running a clock
        // and the journal has an unsettled before-state.
        RecoverDirectClockButton.Visibility = status.Journal is not null
            && status.Journal.State != ClockTrialState.Completed
            && !status.Running
            ? Visibility.Visible
            : Visibility.Collapsed;
        // Button states are recomputed after the running flag and clock handle settle.
        UpdateDirectClockButtons();
        RefreshTuningMeasurement();
    }
}
