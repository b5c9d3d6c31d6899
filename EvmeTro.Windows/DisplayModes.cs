using System.Globalization;
using System.Runtime.InteropServices;
using EvmeTro.Core;

namespace EvmeTro.Windows;

/// <summary>Display modes of a GDI display (\\.\DISPLAY1): the current one and the refresh rates it offers.</summary>
public static class DisplayModes
{
    const int CurrentSettings = -1, PrimaryDevice = 0x4, Width = 0x80000, Height = 0x100000, Frequency = 0x400000, UpdateRegistry = 0x1;

    /// <summary>GDI name of the main display, or null when there is none (or no Windows display API).</summary>
    public static string? Primary()
    {
        if (!OperatingSystem.IsWindows()) return null;
        for (uint i = 0; ; i++)
        {
            var device = new DisplayDevice { Size = Marshal.SizeOf<DisplayDevice>() };
            if (!EnumDisplayDevicesW(null, i, ref device, 0)) return null;
            if ((device.StateFlags & PrimaryDevice) != 0) return device.DeviceName;
        }
    }

    static DevMode Current(string name)
    {
        var mode = new DevMode { Size = (short)Marshal.SizeOf<DevMode>() };
        if (!EnumDisplaySettingsW(name, CurrentSettings, ref mode)) throw new InvalidOperationException("Windows did not report the current mode of " + name + ".");
        return mode;
    }

    public static int Refresh(string name) => Current(name).DisplayFrequency;

    /// <summary>The highest refresh rate the display offers at its current resolution.</summary>
    public static int HighestRefresh(string name)
    {
        var current = Current(name);
        var highest = current.DisplayFrequency;
        var mode = new DevMode { Size = (short)Marshal.SizeOf<DevMode>() };
        for (var i = 0; EnumDisplaySettingsW(name, i, ref mode); i++)
            if (mode.PelsWidth == current.PelsWidth && mode.PelsHeight == current.PelsHeight) highest = Math.Max(highest, mode.DisplayFrequency);
        return highest;
    }

    public static string Describe(string name)
    {
        var current = Current(name);
        return $"Current {current.PelsWidth}×{current.PelsHeight} @ {current.DisplayFrequency} Hz · up to {HighestRefresh(name)} Hz";
    }

    /// <summary>Sets the refresh rate at the current resolution and keeps it in the registry.</summary>
    public static void SetRefresh(string name, int hz)
    {
        var mode = Current(name);
        mode.DisplayFrequency = hz;
        mode.Fields = Width | Height | Frequency;
        var result = ChangeDisplaySettingsExW(name, ref mode, 0, UpdateRegistry, 0);
        if (result != 0) throw new IOException($"Windows refused {hz} Hz on {name} (code {result}).");
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct DisplayDevice
    {
        public int Size;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        public int StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceId;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
    }

    /// <summary>DEVMODEW with the display fields of its unions.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct DevMode
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        public short SpecVersion, DriverVersion, Size, DriverExtra;
        public int Fields, PositionX, PositionY, DisplayOrientation, DisplayFixedOutput;
        public short Color, Duplex, YResolution, TTOption, Collate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string FormName;
        public short LogPixels;
        public int BitsPerPel, PelsWidth, PelsHeight, DisplayFlags, DisplayFrequency, IcmMethod, IcmIntent, MediaType, DitherType, Reserved1, Reserved2, PanningWidth, PanningHeight;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern bool EnumDisplayDevicesW(string? device, uint index, ref DisplayDevice info, uint flags);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern bool EnumDisplaySettingsW(string name, int mode, ref DevMode info);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int ChangeDisplaySettingsExW(string name, ref DevMode mode, nint window, uint flags, nint parameter);
}

/// <summary>The main display's refresh rate, set to the highest it offers at the current resolution.</summary>
public sealed class DisplayRefreshItem : SettingItem
{
    public override string Key => "display|refresh";

    public override StatePart Read() => DisplayModes.Primary() is { } primary
        ? new(Key, true, "Refresh", DisplayModes.Refresh(primary).ToString(CultureInfo.InvariantCulture))
        : new(Key, false, "Refresh", "");

    public override StatePart Desired(StatePart current) => current.Exists && DisplayModes.Primary() is { } primary
        ? current with { Data = DisplayModes.HighestRefresh(primary).ToString(CultureInfo.InvariantCulture) }
        : current;

    public override void Write(StatePart current, StatePart next)
    {
        if (!next.Exists || next.Kind != "Refresh" || !int.TryParse(next.Data, NumberStyles.None, CultureInfo.InvariantCulture, out var hz) || hz <= 0)
            throw new InvalidDataException("Invalid refresh rate.");
        DisplayModes.SetRefresh(DisplayModes.Primary() ?? throw new IOException("No main display found."), hz);
    }
}
