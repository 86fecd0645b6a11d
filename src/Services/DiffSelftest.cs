using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

// The difference view: the runs diff behind the Result
// window's colour, and what the view shows.
namespace PelraTia.App.Services;

public static class DiffSelftest
{
    public static void Run(Action<bool, string> check, Action<string> say)
    {
        say("--- the difference view ---");
        Table(check, say);
        Model(check, say);
    }

    // The two sides of the rows: the draft with the added runs struck
    // away, the rewrite with the removed ones. Every pair is held to this
    // walk.
    internal static (string Before, string After) Rebuild(IReadOnlyList<TextDiff.Run> runs)
        => (string.Concat(runs.Where(r => r.Op != TextDiff.Op.Added).Select(r => r.Text)),
            string.Concat(runs.Where(r => r.Op != TextDiff.Op.Removed).Select(r => r.Text)));

    private static string Of(IReadOnlyList<TextDiff.Run> runs, TextDiff.Op op)
        => string.Concat(runs.Where(r => r.Op == op).Select(r => r.Text));

    private static void Table(Action<bool, string> check, Action<string> say)
    {
        // A JP sample, a flag and a toned emoji (surrogate pairs that must
        // not split between runs), and a one-character change inside a
        // line.
        (string Before, string After)[] pairs =
        {
            ("abcdef", "abcdef"),
            ("abcdef", "abXdef"),
            ("", "abc"),
            ("abc", ""),
            ("the quick brown fox", "the slow brown cat"),
            ("aaaa", "bbbb"),
            ("が" + "abc", "abc"),                     // が, with a cluster to lose whole
            ("abc", "が" + "abc"),
            ("a" + "\U0001F1EF\U0001F1F5" + "b",       // JP flag
             "a" + "\U0001F44D\U0001F3FD" + "b"),      // 👍 toning to 🏽
            ("one\ntwo", "one\nthree"),                // a newline is a character too
        };
        int failures = 0;
        foreach (var (before, after) in pairs)
        {
            var runs = TextDiff.Runs(before, after);
            var (rebuiltBefore, rebuiltAfter) = Rebuild(runs);
            // Each pair is held to three rules: both sides rebuild exactly, no run is empty, and
            // no two neighbours share an Op.
            bool ok = rebuiltBefore == before && rebuiltAfter == after
                && runs.All(r => r.Text.Length > 0)
                && runs.Zip(runs.Skip(1)).All(p => p.First.Op != p.Second.Op);
            // Counted once per pair, however many of its four checks fail.
            if (!ok) failures++;
            check(rebuiltBefore == before, $"diff table: the draft side of {runs.Count} runs rebuilds \"{Esc(before)}\"");
            check(rebuiltAfter == after, $"diff table: the rewrite side of {runs.Count} runs rebuilds \"{Esc(after)}\"");
            check(runs.All(r => r.Text.Length > 0), $"diff table: no empty run in \"{Esc(before)}\" -> \"{Esc(after)}\"");
            check(runs.Zip(runs.Skip(1)).All(p => p.First.Op != p.Second.Op),
                $"diff table: no two runs of one kind in a row in \"{Esc(before)}\" -> \"{Esc(after)}\"");
        }

        // Named outcomes, rather than only the walk: equal text is one
        // undecorated run; two empty sides are no run at all; a cluster
        // and an emoji go whole; a one-character swap removes and adds at
        // that spot; two spellings of one character are equal.
        var same = TextDiff.Runs("abcdef", "abcdef");
        check(same.Count == 1 && same[0].Op == TextDiff.Op.Equal,
            $"diff table: identical text is one equal run ({same.Count})");
        check(TextDiff.Runs("", "").Count == 0, "diff table: two empty sides make no run");
        var gana = TextDiff.Runs("\u304C" + "abc", "abc");
        check(Of(gana, TextDiff.Op.Removed) == "\u304C",
            $"diff table: a grapheme cluster is removed whole ({Of(gana, TextDiff.Op.Removed).Length} UTF-16 units)");
        var emoji = TextDiff.Runs("a" + "\U0001F1EF\U0001F1F5" + "b",
                                  "a" + "\U0001F44D\U0001F3FD" + "b");
        check(Of(emoji, TextDiff.Op.Removed) == "\U0001F1EF\U0001F1F5"
            && Of(emoji, TextDiff.Op.Added) == "\U0001F44D\U0001F3FD",
            "diff table: a flag and a toned emoji are each one unit, never split between runs");
        var swap = TextDiff.Runs("abcdef", "abXdef");
        check(Of(swap, TextDiff.Op.Added) == "X" && Of(swap, TextDiff.Op.Removed) == "c",
            $"diff table: a one-character swap is added \"{Of(swap, TextDiff.Op.Added)}\", removed \"{Of(swap, TextDiff.Op.Removed)}\"");
        // Equal only if the diff normalises first; the NFD side is two UTF-16 units against one.
        var canon = TextDiff.Runs("\u304C", "\u304B\u3099");  // NFC "が" vs NFD "が"
        check(canon.Count == 1 && canon[0].Op == TextDiff.Op.Equal,
            $"diff table: two spellings of one character are equal ({canon.Count} runs)");

        // The cap: past it the rows are the rewrite in one run with nothing
        // removed shown.
        string big = new string('a', 4001);
        // 4001 chars is over the cap, so the rows fall back to the rewrite alone and the removed
        // side is not shown.
        var over = TextDiff.Runs(big, big + "b");
        check(over.Count == 1 && over[0].Op == TextDiff.Op.Equal && over[0].Text == big + "b",
            "diff table: a pair over the cap is the rewrite in one undecorated run");
        // 4000 chars is taken as the cap's edge: one removed 'a' and one added 'b' still show up
        // as a diff.
        var atCap = TextDiff.Runs(new string('a', 4000), new string('a', 3999) + "b");
        check(Of(atCap, TextDiff.Op.Added) == "b" && Of(atCap, TextDiff.Op.Removed) == "a",
            "diff table: a pair at the cap is still diffed");
        say($"diff table: {pairs.Length} pairs, {failures} with problems");
    }

