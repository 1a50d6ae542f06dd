/*
 * Keeps every user setting in one in-memory Settings object that is read from the JSON file once,
 * in the constructor, and written back in full by Save after each group of changes. Getters read
 * that object directly. Each setter assigns fields, calls Save, and only then raises CacheChanged
 * or BlurGlassChanged. Handlers therefore see the new values even when writing the file failed,
 * because Save logs I/O errors and swallows them. A new cache directory must pass IsSafeLocation
 * before it is stored, and ClearCache deletes only the files that the CacheLayout predicates
 * accept.
 */
using System.Text.Json;
using DalmeTia.App.Enums;
using DalmeTia.App.Services.Blur;
using DalmeTia.Core.Enums;
using DalmeTia.Core.Storage;
using Serilog;

namespace DalmeTia.App.Services.Storage;

/// <summary>
/// 用户设置的唯一存储：全部设置作为一个 JSON 文件保存在 <see cref="AppPaths.SettingsFilePath"/>，
/// 每组修改立即写回。缓存目录改变或清理后发 <see cref="CacheChanged"/>，磨砂设置改变后发
/// <see cref="BlurGlassChanged"/>。
/// </summary>
public sealed class StorageManager : IStorageManager
{
    /// <summary>
    /// Load and Save share these options, and indented output keeps the file readable by hand. With
    /// these options, property names must match exactly and enum values are written as numbers.
    /// Renaming a Settings property or renumbering an enum therefore changes how existing files are
    /// read.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _filePath;
    /// <summary>
    /// Only ResetToDefaults replaces this object as a whole; every other member changes its fields
    /// in place.
    /// </summary>
    private Settings _settings;

    public StorageManager()
        : this(AppPaths.SettingsFilePath)
    {
    }

    /// <summary>使用指定的设置文件。</summary>
    public StorageManager(string filePath)
    {
        _filePath = filePath;
        // The file is read only here, so later edits to it on disk are not picked up and are
        // overwritten by the next Save.
        _settings = Load(filePath);
    }

    public event Action? CacheChanged;

    public event Action? BlurGlassChanged;

    /// <summary>
    /// A null, empty or whitespace stored value means the default directory, which is how
    /// SetCacheDirectory(null) restores it. ThumbnailDirectory and ClearCache follow whatever this
    /// returns.
    /// </summary>
    public string CacheDirectory => string.IsNullOrWhiteSpace(_settings.CacheDirectory)
        ? AppPaths.DefaultCacheDirectory
        : _settings.CacheDirectory;

    public string ThumbnailDirectory => Path.Combine(CacheDirectory, CacheLayout.ThumbnailFolder);

    public BlurEngine BlurEngine => _settings.BlurEngine;

    public void SetBlurEngine(BlurEngine engine)
    {
        _settings.BlurEngine = engine;
        Save();
        BlurGlassChanged?.Invoke();
    }

    public int BlurTintStrength => _settings.BlurTintStrength;

    public void SetBlurTintStrength(int strength)
    {
        // Out-of-range input is clamped rather than rejected: 150 is stored as 100 and -5 as 0.
        _settings.BlurTintStrength = Math.Clamp(strength, 0, 100);
        Save();
        BlurGlassChanged?.Invoke();
    }

    /// <summary>null 或空白表示恢复默认目录；不安全的目录抛出 <see cref="InvalidOperationException"/>。</summary>
    public void SetCacheDirectory(string? path)
    {
        // Stays null for a null or blank path, which CacheDirectory reads as the default.
        string? directory = null;
        if (!string.IsNullOrWhiteSpace(path))
        {
            // Validation and directory creation both run before the setting is touched. A thrown
            // exception therefore leaves the stored directory and the file unchanged and raises no
            // event.
            if (!IsSafeLocation(path, out var reason))
            {
                throw new InvalidOperationException(reason);
            }

            // The normalized absolute form is stored, e.g. "D:\cache\..\data" becomes "D:\data".
            directory = Path.GetFullPath(path);
            Directory.CreateDirectory(directory);
        }

        _settings.CacheDirectory = directory;
        Save();
        // Raised after Save, so listeners that rebuild cache paths read the new CacheDirectory.
        CacheChanged?.Invoke();
    }

