/*
 * Names the particle modes and, for the falling kinds, the colour and size sets that
 * ParticleEngine turns into one pre-drawn sprite per size × colour pair. Stars and None get no
 * profile, so the engine builds no shape sprites for them.
 */
using SkiaSharp;

namespace DalmeTia.App.Services.Background;

/// <summary>
/// 粒子系统当前跑哪一种，是 <see cref="AppTheme"/> 的投影。
/// </summary>
public enum ParticleKind
{
    /// <summary>
    /// The zero value and the engine's starting kind; in this mode only the background is drawn.
    /// </summary>
    None,
    Stars,
    Winter,
    Spring,
    Autumn,
}

/// <summary>
/// 各种下落粒子的形状参数：配色与尺寸档位。
/// </summary>
/// <remarks>
/// 数量按分辨率自适应（<c>min(MaxParticles, max(60, w*h/9000))</c>）。
/// </remarks>
public sealed class ParticleProfile
{
    /// <summary>主题配色。</summary>
    public required SKColor[] Colors { get; init; }

    /// <summary>形状尺寸档位。</summary>
    public required float[] Sizes { get; init; }

    /// <summary>
    /// Builds a new profile on every call; the engine calls it once per kind change. Sizes are the
    /// s passed to the sprite builders, so the largest spring petal, 8, becomes a 23-pixel square,
    /// and alphas below 255 make the filled shapes translucent.
    /// </summary>
    public static ParticleProfile? For(ParticleKind kind) => kind switch
    {
        // 冬：雾蓝白、青雾、月白、灰蓝、浓灰。
        ParticleKind.Winter => new ParticleProfile
        {
            Colors = new[]
            {
                SKColor.Parse("#d4e3e8").WithAlpha(155),
                SKColor.Parse("#acc8d6").WithAlpha(125),
                SKColor.Parse("#dfe9f0").WithAlpha(110),
                SKColor.Parse("#b8bcc4").WithAlpha(150),
                SKColor.Parse("#8a9196").WithAlpha(160),
            },
            Sizes = [3, 4, 4, 5, 6],
        },
        // 春：嫩绿、柔粉、米白。
        ParticleKind.Spring => new ParticleProfile
        {
            Colors = new[]
            {
                SKColor.Parse("#7a9a6e").WithAlpha(125),
                SKColor.Parse("#e0b8c6").WithAlpha(145),
                SKColor.Parse("#eae3d2").WithAlpha(135),
            },
            Sizes = [3, 4, 5, 6, 7, 8],
        },
        // 秋：灰橙、枯褐、暗赭、铁锈、橙褐。
        ParticleKind.Autumn => new ParticleProfile
        {
            Colors = new[]
            {
                SKColor.Parse("#b0876a").WithAlpha(130),
                SKColor.Parse("#9e8060").WithAlpha(120),
                SKColor.Parse("#8a6e50").WithAlpha(145),
                SKColor.Parse("#a64f34").WithAlpha(130),
                SKColor.Parse("#b06638").WithAlpha(125),
            },
            Sizes = [3, 4, 5, 6, 7],
        },
        _ => null,
    };
}
