using System.Text.Json.Serialization;

namespace DalmeTia.Core.Models;

/// <summary>收藏夹分组。</summary>
public sealed class FavoriteGroup
{
    /// <summary>分组标识。</summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>分组名称。</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>是否为磁盘分组（不可删除）。</summary>
    public bool IsDriveGroup { get; set; }

    /// <summary>排序序号。</summary>
    public int SortOrder { get; set; }
}

/// <summary>收藏夹中的一项快捷路径。</summary>
public sealed class FavoriteItem
{
    /// <summary>收藏项标识。</summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>所属分组标识。</summary>
    public Guid GroupId { get; set; }

    /// <summary>完整路径。</summary>
    public string FullPath { get; set; } = string.Empty;

    /// <summary>别名；为空时显示文件夹名。</summary>
    public string? Alias { get; set; }

    /// <summary>排序序号。</summary>
    public int SortOrder { get; set; }

    /// <summary>显示名称：别名，否则为路径的最后一段。</summary>
    [JsonIgnore]
    public string DisplayName
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(Alias))
            {
                return Alias;
            }

            // A drive root such as "C:\" has no last segment, so the path itself is shown.
            var name = Path.GetFileName(FullPath.TrimEnd('\\', '/'));
            return string.IsNullOrEmpty(name) ? FullPath : name;
        }
    }
}

/// <summary>访问任务（任务栏上的一个常用文件夹）。</summary>
public sealed class AccessTask
{
    /// <summary>任务标识。</summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>完整路径。</summary>
    public string FullPath { get; set; } = string.Empty;

    /// <summary>别名。</summary>
    public string? Alias { get; set; }

    /// <summary>排序序号。</summary>
    public int SortOrder { get; set; }
}
