/*
 * Runs the main window of a WPF app that applies changes, selects profiles, records FPS
 * measurements and guides a before-and-after comparison of GPU tuning done in a vendor app. Every
 * button handler goes through Run, which lets only one operation run at a time, supplies the
 * cancellation token in _operation, turns exceptions into notices and refreshes the view
 * afterwards. The tuning handlers move a BenchmarkStore experiment through its baseline, applying
 * and optimized phases, and RefreshTuningMeasurement rebuilds the buttons and text from that
 * experiment. The constructor builds the grouped change list, loads benchmark history and queues
 * the startup checks for Loaded, while a 60-second timer refreshes the license.
 */
using System.ComponentModel;
using Microsoft.Win32;
using System.IO;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Data;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Runtime.InteropServices;
using EvmeTro.Core;
using EvmeTro.Windows;

namespace EvmeTro.App;

public partial class MainWindow : Window
{
	private readonly DispatcherTimer _clockTimer = new() { Interval = TimeSpan.FromSeconds(2) };
	/// <summary>
	/// Keyed by vendor; the Open and Restore buttons are enabled only when the selected route's
	/// vendor has an entry here.
	/// </summary>
	private readonly Dictionary<GpuVendor, string> _tuningToolPaths = [];
	private readonly ChangeEngine _engine = AppPaths.Engine(LicenseSession.Current);
	private readonly DispatcherTimer _licenseTimer = new() { Interval = TimeSpan.FromSeconds(60) };
	private readonly HelperClient _helper = new();
	private readonly BenchmarkStore _benchmarks = new(Path.Combine(AppPaths.Data, "benchmarks.json"));
	/// <summary>
	/// Index into Profiles and ProfileCards; 1 is the Competitive card, which the constructor
	/// checks, and the fallback in ProfileChecked.
	/// </summary>
	private int _profile = 1;
	private readonly Guid _session = Guid.NewGuid();
	private readonly List<ChangeRow> _rows;
	/// <summary>
	/// _busy is true while Run executes an operation; _checked becomes true after the first startup
	/// checks and only changes the wording of the busy notice.
	/// </summary>
	private bool _busy, _checked;
	/// <summary>
	/// Non-null only while Run executes an operation, so handlers that read _operation.Token must
	/// run inside Run.
	/// </summary>
	private CancellationTokenSource? _operation;
	private Inventory? _inventory;
	private byte[]? _snapshot;
	/// <summary>
	/// Id of the experiment whose notes were last copied into the note boxes, so a refresh does not
	/// overwrite text the user is typing.
	/// </summary>
	private Guid? _displayedTuningExperiment;
	private async void StartTuningMeasurement(object sender, RoutedEventArgs e) => await Run(async () =>
	{
		GpuTuningRoute route = _tuningRoute ?? throw new InvalidOperationException("Select the GPU Fortnite uses first.");
		if (_benchmarks.Current is not null) throw new InvalidOperationException("Finish or stop the existing measurement first.");
		if (!route.HasVendorRoute) throw new InvalidOperationException("Select an AMD, NVIDIA or Intel graphics adapter.");
		if (string.IsNullOrWhiteSpace(TuningBeforeNotes.Text))
			throw new InvalidOperationException("Export or record your current settings in the vendor app, then enter those details under Before tuning.");
		if (string.IsNullOrWhiteSpace(SceneBox.Text)) throw new InvalidOperationException("Describe the repeatable scene in Measure FPS first.");
		// For example, 5 runs, 30 s warmup and 60 s capture pass; 2 runs or a 10 s capture throw
		// before anything is installed or recorded.
		int runs = Number(RunsBox, "runs"), warmup = Number(WarmupBox, "warmup"), duration = Number(DurationBox, "capture");
		if (runs is < 3 or > 10 || warmup is < 0 or > 300 || duration is < 20 or > 600)
			throw new InvalidOperationException("Use 3–10 runs, 0–300 s warmup and 20–600 s capture in Measure FPS.");
		// A missing capture tool is installed; an existing one is verified with the operation's
		// token, so Cancel aborts the check.
		if (!File.Exists(CaptureDependency.Path)) await InstallCaptureToolAsync();
		else await CaptureDependency.VerifyAsync(CaptureDependency.Path, _operation.Token);
		// The helper is started before the experiment is created, so a failure here leaves no
		// half-started measurement behind.
		if (!Elevation.IsElevated) await _helper.EnsureStartedAsync(_operation.Token);
		// The after-tuning notes start empty; they are filled in later through ContinueGpuTuning.
		_benchmarks.StartGpuTuning(SceneBox.Text, runs, warmup, duration, new ExternalGpuTuning(route.DeviceName,
			route.DeviceIdentity, route.Vendor, TuningBeforeNotes.Text.Trim(), ""));
		TuningAfterNotes.Clear();
		Notify(Kind.Success, $"Record {runs} baseline runs before tuning. Use Ctrl+Alt+F9 at the start of the same Fortnite scene each time.");
		RefreshRuns();
	});

