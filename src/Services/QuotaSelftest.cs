using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;

namespace PelraTia.App.Services;

/// <summary>
/// The month's allowance, the band for it coming up, and the
/// screen not warming an engine that cannot answer. Reached only by
/// <c>--selftest-quota</c>.
/// </summary>
public static class QuotaSelftest
{
    // A quota reading, read the way the service sends it (docs/local-api.md).
    const string Full = """
        {"unit": "chars", "plan": "standard", "limit": 100000, "used": 91000, "left": 9000, "near": true, "out": false,
         "resets_at": 1792000000000, "extra": {"left": 30000, "next_expires_at": 1793000000000},
         "can_buy_extra": true, "can_upgrade": true, "notice": "near"}
        """;

    static Quota? Parse(string quota)
    {
        // The quota is wrapped in a minimal signed-in cloud status, so it is read through the same
        // path a real status takes.
        JsonNode? root = JsonNode.Parse(
            "{\"model_ok\": true, \"engine\": \"cloud\", \"account\": {\"signed_in\": true, \"quota\": " + quota + "}}");
        // Returns null when the snapshot or its quota cannot be read; the checks below rely on
        // that null to mean "no reading".
        return StatusSnapshot.From(root)?.Quota;
    }

    public static void Run(Action<bool, string> check, Action<string> line)
    {
        string Date(double ms) => Fmt.ShortDate(ms);

        line("");
        line("--- the month's allowance ---");

        // 1. account.quota is read, field for field; anything short of a whole
        //    reading is no reading at all.
        var q = Parse(Full);
        check(q is { Unit: "chars", Plan: "standard", Limit: 100000, Used: 91000, Left: 9000, Near: true,
                     Out: false, ExtraLeft: 30000, CanBuyExtra: true, CanUpgrade: true, Notice: "near" }
              && q.ResetsAt == 1792000000000 && q.ExtraNextExpiresAt == 1793000000000,
            "quota: account.quota is read field for field");
        // Each of these is missing one thing a whole reading needs, and each must give no reading
        // at all rather than a partial one.
        check(Parse("null") == null
              && Parse("{\"unit\": \"kana\", \"left\": 1, \"extra\": {\"left\": 0}}") == null
              && Parse("{\"unit\": \"chars\", \"left\": -1, \"extra\": {\"left\": 0}}") == null
              && Parse("{\"unit\": \"chars\", \"left\": 1}") == null
              && Parse("{\"unit\": \"chars\", \"left\": \"1\", \"extra\": {\"left\": 0}}") == null
              && StatusSnapshot.From(JsonNode.Parse("{\"model_ok\": true, \"engine\": \"cloud\", \"account\": {\"signed_in\": true}}")) ?.Quota == null,
            "quota: null, an unknown unit, a negative or non-number left, no extra, or no quota at all is no reading");

        // Words are a unit as well as characters, and what is absent is off.
        check(Parse("{\"unit\": \"words\", \"left\": 5, \"extra\": {\"left\": 0, \"next_expires_at\": null}, \"notice\": \"later\"}") is
                  { Unit: "words", Notice: null, ResetsAt: null, ExtraNextExpiresAt: null, CanBuyExtra: false, CanUpgrade: false },
              "quota: words are a unit; a notice other than near/out is nothing; what is absent is off");

        // 2. What the model shows, and that it is shown only where the allowance applies.
        string path = Path.Combine(Path.GetTempPath(), $"zalvaren-quota-selftest-{Guid.NewGuid():N}.json");
        // The finally block deletes the temp file the model writes to, even when a check throws.
        try
        {
            var m = new AppModel(path);
            void Ingest(string quota, bool cloud = true) => m.IngestStatusForSelftest(new StatusSnapshot
            {
                ModelOk = true, State = "ready", Engine = cloud ? "cloud" : "local", SignedIn = true,
                Quota = Parse(quota),
            });
            // The unit is drawn in, and the "+N" in its word, so a quota counted in words reads in words.
            string Left(int n, string unit = "chars") => m.Strings.Fill(Units.Key("input_count_pattern", unit), ("n", Fmt.Count(n)));

            Ingest(Full);
            check(m.QuotaRemainingLine == m.Strings.Fill("quota_remaining_extra_pattern",
                      ("left", Left(9000)), ("extra", Left(30000)), ("date", Date(1793000000000))),
                "quota: extra held and dated → the extra line (" + m.QuotaRemainingLine + ")");

            Ingest("{\"unit\": \"chars\", \"left\": 9000, \"extra\": {\"left\": 30000, \"next_expires_at\": null}}");
            check(m.QuotaRemainingLine == m.Strings.Fill("quota_remaining_pattern", ("left", Left(9000))),
                "quota: extra held with no date → the month's line");

            Ingest("{\"unit\": \"words\", \"left\": 1234, \"extra\": {\"left\": 0, \"next_expires_at\": 1793000000000}}");
            check(m.QuotaRemainingLine == m.Strings.Fill("quota_remaining_pattern", ("left", Left(1234, "words"))),
                "quota: no extra → the month's line, counted in the quota's own unit (words)");

            Ingest("null");
            check(m.QuotaRemainingLine == null && !m.ShowsQuotaNear && !m.ShowsQuotaOut, "quota: no quota, nothing shown");

            Ingest(Full, cloud: false);
            check(m.QuotaInfo == null && m.QuotaRemainingLine == null && !m.ShowsQuotaNear,
                "quota: the local engine shows nothing");
            m.IngestStatusForSelftest(new StatusSnapshot
            {
                ModelOk = true, State = "error", ErrorKey = "status_error_signin", Engine = "cloud",
                SignedIn = false, Quota = Parse(Full),
            });
            check(m.QuotaInfo == null && m.QuotaRemainingLine == null && !m.ShowsQuotaNear && !m.ShowsQuotaOut,
                "quota: with nobody signed in nothing of the allowance is shown, whatever the status carries");

            Ingest(Full);
            check(m.ShowsQuotaNear && !m.ShowsQuotaOut && m.QuotaNearText == m.Strings.Fill("quota_near_notice_pattern", ("left", Left(9000))),
                "quota: notice near → the band, with the month's left");
            m.CloseQuotaNear();
            // The band stays down after being closed, so the same near reading arriving again
            // below must not bring it back.
            check(!m.ShowsQuotaNear, "quota: put away, the band stays down until the server stops saying near");
            Ingest(Full);
            check(!m.ShowsQuotaNear, "quota: ...and a status that still says near does not bring it back");

            // 3. The used-up panel: it shows on the server's word, and its body names what can be done
            //    about it, so a plan that cannot be bought more of does not say to buy. QuotaOutBodyKey
            //    is the body the panel would use and says nothing about whether the panel is up; and a
            //    report without the notice field (a rewrite stopped by status_error_quota) is the same.
            var cases = new[]
            {
                // Counted in characters, the body is exactly the Mac's branch.
                ("both ways", "{\"unit\":\"chars\",\"left\":0,\"out\":true,\"notice\":\"out\",\"resets_at\":1792000000000,\"extra\":{\"left\":0},\"can_buy_extra\":true,\"can_upgrade\":true}", true, "quota_out_body", true),
                ("buy only", "{\"unit\":\"chars\",\"left\":0,\"out\":true,\"notice\":\"out\",\"resets_at\":1792000000000,\"extra\":{\"left\":0},\"can_buy_extra\":true}", true, "quota_out_body_buy", true),
                ("upgrade only", "{\"unit\":\"chars\",\"left\":0,\"out\":true,\"notice\":\"out\",\"extra\":{\"left\":0},\"can_upgrade\":true}", true, "quota_out_body_upgrade", false),
                ("neither: a title and nothing else", "{\"unit\":\"chars\",\"left\":0,\"out\":true,\"notice\":\"out\",\"extra\":{\"left\":0}}", true, null, false),
                ("out without the notice (a rewrite stopped by status_error_quota)", "{\"unit\":\"chars\",\"left\":0,\"out\":true,\"extra\":{\"left\":0},\"can_buy_extra\":true}", true, "quota_out_body_buy", false),
                ("near, not out", "{\"unit\":\"chars\",\"left\":900,\"near\":true,\"notice\":\"near\",\"extra\":{\"left\":0},\"can_buy_extra\":true}", false, "quota_out_body_buy", false),
                ("plenty left", "{\"unit\":\"chars\",\"left\":90000,\"extra\":{\"left\":0},\"can_buy_extra\":true,\"can_upgrade\":true}", false, "quota_out_body", false),
            };
            var panelMismatches = new List<string>();
            // panelUp is whether the panel should be up, body is the expected body key, and resets is
            // whether a return line is expected.
            foreach (var (label, quota, panelUp, body, resets) in cases)
            {
                Ingest(quota);
                string? key = m.QuotaOutBodyKey;
                // A row fails when the panel is up where it should not be or down where it should
                // be, or when the return line's presence is wrong. The body key is compared only
                // where the panel should be up, because it is reported even when the panel is
                // down.
                if (m.ShowsQuotaOut != panelUp || (panelUp && key != body) || (m.QuotaResetsLine != null) != resets)
                    panelMismatches.Add($"{label}: panel={m.ShowsQuotaOut} body={key ?? "-"} resets={m.QuotaResetsLine ?? "-"}");
            }
            check(panelMismatches.Count == 0,
                $"quota: the used-up panel, its body by what can be bought, and the return date, {cases.Length} rows" +
                (panelMismatches.Count > 0 ? ": " + string.Join("; ", panelMismatches) : ""));
            // The first case has a reset time and both purchase paths, so it brings up the used-up
            // panel with a return date.
            Ingest(cases[0].Item2);
            // The return date is written with date and time, while the extra's expiry line further
            // up uses the date alone.
            check(m.QuotaResetsLine == m.Strings.Fill("quota_resets_pattern", ("date", Fmt.ShortDateTime(1792000000000))) && !m.ShowsQuotaNear,
                "quota: the return date is said with quota_resets_pattern; the used-up panel and the band are never up together");

            // Counted in words, each key that names the unit has a twin naming it (QuotaText.UnitKeys),
            // the screen settles on it, and its body follows the quota too.
            var remapped = new[]
            {
                "quota_remaining_pattern", "quota_out_body_upgrade", "quota_upgrade_button", "quota_resets_pattern", "quota_near_close",
            };
            // Passes only with exactly six unit keys. Each one must map to its own "_words" key
            // for words and to itself for chars, and each twin must be in Strings.Required. The
            // listed keys outside the set must map to themselves.
            check(QuotaText.UnitKeys.Length == 6
                  && QuotaText.UnitKeys.All(k => QuotaText.Key(k, "words") == k + "_words" && QuotaText.Key(k, "chars") == k)
                  && remapped.All(k => QuotaText.Key(k, "words") == k)
                  && QuotaText.UnitKeys.All(k => Strings.Required.Contains(k + "_words")),
                "quota: the six unit-naming keys have a required _words twin, picked by the unit; the others have none");
            Ingest(cases[0].Item2);
            check(m.QuotaT("quota_out_title") == m.T("quota_out_title") && m.QuotaT("quota_buy_extra_button") == m.T("quota_buy_extra_button"),
                "quota: counted in characters, the heading and the buy button are the base texts");
            // Only the unit changes, so any difference from the chars lines comes from the unit
            // alone.
            var words = Full.Replace("\"unit\": \"chars\"", "\"unit\": \"words\"");
            Ingest(words);
            check(m.QuotaRemainingLine == m.Strings.Fill("quota_remaining_extra_pattern_words",
                      ("left", Left(9000, "words")), ("extra", Left(30000, "words")), ("date", Date(1793000000000)))
                  && m.QuotaNearText == m.Strings.Fill("quota_near_notice_pattern_words", ("left", Left(9000, "words"))),
                $"quota: counted in words → the words lines ({m.QuotaRemainingLine} / {m.QuotaNearText})");
            Ingest(cases[0].Item2.Replace("\"unit\":\"chars\"", "\"unit\":\"words\""));
            check(m.QuotaOutBodyKey == "quota_out_body_words"
                  && m.QuotaT("quota_out_title") == m.T("quota_out_title_words")
                  && m.QuotaT("quota_buy_extra_button") == m.T("quota_buy_extra_button_words"),
                "quota: counted in words → the used-up panel in words (" + m.QuotaOutBodyKey + ")");
            Ingest(cases[1].Item2.Replace("\"unit\":\"chars\"", "\"unit\":\"words\""));
            string? buyWords = m.QuotaOutBodyKey;
            Ingest(cases[2].Item2.Replace("\"unit\":\"chars\"", "\"unit\":\"words\""));
            // The upgrade-only body is not one of the remapped keys, so in words it keeps the
            // chars key.
            check(buyWords == "quota_out_body_buy_words" && m.QuotaOutBodyKey == "quota_out_body_upgrade",
                $"quota: counted in words, buy only → its words twin; upgrade only has no twin ({buyWords} / {m.QuotaOutBodyKey})");

            // The buttons lead to the account page, on the ?buy= of what they buy.
            string fromExtra = QuotaPage.UrlFor("ja", QuotaBuy.Extra);
            check(fromExtra == AccountPage.UrlFor("ja") + "?buy=extra"
                  && QuotaPage.UrlFor("ja", QuotaBuy.Upgrade) == AccountPage.UrlFor("ja") + "?buy=upgrade"
                  && QuotaPage.UrlFor("de", QuotaBuy.Extra).StartsWith(AccountPage.UrlFor("de"), StringComparison.Ordinal)
                  && QuotaPage.UrlFor("de", QuotaBuy.Extra) != fromExtra,
                "quota: the buttons lead to the account page with ?buy=extra / ?buy=upgrade, in the screen's language (" + fromExtra + ")");

            // Coming back to the front falls to the store's own look — and spends the mark, so
            // the next time does not ask again; the test of bringing the window forward is its own.
            var returned = new DateTime(2026, 10, 20, 12, 0, 0, DateTimeKind.Utc);
            // The mark is set five minutes before the return, which falls inside the window where
            // ShouldRecheck agrees to one look.
            m.MarkQuotaBuyOpenedForSelftest(returned - TimeSpan.FromMinutes(5));
            m.WindowActivated(returned);
            check(!m.QuotaBuyMarkedForSelftest, "quota: coming back to the front spends the mark (the next return does not ask again)");
            // Five minutes back is inside the window, two hours back is outside it, and null means
            // the page was never opened.
            check(PurchaseLink.ShouldRecheck(returned - TimeSpan.FromMinutes(5), returned)
                  && !PurchaseLink.ShouldRecheck(returned - TimeSpan.FromHours(2), returned)
                  && !PurchaseLink.ShouldRecheck(null, returned),
                "quota: back in front within the mark's life → one look; later, or never opened → none");
            // Clears the mark, so the warming checks that follow start without one.
            m.MarkQuotaBuyOpenedForSelftest(null);

            // 4. The warming rule: an engine is warmed as the rewrite screen comes forward,
            //    never on a greeting (the old trigger, the account greeting, was the defect — a cold
            //    purchase's only token is the rewrite), for the writing language, only while the
            //    today's cloud path is true, and not while the reply window cannot accept one. The
            //    sender only records what it was asked; the test's own claim is the queue.
            var warmAsked = new ConcurrentQueue<string>();
            // What was handed to the warming hook so far, polled for a short while, since the ask
            // may arrive after the call that prompts it.
            int WaitWarmAsked(int want)
            {
                // Polls every 20 ms for up to 50 rounds, about one second, and stops early once
                // the wanted count is reached.
                for (int i = 0; i < 50 && warmAsked.Count < want; i++) Thread.Sleep(20);
                // The extra 60 ms gives a late or second ask time to land, so a want of 0 or 1
                // also catches an ask that should not have come.
                Thread.Sleep(60);
                return warmAsked.Count;
            }
            // The sender only records the language and answers at once, so the queue count is
            // exactly the number of asks.
            m.WarmSenderForSelftest = lang => { warmAsked.Enqueue(lang); return Task.FromResult("sent"); };
            Ingest(Full);
            m.RewriteScreenShowing = () => true;
            // The rewrite screen is marked as showing here, so bringing the window forward has
            // every other condition met and still must not ask.
            m.WindowActivated(returned);
            check(WaitWarmAsked(0) == 0, "warm: coming back to the front sends nothing");

            m.Tab = AppModel.AppTab.Onboarding;
            check(WaitWarmAsked(0) == 0, "warm: the onboarding screen does not ask");

            m.Tab = AppModel.AppTab.Rewrite;
            // Only the switch from another tab to the rewrite tab counts as the screen coming
            // forward.
            check(WaitWarmAsked(1) == 1 && warmAsked.TryPeek(out var first) && first == m.WritingLang,
                "warm: switching to the rewrite screen asks once, in the writing language");
            // Cleared, so each of the following blocks expects zero from an empty queue.
            warmAsked.Clear();

            // Each of the following blocks first leaves the rewrite tab, so coming back to it is a
            // fresh switch, and only the one condition under test is off.
            m.Tab = AppModel.AppTab.Onboarding;
            m.RewriteScreenShowing = () => false;
            m.Tab = AppModel.AppTab.Rewrite;
            check(WaitWarmAsked(0) == 0, "warm: nothing when the window is minimized or hidden");

            m.Tab = AppModel.AppTab.Onboarding;
            m.RewriteScreenShowing = () => true;
            // A local-engine status stands in for the cloud one, while the screen is showing.
            Ingest(Full, cloud: false);
            m.Tab = AppModel.AppTab.Rewrite;
            check(WaitWarmAsked(0) == 0, "warm: nothing with the local engine");

            m.Tab = AppModel.AppTab.Onboarding;
            m.IngestStatusForSelftest(new StatusSnapshot
            {
                ModelOk = true, State = "error", ErrorKey = "status_error_signin", Engine = "cloud", SignedIn = false,
            });
            m.Tab = AppModel.AppTab.Rewrite;
            check(WaitWarmAsked(0) == 0, "warm: nothing while signed out");

            // The hook and the visibility test are reset, so nothing from this test stays on the
            // model.
            m.WarmSenderForSelftest = null;
            m.RewriteScreenShowing = () => false;
        }
        finally { try { File.Delete(path); } catch { } }

        // The date checks need no model and run after the temp file is gone.
        Dates(check);
    }

