/*
 * Registers two system-wide hotkeys on a message-only window that a dedicated STA background
 * thread creates and pumps, and routes each press into the app model. Install stores the model and
 * the UI dispatcher, resolves the configured keys and starts that thread. The window procedure
 * turns WM_HOTKEY into a capture or a paste, and a private message tears the window down. A
 * capture gathers text from this app's window, from the clipboard as it is, or through a
 * synthesised Ctrl+C. The checks and model calls after that are marshalled to the UI thread
 * through Post. When the model reports a finished job, Finished uses the stored capture source and
 * clipboard sequence number to decide whether the result may overwrite the clipboard.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;

namespace PelraTia.App.Services;

/// <summary>
/// Global hotkeys. One for "take what is selected, rewrite it" and one for
/// "paste the result". Both live on a message-only window pumped by a thread
/// of their own.
/// </summary>
public sealed class HotkeyHost
{
    /// <summary>
    /// Single process-wide instance; the constructor is private, so this is the only way to reach
    /// the hotkeys.
    /// </summary>
    public static HotkeyHost Shared { get; } = new();

    /// <summary>
    /// Holds the default until Install stores the resolved key, which is the same value the pump
    /// thread registers.
    /// </summary>
    public HotkeySpec CaptureKey { get; private set; } = HotkeySpec.DefaultCapture;
    public HotkeySpec PasteKey { get; private set; } = HotkeySpec.DefaultPaste;

    /// <summary>
    /// The resource key of the last toast. Hud records it even when no model is present, so it can
    /// be read without a visible toast.
    /// </summary>
    public string? LastHudKey { get; private set; }

    /// <summary>The live selection in this app's own window, if any.</summary>
    public Func<string?>? SelectionInOwnWindow { get; set; }

    /// <summary>Puts the result into this app's own window; true when it went in.</summary>
    public Func<string, bool>? PasteIntoOwnWindow { get; set; }

    /// <summary>
    /// Null before Install and again after Uninstall. Each entry point copies it to a local and
    /// returns early on null, so a press during teardown does nothing.
    /// </summary>
    AppModel? _model;
    /// <summary>
    /// The dispatcher of the thread that called Install. While it is null, Post runs its work
    /// inline.
    /// </summary>
    DispatcherQueue? _ui;
    Thread? _thread;
    IntPtr _hwnd = IntPtr.Zero;
    /// <summary>
    /// Kept in a field because native code holds a function pointer to this delegate, and a
    /// delegate reachable only from native code can be garbage-collected.
    /// </summary>
    WndProc? _proc;
    /// <summary>
    /// Clipboard sequence number recorded when a hotkey job is accepted; null while no job is
    /// pending. Finished reads and clears it.
    /// </summary>
    uint? _clipMarkAtCapture;

    /// <summary>
    /// Whether the last capture came from the clipboard. Only then does a
    /// finished result go back onto it; a capture taken from a selection leaves
    /// the clipboard alone and Alt+V pastes.
    /// </summary>
    bool _lastCaptureWasClipboard = true;

    /// <summary>
    /// WM_HOTKEY, the message Windows posts to the registering window when a hotkey is pressed.
    /// </summary>
    const int WmHotkey = 0x0312;
    /// <summary>
    /// Private message in the WM_APP range (WM_APP is 0x8000), used only to ask the pump thread to
    /// tear down.
    /// </summary>
    const int WmTeardown = 0x8001;
    /// <summary>
    /// Ids passed to RegisterHotKey; WM_HOTKEY returns them in wParam.
    /// </summary>
    const int IdCapture = 1;
    const int IdPaste = 2;
    /// <summary>
    /// HWND_MESSAGE as a parent makes CreateWindowEx produce a message-only window that is never
    /// shown.
    /// </summary>
    const int HwndMessage = -3;

    HotkeyHost()
    {
    }

    /// <summary>
    /// Installed once, from the UI thread, after the window exists. A hotkey
    /// setting that cannot be understood falls back to the default.
    /// </summary>
    public void Install(AppModel model)
    {
        _model = model;
        // GetForCurrentThread binds to the calling thread, which is why Install has to run on the
        // UI thread.
        _ui = DispatcherQueue.GetForCurrentThread();
        // The model calls this back when a hotkey rewrite ends, possibly off the UI thread.
        model.OnHotkeyJobFinished = JobFinished;
        HudWindow.Clicked = () => _model?.WantWindow("a click on the hotkey toast");

        var capture = HotkeySpec.Parse(model.Config.HotkeyCapture) ?? HotkeySpec.DefaultCapture;
        var paste = HotkeySpec.Parse(model.Config.HotkeyPaste) ?? HotkeySpec.DefaultPaste;

        // Parsing again is only for the log. A null setting means none was given, so it falls back
        // without a log line.
        var rawCapture = model.Config.HotkeyCapture;
        if (rawCapture != null && HotkeySpec.Parse(rawCapture) is null)
            NativeLog.Write("hotkey: config hotkey_capture=\"" + rawCapture + "\" not understood -> default");
        var rawPaste = model.Config.HotkeyPaste;
        if (rawPaste != null && HotkeySpec.Parse(rawPaste) is null)
            NativeLog.Write("hotkey: config hotkey_paste=\"" + rawPaste + "\" not understood -> default");

        CaptureKey = capture;
        PasteKey = paste;

        // The resolved specs are captured by the lambda, so the thread registers exactly what
        // CaptureKey and PasteKey now show.
        _thread = new Thread(() => Pump(capture, paste))
        {
            IsBackground = true,
            Name = "zalvaren-style-hotkeys",
        };
        // SetApartmentState must be called before Start; calling it on a running thread throws.
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
    }

    public void Uninstall()
    {
        _model = null;
        var hwnd = _hwnd;
        var thread = _thread;
        // Nothing to tear down when the pump never got a window, either because Install was not
        // called or because class or window creation failed.
        if (hwnd == IntPtr.Zero || thread is null) return;

        // The teardown is posted to the pump thread because only the thread that created a window
        // can destroy it. If posting fails, the method returns without waiting.
        if (!PostMessageW(hwnd, WmTeardown, IntPtr.Zero, IntPtr.Zero))
        {
            NativeLog.Write($"hotkey: teardown could not be posted (win32 {Marshal.GetLastWin32Error()})");
            return;
        }
        // A timeout is only logged. The thread is a background thread and does not keep the
        // process alive.
        if (!thread.Join(1000))
            NativeLog.Write("hotkey: the pump did not stop within 1s");
    }

    /// <summary>
    /// Runs entirely on the hotkey thread. Each setup failure logs and returns, which leaves _hwnd
    /// at zero and makes Uninstall a no-op.
    /// </summary>
    void Pump(HotkeySpec capture, HotkeySpec paste)
    {
        _proc = WindowProc;

        var cls = new WNDCLASSEXW
        {
            cbSize = (uint)Marshal.SizeOf<WNDCLASSEXW>(),
            lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_proc),
            hInstance = GetModuleHandleW(null),
            lpszClassName = "PelraTiaHotkeyWindow",
        };

        // RegisterClassExW returns a zero atom on failure.
        if (RegisterClassExW(ref cls) == 0)
        {
            NativeLog.Write($"hotkey: RegisterClassEx failed (win32 {Marshal.GetLastWin32Error()})");
            return;
        }

        _hwnd = CreateWindowExW(0, cls.lpszClassName, "", 0, 0, 0, 0, 0,
            new IntPtr(HwndMessage), IntPtr.Zero, cls.hInstance, IntPtr.Zero);
        if (_hwnd == IntPtr.Zero)
        {
            NativeLog.Write($"hotkey: CreateWindowEx failed (win32 {Marshal.GetLastWin32Error()})");
            return;
        }

        // All clipboard I/O from this process rides on THIS window now.
        Clip.OwnerWindow = _hwnd;

        // A refused registration is only logged. The loop below still runs, so the other hotkey
        // and the teardown message keep working.
        Register(IdCapture, capture, "capture");
        Register(IdPaste, paste, "paste");

        // GetMessageW returns 0 on the WM_QUIT posted during teardown and -1 on error; both end
        // the loop and the thread.
        while (GetMessageW(out var msg, IntPtr.Zero, 0, 0) > 0)
        {
            TranslateMessage(ref msg);
            DispatchMessageW(ref msg);
        }
    }

    /// <summary>
    /// A hotkey that cannot be claimed does not fail silently: the log names the
    /// refusal and what the Win32 error was, so a "my hotkey does nothing" report has an
    /// answer waiting instead of a guess.
    /// </summary>
    void Register(int id, HotkeySpec spec, string name)
    {
        // MOD_NOREPEAT keeps a held key from producing repeated WM_HOTKEY messages.
        if (RegisterHotKey(_hwnd, id, spec.Modifiers | HotkeySpec.ModNoRepeat, spec.VirtualKey))
        {
            NativeLog.Write($"hotkey: {name} registered as {spec.Display}");
            return;
        }
        NativeLog.Write($"hotkey: {name} {spec.Display} REFUSED by Windows " +
            $"(win32 {Marshal.GetLastWin32Error()}; another app most likely owns it)");
    }

    /// <summary>
    /// Runs on the pump thread for every message dispatched to the hidden window.
    /// </summary>
    IntPtr WindowProc(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam)
    {
        if (msg == WmTeardown)
        {
            // Both hotkeys are released before the window is destroyed. A false result means that
            // hotkey was never held, for example because Windows refused it at registration.
            bool capture = UnregisterHotKey(hwnd, IdCapture);
            bool paste = UnregisterHotKey(hwnd, IdPaste);
            NativeLog.Write($"hotkey: unregistered (capture={(capture ? "ok" : "was not held")}, " +
                $"paste={(paste ? "ok" : "was not held")})");
            // The clipboard owner is cleared only if it still points at this window.
            if (Clip.OwnerWindow == hwnd)
                Clip.OwnerWindow = IntPtr.Zero;
            // Zeroing the handle makes a later Uninstall return early.
            _hwnd = IntPtr.Zero;
            DestroyWindow(hwnd);
            PostQuitMessage(0);
            return IntPtr.Zero;
        }
        if (msg == WmHotkey)
        {
            int id = (int)wParam;
            if (id == IdCapture) Capture();
            else if (id == IdPaste) OnPaste();
            return IntPtr.Zero;
        }
        return DefWindowProcW(hwnd, msg, wParam, lParam);
    }

    /// <summary>
    /// Takes the clipboard as it is, with no routing and no Ctrl+C, so the result counts as a
    /// clipboard capture.
    /// </summary>
    public void TriggerCapture() => OnCapture(Clip.GetText(), Clip.SequenceNumber, false, false);

    public void TriggerPaste() => OnPaste();

    internal void ForgetHudForSelftest() => LastHudKey = null;

    /// <summary>
    /// Runs on the pump thread. Refuses while anything of ours is busy; takes
    /// the selection from our own window, reads the clipboard as it is when a
    /// terminal is in front, and otherwise sends one Ctrl+C and puts the
    /// clipboard back afterwards.
    /// </summary>
    void Capture()
    {
        var model = _model;
        if (model is null) return;

        // Each test runs only when the earlier ones failed: a busy app skips both foreground
        // checks, and a foreground window in this process skips the terminal check.
        bool busy = IsBusy(model);
        bool ownWindow = !busy && Keystrokes.ForegroundIsThisProcess();
        bool terminal = !busy && !ownWindow && Keystrokes.ForegroundIsTerminal();

        switch (CopyPlan.Route(busy, ownWindow, terminal))
        {
            case CaptureRoute.Busy:
                Post(() => RefuseBusy(model, "capture"));
                return;
            case CaptureRoute.OwnWindow:
                // The clipboard text is only a fallback. OnCapture replaces it with the window's
                // selection when that selection is not blank.
                OnCapture(Clip.GetText(), Clip.SequenceNumber, false, true);
                return;
            case CaptureRoute.Clipboard:
                NativeLog.Write("capture: a terminal is in front; no Ctrl+C sent (it would interrupt what runs there)");
                OnCapture(Clip.GetText(), Clip.SequenceNumber, false, false);
                return;
            default:
            {
                // The text and the sequence number are taken before the keystroke, so a change can
                // be detected and the old content put back.
                var before = Clip.GetText();
                uint mark = Clip.SequenceNumber;
                bool changed = false;
                if (Keystrokes.SendCopy())
                {
                    var watch = Stopwatch.StartNew();
                    // Polls the sequence number until it moves or CopyPlan.WaitMs has passed,
                    // sleeping CopyPlan.PollMs between checks.
                    while (watch.ElapsedMilliseconds < CopyPlan.WaitMs)
                    {
                        Clip.LetSentMessagesIn();
                        if (Clip.SequenceNumber != mark)
                        {
                            changed = true;
                            break;
                        }
                        Thread.Sleep(CopyPlan.PollMs);
                    }
                }

                // Stays null when the keystroke could not be sent or the clipboard never changed.
                string? copied = null;
                if (changed)
                {
                    copied = Clip.GetText();
                    if (CopyPlan.Restores(changed))
                    {
                        // Puts back the earlier text, or empties the clipboard if it held no text.
                        // A failure here is only logged.
                        if (!(before != null ? Clip.Set(before) : Clip.Clear()))
                            NativeLog.Write("capture: the clipboard could not be put back after the Ctrl+C");
                    }
                }

                var (text, fromSelection) = CopyPlan.Choose(changed, copied, before);
                NativeLog.Write("capture: path=" + (fromSelection ? "synthcopy" : "clipboard") + " " +
                    (changed
                        ? $"(the Ctrl+C brought {(copied ?? "").Length} chars; the clipboard was put back)"
                        : "(the Ctrl+C changed nothing)"));
                // The sequence number is read after the restore. Finished compares against it, so
                // the restore itself does not later look like someone else's write.
                OnCapture(text, Clip.SequenceNumber, fromSelection, false);
                return;
            }
        }
    }

    /// <summary>
    /// Gathers the text on the calling thread, then runs every check inside Post on the UI thread.
    /// </summary>
    void OnCapture(string? raw, uint clipMark, bool fromSelection = false, bool ownWindow = false)
    {
        var model = _model;
        if (model is null) return;

        NativeLog.Write($"capture: requested from hotkey, {(raw ?? "").Length} chars taken");
        Post(() =>
        {
            // The app's own selection is read on the UI thread and wins over the clipboard text
            // only when it is not blank.
            if (ownWindow)
            {
                var selected = SelectionInOwnWindow?.Invoke();
                if (!string.IsNullOrWhiteSpace(selected))
                {
                    raw = selected;
                    fromSelection = true;
                    NativeLog.Write($"capture: path=window-selection chars={selected.Length}");
                }
            }
            // Busy is checked again because the model's state can change between the keypress and
            // this queued work.
            if (IsBusy(model))
            {
                RefuseBusy(model, "capture");
                return;
            }

            // The text is trimmed, so input that is only whitespace counts as empty.
            var text = (raw ?? "").Trim();
            if (text.Length == 0)
            {
                Hud("hud_clipboard_empty");
                NativeLog.Write("capture: nothing to take");
                return;
            }

            // Length is measured in the model's unit and must lie within RewriteMin..RewriteMax.
            // For example, with RewriteMin 20, a text measuring 12 shows input_too_short. The
            // too-long key is adjusted for the unit; the too-short key is not.
            int n = model.Measure(text);
            var limits = model.Limits;
            if (n < limits.RewriteMin)
            {
                Hud("input_too_short");
                NativeLog.Write($"capture: {n} {limits.Unit}, too short");
                return;
            }
            if (n > limits.RewriteMax)
            {
                Hud(model.UnitKey("input_too_long"));
                NativeLog.Write($"capture: {n} {limits.Unit}, too long");
                return;
            }

            // Started without awaiting; StartOrHold catches errors from its own plan check.
            _ = StartOrHold(model, text, n, limits.Unit, clipMark, fromSelection);
        });
    }

    /// <summary>
    /// Asks the model whether a long text should wait in the window for confirmation. If that check
    /// throws, the text is treated as not held and the job starts. The remaining steps are posted
    /// back to the UI thread after the await.
    /// </summary>
    async Task StartOrHold(AppModel model, string text, int n, string unit, uint clipMark, bool fromSelection)
    {
        bool held = false;
        try
        {
            held = await model.HoldForQuestionAsync(text, n);
        }
        catch (Exception ex)
        {
            NativeLog.Write("capture: the plan check failed (" + ex.GetType().Name + "); starting as usual");
        }

        Post(() =>
        {
            if (held)
            {
                model.WantWindow("a long Alt+C text that asks before it starts");
                Hud("hud_split_confirm");
                NativeLog.Write($"capture: {n} {unit} held in the window; the plan asks before a run");
                return;
            }
            // A third busy check, since the await may have let another job start.
            if (IsBusy(model))
            {
                RefuseBusy(model, "capture");
                return;
            }
            if (!model.StartHotkeyRewrite(text))
            {
                Hud("status_error_generic");
                NativeLog.Write("capture: the backend would not take the job");
                return;
            }
            // Source and mark are stored only after the model accepts the job, so a refused start
            // leaves them as they were.
            _lastCaptureWasClipboard = !fromSelection;
            _clipMarkAtCapture = clipMark;
            // Fills the started pattern for the measured unit with the formatted count and shows
            // the toast in its busy state.
            HudText(model.Strings.Fill(Units.Key("hud_started_pattern", unit), new[] { ("n", Fmt.Count(n)) }), true);
            NativeLog.Write($"capture: {n} chars sent");
        });
    }

    void OnPaste()
    {
        var model = _model;
        if (model is null) return;

        Post(() =>
        {
            // Unlike IsBusy, this check does not refuse a paste while SplitChecking is set.
            if (model.Working || model.FilesBusy)
            {
                RefuseBusy(model, "paste");
                return;
            }
            var output = model.LastCompletedOutput;
            if (string.IsNullOrEmpty(output))
            {
                Hud("hud_no_result");
                NativeLog.Write("paste: nothing finished yet");
                return;
            }
            // The result goes onto the clipboard first on every path, so it is still there for a
            // manual paste if the keystroke or the in-window paste fails.
            if (!Clip.Set(output))
            {
                Hud("status_error_generic");
                NativeLog.Write("paste: the clipboard would not take the result");
                return;
            }
            // When this app is in front, no keystroke is sent; the callback inserts the text and
            // reports whether it went in.
            if (Keystrokes.ForegroundIsThisProcess())
            {
                bool inWindow = PasteIntoOwnWindow?.Invoke(output) ?? false;
                Hud(inWindow ? "hud_pasted" : "hud_copied_result_win");
                NativeLog.Write($"paste: path={(inWindow ? "window" : "clipboard")} chars={output.Length} " +
                    "(this app is in front; no keystroke was synthesised)");
                return;
            }
            bool pasted = Keystrokes.SendPaste();
            Hud(pasted ? "hud_pasted" : "hud_copied_result_win");
            NativeLog.Write($"paste: path={(pasted ? "synthpaste" : "clipboard")} chars={output.Length}");
        });
    }

    /// <summary>
    /// Moves the model's completion callback onto the UI thread.
    /// </summary>
    void JobFinished(string? output, string? errorKey) => Post(() => Finished(output, errorKey));

    /// <summary>
    /// A finished result goes onto the clipboard only when the capture came from
    /// it and nothing else has written to it since.
    /// </summary>
    void Finished(string? output, string? errorKey)
    {
        // The mark is taken and cleared on every completion, including errors, so a stale mark can
        // never match a later job.
        var mark = _clipMarkAtCapture;
        _clipMarkAtCapture = null;

        if (errorKey != null)
        {
            // Prefers an errorKey + "_hud" string when one exists, then passes the chosen key
            // through FormKey with "draft".
            var key = (_model?.Strings.Has(errorKey + "_hud") ?? false) ? errorKey + "_hud" : errorKey;
            if (_model != null)
                key = _model.FormKey(key, "draft");
            Hud(key);
            return;
        }
        // A completion with neither output nor error does nothing more than clear the mark.
        if (output is null) return;

        if (!_lastCaptureWasClipboard)
        {
            Hud("hud_done_not_copied_win");
            NativeLog.Write("done: taken from the selection; the clipboard is left as it is (Alt+V pastes)");
            return;
        }
        // Copies only if the clipboard's sequence number still equals the one recorded at capture.
        // For example, a mark of 57 fails if another app copied and the number is now 58.
        if (mark is not uint captured || Clip.SequenceNumber != captured)
        {
            Hud("hud_done_not_copied_win");
            NativeLog.Write("done: the clipboard changed during the rewrite; the result was not copied over it");
            return;
        }
        if (!Clip.Set(output))
        {
            Hud("hud_done_not_copied_win");
            NativeLog.Write("done: the clipboard would not take the result");
            return;
        }
        Hud("hud_done_manual_win");
        NativeLog.Write($"done: the result is on the clipboard ({output.Length} chars)");
    }

    /// <summary>
    /// A job counts as busy while a rewrite runs, a split check runs or files are being processed.
    /// </summary>
    static bool IsBusy(AppModel model) => model.Working || model.SplitChecking || model.FilesBusy;

    void RefuseBusy(AppModel model, string what)
    {
        Hud("hud_busy");
        NativeLog.Write(what + ": refused, " +
            (model.Working || model.SplitChecking ? "a rewrite is already running" : "a file run is under way"));
    }

    void Hud(string key)
    {
        LastHudKey = key;
        var model = _model;
        if (model != null)
            HudText(model.T(key), false);
    }

    void HudText(string text, bool busy = false)
    {
        HudWindow.Show(text, busy);
        NativeLog.Write("hud: \"" + text + "\"");
    }

    /// <summary>
    /// Runs the work inline when there is no dispatcher or when already on the UI thread; otherwise
    /// queues it.
    /// </summary>
    void Post(Action work)
    {
        var ui = _ui;
        if (ui is null || ui.HasThreadAccess)
        {
            work();
            return;
        }
        ui.TryEnqueue(() => work());
    }

    /// <summary>
    /// The SetLastError flag lets Marshal.GetLastWin32Error report the Win32 error code in the log
    /// lines above.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern ushort RegisterClassExW(ref WNDCLASSEXW lpwcx);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern IntPtr CreateWindowExW(uint dwExStyle, string lpClassName, string lpWindowName, uint dwStyle,
        int x, int y, int nWidth, int nHeight, IntPtr hWndParent, IntPtr hMenu, IntPtr hInstance, IntPtr lpParam);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr DefWindowProcW(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int GetMessageW(out MSG lpMsg, IntPtr hWnd, uint wMsgFilterMin, uint wMsgFilterMax);

    [DllImport("user32.dll")]
    static extern bool TranslateMessage(ref MSG lpMsg);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr DispatchMessageW(ref MSG lpMsg);

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool PostMessageW(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool DestroyWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    static extern void PostQuitMessage(int nExitCode);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern IntPtr GetModuleHandleW(string? lpModuleName);

    /// <summary>
    /// Matches the native MSG layout field for field; C# structs use sequential layout by default.
    /// </summary>
    struct MSG
    {
        public IntPtr hwnd;
        public uint message;
        public IntPtr wParam;
        public IntPtr lParam;
        public uint time;
        public int x;
        public int y;
    }

    /// <summary>
    /// Field order must match the native WNDCLASSEXW, and cbSize is filled from Marshal.SizeOf of
    /// this exact layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct WNDCLASSEXW
    {
        public uint cbSize;
        public uint style;
        public IntPtr lpfnWndProc;
        public int cbClsExtra;
        public int cbWndExtra;
        public IntPtr hInstance;
        public IntPtr hIcon;
        public IntPtr hCursor;
        public IntPtr hbrBackground;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string? lpszMenuName;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string lpszClassName;
        public IntPtr hIconSm;
    }

    /// <summary>
    /// The window-procedure signature that Marshal.GetFunctionPointerForDelegate exposes to user32.
    /// </summary>
    delegate IntPtr WndProc(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);
}
