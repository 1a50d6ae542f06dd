/*
 * Holds the current particle kind and an animation on/off flag, each with a setter and a change
 * event, plus a theme-change notification.
 */
namespace DalmeTia.App.Services.Background;

public interface IParticleBackgroundService
{
    ParticleKind CurrentKind { get; }
    event Action<ParticleKind>? KindChanged;
    event Action? ThemeChanged;

    void SetKind(ParticleKind kind);

    void NotifyThemeChanged();

    bool IsAnimationEnabled { get; }
    event Action? AnimationEnabledChanged;
    void SetAnimationEnabled(bool enabled);
}
