using DalmeTia.Core.Models;

namespace DalmeTia.Core.Abstractions;

/// <summary>
/// 收藏夹与访问任务服务接口（传统 2001-7：AutoOLD.pas、NetworkDownload.pas、ftp.pas）。
/// </summary>
public interface IBookmarkService
{
    /// <summary>收藏夹分组列表（只读视图）。</summary>
    IReadOnlyList<FavoriteGroup> Groups { get; }
    /// <summary>收藏夹项列表（只读视图）。</summary>
    IReadOnlyList<FavoriteItem> Items { get; }
    /// <summary>访问任务列表（只读视图）。</summary>
    IReadOnlyList<AccessTask> Tasks { get; }

    /// <summary>从存储加载收藏夹数据。</summary>
    Task LoadAsync(CancellationToken cancellationToken = default);
    /// <summary>将收藏夹数据保存到存储。</summary>
    Task SaveAsync(CancellationToken cancellationToken = default);

    /// <summary>添加收藏分组。</summary>
    FavoriteGroup AddGroup(string name);
    /// <summary>重命名指定分组。</summary>
    void RenameGroup(Guid groupId, string name);
    /// <summary>删除指定分组。</summary>
    void RemoveGroup(Guid groupId);

    /// <summary>向指定分组添加收藏项。</summary>
    FavoriteItem AddItem(Guid groupId, string fullPath, string? alias = null);
    /// <summary>通过 ID 删除一个收藏项。</summary>
    void RemoveItem(Guid itemId);

    /// <summary>添加访问任务。</summary>
    AccessTask AddTask(string fullPath, string? alias = null);
    /// <summary>通过 ID 删除一个访问任务。</summary>
    void RemoveTask(Guid taskId);
}
