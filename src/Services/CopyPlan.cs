namespace PelraTia.App.Services;

/// <summary>
/// What Alt+C does first: a capture already running is refused, ZALVAREN Style's own window is read
/// directly, a terminal in front has its clipboard read as it is, and anything else gets a
/// synthesized Ctrl+C.
/// </summary>
public enum CaptureRoute { Busy, OwnWindow, Clipboard, SynthCopy }

public static class CopyPlan
{
    /// <summary>How long the clipboard is watched for, in milliseconds.</summary>
    public const int WaitMs = 300;

    /// <summary>How often the clipboard is polled, in milliseconds.</summary>
    public const int PollMs = 15;

    /// <summary>Terminal window classes: a terminal in front gets no synthesized Ctrl+C.</summary>
    public static readonly string[] TerminalClasses =
    {
        "ConsoleWindowClass",            // the classic Windows console
        "CASCADIA_HOSTING_WINDOW_CLASS", // Windows Terminal
        "PseudoConsoleWindow",
        "mintty",                        // Git Bash, Cygwin, MSYS2
        "PuTTY", "VirtualConsoleClass", // PuTTY, ConEmu
        "KiTTY",
        "VTWin32", // Tera Term
    };

    /// <summary>Terminal programs, matched by the executable that owns the window, for terminals
    /// that run under another window class.</summary>
    public static readonly string[] TerminalProcesses =
    {
        "WindowsTerminal", "OpenConsole",
        "mintty",
        "putty", "kitty", "ConEmu", "ConEmu64",
        "wezterm-gui", "alacritty",
        "Hyper", "Tabby", "Termius", "ttermpro", "SecureCRT", "Xshell",
    };

    /// <summary>Programs whose name carries a build/variant suffix (MobaXterm_Personal_24.2.exe, kitty_portable.exe)</summary>
    public static readonly string[] TerminalProcessPrefixes = { "MobaXterm", "kitty_" };

    /// <param name="changed">the sequence number moved within the watch</param>
    /// <param name="copied">what was read after the copy, or null</param>
    /// <param name="saved">what the clipboard held before it</param>
    public static (string? ToShow, bool RestoreClipboard) Choose(bool changed, string? copied, string? saved)
    {
        // Whatever was read is ignored unless the sequence number moved, so stale clipboard text
        // never counts as copied.
        var got = changed ? copied : null;
        // Blank or whitespace-only copied text falls back to the saved clipboard without a
        // restore; saved may itself be null, giving nothing to show.
        return string.IsNullOrWhiteSpace(got) ? (saved, false) : (got, true);
    }

    /// <summary>The clipboard is put back exactly when the copy changed it.</summary>
    public static bool Restores(bool changed) => changed;

    /// <summary>The route: busy refuses; ZALVAREN Style's own window is read directly; a terminal in
    /// front is not answered with a Ctrl+C; anything else is.</summary>
    public static CaptureRoute Route(bool busy, bool ownWindow, bool terminalFront)
        => busy ? CaptureRoute.Busy
        : ownWindow ? CaptureRoute.OwnWindow
        : terminalFront ? CaptureRoute.Clipboard
        : CaptureRoute.SynthCopy;

    /// <summary>Is the program a terminal, by its executable name (with or without the ".exe")?
    /// Exact names and a few build-suffix prefixes.</summary>
    public static bool IsTerminalProcess(string? exeName)
    {
        // Null or empty names are never terminals.
        if (string.IsNullOrEmpty(exeName)) return false;
        // Only a trailing ".exe", in any case, is cut; "foo.EXE" becomes "foo", but ".exe" alone
        // leaves an empty name.
        var name = exeName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? exeName[..^4]
            : exeName;
        // The empty-name guard keeps ".exe" from matching; the prefix test would otherwise see
        // nothing to reject.
        return name.Length > 0
            && (Array.Exists(TerminalProcesses, p => p.Equals(name, StringComparison.OrdinalIgnoreCase))
                || TerminalProcessPrefixes.Any(p => name.StartsWith(p, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Class names match whole and ignoring case, so "consolewindowclass" counts but "Console" does
    /// not.
    /// </summary>
    public static bool IsTerminalClass(string? className) =>
        !string.IsNullOrEmpty(className) && Array.Exists(TerminalClasses, c => c.Equals(className, StringComparison.OrdinalIgnoreCase));

    /// <summary>Is the focus window — or the window that owns it — a terminal?</summary>
    public static bool IsTerminalFront(string? frontClass, string? rootOwnerClass) =>
        IsTerminalClass(frontClass) || IsTerminalClass(rootOwnerClass);

    /// <summary>As above, plus the owning program's name — the terminals that carry no terminal
    /// class name of their own.</summary>
    public static bool IsTerminalFront(string? frontClass, string? rootOwnerClass, string? frontProcess) =>
        IsTerminalFront(frontClass, rootOwnerClass) || IsTerminalProcess(frontProcess);
}
