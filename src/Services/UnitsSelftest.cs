/*
 * Checks that this side counts writing units and reads the server's messages the way the server
 * expects, reporting each result through the caller's check callback and progress lines through
 * its say callback. Run looks for the shared case file by walking up from the app's base
 * directory. It counts every case with Units.Count and compares the result with the expected
 * number. It then runs Wire, which feeds hand-written JSON to the parsers for unit tables, status,
 * sessions, history and settings, including older shapes that lack newer fields. Last, FormTable
 * checks how InputForm picks a form; both steps run only when the case file was found.
 */
namespace PelraTia.App.Services;

using System.Text.Json.Nodes;

/// <summary>
/// --selftest's proof of units.py on this side.
/// The cases are the repository's one source -- app/tests/fixtures/
/// count_units_cases.json.
/// </summary>
public static class UnitsSelftest
{
    /// <summary>
    /// The path is relative to a repository root and uses forward slashes; Find converts them to
    /// the platform's separator.
    /// </summary>
    const string CasesPath = "app/tests/fixtures/count_units_cases.json";

    static string? Find()
    {
        // Tries the base directory and then each parent up to the root, where Parent is null, so a
        // build output folder anywhere beneath the repository still reaches the file.
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
        {
            var c = Path.Combine(d.FullName, CasesPath.Replace('/', Path.DirectorySeparatorChar));
            if (File.Exists(c)) return c;
        }
        // Null when no ancestor holds the file; Run reports that as a failed check and stops.
        return null;
    }

    /// <summary>
    /// check takes a pass flag and a description; say takes a plain line of output.
    /// </summary>
    public static void Run(Action<bool, string> check, Action<string> say)
    {
        say("--- units (the writing language's count: ja characters, en words) ---");

        // The shared cases, counted here as the server counts them.
        var at = Find();
        check(at != null,
            "units: the shared cases are here (" + CasesPath + ")");
        if (at == null) return;
        // A null parse result or a missing or non-array "cases" becomes an empty array, which then
        // fails the check below because it has fewer than 40 cases.
        var arr = JsonNode.Parse(File.ReadAllText(at))?["cases"] as JsonArray ?? [];
        var bad = new List<string>();
        var casesPerLanguage = new Dictionary<string, int>();
        foreach (var one in arr.OfType<JsonObject>())
        {
            // A case missing a field falls back to an empty language, empty text, or an expected
            // count of -1.
            var lang = (string?)one["lang"] ?? "";
            var text = (string?)one["text"] ?? "";
            var want = (int?)one["want"] ?? -1;
            // GetValueOrDefault yields 0 the first time a language appears, so its tally starts at
            // 1.
            casesPerLanguage[lang] = casesPerLanguage.GetValueOrDefault(lang) + 1;
            var got = Units.Count(text, lang);
            // Each mismatch keeps the language, the escaped text, the count got and wanted, and
            // the case's own "why" note.
            if (got != want)
                bad.Add($"{lang} \"{Escape(text)}\" → {got}, not {want} ({(string?)one["why"]})");
        }
        // Prints at most the first 12 mismatches; the check below still counts all of them.
        foreach (var line in bad.Take(12)) say("  units     : " + line);
        // Passes only with at least 40 cases and no mismatch, so a truncated file fails even when
        // every remaining case counts right.
        check(arr.Count >= 40 && bad.Count == 0,
            $"units: every shared case counts as the server counts it ({arr.Count} cases: "
            + string.Join(", ", from kv in casesPerLanguage select $"{kv.Key} {kv.Value}") + ")");
        // Both sides are sorted, so order is irrelevant, but a language with no case, an extra
        // case language, or an empty language from a case without "lang" fails it.
        check(casesPerLanguage.Keys.OrderBy(variable => variable)
                .SequenceEqual(Units.WritingLanguages.OrderBy(variable => variable)),
            "units: the cases cover every writing language");

        Wire(check);
        FormTable(check);
    }

