/*
 * Tests the core analysis and storage code. Frame-time CSV files become statistics, groups of runs
 * become comparison verdicts, and a benchmark store steps experiments through their phases and
 * saves per-change effects to a JSON file that a second store reads back. The remaining tests
 * cover a byte-preserving INI editor, a clock trial driven by scripted sensor readings, and GPU
 * tuning routes chosen from hardware descriptions.
 */
using System.Globalization;
using System.Text;
using EvmeTro.Core;

namespace EvmeTro.Tests;

public sealed class CoreTests : IDisposable
{
    /// <summary>
    /// Each test instance gets a fresh temporary folder, and Dispose removes it with everything in
    /// it.
    /// </summary>
    readonly string _folder = Directory.CreateTempSubdirectory("evmetro-core-").FullName;
    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// Numbers are written with the invariant culture so decimals use a dot on every locale. The
    /// header can be swapped to build a file that lacks the interval column.
    /// </summary>
    static string Csv(IEnumerable<double> intervals, string header = "Application,ProcessID,SwapChainAddress,MsBetweenPresents,FrameType")
    {
        var text = new StringBuilder(header + "\n");
        foreach (var interval in intervals)
            text.Append("FortniteClient-Win64-Shipping.exe,42,0x1,").Append(interval.ToString(CultureInfo.InvariantCulture)).Append(",Application\n");
        return text.ToString();
    }

    [Fact]
    public void PresentMonCsvBecomesFrameStatisticsAndAFileWithoutIntervalsIsRefused()
    {
        var path = Path.Combine(_folder, "run.csv");
        // 101 rows: the first interval is dropped, 99 frames at 10 ms and one at 40 ms remain.
        File.WriteAllText(path, Csv(Enumerable.Repeat(10.0, 100).Append(40.0)));
        var statistics = BenchmarkAnalyzer.Import(path, frameGenerationOff: false);
        Assert.Equal(100, statistics.Frames);
        // The mean interval is (99 × 10 + 40) / 100 = 10.3 ms, so the presentation rate is 1000 /
        // 10.3 ≈ 97.09 FPS.
        Assert.Equal(1000 / 10.3, statistics.PresentationFps, 6);
        // The single 40 ms frame is the slowest 1% of 100 frames, giving 1000 / 40 = 25 FPS.
        Assert.Equal(25, statistics.OnePercentLow, 6);
        Assert.Equal("FrameType", statistics.NativeEvidence);
        // Every row is of type Application, and the native rate matches the presented one.
        Assert.Equal(statistics.PresentationFps, statistics.NativeFps);
        // Only the 40 ms frame is over 33 ms.
        Assert.Equal(1, statistics.SpikesOver33Ms);

        // The intervals are the same but the interval column is renamed; the import fails, and its
        // message names the missing column.
        File.WriteAllText(path, Csv(Enumerable.Repeat(10.0, 40), "Application,ProcessID,SwapChainAddress,MsUntilDisplayed,FrameType"));
        Assert.Contains("MsBetweenPresents", Assert.Throws<InvalidDataException>(() => BenchmarkAnalyzer.Import(path, false)).Message);
    }

    /// <summary>
    /// fps and low appear twice in the statistics, as the presented and native values. Every other
    /// field is fixed, so runs differ only in what a test changes with a with-expression: group,
    /// scene, settings or the frame-generation flag.
    /// </summary>
    static BenchmarkRun Run(string group, double fps, double low, Guid? experiment = null, string settings = "same", string scene = "replay 1:00") =>
        new(Guid.NewGuid(), DateTimeOffset.UtcNow, group, scene, 15, "v33.00", "driver", "hardware", settings, true,
            Guid.NewGuid().ToString("N"), "test",
            new FrameStatistics(3000, 30, fps, low, 8, 10, 12, 14, 0, 0, fps, low, "stream", 0), null, experiment);

    /// <summary>
    /// Three runs per group spread by ±1 FPS around each mean, all with the same lows.
    /// </summary>
    static BenchmarkRun[] Runs(double baseline, double optimized, double low = 60) =>
        [Run("Baseline", baseline, low), Run("Baseline", baseline + 1, low), Run("Baseline", baseline - 1, low),
         Run("Optimized", optimized, low), Run("Optimized", optimized + 1, low), Run("Optimized", optimized - 1, low)];

