/*
 * Holds one run's frame timing results and labels the bottleneck by comparing CPU and GPU busy
 * times to the frame budget.
 */
namespace EvmeTro.Core;

public sealed record FrameStatistics(
    int Frames,
    double DurationSeconds,
    double PresentationFps,
    double OnePercentLow,
    double P50Ms,
    double P95Ms,
    double P99Ms,
    double P999Ms,
    int SpikesOver33Ms,
    int SpikesOver50Ms,
    double? NativeFps,
    double? NativeOnePercentLow,
    string Stream,
    int IgnoredRows,
    double? CpuBusyMs = null,
    double? GpuBusyMs = null,
    double? DisplayLatencyMs = null,
    double? ClickToPhotonMs = null,
    int ClickSamples = 0,
    int GeneratedFrames = 0,
    string NativeEvidence = "")
{
    public string Bottleneck
    {
        get
        {
            // Without both busy times there is nothing to compare.
            if (CpuBusyMs is not { } cpu || GpuBusyMs is not { } gpu)
            {
                return "Unknown";
            }

            // At 60 FPS the budget is about 16.67 ms, so the 85% threshold is about 14.17 ms.
            var limit = 1000.0 / PresentationFps;
            // GPU is tested first, so it wins when both exceed the threshold.
            if (gpu >= limit * 0.85)
            {
                return "GPU";
            }

            return cpu >= limit * 0.85
                ? "CPU"
                : gpu >= cpu ? "GPU (partly)" : "CPU (partly)";
        }
    }
}
