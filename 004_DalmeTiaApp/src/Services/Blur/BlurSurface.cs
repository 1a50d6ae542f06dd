/*
 * Builds frozen WPF brushes that imitate a frosted surface from three parts: a theme-colored tint,
 * a tiled 64×64 gray noise texture and a top-edge highlight. The noise bitmap is generated once,
 * on first use, and shared by NoiseImage, NoiseBrush and every menu brush. Strength values are
 * clamped to 0..100 and scale the tint alpha, the noise opacity and the highlight alpha.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DalmeTia.App.Services.Blur;

/// <summary>噪点弥散 - 噪点纹理 + 主题色 + 顶部高光。</summary>
public static class BlurSurface
{
    public const double NoiseOpacity = 0.12;
    public const double ImitationAlpha = 0.88;

    public static ImageSource NoiseImage => _lazyNoiseImage.Value;

    private static readonly Lazy<BitmapSource> _lazyNoiseImage = new(CreateNoiseImage);

    /// <summary>
    /// Maps strength linearly onto 0.04..0.14; for example, 50 gives 0.04 + 0.10 × 0.5 = 0.09.
    /// </summary>
    public static double NoiseOpacityFor(int strength) => 0.04 + 0.10 * (Math.Clamp(strength, 0, 100) / 100.0);

    public static ImageBrush NoiseBrush => _lazyNoise.Value;

    private static readonly Lazy<ImageBrush> _lazyNoise = new(CreateNoiseBrush);

    public static SolidColorBrush CreateImitationTint(Color themeColor, int strength)
    {
        double factor = Math.Clamp(strength, 0, 100) / 100.0;
        // Alpha moves up to 0.1 either side of ImitationAlpha: strength 0 gives 0.78, 50 gives
        // 0.88 and 100 gives 0.98. For 50, 0.88 × 255 = 224.4 rounds to byte 224.
        double alpha = Math.Clamp(ImitationAlpha + (factor - 0.5) * 0.2, 0.0, 1.0);
        byte aByte = (byte)Math.Clamp((int)Math.Round(alpha * 255), 0, 255);
        var brush = new SolidColorBrush(Color.FromArgb(aByte, themeColor.R, themeColor.G, themeColor.B));
        brush.Freeze();
        return brush;
    }

    public static DrawingBrush CreateMenuImitationBrush(Color themeColor, int strength) 
    {
        var tint = CreateImitationTint(themeColor, strength);
        var noiseGroup = new DrawingGroup 
        { 
            Opacity = NoiseOpacityFor(strength)
        };
        // The drawings use the same 64-unit rectangle as the Viewport, so Stretch.Fill maps each
        // one one-to-one onto every tile.
        noiseGroup.Children.Add(new ImageDrawing(NoiseImage, new Rect(0, 0, 64, 64)));

        var group = new DrawingGroup();
        group.Children.Add(new GeometryDrawing(tint, null, new RectangleGeometry(new Rect(0, 0, 64, 64))));
        group.Children.Add(noiseGroup);

        var brush = new DrawingBrush(group)
        {
            TileMode = TileMode.Tile,
            ViewportUnits = BrushMappingMode.Absolute,
            Viewport = new Rect(0, 0, 64, 64),
            Stretch = Stretch.Fill
        };
        brush.Freeze();
        return brush;
    }

    public static LinearGradientBrush CreateTopHighlight(Color themeColor, int strength)
    {
        // Rec. 601 luma weights decide whether the theme color is dark (below 0.5), which selects
        // a white highlight with alpha 34..62, or light, which selects a black one with alpha
        // 18..42.
        double lum = (0.299 * themeColor.R + 0.587 * themeColor.G + 0.114 * themeColor.B) / 255.0;
        double factor = Math.Clamp(strength, 0, 100) / 100.0;
        byte a = lum < 0.5
            ? (byte)Math.Clamp((int)Math.Round(34 + 28 * factor), 0, 255)
            : (byte)Math.Clamp((int)Math.Round(18 + 24 * factor), 0, 255);
        var topColor = lum < 0.5
            ? Color.FromArgb(a, 255, 255, 255)
            : Color.FromArgb(a, 0, 0, 0);
        // 高光：顶部 → 22% 高度，alpha 从 a 线性到 0
        var brush = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(0, 1)
        };
        brush.GradientStops.Add(new GradientStop(topColor, 0.0));
        brush.GradientStops.Add(new GradientStop(Color.FromArgb(0, topColor.R, topColor.G, topColor.B), 0.22));
        brush.Freeze();
        return brush;
    }

    private static ImageBrush CreateNoiseBrush()
    {
        var brush = new ImageBrush(NoiseImage)
        {
            TileMode = TileMode.Tile,
            ViewportUnits = BrushMappingMode.Absolute,
            Viewport = new Rect(0, 0, 64, 64),
            Stretch = Stretch.None
        };
        brush.Freeze();
        return brush;
    }

    private static BitmapSource CreateNoiseImage()
    {
        const int n = 64;
        var pixels = new byte[n * n * 4];
        // A fixed seed yields the same noise pattern on every run.
        var rnd = new Random(20261125);
        for (int i = 0; i < n * n; i++)
        {
            // Gray levels run 60..195, since the upper bound is exclusive. Alpha is always 255, so
            // premultiplied Pbgra32 needs no channel scaling.
            byte value = (byte)rnd.Next(60, 196);
            int offset = i * 4;
            pixels[offset] = value;
            pixels[offset + 1] = value;
            pixels[offset + 2] = value;
            pixels[offset + 3] = 255;
        }
        var wb = new WriteableBitmap(n, n, 96, 96, PixelFormats.Pbgra32, null);
        wb.WritePixels(new Int32Rect(0, 0, n, n), pixels, n * 4, 0);
        wb.Freeze();
        return wb;
    }
}
