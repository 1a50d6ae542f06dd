/*
 * Plain data shapes for saved layout and open tabs, serialized by SessionService; property
 * initializers supply the values used when the JSON omits a property.
 */
namespace DalmeTia.App.Services;

public sealed class SessionState
{
    public bool IsDualPane { get; set; }
    public PaneSession LeftPane { get; set; } = new();
    public PaneSession RightPane { get; set; } = new();
    public string ThemeKey { get; set; } = "polar-day";
    public double WindowLeft { get; set; }
    public double WindowTop { get; set; }
    public double WindowWidth { get; set; }
    public double WindowHeight { get; set; }
    public double SidebarWidth { get; set; } = 260;
}

public sealed class PaneSession
{
    public int ActiveTabIndex { get; set; }
    public List<string> TabPaths { get; set; } = new();
}
