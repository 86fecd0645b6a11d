/*
 * Shows a small popup that never takes the focus, for the hotkeys' messages. The window, its two
 * brushes and its font live in static fields, and Show creates the window on first use. Each Show
 * stores the text and busy flag, takes the DPI scale of the monitor under the foreground window,
 * measures the wrapped text, places and sizes the popup through HudRules, and starts timer 1.
 * Measure sets _lineH before Paint reads it. Proc hides the popup when the timer fires or on a
 * click, and paints the background, the optional dot and the text from the stored fields.
 */
using System;
using System.Runtime.InteropServices;

namespace PelraTia.App.Services;

/// <summary>
/// The hotkeys' toast: a plain Win32 popup at the bottom right of the work area (HudRules) that never
/// takes the focus, since the synthesized Ctrl+C and Ctrl+V must reach the window the person works
/// in. UI thread only (HotkeyHost posts every Show there), whose message loop pumps it.
/// </summary>
public static class HudWindow
{
    /// <summary>A click on the toast; it hides first.</summary>
    public static Action? Clicked { get; set; }

    /// <summary>
    /// _hwnd stays zero until Create succeeds. The brushes are made once and reused on every paint,
    /// and _font is rebuilt whenever the scale changes.
    /// </summary>
    static nint _hwnd, _font, _back, _accent;
    static double _fontScale;
    /// <summary>
    /// Holds the delegate so the garbage collector cannot free it while Windows calls the pointer
    /// taken from it in Create.
    /// </summary>
    static WndProc? _proc;
    static string _text = "";
    static bool _busy;
    static double _scale = 1;
    /// <summary>
    /// Height of one text line in device pixels. Measure sets it, and Paint uses it to centre the
    /// dot on the first line.
    /// </summary>
    static int _lineH;

    /// <summary>
    /// Sizes in device-independent pixels, which Px scales to the monitor. At 144 dpi the scale is
    /// 1.5, so PadXDip 14 becomes 21 pixels.
    /// </summary>
    const double PadXDip = 14, PadYDip = 10, FontDip = 14, DotDip = 8;
    /// <summary>
    /// Measure and Paint use the same flags, so the text wraps on screen where it wrapped when
    /// measured.
    /// </summary>
    const uint TextFlags = DtWordbreak | DtEditcontrol | DtNoprefix;

    /// <summary>busy marks a run that has started: an accent dot before the text, like the tray
    /// icon's working mark.</summary>
    public static void Show(string text, bool busy)
    {
        try
        {
            // If creation fails, _hwnd stays zero and this Show draws nothing.
            if (_hwnd == 0 && !Create()) return;
            _text = text;
            _busy = busy;
            // The popup goes on the monitor of the window the person is working in, or on the
            // primary monitor if there is none.
            var monitor = MonitorFromWindow(GetForegroundWindow(), MonitorDefaultToPrimary);
            var info = new MONITORINFO { cbSize = (uint)Marshal.SizeOf<MONITORINFO>() };
            if (!GetMonitorInfoW(monitor, ref info)) return;
            // Type 0 asks for the effective DPI: 96 gives a scale of 1 and 120 gives 1.25. A
            // failed call or a zero dpi keeps the scale at 1.
            _scale = GetDpiForMonitor(monitor, 0, out uint dpi, out _) == 0 && dpi > 0 ? dpi / 96.0 : 1;
            EnsureFont();

            // The dot's room is its width plus half a padding, matching the shift Paint makes
            // before the text. At scale 1 that is 8 + 7 = 15 pixels.
            int padX = Px(PadXDip), padY = Px(PadYDip), dot = _busy ? Px(DotDip) + padX / 2 : 0;
            var (textW, textH, lines) = Measure();
            // For example, a 200×38 text with no dot at scale 1 gives a 228×58 popup.
            int w = textW + 2 * padX + dot, h = textH + 2 * padY;
            var work = info.rcWork;
            // Works from the work area, which leaves out the taskbar.
            var (x, y) = HudRules.Origin(work.left, work.top, work.right - work.left, work.bottom - work.top, w, h, _scale);
            // Keeps the popup above other windows without activating it, so the synthesized keys
            // still reach the person's window.
            SetWindowPos(_hwnd, HwndTopmost, x, y, w, h, SwpNoactivate);
            ShowWindow(_hwnd, SwShownoactivate);
            // The popup may already be up with the old text, so it is repainted in full.
            InvalidateRect(_hwnd, 0, true);
            // Reusing timer id 1 replaces any running timer, so a new message restarts the
            // countdown for its own number of lines.
            SetTimer(_hwnd, 1, (uint)HudRules.StayMs(lines), 0);
        }
        catch (Exception e)
        {
            NativeLog.Write($"hud: the toast could not be shown ({e.GetType().Name}: {e.Message})");
        }
    }

