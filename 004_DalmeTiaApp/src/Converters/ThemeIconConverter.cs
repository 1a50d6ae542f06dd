/*
 * Turns an AppTheme into the icon geometry or a tile brush, built from the strings that ThemeIcons
 * returns. Any other value returns Binding.DoNothing, so the target keeps its current value.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using DalmeTia.App.Services;

namespace DalmeTia.App.Converters;

/// <summary>主题磁贴：parameter 为 "Path" 给图标几何，"Background"/"Foreground" 给磁贴颜色。</summary>
public sealed class ThemeIconConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not AppTheme theme)
        {
            return Binding.DoNothing;
        }

        // Any parameter other than "Path" or "Background", null included, gives the foreground
        // brush.
        return (parameter as string) switch
        {
            "Path" => Geometry.Parse(ThemeIcons.Path(theme)),
            "Background" => new BrushConverter().ConvertFromString(ThemeIcons.TileBackground(theme))!,
            _ => new BrushConverter().ConvertFromString(ThemeIcons.TileForeground(theme))!,
        };
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}
