/*
 * Applies a rename plan through the file system service and keeps a bounded stack of undo batches.
 * ApplyRenameAsync reports items whose name is unchanged as skipped, then renames the rest either
 * directly or, when a target path is still held by another item's original, through unique
 * temporary names first. Each successful rename adds a new-path → original-path mapping, and those
 * mappings are pushed as one undo batch under the lock. UndoAsync pops the newest batch, stages it
 * through temporary names when its paths overlap, renames items back in reverse order and pushes
 * any failures back as a fresh batch. BuildResult turns each results list into per-state counts.
 */
using DalmeTia.Core.Abstractions;
using DalmeTia.Core.Abstractions.Batch;
using DalmeTia.Core.Enums;
using DalmeTia.Core.Models;
using DalmeTia.Core.Models.Batch;

namespace DalmeTia.Infrastructure.Services.Batch;

/// <summary>
/// 批量重命名服务实现：复用文件系统服务的重命名操作，冲突时采用临时名两阶段防止碰撞。
/// </summary>
public sealed class BatchFileService : IBatchFileService
{
    private readonly IFileSystemService _fileSystem;
    /// <summary>
    /// Guards only the undo stack; every read, push and pop takes this lock, while the file renames
    /// themselves run outside it.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// When a push makes the count exceed this, the oldest batch is dropped, so the 501st push
    /// removes index 0 and the depth stays at 500.
    /// </summary>
    internal const int MaxUndoBatches = 500;
    /// <summary>
    /// Each inner list is one batch of new full path → original full path pairs in the order the
    /// renames succeeded; the last list is the newest batch.
    /// </summary>
    private readonly List<List<KeyValuePair<string, string>>> _undoBatches = [];

    public BatchFileService(IFileSystemService fileSystem)
    {
        _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
    }

    /// <summary>
    /// Does not lock by itself; both callers already hold _sync.
    /// </summary>
    private void PushUndoBatch(List<KeyValuePair<string, string>> batch)
    {
        _undoBatches.Add(batch);
        if (_undoBatches.Count > MaxUndoBatches)
        {
            _undoBatches.RemoveAt(0);
        }
    }

    /// <inheritdoc />
    public bool CanUndo
    {
        get
        {
            lock (_sync)
            {
                return _undoBatches.Count > 0;
            }
        }
    }

    /// <inheritdoc />
    public int UndoDepth
    {
        get
        {
            lock (_sync)
            {
                return _undoBatches.Count;
            }
        }
    }

    /// <inheritdoc />
    public async Task<BatchOperationResult> ApplyRenameAsync(RenamePlan plan, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(plan);

        var results = new List<BatchItemResult>();
        // Filled only by RecordOutcome on a successful final rename, so the undo batch never holds
        // items that failed or were skipped.
        var mappings = new List<KeyValuePair<string, string>>();

        // The ordinal comparison makes a case-only change such as a.txt → A.txt count as changed,
        // even though NeedsTwoPhase treats it as no collision.
        var changed = plan.Items.Where(item => !string.Equals(item.NewName, item.OriginalName, StringComparison.Ordinal)).ToList();
        var unchanged = plan.Items.Where(item => string.Equals(item.NewName, item.OriginalName, StringComparison.Ordinal)).ToList();

        foreach (var item in unchanged)
        {
            results.Add(new BatchItemResult
            {
                Path = item.OriginalFullPath,
                State = BatchItemState.Skipped,
                Message = "名称未变化",
            });
        }

        try
        {
            // For a swap a.txt ↔ b.txt, a's target b.txt is another item's original path, so the
            // two-phase route is taken.
            if (NeedsTwoPhase(changed.Select(item => (item.OriginalFullPath, item.NewFullPath))))
            {
                await ApplyTwoPhaseAsync(changed, results, mappings, cancellationToken);
            }
            else
            {
                await ApplyDirectAsync(changed, results, mappings, cancellationToken);
            }
        }
        finally
        {
            // Results list unchanged items first, then changed items in the order they completed.
            // The renames done before a cancel are pushed too, so they can still be undone.
            lock (_sync)
            {
                if (mappings.Count > 0)
                {
                    PushUndoBatch(mappings);
                }
            }
        }

        return BuildResult(results);
    }

