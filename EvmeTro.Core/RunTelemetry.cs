namespace EvmeTro.Core;

/// <summary>
/// Hardware metrics for a run. Nullable fields mean unavailable.
/// </summary>
public sealed record RunTelemetry(
    double? CpuUtilization,
    double? CpuEffectiveMhz,
    double? GpuUtilization,
    int Samples,
    string Source);
