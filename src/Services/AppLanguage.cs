using Windows.System.UserProfile;

namespace PelraTia.App.Services;

/// <summary>
/// The UI-language seam: ONE place that decides which language a native surface draws in,
/// and ONE place that maps that language to the typesetting tag sent on the wire.
/// </summary>
/// <remarks>
/// <para><see cref="TypesettingTag"/> is the tag sent on the wire; <see cref="Resolution.Code"/>
/// stays the UI catalogue key.</para>
/// <para><b>Fallback chain, farthest jump LAST</b>: a "--lang" command-line override, else
/// the OS preference list, each tag tried as exact match -> the alias table -> the tag with
/// trailing subtags dropped ("pt-PT" -> "pt" -> "pt-BR") -> the same language with ANY
/// script/region; then English; then Japanese. A Portuguese Windows gets Portuguese, never
/// English; only a language with no catalogue anywhere says English.
/// </para>
/// </remarks>
public static class AppLanguage
{
    /// <summary>The outcome of one language decision.</summary>
    /// <param name="Code">A RESOLVED folder name: always a real catalogue folder, never a candidate.</param>
    /// <param name="Rule">exact | alias | shortened | language | default-en | default-ja | forced (--lang).</param>
    /// <param name="Tag">The matched raw tag; blank when this resolution won no match.</param>
    /// <param name="Preferred">The preference list the decision walked, in its own order.</param>
    public sealed record Resolution(string Code, string Rule, string Tag, IReadOnlyList<string> Preferred)
    {
        /// <summary>
        /// One parsable log line recording the WHOLE decision, including the preference list.
        /// </summary>
        public string LogLine =>
            $"language: resolved={Code} rule={Rule} tag={(Tag.Length == 0 ? "-" : Tag)} " +
            $"preferred=[{string.Join(' ', Preferred)}]";
    }

    /// <summary>
    /// The catalogue folders. Fallback decides BETWEEN THESE ONLY.
    /// </summary>
    public static readonly string[] Available =
        ["ja", "en", "ko", "zh-Hant", "zh-Hans", "yue-Hant", "fr", "de", "es", "pt-BR", "it", "id", "vi", "th", "hi"];

    /// <summary>The universal fallback - one tier above Japanese but below any real preference.</summary>
    public const string Fallback = "en";

    /// <summary>The feature's source language.</summary>
    public const string Source = "ja";

    /// <summary>The default writing-language tag.</summary>
    public const string WritingTag = "ja";

