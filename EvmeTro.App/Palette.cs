/*
 * Shared brushes for status badges, each a foreground paired with a darker background, plus Faint.
 */
using System.Windows.Media;

namespace EvmeTro.App;

internal static class Palette
{
    /// <summary>
    /// Parses a hex colour with BrushConverter and freezes it, so one instance can be shared by
    /// every binding and thread.
    /// </summary>
    private static SolidColorBrush Brush(string hex)
    {
        var brush = (SolidColorBrush)new BrushConverter().ConvertFrom(hex)!;
        brush.Freeze();
        return brush;
    }

    public static readonly SolidColorBrush Green = Brush("#3DDC97");
    public static readonly SolidColorBrush GreenBg = Brush("#10261E");
    public static readonly SolidColorBrush Yellow = Brush("#FFD640");
    public static readonly SolidColorBrush YellowBg = Brush("#2B2512");
    public static readonly SolidColorBrush Red = Brush("#FF5C70");
    public static readonly SolidColorBrush RedBg = Brush("#2C1218");
    public static readonly SolidColorBrush Blue = Brush("#5CA8FF");
    public static readonly SolidColorBrush BlueBg = Brush("#122036");
    public static readonly SolidColorBrush Grey = Brush("#A2A9BA");
    public static readonly SolidColorBrush GreyBg = Brush("#1E2230");
    public static readonly SolidColorBrush Faint = Brush("#6E7689");
}
