/*
 * Records the last copy or cut and ties it to one clipboard write. A caller records with
 * SetClipboard, writes the system clipboard, then calls SetSequence with the returned version and
 * the new sequence number. Later, TryGetSnapshot with the current sequence returns the record only
 * if nothing has replaced the clipboard since. Every member locks _sync.
 */
namespace DalmeTia.App.Services;

/// <summary>
/// 本程序最近一次复制/剪切的内存记录。写入系统剪贴板成功后，用剪贴板序号把记录与那次写入绑定：
/// 序号不变即说明系统剪贴板仍是这份内容，粘贴可直接用记录而不必再读剪贴板。
/// </summary>
public sealed class ClipboardStateService
{
    private readonly object _sync = new();
    private IReadOnlyList<string> _paths = [];
    private bool _isMove;
    /// <summary>
    /// Rises on every SetClipboard and Clear, so a SetSequence from an older write can be told
    /// apart.
    /// </summary>
    private long _version;
    /// <summary>
    /// Zero means unbound: TryGetSnapshot refuses the record until SetSequence binds it.
    /// </summary>
    private uint _sequence;

    /// <summary>是否有记录。</summary>
    public bool HasData
    {
        get
        {
            lock (_sync)
            {
                return _paths.Count > 0;
            }
        }
    }

    /// <summary>记录新内容并解除与剪贴板序号的绑定，返回这次记录的版本号。</summary>
    public long SetClipboard(IReadOnlyList<string> paths, bool isMove)
    {
        lock (_sync)
        {
            // Copies the list, so later changes to the caller's collection do not affect the
            // record.
            _paths = [.. paths];
            _isMove = isMove;
            _sequence = 0;
            return ++_version;
        }
    }

    /// <summary>把记录绑定到剪贴板序号；期间已有更新的记录时什么也不做。</summary>
    public void SetSequence(long version, uint sequence)
    {
        lock (_sync)
        {
            // For example, SetClipboard returns 3 and a second call makes it 4; SetSequence(3, n)
            // then does nothing.
            if (version == _version)
            {
                _sequence = sequence;
            }
        }
    }

    /// <summary>记录已绑定到 <paramref name="sequence"/> 时取出它。</summary>
    public bool TryGetSnapshot(uint sequence, out IReadOnlyList<string> paths, out bool isMove)
    {
        lock (_sync)
        {
            // An empty record, or one never bound, is never returned, even if the sequence happens
            // to match.
            if (_paths.Count > 0 && _sequence != 0 && _sequence == sequence)
            {
                paths = _paths;
                isMove = _isMove;
                return true;
            }
        }

        paths = [];
        isMove = false;
        return false;
    }

    /// <summary>不论序号，取出当前记录。</summary>
    public (IReadOnlyList<string> Paths, bool IsMove) GetSnapshot()
    {
        lock (_sync)
        {
            return (_paths, _isMove);
        }
    }

    public void Clear()
    {
        lock (_sync)
        {
            _paths = [];
            _isMove = false;
            _sequence = 0;
            // Raising the version here makes a SetSequence still pending from an earlier write a
            // no-op.
            _version++;
        }
    }
}
