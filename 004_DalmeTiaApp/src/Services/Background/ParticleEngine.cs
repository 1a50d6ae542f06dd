/*
 * Keeps one animated particle scene for the current kind and draws it each frame into a WPF
 * DrawingContext. SetKind swaps the profile, rebuilds the sprite bitmaps and regenerates the
 * particles; Resize regenerates the particles for a new area; StepPhysics moves everything by one
 * frame; Render paints the background and then the particles of the current kind. Sprites are
 * drawn once with SkiaSharp and copied into frozen WPF bitmaps, and particles store only an index
 * into those arrays, so sprites must exist before particles are built. SetBackground reads the
 * current kind, so it must be called after SetKind for the autumn gradient to appear.
 */
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using WpfPoint = System.Windows.Point;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DalmeTia.App.Services.Background;

/// <summary>
/// 移植自 <c>ParticleEngine.jsx</c>：为当前主题生成并推进粒子系统，并把粒子与流星渲染到给定的
/// WPF <see cref="DrawingContext"/>。
/// </summary>
/// <remarks>
/// <para>数量与物理参数逐条对应网页版 <c>createParticles</c> / <c>stepPhysics</c>。</para>
/// <para>
/// 花瓣与枫叶在网页版里是用 canvas 路径（<c>petalPath</c>、<c>maplePath</c>）实时画出的。这里
/// 改为对每种（尺寸 × 颜色）用 SkiaSharp 预先画好一张小位图精灵，逐粒子只做平移与旋转变换。
/// </para>
/// </remarks>
public sealed class ParticleEngine : IDisposable
{
    /// <summary>
    /// One generator serves every instance and every static helper; all random positions, speeds
    /// and sprite picks come from it.
    /// </summary>
    private static readonly Random Rng = new();
    /// <summary>
    /// Upper bound on the area-based count in BuildParticles: at 1920×1080 the formula gives 230,
    /// which this caps to 190 before each kind applies its own fraction.
    /// </summary>
    private const int MaxParticles = 190;
    /// <summary>
    /// The star count is fixed and does not depend on the window size; meteors are kept separately.
    /// </summary>
    private const int StarCount = 120;
    /// <summary>
    /// Number of pre-faded copies of each star image; level k is drawn at opacity k/23.
    /// </summary>
    private const int StarAlphaLevels = 24;

    /// <summary>
    /// Only the list for the current kind holds particles; BuildParticles clears all five before
    /// refilling.
    /// </summary>
    private readonly List<Star> _stars = new();
    private readonly List<Snow> _snows = new();
    private readonly List<Petal> _petals = new();
    private readonly List<Leaf> _leaves = new();
    private readonly List<Meteor> _meteors = new();

    /// <summary>
    /// Defaults to None, so a first SetKind(None) returns at once and leaves everything empty.
    /// </summary>
    private ParticleKind _kind;
    /// <summary>
    /// Null for Stars and None, because ParticleProfile.For has no entry for them.
    /// </summary>
    private ParticleProfile? _profile;
    private float _width;
    private float _height;

    /// <summary>
    /// Laid out size-major: the sprite for size index i and colour index c sits at i × colourCount
    /// + c.
    /// </summary>
    private BitmapSource[] _shapeSprites = Array.Empty<BitmapSource>();
    /// <summary>
    /// Indexed [tint][alpha level]; Star.Tint selects the first dimension.
    /// </summary>
    private BitmapSource[][] _starSprites = Array.Empty<BitmapSource[]>();

    private Brush _backgroundBrush = Brushes.Transparent;
    /// <summary>
    /// Set only for Autumn when the two colours differ; Render prefers it over the solid brush.
    /// </summary>
    private Brush? _backgroundGradient;

