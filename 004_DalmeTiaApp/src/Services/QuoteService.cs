/*
 * Keeps the rotating quote pool: the fixed default list from QuoteLibrary, user-added custom
 * quotes, and a list of disabled texts that keeps quotes out of random picks. The constructor
 * copies the custom list, the disabled list and the interval from storage. Each method that
 * changes state edits the in-memory lists first, then calls Save, which writes the interval and
 * both lists back in one UpdateQuoteSettings call. RefreshIntervalChanged is raised only when the
 * interval value actually differs, from SetRefreshInterval or Reset.
 */
using DalmeTia.App.Services.Storage;

namespace DalmeTia.App.Services;

/// <summary>
/// 诗句服务：按刷新间隔随机切换诗句，管理自定义诗句与刷新间隔。
/// </summary>
public sealed class QuoteService : IQuoteService
{
    /// <summary>刷新间隔允许的最小秒数。</summary>
    public const int MinIntervalSeconds = 10;
    /// <summary>刷新间隔允许的最大秒数（一小时）。</summary>
    public const int MaxIntervalSeconds = 3600;
    /// <summary>默认刷新间隔秒数。</summary>
    public const int DefaultIntervalSeconds = 60;
    /// <summary>自定义诗句的最大长度（字符数）。</summary>
    public const int MaxCustomLength = 40;

    private readonly IStorageManager _storage;
    private readonly List<string> _custom;
    /// <summary>
    /// Holds quote text rather than positions, so one list covers both default and custom quotes; a
    /// text is disabled exactly when it appears here.
    /// </summary>
    private readonly List<string> _disabled;
    private int _interval;

    public int RefreshIntervalSeconds => _interval;

    public int MinRefreshIntervalSeconds => MinIntervalSeconds;

    public int MaxRefreshIntervalSeconds => MaxIntervalSeconds;

    public event EventHandler? RefreshIntervalChanged;

    public QuoteService(IStorageManager storage)
    {
        _storage = storage;
        _custom = new List<string>(storage.CustomQuotes);
        _disabled = new List<string>(storage.DisabledQuotes);
        // A stored value outside the range is pulled in, e.g. 5 becomes 10 and 7200 becomes 3600;
        // the corrected value is not written back until the next Save.
        _interval = Math.Clamp(storage.QuoteRefreshSeconds, MinIntervalSeconds, MaxIntervalSeconds);
    }

    /// <summary>返回完整诗句列表（默认池在先，自定义在后），供设置页展示与启停。</summary>
    public IReadOnlyList<QuoteEntry> GetEntries()
    {
        var list = new List<QuoteEntry>(QuoteLibrary.DefaultQuotes.Count + _custom.Count);
        foreach (var quote in QuoteLibrary.DefaultQuotes)
            list.Add(new QuoteEntry { Text = quote, IsCustom = false, Enabled = !_disabled.Contains(quote) });
        foreach (var quote in _custom)
            list.Add(new QuoteEntry { Text = quote, IsCustom = true, Enabled = !_disabled.Contains(quote) });
        return list;
    }

    /// <summary>
    /// 返回一条随机诗句，尽量与当前展示的不同。
    /// 仅在“已启用”的诗句中抽取；若全部被停用，则回退到默认诗句库的第一条。
    /// </summary>
    public string GetRandomExcept(string? current)
    {
        var all = GetEntries()
            .Where(e => e.Enabled)
            .Select(e => e.Text)
            .ToList();

        // Leaving out the current text avoids showing the same quote twice; with one enabled quote
        // "A" and current "A", the pool empties and falls back to all, so "A" is returned again.
        var pool = all.Where(t => t != current).ToList();
        if (pool.Count == 0) pool = all;
        // Only reached when every quote is disabled; the first default quote is returned even
        // though it is disabled.
        if (pool.Count == 0) return QuoteLibrary.DefaultQuotes[0];

        return pool[Random.Shared.Next(pool.Count)];
    }

    /// <summary>设置刷新间隔（带取值范围校验），变化时持久化并广播。</summary>
    public void SetRefreshInterval(int seconds)
    {
        int clamped = Math.Clamp(seconds, MinIntervalSeconds, MaxIntervalSeconds);
        // Comparing after clamping means SetRefreshInterval(5) while already at 10 neither saves
        // nor raises the event.
        if (clamped == _interval) return;

        _interval = clamped;
        Save();
        RefreshIntervalChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>设置指定诗句的启停状态（停用后将不再随机出现）。</summary>
    public void SetEnabled(string text, bool enabled)
    {
        bool changed;
        if (enabled)
        {
            // Remove returns false when the text was not disabled, which skips the save.
            changed = _disabled.Remove(text);
        }
        else
        {
            // Disabling an already disabled text returns early, so _disabled never holds
            // duplicates.
            if (_disabled.Contains(text)) return;
            _disabled.Add(text);
            changed = true;
        }
        if (changed) Save();
    }

    /// <summary>
    /// 新增一条自定义诗句。返回 null 表示成功；否则返回面向用户的错误提示。
    /// </summary>
    public string? TryAddCustom(string text)
    {
        // Null input is treated as empty, and surrounding whitespace does not count toward the
        // length or the duplicate check.
        var trimmed = (text ?? string.Empty).Trim();

        if (trimmed.Length == 0)
            return "诗句内容不能为空";
        if (trimmed.Length > MaxCustomLength)
            return $"诗句不能超过 {MaxCustomLength} 个字";
        // The match is exact and case-sensitive, so a custom quote can never repeat a default one.
        if (QuoteLibrary.DefaultQuotes.Contains(trimmed) || _custom.Contains(trimmed))
            return "该诗句已存在";

        _custom.Add(trimmed);
        // Clears any disabled entry left over under the same text, so the new quote starts out
        // enabled.
        _disabled.Remove(trimmed);
        Save();
        Serilog.Log.Information("[诗句] 新增自定义诗句：{Text}", trimmed);
        return null;
    }

    /// <summary>删除一条自定义诗句（仅删除自定义部分，顺带清除其启停状态）。</summary>
    public void RemoveCustom(string text)
    {
        // Default quotes are not in _custom, so Remove returns false for them and nothing changes.
        if (_custom.Remove(text))
        {
            _disabled.Remove(text);
            Save();
            Serilog.Log.Information("[诗句] 删除自定义诗句：{Text}", text);
        }
    }

    /// <summary>恢复默认诗句库与刷新间隔：清空自定义诗句与启停状态。</summary>
    public void Reset()
    {
        _custom.Clear();
        _disabled.Clear();
        // Captured before the overwrite so the event fires only on a real change, while Save
        // always runs because the lists were cleared.
        bool intervalChanged = _interval != DefaultIntervalSeconds;
        _interval = DefaultIntervalSeconds;
        Save();

        Serilog.Log.Information("[诗句] 已恢复默认诗句库与刷新间隔");
        if (intervalChanged) RefreshIntervalChanged?.Invoke(this, EventArgs.Empty);
    }

    private void Save()
    {
        _storage.UpdateQuoteSettings(_interval, _custom, _disabled);
    }
}
