using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace PelraTia.App.Services;

public static class SplitModelSelftest
{
    // The screen's say about a run that comes back already in pieces:
    // it keeps its form with an estimate, and without one it reads what it read.
    // "and how long": a run that will write several pieces says, once
    // the measurement has come back, how long the rest takes.
    // "stop what is running": a run of several pieces is one that
    // closing asks about, and a run of one piece is not.
    public static void Run(Action<bool, string> check, Action<string> say)
    {
        say("--- a draft written in pieces: the model ---");
        var raw = new Dictionary<string, string>
        {
            // What the screen wording check requires of every screen:
            ["progress_chunks_pattern"] = "piece {i} of {n}",
            ["progress_chunks_eta_pattern"] = "piece {i} of {n}, about {min} min left",
            ["split_stopped_pattern"] = "{i} of {n} pieces written",
            ["status_error_network"] = "no network",
            ["status_error_generic"] = "went wrong",
            // "say which piece, again" — wchk reads its own words even
            // when nothing is shown, so they are here too.
            ["redo_left_pattern"] = "{n} redos left",
            ["status_error_redo_limit_item"] = "no redo left",
            ["status_error_redo_limit_month"] = "no redo left this month",
            ["redo_part_title"] = "Which part?",
            ["redo_part_row_pattern"] = "{i}. {head}",
            ["redo_part_left_pattern"] = "{n} left",
        };
        var strings = Strings.FromRaw(raw, "test", "ja", raw.Keys.ToList());
        // The process id in the file name keeps parallel test processes from sharing one state
        // file.
        var m = new AppModel(Path.Combine(Path.GetTempPath(), "zalvaren-split-model-" + Environment.ProcessId + ".json"))
        {
            Sleep = new SleepGuard(static _ => { }),     // no real powercfg in the test bench
        };
        m.UseStringsForSelftest(strings);
        m.UseBackendForSelftest(new Backend("http://127.0.0.1:1"));   // 🔐 nothing goes to the network in this test

        try
        {
            m.BeginRunForSelftest();    // what running a draft does: parts forgotten, resumable off
            m.ApplyPolledForSelftest(JobResult.From(JsonNode.Parse(
                "{\"state\":\"running\",\"partial\":\"a\",\"progress\":{\"chunk\":2,\"chunks\":5},\"eta_sec\":1500}")));
            check(m.StatusLine == "piece 2 of 5, about 25 min left",
                "split model: a run in pieces with an estimate says the time left: " + m.StatusLine);

            // No estimate on this answer: a run can outlast one (the first
            // answer often has none) — and then the line is what it was.
            m.ApplyPolledForSelftest(JobResult.From(JsonNode.Parse(
                "{\"state\":\"running\",\"partial\":\"a\",\"progress\":{\"chunk\":3,\"chunks\":5}}")));
            check(m.StatusLine == "piece 3 of 5",
                "split model: without an estimate it is the line it always was: " + m.StatusLine);

            // And the stop: a run of five pieces is one that closing
            // asks about; a run of one piece is not.
            check(m.HasLongRunInFlight, "split model: a run of five pieces is one that closing asks about");
            m.ApplyPolledForSelftest(JobResult.From(JsonNode.Parse(
                "{\"state\":\"running\",\"partial\":\"a\",\"progress\":{\"chunk\":1,\"chunks\":1}}")));
            // With chunks at 1, the same running job no longer counts as long, so the close prompt
            // depends on the latest progress.
            check(!m.HasLongRunInFlight, "split model: a run of one piece is not");

            // A run that stops after writing pieces. The screen keeps
            // the pieces and, where the server says so, the way on; half a
            // text is not pasted, and a new run forgets them.
            m.SetJobIdForSelftest("job1");
            m.ApplyPolledForSelftest(JobResult.From(JsonNode.Parse(
                "{\"state\":\"error\",\"error\":\"status_error_network\",\"partial\":\"ab\",\"done_parts\":2,\"parts_total\":5,\"resumable\":true}")));
            check(m is not null && m.Result == AppModel.ResultKind.Canceled && !m.Working && m.Partial == "ab",
                "split model: a failed run with pieces written keeps them on the (dimmed) canceled screen");
            check(m.SplitStoppedLine == "2 of 5 pieces written" && m.StoppedErrorLine == "no network" && m.CanResume,
                "split model: it says how many pieces, why, and offers the rest: " + m.SplitStoppedLine + " / " + m.StoppedErrorLine);
            check(m.LastCompletedOutput is null, "split model: half a text is not something Alt+V may paste");

            m.BeginRunForSelftest();                     // new run → last run's pieces are gone
            m.ApplyPolledForSelftest(JobResult.From(JsonNode.Parse(
                "{\"state\":\"error\",\"error\":\"status_error_network\",\"partial\":\"ab\",\"done_parts\":2,\"parts_total\":5}")));
            // The answer has no "resumable", so the count still shows but the resume button does
            // not.
            check(m.SplitStoppedLine.Length > 0 && !m.CanResume, "split model: no button where the server did not say resumable");

            // A run the person stops (canceled) CAN still be resumable — the
            // server keeps the pieces it finished.
            m.BeginRunForSelftest();
            m.SetJobIdForSelftest("job3");
            m.ApplyPolledForSelftest(JobResult.From(JsonNode.Parse(
                "{\"state\":\"canceled\",\"partial\":\"a\",\"done_parts\":1,\"parts_total\":3,\"resumable\":true}")));
            // A canceled run has no error key, so the error line stays empty while the count is
            // still shown.
            check(m.SplitStoppedLine == "1 of 3 pieces written" && m.StoppedErrorLine.Length == 0 && m.CanResume,
                "split model: a canceled run says how many, and no failure");

            // One piece gone is none kept — no separate wording.
            m.BeginRunForSelftest();
            m.ApplyPolledForSelftest(JobResult.From(JsonNode.Parse(
                "{\"state\":\"error\",\"error\":\"status_error_network\",\"partial\":\"\"}")));
            // An empty partial means nothing was written. Without written pieces the run is the
            // ordinary error screen, with no count and no way on.
            check(m is not null && m.Result == AppModel.ResultKind.Done && m.ResultIsError && m.SplitStoppedLine.Length == 0 && !m.CanResume,
                "split model: a failure with no piece written is the error screen it always was");

            m.BeginRunForSelftest();
            m.ApplyPolledForSelftest(JobResult.From(JsonNode.Parse(
                "{\"state\":\"error\",\"error\":\"status_error_network\",\"partial\":\"ab\",\"done_parts\":2,\"parts_total\":5,\"resumable\":true}")));
            m.BeginRunForSelftest();                     // the person ran something again: today's run forgets
            check(m.SplitStoppedLine.Length == 0 && !m.CanResume && m.StatusLine != "", "split model: a new run forgets the last one's stop");

            // Sign-out: a stopped run is no account's — the pieces,
            // the way on and the plan line go.
            m.ApplyPolledForSelftest(JobResult.From(JsonNode.Parse(
                "{\"state\":\"error\",\"error\":\"status_error_network\",\"partial\":\"ab\",\"done_parts\":2,\"parts_total\":5,\"resumable\":true}")));
            // The job id is set after the answer so that the resume check below has a job to refer
            // to.
            m.SetJobIdForSelftest("job2");
            check(m.CanResume, "split model: (before the sign-out) the way on is there");
            m.ForgetWritingPanesForSelftest();
            check(m.SplitStoppedLine.Length == 0 && m.StoppedErrorLine.Length == 0 && !m.CanResume
                && m.StoppedRefusalKey is null && m.SplitNoteText.Length == 0 && m.Partial.Length == 0 && !m.HasLongRunInFlight,
                "split model: a sign-out forgets the stopped run, the way on and the plan line");
        }
        finally
        {
            m.DisconnectForSelftest();
        }

        // 「意味が変わった」，かたまりごとに: with the list, a result
        // written in pieces asks which one; a result written whole stays
        // exactly as it has been.
        RedoByPart(check, say);

        // When the writing stops: what stopped it is one line, whatever
        // was written stays copyable, and "意味が変わった" still works per
        // piece on it.
        StoppedScreen(check, say);

        // A history row that stopped part way: opening it is the stopped
        // screen of the run, with the row's own reason and numbers — no redo,
        // no again, nothing to send.
        PartialHistoryRow(check, say);
    }

