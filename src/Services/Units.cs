using System.Text;

namespace PelraTia.App.Services;

/// <summary>
/// Counting and picking the unit of text, for the writing box and the trouble report.
/// </summary>
public static class Units
{
    /// <summary>The language the writing box opens in: Japanese, where each character counts.</summary>
    public const string DefaultLanguage = "ja";

    /// <summary>What a language counts in: words in English, characters in the rest.</summary>
    public static string UnitOf(string lang) => lang == "en" ? "words" : "chars";

    /// <summary>A status key as it is read in the unit counted: the words form carries the
    /// _words suffix.</summary>
    public static string Key(string key, string unit) => unit == "words" ? key + "_words" : key;

    /// <summary>
    /// Normalizes CRLF/CR to LF and strips leading and trailing whitespace, so the writing
    /// box counts exactly what is transposed.
    /// </summary>
    public static string Norm(string text)
    {
        // CRLF is replaced before a lone CR, so "\r\n" becomes one LF, not two. Runes are used so
        // a surrogate pair is trimmed and counted as one.
        var runes = text.Replace("\r\n", "\n").Replace('\r', '\n').EnumerateRunes().ToList();
        // For empty text, b starts at -1, both loops skip, and the result is an empty string.
        int a = 0, b = runes.Count - 1;
        while (a <= b && Rune.IsWhiteSpace(runes[a])) a++;
        while (b >= a && Rune.IsWhiteSpace(runes[b])) b--;
        var sb = new StringBuilder();
        for (var i = a; i <= b; i++) sb.Append(runes[i].ToString());
        return sb.ToString();
    }

    /// <summary>
    /// The unit of the box: characters in Japanese; in English, maximal runs of
    /// non-whitespace (互換 is 1, 互換 性 is 2).
    /// </summary>
    public static int Count(string text, string lang)
    {
        // Null and empty text both count 0 without normalizing.
        if (string.IsNullOrEmpty(text)) return 0;
        if (lang != "en")
        {
            int n = 0;
            // Characters are counted after normalizing, so trailing newlines and spaces are not
            // counted. For example, "あい\r\n" counts 2.
            foreach (var _ in Norm(text).EnumerateRunes()) n++;
            return n;
        }
        int words = 0;
        var inWord = false;
        // Words are counted on the raw text. Leading, trailing or doubled whitespace never adds a
        // word, so normalizing is not needed. For example, " a  b " counts 2.
        foreach (var r in text.EnumerateRunes())
        {
            if (Rune.IsWhiteSpace(r))
            {
                inWord = false;
            }
            else
            {
                if (!inWord) words++;
                inWord = true;
            }
        }
        return words;
    }

    /// <summary>The writing languages the app names, in the order a control offers them.</summary>
    public static readonly string[] WritingLanguages = ["ja", "en"];

    /// <summary>The writing languages offered.</summary>
    public static readonly string[] OfferedWritingLanguages = ["ja", "en"];
}
