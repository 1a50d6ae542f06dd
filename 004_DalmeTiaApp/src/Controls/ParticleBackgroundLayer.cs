/*
 * Wires service events to the particle engine. Every handler from the background and blur-glass
 * services goes through OnUiThread, and then to ApplyKind, ApplyBackground or UpdateAnimation.
 * Size changes resize the engine. Loaded applies the current kind, and Unloaded detaches the frame
 * hook. The _animating flag keeps OnFrame attached to CompositionTarget.Rendering at most once.
 */
using System.Windows;
using System.Windows.Media;
using DalmeTia.App.Services.Background;
using DalmeTia.App.Services.Blur;

namespace DalmeTia.App.Controls;

/// <summary>
/// 主窗口最底层的粒子背景：持有一个 <see cref="ParticleEngine"/>，跟随
/// <see cref="IParticleBackgroundService"/> 的粒子种类、主题与动画开关，随尺寸重建粒子；
/// 动画开启且有粒子时逐帧推进并重绘。全部在 UI 线程上进行。
/// </summary>
public sealed class ParticleBackgroundLayer : FrameworkElement
{
    private readonly ParticleEngine _engine = new();
    private readonly IParticleBackgroundService _background;
    private readonly IBlurGlassService _blurGlass;
    /// <summary>
    /// True exactly while OnFrame is subscribed to the static Rendering event. It prevents a double
    /// subscription and an unmatched unsubscription.
    /// </summary>
    private bool _animating;

    public ParticleBackgroundLayer(IParticleBackgroundService background, IBlurGlassService blurGlass)
    {
        _background = background;
        _blurGlass = blurGlass;
        // Clicks and hover pass through to the content drawn above the background.
        IsHitTestVisible = false;

        // These events may be raised off the UI thread, so each handler is marshalled first.
        _background.KindChanged += kind => OnUiThread(() => ApplyKind(kind));
        _background.ThemeChanged += () => OnUiThread(ApplyBackground);
        _background.AnimationEnabledChanged += () => OnUiThread(UpdateAnimation);
        _blurGlass.StateChanged += () => OnUiThread(ApplyBackground);

        SizeChanged += (_, e) =>
        {
            _engine.Resize((float)e.NewSize.Width, (float)e.NewSize.Height);
            InvalidateVisual();
        };
        // The kind and animation are applied on Loaded because UpdateAnimation requires IsLoaded.
        // The theme brushes are also looked up from this point in the tree.
        Loaded += (_, _) =>
        {
            ApplyKind(_background.CurrentKind);
            UpdateAnimation();
        };
        // CompositionTarget.Rendering is static. Without this line it would keep calling OnFrame,
        // and keep this element reachable, after the element leaves the tree.
        Unloaded += (_, _) => StopAnimation();
    }

    protected override void OnRender(DrawingContext drawingContext) =>
        _engine.Render(drawingContext, (float)ActualWidth, (float)ActualHeight);

    private void OnUiThread(Action action)
    {
        // Runs inline on the dispatcher thread. From any other thread the work is queued
        // asynchronously, without waiting for it.
        if (Dispatcher.CheckAccess())
        {
            action();
        }
        else
        {
            Dispatcher.BeginInvoke(action);
        }
    }

    /// <summary>秋季的渐变取决于种类，所以换种类后要重新设置背景。</summary>
    private void ApplyKind(ParticleKind kind)
    {
        _engine.SetKind(kind);
        ApplyBackground();
        UpdateAnimation();
    }

    /// <summary>底色取主题的应用背景，透明度随磨砂模式；渐变终点向主题色偏一些。</summary>
    private void ApplyBackground()
    {
        // A missing background brush falls back to transparent, and a missing accent brush falls
        // back to the background, which makes the gradient flat.
        var background = (TryFindResource("ApplicationBackgroundBrush") as SolidColorBrush)?.Color ?? Colors.Transparent;
        var accent = (TryFindResource("AccentFillColorDefaultBrush") as SolidColorBrush)?.Color ?? background;
        var alpha = _blurGlass.BackgroundAlpha;
        var top = Color.FromArgb(alpha, background.R, background.G, background.B);
        // Each channel is a 4:1 blend of background and accent. For example, background R 240 and
        // accent R 0 give (960 + 0) / 5 = 192. The largest result is (1020 + 255) / 5 = 255, so
        // the byte cast never overflows.
        var bottom = Color.FromArgb(
            alpha,
            (byte)((background.R * 4 + accent.R) / 5),
            (byte)((background.G * 4 + accent.G) / 5),
            (byte)((background.B * 4 + accent.B) / 5));
        _engine.SetBackground(top, bottom);
        InvalidateVisual();
    }

    private void UpdateAnimation()
    {
        // All three conditions must hold: the element is loaded, animation is enabled, and a kind
        // other than None is chosen.
        var shouldAnimate = IsLoaded && _background.IsAnimationEnabled && _background.CurrentKind != ParticleKind.None;
        // When the layer is already animating and should keep animating, nothing changes.
        if (shouldAnimate && !_animating)
        {
            CompositionTarget.Rendering += OnFrame;
            _animating = true;
        }
        else if (!shouldAnimate)
        {
            StopAnimation();
        }
    }

    private void StopAnimation()
    {
        if (_animating)
        {
            CompositionTarget.Rendering -= OnFrame;
            _animating = false;
        }
    }

    private void OnFrame(object? sender, EventArgs e)
    {
        // Each rendering tick advances the simulation once and then asks for a repaint.
        _engine.StepPhysics();
        InvalidateVisual();
    }
}
