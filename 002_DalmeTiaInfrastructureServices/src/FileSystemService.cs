/*
 * Lists a folder's entries, lists the drives, and copies, moves, deletes, renames and creates
 * files and folders, running each call except the drive listing on the thread pool through
 * Task.Run. Listing first copies the caller's options, then filters entries by hidden, dot-name,
 * system and wildcard rules, then orders them with one of a set of cached comparers, with folders
 * optionally placed first. Copy and move share recursive helpers that pick each target name by a
 * ConflictAction: Skip on a file conflict yields no target, and Rename picks a free numbered name.
 * Moving a directory falls back to copy-then-delete when the target already exists or the move
 * crosses volumes. Delete either sends items to the recycle bin or removes them for good, and it
 * gathers per-item failures into the result instead of stopping.
 */
using System.IO.Enumeration;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using Microsoft.VisualBasic.FileIO;
using DalmeTia.Core.Abstractions;
using DalmeTia.Core.Enums;
using DalmeTia.Core.Models;

namespace DalmeTia.Infrastructure.Services;

/// <summary>
/// 文件系统服务实现，基于 .NET <see cref="DirectoryInfo"/> / <see cref="FileInfo"/> API。
/// 所有修改文件的操作均有日志记录，便于故障排查。
/// </summary>
public sealed class FileSystemService : IFileSystemService
{
    /// <summary>
    /// Receives the summary line of each copy, move, delete, rename and create, and a warning for
    /// each item that fails to delete.
    /// </summary>
    private readonly ILogger<FileSystemService> _logger;

    /// <summary>初始化 <see cref="FileSystemService"/> 的新实例。</summary>
    public FileSystemService(ILogger<FileSystemService> logger)
    {
        _logger = logger;
    }

    /// <inheritdoc />
    public bool Exists(string path)
    {
        // True for either a directory or a file at the path, so the result doesn't tell which one
        // it is; IsFolder answers that.
        return Directory.Exists(path) || File.Exists(path);
    }

    /// <inheritdoc />
    public bool IsFolder(string path)
    {
        // Returns false both for a file path and for a path that doesn't exist.
        return Directory.Exists(path);
    }