    public void SetBackground(Color background, Color gradientEnd)
    {
        var brush = new SolidColorBrush(background);
        // A frozen brush is immutable, so every Render call can reuse it without WPF change
        // tracking.
        brush.Freeze();
        _backgroundBrush = brush;
        // _kind is read at call time, so calling this before SetKind(Autumn) leaves the gradient
        // off until it is called again.
        if (_kind == ParticleKind.Autumn && background != gradientEnd)
        {
            // An angle of 90 gives a vertical gradient, with background at the top and gradientEnd
            // at the bottom.
            var gradient = new LinearGradientBrush(background, gradientEnd, 90);
            gradient.Freeze();
            _backgroundGradient = gradient;
        }
        else
        {
            _backgroundGradient = null;
        }
    }

    public void SetKind(ParticleKind kind)
    {
        // Asking for the same kind keeps the existing sprites and particle positions instead of
        // reshuffling them.
        if (_kind == kind) return;
        _kind = kind;
        _profile = ParticleProfile.For(kind);
        // The old arrays are dropped first, so a kind that builds no sprites (None) ends up with
        // empty arrays.
        ReleaseSprites();
        if (kind == ParticleKind.Stars)
        {
            var images = StarSpriteFactory.Build();
            // The Skia images are needed only to read their pixels; the finally disposes them even
            // if building a level throws, and the WPF bitmaps keep their own copies.
            try
            {
                _starSprites = new BitmapSource[images.Length][];
                for (var index = 0; index < images.Length; index++)
                {
                    _starSprites[index] = BuildAlphaSprites(images[index], StarAlphaLevels);
                }
            }
            finally
            {
                foreach (var image in images)
                {
                    image.Dispose();
                }
            }
        }
        else if (_profile is not null)
        {
            _shapeSprites = BuildShapeSprites(kind, _profile);
        }

        // Particles are built after the sprites because Star.Tint and the Sprite indices are drawn
        // from the array lengths.
        BuildParticles();
    }

    public void Resize(float width, float height)
    {
        _width = width;
        _height = height;
        // Particles are regenerated, not rescaled, so every resize restarts the scene with fresh
        // positions and a count for the new area.
        BuildParticles();
    }

    public void StepPhysics()
    {
        // Velocities are in pixels per call, so the animation speed follows how often the caller
        // steps; None does nothing.
        switch (_kind)
        {
            case ParticleKind.Stars:
                StepStars();
                break;
            case ParticleKind.Winter:
                StepWinter();
                break;
            case ParticleKind.Spring:
                StepSpring();
                break;
            case ParticleKind.Autumn:
                StepAutumn();
                break;
        }
    }

    public void Render(DrawingContext dc, float width, float height)
    {
        // width and height size only the background; particles are placed against the size last
        // passed to Resize.
        var rect = new Rect(0, 0, width, height);
        if (_backgroundGradient is not null)
        {
            dc.DrawRectangle(_backgroundGradient, null, rect);
        }
        else
        {
            dc.DrawRectangle(_backgroundBrush, null, rect);
        }

        switch (_kind)
        {
            case ParticleKind.Stars:
                RenderStars(dc);
                break;
            case ParticleKind.Winter:
                RenderWinter(dc);
                break;
            case ParticleKind.Spring:
                RenderFalling(dc, _petals, p => p.Sprite, p => p.Rot, p => p.X, p => p.Y);
                break;
            case ParticleKind.Autumn:
                RenderFalling(dc, _leaves, p => p.Sprite, p => p.Rot, p => p.X, p => p.Y);
                break;
        }
    }

