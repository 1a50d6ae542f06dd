/*
 * Drives the pane and workspace view models through the harness without opening a folder browser,
 * checking tab reordering, closing, session capture and which pane may be active in single and
 * dual mode.
 */
using DalmeTia.App.Services;
using DalmeTia.App.ViewModels;

namespace DalmeTia.App.Tests;

/// <summary>
/// Panes and the workspace, as far as no folder tab is opened: a tab's browser watches its folder
/// through a WPF DispatcherTimer, which this host can't load.
/// </summary>
public sealed class BrowsingTests : IDisposable
{
    private readonly AppHarness _app = new();

    public void Dispose() => _app.Dispose();

    [Fact]
    public async Task Pane_tabs_reorder_close_and_are_captured_for_the_session()
    {
        var pane = _app.Get<PaneViewModel>();
        foreach (var path in new[] { "/a", "/b", "/c" })
        {
            pane.Tabs.Add(new PaneTabViewModel(path));
        }

        // The target index counts positions before the tab is taken out: moving the first tab to 3
        // puts it last, moving the last to 0 puts it first, and moving index 1 to 2 leaves the
        // order unchanged.
        pane.MoveTab(pane.Tabs[0], 3);
        Assert.Equal(["/b", "/c", "/a"], pane.Tabs.Select(t => t.CurrentPath));
        pane.MoveTab(pane.Tabs[2], 0);
        Assert.Equal(["/a", "/b", "/c"], pane.Tabs.Select(t => t.CurrentPath));
        pane.MoveTab(pane.Tabs[1], 2);
        Assert.Equal(["/a", "/b", "/c"], pane.Tabs.Select(t => t.CurrentPath));

        await pane.CloseTabCommand.ExecuteAsync(pane.Tabs[1]);
        // The captured session lists the remaining tab paths in order.
        Assert.Equal(["/a", "/c"], pane.CaptureSession().TabPaths);

        await pane.CloseTabCommand.ExecuteAsync(pane.Tabs[0]);
        // The pane always keeps one tab: closing the only remaining tab still leaves a single tab.
        await pane.CloseTabCommand.ExecuteAsync(pane.Tabs[0]);
        Assert.Single(pane.Tabs);
    }

    [Fact]
    public void Only_dual_pane_mode_lets_the_right_pane_be_active_and_leaving_it_reactivates_the_left()
    {
        var workspace = _app.Get<WorkspaceViewModel>();
        var coordinator = _app.Get<IPaneCoordinator>();

        // In single-pane mode a request to activate the right pane is ignored.
        workspace.SetActiveCommand.Execute(workspace.RightPane);
        Assert.Same(workspace.LeftPane, workspace.ActivePane);

        workspace.ToggleDualPaneCommand.Execute(null);
        Assert.True(coordinator.IsDualPane);
        workspace.SetActiveCommand.Execute(workspace.RightPane);
        Assert.Same(workspace.RightPane, workspace.ActivePane);

        // Leaving dual-pane mode while the right pane is active moves activity back to the left,
        // and the captured session records single-pane mode.
        workspace.ToggleDualPaneCommand.Execute(null);
        Assert.Same(workspace.LeftPane, workspace.ActivePane);
        Assert.False(workspace.CaptureSession().IsDualPane);
    }
}
