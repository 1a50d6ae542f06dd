/*
 * Attached properties let XAML opt a Window into blur management. Turning ManageBlur on hooks
 * SourceInitialized and Closed, so the window is registered with the IBlurGlassService when its
 * handle is created and unregistered when it closes. The service is looked up from App.Services at
 * each event rather than held.
 */
using System.Windows;

namespace DalmeTia.App.Services.Blur;

/// <summary>窗口的磨砂附加属性。</summary>
public static class WindowBlur
{
    public static readonly DependencyProperty ManageBlurProperty =
        DependencyProperty.RegisterAttached(
            "ManageBlur",
            typeof(bool),
            typeof(WindowBlur),
            new PropertyMetadata(false, OnManageBlurChanged));

    public static readonly DependencyProperty ManageSurfaceProperty =
        DependencyProperty.RegisterAttached(
            "ManageSurface",
            typeof(bool),
            typeof(WindowBlur),
            new PropertyMetadata(true));

    public static void SetManageBlur(Window element, bool value) => element.SetValue(ManageBlurProperty, value);

    public static bool GetManageBlur(Window element) => (bool)element.GetValue(ManageBlurProperty);

    public static void SetManageSurface(Window element, bool value) => element.SetValue(ManageSurfaceProperty, value);

    public static bool GetManageSurface(Window element) => (bool)element.GetValue(ManageSurfaceProperty);

    private static void OnManageBlurChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Window w)
        {
            return;
        }

        // WPF runs this callback only when the value actually changes, so setting true twice does
        // not add the handlers twice.
        if ((bool)e.NewValue)
        {
            w.SourceInitialized += OnSourceInitialized;
            w.Closed += OnClosed;

            // A window that is already loaded has passed SourceInitialized, so it is registered
            // here instead.
            if (w.IsLoaded)
            {
                Resolve()?.Register(w);
            }
        }
        else
        {
            w.SourceInitialized -= OnSourceInitialized;
            w.Closed -= OnClosed;
        }
    }

    private static void OnSourceInitialized(object? sender, EventArgs e)
    {
        if (sender is Window w)
        {
            Resolve()?.Register(w);
        }
    }

    private static void OnClosed(object? sender, EventArgs e)
    {
        if (sender is Window w)
        {
            Resolve()?.Unregister(w);
        }
    }

    /// <summary>
    /// Any exception from the lookup yields null, and callers then skip registration or
    /// unregistration without error.
    /// </summary>
    private static IBlurGlassService? Resolve()
    {
        try
        {
            return App.Services.GetService(typeof(IBlurGlassService)) as IBlurGlassService;
        }
        catch
        {
            return null;
        }
    }
}
