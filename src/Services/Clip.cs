using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace PelraTia.App.Services;

// The clipboard, opened with the owner window's hwnd. The text is handed
// over directly when it is set, so a later paste does not have to ask this
// process for the data.
public static class Clip
{
    [DllImport("user32.dll", SetLastError = true)] private static extern bool OpenClipboard(nint hWndNewOwner);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool CloseClipboard();
    [DllImport("user32.dll", SetLastError = true)] private static extern bool EmptyClipboard();
    [DllImport("user32.dll", SetLastError = true)] private static extern nint GetClipboardData(uint uFormat);
    [DllImport("user32.dll", SetLastError = true)] private static extern nint SetClipboardData(uint uFormat, nint hMem);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool IsClipboardFormatAvailable(uint format);
    [DllImport("user32.dll")] private static extern uint GetClipboardSequenceNumber();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
    [DllImport("user32.dll")] private static extern bool PeekMessageW(out Msg msg, nint hWnd, uint min, uint max, uint remove);

    // The owner window's hwnd, passed to OpenClipboard.
    public static nint OwnerWindow { get; set; } = nint.Zero;

    private const uint CfUnicodeText = 13;
    private const uint GmemMoveable = 0x0002;
    private const uint PmNoRemove = 0;
    /// <summary>
    /// With this as the remove flag, PeekMessage handles only sent messages and leaves posted and
    /// input messages queued, so nothing the window is waiting for is taken off.
    /// </summary>
    private const uint PmQsSendMessage = 0x00400000; // QS_SENDMESSAGE: pending inter-thread messages only

    [StructLayout(LayoutKind.Sequential)]
    private struct Msg
    {
        public nint hwnd;
        public uint message;
        public nint wParam;
        public nint lParam;
        public uint time;
        public int x;
        public int y;
    }

    [DllImport("kernel32.dll", SetLastError = true)] private static extern nint GlobalAlloc(uint uFlags, nuint dwBytes);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern nint GlobalFree(nint hMem);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern nint GlobalLock(nint hMem);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GlobalUnlock(nint hMem);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern nuint GlobalSize(nint hMem);

    // OpenClipboard can fail while another process still holds the
    // clipboard, so a short bounded retry. On the owner window's thread,
    // pending sent messages are run between attempts, so a holder that is
    // waiting on this window can finish and let go.
    private static bool Open()
    {
        // Ten attempts with 20 ms sleeps bound the wait to about 200 ms plus the pumping, so the
        // calling thread is not frozen for long.
        for (int i = 0; i < 10; i++)
        {
            if (OpenClipboard(OwnerWindow)) return true;
            // Only the owner thread's queue receives messages sent to the owner window, so pumping
            // on any other thread would not help.
            if (OnOwnerThread()) LetSentMessagesIn();
            Thread.Sleep(20);
        }
        // The last error is read right after the final OpenClipboard fails; only the Sleep and the
        // check run in between.
        NativeLog.Write($"clipboard: could not be opened (win32 {Marshal.GetLastWin32Error()})");
        return false;
    }

    // Runs the cross-thread messages that arrived while this thread was
    // not pumping, without taking any posted input message off the queue.
    public static void LetSentMessagesIn()
    {
        // The result and the message are ignored: the call is made only for the sent messages it
        // dispatches on the way.
        PeekMessageW(out _, nint.Zero, 0, 0, PmQsSendMessage);
    }

    private static bool OnOwnerThread()
    {
        // With no owner window set, this is never the owner thread and no messages are pumped.
        return OwnerWindow != nint.Zero
            && GetWindowThreadProcessId(OwnerWindow, out uint tid) == GetCurrentThreadId();
    }

    public static bool Clear()
    {
        if (!Open()) return false;
        try
        {
            // The clipboard is closed whether emptying succeeds or throws.
            return EmptyClipboard();
        }
        finally
        {
            CloseClipboard();
        }
    }

    // Changes whenever the clipboard's content changes.
    public static uint SequenceNumber => GetClipboardSequenceNumber();

    public static string? GetText()
    {
        // Look before opening, so the clipboard is not taken for nothing.
        if (!IsClipboardFormatAvailable(CfUnicodeText)) return null;
        if (!Open()) return null;
        try
        {
            // The handle belongs to the clipboard, so it is unlocked but never freed here.
            nint h = GetClipboardData(CfUnicodeText);
            if (h == nint.Zero) return null;
            nint p = GlobalLock(h);
            if (p == nint.Zero) return null;
            try
            {
                // Reads up to the first null character, so text that contains an embedded null is
                // cut short.
                return Marshal.PtrToStringUni(p);
            }
            finally
            {
                GlobalUnlock(h);
            }
        }
        finally
        {
            CloseClipboard();
        }
    }

    public static bool Set(string text)
    {
        // Line endings are made \r\n after normalising, so mixed \r, \n and \r\n all end up as
        // \r\n without doubling.
        text = TextNorm.Newlines(text).Replace("\n", "\r\n");
        if (!Open()) return false;
        nint mem = nint.Zero;
        try
        {
            if (!EmptyClipboard()) return false;
            // UTF-16 uses two bytes per char, plus a terminating null: "ab" takes (2 + 1) * 2 = 6
            // bytes.
            nuint bytes = (nuint)(text.Length + 1) * 2;
            mem = GlobalAlloc(GmemMoveable, bytes);
            if (mem == nint.Zero) return false;
            nint p = GlobalLock(mem);
            if (p == nint.Zero) return false;
            try
            {
                Marshal.Copy((text + "\0").ToCharArray(), 0, p, text.Length + 1);
            }
            finally
            {
                GlobalUnlock(mem);
            }
            // on success the clipboard owns the memory; on failure we
            // still do
            if (SetClipboardData(CfUnicodeText, mem) == nint.Zero) return false;
            // Zeroing the handle keeps the finally from freeing memory the clipboard now owns.
            mem = nint.Zero;
            return true;
        }
        finally
        {
            // Frees the block on every failure after GlobalAlloc, including a failed lock or
            // SetClipboardData.
            if (mem != nint.Zero) GlobalFree(mem);
            CloseClipboard();
        }
    }
}
