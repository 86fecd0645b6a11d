namespace PelraTia.App.Services;

/// <summary>
/// The steps of a synthesized paste (or copy): release held modifiers, tap Alt when Alt is held,
/// wait, send Escape and wait again when Alt is held and a XAML window is in front, then send
/// Ctrl+V (or Ctrl+C).
/// </summary>
public enum PasteStep { ReleaseHeld, TapAlt, Wait, Escape, CtrlV, CtrlC }

public static class PastePlan
{
    /// <summary>The pause, in milliseconds, for a wait step.</summary>
    public const int SettleMs = 60;

    /// <param name="xamlFront">the window in front is a XAML host.</param>
    /// <param name="copy">true — the same steps, ending with Ctrl+C instead of Ctrl+V.</param>
    public static IReadOnlyList<PasteStep> Steps(bool anyModifierHeld, bool altHeld, bool xamlFront, bool copy = false)
    {
        // Order matters: Escape always follows the Alt tap and its wait, and the final key is
        // always last.
        var s = new List<PasteStep>();
        if (anyModifierHeld) s.Add(PasteStep.ReleaseHeld);
        if (altHeld) s.Add(PasteStep.TapAlt);
        // One wait covers both the release and the Alt tap; with nothing held there is no pause,
        // just the final key.
        if (anyModifierHeld | altHeld) s.Add(PasteStep.Wait);
        // The Escape and its second wait come only with Alt held and a XAML host in front; with
        // Alt not held, XAML alone adds nothing.
        if (altHeld && xamlFront) { s.Add(PasteStep.Escape); s.Add(PasteStep.Wait); }
        s.Add(copy ? PasteStep.CtrlC : PasteStep.CtrlV);
        return s;
    }

    /// <summary>
    /// A window class is a XAML host when it is one of the Microsoft.UI or Windows.UI classes,
    /// an application frame window, or a WinUI desktop window.
    /// </summary>
    public static bool IsXamlHostClass(string? className) =>
        !string.IsNullOrEmpty(className)
        && (className.StartsWith("Microsoft.UI.", StringComparison.Ordinal)
            || className.StartsWith("Windows.UI.", StringComparison.Ordinal)
            || className.Equals("ApplicationFrameWindow", StringComparison.Ordinal)
            || className.Equals("WinUIDesktopWin32WindowClass", StringComparison.Ordinal));
}
