namespace DalmeTia.App.Services;

/// <summary>
/// 程序数据的位置：都在可执行文件旁的 Data 目录下（与 shell-extension-health.json、日志一致）。
/// </summary>
public static class AppPaths
{
    /// <summary>Data 根目录。</summary>
    public static string DataDirectory { get; } = Path.Combine(AppContext.BaseDirectory, "Data");

    /// <summary>配置目录。</summary>
    public static string ConfigDirectory { get; } = Path.Combine(DataDirectory, "config");

    /// <summary>设置文件。</summary>
    public static string SettingsFilePath { get; } = Path.Combine(ConfigDirectory, "settings.json");

    /// <summary>收藏夹与访问任务文件。</summary>
    public static string BookmarksFilePath { get; } = Path.Combine(ConfigDirectory, "bookmarks.json");

    /// <summary>上次会话（窗格、标签、主题、窗口位置）文件。</summary>
    public static string SessionFilePath { get; } = Path.Combine(ConfigDirectory, "session.json");

    /// <summary>标签数据目录。</summary>
    public static string DefaultTagDirectory { get; } = Path.Combine(DataDirectory, "tags");

    /// <summary>默认缓存目录。</summary>
    public static string DefaultCacheDirectory { get; } = Path.Combine(DataDirectory, "Cache");

    /// <summary>日志目录。</summary>
    public static string LogDirectory { get; } = Path.Combine(DataDirectory, "logs");
}
