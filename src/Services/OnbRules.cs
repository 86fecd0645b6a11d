namespace PelraTia.App.Services;

/// <summary>The onboarding's small rules that must match the server and the other apps.</summary>
public static class OnbRules
{
    /// <summary>Characters as the server counts them: trimmed, a CRLF or a lone CR one break, an emoji one.</summary>
    public static int Count(string text) => Units.Count(text, Units.DefaultLanguage);

    /// <summary>Two sentences of a hint: nothing after a closing 。, one space after anything else.</summary>
    public static string JoinSentences(string a, string b)
        => a.Length == 0 ? b : b.Length == 0 ? a : a.EndsWith('。') ? a + b : a + " " + b;

    /// <summary>Halves away from zero, as the page and the Mac round.</summary>
    public static double Round(double x) => Math.Round(x, MidpointRounding.AwayFromZero);

    /// <summary>How long typing rests before the draft is saved.</summary>
    public static readonly TimeSpan DraftDelay = TimeSpan.FromMilliseconds(400);
}
