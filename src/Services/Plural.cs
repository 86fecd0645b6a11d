using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PelraTia.App.Services;

/// <summary>
/// ICU-style plural selection for locale strings: 
/// <c>{count, plural, one {# file} other {# files}}</c>, with the
/// <c>=0</c> / <c>=1</c> exact-value forms most many-locale packs use
/// for zero and one, <c>#</c> for the number itself, and nesting so
/// gender or any other variable composes inside a branch.
/// </summary>
/// <remarks>
/// Plural CATEGORIES are CLDR rules, and the boundaries differ per
/// language — English has one/other, French and Portuguese count 0 and
/// 1 as one, and others (Arabic, Polish, Russian) add few/many/two that
/// would need the per-language <c>plurals</c> tables the ecosystem
/// carries. This ships one/other and the 0-or-1 rule, plus a full
/// fallback: a language whose category the branch set does not have
/// resolves to <c>other</c>, never to nothing, so an incomplete set
/// still speaks REAL text rather than the raw key. Exact <c>=N</c>
/// branches always win, per ICU.
/// </remarks>
public static class Plural
{
    /// <summary>The CLDR category for a count in a given language.</summary>
    public static string Category(long n, string language)
    {
        var dash = language.IndexOf('-');
        // Only the part before the first dash counts, so "pt-BR" and "pt" share a rule. The
        // comparison is case-sensitive, so "EN" falls to the default.
        var code = dash < 0 ? language : language[..dash];
        switch (code)
        {
            case "en":
            case "es":
            case "de":
            case "it":
                return n == 1 ? "one" : "other";
            case "fr":
            case "pt":
            case "hi": // same CLDR rule as French
                return n == 0 || n == 1 ? "one" : "other";
            default:
                return "other";
        }
    }

    /// <summary>
    /// The number a runtime value names — digits of the string value
    /// <see cref="LocaleFile.Vars"/> carries, saturated — or null when it
    /// names none.
    /// </summary>
    public static long? Number(string value)
    {
        long n = 0;
        var any = false;
        foreach (var ch in value)
        {
            if (char.IsDigit(ch))
            {
                // Each digit multiplies by ten before the cap, so the cap is reapplied on every
                // step and the value sticks at 1,000,000,000 instead of overflowing a long.
                // Non-digit characters are skipped, so "1,234" reads as 1234 and "v2" as 2.
                n = Math.Min(n * 10 + (long)char.GetNumericValue(ch), 1_000_000_000);
                any = true;
            }
        }
        return any ? n : null;
    }

    /// <summary>Resolve the plural blocks in a string against runtime values.</summary>
    public static string Resolve(string s, IReadOnlyDictionary<string, string> vars, string language)
    {
        // This is a cheap pre-check: a string without the word "plural" cannot hold a block and is
        // returned unchanged.
        if (!s.Contains("plural", StringComparison.Ordinal))
        {
            return s;
        }
        var output = new StringBuilder();
        var at = 0;
        while (at < s.Length)
        {
            if (s[at] == '{' && Parse(s, at) is { } block)
            {
                // A missing variable leaves value null, and Choose then falls back to the other
                // branch.
                vars.TryGetValue(block.Name, out var value);
                var chosen = Choose(block, value, language);
                // The chosen branch is resolved again after its # is replaced, so a nested block
                // inside a branch is expanded with the same variables.
                output.Append(Resolve(Sharp(chosen, value), vars, language));
                // Skipping to End consumes the whole block, so its branch text is never copied
                // through character by character.
                at = block.End;
            }
            else
            {
                output.Append(s[at]);
                at++;
            }
        }
        return output.ToString();
    }

    /// <summary>
    /// Whether every plural block in the string is well formed — a
    /// selector names a category, each branch is braced, there is an
    /// <c>other</c> branch. Resolution falls back gracefully whatever
    /// this says; the locale REPORT uses it to flag a malformed block.
    /// </summary>
    public static bool WellFormed(string s)
    {
        var at = 0;
        while (at < s.Length)
        {
            // Braces that do not start a plural block, such as ordinary placeholders, are stepped
            // over one character at a time.
            if (s[at] == '{' && IsBlockStart(s, at))
            {
                if (Parse(s, at) is not { } block)
                {
                    return false;
                }
                at = block.End;
            }
            else
            {
                at++;
            }
        }
        return true;
    }

    // `{name, plural, ...}` ONLY. ICU also has number `{n, number}` and
    // date `{d, date, medium}` arguments; reading one as a plural block
    // would pick a branch and ERASE its other-kind blocks — a pack may
    // already use both.
    private static bool IsBlockStart(string c, int start)
    {
        var at = start + 1;
        while (at < c.Length && (char.IsLetter(c[at]) || c[at] == '_'))
        {
            at++;
        }
        // A block must have a name made of letters or underscores, so "{}" and "{1, plural" are
        // never treated as blocks.
        if (at == start + 1)
        {
            return false;
        }
        at = SkipSpaces(c, at);
        if (at >= c.Length || c[at] != ',')
        {
            return false;
        }
        at = SkipSpaces(c, at + 1);
        // The count compares at most six characters, so a string that ends early compares unequal
        // rather than throwing. "pluralx" also matches here.
        return string.CompareOrdinal(c, at, "plural", 0, 6) == 0;
    }