    /// <summary>
    /// 对每个（尺寸 × 颜色）预渲染一个形状精灵：春天为花瓣，其余为枫叶。
    /// </summary>
    private static BitmapSource[] BuildShapeSprites(ParticleKind kind, ParticleProfile profile)
    {
        var colorCount = profile.Colors.Length;
        // One slot per size × colour pair: Spring gives 6 × 3 = 18 sprites and Autumn 5 × 5 = 25.
        var sprites = new BitmapSource[profile.Sizes.Length * colorCount];
        var index = 0;
        foreach (var size in profile.Sizes)
        {
            for (var colorIndex = 0; colorIndex < colorCount; colorIndex++)
            {
                // The SKImage is disposed at the end of each iteration, once its pixels have been
                // copied.
                using var image = kind == ParticleKind.Spring
                    ? BuildPetalSprite(size, profile.Colors[colorIndex])
                    : BuildLeafSprite(size, profile.Colors[colorIndex]);
                sprites[index++] = ToBitmapSource(image);
            }
        }

        return sprites;
    }

    /// <summary>
    /// 樱花瓣：网页版 <c>petalPath</c> 那条正弦轮廓（参见 <see cref="ParticleGeometry.BuildPetalPath"/>）。
    /// </summary>
    private static SKImage BuildPetalSprite(float s, SKColor color)
    {
        // The square spans 2.8·s, so its half-width of 1.4·s covers the petal outline, whose
        // farthest point lies about 1.29·s above the centre; for s = 8 the box is ceil(22.4) = 23
        // pixels.
        var box = (int)Math.Ceiling(2.8 * s);
        using var surface = CreateSpriteSurface(box);
        var canvas = surface.Canvas;
        // Paths are built around the origin, so moving the origin to the middle centres the shape
        // in the square.
        canvas.Translate(box / 2f, box / 2f);
        using var path = ParticleGeometry.BuildPetalPath(s);
        using var paint = new SKPaint { IsAntialias = true, Color = color };
        canvas.DrawPath(path, paint);
        return surface.Snapshot();
    }

    /// <summary>
    /// 枫叶：网页版 <c>maplePath</c> 的轮廓（<see cref="ParticleGeometry.BuildMaplePath"/>）外加
    /// 网页版 <c>drawFallingShape</c> 的那条压暗后的中缝。
    /// </summary>
    private static SKImage BuildLeafSprite(float s, SKColor color)
    {
        // The maple outline's radius is at most r × 1 × 1.08 × 1.03 ≈ 1.11·s, inside the 1.3·s
        // half-width of this box.
        var box = (int)Math.Ceiling(2.6 * s);
        using var surface = CreateSpriteSurface(box);
        var canvas = surface.Canvas;
        canvas.Translate(box / 2f, box / 2f);
        using (var path = ParticleGeometry.BuildMaplePath(s))
        using (var paint = new SKPaint { IsAntialias = true, Color = color })
        {
            canvas.DrawPath(path, paint);
        }

        // The vein is drawn over the filled leaf as a 1-pixel stroke.
        using (var vein = ParticleGeometry.BuildMapleVein(s))
        using (var paint = new SKPaint
               {
                   IsAntialias = true,
                   Style = SKPaintStyle.Stroke,
                   StrokeWidth = 1f,
                   Color = Mix(color, SKColors.Black, 0.35),
               })
        {
            canvas.DrawPath(vein, paint);
        }

        return surface.Snapshot();
    }

    private static SKSurface CreateSpriteSurface(int box) =>
        SKSurface.Create(new SKImageInfo(box, box, SKColorType.Bgra8888, SKAlphaType.Premul));

    /// <summary>
    /// Copying into a managed array lets the BitmapSource outlive the Skia bitmap; freezing makes
    /// it read-only so every render can share it.
    /// </summary>
    private static BitmapSource ToBitmapSource(SKImage image)
    {
        using var bitmap = SKBitmap.FromImage(image);
        var info = bitmap.Info; // Bgra8888 / Premul 与 WPF 的 Pbgra32 位序一致
        var rowBytes = bitmap.RowBytes;
        // The length includes any row padding, and the same rowBytes is passed as the stride so
        // the rows line up.
        var length = rowBytes * info.Height;
        var pixels = new byte[length];
        Marshal.Copy(bitmap.GetPixels(), pixels, 0, length);
        var source = BitmapSource.Create(
            info.Width, info.Height, 96, 96, PixelFormats.Pbgra32, null, pixels, rowBytes);
        source.Freeze();
        return source;
    }

