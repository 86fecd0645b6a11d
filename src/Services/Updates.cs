using System;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace PelraTia.App.Services;

/// <summary>
/// <para>WinSparkle behind the app's "Check for updates": an update that
/// waits for the end of the work, like the Mac's Sparkle. WinSparkle.dll sits beside the executable, and
/// its imports search the application directory only.</para>
///
/// <para>Not started without the public key: the menu's item stays off and nothing reads the
/// appcast. With the key, WinSparkle reads the appcast on its own schedule and shows its own dialogs.
/// <c>win_sparkle_init</c> starts that cycle. Whether the work allows a restart for the Setup is what
/// <see cref="MayShutdown"/> answers.</para>
/// </summary>
public static class Updates
{
    public const string AppcastUrl = "https://updates.example/style/app/appcast-windows.xml";

    /// <summary>The EdDSA public key to trust (one key, owned by the packaging).
    /// When it is empty, <see cref="Start"/> starts nothing.</summary>
    public const string PublicKey = "2dRX9V8IT2PSWC4ZwKrIx56HdpuykJYmqZJB4wo8cV8=";

    /// <summary>When a check for updates was begun and not yet reported over (0 when none). WinSparkle's
    /// callbacks arrive on threads of its own and <see cref="Checking"/> is read on the window's thread,
    /// so the value is read and written atomically.</summary>
    private static long _checkingSince;

    /// <summary>True while WinSparkle's own check is under way. The window's "Check for updates"
    /// stays off meanwhile. A check that is never reported over does not keep the item off forever: it
    /// ends after <see cref="MenuRules.CheckingCap"/>.</summary>
    public static bool Checking
    {
        get
        {
            // The ticks are written from WinSparkle's own threads, so they are read atomically
            // here. Zero means no check is stamped and is passed on as null.
            var since = Interlocked.Read(ref _checkingSince);
            return MenuRules.StillChecking(since == 0 ? null : new DateTime(since, DateTimeKind.Utc),
                DateTime.UtcNow);
        }
    }

    /// <summary>Stamp, or clear to zero, the time a check for updates was begun. A time stamp rather than
    /// a flag is what lets a check that is never reported over expire.</summary>
    private static void MarkChecking(bool on) =>
        Interlocked.Exchange(ref _checkingSince, on ? DateTime.UtcNow.Ticks : 0);

    /// <summary>True once WinSparkle is running — the window's item only works then.</summary>
    public static bool Available { get; private set; }

    /// <summary>Begin watching for updates. With no public key, or a key WinSparkle refuses, nothing is
    /// watched. A missing or unusable WinSparkle.dll only goes in the log.</summary>
    /// <param name="quit">What "exit" means here: ends the app when WinSparkle asks for the restart.</param>
    /// <param name="mayQuit">"May the app quit now?" — answered by the window, which may open a dialog.</param>
    /// <param name="attemptEnded">Runs when WinSparkle reports an error or a cancel, so the window lets go
    /// of the agreed yes. Optional: a caller with no such moment (the self-test)
    /// passes nothing.</param>
    public static void Start(Action quit, Func<Task<bool>> mayQuit, Action? attemptEnded = null)
    {
        // Returning here, before any native call, leaves Available false and never loads
        // WinSparkle.dll, so the menu item stays off.
        if (string.IsNullOrEmpty(PublicKey))
        {
            NativeLog.Write("updates: no public key yet — WinSparkle is not started");
            return;
        }
        try
        {
            // The appcast and the key must be set before win_sparkle_init. A refused key returns
            // before any callback is registered, so Available stays false.
            win_sparkle_set_appcast_url(AppcastUrl);
            if (win_sparkle_set_eddsa_public_key(PublicKey) != 1)
            {
                NativeLog.Write("updates: WinSparkle refused the public key — not started");
                return;
            }
            win_sparkle_set_app_details("ZALVAREN Works", "ZALVAREN Style", VersionText());
            win_sparkle_set_langid(LangId());
            // The delegates go into static fields before their pointers are handed over, so the
            // collector cannot reclaim them while WinSparkle still holds those pointers.
            _canShutdown = () => MayShutdown(mayQuit) ? 1 : 0;
            _shutdownRequest = () => quit();
            win_sparkle_set_can_shutdown_callback(_canShutdown);
            win_sparkle_set_shutdown_request_callback(_shutdownRequest);
            // The check callbacks are registered before init, so they are already in place for the
            // first check WinSparkle schedules itself.
            WatchChecks(attemptEnded);
            win_sparkle_init();
            // Available is set only after init returns. A load failure thrown by any earlier call
            // skips this line and leaves it false.
            Available = true;
            NativeLog.Write("updates: WinSparkle started (" + AppcastUrl + ")");
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
            NativeLog.Write($"updates: WinSparkle.dll is not usable in this build ({ex.GetType().Name}) — no updates");
        }
    }

