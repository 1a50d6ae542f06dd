/*
 * Switches the whole app to one AppTheme. ApplyTheme first builds that theme's color dictionary
 * (made in code for Colorful, loaded from the definition's resource path otherwise) and sets
 * WPF-UI to light or dark. It then swaps the color dictionary into the application's merged
 * dictionaries, reapplies the Mica backdrop to the given window and moves the particle background
 * to the matching kind. Last, it writes frozen accent brushes into the top-level application
 * resources. _brandDictionary carries over between calls so each switch removes exactly the
 * previous dictionary.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;
using DalmeTia.App.Services.Background;
using DalmeTia.App.Services.Theming;
using NativeBackdrop = DalmeTia.Infrastructure.Native.BlurGlassBackdrop;

namespace DalmeTia.App.Services;

public sealed class ThemeService : IThemeService
{
    /// <summary>
    /// One backdrop value is passed to both WPF-UI and the native backdrop call, so the two stay in
    /// step.
    /// </summary>
    private const WindowBackdropType Backdrop = WindowBackdropType.Mica;
    // 选中/高亮色使用 60% 不透明度。
    private const byte SelectionAlpha = 153;

    private readonly IParticleBackgroundService _backgroundService;

    // 最近一次应用的品牌色字典实例，下次切换时据此精确移除。
    private ResourceDictionary? _brandDictionary;

    public AppTheme CurrentTheme { get; private set; }

    public ThemeService(IParticleBackgroundService backgroundService)
    {
        _backgroundService = backgroundService;
    }

    public void Initialize(Window window, string themeKey)
    {
        var def = ThemeDefinition.FromKey(themeKey);
        ApplyTheme(def.Theme, window);
    }

    public void ApplyTheme(AppTheme theme, Window window)
    {
        CurrentTheme = theme;
        var def = ThemeDefinition.From(theme);

        ResourceDictionary resourceDict;
        bool isDark;

        if (theme == AppTheme.Colorful)
        {
            // 斑斓：无磁盘资源文件，直接构建字典。
            var created = ColorfulThemeFactory.Create();
            resourceDict = created.Dictionary;
            isDark = created.IsDark;
        }
        else
        {
            // Setting Source loads the dictionary at once, so a bad resource path fails here,
            // before any global resource has changed.
            resourceDict = new ResourceDictionary
            {
                Source = new Uri(def.ResourcePath, UriKind.Absolute)
            };
            isDark = def.IsDark;
        }

        // 1. 同步 WPF-UI 主题（控件级）
        ApplicationThemeManager.Apply(
            isDark ? Wpf.Ui.Appearance.ApplicationTheme.Dark : Wpf.Ui.Appearance.ApplicationTheme.Light,
            Backdrop,
            false);

        // 2. 替换运行时品牌色字典
        var merged = Application.Current.Resources.MergedDictionaries;

        // 先按实例引用精确移除上一份字典。
        if (_brandDictionary is not null)
        {
            // Removing by reference leaves every other merged dictionary, including WPF-UI's own,
            // in place.
            merged.Remove(_brandDictionary);
            _brandDictionary = null;
        }

        // Adding it last lets its keys win over earlier merged dictionaries that define the same
        // keys.
        _brandDictionary = resourceDict;
        // 追加到 MergedDictionaries 末尾
        merged.Add(_brandDictionary);

        // 3. 按当前主题明暗重新应用窗口背景材质
        NativeBackdrop.Apply(window, isDark, Backdrop);

        // 4. 让粒子背景跟随当前主题立即生效
        _backgroundService.SetKind(ParticleKindMap.FromTheme(theme));
        _backgroundService.NotifyThemeChanged();

        // 5. 从品牌色字典派生全局画刷，让选中态与高亮色随主题切换
        //    - AccentFillColorSecondaryBrush: 主色的 60% 不透明度，用于选中态。
        //    - AccentFillColorDefaultBrush: 当前主题的主色。
        //    - AccentTextFillColorPrimaryBrush: 当前主题的高亮文本色。
        if (_brandDictionary["AccentFillColorDefaultBrush"] is SolidColorBrush accentBrush)
        {
            // 60% 不透明度的主题色画刷，用于选中态
            var accentColor = accentBrush.Color;
            // Keeps the RGB and replaces only the alpha, e.g. accent #FF4B3BE3 becomes #994B3BE3.
            var accentSecondary = new SolidColorBrush(
                Color.FromArgb(SelectionAlpha, accentColor.R, accentColor.G, accentColor.B));
            // Freezing makes the brush read-only and usable from any thread.
            accentSecondary.Freeze();
            Application.Current.Resources["AccentFillColorSecondaryBrush"] = accentSecondary;

            // 主色本体
            var primaryAccent = new SolidColorBrush(accentColor);
            primaryAccent.Freeze();
            // Keys stored directly in Application.Resources are looked up before its merged
            // dictionaries, so these copies override the same keys there.
            Application.Current.Resources["AccentFillColorDefaultBrush"] = primaryAccent;

            // 高亮文本色
            if (_brandDictionary["AccentTextFillColorPrimaryBrush"] is SolidColorBrush accentTextBrush)
            {
                // Only updated when the accent brush above was found.
                var highlight = new SolidColorBrush(accentTextBrush.Color);
                highlight.Freeze();
                Application.Current.Resources["AccentTextFillColorPrimaryBrush"] = highlight;
            }
        }

        Serilog.Log.Information("[主题] 已应用 {Name}（深色: {IsDark}）", def.DisplayName, isDark);
    }
}
