/*
 * Records, per shell menu item, the last execution failure in a JSON file under the application
 * directory, and uses these records to mark menu items as blocked. Items are identified by a
 * composite key of kind, scope, context, extension id and item text, so one handler is tracked
 * separately in each scope. Records live in a static dictionary guarded by Gate and are loaded
 * lazily, once per process, by Load, which each public member calls before touching them. Every
 * change is written back at once by Save, and records older than seven days are dropped when they
 * are read or pruned. Apply also blocks nodes whose CLSID is in a fixed list, without consulting
 * any record.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Serilog;

namespace DalmeTia.App.Services.Shell;

/// <summary>
/// 记录 Shell 扩展菜单项的执行失败，并在后续菜单中标记为不可用。
/// 记录保存在磁盘上，超过 7 天自动过期。
/// </summary>
public static class ShellExtensionHealthStore
{
    /// <summary>
    /// Gate protects _records and _loaded. Save and PruneExpired expect their callers to hold it.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly TimeSpan MaxAge = TimeSpan.FromDays(7);

    /// <summary>
    /// Matched in Apply against a node's ExtensionClsid, or its ExtensionKey when the CLSID is
    /// blank. These entries are not counted by BlockedCount or CountBlocked.
    /// </summary>
    private static readonly Dictionary<string, string> KnownUnsupported = new(StringComparer.OrdinalIgnoreCase)
    {
        ["{812BC6B5-83CF-4AD9-97C1-6C60C8D025C5}"] = "此扩展只能由资源管理器承载",
        ["{758C684B-4D10-4BC1-90DA-6BEBF0B4E0B4}"] = "执简不直接执行此扩展",
    };

    private static Dictionary<string, Record>? _records;
    /// <summary>
    /// Set to true before the file is read, so a failed read is not retried and the process
    /// continues with an empty store.
    /// </summary>
    private static bool _loaded;

    private static string FilePath =>
        Path.Combine(AppContext.BaseDirectory, "Data", "config", "shell-extension-health.json");

    /// <summary>
    /// Counts every unexpired record, including records for items that are not in the current menu.
    /// </summary>
    public static int BlockedCount
    {
        get
        {
            Load();
            lock (Gate)
            {
                PruneExpired();
                return _records?.Count ?? 0;
            }
        }
    }

    /// <summary>
    /// Collects keys from the given nodes and all their descendants. Each distinct key with a
    /// record counts once, however many nodes share it.
    /// </summary>
    public static int CountBlocked(IEnumerable<ShellMenuItem> nodes)
    {
        Load();
        lock (Gate)
        {
            PruneExpired();
            var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var node in nodes)
                CollectKeys(node, keys);

            var count = 0;
            foreach (var key in keys)
            {
                if (_records != null && _records.ContainsKey(key))
                    count++;
            }
            return count;
        }
    }

    private static void CollectKeys(ShellMenuItem node, HashSet<string> keys)
    {
        var key = BuildKey(node);
        if (key.Length > 0)
            keys.Add(key);
        foreach (var child in node.Children)
            CollectKeys(child, keys);
    }

    /// <summary>
    /// Only the nodes passed in are updated; their Children are not visited. The CLSID is tried
    /// before ExtensionKey here, while BuildKey tries them in the opposite order.
    /// </summary>
    public static void Apply(IEnumerable<ShellMenuItem> nodes)
    {
        Load();
        foreach (var node in nodes)
        {
            var clsid = FirstNonEmpty(node.ExtensionClsid, node.ExtensionKey);
            if (KnownUnsupported.TryGetValue(clsid, out var note))
            {
                node.HealthBlocked = true;
                node.HealthNote = $"（{note}）";
                continue;
            }

            var key = BuildKey(node);
            // A node that has no key keeps whatever HealthBlocked and HealthNote values it already
            // had.
            if (key.Length == 0)
                continue;

            // GetReason may delete an expired record as it reads it. A null result also clears a
            // block set by an earlier Apply.
            var reason = GetReason(key);
            node.HealthBlocked = reason != null;
            node.HealthNote = reason == null ? null : $"（上次执行失败：{reason}）";
        }
    }

    /// <summary>
    /// Overwrites any earlier record for the same key, which restarts the seven-day expiry from
    /// now.
    /// </summary>
    public static void MarkFailure(ShellMenuItem node, string reason)
    {
        var key = BuildKey(node);
        if (key.Length == 0)
            return;

        Load();
        lock (Gate)
        {
            _records ??= new Dictionary<string, Record>(StringComparer.OrdinalIgnoreCase);
            _records[key] = new Record
            {
                Key = key,
                Text = node.Text,
                Reason = Shorten(reason),
                LastFailedUtc = DateTime.UtcNow,
            };
            // Saving while Gate is held stops two writers from interleaving their file writes.
            Save();
        }
        Log.Warning("[扩展健康] 记录失败 key={Key} text={Text} reason={Reason}", key, node.Text, Shorten(reason));
    }

    /// <summary>
    /// Writes the file only when a record was actually removed.
    /// </summary>
    public static void MarkSuccess(ShellMenuItem node)
    {
        var key = BuildKey(node);
        if (key.Length == 0)
            return;

        Load();
        lock (Gate)
        {
            if (_records != null && _records.Remove(key))
            {
                Save();
                Log.Information("[扩展健康] 清除失败记录 key={Key}", key);
            }
        }
    }

    /// <summary>
    /// Returns the number of records cleared. When there were none, the file is not rewritten.
    /// </summary>
    public static int RestoreAll()
    {
        Load();
        lock (Gate)
        {
            var count = _records?.Count ?? 0;
            _records?.Clear();
            if (count > 0)
                Save();
            return count;
        }
    }

    private static string? GetReason(string key)
    {
        lock (Gate)
        {
            if (_records == null || !_records.TryGetValue(key, out var record))
                return null;

            // A record exactly seven days old is kept. The same boundary applies in PruneExpired,
            // which drops only records strictly older than the cutoff.
            if (DateTime.UtcNow - record.LastFailedUtc > MaxAge)
            {
                _records.Remove(key);
                Save();
                return null;
            }

            // A record saved with an empty reason is still reported as a failure, with a
            // placeholder text.
            return string.IsNullOrWhiteSpace(record.Reason) ? "未知失败" : record.Reason;
        }
    }

    /// <summary>
    /// Example: ExtensionKind null, ExtensionScope File, no HealthContext, ExtensionKey "{abc}" and
    /// no HealthItemKey give "Native|File|File|{abc}|" followed by
    /// ShellItemVisibility.Normalize(Text). An empty result means the node cannot be tracked.
    /// </summary>
    private static string BuildKey(ShellMenuItem node)
    {
        var extension = FirstNonEmpty(node.ExtensionKey, node.ExtensionClsid);
        if (extension.Length == 0)
            return string.Empty;

        var item = FirstNonEmpty(node.HealthItemKey, ShellItemVisibility.Normalize(node.Text));
        // With no HealthContext, the context part repeats the scope text.
        var context = FirstNonEmpty(node.HealthContext, node.ExtensionScope?.ToString() ?? "Unknown");
        var kind = node.ExtensionKind?.ToString() ?? "Native";
        var scope = node.ExtensionScope?.ToString() ?? "Unknown";
        return $"{kind}|{scope}|{context}|{extension}|{item}";
    }

    private static string FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
                return value.Trim();
        }
        return string.Empty;
    }

    /// <summary>
    /// Replaces line breaks with spaces and cuts the text at 60 characters, then adds an ellipsis.
    /// For example, a 75-character reason becomes 61 characters.
    /// </summary>
    private static string Shorten(string? reason)
    {
        var text = (reason ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ').Trim();
        return text.Length > 60 ? text.Substring(0, 60) + "…" : text;
    }

    private static void PruneExpired()
    {
        if (_records == null || _records.Count == 0)
            return;

        var cutoff = DateTime.UtcNow - MaxAge;
        // The expired keys are copied to a list first, because removing entries while enumerating
        // the dictionary would throw.
        var expired = _records
            .Where(pair => pair.Value.LastFailedUtc < cutoff)
            .Select(pair => pair.Key)
            .ToList();
        foreach (var key in expired)
            _records.Remove(key);
        if (expired.Count > 0)
            Save();
    }

    private static void Load()
    {
        lock (Gate)
        {
            if (_loaded)
                return;
            _loaded = true;

            try
            {
                if (!File.Exists(FilePath))
                {
                    _records = new Dictionary<string, Record>(StringComparer.OrdinalIgnoreCase);
                    return;
                }

                // The deserialized dictionary uses the default case-sensitive comparer. The copy
                // on the next line switches to OrdinalIgnoreCase so lookups behave like those on
                // dictionaries created here. Stored keys that differ only in case would make the
                // copy throw, which leads to the catch and an empty store.
                _records = JsonSerializer.Deserialize<Dictionary<string, Record>>(File.ReadAllText(FilePath))
                           ?? new Dictionary<string, Record>(StringComparer.OrdinalIgnoreCase);
                _records = new Dictionary<string, Record>(_records, StringComparer.OrdinalIgnoreCase);
                // Gate is already held here. Pruning may save the file at once if stale records
                // were loaded.
                PruneExpired();
            }
            catch (Exception ex)
            {
                // An unreadable or malformed file gives an empty store. The file is not rewritten
                // until the next change.
                Log.Warning(ex, "[扩展健康] 读取失败记录失败，使用空记录");
                _records = new Dictionary<string, Record>(StringComparer.OrdinalIgnoreCase);
            }
        }
    }

    /// <summary>
    /// Failures are only logged. The in-memory records stay as they are, so behaviour within this
    /// process is unaffected.
    /// </summary>
    private static void Save()
    {
        try
        {
            var directory = Path.GetDirectoryName(FilePath);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(
                _records ?? new Dictionary<string, Record>(),
                new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[扩展健康] 保存失败记录失败");
        }
    }

    /// <summary>
    /// Serialized under the dictionary key. Key repeats that key inside the stored value.
    /// </summary>
    private sealed class Record
    {
        public DateTime LastFailedUtc { get; set; }
        public string Key { get; set; } = string.Empty;
        public string Text { get; set; } = string.Empty;
        public string Reason { get; set; } = string.Empty;
    }
}
