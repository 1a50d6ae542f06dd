using System.Security.Principal;
using System.Text;
using Serilog;

namespace DalmeTia.App.Services.Shell;

/// <summary>
/// 记录移入回收站的批次，撤销时把最近一批从回收站还原。回收站在每个卷的
/// $Recycle.Bin\&lt;用户 SID&gt; 下：$I 文件记着原路径，同名的 $R 文件是内容本身；还原即把 $R
/// 移回原处并删掉 $I。
/// </summary>
public static class DeleteUndoService
{
    private const int MaxBatches = 50;
    private static readonly object Sync = new();
    private static readonly List<DeletedBatch> Batches = [];

    /// <summary>是否有可撤销的批次。</summary>
    public static bool CanUndo
    {
        get
        {
            lock (Sync)
            {
                return Batches.Count > 0;
            }
        }
    }

    /// <summary>最近一批的项数，即下一次撤销要还原的数量。</summary>
    public static int UndoableCount
    {
        get
        {
            lock (Sync)
            {
                return Batches.Count == 0 ? 0 : Batches[^1].Paths.Count;
            }
        }
    }

    /// <summary>记录一批刚移入回收站的路径。</summary>
    public static void Record(IReadOnlyList<string> recycledPaths)
    {
        if (recycledPaths.Count == 0)
        {
            return;
        }

        lock (Sync)
        {
            Batches.Add(new DeletedBatch([.. recycledPaths], DateTime.UtcNow));
            if (Batches.Count > MaxBatches)
            {
                Batches.RemoveAt(0);
            }
        }
    }

    /// <summary>还原最近一批；原位置已被占用或回收站里已找不到的项计为失败。</summary>
    public static Task<DeleteUndoResult> UndoLastAsync()
    {
        DeletedBatch? batch;
        lock (Sync)
        {
            batch = Batches.Count == 0 ? null : Batches[^1];
            if (batch is not null)
            {
                Batches.RemoveAt(Batches.Count - 1);
            }
        }

        if (batch is null)
        {
            return Task.FromResult(new DeleteUndoResult(0, 0, "没有可撤销的删除"));
        }

        return Task.Run(() => Restore(batch));
    }

    private static DeleteUndoResult Restore(DeletedBatch batch)
    {
        var sid = WindowsIdentity.GetCurrent().User?.Value;
        var restored = 0;
        var failures = new List<string>();
        foreach (var original in batch.Paths)
        {
            try
            {
                if (sid is not null && TryRestore(original, sid, batch.DeletedUtc))
                {
                    restored++;
                    continue;
                }

                failures.Add(Path.GetFileName(original));
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[撤销删除] 还原失败：{Path}", original);
                failures.Add(Path.GetFileName(original));
            }
        }

        var message = failures.Count == 0
            ? $"已从回收站还原 {restored} 项"
            : $"已还原 {restored} 项；{failures.Count} 项未能还原：{string.Join("、", failures.Take(5))}";
        return new DeleteUndoResult(restored, failures.Count, message);
    }

    /// <summary>在原路径所在卷的回收站里找最近一次删除它的记录，把内容移回原处。</summary>
    private static bool TryRestore(string original, string sid, DateTime deletedUtc)
    {
        var root = Path.GetPathRoot(original);
        if (string.IsNullOrEmpty(root) || File.Exists(original) || Directory.Exists(original))
        {
            return false;
        }

        var bin = Path.Combine(root, "$Recycle.Bin", sid);
        if (!Directory.Exists(bin))
        {
            return false;
        }

        var match = Directory.EnumerateFiles(bin, "$I*")
            .Select(info => (Info: info, Entry: ReadInfo(info)))
            .Where(x => x.Entry is { } e
                && string.Equals(e.OriginalPath, original, StringComparison.OrdinalIgnoreCase)
                && e.DeletedUtc >= deletedUtc.AddHours(-1))
            .OrderByDescending(x => x.Entry!.Value.DeletedUtc)
            .FirstOrDefault();
        if (match.Info is null)
        {
            return false;
        }

        var content = Path.Combine(bin, "$R" + Path.GetFileName(match.Info)[2..]);
        Directory.CreateDirectory(Path.GetDirectoryName(original)!);
        if (Directory.Exists(content))
        {
            Directory.Move(content, original);
        }
        else if (File.Exists(content))
        {
            File.Move(content, original);
        }
        else
        {
            return false;
        }

        File.Delete(match.Info);
        return true;
    }

    /// <summary>
    /// $I 文件：版本（8 字节，1 或 2）、大小（8）、删除时间（FILETIME，8），然后是原路径：
    /// 版本 1 为定长 260 个 UTF-16 字符，版本 2 先有 4 字节的字符数。
    /// </summary>
    private static (string OriginalPath, DateTime DeletedUtc)? ReadInfo(string infoFile)
    {
        try
        {
            var bytes = File.ReadAllBytes(infoFile);
            if (bytes.Length < 24)
            {
                return null;
            }

            var version = BitConverter.ToInt64(bytes, 0);
            var deleted = DateTime.FromFileTimeUtc(BitConverter.ToInt64(bytes, 16));
            string path = version switch
            {
                1 when bytes.Length >= 24 + 520 => Encoding.Unicode.GetString(bytes, 24, 520),
                2 when bytes.Length >= 28 => Encoding.Unicode.GetString(bytes, 28, Math.Min(BitConverter.ToInt32(bytes, 24) * 2, bytes.Length - 28)),
                _ => string.Empty,
            };
            path = path.TrimEnd('\0');
            return path.Length == 0 ? null : (path, deleted);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    private sealed record DeletedBatch(IReadOnlyList<string> Paths, DateTime DeletedUtc);
}
