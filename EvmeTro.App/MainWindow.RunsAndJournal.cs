/*
 * Drives the FPS measurement workflow and the change journal views of the main window. RefreshRuns
 * rebuilds the run list and the result panel, then calls RefreshExperiment. RefreshExperiment sets
 * button visibility, step highlighting and the instructions from the running experiment, or from
 * the last completed one when none is running. The capture and import handlers validate the form
 * through Metadata and build a run on a worker thread. SaveManual then rejects a duplicate
 * capture, persists the new run and refreshes the view. Each journal handler reads the entry from
 * the clicked element's DataContext, asks the engine to restore or resolve it, calls CheckAll, and
 * reports the entry's resulting status.
 */
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EvmeTro.Core;

namespace EvmeTro.App;

public partial class MainWindow
{
    private void RefreshExperiment()
    {
        // Returns without doing anything while ExperimentTitle is still null, so a call made
        // before the named XAML elements exist changes nothing.
        if (ExperimentTitle is null) return;
        // Falls back to the last completed experiment, so its result and step display stay visible
        // after measuring ends and Current becomes null.
        var experiment = _benchmarks.Current ?? _benchmarks.Document.Experiments.LastOrDefault(x => x.Phase == ExperimentPhase.Complete);
        StartExperimentButton.Visibility = _benchmarks.Current is null ? Visibility.Visible : Visibility.Collapsed;
        CaptureRunButton.Visibility = experiment?.Phase is ExperimentPhase.Baseline or ExperimentPhase.Optimized ? Visibility.Visible : Visibility.Collapsed;
        ApplyContinueButton.Visibility = experiment?.Phase == ExperimentPhase.Applying ? Visibility.Visible : Visibility.Collapsed;
        // Undo is offered only for a finished experiment whose verdict was Regression or
        // NoMeasurableEffect; Improved, NotEnoughRuns and NotComparable results hide it.
        RevertExperimentButton.Visibility = experiment?.Phase == ExperimentPhase.Complete && experiment.Result is { Verdict: Verdict.Regression or Verdict.NoMeasurableEffect } ? Visibility.Visible : Visibility.Collapsed;
        // A non-null ExternalTuning switches the apply and revert buttons, and later the texts, to
        // wording for tuning done in a vendor app.
        var external = experiment?.ExternalTuning;
        ApplyContinueButton.Content = external is null ? "Apply changes and continue" : "Continue on Overclock";
        RevertExperimentButton.Content = external is null ? "Undo these changes" : "Restore in vendor app";
        RefreshTuningMeasurement();
        var steps = new[] { Step1, Step2, Step3, Step4 };
        // Maps the phase to the highlighted step. Null or unknown gives -1, so no step is current
        // and none counts as done; all four are grey. For Optimized the index is 2: Step1 and
        // Step2 are green, Step3 gets the gradient and Step4 stays grey.
        var index = experiment?.Phase switch
        {
            ExperimentPhase.Baseline => 0,
            ExperimentPhase.Applying => 1,
            ExperimentPhase.Optimized => 2,
            ExperimentPhase.Complete => 3,
            _ => -1
        };
        for (var i = 0; i < steps.Length; i++)
        {
            steps[i].Background = i == index ? (Brush)FindResource("YayGradient")
                : i < index ? Palette.GreenBg : (Brush)FindResource("Surface2");
            // Each step is assumed to hold a single TextBlock as its child; any other child makes
            // this cast throw.
            var text = (TextBlock)steps[i].Child;
            text.Foreground = i == index ? (Brush)FindResource("AccentInk")
                : i < index ? Palette.Green : Palette.Grey;
        }
        if (experiment is null)
        {
            ExperimentTitle.Text = "No measurement running";
            ExperimentText.Text = "Tick the changes to test on Home (one change at a time gives the clearest answer), check the scene above, then press Start measuring.";
            return;
        }
        var runs = _benchmarks.RunsOf(experiment);
        // For built-in changes this joins the titles, using the raw id when Describe returns null.
        // For example, "a,b" with only "a" described becomes "Title A, b". In the phase switch
        // below, any phase not listed, including Complete, takes the result branch.
        var selected = external is not null ? $"{external.DeviceName}: external {external.Vendor} tuning"
            : string.Join(", ", experiment.ChangeIds.Select(id => _engine.Describe(id)?.Title ?? id));
        (ExperimentTitle.Text, ExperimentText.Text) = experiment.Phase switch
        {
            ExperimentPhase.Baseline => ("Step 1 · Baseline runs", MeasurementInstructions("Baseline")),
            ExperimentPhase.Applying => external is not null ? ("Step 2 · Tune in the vendor app",
                $"Baseline done: {Average(runs, "Baseline")}. Open Overclock, tune and test in the vendor app, then record what changed and continue there.")
                : ("Step 2 · Apply the changes",
                $"Baseline done: {Average(runs, "Baseline")}. {Bottleneck(runs)}\nClose Fortnite, then press Apply changes and continue. Testing: {selected}."),
            ExperimentPhase.Optimized => ("Step 3 · Optimized runs", MeasurementInstructions("Optimized")),
            _ => (
                experiment.Result?.Headline ?? "Result",
                $"{Explain(experiment.Result)} {Bottleneck(runs)}\nTested: {selected}." + (external is null
                    ? (experiment.Result is { Verdict: Verdict.Regression } ? "\nThis made things worse on your PC. Press Undo these changes."
                        : experiment.Result is { Verdict: Verdict.NoMeasurableEffect } ? "\nNo measurable benefit. You can undo it; changes tested on their own with no benefit are no longer preselected."
                        : "")
                    : $"\nExternal tuning must be restored in the vendor app if it does not help. FPS runs do not certify stability. Before: {external.BeforeNotes}\nAfter: {external.AfterNotes}"))
        };
    }

