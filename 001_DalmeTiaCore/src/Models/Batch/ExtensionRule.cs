namespace DalmeTia.Core.Models.Batch;

/// <summary>统一调整文件扩展名。
/// <see cref="NewExtension"/> 为 null 时保持原扩展名，只改大小写；非 null 则替换（或在
/// <see cref="Append"/> 时追加到原扩展名之后）。<see cref="RemoveExtension"/>
/// 优先：置位时直接把扩展名清空，忽略上面几项。</summary>
public sealed record ExtensionRule(
    string? NewExtension = null,
    bool Lowercase = true,
    bool Append = false,
    bool RemoveExtension = false) : RenameRule;
