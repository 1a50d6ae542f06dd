/*
 * Holds the left and right pane view models and tracks which one is active. In single-pane mode
 * only the left pane can be active. Sessions are restored and captured pane by pane, together with
 * the dual-pane flag.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DalmeTia.App.Services;

namespace DalmeTia.App.ViewModels;

/// <summary>
/// 主窗口的两个窗格：单窗格时只显示并使用左窗格，双窗格时由焦点决定活动窗格。
/// </summary>
public partial class WorkspaceViewModel : ObservableObject
{
    /// <summary>当前接收导航、快捷键与 Quick Look 的窗格，从不为 null。</summary>
    [ObservableProperty]
    private PaneViewModel _activePane;

    [ObservableProperty]
    private bool _isDualPane;

    public WorkspaceViewModel(PaneViewModel leftPane, PaneViewModel rightPane, IPaneCoordinator coordinator)
    {
        LeftPane = leftPane;
        RightPane = rightPane;
        // Assigned through the field, so no change notification fires during construction and
        // ActivePane is already non-null when the coordinator is attached.
        _activePane = leftPane;
        coordinator.Attach(this);
    }

    public PaneViewModel LeftPane { get; }

    public PaneViewModel RightPane { get; }

    /// <summary>恢复上次会话的两个窗格与双窗格状态；没有会话时各开一个默认标签。</summary>
    public async Task RestoreAsync(SessionState? session)
    {
        await LeftPane.RestoreAsync(session?.LeftPane);
        await RightPane.RestoreAsync(session?.RightPane);
        // Set only after both panes are restored. If the flag changes to false,
        // OnIsDualPaneChanged also makes the left pane active.
        IsDualPane = session?.IsDualPane ?? false;
    }

    /// <summary>单窗格时右窗格不可见，因此只有左窗格能成为活动窗格。</summary>
    [RelayCommand]
    private void SetActive(PaneViewModel? pane)
    {
        // Null requests are ignored, and so are requests for the right pane in single-pane mode.
        if (pane is not null && (IsDualPane || ReferenceEquals(pane, LeftPane)))
        {
            ActivePane = pane;
        }
    }

    [RelayCommand]
    private void ToggleDualPane() => IsDualPane = !IsDualPane;

    partial void OnIsDualPaneChanged(bool value)
    {
        if (!value)
        {
            // Turning dual-pane mode off moves activity back to the left pane, so a hidden right
            // pane never stays active.
            ActivePane = LeftPane;
        }
    }

    public SessionState CaptureSession() => new()
    {
        IsDualPane = IsDualPane,
        LeftPane = LeftPane.CaptureSession(),
        RightPane = RightPane.CaptureSession(),
    };
}
