using System.Windows;
using System.Windows.Input;
using Wpf.Ui.Controls;
using DalmeTia.App.ViewModels;
using DalmeTia.Core.Models;

namespace DalmeTia.App.Views;

public partial class BatchWindow : FluentWindow
{
    private readonly BatchViewModel _viewModel;

    public BatchWindow(BatchViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        // A draft rule makes the preview live as soon as the window opens.
        Loaded += (_, _) => _viewModel.EnsureDraftRule();
        Closed += (_, _) => _viewModel.Dispose();
        PreviewKeyDown += OnWindowPreviewKeyDown;
    }

    /// <summary>载入要批量改名的项目（任务栏按钮传入当前选中项或整个文件夹）。</summary>
    public void LoadTargets(IEnumerable<FileSystemItem> items) => _viewModel.LoadTargets(items);

    private void OnWindowPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Escape inside a TextBox is left to the text box. Elsewhere it closes the window.
        if (e.Key == Key.Escape && Keyboard.FocusedElement is not System.Windows.Controls.TextBox)
        {
            e.Handled = true;
            Close();
        }
    }

    /// <summary>Delete removes every selected target, not only the current one.</summary>
    private void TargetList_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Delete && TargetList.SelectedItems.Count > 0)
        {
            e.Handled = true;
            _viewModel.RemoveTargets(TargetList.SelectedItems.Cast<FileSystemItem>().ToList());
        }
    }
}