    [Fact]
    public void ComparisonGivesImprovementRegressionAndNotComparable()
    {
        // A gain of 20 FPS over a ±1 spread is Improved, a loss of 20 is a Regression, and a gain
        // of 0.5 is within noise.
        Assert.Equal(Verdict.Improved, BenchmarkAnalyzer.CompareRuns(Runs(100, 120)).Verdict);
        Assert.Equal(Verdict.Regression, BenchmarkAnalyzer.CompareRuns(Runs(120, 100)).Verdict);
        Assert.Equal(Verdict.NoMeasurableEffect, BenchmarkAnalyzer.CompareRuns(Runs(100, 100.5)).Verdict);
        // A gain in the average does not hide a measurable loss in the 1% lows.
        var lowsDropped = Runs(100, 120).Select(r => r.Group == "Optimized" ? r with { Statistics = r.Statistics with { NativeOnePercentLow = 40 } } : r).ToArray();
        Assert.Equal(Verdict.Regression, BenchmarkAnalyzer.CompareRuns(lowsDropped).Verdict);

        // A different scene on a single optimized run is enough to make the whole set not
        // comparable.
        var otherScene = Runs(100, 120).Select((r, i) => i == 5 ? r with { Scene = "another map" } : r).ToArray();
        Assert.Equal(Verdict.NotComparable, BenchmarkAnalyzer.CompareRuns(otherScene).Verdict);
        // One baseline run that was not recorded with frame generation off does the same.
        var proxy = Runs(100, 120).Select((r, i) => i == 0 ? r with { FrameGenerationOff = false } : r).ToArray();
        Assert.Equal(Verdict.NotComparable, BenchmarkAnalyzer.CompareRuns(proxy).Verdict);
        // Dropping one baseline run leaves two against three, which is too few and gives no
        // measured result.
        var comparison = BenchmarkAnalyzer.CompareRuns(Runs(100, 120).Skip(1).ToArray());
        Assert.Equal(Verdict.NotEnoughRuns, comparison.Verdict);
        Assert.False(comparison.Measured);
    }

    [Fact]
    public void ExperimentMovesThroughItsPhasesAndRecordsEffects()
    {
        var path = Path.Combine(_folder, "benchmarks.json");
        var store = new BenchmarkStore(path);
        // With 3 as the second argument, three baseline runs end the baseline phase. The change a
        // is listed twice but is recorded as a single effect.
        var experiment = store.Start("replay 1:00", 3, 15, 30, ["a", "b", "a"]);
        Assert.Equal(ExperimentPhase.Baseline, experiment.Phase);
        foreach (var fps in new[] { 100.0, 101, 99 }) store.AddRun(experiment, Run("Baseline", fps, 60, experiment.Id));
        Assert.Equal(ExperimentPhase.Applying, experiment.Phase);
        // A run of the wrong group is refused in each phase.
        Assert.Throws<InvalidOperationException>(() => store.AddRun(experiment, Run("Baseline", 100, 60, experiment.Id)));
        // The phase is set directly so that optimized runs are accepted.
        experiment.Phase = ExperimentPhase.Optimized;
        foreach (var fps in new[] { 120.0, 121, 119 }) store.AddRun(experiment, Run("Optimized", fps, 60, experiment.Id));
        // The third optimized run completes the experiment and stores its result.
        Assert.Equal(ExperimentPhase.Complete, experiment.Phase);
        Assert.Equal(Verdict.Improved, experiment.Result!.Verdict);

        // A second store over the same file sees no current experiment once the first is complete,
        // and it sees one effect per distinct change.
        var reloaded = new BenchmarkStore(path);
        reloaded.Load();
        Assert.Null(reloaded.Current);
        Assert.Equal(["a", "b"], reloaded.Document.Effects.Keys.Order());
        // A layer size of 2 and the text ending in "with 1 other change" record that a was
        // measured together with b.
        Assert.Equal(2, reloaded.Document.Effects["a"].LayerSize);
        Assert.EndsWith("(with 1 other change)", reloaded.Document.Effects["a"].Text);
    }

    [Fact]
    public void GpuTuningExperimentWithChangedGameSettingsIsNotComparable()
    {
        var store = new BenchmarkStore(Path.Combine(_folder, "tuning.json"));
        var tuning = new ExternalGpuTuning("Radeon", "PCI\\VEN_1002", GpuVendor.Amd, "stock profile exported");
        var experiment = store.StartGpuTuning("replay", 3, 0, 30, tuning);
        // A tuning experiment can't continue before its baseline runs exist.
        Assert.Throws<InvalidOperationException>(() => store.ContinueGpuTuning(experiment, "+25 MHz"));
        foreach (var fps in new[] { 100.0, 101, 99 }) store.AddRun(experiment, Run("Baseline", fps, 60, experiment.Id));
        store.ContinueGpuTuning(experiment, "+25 MHz");
        // Continuing after the baseline moves the experiment straight to Optimized.
        Assert.Equal(ExperimentPhase.Optimized, experiment.Phase);
        foreach (var fps in new[] { 120.0, 121, 119 }) store.AddRun(experiment, Run("Optimized", fps, 60, experiment.Id, "other settings"));
        // The optimized runs used other game settings, so the result is NotComparable and no
        // effect is recorded.
        Assert.Equal(Verdict.NotComparable, experiment.Result!.Verdict);
        Assert.Empty(store.Document.Effects);
    }