    /// <summary>
    /// Keys are lower-case, but the dictionary ignores case, so a mixed-case candidate still hits.
    /// Each target must also be in the available list for the alias to apply.
    /// </summary>
    private static readonly Dictionary<string, string> Aliases =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["zh"] = "zh-Hans",
            ["zh-cn"] = "zh-Hans",      // China mainland - Simplified
            ["zh-sg"] = "zh-Hans",      // Singapore uses Simplified
            ["zh-tw"] = "zh-Hant",      // Taiwan uses Traditional
            ["zh-hk"] = "zh-Hant",      // Hong Kong written form is Traditional
            ["zh-mo"] = "zh-Hant",
            ["yue"] = "yue-Hant",
            ["pt"] = "pt-BR",
        };

    /// <summary>
    /// The writing-language TAG for the current language: Cantonese (yue-Hant) maps to
    /// zh-Hant-HK, every other language is its own catalogue code.
    /// </summary>
    public static string TypesettingTag => Current.Code == "yue-Hant" ? "zh-Hant-HK" : Current.Code;

    /// <summary>
    /// Whether the UI font lacks SemiBold for the current language - true for the CJK, Thai
    /// and Hindi catalogues. Call sites clamp the weight one level down.
    /// </summary>
    public static bool LacksSemiBold => Current.Code switch
    {
        "zh-Hans" or "zh-Hant" or "yue-Hant" or "ko" or "th" or "hi" => true,
        _ => false, // ja/en/fr/de/es/pt-BR/it/id/vi carry Medium and Bold
    };
    /// <summary>
    /// The culture the UI should be READ in, pinned to the resolved language (Cantonese reads
    /// as zh-HK). Falls back to the invariant culture on any unknown name.
    /// </summary>
    public static System.Globalization.CultureInfo Culture
    {
        // Resolves Current on first use if nothing has yet, which reads the command line and the
        // OS preferences.
        get
        {
            try { return System.Globalization.CultureInfo.GetCultureInfo(Current.Code == "yue-Hant" ? "zh-HK" : Current.Code); }
            catch (System.Globalization.CultureNotFoundException) { return System.Globalization.CultureInfo.InvariantCulture; }
        }
    }

    /// <summary>
    /// All user language preferences in Windows' own order. When that list is unreadable or
    /// empty, the current UI culture and its parents stand in.
    /// </summary>
    public static IReadOnlyList<string> PreferredLanguages()
    {
        var tags = new List<string>();
        try
        {
            // Blank entries are skipped, so a list holding only blanks counts as empty and takes
            // the culture-chain fallback below.
            foreach (var tag in GlobalizationPreferences.Languages)
                if (!string.IsNullOrWhiteSpace(tag)) tags.Add(tag);
        }
        catch (Exception ex)
        {
            NativeLog.Write($"language: GlobalizationPreferences unavailable ({ex.GetType().Name})" +
                            "; falling back to CurrentUICulture");
        }
        if (tags.Count == 0)                          // unreadable -> the process culture chain
        {
            // Walks up through parent cultures and stops at the invariant culture (empty name) or
            // at a culture that is its own parent; "zh-Hant-HK" yields zh-Hant-HK, zh-Hant, zh.
            for (var c = System.Globalization.CultureInfo.CurrentUICulture; c is not null && c.Name.Length > 0; c = c.Parent.Name == c.Name ? null : c.Parent)
                tags.Add(c.Name);   // zh-Hant-HK, zh-Hant, zh ...
        }
        return tags;
    }

    /// <summary>
    /// The whole decision, implemented once: walk the preference list and take the FIRST tag
    /// that matches SOME catalogue - exact tag, then the alias table, then the tag with its
    /// trailing subtags dropped, then the same language with ANY script/region. A user's later
    /// own tags outrank English - only a language with no catalogue anywhere reaches English,
    /// and Japanese last.
    /// </summary>
    public static Resolution Resolve(
        IReadOnlyList<string> preferred,
        IReadOnlyList<string>? available = null)
    {
        available ??= Available;
        foreach (var tag in preferred)
        {
            // Lower-casing only affects the alias and shortened lookups; Code is always the
            // catalogue's own spelling, such as "zh-Hans".
            var key = tag.ToLowerInvariant();
            var exact = available.FirstOrDefault(c => string.Equals(c, key, StringComparison.OrdinalIgnoreCase));
            if (exact is not null) return new Resolution(exact, "exact", tag, preferred);
            // The exact check runs before the alias check, so a tag that names a catalogue folder
            // outright is never redirected.
            if (Aliases.TryGetValue(key, out var aliased) && available.Contains(aliased))
                return new Resolution(aliased, "alias", tag, preferred);
            // Drop the LAST subtag and look again: the parent of a -CN/-HK/-SG tag is
            // "that language, country aside". This also carries an unknown country to
            // the catalogue we ship (pt-PT -> pt -> pt-BR).
            var parts = key.Split('-').ToList();
            // Each step tries the exact folder before the alias. For "zh-Hans-SG" the first drop
            // gives "zh-hans", which matches zh-Hans as shortened. For "pt-PT" the drop gives
            // "pt", which is not a folder, so the alias sends it to pt-BR.
            while (parts.Count > 1)
            {
                parts.RemoveAt(parts.Count - 1);
                var shortTag = string.Join('-', parts);
                var matched = available.FirstOrDefault(c => string.Equals(c, shortTag, StringComparison.OrdinalIgnoreCase));
                if (matched is not null) return new Resolution(matched, "shortened", tag, preferred);
                if (Aliases.TryGetValue(shortTag, out aliased) && available.Contains(aliased))
                    return new Resolution(aliased, "alias", tag, preferred);
            }
            // As a last resort, the first folder in list order with the same primary language
            // wins; "de-AT" drops to "de", which matches at the shortened step before this one.
            var lang = key.Split('-')[0];
            var family = available.FirstOrDefault(c => string.Equals(c.Split('-')[0], lang, StringComparison.OrdinalIgnoreCase));
            if (family is not null) return new Resolution(family, "language", tag, preferred);
        }
        // The English fallback applies only when every preferred tag failed. An empty preference
        // list reaches it directly.
        if (available.Contains(Fallback))
            return new Resolution(Fallback, "default-en", "", preferred);
        // Reached only with a caller-supplied available list that lacks "en". The Japanese Source
        // code is returned even if that list does not contain it either.
        return new Resolution(Source, "default-ja", "", preferred);
    }

    /// <summary>
    /// Computed once and cached. Nothing resets it, so a changed OS preference takes effect only
    /// after a restart. The assignment is not locked, so two first readers may both resolve, each
    /// with the same inputs.
    /// </summary>
    private static Resolution? _current;

    /// <summary>The process-wide language: a "--lang" override when given, else the OS preferences.</summary>
    public static Resolution Current => _current ??= Forced() is { } forced
        ? Resolve([forced]) with { Rule = "forced (--lang)" }
        : Resolve(PreferredLanguages());

    /// <summary>The value after a "--lang" command-line switch; null when absent or blank.</summary>
    private static string? Forced()
    {
        // The index-zero element is the program path, so a program named "--lang" would match; the
        // value is whatever argument follows the first "--lang", case ignored.
        string[] args = Environment.GetCommandLineArgs();
        int index = Array.FindIndex(args, a => a.Equals("--lang", StringComparison.OrdinalIgnoreCase));
        if (index < 0 || index + 1 >= args.Length || string.IsNullOrWhiteSpace(args[index + 1]))
            return null;
        return args[index + 1];
    }
}
