/*
 * Runs before/after performance experiments and keeps them in one JSON document. An Experiment
 * collects a baseline set of benchmark runs, waits in Applying while something is changed, then
 * collects an optimized set that is compared with the baseline. BenchmarkStore owns that document,
 * treats the newest open experiment as Current and saves after each state change. AddRun moves
 * Baseline to Applying and finishes the experiment once the optimized side is full, and
 * ContinueGpuTuning moves a GPU tuning experiment from Applying to Optimized. Measured verdicts
 * are copied into Effects under each change id, and GpuTuningRoute supplies vendor-app guidance
 * for GPU tuning experiments.
 */
namespace EvmeTro.Core;

using System.Text.Json;

/// <summary>
/// One measurement with its capture settings; Runs is the number of runs wanted on each side, not
/// in total.
/// </summary>
public sealed class Experiment
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Scene { get; set; } = "";
    public int Runs { get; set; } = 3;
    public int Warmup { get; set; } = 15;
    public int Duration { get; set; } = 45;
    public List<string> ChangeIds { get; set; } = [];
    public ExternalGpuTuning? ExternalTuning { get; set; }
    public ExperimentPhase Phase { get; set; } = ExperimentPhase.Baseline;
    public DateTimeOffset StartedAt { get; set; } = DateTimeOffset.UtcNow;
    public Comparison? Result { get; set; }
    /// <summary>
    /// Complete, Abandoned and any other phase count as closed, and Current ignores closed
    /// experiments.
    /// </summary>
    public bool Open => Phase is ExperimentPhase.Baseline or ExperimentPhase.Applying or ExperimentPhase.Optimized;
}

public sealed record GpuTuningRoute(GpuVendor Vendor, string DeviceName, string DeviceIdentity,
    string AppName, string GuideUrl, string DownloadUrl, string TuneInstructions, string RestoreInstructions)
{
    public bool HasVendorRoute => Vendor != GpuVendor.Unknown;

    /// <summary>
    /// Builds guidance for one GPU item and throws for any other category.
    /// </summary>
    public static GpuTuningRoute For(HardwareItem hardware)
    {
        if (hardware.Category != "GPU")
            throw new ArgumentException("Select a graphics adapter, not a CPU or another hardware item.", nameof(hardware));
        var identity = hardware.Details.ToUpperInvariant();
        // The details string is checked first, case-insensitively through the upper-casing. If it
        // holds a VEN_ code that is not one of the three matched, the result is Unknown and the
        // name is never checked. Only details with no VEN_ at all fall back to brand words in the
        // name.
        var vendor = identity.Contains("VEN_1002") ? GpuVendor.Amd : identity.Contains("VEN_10DE") ? GpuVendor.Nvidia :
            identity.Contains("VEN_8086") ? GpuVendor.Intel : identity.Contains("VEN_") ? GpuVendor.Unknown :
            hardware.Name.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) ? GpuVendor.Nvidia :
            hardware.Name.Contains("AMD", StringComparison.OrdinalIgnoreCase) || hardware.Name.Contains("Radeon", StringComparison.OrdinalIgnoreCase) ? GpuVendor.Amd :
            hardware.Name.Contains("Intel", StringComparison.OrdinalIgnoreCase) ? GpuVendor.Intel : GpuVendor.Unknown;
        // An Unknown vendor gets empty guide and download links, and HasVendorRoute is then false.
        var (app, guide, download, tune, restore) = vendor switch
        {
            GpuVendor.Amd => ("AMD Software", "https://www.amd.com/en/resources/support-articles/faqs/DH3-020.html",
                "https://www.amd.com/en/support/download/drivers.html",
                "Search for Tuning in AMD Software and select your GPU. Export your current profile first. Use an available automatic tuning option, or the manual controls your driver exposes, then run its stress test. Options vary by GPU and driver.",
                "In AMD Software's tuning page, import the profile you exported before tuning. Default/reset restores factory settings instead of your previous custom profile."),
            GpuVendor.Nvidia => ("NVIDIA App", "https://www.nvidia.com/en-us/geforce/news/nvidia-app-download-and-features/",
                "https://www.nvidia.com/en-us/software/nvidia-app/",
                "Open System > Performance in NVIDIA App. Record your existing settings, then use Automatic Tuning if your GPU supports it. Let the scan finish while the PC is idle. The scan chooses the offset; a universal percentage does not.",
                "Return to System > Performance. Turn off Automatic Tuning and restore the settings you recorded before the scan. Disable ongoing tuning if you do not want the vendor app to reapply it."),
            GpuVendor.Intel => ("Intel Graphics Software", "https://www.intel.com/content/www/us/en/support/articles/000100501/graphics.html",
                "https://www.intel.com/content/www/us/en/download-center/home.html",
                "Open Performance > Tuning in Intel Graphics Software, if available for your GPU. Record the current settings first. Use only the controls the app exposes and test each small adjustment. Some Intel adapters have no overclock controls.",
                "Return to Intel Graphics Software's tuning controls and restore your recorded values or saved profile. Reset/default returns to the vendor defaults, which may differ from your previous custom settings."),
            _ => ("No supported vendor app", "", "", "This adapter has no recognized AMD, NVIDIA or Intel tuning route.", "Use this adapter's manufacturer instructions to restore its settings.")
        };
        // DeviceIdentity keeps the details as given, not the upper-cased copy used for matching.
        return new(vendor, hardware.Name, hardware.Details, app, guide, download, tune, restore);
    }
}

