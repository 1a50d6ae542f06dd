namespace DalmeTia.Core.Enums;

/// <summary>
/// RecycleBin is both the zero value and DeleteAsync's default mode.
/// </summary>
public enum DeleteMode
{
    /// <summary>移入回收站（对应传统 2001-7：ToolUnit.pas DoDelete 的 DelMode_Move）。</summary>
    RecycleBin,
    /// <summary>永久删除（对应传统 2001-7：ToolUnit.pas DoDelete 的 DelMode_Delete）。</summary>
    Permanent
}
