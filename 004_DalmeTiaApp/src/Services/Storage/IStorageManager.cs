/*
 * Declares the settings store the app reads and writes: cache and thumbnail directories, blur
 * engine and tint, quote settings, view, appearance, interaction and advanced preferences, copy
 * engine, delete confirmation and elevation. Most values are read-only properties paired with a
 * setter or a grouped Save...Preferences method, and two events report cache and blur changes.
 */
using DalmeTia.App.Enums;
using DalmeTia.App.Services.Blur;
using DalmeTia.Core.Enums;

namespace DalmeTia.App.Services.Storage;

public interface IStorageManager
{
    String CacheDirectory { get; }
    String ThumbnailDirectory { get; }
    event Action CacheChanged;
    event Action BlurGlassChanged;

    BlurEngine BlurEngine { get; }
    void SetBlurEngine(BlurEngine engine);

    int BlurTintStrength { get; }
    void SetBlurTintStrength(int strength);

    void SetCacheDirectory(String path);

    Int64 GetCacheSizeBytes();

    void ClearCache();

    Int32 QuoteRefreshSeconds { get; }
    IReadOnlyList<String> CustomQuotes { get; }
    IReadOnlyList<String> DisabledQuotes { get; }
    /// <summary>
    /// Sets the refresh interval and both quote lists in one call, matching the three quote
    /// properties above.
    /// </summary>
    void UpdateQuoteSettings(Int32 refreshSeconds, List<String> customQuotes, List<String> disabledQuotes);

    // View
    FileViewMode DefaultViewMode { get; }
    FileSortField DefaultSortField { get; }
    Boolean ViewFoldersFirst { get; }
    Boolean ViewIncludeHidden { get; }
    Boolean ViewIncludeSystem { get; }
    /// <summary>
    /// Writes nine view values in one call; four of them (sort direction, extensions, dot files,
    /// folders by name) are read back through properties declared after it.
    /// </summary>
    void SaveViewPreferences(
        FileViewMode viewMode,
        FileSortField sortField,
        SortDirection sortDirection,
        Boolean foldersFirst,
        Boolean includeHidden,
        Boolean includeSystem,
        Boolean showFileExtensions,
        Boolean treatDotFilesAsHidden,
        Boolean foldersAlwaysSortByName);
    SortDirection DefaultSortDirection { get; }
    Boolean ShowFileExtensions { get; }
    Boolean TreatDotFilesAsHidden { get; }
    Boolean FoldersAlwaysSortByName { get; }

    // Appearance
    Double ItemFontSize { get; }
    Int32 ItemRowSpacing { get; }
    Boolean EnableAnimations { get; }
    String DateFormat { get; }
    String TimeFormat { get; }
    /// <summary>
    /// Sets all five appearance values together, so a caller that changes one must pass the current
    /// values of the other four.
    /// </summary>
    void SaveAppearancePreferences(Double itemFontSize, Int32 itemRowSpacing, Boolean enableAnimations, String dateFormat, String timeFormat);

    // Interaction
    Boolean SingleClickOpens { get; }
    Boolean WarnOnExtensionChange { get; }
    String StartupPath { get; }
    Boolean RestoreLastSession { get; }
    /// <summary>
    /// Sets all four interaction values in one call, including the startup path string.
    /// </summary>
    void SaveInteractionPreferences(Boolean singleClickOpens, Boolean warnOnExtensionChange, String startupPath, Boolean restoreLastSession);

    // Advanced
    Boolean DetailedLogging { get; }
    void SaveAdvancedPreferences(Boolean detailedLogging);

    // Copy engine preference
    CopyEnginePreference PreferredCopyEngine { get; }
    void SetPreferredCopyEngine(CopyEnginePreference preference);

    // Delete confirmation
    Boolean ConfirmBeforeDelete { get; }
    void SetConfirmBeforeDelete(Boolean value);

    // Run as administrator
    Boolean RunAsAdministrator { get; }
    void SetRunAsAdministrator(Boolean value);

    // Restore
    void ResetToDefaults();

    /// <summary>
    /// Takes no arguments, unlike the grouped Save...Preferences methods.
    /// </summary>
    void Save();

    /// <summary>
    /// Checks a path and returns a Boolean result, with explanatory text in reason.
    /// </summary>
    Boolean IsSafeLocation(String path, out String reason);
}
