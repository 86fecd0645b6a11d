/*
 * Runs the pre-delivery self-test through two callbacks: `check` records a pass or fail with its
 * description, and `line` writes output. Statuses are fed in two ways: parsed JSON goes through
 * `StatusSnapshot.From`, and the `Snapshot` helper builds snapshots directly. The snapshots reach
 * one `AppModel` through `IngestStatusForSelftest`, and the test then reads the candidate bar, the
 * tried profile, the menu titles and the style row. The table-driven sections collect every
 * failing row and report them in a single `check`. The model works on a per-run file in the temp
 * folder, and the `finally` block deletes that file.
 */
using System.Text.Json.Nodes;

namespace PelraTia.App.Services;

/// <summary>The trial before delivery: the candidates the status reports, the
/// switcher's source, the monthly_result notices, the menu's titles and the style row.</summary>
public static class TrialSelftest
{
    /// <summary>
    /// Nothing here throws on a failed expectation; each one is passed to `check` as false with its
    /// wording, so the run always reaches the end.
    /// </summary>
    public static void Run(Action<bool, string> check, Action<string> line)
    {
        line("");
        line("--- the trial before delivery ---");

        // -- the signed-in home -------------------------------------------------
        var s = StatusSnapshot.From(System.Text.Json.Nodes.JsonNode.Parse(
            """
{"model_ok": true, "engine": "cloud", "account": {"signed_in": true, "trial": {"limit": 5, "used": 2}},
 "candidates": [{"profile": "p1", "n": 1, "training": "t2", "date": "2026-09-28"},
                {"profile": "p2", "n": 2, "training": "t2"},
                {"profile": "", "n": 3, "training": "t2"},
                {"profile": "p4", "n": 0, "training": "t2"},
                {"profile": "p5", "n": 1},
                "p6"]}
"""));
        // The property pattern also fails when `From` returns null. Of the six entries, only p1
        // and p2 are expected to survive: p3 has an empty profile, p4 has n of 0, p5 has no
        // training, and p6 is a bare string.
        check(s is { Candidates.Count: 2 }
              && s.Candidates[0] == new Candidate("p1", 1, "t2", "2026-09-28")
              && s.Candidates[1] == new Candidate("p2", 2, "t2")
              && s.Trial == new Trial(5, 2),
            "trial: status.candidates keeps the well-formed entries and drops the rest");
        // Because of `?.`, a null snapshot compares `null == 0`, which is false, so this passes
        // only for a non-null snapshot with an empty candidate list.
        check(StatusSnapshot.From(System.Text.Json.Nodes.JsonNode.Parse("""{"model_ok": true}"""))
                  ?.Candidates.Count == 0,
            "trial: an older server has no candidates");

        // Each key must round-trip when `ok` is true. A known-looking but unlisted key, an object
        // without `ok`, and a null node must all give null.
        check(Notice.Keys.All(k => Notice.KeyIn(new JsonObject { ["ok"] = true, ["notice"] = k }) == k)
              && Notice.Keys.Count == 5
              && Notice.Keys.Contains("monthly_result_card_declined")
              && Notice.KeyIn(new JsonObject { ["notice"] = "monthly_result_new" }) is null
              && Notice.KeyIn(new JsonObject { ["ok"] = true }) is null
              && Notice.KeyIn(null) is null,
            "trial: a notice is one of the five monthly_result_* keys or nothing");
        // Exactly three of the five keys are warnings; `active` and `starting` are not.
        check(Notice.IsWarning("monthly_result_past_due") && Notice.IsWarning("monthly_result_failed")
              && Notice.IsWarning("monthly_result_card_declined")
              && !Notice.IsWarning("monthly_result_active") && !Notice.IsWarning("monthly_result_starting"),
            "trial: past_due, failed and card_declined are the warnings");

        // -- the switcher on its source and its path states ---------------------
        var scratch = System.IO.Path.Combine(
            System.IO.Path.GetTempPath(), $"zalvaren-trial-selftest-{Guid.NewGuid():N}.json");
        // The file name carries a fresh GUID, so parallel or repeated runs never share a scratch
        // file.
        try
        {
            // One model serves every case below; each case ingests its own status first, so only
            // `TryingProfile` would carry over, and the loop resets that too.
            var m = new AppModel(scratch);
            var a = new Candidate("p1", 1, "t2", "2026-09-28");
            var b = new Candidate("p2", 2, "t2", "2026-09-28");
            // `old` belongs to training t1 rather than t2, and its date is earlier; it is used to
            // show that only the latest training's candidates reach the bar.
            var old = new Candidate("p0", 1, "t1", "2026-09-20");

            // Each row gives the choice put into `TryingProfile`, the expected bar order, and the
            // expected `TriedProfile`. For example, with choice p9 over [p1, p2] the bar stays p1,
            // p2, and the tried profile falls back to p1.
            var cases = new List<(string what, StatusSnapshot st, string? choice, string[] head, string? tried)>
            {
                ("two of the latest training", Snapshot(cs: [a, b]), null, ["p1", "p2"], "p1"),
                ("the one in use comes first", Snapshot(current: "p2", cs: [a, b]), null, ["p1", "p2"], "p2"),
                ("set to candidate 2", Snapshot(cs: [a, b]), "p2", ["p1", "p2"], "p2"),
                ("set to one not offered", Snapshot(cs: [a, b]), "p9", ["p1", "p2"], "p1"),
                ("nothing in use: candidate 1", Snapshot(current: null, cs: [a, b]), null, ["p1", "p2"], "p1"),
                ("an older training is not offered", Snapshot(cs: [a, b, old]), null, ["p1", "p2"], "p1"),
                ("one candidate: the bar with the choose button", Snapshot(cs: [a]), null, ["p1"], "p1"),
                ("one candidate, the style in use is another: it is still the one tried",
                    Snapshot(current: "p9", cs: [a]), null, ["p1"], "p1"),
                ("no trial: no bar", Snapshot(trial: false, cs: [a, b]), null, Array.Empty<string>(), null),
                ("local engine: no bar", Snapshot(cloud: false, cs: [a, b]), null, Array.Empty<string>(), null),
            };
            var bad = new List<string>();
            foreach (var (what, st, choice, head, tried) in cases)
            {
                m.IngestStatusForSelftest(st);
                // The choice is set after ingesting, and null is assigned too, so a previous row's
                // choice never leaks into the next row.
                m.TryingProfile = choice;
                var got = m.TrialCandidates.Select(c => c.Profile).ToArray();
                if (!got.SequenceEqual(head) || m.TriedProfile != tried)
                    bad.Add($"{what}: [{string.Join(",", got)}] tried={m.TriedProfile ?? "-"}");
            }
            // The row count goes into the description, and the failures are appended only when
            // there are any.
            check(bad.Count == 0, $"trial: the bar and the candidate a rewrite tries, {cases.Count} rows"
                + (bad.Count > 0 ? ": " + string.Join("; ", bad) : ""));

            // the secondary rows keep their own wording
            m.IngestStatusForSelftest(Snapshot(current: "p1", cs: [a, b]));
            var coefficientFile = new ProfileRef("coef-a", "2026-09-01");
            // A candidate's title must not show its sid, while a coefficient file's title is its
            // sid, two spaces, then its date.
            check(!m.ProfileMenuTitle(new ProfileRef("p1", "2026-09-28")).Contains("p1")
                  && m.ProfileMenuTitle(coefficientFile) == "coef-a  2026-09-01"
                  && m.CanSwitchProfile,
                "trial: a candidate's row is its number, a coefficient file's is its sid and date");
            // With only one style, switching is off.
            m.IngestStatusForSelftest(Snapshot(current: "p1", cs: [a]));
            check(!m.CanSwitchProfile, "trial: one style, no switch");

            // One candidate left must still be choosable through the button.
            check(m.CanChooseTried,
                "trial: one candidate, 「この候補に決める」 still pressable");
            // No candidate, no button to press.
            m.IngestStatusForSelftest(Snapshot(current: "p1", cs: Array.Empty<Candidate>()));
            // An empty candidate list must disable the choose button even though p1 is still the
            // profile in use.
            check(!m.CanChooseTried,
                "trial: no candidate, 「この候補に決める」 not pressable");
            m.IngestStatusForSelftest(Snapshot(current: "p1", cs: [a]));

            // -- the style row --------------------------------------------------
            var dated = new Candidate("p0", 1, "t1", "2026-09-20");
            // `row` is the expected `ShowsStyleSwitch`, and `bar` is whether `TrialCandidates` is
            // non-empty.
            var rows = new List<(string what, StatusSnapshot st, bool row, bool bar)>
            {
                ("three styles, no trial", Snapshot(trial: false, cs: [a, b, dated]), true, false),
                ("two styles, no trial", Snapshot(trial: false, cs: [a, b]), true, false),
                ("the trial with two candidates: the bar instead", Snapshot(cs: [a, b, dated]), false, true),
                ("the trial, its latest training with one candidate: the bar, not the row",
                    Snapshot(cs: [new Candidate("p3", 1, "t3", "2026-09-29"), dated]), false, true),
                ("one style", Snapshot(trial: false, cs: [a]), false, false),
                ("the local engine's two coefficient files", Snapshot(cloud: false, cs: [a, b]), true, false),
                ("no styles (an older server)",
                    Snapshot(trial: false, current: null, cs: Array.Empty<Candidate>()), false, false),
            };
            var wrong = new List<string>();
            foreach (var (what, st, row, bar) in rows)
            {
                m.IngestStatusForSelftest(st);
                // `>` binds tighter than `!=`, so the count test becomes a bool compared with
                // `bar`. The last clause fails any row where the style row and the bar show
                // together.
                if (m.ShowsStyleSwitch != row || m.TrialCandidates.Count > 0 != bar
                    || (m.ShowsStyleSwitch && m.TrialCandidates.Count > 0))
                    wrong.Add($"{what}: row={m.ShowsStyleSwitch} bar={m.TrialCandidates.Count > 0}");
            }
            // Together, the rows pin the style row to two or more styles and keep it away from the
            // trial bar.
            check(wrong.Count == 0, $"style row: shown at two or more styles, never with the trial bar, {rows.Count} rows"
                + (wrong.Count > 0 ? ": " + string.Join("; ", wrong) : ""));

            m.IngestStatusForSelftest(Snapshot(trial: false, cs: [a, b, dated]));
            // A run in progress must keep the row visible but stop switching; `heldWhileRunning`
            // is captured before the run ends.
            m.BeginRunForSelftest();
            var heldWhileRunning = m.ShowsStyleSwitch && !m.CanSwitchProfile;
            m.EndRunForSelftest(null);
            check(heldWhileRunning && m.ShowsStyleSwitch && m.CanSwitchProfile,
                "style row: still there but held while a rewrite runs, live again after it");

            m.IngestStatusForSelftest(Snapshot(trial: false, current: "p2", cs: [a, b, dated]));
            // All three profiles here come from candidates, so no menu title may contain a sid,
            // and the current sid must be the one the status gave (p2), not the first one listed.
            check(m.Profiles.Count == 3 && m.CurrentProfileSid == "p2"
                  && !m.Profiles.Any(p => m.ProfileMenuTitle(p).Contains(p.Sid)),
                "style row: one line per style, a candidate named by its number, never its id; the one in use is the status's");
        }
        finally
        {
            // The model may never have written the file, so any failure to delete it is swallowed.
            try { File.Delete(scratch); } catch { }
        }
    }

    /// <summary>A snapshot with the fields the selftest reads. cloud: the cloud
    /// engine is the switcher's home.</summary>
    internal static StatusSnapshot Snapshot(bool cloud = true, bool trial = true,
                                            string? current = "p1",
                                            params Candidate[] cs)
        => new()
        {
            ModelOk = true, State = "ready",
            Engine = cloud ? "cloud" : "local", SignedIn = true,
            Trial = trial ? new Trial(5, 2) : null,
            Profile = current is null ? null : new ProfileRef(current),
            Profiles = cs.Select(c => new ProfileRef(c.Profile, c.Date)).ToList(),
            Candidates = cs,
        };
}
