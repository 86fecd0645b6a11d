/*
 * Checks the one-dialog rules and the sign-in parking without any window, by feeding fixed facts
 * to DialogRules and a bare SignInParking and passing each outcome to the caller's check callback.
 * The sections run in order: whether another dialog may open, the 終了 and installer quit paths,
 * parking and release, the timed wait on a dialog's close, and recognising the second-dialog COM
 * error. The dialogs are plain objects, which is enough because SignInParking only compares
 * references. The timed section involves real delays and a thread-pool continuation, so it waits
 * with generous timeouts instead of assuming timing.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace PelraTia.App.Services;

// The one-dialog rules and the sign-in parking, checked without WinUI.
public static class DialogRulesSelftest
{
    /// <summary>
    /// check gets each condition with its description and say gets a section heading; what a false
    /// result leads to is up to the caller.
    /// </summary>
    public static void Run(Action<bool, string> check, Action<string> say)
    {
        say("--- one dialog at a time ---");
        check(DialogRules.CanOpenAnother(0, false), "dialogs: with nothing open, a dialog may be put up");
        check(!DialogRules.CanOpenAnother(1, false), "dialogs: with one dialog open, a second may not");
        check(!DialogRules.CanOpenAnother(3, false), "dialogs: with several counted open, none more");
        check(!DialogRules.CanOpenAnother(0, true), "dialogs: while the sign-in dialog is up, no other");
        check(!DialogRules.CanOpenAnother(1, true), "dialogs: sign-in and another up together, none more");
        // A tally of -1 still allows a dialog because CanOpenAnother tests othersOpen <= 0, so one
        // decrement too many cannot lock the window.
        check(DialogRules.CanOpenAnother(-1, false), "dialogs: a tally that went below zero does not lock the window for good");

        check(DialogRules.ForQuit(0, false) == DialogRules.QuitPath.Ask, "dialogs: 終了 with nothing up asks");
        check(DialogRules.ForQuit(0, true) == DialogRules.QuitPath.PutSignInAwayThenAsk,
            "dialogs: 終了 with only the sign-in up puts it away, then asks");
        check(DialogRules.ForQuit(1, false) == DialogRules.QuitPath.NothingAsked, "dialogs: 終了 with another dialog up asks nothing");
        // Another dialog up outweighs the sign-in: othersOpen of 1 fails the <= 0 test before
        // signInOpen is looked at.
        check(DialogRules.ForQuit(1, true) == DialogRules.QuitPath.NothingAsked,
            "dialogs: 終了 with the sign-in and another dialog up asks nothing (the sign-in is not put away)");
        check(DialogRules.ForQuit(-1, true) == DialogRules.QuitPath.PutSignInAwayThenAsk,
            "dialogs: a tally below zero counts as no other dialog for 終了 too");
        check(DialogRules.ForQuit(0, false) == DialogRules.QuitPath.Ask && DialogRules.CanOpenAnother(0, false),
            "dialogs: 終了's question may be put up exactly when nothing else is up");

        check(DialogRules.ForInstaller(false, 0, false) == DialogRules.InstallerPath.Ask,
            "dialogs: the installer's quit with nothing up asks");
        check(DialogRules.ForInstaller(false, 0, true) == DialogRules.InstallerPath.PutSignInAwayThenAsk,
            "dialogs: the installer's quit with only the sign-in up puts it away, then asks (a no brings it back)");
        // quitQuestionUp is tested first in ForInstaller, so it wins whatever else is up.
        check(DialogRules.ForInstaller(true, 1, false) == DialogRules.InstallerPath.WaitForQuitQuestion
            && DialogRules.ForInstaller(true, 0, true) == DialogRules.InstallerPath.WaitForQuitQuestion,
            "dialogs: the installer's quit while a quit question is up waits for its answer (held, not declined)");
        check(DialogRules.ForInstaller(false, 1, false) == DialogRules.InstallerPath.WaitForOthers
            && DialogRules.ForInstaller(false, 1, true) == DialogRules.InstallerPath.WaitForOthers,
            "dialogs: the installer's quit with another dialog up waits for it to close (the sign-in is not put away then)");
        check(DialogRules.ForInstaller(false, -1, false) == DialogRules.InstallerPath.Ask,
            "dialogs: a tally below zero counts as no other dialog for the installer too");

        // One instance is shared by the checks below, so their order matters: Park comes before
        // the parked checks, and Release before the later MayShow reads.
        var parking = new SignInParking();
        object signIn = new object();
        object other = new object();
        check(parking.MayShow && !parking.IsParked(signIn) && DialogRules.ClosedIsCancel(false, false),
            "dialogs: nothing parked: a sign-in may be shown and its Closed is the person's cancel");
        parking.Park(signIn);
        check(!parking.MayShow && parking.IsParked(signIn) && !parking.IsParked(other),
            "dialogs: a parked sign-in: none is shown meanwhile (the status poll cannot bring one back), only it is parked");
        check(!DialogRules.ClosedIsCancel(false, parking.IsParked(signIn)) && DialogRules.ClosedIsCancel(false, parking.IsParked(other)),
            "dialogs: the parked dialog's Closed is not a cancel (the browser wait lives); another dialog's still is");
        check(!DialogRules.ClosedIsCancel(true, false), "dialogs: a dialog the model closed is not a cancel either (as before)");
        // Release reports true only once: the first call finds the dialog and clears it, MayShow
        // is then true, and the second call finds nothing and returns false.
        check(parking.Release() && parking.MayShow && !parking.Release(),
            "dialogs: a no lets it go: the window may show the sign-in again, once");

        // lateCalls is shared by both timed checks and read with Volatile because late runs on a
        // thread-pool continuation.
        int lateCalls = 0;
        // A completed task wins WhenAny at once, so true comes back and no continuation is ever
        // attached.
        check(SignInParking.ClosedWithin(Task.CompletedTask, TimeSpan.FromSeconds(5), () => Interlocked.Increment(ref lateCalls))
                .Wait(TimeSpan.FromSeconds(10)) && Volatile.Read(ref lateCalls) == 0,
            "dialogs: a dialog that closes within the cap: the question is asked, nothing is brought back late");
        var pending = new TaskCompletionSource();
        // The 50 ms delay finishes first, so false is returned and late is attached to pending but
        // not yet run.
        Task<bool> timed = SignInParking.ClosedWithin(pending.Task, TimeSpan.FromMilliseconds(50),
            () => Interlocked.Increment(ref lateCalls));
        check(timed.Wait(TimeSpan.FromSeconds(10)) && !timed.Result && Volatile.Read(ref lateCalls) == 0,
            "dialogs: one that has not closed at the cap: nothing is asked, and nothing happens yet");
        pending.SetResult();
        // The continuation runs on the default scheduler after SetResult, so the count is polled
        // for up to ten seconds rather than read once.
        bool broughtBack = SpinWait.SpinUntil(() => Volatile.Read(ref lateCalls) == 1, TimeSpan.FromSeconds(10));
        check(broughtBack, "dialogs: ... and when it does close, late, it is brought back (called once), not cancelled");
        // MayShow is true here because of the Release above, not because of the timed section.
        check(DialogRules.ForQuit(0, true) == DialogRules.QuitPath.PutSignInAwayThenAsk && parking.MayShow,
            "dialogs: (the menu parks the sign-in only when it is the only dialog, and it is the one that comes back)");

        check(DialogRules.IsSecondDialogError(new COMException("Only a single ContentDialog can be open at any time.", unchecked((int)0x80000019))),
            "dialogs: WinUI's second-dialog error (0x80000019) is recognised");
        // Same exception type with a different code, to show only the one HResult is matched.
        check(!DialogRules.IsSecondDialogError(new COMException("other", unchecked((int)0x80004005))),
            "dialogs: another COM error is not taken for it (nothing else is swallowed)");
        // Matching message text without a COMException and its code is not enough.
        check(!DialogRules.IsSecondDialogError(new InvalidOperationException("Only a single ContentDialog can be open at any time.")),
            "dialogs: only a COMException with that code counts, not the words");
    }
}
