namespace DalmeTia.Core.Models.Batch;

/// <summary>批量删除或批量重命名的整体结果。</summary>
public sealed record BatchOperationResult
{
    /// <summary>每条输入路径的处理结果。</summary>
    public required IReadOnlyList<BatchItemResult> Items { get; init; }

    /// <summary>成功项数量。</summary>
    public long SuccessCount { get; init; }

    /// <summary>跳过项数量。</summary>
    public long SkippedCount { get; init; }

    /// <summary>失败项数量。</summary>
    public long FailedCount { get; init; }

    /// <summary>失败数为 0 时表示操作成功。</summary>
    public bool Success => FailedCount == 0;
}
