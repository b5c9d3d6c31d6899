/*
 * Declares the inventory snapshot record and the enums that grade support, risk, profile sets and
 * entry status.
 */
namespace EvmeTro.Core;

/// <summary>
/// Laptop and OnAc are nullable, so a snapshot can leave them unset.
/// </summary>
public sealed record Inventory(DateTimeOffset CapturedAt, bool Compatible, string Os, string Architecture, string CpuVendor, bool? Laptop, bool? OnAc, IReadOnlyList<HardwareItem> Items, IReadOnlyList<Capability> Capabilities, IReadOnlyList<string> Warnings);
public enum Support { Supported, Unsupported, Untested, ManualSetup }
public enum Risk { Low, Medium, High }
/// <summary>
/// Each flag is a distinct power of two, so sets combine bitwise; All is 1|2|4 = 7.
/// </summary>
[System.Flags] public enum ProfileSet { None=0, Performance=1, Competitive=2, Extreme=4, All=Performance|Competitive|Extreme }
public enum EntryStatus { Prepared, Applied, Restored, Conflict, RollbackFailed, KeptCurrent }
