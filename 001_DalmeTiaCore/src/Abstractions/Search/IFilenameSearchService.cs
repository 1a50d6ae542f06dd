using DalmeTia.Core.Models.Search;
using DalmeTia.Core.Options.Search;

namespace DalmeTia.Core.Abstractions.Search;

/// <summary>对指定目录做文件名/关键字扫描的只读查询（传统版 3015 的 FilenameSearch.pas）。</summary>
public interface IFilenameSearchService
{
    /// <summary>按 <see cref="FilenameSearchOptions"/> 扫描 <paramref name="scope"/>，返回顺序命中。</summary>
    IReadOnlyList<SearchResult> Search(
        string text,
        SearchScope scope,
        FilenameSearchOptions options,
        int maxResults,
        CancellationToken cancellationToken = default);
}