    /// <summary>
    /// 把一张星星精灵按 alpha 等级预乘成若干张：渲染时按闪烁算出当前等级直接画现成的位图，
    /// 省掉逐粒子的不透明度合成。
    /// </summary>
    private static BitmapSource[] BuildAlphaSprites(SKImage image, int levels)
    {
        using var bitmap = SKBitmap.FromImage(image);
        var info = bitmap.Info;
        var rowBytes = bitmap.RowBytes;
        var length = rowBytes * info.Height;
        var pixels = new byte[length];
        Marshal.Copy(bitmap.GetPixels(), pixels, 0, length);

        var result = new BitmapSource[levels];
        for (var level = 0; level < levels; level++)
        {
            // factor runs from 0 at level 0 to 1 at the last level; with 24 levels, level 12
            // scales every channel by 12/23 ≈ 0.52.
            var factor = level / (float)(levels - 1);
            var scaled = new byte[length];
            for (var y = 0; y < info.Height; y++)
            {
                var row = y * rowBytes;
                for (var x = 0; x < info.Width; x++)
                {
                    // All four bytes, colour and alpha, are scaled together so the pixels stay
                    // valid premultiplied values; the cast truncates, e.g. 200 × 12/23 → 104.
                    var offset = row + x * 4;
                    scaled[offset] = (byte)(pixels[offset] * factor);
                    scaled[offset + 1] = (byte)(pixels[offset + 1] * factor);
                    scaled[offset + 2] = (byte)(pixels[offset + 2] * factor);
                    scaled[offset + 3] = (byte)(pixels[offset + 3] * factor);
                }
            }

            var source = BitmapSource.Create(
                info.Width, info.Height, 96, 96, PixelFormats.Pbgra32, null, scaled, rowBytes);
            source.Freeze();
            result[level] = source;
        }

        return result;
    }

    private void BuildParticles()
    {
        _stars.Clear();
        _snows.Clear();
        _petals.Clear();
        _leaves.Clear();
        _meteors.Clear();

        // Stars ignore the profile: there are 120 stars at any size, plus two meteors.
        if (_kind == ParticleKind.Stars)
        {
            for (var i = 0; i < StarCount; i++)
            {
                // Size is a half-extent in pixels; RenderStars draws a square twice this wide.
                _stars.Add(new Star
                {
                    X = Random(0, _width),
                    Y = Random(0, _height),
                    Size = Random(3, 8),
                    BaseAlpha = Random(0.35, 0.9),
                    Amp = Random(0.2, 0.35),
                    Phase = Random(0, Math.PI * 2),
                    Speed = Random(0.6, 2.0),
                    Tint = Rng.Next(_starSprites.Length),
                });
            }

            // Both meteors wait 120–420 frames before their first flight; the cast truncates the
            // delay.
            _meteors.Add(new Meteor { Delay = (int)Random(120, 420) });
            _meteors.Add(new Meteor { Delay = (int)Random(120, 420) });
            return;
        }

        // Reached for None, which leaves all lists empty.
        if (_profile is null)
        {
            return;
        }

        // Roughly one particle per 9000 square pixels, clamped to 60–190: 1280×720 gives 102, and
        // 800×600 gives 53, which is raised to 60.
        var count = Math.Min(MaxParticles, Math.Max(60, (int)(_width * _height / 9000f)));

        switch (_kind)
        {
            case ParticleKind.Winter:
                // Snow uses 85 % of the count, spread over the visible area so flakes are on
                // screen from the first frame; a count of 102 gives 86 flakes.
                foreach (var point in PlaceEvenly((int)(count * 0.85), 0, _width, 0, _height))
                {
                    _snows.Add(new Snow
                    {
                        X = point.X,
                        Y = point.Y,
                        R = Random(1.3, 3.2),
                        Vy = Random(0.5, 1.9),
                        Vx = Random(-0.35, 0.35),
                        Sw = Random(0, Math.PI * 2),
                        Ssp = Random(0.02, 0.07),
                    });
                }
                break;

            case ParticleKind.Spring:
                // Start points cover a band from one screen height above the top down to the
                // bottom, so half the petals drift in later; the floor of 50 applies when 0.8 ×
                // count is smaller, e.g. 60 → 48 → 50.
                foreach (var point in PlaceEvenly(Math.Max(50, (int)(count * 0.8)), -20, _width, -_height, _height))
                {
                    _petals.Add(new Petal
                    {
                        X = point.X,
                        Y = point.Y,
                        Sprite = PickSpriteIndex(),
                        Vy = Random(0.35, 0.8),
                        Vmax = Random(1.1, 2.0),
                        Vx = Random(-0.45, 0.25),
                        Rot = Random(0, 360),
                        Vr = Random(-3.2, 3.2),
                        Sw = Random(0, Math.PI * 2),
                    });
                }
                break;

            case ParticleKind.Autumn:
                // Leaves use 42 % of the count with a floor of 30, so 190 gives 79 and 60 gives
                // 30; their start band also reaches one screen height above the view.
                foreach (var point in PlaceEvenly(Math.Max(30, (int)(count * 0.42)), -30, _width, -_height, _height))
                {
                    _leaves.Add(new Leaf
                    {
                        X = point.X,
                        Y = point.Y,
                        Sprite = PickSpriteIndex(),
                        Vy = Random(0.55, 1.5),
                        Vx = Random(-0.8, 0.8),
                        Rot = Random(0, 360),
                        Vr = Random(-4.5, 4.5),
                        Sw = Random(0, Math.PI * 2),
                    });
                }
                break;
        }
    }

