/*
 * Declares an attached boolean, false by default. Drag-and-drop code sets it on a row through
 * SetIsDropTarget, and item styles can trigger on it to highlight that row.
 */
using System.Windows;

namespace DalmeTia.App.Converters;

/// <summary>拖放时标记鼠标下的目标文件夹行，列表项样式据此高亮。</summary>
public static class DropTargetProperty
{
    public static readonly DependencyProperty IsDropTargetProperty = DependencyProperty.RegisterAttached(
        "IsDropTarget", typeof(bool), typeof(DropTargetProperty), new PropertyMetadata(false));

    public static bool GetIsDropTarget(DependencyObject element) => (bool)element.GetValue(IsDropTargetProperty);

    public static void SetIsDropTarget(DependencyObject element, bool value) => element.SetValue(IsDropTargetProperty, value);
}