    // "意味が変わった，かたまりごとに": with the list, a result written
    // in pieces asks which one, and a piece that was corrected asks before it
    // is sent; a result written whole stays exactly as it has been.
    static void RedoByPart(Action<bool, string> check, Action<string> say)
    {
        // Every answer here parses and is treated as a final poll result.
        static JobResult Done(string json) => JobResult.From(JsonNode.Parse(json)!);

        say("--- 意味が変わった, piece by piece: the model ---");
        var raw = new Dictionary<string, string>
        {
            // What the screen wording check requires of every screen: these
            // must be words the two rows already say, never key names or English words.
            ["redo_left_pattern"] = "{n} redos left",        // "あと N 回"
            ["status_error_redo_limit_item"] = "no redo left",
            ["status_error_redo_limit_month"] = "no redo left this month",
            ["redo_part_title"] = "Which part?",             // 「どの部分ですか」
            ["redo_part_row_pattern"] = "{i}. {head}",       // "part N, what it begins with"
            ["redo_part_left_pattern"] = "{n} left",         // "あと N"
            // What a correction taking part of a result back costs: the
            // question built from the server's numbers — they run from one, as
            // the rows do.
            ["redo_revert_part_pattern"] = "part {i} was corrected",  // 「第 i 改は変更されています」
            ["redo_revert_run_pattern"] = "part {i} goes back with {from} to {to}",
            ["redo_revert_whole_body"] = "the correction goes",       // 「そのため…戻りを伴います」
        };
        var strings = Strings.FromRaw(raw, "test", "ja", raw.Keys.ToList());
        var m = new AppModel(Path.Combine(Path.GetTempPath(), "zalvaren-redo-parts-" + Environment.ProcessId + ".json"))
        {
            Sleep = new SleepGuard(static _ => { }),     // 🔐 no real powercfg
        };
        m.UseStringsForSelftest(strings);
        m.UseBackendForSelftest(new Backend("http://127.0.0.1:1"));   // 🔐 nothing goes to the network

        try
        {
            // A result written whole: nothing asked, nothing sent with a 改
            // (exactly as it has been).
            m.BeginRunForSelftest();
            m.SetJobIdForSelftest("j1");
            m.ApplyPolledForSelftest(Done(
                "{\"state\":\"done\",\"output\":\"abc\",\"redo\":{\"root\":\"j1\",\"left\":2}}"));
            // With no "parts" in the redo block, the list is never built, so no picker appears.
            check(m.CanRedo && !m.RedoPick.HasValue, "redo parts model: a result written whole asks nothing");
            check(m.RedoSend() is { Id: "j1", Part: null },
                "redo parts model: it sends the id alone");
            // A result written whole ignores the part argument and sends the id alone.
            check(m.RedoSend(part: 2) is { Id: "j1", Part: null },
                "redo parts model: a part is not sent to a result that has none");
            check(m.RedoLeftLine == "2 redos left", "redo parts model: it keeps its line 「あと N 回」: " + m.RedoLeftLine);

            // A result in pieces: the list comes, and with it the question.
            m.BeginRunForSelftest();
            m.SetJobIdForSelftest("j2");
            m.ApplyPolledForSelftest(Done(
                "{\"state\":\"done\",\"output\":\"abc\",\"parts\":3,\"redo\":{\"root\":\"j2\",\"left\":2,\"parts\":"
                + "[{\"i\":1,\"left\":0,\"head\":\"first\\nline\"},{\"i\":2,\"left\":2,\"head\":\"second\"},{\"i\":3,\"left\":1,\"head\":\"third\"}]}}"));
            check(m.CanRedo && m.RedoPick is { } p && p.Id == "j2" && p.Parts.Count == 3,
                "redo parts model: a result in pieces asks which one");
            // Once a list is shown, the per-result count line is blank, because each row carries
            // its own count.
            check(m.RedoLeftLine == "", "redo parts model: and the line 「あと N 回」 is not there: " + m.RedoLeftLine);
            // A list is on screen, so a send with no piece chosen is refused rather than sent as
            // the whole result.
            check(!m.RedoSend(null, "j2").HasValue, "redo parts model: no piece chosen sends nothing");
            // Piece 1 has left 0 in the list above, so it cannot be sent.
            check(!m.RedoSend(part: 1, "j2").HasValue, "redo parts model: a piece with none left sends nothing");
            check(!m.RedoSend(part: 9, "j2").HasValue, "redo parts model: a piece that is not there sends nothing");
            check(m.RedoSend(part: 2, "j2") is { } r2 && r2.Id == "j2" && r2.Part == 2,
                "redo parts model: the chosen piece goes with the id");
            // With no id, the press is not checked against the list's result; only the part and
            // its count matter.
            check(m.RedoSend(part: 3) is { Id: "j2", Part: 3 }, "redo parts model: a press needs no id to check against");
            check(!m.RedoSend(part: 2, "j1").HasValue, "redo parts model: a list shown for another result sends nothing");
            // A newline in the head becomes a space, so "first\nline" shows as the one-line row
            // "1. first line".
            check(m.RedoPartRowText(m.RedoParts![0]) == "1. first line" && m.RedoPartLeftText(m.RedoParts[1]) == "2 left" && m.RedoPartLeftText(m.RedoParts[0]) == "0 left",
                "redo parts model: a row is its place and the start of its input (one line), and its count is on the right");
            check(m.RedoPickStillValid("j2") && !m.RedoPickStillValid("j1"), "redo parts model: the list belongs to its result");

            // A new run writes a new result: the last one's list is nothing.
            m.BeginRunForSelftest();
            // BeginRun drops the list, so even a press naming its old id is refused.
            check(!m.RedoPickStillValid("j2") && m.RedoPick is null && !m.RedoSend(part: 2, "j2").HasValue,
                "redo parts model: a new run takes the list's result away: nothing is sent for it");

            // And a sign-out or another account takes the list away at once.
            m.ApplyPolledForSelftest(Done(
                "{\"state\":\"done\",\"output\":\"abc\",\"redo\":{\"root\":\"j2\",\"left\":1,\"parts\":[{\"i\":1,\"left\":1,\"head\":\"a\"}]}}"));
            m.SetJobIdForSelftest("j2");
            check(m.RedoPickStillValid("j2"), "redo parts model: (before the sign-out) the list is valid");
            m.ForgetWritingPanesForSelftest();
            check(!m.RedoPickStillValid("j2") && m.RedoParts is null && !m.RedoSend(part: 1, "j2").HasValue,
                "redo parts model: a sign-out or another account puts the list away, and nothing is sent");

            // Every piece used: the pressing is off and says so — sending one
            // anyway would get the same refusal.
            m.BeginRunForSelftest();
            m.SetJobIdForSelftest("j3");
            m.ApplyPolledForSelftest(Done(
                "{\"state\":\"done\",\"output\":\"abc\",\"redo\":{\"root\":\"j3\",\"left\":0,\"parts\":"
                + "[{\"i\":1,\"left\":0,\"head\":\"a\"},{\"i\":2,\"left\":0,\"head\":\"b\"}]}}"));
            // All pieces are at 0, so the button is still offered but disabled. Its line is the
            // per-item refusal, not a count.
            check(!m.CanRedo && m.RedoPick is null && m.RedoOffered && m.RedoLeftLine == "no redo left",
                "redo parts model: every piece used is the button off with the refusal's words: " + m.RedoLeftLine);
            check(!m.RedoSend(part: 1, "j3").HasValue, "redo parts model: and nothing is sent");

            // The month used up (it comes with the list too): said so, nothing
            // sent.
            m.BeginRunForSelftest();
            m.SetJobIdForSelftest("j4");
            // The month block 5 of 5 counts as used up even though the result still has 2 redos
            // left, so the month's wording wins.
            m.ApplyPolledForSelftest(Done(
                "{\"state\":\"done\",\"output\":\"abc\",\"redo\":{\"root\":\"j4\",\"left\":2,\"month\":{\"used_month\":5,\"limit_month\":5},\"parts\":"
                + "[{\"i\":1,\"left\":2,\"head\":\"a\"}]}}"));
            check(!m.CanRedo && m.RedoPick is null && m.RedoLeftLine == "no redo left this month",
                "redo parts model: the month used up is the button off with the month's words: " + m.RedoLeftLine);

            // A history row written in pieces comes back with its list.
            m.RestoreForSelftest(new HistoryItem
            {
                Input = "in", Output = "out", JobId = "j9", RedoLeft = 1,
                RedoParts = new[] { new RedoPart(1, 1, "in"), new RedoPart(2, 0, "x") },
            });
            check(m.CanRedo && m.RedoPick is { } p9 && p9.Id == "j9" && p9.Parts.Count == 2 && m.RedoLeftLine == "",
                "redo parts model: a row written in pieces comes back with its list");
            check(m.RedoSend(part: 1, "j9") is { Id: "j9", Part: 1 } && !m.RedoSend(part: 2, "j9").HasValue,
                "redo parts model: and a piece goes with the row's id");

            // And the next row — not written in pieces — has none of the last one's.
            m.RestoreForSelftest(new HistoryItem { Input = "in", Output = "out", JobId = "j8", RedoLeft = 1 });
            // Restoring a row without parts must clear the earlier row's list, or a press would
            // carry that row's pieces.
            check(m.RedoParts is null && m.RedoPick is null && m.RedoSend(null, "j8") is { Id: "j8", Part: null },
                "redo parts model: the next row, written whole, has no list of the last one's");

            // And the list goes with the rest when the person signs out.
            m.RestoreForSelftest(new HistoryItem { Input = "in", Output = "out", JobId = "j9", RedoLeft = 1, RedoParts = new[] { new RedoPart(1, 1, "in") } });
            m.ForgetWritingPanesForSelftest();
            check(m.RedoPick is null && m.RedoParts is null && !m.RedoPickStillValid("j9"),
                "redo parts model: the list of a row on screen goes with a sign-out");

            var asked = new List<RevertAsk>();
            m.RevertAsked += asked.Add;

            // 意味が変わった, vol. 2: a piece that was corrected asks
            // first, naming what goes back with it — and the list marks it.
            m.BeginRunForSelftest();
            m.SetJobIdForSelftest("j5");
            m.ApplyPolledForSelftest(Done(
                "{\"state\":\"done\",\"output\":\"abc\",\"parts\":4,\"redo\":{\"root\":\"j5\",\"left\":2,\"parts\":"
                + "[{\"i\":1,\"left\":1,\"head\":\"a\"},{\"i\":2,\"left\":1,\"head\":\"b\",\"edited\":true,\"reverts\":[2,3]},"
                + "{\"i\":3,\"left\":1,\"head\":\"c\",\"edited\":true,\"reverts\":[2,3]},{\"i\":4,\"left\":0,\"head\":\"d\",\"edited\":true}]}}"));
            check(m.RedoPick is { } pe && pe.Id == "j5" && m.RedoParts![1].Edited && m.RedoLeftLine == "",
                "redo edited model: a corrected result in pieces still lists them");
            check(!m.RedoSend(part: 2, "j5").HasValue && !m.RedoSend(part: 3, "j5").HasValue,
                "redo edited model: a corrected piece sends nothing before the person says yes");
            check(m.RedoSend(part: 2, "j5", revert: true) is { Id: "j5", Part: 2, Revert: true }
                && m.RedoSend(part: 3, "j5", revert: true) is { Part: 3, Revert: true },
                "redo edited model: with the yes it goes with revert: true");
            check(m.RedoSend(part: 1, "j5") is { Id: "j5", Part: 1, Revert: false } && m.RedoSend(part: 1, "j5", revert: true) is { Part: 1, Revert: false },
                "redo edited model: a piece that was not corrected goes at once, and carries no revert even if asked to");
            // Even with the yes, a piece at 0 left sends nothing. The count is checked as well as
            // the correction mark.
            check(!m.RedoSend(part: 4, "j5", revert: true).HasValue, "redo edited model: a corrected piece with no redo left cannot be sent either");

            // The question's words are the server's own; without a piece it is
            // about the result, and a list kept for another result is nothing
            // to ask about.
            check(m.RevertBodyText(new RevertAsk("j5", 2, new RevertRange(2, 3))) == "part 2 goes back with 2 to 3"
                && m.RevertBodyText(new RevertAsk("j5", 2, new RevertRange(2, 2))) == "part 2 was corrected"
                && m.RevertBodyText(new RevertAsk("j5", 2, null)) == "part 2 was corrected"
                && m.RevertBodyText(new RevertAsk("j5", null, null)) == "the correction goes",
                "redo edited model: the question names the piece, or the run it takes back, or the result");
            check(m.RedoAskStillValid(new RevertAsk("j5", 2, null)) && !m.RedoAskStillValid(new RevertAsk("j1", 2, null)),
                "redo edited model: the question belongs to its result");

            // The yes, through the press: one of it at a time, and nothing is
            // re-pressed for a press that already went with it.
            var pressed = m.BeginRedoForSelftest(part: 2, id: "j5", revert: true);
            check(pressed is not null && m.Working && !m.RedoSend(part: 2, "j5", revert: true).HasValue && !m.RedoSend(part: 1, "j5").HasValue,
                "redo edited model: the yes sends once; a second press while it is out sends nothing");
            // This press already carried revert: true, so a 409 that names a revert is handled as
            // a plain error. The press returns false and raises no second question.
            check(!pressed!(Backend.ErrorFor(409, JsonNode.Parse("{\"error\":\"redo_reverts_edit\",\"reverts\":[2,3]}") as JsonObject)!)
                && asked.Count == 0,
                "redo edited model: a 409 to a press that already said yes is not asked again (the error it is)");

            // The whole result, once it is corrected too — the answer 409 says
            // "redo_reverts_edit" for a result written whole as well, and older
            // servers say nothing at all.
            m.BeginRunForSelftest();
            m.SetJobIdForSelftest("j6");
            m.ApplyPolledForSelftest(Done(
                "{\"state\":\"done\",\"output\":\"abc\",\"redo\":{\"root\":\"j6\",\"left\":2,\"edited\":true}}"));
            check(m.CanRedo && m.RedoPick is null && m.RedoWholeToConfirm == "j6" && m.RedoEdited,
                "redo edited model: a corrected result written whole asks before it sends");
            check(!m.RedoSend(null, "j6").HasValue && m.RedoSend(null, "j6", revert: true) is { Id: "j6", Part: null, Revert: true },
                "redo edited model: it sends nothing without the yes, and revert: true with it");
            m.BeginRunForSelftest();
            m.SetJobIdForSelftest("j7");
            m.ApplyPolledForSelftest(Done("{\"state\":\"done\",\"output\":\"abc\",\"redo\":{\"root\":\"j7\",\"left\":2}}"));
            check(m.RedoWholeToConfirm is null
                && m.RedoSend(null, "j7") is { Id: "j7", Part: null, Revert: false } && m.RedoSend(null, "j7", revert: true) is { Revert: false },
                "redo edited model: one that was not corrected goes at once, as it always did");
            m.ForgetWritingPanesForSelftest();
            check(m.RedoWholeToConfirm is null && !m.RedoEdited, "redo edited model: a sign-out forgets the mark");

            // A 409 that comes back (what an older server does too): the result
            // finishes on screen exactly as it had, the asking is shown, and the
            // error is told to no one.
            m.BeginRunForSelftest();
            m.SetJobIdForSelftest("j8");
            m.ApplyPolledForSelftest(Done("{\"state\":\"done\",\"output\":\"abc\",\"redo\":{\"root\":\"j8\",\"left\":2}}"));
            var revertPress = m.BeginRedoForSelftest(id: "j8")!;
            // The press has already cleared the screen (Busy, no job id). The 409 below must
            // restore the finished result rather than leave this busy state behind.
            check(revertPress is not null && m.Result == AppModel.ResultKind.Busy && m.JobId is null, "redo edited model: (before the 409) the press cleared the screen for its run");
            // True here means the 409 was turned into the question: one RevertAsked event with no
            // piece and no run, because the result was written whole.
            check(revertPress(Backend.ErrorFor(409, JsonNode.Parse("{\"error\":\"redo_reverts_edit\"}") as JsonObject)!) && asked.Count == 1
                && asked[0] is { Id: "j8", Part: null, Run: null },
                "redo edited model: a 409 for a result written whole asks about the whole result");
            // After the 409 the result is back as it was and is now marked corrected. The next
            // press on this result therefore waits for the yes, because RedoWholeToConfirm is set.
            check(m is not null && m.Result == AppModel.ResultKind.Done && !m.ResultIsError && !m.Working && m.JobId == "j8"
                && m.Partial == "abc" && m.RedoEdited && m.CanRedo && m.RedoWholeToConfirm == "j8",
                "redo edited model: and the result is back as it was, shown as corrected, with no error");
            asked.Clear();

            // A 409 for a piece, with the run in the server's words.
            m.BeginRunForSelftest();
            m.SetJobIdForSelftest("j9b");
            m.ApplyPolledForSelftest(Done(
                "{\"state\":\"done\",\"output\":\"abc\",\"parts\":3,\"redo\":{\"root\":\"j9b\",\"left\":1,\"parts\":"
                + "[{\"i\":1,\"left\":1,\"head\":\"a\"},{\"i\":2,\"left\":1,\"head\":\"b\"},{\"i\":3,\"left\":1,\"head\":\"c\"}]}}"));
            var piecePress = m.BeginRedoForSelftest(part: 2, id: "j9b")!;
            check(piecePress is not null
                && piecePress(Backend.ErrorFor(409, JsonNode.Parse("{\"error\":\"redo_reverts_edit\",\"reverts\":[2,3]}") as JsonObject)!) && asked.Count == 1
                && asked[0] is { Id: "j9b", Part: 2 } ask && ask.Run is RevertRange run && run.From == 2 && run.To == 3,
                "redo edited model: a 409 for a piece asks about the run the server named");
            // The 409 leaves its mark on the list: piece 2 carries the server's run (2 to 3) and
            // asks next time, while piece 1 still goes at once.
            check(m.RedoParts![1] is { Edited: true } piece2 && piece2.Reverts is { From: 2, To: 3 } && !m.RedoParts[0].Edited
                && m.RedoSend(part: 2, "j9b") is null && m.RedoSend(part: 2, "j9b", revert: true) is { Part: 2 } and { Revert: true }
                && m.RedoSend(part: 1, "j9b") is { Part: 1 },
                "redo edited model: the piece is marked as corrected now, so it is asked about next time and the others are not");
            asked.Clear();

            // Another refusal is not the question, and a busy screen has
            // nothing to press.
            var refusedPress = m.BeginRedoForSelftest(part: 1, id: "j9b")!;
            // A 429 refusal is not the revert question. The press returns false so the ordinary
            // error path handles it, and no question is raised.
            check(refusedPress is not null && !refusedPress(Backend.ErrorFor(429, JsonNode.Parse("{\"error\":\"status_error_redo_limit_item\"}") as JsonObject)!) && asked.Count == 0,
                "redo edited model: another refusal is not the question");
            // refusedPress is still out, so the screen is busy and a second press gets no delegate at
            // all.
            check(m.BeginRedoForSelftest(part: 1, id: "j9b") is null, "redo edited model: (the screen is busy with the last press: nothing to press)");
            // This finishes the outstanding press with a done answer, so the screen can take a
            // fresh press below.
            m.ApplyPolledForSelftest(Done(
                "{\"state\":\"done\",\"output\":\"abc\",\"redo\":{\"root\":\"j9b\",\"left\":1,\"parts\":"
                + "[{\"i\":1,\"left\":1,\"head\":\"a\"},{\"i\":2,\"left\":1,\"head\":\"b\"}]}}"));
            // The job id is set after the done answer so that the press below refers to the job on
            // screen.
            m.SetJobIdForSelftest("j9b");
            var pressStale = m.BeginRedoForSelftest(part: 1, id: "j9b")!;
            // Another run takes the screen before the stale press answers. Its late 409 must then
            // leave the Busy screen alone and ask nothing.
            m.BeginRunForSelftest();                      // another run takes the screen
            check(pressStale is not null
                && pressStale(Backend.ErrorFor(409, JsonNode.Parse("{\"error\":\"redo_reverts_edit\"}") as JsonObject)!) && asked.Count == 0
                && m.Result == AppModel.ResultKind.Busy,
                "redo edited model: a 409 that comes after another run took the screen changes nothing and asks nothing");
        }
        finally
        {
            m.DisconnectForSelftest();
        }
    }

