/*
 * Plays a one-shot particle animation over a control. BeginDissolve renders the given text with
 * SkiaSharp into an offscreen image, samples its opaque pixels into at most 650 particles centred
 * on the control, and starts a 16 ms dispatcher timer. Each tick advances the physics by elapsed
 * Stopwatch time and redraws every particle into a Skia surface that writes straight into a
 * WriteableBitmap's back buffer; OnRender then shows that bitmap. When no particle is alive,
 * Finish hides the layer, frees the surface and paint, and raises DissolveCompleted. DPI scales
 * convert between device pixels and the control's DIP coordinates.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SkiaSharp;

// 用途：粉碎按钮文字消散层。在粉碎按钮上方叠加一层，用 SkiaSharp 采样
//   按钮文字纹理并生成粒子，粒子受“向右上方持续风力 + 乱流 + 随机崩散”驱动，
//   并随寿命衰减成透明，实现文字飘散。粒子数量有上限，保证性能。
namespace DalmeTia.App.Controls;

/// <summary>文字粉碎消散画布。</summary>
public sealed class TextDissolveLayer : FrameworkElement {
    /// <summary>
    /// X and Y are DIPs relative to this control, and velocities are DIPs per second. Delay is the
    /// number of seconds after start before wind and fading apply. Life is measured in seconds from
    /// the end of that delay.
    /// </summary>
    private sealed class DissolveParticle {
        public float X;
        public float Y;
        public double Vx;
        public double Vy;
        public double WindFactor;
        public double Phase;
        public double SwirlFreq;
        public float Size;
        public float InitialAlpha;
        public float Alpha = 1f;
        public double Delay;
        public double Life;
    }

    // 物理参数：风力 + 乱流 + 初速度 + 寿命
    private const double WindAccelX = 6.0;     // 向右的风力加速度
    private const double WindAccelY = -3.5;    // 向上的浮力加速度
    private const double Turbulence = 1.5;
    private const double PositionJitter = 2.1; // 采样起始位置的抖动（去噪声斑点）
    private const double MaxDelay = 0.5;       // 延迟启动上限
    private const double MinLife = 1.8;       // 粒子最短寿命（秒）
    private const double MaxLife = 3.0;       // 粒子最长寿命（秒）
    private const float SampleStepPx = 3.6f;      // 采样步长（像素），取整后使用

    // 粒子数量上限，控制每帧绘制开销
    private const int MaxParticles = 650;

    /// <summary>
    /// The Stopwatch is the time source and the timer only triggers ticks, so uneven tick spacing
    /// does not change the animation speed.
    /// </summary>
    private readonly Stopwatch _clock = new Stopwatch();
    private readonly DispatcherTimer _timer;
    private readonly List<DissolveParticle> _particles = new List<DissolveParticle>();

    private SKPaint _particlePaint;
    private WriteableBitmap _bitmap;
    private SKSurface _surface;
    /// <summary>
    /// Device-pixel size of the current surface, compared in EnsureSurface to decide whether the
    /// surface can be reused.
    /// </summary>
    private int _pixelWidth;
    private int _pixelHeight;
    /// <summary>
    /// Stays 1 until OnLoaded or OnDpiChanged reads the real scale.
    /// </summary>
    private float _dpiX = 1;
    private float _dpiY = 1;
    private bool _animating;
    private double _lastTime;

    /// <summary>是否正在粉碎动画。</summary>
    public bool IsAnimating {
        get { return _animating; }
    }

    /// <summary>动画自然结束（粒子全部消散）时触发。</summary>
    public event EventHandler DissolveCompleted;

    public TextDissolveLayer() {
        // Not hit-testable and not focusable, so the control underneath keeps receiving input. The
        // layer is hidden until a dissolve starts.
        IsHitTestVisible = false;
        Focusable = false;
        Visibility = Visibility.Hidden;
        _timer = new DispatcherTimer(DispatcherPriority.Background) {
            Interval = TimeSpan.FromMilliseconds(16),
        };
        _timer.Tick += OnTimerTick;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    /// <summary>开始粉碎动画。<paramref name="particleColor"/> 为粒子颜色，文字形状由 Skia 按
    /// <paramref name="text"/> 与字号重新渲染后采样。</summary>
    public void BeginDissolve(string text, double fontSizeDip, Color particleColor) {
        // DissolveCompleted is still raised on these early exits, so a caller waiting for it gets
        // a completion even when nothing animates.
        if (ActualWidth <= 0 || ActualHeight <= 0 || string.IsNullOrEmpty(text)) {
            DissolveCompleted?.Invoke(this, EventArgs.Empty);
            return;
        }

        // Restarting mid-run discards the old particles without raising DissolveCompleted for the
        // interrupted run.
        if (_animating) {
            _timer.Stop();
            _clock.Stop();
            _particles.Clear();
        }

        Visibility = Visibility.Visible;
        if (!EnsureSurface()) {
            Visibility = Visibility.Hidden;
            DissolveCompleted?.Invoke(this, EventArgs.Empty);
            return;
        }

        // Finish and OnUnloaded dispose this paint, so it is created again for each run.
        _particlePaint ??= new SKPaint { IsAntialias = true };
        BuildParticles(text, fontSizeDip, particleColor);
        _animating = true;
        // Reset together with the clock so the first tick's dt is the time since the start.
        _lastTime = 0;
        _clock.Restart();
        _timer.Start();
    }

    // 用 Skia 将文字渲染到透明图，按 alpha 阈值、按行顺序（上→下）采样生成粒子；
    // 再按文字包围盒居中定位到当前控件，以消除 WPF 与 Skia 字体度量不一致造成的偏差。
    private void BuildParticles(string text, double fontSizeDip, Color particleColor) {
        _particles.Clear();

        using SKTypeface typeface = SKTypeface.FromFamilyName("Microsoft YaHei UI", new SKFontStyle(SKFontStyleWeight.SemiBold, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright));
        using SKFont font = new SKFont(typeface, (float)(fontSizeDip * _dpiX), 1f, 0f);
        using SKPaint textPaint = new SKPaint { IsAntialias = true, Color = SKColors.White };

        // The font size is DIP size times _dpiX, so sampling happens at device resolution.
        float width = font.MeasureText(text);
        SKFontMetrics metrics = font.Metrics;
        float height = metrics.Descent - metrics.Ascent;
        // A 14-pixel margin on every side keeps antialiased edges and glyph overhang inside the
        // image. Ascent is negative, so a baseline at 14 - Ascent puts the ascent line at y = 14.
        int surfaceWidth = (int)Math.Ceiling(width + 28f);
        int surfaceHeight = (int)Math.Ceiling(height + 28f);

        SKImageInfo info = new SKImageInfo(surfaceWidth, surfaceHeight, SKColorType.Bgra8888, SKAlphaType.Premul);
        byte[] raw;
        using (SKSurface surface = SKSurface.Create(info)) {
            SKCanvas canvas = surface.Canvas;
            float x = 14f;
            float y = 14f - metrics.Ascent;
            canvas.DrawText(text, x, y, SKTextAlign.Left, font, textPaint);
            canvas.Flush();

            using SKImage image = surface.Snapshot();
            using SKPixmap pixmap = image.PeekPixels();
            // The array is pinned so ReadPixels can copy into it through a raw pointer, and the
            // finally block unpins it even if the copy throws.
            raw = new byte[surfaceWidth * surfaceHeight * 4];
            GCHandle handle = GCHandle.Alloc(raw, GCHandleType.Pinned);
            try {
                pixmap.ReadPixels(info, handle.AddrOfPinnedObject(), info.RowBytes, 0, 0);
            } finally {
                handle.Free();
            }

            // 文字本身的实际显示区域（design-pixel），用于把粉尘精确对齐文字实际位置
            int left = surfaceWidth;
            int top = surfaceHeight;
            int right = -1;
            int bottom = -1;
            // Finds the bounding box of pixels whose alpha exceeds 40 of 255. The box starts
            // inverted, so the first hit sets all four edges.
            for (int py = 0; py < surfaceHeight; py++) {
                for (int px = 0; px < surfaceWidth; px++) {
                    if (AlphaAt(px, py) > 40) {
                        if (px < left) left = px;
                        if (px > right) right = px;
                        if (py < top) top = py;
                        if (py > bottom) bottom = py;
                    }
                }
            }
            // When no pixel passes the threshold, no particles are built, so the first timer tick
            // finds none alive and finishes at once.
            if (bottom < 0) {
                return;
            }
            // The box is converted to DIPs and centred in the control. For example, a 120 DIP wide
            // control with a 60 DIP text box gives ox = 30, so the leftmost sampled pixel lands
            // near x = 30 before jitter.
            float textW = (right - left + 1) / _dpiX;
            float textH = (bottom - top + 1) / _dpiY;

            // 文字实际区域在本控件中居中（消除 WPF/Skia 度量差异带来的偏移）
            float ox = (float)((ActualWidth - textW) / 2.0);
            float oy = (float)((ActualHeight - textH) / 2.0);

            SKColor color = new SKColor(particleColor.R, particleColor.G, particleColor.B);
            // A step of 3.6 rounds to 4, so every fourth pixel is sampled in each direction,
            // scanning rows from top to bottom. Once 650 particles exist, the inner break and the
            // outer check stop the scan, and lower rows get no particles.
            int step = (int)Math.Max(1, Math.Round(SampleStepPx));
            for (int sy = top; sy <= bottom; sy += step) {
                for (int sx = left; sx <= right; sx += step) {
                    if (AlphaAt(sx, sy) <= 40) {
                        continue;
                    }
                    if (_particles.Count >= MaxParticles) {
                        break;
                    }

                    var particle = new DissolveParticle();
                    // The pixel offset from the box corner is divided by the DPI scale to give
                    // DIPs. Jitter of up to ±2.1 DIP breaks up the regular sampling grid.
                    particle.X = ox + (sx - left) / _dpiX + Random(-PositionJitter, PositionJitter);
                    particle.Y = oy + (sy - top) / _dpiY + Random(-PositionJitter, PositionJitter);
                    particle.Vx = Random(0.4, MinLife);
                    // A negative Vy moves the particle upward because WPF's y axis points down.
                    particle.Vy = Random(-1.8, -0.3);
                    // 权重同时缩放初速度与风力响应，使粒子快慢分散
                    double weight = Random(0.75, 1.3);
                    particle.Vx *= weight;
                    particle.Vy *= weight;
                    particle.WindFactor = weight;
                    particle.Phase = Random(0, Math.PI * 2);
                    particle.SwirlFreq = Random(0.9, 2.0);
                    particle.Size = Random(0.5, 1.2);
                    particle.InitialAlpha = Random(0.65, 1.0);
                    // 随机延迟启动，上限为 MaxDelay
                    particle.Delay = MaxDelay * Math.Pow(System.Random.Shared.NextDouble(), 0.7);
                    particle.Life = Random(MinLife, MaxLife);
                    _particles.Add(particle);
                }
                if (_particles.Count >= MaxParticles) {
                    break;
                }
            }

            // Only the RGB channels matter here; RenderFrame overwrites the alpha for each
            // particle.
            _particlePaint.Color = color;

            // Premultiplied BGRA uses 4 bytes per pixel, so byte 3 of each pixel is alpha; rows
            // are stepped by RowBytes.
            byte AlphaAt(int px, int py) {
                return raw[py * info.RowBytes + px * 4 + 3];
            }
        }
    }

    private void OnTimerTick(object sender, EventArgs e) {
        if (!_animating) {
            return;
        }

        double now = _clock.Elapsed.TotalSeconds;
        // dt is capped at 0.05 s, so after a 200 ms dispatcher stall the physics advances only 50
        // ms instead of jumping.
        double dt = Math.Min(0.05, now - _lastTime);
        _lastTime = now;

        StepParticles(dt, now);
        // StepParticles may have called Finish, which releases the surface, so no frame is drawn
        // in that case.
        if (!_animating) {
            return;
        }

        RenderFrame();
        InvalidateVisual();
    }

    // 物理推进：风 + 乱流驱动位移；按年龄衰减透明度；无存活粒子时结束动画
    private void StepParticles(double dt, double now) {
        bool anyAlive = false;
        foreach (DissolveParticle particle in _particles) {
            double age = now - particle.Delay;
            // While still delayed, a particle drifts at its initial velocity with no wind, keeps
            // its initial alpha, and counts as alive.
            if (age <= 0) {
                particle.X += (float)(particle.Vx * dt);
                particle.Y += (float)(particle.Vy * dt);
                particle.Alpha = particle.InitialAlpha;
                anyAlive = true;
                continue;
            }

            // Expired particles become invisible but stay in the list until Finish clears it.
            if (age >= particle.Life) {
                particle.Alpha = 0f;
                continue;
            }

            anyAlive = true;
            // 风：恒定向右上推，叠加正弦乱流
            particle.Vx += WindAccelX * particle.WindFactor * dt;
            // Wind is scaled by the particle's weight, so heavier-weighted particles both start
            // faster and accelerate more.
            particle.Vy += WindAccelY * particle.WindFactor * dt;
            // Turbulence is added to the displacement only and never stored in Vx or Vy, so it
            // wobbles the path without building up speed. The y term uses cosine at 0.8× the
            // frequency, so the two axes sway out of step.
            double turbX = Turbulence * Math.Sin(age * particle.SwirlFreq + particle.Phase);
            double turbY = Turbulence * Math.Cos(age * particle.SwirlFreq * 0.8 + particle.Phase);
            particle.X += (float)((particle.Vx + turbX) * dt);
            particle.Y += (float)((particle.Vy + turbY) * dt);

            double lifeT = age / particle.Life;
            // Fade example: at lifeT 0.5, 0.5^1.6 ≈ 0.33, so alpha is about 0.67× the initial
            // value. Fading is slow early, fast late, and reaches zero at the end of life.
            particle.Alpha = (float)(particle.InitialAlpha * (1.0 - Math.Pow(lifeT, 1.6)));
        }

        if (!anyAlive) {
            Finish();
        }
    }

    // 将粉尘粒子渲染到带 DPI 的透明帧图（最后叠加在按钮上方）；像素源在按控件像素尺寸创建，覆盖整块控件
    private void RenderFrame() {
        if (_surface == null || _bitmap == null) {
            return;
        }

        _bitmap.Lock();
        try {
            SKCanvas canvas = _surface.Canvas;
            // The matrix is reset and scaled by DPI on every frame, so DIP particle coordinates
            // land on device pixels. Clear then makes the whole frame transparent before drawing.
            canvas.ResetMatrix();
            canvas.Scale(_dpiX, _dpiY);
            canvas.Clear();

            foreach (DissolveParticle particle in _particles) {
                if (particle.Alpha <= 0.01) {
                    continue;
                }

                byte alpha = (byte)Math.Clamp(particle.Alpha * 255.0, 0, 255);
                SKPaint paint = _particlePaint;
                // The single shared paint keeps its RGB, and only its alpha is changed per
                // particle.
                paint.Color = paint.Color.WithAlpha(alpha);
                canvas.DrawCircle(particle.X, particle.Y, particle.Size, paint);
            }

            canvas.Flush();
            // The whole bitmap is marked dirty because Clear touched every pixel; Lock and Unlock
            // bracket the writes to the back buffer.
            _bitmap.AddDirtyRect(new Int32Rect(0, 0, _pixelWidth, _pixelHeight));
        } finally {
            _bitmap.Unlock();
        }
    }

    // 结束动画：收起覆盖图、触发完成事件
    private void Finish() {
        _timer.Stop();
        _clock.Stop();
        _animating = false;
        Visibility = Visibility.Hidden;
        // ReleaseSurface drops the bitmap, so the following InvalidateVisual makes OnRender draw
        // nothing.
        ReleaseSurface();
        _particlePaint?.Dispose();
        _particlePaint = null;
        _particles.Clear();
        InvalidateVisual();
        // Raised last, so handlers see the layer already reset and may start a new dissolve.
        DissolveCompleted?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnRender(DrawingContext drawingContext) {
        if (_bitmap != null) {
            // The bitmap's DPI, set in EnsureSurface, makes its DIP size match this rectangle.
            drawingContext.DrawImage(_bitmap, new Rect(0, 0, ActualWidth, ActualHeight));
        }
    }

    private void OnLoaded(object sender, RoutedEventArgs e) {
        DpiScale dpi = VisualTreeHelper.GetDpi(this);
        _dpiX = (float)dpi.DpiScaleX;
        _dpiY = (float)dpi.DpiScaleY;
    }

    /// <summary>
    /// Performs the same teardown as Finish but raises no DissolveCompleted.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e) {
        _timer.Stop();
        _clock.Stop();
        _animating = false;
        Visibility = Visibility.Hidden;
        ReleaseSurface();
        _particlePaint?.Dispose();
        _particlePaint = null;
        _particles.Clear();
    }

    /// <summary>
    /// The surface is rebuilt only during a run; when idle, the next BeginDissolve builds it.
    /// </summary>
    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo) {
        base.OnRenderSizeChanged(sizeInfo);
        if (!_animating) {
            return;
        }
        if (EnsureSurface()) {
            RenderFrame();
            InvalidateVisual();
        }
    }

    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi) {
        base.OnDpiChanged(oldDpi, newDpi);
        // The scales are updated even when idle, so the next run samples and sizes at the new DPI.
        _dpiX = (float)newDpi.DpiScaleX;
        _dpiY = (float)newDpi.DpiScaleY;
        if (!_animating) {
            return;
        }
        if (EnsureSurface()) {
            RenderFrame();
            InvalidateVisual();
        }
    }

    // 创建/按控件像素尺寸重建帧缓冲；Skia 直接写入 WriteableBitmap 背板（带 DPI 支持）
    private bool EnsureSurface() {
        if (ActualWidth <= 0 || ActualHeight <= 0) {
            return false;
        }
        // Example: a 100 × 40 DIP control at scale 1.5 gives a 150 × 60 pixel surface, and a
        // bitmap DPI of 144 maps it back to 100 × 40 DIP.
        int w = Math.Max(1, (int)Math.Round(ActualWidth * _dpiX));
        int h = Math.Max(1, (int)Math.Round(ActualHeight * _dpiY));
        if (w == _pixelWidth && h == _pixelHeight && _bitmap != null && _surface != null) {
            return true;
        }

        ReleaseSurface();
        WriteableBitmap bmp = new WriteableBitmap(w, h, 96 * _dpiX, 96 * _dpiY, PixelFormats.Pbgra32, null);
        SKImageInfo imageInfo = new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Premul);
        // Skia draws directly into the bitmap's back buffer memory. If creation fails, false is
        // returned with the fields already cleared by ReleaseSurface.
        SKSurface surface = SKSurface.Create(imageInfo, bmp.BackBuffer, imageInfo.RowBytes);
        if (surface == null) {
            return false;
        }
        _bitmap = bmp;
        _surface = surface;
        _pixelWidth = w;
        _pixelHeight = h;
        return true;
    }

    /// <summary>
    /// Only the Skia surface is disposed here; the bitmap reference is simply dropped.
    /// </summary>
    private void ReleaseSurface() {
        _surface?.Dispose();
        _surface = null;
        _bitmap = null;
        _pixelWidth = 0;
        _pixelHeight = 0;
    }

    /// <summary>
    /// Returns a uniform value in [min, max) as a float.
    /// </summary>
    private static float Random(double min, double max) {
        return (float)(min + System.Random.Shared.NextDouble() * (max - min));
    }
}