    /// <summary>
    /// 使用 <see cref="Task.Run(Action)" /> 在后台线程上枚举目录，将阻塞 IO 移出调用线程。
    /// </summary>
    /// <param name="path">要枚举的目录路径。</param>
    /// <param name="options">查询选项，为 <c>null</c> 则使用默认值。</param>
    /// <param name="cancellationToken">用于取消枚举操作的令牌。</param>
    /// <inheritdoc />
    public Task<IReadOnlyList<FileSystemItem>>
        EnumerateAsync(
            string path,
            QueryOptions? options = null,
            CancellationToken cancellationToken = default)
    {
        // 先拍摄参数的浅拷贝，调用方之后对选项的修改不会影响枚举结果。
        var optionsSnapshot = options is null
            ? new QueryOptions()
            : new QueryOptions
            {
                SortField = options.SortField,
                SortDirection = options.SortDirection,
                SearchPattern = options.SearchPattern,
                IncludeHidden = options.IncludeHidden,
                IncludeSystem = options.IncludeSystem,
                FoldersFirst = options.FoldersFirst,
                TreatDotFilesAsHidden = options.TreatDotFilesAsHidden,
                FoldersAlwaysSortByName = options.FoldersAlwaysSortByName
            };

        // The token is passed twice: to Task.Run, so a token cancelled before the work starts
        // gives a cancelled task without enumerating anything, and into the loop, so a running
        // enumeration stops between entries.
        return Task.Run(() => EnumerateSnapshot(path, optionsSnapshot, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// 同步枚举快照实现。由 <see cref="EnumerateAsync"/> 转交 <see cref="Task.Run(Action)" /> 调用。
    /// </summary>
    private static IReadOnlyList<FileSystemItem> EnumerateSnapshot(
        string path,
        QueryOptions options,
        CancellationToken cancellationToken)
    {
        var items = new List<FileSystemItem>();
        var dirInfo = new DirectoryInfo(path);
        // FullName resolves a relative path against the current directory once, and every item
        // gets this same DirectoryPath.
        var directoryPath = dirInfo.FullName;

        // The enumeration is lazy, so a missing or unreadable folder throws when the loop starts,
        // on the worker thread, and that exception faults the returned task.
        foreach (var info in dirInfo.EnumerateFileSystemInfos())
        {
            // Cancellation is checked once per entry, before filtering; it throws
            // OperationCanceledException and the partial list is dropped.
            cancellationToken.ThrowIfCancellationRequested();

            var attrs = info.Attributes;
            var isDirectory = info is DirectoryInfo;

            // IncludeHidden set to true turns off both the attribute check and the dot-name check;
            // TreatDotFilesAsHidden only matters while hidden items are excluded, so ".git"
            // without the Hidden attribute is still kept when that flag is false.
            if (!options.IncludeHidden && attrs.HasFlag(FileAttributes.Hidden)) continue;
            if (!options.IncludeHidden && options.TreatDotFilesAsHidden && info.Name.StartsWith(".", StringComparison.Ordinal)) continue;
            if (!options.IncludeSystem && attrs.HasFlag(FileAttributes.System)) continue;

            if (options.SearchPattern is not null)
            {
                // Only the entry's own name is matched, with * and ? wildcards and ignoreCase
                // true, so "*.TXT" keeps "notes.txt". Folders are matched too, so such a pattern
                // also drops subfolders whose names don't fit.
                if (!FileSystemName.MatchesSimpleExpression(options.SearchPattern, info.Name, true))
                    continue;
            }

            // The extension is lowercased, so "Photo.JPG" is stored as ".jpg". Folders get a null
            // Extension and Size. The attribute flags are stored even after filtering so that
            // callers which include hidden or system items can still mark them.
            items.Add(new FileSystemItem
            {
                FullPath = info.FullName,
                Name = info.Name,
                Kind = isDirectory ? FileSystemItemKind.Folder : FileSystemItemKind.File,
                Extension = isDirectory ? null : info.Extension.ToLowerInvariant(),
                Size = isDirectory ? null : ((FileInfo)info).Length,
                DirectoryPath = directoryPath,
                IsHidden = attrs.HasFlag(FileAttributes.Hidden),
                IsSystem = attrs.HasFlag(FileAttributes.System),
                IsReadOnly = attrs.HasFlag(FileAttributes.ReadOnly),
                CreationTime = info.CreationTime,
                LastWriteTime = info.LastWriteTime,
                LastAccessTime = info.LastAccessTime
            });
        }

        // Sorting runs after filtering, still on the worker thread.
        SortItems(items, options);
        return items;
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<DriveItem>> GetDrivesAsync(CancellationToken cancellationToken = default)
    {
        // DriveInfo.GetDrives runs synchronously on the caller's thread and the token is never
        // checked. Label and sizes are read only when IsReady is true, because reading them from a
        // drive that isn't ready throws; otherwise they are null.
        var drives = DriveInfo.GetDrives().Select(drive => new DriveItem
        {
            Name = drive.Name,
            VolumeLabel = drive.IsReady ? drive.VolumeLabel : null,
            DriveType = drive.DriveType.ToString(),
            TotalSize = drive.IsReady ? drive.TotalSize : null,
            AvailableFreeSpace = drive.IsReady ? drive.AvailableFreeSpace : null,
            IsReady = drive.IsReady
        }).ToList();

        // Task.FromResult wraps the list that is already complete.
        return Task.FromResult<IReadOnlyList<DriveItem>>(drives);
    }

    /// <inheritdoc />
    public Task<FileOperationResult> CopyAsync(
        IEnumerable<string> sourcePaths,
        string destinationFolder,
        ConflictAction conflictAction = default,
        CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            // The destination and any missing parents are created first, so each per-item copy can
            // assume the folder exists.
            Directory.CreateDirectory(destinationFolder);
            int count = 0;
            foreach (var source in sourcePaths)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Count goes up once per top-level source even when a file was skipped by a
                // conflict or a directory was merged, so it counts sources handled, not files
                // written. An exception stops the loop, faults the task and leaves earlier copies
                // in place.
                CopyItem(source, destinationFolder, conflictAction, cancellationToken);
                count++;
            }
            _logger.LogInformation("已复制 {Count} 个项目到 {Destination}", count, destinationFolder);
            return FileOperationResult.Ok(destinationFolder, count);
        }, cancellationToken);
    }

    /// <inheritdoc />
    public Task<FileOperationResult> MoveAsync(
        IEnumerable<string> sourcePaths,
        string destinationFolder,
        ConflictAction conflictAction = default,
        CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            Directory.CreateDirectory(destinationFolder);
            int count = 0;
            foreach (var source in sourcePaths)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Trimming a trailing separator makes "C:\a\b\" give the name "b" instead of an
                // empty name; this target is used only for the same-place check below.
                var target = Path.Combine(destinationFolder, Path.GetFileName(source.TrimEnd(Path.DirectorySeparatorChar)));
                // A source that already lives in the destination folder would collide with itself,
                // so it is passed over without being counted; the paths are compared ignoring
                // case.
                if (string.Equals(Path.GetFullPath(source), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
                    continue;

                if (Directory.Exists(source))
                {
                    // Directory sources get their own conflict handling and volume fallback in
                    // MoveDirectory, and they are counted once that returns.
                    MoveDirectory(source, destinationFolder, conflictAction, cancellationToken);
                }
                else
                {
                    var targetPath = ResolveFileTarget(source, destinationFolder, conflictAction);
                    // ResolveFileTarget returns null for Skip on a conflict, so nothing is moved or
                    // counted.
                    if (targetPath is null)
                    {
                        continue;
                    }
                    // overwrite is true because ResolveFileTarget returns the existing path for
                    // Overwrite and for any unlisted action; for Rename the path is already free.
                    File.Move(source, targetPath, true);
                }
                count++;
            }
            _logger.LogInformation("已移动 {Count} 个项目到 {Destination}", count, destinationFolder);
            return FileOperationResult.Ok(destinationFolder, count);
        }, cancellationToken);
    }