    /// <summary>随机选一种（尺寸, 颜色）形状精灵。</summary>
    private int PickSpriteIndex() => Rng.Next(_shapeSprites.Length);

    private void StepStars()
    {
        foreach (var star in _stars)
        {
            // Phase grows by 0.03–0.1 radians per frame, so one twinkle cycle takes about 63 to
            // 209 frames.
            star.Phase += 0.05 * star.Speed;
        }

        foreach (var meteor in _meteors)
        {
            if (!meteor.Active)
            {
                // An inactive meteor counts down; at zero it starts near the upper left with both
                // speeds in 5–8, so it travels down and to the right.
                meteor.Delay--;
                if (meteor.Delay <= 0)
                {
                    meteor.Active = true;
                    meteor.X = Random(-_width * 0.15, _width * 0.65);
                    meteor.Y = Random(-_height * 0.15, _height * 0.3);
                    meteor.Vx = Random(5, 8);
                    meteor.Vy = Random(5, 8);
                    meteor.Tail = Random(110, 190);
                    meteor.Thickness = Random(1.8, 3);
                }
                continue;
            }

            meteor.X += (float)meteor.Vx;
            meteor.Y += (float)meteor.Vy;
            // A meteor retires only after its head is 300 pixels past the right or bottom edge,
            // more than the longest tail of 190 on each axis, and then waits 150–450 frames.
            if (meteor.X > _width + 300 || meteor.Y > _height + 300)
            {
                meteor.Active = false;
                meteor.Delay = (int)Random(150, 450);
            }
        }
    }

    private void StepWinter()
    {
        foreach (var snow in _snows)
        {
            // Each flake has its own sway rate, and the sine of its phase adds up to ±0.6 pixels
            // per frame of sideways drift on top of Vx.
            snow.Sw += snow.Ssp;
            snow.Y += (float)snow.Vy;
            snow.X += (float)(snow.Vx + Math.Sin(snow.Sw) * 0.6);
            // Falling past the bottom margin respawns the flake just above the top at a random x;
            // its speeds and radius are kept.
            if (snow.Y > _height + 6)
            {
                snow.Y = -6;
                snow.X = Random(0, _width);
            }

            // Horizontal exits wrap to the opposite side with an 8-pixel margin.
            if (snow.X < -8)
            {
                snow.X = _width + 8;
            }
            else if (snow.X > _width + 8)
            {
                snow.X = -8;
            }
        }
    }