/// <summary>
/// Outcome of one change taken from a finished experiment; LayerSize is how many changes were
/// measured together in that experiment.
/// </summary>
public sealed record MeasuredEffect(Guid ExperimentId, Verdict Verdict, double FpsChange, double LowChange,
    int LayerSize, DateTimeOffset At)
{
    /// <summary>
    /// The format always shows a sign except on zero: 4.2 becomes "+4.2", -1 becomes "-1.0" and 0
    /// becomes "0.0". With LayerSize 3 the suffix reads " (with 2 other changes)", with 2 it reads
    /// " (with 1 other change)". Unmeasured verdicts get no suffix.
    /// </summary>
    public string Text => Verdict switch
    {
        Verdict.Improved => $"{FpsChange:+0.0;-0.0;0.0}% FPS, {LowChange:+0.0;-0.0;0.0}% 1% lows",
        Verdict.Regression => $"Worse: {FpsChange:+0.0;-0.0;0.0}% FPS",
        Verdict.NoMeasurableEffect => "No measurable effect",
        _ => "Not measured"
    } + (LayerSize > 1 && Verdict is not (Verdict.NotEnoughRuns or Verdict.NotComparable) ? $" (with {LayerSize - 1} other change{(LayerSize > 2 ? "s" : "")})" : "");

    /// <summary>
    /// The or-pattern binds to Verdict, so this is true only for a change measured alone that
    /// showed no effect or a regression.
    /// </summary>
    public bool OffByDefault => LayerSize == 1 && Verdict is Verdict.NoMeasurableEffect or Verdict.Regression;
}

public sealed class BenchmarkDocument
{
    public List<BenchmarkRun> Runs { get; set; } = [];
    public List<Experiment> Experiments { get; set; } = [];
    /// <summary>
    /// Keyed by change id; a later experiment containing the same id replaces its entry.
    /// </summary>
    public Dictionary<string, MeasuredEffect> Effects { get; set; } = [];
}

public sealed class BenchmarkStore(string path)
{
    public BenchmarkDocument Document { get; private set; } = new();
    /// <summary>
    /// LastOrDefault picks the newest open experiment if a loaded file holds several.
    /// </summary>
    public Experiment? Current => Document.Experiments.LastOrDefault(e => e.Open);

