using Microsoft.Win32;
using EvmeTro.Core;

namespace EvmeTro.Windows;
/// <summary>One reversible Windows setting, independent enough for file and Registry fault recovery.</summary>
public abstract class SettingItem
{
    /// <summary>
    /// Key names the setting; Desired is derived from the current state, and Write receives both
    /// current and next states so the previous value is known when applying it.
    /// </summary>
    public abstract string Key { get; }
    public abstract StatePart Read();
    public abstract StatePart Desired(StatePart current);
    public abstract void Write(StatePart current, StatePart next);
}
