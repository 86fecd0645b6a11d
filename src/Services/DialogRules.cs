using System;
using System.Runtime.InteropServices;

namespace PelraTia.App.Services;

// The window puts up at most one ContentDialog at any moment. WinUI
// refuses a second with "Only a single ContentDialog can be open at any
// time" (0x80000019).
//
// This is the whole question of which dialog may go up, and of what the
// window does about one already up, answered as pure facts so the rules
// can be proven without WinUI; MainWindow carries the tally of dialogs open
// and supplies the facts.
public static class DialogRules
{
    // A second dialog can still slip through, and that throw then carries
    // out of the event handler and takes the process down. Recognising
    // exactly this code (not any other COM error) turns a potential crash
    // into a dialog that is refused.
    public const int SecondDialogHResult = unchecked((int)0x80000019);

    // Whether one more dialog may go up: none counted open (a tally below
    // zero counts as none) and the sign-in dialog not up.
    public static bool CanOpenAnother(int othersOpen, bool signInOpen)
        => othersOpen <= 0 && !signInOpen;

    // 終了 while a job still runs. With nothing up it asks. When the
    // sign-in dialog is the only one up, it is put away first (a no brings
    // it back). Any other dialog up means nothing is asked, rather than
    // stacking a second dialog on top of the one still up.
    public static QuitPath ForQuit(int othersOpen, bool signInOpen)
        => othersOpen <= 0
            ? (signInOpen ? QuitPath.PutSignInAwayThenAsk : QuitPath.Ask)
            : QuitPath.NothingAsked;

    // The installer's quit request. While a quit question is up it waits
    // for that answer. Otherwise it goes as 終了 does, except that with
    // another dialog up it waits for that one to close.
    public static InstallerPath ForInstaller(bool quitQuestionUp, int othersOpen, bool signInOpen)
        => quitQuestionUp ? InstallerPath.WaitForQuitQuestion
        : othersOpen <= 0
            ? (signInOpen ? InstallerPath.PutSignInAwayThenAsk : InstallerPath.Ask)
            : InstallerPath.WaitForOthers;

    // A dialog's Closed is the person's cancel only when the model did not
    // close it and it was not the parked sign-in dialog.
    public static bool ClosedIsCancel(bool closedByModel, bool parkedForQuit)
        => !closedByModel && !parkedForQuit;

    /// <summary>
    /// Matches on the HResult alone, so a COMException with that code counts whatever its message
    /// says.
    /// </summary>
    public static bool IsSecondDialogError(Exception e)
        => e is COMException ce && ce.HResult == SecondDialogHResult;

    /// <summary>
    /// QuitPath.NothingAsked means the quit goes unasked; it is not queued for later.
    /// </summary>
    public enum QuitPath { Ask, PutSignInAwayThenAsk, NothingAsked }
    /// <summary>
    /// WaitForQuitQuestion is checked before the tally, so a quit question up wins even when other
    /// dialogs are counted open.
    /// </summary>
    public enum InstallerPath { Ask, PutSignInAwayThenAsk, WaitForQuitQuestion, WaitForOthers }
}
