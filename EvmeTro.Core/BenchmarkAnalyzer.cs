/*
 * Reads PresentMon-style CSV frame captures, turns them into frame-interval statistics, and
 * compares groups of benchmark runs. Import parses rows, groups valid ones by application, process
 * ID and swap chain, and keeps the largest group minus its first interval. It passes those
 * intervals to Calculate, then adds averaged CPU, GPU and latency components. CompareRuns takes
 * the runs labelled "Baseline" and "Optimized", rejects sets whose metadata, durations, settings
 * or CSV hashes make them incomparable, and tests native FPS and 1% low against a threshold built
 * from MeasureRuns. Compare formats that verdict as text.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.VisualBasic.FileIO;

namespace EvmeTro.Core;

public static class BenchmarkAnalyzer
{
    /// <summary>
    /// Streams the file through SHA256.HashData and returns the 32-byte digest as 64 uppercase hex
    /// characters.
    /// </summary>
    public static string HashFile(string path)
    {
        using var source = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(source));
    }

    public static FrameStatistics Import(
        string path,
        bool frameGenerationOff,
        string targetApplication = "FortniteClient-Win64-Shipping.exe")
    {
        // The size check runs before any parsing: 512 MiB is 536,870,912 bytes.
        if(new FileInfo(path).Length > 512L * 1024 * 1024)
            throw new InvalidDataException("CSV exceeds the 512 MiB import limit.");
        // The true argument lets TextFieldParser detect the encoding from a byte-order mark, with
        // UTF-8 as the fallback.
        using var parser = new TextFieldParser(path, Encoding.UTF8, true)
        {
            TextFieldType = FieldType.Delimited,
            HasFieldsEnclosedInQuotes = true,
        };
        parser.SetDelimiters(",");
        var headerFields = parser.ReadFields() ?? throw new InvalidDataException("Empty CSV.");
        // Header names are trimmed and matched case-insensitively; a repeated header name makes
        // ToDictionary throw.
        var columns = headerFields.Select((name, i) => (name, i))
            .ToDictionary(x => x.name.Trim(), x => x.i, StringComparer.OrdinalIgnoreCase);
        if(!columns.TryGetValue("MsBetweenPresents", out var intervalColumn))
            throw new InvalidDataException("Unsupported CSV schema. PresentMon MsBetweenPresents is required; no timing columns are guessed.");
        if(!columns.ContainsKey("Application") || !columns.ContainsKey("ProcessID") || !columns.ContainsKey("SwapChainAddress"))
            throw new InvalidDataException("CSV must identify application, process and swap chain.");
        var hasType = columns.ContainsKey("FrameType");
        var streams = new Dictionary<string, List<Frame>>(StringComparer.Ordinal);
        var skipped = 0;
        var rows = 0;
        while(!parser.EndOfData)
        {
            var row = parser.ReadFields();
            if(row == null) break;
            // Every row read counts toward the limit, including rows that are later skipped.
            if(++rows > 2_000_000) throw new InvalidDataException("CSV exceeds two million rows.");
            if(row.Length != headerFields.Length) { skipped++; continue; }
            string Value(string name)
            {
                // An absent column yields an empty string, so a capture without FrameType gives
                // every frame an empty type.
                return columns.TryGetValue(name, out var i) && i < row.Length ? row[i] : "";
            }

            var app = Value("Application");
            // A null target keeps rows from every application.
            if(targetApplication != null && !app.Equals(targetApplication, StringComparison.OrdinalIgnoreCase))
            {
                skipped++; continue;
            }
            var frameType = Value("FrameType").Trim();
            // An empty frame type passes, but any other non-"Application" value aborts the whole
            // import when the user has confirmed frame generation is off.
            if(frameGenerationOff && frameType.Length > 0 && !frameType.Equals("Application", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Capture contains generated or unknown frame types, contradicting the frame-generation-OFF confirmation. Native results withheld.");
            // The interval must parse with the invariant culture and fall in (0, 60000] ms;
            // otherwise the row is skipped rather than failing the import.
            if(!double.TryParse(row[intervalColumn], NumberStyles.Float, CultureInfo.InvariantCulture, out var interval) || !double.IsFinite(interval) || interval <= 0 || interval > 60000) { skipped++; continue; }
            double? Latency(string name)
            {
                // Missing, non-numeric or negative latency fields become null instead of rejecting
                // the row.
                if(!double.TryParse(Value(name), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) || !double.IsFinite(v) || v < 0) return null;
                return v;
            }

            // The same application in two processes or on two swap chains forms separate streams,
            // and only one of them is kept below.
            var stream = $"{app} · PID {Value("ProcessID")} · chain {Value("SwapChainAddress")}";
            if(!streams.TryGetValue(stream, out var list)) streams[stream] = list = [];
            list.Add(new(interval, Latency("MsCPUBusy"), Latency("MsGPUBusy"), Latency("DisplayLatency"), Latency("MsClickToPhotonLatency"), frameType));
        }
        if(streams.Count == 0) throw new InvalidDataException("No usable target-process frame intervals. Check the selected executable and ETW permissions.");
        var selected = streams.MaxBy(p => p.Value.Count);
        // The first interval of the chosen stream is dropped, and the +1 on the next line counts
        // it as skipped.
        var kept = selected.Value.Skip(1).ToArray();
        skipped += streams.Where(p => p.Key != selected.Key).Sum(p => p.Value.Count) + 1;
        // Because one interval was dropped, the selected stream needs at least 31 valid rows.
        if(kept.Length < 30) throw new InvalidDataException("At least 30 valid intervals from one swap chain are required.");
        var generated = kept.Count(f => f.FrameType.Length > 0 && !f.FrameType.Equals("Application", StringComparison.OrdinalIgnoreCase));
        // With a FrameType column, evidence is "FrameType" only if every kept frame is
        // "Application", so one empty type clears it. Without the column, evidence is "User" when
        // the user confirmed frame generation off. Empty evidence makes Calculate leave the native
        // figures null.
        var evidence = hasType ? kept.All(f => f.FrameType.Equals("Application", StringComparison.OrdinalIgnoreCase)) ? "FrameType" : ""
            : frameGenerationOff ? "User" : "";
        var statistics = Calculate([.. kept.Select(f => f.Interval)], evidence.Length > 0, selected.Key, skipped);
        // Zero click-to-photon values are excluded along with nulls; an average needs at least
        // five samples.
        var clicks = kept.Select(f => f.ClickToPhoton).OfType<double>().Where(v => v > 0).ToArray();
        double? Component(Func<Frame, double?> pick)
        {
            var values = kept.Select(pick).OfType<double>().ToArray();
            // A component is averaged only if at least half the frames have it, using integer
            // division: 41 kept frames need 20 values.
            return values.Length >= kept.Length / 2 ? values.Average() : null;
        }

        return statistics with
        {
            CpuBusyMs = Component(f => f.CpuBusy),
            GpuBusyMs = Component(f => f.GpuBusy),
            DisplayLatencyMs = Component(f => f.DisplayLatency),
            ClickToPhotonMs = clicks.Length >= 5 ? clicks.Average() : null,
            ClickSamples = clicks.Length,
            GeneratedFrames = generated,
            NativeEvidence = evidence,
        };
    }

    public static FrameStatistics Calculate(IReadOnlyList<double> values, bool native, string stream = "fixture", int ignored = 0)
    {
        // Every interval must be finite and positive, and the list must not be empty.
        if(values.Count == 0 || values.Any(x => !double.IsFinite(x) || x <= 0))
            throw new InvalidDataException("Frame intervals must be finite and positive.");
        var sorted = values.Order().ToArray();
        // Nearest-rank percentile: with 200 values, 0.95 gives ceil(190) - 1 = index 189, the
        // 190th smallest interval.
        double Percentile(double fraction) => sorted[Math.Clamp((int)Math.Ceiling(fraction * sorted.Length) - 1, 0, sorted.Length - 1)];
        // FPS comes from the mean interval, so a mean of 16 ms gives 62.5 FPS.
        var averageFps = 1000 / sorted.Average();
        // This is the slowest 1% of frames, with at least one frame: 250 intervals give ceil(2.5)
        // = 3 of the largest.
        var lowCount = Math.Max(1, (int)Math.Ceiling(sorted.Length * 0.01));
        var onePercentLow = 1000 / sorted.TakeLast(lowCount).Average();
        // Duration is the interval sum in seconds; the two counts are intervals longer than 33.33
        // ms and longer than 50 ms.
        return new(values.Count, values.Sum() / 1000, averageFps, onePercentLow,
            Percentile(0.5), Percentile(0.95), Percentile(0.99), Percentile(0.999),
            values.Count(v => v > 33.33), values.Count(v => v > 50),
            native ? averageFps : null, native ? onePercentLow : null, stream, ignored);
    }

    public static string Compare(IReadOnlyList<BenchmarkRun> runs)
    {
        var comparison = CompareRuns(runs);
        var head = comparison.Verdict switch
        {
            Verdict.Improved => "Observed improvement in this experiment; repeat to confirm.",
            Verdict.Regression => "Regression: revert this experiment.",
            Verdict.NoMeasurableEffect => "Inconclusive: no change beyond run-to-run variation; increase matched run counts to resolve smaller effects.",
            _ => "Inconclusive: " + comparison.Reason,
        };
        // Unmeasured comparisons return only the headline, without FPS figures.
        if(!comparison.Measured) return head;
        return $"{head}\nNative average: {comparison.BaselineFps:F1} → {comparison.OptimizedFps:F1} FPS ({comparison.FpsChange:+0.0;-0.0;0.0}%). " +
            $"1% low: {comparison.BaselineLow:F1} → {comparison.OptimizedLow:F1} FPS ({comparison.LowChange:+0.0;-0.0;0.0}%).\n" +
            "Exploratory threshold per objective: greater of 2% of baseline or 3 combined standard errors. Not a formal significance test.";
    }

    public static Comparison CompareRuns(IReadOnlyList<BenchmarkRun> runs)
    {
        // Group names match exactly and case-sensitively; runs in any other group are ignored.
        var baseline = runs.Where(r => r.Group == "Baseline").ToArray();
        var opt = runs.Where(r => r.Group == "Optimized").ToArray();
        // Three runs per group keep the n - 1 divisor in MeasureRuns positive.
        if(baseline.Length < 3 || opt.Length < 3)
            return new(Verdict.NotEnoughRuns, "at least three baseline and three optimized runs are required.",
                0, 0, 0, 0, 0, 0, baseline.Length, opt.Length);
        var both = baseline.Concat(opt).ToArray();
        if(both.Any(r => !r.FrameGenerationOff || r.Statistics.NativeFps == null))
            return new(Verdict.NotComparable, "native rendering was not confirmed for every run. Presentation FPS cannot establish native gains.", 0, 0, 0, 0, 0, 0, 0, 0);
        if(both.Any(r => string.IsNullOrWhiteSpace(r.Scene) || string.IsNullOrWhiteSpace(r.GameVersion) || r.GameVersion.StartsWith("Unknown", StringComparison.OrdinalIgnoreCase)))
            return new(Verdict.NotComparable, "scene or game-version metadata is missing.", 0, 0, 0, 0, 0, 0, 0, 0);
        // All five fields must be identical across every run in both groups.
        if(both.Select(r => (r.Scene, r.WarmupSeconds, r.GameVersion, r.DriverFingerprint, r.HardwareFingerprint)).Distinct().Count() != 1)
            return new(Verdict.NotComparable, "scene, warmup, game version, driver or hardware differs. Repeat comparable runs.", 0, 0, 0, 0, 0, 0, 0, 0);
        // The shortest capture must last at least 20 s, and the longest divided by the shortest
        // must be at most 1.1: 60 s against 67 s gives 1.117 and is rejected.
        if(both.Min(r => r.Statistics.DurationSeconds) < 20 || both.Max(r => r.Statistics.DurationSeconds) / both.Min(r => r.Statistics.DurationSeconds) > 1.1)
            return new(Verdict.NotComparable, "capture durations are too short or differ by more than 10%.", 0, 0, 0, 0, 0, 0, 0, 0);
        // Settings must be constant within each group but may differ between the groups, since
        // that difference is the experiment.
        if(baseline.Select(r => r.Settings).Distinct().Count() != 1 || opt.Select(r => r.Settings).Distinct().Count() != 1)
            return new(Verdict.NotComparable, "settings vary within a run group. Compare one experiment at a time.", 0, 0, 0, 0, 0, 0, 0, 0);
        // Every CSV hash must be unique across both groups.
        if(both.Select(r => r.CsvSha256).Distinct().Count() != both.Length)
            return new(Verdict.NotComparable, "duplicate captures cannot be counted as independent repeated runs.", 0, 0, 0, 0, 0, 0, 0, 0);
        var (baseMean, baseSem) = MeasureRuns([.. baseline.Select(r => r.Statistics.NativeFps!.Value)]);
        var (optMean, optSem) = MeasureRuns([.. opt.Select(r => r.Statistics.NativeFps!.Value)]);
        var change = 100 * (optMean / baseMean - 1);
        var (baseLow, baseLowSem) = MeasureRuns([.. baseline.Select(r => r.Statistics.NativeOnePercentLow!.Value)]);
        var (optLow, optLowSem) = MeasureRuns([.. opt.Select(r => r.Statistics.NativeOnePercentLow!.Value)]);
        var lowChange = 100 * (optLow / baseLow - 1);
        // The threshold is the larger of 2% of baseline and three combined standard errors: with a
        // baseline of 100 FPS and both SEMs at 1, 3·√2 ≈ 4.24 beats 2, so the means must differ by
        // more than 4.24.
        var fpsMeasurable = Math.Abs(optMean - baseMean) > Math.Max(baseMean * 0.02, 3 * Math.Sqrt(baseSem * baseSem + optSem * optSem));
        var lowMeasurable = Math.Abs(optLow - baseLow) > Math.Max(baseLow * 0.02, 3 * Math.Sqrt(baseLowSem * baseLowSem + optLowSem * optLowSem));
        // && binds tighter than ||, so a measurable drop in either metric means regression, even
        // if the other metric improved.
        var verdict = fpsMeasurable && change < 0 || lowMeasurable && lowChange < 0 ? Verdict.Regression
            : fpsMeasurable || lowMeasurable ? Verdict.Improved : Verdict.NoMeasurableEffect;
        return new(verdict, "", baseMean, optMean, change, baseLow, optLow, lowChange, baseline.Length, opt.Length);
    }

    /// <summary>
    /// Returns the mean and the standard error using the sample standard deviation: for [60, 62,
    /// 64], the mean is 62, the SD is 2 and the SEM is about 1.155.
    /// </summary>
    internal static (double Mean, double SEM) MeasureRuns(double[] data)
    {
        var mean = data.Average();
        var stdev = Math.Sqrt(data.Sum(x => (x - mean) * (x - mean)) / (data.Length - 1));  // sample standard deviation
        return (mean, stdev / Math.Sqrt(data.Length));
    }

    /// <summary>
    /// Holds one parsed row; the timing fields are in milliseconds, and null marks a field that was
    /// absent or invalid.
    /// </summary>
    private sealed record Frame(double Interval, double? CpuBusy, double? GpuBusy, double? DisplayLatency, double? ClickToPhoton, string FrameType);
}
