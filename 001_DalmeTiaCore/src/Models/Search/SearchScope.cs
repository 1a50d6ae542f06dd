using DalmeTia.Core.Enums;

namespace DalmeTia.Core.Models.Search;

/// <summary>定义搜索范围和子目录选项。</summary>
public sealed record SearchScope
{
    /// <summary>搜索范围种类。</summary>
    public required SearchScopeKind Kind { get; init; }

    /// <summary>当前目录或自定义文件夹范围使用的根路径。</summary>
    public IReadOnlyList<string> Roots { get; init; } = [];

    /// <summary>是否包含子文件夹。</summary>
    public bool IncludeSubfolders { get; init; } = true;

    /// <summary>创建当前目录搜索范围。</summary>
    public static SearchScope Current(string path, bool includeSubfolders = true) =>
        new()
        {
            Kind = SearchScopeKind.CurrentDirectory,
            Roots = [path],
            IncludeSubfolders = includeSubfolders,
        };

    /// <summary>创建所有磁盘搜索范围。</summary>
    public static SearchScope AllDrives() => new() { Kind = SearchScopeKind.AllDrives };

    /// <summary>创建指定磁盘搜索范围。</summary>
    public static SearchScope Drives(
        IEnumerable<string> driveRoots,
        bool includeSubfolders = true
    ) =>
        new()
        {
            Kind = SearchScopeKind.SpecificDrives,
            Roots = [.. driveRoots],
            IncludeSubfolders = includeSubfolders,
        };

    /// <summary>创建自定义文件夹搜索范围。</summary>
    public static SearchScope Folder(string path, bool includeSubfolders = true) =>
        new()
        {
            Kind = SearchScopeKind.CustomFolder,
            Roots = [path],
            IncludeSubfolders = includeSubfolders,
        };
}
