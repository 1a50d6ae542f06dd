/*
 * Picks the particle mode for an app theme; SummerStars runs Stars, and any unlisted theme gets
 * None, so its background shows no particles.
 */
namespace DalmeTia.App.Services.Background;

/// <summary>把主题映射到对应的 <see cref="ParticleKind"/>。</summary>
public static class ParticleKindMap
{
    public static ParticleKind FromTheme(AppTheme theme) => theme switch
    {
        AppTheme.Spring => ParticleKind.Spring,
        AppTheme.SummerStars => ParticleKind.Stars,
        AppTheme.Autumn => ParticleKind.Autumn,
        AppTheme.Winter => ParticleKind.Winter,
        // 其余主题不放粒子。
        _ => ParticleKind.None,
    };
}