    public long GetCacheSizeBytes()
    {
        try
        {
            // IgnoreInaccessible skips files and folders that cannot be read instead of failing
            // the whole count, so the total can be too low.
            var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
            // A missing cache directory counts as 0 bytes. Any other failure is logged and also
            // reported as 0, so callers cannot tell an empty cache from a failed count.
            return Directory.Exists(CacheDirectory)
                ? new DirectoryInfo(CacheDirectory).EnumerateFiles("*", options).Sum(file => file.Length)
                : 0;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[存储] 统计缓存大小失败");
            return 0;
        }
    }

    /// <summary>只删除本程序生成的缩略图、文件夹大小缓存与复制引擎临时列表；其余文件保留。</summary>
    public void ClearCache()
    {
        // Each folder is scanned only at its top level, and each predicate receives just the file
        // name, not the full path.
        DeleteFiles(ThumbnailDirectory, CacheLayout.IsManagedThumbnailFile);
        // The folder-size cache is matched by one exact file name, ignoring case, rather than by a
        // CacheLayout predicate.
        DeleteFiles(
            Path.Combine(CacheDirectory, CacheLayout.FolderSizeFolder),
            name => string.Equals(name, CacheLayout.FolderSizeFileName, StringComparison.OrdinalIgnoreCase));
        DeleteFiles(Path.Combine(CacheDirectory, CacheLayout.CopyEngineFolder), CacheLayout.IsManagedCopyEngineList);
        // Not reached if any delete throws. Files deleted before the failure stay deleted, and
        // listeners are told only after every managed file was removed.
        CacheChanged?.Invoke();
    }

    private static void DeleteFiles(string directory, Func<string, bool> isManaged)
    {
        // A folder that was never created is skipped.
        if (!Directory.Exists(directory))
        {
            return;
        }

        foreach (var file in Directory.EnumerateFiles(directory))
        {
            // Files the predicate rejects stay in place, so a chosen cache directory that also
            // holds other files keeps them.
            if (!isManaged(Path.GetFileName(file)))
            {
                continue;
            }

            try
            {
                File.Delete(file);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The first failure ends the loop and is rethrown as InvalidOperationException
                // that carries the file path.
                throw new InvalidOperationException($"无法删除缓存文件 {file}：{ex.Message}", ex);
            }
        }
    }

    public int QuoteRefreshSeconds => _settings.QuoteRefreshSeconds;

    public IReadOnlyList<string> CustomQuotes => _settings.CustomQuotes;

    public IReadOnlyList<string> DisabledQuotes => _settings.DisabledQuotes;

    /// <summary>
    /// Raises no event, unlike the blur and cache setters.
    /// </summary>
    public void UpdateQuoteSettings(int refreshSeconds, List<string> customQuotes, List<string> disabledQuotes)
    {
        _settings.QuoteRefreshSeconds = refreshSeconds;
        // The collection expressions copy the caller's lists, so later changes to those lists do
        // not alter the stored settings.
        _settings.CustomQuotes = [.. customQuotes];
        _settings.DisabledQuotes = [.. disabledQuotes];
        Save();
    }

    public FileViewMode DefaultViewMode => _settings.DefaultViewMode;

    public FileSortField DefaultSortField => _settings.DefaultSortField;

    public bool ViewFoldersFirst => _settings.ViewFoldersFirst;

    public bool ViewIncludeHidden => _settings.ViewIncludeHidden;

    public bool ViewIncludeSystem => _settings.ViewIncludeSystem;

    public void SaveViewPreferences(
        FileViewMode viewMode,
        FileSortField sortField,
        SortDirection sortDirection,
        bool foldersFirst,
        bool includeHidden,
        bool includeSystem,
        bool showFileExtensions,
        bool treatDotFilesAsHidden,
        bool foldersAlwaysSortByName)
    {
        // All nine view preferences are replaced together and written with one Save, so a caller
        // must pass every current value, including those it does not change.
        _settings.DefaultViewMode = viewMode;
        _settings.DefaultSortField = sortField;
        _settings.DefaultSortDirection = sortDirection;
        _settings.ViewFoldersFirst = foldersFirst;
        _settings.ViewIncludeHidden = includeHidden;
        _settings.ViewIncludeSystem = includeSystem;
        _settings.ShowFileExtensions = showFileExtensions;
        _settings.TreatDotFilesAsHidden = treatDotFilesAsHidden;
        _settings.FoldersAlwaysSortByName = foldersAlwaysSortByName;
        Save();
    }