    private void StepSpring()
    {
        foreach (var petal in _petals)
        {
            petal.Sw += 0.028;
            // Petals speed up by 0.004 per frame until they reach their own Vmax: going from 0.5
            // to 1.5 takes 250 frames.
            petal.Vy = Math.Min(petal.Vy + 0.004, petal.Vmax);
            petal.Y += (float)petal.Vy;
            // Vx from −0.45 to 0.25 biases the drift to the left, and the sine, whose rate is the
            // same for all petals, adds up to ±1.35 pixels per frame.
            petal.X += (float)(petal.Vx + Math.Sin(petal.Sw) * 1.35);
            petal.Rot += (float)petal.Vr;
            // Respawning resets Vy and the sway phase so the petal starts slowly again; Vmax, Vx
            // and spin are kept.
            if (petal.Y > _height + 16)
            {
                petal.Y = -16;
                petal.X = Random(-20, _width);
                petal.Vy = Random(0.35, 0.8);
                petal.Sw = Random(0, Math.PI * 2);
            }

            if (petal.X < -24)
            {
                petal.X = _width + 24;
            }
            else if (petal.X > _width + 24)
            {
                petal.X = -24;
            }
        }
    }

    private void StepAutumn()
    {
        foreach (var leaf in _leaves)
        {
            // 飘落感来自下坠速度的波动，而不是固定的正弦轨迹。
            leaf.Sw += 0.030;
            var sway = Math.Sin(leaf.Sw);
            // The vertical factor ranges from 0.72 to 1.17, so a leaf with Vy 1.0 falls 0.72–1.17
            // pixels per frame depending on the sway.
            leaf.Y += (float)(leaf.Vy * (0.72 + 0.45 * Math.Abs(sway)));
            // The drift factor of 0.6–1.4 follows a slower cosine, and the sine adds up to ±1.7
            // pixels of side sway.
            leaf.X += (float)(leaf.Vx * (0.6 + 0.8 * Math.Abs(Math.Cos(leaf.Sw * 0.7)))
                              + sway * 1.7);
            leaf.Rot += (float)leaf.Vr;
            // Respawning keeps Vy, Vx and spin; only the position and sway phase change.
            if (leaf.Y > _height + 20)
            {
                leaf.Y = -20;
                leaf.X = Random(-30, _width);
                leaf.Sw = Random(0, Math.PI * 2);
            }

            if (leaf.X < -34)
            {
                leaf.X = _width + 34;
            }
            else if (leaf.X > _width + 34)
            {
                leaf.X = -34;
            }
        }
    }

