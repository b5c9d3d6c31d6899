/*
 * Exposes standby list purging as a public static call forwarding to Native.
 */
namespace EvmeTro.Windows;

public static class Memory
{
    public static void PurgeStandbyList() => Native.PurgeStandbyList();
}
