/*
 * Declares a feature-check interface and a local implementation that reports every feature as
 * enabled.
 */
namespace EvmeTro.Core;

public interface IEntitlements
{
    bool IsEnabled(string feature);
}

public sealed class LocalEntitlements : IEntitlements
{
    public bool IsEnabled(string feature) => true;
}
