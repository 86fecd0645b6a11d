/*
 * Runs one copy per session: a second launch asks the running copy to come forward and exits. The
 * first launch builds the window and model and wires hotkeys, tray, update checks and installer
 * quit requests. Every quit path (update, installer request, session end) ends in QuitAsync, which
 * runs once and hides the UI on the dispatcher, shuts the model down, gives up the single-instance
 * name and exits. While a file run is pending (Model.FileQuitWait), the name stays held until the
 * server saves or a timer ends, so a launch in that time still finds it taken and exits.
 */
using System.Threading;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Markup;
using PelraTia.App.Services;

namespace PelraTia.App;

public partial class App : Application, IXamlMetadataProvider
{
    public static AppModel Model { get; } = new();

    public static MainWindow? Window { get; private set; }
    private static SingleInstance? _instance;
    private static SingleInstance? _keptInstance;
    /// <summary>
    /// Written with Volatile by both session-end paths and read in Quit, so ShutdownAsync learns
    /// the session is ending.
    /// </summary>
    private static bool _sessionEnding;
    /// <summary>
    /// Set after ListenForQuit in OnLaunched; it is held during the installer's question and during
    /// the file-run save, and told when the app declines.
    /// </summary>
    private static InstallerQuitAnswer? _installerAnswer = null;
    private static readonly object KeptGate = new();
    /// <summary>
    /// Added to LocalServer.FilesQuitGrace in BeginQuit, so the kept name outlives the server's own
    /// grace.
    /// </summary>
    internal static readonly TimeSpan KeptMargin = TimeSpan.FromSeconds(5);

    internal static readonly QuitAgreement UpdateQuitAgreed = new();

    internal static class QuitAsker
    {
        public const string Update = "WinSparkle's update";
        public const string Installer = "the installer (Setup or the uninstaller)";
    }

    public App()
    {
        InitializeComponent();
        if (ThemeArgument() is { } theme) RequestedTheme = theme;
        UnhandledException += (_, e) => NativeLog.Write($"unhandled: {e.Exception}");
    }

    // Test automation only ("--theme dark|light").
    private static ApplicationTheme? ThemeArgument()
    {
        var args = Environment.GetCommandLineArgs();
        // A trailing "--theme" with no value, or an unknown value, yields null and the default
        // theme stays; e.g. "--theme Dark" lowercases to "dark" and picks Dark.
        int i = Array.FindIndex(args, a => a.Equals("--theme", StringComparison.OrdinalIgnoreCase));
        if (i < 0 || i + 1 >= args.Length) return null;
        return args[i + 1].ToLowerInvariant() switch
        {
            "dark" => ApplicationTheme.Dark,
            "light" => ApplicationTheme.Light,
            _ => null
        };
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        var instance = SingleInstance.Claim("Local\\works.zalvaren.style.app");
        // The name is held by the first process; any later launch signals the activate name and
        // exits with code 0.
        if (!instance.IsPrimary)
        {
            bool asked = SingleInstance.AskPrimaryToActivate("Local\\works.zalvaren.style.app.activate");
            NativeLog.Write($"launch: ZALVAREN Style is already running in this session; {(asked ? "brought it forward" : "it is still starting")}; this launch (pid {Environment.ProcessId}) exits");
            instance.Dispose();
            Environment.Exit(0);
            return;
        }
        _instance = instance;
        NativeLog.Write($"launch: ZALVAREN Style (Windows, unpackaged) starting");
        if (Environment.GetCommandLineArgs().Contains("--at-login", StringComparer.OrdinalIgnoreCase))
        {
            NativeLog.Write("launch: started at login (the Startup folder's shortcut)");
        }
        Typesetting.ApplyStrongStyles(Resources);
        var window = new MainWindow(Model);
        Window = window;
        window.Activate();
        // The activation callback does not touch the window directly; it enqueues BringToFront on
        // the window's dispatcher.
        instance.ListenForActivation(() =>
            window.DispatcherQueue.TryEnqueue(() => window.BringToFront("a second launch")), "Local\\works.zalvaren.style.app.activate");
        instance.ListenForQuit(QuitForInstaller, "Local\\works.zalvaren.style.app.quit");
        _installerAnswer = instance.QuitAnswer;
        // The hotkeys are the settings file's, which the model reads as it starts.
        Model.ConfigRead += () => HotkeyHost.Shared.Install(Model);
        Model.Start(window.DispatcherQueue);
        window.InstallTray();
        // Selftest and screenshot runs return here, so Updates.Start is never reached in them.
        if (Selftest.Requested) { Selftest.Run(Model, window.DispatcherQueue); return; }
        if (Shots.Requested) { Shots.Run(Model, window); return; }
        Updates.Start(QuitForUpdate,
            () => MayQuitForUpdate(QuitAsker.Update),
            UpdateQuitAgreed.Forget);
    }

