using System;
using System.Threading;

namespace PelraTia.App.Services;

public enum QuotaBuy { Extra, Upgrade, Retrain, ExtraUse }

/// <summary>The commands the tray menu offers.</summary>
public enum TrayCommand
{
    Capture, Paste, OpenWindow, Files, Onboarding, AnotherUse, AiConnect,
    Profile, WritingLang, InputForm, LoginItem, CheckUpdates, AccountPage, PurchasePage,
    SignOut, Licenses, Unload, Quit,
}

/// <summary>The onboarding's phases.</summary>
public enum OnbPhase { Connecting, Unreachable, Intro, Route, Write, Upload, Done }

/// <summary>
/// <para>What "exit" asks, as on the Mac. Plain when nothing is on its way; the split
/// question when a run in pieces is running and its end is not waiting for the Setup; the file question
/// when a file run is in the air. WinSparkle's <c>can_shutdown</c>,
/// which asks the same question when it is about to restart the app for the Setup, passes the yes on to
/// WinSparkle, and the yes is remembered for the 2 minutes the Setup can take.</para>
///
/// <para>The two rules — which question, and for how long a yes stands — are plain arithmetic, so the
/// window's thread and WinSparkle's thread decide them alike, and the self-test checks them.</para>
/// </summary>
public static class QuitRules
{
    public enum Ask
    {
        /// <summary>Nothing is on its way: the plain question.</summary>
        Plain,

        /// <summary>A run in pieces is running and its end is not waiting for the Setup — the split question.</summary>
        Split,

        /// <summary>A file run — the file question.</summary>
        Files,
    }

    /// <param name="splitRun">A run's end is under way and not waiting for the Setup.</param>
    /// <param name="filesRun">A file run is in the air.</param>
    public static Ask For(bool splitRun, bool filesRun)
        => filesRun ? Ask.Files : splitRun ? Ask.Split : Ask.Plain;

    /// <summary>The string keys a question asks with (title, body) — null for a plain quit, which asks none
    /// of these (the window's own menu asks its own "Quit?"). One truth, two readers: the window and the
    /// self-test.</summary>
    public static (string Title, string Body)? Keys(Ask ask) => ask switch
    {
        Ask.Split => ("split_quit_title", "split_quit_body"),
        Ask.Files => ("files_quit_title", "files_quit_body"),
        _ => null,
    };

    /// <summary>How long a yes to the quit question counts.</summary>
    public static readonly TimeSpan AgreedFor = TimeSpan.FromMinutes(2);

    /// <summary>The buttons' keys: [0] quits anyway, [1] keeps the app running.</summary>
    public static readonly (string Confirm, string Keep) Buttons = ("split_quit_confirm", "split_quit_keep");

    /// <summary>Whether an answer to the question should be remembered as the agreement:
    /// only a yes to a question about a run. A yes given at once —
    /// nothing on its way (<see cref="Ask.Plain"/>) — must not be kept, or a run started within the two
    /// minutes would be cut off without being asked about. A no is never kept.</summary>
    public static bool RecordsAgreement(Ask ask, bool yes)
        => yes && ask != Ask.Plain;

    /// <summary>Whether an agreement given at <paramref name="agreedAt"/> still stands at
    /// <paramref name="now"/> — the Setup may take two minutes before it asks for the restart, so the
    /// agreement holds for that long. A clock set back never makes an old agreement stand.</summary>
    public static bool AgreementHolds(DateTime? agreedAt, DateTime now)
        => agreedAt is DateTime then && now >= then && now - then < AgreedFor;
}

/// <summary>
/// The remembered yes to the quit question: when it was given, and whether it still stands.
/// An object, not static state, so the self-test can feed it its own clock.
/// </summary>
public sealed class QuitAgreement
{
    /// <summary>Ticks (UTC) of the agreement (0 when none) — atomic because <see cref="Forget"/> runs on
    /// WinSparkle's own thread.</summary>
    private long _atTicks;

    /// <summary>
    /// A later yes overwrites an earlier one and so restarts the two minutes. The write is atomic
    /// because Forget may run on WinSparkle's thread.
    /// </summary>
    public void Agree(DateTime nowUtc)
        => Interlocked.Exchange(ref _atTicks, nowUtc.Ticks);

