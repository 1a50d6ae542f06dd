/*
 * Turns a file's last-write time into a short age label and a hue, with fixed saturation and
 * lightness. Calculate measures the age against the reference time, then FormatText builds the
 * label and GetHue interpolates the hue on a logarithmic day scale.
 */
using DalmeTia.Core.Models;

namespace DalmeTia.Infrastructure.Services;

/// <summary>文件时间计算工具</summary>
public sealed class FileAgeCalculator
{
    private const double Saturation = 0.7843137254901961;
    private const double Lightness = 0.7450980392156863;

    public FileAgeInfo Calculate(DateTime lastWriteTime, DateTime? now = null)
    {
        var referenceTime = now ?? DateTime.Now;
        var age = referenceTime - lastWriteTime;
        // A last-write time in the future counts as age zero.
        if (age < TimeSpan.Zero)
        {
            age = TimeSpan.Zero;
        }

        // Keeps ageDays above zero for the logarithm in GetHue.
        var ageDays = Math.Max(age.TotalDays, 1e-6);
        var hue = GetHue(ageDays);

        return new FileAgeInfo
        {
            Text = FormatText(age),
            Hue = hue,
            Saturation = Saturation,
            Lightness = Lightness
        };
    }

    private static string FormatText(TimeSpan age)
    {
        var totalMinutes = age.TotalMinutes;
        var totalHours = age.TotalHours;
        var totalDays = age.TotalDays;

        if (totalMinutes < 60)
        {
            var minutes = Math.Max(0, (int)totalMinutes);
            return $"{minutes}'";
        }

        // Example: 90 minutes gives hours 1 and remainingMinutes 30, so "1时30'"; exactly 2 hours
        // gives "2时".
        if (totalHours < 24)
        {
            var hours = (int)totalHours;
            var remainingMinutes = (int)(totalMinutes - hours * 60);
            if (remainingMinutes <= 0)
            {
                return $"{hours}时";
            }

            return $"{hours}时{remainingMinutes}'";
        }

        if (totalDays < 30.44)
        {
            return $"{(int)totalDays}天";
        }

        // Example: 45 days gives 45 / 30.44 = 1.48, truncated to "1月".
        if (totalDays < 365.25)
        {
            return $"{(int)(totalDays / 30.44)}月";
        }

        return $"{(int)(totalDays / 365.25)}年";
    }

    private static readonly (double AgeDays, double Hue)[] HueAnchors =
    [
        (0.02, 0),
        (0.17, 45),
        (2, 55),
        (7, 120),
        (21, 160),
        (45, 185),
        (120, 210),
        (365, 265),
        (1500, 280)
    ];

    /// <summary>
    /// Ages up to the first anchor get its hue, ages past the last get the last hue, and in between
    /// the hue is linear in log10 of the age. Example: 1 day lies between (0.17, 45) and (2, 55), t
    /// = 0.770 / 1.071 ≈ 0.72, so hue ≈ 52.2.
    /// </summary>
    private static double GetHue(double ageDays)
    {
        if (ageDays <= HueAnchors[0].AgeDays)
        {
            return HueAnchors[0].Hue;
        }

        for (var i = 0; i < HueAnchors.Length - 1; i++)
        {
            var (x0, y0) = HueAnchors[i];
            var (x1, y1) = HueAnchors[i + 1];
            if (ageDays <= x1)
            {
                var log0 = Math.Log10(x0);
                var log1 = Math.Log10(x1);
                var t = (Math.Log10(ageDays) - log0) / (log1 - log0);
                return y0 + t * (y1 - y0);
            }
        }

        return HueAnchors[^1].Hue;
    }
}
