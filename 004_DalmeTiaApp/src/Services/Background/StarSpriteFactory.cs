/*
 * Paints a set of star sprites with SkiaSharp, one per colour tint. Build walks the tint table and
 * has BuildOne paint each 64×64 transparent image in layers: a soft radial halo, a horizontal and
 * a vertical gradient line, a faint diagonal cross and a bright core. Each layer is drawn over the
 * one before it. The returned array lines up index for index with the tint table.
 */
using SkiaSharp;

namespace DalmeTia.App.Services.Background;

/// <summary>
/// 星空光点精灵：几种色调的星点——柔化光晕 + 纵横光线 + 斜向十字 + 实心核心。
/// 每种星点配一个色调，光晕、光线与十字用其光晕色，核心由白过渡到核心色。
/// </summary>
public static class StarSpriteFactory
{
    private const int SpriteSize = 64;

    private sealed record StarTint(string Name, SKColor Core, SKColor Glow);

    private static readonly StarTint[] Tints =
    [
        new("w",  SKColor.Parse("#ffffff"), new SKColor(255, 255, 255)),
        new("y",  SKColor.Parse("#fff0d2"), new SKColor(255, 240, 210)),
        new("b",  SKColor.Parse("#d2e6ff"), new SKColor(210, 230, 255)),
        new("p",  SKColor.Parse("#ffdce6"), new SKColor(255, 220, 230)),
        new("db", SKColor.Parse("#1f63c0"), new SKColor(31, 99, 192)),
    ];

    public static SKImage[] Build()
    {
        var images = new SKImage[Tints.Length];
        for (var i = 0; i < Tints.Length; i++)
            images[i] = BuildOne(Tints[i]);
        return images;
    }

    private static SKImage BuildOne(StarTint tint)
    {
        using var surface = SKSurface.Create(new SKImageInfo(SpriteSize, SpriteSize, SKColorType.Bgra8888, SKAlphaType.Premul));
        var canvas = surface.Canvas;
        canvas.Clear(SKColors.Transparent);

        const float c = 32f;
        var glow = tint.Glow;

        // 外圈柔化光晕（径向渐变）
        using (var haloPaint = new SKPaint { IsAntialias = true })
        {
            // Through A, the alpha stops 0.85, 0.28 and 0 become 217, 71 and 0. The middle stop
            // sits at 0.4 of the 32 px radius, about 12.8 px out. The halo ends exactly at the
            // midpoints of the square's edges, so the corners lie outside it and get the clamped
            // transparent colour.
            haloPaint.Shader = SKShader.CreateRadialGradient(
                new SKPoint(c, c), 32f,
                [A(glow, 0.85f), A(glow, 0.28f), A(glow, 0f)],
                [0f, 0.4f, 1f], SKShaderTileMode.Clamp);
            canvas.DrawRect(0, 0, SpriteSize, SpriteSize, haloPaint);
        }

        // 纵横渐变细线
        GlowLine(canvas, glow, 2, c, 62, c, 2f);
        // Like the horizontal line, this line runs from 2 to 62. It is fully opaque at 32, where
        // the 0.5 stop falls, and fades to nothing at both ends.
        GlowLine(canvas, glow, c, 2, c, 62, 2f);

        // 斜向十字
        using (var crossPaint = new SKPaint { IsAntialias = true, Color = A(glow, 0.55f), StrokeWidth = 1.1f })
        {
            // The diagonals reach 12 px each way from the centre, at alpha 140 (0.55 × 255,
            // rounded).
            canvas.DrawLine(c - 12, c - 12, c + 12, c + 12, crossPaint);
            canvas.DrawLine(c - 12, c + 12, c + 12, c - 12, crossPaint);
        }

        // 实心核心（白 → 色调 → 透明）
        using (var corePaint = new SKPaint { IsAntialias = true })
        {
            corePaint.Shader = SKShader.CreateRadialGradient(
                new SKPoint(c, c), 6, [SKColors.White, tint.Core, A(glow, 0f)],
                [0f, 0.55f, 1f], SKShaderTileMode.Clamp);
            // The core is drawn last so that it sits over the lines and the cross. It is white at
            // the centre, reaches the core colour 3.3 px out (0.55 of the 6 px radius), and fades
            // to transparent at 6 px.
            canvas.DrawCircle(c, c, 6, corePaint);
        }

        // The snapshot is taken before the using statement disposes the surface. Each call returns
        // new images, which the caller then holds.
        return surface.Snapshot();

        static void GlowLine(SKCanvas c, SKColor glow, float x1, float y1, float x2, float y2, float width)
        {
            using var paint = new SKPaint { IsAntialias = true, StrokeWidth = width };
            paint.Shader = SKShader.CreateLinearGradient(
                new SKPoint(x1, y1), new SKPoint(x2, y2),
                [A(glow, 0f), A(glow, 1f), A(glow, 0f)],
                [0f, 0.5f, 1f], SKShaderTileMode.Clamp);
            c.DrawLine(x1, y1, x2, y2, paint);
        }

        // The alpha is rounded rather than truncated: for example, 0.85 gives 216.75, which
        // becomes 217.
        static SKColor A(SKColor color, float alpha) => color.WithAlpha((byte)Math.Round(alpha * 255));
    }
}
