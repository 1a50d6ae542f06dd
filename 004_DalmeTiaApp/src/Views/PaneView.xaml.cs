using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using DalmeTia.App.Controls;
using DalmeTia.App.ViewModels;
using Button = System.Windows.Controls.Button;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using DragDrop = System.Windows.DragDrop;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using FrameworkElement = System.Windows.FrameworkElement;
using ListBox = System.Windows.Controls.ListBox;
using Point = System.Windows.Point;
using ScrollChangedEventArgs = System.Windows.Controls.ScrollChangedEventArgs;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;

namespace DalmeTia.App.Views;

/// <summary>
/// Leaf pane view. Hosts a horizontal tab strip. Tabs can be dragged-and-dropped within
/// the strip for reordering.
/// </summary>
public partial class PaneView : UserControl
{
    /// <summary>
    /// Drag state: a press records _dragCandidate, and a move past the system drag threshold
    /// promotes it to _draggingTab for the length of DoDragDrop.
    /// </summary>
    private Point _pressPoint;
    private PaneTabViewModel? _dragCandidate;
    private PaneTabViewModel? _draggingTab;
    private FrameworkElement? _draggingContainer;
    private TabInsertionAdorner? _insertionAdorner;

    public PaneView()
    {
        InitializeComponent();
    }

    private PaneViewModel? Pane => DataContext as PaneViewModel;

    private void PaneView_GotFocus(object sender, RoutedEventArgs e)
    {
        // GotFocus bubbles, so focusing any element inside the pane makes this pane the
        // workspace's active one.
        if (DataContext is PaneViewModel pane && Window.GetWindow(this)?.DataContext is WorkspaceViewModel ws)
        {
            ws.SetActiveCommand.Execute(pane);
        }
    }

    /// <summary>
    /// Private clipboard format, so DragOver and Drop ignore file drags and other foreign data.
    /// </summary>
    private const string TabDragFormat = "DalmeTia.App.TabDrag";

    private void TabStrip_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Cleared first so a press on the close button leaves no stale candidate from an earlier
        // press.
        _dragCandidate = null;

        // Ignore clicks on the row's own × close button — those go straight through to
        // its Click handler and shouldn't kick off a tab drag.
        if (e.OriginalSource is DependencyObject src
            && FindFirstButton(src) is { } hit
            && hit.Tag is string tag && tag == "tab-close")
        {
            return;
        }

