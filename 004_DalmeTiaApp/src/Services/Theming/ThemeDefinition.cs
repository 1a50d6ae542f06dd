/*
 * Describes each selectable theme by its enum value, persisted key, display name, dark flag and
 * the pack URI of its color dictionary. The fixed list All can be searched by enum value or by
 * key, and both lookups fall back to the first entry, so no value or key ever resolves to nothing.
 */
namespace DalmeTia.App.Services.Theming;

/// <summary>一个主题：会话里保存的键、显示名、明暗，以及品牌色字典的位置。</summary>
public sealed class ThemeDefinition
{
    /// <summary>
    /// Private, so the entries of All are the only instances.
    /// </summary>
    private ThemeDefinition(AppTheme theme, string key, string displayName, bool isDark, string resourceName)
    {
        Theme = theme;
        Key = key;
        DisplayName = displayName;
        IsDark = isDark;
        // The URI is built from resourceName rather than Key, so several themes can share one
        // dictionary, as Colorful does with PolarDay.
        ResourcePath = $"pack://application:,,,/src/Themes/{resourceName}.xaml";
    }

    public AppTheme Theme { get; }

    /// <summary>保存在会话中的键，如 "polar-day"。</summary>
    public string Key { get; }

    public string DisplayName { get; }

    public bool IsDark { get; }

    /// <summary>品牌色字典的绝对 pack URI（斑斓由 <see cref="ColorfulThemeFactory"/> 现场生成，不读它）。</summary>
    public string ResourcePath { get; }

    /// <summary>全部主题，顺序与 <see cref="AppTheme"/> 一致。</summary>
    public static IReadOnlyList<ThemeDefinition> All { get; } =
    [
        new(AppTheme.PolarDay, "polar-day", "极昼", false, "PolarDay"),
        new(AppTheme.EternalNight, "eternal-night", "永夜", true, "EternalNight"),
        new(AppTheme.Colorful, "colorful", "斑斓", false, "PolarDay"),
        new(AppTheme.Spring, "spring", "春", false, "Spring"),
        new(AppTheme.SummerStars, "summer-stars", "夏夜星空", true, "SummerStars"),
        new(AppTheme.Autumn, "autumn", "秋", false, "Autumn"),
        new(AppTheme.Winter, "winter", "冬", true, "Winter"),
    ];

    /// <summary>
    /// An enum value missing from All resolves to PolarDay, the first entry.
    /// </summary>
    public static ThemeDefinition From(AppTheme theme) => All.FirstOrDefault(t => t.Theme == theme) ?? All[0];

    /// <summary>未知或空的键（旧会话、手改的文件）回到第一个主题。</summary>
    public static ThemeDefinition FromKey(string? key) =>
        All.FirstOrDefault(t => string.Equals(t.Key, key, StringComparison.OrdinalIgnoreCase)) ?? All[0];
}
