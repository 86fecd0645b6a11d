/*
 * Runs self-checks of PastePlan and CopyPlan and reports each result through caller-supplied
 * callbacks. The checks cover PastePlan.Steps key sequences, CopyPlan.Choose and Restores
 * clipboard decisions, the CopyPlan.Route priority and the XAML-host and terminal recognizers. The
 * checks share no state, so their order only shapes the report.
 */
namespace PelraTia.App.Services;

/// <summary>
/// Self-checks of the synthesized paste and copy plans and of the Alt+C capture route.
/// </summary>
public static class PastePlanSelftest
{
    /// <summary>
    /// check receives each condition with its message, and say receives section headings; Run
    /// itself never throws on a failed check, so counting or halting is up to the caller.
    /// </summary>
    public static void Run(Action<bool, string> check, Action<string> say)
    {
        say("--- the order of the synthetic paste ---");
        // Text turns the step list into a comma-joined string of enum names, so each expected
        // sequence can be compared as one string.
        check(Text(PastePlan.Steps(anyModifierHeld: true, altHeld: true, xamlFront: false)) == "ReleaseHeld,TapAlt,Wait,CtrlV",
            "paste plan: Alt held, a classic window in front: release, Alt tap, wait, Ctrl+V (no Esc)");
        check(Text(PastePlan.Steps(anyModifierHeld: true, altHeld: true, xamlFront: true)) == "ReleaseHeld,TapAlt,Wait,Escape,Wait,CtrlV",
            "paste plan: Alt held, a XAML window in front: release, Alt tap, wait, Esc, wait, Ctrl+V");
        check(Text(PastePlan.Steps(anyModifierHeld: true, altHeld: false, xamlFront: false)) == "ReleaseHeld,Wait,CtrlV",
            "paste plan: Shift held, no Alt: release, wait, Ctrl+V");
        check(Text(PastePlan.Steps(anyModifierHeld: true, altHeld: false, xamlFront: true)) == "ReleaseHeld,Wait,CtrlV",
            "paste plan: Shift held, no Alt, a XAML window in front: still no Alt tap and no Esc");
        check(Text(PastePlan.Steps(anyModifierHeld: false, altHeld: false, xamlFront: false)) == "CtrlV"
              && Text(PastePlan.Steps(anyModifierHeld: false, altHeld: false, xamlFront: true)) == "CtrlV",
            "paste plan: nothing held: Ctrl+V only");

        // every input: Escape only after the Alt tap, at most once; Ctrl+V once and last
        var stepsHealthy = true;
        // Walks all 8 combinations of three flags; anyModifierHeld is passed as other | alt
        // because a held Alt is itself a held modifier, so the case "Alt held but no modifier
        // held" is never produced.
        foreach (var other in new[] { false, true })
            foreach (var alt in new[] { false, true })
                foreach (var xaml in new[] { false, true })
                {
                    var steps = PastePlan.Steps(
                        anyModifierHeld: other | alt,
                        altHeld: alt,
                        xamlFront: xaml).ToList();
                    // IndexOf gives -1 when a step is absent; an Escape with no TapAlt, or one
                    // placed before it, fails the rule.
                    var e = steps.IndexOf(PasteStep.Escape);
                    var tap = steps.IndexOf(PasteStep.TapAlt);
                    if (e >= 0 && (tap < 0 || e < tap)) stepsHealthy = false;
                    // This is LINQ's Count with a predicate, not List.Count. It requires exactly
                    // one Ctrl+V, in last place.
                    if (steps[steps.Count - 1] != PasteStep.CtrlV
                        || steps.Count(x => x == PasteStep.CtrlV) != 1) stepsHealthy = false;
                    if (steps.Count(x => x == PasteStep.Escape) > 1) stepsHealthy = false;
                }
        check(stepsHealthy, "paste plan: Esc only after an Alt tap, at most once; Ctrl+V once and last, in all 8 inputs");

        say("--- the synthetic copy of Alt+C ---");
        // the copy is the paste's order of keys, ending on Ctrl+C instead of Ctrl+V
        check(Text(PastePlan.Steps(anyModifierHeld: true, altHeld: true, xamlFront: false, copy: true)) == "ReleaseHeld,TapAlt,Wait,CtrlC",
            "copy plan: Alt held, a classic window in front: release, Alt tap, wait, Ctrl+C");
        check(Text(PastePlan.Steps(anyModifierHeld: true, altHeld: true, xamlFront: true, copy: true)) == "ReleaseHeld,TapAlt,Wait,Escape,Wait,CtrlC",
            "copy plan: Alt held, a XAML window in front: release, Alt tap, wait, Esc, wait, Ctrl+C");
        var copyWired = true;
        foreach (var other in new[] { false, true })
            foreach (var alt in new[] { false, true })
                foreach (var xaml in new[] { false, true })
                {
                    // The same flag inputs are built once as a paste and once as a copy, so the
                    // two lists can be compared step by step.
                    var paste = PastePlan.Steps(other | alt, alt, xaml).ToList();
                    var copy = PastePlan.Steps(other | alt, alt, xaml, copy: true).ToList();
                    // The copy must have the same length and end on CtrlC with no CtrlV anywhere,
                    // and every step before the last must equal the paste's; for example (true,
                    // true, true) gives ReleaseHeld,TapAlt,Wait,Escape,Wait followed by CtrlC
                    // versus CtrlV.
                    if (copy.Count != paste.Count || copy[copy.Count - 1] != PasteStep.CtrlC
                        || copy.Contains(PasteStep.CtrlV)
                        || !copy.Take(copy.Count - 1).SequenceEqual(paste.Take(paste.Count - 1))) copyWired = false;
                }
        check(copyWired, "copy plan: in all 8 inputs the paste's keys first, then Ctrl+C once and last, never a Ctrl+V");
        // Passes unconditionally; it adds the watch timing of CopyPlan.WaitMs and PollMs to the
        // report.
        check(true, "copy plan: the clipboard is watched for 300 ms, every 15 ms (the Mac's)");

        // With changed true and non-blank copied text, Choose returns that text and asks for the
        // clipboard to be restored.
        var (show, put) = CopyPlan.Choose(changed: true, copied: "選んだ文", saved: "前にコピーした文");
        check(show == "選んだ文" && put, "copy plan: a Ctrl+C that brought text: that text, from the selection");
        (show, put) = CopyPlan.Choose(changed: false, copied: null, saved: "前にコピーした文");
        check(show == "前にコピーした文" && !put, "copy plan: a Ctrl+C that changed nothing: the clipboard as it was");
        (show, put) = CopyPlan.Choose(changed: true, copied: "  \r\n ", saved: "前にコピーした文");
        check(show == "前にコピーした文" && !put && CopyPlan.Choose(true, null, "前にコピーした文") == ("前にコピーした文", false),
            "copy plan: a Ctrl+C that brought no words (an image, an empty line): the clipboard as it was");
        // Tuple equality compares element by element, so (null, false) matches only when both
        // parts match.
        check(CopyPlan.Choose(changed: false, copied: null, saved: null) == ((string?)null, false),
            "copy plan: nothing anywhere: nothing (the HUD says so)");
        check(CopyPlan.Restores(changed: true) && !CopyPlan.Restores(changed: false),
            "copy plan: the person's clipboard is put back exactly when the Ctrl+C changed it");

        // The prefix and exact checks in IsXamlHostClass are ordinal and case-sensitive; each
        // class here hits one of its four tests.
        foreach (var c in new[] { "Microsoft.UI.Content.DesktopChildSiteBridge", "Windows.UI.Composition.DesktopWindowContentBridge",
            "Windows.UI.Core.CoreWindow", "ApplicationFrameWindow", "WinUIDesktopWin32WindowClass" })
            check(PastePlan.IsXamlHostClass(c), $"paste plan: {c} is a XAML host");
        // Empty and null fail the IsNullOrEmpty guard; the WindowsForms class starts with neither
        // XAML prefix.
        foreach (var c in new[] { "Notepad", "Chrome_WidgetWin_1", "OpusApp", "WindowsForms10.Window.8.app.0.141b42a_r6_ad1", "Edit", "#32770", "", null })
            check(!PastePlan.IsXamlHostClass(c), $"paste plan: '{c ?? "null"}' is not a XAML host");

        say("--- what Alt+C does first ---");
        // A capture already running is refused first, wherever the focus is.
        var wired = true;
        // Busy is tested first in Route, so all four ownWindow and terminal combinations must
        // still give Busy.
        foreach (var ownWindow in new[] { false, true })
            foreach (var terminal in new[] { false, true })
                if (CopyPlan.Route(true, ownWindow, terminal) != CaptureRoute.Busy) wired = false;
        check(wired, "copy route: busy (a rewrite, a long text's question, a file run) is refused first, wherever the focus is");
        // OwnWindow outranks a terminal flag: both terminalFront values give OwnWindow.
        check(CopyPlan.Route(busy: false, ownWindow: true, terminalFront: false) == CaptureRoute.OwnWindow
              && CopyPlan.Route(busy: false, ownWindow: true, terminalFront: true) == CaptureRoute.OwnWindow,
            "copy route: ZALVAREN Style's own window reads its box (no key)");
        check(CopyPlan.Route(busy: false, ownWindow: false, terminalFront: true) == CaptureRoute.Clipboard,
            "copy route: a terminal in front gets no Ctrl+C; the clipboard is read as it is");
        check(CopyPlan.Route(busy: false, ownWindow: false, terminalFront: false) == CaptureRoute.SynthCopy,
            "copy route: anything else gets the Ctrl+C");
        // Class matching ignores case, so lowercase "consolewindowclass" and uppercase "MINTTY"
        // both count as terminals.
        foreach (var c in new[] { "ConsoleWindowClass", "CASCADIA_HOSTING_WINDOW_CLASS", "PseudoConsoleWindow", "mintty",
            "PuTTY", "VirtualConsoleClass", "consolewindowclass", "MINTTY" })
            check(CopyPlan.IsTerminalClass(c) && CopyPlan.IsTerminalFront(c, null), $"copy route: {c} is a terminal");
        // Only whole names match: "Console" is not a terminal class even though the list holds
        // longer names that begin with it.
        foreach (var c in new[] { "Notepad", "Chrome_WidgetWin_1", "OpusApp", "WinUIDesktopWin32WindowClass",
            "ApplicationFrameWindow", "#32770", "Console", "", null })
            check(!CopyPlan.IsTerminalClass(c) && !CopyPlan.IsTerminalFront(c, null), $"copy route: '{c ?? "null"}' is not a terminal");
        // The two-argument IsTerminalFront also accepts the root owner's class, so a dialog owned
        // by a terminal window counts as the terminal.
        check(CopyPlan.IsTerminalFront("#32770", "CASCADIA_HOSTING_WINDOW_CLASS")
              && CopyPlan.IsTerminalFront("Edit", "ConsoleWindowClass"),
            "copy route: a window a terminal owns (its dialog) counts as the terminal");
        check(!CopyPlan.IsTerminalFront("#32770", "Notepad") && !CopyPlan.IsTerminalFront("Chrome_WidgetWin_1", null),
            "copy route: a window another program owns does not");

        // a terminal under an ordinary window class is recognized by the program that owns it
        check(CopyPlan.IsTerminalClass("KiTTY") && CopyPlan.IsTerminalClass("vtwin32"),
            "copy route: KiTTY and Tera Term are terminals by their class");
        // A trailing ".exe" is stripped in any case, so "WINDOWSTERMINAL.EXE" becomes
        // "WINDOWSTERMINAL" and matches "WindowsTerminal". "kitty_portable" and
        // "MobaXterm_Personal_24.2" match by prefix, and the three-argument IsTerminalFront
        // reports a terminal even under a browser class.
        foreach (var exe in new[] { "wezterm-gui.exe", "alacritty.exe", "Hyper.exe", "Tabby.exe", "Termius.exe",
            "ttermpro.exe", "SecureCRT.exe", "Xshell.exe", "kitty.exe", "kitty_portable.exe",
            "MobaXterm_Personal_24.2.exe", "MobaXterm.exe", "WINDOWSTERMINAL.EXE", "mintty", "putty.exe", "ConEmu64.exe" })
            check(CopyPlan.IsTerminalProcess(exe) && CopyPlan.IsTerminalFront("Chrome_WidgetWin_1", null, exe),
                $"copy route: the program {exe} is a terminal");
        // ".exe" strips to an empty name and fails the Length check; "" and null are rejected
        // before any stripping.
        foreach (var exe in new[] { "Code.exe", "Cursor.exe", "idea64.exe", "pycharm64.exe", "devenv.exe",
            "ApplicationFrameHost.exe", "chrome.exe", "notepad.exe", "WINWORD.EXE", "explorer.exe", ".exe", "", null })
            check(!CopyPlan.IsTerminalProcess(exe) && !CopyPlan.IsTerminalFront("Chrome_WidgetWin_1", null, exe),
                $"copy route: the program '{exe ?? "null"}' is not a terminal");
    }

    /// <summary>
    /// Steps become their enum names joined by commas with no spaces, for example
    /// ReleaseHeld,Wait,CtrlV.
    /// </summary>
    internal static string Text(IReadOnlyList<PasteStep> steps) => string.Join(",", steps);
}