    /// <summary>
    /// 判断是否存在"重命名后的目标路径已被某个待改项占用"的情况，需要临时名两阶段以防碰撞。
    /// 应用与撤销共用：撤销时源是新路径，目标是原始路径。
    /// </summary>
    private static bool NeedsTwoPhase(IEnumerable<(string From, string To)> renames)
    {
        var changed = renames.ToList();
        // Case-insensitive, so a target that differs from another item's original only in letter
        // case still counts as a collision.
        var originals = new HashSet<string>(changed.Select(item => item.From), StringComparer.OrdinalIgnoreCase);
        foreach (var item in changed)
        {
            // A rename onto its own path, ignoring case, cannot collide with another item, so a
            // plan of case-only changes stays on the direct route.
            if (string.Equals(item.To, item.From, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (originals.Contains(item.To))
            {
                return true;
            }
        }

        return false;
    }

    private async Task ApplyDirectAsync(List<RenamePlanItem> changed, List<BatchItemResult> results, List<KeyValuePair<string, string>> mappings, CancellationToken cancellationToken)
    {
        foreach (var item in changed)
        {
            // A cancel stops before the next item; the renames already done stay in place and
            // their mappings reach the undo stack through the caller's finally block.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // The service receives the full source path but only the bare new name.
                var operation = await _fileSystem.RenameAsync(item.OriginalFullPath, item.NewName, cancellationToken);
                RecordOutcome(item, operation, results, mappings);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                RecordFailure(item, ex.Message, results);
            }
        }
    }

    private async Task ApplyTwoPhaseAsync(List<RenamePlanItem> changed, List<BatchItemResult> results, List<KeyValuePair<string, string>> mappings, CancellationToken cancellationToken)
    {
        // Holds the items that now sit under a temporary name, which are the only ones that phase
        // two and the restore step touch.
        var staged = new List<(RenamePlanItem Item, string TempName)>(changed.Count);

        // Phase one moves every changed item to a unique temporary name so that no final name is
        // still held by a pending original. An item that fails here is recorded as failed and left
        // out of phase two, so its file keeps its original name. A cancel moves the items staged
        // so far back to their original names.
        foreach (var item in changed)
        {
            // Built before the try so the name is already known to the catch handlers.
            var tempName = BuildTempName(item.OriginalName);
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                var operation = await _fileSystem.RenameAsync(item.OriginalFullPath, tempName, cancellationToken);
                if (operation.Success)
                {
                    staged.Add((item, tempName));
                }
                else
                {
                    results.Add(new BatchItemResult { Path = item.OriginalFullPath, State = BatchItemState.Failed, Message = operation.Message ?? "重命名失败" });
                }
            }
            catch (OperationCanceledException)
            {
                await RestoreStagedAsync(staged);
                throw;
            }
            catch (Exception ex)
            {
                RecordFailure(item, ex.Message, results);
            }
        }

        // A cancel that comes before phase two moves every staged item back to its original name.
        // Once phase two starts it runs to the end, since an original name may already be taken
        // by another item's new name. An item that can't take its final name goes back to its
        // original name, so no file is left under a temporary name.
        if (cancellationToken.IsCancellationRequested)
        {
            await RestoreStagedAsync(staged);
            // Phase one adds no mappings, so a cancel at this point leaves nothing to push onto
            // the undo stack.
            cancellationToken.ThrowIfCancellationRequested();
        }

        foreach (var (item, tempName) in staged)
        {
            try
            {
                // The file is now under its temporary name, so the source is rebuilt from the
                // item's directory rather than taken from OriginalFullPath.
                var operation = await _fileSystem.RenameAsync(StagedPath(item, tempName), item.NewName, CancellationToken.None);
                if (!operation.Success)
                {
                    // Restored before recording, so RecordOutcome then reports the failure under
                    // the original path where the file is again expected.
                    await RestoreStagedAsync([(item, tempName)]);
                }

                RecordOutcome(item, operation, results, mappings);
            }
            catch (Exception ex)
            {
                await RestoreStagedAsync([(item, tempName)]);
                RecordFailure(item, ex.Message, results);
            }
        }
    }

