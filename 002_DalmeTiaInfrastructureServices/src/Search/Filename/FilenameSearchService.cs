/*
 * Searches one or more root folders, or every ready drive, for files and folders whose names hit
 * every whitespace-separated term of the query. Search walks each root in turn, tests names with
 * Matches, builds FileSystemItem rows, and stops once maxResults rows are collected; SearchService
 * reuses the public Matches to filter results by case.
 */
using System.IO.Enumeration;
using DalmeTia.Core.Abstractions.Search;
using DalmeTia.Core.Enums;
using DalmeTia.Core.Models;
using DalmeTia.Core.Models.Search;
using DalmeTia.Core.Options.Search;

namespace DalmeTia.Infrastructure.Services.Search.Filename;

/// <summary>
/// 本地文件名扫描（传统 3015：FilenameSearch.pas）：遍历范围内的目录，按名称匹配。
/// 查询按空白拆成多个词，每个词都要命中；启用通配且词里有 * 或 ? 时按整名通配，否则按子串。
/// </summary>
public sealed class FilenameSearchService : IFilenameSearchService
{
    /// <inheritdoc />
    public IReadOnlyList<SearchResult> Search(
        string text,
        SearchScope scope,
        FilenameSearchOptions options,
        int maxResults,
        CancellationToken cancellationToken = default)
    {
        var results = new List<SearchResult>();
        var terms = SplitTerms(text);
        // Blank text gives no terms, so an empty query returns nothing rather than everything.
        if (terms.Length == 0 || maxResults <= 0)
        {
            return results;
        }

        // AttributesToSkip = 0 overrides the default of skipping hidden and system entries, so
        // those are found too.
        var enumeration = new EnumerationOptions
        {
            RecurseSubdirectories = scope.IncludeSubfolders,
            IgnoreInaccessible = true,
            AttributesToSkip = 0,
        };

        foreach (var root in ResolveRoots(scope))
        {
            if (!Directory.Exists(root))
            {
                // Roots that do not exist are skipped silently.
                continue;
            }

            foreach (var info in new DirectoryInfo(root).EnumerateFileSystemInfos("*", enumeration))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var isFolder = info is DirectoryInfo;
                if ((isFolder && !options.IncludeFolders) || !Matches(info.Name, terms, options))
                {
                    continue;
                }

                results.Add(new SearchResult { Item = ToItem(info, isFolder), Score = 1 });
                // The cap counts across all roots, so later roots get no results once earlier ones
                // fill it.
                if (results.Count >= maxResults)
                {
                    return results;
                }
            }
        }

        return results;
    }

    /// <summary>名称是否命中查询里的每一个词。</summary>
    public static bool Matches(string name, string text, FilenameSearchOptions options) =>
        Matches(name, SplitTerms(text), options);

    /// <summary>
    /// A null separator array splits on any whitespace; "report  *.pdf" gives the terms "report"
    /// and "*.pdf".
    /// </summary>
    private static string[] SplitTerms(string text) =>
        text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    private static bool Matches(string name, string[] terms, FilenameSearchOptions options)
    {
        var comparison = options.CaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        foreach (var term in terms)
        {
            // With wildcards on, "*.pdf" must match the whole name, so "a.pdf" hits but
            // "a.pdf.bak" does not, while a plain term such as "port" only needs to occur
            // somewhere in the name.
            var matched = options.EnableWildcard && term.AsSpan().IndexOfAny('*', '?') >= 0
                ? FileSystemName.MatchesSimpleExpression(term, name, ignoreCase: !options.CaseSensitive)
                : name.Contains(term, comparison);
            if (!matched)
            {
                return false;
            }
        }

        return true;
    }

    private static IEnumerable<string> ResolveRoots(SearchScope scope) =>
        scope.Kind == SearchScopeKind.AllDrives
            ? DriveInfo.GetDrives().Where(drive => drive.IsReady).Select(drive => drive.RootDirectory.FullName)
            : scope.Roots;

    /// <summary>
    /// Extension is lowercased with its dot; a file without one gets an empty string rather than
    /// null.
    /// </summary>
    private static FileSystemItem ToItem(FileSystemInfo info, bool isFolder) => new()
    {
        FullPath = info.FullName,
        Name = info.Name,
        Kind = isFolder ? FileSystemItemKind.Folder : FileSystemItemKind.File,
        Extension = isFolder ? null : info.Extension.ToLowerInvariant(),
        Size = isFolder ? null : ((FileInfo)info).Length,
        DirectoryPath = Path.GetDirectoryName(info.FullName),
        IsHidden = info.Attributes.HasFlag(FileAttributes.Hidden),
        IsSystem = info.Attributes.HasFlag(FileAttributes.System),
        IsReadOnly = info.Attributes.HasFlag(FileAttributes.ReadOnly),
        CreationTime = info.CreationTime,
        LastWriteTime = info.LastWriteTime,
        LastAccessTime = info.LastAccessTime,
    };
}
