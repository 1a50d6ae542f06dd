using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using DalmeTia.App.ViewModels;

// Several WPF UI element names shadow framework types under SDK-style implicit usings; alias them locally.
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Point = System.Windows.Point;

namespace DalmeTia.App.Views;

public partial class SidebarView : UserControl
{
    public SidebarView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Initialization only runs if the DataContext is already set when Loaded fires.
    /// </summary>
    private async void SidebarView_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is SidebarViewModel vm) await vm.InitializeAsync();
    }

    /// <summary>
    /// Click on blank area inside the sidebar collapses any expanded inline action toolbars
    /// across all groups and items. Clicks that land on a sidebar action button are passed
    /// through so they can trigger their handlers.
    /// </summary>
    private void Root_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // This preview handler runs before the button's Click. Hiding the toolbar first would
        // collapse the button before its handler fires.
        if (IsOverActionButton(e)) return;
        HideAllActions();
    }

    private void Group_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.DataContext is SidebarGroupVm group)
        {
            ShowOnly(group, null);
            e.Handled = true;
        }
    }

    private void Item_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.DataContext is SidebarItemVm item)
        {
            ShowOnly(null, item);
            // Marked handled so the enclosing group's handler does not replace the item's toolbar
            // with the group's.
            e.Handled = true;
        }
    }

    /// <summary>
    /// Keeps at most one inline toolbar visible across all groups and items. Passing two nulls
    /// hides them all.
    /// </summary>
    private void ShowOnly(SidebarGroupVm? group, SidebarItemVm? item)
    {
        if (DataContext is not SidebarViewModel vm) return;
        foreach (var g in vm.Groups)
        {
            g.IsActionsVisible = ReferenceEquals(g, group);
            foreach (var i in g.Items)
            {
                i.IsActionsVisible = ReferenceEquals(i, item);
            }
        }
    }

    private void HideAllActions()
    {
        if (DataContext is not SidebarViewModel vm) return;
        foreach (var g in vm.Groups)
        {
            g.IsActionsVisible = false;
            foreach (var i in g.Items) i.IsActionsVisible = false;
        }
    }

    /// <summary>Walks from the original event source up the visual tree and returns true if any ancestor is the action Button.</summary>
    private static bool IsOverActionButton(RoutedEventArgs e)
    {
        for (DependencyObject? current = e.OriginalSource as DependencyObject;
             current is not null;
             current = VisualTreeHelper.GetParent(current))
        {
            if (current is System.Windows.Controls.Button b && b.Tag is string tag && tag == "Action") return true;
        }
        return false;
    }
}