    /// The input form in use, proven without the server or the window: what the
    /// person picked wins at the forms the switch shows, the server's default
    /// from there, and drafts where neither speaks.
    static void FormTable(Action<bool, string> check)
    {
        // Going by the rows' own notes, the third value is the person's pick and the fourth the
        // server's default. For example, row four gives keypoints, because the screen may not
        // switch and the server's default wins.
        var rows = new (string? chose, bool offer, string? server, string? fallback,
            string want, string why)[]
        {
            (null, true, null, "keypoints", "keypoints",
                "never chosen: the server's default form"),
            (null, true, "draft", "keypoints", "draft",
                "the person's pick wins where the screen may switch"),
            (null, true, "keypoints", "draft", "keypoints",
                "and when the server's default is the other way"),
            (null, false, "draft", "keypoints", "keypoints",
                "the server's alone where the screen may not switch"),
            (null, true, null, null, "draft",
                "an older server sends no form: drafts"),
            (null, true, null, "bogus", "draft",
                "a server's unknown form: drafts"),
            (null, true, "bogus", "keypoints", "keypoints",
                "an unknown pick is ignored"),
            ("draft", true, "keypoints", "keypoints", "draft",
                "--input-form wins over everything"),
            ("bogus", true, "draft", "keypoints", "draft",
                "an unknown --input-form is ignored"),
        };
        // Collects the note of each row whose resolved form differs from the wanted one.
        var bad = rows
            .Where(r => InputForm.Resolve(r.chose, r.offer, r.server, r.fallback) != r.want)
            .Select(r => r.why).ToList();
        check(bad.Count == 0,
            $"form: which input form is in use, {rows.Length} rows"
            + (bad.Count > 0 ? ": " + string.Join("; ", bad) : ""));

        // The switch's own keys: one title and one line per form, the title
        // never the line.
        var distinctKeys = Enumerable.SelectMany(InputForm.Forms, f =>
            new[] { InputForm.ChoiceKey(f), InputForm.HintKey(f) }).Distinct().Count();
        // With two forms, four distinct keys means no title or line is shared, either within one
        // form or across the two.
        check(InputForm.Forms.SequenceEqual(new[] { "keypoints", "draft" })
            && distinctKeys == 4,
            "form: the switch shows key points first, then the draft, each with its own title and line");
    }

    /// The starting amount on the wire: the selftest's own parse, the
    /// status snapshot, and the session. Catches a shape that proves only
    /// the reader it was written against.
    static void Wire(Action<bool, string> check)
    {
        // The rewrite limits, the server's "points" beside "rewrite" for the
        // key-point form, and the table of last resort when the server never
        // said anything (units.LIMITS).
        var full = @"{""lang"": ""en"", ""unit"": ""words"", ""rewrite"": {""min"": 50, ""max"": 20000},
 ""onb"": {""target"": 3850, ""piece_min"": 100, ""warmup_min"": 150, ""task_min"": 180},
 ""upload"": {""min_any"": 3000, ""min_full"": 7000, ""cap"": 100000}}";
        var table = UnitsTable.From(JsonNode.Parse(full));
        // Record equality compares every field; without a "points" object the points limits equal
        // the rewrite limits of 50 and 20000. A cap of 0 must reject the whole table and give
        // null.
        check(table == new UnitsTable("en", "words", 50, 20000, 3850, 100, 150, 180,
                  3000, 7000, 100000) { PointsMin = 50, PointsMax = 20000 }
              && UnitsTable.From(JsonNode.Parse(full.Replace("\"cap\": 100000", "\"cap\": 0"))) == null,
            "wire: a units table parses in full, and one with a zero does not");
        // Inserts a "points" object just before "upload" in the same JSON.
        var withPoints = UnitsTable.From(JsonNode.Parse(full.Replace("\"upload\"",
            "\"points\": {\"min\": 10, \"max\": 4000}, \"upload\"")));
        // RewriteRange takes the points limits for "keypoints" and the rewrite limits for "draft".
        // A table without points gives keypoints 50..20000.
        check(withPoints is { PointsMin: 10, PointsMax: 4000 }
              && withPoints.RewriteRange("keypoints") is (10, 4000)
              && withPoints.RewriteRange("draft") is (50, 20000)
              && table!.RewriteRange("keypoints") is (50, 20000),
            "wire: units.points gives the key-point form its limits, and a server without it leaves the draft's");
        // An unknown language such as "fr" falls back to the Japanese table.
        check(UnitsTable.Fallback("ja").RewriteMax == 30000
              && UnitsTable.Fallback("en").Unit == "words"
              && UnitsTable.Fallback("fr").Lang == "ja",
            "wire: the fallback table is units.LIMITS");
        check(UnitsTable.Fallback("en") is { OnbTarget: 2000, UploadMinAny: 8000,
                  UploadMinFull: 8000, WriteRoute: false }
              && UnitsTable.Fallback("ja") is { OnbTarget: 2000, UploadMinAny: 8000,
                  UploadMinFull: 8000, WriteRoute: false },
            "wire: the fallback's starting amounts are units.LIMITS (English 2,000 words, Japanese 2,000 characters)");
        // Only a JSON true opens the route; false, null, a string and absence all read false.
        check(UnitsTable.From(JsonNode.Parse(full.Replace("\"min_any\": 3000",
                  "\"write_route\": true, \"min_any\": 3000"))) is { WriteRoute: true }
              && UnitsTable.From(JsonNode.Parse(full.Replace("\"min_any\": 3000",
                  "\"write_route\": false, \"min_any\": 3000"))) is { WriteRoute: false }
              && UnitsTable.From(JsonNode.Parse(full.Replace("\"min_any\": 3000",
                  "\"write_route\": null, \"min_any\": 3000"))) is { WriteRoute: false }
              && UnitsTable.From(JsonNode.Parse(full.Replace("\"min_any\": 3000",
                  "\"write_route\": \"yes\", \"min_any\": 3000"))) is { WriteRoute: false }
              && table is { WriteRoute: false },
            "wire: units.upload.write_route is the written route's switch, and a table without it reads closed");
        var snap = StatusSnapshot.From(JsonNode.Parse(
            @"{""state"": ""ready"", ""model_ok"": true, ""lang"": ""en"", ""units"": {""lang"": ""en"", ""unit"": ""words"", ""rewrite"": {""min"": 50, ""max"": 20000},
 ""onb"": {""target"": 3850, ""piece_min"": 100, ""warmup_min"": 150, ""task_min"": 180},
 ""upload"": {""min_any"": 3000, ""min_full"": 7000, ""cap"": 100000}}, ""styles"": {""ja"": {""sid"": ""onb-j.s130"", ""date"": ""2026-09-28""}, ""en"": {""sid"": null, ""date"": null}}}"));
        var old = StatusSnapshot.From(JsonNode.Parse(
            @"{""state"": ""ready"", ""model_ok"": true}"));
        // The en style has a null sid and must be absent from Styles. The older status yields null
        // language and table but an empty, non-null Styles.
        check(snap?.WritingLang == "en" && snap.UnitTable?.Unit == "words"
              && snap.Styles.TryGetValue("ja", out var styleJ) && styleJ.Sid == "onb-j.s130"
              && !snap.Styles.ContainsKey("en")
              && old?.WritingLang == null && old?.UnitTable == null && old?.Styles.Count == 0,
            "wire: status lang/styles/units, and an older status without them");

