namespace DalmeTia.Core.Models.Search;

/// <summary>一次文件搜索请求。</summary>
public sealed record SearchQuery
{
    /// <summary>查询文本；允许为空。</summary>
    public required string Text { get; init; }

    /// <summary>搜索范围。</summary>
    public required SearchScope Scope { get; init; }

    /// <summary>是否区分大小写。</summary>
    public bool CaseSensitive { get; init; }

    /// <summary>是否解析 Everything 通配符。</summary>
    public bool EnableWildcard { get; init; } = true;

    /// <summary>是否包含文件夹。</summary>
    public bool IncludeFolders { get; init; } = true;

    /// <summary>最大结果数量。</summary>
    public int MaxResults { get; init; } = 500;
}
