using DalmeTia.Core.Enums;

namespace DalmeTia.Core.Models.Batch;

/// <summary>单条批量操作结果。</summary>
public sealed record BatchItemResult
{
    /// <summary>结果对应的路径。</summary>
    public required string Path { get; init; }

    /// <summary>处理状态。</summary>
    public required BatchItemState State { get; init; }

    /// <summary>补充消息；成功时可为空。</summary>
    public string? Message { get; init; }
}
