/*
 * Attaches to a workspace and gives one browser the other pane's path.
 */
using DalmeTia.App.ViewModels;

namespace DalmeTia.App.Services;

public interface IPaneCoordinator
{
    bool IsDualPane { get; }

    string? GetOtherPanePath(BrowserViewModel source);

    void Attach(WorkspaceViewModel workspace);
}
