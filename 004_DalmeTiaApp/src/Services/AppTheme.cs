/*
 * Seven application themes; PolarDay, with value zero, is the enum's default.
 */
namespace DalmeTia.App.Services;

public enum AppTheme
{
    PolarDay,
    EternalNight,
    Colorful,
    Spring,
    SummerStars,
    Autumn,
    Winter
}