	/// <summary>
	/// Uses a synchronous lambda that returns a completed task, so it still passes through Run's
	/// busy gate and error handling.
	/// </summary>
	private async void ContinueTuningMeasurement(object sender, RoutedEventArgs e) => await Run(() =>
	{
		Experiment experiment = _benchmarks.Current ?? throw new InvalidOperationException("Start a tuning measurement first.");
		if (FortniteProvider.IsRunning()) throw new InvalidOperationException("Close Fortnite before confirming the tuning change.");
		if (string.IsNullOrWhiteSpace(TuningAfterNotes.Text)) throw new InvalidOperationException("Record what you changed in After tuning first.");
		if (YayDialog.Show(this, "Ready to measure your tuning?", "Continue only after saving your original settings, applying your change in the vendor app and completing its stability checks. Stop if you saw artifacts, overheating, a driver reset or a crash. EvmeTro does not monitor those conditions or certify stability.\n\nOverclocking can increase heat and power, cause instability or damage, and affect warranty coverage. You must restore vendor settings in the vendor app.", "I've tested — measure", "Cancel") != 0) return Task.CompletedTask;
		_benchmarks.ContinueGpuTuning(experiment, TuningAfterNotes.Text);
		Notify(Kind.Info, "Record the same runs again with the same game settings. Clock changes were made in the vendor app; EvmeTro has not applied any.");
		RefreshRuns();
		return Task.CompletedTask;
	});

	private async void ImportTuningRun(object sender, RoutedEventArgs e) => await Run(async () =>
	{
		Experiment experiment = _benchmarks.Current ?? throw new InvalidOperationException("Start a tuning measurement first.");
		// Runs are accepted only in the two capture phases of an experiment that has external
		// tuning attached.
		if (experiment.ExternalTuning is null || experiment.Phase is not (ExperimentPhase.Baseline or ExperimentPhase.Optimized))
			throw new InvalidOperationException("This step is not accepting a GPU measurement run.");
		var dialog = new OpenFileDialog { Filter = "PresentMon CSV (*.csv)|*.csv", CheckFileExists = true };
		if (dialog.ShowDialog(this) is not true) return;
		// The run group follows the phase, so runs taken before and after tuning are counted
		// separately.
		string group = experiment.Phase is ExperimentPhase.Baseline ? "Baseline" : "Optimized";
		// Control state and game details are read here on the UI thread, because the CSV parsing
		// below runs on a thread-pool thread that must not touch WPF controls.
		bool native = NativeBox.IsChecked == true;
		string settings = SettingsFingerprint();
		string version = FortniteProvider.Inspect().Version;
		var run = await Task.Run(() => CreateRun(dialog.FileName,
			group, experiment.Scene, experiment.Warmup, version, settings, native,
			"User-imported PresentMon CSV; metadata attested by user; external vendor tuning", null, experiment.Id));
		_benchmarks.AddRun(experiment, run);
		RefreshRuns();
		Notify(Kind.Success, $"{group} run imported: {run.Average} FPS, 1% low {run.Low}.");
	});