    /// <summary>The run steps of a capture phase, with the count recorded so far in that group.</summary>
    private string MeasurementInstructions(string group)
    {
        // Returns an empty string when no experiment is running.
        if (_benchmarks.Current is not { } experiment) return "";
        // Counts only the runs of the requested group. With 2 Baseline runs and experiment.Runs of
        // 5, the text starts "2 of 5 baseline runs recorded."
        var recorded = _benchmarks.RunsOf(experiment).Count(r => r.Group == group);
        return $"{recorded} of {experiment.Runs} {group.ToLowerInvariant()} runs recorded.\nStart Fortnite and go to the start of your scene ({experiment.Scene}). "
            + $"Press Ctrl+Alt+F9 (or Capture run now): EvmeTro waits {experiment.Warmup} s, then captures {experiment.Duration} s. Play the same route each time and keep the game settings unchanged.";
    }

    private static string Average(IReadOnlyList<BenchmarkRun> runs, string group)
    {
        var groupRuns = runs.Where(r => r.Group == group).ToArray();
        // Each run contributes its native FPS and 1% low where present, otherwise its presentation
        // values. With native 120 and a run with only presentation 140, this shows "130 FPS". The
        // "(presentation proxy)" suffix is added unless every run in the group had native FPS.
        return groupRuns.Length == 0 ? "no runs" : $"{groupRuns.Average(r => r.Statistics.NativeFps ?? r.Statistics.PresentationFps):F0} FPS, 1% low {groupRuns.Average(r => r.Statistics.NativeOnePercentLow ?? r.Statistics.OnePercentLow):F0}" +
            (groupRuns.All(r => r.Statistics.NativeFps is not null) ? "" : " (presentation proxy)");
    }

    private static string Bottleneck(IReadOnlyList<BenchmarkRun> runs)
    {
        // Takes the first word of each baseline run's Bound and keeps the most frequent one. For
        // "GPU x", "GPU" and "CPU", the result is "GPU". On a tie MaxBy keeps the group seen
        // first, and with no baseline runs the key is null, which gives an empty string.
        var bound = runs.Where(r => r.Group == "Baseline").GroupBy(r => r.Bound.Split(' ')[0]).MaxBy(g => g.Count())?.Key;
        return bound switch
        {
            "GPU" => "Your graphics card was the limit: 3D resolution, effects and rendering mode help most.",
            "CPU" => "Your CPU was the limit: 3D resolution won't help much; Performance mode, lower view distance, the scheduling changes and fewer background apps can.",
            _ => ""
        };
    }

