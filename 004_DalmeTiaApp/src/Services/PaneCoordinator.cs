/*
 * Gives a browser tab the current folder of the other pane through the workspace passed to Attach;
 * until Attach runs, it reports single pane and no path.
 */
using DalmeTia.App.ViewModels;

namespace DalmeTia.App.Services;

/// <summary>让一个标签找到另一窗格的当前文件夹（复制/移动到另一窗格）。</summary>
public sealed class PaneCoordinator : IPaneCoordinator
{
    private WorkspaceViewModel? _workspace;

    public bool IsDualPane => _workspace?.IsDualPane ?? false;

    public void Attach(WorkspaceViewModel workspace) => _workspace = workspace;

    /// <summary>单窗格时为 null；否则是不含 <paramref name="source"/> 的那个窗格的活动标签路径。</summary>
    public string? GetOtherPanePath(BrowserViewModel source)
    {
        if (_workspace is null || !IsDualPane)
        {
            return null;
        }

        // A tab not found in the left pane counts as a right-pane tab, so the left pane's active
        // tab is used.
        var other = _workspace.LeftPane.LoadedTabs.Contains(source) ? _workspace.RightPane : _workspace.LeftPane;
        return other.ActiveTab?.CurrentPath;
    }
}
