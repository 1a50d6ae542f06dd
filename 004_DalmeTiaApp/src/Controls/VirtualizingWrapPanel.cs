/*
 * Lays items out in fixed ItemWidth × ItemHeight cells, filling each row left to right, and
 * creates containers only for rows near the visible area. MeasureOverride derives column and row
 * counts from the viewport width and clamps the tracked offset. It then realizes the visible rows
 * plus one row above and below through RealizeItems, and returns the full content height as its
 * desired size. ArrangeOverride places each container in the cell given by its item index. Offset
 * and viewport come from the nearest ancestor ScrollViewer, whose ScrollChanged events trigger a
 * new measure.
 */
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace DalmeTia.App.Controls;

/// <summary>
/// 顶部对齐的虚拟化 WrapPanel，依赖声明的 ItemWidth / ItemHeight 计算列数与坐标。仅实现照片网格所需的布局与滚动对齐。
/// </summary>
public sealed class VirtualizingWrapPanel : VirtualizingPanel {
    /// <summary>
    /// The defaults are 130 × 150; changing either size re-runs measure.
    /// </summary>
    public static readonly DependencyProperty ItemWidthProperty =
        DependencyProperty.Register(nameof(ItemWidth), typeof(double), typeof(VirtualizingWrapPanel),
            new FrameworkPropertyMetadata(130.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly DependencyProperty ItemHeightProperty =
        DependencyProperty.Register(nameof(ItemHeight), typeof(double), typeof(VirtualizingWrapPanel),
            new FrameworkPropertyMetadata(150.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

    /// <summary>
    /// These results of the last measure are reused by ArrangeOverride.
    /// </summary>
    private Size _extent;
    private Size _viewport;
    private double _verticalOffset;
    private ScrollViewer _scrollViewer;
    private int _rows;
    /// <summary>
    /// Column count from the last measure, never below 1, used by BringIndexIntoView.
    /// </summary>
    private int _columns = 1;

    public VirtualizingWrapPanel() {
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    public double ItemWidth {
        get { return (double)GetValue(ItemWidthProperty); }
        set { SetValue(ItemWidthProperty, value); }
    }

    public double ItemHeight {
        get { return (double)GetValue(ItemHeightProperty); }
        set { SetValue(ItemHeightProperty, value); }
    }

    protected override Size MeasureOverride(Size availableSize) {
        var itemsControl = ItemsControl.GetItemsOwner(this);
        if (itemsControl == null) {
            _extent = new Size(0, 0);
            _viewport = new Size(0, 0);
            return new Size(0, 0);
        }

        double viewportWidth = GetViewportWidth(availableSize);
        double viewportHeight = GetViewportHeight(availableSize);
        _viewport = new Size(viewportWidth, viewportHeight);

        int itemCount = itemsControl.Items.Count;
        // Example: a 530 DIP viewport with ItemWidth 130 gives 4 columns; 10 items then need (10 +
        // 3) / 4 = 3 rows by integer ceiling division.
        _columns = Math.Max(1, (int)Math.Floor(viewportWidth / ItemWidth));
        _rows = itemCount == 0 ? 0 : (itemCount + _columns - 1) / _columns;

        // The extent is at least the viewport height, so the maximum offset below is never
        // negative.
        double extentHeight = Math.Max(_rows * ItemHeight, viewportHeight);
        _extent = new Size(viewportWidth, extentHeight);

        double maxOffset = Math.Max(0, extentHeight - viewportHeight);
        // The offset is clamped before rows are chosen, so a shrunken list does not produce a
        // realized range past its end.
        _verticalOffset = Math.Max(0, Math.Min(_verticalOffset, maxOffset));
        CoerceScrollOffset(maxOffset);

        // Example: offset 300, viewport 400 and ItemHeight 150 give rows 1 through ceil(700 / 150)
        // + 1 = 6, limited to rows - 1. With 4 columns that is indices 4 to 27, capped at count -
        // 1.
        int firstRow = Math.Max(0, (int)Math.Floor(_verticalOffset / ItemHeight) - 1);
        int lastRow = Math.Min(_rows - 1, (int)Math.Ceiling((_verticalOffset + viewportHeight) / ItemHeight) + 1);
        int first = itemCount == 0 ? 0 : firstRow * _columns;
        // With no items, last is -1, which is below first, so RealizeItems only removes children.
        int last = itemCount == 0 ? -1 : Math.Min(itemCount - 1, (lastRow + 1) * _columns - 1);

        RealizeItems(first, last);

        var childSize = new Size(ItemWidth, ItemHeight);
        foreach (UIElement child in InternalChildren) {
            child.Measure(childSize);
        }

        return new Size(viewportWidth, extentHeight);
    }

    protected override Size ArrangeOverride(Size finalSize) {
        if (InternalChildren.Count == 0) {
            return new Size(finalSize.Width, _extent.Height);
        }

        var generator = ItemsControl.GetItemsOwner(this)?.ItemContainerGenerator;
        if (generator == null) {
            return new Size(finalSize.Width, _extent.Height);
        }

        // Columns are recomputed the same way as in measure, falling back to the final width when
        // no viewport width is recorded.
        double width = _viewport.Width > 0 ? _viewport.Width : finalSize.Width;
        int columns = Math.Max(1, (int)Math.Floor(width / ItemWidth));

        foreach (UIElement child in InternalChildren) {
            // Children that are not item containers return -1 and are not placed.
            int index = generator.IndexFromContainer(child);
            if (index < 0) {
                continue;
            }
            int row = index / columns;
            int column = index % columns;
            // Example: index 9 with 4 columns lands in row 2, column 1, at (130, 300).
            child.Arrange(new Rect(column * ItemWidth, row * ItemHeight, ItemWidth, ItemHeight));
        }

        return new Size(width, _extent.Height);
    }

    private double GetViewportWidth(Size availableSize) {
        // Width is taken in order of preference from the ScrollViewer, a finite available width,
        // ActualWidth, and finally ItemWidth.
        if (_scrollViewer != null && _scrollViewer.ViewportWidth > 0) {
            return _scrollViewer.ViewportWidth;
        }
        if (!double.IsInfinity(availableSize.Width) && availableSize.Width > 0) {
            return availableSize.Width;
        }
        if (!double.IsInfinity(ActualWidth) && ActualWidth > 0) {
            return ActualWidth;
        }
        return Math.Max(ItemWidth, 1);
    }

    private double GetViewportHeight(Size availableSize) {
        if (_scrollViewer != null && _scrollViewer.ViewportHeight > 0) {
            return _scrollViewer.ViewportHeight;
        }
        if (!double.IsInfinity(availableSize.Height) && availableSize.Height > 0) {
            return availableSize.Height;
        }
        // With unbounded height and no ScrollViewer, five rows are assumed visible.
        return ItemHeight * 5;
    }

    private void RealizeItems(int firstIndex, int lastIndex) {
        var owner = ItemsControl.GetItemsOwner(this);
        var containerGenerator = owner?.ItemContainerGenerator;
        System.Windows.Controls.Primitives.IItemContainerGenerator generator = containerGenerator;
        if (generator == null) {
            return;
        }

        // Walks backwards so removing child i does not shift children not yet checked.
        // GeneratorPosition(i, 0) names the i-th realized container, which matches child i because
        // children are kept in generator order.
        for (int i = InternalChildren.Count - 1; i >= 0; i--) {
            UIElement child = InternalChildren[i];
            int index = containerGenerator.IndexFromContainer(child);
            if (index < firstIndex || index > lastIndex) {
                generator.Remove(new System.Windows.Controls.Primitives.GeneratorPosition(i, 0), 1);
                RemoveInternalChildRange(i, 1);
            }
        }

        if (lastIndex < firstIndex) {
            return;
        }

        var position = generator.GeneratorPositionFromIndex(firstIndex);
        // An offset of 0 means firstIndex is already realized at child position.Index, so new
        // containers go there. Otherwise the position points at the preceding realized item, and
        // insertion starts after it.
        int childIndex = position.Offset == 0 ? position.Index : position.Index + 1;

        using (generator.StartAt(position, System.Windows.Controls.Primitives.GeneratorDirection.Forward, true)) {
            for (int i = firstIndex; i <= lastIndex; i++) {
                bool newlyRealized;
                // Already realized containers come back with newlyRealized false and are left in
                // place, but childIndex still advances past their slot.
                var item = generator.GenerateNext(out newlyRealized) as UIElement;
                if (item != null && newlyRealized) {
                    if (childIndex >= InternalChildren.Count) {
                        AddInternalChild(item);
                    } else {
                        InsertInternalChild(childIndex, item);
                    }
                    generator.PrepareItemContainer(item);
                }
                childIndex++;
            }
        }
    }

    // 源集合删除、替换或移动已实现的项时，同步移除对应的子元素，使子元素顺序与生成器位置保持一致；
    // 未实现的项没有子元素（ItemUICount 为 0），其位置也不指向子元素
    protected override void OnItemsChanged(object sender, ItemsChangedEventArgs args) {
        if (args.ItemUICount > 0) {
            switch (args.Action) {
                case NotifyCollectionChangedAction.Remove:
                case NotifyCollectionChangedAction.Replace:
                    RemoveInternalChildRange(args.Position.Index, args.ItemUICount);
                    break;
                case NotifyCollectionChangedAction.Move:
                    RemoveInternalChildRange(args.OldPosition.Index, args.ItemUICount);
                    break;
            }
        }
        base.OnItemsChanged(sender, args);
    }

    private void CoerceScrollOffset(double maxOffset) {
        // After items shrink, the ScrollViewer can sit past the new maximum. The scroll correction
        // is posted at Input priority instead of running inside measure, and is re-checked when it
        // runs, with a 0.5 DIP tolerance.
        if (_scrollViewer == null || _scrollViewer.VerticalOffset <= maxOffset + 0.5) {
            return;
        }
        Dispatcher.BeginInvoke(new Action(() => {
            var sv = _scrollViewer;
            if (sv != null && sv.VerticalOffset > maxOffset + 0.5) {
                sv.ScrollToVerticalOffset(maxOffset);
            }
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    private void OnLoaded(object sender, RoutedEventArgs e) {
        _scrollViewer = FindScrollViewer();
        if (_scrollViewer == null) {
            return;
        }

        _verticalOffset = _scrollViewer.VerticalOffset;
        _viewport = new Size(_scrollViewer.ViewportWidth, _scrollViewer.ViewportHeight);
        // Removing before adding keeps a repeated Loaded from subscribing twice.
        _scrollViewer.ScrollChanged -= OnScrollChanged;
        _scrollViewer.ScrollChanged += OnScrollChanged;
        InvalidateMeasure();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e) {
        if (_scrollViewer != null) {
            _scrollViewer.ScrollChanged -= OnScrollChanged;
            _scrollViewer = null;
        }
    }

    private void OnScrollChanged(object sender, ScrollChangedEventArgs e) {
        var sv = sender as ScrollViewer;
        if (sv == null) {
            return;
        }
        _verticalOffset = sv.VerticalOffset;
        _viewport = new Size(sv.ViewportWidth, sv.ViewportHeight);
        // Each scroll re-measures, which realizes newly visible rows and drops distant ones.
        InvalidateMeasure();
    }

    /// <summary>
    /// Returns the nearest ancestor ScrollViewer, or null, in which case the viewport falls back to
    /// the available size.
    /// </summary>
    private ScrollViewer FindScrollViewer() {
        DependencyObject current = VisualTreeHelper.GetParent(this);
        while (current != null) {
            var sv = current as ScrollViewer;
            if (sv != null) {
                return sv;
            }
            current = VisualTreeHelper.GetParent(current);
        }
        return null;
    }

    // 按行号把目标项所在行滚动到视口顶部
    protected override void BringIndexIntoView(int index) {
        base.BringIndexIntoView(index);
        if (_scrollViewer == null) {
            return;
        }
        // Example: index 9 with 4 columns is in row 2, which scrolls to offset 300 when ItemHeight
        // is 150.
        int row = index / Math.Max(1, _columns);
        _scrollViewer.ScrollToVerticalOffset(row * ItemHeight);
    }
}
