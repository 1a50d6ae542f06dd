using DalmeTia.Core.Models.Search;

namespace DalmeTia.Core.Abstractions.Search;

/// <summary>对接外部 Everything 进程的 IPC 客户端（传统版 4007 的 EverythingAPI.pas /
/// EverythingSearch.pas）。</summary>
public interface IEverythingClient
{
    /// <summary>最近一次检测到的可用状态。</summary>
    bool IsAvailable { get; }

    /// <summary>重查一次并刷新可用性。</summary>
    bool RefreshAvailability();

    /// <summary>带分类结果的异步查询。</summary>
    Task<EverythingQueryResult> QueryWithStatusAsync(
        string text,
        SearchScope scope,
        int maxResults,
        CancellationToken cancellationToken = default);

    /// <summary>释放后台等待连接的资源；下一次查询会重新按需构建。</summary>
    void TrimIdleResources();

    /// <summary>异步查询（带分类请用 <see cref="QueryWithStatusAsync"/>）。</summary>
    Task<IReadOnlyList<SearchResult>> QueryAsync(
        string text,
        SearchScope scope,
        int maxResults,
        CancellationToken cancellationToken = default);
}
