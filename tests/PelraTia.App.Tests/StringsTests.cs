/*
 * Tests how copy catalogues load: the shipped Japanese and English files for the app and the
 * onboarding, and temporary files for borrowing and read errors. Loading a language takes keys it
 * lacks from Japanese, reports required keys found nowhere, and reports a file that cannot be
 * read.
 */
using System.Text.RegularExpressions;
using PelraTia.App.Services;
using Xunit;

namespace PelraTia.App.Tests;

/// <summary>The copy catalogues as the app reads them from its copy folder.</summary>
public class StringsTests
{
    /// <summary>
    /// The app and onboarding catalogues for one language, always in this order, so that ja[i] and
    /// en[i] match.
    /// </summary>
    private static Strings[] Catalogues(string language) =>
    [
        Strings.Load(Strings.AppFile, language, Strings.Required),
        Strings.Load(Strings.OnbFile, language, Strings.OnbRequired),
    ];

    [Theory]
    [InlineData("ja")]
    [InlineData("en")]
    public void EachShippedCatalogueHoldsEveryKeyTheCodeAsksFor(string language)
    {
        foreach (var copy in Catalogues(language))
        {
            Assert.True(copy.Loaded, copy.ReadError);
            // Missing lists required keys found in no file, and Borrowed lists keys taken from
            // Japanese; shipped files need neither.
            Assert.Empty(copy.Missing);
            Assert.Empty(copy.Borrowed);
        }
    }

    [Fact]
    public void EnglishFillsTheSamePlaceholdersAsJapanese()
    {
        // Sorted {name} placeholders, so that "{b} {a}" and "{a} {b}" compare equal.
        static string Names(string text) => string.Join(",", Regex.Matches(text, @"\{\w+\}").Select(m => m.Value).Order());
        var ja = Catalogues("ja");
        var en = Catalogues("en");
        var differ = new List<string>();
        for (int i = 0; i < ja.Length; i++)
            foreach (var key in Strings.Required.Concat(Strings.OnbRequired).Where(ja[i].Has))
                if (Names(ja[i].T(key)) != Names(en[i].T(key))) differ.Add(key);
        Assert.Empty(differ);
    }

    [Fact]
    public void AKeyTheLanguageLacksIsBorrowedFromJapaneseAndAnUnreadableFileIsReported()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            // A static override, reset in finally so that later loads read the real copy folder
            // again.
            AppPaths.CopyDirOverride = dir;
            File.WriteAllText(Path.Combine(dir, "app_strings.ja.json"), """{ "a": "あ", "b": "{n} 件" }""");
            File.WriteAllText(Path.Combine(dir, "app_strings.en.json"), """{ "a": "A" }""");
            var en = Strings.Load(Strings.AppFile, "en", ["a", "b", "c"]);
            Assert.True(en.Loaded);
            // "b" is only in the Japanese file, so English borrows it; "c" is in neither file, so
            // it is missing.
            Assert.Equal(["b"], en.Borrowed);
            Assert.Equal(["c"], en.Missing);
            Assert.Equal("A", en.T("a"));
            Assert.Equal("3 件", en.Fill("b", ("n", "3")));
            // A missing key reads back as the key itself.
            Assert.Equal("c", en.T("c"));

            // A language with no file of its own reads Japanese throughout.
            var fr = Strings.Load(Strings.AppFile, "fr", ["a"]);
            Assert.True(fr.Loaded);
            // With no French file, every key of the Japanese file is borrowed, including "b",
            // which was not asked for.
            Assert.Equal(["a", "b"], fr.Borrowed.Order());

            // Truncated JSON that cannot be parsed.
            File.WriteAllText(Path.Combine(dir, "app_strings.en.json"), """{ "a": """);
            var broken = Strings.Load(Strings.AppFile, "en", ["a"]);
            Assert.False(broken.Loaded);
            // The error begins with the file's path and ": ".
            Assert.StartsWith(Path.Combine(dir, "app_strings.en.json") + ": ", broken.ReadError);
        }
        finally
        {
            AppPaths.CopyDirOverride = null;
            Directory.Delete(dir, true);
        }
    }
}
