using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DalmeTia.Core.Abstractions.Search;
using DalmeTia.Core.Enums;
using DalmeTia.Core.Models;
using DalmeTia.Core.Models.Search;

namespace DalmeTia.Infrastructure.Services.Search.Filename.Everything;

/// <summary>
/// Pure C# client for the Everything 1.5 IPC protocol.
/// </summary>
/// <remarks>
/// The client asks Everything to reply to a hidden message-only HWND with
/// <c>WM_COPYDATA</c>, then parses the EVERYTHING_IPC_LIST2 payload.
/// </remarks>
public sealed class EverythingIpcClient : IEverythingClient, IDisposable
{
    private const string ReplyWindowClassName = "DalmeTiaEverythingIpcReplyWindow";
    private const int ReplyTimeoutMilliseconds = 5_000;
    private const int EverythingReplyCopyDataId = 1025;
    // EVERYTHING_IPC_COPYDATA_QUERY2W: the packet is an EVERYTHING_IPC_QUERY2 with UTF-16 text.
    private const int EverythingQueryCopyDataId = 18;
    // EVERYTHING_IPC_QUERY2_REQUEST_FULL_PATH_AND_NAME alone, so each row holds one field.
    private const uint EverythingRequestFlags = 4;
    private const uint EverythingFolderFlag = 1;

    /// <summary>
    /// StaticWndProc routes messages by HWND. Messages that arrive before the window is added, such
    /// as those sent during CreateWindowEx, fall through to DefWindowProc.
    /// </summary>
    private static readonly ConcurrentDictionary<nint, EverythingIpcClient> Instances = new();

    // Keep this delegate field alive for the lifetime of the window class.
    private static readonly NativeMethods.WndProcDelegate WndProcStatic = StaticWndProc;

    private readonly object _sync = new();
    private readonly SemaphoreSlim _queryGate = new(1, 1);
    private readonly AutoResetEvent _replyEvent = new(false);
    private readonly ManualResetEventSlim _windowReady = new(false);
    private readonly object _replySync = new();

    private nint _everythingWindow = nint.Zero;
    private nint _replyWindow = nint.Zero;
    private nint _syntheticReplyPointer = nint.Zero;
    private Thread? _replyThread;
    private byte[]? _replyBuffer;
    // Each query asks for its reply under a new copydata id, so a late reply to an earlier query
    // is told apart from the reply to the current one.
    private int _replyId = EverythingReplyCopyDataId;
    private bool _disposed;

    /// <summary>Native HWND used by Everything to return replies.</summary>
    public nint ReplyWindowHandle => _replyWindow;

    /// <summary>Most recent raw EVERYTHING_IPC_LIST2 payload, exposed for tools/diagnostics.</summary>
    public byte[]? LastReplyBuffer { get; private set; }

    /// <summary>Whether an Everything IPC window is currently available.</summary>
    public bool IsAvailable
    {
        get
        {
            // IsWindow also fails once a stored handle no longer names a live window.
            return _everythingWindow != nint.Zero && NativeMethods.IsWindow(_everythingWindow);
        }
    }

    /// <summary>
    /// Probes for the Everything tray IPC window.
    /// </summary>
    public bool RefreshAvailability()
    {
        try
        {
            _everythingWindow = NativeMethods.FindWindow("EVERYTHING_TASKBAR_NOTIFICATION", null);
        }
        catch
        {
            _everythingWindow = nint.Zero;
        }

        return IsAvailable;
    }

    /// <summary>Starts the hidden reply window if necessary. Safe to call repeatedly.</summary>
    public void EnsureReplyWindowStarted()
    {
        lock (_sync)
        {
            if (_replyWindow != nint.Zero || _disposed) return;
            _replyThread = new Thread(ReplyThreadProc)
            {
                IsBackground = true,
                Name = "EverythingIpcReply"
            };
            _replyThread.Start();
            // The wait is bounded. If it times out, _replyWindow may still be zero, and callers
            // check that.
            _windowReady.Wait(TimeSpan.FromSeconds(2));
        }
    }