    public void Load()
    {
        // A missing file gives an empty document rather than an error.
        if (!File.Exists(path)) { Document = new(); return; }
        var text = File.ReadAllText(path);
        // A file holding a bare array of runs is read as a document without experiments.
        Document = text.TrimStart().StartsWith('[')
            ? new() { Runs = JsonSerializer.Deserialize<List<BenchmarkRun>>(text, LocalJson.Options) ?? [] }
            : JsonSerializer.Deserialize<BenchmarkDocument>(text, LocalJson.Options) ?? new();
    }

    public void Save() => LocalJson.WriteAtomic(path, Document);
    /// <summary>
    /// Returns a snapshot array, so runs added afterwards do not appear in it.
    /// </summary>
    public IReadOnlyList<BenchmarkRun> RunsOf(Experiment experiment)
        => Document.Runs.Where(r => r.ExperimentId == experiment.Id).ToArray();

    /// <summary>
    /// Lets callers check the inputs without creating an experiment; the de-duplicated ids are
    /// discarded.
    /// </summary>
    public void ValidateStart(string scene, int runs, int warmup, int duration,
        IEnumerable<string> changeIds) => ValidateStartCore(scene, runs, warmup, duration, changeIds);

    private string[] ValidateStartCore(string scene, int runs, int warmup, int duration, IEnumerable<string> changeIds)
    {
        // Only an open GPU tuning experiment blocks here; an open change experiment is abandoned
        // by Start instead.
        if (Current?.ExternalTuning is not null)
            throw new InvalidOperationException("Finish or stop the GPU tuning measurement before starting another.");
        if (string.IsNullOrWhiteSpace(scene))
            throw new InvalidOperationException("Describe the repeatable scene first (for example a saved replay and its start time, or a Creative map and route).");
        // All bounds are inclusive, so 3 runs, 0 s warmup and 20 s capture are accepted.
        if (runs is < 3 or > 10 || warmup is < 0 or > 300 || duration is < 20 or > 600)
            throw new InvalidOperationException("Use 3–10 runs per side, 0–300 s warmup and 20–600 s capture.");
        // Duplicates are dropped, so ["a", "a"] becomes one id and later gives LayerSize 1.
        var ids = changeIds.Distinct().ToArray();
        if (ids.Length == 0)
            throw new InvalidOperationException("Tick at least one change on the Optimize screen that would change something on this PC.");
        return ids;
    }

    public Experiment Start(string scene, int runs, int warmup, int duration, IEnumerable<string> changeIds)
    {
        var ids = ValidateStartCore(scene, runs, warmup, duration, changeIds);
        var previous = Current;
        // The phase is saved before it is changed so the catch block can put it back.
        var previousPhase = previous?.Phase;
        var experiment = new Experiment { Scene = scene.Trim(), Runs = runs, Warmup = warmup, Duration = duration,
            ChangeIds = [.. ids], Phase = ExperimentPhase.Baseline };
        try
        {
            if (previous is not null) previous.Phase = ExperimentPhase.Abandoned;
            Document.Experiments.Add(experiment);
            Save();
            return experiment;
        }
        catch
        {
            // If Save throws, the new experiment is removed and the previous one reopened, so
            // memory matches what was last written.
            Document.Experiments.Remove(experiment);
            if (previous is not null && previousPhase is { } phase) previous.Phase = phase;
            throw;
        }
    }

    public Experiment StartGpuTuning(string scene, int runs, int warmup, int duration, ExternalGpuTuning tuning)
    {
        // Same ranges as Start, but no change ids are taken; ChangeIds stays empty, so Finish
        // records no effects for this experiment.
        if (string.IsNullOrWhiteSpace(scene) || runs is < 3 or > 10 || warmup is < 0 or > 300 || duration is < 20 or > 600)
            throw new InvalidOperationException("Describe a repeatable scene and use 3–10 runs, 0–300 s warmup and 20–600 s capture.");
        if (tuning.Vendor == GpuVendor.Unknown || string.IsNullOrWhiteSpace(tuning.DeviceName) ||
            string.IsNullOrWhiteSpace(tuning.DeviceIdentity) || string.IsNullOrWhiteSpace(tuning.BeforeNotes))
            throw new InvalidOperationException("Select a recognized GPU and record its current tuning settings before measuring.");
        // Unlike Start, any open experiment blocks this rather than being abandoned.
        if (Current is not null)
            throw new InvalidOperationException("Finish or stop the current measurement before starting another.");
        var experiment = new Experiment { Scene = scene.Trim(), Runs = runs, Warmup = warmup, Duration = duration,
            ExternalTuning = tuning, Phase = ExperimentPhase.Baseline };
        Document.Experiments.Add(experiment);
        Save();
        return experiment;
    }

