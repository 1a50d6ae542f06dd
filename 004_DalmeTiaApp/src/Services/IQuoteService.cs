/*
 * Declares a rotating quote list: the entries, a random pick that avoids the current text, a
 * bounded refresh interval with a change event, per-quote enabling, adding and removing custom
 * quotes, and a reset.
 */
namespace DalmeTia.App.Services;

public interface IQuoteService
{
    IReadOnlyList<QuoteEntry> GetEntries();
    string GetRandomExcept(string current);

    int RefreshIntervalSeconds { get; }
    public int MinRefreshIntervalSeconds { get; }
    public int MaxRefreshIntervalSeconds { get; }

    event EventHandler? RefreshIntervalChanged;

    void SetRefreshInterval(int seconds);
    void SetEnabled(string text, bool enabled);

    string? TryAddCustom(string text);
    void RemoveCustom(string text);

    void Reset();
}
