namespace DalmeTia.Core.Models.Search;

/// <summary>搜索命中条目。</summary>
public sealed record SearchResult
{
    /// <summary>命中的文件系统项。</summary>
    public required FileSystemItem Item { get; init; }

    /// <summary>匹配上下文；当前可为空。</summary>
    public string? Snippet { get; init; }

    /// <summary>命中分数。</summary>
    public double Score { get; init; }

    /// <summary>命中引擎。</summary>
    public string Engine { get; init; } = "self";
}
