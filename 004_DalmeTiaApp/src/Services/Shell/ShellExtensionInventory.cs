/*
 * Builds an inventory of the shell context-menu entries registered for a selection: COM
 * context-menu handlers, verbs with an ExplorerCommandHandler, static verbs with command lines,
 * and packaged-app verbs declared in AppxManifest files. GetSnapshot chooses registry key lists by
 * scope from the selection and reads them across HKCU, HKLM and each registry view into one map
 * keyed by kind, scope and identity. It then resolves each entry's server file and sets a status
 * such as runnable, missing, bitness mismatch or blocked. The snapshot carries a Signature over
 * all items and a HandlerSignature over COM handlers that includes their server file size and
 * time. GetSnapshotCached puts a five-second stale-while-refresh cache keyed by the selection in
 * front of this, and InvalidateCache discards results whose scan began before the clear.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using Microsoft.Win32;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Linq;

namespace DalmeTia.App.Services.Shell;

/// <summary>Explorer 注册表根键来源。</summary>
public sealed class ShellExtensionSource
{
    /// <summary>
    /// The code here writes the RegistryHive name, such as "CurrentUser" or "LocalMachine", into
    /// Hive, and ViewText's "64" or "32" into View.
    /// </summary>
    public string Hive { get; init; } = string.Empty; // HKCR / HKLM / HKCU
    public string View { get; init; } = string.Empty; // 64 / 32 / default
    public string Key { get; init; } = string.Empty;
}

/// <summary>一个已注册 Shell 扩展及其是否属于“可探测的菜单候选”。</summary>
public sealed class RegisteredShellExtension
{
    public ShellExtensionKind Kind { get; init; }
    public Guid Clsid { get; init; }
    /// <summary>
    /// Static verbs have no CLSID, so their text falls back to Key, for example
    /// "Directory\shell\foo". ResolveServer builds its CLSID registry path from this text.
    /// </summary>
    public string ClsidText => Clsid != Guid.Empty ? Clsid.ToString("B") : Key;
    public ShellExtensionScope Scope { get; init; }
    public string ScopeText => Scope switch
    {
        ShellExtensionScope.File => "文件",
        ShellExtensionScope.Folder => "文件夹",
        ShellExtensionScope.Background => "空白处",
        ShellExtensionScope.Drive => "驱动器",
        _ => Scope.ToString(),
    };
    public string Key { get; init; } = string.Empty;
    public List<ShellExtensionSource> Sources { get; } = new();
    public string ServerType { get; set; } = string.Empty;   // InprocServer32 / LocalServer32 / DelegateExecute / App
    public string ServerPath { get; set; } = string.Empty;   // DLL 路径或 LocalServer 命令行
    public string DisplayName { get; set; } = string.Empty;  // 官方 CLSID 显示名称
    public string Provider { get; set; } = string.Empty;     // 厂商
    public string ProductName { get; set; } = string.Empty;  // 产品
    public string Command { get; set; } = string.Empty;
    public string PackageName { get; set; } = string.Empty;
    public string VerbId { get; set; } = string.Empty;
    public string ItemType { get; set; } = string.Empty;
    public string VisibilityNote { get; set; } = string.Empty;
    public bool IsRunnableCandidate => Status == ShellExtensionStatus.RunnableCandidate;
    public ShellExtensionStatus Status { get; set; } = ShellExtensionStatus.Unknown;
    public string StatusDetail { get; set; } = string.Empty;
    public string StatusText => Status switch
    {
        ShellExtensionStatus.RunnableCandidate => "可探测",
        ShellExtensionStatus.ServerMissing => "服务器缺失",
        ShellExtensionStatus.BitnessMismatch => "位数不匹配",
        ShellExtensionStatus.Blocked => "已被系统阻止",
        _ => "状态未知",
    };
    /// <summary>
    /// Uses DisplayName, then Provider, then ClsidText. For packaged apps it appends the publisher,
    /// meaning the Provider text before the first underscore, when the title doesn't already
    /// contain it. For example, DisplayName "Open" with Provider "Pub.App_1.0_x64__abc" gives "Open
    /// · Pub.App".
    /// </summary>
    public string MenuLabelTitle
    {
        get
        {
            var title = !string.IsNullOrWhiteSpace(DisplayName) ? DisplayName :
                !string.IsNullOrWhiteSpace(Provider) ? Provider : ClsidText;
            if (Kind == ShellExtensionKind.PackagedApp && Provider.Length > 0)
            {
                var publisher = Provider.Split('_')[0];
                if (!title.Contains(publisher, StringComparison.OrdinalIgnoreCase))
                    title = $"{title} · {publisher}";
            }
            return title;
        }
    }

    /// <summary>
    /// For example, a runnable candidate with the note "仅 Shift 菜单" reads "可探测，仅 Shift 菜单".
    /// </summary>
    public string MenuLabelStatus
    {
        get
        {
            var note = VisibilityNote.Length > 0 ? $"，{VisibilityNote}" : string.Empty;
            return StatusText + note;
        }
    }

    public string MenuLabel => $"{MenuLabelTitle}（{MenuLabelStatus}）";
}

/// <summary>A reusable registry inventory. Compare the signature before refreshing the list.</summary>
public sealed class ShellExtensionInventorySnapshot
{
    public required IReadOnlyList<RegisteredShellExtension> Items { get; init; }
    public required string Signature { get; init; }
    /// <summary>
    /// Both counts scan Items on every access; together they always add up to Items.Count.
    /// </summary>
    public int RunnableCount => Items.Count(x => x.IsRunnableCandidate);
    public int UnavailableCount => Items.Count(x => !x.IsRunnableCandidate);
    public string HandlerSignature { get; init; } = string.Empty;
}

public static class ShellExtensionInventory
{
    /// <summary>
    /// Serves two purposes: the age at which a cached snapshot triggers a background refresh, and
    /// the minimum gap between invalidations that take effect.
    /// </summary>
    private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(5);
    private static readonly object CacheGate = new();
    /// <summary>
    /// Maps a selection cache key to the snapshot and the UTC time it was stored. Access is guarded
    /// by CacheGate.
    /// </summary>
    private static readonly Dictionary<string, (ShellExtensionInventorySnapshot Snapshot, DateTime At)> Cache
        = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds the keys that have a background refresh queued or running, so each key has at most one
    /// refresh at a time.
    /// </summary>
    private static readonly HashSet<string> Refreshing = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// These paths are relative to SOFTWARE\Classes in each hive. AllFilesystemObjects appears in
    /// both the file and folder lists, which yields a separate item for each scope.
    /// </summary>
    private static readonly string[] BackgroundHandlerKeys =
    {
        @"Directory\Background\shellex\ContextMenuHandlers",
        @"Directory\Background\SystemFileAssociations\shellex\ContextMenuHandlers"
    };
    private static readonly string[] FileHandlerKeys =
    {
        @"*\shellex\ContextMenuHandlers",
        @"AllFilesystemObjects\shellex\ContextMenuHandlers"
    };
    private static readonly string[] FolderHandlerKeys =
    {
        @"Directory\shellex\ContextMenuHandlers",
        @"Folder\shellex\ContextMenuHandlers",
        @"AllFilesystemObjects\shellex\ContextMenuHandlers"
    };
    private static readonly string[] DriveHandlerKeys =
    {
        @"Drive\shellex\ContextMenuHandlers"
    };
    private static readonly string[] BackgroundVerbKeys =
    {
        @"Directory\Background\shell",
        @"DesktopBackground\shell"
    };
    private static readonly string[] FileVerbKeys =
    {
        @"*\shell",
        @"AllFilesystemObjects\shell"
    };
    private static readonly string[] FolderVerbKeys =
    {
        @"Directory\shell",
        @"Folder\shell",
        @"AllFilesystemObjects\shell"
    };
    private static readonly string[] DriveVerbKeys =
    {
        @"Drive\shell"
    };

    public static ShellExtensionInventorySnapshot GetSnapshotCached(
        IReadOnlyList<string> selectedPaths,
        bool isBackground)
        => GetSnapshotCached(ShellSelectionDescriptor.FromPaths(selectedPaths, isBackground));

    /// <summary>
    /// A cache hit is returned even when it is stale. A stale hit also queues one background
    /// rescan, so the next call sees fresher data. A miss scans synchronously on the caller's
    /// thread, and concurrent misses for the same key each run their own scan.
    /// </summary>
    public static ShellExtensionInventorySnapshot GetSnapshotCached(ShellSelectionDescriptor selection)
    {
        var key = selection.CacheKey;
        lock (CacheGate)
        {
            if (Cache.TryGetValue(key, out var entry))
            {
                var age = DateTime.UtcNow - entry.At;
                // Add returns false when a refresh for this key is already queued, so no second
                // one is started.
                if (age >= CacheTtl && Refreshing.Add(key))
                {
                    // Runs on the thread pool without being awaited. The returned snapshot is the
                    // old one.
                    Task.Run(() => RefreshInBackground(key, selection));
                }
                return entry.Snapshot;
            }
        }
        return ScanAndStore(key, selection);
    }

    /// <summary>
    /// Scans outside the lock and stores the result under the key. A scan that began before the
    /// last clear may hold outdated data, so it is returned but not stored.
    /// </summary>
    private static ShellExtensionInventorySnapshot ScanAndStore(string key, ShellSelectionDescriptor selection)
    {
        // Example: a scan starts at 10.0 s, InvalidateCache runs at 10.2 s and the scan ends at
        // 10.5 s. Because startedAt is earlier than _lastInvalidateUtc, the result is returned but
        // not cached.
        var startedAt = DateTime.UtcNow;
        var snap = GetSnapshot(selection);
        lock (CacheGate)
        {
            if (startedAt < _lastInvalidateUtc) return snap;
            // Size is bounded by dropping every entry once 32 are present, rather than evicting
            // one.
            if (Cache.Count >= 32) Cache.Clear();
            Cache[key] = (snap, DateTime.UtcNow);
        }
        return snap;
    }

    /// <summary>
    /// A call made within CacheTtl of the last call that took effect returns without clearing.
    /// Snapshots stored since that clear remain cached.
    /// </summary>
    public static void InvalidateCache()
    {
        lock (CacheGate)
        {
            var now = DateTime.UtcNow;
            if (now - _lastInvalidateUtc < CacheTtl) return;
            _lastInvalidateUtc = now;
            Cache.Clear();
        }
    }

    /// <summary>
    /// Any failure is swallowed and the previous snapshot stays cached. A snapshot whose scan began
    /// before the last clear is dropped. The finally block always releases the key so a later
    /// stale read can queue another refresh.
    /// </summary>
    private static void RefreshInBackground(string key, ShellSelectionDescriptor selection)
    {
        try
        {
            ScanAndStore(key, selection);
        }
        catch
        {
        }
        finally
        {
            lock (CacheGate)
            {
                Refreshing.Remove(key);
            }
        }
    }

    /// <summary>
    /// Starts at MinValue, so the first invalidation always takes effect and no scan is discarded
    /// before one has happened.
    /// </summary>
    private static DateTime _lastInvalidateUtc = DateTime.MinValue;

    private static string BuildCacheKey(IReadOnlyList<string> selectedPaths, bool isBackground)
    {
        if (isBackground || selectedPaths.Count == 0) return "background";
        var hasFolder = false;
        var hasDrive = false;
        var exts = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in selectedPaths)
        {
            if (IsDriveRoot(p))
            {
                hasDrive = true;
                continue;
            }
            if (Directory.Exists(p))
            {
                hasFolder = true;
                continue;
            }
            var ext = Path.GetExtension(p);
            if (ext.Length > 0) exts.Add(ext);
        }
        return $"selection|folder={hasFolder}|drive={hasDrive}|{string.Join(",", exts)}";
    }

    public static ShellExtensionInventorySnapshot GetSnapshot(
        IReadOnlyList<string> selectedPaths,
        bool isBackground)
        => GetSnapshot(ShellSelectionDescriptor.FromPaths(selectedPaths, isBackground));

    public static ShellExtensionInventorySnapshot GetSnapshot(ShellSelectionDescriptor selection)
    {
        var registrations = new List<(ShellExtensionScope Scope, string Key)>();
        var verbRegistrations = new List<(ShellExtensionScope Scope, string Key)>();
        var seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seenVerbKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Deduplicates by scope plus key, so a key listed for two scopes, such as
        // AllFilesystemObjects for File and Folder, is read once per scope.
        void Add(string key, ShellExtensionScope scope)
        {
            var dedupeKey = $"{scope}|{key}";
            if (seenKeys.Add(dedupeKey)) registrations.Add((scope, key));
        }
        void AddVerb(string key, ShellExtensionScope scope)
        {
            var dedupeKey = $"{scope}|{key}";
            if (seenVerbKeys.Add(dedupeKey)) verbRegistrations.Add((scope, key));
        }

        if (selection.IsBackground)
        {
            foreach (var key in BackgroundHandlerKeys) Add(key, ShellExtensionScope.Background);
            foreach (var key in BackgroundVerbKeys) AddVerb(key, ShellExtensionScope.Background);
        }
        else
        {
            // File-scope keys are read for any non-background selection, including one made only
            // of folders.
            foreach (var key in FileHandlerKeys) Add(key, ShellExtensionScope.File);
            foreach (var key in FileVerbKeys) AddVerb(key, ShellExtensionScope.File);
            if (selection.HasFolder)
            {
                foreach (var key in FolderHandlerKeys) Add(key, ShellExtensionScope.Folder);
                foreach (var key in FolderVerbKeys) AddVerb(key, ShellExtensionScope.Folder);
            }
            if (selection.HasDrive)
            {
                foreach (var key in DriveHandlerKeys) Add(key, ShellExtensionScope.Drive);
                foreach (var key in DriveVerbKeys) AddVerb(key, ShellExtensionScope.Drive);
            }

            var aliases = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var ext in selection.Extensions)
            {
                Add($@"SystemFileAssociations\{ext}\shellex\ContextMenuHandlers", ShellExtensionScope.File);
                AddVerb($@"SystemFileAssociations\{ext}\shell", ShellExtensionScope.File);

                // If the extension's default value names a ProgID, that ProgID's handlers and
                // verbs are added. The aliases set keeps extensions that share a ProgID from
                // adding it twice.
                var defaultProgId = GetDefaultValue(ext);
                if (!string.IsNullOrWhiteSpace(defaultProgId) && aliases.Add(defaultProgId))
                {
                    Add(defaultProgId + @"\shellex\ContextMenuHandlers", ShellExtensionScope.File);
                    AddVerb(defaultProgId + @"\shell", ShellExtensionScope.File);
                }
            }
        }

        var map = new Dictionary<string, RegisteredShellExtension>(StringComparer.OrdinalIgnoreCase);

        foreach (var (scope, key) in registrations)
        {
            EnumerateKey(scope, key, map);
        }

        foreach (var (scope, key) in verbRegistrations)
        {
            EnumerateVerbKey(scope, key, map);
        }

        // Packaged verbs are kept only for scopes that a registry key was requested for;
        // extension-specific packaged types are also filtered by the selected extensions.
        var requestedScopes = new HashSet<ShellExtensionScope>(registrations.Select(x => x.Scope).Concat(verbRegistrations.Select(x => x.Scope)));
        var selectedExtensions = new HashSet<string>(selection.Extensions, StringComparer.OrdinalIgnoreCase);
        EnumeratePackagedMenus(requestedScopes, selectedExtensions, map);

        // Resolution runs after every source has been gathered, so each item is resolved once.
        // Packaged items already received their status during enumeration.
        foreach (var item in map.Values)
        {
            if (item.Kind == ShellExtensionKind.StaticVerb) ResolveStaticVerb(item);
            else if (item.Kind != ShellExtensionKind.PackagedApp) ResolveServer(item);
        }

        // Orders by the Scope and Kind enum values, then case-insensitively by ClsidText.
        // Signature depends on this order.
        var items = map.Values
            .OrderBy(x => x.Scope).ThenBy(x => x.Kind).ThenBy(x => x.ClsidText, StringComparer.OrdinalIgnoreCase)
            .ToList();

        return new ShellExtensionInventorySnapshot
        {
            Items = items,
            Signature = ComputeSignature(items),
            HandlerSignature = ComputeHandlerSignature(items)
        };
    }

    /// <summary>
    /// 计算清单的签名
    /// </summary>
    /// <param name="items">待计算的项目列表</param>
    /// <returns>清单签名字符串</returns>
    public static string ComputeSignature(IReadOnlyList<RegisteredShellExtension> items)
    {
        // Includes Status, ServerPath and Command, so a change from runnable to missing changes
        // the signature. Sources and display fields are not included.
        var sb = new StringBuilder(items.Count * 96);
        foreach (var item in items)
        {
            sb.Append(item.Scope).Append('|')
              .Append(item.Kind).Append('|')
              .Append(item.ClsidText).Append('|')
              .Append(item.ServerType).Append('|')
              .Append(item.ServerPath).Append('|')
              .Append(item.Command).Append('|')
              .Append(item.Status).Append(';');
        }
        return sb.ToString();
    }

    private static string ComputeHandlerSignature(IReadOnlyList<RegisteredShellExtension> items)
    {
        var sb = new StringBuilder(items.Count * 96);
        // Takes only COM handlers and sorts them itself. DescribeHandlerFile adds the server
        // file's size and write time, so replacing a DLL at the same path still changes this
        // string.
        foreach (var item in items.Where(x => x.Kind == ShellExtensionKind.ComHandler).OrderBy(x => x.Scope).ThenBy(x => x.ClsidText, StringComparer.OrdinalIgnoreCase))
        {
            sb.Append(item.Scope).Append('|')
              .Append(item.ClsidText).Append('|')
              .Append(DescribeHandlerFile(item.ServerPath)).Append('|')
              .Append(item.Status).Append(';');
        }
        return sb.ToString();
    }

    /// <summary>
    /// Returns "server-unknown" for a blank path. Otherwise it uses the "&lt;full
    /// path&gt;:&lt;length&gt;:&lt;ticks&gt;", "missing:" and "unreadable:" forms.
    /// </summary>
    private static string DescribeHandlerFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "server-unknown";
        try
        {
            var info = new FileInfo(path);
            return info.Exists
                ? $"{info.FullName}:{info.Length}:{info.LastWriteTimeUtc.Ticks}"
                : $"missing:{path}";
        }
        catch
        {
            return "unreadable:" + path;
        }
    }

    public static string ToJson(IReadOnlyList<RegisteredShellExtension> items)
    {
        // Property names are camelCase. Scope is written as its localized text, and status is
        // written both as the enum name and as its text.
        var obj = items.Select(item => new
        {
            kind = item.Kind.ToString(),
            clsid = item.ClsidText,
            scope = item.ScopeText,
            key = item.Key,
            sources = item.Sources.Select(s => new { hive = s.Hive, view = s.View, key = s.Key }),
            serverType = item.ServerType,
            serverPath = item.ServerPath,
            command = item.Command,
            packageName = item.PackageName,
            verbId = item.VerbId,
            itemType = item.ItemType,
            visibilityNote = item.VisibilityNote,
            displayName = item.DisplayName,
            provider = item.Provider,
            productName = item.ProductName,
            status = item.Status.ToString(),
            statusText = item.StatusText,
            detail = item.StatusDetail,
            runnableCandidate = item.IsRunnableCandidate
        });
        return JsonSerializer.Serialize(obj, new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Visits HKCU before HKLM, and the 64-bit view before the 32-bit view where both exist. An
    /// item is created once per scope and CLSID text, which is compared case-insensitively. Each
    /// hive, view and key where it appears is appended to Sources. Errors in one hive or view are
    /// ignored.
    /// </summary>
    private static void EnumerateKey(
        ShellExtensionScope scope,
        string relativeKey,
        Dictionary<string, RegisteredShellExtension> map)
    {
        foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
        foreach (var view in GetViews())
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                using var handlers = baseKey.OpenSubKey(@"SOFTWARE\Classes\" + relativeKey.TrimStart('\\'));
                if (handlers is null) continue;
                foreach (var childName in handlers.GetSubKeyNames())
                {
                    using var child = TryOpenSubKey(handlers, childName);
                    // The subkey's default value is read as the CLSID; the subkey name serves as
                    // the display name. A handler registered under its CLSID with an empty default
                    // value takes the subkey name as its CLSID. A value that is not a parsable GUID
                    // skips the subkey.
                    if (child is null) continue;
                    var rawClsid = child.GetValue(null) as string;
                    if (string.IsNullOrWhiteSpace(rawClsid)) rawClsid = childName;
                    if (!Guid.TryParse(rawClsid.Trim(), out var clsid)) continue;

                    // The map key uses the trimmed text as written, not the parsed GUID's
                    // canonical form.
                    var mapKey = $"{ShellExtensionKind.ComHandler}|{scope}|{rawClsid.Trim()}";

                    if (!map.TryGetValue(mapKey, out var item))
                    {
                        item = new RegisteredShellExtension
                        {
                            Kind = ShellExtensionKind.ComHandler,
                            Clsid = clsid,
                            Key = rawClsid.Trim(),
                            Scope = scope,
                            DisplayName = childName
                        };
                        map[mapKey] = item;
                    }

                    // Records relativeKey as given, so the source path matches the key that was
                    // opened.
                    var sourceKey = $@"SOFTWARE\Classes\{relativeKey}\{childName}";
                    if (!item.Sources.Any(s =>
                        s.Hive == hive.ToString() &&
                        s.View == ViewText(view) &&
                        s.Key.Equals(sourceKey, StringComparison.OrdinalIgnoreCase)))
                    {
                        item.Sources.Add(new ShellExtensionSource
                        {
                            Hive = hive.ToString(),
                            View = ViewText(view),
                            Key = sourceKey
                        });
                    }
                }
            }
            catch
            {
                // ignore inaccessible scopes/views
            }
        }
    }

    /// <summary>
    /// A subkey that can't be opened, such as one with restricted rights, is skipped, so the rest
    /// of its parent is still read.
    /// </summary>
    private static RegistryKey? TryOpenSubKey(RegistryKey parent, string name)
    {
        try
        {
            return parent.OpenSubKey(name);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Each subkey of a shell key is one verb. A verb with a GUID in ExplorerCommandHandler becomes
    /// an ExplorerCommand item keyed by that CLSID, so the same handler under several verbs merges
    /// into one item. Any other verb becomes a StaticVerb item keyed by relative key and verb name,
    /// holding the default value of its command subkey.
    /// </summary>
    private static void EnumerateVerbKey(
        ShellExtensionScope scope,
        string relativeKey,
        Dictionary<string, RegisteredShellExtension> map)
    {
        foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
        foreach (var view in GetViews())
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                using var shellKey = baseKey.OpenSubKey(@"SOFTWARE\Classes\" + relativeKey.TrimStart('\\'));
                if (shellKey is null) continue;
                foreach (var childName in shellKey.GetSubKeyNames())
                {
                    using var verb = TryOpenSubKey(shellKey, childName);
                    if (verb is null) continue;
                    var sourceKey = $@"SOFTWARE\Classes\{relativeKey}\{childName}";
                    // The display name and visibility note are used only when the item is first
                    // created. Later sources for the same item do not change them.
                    var visibility = ReadVisibilityNote(verb);
                    var displayName = ReadVerbDisplay(verb, childName);

                    // A value that is blank or not a GUID makes the verb fall through to the
                    // static-verb path.
                    var handlerRaw = verb.GetValue("ExplorerCommandHandler") as string;
                    if (!string.IsNullOrWhiteSpace(handlerRaw) && Guid.TryParse(handlerRaw.Trim(), out var handlerClsid))
                    {
                        var key = $"{ShellExtensionKind.ExplorerCommand}|{scope}|{handlerClsid:B}";
                        var item = GetOrAdd(map, key, () => new RegisteredShellExtension
                        {
                            Kind = ShellExtensionKind.ExplorerCommand,
                            Clsid = handlerClsid,
                            Key = handlerClsid.ToString("B"),
                            Scope = scope,
                            DisplayName = displayName,
                            VisibilityNote = visibility
                        });
                        AddSource(item, hive, view, sourceKey);
                        continue;
                    }

                    using var commandKey = verb.OpenSubKey("command");
                    // A verb without a command subkey keeps an empty Command, which
                    // ResolveStaticVerb reports as Unknown.
                    var command = commandKey?.GetValue(null) as string ?? string.Empty;
                    var staticKey = $"{ShellExtensionKind.StaticVerb}|{scope}|{relativeKey}|{childName}";
                    var staticItem = GetOrAdd(map, staticKey, () => new RegisteredShellExtension
                    {
                        Kind = ShellExtensionKind.StaticVerb,
                        Key = relativeKey + "\\" + childName,
                        Scope = scope,
                        DisplayName = displayName,
                        Command = command,
                        VisibilityNote = visibility
                    });
                    AddSource(staticItem, hive, view, sourceKey);
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Package names are collected from PackagedCom\Package subkeys in every hive and view, and
    /// each is then looked up as a folder under ProgramFiles\WindowsApps. Class elements in the
    /// manifest map CLSIDs to server paths. Extension elements in the
    /// windows.fileExplorerContextMenus category supply ItemType and Verb entries. Elements are
    /// matched by local name, so any XML namespace is accepted.
    /// </summary>
    private static void EnumeratePackagedMenus(
        HashSet<ShellExtensionScope> requestedScopes,
        HashSet<string> selectedExtensions,
        Dictionary<string, RegisteredShellExtension> map)
    {
        var windowsApps = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WindowsApps");
        if (!Directory.Exists(windowsApps)) return;

        var packageKeys = new Dictionary<string, List<(RegistryHive Hive, RegistryView View, string Key)>>(StringComparer.OrdinalIgnoreCase);
        foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
        foreach (var view in GetViews())
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                using var packagedCom = baseKey.OpenSubKey(@"SOFTWARE\Classes\PackagedCom\Package");
                if (packagedCom is null) continue;
                foreach (var packageKey in packagedCom.GetSubKeyNames())
                {
                    if (!packageKeys.TryGetValue(packageKey, out var sources))
                    {
                        sources = new List<(RegistryHive, RegistryView, string)>();
                        packageKeys[packageKey] = sources;
                    }
                    sources.Add((hive, view, @"SOFTWARE\Classes\PackagedCom\Package\" + packageKey));
                }
            }
            catch
            {
            }
        }

        foreach (var package in packageKeys)
        {
            var packageName = package.Key;
            var sources = package.Value;
            var manifestPath = Path.Combine(windowsApps, packageName, "AppxManifest.xml");
            // A package whose manifest is not at this path, or fails to load as XML on the next
            // line, is skipped.
            if (!File.Exists(manifestPath)) continue;

            XDocument document;
            try { document = XDocument.Load(manifestPath); }
            catch { continue; }

            var classPaths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var classElement in document.Descendants()
                         .Where(e => e.Name.LocalName == "Class")
                         .Where(e => e.Attribute("Id") is not null))
            {
                var clsid = classElement.Attribute("Id")?.Value;
                var relativePath = classElement.Attribute("Path")?.Value;
                if (string.IsNullOrWhiteSpace(clsid) || string.IsNullOrWhiteSpace(relativePath)) continue;
                // Normalized to the braced GUID form so that the lookup by clsid.ToString("B")
                // below finds it.
                classPaths[NormalizeClsid(clsid)] = relativePath;
            }

            foreach (var extension in document.Descendants()
                         .Where(e => e.Name.LocalName == "Extension")
                         .Where(e => string.Equals(e.Attribute("Category")?.Value, "windows.fileExplorerContextMenus", StringComparison.OrdinalIgnoreCase)))
            {
                foreach (var itemType in extension.Descendants().Where(e => e.Name.LocalName == "ItemType"))
                {
                    var type = itemType.Attribute("Type")?.Value ?? string.Empty;
                    foreach (var scope in MapPackagedItemType(type))
                    {
                        if (!requestedScopes.Contains(scope) || !PackagedTypeApplies(type, scope, selectedExtensions)) continue;
                        foreach (var verb in itemType.Descendants().Where(e => e.Name.LocalName == "Verb"))
                        {
                            var verbId = verb.Attribute("Id")?.Value ?? string.Empty;
                            var rawClsid = verb.Attribute("Clsid")?.Value;
                            if (!Guid.TryParse(rawClsid, out var clsid)) continue;

                            // Includes package, item type, verb id and CLSID, so one item is
                            // created for each verb in each scope.
                            var key = $"{ShellExtensionKind.PackagedApp}|{scope}|{packageName}|{type}|{verbId}|{clsid:B}";
                            var relativeServer = classPaths.GetValueOrDefault(clsid.ToString("B"));
                            var serverPath = relativeServer is null ? string.Empty : ResolvePackagedServerPath(windowsApps, packageName, relativeServer);
                            var item = GetOrAdd(map, key, () => new RegisteredShellExtension
                            {
                                Kind = ShellExtensionKind.PackagedApp,
                                Clsid = clsid,
                                Key = $"{packageName}\\{type}\\{verbId}",
                                Scope = scope,
                                DisplayName = verbId,
                                Provider = packageName,
                                PackageName = packageName,
                                VerbId = verbId,
                                ItemType = type,
                                ServerType = "PackagedCom",
                                ServerPath = serverPath
                            });

                            if (serverPath.Length > 0 && File.Exists(serverPath))
                            {
                                item.Status = ShellExtensionStatus.RunnableCandidate;
                                item.StatusDetail = "打包应用声明的 COM 服务器文件存在";
                                if (item.DisplayName.Length == 0) item.DisplayName = Path.GetFileNameWithoutExtension(serverPath);
                            }
                            else
                            {
                                item.Status = ShellExtensionStatus.ServerMissing;
                                item.StatusDetail = serverPath.Length == 0
                                    ? "打包应用清单未声明该 CLSID 的服务器路径"
                                    : "打包应用服务器文件不存在: " + serverPath;
                            }
                            // Every registry location where the package name was found is added as
                            // a source of each of its verbs.
                            foreach (var source in sources)
                            {
                                AddSource(item, source.Hive, source.View, source.Key);
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// A rooted path is used as is; any other path is taken relative to the package folder. For
    /// example, "bin\x.dll" becomes "&lt;ProgramFiles&gt;\WindowsApps\&lt;package&gt;\bin\x.dll".
    /// </summary>
    private static string ResolvePackagedServerPath(string windowsApps, string packageName, string relativeServer)
    {
        var expanded = Environment.ExpandEnvironmentVariables(relativeServer.Trim());
        return Path.IsPathRooted(expanded)
            ? expanded
            : Path.Combine(windowsApps, packageName, expanded);
    }

    /// <summary>
    /// Comparison is case-insensitive. "AllFilesystemObjects" yields both File and Folder; "*",
    /// extensions, SystemFileAssociations paths and any other unrecognized type yield File.
    /// </summary>
    private static IEnumerable<ShellExtensionScope> MapPackagedItemType(string type)
    {
        var normalized = type.Trim();
        if (normalized.Equals("Directory\\Background", StringComparison.OrdinalIgnoreCase)) yield return ShellExtensionScope.Background;
        else if (normalized.Equals("Directory", StringComparison.OrdinalIgnoreCase)) yield return ShellExtensionScope.Folder;
        else if (normalized.Equals("Drive", StringComparison.OrdinalIgnoreCase)) yield return ShellExtensionScope.Drive;
        else if (normalized.Equals("AllFilesystemObjects", StringComparison.OrdinalIgnoreCase))
        {
            yield return ShellExtensionScope.File;
            yield return ShellExtensionScope.Folder;
        }
        else yield return ShellExtensionScope.File;
    }

    /// <summary>
    /// "*" and AllFilesystemObjects always apply. ".png" or "SystemFileAssociations\.png" apply
    /// only when ".png" is among the selected extensions. Any other type applies only to non-File
    /// scopes. For example, "Directory" mapped to Folder gives true, while an unrecognized type
    /// mapped to File gives false.
    /// </summary>
    private static bool PackagedTypeApplies(string type, ShellExtensionScope scope, HashSet<string> selectedExtensions)
    {
        var normalized = type.Trim();
        if (normalized.Equals("*", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("AllFilesystemObjects", StringComparison.OrdinalIgnoreCase))
            return true;

        var extension = string.Empty;
        if (normalized.StartsWith(@"SystemFileAssociations\", StringComparison.OrdinalIgnoreCase))
        {
            extension = normalized[@"SystemFileAssociations\".Length..];
        }
        else if (normalized.StartsWith('.'))
        {
            extension = normalized;
        }

        if (extension.Length > 0)
            return selectedExtensions.Contains(extension);
        return scope != ShellExtensionScope.File;
    }

    private static RegisteredShellExtension GetOrAdd(
        Dictionary<string, RegisteredShellExtension> map,
        string mapKey,
        Func<RegisteredShellExtension> factory)
    {
        // The factory runs only on first insertion. Later callers get the existing item unchanged.
        if (!map.TryGetValue(mapKey, out var item))
        {
            item = factory();
            map[mapKey] = item;
        }
        return item;
    }

    private static void AddSource(RegisteredShellExtension item, RegistryHive hive, RegistryView view, string sourceKey)
    {
        if (item.Sources.Any(s => s.Hive == hive.ToString()
            && s.View == ViewText(view)
            && s.Key.Equals(sourceKey, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        item.Sources.Add(new ShellExtensionSource
        {
            Hive = hive.ToString(),
            View = ViewText(view),
            Key = sourceKey
        });
    }

    /// <summary>
    /// Prefers MUIVerb over the default value. Values starting with "@" are resolved as indirect
    /// resource strings. A blank value, or one that can't be resolved, gives the verb's subkey
    /// name.
    /// </summary>
    private static string ReadVerbDisplay(RegistryKey verb, string fallback)
    {
        var raw = verb.GetValue("MUIVerb") as string;
        if (string.IsNullOrWhiteSpace(raw)) raw = verb.GetValue(null) as string;
        if (string.IsNullOrWhiteSpace(raw)) return fallback;
        raw = raw.Trim();
        if (raw.StartsWith('@'))
        {
            var resolved = TryLoadIndirectString(raw);
            return resolved.Length > 0 ? resolved : fallback;
        }
        return raw;
    }

    /// <summary>
    /// Flags are detected by presence, not value. Only the first one found, in this order, is
    /// reported.
    /// </summary>
    private static string ReadVisibilityNote(RegistryKey verb)
    {
        if (verb.GetValue("LegacyDisable") is not null) return "LegacyDisable";
        if (verb.GetValue("HideBasedOnVelocityId") is not null) return "按使用频度隐藏";
        if (verb.GetValue("Extended") is not null) return "仅 Shift 菜单";
        return string.Empty;
    }

    /// <summary>
    /// Example: the command "\"C:\Tools\app.exe\" \"%1\"" resolves to C:\Tools\app.exe. If that
    /// file exists, the item becomes runnable and Provider is filled from the file's version
    /// resource.
    /// </summary>
    private static void ResolveStaticVerb(RegisteredShellExtension item)
    {
        if (!string.IsNullOrWhiteSpace(item.Command))
        {
            var path = ResolveCommandPath(item.Command);
            if (path.Length > 0 && File.Exists(path))
            {
                item.ServerType = "Command";
                item.ServerPath = path;
                item.Status = ShellExtensionStatus.RunnableCandidate;
                item.StatusDetail = "静态命令首段可执行";
                try
                {
                    var info = FileVersionInfo.GetVersionInfo(path);
                    item.Provider = FirstNonEmpty(info.CompanyName, info.ProductName, Path.GetFileNameWithoutExtension(path));
                    item.ProductName = FirstNonEmpty(info.ProductName);
                }
                catch
                {
                    item.Provider = Path.GetFileNameWithoutExtension(path);
                }
            }
            else
            {
                item.ServerType = "Command";
                item.ServerPath = path;
                // Unknown means no executable token could be taken from the command. ServerMissing
                // means a token was found but no file exists for it.
                item.Status = path.Length > 0 ? ShellExtensionStatus.ServerMissing : ShellExtensionStatus.Unknown;
                item.StatusDetail = path.Length > 0 ? "静态命令指向的文件不存在: " + path : "无法解析静态命令首段";
            }
            return;
        }

        item.Status = ShellExtensionStatus.Unknown;
        item.StatusDetail = "静态动词没有 command，可能依赖 DelegateExecute 或宿主实现";
    }

    /// <summary>
    /// Tries the extracted path as is. For a bare name without slashes it then tries the system
    /// directory, its WindowsPowerShell\v1.0 folder and each PATH entry in order. If none of these
    /// exists, it returns the bare token, so the caller reports ServerMissing with it. For example,
    /// "powershell.exe -NoExit" yields "powershell.exe", which is then searched for in those
    /// folders.
    /// </summary>
    private static string ResolveCommandPath(string raw)
    {
        var expanded = Environment.ExpandEnvironmentVariables(raw.Trim());
        var first = ExtractExecutablePath(expanded);
        if (first.Length == 0) return string.Empty;
        if (File.Exists(first)) return first;
        if (!first.Contains('\\') && !first.Contains('/'))
        {
            var systemPath = Path.Combine(Environment.SystemDirectory, first);
            if (File.Exists(systemPath)) return systemPath;
            var powershellPath = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", first);
            if (File.Exists(powershellPath)) return powershellPath;
            foreach (var segment in (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            {
                var candidate = Path.Combine(segment.Trim(), first);
                if (File.Exists(candidate)) return candidate;
            }
        }
        return first;
    }

    /// <summary>
    /// Returns an HRESULT; zero (S_OK) means the output buffer holds the resolved text.
    /// </summary>
    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int SHLoadIndirectString(string source, System.Text.StringBuilder output, int outputLength, IntPtr reserved);

    private static string TryLoadIndirectString(string source)
    {
        try
        {
            // The buffer holds up to 512 characters, and its capacity is passed as the buffer
            // length.
            var sb = new System.Text.StringBuilder(512);
            return SHLoadIndirectString(source, sb, sb.Capacity, IntPtr.Zero) == 0
                ? sb.ToString()
                : string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Visits HKCU then HKLM, and the 64-bit then 32-bit view. In each view InprocServer32 is
    /// preferred over LocalServer32, and SetServer keeps the first server found. After the loop,
    /// the item is marked in this order: no server gives ServerMissing unless it is blocked; a
    /// blocked item stops there; a missing file gives ServerMissing; a 32-bit in-process DLL in a
    /// 64-bit process gives BitnessMismatch; anything else is a runnable candidate.
    /// </summary>
    private static void ResolveServer(RegisteredShellExtension item)
    {
        var clsidKey = $@"SOFTWARE\Classes\CLSID\{item.ClsidText}";
        foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
        foreach (var view in GetViews())
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                // A blocked item stays in the loop, so its server path is still recorded for
                // display and the signatures.
                if (IsBlocked(baseKey, item.ClsidText))
                {
                    item.Status = ShellExtensionStatus.Blocked;
                    item.StatusDetail = $"被 {hive}/{ViewText(view)} 的 Shell Extensions\\Blocked 阻止";
                }

                using var inproc = baseKey.OpenSubKey(clsidKey + @"\InprocServer32");
                var inprocPath = inproc?.GetValue(null) as string;
                if (!string.IsNullOrWhiteSpace(inprocPath))
                {
                    SetServer(item, "InprocServer32", inprocPath, hive, view);
                    // Skips LocalServer32 only for this view. Later views are still visited, but
                    // SetServer ignores them once a server is set.
                    continue;
                }

                using var local = baseKey.OpenSubKey(clsidKey + @"\LocalServer32");
                var localPath = local?.GetValue(null) as string;
                if (!string.IsNullOrWhiteSpace(localPath))
                    SetServer(item, "LocalServer32", localPath, hive, view);
            }
            catch
            {
            }
        }

        if (item.ServerType.Length == 0)
        {
            item.Status = item.Status == ShellExtensionStatus.Blocked ? ShellExtensionStatus.Blocked : ShellExtensionStatus.ServerMissing;
            item.StatusDetail = item.StatusDetail.Length > 0 ? item.StatusDetail : "未找到 InprocServer32 / LocalServer32";
            return;
        }

        if (item.Status == ShellExtensionStatus.Blocked) return;

        // Any path ending in mscoree.dll is replaced by the copy in the system directory, so the
        // existence and bitness checks below examine that file.
        if (Path.GetFileName(item.ServerPath).Equals("mscoree.dll", StringComparison.OrdinalIgnoreCase))
            item.ServerPath = Path.Combine(Environment.SystemDirectory, "mscoree.dll");

        if (!File.Exists(item.ServerPath))
        {
            item.Status = ShellExtensionStatus.ServerMissing;
            item.StatusDetail = "服务器文件不存在: " + item.ServerPath;
            return;
        }

        // The check applies only to in-process servers loaded by a 64-bit process. LocalServer32
        // servers are not checked.
        if (item.ServerType == "InprocServer32" && Environment.Is64BitOperatingSystem && Environment.Is64BitProcess && Is32BitPe(item.ServerPath))
        {
            item.Status = ShellExtensionStatus.BitnessMismatch;
            item.StatusDetail = "32 位 Inproc 扩展不能加载到 64 位宿主";
            return;
        }

        item.Status = ShellExtensionStatus.RunnableCandidate;
        if (item.ServerType == "InprocServer32" && Path.GetFileName(item.ServerPath).Equals("mscoree.dll", StringComparison.OrdinalIgnoreCase))
            item.StatusDetail = "托管 Shell 扩展（mscoree.dll），可探测但需运行时支持";
    }

    /// <summary>
    /// First registration wins. ExtractExecutablePath removes arguments from LocalServer32 command
    /// lines before the path is stored.
    /// </summary>
    private static void SetServer(RegisteredShellExtension item, string serverType, string raw, RegistryHive hive, RegistryView view)
    {
        if (item.ServerType.Length > 0 && item.ServerPath.Length > 0) return;
        var path = ExtractExecutablePath(raw);
        item.ServerType = serverType;
        item.ServerPath = path;
        // A Blocked item keeps the detail that says where it is blocked.
        if (item.Status != ShellExtensionStatus.Blocked) item.StatusDetail = $"{hive}/{ViewText(view)}";
        FillFileIdentity(item, path);
    }

    /// <summary>
    /// Replaces the registry subkey name that EnumerateKey stored as DisplayName with the file's
    /// description. When the file is missing, the earlier values are kept.
    /// </summary>
    private static void FillFileIdentity(RegisteredShellExtension item, string path)
    {
        try
        {
            if (!File.Exists(path)) return;
            var info = FileVersionInfo.GetVersionInfo(path);
            item.DisplayName = FirstNonEmpty(info.FileDescription, info.ProductName, Path.GetFileNameWithoutExtension(path));
            item.ProductName = FirstNonEmpty(info.ProductName);
            item.Provider = FirstNonEmpty(info.CompanyName, info.ProductName, Path.GetFileNameWithoutExtension(path));
        }
        catch
        {
            item.DisplayName = Path.GetFileNameWithoutExtension(path);
        }
    }

    /// <summary>
    /// Value names under the Blocked key are CLSIDs. Each is normalized to the braced form and
    /// compared case-insensitively with the item's ClsidText.
    /// </summary>
    private static bool IsBlocked(RegistryKey baseKey, string clsidText)
    {
        using var blocked = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Shell Extensions\Blocked");
        if (blocked is null) return false;
        foreach (var name in blocked.GetValueNames())
        {
            if (NormalizeClsid(name).Equals(clsidText, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    private static string NormalizeClsid(string value)
    {
        var trimmed = value.Trim();
        return Guid.TryParse(trimmed, out var guid) ? guid.ToString("B") : trimmed;
    }

    /// <summary>
    /// Example: "\"C:\A B\x.exe\" /s" gives "C:\A B\x.exe". An unquoted string that is an existing
    /// file is returned whole. Otherwise the string is cut after the first match of .exe, then
    /// .dll, .ocx, .cpl or .scr, tried in that order. For example, "C:\Program Files\App\app.exe
    /// -x" gives "C:\Program Files\App\app.exe". As a last resort the text before the first space
    /// is returned.
    /// </summary>
    internal static string ExtractExecutablePath(string raw)
    {
        var expanded = Environment.ExpandEnvironmentVariables(raw.Trim());
        if (expanded.Length == 0) return string.Empty;

        if (expanded.StartsWith('"'))
        {
            var end = expanded.IndexOf('"', 1);
            // If there is no closing quote, the whole string is returned with its outer quotes
            // trimmed.
            return end > 0 ? expanded[1..end] : expanded.Trim('"');
        }

        if (File.Exists(expanded)) return expanded;

        foreach (var extension in new[] { ".exe", ".dll", ".ocx", ".cpl", ".scr" })
        {
            var index = expanded.IndexOf(extension, StringComparison.OrdinalIgnoreCase);
            if (index >= 0) return expanded[..(index + extension.Length)].Trim();
        }

        return expanded.Split(' ')[0].Trim();
    }

    private static bool IsDriveRoot(string path)
    {
        try
        {
            var root = Path.GetPathRoot(path);
            return root is not null && path.TrimEnd('\\', '/').Equals(root.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Reads the DOS header signature, follows the 32-bit offset stored at 0x3C to the PE header,
    /// checks the PE signature there, and compares the following Machine field with 0x14C. The
    /// bound on peOffset ensures the 4-byte signature and 2-byte field fit inside the file. Any
    /// malformed header or read error gives false, so such files are not reported as a bitness
    /// mismatch.
    /// </summary>
    private static bool Is32BitPe(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            using var reader = new BinaryReader(stream);
            if (reader.ReadUInt16() != 0x5A4D) return false;
            stream.Position = 0x3C;
            var peOffset = reader.ReadInt32();
            if (peOffset <= 0 || peOffset > stream.Length - 6) return false;
            stream.Position = peOffset;
            if (reader.ReadUInt32() != 0x00004550) return false;
            return reader.ReadUInt16() == 0x14C;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Any registry error becomes null, so a bad extension key only drops its ProgID lookup.
    /// </summary>
    private static string? GetDefaultValue(string relativeKey)
    {
        try
        {
            using var key = Registry.ClassesRoot.OpenSubKey(relativeKey.TrimStart('\\'));
            return key?.GetValue(null) as string;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The 64-bit view comes first, so in every hive loop that uses it its registrations take
    /// precedence.
    /// </summary>
    private static IEnumerable<RegistryView> GetViews()
    {
        if (Environment.Is64BitOperatingSystem)
        {
            yield return RegistryView.Registry64;
            yield return RegistryView.Registry32;
        }
        else yield return RegistryView.Registry32;
    }

    /// <summary>
    /// Any view other than Registry64 is reported as "32".
    /// </summary>
    private static string ViewText(RegistryView view) => view == RegistryView.Registry64 ? "64" : "32";

    /// <summary>
    /// Returns the first non-blank value, trimmed, or an empty string when every value is blank.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
        }
        return string.Empty;
    }
}
