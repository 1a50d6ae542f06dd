using DalmeTia.Core.Models.Batch;

namespace DalmeTia.Core.Abstractions.Batch;

/// <summary>应用重命名计划的执行者，并维护撤消栈（传统 4007：ParisUnit.pas
/// RenamePreview 的应用与撤消）。</summary>
public interface IBatchFileService
{
    /// <summary>是否有可撤消的上一次应用。</summary>
    bool CanUndo { get; }

    /// <summary>已记录的批量操作撤消栈深度。</summary>
    int UndoDepth { get; }

    /// <summary>按计划执行改名；任一项 IO 异常不影响其余项，并按计划的冲突策略处理已存在目标。</summary>
    Task<BatchOperationResult> ApplyRenameAsync(RenamePlan plan, CancellationToken cancellationToken = default);

    /// <summary>撤消最近一次应用。</summary>
    Task<BatchOperationResult> UndoAsync(CancellationToken cancellationToken = default);
}
