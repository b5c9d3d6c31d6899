/*
 * Lists the active display paths through the Windows display configuration API and reports a name,
 * GDI source name, refresh rate and HDR state for each. Active sizes the buffers with
 * GetDisplayConfigBufferSizes, fills them with QueryDisplayConfig, then makes three
 * DisplayConfigGetDeviceInfo requests per path, one each for target name, source name and advanced
 * color. The private structs mirror the native layouts, and each request's Header carries the
 * adapter and id taken from the path it describes. Any lookup that fails leaves its report fields
 * null or falls back to a generic name rather than dropping the display.
 */
using System.Runtime.InteropServices;

namespace EvmeTro.Windows;

public sealed record DisplayReport(string Name, string? GdiName, double RefreshHz, bool? HdrSupported, bool? HdrEnabled, uint? BitsPerColor);

public static class DisplayConfig
{
    /// <summary>
    /// Only paths that are currently active are queried; the same flag must go to both the sizing
    /// call and the query so their counts agree.
    /// </summary>
    const int QueryActiveOnly = 0x2;
    public static IReadOnlyList<DisplayReport> Active()
    {
        // The display set can change between sizing and querying, so a too-small buffer (error
        // 122) gets a fresh size; after three such results the method returns an empty list.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            if (GetDisplayConfigBufferSizes(QueryActiveOnly, out var pathCount, out var modeCount) != 0) return [];
            var paths = new PathInfo[pathCount];
            var modes = new ModeInfo[modeCount];
            var result = QueryDisplayConfig(QueryActiveOnly, ref pathCount, paths, ref modeCount, modes, 0);
            if (result is 122) continue;
            if (result is not 0) return [];
            // QueryDisplayConfig rewrites pathCount with the number it actually filled, which can
            // be below the array length, so only that many entries are read.
            return paths.Take((int)pathCount).Select(path =>
            {
                // Type values 2, 9 and 1 are the device-info request kinds for target name,
                // advanced color and source name; Size must equal the marshalled struct size or
                // the call fails.
                var target = new TargetName { Header = new Header { Type = 2, Size = Marshal.SizeOf<TargetName>(), Adapter = path.Target.Adapter, Id = path.Target.Id } };
                var color = new AdvancedColor { Header = new Header { Type = 9, Size = Marshal.SizeOf<AdvancedColor>(), Adapter = path.Target.Adapter, Id = path.Target.Id } };
                var source = new SourceName { Header = new Header { Type = 1, Size = Marshal.SizeOf<SourceName>(), Adapter = path.Source.Adapter, Id = path.Source.Id } };
                var sourceOk = DisplayConfigGetDeviceInfo(ref source) == 0;
                // A blank friendly name counts as a failure, so the report falls back to "Display
                // <id>".
                var targetOk = DisplayConfigGetDeviceInfo(ref target) == 0 && !string.IsNullOrWhiteSpace(target.FriendlyName);
                var colorOk = DisplayConfigGetDeviceInfo(ref color) == 0;
                // Refresh is a rational, for example 59940/1000 gives 59.94; a zero denominator
                // reports 0 instead of dividing.
                var hz = path.Target.Refresh.Denominator == 0 ? 0 : (double)path.Target.Refresh.Numerator / path.Target.Refresh.Denominator;
                // Bit 0 of the advanced-color value is read as HDR supported and bit 1 as enabled;
                // all three HDR fields stay null when that request failed.
                return new DisplayReport(targetOk ? target.FriendlyName! : $"Display {path.Target.Id}", sourceOk ? source.GdiName : null, Math.Round(hz, 2), colorOk ? (color.Value & 1) != 0 : null, colorOk ? (color.Value & 2) != 0 : null, colorOk ? color.Bits : null);
            }).ToArray();
        }
        return [];
    }

    [StructLayout(LayoutKind.Sequential)] struct Luid { public uint Low; public int High; }
    [StructLayout(LayoutKind.Sequential)] struct Header { public int Type; public int Size; public Luid Adapter; public uint Id; }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct TargetName
    {
        public Header Header; public uint Flags; public int Technology; public ushort Manufacturer; public ushort Product; public uint Connector;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string? FriendlyName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string? DevicePath;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct SourceName { public Header Header; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string? GdiName; }
    [StructLayout(LayoutKind.Sequential)] struct PathSource { public Luid Adapter; public uint Id; public uint ModeIndex; public uint Status; }
    [StructLayout(LayoutKind.Sequential)] struct Rational { public uint Numerator; public uint Denominator; }
    [StructLayout(LayoutKind.Sequential)]
    struct PathTarget
    {
        public Luid Adapter; public uint Id; public uint ModeIndex; public int Technology; public int Rotation; public int Scaling; public Rational Refresh;
        public int ScanLine; public int Available; public uint Status;
    }

    [StructLayout(LayoutKind.Sequential)] struct PathInfo { public PathSource Source; public PathTarget Target; public uint Flags; }
    /// <summary>
    /// Size = 64 pads the struct to the native mode-info size so the array stride matches, even
    /// though only the leading fields are declared.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 64)] struct ModeInfo { public uint Type; public uint Id; public Luid Adapter; }
    [StructLayout(LayoutKind.Sequential)] struct AdvancedColor { public Header Header; public uint Value; public int Encoding; public uint Bits; }

    [DllImport("user32.dll")] static extern int GetDisplayConfigBufferSizes(uint flags, out uint paths, out uint modes);
    [DllImport("user32.dll")] static extern int QueryDisplayConfig(uint flags, ref uint pathCount, [Out] PathInfo[] paths, ref uint modeCount, [Out] ModeInfo[] modes, nint topology);
    [DllImport("user32.dll")] static extern int DisplayConfigGetDeviceInfo(ref AdvancedColor info);
    [DllImport("user32.dll")] static extern int DisplayConfigGetDeviceInfo(ref TargetName info);
    [DllImport("user32.dll")] static extern int DisplayConfigGetDeviceInfo(ref SourceName info);
}
