using EvmeTro.Core;

namespace EvmeTro.Windows;

/// <summary>
/// Messages exchanged between the standard app and the elevated helper. They carry typed
/// operation requests, never a command line: there is no parameter through which elevated
/// code can be asked to execute an arbitrary program.
/// </summary>
public sealed record HelperRequest(string Operation, string? ChangeId = null, SettingState? Expected = null, SettingState? Desired = null, int ProcessId = 0, int Duration = 0, int Warmup = 0, string? Nonce = null, GpuVendor ClockVendor = GpuVendor.Unknown, string? ClockDevice = null, int ClockExpected = 0, int ClockTarget = 0, bool ClockRiskAccepted = false, string? LicenseLease = null);
/// <summary>
/// Ok reports whether the helper carried out the request. Error and Detail are optional text for
/// the caller and may be null even when the request failed.
/// </summary>
public sealed record HelperResponse(bool Ok, string? Error = null, string? Detail = null);
