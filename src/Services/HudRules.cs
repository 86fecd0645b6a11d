namespace PelraTia.App.Services;

/// <summary>
/// The hotkey toast's rules, plain arithmetic so the self-test can check them: how long
/// the toast stays, and where it sits in the work area.
/// </summary>
public static class HudRules
{
    /// <summary>The width the text wraps at (DIP) — the Mac's <c>wrapWidth = 260</c>.</summary>
    public const double TextMaxDip = 260;

    /// <summary>The toast's gap from the bottom right corner (DIP) — the Mac's <c>eg = 20</c>.</summary>
    public const double EdgeDip = 20;

    /// <summary>How long a toast with this many lines stays (ms): 2.5 s for the first line, 1.2 s more for
    /// each line after it, at most four lines more — the Mac's rule. A count below one is one
    /// line.</summary>
    public static int StayMs(int lines)
        => 2500 + (1200 * System.Math.Clamp(lines - 1, 0, 4));

    /// <summary>
    /// Where a toast of <c>width</c>×<c>height</c> device pixels sits: the bottom right corner of the work
    /// area (the monitor minus the taskbar, in device pixels), <c>EdgeDip × scale</c> in from both edges —
    /// a monitor that does not start at zero, or a taskbar on top or left, is an area's own origin.
    /// </summary>
    /// <param name="areaX">The work area's origin x (device pixels).</param>
    /// <param name="areaY">The work area's origin y (device pixels).</param>
    /// <param name="areaWidth">The work area's width (device pixels).</param>
    /// <param name="areaHeight">The work area's height (device pixels).</param>
    /// <param name="width">The toast's width (device pixels).</param>
    /// <param name="height">The toast's height (device pixels).</param>
    /// <param name="scale">The toast's monitor's scale.</param>
    public static (int X, int Y) Origin(int areaX, int areaY, int areaWidth, int areaHeight,
        int width, int height, double scale)
    {
        // Math.Round here rounds half to even. At 1.25 the gap is 25 px, and at 1.125 it is 22.5,
        // which rounds to 22.
        var gap = (int)System.Math.Round(EdgeDip * scale);
        // The result is not clamped, so a toast larger than the area gets an origin before the
        // area's start. For example, an area at (1920, 200) of 1280×984 holding a 250×60 toast at
        // 1.25 gives x = 1920+1280−250−25 = 2925 and y = 200+984−60−25 = 1099.
        return (areaX + areaWidth - width - gap, areaY + areaHeight - height - gap);
    }
}
