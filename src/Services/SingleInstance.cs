using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace PelraTia.App.Services;

/// <summary>
/// One copy of the app a session. The named mutex's existence means "the app runs" (the installer's
/// running-app check looks only for that), so it is opened unowned and kept by its handle: closing a
/// handle works from any thread, where releasing an owned mutex off its thread would throw.
/// </summary>
public sealed class SingleInstance : IDisposable
{
    readonly Mutex? _name;
    readonly object _gate = new();
    bool _disposed;
    EventWaitHandle? _activate, _quit;
    RegisteredWaitHandle? _activateWait, _quitWait;

    public bool IsPrimary { get; }

    /// <summary>The answer to the installer's quit request; null until ListenForQuit has its events.</summary>
    public InstallerQuitAnswer? QuitAnswer { get; private set; }

    SingleInstance(Mutex? name, bool primary) { _name = name; IsPrimary = primary; }

    public static SingleInstance Claim(string name)
    {
        try
        {
            var mutex = new Mutex(false, name, out bool createdNew);
            if (createdNew) return new SingleInstance(mutex, true);
            mutex.Dispose();
            return new SingleInstance(null, false);
        }
        catch (UnauthorizedAccessException)
        {
            // The name exists but is not ours to open: another copy holds it.
            return new SingleInstance(null, false);
        }
        catch (Exception e)
        {
            // Better a second copy than an app that cannot start at all.
            NativeLog.Write($"launch: the single-instance name could not be made ({e.GetType().Name}: {e.Message}); starting without it");
            return new SingleInstance(null, true);
        }
    }

    /// <summary>True when the running copy listens and was signalled; false while it is still starting.</summary>
    public static bool AskPrimaryToActivate(string eventName)
    {
        try
        {
            if (!EventWaitHandle.TryOpenExisting(eventName, out var activate)) return false;
            // This launch is the foreground process (the person just started it), so it may hand
            // the foreground on; without that the running copy's BringToFront would only flash.
            try { AllowSetForegroundWindow(AsfwAny); } catch (Exception) { }
            using (activate) return activate.Set();
        }
        catch (Exception e)
        {
            NativeLog.Write($"launch: the running copy could not be asked to come forward ({e.GetType().Name})");
            return false;
        }
    }

    /// <summary>onActivate runs on a pool thread; the caller marshals it to its window.</summary>
    public void ListenForActivation(Action onActivate, string eventName)
    {
        lock (_gate)
        {
            if (_disposed || _activate is not null) return;
            try
            {
                _activate = new EventWaitHandle(false, EventResetMode.AutoReset, eventName);
                _activateWait = ThreadPool.RegisterWaitForSingleObject(_activate,
                    (_, _) => Guarded(onActivate, "the activation request"), null, Timeout.Infinite, false);
            }
            catch (Exception e)
            {
                NativeLog.Write($"launch: a second launch cannot bring this window forward ({e.GetType().Name}: {e.Message})");
            }
        }
    }

    /// <summary>onQuit runs on a pool thread. The events of the answer are made before the request
    /// event, so an installer that finds the request event finds the answer's events too.</summary>
    public void ListenForQuit(Action onQuit, string eventName)
    {
        lock (_gate)
        {
            if (_disposed || _quit is not null) return;
            try
            {
                QuitAnswer = new InstallerQuitAnswer(eventName);
                _quit = new EventWaitHandle(false, EventResetMode.AutoReset, eventName);
                _quitWait = ThreadPool.RegisterWaitForSingleObject(_quit,
                    (_, _) => Guarded(onQuit, "the installer's quit request"), null, Timeout.Infinite, false);
            }
            catch (Exception e)
            {
                NativeLog.Write($"launch: the installer's quit request cannot be heard ({e.GetType().Name}: {e.Message})");
            }
        }
    }

    static void Guarded(Action action, string what)
    {
        try { action(); }
        catch (Exception e) { NativeLog.Write($"launch: {what} failed ({e.GetType().Name}: {e.Message})"); }
    }

    /// <summary>Gives the name up and stops listening. Any thread, any number of times. The answer's
    /// events stay open until the process ends, so a hold released after this still clears ".held".</summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            _activateWait?.Unregister(null);
            _quitWait?.Unregister(null);
            _activate?.Dispose();
            _quit?.Dispose();
            _name?.Dispose();
        }
    }

    const int AsfwAny = -1;

    [DllImport("user32.dll")]
    static extern bool AllowSetForegroundWindow(int dwProcessId);
}
