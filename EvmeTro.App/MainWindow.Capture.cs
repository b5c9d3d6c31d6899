/*
 * Backs the main window's Fortnite actions: reading the game's last launch to confirm which
 * applied settings took effect, diffing the game's config before and after a menu change to learn
 * which keys it touches, and running frame-time measurement experiments. `_snapshot` carries the
 * config bytes from TakeSnapshot to CompareSnapshot. A measured run flows from ShippingPid to
 * CaptureAsync, which gets a CSV and telemetry. CreateRun then turns them into a BenchmarkRun, and
 * the run is added to the current experiment in `_benchmarks`. The experiment's Phase picks the
 * baseline or optimized group and decides when CheckAll reruns. The async handlers go through Run
 * and read their cancellation token from `_operation` with the null-forgiving operator, so it must
 * be set while they run.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using EvmeTro.Core;
using EvmeTro.Windows;

namespace EvmeTro.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Reads the newest log report, asks FortniteVerifier which engine changes it confirms, and
    /// writes a summary with one line per change. quiet only hides the success toast; ignored
    /// settings always raise a warning.
    /// </summary>
    private void ReadLaunch(bool quiet)
    {
        var report = FortniteLog.Read(FortniteLog.LatestPath);
        // A null report means no finished launch was found, so nothing is verified.
        if (report is null) { LaunchReport.Text = "No finished game launch in Fortnite's log yet."; return; }
        var changes = FortniteVerifier.Check(_engine, report);
        // When LoadedAt is null, the null-conditional call formats as empty text, so the line
        // starts with "Loaded  ·".
        LaunchReport.Text = $"Loaded {report.LoadedAt?.ToLocalTime():MMM d, HH:mm} · {report.Build}\n{FortniteVerifier.Summary(report)}" +
            (changes.Count == 0 ? "" : "\n" + string.Join("\n", changes.Select(r => (r.Applied ? "✓ used by the game" : "✗ NOT used by the game, now read-only") + ": " + r.Title)));
        // With 3 changes of which 1 was not applied, this warns "ignored 1 setting(s)" even when
        // quiet is true.
        if (changes.Any(r => !r.Applied)) Notify(Kind.Warning, $"Fortnite ignored {changes.Count(r => !r.Applied)} setting(s) at its last launch. They're now read-only for this game version (details on the Fortnite page).");
        else if (!quiet) Notify(Kind.Success, changes.Count == 0
            ? "Read Fortnite's last launch. No EvmeTro setting was waiting to be confirmed."
            : $"Fortnite used all {changes.Count} EvmeTro setting(s) at its last launch.");
    }

    private async void CheckLaunch(object sender, RoutedEventArgs e) => await Run(async () => { ReadLaunch(false); await CheckAll(); });
    /// <summary>
    /// The folder is created first so the shell has something to open before any backup exists.
    /// </summary>
    private void OpenBackups(object sender, RoutedEventArgs e) { Directory.CreateDirectory(FortniteBackups.Folder); Open(FortniteBackups.Folder); }

    private void TakeSnapshot(object sender, RoutedEventArgs e)
    {
        try
        {
            // The game writes its settings when it exits, so a snapshot taken while it runs could
            // be overwritten before Compare.
            if (FortniteProvider.IsRunning()) throw new InvalidOperationException("Close Fortnite before taking the snapshot.");
            // ConfigurationFile returns the file as Base64 text; the decoded bytes are what
            // CompareSnapshot parses later.
            _snapshot = Convert.FromBase64String(ConfigurationFile.Read(FortniteProvider.Inspect().ConfigPath).Data);
            DiffBox.Text = "Snapshot taken. Now start Fortnite, change ONE setting in its menu, apply it, close the game and press Compare.";
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException)
        { Notify(Kind.Warning, ex.Message); }
    }

    private void CompareSnapshot(object sender, RoutedEventArgs e)
    {
        try
        {
            if (_snapshot is null) throw new InvalidOperationException("Take a snapshot first.");
            if (FortniteProvider.IsRunning()) throw new InvalidOperationException("Close Fortnite first; it writes its settings when it exits.");
            // Reads the config again, decodes and parses it, so both sides of the diff go through
            // the same IniDocument parser.
            var now = IniDocument.Parse(Convert.FromBase64String(ConfigurationFile.Read(FortniteProvider.Inspect().ConfigPath).Data));
            var diff = IniDocument.Diff(IniDocument.Parse(_snapshot), now);
            // Key names are sorted by pattern. Keys starting with Last or Cached, or containing
            // Time, Count or Stats in any case, count as bookkeeping; a key like FrameRateLimit
            // stays a setting.
            var bookkeeping = diff.Where(d => d.Key.StartsWith("Last", StringComparison.OrdinalIgnoreCase) || d.Key.Contains("Time", StringComparison.OrdinalIgnoreCase)
                || d.Key.Contains("Count", StringComparison.OrdinalIgnoreCase) || d.Key.StartsWith("Cached", StringComparison.OrdinalIgnoreCase) || d.Key.Contains("Stats", StringComparison.OrdinalIgnoreCase)).ToArray();
            // Except also drops duplicate diff entries. A null Before means the key was not in the
            // snapshot, and a null After means it was removed.
            var settingKeys = diff.Except(bookkeeping).Select(d => $"[{d.Section}] {d.Key}: {d.Before ?? "(absent)"} → {d.After ?? "(removed)"}").ToArray();
            // Only a non-empty result is recorded, each line prefixed with the local time.
            if (settingKeys.Length > 0) FortniteSchemaStore.Installed.RecordLearned(settingKeys.Select(l => $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm} {l}"));
            // Bookkeeping is listed by key name only, deduplicated because one key can change in
            // several sections.
            DiffBox.Text = (settingKeys.Length == 0 ? "No setting keys changed." : "Changed by the game menu (recorded for this game version):\n" + string.Join("\n", settingKeys))
                + (bookkeeping.Length == 0 ? "" : "\n\nAlso changed (game bookkeeping, not recorded): " + string.Join(", ", bookkeeping.Select(n => n.Key).Distinct()));
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or InvalidDataException or UnauthorizedAccessException) { Notify(Kind.Warning, ex.Message); }
    }

    /// <summary>
    /// UseShellExecute lets a URL or folder path open with its default handler instead of being
    /// started as a program.
    /// </summary>
    private static void Open(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    private void OpenFortniteGuide(object sender, RoutedEventArgs e) => Open(FortniteProvider.RenderingGuide);
    private void OpenNvidia(object sender, RoutedEventArgs e) => Open("https://developer.nvidia.com/nvapi");
    private void OpenAmd(object sender, RoutedEventArgs e) => Open("https://gpuopen.com/adlx/");
    private void OpenIntel(object sender, RoutedEventArgs e) => Open("https://intel.github.io/drivers.gpu.control-library/Control/api.html");
    private async void RefreshInventory(object sender, RoutedEventArgs e) => await Run(async () => { await LoadInventory(); Notify(Kind.Success, "Hardware read again."); });
    private async void InstallCaptureTool(object sender, RoutedEventArgs e) => await Run(InstallCaptureToolAsync);
    private async Task InstallCaptureToolAsync()
    {
        BenchmarkStatus.Text = "Downloading Intel's official PresentMon 2.3.1. Its SHA-256 and Intel signature are checked before it can run.";
        // The Progress object captures the context current here, so its callbacks can set
        // BenchmarkStatus.Text; a value of 42.6 shows as "43%".
        await CaptureDependency.InstallAsync(new Progress<double>(p => BenchmarkStatus.Text = $"Downloading PresentMon {p:F0}% · checked before use"), _operation!.Token);
        BenchmarkStatus.Text = "PresentMon 2.3.1 is installed and verified.";
    }
    /// <summary>
    /// Does nothing when no operation is active.
    /// </summary>
    private void CancelOperation(object sender, RoutedEventArgs e) => _operation?.Cancel();

    /// <summary>
    /// Returns the id of the first game process with the shipping name, compared
    /// case-insensitively, and throws if there is none. The Id is read before the finally block
    /// disposes every Process object, including the one returned.
    /// </summary>
    private static int ShippingPid()
    {
        var processes = FortniteProvider.GameProcesses();
        try { return (processes.FirstOrDefault(p => p.ProcessName.Equals(FortniteProvider.ShippingProcess, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException("Start Fortnite and go to your scene first.")).Id; }
        finally { foreach (var p in processes) p.Dispose(); }
    }
    /// <summary>
    /// Returns the capture CSV path and the telemetry sampled during it. The sampler is disposed on
    /// every path, including a failed or cancelled capture.
    /// </summary>
    private async Task<(string Path, RunTelemetry Telemetry)> CaptureAsync(int duration, int warmup, CancellationToken token)
    {
        var pid = ShippingPid(); var sampler = new TelemetrySampler(pid);
        try
        {
            var folder = Path.Combine(AppPaths.Data, "captures"); Directory.CreateDirectory(folder);
            // An elevated process captures in-process. Otherwise the helper writes to a file named
            // with UTC time plus a GUID, so two captures in the same second don't collide.
            Task<string> capture = Elevation.IsElevated
                ? new CaptureService().CaptureAsync(pid, duration, warmup, token)
                : _helper.CaptureAsync(pid, duration, warmup, Path.Combine(folder, $"capture-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.csv"), token);
            // If the capture is still running once the warmup delay ends, sampling starts; with a
            // warmup of 5, it begins about 5 seconds in. If the capture ends first, the sampler
            // never starts. A cancelled token also ends the delay, and the capture's outcome then
            // surfaces at the next await.
            if (await Task.WhenAny(capture, Task.Delay(TimeSpan.FromSeconds(warmup), token)) != capture) sampler.Start();
            var csv = await capture;
            return (csv, sampler.Stop());
        }
        finally { sampler.Dispose(); }
    }

    /// <summary>
    /// Builds a key of the applied ChangeId=value pairs, sorted so the same set always gives the
    /// same text. It keeps the first 12 hex characters of the SHA-256, which is 48 bits, and
    /// appends the game's reported settings.
    /// </summary>
    private string SettingsFingerprint()
    {
        var enabled = string.Join(";", _engine.Entries().Where(x => x.Status == EntryStatus.Applied).Select(x => x.ChangeId + "=" + x.After.Data).Order());
        var game = FortniteLog.Read(FortniteLog.LatestPath) is { } report ? FortniteVerifier.Summary(report) : "game settings not reported";
        return "EvmeTro " + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(enabled)))[..12] + " | " + game;
    }

    private BenchmarkRun CreateRun(string csv, string group, string scene, int warmup, string version, string settings, bool userConfirmedNative, string source, RunTelemetry? telemetry = null, Guid? experiment = null)
    {
        var statistics = BenchmarkAnalyzer.Import(csv, userConfirmedNative, "FortniteClient-Win64-Shipping.exe");
        // `?? []` covers a missing inventory; the resulting empty text then trips the check below.
        var identity = string.Join(";", _inventory?.Items.Where(x => x.Category == "Driver").Select(x => x.Name + "=" + x.Details) ?? []);
        var hardware = string.Join(";", _inventory?.Items.Where(x => x.Category is "CPU" or "GPU" or "Memory module").Select(x => x.Name) ?? []);
        if (string.IsNullOrWhiteSpace(identity) || string.IsNullOrWhiteSpace(hardware)) throw new InvalidOperationException("Hardware information isn't available yet. Open This PC and press Read hardware again.");
        // The run counts as native when any native evidence exists. The source text is extended
        // only when that evidence is PresentMon frame types.
        return new BenchmarkRun(Guid.NewGuid(), DateTimeOffset.UtcNow, group, scene, warmup, version, identity,
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(hardware))), settings, statistics.NativeEvidence.Length > 0,
            BenchmarkAnalyzer.HashFile(csv), source + (statistics.NativeEvidence == "FrameType" ? "; native rendering from PresentMon frame types" : ""), statistics, telemetry, experiment);
    }

    /// <summary>
    /// Only checks that the text parses as an int; ranges are not checked here.
    /// </summary>
    private static int Number(TextBox box, string name) => int.TryParse(box.Text, out var value) ? value : throw new InvalidOperationException($"Enter a whole number for {name}.");

    private async void StartExperiment(object sender, RoutedEventArgs e) => await Run(async () =>
    {
        if (_directClockRunning) throw new InvalidOperationException("Stop the direct clock trial before starting a measurement experiment.");
        var ids = _rows.Where(r => r.Include && r.Actionable).Select(r => r.Id).ToArray();
        var scene = SceneBox.Text; var runs = Number(RunsBox, "runs"); var warmup = Number(WarmupBox, "warmup"); var duration = Number(DurationBox, "capture");
        // Validation runs before any download or elevation prompt, so bad input triggers neither.
        _benchmarks.ValidateStart(scene, runs, warmup, duration, ids);
        // The tool is downloaded only when missing; an existing file is verified again at each
        // start.
        if (!File.Exists(CaptureDependency.Path)) await InstallCaptureToolAsync();
        else await CaptureDependency.VerifyAsync(CaptureDependency.Path, _operation!.Token);
        if (!Elevation.IsElevated)
        {
            Notify(Kind.Info, "Approve the Windows prompt so EvmeTro can capture frame times.");
            await _helper.EnsureStartedAsync(_operation!.Token);
        }
        var experiment = _benchmarks.Start(scene, runs, warmup, duration, ids);
        Notify(Kind.Success, $"Measuring {experiment.ChangeIds.Count} change(s). Record {experiment.Runs} baseline runs: in Fortnite, press Ctrl+Alt+F9 at the start of your scene.");
    });

    private async void CaptureRun(object sender, RoutedEventArgs e) => await Run(async () =>
    {
        var experiment = _benchmarks.Current ?? throw new InvalidOperationException("Press Start measuring first.");
        if (experiment.Phase != ExperimentPhase.Baseline && experiment.Phase != ExperimentPhase.Optimized) throw new InvalidOperationException("This step doesn't record runs. Follow the steps on the Measure FPS page.");
        var group = experiment.Phase == ExperimentPhase.Baseline ? "Baseline" : "Optimized"; MessageBeep(0x40); // Asterisk (Information)
        var (csv, telemetry) = await CaptureAsync(experiment.Duration, experiment.Warmup, _operation!.Token);
        // Importing the CSV and hashing run on the thread pool, together with SettingsFingerprint
        // and Inspect.
        var run = await Task.Run(() => CreateRun(csv, group, experiment.Scene, experiment.Warmup, FortniteProvider.Inspect().Version, SettingsFingerprint(), false, "PresentMon 2.3.1 external ETW", telemetry, experiment.Id));
        // AddRun can move the experiment's Phase, which is why Complete is checked afterwards.
        _benchmarks.AddRun(experiment, run);
        // Two beeps 250 ms apart mark the end of a capture, distinct from the single beep at its
        // start.
        MessageBeep(0x30);
        await Task.Delay(250);
        MessageBeep(0x30);
        Notify(Kind.Success, $"{group} run recorded: {run.Average} FPS, 1% low {run.Low}, limited by {run.Bound}.");
        RefreshRuns();
        if (experiment.Phase == ExperimentPhase.Complete) await CheckAll();
    });

    private async void RevertExperiment(object sender, RoutedEventArgs e) => await Run(async () =>
    {
        // Only the most recent finished experiment can be undone.
        var experiment = _benchmarks.Document.Experiments.LastOrDefault(x => x.Phase == ExperimentPhase.Complete)
            ?? throw new InvalidOperationException("There's no finished measurement to undo.");
        if (experiment.ExternalTuning is not null)
        {
            NavOverclock.IsChecked = true; // take the person to the vendor tab that owns the clocks
            Notify(Kind.Info, "Restore your saved profile in the vendor app. EvmeTro cannot undo external GPU tuning.");
            return;
        }
        if (FortniteProvider.IsRunning()) throw new InvalidOperationException("Close Fortnite first.");
        // Picks open entries from this experiment's changes created since it started. They are
        // reversed so they are restored opposite to the order Entries lists them.
        var entries = _engine.Entries().Where(x => x.Open && experiment.ChangeIds.Contains(x.ChangeId) && x.CreatedAt >= experiment.StartedAt).Reverse().ToArray();
        ExplainApproval(false);
        // Restores one at a time, each awaited before the next.
        foreach (var entry in entries) await Task.Run(() => _engine.RestoreAsync(false, entry.Id, _operation!.Token));
        // SessionWatch is disarmed only once no open temporary entry remains.
        if (!_engine.Entries().Any(x => x.Open && x.Temporary)) SessionWatch.Disarm();
        await CheckAll();
        Notify(Kind.Success, $"Undid {entries.Length} change(s) from the measurement.");
    });

    private void AbandonExperiment(object sender, RoutedEventArgs e)
    {
        // Refuses while a capture runs, so a run isn't added to an abandoned experiment.
        if (_busy) { Notify(Kind.Info, "Cancel the capture before stopping its measurement."); return; }
        var experiment = _benchmarks.Current;
        if (experiment is not null)
        {
            // Abandoning only changes the phase and saves; no entries are restored, and without a
            // current experiment only the view is refreshed.
            experiment.Phase = ExperimentPhase.Abandoned;
            _benchmarks.Save();
            Notify(Kind.Info, "Measurement stopped. Its runs stay in the history." + (experiment.ExternalTuning is null ? "" : " Restore external tuning in the vendor app; stopping does not restore clocks."));
        }
        RefreshExperiment();
    }
}
