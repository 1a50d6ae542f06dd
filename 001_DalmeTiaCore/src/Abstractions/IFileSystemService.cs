using DalmeTia.Core.Enums;
using DalmeTia.Core.Models;

namespace DalmeTia.Core.Abstractions;

/// <summary>
/// 文件系统服务接口（传统 2001-7：FileSystemAPI.pas、ToolUnit.pas）。
/// </summary>
public interface IFileSystemService
{
    /// <summary>判断给定路径是否存在（文件或目录均计，传统 2001-7：FileExists 或 DirectoryExists）。</summary>
    bool Exists(string path);
    /// <summary>判断路径是否指向目录（传统 2001-7：DirectoryExists(ValidPath(path))）。</summary>
    bool IsFolder(string path);

    /// <summary>枚举指定目录下的文件和文件夹，依据 QueryOptions 过滤并排序（传统 2001-7：FileSystemAPI.pas EnumFile）。</summary>
    Task<IReadOnlyList<FileSystemItem>> EnumerateAsync(
        string path,
        QueryOptions? options = null,
        CancellationToken cancellationToken = default);
    /// <summary>获取系统所有可用逻辑驱动器（传统 2001-7：FileSystemAPI.pas GetDivAction）。</summary>
    Task<IReadOnlyList<DriveItem>> GetDrivesAsync(CancellationToken cancellationToken = default);

    /// <summary>将源路径的文件或文件夹复制到目标目录（传统 2001-7：ToolUnit.pas DoCopy / Delphi CopyFile）。</summary>
    Task<FileOperationResult> CopyAsync(
        IEnumerable<string> sourcePaths,
        string destinationFolder,
        ConflictAction conflictAction = ConflictAction.Ask,
        CancellationToken cancellationToken = default);
    /// <summary>将源路径的文件或文件夹移动到目标目录（传统 2001-7：ToolUnit.pas DoMove / Delphi RenameFile）。</summary>
    Task<FileOperationResult> MoveAsync(
        IEnumerable<string> sourcePaths,
        string destinationFolder,
        ConflictAction conflictAction = ConflictAction.Ask,
        CancellationToken cancellationToken = default);
    /// <summary>删除指定路径（传统 2001-7：ToolUnit.pas DoDelete）。</summary>
    Task<FileOperationResult> DeleteAsync(
        IEnumerable<string> paths,
        DeleteMode deleteMode = DeleteMode.RecycleBin,
        CancellationToken cancellationToken = default);
    /// <summary>就地重命名文件或文件夹（传统 2001-7：ToolUnit.pas DoReName / RenameFile）。</summary>
    Task<FileOperationResult> RenameAsync(
        string path,
        string newName,
        CancellationToken cancellationToken = default);
    /// <summary>在指定目录新建文件（传统 2001-7：ToolUnit.pas newfile / TFile.Create）。</summary>
    Task<FileOperationResult> CreateFileAsync(
        string folderPath,
        string fileName,
        CancellationToken cancellationToken = default);
    /// <summary>在指定目录新建文件夹（传统 2001-7：ToolUnit.pas newfolder / MkDir）。</summary>
    Task<FileOperationResult> CreateFolderAsync(
        string parentPath,
        string folderName,
        CancellationToken cancellationToken = default);
}
