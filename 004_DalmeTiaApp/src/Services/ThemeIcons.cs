/*
 * Maps each AppTheme to an icon geometry string and to the background and foreground colors of its
 * tile. The three switches list the same themes in the same order, and any theme without its own
 * arm falls to the default arm: the Snow icon, a "#101116" background and a "#FFFFFF" foreground.
 * Adding an AppTheme member without arms here therefore silently gives it those values instead of
 * failing.
 */
namespace DalmeTia.App.Services;

public static class ThemeIcons
{
    /// <summary>
    /// Icon outlines in path-markup syntax (M, L, A, C and Z commands), with coordinates that all
    /// lie within a 0–24 box.
    /// </summary>
    private const string Sun = "M12,8.2 A3.8,3.8 0 1 1 12,15.8 A3.8,3.8 0 1 1 12,8.2 Z M18.6,11.2 L22.4,12 L18.6,12.9 Z M17.3,16.1 L19.4,19.4 L16.1,17.3 Z M12.9,18.6 L12,22.4 L11.2,18.6 Z M7.9,17.3 L4.6,19.4 L6.7,16.1 Z M5.4,12.9 L1.6,12 L5.4,11.2 Z M6.7,7.9 L4.6,4.6 L7.9,6.7 Z M11.2,5.4 L12,1.6 L12.9,5.4 Z M16.1,6.7 L19.4,4.6 L17.3,7.9 Z";
    private const string Moon = "M12,5.6 A6.4,6.4 0 1 1 12,18.4 A6.4,6.4 0 1 1 12,5.6 Z M15,5.8 A6.2,6.2 0 1 0 15,18.2 A6.2,6.2 0 1 0 15,5.8 Z";
    private const string Palette = "M12,6.2 A5.8,5.8 0 1 1 12,17.8 A5.8,5.8 0 1 1 12,6.2 Z M9.5,8 A1.2,1.2 0 1 0 9.5,10.4 A1.2,1.2 0 1 0 9.5,8 Z M14.2,7 A1.2,1.2 0 1 0 14.2,9.4 A1.2,1.2 0 1 0 14.2,7 Z M15,11.6 A1.2,1.2 0 1 0 15,14 A1.2,1.2 0 1 0 15,11.6 Z";
    private const string Flower = "M12,4.4 A2.7,2.7 0 1 1 12,9.8 A2.7,2.7 0 1 1 12,4.4 Z M16.7,7.8 A2.7,2.7 0 1 1 16.7,13.2 A2.7,2.7 0 1 1 16.7,7.8 Z M14.9,13.3 A2.7,2.7 0 1 1 14.9,18.7 A2.7,2.7 0 1 1 14.9,13.3 Z M9.1,13.3 A2.7,2.7 0 1 1 9.1,18.7 A2.7,2.7 0 1 1 9.1,13.3 Z M7.3,7.8 A2.7,2.7 0 1 1 7.3,13.2 A2.7,2.7 0 1 1 7.3,7.8 Z M12,10.4 A1.6,1.6 0 1 0 12,13.6 A1.6,1.6 0 1 0 12,10.4 Z";
    private const string Sparkle = "M12,2.4 L14.3,9.7 L21.6,12 L14.3,14.3 L12,21.6 L9.7,14.3 L2.4,12 L9.7,9.7 Z M18.9,5.2 L19.9,6.5 L21.2,7.5 L19.9,8.5 L18.9,9.8 L17.9,8.5 L16.6,7.5 L17.9,6.5 Z";
    private const string Leaf = "M6.4,18.6 C6.0,10.0 10.6,4.4 18.6,3.2 C19.0,11.8 14.4,17.4 6.4,18.6 Z M6.0,17.8 L2.6,22.6 L4.2,23.8 L7.4,18.8 Z";
    private const string Snow = "M2.6,11.1 L21.4,11.1 L21.4,12.9 L2.6,12.9 Z M8.1,3.4 L17.5,19.7 L15.9,20.6 L6.5,4.3 Z M17.5,4.3 L8.1,20.6 L6.5,19.7 L15.9,3.4 Z M23.8,12 L22.6,13.2 L21.4,12 L22.6,10.8 Z M17.9,22.2 L16.3,21.8 L16.7,20.1 L18.3,20.6 Z M6.1,22.2 L5.7,20.6 L7.3,20.1 L7.7,21.8 Z M0.2,12 L1.4,10.8 L2.6,12 L1.4,13.2 Z M6.1,1.8 L7.7,2.2 L7.3,3.9 L5.7,3.4 Z M17.9,1.8 L18.3,3.4 L16.7,3.9 L16.3,2.2 Z";

    /// <summary>
    /// Returns the raw markup string rather than a parsed geometry object.
    /// </summary>
    public static string Path(AppTheme theme) => theme switch
    {
        AppTheme.PolarDay => Sun,
        AppTheme.EternalNight => Moon,
        AppTheme.Colorful => Palette,
        AppTheme.Spring => Flower,
        AppTheme.SummerStars => Sparkle,
        AppTheme.Autumn => Leaf,
        _ => Snow
    };

    /// <summary>
    /// Colors are returned as "#RRGGBB" strings; EternalNight, SummerStars and the default arm
    /// share the same dark background.
    /// </summary>
    public static string TileBackground(AppTheme theme) => theme switch
    {
        AppTheme.PolarDay => "#F4F1E7",
        AppTheme.EternalNight => "#101116",
        AppTheme.Colorful => "#4B3BE3",
        AppTheme.Spring => "#FFFFFF",
        AppTheme.SummerStars => "#101116",
        AppTheme.Autumn => "#F7E2AC",
        _ => "#101116"
    };

    /// <summary>
    /// Each foreground is chosen together with the background of the same theme in the switch
    /// above.
    /// </summary>
    public static string TileForeground(AppTheme theme) => theme switch
    {
        AppTheme.PolarDay => "#17181B",
        AppTheme.EternalNight => "#F2B93B",
        AppTheme.Colorful => "#FFFFFF",
        AppTheme.Spring => "#EF6FA6",
        AppTheme.SummerStars => "#F4C63F",
        AppTheme.Autumn => "#D64B33",
        _ => "#FFFFFF"
    };
}