    /// <summary>
    /// Dispatches a synthetic Everything WM_COPYDATA reply through the same native
    /// WndProc object that the real Everything process targets.
    /// </summary>
    /// <remarks>
    /// The pointer is stored until the next synthetic reply or until the client is disposed.
    /// </remarks>
    public void PostSyntheticReply(byte[] data)
    {
        if (_replyWindow == nint.Zero || data == null || data.Length == 0 || _disposed) return;
        // The previous synthetic payload is freed before a new one is allocated, so at most one is
        // held.
        FreeSyntheticReply();
        var pointer = Marshal.AllocHGlobal(data.Length);
        try
        {
            Marshal.Copy(data, 0, pointer, data.Length);
            var packet = new NativeMethods.COPYDATASTRUCT
            {
                DwData = _replyId,
                CbData = data.Length,
                LpData = pointer
            };
            NativeMethods.SendMessage(_replyWindow, NativeMethods.WM_COPYDATA, nint.Zero, ref packet);
            // The pointer is kept only after a successful send. On an exception it is freed
            // instead.
            _syntheticReplyPointer = pointer;
        }
        catch
        {
            Marshal.FreeHGlobal(pointer);
        }
    }

    private void FreeSyntheticReply()
    {
        if (_syntheticReplyPointer == nint.Zero) return;
        Marshal.FreeHGlobal(_syntheticReplyPointer);
        _syntheticReplyPointer = nint.Zero;
    }

    public async Task<IReadOnlyList<SearchResult>> QueryAsync(
        string text,
        SearchScope scope,
        int maxResults,
        CancellationToken cancellationToken = default)
    {
        return (await QueryWithStatusAsync(text, scope, maxResults, cancellationToken).ConfigureAwait(false)).Results;
    }

    public Task<EverythingQueryResult> QueryWithStatusAsync(
        string text,
        SearchScope scope,
        int maxResults,
        CancellationToken cancellationToken = default)
    {
        // CancellationToken.None makes the task always run, so cancellation comes back as a
        // Cancelled status rather than as a canceled task.
        return Task.Run(() => QuerySync(text, scope, maxResults, cancellationToken), CancellationToken.None);
    }

    private EverythingQueryResult QuerySync(
        string text,
        SearchScope scope,
        int maxResults,
        CancellationToken cancellationToken)
    {
        // A blank query or a non-positive limit returns an empty result without contacting
        // Everything.
        if (maxResults <= 0 || string.IsNullOrWhiteSpace(text))
            return EverythingQueryResult.Empty(false);
        if (cancellationToken.IsCancellationRequested)
            return EverythingQueryResult.Failure(EverythingQueryStatus.Cancelled);

        var acquired = false;
        try
        {
            // acquired becomes true only after Wait returns, so the finally block releases the
            // gate only when this call holds it.
            _queryGate.Wait(cancellationToken);
            acquired = true;
            cancellationToken.ThrowIfCancellationRequested();

            EnsureReplyWindowStarted();
            if (_replyWindow == nint.Zero || _disposed)
                return EverythingQueryResult.Failure(EverythingQueryStatus.Unavailable);
            if (_everythingWindow == nint.Zero)
                RefreshAvailability();
            if (_everythingWindow == nint.Zero)
                return EverythingQueryResult.Failure(EverythingQueryStatus.Unavailable);

            var queryText = EverythingScopePolicy.BuildScopedQueryText(text, scope, out var scopeApplied);
            var sendStatus = SendQueryLocked(queryText, maxResults, cancellationToken, out var buffer);
            if (sendStatus != EverythingQueryStatus.Success)
                return EverythingQueryResult.Failure(sendStatus);

            // Success is returned only for a non-null, non-empty buffer.
            if (!TryParseReply(buffer!, out var parsed))
                return EverythingQueryResult.Failure(EverythingQueryStatus.ParseFailed);

            // Take runs after the scope filter, so maxResults limits the filtered rows. Everything
            // may return maxResults rows that mostly fail the filter, which yields fewer results.
            var results = parsed
                    .Where(item => IsUnderScope(item.FullPath, scope.Roots))
                    .Select(item => new SearchResult
                    {
                        Item = item,
                        Score = 1,
                        Engine = "everything"
                    })
                    .Take(maxResults)
                    .ToList();

            if (results.Count > 0)
                return EverythingQueryResult.WithResults(results, scopeApplied);
            if (!scopeApplied || !EverythingScopePolicy.TryGetSingleLocalFolderRoot(scope, out var root))
                return EverythingQueryResult.Empty(false);
            // An empty scoped result for a non-empty folder is only trusted when a path-only
            // query for the same folder confirms that Everything has indexed it.
            if (!EverythingScopePolicy.IsEmptyDirectory(root) &&
                !ConfirmScopeCoverageLocked(root, cancellationToken))
            {
                return EverythingQueryResult.Failure(EverythingQueryStatus.Unavailable);
            }
            return EverythingQueryResult.Empty(true);
        }
        catch (OperationCanceledException)
        {
            return EverythingQueryResult.Failure(EverythingQueryStatus.Cancelled);
        }
        catch
        {
            // Any other exception during the query is reported as ParseFailed.
            return EverythingQueryResult.Failure(EverythingQueryStatus.ParseFailed);
        }
        finally
        {
            if (acquired) _queryGate.Release();
        }
    }

