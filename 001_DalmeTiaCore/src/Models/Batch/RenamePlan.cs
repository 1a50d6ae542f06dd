namespace DalmeTia.Core.Models.Batch;

/// <summary>一次批量重命名预览计划。</summary>
public sealed record RenamePlan
{
    /// <summary>计划中的每个重命名条目。</summary>
    public required IReadOnlyList<RenamePlanItem> Items { get; init; }

    /// <summary>是否存在阻断冲突。</summary>
    public bool HasConflicts { get; init; }

    /// <summary>新名称与原名称不同（按序数比较）的项数。</summary>
    public long NumberChanged { get; init; }
}
