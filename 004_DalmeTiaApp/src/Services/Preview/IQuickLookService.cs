/*
 * Open and hide state for a quick-look view; StepRequested carries an integer step.
 */
namespace DalmeTia.App.Services.Preview;

public interface IQuickLookService
{
    bool IsOpen { get; }
    Task ShowAsync(string path);
    void Hide();

    event Action<int>? StepRequested;
}
