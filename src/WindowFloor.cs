namespace PelraTia.App;

/// <summary>
/// The narrowest the main window may be made, in effective pixels, for a UI language. The
/// screenshot pass turns it off for its whole run, so it can draw the window narrower than a
/// person could make it, and its fit sweep reports how much room each language leaves under it.
/// </summary>
public static class WindowFloor
{
    /// <summary>Whether the floor holds; only the screenshot pass turns it off.</summary>
    public static bool Enabled { get; set; } = true;

    /// <summary>The floor for a UI language: one width for every language until the fit sweep's
    /// log ("fit" lines) shows that one needs more.</summary>
    public static int For(string lang) => 800;
}