	/// <summary>
	/// Returns early while named elements are still null, since it can be called before
	/// InitializeComponent has connected them.
	/// </summary>
	private void RefreshTuningMeasurement()
	{
		if (TuningProgressTitle is null) return;
		bool hasRoute = _tuningRoute?.HasVendorRoute == true;
		OpenTuningButton.IsEnabled = RestoreVendorTuningButton.IsEnabled = hasRoute
			&& _tuningToolPaths.ContainsKey(_tuningRoute.Vendor) && !_busy;
		TuningGuideButton.IsEnabled = LocateTuningButton.IsEnabled = TuningDownloadButton.IsEnabled = hasRoute && !_busy;
		// Shows the current experiment if it carries external tuning. With nothing running, it
		// shows the most recent tuning experiment from history. If another kind of measurement is
		// running, it shows none.
		Experiment? experiment = _benchmarks.Current is { ExternalTuning: not null } current ? current
			: _benchmarks.Current is null ? _benchmarks.Document.Experiments.LastOrDefault(static x => x.ExternalTuning is not null) : null;
		if (experiment?.Open == true) VendorTuningWorkflow.IsExpanded = true;
		// Hardware overclocking is locked while a tuning comparison is open or a direct clock
		// operation is running.
		OverclockHardware.IsEnabled = experiment?.Open != true && !_busy && !_directClockRunning;
		UpdateDirectClockButtons();
		TuningBeforeNotes.IsReadOnly = experiment?.Open == true || _busy;
		// && binds tighter than ||, so the after-tuning notes are editable only in the Applying
		// phase or when no experiment is open, and never while busy.
		TuningAfterNotes.IsReadOnly = _busy || experiment?.Open == true && experiment.Phase != ExperimentPhase.Applying;
		StartTuningMeasurementButton.Visibility = experiment?.Open != true ? Visibility.Visible : Visibility.Collapsed;
		StartTuningMeasurementButton.IsEnabled = !_busy && !_directClockRunning && _benchmarks.Current is null && hasRoute;
		bool capture = experiment?.Open == true && experiment.Phase is ExperimentPhase.Baseline or ExperimentPhase.Optimized;
		TuningImportButton.Visibility = TuningCancelCaptureButton.Visibility = TuningCaptureButton.Visibility =
			capture ? Visibility.Visible : Visibility.Collapsed;
		TuningImportButton.IsEnabled = TuningCaptureButton.IsEnabled = !_busy;
		ContinueTuningMeasurementButton.Visibility = experiment?.Open == true && experiment.Phase == ExperimentPhase.Applying
			? Visibility.Visible : Visibility.Collapsed;
		ContinueTuningMeasurementButton.IsEnabled = !_busy;
		StopTuningMeasurementButton.Visibility = experiment?.Open == true ? Visibility.Visible : Visibility.Collapsed;
		StopTuningMeasurementButton.IsEnabled = !_busy;
		ExternalGpuTuning? tuning = experiment?.ExternalTuning;
		if (tuning is not null)
		{
			// Notes are copied from the experiment only when a different experiment becomes the
			// displayed one.
			if (_displayedTuningExperiment != experiment!.Id)
			{
				TuningBeforeNotes.Text = tuning.BeforeNotes;
				TuningAfterNotes.Text = tuning.AfterNotes;
				_displayedTuningExperiment = experiment.Id;
			}
			TuningProgressTitle.Text = experiment.Phase switch
			{
				ExperimentPhase.Baseline => "1 · Baseline — before tuning",
				ExperimentPhase.Applying => "2 · Tune and test in your vendor app",
				ExperimentPhase.Optimized => "3 · Capture your tuned runs",
				ExperimentPhase.Complete => experiment.Result?.Headline ?? "Measurement complete",
				_ => "Measurement stopped"
			};
			// Counts the runs in the group of the current phase; for example, two baseline runs of
			// five give "2 of 5 runs recorded". The count is shown only in the two capture phases.
			int recorded = _benchmarks.RunsOf(experiment).Count(r => r.Group == (experiment.Phase == ExperimentPhase.Baseline ? "Baseline" : "Optimized"));
			TuningProgressText.Text = tuning.DeviceName + ". " + experiment.Phase switch
			{
				ExperimentPhase.Baseline or ExperimentPhase.Optimized => $"{recorded} of {experiment.Runs} runs recorded. Scene: {experiment.Scene}. Ctrl+Alt+F9: {experiment.Warmup} s warmup, {experiment.Duration} s capture. Keep game settings unchanged.",
				ExperimentPhase.Applying => "Baseline complete. Close Fortnite, open your vendor app, tune and test, then record your change above and continue.",
				ExperimentPhase.Complete => $"{experiment.Result?.Reason} " + (experiment.Result?.Verdict == Verdict.Improved ? "Observed improvement; repeat to confirm. FPS measurements do not certify stability." : "Restore your saved settings in the vendor app if tuning did not help. EvmeTro cannot undo external tuning."),
				_ => "Saved runs remain in history. Stopping measurement does not restore external GPU tuning; restore it in the vendor app."
			};
		}
		else
		{
			// This branch covers both an idle state and a non-tuning measurement that is occupying
			// the store.
			TuningProgressTitle.Text = _benchmarks.Current is null ? "Ready for a baseline" : "Another measurement is running";
			TuningProgressText.Text = _benchmarks.Current is null
				? "Save your current tuning profile or write down the original settings, then start measuring. Capture settings are on Measure FPS."
				: "Finish or stop the measurement on Measure FPS before starting a GPU tuning comparison.";
		}
	}
	private (string Name, ProfileSet Set, string Description) Profile => Profiles[_profile];
	/// <summary>
	/// The card order must match the Profiles indices, because ProfileChecked uses a card's
	/// position as the profile index.
	/// </summary>
	private RadioButton[] ProfileCards => [ProfilePerformance, ProfileCompetitive, ProfileExtreme, ProfileCustom];
	private TextBlock[] ProfileCounts => [CountPerformance, CountCompetitive, CountExtreme, CountCustom];
	/// <summary>
	/// Hides success and info notices after 12 seconds; Notify leaves warnings and errors up until
	/// closed.
	/// </summary>
	private readonly DispatcherTimer _noticeTimer = new() { Interval = TimeSpan.FromSeconds(12) };
	public MainWindow()
	{
		InitializeComponent();
		InitializeDirectClock();
		Elevation.Helper = _helper;
		// Sorting by category order first makes the grouped view create its groups in that order,
		// with titles alphabetical inside each group.
		_rows = _engine.Changes.Where(c => !c.Descriptor.Hidden)
            .Select(c => new ChangeRow(c.Descriptor))
            .OrderBy(r => r.CategoryOrder)
            .ThenBy(r => r.Title)
            .ToList();
		var view = new ListCollectionView(_rows);
		view.GroupDescriptions.Add(new PropertyGroupDescription("Category"));
		ChangeList.ItemsSource = view;
		// Clearing another row's Include fires that row's handler with Include false, which skips
		// the group loop and only updates the summary, so the exclusivity does not recurse
		// further.
		foreach (ChangeRow row in _rows)
			row.PropertyChanged += (_, e) =>
			{
				if (e.PropertyName != nameof(ChangeRow.Include)) return;
				// Only one change per group — select another and the previous one clears.
				if (row.Include && row.Descriptor.Group.Length > 0)
					foreach (ChangeRow other in _rows.Where(o => o != row && o.Include && o.Descriptor.Group == row.Descriptor.Group))
						other.Include = false;
				UpdateSummary();
			};
		_noticeTimer.Tick += (_, _) => { _noticeTimer.Stop(); Notice.Visibility = Visibility.Collapsed; };
		// Unreadable or malformed history is logged and startup continues.
		try { _benchmarks.Load(); }
		catch (Exception exception) when (exception is IOException or JsonException) { Log("Benchmark history could not be read: " + exception.Message); }
		ProfileCompetitive.IsChecked = true;
		GameInstallation game = FortniteProvider.Inspect();
		FortniteDetails.Text = "Version " + game.Version + "\nSettings file: " + game.ConfigPath;
		// Startup work runs inside Run, so user actions are held off until the first checks
		// finish.
		Loaded += async (_, _) => await Run(async () =>
        {
			// The launcher holds its lease in its own process, so the window refreshes its own
			// once here, alongside the first checks, instead of waiting for the first timer tick.
			Task<bool> license = LicenseSession.Current.RefreshAsync();
            await LoadInventory();
            RefreshRuns();
			// UI preview mode skips session recovery and reading the Fortnite log.
			if (!App.UiPreview)
			{ await RecoverInterruptedSession(); try { ReadLaunch(true); } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { LaunchReport.Text = "Could not read the Fortnite log: " + exception.Message; } }
			await CheckAll();
            _checked = true;
			// The license refresh started above runs alongside the checks and is awaited only
			// here; a failure is reported but does not close the window.
			if (!await license) ShowError(LicenseSession.Current.LastError);
            Log("Ready. Local data: " + AppPaths.Data + ".");
        });
		_licenseTimer.Tick += async (_, _) =>
		{
			// On a failed refresh it cancels any running operation and asks a running helper to
			// stop clock work. Errors are recorded rather than thrown, because this async void
			// handler would otherwise crash the dispatcher.
			if (await LicenseSession.Current.RefreshAsync())
				return;
			_operation?.Cancel();
			ShowError(LicenseSession.Current.LastError);
			try { if (_helper.IsRunning) await _helper.SendAsync(new HelperRequest("clock-stop"), CancellationToken.None); }
			catch (Exception exception) { App.Record(exception); }
		};
		_licenseTimer.Start();
		Closed += async (_, _) =>
		{
			// The timer is stopped first so that no tick reaches the helper after it is disposed.
			_licenseTimer.Stop();
			await _helper.DisposeAsync();
		};
	}
	protected override void OnSourceInitialized(EventArgs e)
	{
		base.OnSourceInitialized(e);
        IntPtr handle = new WindowInteropHelper(this).Handle;
		// Each value is passed by reference as a 4-byte int, matching the sizeof(int) argument.
		int dark = 1;
		int border = 0x100C0B;
		int text = 0xF8F4F3;
		// DWM attributes for the title bar: 20 turns on dark mode, 34 sets the border colour and
		// 36 the caption text colour. The colours are COLORREF values, laid out as 0x00BBGGRR, so
		// they read in reverse of HTML hex.
		DwmSetWindowAttribute(handle, 20, ref dark, sizeof(int));
		DwmSetWindowAttribute(handle, 34, ref border, sizeof(int));
		DwmSetWindowAttribute(handle, 36, ref text, sizeof(int));
        // Preview mode registers no hotkey and no message hook.
        if (App.UiPreview) return;
		// MOD_NOREPEAT | MOD_CONTROL | MOD_ALT with VK_F9.
		if (!RegisterHotKey(handle, HotkeyId, 0x4003u, 0x78u))
			Log("Ctrl+Alt+F9 is used by another program; use Capture run now instead.");
        // The hook lets WndProc see this window's messages, which is how the registered hotkey
        // reaches the app.
        HwndSource.FromHwnd(handle)?.AddHook(WndProc);
	}
	/// <summary>Shows only the focused page.</summary>
	private void Navigate(object sender, RoutedEventArgs e)
	{
		// Checked events can fire while the page elements are still null, so the method returns
		// early then.
		if (PageHome is null) return;
		(RadioButton Nav, FrameworkElement Page)[] navigation =
		[
			(NavHome, PageHome), (NavFortnite, PageFortnite), (NavMeasure, PageMeasure), (NavSystem, PageSystem),
			(NavOverclock, PageOverclock), (NavRestore, PageRestore)
		];
		foreach (var (nav, page) in navigation) page.Visibility = nav.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
		// If no nav button is checked, FirstOrDefault gives a default tuple with a null Nav, and
		// the title falls back to "Home".
		if (SectionTitle is not null) SectionTitle.Text = navigation.FirstOrDefault(x => x.Nav.IsChecked == true).Nav?.Content?.ToString() ?? "Home";
		Scroller.ScrollToTop();
	}
	private void Notify(Kind kind, string message)
	{
        (string Glyph, SolidColorBrush Mark, SolidColorBrush Tint) look = kind switch
		{
			Kind.Success => ("\uE73E", Palette.Green, Palette.GreenBg),
			Kind.Warning => ("\uE7BA", Palette.Yellow, Palette.YellowBg),
			Kind.Error => ("\uEA39", Palette.Red, Palette.RedBg),
			_ => ("\uE946", Palette.Blue, Palette.BlueBg)
		};
		NoticeIcon.Text = look.Glyph;
		NoticeIcon.Foreground = look.Mark;
		Notice.Background = look.Tint;
		Notice.BorderBrush = look.Mark;
		NoticeText.Text = message;
		Notice.Visibility = Visibility.Visible;
		// Stopping first restarts the countdown for the new notice and keeps an earlier timer from
		// hiding a new warning or error.
		_noticeTimer.Stop();
		if (kind is Kind.Success or Kind.Info) _noticeTimer.Start();
		Log(message);
	}
	public void ShowError(string message) => Notify(Kind.Error, message);
	private void CloseNotice(object sender, RoutedEventArgs e) { _noticeTimer.Stop(); Notice.Visibility = Visibility.Collapsed; }
	/// <summary>
	/// LogBox can be null early in construction, so both calls are null-conditional.
	/// </summary>
	private void Log(string message) { LogBox?.AppendText($"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}"); LogBox?.ScrollToEnd(); }
	/// <summary>
	/// A call made while another operation is busy is not queued; it only shows a notice and
	/// returns.
	/// </summary>
	private async Task Run(Func<Task> operation)
	{
		if (_busy)
		{
			Notify(Kind.Info, _checked ? "Hang on, EvmeTro is still finishing the last step." : "Hang on, EvmeTro is still checking your PC. This takes a few seconds the first time.");
			return;
		}
		_busy = true;
		_operation = new();
		BusyBar.Visibility = Visibility.Visible;
		UpdateSummary();
        RefreshTuningMeasurement();
		try { await operation(); }
		catch (OperationCanceledException)
		{
			// Cancellation during a GPU tuning comparison gets its own message, because the app
			// cannot undo external tuning.
			Notify(Kind.Info, _benchmarks.Current?.ExternalTuning is not null
				? "Capture cancelled. External GPU tuning is unchanged; restore it in the vendor app if needed."
				: "Cancelled. Anything half-done was rolled back.");
		}
		catch (Exception exception)
		{
			App.Record(exception);
			Notify(Kind.Error, exception.Message);
		}
		finally
		{
			// The source is disposed and cleared so that later code sees no active operation.
			_operation.Dispose();
			_operation = null;
			_busy = false;
			BusyBar.Visibility = Visibility.Hidden;
			UpdateSummary();
			RefreshExperiment();
		}
	}
	private void ProfileChecked(object sender, RoutedEventArgs e)
	{
		// IndexOf returns -1 for a sender that is not one of the cards, which falls back to
		// Competitive.
		_profile = Array.IndexOf(ProfileCards, sender);
		if (_profile < 0) _profile = 1;
		SelectProfile();
	}
}
