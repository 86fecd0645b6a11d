using System.Runtime.InteropServices;

namespace PelraTia.App.Services;

/// <summary>
/// The dialog buttons' captions in Windows' own words (user32's message-box strings), so they
/// read as every other dialog of the system does; "OK" and "Cancel" where Windows gives none.
/// </summary>
public static class SystemStrings
{
    private const uint IdOk = 0, IdCancel = 1;

    public static string Ok { get; } = Read(IdOk, "OK");
    public static string Cancel { get; } = Read(IdCancel, "Cancel");

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr MB_GetString(uint wBtn);

    private static string Read(uint id, string fallback)
    {
        try
        {
            // The caption carries its access key as "&"; a button label shows none.
            var text = Marshal.PtrToStringUni(MB_GetString(id))?.Replace("&", "");
            return string.IsNullOrWhiteSpace(text) ? fallback : text;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return fallback;
        }
    }
}