    public SortDirection DefaultSortDirection => _settings.DefaultSortDirection;

    public bool ShowFileExtensions => _settings.ShowFileExtensions;

    public bool TreatDotFilesAsHidden => _settings.TreatDotFilesAsHidden;

    public bool FoldersAlwaysSortByName => _settings.FoldersAlwaysSortByName;

    public double ItemFontSize => _settings.ItemFontSize;

    public int ItemRowSpacing => _settings.ItemRowSpacing;

    public bool EnableAnimations => _settings.EnableAnimations;

    public string DateFormat => _settings.DateFormat;

    public string TimeFormat => _settings.TimeFormat;

    public void SaveAppearancePreferences(double itemFontSize, int itemRowSpacing, bool enableAnimations, string dateFormat, string timeFormat)
    {
        _settings.ItemFontSize = itemFontSize;
        _settings.ItemRowSpacing = itemRowSpacing;
        _settings.EnableAnimations = enableAnimations;
        _settings.DateFormat = dateFormat;
        _settings.TimeFormat = timeFormat;
        Save();
    }

    public bool SingleClickOpens => _settings.SingleClickOpens;

    public bool WarnOnExtensionChange => _settings.WarnOnExtensionChange;

    public string StartupPath => _settings.StartupPath;

    public bool RestoreLastSession => _settings.RestoreLastSession;

    public void SaveInteractionPreferences(bool singleClickOpens, bool warnOnExtensionChange, string startupPath, bool restoreLastSession)
    {
        _settings.SingleClickOpens = singleClickOpens;
        _settings.WarnOnExtensionChange = warnOnExtensionChange;
        _settings.StartupPath = startupPath;
        _settings.RestoreLastSession = restoreLastSession;
        Save();
    }

    public bool DetailedLogging => _settings.DetailedLogging;

    public void SaveAdvancedPreferences(bool detailedLogging)
    {
        _settings.DetailedLogging = detailedLogging;
        Save();
    }

    public CopyEnginePreference PreferredCopyEngine => _settings.PreferredCopyEngine;

    public void SetPreferredCopyEngine(CopyEnginePreference preference)
    {
        _settings.PreferredCopyEngine = preference;
        Save();
    }

    public bool ConfirmBeforeDelete => _settings.ConfirmBeforeDelete;

    public void SetConfirmBeforeDelete(bool value)
    {
        _settings.ConfirmBeforeDelete = value;
        Save();
    }

    public bool RunAsAdministrator => _settings.RunAsAdministrator;

    public void SetRunAsAdministrator(bool value)
    {
        _settings.RunAsAdministrator = value;
        Save();
    }

    /// <summary>还原全部设置，缓存目录保留。</summary>
    public void ResetToDefaults()
    {
        // A fresh Settings brings back every property initializer, and only CacheDirectory is
        // carried over. For that reason CacheChanged is not raised, while BlurGlassChanged is,
        // because the blur values may have changed.
        _settings = new Settings { CacheDirectory = _settings.CacheDirectory };
        Save();
        BlurGlassChanged?.Invoke();
    }

    public void Save()
    {
        try
        {
            // Creates the settings folder on the first save, since the constructor only reads.
            // Writes go straight to the target file.
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            File.WriteAllText(_filePath, JsonSerializer.Serialize(_settings, JsonOptions));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A failed write is only logged. The in-memory values stay changed for this session
            // but are gone on the next start. Other exception types reach the caller.
            Log.Error(ex, "[存储] 保存设置失败：{Path}", _filePath);
        }
    }

