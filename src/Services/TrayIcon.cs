/*
 * Puts the app's icon in the notification area, rebuilds its menu on each right-click, and turns
 * the shell's and the session's window messages into calls on the Hooks the app hands to Install.
 * Install makes the hidden window and registers Proc as its window procedure. Refresh, RemoveIcon
 * and the taskbar-recreated branch of Proc share the icon handles and the added/wanted flags under
 * _gate. LoadBase and Badged make the plain and marked icon images that Refresh chooses between.
 * Nothing is shown until Install has made the window, and Remove ends with the window destroying
 * itself and clearing the handles it owns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace PelraTia.App.Services;

/// <summary>
/// The notification-area icon, its menu (TrayMenu's rows) and the session's end. Its window is a
/// hidden top-level one, not a message-only one: "TaskbarCreated" and WM_QUERYENDSESSION are
/// broadcasts, which message-only windows never get. It is made on the UI thread, whose loop pumps
/// it, so a menu click runs where the window's handlers may touch WinUI.
/// </summary>
public sealed class TrayIcon
{
    /// <summary>
    /// The only instance, since the constructor is private; the window, its class and the shell's
    /// icon id all belong to it.
    /// </summary>
    public static TrayIcon Shared { get; } = new();

    /// <summary>What the icon asks of the window and the app.</summary>
    public sealed record Hooks(
        Func<IReadOnlyList<TrayEntry>> Entries,
        Action<TrayEntry> Run,
        Action<string> Open,
        Func<string> Tooltip,
        Func<bool> Working,
        Action<string> EndSession,
        Func<bool> FileQuitWait,
        Func<string> ShutdownReason,
        Func<string, bool> SaveBeforeSessionEnds);

    /// <summary>
    /// Null until Install, so every handler that calls into the app checks it first and does
    /// nothing without it.
    /// </summary>
    Hooks? _hooks;
    /// <summary>
    /// 0 before Install succeeds and again after WM_DESTROY; Refresh and Remove read 0 as "no
    /// window".
    /// </summary>
    nint _hwnd;
    WndProc? _proc;
    /// <summary>
    /// 0 if the registration failed, which is why Proc checks this before comparing it with a
    /// message.
    /// </summary>
    uint _taskbarCreated;
    /// <summary>
    /// TrackPopupMenuEx pumps messages while the menu is up, so a second right-click could reach
    /// ShowMenu again; this flag turns that away.
    /// </summary>
    bool _menuOpen;

    // The icon's state is shared between the UI thread and the quit path's thread.
    readonly object _gate = new();
    /// <summary>
    /// _wanted: the icon should be in the tray (set by Install, cleared by RemoveIcon). _added: the
    /// shell accepted it and has not lost it since.
    /// </summary>
    bool _wanted, _added;
    /// <summary>
    /// Icon handles this class owns, except a _base with _baseShared set; _badged is 0 whenever no
    /// marked copy exists.
    /// </summary>
    nint _base, _badged;
    bool _baseShared;
    (int X, int Y) _size;

    const uint CallbackMessage = 0x8001; // WM_APP + 1
    /// <summary>
    /// The colour value handed to TrayMenu.DrawBadge for the working mark.
    /// </summary>
    const uint Accent = 0x0078D4;

    TrayIcon() { }

    /// <summary>UI thread, once; a second call only takes the new hooks.</summary>
    public void Install(Hooks hooks)
    {
        _hooks = hooks;
        // A later Install does not make a second window; Refresh shows what the new hooks give,
        // such as a new tooltip.
        if (_hwnd != 0) { Refresh(); return; }
        try
        {
            // The field keeps the delegate alive for as long as the window lives, because native
            // code only holds the function pointer taken from it and the garbage collector would
            // otherwise free it.
            _proc = Proc;
            var cls = new WNDCLASSEXW
            {
                cbSize = (uint)Marshal.SizeOf<WNDCLASSEXW>(),
                lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_proc),
                hInstance = GetModuleHandleW(null),
                lpszClassName = "PelraTiaTrayWindow",
            };
            // RegisterClassExW returns atom 0 on failure; the window cannot be made without the
            // class, so the icon is simply left out.
            if (RegisterClassExW(ref cls) == 0)
            {
                NativeLog.Write($"tray: RegisterClassEx failed (win32 {Marshal.GetLastWin32Error()})");
                return;
            }
            // It is never shown and has zero size; the tool-window style keeps it off the taskbar
            // and the Alt+Tab list.
            _hwnd = CreateWindowExW(WsExToolwindow, cls.lpszClassName, "ZALVAREN Style", WsPopup, 0, 0, 0, 0, 0, 0, cls.hInstance, 0);
            if (_hwnd == 0)
            {
                NativeLog.Write($"tray: CreateWindowEx failed (win32 {Marshal.GetLastWin32Error()})");
                return;
            }
            // The shell broadcasts this registered message when the taskbar is made again; Proc
            // compares incoming messages against the id.
            _taskbarCreated = RegisterWindowMessageW("TaskbarCreated");
            // Set only once a window exists, so a Refresh from elsewhere before this point returns
            // without touching the shell.
            lock (_gate) _wanted = true;
            Refresh();
        }
        catch (Exception e)
        {
            NativeLog.Write($"tray: the icon could not be installed ({e.GetType().Name}: {e.Message})");
        }
    }

    /// <summary>New tooltip, working mark on or off, the icon re-sliced when the tray's size changed.
    /// An icon the shell refused (Explorer not up yet at login) is added here instead.</summary>
    public void Refresh()
    {
        try
        {
            lock (_gate)
            {
                // h is a local copy of the hooks, so the whole refresh uses one set even if
                // Install swaps them meanwhile.
                if (!_wanted || _hwnd == 0 || _hooks is not { } h) return;
                // The size comes from the window's DPI, so a change of scale or monitor can ask
                // for a different bitmap.
                var wanted = TrayMenu.IconSize(GetDpiForWindow(_hwnd), GetSystemMetricsForDpi);
                // Loaded on the first refresh and again whenever TrayMenu.IconNeedsReload finds
                // the size changed; a reload also drops the marked copy made from the old image.
                if (_base == 0 || TrayMenu.IconNeedsReload(_size, wanted)) LoadBase(wanted);
                bool working = h.Working();
                // The marked copy is made once and then reused on each refresh while the app stays
                // working.
                if (working && _badged == 0) _badged = Badged(_base);
                var data = Data(NifMessage | NifIcon | NifTip | NifShowtip);
                // If Badged returned 0, the plain icon is shown even while working.
                data.hIcon = working && _badged != 0 ? _badged : _base;
                data.szTip = TrayMenu.Tooltip(_ => h.Tooltip());
                if (_added)
                {
                    if (!Shell_NotifyIconW(NimModify, ref data)) NativeLog.Write("tray: the icon could not be changed");
                }
                else if (Shell_NotifyIconW(NimAdd, ref data))
                {
                    _added = true;
                    // The version is set only after a successful add. Under version 4, Proc reads
                    // the event from lParam's low word and the anchor point from wParam.
                    data.uVersion = 4; // NOTIFYICON_VERSION_4: NIN_SELECT and WM_CONTEXTMENU with the anchor point
                    Shell_NotifyIconW(NimSetversion, ref data);
                    NativeLog.Write("tray: icon added");
                }
                else NativeLog.Write("tray: the shell refused the icon (Explorer not up yet?); it is added when the taskbar comes");
                // The marked copy is destroyed only after the shell has been given the plain icon,
                // never while the shell is still showing it.
                if (!working && _badged != 0) { DestroyIcon(_badged); _badged = 0; }
            }
        }
        catch (Exception e)
        {
            NativeLog.Write($"tray: refresh failed ({e.GetType().Name}: {e.Message})");
        }
    }

    /// <summary>Takes the icon out and keeps the window, so the session's end is still heard during
    /// the quit. Any thread.</summary>
    public void RemoveIcon()
    {
        try
        {
            lock (_gate)
            {
                // Cleared first, so a later Refresh (for instance after a taskbar restart) does
                // not put the icon back during the quit.
                _wanted = false;
                // With nothing in the tray there is nothing to delete, so a second call returns
                // here.
                if (!_added) return;
                _added = false;
                var data = Data(0);
                if (!Shell_NotifyIconW(NimDelete, ref data)) NativeLog.Write("tray: the icon could not be removed");
            }
        }
        catch (Exception e) { NativeLog.Write($"tray: the icon could not be removed ({e.GetType().Name})"); }
    }

    /// <summary>Everything, once. A window can only be destroyed by its own thread, so from another
    /// thread it is asked to close itself.</summary>
    public void Remove()
    {
        RemoveIcon();
        // A local copy, because WM_DESTROY can set _hwnd to 0 on the UI thread at any moment.
        var hwnd = _hwnd;
        if (hwnd == 0) return;
        try
        {
            // DestroyWindow fails for a window owned by another thread; the posted WM_CLOSE
            // reaches Proc on the owner's thread, which destroys it there.
            if (GetWindowThreadProcessId(hwnd, out _) == GetCurrentThreadId()) DestroyWindow(hwnd);
            else PostMessageW(hwnd, WmClose, 0, 0);
        }
        catch (Exception e) { NativeLog.Write($"tray: the window could not be closed ({e.GetType().Name})"); }
    }

    /// <summary>
    /// hWnd plus uID 1 is the pair the shell uses to identify the icon, so add, modify, set-version
    /// and delete all build their data here. The strings are set to empty so the fixed-size text
    /// fields have something to marshal.
    /// </summary>
    NOTIFYICONDATAW Data(uint flags) => new()
    {
        cbSize = (uint)Marshal.SizeOf<NOTIFYICONDATAW>(),
        hWnd = _hwnd,
        uID = 1,
        uFlags = flags,
        uCallbackMessage = CallbackMessage,
        szTip = "", szInfo = "", szInfoTitle = "",
    };

    /// <summary>PelraTia.ico at the size the tray wants; Windows' stock application icon where the
    /// build has no icon file.</summary>
    void LoadBase((int X, int Y) size)
    {
        // The marked copy was drawn from the old image at the old size, so it cannot outlive a
        // reload.
        if (_badged != 0) { DestroyIcon(_badged); _badged = 0; }
        // A shared stock icon belongs to the system and must not be destroyed; only an icon loaded
        // from the file is freed.
        if (_base != 0 && !_baseShared) DestroyIcon(_base);
        var path = Path.Combine(AppPaths.AppDir, "PelraTia.ico");
        // LoadImageW returns 0 when the file cannot be read as an icon; that is handled the same
        // way as a missing file.
        _base = File.Exists(path) ? LoadImageW(0, path, ImageIcon, size.X, size.Y, LrLoadfromfile) : 0;
        // Set before the fallback below, so it is true exactly when the stock icon is in use.
        _baseShared = _base == 0;
        if (_base == 0)
        {
            NativeLog.Write($"tray: {path} {(File.Exists(path) ? "could not be read" : "is missing")}; the stock application icon stands in");
            _base = LoadImageW(0, IdiApplication, ImageIcon, size.X, size.Y, LrShared);
        }
        _size = size;
    }

    /// <summary>A copy of the icon with TrayMenu's working dot on its pixels; 0 when its pixels cannot
    /// be read (the plain icon is shown then).</summary>
    static nint Badged(nint icon)
    {
        // GetIconInfo hands back new bitmaps; the outer finally deletes them whatever happens
        // next.
        if (icon == 0 || !GetIconInfo(icon, out var info)) return 0;
        var dc = GetDC(0);
        try
        {
            if (info.hbmColor == 0 || GetObjectW(info.hbmColor, Marshal.SizeOf<BITMAP>(), out var bm) == 0) return 0;
            int w = bm.bmWidth, h = bm.bmHeight;
            // A negative height asks for top-down rows. With 32 bits, each pixel is 4 bytes with
            // alpha last, so a 32×32 icon gives 4096 bytes.
            var header = new BITMAPINFOHEADER { biSize = (uint)Marshal.SizeOf<BITMAPINFOHEADER>(), biWidth = w, biHeight = -h, biPlanes = 1, biBitCount = 32 };
            var pixels = new byte[w * h * 4];
            if (GetDIBits(dc, info.hbmColor, 0, (uint)h, pixels, ref header, 0) == 0) return 0;
            // An icon without alpha takes its shape from the mask: black there is opaque.
            bool hasAlpha = false;
            // The loop stops at the first non-zero alpha byte; an image whose alpha is all zero
            // counts as having none.
            for (int i = 3; i < pixels.Length && !hasAlpha; i += 4) hasAlpha = pixels[i] != 0;
            if (!hasAlpha)
            {
                var mask = new byte[pixels.Length];
                var maskHeader = header;
                if (GetDIBits(dc, info.hbmMask, 0, (uint)h, mask, ref maskHeader, 0) == 0) return 0;
                // The mask is read with the same 32-bit header, so mask[i] is a pixel's first
                // byte: 0 (black) becomes alpha 255, anything else becomes alpha 0.
                for (int i = 0; i < pixels.Length; i += 4) pixels[i + 3] = mask[i] == 0 ? (byte)255 : (byte)0;
            }
            TrayMenu.DrawBadge(pixels, w, h, Accent);

            // The DIB section takes the edited pixels through bits; the header's negative height
            // keeps the rows in the same top-down order.
            var color = CreateDIBSection(dc, ref header, 0, out var bits, 0, 0);
            if (color == 0) return 0;
            var newMask = CreateBitmap(w, h, 1, 1, 0);
            try
            {
                Marshal.Copy(pixels, 0, bits, pixels.Length);
                var made = new ICONINFO { fIcon = true, hbmMask = newMask, hbmColor = color };
                return CreateIconIndirect(ref made);
            }
            finally { DeleteObject(color); DeleteObject(newMask); }
        }
        finally
        {
            ReleaseDC(0, dc);
            if (info.hbmColor != 0) DeleteObject(info.hbmColor);
            if (info.hbmMask != 0) DeleteObject(info.hbmMask);
        }
    }

    /// <summary>
    /// Each branch either returns its own result or falls through to DefWindowProcW at the end, as
    /// do messages that are not handled and any that threw.
    /// </summary>
    nint Proc(nint hwnd, uint msg, nint wParam, nint lParam)
    {
        try
        {
            if (msg == CallbackMessage)
            {
                // Under version 4, lParam's low word is the event. NIN_SELECT and NIN_KEYSELECT
                // open the app; WM_CONTEXTMENU shows the menu.
                switch ((uint)(lParam & 0xFFFF))
                {
                    case NinSelect:
                    case NinKeyselect:
                        _hooks?.Open("a click on the notification-area icon");
                        break;
                    case WmContextmenu:
                        // The anchor's x and y are each cast to short so points on monitors left
                        // of or above the primary one stay negative rather than becoming large
                        // positive values.
                        ShowMenu((short)(wParam & 0xFFFF), (short)((wParam >> 16) & 0xFFFF));
                        break;
                }
                return 0;
            }
            if (msg == _taskbarCreated && _taskbarCreated != 0)
            {
                // Explorer started again: its new tray knows no icon, and its size may differ.
                lock (_gate) { _added = false; _size = default; }
                NativeLog.Write("tray: the taskbar was created again; the icon is put back");
                Refresh();
                return 0;
            }
            switch (msg)
            {
                case WmQueryendsession:
                    return QueryEndSession(lParam);
                case WmEndsession:
                    // A zero wParam means the end was called off, so EndSession is not called
                    // then.
                    if (wParam != 0) _hooks?.EndSession(Why(lParam));
                    return 0;
                case WmDisplaychange:
                case WmDpichanged:
                    Refresh();
                    // break rather than return, so DefWindowProcW still handles these messages
                    // after the refresh.
                    break;
                case WmClose:
                    DestroyWindow(hwnd);
                    return 0;
                case WmDestroy:
                    lock (_gate)
                    {
                        if (_badged != 0) DestroyIcon(_badged);
                        if (_base != 0 && !_baseShared) DestroyIcon(_base);
                        _badged = _base = 0;
                        // Clearing _hwnd makes later Refresh and Remove calls do nothing.
                        _hwnd = 0;
                    }
                    return 0;
            }
        }
        catch (Exception e)
        {
            NativeLog.Write($"tray: message 0x{msg:X} failed ({e.GetType().Name}: {e.Message})");
        }
        return DefWindowProcW(hwnd, msg, wParam, lParam);
    }

    /// <summary>
    /// Only the ENDSESSION_CLOSEAPP bit is tested; any other lParam reads as the session ending.
    /// </summary>
    static string Why(nint lParam) => (lParam & EndsessionCloseapp) != 0
        ? "Windows asks the app to close (an installer's Restart Manager)"
        : "the Windows session ends";

    /// <summary>The session may always end; with a file run on its way it waits first, while Windows
    /// shows the reason on its "apps are preventing shutdown" screen.</summary>
    nint QueryEndSession(nint lParam)
    {
        // Returning 1 lets the session end; without a pending file run there is nothing to wait
        // for.
        if (_hooks is not { } h || !h.FileQuitWait()) return 1;
        bool blocked = ShutdownBlockReasonCreate(_hwnd, h.ShutdownReason());
        if (!blocked) NativeLog.Write($"tray: the shutdown reason could not be shown (win32 {Marshal.GetLastWin32Error()})");
        try { h.SaveBeforeSessionEnds(Why(lParam)); }
        finally { if (blocked) ShutdownBlockReasonDestroy(_hwnd); }
        return 1;
    }

    void ShowMenu(int x, int y)
    {
        if (_hooks is not { } h || _menuOpen) return;
        var rows = new List<TrayEntry>();
        // Build fills rows as it goes, so a command's id maps back to its entry through rows.
        var menu = Build(h.Entries(), rows);
        _menuOpen = true;
        try
        {
            // Without the foreground the menu would not close on a click elsewhere.
            SetForegroundWindow(_hwnd);
            // TPM_RETURNCMD makes the call return the chosen id instead of posting WM_COMMAND;
            // right alignment follows the system's menu-drop setting.
            uint flags = TpmReturncmd | TpmRightbutton | TpmBottomalign | (GetSystemMetrics(SmMenudropalignment) != 0 ? TpmRightalign : 0);
            int chosen = TrackPopupMenuEx(menu, flags, x, y, _hwnd, 0);
            // The posted WM_NULL lets the menu close properly after this window held the
            // foreground.
            PostMessageW(_hwnd, WmNull, 0, 0);
            // chosen is 0 when the menu was dismissed; ids start at 1, so id 3 runs rows[2].
            if (chosen > 0 && chosen <= rows.Count) h.Run(rows[chosen - 1]);
        }
        finally
        {
            DestroyMenu(menu);
            _menuOpen = false;
        }
    }

    /// <summary>The rows as a popup menu; each command row's id is its place in rows, plus one.</summary>
    static nint Build(IReadOnlyList<TrayEntry> entries, List<TrayEntry> rows)
    {
        // Submenus come from recursive calls that share rows, so ids stay unique across the whole
        // tree: a parent's command that follows a two-row submenu gets id 3.
        var menu = CreatePopupMenu();
        foreach (var e in entries)
        {
            if (e.IsSeparator) { AppendMenuW(menu, MfSeparator, 0, null); continue; }
            uint flags = e.Enabled ? 0 : MfGrayed;
            if (e.Children is { } children)
            {
                // With MF_POPUP the id slot carries the submenu's handle; destroying the top menu
                // also destroys the submenus attached to it.
                AppendMenuW(menu, flags | MfPopup, (nuint)Build(children, rows), TrayMenu.MenuText(e));
                continue;
            }
            rows.Add(e);
            uint id = (uint)rows.Count;
            AppendMenuW(menu, flags | (e.Checked ? MfChecked : 0), id, TrayMenu.MenuText(e));
            // The first, last and checked ids are all the same, so this only switches the one item
            // to a radio dot.
            if (e.Checked && e.Radio) CheckMenuRadioItem(menu, id, id, id, MfBycommand);
            if (e.IsDefault) SetMenuDefaultItem(menu, id, 0);
        }
        return menu;
    }

    /// <summary>
    /// Win32 values of the messages, flags and metric indexes used above.
    /// </summary>
    const uint WsPopup = 0x80000000, WsExToolwindow = 0x80;
    const uint WmNull = 0, WmClose = 0x10, WmDestroy = 0x2, WmQueryendsession = 0x11, WmEndsession = 0x16,
        WmContextmenu = 0x7B, WmDisplaychange = 0x7E, WmDpichanged = 0x2E0, NinSelect = 0x400, NinKeyselect = 0x401;
    const uint NimAdd = 0, NimModify = 1, NimDelete = 2, NimSetversion = 4;
    const uint NifMessage = 0x1, NifIcon = 0x2, NifTip = 0x4, NifShowtip = 0x80;
    const uint MfGrayed = 0x1, MfChecked = 0x8, MfPopup = 0x10, MfSeparator = 0x800, MfBycommand = 0;
    const uint TpmRightbutton = 0x2, TpmRightalign = 0x8, TpmBottomalign = 0x20, TpmReturncmd = 0x100;
    const int SmMenudropalignment = 40;
    const uint ImageIcon = 1, LrLoadfromfile = 0x10, LrShared = 0x8000;
    const int EndsessionCloseapp = 0x1;
    /// <summary>
    /// IDI_APPLICATION is an integer resource id passed in the name parameter, which is why
    /// LoadImageW has an nint overload.
    /// </summary>
    static readonly nint IdiApplication = 32512;

    /// <summary>
    /// SetLastError is set on the imports whose failures are logged with Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] static extern bool Shell_NotifyIconW(uint message, ref NOTIFYICONDATAW data);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern ushort RegisterClassExW(ref WNDCLASSEXW cls);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern nint CreateWindowExW(uint exStyle, string className, string windowName, uint style, int x, int y, int width, int height, nint parent, nint menu, nint instance, nint param);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern nint DefWindowProcW(nint hWnd, uint msg, nint wParam, nint lParam);
    [DllImport("user32.dll", SetLastError = true)] static extern bool DestroyWindow(nint hWnd);
    [DllImport("user32.dll", SetLastError = true)] static extern bool PostMessageW(nint hWnd, uint msg, nint wParam, nint lParam);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern uint RegisterWindowMessageW(string name);
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);
    [DllImport("kernel32.dll")] static extern uint GetCurrentThreadId();
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern nint GetModuleHandleW(string? name);
    [DllImport("user32.dll")] static extern uint GetDpiForWindow(nint hWnd);
    [DllImport("user32.dll")] static extern int GetSystemMetricsForDpi(int index, uint dpi);
    [DllImport("user32.dll")] static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern nint LoadImageW(nint instance, string name, uint type, int cx, int cy, uint load);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern nint LoadImageW(nint instance, nint name, uint type, int cx, int cy, uint load);
    [DllImport("user32.dll")] static extern bool DestroyIcon(nint icon);
    [DllImport("user32.dll")] static extern bool GetIconInfo(nint icon, out ICONINFO info);
    [DllImport("user32.dll")] static extern nint CreateIconIndirect(ref ICONINFO info);
    [DllImport("user32.dll")] static extern nint GetDC(nint hWnd);
    [DllImport("user32.dll")] static extern int ReleaseDC(nint hWnd, nint dc);
    [DllImport("gdi32.dll")] static extern int GetObjectW(nint obj, int size, out BITMAP bitmap);
    [DllImport("gdi32.dll")] static extern int GetDIBits(nint dc, nint bitmap, uint start, uint lines, byte[] bits, ref BITMAPINFOHEADER info, uint usage);
    [DllImport("gdi32.dll")] static extern nint CreateDIBSection(nint dc, ref BITMAPINFOHEADER info, uint usage, out nint bits, nint section, uint offset);
    [DllImport("gdi32.dll")] static extern nint CreateBitmap(int width, int height, uint planes, uint bitCount, nint bits);
    [DllImport("gdi32.dll")] static extern bool DeleteObject(nint obj);
    [DllImport("user32.dll")] static extern nint CreatePopupMenu();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern bool AppendMenuW(nint menu, uint flags, nuint id, string? text);
    [DllImport("user32.dll")] static extern bool CheckMenuRadioItem(nint menu, uint first, uint last, uint check, uint flags);
    [DllImport("user32.dll")] static extern bool SetMenuDefaultItem(nint menu, uint item, uint byPosition);
    [DllImport("user32.dll")] static extern int TrackPopupMenuEx(nint menu, uint flags, int x, int y, nint hWnd, nint tpm);
    [DllImport("user32.dll")] static extern bool DestroyMenu(nint menu);
    [DllImport("user32.dll")] static extern bool SetForegroundWindow(nint hWnd);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern bool ShutdownBlockReasonCreate(nint hWnd, string reason);
    [DllImport("user32.dll")] static extern bool ShutdownBlockReasonDestroy(nint hWnd);

    delegate nint WndProc(nint hwnd, uint msg, nint wParam, nint lParam);

    /// <summary>
    /// The field order must match the native structure. cbSize, taken from Marshal.SizeOf, tells
    /// the shell which layout it is being given.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct NOTIFYICONDATAW
    {
        public uint cbSize;
        public nint hWnd;
        public uint uID, uFlags, uCallbackMessage;
        public nint hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szTip;
        public uint dwState, dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szInfo;
        public uint uVersion; // a union with uTimeout
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szInfoTitle;
        public uint dwInfoFlags;
        public Guid guidItem;
        public nint hBalloonIcon;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct ICONINFO { public bool fIcon; public uint xHotspot, yHotspot; public nint hbmMask, hbmColor; }

    [StructLayout(LayoutKind.Sequential)]
    struct BITMAP { public int bmType, bmWidth, bmHeight, bmWidthBytes; public ushort bmPlanes, bmBitsPixel; public nint bmBits; }

    [StructLayout(LayoutKind.Sequential)]
    struct BITMAPINFOHEADER
    {
        public uint biSize;
        public int biWidth, biHeight;
        public ushort biPlanes, biBitCount;
        public uint biCompression, biSizeImage;
        public int biXPelsPerMeter, biYPelsPerMeter;
        public uint biClrUsed, biClrImportant;
    }

    /// <summary>
    /// Only cbSize, lpfnWndProc, hInstance and the class name are filled in; the rest stay zero or
    /// null.
    /// </summary>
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
