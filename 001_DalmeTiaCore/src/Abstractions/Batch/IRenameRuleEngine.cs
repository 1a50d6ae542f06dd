using DalmeTia.Core.Models;
using DalmeTia.Core.Models.Batch;

namespace DalmeTia.Core.Abstractions.Batch;

/// <summary>把规则管线应用到文件快照，产出只读的改名计划（传统 4007：ParisUnit.pas
/// 的批量预览）。</summary>
public interface IRenameRuleEngine
{
    /// <summary>快照名在前、新名在后；名字未变的项也进计划，应用时记为跳过；冲突项不中止其它项。</summary>
    RenamePlan BuildPlan(IReadOnlyList<FileSystemItem> items, IReadOnlyList<RenameRule> rules);
}
