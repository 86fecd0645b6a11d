using System;
using System.IO;

namespace PelraTia.App.Services;

/// <summary>
/// The third-party notices shipped beside the exe (ThirdPartyNotices.txt). A build without the file
/// offers no Licenses item rather than an empty window.
/// </summary>
public static class Notices
{
    public static string FilePath => Path.Combine(AppPaths.AppDir, "ThirdPartyNotices.txt");

    public static bool Available => File.Exists(FilePath);

    /// <summary>The file's text; empty (and logged) when it cannot be read.</summary>
    public static string Read()
    {
        try { return File.ReadAllText(FilePath); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            NativeLog.Write($"licenses: {FilePath} could not be read ({e.GetType().Name}: {e.Message})");
            return "";
        }
    }
}
