using DalmeTia.Core.Enums;

namespace DalmeTia.Core.Models.Batch;

/// <summary>
/// 描述一条批量重命名计划项。
/// </summary>
public sealed record RenamePlanItem
{
    /// <summary>
    /// 获取原始项目。
    /// </summary>
    public required FileSystemItem Item { get; init; }

    /// <summary>
    /// 获取原始名称。
    /// </summary>
    public required string OriginalName { get; init; }

    /// <summary>
    /// 获取原始完整路径。
    /// </summary>
    public required string OriginalFullPath { get; init; }

    /// <summary>
    /// 获取新名称。
    /// </summary>
    public required string NewName { get; init; }

    /// <summary>
    /// 获取新完整路径。
    /// </summary>
    public required string NewFullPath { get; init; }

    /// <summary>
    /// 获取是否发生冲突。
    /// </summary>
    public bool HadConflict { get; init; }

    /// <summary>
    /// 获取条目状态。
    /// </summary>
    public BatchItemState State { get; init; }

    /// <summary>
    /// 获取条目说明。
    /// </summary>
    public string? Message { get; init; }
}