    private void RenderStars(DrawingContext dc)
    {
        foreach (var star in _stars)
        {
            // 当前 alpha 由 sin 波给出，再离散到预乘好的等级位图。
            var alpha = (float)Math.Clamp(
                star.BaseAlpha + star.Amp * Math.Sin(star.Phase), 0.1, 1);
            // Because alpha is clamped to at least 0.1, level is never below round(2.3) = 2; alpha
            // 0.5 gives round(11.5) = 12.
            var level = (int)Math.Round(alpha * (StarAlphaLevels - 1));
            level = Math.Clamp(level, 0, StarAlphaLevels - 1);
            // The square has side 2·Size and is centred on the star; Size 5 draws a 10×10 square.
            var rect = new Rect(star.X - star.Size, star.Y - star.Size, star.Size * 2, star.Size * 2);
            dc.DrawImage(_starSprites[star.Tint][level], rect);
        }

        foreach (var meteor in _meteors)
        {
            if (!meteor.Active)
            {
                continue;
            }

            // A new brush and pen are made for each meteor every frame, because the gradient's
            // absolute endpoints follow the head.
            var gradient = new LinearGradientBrush();
            gradient.MappingMode = BrushMappingMode.Absolute;
            // Absolute mapping ties the gradient to the line: white at the head, translucent blue
            // at 60 % of the way, fully transparent at the tail end.
            gradient.StartPoint = new WpfPoint(meteor.X, meteor.Y);
            gradient.EndPoint = new WpfPoint(meteor.X - meteor.Tail, meteor.Y - meteor.Tail);
            gradient.SpreadMethod = GradientSpreadMethod.Pad;
            gradient.GradientStops.Add(new GradientStop(Colors.White, 0));
            gradient.GradientStops.Add(new GradientStop(Color.FromArgb(153, 220, 235, 255), 0.6));
            gradient.GradientStops.Add(new GradientStop(Color.FromArgb(0, 200, 220, 255), 1));

            var pen = new Pen(gradient, meteor.Thickness)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
            };
            // The tail always runs at 45° toward the upper left, Tail pixels on each axis,
            // whatever the ratio of Vx to Vy.
            dc.DrawLine(pen, new WpfPoint(meteor.X, meteor.Y), new WpfPoint(meteor.X - meteor.Tail, meteor.Y - meteor.Tail));
        }
    }

    private void RenderWinter(DrawingContext dc)
    {
        // One opacity layer covers all the flakes instead of a translucent brush per ellipse; the
        // Pop below must match it.
        dc.PushOpacity(0.85);
        foreach (var snow in _snows)
        {
            dc.DrawEllipse(Brushes.White, null, new WpfPoint(snow.X, snow.Y), snow.R, snow.R);
        }
        dc.Pop();
    }

    /// <summary>
    /// 把每个下落粒子的精灵平移到其位置、绕中心旋转后画出。
    /// </summary>
    private void RenderFalling<T>(
        DrawingContext dc,
        IReadOnlyList<T> particles,
        Func<T, int> spriteSelector,
        Func<T, float> rotSelector,
        Func<T, float> xSelector,
        Func<T, float> ySelector)
    {
        foreach (var particle in particles)
        {
            var sprite = _shapeSprites[spriteSelector(particle)];
            // The translation is pushed before the rotation, so the sprite turns about the
            // particle's position.
            dc.PushTransform(new TranslateTransform(xSelector(particle), ySelector(particle)));
            dc.PushTransform(new RotateTransform(rotSelector(particle)));
            // Sprites are square, so half the width centres the image on both axes; at 96 DPI the
            // rect size equals the pixel size.
            var half = sprite.PixelWidth / 2.0;
            dc.DrawImage(sprite, new Rect(-half, -half, sprite.PixelWidth, sprite.PixelHeight));
            // The two pops balance the two pushes; otherwise the transforms would carry over to
            // later particles.
            dc.Pop();
            dc.Pop();
        }
    }

    /// <summary>分层均匀采样：将区域划分为若干格，每格各抽一个落点，保证下落起点在画面上
    /// 均匀分布。</summary>
    private static List<(float X, float Y)> PlaceEvenly(int count, float x0, float x1, float y0, float y1)
    {
        // Width and height are floored at 1 so the column estimate stays finite when the area is
        // empty.
        var w = Math.Max(1f, x1 - x0);
        var h = Math.Max(1f, y1 - y0);
        // The column count follows the area's aspect ratio so cells are close to square: count 81
        // over 1300 × 1440 gives round(√73.1) = 9 columns and ceil(81/9) = 9 rows.
        var cols = Math.Max(1, (int)Math.Round(Math.Sqrt(count * w / h)));
        var rows = Math.Max(1, (int)Math.Ceiling((double)count / cols));
        var points = new List<(float, float)>(count);
        for (var row = 0; row < rows; row++)
        {
            for (var col = 0; col < cols; col++)
            {
                // rows × cols can exceed count, so the last row is cut short; this break leaves
                // only the inner loop, and later rows add nothing.
                if (points.Count >= count) break;
                // The jitter stays within 15–85 % of each cell, so points never sit on a cell
                // border.
                var jx = Random(0.15, 0.85);
                var jy = Random(0.15, 0.85);
                var x = x0 + (col + jx) * w / cols;
                var y = y0 + (row + jy) * h / rows;
                points.Add((x, y));
            }
        }

        // Fisher–Yates 打散格子顺序：避免下落粒子按网格顺序成批出现。
        for (var i = points.Count - 1; i > 0; i--)
        {
            // Next(i + 1) can return i itself, which keeps every ordering equally likely.
            var j = Rng.Next(i + 1);
            (points[i], points[j]) = (points[j], points[i]);
        }

        // The list already holds at most count points, so this returns all of them.
        return points.GetRange(0, Math.Min(count, points.Count));
    }

    /// <summary>
    /// Returns a uniform value in [min, max), narrowed to float.
    /// </summary>
    private static float Random(double min, double max) => (float)(min + Rng.NextDouble() * (max - min));

    /// <summary>
    /// Moves each channel a fraction t of the way toward target; t = 0.35 toward black keeps 65 %
    /// of the colour. The three-channel constructor sets alpha to 255, so the vein is opaque even
    /// on a translucent leaf.
    /// </summary>
    private static SKColor Mix(SKColor color, SKColor target, double t) =>
        new(
            (byte)(color.Red + (target.Red - color.Red) * t),
            (byte)(color.Green + (target.Green - color.Green) * t),
            (byte)(color.Blue + (target.Blue - color.Blue) * t));

    /// <summary>
    /// Drops only the references; the bitmaps are managed and frozen, and the Skia images were
    /// disposed when the sprites were made.
    /// </summary>
    private void ReleaseSprites()
    {
        _shapeSprites = Array.Empty<BitmapSource>();
        _starSprites = Array.Empty<BitmapSource[]>();
    }

    /// <summary>
    /// The particle lists are not cleared here.
    /// </summary>
    public void Dispose() => ReleaseSprites();

    /// <summary>
    /// Twinkle state per star: alpha is BaseAlpha ± Amp along a sine whose Phase advances by 0.05 ×
    /// Speed each frame.
    /// </summary>
    private sealed class Star
    {
        public float X;
        public float Y;
        public float Size;
        public double BaseAlpha;
        public double Amp;
        public double Phase;
        public double Speed;
        public int Tint;
    }

    /// <summary>
    /// R is the drawn radius; Sw is the sway phase and Ssp its step per frame.
    /// </summary>
    private sealed class Snow
    {
        public float X;
        public float Y;
        public float R;
        public double Vy;
        public double Vx;
        public double Sw;
        public double Ssp;
    }

    /// <summary>
    /// Rot is in degrees, the unit RotateTransform takes, and Vr is degrees per frame; Sprite
    /// indexes _shapeSprites.
    /// </summary>
    private sealed class Petal
    {
        public float X;
        public float Y;
        public int Sprite;
        public double Vy;
        public double Vmax;
        public double Vx;
        public float Rot;
        public double Vr;
        public double Sw;
    }

    private sealed class Leaf
    {
        public float X;
        public float Y;
        public int Sprite;
        public double Vy;
        public double Vx;
        public float Rot;
        public double Vr;
        public double Sw;
    }

    /// <summary>
    /// Delay counts down frames while Active is false; X and Y are the head, and Tail is the length
    /// along each axis.
    /// </summary>
    private sealed class Meteor
    {
        public bool Active;
        public int Delay;
        public float X;
        public float Y;
        public double Vx;
        public double Vy;
        public double Tail;
        public double Thickness;
    }
}
