using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace PelraTia.App.Services;

/// <summary>
/// Every bit of text the user reads that carries a number or a date goes through here, so
/// that the language switcher switches the whole window rather than just the strings it
/// knows about.
/// </summary>
public static class Fmt
{
    static CultureInfo Culture => AppLanguage.Culture;

    /// <summary>Thousands-grouped count.</summary>
    public static string Count(int n) => n.ToString("N0", Culture);

    /// <summary>
    /// Whole values print with invariant digits and no separator; others get at most one decimal in
    /// the interface culture, so 2.0 gives "2" and 2.25 gives "2.2" in English.
    /// </summary>
    public static string Seconds(double v) => Math.Abs(v - Math.Round(v)) < 0.0001 ? ((int)Math.Round(v)).ToString(CultureInfo.InvariantCulture) : v.ToString("0.#", Culture);

    /// <summary>
    /// A style's "last modified", from the YAML's ISO timestamp, as a month-and-day in the
    /// reader's own locale. Anything that is not an ISO date is returned as it is.
    /// </summary>
    public static string StyleDate(string isoDate)
    {
        if (string.IsNullOrWhiteSpace(isoDate)) return "";
        if (!DateTime.TryParseExact(isoDate, "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var d)) return isoDate;
        var c = Culture;
        return d.ToString(c.DateTimeFormat.MonthDayPattern, c);
    }

    public static string ShortDate(double epochMs) =>
        Local(epochMs) is { } d ? FullDate(d, AppLanguage.Current.Code) : "";

    public static string ShortDateTime(double epochMs) =>
        Local(epochMs) is { } d ? FullDateTime(d, AppLanguage.Current.Code) : "";

    public static string HistoryWhen(double epoch) =>
        Local(epoch * 1000) is { } d ? HistoryWhen(d, AppLanguage.Current.Code) : "";

    static CultureInfo CultureOf(string code)
    {
        // "yue-Hant" is mapped to the "zh-HK" culture. Any code .NET does not know falls back to
        // the invariant culture instead of throwing.
        try { return CultureInfo.GetCultureInfo(code == "yue-Hant" ? "zh-HK" : code); }
        catch (CultureNotFoundException) { return CultureInfo.InvariantCulture; }
    }

    static DateTime? Local(double epochMs)
    {
        // The negated comparisons also reject NaN; the upper bound is the last millisecond of year
        // 9999, beyond which FromUnixTimeMilliseconds throws. Zero or negative means no time was
        // recorded and yields an empty string.
        if (!(epochMs > 0) || !(epochMs < 253402300799000)) return null;
        return DateTimeOffset.FromUnixTimeMilliseconds((long)epochMs).LocalDateTime;
    }

    /// <summary>
    /// A copy of the culture's date format that tells time by the Gregorian calendar, so
    /// that a culture whose default calendar is another one does not change what a date says.
    /// </summary>
    static DateTimeFormatInfo Gregorian(CultureInfo c)
    {
        // Cloning keeps the shared, read-only culture format untouched; assigning Calendar on it
        // directly would throw.
        var f = (DateTimeFormatInfo)c.DateTimeFormat.Clone();
        if (f.Calendar is not GregorianCalendar)
        {
            // Some cultures' calendars cannot take a GregorianCalendar and throw; the clone then
            // keeps its own calendar rather than failing the format.
            try { f.Calendar = new GregorianCalendar(); }
            catch (ArgumentOutOfRangeException) { }
        }
        return f;
    }

    /// <summary>
    /// What joins a date and a time in each language.
    /// The bool is whether the time comes first.
    /// </summary>
    static (string Joint, bool TimeFirst) Joint(string code) => code switch
    {
        "en" or "de" or "es" or "it" or "id" or "hi" or "pt-BR" => (", ", false),
        "vi" => (" ", true),
        _ => (" ", false)
    };

    internal static string FullDate(DateTime local, string code)
    {
        var f = Gregorian(CultureOf(code));
        return local.ToString(FullDatePattern(f), f);
    }

    internal static string FullDateTime(DateTime local, string code)
    {
        var f = Gregorian(CultureOf(code));
        var (j, timeFirst) = Joint(code);
        var a = local.ToString(FullDatePattern(f), f);
        var b = local.ToString(f.ShortTimePattern, f);
        // Vietnamese puts the time before the date; every other language puts the date first.
        return timeFirst ? b + j + a : a + j + b;
    }

    internal static string HistoryWhen(DateTime local, string code)
    {
        var f = Gregorian(CultureOf(code));
        var (j, timeFirst) = Joint(code);
        var a = local.ToString(MonthDayNumericPattern(f), f);
        var b = local.ToString(f.ShortTimePattern, f);
        return timeFirst ? b + j + a : a + j + b;
    }

    /// <summary>
    /// The date with an abbreviated month, a day and a four-digit year: a short pattern of
    /// that shape if the culture has one, otherwise its first long pattern of that shape
    /// with the era dropped and the month shortened, otherwise its short date pattern.
    /// A leading quoted literal is stripped.
    /// </summary>
    static string FullDatePattern(DateTimeFormatInfo f)
    {
        var full = f.GetAllDateTimePatterns('d').FirstOrDefault(x => Numeric(x, shortMonthOnly: true));
        if (full == null)
        {
            var longer = f.GetAllDateTimePatterns('D').Select(DropEra)
                .FirstOrDefault(x => Numeric(x, shortMonthOnly: false));
            // A long pattern is used only after its era is dropped and its full month shortened;
            // with neither a short nor a long match, the culture's short date pattern is the last
            // resort.
            full = longer == null ? f.ShortDatePattern : ShortenMonth(longer);
        }
        return StripLeadingLiteral(full);
    }

    /// <summary>
    /// A month and day with no year on it, in the reader's own short numeric form.
    /// </summary>
    static string MonthDayNumericPattern(DateTimeFormatInfo f)
    {
        // This local Numeric shadows the two-argument one: it wants exactly one month and one day,
        // at least one of each in its one-letter form, and a year, so DropYear has a year to
        // remove.
        static bool Numeric(string p) { var fs = Fields(p); return fs.Count(x => x.F == 'M') == 1 && fs.Count(x => x.F == 'd') == 1 && fs.Any(x => x.F == 'y') && fs.Any(x => x.F == 'M' && x.N == 1) && fs.Any(x => x.F == 'd' && x.N == 1); }
        return DropYear(f.GetAllDateTimePatterns('d').FirstOrDefault(Numeric) ?? f.ShortDatePattern);
    }

    static int RunAt(string p, int i) { var n = 1; while (i + n < p.Length && p[i + n] == p[i]) n++; return n; }
    static int PastQuote(string p, int i) { var j = p.IndexOf(p[i], i + 1); return j < 0 ? p.Length : j + 1; }

    static List<(char F, int N)> Fields(string p)
    {
        var f = new List<(char, int)>();
        for (var i = 0; i < p.Length; i++)
        {
            var c = p[i];
            if (c is '"' or '\'') { i = PastQuote(p, i) - 1; continue; }
            // A backslash escapes the next character, so that character is skipped and not read as
            // a field.
            if (c == '\\') { i++; continue; }
            if (char.IsAsciiLetter(c)) { var n = RunAt(p, i); f.Add((c, n)); i += n - 1; }
        }
        return f;
    }

    /// <summary>
    /// Drops the era designator and one space beside it, leaving quoted literals as they are.
    /// </summary>
    static string DropEra(string p)
    {
        var sb = new StringBuilder();
        for (var i = 0; i < p.Length; i++)
        {
            var c = p[i];
            if (c is '"' or '\'') { var j = PastQuote(p, i); sb.Append(p, i, j - i); i = j - 1; continue; }
            if (c == 'g')
            {
                i += RunAt(p, i) - 1;
                // Prefer the space after the era; only when there is none take the one before it,
                // so "gg yyyy" becomes "yyyy" and "yyyy gg" becomes "yyyy" with no double or stray
                // space.
                if (i + 1 < p.Length && p[i + 1] == ' ') i++;
                else if (sb.Length > 0 && sb[^1] == ' ') sb.Length--;
                continue;
            }
            sb.Append(c);
        }
        return sb.ToString().Trim();
    }

    /// <summary>
    /// Turns a full month name into its abbreviation, leaving quoted literals as they are.
    /// </summary>
    static string ShortenMonth(string p)
    {
        var sb = new StringBuilder();
        for (var i = 0; i < p.Length; i++)
        {
            var c = p[i];
            if (c is '"' or '\'') { var j = PastQuote(p, i); sb.Append(p, i, j - i); i = j - 1; continue; }
            // Only a four-letter month run is shortened: "MMMM" becomes "MMM", while "MMMMM" or
            // "MM" pass through unchanged.
            if (char.IsAsciiLetter(c)) { var n = RunAt(p, i); sb.Append(c == 'M' && n == 4 ? "MMM" : p.AsSpan(i, n)); i += n - 1; continue; }
            sb.Append(c);
        }
        return sb.ToString();
    }

    static string StripLeadingLiteral(string p)
    {
        var t = p.TrimStart();
        // Tests the trimmed text, but on a miss returns the untrimmed original.
        if (t.Length > 0 && t[0] is '"' or '\'')
        {
            var j = PastQuote(t, 0);
            // A pattern that is nothing but one quoted literal is returned as it was, rather than
            // reduced to an empty pattern.
            if (j < t.Length) return t[j..].TrimStart();
        }
        return p;
    }

    /// <summary>
    /// Takes the year out where it stands. Where the year stood first, the separator after it
    /// comes off; otherwise the separator before it does, keeping only a full stop.
    /// </summary>
    static string DropYear(string p)
    {
        int y = -1, n = 0;
        for (var i = 0; i < p.Length; i++)
        {
            var c = p[i];
            if (c is '"' or '\'') { i = PastQuote(p, i) - 1; continue; }
            // Only the first year run counts; quoted literals are skipped so a 'y' inside text is
            // never taken for the year.
            if (c == 'y') { y = i; n = RunAt(p, i); break; }
        }
        if (y < 0) return p;
        if (y == 0)
        {
            var k = n;
            while (k < p.Length && !char.IsAsciiLetter(p[k]) && p[k] is not ('"' or '\'')) k++;
            return p[k..];
        }
        var s = y;
        while (s > 0 && !char.IsAsciiLetter(p[s - 1]) && p[s - 1] is not ('"' or '\'')) s--;
        var end = p[s..y];
        // For "d.M.yyyy" the separator before the year is "." and stays, giving "d.M."; for
        // "M/d/yyyy" the "/" goes, giving "M/d".
        var keep = end.TrimEnd() == "." ? "." : "";
        return p[..s] + keep + p[(y + n)..];
    }

    /// <summary>
    /// Whether a pattern is a plain date: one month field (three letters, or up to four when
    /// not limited to the short month), a four-digit year, a numeric day and no time or era.
    /// </summary>
    internal static bool Numeric(string p, bool shortMonthOnly)
    { var fs = Fields(p); return fs.Count(x => x.F == 'M') == 1 && fs.Any(x => x.F == 'M' && (shortMonthOnly ? x.N == 3 : x.N <= 4)) && fs.Any(x => x.F == 'y' && x.N == 4) && fs.Any(x => x.F == 'd' && x.N <= 2) && !fs.Any(x => x.F == 'd' && x.N >= 3) && !fs.Any(x => x.F is 'H' or 'h' or 'm' or 's' or 'f' or 'g' or 't' or 'z'); }
}