    /// <inheritdoc />
    public Task<FileOperationResult> DeleteAsync(
        IEnumerable<string> paths,
        DeleteMode deleteMode = DeleteMode.RecycleBin,
        CancellationToken cancellationToken = default)
    {
        // 回收站需要 Microsoft.VisualBasic FileSystem.DeleteFile/DeleteDirectory（受平台支持），
        // 永久删除则使用标准的 File.Delete / Directory.Delete。
        var pathList = paths.ToList();
        // paths is turned into a list beforehand on the caller's thread, so both the loop and the
        // total in the log use one enumeration. Each mode is its own Task.Run with the same shape:
        // a try/catch per item, then a result built from the successes and failures.
        return deleteMode == DeleteMode.RecycleBin
            ? Task.Run(() =>
            {
                var deleted = new List<string>();
                var failures = new List<string>();

                foreach (var path in pathList)
                {
                    // Cancelling throws out of the loop, so no partial result comes back, and
                    // items already sent to the recycle bin stay there.
                    cancellationToken.ThrowIfCancellationRequested();
                    try
                    {
                        if (Directory.Exists(path))
                        {
                            // With UICancelOption.ThrowException, a user cancel from a dialog
                            // becomes an exception that the catch below records as a failure for
                            // this item.
                            FileSystem.DeleteDirectory(path, UIOption.OnlyErrorDialogs,
                                RecycleOption.SendToRecycleBin, UICancelOption.ThrowException);
                        }
                        else if (File.Exists(path))
                        {
                            FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs,
                                RecycleOption.SendToRecycleBin, UICancelOption.ThrowException);
                        }
                        else
                        {
                            // 文件已被外部删除 — 视作成功
                            deleted.Add(path);
                            // The continue skips the later Add, so this path is listed only once.
                            continue;
                        }
                        deleted.Add(path);
                    }
                    catch (Exception ex)
                    {
                        // Each failure keeps only the file name and the exception message.
                        failures.Add($"{Path.GetFileName(path)}（{ex.Message}）");
                        _logger.LogWarning(ex, "移入回收站失败: {Path}", path);
                    }
                }

                _logger.LogInformation("已将 {Count}/{Total} 个项目移入回收站", deleted.Count, pathList.Count);

                if (failures.Count > 0)
                {
                    // Partial success still reports Success false. For example, 10 paths with 7
                    // deleted and 3 failed give ItemsAffected 7 and a message that starts with the
                    // deleted count and lists up to five failure entries, while the failure number
                    // covers all of them.
                    return new FileOperationResult
                    {
                        Success = false,
                        Message = (deleted.Count > 0 ? $"已删除 {deleted.Count} 项；" : string.Empty) +
                                  $"{failures.Count} 项未能移入回收站：{string.Join("；", failures.Take(5))}",
                        ItemsAffected = deleted.Count,
                        CompletedPaths = deleted
                    };
                }

                return new FileOperationResult { Success = true, ItemsAffected = deleted.Count, CompletedPaths = deleted };
            }, cancellationToken)
            : Task.Run(() =>
            {
                var deleted = new List<string>();
                var failures = new List<string>();

                foreach (var path in pathList)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    try
                    {
                        // Recursive Directory.Delete also removes the folder's contents. A path
                        // that is neither a folder nor a file falls through both checks and is
                        // still recorded as deleted.
                        if (Directory.Exists(path))
                            Directory.Delete(path, true);
                        else if (File.Exists(path))
                            File.Delete(path);
                        deleted.Add(path);
                    }
                    catch (Exception ex)
                    {
                        failures.Add($"{Path.GetFileName(path)}（{ex.Message}）");
                        _logger.LogWarning(ex, "永久删除失败: {Path}", path);
                    }
                }

                _logger.LogInformation("已永久删除 {Count}/{Total} 个项目", deleted.Count, pathList.Count);

                if (failures.Count > 0)
                {
                    return new FileOperationResult
                    {
                        Success = false,
                        Message = (deleted.Count > 0 ? $"已永久删除 {deleted.Count} 项；" : string.Empty) +
                                  $"{failures.Count} 项删除失败：{string.Join("；", failures.Take(5))}",
                        ItemsAffected = deleted.Count,
                        CompletedPaths = deleted
                    };
                }

                return new FileOperationResult { Success = true, ItemsAffected = deleted.Count, CompletedPaths = deleted };
            }, cancellationToken);
    }

    /// <inheritdoc />
    public Task<FileOperationResult> RenameAsync(string path, string newName, CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            // GetDirectoryName returns null for a root and an empty string for a bare name with no
            // folder part, and both cases return Fail here instead of building a path.
            var parent = Path.GetDirectoryName(path);
            if (string.IsNullOrEmpty(parent))
                return FileOperationResult.Fail("无法解析目标的父目录");

            // Path.Combine returns newName unchanged when it is rooted, so newName decides where
            // the item ends up.
            var newPath = Path.Combine(parent, newName);
            if (Directory.Exists(path))
            {
                // Directory.Move and this File.Move overload both throw if newPath already exists,
                // which faults the task instead of returning Fail.
                Directory.Move(path, newPath);
            }
            else
            {
                File.Move(path, newPath);
            }
            _logger.LogInformation("已将 {Source} 重命名为 {NewName}", path, newName);
            return FileOperationResult.Ok(newPath, 1);
        }, cancellationToken);
    }

    /// <inheritdoc />
    public Task<FileOperationResult> CreateFileAsync(string folderPath, string fileName, CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            // Missing parent folders are created first, because File.Create throws when its folder
            // is absent.
            Directory.CreateDirectory(folderPath);
            var fullPath = Path.Combine(folderPath, fileName);
            // File.Create truncates an existing file, so this check is what keeps an existing file
            // with the same name intact.
            if (File.Exists(fullPath))
                return FileOperationResult.Fail("同名文件已存在");
            // The using block disposes the returned stream at once, which leaves an empty file and
            // releases the handle.
            using (File.Create(fullPath)) { }
            _logger.LogInformation("已新建文件 {Path}", fullPath);
            return FileOperationResult.Ok(fullPath, 1);
        }, cancellationToken);
    }

    /// <inheritdoc />
    public Task<FileOperationResult> CreateFolderAsync(string parentPath, string folderName, CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            var fullPath = Path.Combine(parentPath, folderName);
            // Only an existing folder with that name is rejected here; if a file has that name,
            // CreateDirectory throws and the task faults.
            if (Directory.Exists(fullPath))
                return FileOperationResult.Fail("同名文件夹已存在");
            Directory.CreateDirectory(fullPath);
            _logger.LogInformation("已新建文件夹 {Path}", fullPath);
            return FileOperationResult.Ok(fullPath, 1);
        }, cancellationToken);
    }

    #region Helpers

    /// <summary>
    /// 尝试将目录移动到目标文件夹。当 OS <see cref="Directory.Move"/> 因跨卷移动
    /// 引发 IO 异常时回退到复制并删除的策略。
    /// </summary>
    private void MoveDirectory(string source, string destinationFolder, ConflictAction conflictAction, CancellationToken cancellationToken)
    {
        // Rename always gives a path that doesn't exist yet, while Overwrite and Skip can return
        // an existing one.
        var targetDir = ResolveDirectoryTarget(source, destinationFolder, conflictAction);
        // An existing target is only returned for Overwrite or Skip, and Directory.Move can't
        // merge into it, so the contents are copied in and the source removed (kept with Skip). Rename always
        // yields a free path and takes the plain move below.
        if (Directory.Exists(targetDir))
        {
            // 目标已存在 — 回退到复制+删除流程
            CopyItem(source, destinationFolder, conflictAction, cancellationToken);
            // The source is removed only after the whole copy returns, so a copy that throws or is
            // cancelled leaves the source in place. With Skip the source is kept, since the files
            // skipped in the merge are still only there.
            if (conflictAction != ConflictAction.Skip)
            {
                Directory.Delete(source, recursive: true);
            }
            // Returning here skips the plain move, which would fail on an existing target.
            return;
        }

        try
        {
            // On one volume this renames the directory entry without copying any data.
            Directory.Move(source, targetDir);
        }
        catch (IOException ex) when (ShouldFallbackToCopy(source, targetDir, ex))
        {
            // 跨卷移动 — 回退
            CopyItem(source, destinationFolder, conflictAction, cancellationToken);
            // Only IOExceptions accepted by ShouldFallbackToCopy reach here; any other exception,
            // or a false filter result, passes up unchanged. The target didn't exist when it was
            // resolved, so CopyItem builds it fresh before the source is removed.
            Directory.Delete(source, recursive: true);
        }
    }

    private static bool ShouldFallbackToCopy(string source, string target, IOException exception)
    {
        // The low 16 bits of HResult hold the OS error code, and an exception with code 0x11 takes
        // the fallback without any check of the paths.
        if ((exception.HResult & 0xFFFF) == 0x11)
        {
            return true;
        }

        // Otherwise the full paths' roots are compared ignoring case: "C:\" against "D:\" takes
        // the fallback, while "C:\" against "c:\" doesn't, and the exception is rethrown.
        var sourceRoot = Path.GetPathRoot(Path.GetFullPath(source));
        var targetRoot = Path.GetPathRoot(Path.GetFullPath(target));
        return !string.Equals(sourceRoot, targetRoot, StringComparison.OrdinalIgnoreCase);
    }

    private void CopyItem(string source, string destinationFolder, ConflictAction conflictAction, CancellationToken cancellationToken)
    {
        // For a directory, the target is resolved (an existing one is merged into for Overwrite
        // and Skip), created, and then each entry is copied with targetDir as its destination, so
        // conflicts deeper down are resolved one file at a time.
        if (Directory.Exists(source))
        {
            var targetDir = ResolveDirectoryTarget(source, destinationFolder, conflictAction);
            Directory.CreateDirectory(targetDir);
            foreach (var entry in Directory.GetFileSystemEntries(source))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The token is checked before each entry at every level, so a cancel stops a deep
                // tree quickly and leaves the part already copied in place.
                CopyItem(entry, targetDir, conflictAction, cancellationToken);
            }
        }
        else
        {
            var targetFile = ResolveFileTarget(source, destinationFolder, conflictAction);
            // The resolver returns null for Skip on a conflict, so nothing is copied.
            if (targetFile is null)
            {
                return;
            }

            // overwrite is true for the Overwrite case; for Rename the path is already free.
            File.Copy(source, targetFile, overwrite: true);
        }
    }

    /// <summary>
    /// Only an existing file counts as a conflict; a folder with the same name lets the path
    /// through and the later file call throws. With Rename, an existing "C:\dst\a.txt" gives
    /// "C:\dst\a (1).txt". Any unlisted action behaves like Overwrite.
    /// </summary>
    private static string? ResolveFileTarget(string sourceFile, string destinationFolder, ConflictAction action)
    {
        var name = Path.GetFileName(sourceFile);
        var targetPath = Path.Combine(destinationFolder, name);
        if (!File.Exists(targetPath)) return targetPath;

        return action switch
        {
            ConflictAction.Overwrite => targetPath,
            ConflictAction.Skip => null,
            ConflictAction.Rename => GetUniquePath(targetPath),
            _ => targetPath
        };
    }

    /// <summary>
    /// For folders, Skip returns the existing path just as Overwrite does, so callers merge into it
    /// and Skip then applies to each file inside.
    /// </summary>
    private static string ResolveDirectoryTarget(string source, string destinationFolder, ConflictAction action)
    {
        var name = Path.GetFileName(source.TrimEnd(Path.DirectorySeparatorChar));
        var targetPath = Path.Combine(destinationFolder, name);
        if (!Directory.Exists(targetPath)) return targetPath;

        return action switch
        {
            ConflictAction.Overwrite => targetPath, // 合并目录
            ConflictAction.Skip => targetPath,       // 直接返回目标路径
            ConflictAction.Rename => GetUniquePath(targetPath),
            _ => targetPath
        };
    }

    /// <summary>
    /// Tries " (1)" up to " (9999)" before the extension and takes the first name that is neither a
    /// file nor a folder; if "report.pdf" and "report (1).pdf" both exist, it gives "report
    /// (2).pdf". A folder "v1.5" becomes "v1 (1).5", because the extension split happens at the
    /// last dot.
    /// </summary>
    private static string GetUniquePath(string path)
    {
        var dir = Path.GetDirectoryName(path);
        var nameWithoutExt = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        for (int i = 1; i < 10000; i++)
        {
            var candidate = Path.Combine(dir!, $"{nameWithoutExt} ({i}){ext}");
            if (!File.Exists(candidate) && !Directory.Exists(candidate))
                return candidate;
        }
        throw new InvalidOperationException("无法生成唯一的目标路径");
    }

    /// <summary>
    /// Direction flips only the primary result, and ties always fall back to ascending name and
    /// then ordinal full path, so equal keys keep the same name order in both directions. A null
    /// item sorts before any other.
    /// </summary>
    private sealed class FieldComparer : IComparer<FileSystemItem?>
    {
        private readonly Comparison<FileSystemItem?> _primary;
        private readonly int _direction;

        public FieldComparer(Comparison<FileSystemItem?> primary, int direction)
        {
            _primary = primary;
            _direction = direction;
        }

        public int Compare(FileSystemItem? x, FileSystemItem? y)
        {
            if (ReferenceEquals(x, y)) return 0;
            if (x is null) return -1;
            if (y is null) return 1;

            var result = _primary(x, y);
            if (result != 0)
                return _direction > 0 ? result : -result;

            return CompareByName(x, y);
        }
    }

    /// <summary>
    /// The ordinal full-path tiebreak means two different items from one listing never compare as
    /// equal.
    /// </summary>
    private static int CompareByName(FileSystemItem? a, FileSystemItem? b)
    {
        var c = NaturalNameComparer.Compare(a.Name, b.Name);
        return c != 0 ? c : string.CompareOrdinal(a.FullPath, b.FullPath);
    }

    /// <summary>
    /// A null extension, as folders have, counts as empty, so in ascending order folders come
    /// before files that have an extension.
    /// </summary>
    private static int CompareExtension(FileSystemItem? a, FileSystemItem? b)
    {
        return string.Compare(a.Extension ?? string.Empty, b.Extension ?? string.Empty, StringComparison.OrdinalIgnoreCase);
    }

    private static readonly Comparison<FileSystemItem?> NamePrimary =
        static (a, b) => NaturalNameComparer.Compare(a.Name, b.Name);

    private static readonly Comparison<FileSystemItem?> DateModifiedPrimary =
        static (a, b) => DateTime.Compare(a.LastWriteTime, b.LastWriteTime);

    private static readonly Comparison<FileSystemItem?> DateCreatedPrimary =
        static (a, b) => DateTime.Compare(a.CreationTime, b.CreationTime);

    /// <summary>
    /// Folders have no Size and count as 0, so they sort together with empty files.
    /// </summary>
    private static readonly Comparison<FileSystemItem?> SizePrimary =
        static (a, b) => (a.Size ?? 0L).CompareTo(b.Size ?? 0L);

    private static readonly Comparison<FileSystemItem?> ExtensionPrimary =
        static (a, b) => CompareExtension(a, b);

    /// <summary>
    /// Items are ordered by the Kind enum value first, then by extension within each kind.
    /// </summary>
    private static readonly Comparison<FileSystemItem?> ItemTypePrimary =
        static (a, b) => a.Kind.CompareTo(b.Kind) != 0 ? a.Kind.CompareTo(b.Kind) : CompareExtension(a, b);

    /// <summary>
    /// The arguments are swapped, so ascending Duration puts the newest write time first, the
    /// reverse of ascending DateModified.
    /// </summary>
    private static readonly Comparison<FileSystemItem?> DurationPrimary =
        static (a, b) => DateTime.Compare(b.LastWriteTime, a.LastWriteTime);

    /// <summary>
    /// The fourteen comparers are built once and shared by all calls; they hold no per-call state.
    /// </summary>
    private static readonly IComparer<FileSystemItem?> NameAsc = new FieldComparer(NamePrimary, 1);
    private static readonly IComparer<FileSystemItem?> NameDesc = new FieldComparer(NamePrimary, -1);
    private static readonly IComparer<FileSystemItem?> DateModifiedAsc = new FieldComparer(DateModifiedPrimary, 1);
    private static readonly IComparer<FileSystemItem?> DateModifiedDesc = new FieldComparer(DateModifiedPrimary, -1);
    private static readonly IComparer<FileSystemItem?> DateCreatedAsc = new FieldComparer(DateCreatedPrimary, 1);
    private static readonly IComparer<FileSystemItem?> DateCreatedDesc = new FieldComparer(DateCreatedPrimary, -1);
    private static readonly IComparer<FileSystemItem?> SizeAsc = new FieldComparer(SizePrimary, 1);
    private static readonly IComparer<FileSystemItem?> SizeDesc = new FieldComparer(SizePrimary, -1);
    private static readonly IComparer<FileSystemItem?> ExtensionAsc = new FieldComparer(ExtensionPrimary, 1);
    private static readonly IComparer<FileSystemItem?> ExtensionDesc = new FieldComparer(ExtensionPrimary, -1);
    private static readonly IComparer<FileSystemItem?> ItemTypeAsc = new FieldComparer(ItemTypePrimary, 1);
    private static readonly IComparer<FileSystemItem?> ItemTypeDesc = new FieldComparer(ItemTypePrimary, -1);
    private static readonly IComparer<FileSystemItem?> DurationAsc = new FieldComparer(DurationPrimary, 1);
    private static readonly IComparer<FileSystemItem?> DurationDesc = new FieldComparer(DurationPrimary, -1);

    private static void SortItems(List<FileSystemItem> items, QueryOptions options)
    {
        // Any direction other than Descending counts as ascending, and any field not listed below,
        // Name included, uses the name comparers.
        var descending = options.SortDirection == SortDirection.Descending;

        var comparer = options.SortField switch
        {
            FileSortField.DateModified => descending ? DateModifiedDesc : DateModifiedAsc,
            FileSortField.DateCreated => descending ? DateCreatedDesc : DateCreatedAsc,
            FileSortField.Size => descending ? SizeDesc : SizeAsc,
            FileSortField.Extension => descending ? ExtensionDesc : ExtensionAsc,
            FileSortField.ItemType => descending ? ItemTypeDesc : ItemTypeAsc,
            FileSortField.Duration => descending ? DurationDesc : DurationAsc,
            _ => descending ? NameDesc : NameAsc,
        };

        // List.Sort is unstable, but the name and path tiebreak makes the final order fully
        // determined.
        items.Sort(comparer);

        if (options.FoldersFirst)
        {
            // Where keeps the sorted order, so each group keeps the order chosen above.
            var folders = items.Where(static i => i.IsFolder).ToList();
            var files = items.Where(static i => !i.IsFolder).ToList();

            // Folders are re-sorted by ascending name only when another field was chosen; for
            // example, size descending leaves files by size but folders A to Z, while name
            // descending keeps folders descending.
            if (options.FoldersAlwaysSortByName && options.SortField != FileSortField.Name)
            {
                folders.Sort(NameAsc);
            }

            // The list is rebuilt in place, so the same list object is the one returned.
            items.Clear();
            items.AddRange(folders);
            items.AddRange(files);
        }
    }

    #endregion
}
