namespace EvmeTro.Core;

/// <summary>
/// GPU tuning ownership belongs to vendor software such as AMD Software. EvmeTro detects the device and shows status,
/// but it never writes vendor driver registry keys or reaches into another application's process.
/// </summary>
public sealed record ExternalGpuTuning(string DeviceName, string DeviceIdentity, GpuVendor Vendor, string BeforeNotes, string AfterNotes = "");
