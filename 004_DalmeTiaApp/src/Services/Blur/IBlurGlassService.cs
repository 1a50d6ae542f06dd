/*
 * An enum of blur engines with explicit values Imitation = 2 and External = 3, and an interface
 * for blur state, per-window registration, and engine or strength changes announced by
 * StateChanged.
 */
using System.Windows;

namespace DalmeTia.App.Services.Blur;

public enum BlurEngine
{
    None,
    Imitation = 2,
    External = 3
}

public interface IBlurGlassService
{
    bool IsEnabled { get; }

    BlurEngine Engine { get; }

    int TintStrength { get; }

    BlurEngine EffectiveEngine { get; }

    bool IsExternalAvailable { get; }

    byte BackgroundAlpha { get; }

    event Action? StateChanged;

    void Register(Window window);
    void Unregister(Window window);

    void SetEngine(BlurEngine engine);

    void SetStrength(int strength);
}
