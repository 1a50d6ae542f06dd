/*
 * Builds the petal, maple-leaf and vein outlines as SkiaSharp paths centred on the origin and
 * scaled by the size argument, with y pointing down so negative y is up. ParticleEngine moves the
 * origin to the middle of a sprite square and then fills or strokes these paths. Each call returns
 * a new path that the caller owns.
 */
using SkiaSharp;
using System;

namespace DalmeTia.App.Services.Background;

/// <summary>
/// <c>ParticleEngine.jsx</c> 中花瓣与枫叶的形状几何。纯计算、不触碰任何 UI 类型。
/// </summary>
/// <remarks>
/// 网页版每帧都在 canvas 上跑这些路径的三角函数。这里按给定尺寸一次性生成路径，
/// 供预渲染精灵使用。
/// </remarks>
public static class ParticleGeometry
{
    /// <summary>樱花瓣轮廓，对应 <c>petalPath(x, y, s)</c>。</summary>
    public static SKPath BuildPetalPath(float s)
    {
        using var builder = new SKPathBuilder();
        for (var i = 0; i < 48; i++)
        {
            var a = 2 * Math.PI * i / 48;
            var cc = 0.5 + 0.5 * Math.Sin(a);
            // The polar outline is sampled at 48 angles with radius s·(0.71 + 0.41·sin a), largest
            // where the shape points up: 1.12·s at a = 90°.
            var r = s * (0.3 + 0.82 * cc);
            var rx = r * Math.Cos(a) * 0.95;
            // y is negated so a positive sine points up on screen, and it is stretched by 1.28
            // vertically.
            var ry = -r * Math.Sin(a) * 1.28;
            // Samples with a sine above 0.93 (angles 75°–105°) are pulled in by 0.86, flattening
            // the tip: at 90° the top drops from 1.43·s to 1.23·s.
            if (Math.Sin(a) > 0.93)
            {
                ry *= 0.86;
            }

            if (i == 0)
            {
                builder.MoveTo((float)rx, (float)ry);
            }
            else
            {
                builder.LineTo((float)rx, (float)ry);
            }
        }

        builder.Close();
        return builder.Detach();
    }

    /// <summary>
    /// 枫叶轮廓，对应 <c>maplePath</c>。轮廓扫到正下方时改为插入一段窄长的叶柄。
    /// </summary>
    public static SKPath BuildMaplePath(float r)
    {
        using var builder = new SKPathBuilder();
        double stepDeg = 2.5;
        var moved = false;
        for (var i = 0; i < 144; i++)
        {
            // 144 samples 2.5° apart, starting at −90°, the top of the leaf.
            var deg = -90 + 360.0 * i / 144;
            var a = deg * Math.PI / 180.0;
            // Only the sample at exactly 90°, pointing down, is replaced by four stem points:
            // half-width 0.07·r at 0.66·r, narrowing to 0.055·r at the tip, r below the centre.
            if (Math.Abs(deg - 90) < stepDeg * 0.5)
            {
                Emit(builder, r * 0.07, r * 0.66, ref moved);
                Emit(builder, r * 0.055, r * 1.0, ref moved);
                Emit(builder, -r * 0.055, r * 1.0, ref moved);
                Emit(builder, -r * 0.07, r * 0.66, ref moved);
            }
            else
            {
                var rr = MapleRadius(r, deg, a);
                Emit(builder, rr * Math.Cos(a), rr * Math.Sin(a), ref moved);
            }
        }

        builder.Close();
        return builder.Detach();
    }

    /// <summary>网页版 <c>drawFallingShape</c> 里那条压暗（×0.65）后的中缝。</summary>
    public static SKPath BuildMapleVein(float s)
    {
        using var builder = new SKPathBuilder();
        // A vertical line from 0.55·s below the centre to 0.42·s above it.
        builder.MoveTo(0, s * 0.55f);
        builder.LineTo(0, -s * 0.42f);
        return builder.Detach();
    }

    /// <remarks>
    /// 半径由五个叶裂的包络、轻微的左右加宽和细小的锯齿叠加而成，叶柄一端收窄。
    /// </remarks>
    private static double MapleRadius(float r, double deg, double a)
    {
        // Peaks at −90°, −18°, 54°, 126° and 198°, so one lobe points straight up.
        var blade = Math.Cos(5 * (deg + 90) * Math.PI / 180); // 5 个叶裂
        // Negative halves become 0, which gives 0.62·r notches between the lobes, and the 0.33
        // power broadens each lobe.
        double cleft = Math.Pow(Math.Max(0, blade), 0.33);
        double baseRadius = 0.62 + 0.38 * cleft;
        // wind adds up to 8 % at the sides, and jag adds ±3 % in 60 ripples.
        double wind = 1.0 + 0.08 * Math.Abs(Math.Cos(a));
        double jag = 1.0 + 0.03 * Math.Sin(60 * (deg + 90) * Math.PI / 180);
        double rr = r * baseRadius * wind * jag;
        // A sine above 0.78 covers about 51°–129°, the lower part around the stem, which is shrunk
        // to 84 %.
        if (Math.Sin(a) > 0.78) // 叶柄端收窄
        {
            rr *= 0.84;
        }

        return rr;
    }

    /// <summary>
    /// The first point starts the figure, and every later point extends it.
    /// </summary>
    private static void Emit(SKPathBuilder builder, double x, double y, ref bool moved)
    {
        if (!moved)
        {
            builder.MoveTo((float)x, (float)y);
            moved = true;
        }
        else
        {
            builder.LineTo((float)x, (float)y);
        }
    }
}
