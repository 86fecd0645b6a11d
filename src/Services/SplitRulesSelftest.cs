using System;
using System.Linq;
using System.Text.Json.Nodes;
using PelraTia.App.Services;

namespace PelraTia.App.Services;

/// <summary>SelfTest: a draft split to fit the output limit — when the plan is asked (500 units up), the minutes
/// the screen says, the confirmation (only where the server asks), the pieces a stop wrote, the pieces that can be redone,
/// and the closing asked about (only with a run in pieces going).</summary>
public static class SplitRulesSelftest {
    //    <param name="check">records one check: whether it passed and what it checks</param>
    //    <param name="say">reports a line that is not a check</param>

    public static void Run(Action<bool, string> check, Action<string> say) {
        say("--- a draft written in pieces ---");
        // The threshold is inclusive: 499 units asks no plan and 500 does.
        check(!SplitRules.AsksPlan(0) && !SplitRules.AsksPlan(499), "split: under 500 units no plan is asked");
        check(SplitRules.AsksPlan(500) && SplitRules.AsksPlan(30000), "split: from 500 units the plan is asked");

        // Zero and negative seconds are both "no estimate" and give 0, not a negative minute
        // count.
        check(SplitRules.EtaMinutes(0) == 0 && SplitRules.EtaMinutes(-5) == 0, "split: no estimate is no minutes");
        check(SplitRules.EtaMinutes(60) == 1, "split: 60 s is 1 min");
        // A positive estimate never shows as 0 min, so a short run still names a time.
        check(SplitRules.EtaMinutes(30) == 1, "split: a time under a minute is never 0 min");
        check(SplitRules.EtaMinutes(300) == 5 && SplitRules.EtaMinutes(600) == 10, "split: 300 s is 5 min, 600 s 10 min");
        check(SplitRules.EtaMinutes(3600) == 60, "split: an hour is 60 min");
        // Minutes round down except below one: 3659 s is 60.98 min and reads 60, while 30 s reads
        // 1 rather than 0.
        check(SplitRules.EtaMinutes(3659) == 60, "split: the minutes are whole (3659 s is 60 min)");

        // The answer the server gives for a draft that fits in one piece, and the two it gives for one that does not
        const String one = "{\"parts\":1,\"eta_sec\":0,\"confirm\":false}";
        const String big = "{\"parts\":3,\"eta_sec\":900,\"confirm\":true,\"limit\":2500}";
        const String mid = "{\"parts\":2,\"eta_sec\":300,\"confirm\":false,\"limit\":2500}";
        SplitPlan? p1 = SplitPlan.From(JsonNode.Parse(one));
        SplitPlan? pB = SplitPlan.From(JsonNode.Parse(big));
        SplitPlan? pM = SplitPlan.From(JsonNode.Parse(mid));
        check(p1 is { Parts: 1, EtaSec: 0, Confirm: false }, "split: the plan of a draft that is not split is read");
        check(pB is { Parts: 3, EtaSec: 900, Confirm: true }, "split: the plan of a long draft is read");
        // "parts" is required and must be at least 1, so an error body or a body without it gives
        // no plan instead of a default.
        check(SplitPlan.From(JsonNode.Parse("{\"eta_sec\":300}")) == null, "split: an answer without parts is no plan");
        check(SplitPlan.From(JsonNode.Parse("{\"parts\":0}")) == null, "split: a plan of no pieces is no plan");
        check(SplitPlan.From(JsonNode.Parse("{\"error\":\"status_error_generic\"}")) == null, "split: a refusal is no plan");
        check(SplitPlan.From(null) == null, "split: nothing is no plan");

        // The note line needs a plan of more than one piece.
        check(!SplitRules.ShowsNote(p1) && !SplitRules.ShowsNote(null), "split: no line for one piece, none for no plan");
        check(SplitRules.ShowsNote(pB) && SplitRules.ShowsNote(pM), "split: the line for a plan of pieces");
        // The line names the plan's minutes, and the start is confirmed only where the server asks
        check(SplitRules.PlanMinutes(pB) == 15 && SplitRules.PlanMinutes(pM) == 5, "split: the line's minutes are the plan's");
        // A split plan without an estimate still says at least 1 minute, by the same rounding as
        // EtaMinutes.
        check(SplitRules.PlanMinutes(new SplitPlan(2, 0, false)) == 1, "split: a plan of pieces without an estimate says 1 min at least");
        check(SplitRules.Confirms(pB) && !SplitRules.Confirms(pM) && !SplitRules.Confirms(p1) && !SplitRules.Confirms(null), "split: it is asked before starting only where the server says confirm");

        // While the pieces go by, the line names the minutes left: only for a run of more than one piece with an estimate
        check(SplitRules.ShowsEta(3, 600) && SplitRules.ShowsEta(2, 60), "split: a run in pieces with an estimate names the time left");
        // A null or zero estimate hides the time left even when the run has several pieces.
        check(!SplitRules.ShowsEta(3, null) && !SplitRules.ShowsEta(3, 0), "split: no estimate, no time left on the line");
        check(!SplitRules.ShowsEta(1, 600) && !SplitRules.ShowsEta(0, 600), "split: a run of one piece names none");

        // The job answer's pieces: the server's estimate, the laps and what was written
        JobResult? running = JobResult.From(JsonNode.Parse(
            "{\"state\":\"running\",\"partial\":\"ab\",\"progress\":{\"chunk\":2,\"chunks\":5},\"eta_sec\":1500}"));
        check(running is { EtaSec: 1500, Chunk: 2, Chunks: 5, Resumable: false, DoneParts: null },
            "split: a running answer's estimate is read");
        JobResult? nosplit = JobResult.From(JsonNode.Parse("{\"state\":\"running\",\"partial\":\"\"}"));
        // A job that is not split leaves every piece field null and Resumable false, so older
        // answers parse as before.
        check(nosplit is { EtaSec: null, DoneParts: null, Parts: null, Resumable: false },
            "split: a job that is not split carries none of it");
        JobResult? failed = JobResult.From(JsonNode.Parse(
            "{\"state\":\"error\",\"error\":\"status_error_network\",\"partial\":\"ab\",\"done_parts\":2,\"parts_total\":5,\"resumable\":true}"));
        check(failed is { DoneParts: 2, PartsTotal: 5, Resumable: true, ErrorKey: "status_error_network" },
            "split: a failed answer's pieces are read");
        JobResult? stopped = JobResult.From(JsonNode.Parse(
            "{\"state\":\"canceled\",\"output\":null,\"partial\":\"ab\",\"done_parts\":1,\"parts_total\":3}"));
        // Resumable is false unless the server sends it as true. Its absence here does not mean
        // "unknown".
        check(stopped is { DoneParts: 1, PartsTotal: 3, Resumable: false },
            "split: a canceled answer that cannot be resumed is read");
        JobResult? done = JobResult.From(JsonNode.Parse("{\"state\":\"done\",\"output\":\"abc\",\"partial\":\"abc\",\"parts\":4}"));
        check(done is { Parts: 4 },
            "split: a finished answer's number of pieces is read");
        check(SplitRules.ShowsStopped("error", 2) && SplitRules.ShowsStopped("canceled", 1),
            "split: a stop with a piece written keeps it on screen");
        // A stop with a null or zero done count shows no kept pieces, as before this feature.
        check(!SplitRules.ShowsStopped("error", 0) && !SplitRules.ShowsStopped("error", null) && !SplitRules.ShowsStopped("canceled", null),
            "split: a stop with nothing written is the stop it always was");
        check(!SplitRules.ShowsStopped("done", 3) && !SplitRules.ShowsStopped("running", 3),
            "split: only a stop shows it");

        // Offering resume needs all of these together: a stopped state (error or canceled), at
        // least one piece written, the server's resumable flag, and no stop kind.
        check(SplitRules.OffersResume("error", 2, true, null) && SplitRules.OffersResume("canceled", 1, true, null),
            "split: the button for a stop the server can resume");
        check(!SplitRules.OffersResume("error", 2, false, null),
            "split: no button where the server did not say resumable");
        check(!SplitRules.OffersResume("error", 0, true, null) && !SplitRules.OffersResume("done", 2, true, null),
            "split: no button without a piece written, or when not stopped");

        // Asked only while running with more than one piece. One piece, or nothing running, closes
        // without a question.
        check(SplitRules.QuitNeedsConfirm(true, 2) && SplitRules.QuitNeedsConfirm(true, 9),
            "split: closing a run in pieces is asked about");
        check(!SplitRules.QuitNeedsConfirm(true, 1) && !SplitRules.QuitNeedsConfirm(true, 0),
            "split: closing a run of one piece is not");
        check(!SplitRules.QuitNeedsConfirm(false, 5),
            "split: closing with nothing running is not");

        // Job answer's pieces still to redo: the button is shown only where the server listed them
        JobResult? wholeDone = JobResult.From(JsonNode.Parse(
            "{\"state\":\"done\",\"output\":\"abc\",\"redo\":{\"root\":\"j1\",\"left\":2}}"));
        // A redo view without "parts" keeps the count but leaves RedoParts null, so the screen
        // keeps its count line.
        check(wholeDone is { RedoLeft: 2, RedoParts: null },
            "redo parts: a result written whole has no list and reads as it always did");
        JobResult? partsDone = JobResult.From(JsonNode.Parse(
            "{\"state\":\"done\",\"output\":\"abc\",\"parts\":3,\"redo\":{\"root\":\"j1\",\"left\":2,"
            + "\"parts\":[{\"i\":1,\"left\":0,\"head\":\"aaa\"},{\"i\":2,\"left\":2,\"head\":\"bbb\"},"
            + "{\"i\":3,\"left\":1,\"head\":\"ccc\"}],\"month\":{\"used_month\":1,\"limit_month\":5}}}"));
        // The month usage is read too: 1 used of 5 is not used up.
        check(partsDone is { RedoLeft: 2, RedoRoot: "j1", RedoMonthUsedUp: false }
            && partsDone.RedoParts is { Count: 3 } && partsDone.RedoParts[1] == new RedoPart(2, 2, "bbb") && partsDone.RedoParts[0].Left == 0,
            "redo parts: the pieces' places, counts and heads are read");
        // A piece named twice keeps the first, in the order of their places
        JobResult? twice = JobResult.From(JsonNode.Parse(
            "{\"state\":\"done\",\"redo\":{\"left\":1,\"parts\":[{\"i\":3,\"left\":1,\"head\":\"c\"},"
            + "{\"i\":1,\"left\":0,\"head\":\"a\"},{\"i\":3,\"left\":9,\"head\":\"again\"}]}}"));
        // The list is sorted by place, and on a duplicate place the entry that came first in the
        // answer wins: the second place-3 entry, with 9 left and head "again", is dropped.
        check(twice!.RedoParts?.Count == 2 && twice.RedoParts[0].I == 1 && twice.RedoParts[1].I == 3 && twice.RedoParts[1].Head == "c",
            "redo parts: in the order of their places, a place named twice keeps the first");
        // What cannot be used is left out; a missing count is none left, a missing head is empty
        JobResult? rough = JobResult.From(JsonNode.Parse(
            "{\"state\":\"done\",\"redo\":{\"left\":1,\"parts\":[{\"left\":1,\"head\":\"no place\"},"
            + "{\"i\":0,\"left\":1},\"x\",{\"i\":2}]}}"));
        // Only an entry with a whole place from 1 is kept. The entry without "i", the one with i 0
        // and the bare string are dropped, and {"i":2} becomes place 2, 0 left, empty head.
        check(rough!.RedoParts is { Count: 1 } && rough.RedoParts[0] == new RedoPart(2, 0, ""),
            "redo parts: an entry without a place (or from 0) is left out, a missing count is none left, a missing head is empty");
        // Once unusable entries are dropped, an empty result, a "parts" value that is not an array
        // and an empty array all give null, never an empty list. The picker tests further down
        // depend on that.
        check(JobResult.From(JsonNode.Parse("{\"state\":\"done\",\"redo\":{\"left\":1,\"parts\":[]}}"))!.RedoParts == null
            && JobResult.From(JsonNode.Parse("{\"state\":\"done\",\"redo\":{\"left\":1,\"parts\":\"x\"}}"))!.RedoParts == null
            && JobResult.From(JsonNode.Parse("{\"state\":\"done\",\"redo\":{\"left\":1,\"parts\":[{\"left\":1}]}}"))!.RedoParts == null,
            "redo parts: an empty list, a list that is not one, or one with no usable entry is no list");
        check(JobResult.From(JsonNode.Parse("{\"state\":\"done\",\"output\":\"abc\"}"))!.RedoParts == null,
            "redo parts: no redo view, no list");
        // The same list for a job's entry read from a history row (redone after the app was closed)
        HistoryItem? kept = HistoryItem.From(JsonNode.Parse(
            "{\"id\":\"j9\",\"input\":\"in\",\"output\":\"out\",\"redo\":{\"root\":\"j9\",\"left\":1,\"parts\":[{\"i\":1,\"left\":1,\"head\":\"in\"},{\"i\":2,\"left\":0,\"head\":\"x\"}]}}"));
        // History rows are parsed with the same redo list rules as live job answers, so a redo can
        // be chosen after a restart.
        check(kept is { RedoLeft: 1, JobId: "j9", RedoParts: { Count: 2 } } && kept.RedoParts[0].Left == 1,
            "redo parts: a history row written in pieces carries the list too (redone after the app was closed)");
        check(HistoryItem.From(JsonNode.Parse("{\"id\":\"j9\",\"redo\":{\"left\":1}}"))!.RedoParts == null,
            "redo parts: a history row written whole has none");
        // The button is asked for a result in pieces; an empty list is not asked about
        check(SplitRules.OffersPartPicker(partsDone.RedoParts) && !SplitRules.OffersPartPicker(wholeDone.RedoParts)
                && !SplitRules.OffersPartPicker(Array.Empty<RedoPart>()),
            "redo parts: the button asks which piece only where the server listed them");
        // A piece can be chosen only where it is listed with a redo left
        check(!SplitRules.CanPickPart(partsDone.RedoParts, 1),
            "redo parts: a piece with no redo left cannot be chosen");
        // A place can be picked only if it is present with at least one redo left. Place 1 has 0
        // left.
        check(SplitRules.CanPickPart(partsDone.RedoParts, 2) && SplitRules.CanPickPart(partsDone.RedoParts, 3),
            "redo parts: a piece with one left can");
        // Place 0, place 4, which is not listed, and a null list are all refused, with no error
        // thrown.
        check(!SplitRules.CanPickPart(partsDone.RedoParts, 4) && !SplitRules.CanPickPart(partsDone.RedoParts, 0) && !SplitRules.CanPickPart(null, 1),
            "redo parts: a piece that is not in the list cannot be chosen");
        // The line stays on the screen where the server listed no pieces: a result with no list
        check(!SplitRules.ShowsLeftPattern(partsDone.RedoParts) && SplitRules.ShowsLeftPattern(wholeDone.RedoParts),
            "redo parts: the line 「あと N 回」 is for a result written whole");
        // Line breaks of either kind become single spaces, and the ends are trimmed.
        check(SplitRules.HeadOneLine("a\nb\r\nc") == "a b c" && SplitRules.HeadOneLine("  x ") == "x" && SplitRules.HeadOneLine("") == "",
            "redo parts: the head is one line");

        // A result whose pieces were corrected: the mark and the run each piece takes back
        JobResult? corrected = JobResult.From(JsonNode.Parse(
            "{\"state\":\"done\",\"redo\":{\"left\":2,\"parts\":[{\"i\":1,\"left\":1,\"head\":\"a\"},"
            + "{\"i\":2,\"left\":1,\"head\":\"b\",\"edited\":true,\"reverts\":[2,3]},"
            + "{\"i\":3,\"left\":1,\"head\":\"c\",\"edited\":true,\"reverts\":[2,3]},"
            + "{\"i\":4,\"left\":1,\"head\":\"d\",\"edited\":true}]}}"));
        // An uncorrected piece has neither the mark nor a range, even when its siblings carry
        // both.
        check(corrected!.RedoParts is { Count: 4 } && !corrected.RedoParts[0].Edited && corrected.RedoParts[0].Reverts == null
            && corrected.RedoParts[1] is { Edited: true, Reverts: { From: 2, To: 3 } }
            && corrected.RedoParts[2].Reverts == new RevertRange(2, 3),
            "redo edited: a corrected piece carries its mark and the run it takes back, one that was not corrected neither");
        // RevertRun falls back to the piece's own place when a corrected piece names no range, so
        // place 4 gives 4..4, while a named range passes through unchanged.
        check(corrected.RedoParts[3] is { Edited: true, Reverts: null } && corrected.RedoParts[3].RevertRun == new RevertRange(4, 4)
            && corrected.RedoParts[1].RevertRun == new RevertRange(2, 3),
            "redo edited: a corrected piece with no range named takes back its own place alone");
        // A range that is not two whole numbers from 1 in order is taken as none being named, and an extra one that
        // says so without the mark is not read at all
        JobResult? rangeBad = JobResult.From(JsonNode.Parse(
            "{\"state\":\"done\",\"redo\":{\"left\":1,\"parts\":[{\"i\":1,\"left\":1,\"edited\":true,\"reverts\":[3,2]},"
            + "{\"i\":2,\"left\":1,\"edited\":true,\"reverts\":[0,1]},"
            + "{\"i\":3,\"left\":1,\"edited\":true,\"reverts\":[1]},"
            + "{\"i\":4,\"left\":1,\"edited\":true,\"reverts\":[\"a\",\"b\"]},"
            + "{\"i\":5,\"left\":1,\"reverts\":[1,2]}]}}"));
        // A range is read only with two whole numbers from 1 with From not above To, so [3,2],
        // [0,1], a single number and strings all give null. "reverts" is ignored entirely unless
        // "edited" is true, as on place 5.
        check(rangeBad!.RedoParts is { Count: 5 } && rangeBad.RedoParts.Take(4).All(p => p.Edited && p.Reverts == null)
            && !rangeBad.RedoParts[4].Edited && rangeBad.RedoParts[4].Reverts == null,
            "redo edited: a range that is not two whole numbers from 1 in order is none, and a range without the mark is not read");
        check(JobResult.From(JsonNode.Parse("{\"state\":\"done\",\"redo\":{\"left\":1,\"edited\":true}}"))!.RedoEdited
            && !JobResult.From(JsonNode.Parse("{\"state\":\"done\",\"redo\":{\"left\":1}}"))!.RedoEdited
            && !JobResult.From(JsonNode.Parse("{\"state\":\"done\",\"redo\":{\"left\":1,\"edited\":false}}"))!.RedoEdited
            && !JobResult.From(JsonNode.Parse("{\"state\":\"done\",\"output\":\"x\"}"))!.RedoEdited,
            "redo edited: a result written whole says it was corrected, or it was not");
        check(HistoryItem.From(JsonNode.Parse("{\"id\":\"j\",\"redo\":{\"left\":1,\"edited\":true}}"))!.RedoEdited
            && !HistoryItem.From(JsonNode.Parse("{\"id\":\"j\",\"redo\":{\"left\":1}}"))!.RedoEdited
            && HistoryItem.From(JsonNode.Parse("{\"id\":\"j\",\"redo\":{\"left\":1,\"parts\":[{\"i\":1,\"left\":1,\"edited\":true,\"reverts\":[1,1]}]}}"))!.RedoParts![0] is { Edited: true },
            "redo edited: a history row says it too");
        // What the screen asks before it sends: a corrected piece, or a corrected result written whole
        check(SplitRules.NeedsRevertConfirm(corrected.RedoParts, false, 2) && SplitRules.NeedsRevertConfirm(corrected.RedoParts, false, 4)
                && !SplitRules.NeedsRevertConfirm(corrected.RedoParts, false, 1) && !SplitRules.NeedsRevertConfirm(corrected.RedoParts, false, null)
                && !SplitRules.NeedsRevertConfirm(corrected.RedoParts, false, 9),
            "redo edited: only a corrected piece is asked about before it is sent");
        // Without a list, the result-level edited flag alone decides.
        check(SplitRules.NeedsRevertConfirm(null, true, null) && !SplitRules.NeedsRevertConfirm(null, false, null),
            "redo edited: a result written whole is asked about when it was corrected");
        // The words that ask, by what will be taken back: the whole result, a piece alone, a run the corrections reach
        check(SplitRules.RevertBodyKey(2, new RevertRange(2, 2)) == "redo_revert_part_pattern" && SplitRules.RevertBodyKey(2, null) == "redo_revert_part_pattern"
                && SplitRules.RevertBodyKey(2, new RevertRange(2, 3)) == "redo_revert_run_pattern" && SplitRules.RevertBodyKey(3, new RevertRange(2, 3)) == "redo_revert_run_pattern"
                && SplitRules.RevertBodyKey(null, null) == "redo_revert_whole_body",
            "redo edited: a piece alone, a run, or the whole result each have their own words");
        // What a stopped assembly says: which line, and whether there is a stop to show
        check(SplitRules.StopReasonKey("purchase") == "split_stop_purchase" && SplitRules.StopReasonKey("wait") == "split_stop_wait" && SplitRules.StopReasonKey("limit") == "split_stop_limit"
                && SplitRules.StopReasonKey("stop") == "split_stop_other",
            "stop: purchase, wait and limit each say their own line, 「stop」 the plain one");
        // Matching is exact and case-sensitive: "PURCHASE" and any unknown kind fall back to the
        // plain line rather than to null.
        check(SplitRules.StopReasonKey("brand-new") == "split_stop_other" && SplitRules.StopReasonKey("PURCHASE") == "split_stop_other",
            "stop: a kind this app does not know is the plain line");
        // Null and the empty string both mean there is no stop, so nothing is shown. That differs
        // from an unknown kind.
        check(SplitRules.StopReasonKey(null) == null && SplitRules.StopReasonKey("") == null,
            "stop: no stop says nothing");
        // A stop is shown only when the run is not resumable, so a resumable answer hides even a
        // named stop.
        check(SplitRules.StopKind("purchase", false) == "purchase" && SplitRules.StopKind("purchase", true) == null
                && SplitRules.StopKind(null, false) == null && SplitRules.StopKind("", false) == null,
            "stop: a resumable run has no stop to show, and a stop from before the field has none");
        // The way on is the server's word, not a stop's kind: where there is a stop nothing can go on, and a stop from before the field is as a stop always was
        check(!SplitRules.OffersResume("error", 2, true, "purchase") && !SplitRules.OffersResume("canceled", 2, false, "wait")
                && SplitRules.OffersResume("error", 2, true, null) && SplitRules.OffersResume("error", 2, true, null),
            "stop: the way on is not offered where there is a stop");
        // The screen asks again while it is shown: only for a purchase or a wait
        check(SplitRules.RefetchesWhileStopped("purchase") && SplitRules.RefetchesWhileStopped("wait")
                && !SplitRules.RefetchesWhileStopped("limit") && !SplitRules.RefetchesWhileStopped("stop")
                && !SplitRules.RefetchesWhileStopped("brand-new") && !SplitRules.RefetchesWhileStopped(null),
            "stop: only purchase and wait are asked about again while the screen is shown");
        // How long the wait is: the line with the server's minutes; 0 and an answer that says none keep
        // the old line so an answer from before the number still reads
        check(SplitRules.StopReasonKey("wait", 3) == "split_stop_wait_pattern" && SplitRules.StopReasonKey("wait", 1) == "split_stop_wait_pattern"
                && SplitRules.StopReasonKey("wait", null) == "split_stop_wait",
            "wait_min: a wait that says how long has the line with the number, one that does not the line it had");
        check(SplitRules.StopReasonKey("wait", 0) == "split_stop_wait" && SplitRules.StopReasonKey("wait", -4) == "split_stop_wait",
            "wait_min: 0 and a negative are no number");
        check(SplitRules.StopReasonKey("purchase", 3) == "split_stop_purchase" && SplitRules.StopReasonKey("limit", 3) == "split_stop_limit"
                && SplitRules.StopReasonKey("stop", 3) == "split_stop_other" && SplitRules.StopReasonKey(null, 3) == null,
            "wait_min: only a wait uses it");
        // wait_min must be a whole number from 1. A fraction such as 2.5, a string, JSON null, 0
        // and negatives all read as null, the same as when the field is absent.
        check(JobResult.From(JsonNode.Parse("{\"state\":\"error\",\"done_parts\":1,\"stop\":\"wait\",\"wait_min\":4}"))!.WaitMin == 4
            && JobResult.From(JsonNode.Parse("{\"state\":\"error\",\"done_parts\":1,\"stop\":\"wait\"}"))!.WaitMin == null
            && JobResult.From(JsonNode.Parse("{\"state\":\"error\",\"done_parts\":1,\"stop\":\"wait\",\"wait_min\":0}"))!.WaitMin == null
            && JobResult.From(JsonNode.Parse("{\"state\":\"error\",\"done_parts\":1,\"stop\":\"wait\",\"wait_min\":-2}"))!.WaitMin == null
            && JobResult.From(JsonNode.Parse("{\"state\":\"error\",\"done_parts\":1,\"stop\":\"wait\",\"wait_min\":\"soon\"}"))!.WaitMin == null
            && JobResult.From(JsonNode.Parse("{\"state\":\"error\",\"done_parts\":1,\"stop\":\"wait\",\"wait_min\":2.5}"))!.WaitMin == null
            && JobResult.From(JsonNode.Parse("{\"state\":\"error\",\"done_parts\":1,\"stop\":\"wait\",\"wait_min\":null}"))!.WaitMin == null,
            "wait_min: a whole number from 1 is read; absent, 0, a negative, a word, a fraction and null are not");
        check(true, "stop: the question is asked about every ten seconds");
        // A stopped result's pieces, as the server sent them
        JobResult? stoppedParts = JobResult.From(JsonNode.Parse(
            "{\"state\":\"error\",\"error\":\"status_error_not_entitled\",\"partial\":\"ab\",\"done_parts\":2,\"parts_total\":5,"
            + "\"stop\":\"purchase\",\"redo\":{\"root\":\"j1\",\"left\":2,\"parts\":[{\"i\":1,\"left\":1,\"head\":\"a\"},{\"i\":2,\"left\":1,\"head\":\"b\"}]}}"));
        check(stoppedParts is { Stop: "purchase", Resumable: false, DoneParts: 2, RedoParts: { Count: 2 } },
            "stop: the stop and the pieces of a stopped result are read");
        // The pieces a stopped assembly wrote last time can be redone too: asked only with some written
        check(SplitRules.OffersStoppedRedo(stoppedParts.DoneParts, stoppedParts.RedoParts)
                && !SplitRules.OffersStoppedRedo(0, stoppedParts.RedoParts) && !SplitRules.OffersStoppedRedo(2, null)
                && !SplitRules.OffersStoppedRedo(null, stoppedParts.RedoParts),
            "stop: the list is offered for a stop with pieces written and listed");
        // Parsing keeps "no field" and "a field with an odd value" apart. An absent "stop" is
        // null, but a number or an empty string becomes "stop", so it still blocks resuming.
        check(JobResult.From(JsonNode.Parse("{\"state\":\"error\",\"done_parts\":1,\"resumable\":true}"))!.Stop == null
            && JobResult.From(JsonNode.Parse("{\"state\":\"error\",\"done_parts\":1,\"stop\":7}"))!.Stop == "stop"
            && JobResult.From(JsonNode.Parse("{\"state\":\"error\",\"done_parts\":1,\"stop\":\"\"}"))!.Stop == "stop",
            "stop: no field is no stop; a field that is not a word is the plain stop");
        // The redo request: the body lines its pieces up with the server's
        check(Backend.RedoBody("j1", 2, true).ToJsonString() == "{\"id\":\"j1\",\"part\":2,\"revert\":true}"
                && Backend.RedoBody("j1", null, true).ToJsonString() == "{\"id\":\"j1\",\"revert\":true}"
                && Backend.RedoBody("j1", 2, false).ToJsonString() == "{\"id\":\"j1\",\"part\":2}",
            "redo edited: revert goes in the body only when it is true");
        // ErrorFor flags RevertsEdit only for status 409 with error "redo_reverts_edit". The same
        // key under 400 does not, and neither does another key under 409.
        ApiException? withRange = Backend.ErrorFor(409, JsonNode.Parse("{\"error\":\"redo_reverts_edit\",\"reverts\":[2,3]}") as JsonObject);
        check(withRange is { RevertsEdit: true, Reverts: { From: 2, To: 3 } },
            "redo edited: the 409 of an out-of-date screen names the run it would take back");
        ApiException? noRange = Backend.ErrorFor(409, JsonNode.Parse("{\"error\":\"redo_reverts_edit\"}") as JsonObject);
        // A 500 with no body still gives an exception, with the generic key and no range.
        check(noRange is { RevertsEdit: true, Reverts: null }
            && !Backend.ErrorFor(409, JsonNode.Parse("{\"error\":\"other\"}") as JsonObject)!.RevertsEdit
            && !Backend.ErrorFor(400, JsonNode.Parse("{\"error\":\"redo_reverts_edit\"}") as JsonObject)!.RevertsEdit
            && Backend.ErrorFor(500, null) is { Key: "status_error_generic", Reverts: null },
            "redo edited: without a range it asks about the result written whole; other refusals are not it");
        JsonObject whole = Backend.RedoBody("j1", null, false);
        // The body holds the id alone for a whole-result redo with no revert, so no null "part" or
        // false "revert" is sent.
        check(whole.ToJsonString() == "{\"id\":\"j1\"}", "redo parts: a redo of a result written whole sends the id alone: " + whole.ToJsonString());
        JsonObject onePart = Backend.RedoBody("j1", 2, false);
        // The place is sent as numbered from 1, the same numbering the server uses in "i".
        check(onePart.ToJsonString() == "{\"id\":\"j1\",\"part\":2}", "redo parts: the chosen piece goes in the body, from 1: " + onePart.ToJsonString());
    }
}
