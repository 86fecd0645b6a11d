/*
 * Chooses the writing language: a --writing-lang argument listed in Units.WritingLanguages wins,
 * then a configured value listed in Units.OfferedWritingLanguages, else "ja".
 */
using PelraTia.App.Services;

namespace PelraTia.App.Services;

public static class WritingLanguage
{
    public static string? Forced()
    {
        var argv = Environment.GetCommandLineArgs();
        var i = Array.FindIndex(argv, a => a.Equals("--writing-lang", StringComparison.OrdinalIgnoreCase));
        return i >= 0 && i + 1 < argv.Length && Units.WritingLanguages.Contains(argv[i + 1]) ? argv[i + 1] : null;
    }
    public static string Resolve(string? configured) =>
        Forced() ?? (configured != null && Units.OfferedWritingLanguages.Contains(configured) ? configured : "ja");
    /// <summary>
    /// Keeps the current language selectable even if it is no longer offered.
    /// </summary>
    public static IEnumerable<string> Choices(string? current) =>
        Units.WritingLanguages.Where(c => Units.OfferedWritingLanguages.Contains(c) || c == current);
}
