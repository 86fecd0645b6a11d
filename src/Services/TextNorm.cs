namespace PelraTia.App.Services;

/// Normalize line endings to '\n'.
public static class TextNorm
{
    /// <summary>
    /// "\r\n" is replaced first so each pair becomes one '\n', not two.
    /// </summary>
    public static string Newlines(string s) =>
        s.IndexOf('\r') < 0 ? s : s.Replace("\r\n", "\n").Replace('\r', '\n');
}
