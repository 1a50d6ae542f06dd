using DalmeTia.Core.Models.Search;
using DalmeTia.Infrastructure.Services.Search;
using DalmeTia.Infrastructure.Services.Search.Filename;
using DalmeTia.Infrastructure.Services.Search.Filename.Everything;
using Microsoft.Extensions.Logging.Abstractions;

namespace DalmeTia.Tests;

public sealed class SearchServiceTests : IDisposable
{
    private readonly TempDir _dir = new();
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
        return results.Select(r => r.Item.Name).Order().ToList();
    }

    [Fact]
    public async Task Without_Everything_the_local_scan_finds_names_in_the_scope()
    {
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
        Assert.Empty(await Find("*.txt", wildcard: false));
        Assert.Equal(["Report 2024.txt"], await Find("report 2024"));
        Assert.Single(await Find("report", max: 1));
    }

    [Fact]
    public async Task A_cancelled_search_throws()
    {
        using var cts = new CancellationTokenSource();
        cts.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => _search.SearchAsync(
            new SearchQuery { Text = "report", Scope = SearchScope.Folder(_dir.Path) }, cts.Token));
    }
}