        var session = OnbSession.From(JsonNode.Parse(
            @"{""id"": ""onb-x"", ""pieces"": 1, ""chars"": 120, ""target"": 3850, ""lang"": ""en"", ""unit"": ""words""}"));
        // A session without lang or unit must read as ja and chars.
        var older = OnbSession.From(JsonNode.Parse(
            @"{""id"": ""onb-y"", ""pieces"": 1, ""chars"": 120, ""target"": 3850}"));
        check(session?.Lang == "en" && session.Unit == "words"
              && older?.Lang == "ja" && older.Unit == "chars",
            "wire: a session's lang/unit, and a record from before them as Japanese");
        // A history row without "lang" must read as ja.
        check(HistoryItem.From(JsonNode.Parse(
                  @"{""at"": 1, ""input"": ""a"", ""output"": ""b"", ""lang"": ""en""}"))?.Lang == "en"
              && HistoryItem.From(JsonNode.Parse(
                  @"{""at"": 1, ""input"": ""a"", ""output"": ""b""}"))?.Lang == "ja",
            "wire: a history row's writing language (ja when absent)");

        // MergeInto(null) must write writing_lang back out so the setting round-trips.
        var cfg = AppConfig.Parse(@"{""writing_lang"": ""en""}");
        // The expected result for "en" follows whether this release offers en, so the check holds
        // either way, while "xx" and null must resolve to ja.
        check(cfg.WritingLang == "en"
              && cfg.MergeInto(null)["writing_lang"]?.GetValue<string>() == "en"
              && WritingLanguage.Resolve("en") ==
                  (Units.OfferedWritingLanguages.Contains("en") ? "en" : "ja")
              && WritingLanguage.Resolve("xx") == "ja"
              && WritingLanguage.Resolve(null) == "ja",
            "wire: writing_lang in the settings file, and anything unknown as Japanese");
        var offered = Units.OfferedWritingLanguages;   // the default, proven at the default
        // Choices for en must list the offered languages plus en itself, in WritingLanguages
        // order, so a current choice stays listed even when not offered.
        check(WritingLanguage.Choices("ja").SequenceEqual(offered)
              && WritingLanguage.Choices("en").SequenceEqual(
                     Units.WritingLanguages.Where(c => offered.Contains(c) || c == "en"))
              && offered.Contains("ja"),
            "wire: the picker's rows are what this release offers (" + string.Join(",", offered) + ")");
    }

    static string Escape(string s)
        => string.Concat(s.EnumerateRunes().Select(r =>
            r.Value < 32
            || r.Value is 0x85 or 0xA0 or 0x1680 or 0x200B or 0x2028 or 0x2029
                or 0x202F or 0x205F or 0x3000 or 0xFEFF
            || r.Value is >= 0x2000 and <= 0x200A
                ? $"\\u{r.Value:X4}" : r.ToString()));
}