    static int Px(double dip) => (int)Math.Round(dip * _scale);

    static bool Create()
    {
        // Stored in the field before the pointer is taken, to keep the delegate alive.
        _proc = Proc;
        var cls = new WNDCLASSEXW
        {
            cbSize = (uint)Marshal.SizeOf<WNDCLASSEXW>(),
            lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_proc),
            hInstance = GetModuleHandleW(null),
            hCursor = LoadCursorW(0, IdcHand),
            lpszClassName = "PelraTiaHudWindow",
        };
        // A zero return means the class was not registered, and no window can be made from it.
        if (RegisterClassExW(ref cls) == 0)
        {
            NativeLog.Write($"hud: RegisterClassEx failed (win32 {Marshal.GetLastWin32Error()})");
            return false;
        }
        // No-activate and topmost as above; the tool-window style keeps it off the taskbar. It
        // starts with zero size until Show places it.
        _hwnd = CreateWindowExW(WsExNoactivate | WsExToolwindow | WsExTopmost, cls.lpszClassName, "ZALVAREN Style",
            WsPopup, 0, 0, 0, 0, 0, 0, cls.hInstance, 0);
        if (_hwnd == 0)
        {
            NativeLog.Write($"hud: CreateWindowEx failed (win32 {Marshal.GetLastWin32Error()})");
            return false;
        }
        _back = CreateSolidBrush(0x00202020);
        _accent = CreateSolidBrush(0x00D47800); // 0x0078D4 as BGR, the tray's working mark
        return true;
    }

    static void EnsureFont()
    {
        // Rebuilt only when the scale differs from the one the current font was made for, and the
        // old font is deleted first.
        if (_font != 0 && _fontScale == _scale) return;
        if (_font != 0) DeleteObject(_font);
        // A negative height asks GDI for the character height rather than the cell height.
        _font = CreateFontW(-Px(FontDip), 0, 0, 0, 400, 0, 0, 0, 1 /*DEFAULT_CHARSET*/, 0, 0, 5 /*CLEARTYPE_QUALITY*/, 0, "Segoe UI");
        _fontScale = _scale;
    }

    /// <summary>The wrapped text's size and its number of lines, which sets how long it stays.</summary>
    static (int W, int H, int Lines) Measure()
    {
        var dc = GetDC(_hwnd);
        try
        {
            var old = SelectObject(dc, _font);
            var one = new RECT();
            // "Ag" on a single line gives the height of one line, including ascenders and
            // descenders.
            DrawTextW(dc, "Ag", -1, ref one, DtCalcrect | DtSingleline | DtNoprefix);
            // Caps the wrap width at HudRules.TextMaxDip. The calculation fills in the height, and
            // the returned width is what the text actually used.
            var all = new RECT { right = Px(HudRules.TextMaxDip) };
            DrawTextW(dc, _text, -1, ref all, DtCalcrect | TextFlags);
            SelectObject(dc, old);
            // Kept at least 1 so the division below cannot be by zero.
            _lineH = Math.Max(1, one.bottom - one.top);
            // The line count is the text height over the line height, rounded, and at least 1. For
            // example, 57 / 19 gives 3 lines, which HudRules.StayMs turns into a display time.
            return (all.right - all.left, all.bottom - all.top, Math.Max(1, (int)Math.Round((all.bottom - all.top) / (double)_lineH)));
        }
        finally { ReleaseDC(_hwnd, dc); }
    }

    static nint Proc(nint hwnd, uint msg, nint wParam, nint lParam)
    {
        switch (msg)
        {
            // A click does not activate the popup, so the focus stays where the person is typing.
            case WmMouseactivate:
                return MaNoactivate;
            case WmPaint:
                Paint(hwnd);
                return 0;
            // WM_TIMER repeats until the timer is killed, so it is killed before hiding.
            case WmTimer:
                KillTimer(hwnd, 1);
                ShowWindow(hwnd, SwHide);
                return 0;
            // The popup hides before Clicked runs. Exceptions from the handler are logged here
            // rather than let out through the window procedure.
            case WmLbuttonup:
                KillTimer(hwnd, 1);
                ShowWindow(hwnd, SwHide);
                try { Clicked?.Invoke(); }
                catch (Exception e) { NativeLog.Write($"hud: the click failed ({e.GetType().Name}: {e.Message})"); }
                return 0;
        }
        return DefWindowProcW(hwnd, msg, wParam, lParam);
    }

    static void Paint(nint hwnd)
    {
        var dc = BeginPaint(hwnd, out var ps);
        try
        {
            GetClientRect(hwnd, out var client);
            FillRect(dc, ref client, _back);
            int padX = Px(PadXDip), padY = Px(PadYDip), left = client.left + padX;
            if (_busy)
            {
                // Centres the dot on the first line: with _lineH 19 and a dot of 8, it sits 5
                // pixels below the padding.
                int d = Px(DotDip), top = client.top + padY + (_lineH - d) / 2;
                var oldBrush = SelectObject(dc, _accent);
                // With the null pen the circle has no outline. The extra pixel on the right and
                // bottom edges makes the filled circle d pixels across.
                var oldPen = SelectObject(dc, GetStockObject(NullPen));
                Ellipse(dc, left, top, left + d + 1, top + d + 1);
                SelectObject(dc, oldPen);
                SelectObject(dc, oldBrush);
                left += d + padX / 2;
            }
            var oldFont = SelectObject(dc, _font);
            SetTextColor(dc, 0x00FFFFFF);
            // Transparent mode stops the text from painting its own background over the fill.
            SetBkMode(dc, Transparent);
            // Keeps the text inside the padding. Its width equals the measured width, because Show
            // sized the window from that width.
            var text = new RECT { left = left, top = client.top + padY, right = client.right - padX, bottom = client.bottom - padY };
            DrawTextW(dc, _text, -1, ref text, TextFlags);
            SelectObject(dc, oldFont);
        }
        finally { EndPaint(hwnd, ref ps); }
    }

    /// <summary>
    /// Standard Win32 values for the styles, messages and flags named here.
    /// </summary>
    const uint WsPopup = 0x80000000, WsExNoactivate = 0x08000000, WsExToolwindow = 0x80, WsExTopmost = 0x8;
    const uint WmPaint = 0x000F, WmTimer = 0x0113, WmLbuttonup = 0x0202, WmMouseactivate = 0x0021;
    const int MaNoactivate = 3, SwHide = 0, SwShownoactivate = 4, Transparent = 1, NullPen = 8;
    const uint SwpNoactivate = 0x0010, MonitorDefaultToPrimary = 1;
    const uint DtWordbreak = 0x10, DtSingleline = 0x20, DtCalcrect = 0x400, DtNoprefix = 0x800, DtEditcontrol = 0x2000;
    /// <summary>
    /// -1 is HWND_TOPMOST. IdcHand is used as the class cursor, so the pointer shows a hand over
    /// the popup.
    /// </summary>
    static readonly nint HwndTopmost = -1, IdcHand = 32649;

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern ushort RegisterClassExW(ref WNDCLASSEXW cls);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern nint CreateWindowExW(uint exStyle, string className, string windowName, uint style, int x, int y, int width, int height, nint parent, nint menu, nint instance, nint param);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern nint DefWindowProcW(nint hWnd, uint msg, nint wParam, nint lParam);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern nint GetModuleHandleW(string? name);
    [DllImport("user32.dll")] static extern nint LoadCursorW(nint instance, nint name);
    [DllImport("user32.dll")] static extern bool ShowWindow(nint hWnd, int cmd);
    [DllImport("user32.dll")] static extern bool SetWindowPos(nint hWnd, nint after, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")] static extern bool InvalidateRect(nint hWnd, nint rect, bool erase);
    [DllImport("user32.dll")] static extern nuint SetTimer(nint hWnd, nuint id, uint ms, nint proc);
    [DllImport("user32.dll")] static extern bool KillTimer(nint hWnd, nuint id);
    [DllImport("user32.dll")] static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] static extern nint MonitorFromWindow(nint hWnd, uint flags);
    [DllImport("user32.dll")] static extern bool GetMonitorInfoW(nint monitor, ref MONITORINFO info);
    [DllImport("shcore.dll")] static extern int GetDpiForMonitor(nint monitor, int type, out uint dpiX, out uint dpiY);
    [DllImport("user32.dll")] static extern nint GetDC(nint hWnd);
    [DllImport("user32.dll")] static extern int ReleaseDC(nint hWnd, nint dc);
    [DllImport("user32.dll")] static extern nint BeginPaint(nint hWnd, out PAINTSTRUCT ps);
    [DllImport("user32.dll")] static extern bool EndPaint(nint hWnd, ref PAINTSTRUCT ps);
    [DllImport("user32.dll")] static extern bool GetClientRect(nint hWnd, out RECT rect);
    [DllImport("user32.dll")] static extern int FillRect(nint dc, ref RECT rect, nint brush);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int DrawTextW(nint dc, string text, int count, ref RECT rect, uint format);
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    static extern nint CreateFontW(int height, int width, int escapement, int orientation, int weight, uint italic, uint underline, uint strikeOut,
        uint charSet, uint outPrecision, uint clipPrecision, uint quality, uint pitchAndFamily, string face);
    [DllImport("gdi32.dll")] static extern nint CreateSolidBrush(uint color);
    [DllImport("gdi32.dll")] static extern nint GetStockObject(int index);
    [DllImport("gdi32.dll")] static extern nint SelectObject(nint dc, nint obj);
    [DllImport("gdi32.dll")] static extern bool DeleteObject(nint obj);
    [DllImport("gdi32.dll")] static extern bool Ellipse(nint dc, int left, int top, int right, int bottom);
    [DllImport("gdi32.dll")] static extern uint SetTextColor(nint dc, uint color);
    [DllImport("gdi32.dll")] static extern int SetBkMode(nint dc, int mode);

    delegate nint WndProc(nint hwnd, uint msg, nint wParam, nint lParam);

    [StructLayout(LayoutKind.Sequential)]
    struct RECT { public int left, top, right, bottom; }

    [StructLayout(LayoutKind.Sequential)]
    struct MONITORINFO { public uint cbSize; public RECT rcMonitor, rcWork; public uint dwFlags; }

    [StructLayout(LayoutKind.Sequential)]
    struct PAINTSTRUCT
    {
        public nint hdc;
        public bool fErase;
        public RECT rcPaint;
        public bool fRestore, fIncUpdate;
        /// <summary>
        /// The 32 reserved bytes at the end of the native PAINTSTRUCT, declared so the struct has
        /// the same size.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] rgbReserved;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct WNDCLASSEXW
    {
        public uint cbSize, style;
        public nint lpfnWndProc;
        public int cbClsExtra, cbWndExtra;
        public nint hInstance, hIcon, hCursor, hbrBackground;
        [MarshalAs(UnmanagedType.LPWStr)] public string? lpszMenuName;
        [MarshalAs(UnmanagedType.LPWStr)] public string lpszClassName;
        public nint hIconSm;
    }
}