    /// <summary>
    /// NotEnoughRuns and NotComparable both show the comparison's reason. A null comparison or an unknown
    /// verdict gives an empty string.
    /// </summary>
    private static string Explain(Comparison? comparison) => comparison?.Verdict switch
    {
        Verdict.Improved => "A real improvement, bigger than the normal run-to-run wobble.",
        Verdict.Regression => "Worse, beyond the normal run-to-run wobble.",
        Verdict.NoMeasurableEffect => "No difference beyond the normal run-to-run wobble (the larger of 2% or three combined standard errors).",
        _ => comparison is { Verdict: Verdict.NotEnoughRuns or Verdict.NotComparable } ? "The runs couldn't be compared: " + comparison.Reason : ""
    };

    private void RefreshRuns()
    {
        // A fresh array, newest run first, replaces the list's source on every refresh.
        RunList.ItemsSource = _benchmarks.Document.Runs.OrderByDescending(r => r.At).ToArray();
        // Only a completed experiment whose result is marked Measured feeds the big result number.
        var complete = _benchmarks.Document.Experiments.LastOrDefault(x => x.Phase == ExperimentPhase.Complete && x.Result?.Measured == true);
        var current = _benchmarks.Current;
        // A completed result is shown only while nothing is being measured. A running experiment
        // always shows "Measuring…" with its baseline average.
        if (complete is not null && current is null)
        {
            // The format puts a plus sign on gains and a minus sign on losses. A change of 4.6
            // shows "+5% FPS" and -2.3 shows "-2% FPS".
            ResultBig.Text = $"{complete.Result!.FpsChange:+0;-0;0}% FPS";
            ResultBig.Foreground = complete.Result.Verdict == Verdict.Improved ? Palette.Green
                : complete.Result.Verdict == Verdict.Regression ? Palette.Red : (Brush)FindResource("Text");
            ResultSummary.Text = complete.Result.Headline + ". " + Explain(complete.Result);
        }
        else
        {
            ResultBig.Text = current is not null ? "Measuring…" : "Not measured yet";
            ResultBig.Foreground = (Brush)FindResource("Text");
            ResultSummary.Text = current is not null ? "Baseline so far: " + Average(_benchmarks.RunsOf(current), "Baseline") + "."
                : "Use Measure FPS to record before-and-after runs on this PC.";
        }
        // Runs last, so buttons and steps follow the run list that was just saved or loaded.
        RefreshExperiment();
    }

    private void SelectedRunChanged(object sender, SelectionChangedEventArgs e)
    {
        // The native-rendering line takes the first case that applies: FrameType evidence, then
        // the user's confirmation, then a count of generated frames, and otherwise unconfirmed.
        // Missing busy times show "?" and missing display latency shows "unavailable".
        if (RunList.SelectedItem is BenchmarkRun run)
            ComparisonText.Text = $"{run.Statistics.Stream}\nFrame times p50 / p95 / p99 / p99.9: {run.Statistics.P50Ms:F2} / {run.Statistics.P95Ms:F2} / {run.Statistics.P99Ms:F2} / {run.Statistics.P999Ms:F2} ms · spikes over 33 ms: {run.Statistics.SpikesOver33Ms}, over 50 ms: {run.Statistics.SpikesOver50Ms}\n" +
                $"Native rendering: {(run.Statistics.NativeEvidence == "FrameType" ? "every frame rendered by the game (PresentMon frame types)" : run.FrameGenerationOff ? "confirmed by you" : run.Statistics.GeneratedFrames > 0 ? $"{run.Statistics.GeneratedFrames} generated frames present, so this is a presentation proxy" : "unconfirmed, so this is a presentation proxy")}\n" +
                $"CPU busy {run.Statistics.CpuBusyMs?.ToString("F2") ?? "?"} ms, GPU busy {run.Statistics.GpuBusyMs?.ToString("F2") ?? "?"} ms per frame → limited by {run.Bound}. Display latency {run.Statistics.DisplayLatencyMs?.ToString("F1") ?? "unavailable"} ms.\n" +
                $"Input latency: {run.InputLatency}.\nSensors: {run.Sensors}.\nGame {run.GameVersion}. Settings: {run.Settings}\n{run.Source}";
    }

    /// <summary>
    /// Compares the runs of the current experiment, or of the last experiment in any phase. Only
    /// when no experiment exists are all recorded runs compared.
    /// </summary>
    private void CompareBenchmarks(object sender, RoutedEventArgs e) => ComparisonText.Text =
        BenchmarkAnalyzer.Compare((_benchmarks.Current ?? _benchmarks.Document.Experiments.LastOrDefault()) is { } experiment
            ? _benchmarks.RunsOf(experiment) : _benchmarks.Document.Runs);