        _dragCandidate = FindTabItem(e.OriginalSource as DependencyObject);
        if (_dragCandidate is not null)
        {
            _pressPoint = e.GetPosition(TabStrip);
        }
    }

    private void TabStrip_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (_dragCandidate is null || e.LeftButton != MouseButtonState.Pressed) return;
        var pos = e.GetPosition(TabStrip);
        // Both axes must stay under the system minimum for this to count as a click. With a 4px
        // minimum, a 3px horizontal and 5px vertical move starts a drag.
        if (Math.Abs(pos.X - _pressPoint.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(pos.Y - _pressPoint.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        var tab = _dragCandidate;
        // Cleared before the drag starts, so later move events cannot start a second drag for the
        // same press.
        _dragCandidate = null;
        _draggingTab = tab;
        // Fade the dragged tab's container while dragging so the user sees which tab was picked.
        _draggingContainer = TabStrip.ItemContainerGenerator.ContainerFromItem(tab) as FrameworkElement;
        if (_draggingContainer is not null)
        {
            _draggingContainer.Opacity = 0.55;
        }

        // The data object carries the tab title under a private format so only this strip accepts it.
        try
        {
            // Releases any mouse capture taken on the press before DoDragDrop takes over the
            // mouse.
            Mouse.Capture(null);
            var data = new DataObject(TabDragFormat, tab.TabTitle);
            // Blocks until drop or cancel. DragOver and Drop run during this call and depend on
            // _draggingTab being set already.
            DragDrop.DoDragDrop(TabStrip, data, DragDropEffects.Move);
        }
        finally
        {
            // The finally runs on drop, cancel or exception, so the indicator and the faded
            // opacity never outlive the drag.
            RemoveInsertionAdorner();
            if (_draggingContainer is not null)
            {
                _draggingContainer.Opacity = 1.0;
                _draggingContainer = null;
            }
            _draggingTab = null;
        }
    }

    private void TabStrip_DragOver(object sender, DragEventArgs e)
    {
        // _draggingTab is per view, so tabs dragged from another pane's strip are rejected here.
        if (_draggingTab is null || !e.Data.GetDataPresent(TabDragFormat))
        {
            e.Effects = DragDropEffects.None;
            e.Handled = true;
            return;
        }

        var pos = e.GetPosition(TabStrip);
        var index = GetInsertionIndex(pos);
        ShowInsertionAdorner(index);
        AutoScrollWhileDragging(e.GetPosition(TabStripScrollViewer));

        e.Effects = DragDropEffects.Move;
        e.Handled = true;
    }

    private void TabStrip_DragLeave(object sender, DragEventArgs e)
    {
        // Only hide the indicator when the pointer really left the TabStrip bounds — the
        // DragLeave event also fires when crossing internal element boundaries (e.g. the
        // close-tab Button inside each row), which would flicker the line on every hover.
        var pos = e.GetPosition(TabStrip);
        if (pos.X < 0 || pos.Y < 0
            || pos.X > TabStrip.ActualWidth || pos.Y > TabStrip.ActualHeight)
        {
            _insertionAdorner?.HideIndicator();
        }
    }

    private void TabStrip_Drop(object? sender, DragEventArgs e)
    {
        e.Handled = true;
        // Marked handled before the checks, so rejected drops also stop bubbling.
        if (_draggingTab is null || !e.Data.GetDataPresent(TabDragFormat)) return;

        // The index counts positions in the current order, with the dragged tab still in it.
        var targetIndex = GetInsertionIndex(e.GetPosition(TabStrip));
        RemoveInsertionAdorner();
        Pane?.MoveTab(_draggingTab, targetIndex);
    }

    /// <summary>
    /// Returns the first tab whose midpoint lies right of the pointer, or Count past the last one.
    /// With tabs spanning 0–100 and 100–180, X=120 gives 1 (midpoint 140) and X=150 gives 2.
    /// Containers that have not been generated are skipped.
    /// </summary>
    private int GetInsertionIndex(Point position)
    {
        int count = TabStrip.Items.Count;
        for (int i = 0; i < count; i++)
        {
            var container = TabStrip.ItemContainerGenerator.ContainerFromIndex(i) as FrameworkElement;
            if (container is null) continue;
            var containerPos = container.TranslatePoint(new Point(0, 0), TabStrip);
            if (position.X < containerPos.X + container.ActualWidth / 2) return i;
        }
        return count;
    }

    private void ShowInsertionAdorner(int insertionIndex)
    {
        var layer = AdornerLayer.GetAdornerLayer(TabStrip);
        if (layer is null) return;
        if (_insertionAdorner is null)
        {
            _insertionAdorner = new TabInsertionAdorner(TabStrip);
            layer.Add(_insertionAdorner);
        }
        _insertionAdorner.MoveTo(GetInsertionX(insertionIndex));
    }

    private double GetInsertionX(int insertionIndex)
    {
        int count = TabStrip.Items.Count;
        // An empty strip puts the line at X=0.
        if (count == 0) return 0;
        if (insertionIndex < count)
        {
            if (TabStrip.ItemContainerGenerator.ContainerFromIndex(insertionIndex) is FrameworkElement c)
            {
                return c.TranslatePoint(new Point(0, 0), TabStrip).X;
            }
        }
        // At or past the end — anchor on the right edge of the last container.
        if (TabStrip.ItemContainerGenerator.ContainerFromIndex(count - 1) is FrameworkElement last)
        {
            return last.TranslatePoint(new Point(last.ActualWidth, 0), TabStrip).X;
        }
        // Used when the last container has not been generated.
        return TabStrip.ActualWidth;
    }

    private void RemoveInsertionAdorner()
    {
        if (_insertionAdorner is null) return;
        _insertionAdorner.HideIndicator();
        AdornerLayer.GetAdornerLayer(TabStrip)?.Remove(_insertionAdorner);
        _insertionAdorner = null;
    }

    private void TabStrip_ScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        // Only horizontal changes matter to the custom scrollbar.
        if (e.ExtentWidthChange == 0 && e.ViewportWidthChange == 0 && e.HorizontalChange == 0) return;
        // The 0.5 margin keeps the bar hidden when extent and viewport differ only by layout
        // rounding.
        TabStripScrollBar.Visibility = e.ExtentWidth > e.ViewportWidth + 0.5
            ? Visibility.Visible
            : Visibility.Collapsed;
        // Extent 600 and viewport 400 give Maximum 200, the largest horizontal offset.
        TabStripScrollBar.Maximum = e.ExtentWidth - e.ViewportWidth;
        TabStripScrollBar.ViewportSize = e.ViewportWidth;
        TabStripScrollBar.Value = e.HorizontalOffset;
    }

    private void TabStripScrollBar_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The scrollbar reaches horizontalOffset==Value. The reverse direction (offset -> Value)
        // comes from ScrollChanged above, so the loop is naturally bounded and we don't need a
        // "source" flag — the comparison just keeps the two in sync within a defined tolerance.
        if (Math.Abs(TabStripScrollBar.Value - TabStripScrollViewer.HorizontalOffset) > 0.5)
        {
            TabStripScrollViewer.ScrollToHorizontalOffset(TabStripScrollBar.Value);
        }
    }

    private void TabStrip_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (TabStripScrollViewer.ScrollableWidth <= 0 || e.Delta == 0) return;
        var step = 48.0;
        // One notch (Delta 120) moves 48px. Wheel-up (positive delta) scrolls left.
        double next = TabStripScrollViewer.HorizontalOffset - e.Delta / 120.0 * step;
        TabStripScrollViewer.ScrollToHorizontalOffset(next);
        e.Handled = true;
    }

    private void AutoScrollWhileDragging(Point positionInViewport)
    {
        // Within 24px of either viewport edge, each DragOver event shifts the strip 16px, so
        // scroll speed follows the DragOver rate.
        const double Edge = 24.0;
        const double Step = 16.0;
        var offset = TabStripScrollViewer.HorizontalOffset;
        if (positionInViewport.X < Edge)
        {
            TabStripScrollViewer.ScrollToHorizontalOffset(offset - Step);
        }
        else if (positionInViewport.X > TabStripScrollViewer.ViewportWidth - Edge)
        {
            TabStripScrollViewer.ScrollToHorizontalOffset(offset + Step);
        }
    }

    private PaneTabViewModel? FindTabItem(DependencyObject? source)
    {
        for (var current = source; current is not null; current = GetParent(current))
        {
            // The IsInTabStrip check keeps elements outside the strip that inherit a tab
            // DataContext from starting a drag.
            if (current is FrameworkElement fe && fe.DataContext is PaneTabViewModel vm && IsInTabStrip(fe))
            {
                return vm;
            }
        }
        return null;
    }

    /// <summary>
    /// Walks up from <paramref name="source"/> through visual and logical parents until
    /// the first <see cref="Button"/> ancestor is found, or null if there isn't one.
    /// Used to ignore drag captures on the per-row × close button.
    /// </summary>
    private static Button? FindFirstButton(DependencyObject? source)
    {
        for (var current = source; current is not null; current = GetParent(current))
        {
            if (current is Button btn) return btn;
        }
        return null;
    }

    private bool IsInTabStrip(DependencyObject element)
    {
        for (var current = element; current is not null; current = GetParent(current))
        {
            if (ReferenceEquals(current, TabStrip)) return true;
        }
        return false;
    }

    private static DependencyObject? GetParent(DependencyObject child)
    {
        if (child is null) return null;
        // VisualTreeHelper.GetParent throws for non-visual elements such as a Run, so those use
        // the logical parent.
        return child is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
            ? System.Windows.Media.VisualTreeHelper.GetParent(child)
            : System.Windows.LogicalTreeHelper.GetParent(child);
    }
}