    /// <summary>缓存目录须为完整的本地路径，且不能是磁盘根目录或系统、程序目录。</summary>
    public bool IsSafeLocation(string path, out string reason)
    {
        // Rejects relative paths and forms such as "C:foo" or "\foo", which depend on the current
        // drive or directory.
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))
        {
            reason = "请选择一个完整的目录路径。";
            return false;
        }

        // Trimming the trailing separator lets "D:\cache\" and "D:\cache" compare equal in the
        // checks below.
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        // Detects a drive root. For "C:\" both sides stay "C:\", because trimming keeps the root's
        // separator, so the path is rejected. For "D:\cache" the root is "D:\" and the check
        // passes.
        if (string.Equals(full, Path.TrimEndingDirectorySeparator(Path.GetPathRoot(full) ?? string.Empty), StringComparison.OrdinalIgnoreCase))
        {
            reason = "不能把磁盘根目录用作缓存目录。";
            return false;
        }

        // Only the program folder itself is rejected here; its subfolders pass.
        // AppContext.BaseDirectory ends with a separator, hence the trim.
        if (string.Equals(full, Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory), StringComparison.OrdinalIgnoreCase))
        {
            reason = "不能把程序所在目录本身用作缓存目录。";
            return false;
        }

        var systemFolders = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
        };
        // GetFolderPath returns an empty string for a folder that is not defined, and such entries
        // are skipped.
        foreach (var folder in systemFolders.Where(f => !string.IsNullOrEmpty(f)))
        {
            // Appending the separator keeps sibling names from matching. With "C:\Windows", the
            // path "C:\Windows\Temp" is rejected but "C:\WindowsData" is not.
            if (string.Equals(full, folder, StringComparison.OrdinalIgnoreCase)
                || full.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                reason = $"不能把系统目录用作缓存目录：{folder}";
                return false;
            }
        }

        // The out parameter must be assigned, so success reports an empty reason.
        reason = string.Empty;
        return true;
    }

    private static Settings Load(string filePath)
    {
        try
        {
            if (File.Exists(filePath))
            {
                // A file holding the JSON literal null falls back to defaults. Properties missing
                // from the file keep their initializers.
                return JsonSerializer.Deserialize<Settings>(File.ReadAllText(filePath), JsonOptions) ?? new Settings();
            }
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            // The bad file stays on disk until the next Save overwrites it with the defaults in
            // use.
            Log.Warning(ex, "[存储] 设置文件无法读取，使用默认设置：{Path}", filePath);
        }

        return new Settings();
    }

    /// <summary>持久化的设置；缺失的字段取这里的默认值。</summary>
    private sealed class Settings
    {
        /// <summary>
        /// Null means the default cache directory; see CacheDirectory.
        /// </summary>
        public string? CacheDirectory { get; set; }
        public BlurEngine BlurEngine { get; set; } = BlurEngine.None;
        /// <summary>
        /// Lies inside the 0–100 range that SetBlurTintStrength enforces.
        /// </summary>
        public int BlurTintStrength { get; set; } = 50;
        public int QuoteRefreshSeconds { get; set; } = QuoteService.DefaultIntervalSeconds;
        public List<string> CustomQuotes { get; set; } = [];
        public List<string> DisabledQuotes { get; set; } = [];
        public FileViewMode DefaultViewMode { get; set; } = FileViewMode.Details;
        public FileSortField DefaultSortField { get; set; } = FileSortField.Name;
        public SortDirection DefaultSortDirection { get; set; } = SortDirection.Ascending;
        public bool ViewFoldersFirst { get; set; } = true;
        public bool ViewIncludeHidden { get; set; }
        public bool ViewIncludeSystem { get; set; }
        public bool ShowFileExtensions { get; set; } = true;
        public bool TreatDotFilesAsHidden { get; set; }
        public bool FoldersAlwaysSortByName { get; set; }
        public double ItemFontSize { get; set; } = 13;
        public int ItemRowSpacing { get; set; } = 2;
        public bool EnableAnimations { get; set; } = true;
        public string DateFormat { get; set; } = "yyyy-MM-dd";
        public string TimeFormat { get; set; } = "HH:mm";
        public bool SingleClickOpens { get; set; }
        public bool WarnOnExtensionChange { get; set; } = true;
        public string StartupPath { get; set; } = string.Empty;
        public bool RestoreLastSession { get; set; } = true;
        public bool DetailedLogging { get; set; }
        public CopyEnginePreference PreferredCopyEngine { get; set; } = CopyEnginePreference.SystemDefault;
        public bool ConfirmBeforeDelete { get; set; } = true;
        public bool RunAsAdministrator { get; set; }
    }
}
