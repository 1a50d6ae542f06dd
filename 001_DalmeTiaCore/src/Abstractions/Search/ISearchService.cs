using DalmeTia.Core.Models.Search;

namespace DalmeTia.Core.Abstractions.Search;

/// <summary>搜索门面：选择「外部 Everything / 本地后端」并在不可用时降级。</summary>
public interface ISearchService
{
    /// <summary>是否优先走外部 Everything；不可用时用本地搜索后端。</summary>
    bool EverythingAccelerationEnabled { get; set; }

    /// <summary>外部 Everything 当前是否可用。</summary>
    bool EverythingAvailable { get; }

    /// <summary>按查询选择后端并执行。</summary>
    Task<IReadOnlyList<SearchResult>> SearchAsync(
        SearchQuery query,
        CancellationToken cancellationToken = default);

    /// <summary>释放 Everything 持有的等待连接资源；下一次查询时按需重建。</summary>
    Task ReleaseAllAsync();
}