    // Newlines only: this line is read back, so the row's \n is shown as
    // an ASCII escape instead.
    private static string Esc(string s) => s.Replace("\n", "\\n");

    // The window's branch: what shows, what the checkbox does, and that
    // nothing of the last pair survives a new run or a hand edit.
    private static void Model(Action<bool, string> check, Action<string> say)
    {
        // The process id in the file name keeps selftests running side by side from sharing the
        // model's file.
        var m = new AppModel(Path.Combine(
            Path.GetTempPath(), "zalvaren-diff-model-" + Environment.ProcessId + ".json"))
            { Sleep = new SleepGuard(_ => { }) };
        // Port 1 on loopback is unlikely to answer, so nothing here reaches a real service;
        // results come only through ApplyPolledForSelftest.
        m.UseBackendForSelftest(new Backend("http://127.0.0.1:1", null, null));
        try
        {
            check(!m.CanShowDiff && !m.ShowDiff && m.DiffPairRuns.Count == 0,
                "diff model: an empty window offers no difference view");

            m.BeginRunForSelftest();
            m.SetJobIdForSelftest("d1");
            m.ApplyPolledForSelftest(Done(
                "{\"state\":\"done\",\"output\":\"abXdef\\n\\nnew\",\"pairs\":[" +
                "{\"in\":\"abcdef\",\"out\":\"abXdef\"},{\"in\":\"\",\"out\":\"new\"}]}"));
            check(m.ResultPairs.Count == 2 && m.CanShowDiff,
                $"diff model: a finished job with its pairs offers the checkbox ({m.ResultPairs.Count})");
            // Runs are worked out only while the view is on, so a finished job costs no diff until
            // the box is ticked.
            check(!m.ShowDiff && m.DiffPairRuns.Count == 0,
                "diff model: the checkbox starts off, and nothing is diffed while it is");

            m.ShowDiff = true;
            var blocks = m.DiffPairRuns;
            check(blocks.Count == 2, $"diff model: on, one block per pair ({blocks.Count})");
            check(blocks.Count == 2 && Rebuild(blocks[0]) is ("abcdef", "abXdef")
                && Rebuild(blocks[1]) is ("", "new"),
                "diff model: each block rebuilds its own pair");
            // An empty "in" side must be a single Added run, not an empty Equal or Removed run
            // followed by it.
            check(blocks.Count == 2 && blocks[1] is { Count: 1 } tail && tail[0].Op == TextDiff.Op.Added
                && tail[0].Text == "new",
                "diff model: a pair with nothing in is all added");

            // A hand correction: the view goes away and the box is hidden,
            // until the correction is taken back.
            m.BeginEdit();
            check(m.IsEditing && !m.ShowDiff && !m.CanShowDiff && m.DiffPairRuns.Count == 0,
                "diff model: a hand correction turns the view off and hides the checkbox");
            m.CancelEdit();
            check(m.CanShowDiff && !m.ShowDiff,
                "diff model: the correction put away, the checkbox is back, off");

            // A new run: the pairs go with the rest of the result.
            m.ShowDiff = true;
            m.BeginRunForSelftest();
            // ShowDiff was switched on just before this, so the check shows that a new run turns
            // it off as well as clearing the pairs.
            check(m.ResultPairs.Count == 0 && !m.ShowDiff && !m.CanShowDiff,
                "diff model: a new run forgets the pairs and the checkbox");
            m.ApplyPolledForSelftest(Done(
                "{\"state\":\"done\",\"output\":\"x\",\"form\":\"keypoints\"," +
                "\"pairs\":[{\"in\":\"a\",\"out\":\"x\"}]}"));
            // The pairs are still kept, but the keypoints form on its own hides the checkbox.
            check(m.ResultPairs.Count == 1 && !m.CanShowDiff,
                "diff model: a key-point result offers no difference view");
            m.BeginRunForSelftest();
            m.ApplyPolledForSelftest(Done("{\"state\":\"done\",\"output\":\"x\"}"));
            check(!m.CanShowDiff, "diff model: a job without pairs offers nothing");

            // Entries that are not objects are left out, rather than
            // rendering as an empty row.
            m.BeginRunForSelftest();
            m.ApplyPolledForSelftest(Done(
                "{\"state\":\"done\",\"output\":\"x\",\"pairs\":[1,\"a\",null,{\"out\":\"x\"}]}"));
            // Only the last entry is an object; the 1, the string and the null are dropped, and
            // the missing "in" reads as "".
            check(m.ResultPairs is { Count: 1 } only && only[0].Before == "" && only[0].After == "x"
                && m.CanShowDiff,
                "diff model: entries that are not objects are skipped, a missing side reads as empty");

            // A refusal and a history row show no difference view.
            m.BeginRunForSelftest();
            m.ApplyPolledForSelftest(Done("{\"state\":\"error\",\"error\":\"status_error_generic\"}"));
            check(m.ResultIsError && !m.CanShowDiff,
                "diff model: a refusal offers no difference view");
            // ShowDiff is set while nothing can be shown, so the check after the restore shows
            // that a history row clears it.
            m.ShowDiff = true;                   // left on from the refusal...
            m.RestoreForSelftest(new HistoryItem { Input = "in", Output = "out", JobId = "h1" });
            check(m.Result == AppModel.ResultKind.Done && m.ResultPairs.Count == 0
                && !m.ShowDiff && !m.CanShowDiff,
                "diff model: a history row offers no difference view");
            say("diff model: done");
        }
        finally { m.DisconnectForSelftest(); }
    }

    /// <summary>
    /// JsonNode.Parse throws on malformed JSON, so a bad test string fails the selftest here and
    /// not inside the model.
    /// </summary>
    private static JobResult Done(string json) => JobResult.From(JsonNode.Parse(json));
}
