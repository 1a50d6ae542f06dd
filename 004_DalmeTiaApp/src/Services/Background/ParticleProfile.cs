using SkiaSharp;

namespace DalmeTia.App.Services.Background;

/// <summary>
/// Opacity is in the 0..1 range. The colour arrays are static and shared by every profile built
/// from them.
/// </summary>
public sealed record ParticleProfile(SKColor[] Colors, float[] Sizes, float Opacity)
{
    private static readonly SKColor[] PetalColors =
    [
        SKColor.Parse("#ff8fb1"), SKColor.Parse("#f472b6"), SKColor.Parse("#ec4899"),
        SKColor.Parse("#ff6ea8"), SKColor.Parse("#f9a8d4"), SKColor.Parse("#fb7185")
    ];

    private static readonly SKColor[] MapleColors =
    [
        SKColor.Parse("#c2410c"), SKColor.Parse("#b91c1c"), SKColor.Parse("#dc2626"),
        SKColor.Parse("#ea580c"), SKColor.Parse("#a16207"), SKColor.Parse("#d97706")
    ];

    /// <summary>
    /// Any kind not listed maps to null, so callers must treat a missing profile as no particles.
    /// </summary>
    public static ParticleProfile? For(ParticleKind kind) => kind switch
    {
        ParticleKind.Spring => new ParticleProfile(PetalColors, [3f, 4f, 5f, 5f, 6f, 7f, 8f], 0.75f),
        ParticleKind.Autumn => new ParticleProfile(MapleColors, [5f, 6f, 6f, 7f, 8f, 9f], 0.75f),
        ParticleKind.Winter => new ParticleProfile(
            [SKColors.White], [1.5f, 2f, 2.5f, 3f], 0.85f),
        ParticleKind.Stars => new ParticleProfile(
            [SKColors.White, SKColor.Parse("#a9c2ff")], [1f, 1.2f, 1.5f, 2f], 0.9f),
        _ => null,
    };
}