    // A stopped run: one line says why, the way on is there
    // only where the server says resumable, what was written can be copied,
    // 意味が変わった works per piece, and a purchase or wait stop is asked
    // about again.
    static void StoppedScreen(Action<bool, string> check, Action<string> say)
    {
        static JobResult R(string json) => JobResult.From(JsonNode.Parse(json)!);

        say("--- a stopped run: the reason, asking again, copy and 意味が変わった ---");
        var raw = new Dictionary<string, string>
        {
            ["split_stopped_pattern"] = "{i} of {n} pieces written",
            // What the screen wording check requires of every screen:
            ["split_stop_purchase"] = "buy to go on",
            ["split_stop_wait"] = "wait a little",
            ["split_stop_wait_pattern"] = "about {minutes} min",
            ["split_stop_limit"] = "this month's limit",
            ["split_stop_other"] = "stopped here",
            ["status_error_not_entitled"] = "not entitled",
            ["status_error_redo_limit_item"] = "no redo left",
            ["redo_left_pattern"] = "{n} redos left",
            ["redo_part_title"] = "Which part?",
            ["redo_part_row_pattern"] = "{i}. {head}",
            ["redo_part_left_pattern"] = "{n} left",
        };
        var strings = Strings.FromRaw(raw, "test", "ja", raw.Keys.ToList());
        var m = new AppModel(Path.Combine(Path.GetTempPath(), "zalvaren-stopped-" + Environment.ProcessId + ".json"))
        {
            Sleep = new SleepGuard(static _ => { }),     // 🔐 no real powercfg
        };
        m.UseStringsForSelftest(strings);
        m.UseBackendForSelftest(new Backend("http://127.0.0.1:1"));   // 🔐 nothing goes to the network
        // "say how long, then quiet": the delay is set far off while
        // these tests run, and put back afterwards.
        AppModel.StoppedNowDelayMs = 600000;

        try
        {
            // The purchase stop: the reason, the way on off, the list (意味が
            // 変わった per piece) and the copy on, and the server is asked again.
            m.BeginRunForSelftest();
            m.SetJobIdForSelftest("s1");
            m.ApplyPolledForSelftest(R(StoppedJob("\"stop\":\"purchase\"")));
            check(m.Result == AppModel.ResultKind.Canceled && m.StopReasonLine == "buy to go on" && !m.CanResume,
                "stopped: a purchase stop says why in one line and offers no way on: " + m.StopReasonLine);
            check(m.SplitStoppedLine == "2 of 5 pieces written" && m.StoppedErrorLine == "not entitled"
                && m.StoppedRefusalKey == "status_error_not_entitled",
                "stopped: the error text and the count stay as they were");
            check(m.CanCopy && m.OnStoppedScreen && m.LastCompletedOutput is null,
                "stopped: what was written can be copied, and is not for Alt+V");
            check(m.CanRedo && m.RedoOffered && m.RedoPick is { } rp1 && rp1.Id == "s1" && rp1.Parts.Count == 2,
                "stopped: the pieces written are listed for 意味が変わった, as at the finish");
            check(m.RedoSend(null, "s1") is null
                && m.RedoSend(part: 2, "s1") is { Id: "s1", Part: 2, Revert: false },
                "stopped: a piece is chosen and sent with no question about a correction");
            check(m.StoppedRefetchPending,
                "stopped: a purchase stop is asked about again");

            // Every stop, and what it says; an unknown stop reads as the plain one.
            foreach (var (stop, label) in new[]
            {
                ("wait", "wait a little"), ("limit", "this month's limit"),
                ("stop", "stopped here"), ("brand-new", "stopped here"),
            })
            {
                m.BeginRunForSelftest();
                m.SetJobIdForSelftest("s1");
                m.ApplyPolledForSelftest(R(StoppedJob("\"stop\":\"" + stop + "\"")));
                check(m.StopReasonLine == label && !m.CanResume && m.CanCopy, "stopped: the stop 「" + stop + "」 says: " + m.StopReasonLine);
                // Inside this loop only "wait" is re-asked. "purchase", the other re-asked stop,
                // was checked above.
                check(m.StoppedRefetchPending == (stop == "wait"),
                    "stopped: only purchase and wait are asked about again (" + stop + ")");
            }

            // A stop together with resumable: the button is there and the line
            // is not.
            m.BeginRunForSelftest();
            m.SetJobIdForSelftest("s1");
            m.ApplyPolledForSelftest(R(StoppedJob("\"resumable\":true")));
            check(m.CanResume && m.StopReasonLine.Length == 0 && !m.StoppedRefetchPending,
                "stopped: a resumable run shows the button and no line, and is not asked about again");
            m.BeginRunForSelftest();
            m.SetJobIdForSelftest("s1");
            m.ApplyPolledForSelftest(R(StoppedJob("\"resumable\":true,\"stop\":\"purchase\"")));
            // When both are present, resumable wins: the button shows and the stop reason line
            // stays empty.
            check(m.CanResume && m.StopReasonLine.Length == 0,
                "stopped: (resumable replaces a stop in the answer: read as resumable)");

            // Asking again: only about the job on this screen; and the two
            // answers it means (a stop, or the way on) are set on the screen.
            m.BeginRunForSelftest();
            m.SetJobIdForSelftest("s1");
            m.ApplyPolledForSelftest(R(StoppedJob("\"stop\":\"wait\"")));
            // ApplyStoppedAgain matches the answer to the job on screen. A mismatched id returns
            // false and nothing changes, even for a resumable answer.
            check(!m.ApplyStoppedAgain("other", R(StoppedJob("\"resumable\":true"))) && !m.CanResume,
                "stopped again: an answer about another job changes nothing");
            // A non-stop answer returns false and leaves the stop line, because settling a
            // finished job is the poll's work, not the refetch's.
            check(!m.ApplyStoppedAgain("s1", R("{\"state\":\"done\",\"output\":\"abc\"}")) && m.StopReasonLine == "wait a little",
                "stopped again: an answer that is not a stop is left to the poll");
            check(m.ApplyStoppedAgain("s1", R(StoppedJob("\"stop\":\"wait\""))) && m.StopReasonLine == "wait a little"
                && m.StoppedRefetchPending && !m.CanResume,
                "stopped again: a stop that stays stays, and the question is asked again");
            check(m.ApplyStoppedAgain("s1", R(StoppedJob("\"resumable\":true"))) && m.CanResume && m.StopReasonLine.Length == 0
                && m.Result == AppModel.ResultKind.Canceled && m.Partial == "ab" && !m.StoppedRefetchPending && m.RedoPick is { Id: "s1" },
                "stopped again: when the stop has passed the button is there, the text and the list stay, and no more questions");
            m.BeginRunForSelftest();
            // A new run clears the job id, so a refetch answer for s1 arriving late is refused and
            // the Busy screen stays.
            check(!m.ApplyStoppedAgain("s1", R(StoppedJob("\"stop\":\"wait\""))) && m.Result == AppModel.ResultKind.Busy,
                "stopped again: a run begun since is not touched by a late answer");

            // Coming to the front of the window asks again about a purchase
            // stop, and not about a limit.
            m.SetJobIdForSelftest("s1");
            m.ApplyPolledForSelftest(R(StoppedJob("\"stop\":\"limit\"")));
            // Activation is given the current UTC time. Whether it asks again depends on the
            // stop's kind, not only on the window coming to the front.
            m.WindowActivated(DateTime.UtcNow);
            check(!m.StoppedRefetchPending, "stopped: coming to the front asks nothing about a limit");
            m.BeginRunForSelftest();
            m.SetJobIdForSelftest("s1");
            m.ApplyPolledForSelftest(R(StoppedJob("\"stop\":\"purchase\"")));
            m.WindowActivated(DateTime.UtcNow);
            check(m.StoppedRefetchPending, "stopped: coming to the front asks about a purchase stop");

            // What a sign-out puts away: the reason, the asking and the buttons.
            m.ForgetWritingPanesForSelftest();
            check(!m.StoppedRefetchPending && m.StopReasonLine.Length == 0 && !m.CanCopy && !m.RedoOffered,
                "stopped: a sign-out forgets the stop, stops asking, and takes the buttons away");

            // The wait minutes: a wait stop that says how long says the
            // minutes, asking again follows the number, an answer without it
            // goes back to the plain line, and the end of the wait is the button.
            m.BeginRunForSelftest();
            m.SetJobIdForSelftest("s1");
            m.ApplyPolledForSelftest(R(StoppedJob("\"stop\":\"wait\",\"wait_min\":3")));
            check(m.StopReasonLine == "about 3 min" && !m.CanResume && m.StoppedRefetchPending,
                "wait_min: a wait that says how long says the minutes: " + m.StopReasonLine);
            check(m.ApplyStoppedAgain("s1", R(StoppedJob("\"stop\":\"wait\",\"wait_min\":2")))
                && m.StopReasonLine == "about 2 min",
                "wait_min: asking again, the line follows the number down: " + m.StopReasonLine);
            check(m.ApplyStoppedAgain("s1", R(StoppedJob("\"stop\":\"wait\",\"wait_min\":1")))
                && m.StopReasonLine == "about 1 min",
                "wait_min: down to one minute");
            check(m.ApplyStoppedAgain("s1", R(StoppedJob("\"stop\":\"wait\"")))
                && m.StopReasonLine == "wait a little" && m.StoppedRefetchPending,
                "wait_min: an answer without it goes back to the line without a number, and goes on asking");
            check(m.ApplyStoppedAgain("s1", R(StoppedJob("\"stop\":\"wait\",\"wait_min\":2")))
                && m.StopReasonLine == "about 2 min",
                "wait_min: and a number that comes back is said again");
            check(m.ApplyStoppedAgain("s1", R(StoppedJob("\"resumable\":true,\"wait_min\":1")))
                && m.CanResume && m.StopReasonLine.Length == 0 && !m.StoppedRefetchPending,
                "wait_min: when the wait is over the line is gone and the button is there, whatever number came with it");
            // Not a count of minutes: zero, negative, not a whole number.
            foreach (var bad in new[] { "0", "-3", "\"soon\"", "2.5", "null", "true" })
            {
                m.BeginRunForSelftest();
                m.SetJobIdForSelftest("s1");
                m.ApplyPolledForSelftest(R(StoppedJob("\"stop\":\"wait\",\"wait_min\":" + bad)));
                check(m.StopReasonLine == "wait a little" && !m.CanResume,
                    "wait_min: " + bad + " is no number, the line is the one without it: " + m.StopReasonLine);
            }
            // Others do not use the number.
            m.BeginRunForSelftest();
            m.SetJobIdForSelftest("s1");
            m.ApplyPolledForSelftest(R(StoppedJob("\"stop\":\"purchase\",\"wait_min\":5")));
            check(m.StopReasonLine == "buy to go on", "wait_min: only a wait uses the number");
            // A refused redo puts the number back, and a new run forgets it.
            m.BeginRunForSelftest();
            m.SetJobIdForSelftest("s1");
            m.ApplyPolledForSelftest(R(StoppedJob("\"stop\":\"wait\",\"wait_min\":4")));
            // The delegate is the press's failure path, called with the refusal key and status
            // 429, as the server's refusal would be.
            m.BeginRedoStoppedForSelftest(part: 1, id: "s1")!("status_error_redo_limit_item", 429);
            check(m.StopReasonLine == "about 4 min" && m.OnStoppedScreen,
                "wait_min: a refused redo puts the number back with the screen");
            m.BeginRunForSelftest();
            check(m.StopReasonLine.Length == 0, "wait_min: a new run forgets it");

            // 意味が変わった on the stopped screen: the press puts the busy line
            // up, and the new job's answer is a stopped screen of its own.
            m.BeginRunForSelftest();
            m.SetJobIdForSelftest("s1");
            m.ApplyPolledForSelftest(R(StoppedJob("\"stop\":\"purchase\"")));
            {
                var stoppedPress = m.BeginRedoStoppedForSelftest(part: 2, id: "s1")!;
                // The press keeps the written text under the busy line but drops the job id. A
                // refetch for s1 therefore has nothing to match and stops.
                check(stoppedPress is not null && m.Result == AppModel.ResultKind.Busy && m.Working && m.Redoing
                    && m.Partial == "ab" && m.JobId is null && !m.StoppedRefetchPending,
                    "stopped redo: the press puts the busy line up over the text, and the old job's questions end");
                m.SetJobIdForSelftest("s2");
                m.ApplyPolledForSelftest(R(StoppedJob("\"resumable\":true", "s2")));
                check(m is not null && m.Result == AppModel.ResultKind.Canceled && !m.Working && m.JobId == "s2"
                    && m.CanResume && m.StopReasonLine.Length == 0 && m.RedoPick is { Id: "s2" },
                    "stopped redo: the new job's stopped result is the stopped screen again, and only it can be resumed");

                // The new list belongs to the new job: the old one sends nothing.
                check(m.RedoSend(part: 1, "s1") is null && m.RedoSend(part: 1, "s2") is { Id: "s2", Part: 1 },
                    "stopped redo: the old job's list sends nothing");

                // A new job that is canceled with a stop of its own: its line
                // and its own counts.
                m.BeginRunForSelftest();
                m.SetJobIdForSelftest("s2");
                m.ApplyPolledForSelftest(R(StoppedJob("\"resumable\":true", "s2")));
                // The delegate is not used. The press only needs to move the screen to busy before
                // job s3's own canceled answer arrives.
                m.BeginRedoStoppedForSelftest(part: 1, id: "s2");
                m.SetJobIdForSelftest("s3");
                m.ApplyPolledForSelftest(R("{\"state\":\"canceled\",\"partial\":\"ab\",\"done_parts\":2,\"parts_total\":5,"
                    + "\"stop\":\"limit\",\"redo\":{\"root\":\"s3\",\"left\":1,\"parts\":[{\"i\":1,\"left\":0,\"head\":\"first\"},{\"i\":2,\"left\":1,\"head\":\"second\"}]}}"));
                check(m.Result == AppModel.ResultKind.Canceled && m.StopReasonLine == "this month's limit" && !m.CanResume && m.StoppedErrorLine.Length == 0
                    && m.RedoSend(part: 1, "s3") is null && m.RedoSend(part: 2, "s3") is { Part: 2 },
                    "stopped redo: a canceled new job with a stop is a stopped screen with its line and its own counts");
                // A refused redo: the stopped screen comes back, with its line
                // and its list.
                m.BeginRunForSelftest();
                m.SetJobIdForSelftest("s1");
                m.ApplyPolledForSelftest(R(StoppedJob("\"stop\":\"purchase\"")));
                m.BeginRedoStoppedForSelftest(part: 2, id: "s1")!("status_error_redo_limit_item", 429);
                check(m is not null && m.Result == AppModel.ResultKind.Canceled && !m.Working && m.JobId == "s1" && m.Partial == "ab"
                    && m.StopReasonLine == "buy to go on" && m.StoppedErrorLine == "no redo left"
                    && m.CanCopy && m.RedoPick is { Id: "s1" } && m.StoppedRefetchPending,
                    "stopped redo: a refusal puts the stopped screen back, with its line and its list");
                // The list is optional: a stopped answer without one has no button.
                m.BeginRunForSelftest();
                m.SetJobIdForSelftest("s1");
                m.ApplyPolledForSelftest(R("{\"state\":\"error\",\"error\":\"status_error_network\",\"partial\":\"ab\",\"done_parts\":2,\"parts_total\":5,\"stop\":\"stop\"}"));
                check(!m.RedoOffered && !m.CanRedo && m.RedoPick is null && m.CanCopy && m.StopReasonLine == "stopped here",
                    "stopped redo: without a list from the server there is no button, and the copy is still there");
                // Nothing left to redo: off, and nothing is sent.
                m.BeginRunForSelftest();
                m.SetJobIdForSelftest("s1");
                m.ApplyPolledForSelftest(R("{\"state\":\"error\",\"error\":\"status_error_network\",\"partial\":\"ab\",\"done_parts\":2,\"parts_total\":5,"
                    + "\"stop\":\"stop\",\"redo\":{\"root\":\"s1\",\"left\":0,\"parts\":[{\"i\":1,\"left\":0,\"head\":\"a\"}]}}"));
                check(m.RedoOffered && !m.CanRedo && m.RedoSend(part: 1, "s1") is null,
                    "stopped redo: nothing left, nothing sent");
                // The month used up: same.
                m.BeginRunForSelftest();
                m.SetJobIdForSelftest("s1");
                m.ApplyPolledForSelftest(R("{\"state\":\"error\",\"error\":\"status_error_network\",\"partial\":\"ab\",\"done_parts\":2,\"parts_total\":5,"
                    + "\"stop\":\"stop\",\"redo\":{\"root\":\"s1\",\"left\":2,\"parts\":[{\"i\":1,\"left\":1,\"head\":\"a\"}],\"month\":{\"used_month\":5,\"limit_month\":5}}}"));
                check(!m.CanRedo && m.RedoSend(part: 1, "s1") is null,
                    "stopped redo: a month used up sends nothing");

                // A run that stops with nothing written: still the error
                // screen, no line and no button.
                m.BeginRunForSelftest();
                m.ApplyPolledForSelftest(R("{\"state\":\"error\",\"error\":\"status_error_network\",\"partial\":\"\",\"stop\":\"purchase\"}"));
                check(m is not null && m.Result == AppModel.ResultKind.Done && m.ResultIsError && m.StopReasonLine.Length == 0
                    && !m.CanCopy && !m.OnStoppedScreen && !m.StoppedRefetchPending,
                    "stopped: with no piece written the screen is the error it always was, with no line and no button");
            }
        }
        finally
        {
            // Put back before disconnecting, so the static delay does not carry over to whatever
            // runs after this test.
            AppModel.StoppedNowDelayMs = 0;
            m.DisconnectForSelftest();
        }
    }

