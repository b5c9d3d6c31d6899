/*
 * Builds capability entries for each GPU vendor from a hardware list, without touching any device.
 * Each subclass fixes a vendor label, a match string and a documentation link. Inspect keeps the
 * GPU items whose name or details contain the match string, ignoring case.
 */
using EvmeTro.Core;

namespace EvmeTro.Windows;

public abstract class VendorProvider(string vendor, string match, string docs) : IVendorProvider
{
    public string Vendor => vendor;

    public IReadOnlyList<Capability> Inspect(IReadOnlyList<HardwareItem> hardware)
    {
        var adapters = hardware.Where(h => h.Category is "GPU" && (h.Name.Contains(match, StringComparison.OrdinalIgnoreCase) || h.Details.Contains(match, StringComparison.OrdinalIgnoreCase))).ToArray();
        // When nothing matches, it returns a single Untested entry rather than an empty list.
        if (adapters.Length is 0) return [
            new(vendor, "GPU integration", Support.Untested,
                "No matching adapter detected. CPU vendor is checked separately.", docs)
        ];
        // Each matching adapter yields exactly two entries, manual driver settings and unsupported
        // hardware tuning, so two adapters give four.
        return adapters.SelectMany(a => new[] {
            new Capability(vendor, a.Name + ": driver settings", Support.ManualSetup,
                "Use the vendor control panel per-game profile. Automated integration is not validated or shipped.", docs),
            new Capability(vendor, a.Name + ": hardware tuning", Support.Unsupported,
                "Disabled: requires exact-device support, licensed interface, bounds, telemetry, stability testing and rollback validation.", docs)
        }).ToArray();
    }
}
public sealed class NvidiaProvider() : VendorProvider("NVIDIA", "NVIDIA", "https://developer.nvidia.com/nvapi");
/// <summary>
/// The match string here differs from the vendor label and can be found in either Name or Details.
/// </summary>
public sealed class AmdProvider() : VendorProvider("AMD", "VEN_1002", "https://gpuopen.com/adlx/");
public sealed class IntelProvider() : VendorProvider("Intel", "VEN_8086", "https://intel.github.io/drivers.gpu.control-library/Control/api.html");
