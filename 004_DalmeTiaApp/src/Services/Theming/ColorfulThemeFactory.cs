/*
 * Builds a new three-brush resource dictionary around a random hue on every Create call. A pale
 * background, a mid accent and a darker accent text all come from that one hue through HslColor.
 */
using System.Windows;
using System.Windows.Media;

namespace DalmeTia.App.Services.Theming;

/// <summary>斑斓主题：每次应用随机取一个色相，现场生成品牌色字典。</summary>
public static class ColorfulThemeFactory
{
    public sealed record Result(ResourceDictionary Dictionary, bool IsDark);

    public static Result Create()
    {
        // NextDouble is in [0, 1), so the hue falls in [0, 360).
        var hue = Random.Shared.NextDouble() * 360;
        var dictionary = new ResourceDictionary
        {
            ["ApplicationBackgroundBrush"] = Frozen(HslColor.ToColor(hue, 0.45, 0.94)),
            ["AccentFillColorDefaultBrush"] = Frozen(HslColor.ToColor(hue, 0.70, 0.50)),
            ["AccentTextFillColorPrimaryBrush"] = Frozen(HslColor.ToColor(hue, 0.75, 0.38)),
        };
        // Always reported as light, since the background lightness is 0.94.
        return new Result(dictionary, false);
    }

    private static SolidColorBrush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        // A frozen brush cannot be modified and can be used from any thread.
        brush.Freeze();
        return brush;
    }
}
