/*
 * Asynchronous dialogs: the text prompt and the folder picker return nullable strings, alongside a
 * confirmation and a message display.
 */
namespace DalmeTia.App.Services;

public interface IDialogService
{
    Task<string?> PromptAsync(string title, string message, string? defaultValue = null);
    Task<bool> ConfirmAsync(string title, string message);
    Task ShowMessageAsync(string title, string message);
    Task<string?> SelectFolderAsync(string? initialPath = null);
}