    private (string Group, string Scene, int Duration, int Warmup, string GameVersion, string Settings, bool Native) Metadata()
    {
        // Both bounds are inclusive. A duration of 15 or 601, or a non-numeric box, throws the
        // same message. The warmup is parsed only after the duration has passed.
        if (!int.TryParse(DurationBox.Text, out var duration) || duration is < 20 or > 600 ||
            !int.TryParse(WarmupBox.Text, out var warmup) || warmup is < 0 or > 300)
            throw new InvalidOperationException("Use a capture of 20–600 seconds and warmup of 0–300 seconds.");
        if (string.IsNullOrWhiteSpace(SceneBox.Text)) throw new InvalidOperationException("Describe the repeatable scene first.");
        // The group comes from the Baseline radio button, and any other state means Optimized. A
        // blank settings box is replaced by SettingsFingerprint().
        return (BaselineRadio.IsChecked == true ? "Baseline" : "Optimized", SceneBox.Text.Trim(), duration, warmup,
            GameVersionBox.Text.Trim(), string.IsNullOrWhiteSpace(SettingsBox.Text) ? SettingsFingerprint() : SettingsBox.Text.Trim(), NativeBox.IsChecked == true);
    }

    private async void CaptureBenchmark(object sender, RoutedEventArgs e) => await Run(async () =>
    {
        // Metadata runs first, so invalid input throws before any warmup or capture starts.
        var (group, scene, duration, warmup, gameVersion, settings, native) = Metadata();
        BenchmarkStatus.Text = $"Warmup {warmup} s, then capture {duration} s. Nothing is injected into the game.";
        var (path, telemetry) = await CaptureAsync(duration, warmup, _operation.Token);
        // CreateRun runs on the thread pool with the captured file path and telemetry, and the
        // finished run is saved back on the calling context.
        SaveManual(await Task.Run(() => CreateRun(path, group, scene, warmup, gameVersion, settings, native, "PresentMon 2.3.1 external ETW", telemetry)));
    });

    private async void ImportBenchmark(object sender, RoutedEventArgs e) => await Run(async () =>
    {
        // The duration is discarded here, but Metadata still checks it, so an out-of-range
        // duration also blocks an import.
        var (group, scene, _, warmup, gameVersion, settings, native) = Metadata();
        var dialog = new OpenFileDialog { Filter = "PresentMon CSV (*.csv)|*.csv", CheckFileExists = true };
        // Closing or cancelling the dialog records nothing.
        if (dialog.ShowDialog(this) != true) return;
        SaveManual(await Task.Run(() => CreateRun(dialog.FileName, group, scene, warmup, gameVersion, settings, native,
            "User-imported PresentMon CSV; metadata attested by user")));
    });

    private void SaveManual(BenchmarkRun run)
    {
        // Runs are identified by the SHA-256 of their CSV, so importing the same file twice, or
        // re-importing a captured file, is refused before anything is added.
        if (_benchmarks.Document.Runs.Any(x => x.CsvSha256 == run.CsvSha256))
            throw new InvalidOperationException("This capture is already recorded. Use an independent run.");
        _benchmarks.Document.Runs.Add(run);
        _benchmarks.Save();
        RefreshRuns();
        // Selection is set after RefreshRuns has replaced ItemsSource, so the new run is found in
        // the new array and its details appear through SelectedRunChanged.
        RunList.SelectedItem = run;
        Notify(Kind.Success, $"Recorded {run.Statistics.Frames:N0} frames over {run.Statistics.DurationSeconds:F1} s: {run.Average} FPS, 1% low {run.Low}.");
    }

