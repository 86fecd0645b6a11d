namespace PelraTia.App.Services;

/// <summary>
/// The app's own log: one timestamped line a call, appended to <c>logs/native.log</c> under the
/// support folder. Callers sit on pool threads, the hotkey pump and inside catch blocks, so a write
/// is serialized and never throws.
/// </summary>
public static class NativeLog
{
    private static readonly object Gate = new();

    public static string Path => System.IO.Path.Combine(AppPaths.SupportDir, "logs", "native.log");

    public static void Write(string line)
    {
        try
        {
            lock (Gate)
            {
                string path = Path;
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
                File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {line}{Environment.NewLine}");
            }
        }
        catch
        {
            // A log that cannot be written is no reason to fail the caller.
        }
    }
}
