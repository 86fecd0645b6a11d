/*
 * Keeps a shortcut in the user's Startup folder that launches this exe with --at-login, and
 * reports whether it is there. Toggle reads the current state through IsEnabled, then calls either
 * RemoveIn or WriteIn on the Startup folder. The *In methods take the folder and exe as arguments,
 * so they work on any folder. Shortcuts are read and written through the shell's ShellLink COM
 * object, cast to IShellLinkW and IPersistFile and released in a finally. Failures are logged to
 * NativeLog and come back as false rather than as exceptions.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace PelraTia.App.Services;

/// <summary>
/// "Start at login": a shortcut in the user's Startup folder that starts this exe with --at-login.
/// The *In functions take the folder, so the self-test works on a folder of its own and never
/// touches the person's.
/// </summary>
public static class LoginItem
{
    /// <summary>
    /// Both reading and writing use this file name, so a shortcut under any other name is not
    /// counted as the app's.
    /// </summary>
    const string ShortcutName = "ZALVAREN Style.lnk";

    /// <summary>Not in a packaged (Store) build: there Windows' StartupTask does this, and a shortcut
    /// into the package's folder would break at its next update.</summary>
    public static bool Offered { get; } = OperatingSystem.IsWindows() && !Packaged();

    static string Folder => Environment.GetFolderPath(Environment.SpecialFolder.Startup);

    /// <summary>
    /// ProcessPath can be null, so the code falls back to the exe name under AppPaths.AppDir.
    /// </summary>
    static string Exe => Environment.ProcessPath ?? Path.Combine(AppPaths.AppDir, "PelraTia.App.exe");

    public static bool IsEnabled => Offered && IsEnabledIn(Folder, Exe);

    public static void Toggle()
    {
        if (!Offered) return;
        // The state is read first so each call flips it: on leads to RemoveIn, off leads to
        // WriteIn. When done is false, nothing changed and the log line says so.
        bool on = IsEnabled;
        bool done = on ? RemoveIn(Folder) : WriteIn(Folder, Exe);
        NativeLog.Write($"login item: {(on ? "turned off" : "turned on")}{(done ? "" : " FAILED (it stays as it was)")}");
    }

    /// <summary>True only for this app's shortcut in the folder, aimed at exe.</summary>
    public static bool IsEnabledIn(string folder, string exe)
    {
        var path = Path.Combine(folder, ShortcutName);
        // A missing file reads as off without creating any COM object.
        if (!File.Exists(path)) return false;
        try
        {
            var link = (IShellLinkW)new ShellLink();
            try
            {
                ((IPersistFile)link).Load(path, 0 /*STGM_READ*/);
                var target = new StringBuilder(1024);
                // Passing 0 for the find-data pointer asks for no WIN32_FIND_DATA, and flags 0
                // asks for the plain stored path.
                link.GetPath(target, target.Capacity, 0, 0);
                // Both paths go through GetFullPath and are compared ignoring case, so
                // C:\App\X.exe and c:\app\x.exe match. A shortcut aimed at another exe reads as
                // off, and Toggle then calls WriteIn for that folder.
                return string.Equals(Path.GetFullPath(target.ToString()), Path.GetFullPath(exe), StringComparison.OrdinalIgnoreCase);
            }
            finally { Marshal.ReleaseComObject(link); }
        }
        catch (Exception e)
        {
            // Any failure here, COM errors included, is logged and reads as off.
            NativeLog.Write($"login item: the shortcut could not be read ({e.GetType().Name}: {e.Message})");
            return false;
        }
    }

    public static bool WriteIn(string folder, string exe)
    {
        try
        {
            // The folder is created first because a test folder may not exist yet.
            Directory.CreateDirectory(folder);
            var link = (IShellLinkW)new ShellLink();
            try
            {
                link.SetPath(exe);
                link.SetArguments("--at-login");
                // GetDirectoryName returns null for a root path, and the empty string stands in
                // for it.
                link.SetWorkingDirectory(Path.GetDirectoryName(exe) ?? "");
                link.SetDescription("ZALVAREN Style");
                ((IPersistFile)link).Save(Path.Combine(folder, ShortcutName), true);
                return true;
            }
            finally { Marshal.ReleaseComObject(link); }
        }
        catch (Exception e)
        {
            NativeLog.Write($"login item: the shortcut could not be written ({e.GetType().Name}: {e.Message})");
            return false;
        }
    }

    /// <summary>True when no shortcut is left, including when there was none.</summary>
    public static bool RemoveIn(string folder)
    {
        try
        {
            var path = Path.Combine(folder, ShortcutName);
            // The existence check makes a missing shortcut count as removed, so the method returns
            // true.
            if (File.Exists(path)) File.Delete(path);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            NativeLog.Write($"login item: the shortcut could not be removed ({e.GetType().Name}: {e.Message})");
            return false;
        }
    }

    static bool Packaged()
    {
        try
        {
            int length = 0;
            // A zero length and a null buffer only probe the package state. An unpackaged process
            // gets AppmodelErrorNoPackage, and any other result counts as packaged.
            return GetCurrentPackageFullName(ref length, null) != AppmodelErrorNoPackage;
        }
        catch (Exception) { return false; }
    }

    const int AppmodelErrorNoPackage = 15700;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern int GetCurrentPackageFullName(ref int length, StringBuilder? name);

    /// <summary>
    /// This is the shell's ShellLink class id, so new ShellLink() creates that COM object.
    /// </summary>
    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    class ShellLink { }

    // The vtable order of IShellLinkW: every method up to SetPath is declared, used or not.
    [ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int max, nint findData, uint flags);
        void GetIDList(out nint idList);
        void SetIDList(nint idList);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int max);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder dir, int max);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder args, int max);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
        void GetHotkey(out short hotkey);
        void SetHotkey(short hotkey);
        void GetShowCmd(out int showCmd);
        void SetShowCmd(int showCmd);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int max, out int index);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int index);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, uint reserved);
        void Resolve(nint hWnd, uint flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
    }
}