    /// <summary>
    /// Uses the item's DirectoryPath when set, otherwise the directory of the original path; if
    /// both are null the result is the bare temporary name.
    /// </summary>
    private static string StagedPath(RenamePlanItem item, string tempName) =>
        Path.Combine(item.Item.DirectoryPath ?? Path.GetDirectoryName(item.OriginalFullPath) ?? string.Empty, tempName);

    /// <summary>
    /// 把仍在临时名下的项目改回原始名；改不回的项目留在临时名下。
    /// </summary>
    private async Task RestoreStagedAsync(IEnumerable<(RenamePlanItem Item, string TempName)> staged)
    {
        foreach (var (item, tempName) in staged)
        {
            try
            {
                // The returned result is not inspected, so a reported failure, like an exception,
                // leaves the item under its temporary name and adds no result entry.
                await _fileSystem.RenameAsync(StagedPath(item, tempName), item.OriginalName, CancellationToken.None);
            }
            catch (Exception)
            {
                // Its original name is taken, so the item keeps the temporary one.
            }
        }
    }

    private static string BuildTempName(string originalName)
    {
        var extension = Path.GetExtension(originalName);
        // The GUID in format N gives 32 hex digits with no hyphens, and the extension is kept, so
        // photo.jpg becomes ~zjtmp_ plus those digits plus .jpg; a name with no extension gets
        // none.
        return $"~zjtmp_{Guid.NewGuid():N}{extension}";
    }

    private static void RecordOutcome(
        RenamePlanItem item,
        FileOperationResult operation,
        List<BatchItemResult> results,
        List<KeyValuePair<string, string>> mappings)
    {
        if (operation.Success)
        {
            // Stored as new → original so UndoAsync can rename in the reverse direction.
            mappings.Add(new KeyValuePair<string, string>(item.NewFullPath, item.OriginalFullPath));
            // A success is reported under the new path, a failure under the original path,
            // matching where the file then lives.
            results.Add(new BatchItemResult { Path = item.NewFullPath, State = BatchItemState.Success });
        }
        else
        {
            results.Add(new BatchItemResult { Path = item.OriginalFullPath, State = BatchItemState.Failed, Message = operation.Message ?? "重命名失败" });
        }
    }

    private static void RecordFailure(RenamePlanItem item, string message, List<BatchItemResult> results)
    {
        results.Add(new BatchItemResult { Path = item.OriginalFullPath, State = BatchItemState.Failed, Message = message });
    }