    // What the screens say a moment with (ja = Mac's AppStatus "2026年11月2日", 2026年11月2日 9:00,
    // 月/日 時:分; en = .medium, .medium+.short replaced by "mdtt", .short).
    static void Dates(Action<bool, string> check)
    {
        // Each side is normalised the same way before comparing, so only the space characters may
        // differ and nothing else.
        static string Spaces(string s) => s // a format puts non-breaking spaces where the Mac puts a normal one
            .Replace('\u202F', ' ').Replace('\u00A0', ' ').Replace('\u2009', ' ');
        // The local kind keeps the expected times the same in every time zone the machine may be
        // set to.
        var when = new DateTime(2026, 11, 2, 9, 0, 0, DateTimeKind.Local); // a Monday
        // This time is after noon, so the 12-hour languages show their PM marker.
        var historyAt = new DateTime(2026, 10, 26, 23, 22, 0, DateTimeKind.Local); // "10/26 23:22" in ja
        var expect = new (string Language, string DayOnly, string? Day, string? History)[]
        {
            ("ja", "2026年11月2日", "2026年11月2日 9:00", "10/26 23:22"),
            ("en", "Nov 2, 2026", null, "10/26, 11:22 PM"), // "mdtt"
            ("ko", "2026년 11월 2일", "2026년 11월 2일 오전 9:00", "10. 26. 오후 11:22"),
            ("zh-Hant", "2026年11月2日", "2026年11月2日 上午9:00", null),
            ("zh-Hans", "2026年11月2日", "2026年11月2日 09:00", "10/26 23:22"),
            ("yue-Hant", "2026年11月2日", null, null),
            ("fr", "2 nov. 2026", null, "26/10 23:22"),
            ("de", "2. Nov. 2026", "2. Nov. 2026, 09:00", "26.10., 23:22"),
            ("es", "2 nov 2026", "2 nov 2026, 9:00", "26/10, 23:22"),
            ("pt-BR", "2 de nov. de 2026", "2 de nov. de 2026, 09:00", "26/10, 23:22"),
            ("it", "2 nov 2026", "2 nov 2026, 09:00", "26/10, 23:22"),
            ("id", "2 Nov 2026", "2 Nov 2026, 09.00", "26/10, 23.22"),
            ("vi", "2 thg 11, 2026", "09:00 2 thg 11, 2026", "23:22 26/10"),
            ("th", "2 พ.ย. 2026", "2 พ.ย. 2026 09:00", "26/10 23:22"),
            ("hi", "2 नव॰ 2026", null, null),
        };
        var mismatches = new List<string>();
        foreach (var (language, dayOnly, day, history) in expect)
        {
            string gotDay = Fmt.FullDate(when, language);
            string gotDayTime = Fmt.FullDateTime(when, language);
            string gotHistory = Fmt.HistoryWhen(historyAt, language);
            if (Spaces(gotDay) != Spaces(dayOnly)) mismatches.Add($"{language} day: {gotDay} (Mac {dayOnly})");
            // Where the expected day-and-time is null, the row only requires that the day-only
            // text appears inside it.
            if (day != null ? Spaces(gotDayTime) != Spaces(day) : !gotDayTime.Contains(gotDay, StringComparison.Ordinal))
                mismatches.Add(language + " day and time: " + gotDayTime + (day != null ? " (Mac " + day + ")" : " (without the day)"));
            // Where the expected history text is null, the row fails if the text is empty or
            // carries the year "2026", since a history row's time is written without a year.
            if (history != null ? Spaces(gotHistory) != Spaces(history) : gotHistory.Contains("2026", StringComparison.Ordinal) || gotHistory.Length == 0)
                mismatches.Add(language + " history: " + gotHistory + (history != null ? " (Mac " + history + ")" : " (with a year)"));
        }
        check(mismatches.Count == 0, $"dates: the day, the day and time, and a history row's time as the Mac writes them, {expect.Length} languages" +
                                     (mismatches.Count > 0 ? ": " + string.Join("; ", mismatches) : ""));
        // A negative value, NaN and 1e20 ms must each give an empty string rather than throw.
        check(Fmt.ShortDate(-1) == "" && Fmt.ShortDateTime(double.NaN) == "" && Fmt.ShortDate(1e20) == "",
            "dates: a moment .NET cannot hold is no date rather than a throw");
    }
}
