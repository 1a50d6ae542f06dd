using DalmeTia.Core.Enums;

namespace DalmeTia.Core.Models;

/// <summary>目录枚举的过滤与排序选项。</summary>
public sealed class QueryOptions
{
    /// <summary>排序字段。</summary>
    public FileSortField SortField { get; set; }

    /// <summary>排序方向。</summary>
    public SortDirection SortDirection { get; set; }

    /// <summary>名称通配（只支持 * 与 ?）；null 表示不过滤。</summary>
    public string? SearchPattern { get; set; }

    /// <summary>是否包含隐藏项。</summary>
    public bool IncludeHidden { get; set; }

    /// <summary>是否包含系统项。</summary>
    public bool IncludeSystem { get; set; }

    /// <summary>文件夹是否排在文件之前。</summary>
    public bool FoldersFirst { get; set; } = true;

    /// <summary>以点开头的名称是否视为隐藏。</summary>
    public bool TreatDotFilesAsHidden { get; set; }

    /// <summary>按非名称字段排序时，文件夹是否仍按名称排序。</summary>
    public bool FoldersAlwaysSortByName { get; set; }
}
