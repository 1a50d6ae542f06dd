namespace DalmeTia.Core.Options.Search;

/// <summary>本地文件名扫描的匹配选项（取自 <see cref="Models.Search.SearchQuery"/>）。</summary>
public sealed record FilenameSearchOptions
{
    /// <summary>是否区分大小写。</summary>
    public bool CaseSensitive { get; init; }

    /// <summary>是否把 * 与 ? 当作通配符；否则按子串匹配。</summary>
    public bool EnableWildcard { get; init; } = true;

    /// <summary>是否包含文件夹。</summary>
    public bool IncludeFolders { get; init; } = true;
}
