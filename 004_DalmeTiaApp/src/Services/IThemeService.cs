/*
 * Tracks the current theme and applies themes to a given window.
 */
using System.Windows;

namespace DalmeTia.App.Services;

public interface IThemeService
{
    AppTheme CurrentTheme { get; }
    void Initialize(Window window, string themeKey);
    void ApplyTheme(AppTheme theme, Window window);
}
