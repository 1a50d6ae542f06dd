/*
 * Binds the window to a SearchViewModel, starting its async initialization on Loaded and disposing
 * it on Closed. Enter in the search box runs the search, while Enter or a double-click in the
 * result list opens the selected result.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Wpf.Ui.Controls;

using DalmeTia.App.ViewModels;

namespace DalmeTia.App.Views;

public partial class SearchWindow : FluentWindow
{
    private readonly SearchViewModel _viewModel;

    public SearchWindow(SearchViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        Loaded += async (_, _) => await viewModel.InitializeAsync();
        Closed += (_, _) => viewModel.Dispose();
        PreviewKeyDown += OnWindowPreviewKeyDown;
    }

    private void OnWindowPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Escape typed into a TextBox is left alone; pressed anywhere else, it is marked handled
        // and closes the window.
        if (e.Key == Key.Escape && Keyboard.FocusedElement is not System.Windows.Controls.TextBox)
        {
            e.Handled = true;
            Close();
        }
    }

    private void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            _viewModel.RunSearchCommand.Execute(null);
            // Focus is put back on the search box after the search runs.
            SearchBox.Focus();
        }
    }

    private void ResultList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        _viewModel.OpenResultCommand.Execute(_viewModel.SelectedResult);
    }

    private void ResultList_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            _viewModel.OpenResultCommand.Execute(_viewModel.SelectedResult);
        }
    }
}
