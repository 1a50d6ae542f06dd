/*
 * Shows one bitmap that can be zoomed with the wheel, dragged to pan while zoomed, and reset with
 * a double-click. The image carries a scale followed by a translate transform around its centre,
 * and the mouse handlers only change these two transforms. Dispose detaches the handlers and
 * releases the image.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DalmeTia.App.Controls;

/// <summary>图片缩放/平移查看器：滚轮缩放、双击复位、拖拽平移。</summary>
public sealed class ZoomableImageViewer : Grid, IDisposable {
    private const double MinScale = 1.0;
    private const double MaxScale = 8.0;
    private const double WheelFactor = 1.2;

    private readonly System.Windows.Controls.Image _image;
    private readonly ScaleTransform _scale = new();
    private readonly TranslateTransform _translate = new();
    private Point _dragStart;
    private double _startTranslateX;
    private double _startTranslateY;

    public ZoomableImageViewer(BitmapSource source) {
        // A transparent rather than absent background lets the grid receive mouse events over
        // empty areas, not only over the image.
        Background = Brushes.Transparent;

        var group = new TransformGroup();
        group.Children.Add(_scale);
        group.Children.Add(_translate);

        // DownOnly shrinks large images to fit but never enlarges small ones; scale 1 is this
        // fitted size.
        _image = new System.Windows.Controls.Image {
            Source = source,
            Stretch = Stretch.Uniform,
            StretchDirection = StretchDirection.DownOnly,
            Margin = new Thickness(12),
            RenderTransform = group,
            RenderTransformOrigin = new Point(0.5, 0.5),
        };

        Children.Add(_image);

        MouseWheel += OnMouseWheel;
        MouseLeftButtonDown += OnMouseLeftButtonDown;
        MouseMove += OnMouseMove;
        MouseLeftButtonUp += OnMouseLeftButtonUp;
    }

    private void OnMouseWheel(object sender, MouseWheelEventArgs e) {
        // Each notch multiplies or divides the scale by 1.2, clamped to 1–8. For example, 1 → 1.2
        // → 1.44, and the twelfth notch (1.2^12 ≈ 8.9) is clamped to 8.
        double factor = e.Delta > 0 ? WheelFactor : 1 / WheelFactor;
        double next = Math.Clamp(_scale.ScaleX * factor, MinScale, MaxScale);
        _scale.ScaleX = next;
        _scale.ScaleY = next;
        // Back at the minimum scale, the pan is cleared so the image recentres.
        if (next <= MinScale) {
            _translate.X = 0;
            _translate.Y = 0;
        }
    }

    private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
        if (e.ClickCount == 2) {
            Reset();
            return;
        }
        // Dragging starts only when zoomed in. Mouse capture keeps move and up events arriving
        // even if the pointer leaves the control.
        if (_scale.ScaleX > MinScale) {
            _dragStart = e.GetPosition(this);
            _startTranslateX = _translate.X;
            _startTranslateY = _translate.Y;
            Cursor = Cursors.SizeAll;
            CaptureMouse();
        }
    }

    private void OnMouseMove(object sender, MouseEventArgs e) {
        if (IsMouseCaptured) {
            Point p = e.GetPosition(this);
            // Translation follows scaling in the group, so the offset is in screen units and
            // tracks the mouse delta one to one.
            _translate.X = _startTranslateX + (p.X - _dragStart.X);
            _translate.Y = _startTranslateY + (p.Y - _dragStart.Y);
        }
    }

    private void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
        if (IsMouseCaptured) {
            ReleaseMouseCapture();
            Cursor = Cursors.Arrow;
        }
    }

    private void Reset() {
        _scale.ScaleX = MinScale;
        _scale.ScaleY = MinScale;
        _translate.X = 0;
        _translate.Y = 0;
    }

    public void Dispose() {
        MouseWheel -= OnMouseWheel;
        MouseLeftButtonDown -= OnMouseLeftButtonDown;
        MouseMove -= OnMouseMove;
        MouseLeftButtonUp -= OnMouseLeftButtonUp;
        _image.Source = null;
        Children.Clear();
    }
}