    private void RefreshJournalData()
    {
        var entries = _engine.Entries();
        // Rows are newest first, and an entry whose change has no description shows its raw change
        // id.
        JournalList.ItemsSource = entries.OrderByDescending(x => x.CreatedAt)
            .Select(x => new JournalRow(x, _engine.Describe(x.ChangeId)?.Title ?? x.ChangeId)).ToArray();
        // Open entries count as applied, and all others are reported as undone or kept. With 5
        // entries, 3 of them open and 1 waiting, the text reads "3 change(s) currently applied, 1
        // need your decision. 2 already undone or kept."
        var applied = entries.Where(x => x.Open).Count();
        // Waiting counts entries that are still in effect but unresolved; Applied, Conflict (not
        // verified as what was written) and Prepared (apply outcome unknown) all need a keep or
        // undo choice.
        var waiting = entries.Count(x => x.Status is EntryStatus.Applied or EntryStatus.Conflict or EntryStatus.Prepared);
        RecoveryStatus.Text = entries.Count == 0 ? "Nothing has been changed yet."
            : $"{applied} change(s) currently applied{(waiting > 0 ? $", {waiting} need your decision" : "")}. {entries.Count - applied} already undone or kept.";
    }

    private async void RefreshJournal(object sender, RoutedEventArgs e) => await Run(CheckAll);

    /// <summary>
    /// Journal buttons find their entry through the JournalRow bound as their DataContext. Any
    /// other sender throws, asking the user to refresh.
    /// </summary>
    private static JournalEntry EntryOf(object sender) =>
        (sender is FrameworkElement element && element.DataContext is JournalRow row)
            ? row.Entry : throw new InvalidOperationException("That entry is no longer available. Press Refresh.");

    private async void UndoEntry(object sender, RoutedEventArgs e) => await Run(async () =>
    {
        var entry = EntryOf(sender);
        ExplainApproval(false);
        // Restores just this entry by id, as a non-temporary restore, on a worker thread with the
        // shared cancellation token.
        await Task.Run(() => _engine.RestoreAsync(false, entry.Id, _operation.Token));
        await CheckAll();
        // The outcome is read back from the engine's entries after CheckAll, not from the restore
        // call. First throws if the entry has disappeared.
        var result = _engine.Entries().First(x => x.Id == entry.Id);
        if (result.Status == EntryStatus.Restored) Notify(Kind.Success, "Undone. The original value is back.");
        else Notify(Kind.Warning, "Couldn't undo automatically: " + result.Error);
    });

    private async void KeepEntry(object sender, RoutedEventArgs e) => await Run(async () =>
    {
        var entry = EntryOf(sender);
        // Passing true keeps the current value. No token is passed, and the call is not moved to a
        // worker thread.
        await _engine.ResolveAsync(entry.Id, true);
        await CheckAll();
        Notify(Kind.Success, "Kept the current value. EvmeTro won't change it back.");
    });

    private async void ForceRestoreEntry(object sender, RoutedEventArgs e) => await Run(async () =>
    {
        var entry = EntryOf(sender);
        // The dialog returns the index of the chosen button, and only 0, "Restore original", goes
        // ahead.
        if (YayDialog.Show(this, "Put the original value back?", "This replaces whatever the setting is right now with the value saved before EvmeTro changed it.",
                "Restore original", "Cancel") != 0) return;
        ExplainApproval(false);
        // Passing false restores the saved original, and the returned entry directly decides the
        // message.
        var result = await Task.Run(() => _engine.ResolveAsync(entry.Id, false, _operation.Token));
        await CheckAll();
        if (result.Status == EntryStatus.Restored) Notify(Kind.Success, "Original value restored and checked.");
        else Notify(Kind.Error, "Couldn't restore it: " + result.Error);
    });

    private async void RestoreSession(object sender, RoutedEventArgs e) => await RestoreChanges(true);
    private async void RestoreAll(object sender, RoutedEventArgs e) => await RestoreChanges(false);

    /// <summary>
    /// Restores every reversible change, or only temporary ones when temporary is true. Any result
    /// not Restored gives the warning first. An empty result list means nothing needed restoring.
    /// </summary>
    private Task Restore(bool temporary) => Run(async () =>
    {
        ExplainApproval(false);
        var results = await Task.Run(() => _engine.RestoreAsync(temporary, token: _operation.Token));
        await CheckAll();
        Notify(results.Any(x => x.Status != EntryStatus.Restored) ? Kind.Warning : Kind.Success,
            results.Any(x => x.Status != EntryStatus.Restored) ? "One or more changes need attention before restore is complete."
            : results.Count == 0 ? "Nothing. Everything EvmeTro changed is already back at its original value."
            : temporary ? "Temporary changes removed and checked. System defaults and applications were left as is."
            : "All reversible changes restored and checked.");
    });
}