    public void ContinueGpuTuning(Experiment experiment, string afterNotes)
    {
        // When Current is null the id comparison is still unequal, so the call throws.
        if (Current?.Id != experiment.Id || experiment.ExternalTuning is null || experiment.ChangeIds.Count != 0 ||
            experiment.Phase != ExperimentPhase.Applying)
            throw new InvalidOperationException("Complete this GPU experiment's baseline first.");
        if (string.IsNullOrWhiteSpace(afterNotes))
            throw new InvalidOperationException("Record what you changed in the vendor app first.");
        // The tuning record is replaced by a copy carrying the trimmed notes.
        experiment.ExternalTuning = experiment.ExternalTuning with { AfterNotes = afterNotes.Trim() };
        experiment.Phase = ExperimentPhase.Optimized;
        Save();
    }

    public void AddRun(Experiment experiment, BenchmarkRun run)
    {
        // Only Baseline and Optimized accept runs, and the run's Group text must equal that phase
        // name.
        var wanted = experiment.Phase switch { ExperimentPhase.Baseline => "Baseline", ExperimentPhase.Optimized => "Optimized", _ => null };
        // Current is compared by reference, so the caller must pass the same instance the store
        // holds.
        if (Current != experiment || wanted is null || run.ExperimentId != experiment.Id || run.Group != wanted)
            throw new InvalidOperationException("This capture does not belong to the current measurement step.");
        // Duplicates are detected by CSV hash across all experiments, not just this one.
        if (Document.Runs.Any(r => r.CsvSha256 == run.CsvSha256))
            throw new InvalidOperationException("This capture is already recorded. Use an independent run.");
        Document.Runs.Add(run);
        // Counted after the add, so with Runs = 3 the third baseline run moves the experiment to
        // Applying.
        var count = RunsOf(experiment).Count(r => r.Group == run.Group);
        if (experiment.Phase == ExperimentPhase.Baseline && count >= experiment.Runs) experiment.Phase = ExperimentPhase.Applying;
        else if (experiment.Phase == ExperimentPhase.Optimized && count >= experiment.Runs) Finish(experiment);
        Save();
    }

    /// <summary>
    /// Sets the result and closes the experiment; callers other than AddRun need to call Save
    /// afterwards.
    /// </summary>
    public void Finish(Experiment experiment)
    {
        var runs = RunsOf(experiment);
        // This check applies only to GPU tuning experiments; change experiments always go to the
        // analyzer.
        experiment.Result = experiment.ExternalTuning is not null && runs.Select(r => r.Settings).Distinct().Count() > 1
            // Runs captured with differing game settings can't be compared.
            ? new Comparison(Verdict.NotComparable, "Game settings changed during the GPU tuning experiment. Repeat with the same game settings on both sides.", 0, 0, 0, 0, 0, 0, 0, 0)
            : BenchmarkAnalyzer.CompareRuns(runs);
        experiment.Phase = ExperimentPhase.Complete;
        // Effects are written only for a measured result, and a GPU tuning experiment has no
        // change ids to write.
        if (experiment.Result.Measured)
        {
            // Every change in the batch gets the same combined numbers, with LayerSize set to the
            // batch size.
            foreach (var id in experiment.ChangeIds)
                Document.Effects[id] = new(experiment.Id, experiment.Result.Verdict,
                    experiment.Result.FpsChange, experiment.Result.LowChange, experiment.ChangeIds.Count,
                    DateTimeOffset.UtcNow);
        }
    }
}
