/*
 * Exposes the active tab of the workspace's active pane as the current path. It navigates that tab
 * after checking, in order, cancellation, a blank path, a missing tab and a missing directory.
 */
using DalmeTia.App.ViewModels;
using DalmeTia.Core.Abstractions.Navigation;

namespace DalmeTia.App.Services.Navigation;

/// <summary>对接主程序内部 WorkspaceViewModel 的实现。</summary>
public sealed class NavigationController : INavigationController
{
    private readonly WorkspaceViewModel _workspace;

    public NavigationController(WorkspaceViewModel workspace)
    {
        _workspace = workspace;
    }

    /// <summary>
    /// Null when the active pane has no active tab.
    /// </summary>
    public string? CurrentPath => _workspace.ActivePane.ActiveTab?.CurrentPath;

    public async Task NavigateAsync(string path, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("导航路径不能为空。", nameof(path));

        var tab = _workspace.ActivePane.ActiveTab
                  ?? throw new InvalidOperationException("当前没有活动标签，无法导航。");

        if (!Directory.Exists(path))
            throw new DirectoryNotFoundException($"路径不存在或不可访问：{path}");

        // The token is checked only before this call; it is not passed on to the tab.
        await tab.InitializeAtAsync(path);
    }
}