    private static Task<bool> MayQuitForUpdate(string asker, CancellationToken withdrawn = default)
    {
        // With no window there is nobody to ask, so quitting is allowed.
        if (Window is not { } w) return Task.FromResult(true);
        var answer = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // If the enqueue fails or the question throws, the answer is false, so a failed question
        // never quits the app.
        if (!w.DispatcherQueue.TryEnqueue(async () =>
        {
            try { answer.TrySetResult(await w.MayQuitForUpdateAsync(asker, withdrawn)); }
            catch (Exception e)
            {
                NativeLog.Write($"quit: the question for {asker} failed ({e.GetType().Name}); not quitting");
                answer.TrySetResult(false);
            }
        })) answer.TrySetResult(false);
        return answer.Task;
    }

    public static void QuitForUpdate()
    {
        QuitWithoutQuestion("WinSparkle runs the Setup");
    }

    private static void QuitWithoutQuestion(string why)
    {
        NativeLog.Write($"quit: {why}; quitting without a question");
        // Hiding is only attempted; QuitAsync runs whether or not the hide could be queued.
        if (Window is not { } window || !window.DispatcherQueue.TryEnqueue(window.HideForQuit))
        {
            NativeLog.Write("quit: the window could not be hidden first");
        }
        _ = QuitAsync();
    }

    private static void QuitForInstaller()
    {
        // A repeated installer request after quitting has begun is ignored.
        if (IsQuitting) return;
        NativeLog.Write("quit: the installer (Setup or the uninstaller) asks the app to quit");
        var answer = _installerAnswer;
        answer?.Asked();
        // The question is awaited on a pool thread, so QuitForInstaller returns at once.
        Task.Run(async () =>
        {
            // The hold lasts until the lambda ends, covering both the question and the
            // QuitWithoutQuestion call.
            using var asking = answer?.Hold("the app answers it (its own question, if a run is on its way)");
            var withdrawal = answer?.WithdrawnToken();
            // Item1 is the token that withdraws the question; Item2 is disposed when the lambda
            // ends.
            using var stop = withdrawal?.Item2;
            if (!await MayQuitForUpdate(QuitAsker.Installer, withdrawal?.Item1 ?? default))
            {
                answer?.Declined();
                NativeLog.Write("quit: the installer's request -> no (the app keeps running; the installer is told at once and says so itself)");
                return;
            }
            QuitWithoutQuestion("the installer runs");
        });
    }

    public static bool IsQuitting { get; private set; }
    public static void BeginQuit()
    {
        // BeginQuit can be reached from StopUi and from Quit's fallback; the flag makes the second
        // call a no-op.
        if (IsQuitting) return;
        IsQuitting = true;
        Updates.Stop();
        HotkeyHost.Shared.Uninstall();
        TrayIcon.Shared.RemoveIcon();
        var instance = _instance;
        _instance = null;
        // With a file run pending, the name is parked in _keptInstance and released by whichever
        // comes first: this timer or Quit's LetInstanceGo. The later caller finds null and does
        // nothing.
        if (instance is not null && Model.FileQuitWait)
        {
            lock (KeptGate) _keptInstance = instance;
            Task.Delay(LocalServer.FilesQuitGrace + KeptMargin).ContinueWith(
                _ => LetInstanceGo("the server's 15 s and a margin are over"), TaskScheduler.Default);
            NativeLog.Write("quit: hotkeys and the icon released; the single-instance name is kept until the server has saved the file run (up to 15 s)");
        }
        else
        {
            instance?.Dispose();
            NativeLog.Write("quit: hotkeys and the icon released, the single-instance name given up");
        }
    }