    /// <summary>
    /// Parse one block starting at a '{', or null when it is not one —
    /// an ordinary placeholder, `{}`, or a number/date argument.
    /// </summary>
    public static Block? Parse(string c, int start)
    {
        if (!IsBlockStart(c, start))
        {
            return null;
        }
        var at = start + 1;
        var name = new StringBuilder();
        while (at < c.Length && (char.IsLetter(c[at]) || c[at] == '_'))
        {
            name.Append(c[at++]);
        }
        // IsBlockStart has already confirmed the name, comma and keyword, so these skips only step
        // over them without checking again.
        at = SkipSpaces(c, at) + 1; // the comma
        at = SkipSpaces(c, at) + "plural".Length;
        at = SkipSpaces(c, at);
        if (at >= c.Length || c[at] != ',')
        {
            return null;
        }
        at++;
        var branches = new List<(string Category, string Text)>();
        while (true)
        {
            at = SkipSpaces(c, at);
            if (at >= c.Length)
            {
                return null;
            }
            if (c[at] == '}')
            {
                break;
            }
            var selector = new StringBuilder();
            // The selector runs until whitespace or a brace, so "one{" and "one {" both end the
            // selector before the body.
            while (at < c.Length && !char.IsWhiteSpace(c[at]) && c[at] != '{')
            {
                selector.Append(c[at++]);
            }
            if (!IsSelector(selector.ToString()))
            {
                return null;
            }
            at = SkipSpaces(c, at);
            if (at >= c.Length || c[at] != '{')
            {
                return null;
            }
            // Depth counts nested braces, so a branch body may hold inner placeholders or whole
            // blocks and still ends at its own matching brace.
            var depth = 1;
            var body = new StringBuilder();
            at++;
            while (at < c.Length)
            {
                if (c[at] == '{')
                {
                    depth++;
                }
                if (c[at] == '}' && --depth == 0)
                {
                    break;
                }
                body.Append(c[at]);
                at++;
            }
            if (at >= c.Length)
            {
                return null;
            }
            branches.Add((selector.ToString(), body.ToString()));
            at++; // the branch's closing brace
        }
        // Without an other branch there is no fallback, so the whole block is rejected. Choose
        // relies on this when it calls First.
        if (!branches.Exists(b => b.Category == "other"))
        {
            return null;
        }
        // At this point at is on the block's closing brace, so End is one past it.
        return new Block(name.ToString(), branches, at + 1);
    }

    private static bool IsSelector(string s) =>
        s is "zero" or "one" or "two" or "few" or "many" or "other" || (s.Length > 1 && s[0] == '=' && s[1..].All(char.IsAsciiDigit));

    private static int SkipSpaces(string c, int from)
    {
        var at = from;
        while (at < c.Length && char.IsWhiteSpace(c[at]))
        {
            at++;
        }
        return at;
    }

    /// <summary>The branch a value selects — exact branches win, then the category, then other.</summary>
    private static string Choose(Block block, string? value, string language)
    {
        var other = block.Branches.First(b => b.Category == "other").Text;
        if (value is null || Number(value) is not { } n)
        {
            return other;
        }
        foreach (var b in block.Branches)
        {
            // An exact match is checked before the category. For example, with "=0" and "one"
            // branches in French, a count of 0 picks "=0".
            if (b.Category == "=" + n)
            {
                return b.Text;
            }
        }
        // The count is capped and non-negative, so Category only ever sees values from 0 up to
        // 1,000,000,000.
        var category = Category(n, language);
        foreach (var b in block.Branches)
        {
            if (b.Category == category)
            {
                return b.Text;
            }
        }
        return other;
    }

    /// <summary>`#` stands for the number itself, for the branch's own numeric argument — except inside a deeper block.</summary>
    private static string Sharp(string text, string? value)
    {
        if (value is null)
        {
            return text;
        }
        var output = new StringBuilder();
        var depth = 0;
        foreach (var ch in text)
        {
            // Braces are tracked so that # inside a nested block is left for that block's own
            // pass, which replaces it with its own value.
            if (ch == '{')
            {
                depth++;
            }
            if (ch == '}')
            {
                depth--;
            }
            if (ch == '#' && depth == 0)
            {
                // The raw string value is inserted as is, not the parsed number, so "1,234" keeps
                // its comma.
                output.Append(value);
            }
            else
            {
                output.Append(ch);
            }
        }
        return output.ToString();
    }

    /// <param name="Name">The number argument the selector names.</param>
    /// <param name="Branches">category or =N selector → the text.</param>
    /// <param name="End">The index just past the block's closing brace.</param>
    public sealed record Block(string Name, IReadOnlyList<(string Category, string Text)> Branches, int End);
}
