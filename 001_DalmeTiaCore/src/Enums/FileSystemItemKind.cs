namespace DalmeTia.Core.Enums;

/// <summary>
/// File is the zero value, so an unset kind reads as File.
/// </summary>
public enum FileSystemItemKind
{
    File,
    Folder,
    /// <summary>
    /// 驱动器条目（传统 2001-7 FileSystemAPI.pas：GetDivAction 生成的驱动器根路径）。
    /// </summary>
    Drive
}