    private static void LetInstanceGo(string why)
    {
        SingleInstance? kept;
        // Taking and clearing under the lock means exactly one caller disposes the kept instance.
        lock (KeptGate) { kept = _keptInstance; _keptInstance = null; }
        if (kept is null) return;
        kept.Dispose();
        NativeLog.Write($"quit: the single-instance name given up ({why})");
    }

    private static readonly object QuitGate = new();
    private static Task? _quit;

    // Once per process: every quit path lands here.
    public static Task QuitAsync()
    {
        // The first caller starts Quit; every later caller gets the same task.
        lock (QuitGate) return _quit ??= Quit();

        async Task Quit()
        {
            // While the server saves a file run, the installer's answer is held, and the hold is
            // released in the finally.
            IDisposable? saving = Model.FileQuitWait ? _installerAnswer?.Hold("the server saves the file run") : null;
            try
            {
            // Off the UI thread, StopUi is queued and awaited; if it cannot be queued, only
            // BeginQuit runs and the window is not hidden.
            if (Window is { } window && !window.DispatcherQueue.HasThreadAccess)
            {
                var hidden = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                if (window.DispatcherQueue.TryEnqueue(() => { try { StopUi(); } finally { hidden.TrySetResult(); } })) await hidden.Task;
                else BeginQuit();
            }
            else StopUi();
            try { await Model.ShutdownAsync(Volatile.Read(ref _sessionEnding)); } catch (Exception e) { NativeLog.Write($"quit: shutdown failed ({e.GetType().Name}: {e.Message})"); }
            LetInstanceGo("the server has saved the file run, or its wait is over");
            NativeLog.Write("quit: exiting");
            // Exit runs on the dispatcher when possible; if enqueuing fails it runs on this thread
            // instead.
            if (Window is not { } q || !q.DispatcherQueue.TryEnqueue(() => { TrayIcon.Shared.Remove(); Application.Current.Exit(); }))
            { TrayIcon.Shared.Remove(); Application.Current.Exit(); }
            }
            finally { saving?.Dispose(); }
        }
    }

    private static void StopUi()
    {
        BeginQuit();
        // A failed hide is logged, not thrown, so the quit continues.
        try { Window?.AppWindow.Hide(); } catch (Exception e) { NativeLog.Write($"quit: the window could not be hidden ({e.GetType().Name})"); }
    }

    internal static readonly TimeSpan SessionEndMargin = TimeSpan.FromSeconds(3);

    internal static void EndSession(string why)
    {
        NativeLog.Write($"quit: {why}; quitting without a question");
        // The flag is set before QuitAsync so Quit passes true to ShutdownAsync.
        Volatile.Write(ref _sessionEnding, true);
        _ = QuitAsync();
    }

    internal static bool SaveBeforeSessionEnds(string why)
    {
        // With no file run pending, the session may end at once.
        if (!Model.FileQuitWait) return true;
        NativeLog.Write($"quit: {why} while a file run is on its way: the server is given up to {SessionEndWait.TotalSeconds:0} s to save first");
        Volatile.Write(ref _sessionEnding, true);
        var save = Model.ShutdownAsync(true);
        bool saved;
        // The wait blocks for at most SessionEndWait; a faulted shutdown returns false after
        // logging.
        try { saved = save.Wait(SessionEndWait); } catch (AggregateException e) { NativeLog.Write($"quit: the server could not be stopped before the session ended ({e.InnerException?.GetType().Name})"); return false; }
        NativeLog.Write(saved ? "quit: the server has stopped; the session may end" : "quit: the server did not stop in time; the session ends anyway");
        return saved;
    }

    /// <summary>
    /// Without quit-now the wait is the server's files grace plus the 3 s margin; with it, the
    /// backend timeout, the exit grace and one more second.
    /// </summary>
    internal static TimeSpan SessionEndWait => Backend.SendsQuitNow
        ? TimeSpan.FromSeconds(Backend.QuitNowTimeoutSec) + LocalServer.QuitNowExitGrace + TimeSpan.FromSeconds(1)
        : LocalServer.FilesQuitGrace + SessionEndMargin;

    /// <summary>
    /// Falls back to built-in English when the strings lack the key.
    /// </summary>
    internal static string ShutdownReason() => Model.Strings.Has("files_shutdown_saving")
        ? Model.T("files_shutdown_saving")
        : "Saving what was rewritten";
}
