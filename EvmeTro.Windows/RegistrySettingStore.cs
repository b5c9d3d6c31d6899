using System.Globalization;
using Microsoft.Win32;
using EvmeTro.Core;

namespace EvmeTro.Windows;

/// <summary>One registry value read and written as a SettingState; Data is invariant text (MultiString lines joined by newlines, Binary as hex).</summary>
public sealed class RegistrySettingStore(RegistryHive hive, RegistryView view, string subKey, string name)
{
    public string Scope => $"registry|{hive}|{view}|{subKey}|{name}";

    public SettingState Read()
    {
        using var root = RegistryKey.OpenBaseKey(hive, view);
        using var key = root.OpenSubKey(subKey);
        var value = key?.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        if (key is null || value is null) return new(false, "", "", Scope);
        var kind = key.GetValueKind(name);
        string data = value switch
        {
            string[] lines => string.Join('\n', lines),
            byte[] bytes => Convert.ToHexString(bytes),
            int number => number.ToString(CultureInfo.InvariantCulture),
            long number => number.ToString(CultureInfo.InvariantCulture),
            _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? ""
        };
        return new(true, kind.ToString(), data, Scope);
    }

    /// <summary>Reads again first and refuses when the value is not what the caller expects; then sets or deletes it.</summary>
    public void Write(SettingState expected, SettingState desired)
    {
        if (desired.Scope != Scope) throw new InvalidDataException("Registry target mismatch.");
        if (Read() != expected) throw new IOException("The registry value changed after preview. No change made.");
        using var root = RegistryKey.OpenBaseKey(hive, view);
        if (!desired.Exists)
        {
            using var existing = root.OpenSubKey(subKey, writable: true);
            existing?.DeleteValue(name, throwOnMissingValue: false);
            return;
        }
        var kind = Enum.Parse<RegistryValueKind>(desired.Kind);
        object value = kind switch
        {
            RegistryValueKind.DWord => int.Parse(desired.Data, CultureInfo.InvariantCulture),
            RegistryValueKind.QWord => long.Parse(desired.Data, CultureInfo.InvariantCulture),
            RegistryValueKind.MultiString => desired.Data.Split('\n'),
            RegistryValueKind.Binary => Convert.FromHexString(desired.Data),
            RegistryValueKind.String or RegistryValueKind.ExpandString => desired.Data,
            _ => throw new InvalidDataException("Registry type " + desired.Kind + " is not allowed.")
        };
        using var key = root.CreateSubKey(subKey, writable: true);
        key.SetValue(name, value, kind);
    }
}