    /// <summary>The window's "check for updates". Does nothing when Available is false or a check
    /// is already under way.</summary>
    public static void CheckWithUI()
    {
        // A press while a check is already under way does nothing. The stamp comes before the
        // call, so the item goes off at once.
        if (!Available || Checking) return;
        MarkChecking(true);
        win_sparkle_check_update_with_ui();
    }

    /// <summary>Wire WinSparkle's per-check notifications into <see cref="Checking"/>. WinSparkle's errors
    /// and cancels also end the quit attempt they interrupted through
    /// <paramref name="attemptEnded"/>. The delegates are kept in fields so they outlive these calls.</summary>
    private static void WatchChecks(Action? attemptEnded)
    {
        // A callback entry point this WinSparkle build does not export is logged and skipped; the check
        // state then simply expires after the cap.
        void Set(string name, Action<EventCallback> set, EventCallback callback)
        {
            // A missing export skips only that one callback. The remaining callbacks are still
            // registered.
            try { set(callback); } catch (EntryPointNotFoundException) { NativeLog.Write("updates: this WinSparkle has no " + name + " callback"); }
        }
        // A found update stamps the time again, which starts the cap over from that moment.
        EventCallback began = () => MarkChecking(true);
        EventCallback over = () => MarkChecking(false);
        EventCallback failedOrCancelled = () =>
        {
            // WinSparkle's error callback carries no text; its own window, if any, shows the detail.
            NativeLog.Write("updates: WinSparkle reported an error (it gives no detail; its own window, if any, shows it)");
            MarkChecking(false);
            if (attemptEnded is not null)
            {
                // This runs on WinSparkle's thread, so any exception is caught and logged rather
                // than let out into native code.
                try { attemptEnded(); }
                catch (Exception ex) { NativeLog.Write($"updates: after an error, the agreed quit could not be let go ({ex.GetType().Name})"); }
            }
        };
        EventCallback cancelled = () =>
        {
            MarkChecking(false);
            if (attemptEnded is not null)
            {
                try { attemptEnded(); }
                catch (Exception ex) { NativeLog.Write($"updates: after a cancel, the agreed quit could not be let go ({ex.GetType().Name})"); }
            }
        };
        // These fields are the only managed references to the delegates, and they keep them
        // reachable while WinSparkle holds their pointers.
        _checkBegan = began; _checkOver = over; _checkFailed = failedOrCancelled; _checkCancelled = cancelled;
        Set("did_find_update", win_sparkle_set_did_find_update_callback, began);
        Set("did_not_find_update", win_sparkle_set_did_not_find_update_callback, over);
        Set("update_cancelled", win_sparkle_set_update_cancelled_callback, cancelled);
        Set("error", win_sparkle_set_error_callback, failedOrCancelled);
        Set("update_skipped", win_sparkle_set_update_skipped_callback, over);
        Set("update_postponed", win_sparkle_set_update_postponed_callback, over);
        Set("update_dismissed", win_sparkle_set_update_dismissed_callback, over);
    }

    /// <summary>Guards <see cref="Available"/> and the pending ask between WinSparkle's thread and
    /// <see cref="Stop"/>.</summary>
    private static readonly object Gate = new();

    /// <summary>
    /// The ask now in flight. It is non-null only inside MayShutdown, and Stop answers it with no.
    /// </summary>
    private static TaskCompletionSource<bool>? _asking;

    /// <summary>WinSparkle's in-process asks — held as fields so they stay alive while WinSparkle keeps
    /// their native pointers.</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int CanShutdownCallback();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void ShutdownRequestCallback();

    /// <summary>WinSparkle's per-check notifications — no arguments.</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void EventCallback();

