/*
 * Two records turn benchmark results into display text. BenchmarkRun holds one run's metadata,
 * frame statistics and optional telemetry, and formats its figures with invariant culture.
 * Comparison holds a before/after verdict with FPS and 1% low figures, and shows those numbers
 * only when the verdict was actually measured.
 */
using System.Globalization;

namespace EvmeTro.Core;

public sealed record BenchmarkRun(
    Guid Id, DateTimeOffset At, string Group, string Scene, int WarmupSeconds,
    string GameVersion, string DriverFingerprint, string HardwareFingerprint,
    string Settings, bool FrameGenerationOff, string CsvSha256,
    string Source, FrameStatistics Statistics, RunTelemetry? Telemetry = null,
    Guid? ExperimentId = null)
{
    /// <summary>
    /// When native FPS is null, presentation FPS is shown instead, marked as a proxy.
    /// </summary>
    public string Average => Statistics.NativeFps?.ToString("F1", CultureInfo.InvariantCulture) ?? $"{Statistics.PresentationFps:F1} proxy";
    public string Low => Statistics.NativeOnePercentLow?.ToString("F1", CultureInfo.InvariantCulture) ?? "Unavailable";
    public string P99 => Statistics.P99Ms.ToString("F2", CultureInfo.InvariantCulture);
    public int Count => Statistics.Frames;
    public string Bound => Statistics.Bottleneck;
    public string InputLatency => Statistics.ClickToPhotonMs is { } latency
        ? $"≈{latency.ToString("F1", CultureInfo.InvariantCulture)} ms click-to-photon (PresentMon estimate, {Statistics.ClickSamples} clicks; not a hardware latency test)"
        : "Unavailable — not measured";
    /// <summary>
    /// Sensor text appears only when telemetry exists and has a nonzero sample count, so null or
    /// zero-sample telemetry gives "Unavailable".
    /// </summary>
    public string Sensors => Telemetry is { Samples: not 0 } t
        ? $"CPU {Format(t.CpuUtilization, "%")} at {Format(t.CpuEffectiveMhz, " MHz")}, GPU 3D {Format(t.GpuUtilization, "%")} ({t.Samples} samples, {t.Source}); temperatures, GPU clocks and power unavailable"
        : "Unavailable";
    /// <summary>
    /// Rounds to whole numbers, so 63.6 with "%" gives "64%", and a null value gives "unavailable".
    /// </summary>
    private static string Format(double? value, string unit)
        => value is { } v ? v.ToString("F0", CultureInfo.InvariantCulture) + unit : "unavailable";
}

public sealed record Comparison(
    Verdict Verdict, string Reason, double BaselineFps = 0, double OptimizedFps = 0,
    double FpsChange = 0, double BaselineLow = 0, double OptimizedLow = 0, double LowChange = 0,
    int BaselineRuns = 0, int OptimizedRuns = 0)
{
    /// <summary>
    /// Only these three verdicts carry numeric results, and every other verdict falls back to
    /// Reason.
    /// </summary>
    public bool Measured => Verdict is Verdict.Improved or Verdict.Regression or Verdict.NoMeasurableEffect;

    /// <summary>
    /// The "+0;-0;0" section format signs the change, so 4.6 renders as "+5", -2.3 as "-2" and zero
    /// as "0".
    /// </summary>
    public string Headline => Measured
        ? $"Before {BaselineFps:F0} FPS → After {OptimizedFps:F0} FPS ({FpsChange:+0;-0;0}%), 1% lows {LowChange:+0;-0;0}%"
        : Reason;

    public string Effect => Verdict switch
    {
        Verdict.Improved => $"{FpsChange:+0.0;-0.0;0.0}% FPS, {LowChange:+0.0;-0.0;0.0}% 1% lows",
        Verdict.Regression => $"Worse: {FpsChange:+0.0;-0.0;0.0}% FPS, {LowChange:+0.0;-0.0;0.0}% 1% lows",
        Verdict.NoMeasurableEffect => "No measurable effect",
        _ => "Not measured" };
}