    private EverythingQueryStatus SendQueryLocked(
        string queryText,
        int maxResults,
        CancellationToken cancellationToken,
        out byte[]? buffer)
    {
        buffer = null;
        if (cancellationToken.IsCancellationRequested)
            return EverythingQueryStatus.Cancelled;

        lock (_replySync)
        {
            _replyBuffer = null;
            _replyId++;
        }
        // The event is reset after the buffer is cleared and before the send, so a Set left over
        // from an earlier reply cannot satisfy this wait.
        _replyEvent.Reset();

        using var packet = BuildQueryPacket(queryText, maxResults);
        var copyData = new NativeMethods.COPYDATASTRUCT
        {
            DwData = EverythingQueryCopyDataId,
            CbData = packet.Size,
            LpData = packet.Pointer
        };

        if (NativeMethods.SendMessage(_everythingWindow, NativeMethods.WM_COPYDATA, _replyWindow, ref copyData) == nint.Zero)
            return EverythingQueryStatus.SendFailed;

        // The wait does not observe the token, so a cancel requested during it is reported only
        // when the 5 s timeout expires. A reply arriving later carries the old reply id and is
        // dropped.
        if (!_replyEvent.WaitOne(ReplyTimeoutMilliseconds))
            return cancellationToken.IsCancellationRequested
                ? EverythingQueryStatus.Cancelled
                : EverythingQueryStatus.Timeout;

        lock (_replySync)
        {
            buffer = _replyBuffer;
        }

        // Distinguish an accepted empty target result table from an accepted reply
        // whose payload could not be retained.
        return buffer == null || buffer.Length == 0
            ? EverythingQueryStatus.ParseFailed
            : EverythingQueryStatus.Success;
    }

