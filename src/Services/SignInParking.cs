using System;
using System.Threading.Tasks;

namespace PelraTia.App.Services;

// The sign-in dialog, parked while another question is asked. The
// runtime's wait behind the dialog goes on while the dialog is hidden, so
// the parked dialog's Closed is not a person's cancel. Only one dialog may
// be up at a time, so while one is parked the window shows none.
public sealed class SignInParking
{
    // What is up now; null when nothing is parked.
    public object? Parked { get; private set; }

    /// <summary>
    /// Replaces whatever was parked; only one dialog is ever held here.
    /// </summary>
    public void Park(object dialog) => Parked = dialog;

    public bool IsParked(object dialog) => Parked == dialog;

    // The window may show the dialog only while nothing is parked.
    public bool MayShow => Parked is null;

    // Whether `closed` finishes within `cap`. If it has not by then, false
    // is returned, and `late` is called once when the wait does end.
    public static async Task<bool> ClosedWithin(Task closed, TimeSpan cap, Action late)
    {
        // The delay is not cancelled when the dialog closes first; it just runs out unobserved.
        if (await Task.WhenAny(closed, Task.Delay(cap)) == closed) return true;
        // The continuation is not awaited, so the late callback runs on a pool thread after this
        // method has already returned false.
        closed.ContinueWith(_ => late(), TaskScheduler.Default);
        return false;
    }

    // The cancel path calls this when the dialog it closed was the parked
    // one. Returns whether there was one, so the caller knows to let that
    // dialog's wait finish instead of treating the Closed as a person's
    // cancel.
    public bool Release()
    {
        // Releasing twice returns false the second time, so the caller lets a parked wait go on at
        // most once.
        bool was = Parked is not null;
        Parked = null;
        return was;
    }
}
