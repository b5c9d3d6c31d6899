using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using EvmeTro.Core;
using EvmeTro.Windows;

namespace EvmeTro.App;

public partial class MainWindow
{
    private enum Kind { Info, Success, Warning, Error }

    private GpuTuningRoute? _tuningRoute;
    /// <summary>The control the last driver probe read; null until a probe succeeds for the selected GPU.</summary>
    private ClockControl? _directClock;
    private bool _directClockRunning;

    private void InitializeDirectClock()
    {
        // The timer runs only while a trial or kept clock is active; RefreshClockMonitorAsync stops
        // it once the helper reports nothing running. A failed poll stops it too, so a lost helper
        // is not restarted (and approved again) every two seconds.
        _clockTimer.Tick += async (_, _) =>
        {
            try { await RefreshClockMonitorAsync(); }
            catch (Exception exception)
            {
                _clockTimer.Stop();
                App.Record(exception);
                DirectClockStatus.Text = "Clock status unavailable: " + exception.Message;
            }
        };
        // A trial cut off before its original clock was restored (a crash or power loss) is offered
        // for recovery at once, not only after the next status poll.
        try
        {
            RecoverDirectClockButton.Visibility = ClockTrialManager.ReadJournal() is { State: not ClockTrialState.Restored }
                ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception exception) when (exception is System.IO.IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        { App.Record(exception); }
    }

    /// <summary>Lists the inventory's GPUs for the Overclock page and shows the CPU's clock-control status.</summary>
    private void RefreshOverclockHardware()
    {
        var gpus = _inventory?.Items.Where(i => i.Category == "GPU").ToArray() ?? [];
        var selected = OverclockHardware.SelectedItem;
        OverclockHardware.ItemsSource = gpus;
        // Items are records, so the same adapter is found again after a new inventory read.
        OverclockHardware.SelectedItem = gpus.FirstOrDefault(g => g.Equals(selected)) ?? (gpus.Length == 1 ? gpus[0] : null);
        var cpu = CpuTuningInfo.Inspect(_inventory?.Items.FirstOrDefault(i => i.Category == "CPU"));
        CpuName.Text = cpu.Name;
        CpuStatus.Text = cpu.Status;
        CpuDetail.Text = cpu.Detail;
        CpuSourceButton.Tag = cpu.Source;
        CpuSourceButton.Visibility = cpu.Source.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SelectOverclockHardware(object sender, SelectionChangedEventArgs e)
    {
        // A probed clock control belongs to the adapter it was read from, so any change drops it.
        _directClock = null;
        DirectClockControls.Visibility = Visibility.Collapsed;
        _tuningRoute = OverclockHardware.SelectedItem is HardwareItem item ? GpuTuningRoute.For(item) : null;
        // A location the user picked and verified is kept; otherwise the standard places are searched.
        if (_tuningRoute is { HasVendorRoute: true } route && !_tuningToolPaths.ContainsKey(route.Vendor)
            && GpuTuningTools.Find(route.Vendor) is { } path)
            _tuningToolPaths[route.Vendor] = path;
        ShowTuningRoute();
        RefreshTuningMeasurement();
    }

    private void ShowTuningRoute()
    {
        var route = _tuningRoute;
        TuningRouteText.Text = route is null ? "Select the graphics adapter Fortnite uses."
            : !route.HasVendorRoute ? route.TuneInstructions
            : _tuningToolPaths.TryGetValue(route.Vendor, out var path) ? $"{route.AppName}: {path}"
            : $"{route.AppName} was not found. Install it from the download page, or locate it.";
        TuningInstructions.Text = route?.TuneInstructions ?? "";
        RestoreInstructions.Text = route?.RestoreInstructions ?? "";
    }

    private async void OpenTuningApp(object sender, RoutedEventArgs e) => await Run(() => OpenVendorApp(false));
    private async void RestoreVendorTuning(object sender, RoutedEventArgs e) => await Run(() => OpenVendorApp(true));

    private async Task OpenVendorApp(bool restore)
    {
        var route = _tuningRoute ?? throw new InvalidOperationException("Select a GPU first.");
        var path = _tuningToolPaths.GetValueOrDefault(route.Vendor)
            ?? throw new InvalidOperationException($"{route.AppName} was not found. Install it or locate it first.");
        // Open checks the vendor's signature again and starts exactly the verified file.
        await Task.Run(() => GpuTuningTools.Open(path, route.Vendor));
        Notify(Kind.Info, restore ? route.RestoreInstructions : $"{route.AppName} opened. {route.TuneInstructions}");
    }

    private async void LocateTuningApp(object sender, RoutedEventArgs e) => await Run(async () =>
    {
        var route = _tuningRoute ?? throw new InvalidOperationException("Select a GPU first.");
        var names = GpuTuningTools.ExecutableNames(route.Vendor);
        var dialog = new OpenFileDialog { Filter = $"{route.AppName} ({string.Join(", ", names)})|{string.Join(";", names)}", CheckFileExists = true };
        if (dialog.ShowDialog(this) != true) return;
        // The chosen file is kept only once it is the vendor's own signed application.
        var signer = await Task.Run(() => GpuTuningTools.Verify(dialog.FileName, route.Vendor));
        _tuningToolPaths[route.Vendor] = dialog.FileName;
        ShowTuningRoute();
        Notify(Kind.Success, $"{route.AppName} found and verified (signed by {signer}).");
    });

    private void OpenTuningGuide(object sender, RoutedEventArgs e) { if (_tuningRoute is { GuideUrl.Length: > 0 } route) Open(route.GuideUrl); }
    private void OpenTuningDownload(object sender, RoutedEventArgs e) { if (_tuningRoute is { DownloadUrl.Length: > 0 } route) Open(route.DownloadUrl); }
    private void OpenCpuSource(object sender, RoutedEventArgs e) { if (CpuSourceButton.Tag is string { Length: > 0 } url) Open(url); }

    private async void ReadDirectClock(object sender, RoutedEventArgs e) => await Run(ProbeDirectClock);

    private void ApplyDirectClockProbe(ClockControl control, ClockReading reading)
    {
        _directClock = control;
        // Targets follow ClockTrial.Validate: inside the driver's range, on its step grid counted
        // from Minimum, different from the current value and at most one small change (25 MHz or
        // one driver step) away from it.
        var targets = new List<int>();
        if (control.Step > 0 && control.Minimum < control.Maximum)
        {
            long limit = Math.Max(25, control.Step);
            long low = Math.Max(control.Minimum, control.Current - limit), high = Math.Min(control.Maximum, control.Current + limit);
            for (long target = control.Minimum + (low - control.Minimum + control.Step - 1) / control.Step * control.Step; target <= high; target += control.Step)
                if (target != control.Current) targets.Add((int)target);
        }
        DirectClockTarget.ItemsSource = targets;
        DirectClockTarget.SelectedIndex = -1;
        DirectClockCurrent.Text = $"{control.Name} · {control.Label}: {control.Current} now. Driver range {control.Minimum}–{control.Maximum}, step {control.Step}.";
        DirectClockSensorsText.Text = SensorText(reading);
        DirectClockControls.Visibility = Visibility.Visible;
        DirectClockStatus.Text = targets.Count > 0
            ? "Driver support read. Choose a target and a trial length; the original is always restored afterwards."
            : "The driver reports no setting within one small change of the current value.";
        UpdateDirectClockButtons();
    }

    private static string SensorText(ClockReading reading)
    {
        static string Show(double? value, string unit) => value is { } v ? $"{v:F0} {unit}" : "unavailable";
        return $"Sensors at {reading.At.ToLocalTime():HH:mm:ss}: GPU {Show(reading.TemperatureC, "°C")}, hotspot {Show(reading.HotspotC, "°C")}, "
            + $"power {Show(reading.PowerWatts, "W")}, clock {Show(reading.ClockMhz, "MHz")}." + (string.IsNullOrEmpty(reading.Fault) ? "" : " Fault: " + reading.Fault);
    }

    private void UpdateDirectClockButtons()
    {
        bool idle = !_busy && !_directClockRunning;
        ReadDirectClockButton.IsEnabled = idle && _tuningRoute?.HasVendorRoute == true;
        StartDirectClockButton.IsEnabled = idle && _directClock is not null;
        DirectClockTarget.IsEnabled = DirectClockSeconds.IsEnabled = DirectClockRisk.IsEnabled = !_directClockRunning;
        KeepDirectClockButton.IsEnabled = RecoverDirectClockButton.IsEnabled = idle;
        StopDirectClockButton.Visibility = _directClockRunning ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void StartDirectClock(object sender, RoutedEventArgs e) => await Run(async () =>
    {
        var control = _directClock ?? throw new InvalidOperationException("Read driver support first.");
        if (DirectClockTarget.SelectedItem is not int target) throw new InvalidOperationException("Choose a target setting first.");
        var seconds = Number(DirectClockSeconds, "the trial length");
        // The helper's trial makes the same checks; making them here refuses a bad choice before
        // Windows asks for approval.
        ClockTrial.Validate(control, target, seconds);
        await _helper.SendAsync(new HelperRequest("clock-start", Duration: seconds, ClockVendor: control.Vendor, ClockDevice: control.DeviceId,
            ClockExpected: control.Current, ClockTarget: target, ClockRiskAccepted: DirectClockRisk.IsChecked == true), _operation!.Token);
        _directClockRunning = true;
        _clockTimer.Start();
        await RefreshClockMonitorAsync();
    });

    private async void KeepDirectClock(object sender, RoutedEventArgs e) => await Run(async () =>
    {
        await _helper.SendAsync(new HelperRequest("clock-keep", ClockRiskAccepted: DirectClockRisk.IsChecked == true), _operation!.Token);
        _directClockRunning = true;
        _clockTimer.Start();
        await RefreshClockMonitorAsync();
    });

    /// <summary>
    /// Stopping does not go through Run, so the original clock can be put back even while another
    /// step is busy.
    /// </summary>
    private async void StopDirectClock(object sender, RoutedEventArgs e)
    {
        try
        {
            await _helper.SendAsync(new HelperRequest("clock-stop"));
            await RefreshClockMonitorAsync();
        }
        catch (Exception exception)
        {
            App.Record(exception);
            Notify(Kind.Error, exception.Message);
        }
    }

    private async void RecoverDirectClock(object sender, RoutedEventArgs e) => await Run(async () =>
    {
        await _helper.SendAsync(new HelperRequest("clock-recover"), _operation!.Token);
        await RefreshClockMonitorAsync();
    });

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
            && status.Journal.State != ClockTrialState.Restored
            && !status.Running
            ? Visibility.Visible
            : Visibility.Collapsed;
        // Button states are recomputed after the running flag and clock handle settle.
        UpdateDirectClockButtons();
        RefreshTuningMeasurement();
    }
}