    /// <inheritdoc />
    public async Task<BatchOperationResult> UndoAsync(CancellationToken cancellationToken = default)
    {
        List<KeyValuePair<string, string>> batch;
        // Popping under the lock means two concurrent undos never take the same batch.
        lock (_sync)
        {
            if (_undoBatches.Count == 0)
            {
                // An empty stack yields an empty result with all counts at zero instead of
                // throwing.
                return new BatchOperationResult
                {
                    Items = Array.Empty<BatchItemResult>(),
                    SuccessCount = 0,
                    SkippedCount = 0,
                    FailedCount = 0,
                };
            }

            batch = _undoBatches[^1];
            _undoBatches.RemoveAt(_undoBatches.Count - 1);
        }

        var results = new List<BatchItemResult>();
        var failed = new List<KeyValuePair<string, string>>();

        // When the batch's new names overlap its old ones (a chain such as 1.txt→2.txt,
        // 2.txt→3.txt, or a swap), each item first moves to a temporary name, as
        // ApplyTwoPhaseAsync does, so that no original name is still held by the batch.
        if (NeedsTwoPhase(batch.Select(mapping => (mapping.Key, mapping.Value))))
        {
            // The batch is replaced by the staged list: moved items now map temporary path →
            // original path, missing items stay as they were, and items that could not be staged
            // are left out and are already in failed.
            batch = await StageUndoAsync(batch, results, failed, cancellationToken);
        }

        // 按执行的反序物理还原：新名 → 原始名
        for (var index = batch.Count - 1; index >= 0; index--)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var mapping = batch[index];
            var newPath = mapping.Key;
            var originalPath = mapping.Value;
            try
            {
                // A file that no longer exists is reported as skipped and not added to failed, so
                // it is never retried.
                if (!_fileSystem.Exists(newPath))
                {
                    results.Add(new BatchItemResult
                    {
                        Path = newPath,
                        State = BatchItemState.Skipped,
                        Message = "目标项目已不存在",
                    });
                    continue;
                }

                // Only the file name is passed, so the item is renamed within the directory it
                // currently sits in; /d/2.txt with original /d/1.txt becomes 1.txt there.
                var originalName = Path.GetFileName(originalPath);
                var operation = await _fileSystem.RenameAsync(newPath, originalName, cancellationToken);
                if (operation.Success)
                {
                    results.Add(new BatchItemResult { Path = originalPath, State = BatchItemState.Success });
                }
                else
                {
                    results.Add(new BatchItemResult { Path = newPath, State = BatchItemState.Failed, Message = operation.Message ?? "还原失败" });
                    // After staging the key is the temporary path, so a retried undo targets the
                    // file under its temporary name.
                    failed.Add(mapping);
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                results.Add(new BatchItemResult { Path = newPath, State = BatchItemState.Failed, Message = ex.Message });
                failed.Add(mapping);
            }
        }

        // 失败的条目重新放回撤销栈，方便用户再次重试撤销
        if (failed.Count > 0)
        {
            lock (_sync)
            {
                // Failures from staging and from the final step go into one new batch on top of
                // the stack, so CanUndo stays true.
                PushUndoBatch(failed);
            }
        }

        return BuildResult(results);
    }

    /// <summary>
    /// 撤销的第一阶段：把批次里仍在的项目移到临时名，返回"临时路径 → 原始路径"；
    /// 已不存在的项目原样保留，交给第二阶段报告为跳过。
    /// </summary>
    private async Task<List<KeyValuePair<string, string>>> StageUndoAsync(
        List<KeyValuePair<string, string>> batch,
        List<BatchItemResult> results,
        List<KeyValuePair<string, string>> failed,
        CancellationToken cancellationToken)
    {
        var staged = new List<KeyValuePair<string, string>>(batch.Count);
        foreach (var mapping in batch)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!_fileSystem.Exists(mapping.Key))
            {
                staged.Add(mapping);
                continue;
            }

            // The temporary name takes the original name's extension, matching what
            // ApplyTwoPhaseAsync does.
            var tempName = BuildTempName(Path.GetFileName(mapping.Value));
            try
            {
                var operation = await _fileSystem.RenameAsync(mapping.Key, tempName, cancellationToken);
                if (operation.Success)
                {
                    // The temporary full path is built from the directory of the current path,
                    // since RenameAsync renamed within that directory.
                    staged.Add(new KeyValuePair<string, string>(Path.Combine(Path.GetDirectoryName(mapping.Key) ?? string.Empty, tempName), mapping.Value));
                    continue;
                }

                results.Add(new BatchItemResult { Path = mapping.Key, State = BatchItemState.Failed, Message = operation.Message ?? "还原失败" });
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                results.Add(new BatchItemResult { Path = mapping.Key, State = BatchItemState.Failed, Message = ex.Message });
            }

            // Reached only when staging did not succeed, either as a reported failure or a
            // non-cancel exception; the mapping stays out of staged so the final loop does not
            // touch it.
            failed.Add(mapping);
        }

        return staged;
    }

    /// <summary>
    /// Items is the same list instance that was passed in, and each state is counted separately
    /// over it.
    /// </summary>
    private static BatchOperationResult BuildResult(List<BatchItemResult> results)
    {
        return new BatchOperationResult
        {
            Items = results,
            SuccessCount = results.Count(r => r.State == BatchItemState.Success),
            SkippedCount = results.Count(r => r.State == BatchItemState.Skipped),
            FailedCount = results.Count(r => r.State == BatchItemState.Failed),
        };
    }
}
