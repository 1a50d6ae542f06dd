/*
 * Holds the current particle kind and the animation switch, and raises events so subscribers can
 * react when either changes. Both setters compare before assigning, so their events fire only on
 * an actual change. NotifyThemeChanged stores no state and raises ThemeChanged on every call.
 */
using System.Threading.Channels;
using DalmeTia.App.Services.Theming;

namespace DalmeTia.App.Services.Background;

/// <summary>粒子背景服务 - 实现 IParticleBackgroundService。</summary>
public sealed class ParticleBackgroundService : IParticleBackgroundService
{
    /// <summary>
    /// Starts at the enum's default value until SetKind assigns a different kind.
    /// </summary>
    public ParticleKind CurrentKind { get; private set; }

    public event Action<ParticleKind>? KindChanged;

    public event Action? ThemeChanged;

    public event Action? AnimationEnabledChanged;

    public void SetKind(ParticleKind kind)
    {
        if (CurrentKind == kind)
        {
            return;
        }

        CurrentKind = kind;
        KindChanged?.Invoke(kind);
    }

    public void NotifyThemeChanged()
    {
        ThemeChanged?.Invoke();
    }

    public bool IsAnimationEnabled { get; private set; } = true;

    public void SetAnimationEnabled(bool enabled)
    {
        if (IsAnimationEnabled == enabled)
        {
            return;
        }

        IsAnimationEnabled = enabled;
        AnimationEnabledChanged?.Invoke();
    }
}
