namespace DalmeTia.Core.Enums;

/// <summary>
/// Ask is the zero value and the default conflict handling for CopyAsync and MoveAsync.
/// </summary>
public enum ConflictAction
{
    /// <summary>弹窗询问用户（对应传统 2001-7：FileSystemAPI.pas 的 ACT_Collision）。</summary>
    Ask,
    /// <summary>覆盖已有目标（对应传统 2001-7：FileSystemAPI.pas 的 ACT_Overwrite）。</summary>
    Overwrite,
    /// <summary>跳过已有目标（对应传统 2001-7：FileSystemAPI.pas 的 ACT_Switch）。</summary>
    Skip,
    /// <summary>自动改用唯一文件名（对应传统 2001-7：FileSystemAPI.pas 的 ACT_Rename）。</summary>
    Rename
}
