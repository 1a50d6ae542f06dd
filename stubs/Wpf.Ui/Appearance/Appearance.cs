// Stand-in for WPF-UI's theme manager: light and dark brushes under the keys this program looks up.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using Wpf.Ui.Controls;

namespace Wpf.Ui.Appearance;

/// <summary>Stand-in: the application's light or dark theme.</summary>
public enum ApplicationTheme
{
    Light,
    Dark,
}

/// <summary>Stand-in: the light or dark setting of Windows.</summary>
public enum SystemTheme
{
    Light,
    Dark,
}

/// <summary>Stand-in: applies the theme's brushes to the application's resources.</summary>
public static class ApplicationThemeManager
{
    /// <summary>
    /// The theme's own dictionary: the first merged dictionary of the application's resources, so
    /// dictionaries merged after it (a theme's brand colours) override its brushes.
    /// </summary>
    private static readonly ResourceDictionary ThemeDictionary = new();

    /// <summary>Puts the light or dark brushes into the application's resources.</summary>
    public static void Apply(ApplicationTheme theme, WindowBackdropType backdrop = WindowBackdropType.None, bool updateAccent = true)
    {
        var resources = Application.Current?.Resources;
        if (resources is null)
        {
            return;
        }

        if (!resources.MergedDictionaries.Contains(ThemeDictionary))
        {
            resources.MergedDictionaries.Insert(0, ThemeDictionary);
            // Check boxes and radio buttons draw their labels in the theme's text colour too.
            foreach (var type in new[] { typeof(CheckBox), typeof(RadioButton) })
            {
                var style = new Style(type);
                style.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("TextFillColorPrimaryBrush")));
                ThemeDictionary[type] = style;
            }
        }

        var dark = theme == ApplicationTheme.Dark;
        ThemeDictionary["ApplicationBackgroundBrush"] = Frozen(dark ? Color.FromRgb(0x20, 0x20, 0x20) : Color.FromRgb(0xFA, 0xFA, 0xFA));
        ThemeDictionary["TextFillColorPrimaryBrush"] = Frozen(dark ? Colors.White : Color.FromArgb(0xE4, 0, 0, 0));
        ThemeDictionary["TextFillColorSecondaryBrush"] = Frozen(dark ? Color.FromArgb(0xC5, 0xFF, 0xFF, 0xFF) : Color.FromArgb(0x9E, 0, 0, 0));
        ThemeDictionary["CardBackgroundFillColorSecondaryBrush"] = Frozen(dark ? Color.FromArgb(0x08, 0xFF, 0xFF, 0xFF) : Color.FromArgb(0x80, 0xF6, 0xF6, 0xF6));
    }

    /// <summary>Reads the "apps use light theme" setting of the current user; light when it can't be read.</summary>
    public static SystemTheme GetSystemTheme()
    {
        try
        {
            var value = Registry.GetValue(
                @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize",
                "AppsUseLightTheme",
                1);
            return value is int light && light == 0 ? SystemTheme.Dark : SystemTheme.Light;
        }
        catch (Exception)
        {
            return SystemTheme.Light;
        }
    }

    private static SolidColorBrush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}