    [Fact]
    public void IniEditKeepsUntouchedBytesBomAndLineEndings()
    {
        // The file starts with a byte order mark and uses CRLF line endings. The edit must keep
        // both, along with the comment and the blank line.
        var original = "\uFEFF; comment = kept\r\n[ScalabilityGroups]\r\nsg.ShadowQuality=3\r\nsg.TextureQuality = 2\r\n\r\n[Other]\r\nkey=1\r\n";
        var bytes = Encoding.UTF8.GetBytes(original);
        var document = IniDocument.Parse(bytes);
        document.Set("ScalabilityGroups", "sg.TextureQuality", "0");
        document.Set("ScalabilityGroups", "sg.ViewDistanceQuality", "1");
        document.Set("Other", "key", null);
        // A changed key keeps the spacing before its equals sign, while the new value follows the
        // sign directly. A new key goes after the section's last key line, before the blank line.
        // A null value removes the key's whole line.
        Assert.Equal(
            "\uFEFF; comment = kept\r\n[ScalabilityGroups]\r\nsg.ShadowQuality=3\r\nsg.TextureQuality =0\r\nsg.ViewDistanceQuality=1\r\n\r\n[Other]\r\n",
            Encoding.UTF8.GetString(document.ToBytes()));
        // Parsing and writing back without any edit gives the same bytes.
        Assert.Equal(bytes, IniDocument.Parse(bytes).ToBytes());
        // A key the file holds twice is never guessed at.
        var twice = IniDocument.Parse(Encoding.UTF8.GetBytes("[A]\nx=1\nx=2\n"));
        Assert.Throws<InvalidDataException>(() => twice.Set("A", "x", "3"));
        Assert.Throws<InvalidDataException>(() => IniDocument.Parse([0xC3, 0x28]));
    }

    /// <summary>
    /// Counts sensor reads and passes the count to the supplied function, so a test can script what
    /// each numbered reading returns. Each write is recorded together with the value it expected to
    /// replace.
    /// </summary>
    sealed class FakeClock(int current, Func<int, ClockReading> sensors) : IDirectClockDevice
    {
        public int Current = current;
        public int Reads;
        public List<(int Expected, int Value)> Writes = [];
        public ClockControl ReadControl() => new("gpu-1", "Test GPU", GpuVendor.Amd, "max", Current, 500, 3000, 5);
        public ClockReading ReadSensors() => sensors(++Reads);
        public void WriteClock(int expected, int value) { Writes.Add((expected, value)); Current = value; }
        public void Dispose() { }
    }

    [Fact]
    public async Task ClockTrialStopsOnAStaleReadingAndRestoresTheOriginal()
    {
        static ClockReading Fresh() => new(DateTimeOffset.UtcNow, 60, 200, 2500);
        // The first three readings are fresh; from the fourth on, each is six seconds old.
        var device = new FakeClock(2500, n => n < 4 ? Fresh() : Fresh() with { At = DateTimeOffset.UtcNow.AddSeconds(-6) });
        var saved = new List<ClockTrialState>();
        var trial = new ClockTrial(device, j => saved.Add(j.State), () => null, (_, _) => Task.CompletedTask);
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => trial.RunAsync(2525, 15, CancellationToken.None));
        Assert.Contains("stale", error.Message);
        // The target was written once, then the original was written back, each write naming the
        // value it expected to find.
        Assert.Equal([(2500, 2525), (2525, 2500)], device.Writes);
        Assert.Equal(2500, device.Current);
        // The journal was saved at each of the three steps, and the failed trial is marked as not
        // passed.
        Assert.Equal([ClockTrialState.Prepared, ClockTrialState.Applied, ClockTrialState.Restored], saved);
        Assert.False(trial.Journal!.TrialPassed);

        // A value set by someone else after the trial is kept, and a large step is refused before any write.
        device.Current = 2510;
        // The journal says the clock was 2500 before and 2525 was the target, but the device now
        // reads 2510, which is neither.
        var journal = new ClockTrialJournal { Before = device.ReadControl() with { Current = 2500 }, Target = 2525 };
        ClockTrial.Restore(device, journal, _ => { });
        Assert.Equal(ClockTrialState.Conflict, journal.State);
        // No write was added by Restore.
        Assert.Equal(2, device.Writes.Count);
        // From 2510, a target of 2540 is a step of 30, which Validate refuses.
        Assert.Throws<InvalidOperationException>(() => ClockTrial.Validate(device.ReadControl(), 2540, 15));
    }

    [Fact]
    public void GpuTuningRouteTakesTheVendorIdBeforeTheNameAndRefusesOtherHardware()
    {
        // The name says one vendor but the description carries a vendor id, and the route follows
        // the id.
        var route = GpuTuningRoute.For(new HardwareItem("GPU", "NVIDIA-branded card", "Driver 1 · PCI\\VEN_1002&DEV_744C"));
        Assert.Equal(GpuVendor.Amd, route.Vendor);
        Assert.Equal("AMD Software", route.AppName);
        // Without a vendor id, the name decides.
        Assert.Equal(GpuVendor.Nvidia, GpuTuningRoute.For(new HardwareItem("GPU", "NVIDIA GeForce RTX 4070", "Driver 1")).Vendor);
        // An unknown vendor id gives a route with no vendor tuning.
        Assert.False(GpuTuningRoute.For(new HardwareItem("GPU", "Intel Arc", "PCI\\VEN_1234")).HasVendorRoute);
        // A device outside the GPU category is refused outright.
        Assert.Throws<ArgumentException>(() => GpuTuningRoute.For(new HardwareItem("CPU", "AMD Ryzen 7", "AuthenticAMD")));
    }
}
