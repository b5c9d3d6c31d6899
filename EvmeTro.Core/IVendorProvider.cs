/*
 * Defines a vendor provider that synchronously maps a hardware list to the capabilities it
 * reports.
 */
namespace EvmeTro.Core;

public interface IVendorProvider
{
    string Vendor { get; }
    IReadOnlyList<Capability> Inspect(IReadOnlyList<HardwareItem> hardware);
}
