/*
 * Runs the search service against a temporary folder with no Everything instance to answer, so
 * every query falls to the local name scan. One helper builds each query from its options and
 * returns the matched names sorted. The last test hands a byte reply, built by hand, straight to
 * the Everything parser.
 */
using DalmeTia.Core.Enums;
using DalmeTia.Core.Models.Search;
using DalmeTia.Infrastructure.Services.Search;
using DalmeTia.Infrastructure.Services.Search.Filename;
using DalmeTia.Infrastructure.Services.Search.Filename.Everything;
using Microsoft.Extensions.Logging.Abstractions;

namespace DalmeTia.Tests;

public sealed class SearchServiceTests : IDisposable
{
    private readonly TempDir _dir = new();
    /// <summary>
    /// Shared with the search service and disposed with the test class, before the temporary folder
    /// is removed.
    /// </summary>
    private readonly EverythingIpcClient _everything = new();
    private readonly SearchService _search;

    public SearchServiceTests()
    {
        _search = new SearchService(_everything, new FilenameSearchService(), NullLogger<SearchService>.Instance);
        _dir.File("Report 2024.txt");
        _dir.File("deep/more/report-final.md");
        _dir.File("deep/notes.txt");
        _dir.Folder("reports");
    }

    public void Dispose()
    {
        _everything.Dispose();
        _dir.Dispose();
    }

    private async Task<List<string>> Find(string text, bool subfolders = true, bool caseSensitive = false,
        bool folders = true, bool wildcard = true, int max = 500)
    {
        var results = await _search.SearchAsync(new SearchQuery
        {
            Text = text,
            Scope = SearchScope.Folder(_dir.Path, subfolders),
            CaseSensitive = caseSensitive,
            IncludeFolders = folders,
            EnableWildcard = wildcard,
            MaxResults = max,
        });
        // The default string comparer places "notes.txt" before "Report 2024.txt", so expected
        // lists are written in that order.
        return results.Select(r => r.Item.Name).Order().ToList();
    }

    [Fact]
    public async Task Without_Everything_the_local_scan_finds_names_in_the_scope()
    {
        // No Everything process answers here, yet matches come back from every depth of the scope,
        // folders included.
        Assert.False(_search.EverythingAvailable);
        Assert.Equal(["Report 2024.txt", "report-final.md", "reports"], await Find("report"));
    }

    [Fact]
    public async Task Options_narrow_the_local_scan()
    {
        Assert.Equal(["Report 2024.txt", "reports"], await Find("report", subfolders: false));
        Assert.Equal(["Report 2024.txt"], await Find("Report", caseSensitive: true));
        Assert.Equal(["Report 2024.txt", "report-final.md"], await Find("report", folders: false));
        Assert.Equal(["notes.txt", "Report 2024.txt"], await Find("*.txt"));
        // With wildcards off, the asterisk is taken literally, and no name contains it.
        Assert.Empty(await Find("*.txt", wildcard: false));
        Assert.Equal(["Report 2024.txt"], await Find("report 2024"));
        Assert.Single(await Find("report", max: 1));
    }

    [Fact]
    public async Task A_cancelled_search_throws()
    {
        using var cts = new CancellationTokenSource();
        // The token is cancelled before the call, so the search has to throw rather than return
        // results.
        cts.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => _search.SearchAsync(
            new SearchQuery { Text = "report", Scope = SearchScope.Folder(_dir.Path) }, cts.Token));
    }

    [Fact]
    public void An_Everything_reply_gives_each_row_full_path_and_kind()
    {
        // EVERYTHING_IPC_LIST2: totitems, numitems, offset, request_flags, sort_type; then the
        // rows (flags, data_offset); then each row's full path as a character count, text and NUL.
        string[] paths = [@"C:\Data\report.txt", @"C:\Data\reports"];
        // Five header ints (20 bytes) plus two rows of eight bytes (16) put the first path at 36.
        // The second path starts after the first's 4-byte count and its 18 characters plus NUL in
        // UTF-16: 36 + 4 + 38 = 78.
        var second = 36 + 4 + (paths[0].Length + 1) * 2;
        var data = new List<byte>();
        // The header values come first, then the rows (0, 36) and (1, second). The asserted kinds
        // pair row flag 0 with a file and flag 1 with a folder.
        foreach (var value in new[] { 10, 2, 0, 4, 0, 0, 36, 1, second })
        {
            data.AddRange(BitConverter.GetBytes(value));
        }

        foreach (var path in paths)
        {
            data.AddRange(BitConverter.GetBytes(path.Length));
            data.AddRange(System.Text.Encoding.Unicode.GetBytes(path + "\0"));
        }

        var items = EverythingIpcClient.ParseReply(data.ToArray());

        Assert.Equal(paths, items.Select(i => i.FullPath));
        Assert.Equal([FileSystemItemKind.File, FileSystemItemKind.Folder], items.Select(i => i.Kind));
    }
}