    /// <summary>Lets a remembered agreement go: after WinSparkle's
    /// error or cancel the restart never comes, so the next request is asked again.</summary>
    public void Forget() => Interlocked.Exchange(ref _atTicks, 0);

    /// <summary>
    /// A stored zero reads as no agreement. Otherwise it holds for now in [at, at + AgreedFor), and
    /// an earlier clock reading gives false.
    /// </summary>
    public bool Holds(DateTime nowUtc)
    {
        var at = Interlocked.Read(ref _atTicks);
        return QuitRules.AgreementHolds(at == 0 ? null : new DateTime(at, DateTimeKind.Utc), nowUtc);
    }
}

/// <summary>
/// The window rules' self-test, driven from the entry's self-test like the other
/// *Selftest methods — the rule tables are plain arithmetic, no window needed.
/// </summary>
public static class WindowRulesSelftest
{
    public static void Run(Action<bool, string> check, Action<string> say)
    {
        say("--- the hotkey toast ---");
        check(HudRules.StayMs(1) == 2500, "hud: one line stays 2.5 s (the Mac's)");
        // 2500 + 1200×1 = 3700 and 2500 + 1200×2 = 4900.
        check(HudRules.StayMs(2) == 3700 && HudRules.StayMs(3) == 4900, "hud: 1.2 s more for every line past the first");
        // Lines − 1 is clamped to 4, so both 5 and 9 lines give 2500 + 4800 = 7300.
        check(HudRules.StayMs(5) == 7300 && HudRules.StayMs(9) == 7300, "hud: at most four lines more (7.3 s)");
        // 0 − 1 clamps to 0, which gives the single-line 2500.
        check(HudRules.StayMs(0) == 2500, "hud: a count below one is one line");
        check(true, "hud: the text wraps at 260 and the toast sits 20 inside (the Mac's)");
        var o = HudRules.Origin(0, 0, 1920, 1032, 300, 50, 1.0);
        // 1920 − 300 − 20 = 1600 and 1032 − 50 − 20 = 962.
        check(o.X == 1600 && o.Y == 962, "hud: bottom right of a 1920x1032 work area at 100%: 20 px in from the right and the bottom");
        o = HudRules.Origin(-2560, 0, 2560, 1400, 600, 100, 2.0);
        // The gap is 20×2.0 = 40, so x = −2560 + 2560 − 600 − 40 = −640 and y = 1400 − 100 − 40 =
        // 1260.
        check(o.X == -640 && o.Y == 1260, "hud: on a screen left of the main one at 200%: the edge gap is 40 px");
        o = HudRules.Origin(1920, 200, 1280, 984, 250, 60, 1.25);
        // The gap is 20×1.25 = 25, and the area's own origin is added to both coordinates.
        check(o.X == 2925 && o.Y == 1099, "hud: a work area that does not start at 0 (a second screen, a taskbar on top): its own corner");

        say("--- the person-icon menu ---");
        check(MenuRules.AccountItems(true) && !MenuRules.AccountItems(false), "menu: the account's items only with the cloud engine");
        var (shown, enabled) = MenuRules.CheckUpdates(storeBuild: false, running: true, checking: false);
        check(shown && enabled, "menu: updates: running and idle: shown and pressable");
        (shown, enabled) = MenuRules.CheckUpdates(storeBuild: false, running: true, checking: true);
        check(shown && !enabled, "menu: updates: while a check is under way: shown, off");
        (shown, enabled) = MenuRules.CheckUpdates(storeBuild: false, running: false, checking: false);
        check(shown && !enabled, "menu: updates: WinSparkle not running: shown, off");
        (shown, enabled) = MenuRules.CheckUpdates(storeBuild: true, running: true, checking: false);
        check(!shown && !enabled, "menu: updates: the Store build has no item");
        var t = new DateTime(2026, 10, 27, 12, 0, 0, DateTimeKind.Utc);
        check(!MenuRules.StillChecking(null, t), "menu: no check begun: not checking");
        check(MenuRules.StillChecking(t, t.AddSeconds(30)), "menu: a check begun 30 s ago: still checking");
        // The cap is exclusive, so exactly five minutes after the stamp already counts as over.
        check(!MenuRules.StillChecking(t, t + MenuRules.CheckingCap), "menu: a check never reported over is over after the cap");
        // A now earlier than the stamp fails the now >= at test.
        check(!MenuRules.StillChecking(t, t.AddSeconds(-5)), "menu: a clock set back does not keep the item off");

        say("--- what quitting asks ---");
        check(QuitRules.For(false, false) == QuitRules.Ask.Plain && QuitRules.Keys(QuitRules.Ask.Plain) is null,
            "quit: nothing on its way: the plain question (the menu's), no run's question");
        check(QuitRules.For(true, false) == QuitRules.Ask.Split
            && QuitRules.Keys(QuitRules.Ask.Split) is ("split_quit_title", "split_quit_body"),
            "quit: a run in pieces: the split question");
        check(QuitRules.For(false, true) == QuitRules.Ask.Files
            && QuitRules.Keys(QuitRules.Ask.Files) is ("files_quit_title", "files_quit_body"),
            "quit: a file run: the file question");
        // In For, a file run is tested first, so it wins over a split run.
        check(QuitRules.For(true, true) == QuitRules.Ask.Files, "quit: both (cannot happen): the file run's question");
        check(QuitRules.Buttons is ("split_quit_confirm", "split_quit_keep"), "quit: either question has the split question's two buttons");
        var then = new DateTime(2026, 10, 28, 22, 0, 0, DateTimeKind.Utc);
        check(!QuitRules.AgreementHolds(null, then), "quit: no yes given: nothing stands");
        check(QuitRules.AgreementHolds(then, then.AddSeconds(5)), "quit: a yes to the update 5 s ago stands (the Setup's signal is not asked again)");
        // The end is exclusive, so exactly AgreedFor after the yes no longer holds.
        check(!QuitRules.AgreementHolds(then, then + QuitRules.AgreedFor), "quit: a yes stands no longer than its while");
        check(!QuitRules.AgreementHolds(then, then.AddSeconds(-1)), "quit: a clock set back does not make an old yes stand");

        var qa = new QuitAgreement();
        check(!qa.Holds(then), "quit: (no yes yet)");
        qa.Agree(then);
        // One second holds. Three minutes is past the two-minute while.
        check(qa.Holds(then.AddSeconds(1)) && !qa.Holds(then.AddMinutes(3)), "quit: the agreement holds for its while, then goes");
        qa.Agree(then);
        qa.Forget();
        check(!qa.Holds(then.AddSeconds(1)), "quit: WinSparkle's error or cancel after the yes lets it go at once: the next request is asked again");
        // A Forget on an empty agreement only writes zero again, and a new Agree then stands as
        // usual.
        qa.Forget(); qa.Agree(then.AddSeconds(10));
        check(qa.Holds(then.AddSeconds(11)), "quit: after a forget, a new yes stands again (and a second forget is no harm)");
        // Only a yes to the split or file question is kept. A plain yes is not, so a run started
        // within the two minutes is still asked about.
        check(!QuitRules.RecordsAgreement(QuitRules.Ask.Plain, true), "quit: a yes given at once (nothing on its way) is not kept: a run started next is asked about");
        check(QuitRules.RecordsAgreement(QuitRules.Ask.Files, true) && QuitRules.RecordsAgreement(QuitRules.Ask.Split, true),
            "quit: a yes to the question about a run, asked, is kept for the Setup's signal");
        check(!QuitRules.RecordsAgreement(QuitRules.Ask.Files, false) && !QuitRules.RecordsAgreement(QuitRules.Ask.Split, false), "quit: a no is never kept");

        say("--- the start-up problem ---");
        check(AppModel.StartupProblemLines(null, null).Count == 0, "startup: nothing unreadable, nothing failed: no dialog");
        var both = AppModel.StartupProblemLines("C:\\copy\\app_strings.ja.json: unexpected end", "C:\\state\\server.out");
        check(both.Count == 2 && both[0].StartsWith("C:\\copy\\", StringComparison.Ordinal) && both[1] == "C:\\state\\server.out",
            "startup: the copy file's error first, then where the engine's problem is (the Mac's order)");
        check(AppModel.StartupProblemLines(" ", "x").Count == 1 && AppModel.StartupProblemLines("x", "x").Count == 1,
            "startup: a blank line or the same place twice is not repeated");
    }
}