    private bool ConfirmScopeCoverageLocked(string root, CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested) return false;
        // For root C:\Data this sends "C:\Data\", a path-only query. One hit under the root is
        // enough, so 5 rows suffice.
        var canary = "\"" + root + "\\\"";
        if (SendQueryLocked(canary, maxResults: 5, cancellationToken, out var buffer) != EverythingQueryStatus.Success)
            return false;
        if (!TryParseReply(buffer!, out var parsed)) return false;
        return parsed.Any(item => IsUnderScope(item.FullPath, new[] { root }));
    }

    /// <summary>
    /// Builds a native C# struct equivalent of Everything's Query2 IPC packet.
    /// The query string immediately follows the struct in one off-heap allocation.
    /// </summary>
    private PacketBuffer BuildQueryPacket(string searchText, int maxResults)
    {
        // QuerySync rejects maxResults <= 0 before this point, so the uint cast never wraps.
        var query = new NativeMethods.EverythingQuery2W
        {
            MaxResults = (uint)maxResults,
            Offset = 0,
            ReplyCopyDataMessage = (uint)_replyId,
            SearchFlags = 0,
            ReplyHwnd = _replyWindow,
            RequestFlags = EverythingRequestFlags,
            SortType = 0
        };

        // In the .NET string, UTF-16LE is exactly Everything's IPC wide-character layout.
        // Retain its trailing NUL explicitly so the packet remains independent of the original
        // query object's lifetime and of the CLR's internal string storage.
        var queryBytes = Encoding.Unicode.GetBytes(searchText + "\0");
        // Example: the query "abc" plus NUL is 4 UTF-16 characters, or 8 bytes, so totalSize =
        // structSize + 8.
        var structSize = Marshal.SizeOf<NativeMethods.EverythingQuery2W>();
        var totalSize = structSize + queryBytes.Length;
        var pointer = Marshal.AllocHGlobal(totalSize);

        try
        {
            // false, because the memory is freshly allocated and holds no old structure to
            // release.
            Marshal.StructureToPtr(query, pointer, false);
            Marshal.Copy(queryBytes, 0, IntPtr.Add(pointer, structSize), queryBytes.Length);
            // Ownership passes to PacketBuffer, which the caller disposes after SendMessage
            // returns. SendMessage is synchronous, so the receiver has finished reading the packet
            // by then.
            return new PacketBuffer(pointer, totalSize);
        }
        catch
        {
            Marshal.FreeHGlobal(pointer);
            throw;
        }
    }

    private void ReplyThreadProc()
    {
        try
        {
            var wndClass = new NativeMethods.WNDCLASSEX
            {
                cbSize = Marshal.SizeOf<NativeMethods.WNDCLASSEX>(),
                lpfnWndProc = WndProcStatic,
                hInstance = NativeMethods.GetModuleHandle(null),
                lpszClassName = ReplyWindowClassName
            };

            // Once the class exists, a repeat registration after a trim fails. The result is
            // ignored, so CreateWindowEx uses the class already registered.
            NativeMethods.RegisterClassEx(ref wndClass);

            var hwnd = NativeMethods.CreateWindowEx(
                0,
                ReplyWindowClassName,
                "DalmeTiaEverythingReply",
                0,
                0,
                0,
                0,
                0,
                NativeMethods.HwndMessage,
                IntPtr.Zero,
                wndClass.hInstance,
                IntPtr.Zero);

            if (hwnd == IntPtr.Zero)
            {
                // The event is set even on failure, so the starter does not wait the full 2 s.
                // _replyWindow stays zero and the query reports Unavailable.
                _windowReady.Set();
                return;
            }

            // The handle is stored before the event is set, so EnsureReplyWindowStarted sees it
            // once Wait returns.
            _replyWindow = hwnd;
            Instances[hwnd] = this;
            _windowReady.Set();

            // GetMessage returns 0 on WM_QUIT and -1 on error, and both end the loop.
            while (NativeMethods.GetMessage(out var msg, IntPtr.Zero, 0, 0) > 0)
            {
                NativeMethods.TranslateMessage(ref msg);
                NativeMethods.DispatchMessage(ref msg);
            }
        }
        catch
        {
            _windowReady.Set();
        }
    }

    private static nint StaticWndProc(nint hwnd, uint msg, nint wParam, nint lParam)
    {
        if (Instances.TryGetValue(hwnd, out var instance))
        {
            var result = instance.HandleMessage(hwnd, msg, wParam, lParam);
            // The entry is removed only after the instance has handled WM_DESTROY.
            if (msg == NativeMethods.WM_DESTROY)
                Instances.TryRemove(hwnd, out _);
            return result;
        }

        return NativeMethods.DefWindowProc(hwnd, msg, wParam, lParam);
    }

    private nint HandleMessage(nint hwnd, uint msg, nint wParam, nint lParam)
    {
        if (msg == NativeMethods.WM_COPYDATA)
        {
            try
            {
                var data = Marshal.PtrToStructure<NativeMethods.COPYDATASTRUCT>(lParam);
                // The payload pointer is valid only while the sender's SendMessage call is in
                // progress, so the bytes are copied before returning. An empty or null payload
                // sets nothing, and the waiting query times out, as does a reply to an earlier query.
                if (data.CbData > 0 && data.LpData != IntPtr.Zero && data.DwData == _replyId)
                {
                    var bytes = new byte[data.CbData];
                    Marshal.Copy(data.LpData, bytes, 0, bytes.Length);
                    OnReplyReceived(bytes);
                }
            }
            catch
            {
                // Reply copy failures are intentionally isolated.
            }
            // Returning 1 tells the sender the message was handled, even when the copy failed.
            return 1;
        }

        return NativeMethods.DefWindowProc(hwnd, msg, wParam, lParam);
    }

    private void OnReplyReceived(byte[] buffer)
    {
        lock (_replySync)
            _replyBuffer = buffer;
        // This is set for every received payload, synthetic ones included.
        LastReplyBuffer = buffer;
        _replyEvent.Set();
    }

    /// <summary>
    /// Parses an Everything EVERYTHING_IPC_LIST2 payload into file-system items.
    /// Each row is returned, including file extensions.
    /// </summary>
    public static IReadOnlyList<FileSystemItem> ParseReply(byte[] data)
    {
        TryParseReply(data, out var items);
        return items;
    }

    internal static bool TryParseReply(byte[] data, out List<FileSystemItem> items)
    {
        items = new List<FileSystemItem>();
        if (data == null || data.Length == 0) return false;

        var ptr = Marshal.AllocHGlobal(data.Length);
        try
        {
            Marshal.Copy(data, 0, ptr, data.Length);
            return TryParseReply(ptr, data.Length, out items);
        }
        finally
        {
            Marshal.FreeHGlobal(ptr);
        }
    }

    internal static List<FileSystemItem> ParseReply(nint replyPointer, int cbData)
    {
        TryParseReply(replyPointer, cbData, out var items);
        return items;
    }

    private static bool TryParseReply(nint replyPointer, int cbData, out List<FileSystemItem> items)
    {
        items = new List<FileSystemItem>();
        var listSize = Marshal.SizeOf<NativeMethods.EverythingList2W>();
        var itemSize = Marshal.SizeOf<NativeMethods.EverythingItem2W>();
        if (replyPointer == IntPtr.Zero || cbData < listSize) return false;

        try
        {
            // The second uint32 of the list header (numitems, after totitems) is the row count of
            // this reply. It is rejected when more rows are claimed than fit. Example: with
            // cbData = listSize + 3*itemSize + 10, at most 3 rows are allowed.
            var count = unchecked((uint)Marshal.ReadInt32(replyPointer, 4));
            if (count > (uint)((cbData - listSize) / itemSize)) return false;
            var offset = listSize;

            for (uint i = 0; i < count; i++)
            {
                if (offset > cbData - itemSize) return false;
                var itemPtr = IntPtr.Add(replyPointer, offset);

                var flags = unchecked((uint)Marshal.ReadInt32(itemPtr, 0));
                // The string offset is measured from the start of the reply, not from the row.
                var stringOffset = unchecked((uint)Marshal.ReadInt32(itemPtr, 4));
                // The offset must leave room for the character count and one UTF-16 character.
                if (stringOffset >= (uint)cbData || cbData - (int)stringOffset < sizeof(uint) + sizeof(char)) return false;
                var fullPath = ReadUnicodeString(replyPointer, stringOffset, cbData);

                // A blank path fails the whole reply. The out list then keeps the rows parsed
                // before the failure, and ParseReply returns that partial list.
                if (string.IsNullOrWhiteSpace(fullPath)) return false;
                items.Add(ToItem(fullPath, flags));
                offset += itemSize;
            }
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static string ReadUnicodeString(nint basePointer, uint offset, int cbData)
    {
        // The field is a DWORD character count followed by that many UTF-16 characters and a NUL.
        // A count that runs past the end of the buffer gives an empty string.
        var byteOffset = checked((int)offset);
        var remainingBytes = cbData - byteOffset - sizeof(uint);
        if (remainingBytes < 0) return string.Empty;

        var characterCount = unchecked((uint)Marshal.ReadInt32(basePointer, byteOffset));
        if (characterCount > (uint)(remainingBytes / sizeof(char))) return string.Empty;
        return Marshal.PtrToStringUni(IntPtr.Add(basePointer, byteOffset + sizeof(uint)), (int)characterCount) ?? string.Empty;
    }

    private static FileSystemItem ToItem(string fullPath, uint flags)
    {
        var isDirectory = (flags & EverythingFolderFlag) != 0;

        // Trailing separators are trimmed so a folder path like C:\Data\ yields Data rather than
        // an empty name.
        var name = Path.GetFileName(fullPath.TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar));
        return new FileSystemItem
        {
            FullPath = fullPath,
            Name = name,
            Kind = isDirectory ? FileSystemItemKind.Folder : FileSystemItemKind.File,
            Extension = isDirectory ? null : Path.GetExtension(fullPath).ToLowerInvariant(),
            DirectoryPath = Directory.GetParent(fullPath)?.FullName,
            IsHidden = false,
            IsSystem = false,
            IsReadOnly = false,
            CreationTime = DateTime.MinValue,
            LastWriteTime = DateTime.MinValue,
            LastAccessTime = DateTime.MinValue,
            Size = null
        };
    }

    private static bool IsUnderScope(string fullPath, IReadOnlyList<string> roots)
    {
        // An empty root list means no restriction. If every root is blank, nothing matches.
        if (roots.Count == 0) return true;
        foreach (var root in roots)
        {
            if (string.IsNullOrWhiteSpace(root)) continue;
            // With root C:\Data\, the paths C:\Data and C:\Data\a.txt match, but C:\Database does
            // not, because a separator must follow the root.
            var normalized = root.TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar);
            if (string.Equals(fullPath, normalized, StringComparison.OrdinalIgnoreCase))
                return true;
            if (fullPath.StartsWith(normalized + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                fullPath.StartsWith(normalized + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed) return;
            _disposed = true;

            try
            {
                if (_replyThread != null && _replyWindow != nint.Zero)
                {
                    uint windowThreadId = NativeMethods.GetWindowThreadProcessId(_replyWindow, nint.Zero);
                    if (windowThreadId != 0)
                    {
                        // WM_QUIT is posted to the window's thread to end its GetMessage loop.
                        NativeMethods.PostThreadMessage(windowThreadId, NativeMethods.WM_QUIT, nint.Zero, nint.Zero);
                    }
                    _replyThread.Join(1000);
                }
            }
            catch { }

            if (_replyWindow != nint.Zero)
            {
                Instances.TryRemove(_replyWindow, out _);
                try { NativeMethods.DestroyWindow(_replyWindow); } catch { }
                _replyWindow = nint.Zero;
            }

            FreeSyntheticReply();
            _replyEvent.Dispose();
            _windowReady.Dispose();
            _queryGate.Dispose();
        }
    }

    public void TrimIdleResources()
    {
        // Wait(0) makes a trim run only when no query holds the gate. Otherwise it is skipped.
        if (_disposed || !_queryGate.Wait(0)) return;
        try
        {
            lock (_sync)
            {
                if (_disposed) return;

                var reachedExit = true;
                try
                {
                    if (_replyThread != null && _replyWindow != nint.Zero)
                    {
                        uint windowThreadId = NativeMethods.GetWindowThreadProcessId(_replyWindow, nint.Zero);
                        if (windowThreadId != 0)
                        {
                            NativeMethods.PostThreadMessage(windowThreadId, NativeMethods.WM_QUIT, nint.Zero, nint.Zero);
                        }
                        reachedExit = _replyThread.Join(1000);
                    }
                }
                catch { }

                // If the message loop did not acknowledge the idle shutdown, retain ownership and
                // try again on a later trim cycle rather than exposing a partially released window.
                if (!reachedExit) return;

                if (_replyWindow != nint.Zero)
                {
                    Instances.TryRemove(_replyWindow, out _);
                    // Zeroing the handle and thread makes the next EnsureReplyWindowStarted create
                    // a fresh thread and window.
                    _replyWindow = nint.Zero;
                }

                _replyThread = null;
                _replyBuffer = null;
                LastReplyBuffer = null;
                FreeSyntheticReply();
                // The event is reset so the next start waits for the new window instead of
                // returning at once.
                _windowReady.Reset();
            }
        }
        finally
        {
            _queryGate.Release();
        }
    }

    private sealed class PacketBuffer : IDisposable
    {
        private nint _pointer;

        internal PacketBuffer(nint pointer, int size)
        {
            _pointer = pointer;
            Size = size;
        }

        internal nint Pointer => _pointer;

        internal int Size { get; }

        public void Dispose()
        {
            if (_pointer == nint.Zero) return;
            Marshal.FreeHGlobal(_pointer);
            _pointer = nint.Zero;
        }
    }
}

internal static class EverythingScopePolicy
{
    /// <summary>
    /// Converts a raw stored path to the conservative Everything term only for a single,
    /// fixed local drive folder. Other roots retain the exact C# scope filter instead.
    /// </summary>
    public static bool TryGetSingleLocalFolderRoot(SearchScope scope, out string root)
    {
        root = string.Empty;
        // Only one root with subfolders included is eligible. Every other scope is left to the C#
        // filter alone.
        if (scope.Roots.Count != 1 || !scope.IncludeSubfolders) return false;
        var rawRoot = scope.Roots[0];
        if (string.IsNullOrWhiteSpace(rawRoot)) return false;

        try
        {
            // GetFullPath resolves relative paths and normalizes, so C:\Data\ becomes C:\Data.
            var normalized = Path.GetFullPath(rawRoot).TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar);
            if (normalized.Length == 0 || !Directory.Exists(normalized)) return false;

            // A drive or share root itself is not treated as a folder scope.
            var pathRoot = Path.GetPathRoot(normalized);
            if (pathRoot == null) return false;
            var rootWithoutSeparator = pathRoot.TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar);
            // For C:\, normalized is C: and equals the trimmed path root, so the drive itself is
            // rejected.
            if (string.Equals(normalized, rootWithoutSeparator, StringComparison.OrdinalIgnoreCase))
                return false;

            var drivePath = Path.GetPathRoot(normalized);
            // A share root such as \\server\share has no colon at index 1 and is rejected.
            if (drivePath == null || drivePath.Length < 2 || drivePath[1] != ':') return false;
            var drive = new DriveInfo(drivePath);
            if (drive.DriveType != DriveType.Fixed) return false;

            root = normalized;
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static string BuildScopedQueryText(string text, SearchScope scope, out bool applied)
    {
        if (!TryGetSingleLocalFolderRoot(scope, out var root))
        {
            applied = false;
            return text;
        }

        // AND the raw filename/path query with an exact parent-path filter.
        // Any reply is additionally reverified by C# before rendering.
        applied = true;
        // Example: text report with root C:\Data becomes report "C:\Data\".
        return text + " \"" + root + "\\\"";
    }

    public static bool IsEmptyDirectory(string root)
    {
        try
        {
            using var entries = Directory.EnumerateFileSystemEntries(root).GetEnumerator();
            return !entries.MoveNext();
        }
        catch
        {
            // Returning false on an error keeps an unreadable folder from being treated as empty.
            return false;
        }
    }
}
