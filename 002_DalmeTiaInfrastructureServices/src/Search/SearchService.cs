/*
 * Routes each query either to the Everything client or to the local filename scan, turning the
 * query's flags into FilenameSearchOptions used on both paths. Results from Everything are
 * filtered here; cancellation is rethrown; any other status is logged and the same query runs
 * locally.
 */
using DalmeTia.Core.Abstractions.Search;
using DalmeTia.Core.Models.Search;
using DalmeTia.Core.Options.Search;
using DalmeTia.Infrastructure.Services.Search.Filename;
using Microsoft.Extensions.Logging;

namespace DalmeTia.Infrastructure.Services.Search;

/// <summary>
/// 搜索门面：加速开启且 Everything 可用时走 <see cref="IEverythingClient"/>；Everything 不可用、
/// 发送失败、超时或回包无法解析时降级到本地 <see cref="IFilenameSearchService"/>。
/// </summary>
public sealed class SearchService : ISearchService
{
    private readonly IEverythingClient _everything;
    private readonly IFilenameSearchService _filenameSearch;
    private readonly ILogger<SearchService> _logger;

    public SearchService(IEverythingClient everything, IFilenameSearchService filenameSearch, ILogger<SearchService> logger)
    {
        _everything = everything;
        _filenameSearch = filenameSearch;
        _logger = logger;
    }

    /// <inheritdoc />
    public bool EverythingAccelerationEnabled { get; set; } = true;

    /// <inheritdoc />
    public bool EverythingAvailable => _everything.RefreshAvailability();

    /// <inheritdoc />
    public async Task<IReadOnlyList<SearchResult>> SearchAsync(SearchQuery query, CancellationToken cancellationToken = default)
    {
        // The same options feed the local scan and the filter applied to Everything results.
        var options = new FilenameSearchOptions
        {
            CaseSensitive = query.CaseSensitive,
            EnableWildcard = query.EnableWildcard,
            IncludeFolders = query.IncludeFolders,
        };

        // EverythingAvailable asks the client to refresh its availability on every read, so this
        // check is repeated for each query.
        if (EverythingAccelerationEnabled && EverythingAvailable)
        {
            var reply = await _everything.QueryWithStatusAsync(query.Text, query.Scope, query.MaxResults, cancellationToken)
                .ConfigureAwait(false);
            switch (reply.Status)
            {
                // Empty takes the same path as Success and yields an empty list without falling
                // back to the local scan.
                case EverythingQueryStatus.Success:
                case EverythingQueryStatus.Empty:
                    // Everything matches without case and returns folders too, so both options
                    // are applied here.
                    return reply.Results
                        .Where(result => options.IncludeFolders || !result.Item.IsFolder)
                        .Where(result => !options.CaseSensitive || FilenameSearchService.Matches(result.Item.Name, query.Text, options))
                        .ToList();
                case EverythingQueryStatus.Cancelled:
                    // Rethrown so a cancelled Everything query does not quietly continue as a
                    // local scan.
                    throw new OperationCanceledException(cancellationToken);
                default:
                    _logger.LogWarning("Everything 查询失败（{Status}），改用本地检索", reply.Status);
                    break;
            }
        }

        // The local scan is synchronous and can walk whole drives, so it runs on the thread pool.
        return await Task.Run(
            () => _filenameSearch.Search(query.Text, query.Scope, options, query.MaxResults, cancellationToken),
            cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public Task ReleaseAllAsync() => Task.Run(_everything.TrimIdleResources);
}
