using CommunityToolkit.Mvvm.ComponentModel;
using DalmeTia.App.Services;
namespace DalmeTia.App.ViewModels;
/// <summary>
/// One row in the quote settings — either a built-in quote or a custom quote the user
/// added. Toggling <see cref="IsEnabled"/> immediately updates the quote service.
/// </summary>
public partial class QuoteSettingVm(IQuoteService quotes, string text, bool isCustom, bool isEnabled) : ObservableObject
{
    private readonly IQuoteService _quotes = quotes;

    public string Text { get; } = text;

    public bool IsCustom { get; } = isCustom;

    [ObservableProperty]
    private bool _isEnabled = isEnabled;

    /// <summary>
    /// The toolkit calls this only on an actual change. The initial value is set on the field, so
    /// construction never calls SetEnabled.
    /// </summary>
    partial void OnIsEnabledChanged(bool value)
    {
        _quotes.SetEnabled(Text, value);
    }
}
