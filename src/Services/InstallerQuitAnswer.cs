using System;
using System.Threading;

namespace PelraTia.App.Services;

/// <summary>
/// The app's side of the installer's quit request, over named events beside the request event N:
/// <list type="bullet">
/// <item>N (auto-reset, set by the installer): "please quit". The answer "yes" is the app quitting,
/// which gives the single-instance name up.</item>
/// <item>N.held (manual-reset, set by the app): "wait" while a question or a file save is open.</item>
/// <item>N.declined (manual-reset, set by the app): "no", at once.</item>
/// <item>N.withdrawn (manual-reset, set by the installer): the request is taken back; an open
/// question goes away.</item>
/// </list>
/// The installer reads the name first: once it is gone the app has quit, whatever the events say.
/// </summary>
public sealed class InstallerQuitAnswer
{
    readonly EventWaitHandle _held, _declined, _withdrawn;
    readonly object _gate = new();
    int _holds;

    internal InstallerQuitAnswer(string name)
    {
        _held = new EventWaitHandle(false, EventResetMode.ManualReset, name + ".held");
        _declined = new EventWaitHandle(false, EventResetMode.ManualReset, name + ".declined");
        _withdrawn = new EventWaitHandle(false, EventResetMode.ManualReset, name + ".withdrawn");
    }

    /// <summary>A new request: the last one's "no" and withdrawal no longer stand.</summary>
    public void Asked()
    {
        Signal(_declined, false, "declined");
        Signal(_withdrawn, false, "withdrawn");
    }

    /// <summary>Holds overlap (a question and a file save), so they are counted; ".held" is set from
    /// the first until the last is disposed.</summary>
    public IDisposable Hold(string why)
    {
        lock (_gate) if (_holds++ == 0) Signal(_held, true, "held");
        NativeLog.Write($"quit: the installer is asked to wait ({why})");
        return new Release(() =>
        {
            lock (_gate) if (--_holds == 0) Signal(_held, false, "held");
        });
    }

    /// <summary>A token cancelled when the installer withdraws its request, and what stops watching.</summary>
    public (CancellationToken, IDisposable) WithdrawnToken()
    {
        var cancel = new CancellationTokenSource();
        RegisteredWaitHandle? wait = null;
        try
        {
            wait = ThreadPool.RegisterWaitForSingleObject(_withdrawn, (_, _) =>
            {
                NativeLog.Write("quit: the installer withdrew its request");
                try { cancel.Cancel(); } catch (ObjectDisposedException) { }
            }, null, Timeout.Infinite, true);
        }
        catch (Exception e)
        {
            NativeLog.Write($"quit: the installer's withdrawal cannot be heard ({e.GetType().Name})");
        }
        return (cancel.Token, new Release(() => { wait?.Unregister(null); cancel.Dispose(); }));
    }

    public void Declined() => Signal(_declined, true, "declined");

    static void Signal(EventWaitHandle e, bool on, string what)
    {
        try { if (!(on ? e.Set() : e.Reset())) NativeLog.Write($"quit: the \"{what}\" event could not be {(on ? "set" : "reset")}"); }
        catch (Exception x) { NativeLog.Write($"quit: the \"{what}\" event failed ({x.GetType().Name})"); }
    }

    sealed class Release(Action release) : IDisposable
    {
        int _done;
        public void Dispose() { if (Interlocked.Exchange(ref _done, 1) == 0) release(); }
    }
}
