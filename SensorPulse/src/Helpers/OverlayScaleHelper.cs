using System;

namespace SensorPulse.Helpers;

/// <summary>
/// In-game HUD scaling. <b>Layout scale</b> (percent, default 100) sets column
/// widths, padding, row heights, and graph height. <b>Font scale</b> maps the 25–100% layout
/// range linearly onto 0.55–1.0 so text stays readable at small layout sizes.
/// </summary>
internal static class OverlayScaleHelper
{
    public const int DefaultPercent = 100;
    public const int MinPercent = 25;
    public const int MaxPercent = 130;

    public const double BaseLabelColumn = 96;
    public const double BaseValueMinWidth = 120;
    public const double BaseTempColumn = 88;
    public const double BasePaddingHorizontal = 12;
    public const double BasePaddingVertical = 8;
    public const double BaseRowMinHeight = 22;
    public const double BaseLabelFont = 13;
    public const double BaseValueFont = 17;
    public const double BaseTempFont = 15;
    public const double BaseGraphHeight = 28;

    private const double MinFontScale = 0.55;

    /// <summary>
    /// Keeps the value in 25..130, so 0 becomes 25 and 200 becomes 130.
    /// </summary>
    public static int ClampPercent(int percent) =>
        percent < MinPercent ? MinPercent : percent > MaxPercent ? MaxPercent : percent;

    /// <summary>Layout scale: 0.25–1.30.</summary>
    public static double LayoutScale(int percent) => ClampPercent(percent) / 100.0;

    /// <summary>
    /// Font scale: at or above 100% it equals the layout scale; below 100% the 25–100% range
    /// maps linearly onto 0.55–1.0.
    /// </summary>
    public static double FontScale(int percent)
    {
        var layout = LayoutScale(percent);
        if (layout >= 1.0)
        {
            return layout;
        }

        // 0.75 is the width of the 0.25..1.0 layout band; if that lower bound changes, this value
        // and the 0.25 below must change with it.
        var range = 0.75;
        if (range <= 0)
        {
            return MinFontScale;
        }

        var mapped = (layout - 0.25) / range; // 0.0 at 25%, 1.0 at 100%
        // For example, 50% gives a layout of 0.5, mapped = 0.333 and a font scale of 0.55 + 0.45 *
        // 0.333 = 0.70; 25% gives 0.55.
        return MinFontScale + (1.0 - MinFontScale) * mapped;
    }

    /// <summary>
    /// Rounded to one decimal, so 13 * 0.70 = 9.1.
    /// </summary>
    public static double ScaledFont(double baseFont, int percent) =>
        Math.Round(baseFont * FontScale(percent), 1);
}
