using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DalmeTia.App.Views;

public partial class QuickLookWindow : Window
{
    public QuickLookWindow()
    {
        InitializeComponent();
        // Force a brush reference that's resolved against this window's resource dictionary at
        // template-apply time. The default Window.Foreground is a literal SolidColorBrush, which
        // does not resolve theme DynamicResource references — so we set it explicitly here.
        TitleText.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");
        DragBar.MouseLeftButtonDown += OnDragBarMouseDown;
        PreviewKeyDown += OnPreviewKeyDown;
    }

    /// <summary>Replaces the preview shown in this window.</summary>
    public void Present(string title, FrameworkElement preview)
    {
        // Passing the preview already shown is a no-op, so it is not disposed and then re-shown.
        DetachPreview(preview);
        TitleText.Text = title;
        PreviewHost.Content = preview;
    }

    /// <summary>Clears the preview without closing the window.</summary>
    public void ClearPreview()
    {
        DetachPreview(null);
        TitleText.Text = string.Empty;
    }

    /// <summary>
    /// Disposes the previous preview, if it is disposable, before swapping in a new one so
    /// that its resources are released.
    /// </summary>
    private void DetachPreview(FrameworkElement? next)
    {
        // The same instance stays attached and undisposed.
        if (ReferenceEquals(PreviewHost.Content, next)) return;
        if (PreviewHost.Content is IDisposable old)
        {
            old.Dispose();
        }
        // Content is cleared even when the old preview is not disposable.
        PreviewHost.Content = null;
    }

    private void OnDragBarMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            // DragMove throws unless the left button is down, hence the check.
            DragMove();
        }
    }

    /// <summary>Raised when the user presses the Left or Right arrow key to step within the peek group.</summary>
    public event Action<int>? StepRequested;

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Space closes the window as well as Escape.
        if (e.Key == Key.Escape || e.Key == Key.Space)
        {
            Close();
            e.Handled = true;
        }
        else if (e.Key == Key.Left)
        {
            // -1 steps back and +1 steps forward. With no subscriber the key is still consumed.
            StepRequested?.Invoke(-1);
            e.Handled = true;
        }
        else if (e.Key == Key.Right)
        {
            StepRequested?.Invoke(1);
            e.Handled = true;
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void ResizeThumb_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
    {
        var newWidth = Width + e.HorizontalChange;
        var newHeight = Height + e.VerticalChange;
        // Each axis is applied on its own, so dragging below MinWidth keeps the width but still
        // lets the height change.
        if (newWidth >= MinWidth) Width = newWidth;
        if (newHeight >= MinHeight) Height = newHeight;
    }
}