    // The answer the stopping tests start from: five pieces asked for, two of
    // them written, and the list for 意味が変わった; `extra` adds the stop or
    // the way on.
    private static string StoppedJob(string extra, string id = "s1")
        => "{\"state\":\"error\",\"error\":\"status_error_not_entitled\",\"partial\":\"ab\",\"done_parts\":2,\"parts_total\":5,"
         + extra + ",\"redo\":{\"root\":\"" + id + "\",\"left\":2,\"parts\":"
         + "[{\"i\":1,\"left\":1,\"head\":\"first\"},{\"i\":2,\"left\":1,\"head\":\"second\"}]}}";

    // A row that stopped part way is not a result: its mark, pieces,
    // reason and kind of stop are read, and opening it is the stopped screen
    // of a run — with nothing to send, nothing to run again, and no redo.
    static void PartialHistoryRow(Action<bool, string> check, Action<string> say)
    {
        // The null-forgiving operators assume every JSON literal here parses and yields a row.
        static HistoryItem H(string json) => HistoryItem.From(JsonNode.Parse(json)!)!;

        say("--- a history row that stopped part way ---");
        var raw = new Dictionary<string, string>
        {
            ["split_stopped_pattern"] = "{i} of {n} pieces written",
            // What the screen wording check requires of every screen:
            ["history_partial_tag"] = "part way",
            ["history_partial_note"] = "stopped before the end",
            ["history_restore_hint"] = "open",
            ["status_error_trial_exhausted"] = "the trial is used up",
            ["canceled_note"] = "canceled",
        };
        var strings = Strings.FromRaw(raw, "test", "ja", raw.Keys.ToList());
        var m = new AppModel(Path.Combine(Path.GetTempPath(), "zalvaren-partial-row-" + Environment.ProcessId + ".json"))
        {
            Sleep = new SleepGuard(static _ => { }),     // 🔐 no real powercfg
        };
        m.UseStringsForSelftest(strings);
        m.UseBackendForSelftest(new Backend("http://127.0.0.1:1"));   // 🔐 nothing goes to the network

        try
        {
            // "at" is a numeric timestamp. The row carries an error key and a stop kind, which the
            // stopped screen shows as its reason.
            var row = H("{\"at\":1790000000.0,\"id\":\"p1\",\"input\":\"the draft\",\"output\":\"ab\",\"partial\":true,"
                + "\"done_parts\":2,\"parts_total\":3,\"error\":\"status_error_trial_exhausted\",\"stop\":\"purchase\",\"lang\":\"ja\"}");
            check(row is { Partial: true, DoneParts: 2, PartsTotal: 3, ErrorKey: "status_error_trial_exhausted", Stop: "purchase",
                    Output: "ab", Input: "the draft", OpensAsStopped: true },
                "partial row: the mark, the pieces, the reason and the kind of stop are read");
            check(row is { RedoLeft: null, RedoParts: null },
                "partial row: it carries no redo view");

            var done = H("{\"at\":1790000000.0,\"id\":\"w1\",\"input\":\"x\",\"output\":\"abc\",\"warns\":[],\"regen\":0}");
            check(done is { Partial: false, DoneParts: null, PartsTotal: null, ErrorKey: null, Stop: null, OpensAsStopped: false },
                "partial row: a finished row reads as it always did");
            // OpensAsStopped needs the partial mark, both counts, and at least one piece written.
            // Without any of these the row is treated as finished.
            check(!H("{\"at\":1,\"input\":\"x\",\"output\":\"ab\",\"partial\":true}").OpensAsStopped         // missing count
                && !H("{\"at\":1,\"input\":\"x\",\"output\":\"ab\",\"partial\":true,\"done_parts\":0,\"parts_total\":3}").OpensAsStopped  // nothing written
                && !H("{\"at\":1,\"input\":\"x\",\"output\":\"ab\",\"partial\":false,\"done_parts\":2,\"parts_total\":3}").OpensAsStopped,  // finished row
                "partial row: a mark with no piece written, or a count without the mark, is a finished row");
            check(H("{\"at\":1,\"input\":\"x\",\"output\":\"ab\",\"partial\":true,\"done_parts\":1,\"parts_total\":2}") is { ErrorKey: null, Stop: null, OpensAsStopped: true },
                "partial row: a canceled one has no reason and no stop");

            // The list's row: the mark is in front of the draft.
            var entry = new HistoryRow(row!, "open", "part way");
            // TagPrefix is the mark plus something after it, which is why it is strictly longer
            // than Tag and starts with it.
            check(entry.Tag == "part way" && entry.TagPrefix.StartsWith("part way") && entry.TagPrefix.Length > entry.Tag.Length
                && entry.Preview == "the draft",
                "partial row: the list's row carries the mark in front of the draft");
            var entryDone = new HistoryRow(done!, "open", "");
            check(entryDone.Tag == "" && entryDone.TagPrefix == "", "partial row: a finished row carries none");

            // Opening it: the stopped screen of the run — dimmed by AppModel.IsPartialRowScreen,
            // the copy and nothing else.
            m.RestoreForSelftest(row!);
            check(m is not null && m.Result == AppModel.ResultKind.Canceled && !m.Working && m.JobId is null
                && m.Partial == "ab" && m.Input == "the draft" && m.IsPartialRowScreen,
                "partial row: it opens as the stopped screen (dimmed) with what was written and the draft it came from");
            check(m.SplitStoppedLine == "2 of 3 pieces written" && m.PartialRowNote == "stopped before the end"
                && m.StoppedErrorLine == "the trial is used up",
                "partial row: it says how many pieces, what it is and why: " + m.SplitStoppedLine + " / " + m.PartialRowNote + " / " + m.StoppedErrorLine);
            check(m.CanCopy && !m.CanResume && !m.CanRedo && !m.RedoOffered && m.RedoPick is null && !m.CanEdit && !m.CanAgain
                && m.StopReasonLine.Length == 0,
                "partial row: only the copy — no way on, no redo, no correction, no again, no stop line");
            check(m.StoppedRefusalKey is null && !m.StoppedRefetchPending,
                "partial row: no guide button, and the server is not asked again");
            check(m.RedoSend(part: 1) is null, "partial row: nothing can be sent for it");

            // A row the person canceled opens the same way, with the count and
            // no reason; a finished row opens as the finished screen, with none
            // of the stopped one's lines.
            m.RestoreForSelftest(H("{\"at\":1,\"id\":\"p2\",\"input\":\"d2\",\"output\":\"a\",\"partial\":true,"
                + "\"done_parts\":1,\"parts_total\":4}")!);
            check(m.IsPartialRowScreen && m.StoppedErrorLine.Length == 0 && m.SplitStoppedLine == "1 of 4 pieces written" && m.CanCopy,
                "partial row: a canceled one says the count and the note, with no reason");
            m.RestoreForSelftest(done!);
            check(m is not null && m.Result == AppModel.ResultKind.Done && !m.ResultIsError && m.Partial == "abc"
                && !m.IsPartialRowScreen && m.PartialRowNote.Length == 0 && m.SplitStoppedLine.Length == 0 && m.CanCopy && !m.CanEdit,
                "partial row: a finished row opens as the finished screen, with none of the stopped one's lines");

            // A new run and a sign-out forget it, like the other lines.
            m.RestoreForSelftest(row!);
            m.BeginRunForSelftest();
            check(!m.IsPartialRowScreen && m.PartialRowNote.Length == 0 && m.SplitStoppedLine.Length == 0,
                "partial row: a new run forgets it");
            m.RestoreForSelftest(row!);
            m.ForgetWritingPanesForSelftest();
            check(!m.IsPartialRowScreen && m.Partial.Length == 0, "partial row: a sign-out takes it off the screen");
        }
        finally
        {
            m.DisconnectForSelftest();
        }
    }
}
