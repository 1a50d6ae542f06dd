/*
 * Converts HSL to an RGB Color with the chroma-and-sector method. The hue picks one of six
 * 60-degree sectors, which sets the order of the three channels, and the lightness offset m is
 * added to each.
 */
using System.Windows.Media;

namespace DalmeTia.App.Services.Theming;

/// <summary>HSL（色相 0–360，饱和度与亮度 0–1）到 RGB 颜色。</summary>
public static class HslColor
{
    public static Color ToColor(double hue, double saturation, double lightness)
    {
        var chroma = (1 - Math.Abs(2 * lightness - 1)) * saturation;
        var sector = hue % 360 / 60;
        var x = chroma * (1 - Math.Abs(sector % 2 - 1));
        // Example: hue 120, saturation 1 and lightness 0.5 give chroma 1, sector 2 and x 0. That
        // yields (0, 1, 0), plus m 0, which is RGB (0, 255, 0).
        var (r, g, b) = (int)sector switch
        {
            0 => (chroma, x, 0.0),
            1 => (x, chroma, 0.0),
            2 => (0.0, chroma, x),
            3 => (0.0, x, chroma),
            4 => (x, 0.0, chroma),
            _ => (chroma, 0.0, x),
        };
        var m = lightness - chroma / 2;
        return Color.FromRgb((byte)Math.Round((r + m) * 255), (byte)Math.Round((g + m) * 255), (byte)Math.Round((b + m) * 255));
    }
}
