/*
 * Draws a thin vertical accent-coloured line across the adorned element to mark an insertion
 * point. MoveTo places the line at an x coordinate in the element's space, and HideIndicator
 * removes it; each requests a redraw only when the visible state actually changes.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace DalmeTia.App.Controls;

internal sealed class TabInsertionAdorner : Adorner {
    private const double IndicatorWidth = 2.0;
    private const double IndicatorOpacity = 0.85;
    /// <summary>
    /// NaN means no line is shown, and OnRender draws nothing while it holds.
    /// </summary>
    private double _x = double.NaN;

    public TabInsertionAdorner(UIElement adornedElement)
        : base(adornedElement) {
        // Input passes through the indicator to the element beneath.
        IsHitTestVisible = false;
    }

    public void MoveTo(double x) {
        // Moves of less than half a pixel are ignored, so sub-pixel pointer jitter does not
        // trigger redraws.
        if (!double.IsNaN(_x) && Math.Abs(_x - x) < 0.5) {
            return;
        }

        _x = x;
        InvalidateVisual();
    }

    public void HideIndicator() {
        if (double.IsNaN(_x)) {
            return;
        }

        _x = double.NaN;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext drawingContext) {
        if (double.IsNaN(_x) || AdornedElement is not FrameworkElement host) {
            return;
        }

        // If the resource is missing or is not a solid brush, nothing is drawn.
        if (host.TryFindResource("AccentFillColorDefaultBrush") is not SolidColorBrush accent) {
            return;
        }

        var brush = new SolidColorBrush(accent.Color);
        brush.Opacity = IndicatorOpacity;
        brush.Freeze();

        var pen = new Pen(brush, IndicatorWidth) {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
        };
        pen.Freeze();

        var top = 4.0;
        // The line is inset 4 DIP at top and bottom; Max keeps bottom at least equal to top when
        // the host is shorter than 8 DIP.
        var bottom = Math.Max(top, host.RenderSize.Height - 4.0);
        drawingContext.DrawLine(pen, new Point(_x, top), new Point(_x, bottom));
    }
}
