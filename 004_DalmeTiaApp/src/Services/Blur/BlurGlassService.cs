/*
 * Keeps every registered window's backdrop in step with the stored blur mode, tint strength and
 * theme. The constructor wires both the storage change event and the theme change event to Apply.
 * Apply recomputes EffectiveEngine, reapplies each registered FluentWindow, then raises
 * StateChanged. For each window, ApplyToWindow sets the native backdrop, the window background and
 * the composition background. Windows that opt in through WindowBlur.GetManageSurface also get up
 * to three Border overlays on their root panel. The overlays are created once per window and kept
 * in three window-keyed dictionaries. Detecting the external tool enumerates processes, so the
 * result is cached for five seconds.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using DalmeTia.App.Services.Background;
using DalmeTia.App.Services.Storage;
using DalmeTia.Infrastructure.Native;
using NativeBackdrop = DalmeTia.Infrastructure.Native.BlurGlassBackdrop;
using Serilog;
using Wpf.Ui.Controls;

namespace DalmeTia.App.Services.Blur;

/// <summary>
/// 磨砂玻璃服务实现，三模式：
/// <list type="bullet">
/// <item><term>关闭</term><description>默认不透明画布，不装饰</description></item>
/// <item><term>拟真</term><description>半透明色调 + 噪点 + 顶光，透明画布</description></item>
/// <item><term>外置</term><description>外部工具（如 DwmBlurGlass）提供玻璃；应用画布全透明，不叠加装饰</description></item>
/// </list>
/// </summary>
public sealed class BlurGlassService : IBlurGlassService
{
    /// <summary>
    /// Storage holds the mode and the strength, so every read of Engine and TintStrength goes back
    /// to it.
    /// </summary>
    private readonly IStorageManager _storage;
    private readonly IParticleBackgroundService _backgroundService;
    /// <summary>
    /// Apply walks only this set, so a window that was never registered, or is not a FluentWindow,
    /// is never restyled.
    /// </summary>
    private readonly HashSet<FluentWindow> _windows = new();
    /// <summary>
    /// Each overlay dictionary holds at most one Border per window. ApplySurface reuses the
    /// existing Border on later calls instead of adding another to the panel.
    /// </summary>
    private readonly Dictionary<Window, Border> _tints = new();
    private readonly Dictionary<Window, Border> _noiseLayers = new();
    private readonly Dictionary<Window, Border> _highlights = new();

    public BlurGlassService(IStorageManager storage, IParticleBackgroundService backgroundService)
    {
        _storage = storage;
        _backgroundService = backgroundService;
        // Changes to mode, strength and theme all go through Apply, so each one repaints every
        // registered window.
        _storage.BlurGlassChanged += Apply;
        _backgroundService.ThemeChanged += Apply;
        // Set here so that BackgroundAlpha and the first Register call have a mode before any
        // change event fires.
        EffectiveEngine = ResolveEffective();
    }

    /// <summary>
    /// Reads the stored choice, not EffectiveEngine.
    /// </summary>
    public bool IsEnabled => Engine is BlurEngine.Imitation or BlurEngine.External;
    public BlurEngine Engine => _storage.BlurEngine;
    public int TintStrength => _storage.BlurTintStrength;
    public BlurEngine EffectiveEngine { get; private set; }
    public event Action? StateChanged;

    // 外置探测缓存（探测为枚举进程，UI 刷新时避免重复枚举）
    private (DateTime Utc, bool Value)? _externalProbe;
    /// <summary>
    /// For example, a read at 0 s runs the probe, a read at 3 s returns the cached value, and a
    /// read at 6 s probes again.
    /// </summary>
    public bool IsExternalAvailable
    {
        get
        {
            var now = DateTime.UtcNow;
            if (_externalProbe is { } cached && (now - cached.Utc).TotalSeconds < 5)
                return cached.Value;
            var value = DetectExternalTool();
            _externalProbe = (now, value);
            return value;
        }
    }

    /// <summary>外置模式：窗口背景需完全透明，让外部工具（如 DwmBlurGlass）的玻璃衬底透出；非此模式为不透明。</summary>
    public byte BackgroundAlpha => IsEnabled && EffectiveEngine == BlurEngine.External ? (byte)0 : (byte)255;

    /// <summary>
    /// The window is styled at once with the current state. Registering it a second time leaves the
    /// set unchanged but reapplies the style, reusing the same overlays.
    /// </summary>
    public void Register(Window window)
    {
        if (window is FluentWindow fluent)
        {
            _windows.Add(fluent);
            ApplyToWindow(window);
        }
    }

    public void Unregister(Window window)
    {
        if (window is FluentWindow fluent) _windows.Remove(fluent);
        _tints.Remove(window);
        _noiseLayers.Remove(window);
        _highlights.Remove(window);
    }

    /// <summary>
    /// Only persists the choice. The repaint comes through the BlurGlassChanged subscription, not
    /// from this call.
    /// </summary>
    public void SetEngine(BlurEngine engine)
    {
        _storage.SetBlurEngine(engine);
    }

    public void SetStrength(int strength)
    {
        _storage.SetBlurTintStrength(strength);
    }

    /// <summary>
    /// EffectiveEngine must be updated first because ApplyToWindow reads it. StateChanged fires
    /// last, so listeners see the new state.
    /// </summary>
    private void Apply()
    {
        EffectiveEngine = ResolveEffective();
        foreach (var window in _windows) ApplyToWindow(window);
        Log.Information("[磨砂] 模式 = {Engine}，生效 = {Effective}，浓度 = {Strength}，受管窗口 {Count}",
            Engine, EffectiveEngine, TintStrength, _windows.Count);
        StateChanged?.Invoke();
    }

    /// <summary>
    /// Any engine value other than Imitation or External falls back to None.
    /// </summary>
    private BlurEngine ResolveEffective()
    {
        return Engine switch
        {
            BlurEngine.Imitation => BlurEngine.Imitation,
            BlurEngine.External => BlurEngine.External,
            _ => BlurEngine.None
        };
    }

    private void ApplyToWindow(Window window)
    {
        var mode = EffectiveEngine;
        var isExternal = mode == BlurEngine.External;
        var isImitation = mode == BlurEngine.Imitation;

        // 外置模式额外开启 Backdrop：标题栏亦透出外部玻璃
        if (window is FluentWindow fluentWindow) NativeBackdrop.SetBackdrop(fluentWindow, isExternal);

        // In both blur modes the window's own background is cleared. In None mode it is rebound to
        // the theme resource, so it follows later theme switches.
        if (isImitation || isExternal)
        {
            // 拟真：由效果层绘制磨砂，应用自身画布透明；
            // 外置：由外部工具（如 DwmBlurGlass）绘制玻璃与磨砂，应用自身画布也全部透明
            window.Background = System.Windows.Media.Brushes.Transparent;
        }
        else
        {
            // 关闭：恢复不透明画布（跟随主题的应用背景）
            window.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "ApplicationBackgroundBrush");
        }

        // Only External mode clears the composition background. Imitation keeps it white, because
        // its overlays paint the frosted look.
        SetCompositionTransparent(window, isExternal);
        // Overlays are touched only for windows that opt in to managed surfaces.
        if (WindowBlur.GetManageSurface(window)) ApplySurface(window, mode);
    }

    private void ApplySurface(Window window, BlurEngine mode)
    {
        // If the content is not a Panel, no overlays are made and the panel background is left as
        // it was.
        if (window.Content is not Panel host) return;

        // 覆盖层（Border）叠加到内容面板：色调在最底层，噪点与顶光在最上层，不改动原布局
        var tint = _tints.GetValueOrDefault(window) ?? new Border { IsHitTestVisible = false, Visibility = Visibility.Collapsed };
        // The tint is inserted at index 0 so it draws beneath the existing content. The noise and
        // highlight layers are appended later, so they draw above it.
        if (!_tints.ContainsKey(window))
        {
            // 跨越 Grid 的全部行列（至少为 1，非 Grid 时覆盖全页）
            Grid.SetRowSpan(tint, Math.Max(1, (host as Grid)?.RowDefinitions.Count ?? 1));
            // A Grid with 3 rows and no column definitions gives RowSpan 3 and ColumnSpan max(1,
            // 0) = 1. A non-Grid panel gets 1 and 1.
            Grid.SetColumnSpan(tint, Math.Max(1, (host as Grid)?.ColumnDefinitions.Count ?? 1));
            host.Children.Insert(0, tint);
            _tints[window] = tint;
        }

        var noise = _noiseLayers.GetValueOrDefault(window) ?? new Border { IsHitTestVisible = false, Visibility = Visibility.Collapsed };
        if (!_noiseLayers.ContainsKey(window))
        {
            // The noise brush is assigned only once, when the layer is created. Later calls change
            // only its opacity.
            noise.Background = BlurSurface.NoiseBrush;
            Grid.SetRowSpan(noise, Math.Max(1, (host as Grid)?.RowDefinitions.Count ?? 1));
            Grid.SetColumnSpan(noise, Math.Max(1, (host as Grid)?.ColumnDefinitions.Count ?? 1));
            host.Children.Add(noise);
            _noiseLayers[window] = noise;
        }

        var highlight = _highlights.GetValueOrDefault(window) ?? new Border { IsHitTestVisible = false, Visibility = Visibility.Collapsed };
        if (!_highlights.ContainsKey(window))
        {
            Grid.SetRowSpan(highlight, Math.Max(1, (host as Grid)?.RowDefinitions.Count ?? 1));
            Grid.SetColumnSpan(highlight, Math.Max(1, (host as Grid)?.ColumnDefinitions.Count ?? 1));
            // The highlight is added after the noise layer, so it is the topmost child.
            host.Children.Add(highlight);
            _highlights[window] = highlight;
        }

        // The overlays are still created in None mode, then hidden. This keeps the children in a
        // fixed order for later switches.
        if (mode == BlurEngine.None)
        {
            tint.Visibility = Visibility.Collapsed;
            noise.Visibility = Visibility.Collapsed;
            highlight.Visibility = Visibility.Collapsed;
            // 还原内容面板为主题画布
            host.SetResourceReference(Panel.BackgroundProperty, "ApplicationBackgroundBrush");
            return;
        }

        // Both remaining modes need a see-through panel, either for the overlays or for the
        // external glass.
        host.Background = System.Windows.Media.Brushes.Transparent;

        if (mode == BlurEngine.External)
        {
            // 外置模式：玻璃由外部工具（如 DwmBlurGlass）提供，应用自身不叠加任何覆盖层。
            tint.Visibility = Visibility.Collapsed;
            noise.Visibility = Visibility.Collapsed;
            highlight.Visibility = Visibility.Collapsed;
            return;
        }

        // 拟真：叠加低透明度色调 + 噪点 + 顶光
        var color = ThemeColor();
        // The tint and highlight are rebuilt on every Apply from the current theme color and
        // strength, so a theme switch recolors them.
        var strength = TintStrength;
        tint.Background = BlurSurface.CreateImitationTint(color, strength);
        tint.Visibility = Visibility.Visible;
        noise.Visibility = Visibility.Visible;
        // Noise opacity depends on strength alone, not on the theme color.
        noise.Opacity = BlurSurface.NoiseOpacityFor(strength);
        highlight.Background = BlurSurface.CreateTopHighlight(color, strength);
        highlight.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// A background that is missing or not a SolidColorBrush (for example, a gradient) falls back
    /// to a fixed dark gray.
    /// </summary>
    private static System.Windows.Media.Color ThemeColor()
    {
        // 随 Light/Dark 主题取当前内容画布色
        if (System.Windows.Application.Current?.TryFindResource("ApplicationBackgroundBrush") is System.Windows.Media.SolidColorBrush sb)
            return sb.Color;
        return System.Windows.Media.Color.FromRgb(32, 32, 32);
    }

    private static void SetCompositionTransparent(Window window, bool transparent)
    {
        // A window with no HwndSource or no composition target is skipped without error.
        var source = System.Windows.Interop.HwndSource.FromHwnd(new System.Windows.Interop.WindowInteropHelper(window).Handle);
        if (source?.CompositionTarget is not null)
        {
            source.CompositionTarget.BackgroundColor = transparent
                ? System.Windows.Media.Colors.Transparent
                : System.Windows.Media.Colors.White;
        }
    }

    /// <summary>
    /// Any exception during process enumeration is reported as "not available".
    /// </summary>
    private static bool DetectExternalTool()
    {
        try
        {
            return Process.GetProcessesByName("DWMBlurGlass").Length > 0;
        }
        catch
        {
            return false;
        }
    }
}