    private static CanShutdownCallback? _canShutdown;
    private static ShutdownRequestCallback? _shutdownRequest;
    private static EventCallback? _checkBegan, _checkOver, _checkFailed, _checkCancelled;

    // WinSparkle.dll beside the executable.
    private const string Dll = "WinSparkle.dll";

    [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    private static extern void win_sparkle_set_appcast_url(string url);

    [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    private static extern int win_sparkle_set_eddsa_public_key(string pubkey);

    [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    private static extern void win_sparkle_set_app_details(string companyName, string appName, string appVersion);

    [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern void win_sparkle_set_langid(ushort lang);

    [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern void win_sparkle_set_can_shutdown_callback(CanShutdownCallback callback);

    [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern void win_sparkle_set_shutdown_request_callback(ShutdownRequestCallback callback);

    [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern void win_sparkle_set_did_find_update_callback(EventCallback callback);

    [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern void win_sparkle_set_did_not_find_update_callback(EventCallback callback);

    [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern void win_sparkle_set_update_cancelled_callback(EventCallback callback);

    [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern void win_sparkle_set_error_callback(EventCallback callback);

    [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern void win_sparkle_set_update_skipped_callback(EventCallback callback);

    [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern void win_sparkle_set_update_postponed_callback(EventCallback callback);

    [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern void win_sparkle_set_update_dismissed_callback(EventCallback callback);

    [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern void win_sparkle_init();

    [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern void win_sparkle_cleanup();

    [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern void win_sparkle_check_update_with_ui();

    /// <summary>"May WinSparkle restart for the Setup now?" — the same question the plain "exit" asks,
    /// answered by waiting for the window.</summary>
    private static bool MayShutdown(Func<Task<bool>> mayQuit)
    {
        // Continuations run asynchronously, so whoever completes the ask, including Stop, never
        // runs the waiter's code inline on its own thread.
        var asking = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (Gate)
        {
            // The check and the store share one lock with Stop. Once Stop has run, no new ask
            // starts, and an ask stored before Stop is seen and answered.
            if (!Available) return false;
            _asking = asking;
        }
        try
        {
            // The window answers on its own thread and may open a dialog; anything but a completed yes is
            // a no.
            mayQuit().ContinueWith(t => asking.TrySetResult(t.Status == TaskStatus.RanToCompletion && t.Result),
                TaskScheduler.Default);
            // This blocks WinSparkle's thread until the window answers or Stop answers no.
            // Whichever TrySetResult comes first wins, and the later one is ignored.
            var yes = asking.Task.GetAwaiter().GetResult();
            NativeLog.Write("updates: WinSparkle asked to quit for the Setup -> " + (yes ? "yes" : "no (the app keeps running)"));
            return yes;
        }
        catch (Exception ex)
        {
            NativeLog.Write($"updates: the quit question failed ({ex.GetType().Name}); not quitting");
            return false;
        }
        finally { lock (Gate) _asking = null; }
    }

    /// <summary>Tear down before the process ends — WinSparkle expects it. Available goes false here, so a
    /// later ask is refused and a second call does nothing.</summary>
    public static void Stop()
    {
        bool was;
        TaskCompletionSource<bool>? asking;
        // The state is read and cleared under the lock. The pending ask is completed outside it,
        // so no continuation runs while the lock is held.
        lock (Gate) { was = Available; Available = false; asking = _asking; }
        asking?.TrySetResult(false); // a pending ask answered "no" rather than left for the teardown
        // Only the call that saw Available true reaches cleanup, so cleanup runs at most once.
        if (!was) return;
        try { win_sparkle_cleanup(); }
        catch (Exception ex) { NativeLog.Write($"updates: cleanup failed ({ex.GetType().Name})"); }
    }

    private static string VersionText()
    {
        var v = Assembly.GetEntryAssembly()?.GetName().Version;
        return v is null ? "0.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
    }

    /// <summary>The language of WinSparkle's dialogs — the app's own. An unknown culture gives 1033 rather
    /// than a crash.</summary>
    private static ushort LangId()
    {
        // An unknown tag falls back to 1033 instead of throwing out of Start.
        try { return (ushort)CultureInfo.GetCultureInfo(AppLanguage.TypesettingTag).LCID; }
        catch (CultureNotFoundException) { return 1033; }
    }
}
