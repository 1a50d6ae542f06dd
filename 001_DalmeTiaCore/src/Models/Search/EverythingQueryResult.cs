using DalmeTia.Core.Enums;

namespace DalmeTia.Core.Models.Search;

/// <summary>Everything 查询结果。</summary>
public sealed record EverythingQueryResult
{
    /// <summary>查询过程中的结果状态。</summary>
    public required EverythingQueryStatus Status { get; init; }

    /// <summary>Everything 返回的条目。</summary>
    public IReadOnlyList<SearchResult> Results { get; init; } = [];

    /// <summary>是否已经把 Everything 作用域传入查询。</summary>
    public bool ScopeApplied { get; init; }

    /// <summary>创建包含结果的成功结果。</summary>
    public static EverythingQueryResult WithResults(
        IReadOnlyList<SearchResult> results,
        bool scopeApplied
    ) =>
        new()
        {
            Status = EverythingQueryStatus.Success,
            Results = results,
            ScopeApplied = scopeApplied,
        };

    /// <summary>创建空结果。</summary>
    public static EverythingQueryResult Empty(bool scopeApplied) =>
        new()
        {
            Status = EverythingQueryStatus.Empty,
            Results = Array.Empty<SearchResult>(),
            ScopeApplied = scopeApplied,
        };

    /// <summary>创建无结果的失败结果。</summary>
    public static EverythingQueryResult Failure(EverythingQueryStatus status) =>
        new()
        {
            Status = status,
            Results = Array.Empty<SearchResult>(),
            ScopeApplied = false,
        };
}
