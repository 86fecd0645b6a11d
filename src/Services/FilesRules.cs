using System.Text.Json.Nodes;
using PelraTia.App;

namespace PelraTia.App.Services;

/// <summary>
/// Null and empty both map to the generic error.
/// </summary>
public static class FilesRules
{
    // The legacy error wire value for a refused second job, translated at the view.
    public static string ErrorKey(string key) => key switch
    {
        null or "" => "status_error_generic",
        "busy" => "status_busy",
        _ => key,
    };

    // Same mapping, for the plan wire.
    public static string PlanErrorKey(string key) => key switch
    {
        "" => null!,
        "input_not_writing_lang" => "files_error_not_writing_lang",
        _ => key,
    };

    // The cut length a job reports, when it reports one.
    internal static int? CutPages(JsonObject? o)
    {
        var pdf = Json.Int(o, "pdf_cut_pages");
        // Zero or a negative count means no cut and gives null.
        return pdf is { } n && n > 0 ? n : null;
    }

    // A folder as the plan lists it.
    public static FilePlanRow FolderRow(string path)
    {
        // Trailing separators are trimmed first, so "C:\docs\" names "docs". A root such as "C:\"
        // gives an empty name, and the row falls back to the full path.
        var name = Path.GetFileName(path.TrimEnd('\\', '/'));
        return new FilePlanRow(path, string.IsNullOrEmpty(name) ? path : name,
            "", "", 0, 0, 0, 0, false, "files_error_unsupported");
    }

    // The plan with the folders' rows added after its own.
    public static FilesPlan AddingFolders(IReadOnlyList<FilePlanRow> folders, FilesPlan plan)
    {
        // A null plan yields the folder rows alone, with no error.
        if (plan is null) return new FilesPlan(folders.ToList(), 0, 0, null, null);
        // A plan with an error is kept as it is, so folder rows never hide its error.
        if (plan.Error != null || folders.Count == 0) return plan;
        return plan with { Files = [.. plan.Files, .. folders] };
    }

    // What a start runs — the usable rows, by path.
    public static IReadOnlyList<string> StartPaths(FilesPlan plan)
        => plan.Error is null
            ? plan.Files.Where(r => !r.Excluded).Select(r => r.Path).ToList()
            : [];

    // No usable file came in.
    public static bool NothingToDo(FilesPlan plan)
        => plan.Error is not null || plan.Files.All(r => r.Excluded);

    // Files that would get new text.
    public static int Rewritten(FilesPlan plan)
        => plan.Error is null ? plan.Files.Count(r => !r.Excluded && r.Presses > 0) : 0;

    // A kept PDF is asked, not guessed.
    public static bool HasPdf(FilesPlan plan)
        => plan.Files.Any(r => !r.Excluded && r.Ext == ".pdf");

    // One file row in the confirm box: the count line, nothing but that.
    // `unit` is the escaped writing unit the count line uses.
    public static FilesLine? RowLine(FilePlanRow row, string unit)
        => row.Error is null && !row.Unchanged
            ? new FilesLine(Units.Key("files_confirm_row_pattern", unit),
                ("chars", Fmt.Count(row.Chars)),
                ("presses", Fmt.Count(row.Presses)))
            : null;

    // The one reason a row is left out.
    public static string? RowReason(FilePlanRow row) => row.Error;

    // Nothing to change. The reason wins when a row has one, so this stays where there is none.
    public static bool SavedAsIs(FilePlanRow row) => row.Error is null && row.Unchanged;

    // The cut length a preview reported, always the localized line; null when there is none.
    public static FilesLine? CutLine(int? pages)
        => pages is { } p && p > 0 ? new FilesLine("files_pdf_cut", ("pages", Fmt.Count(p))) : null;

    // The same for a planned row — nothing when it can't be done at all.
    public static FilesLine? CutLine(FilePlanRow row)
        => row.Error is null ? CutLine(row.PdfCutPages) : null;

    // The same for a job row — nothing when the file itself failed or was stopped, the cut never ran.
    public static FilesLine? CutLine(FileJobRow row)
        => row.State is "failed" or "stopped" or "skipped" ? null : CutLine(row.PdfCutPages);

    // The confirm wording, job totals.
    public static FilesLine? ConfirmBody(FilesPlan plan, string unit)
        => Rewritten(plan) is var n and > 0
            ? new FilesLine(Units.Key("files_confirm_body", unit),
                ("files", Fmt.Count(n)), ("chars", Fmt.Count(plan.TotalChars)),
                ("presses", Fmt.Count(plan.TotalPresses)))
            : null;

    // How many more pieces can be had; none when the service didn't say.
    public static FilesLine? RemainingLine(FilesPlan plan, string unit)
        => plan.Remaining is { } r
            ? new FilesLine(Units.Key("files_confirm_remaining", unit), ("remaining", Fmt.Count(r)))
            : null;

    // More pieces than the remaining allowance buys.
    public static bool OverMonth(FilesPlan plan)
        => !NothingToDo(plan) && plan.Remaining is { } r && plan.TotalChars > r;

    // This plan's trial, what the preview said; otherwise what the account said when they came in.
    public static int? TrialLeft(FilesPlan plan, int? statusTrialLeft)
        => plan.TrialLeftSaid ? plan.TrialLeft : statusTrialLeft;

    // More presses than the trial's left.
    public static bool OverTrial(FilesPlan plan, int? statusTrialLeft)
        => !NothingToDo(plan) && TrialLeft(plan, statusTrialLeft) is { } r
            && plan.TotalPresses > r;

    // The per-file wording.
    public static FilesLine StateLine(FileJobRow row)
    {
        // Any state not listed, including "waiting" and unknown values, shows as waiting.
        switch (row.State)
        {
            // Whole-file numbering, named when there is a multi-piece file to name.
            case "running":
                // Clamps bad counters: a piece below 1 becomes 1 and the total never falls below
                // the current piece, so Piece 0 of Pieces 0 reads as 1 of 1, and Piece 3 of Pieces
                // 2 as 3 of 3.
                int piece = Math.Max(1, row.Piece), pieces = Math.Max(piece, row.Pieces);
                int part = Math.Max(1, row.Part), parts = Math.Max(part, row.Parts);
                // A single-piece, single-part file gets the plain busy line rather than "1 of 1".
                if (pieces <= 1 && parts <= 1)
                    return new FilesLine("status_busy");
                // Piece numbering wins whenever there is more than one piece; the parts-only
                // wording is used just when pieces is 1 and parts is above 1.
                return pieces > 1
                    ? new FilesLine("files_state_running",
                        ("piece", Fmt.Count(piece)), ("pieces", Fmt.Count(pieces)),
                        ("part", Fmt.Count(part)), ("parts", Fmt.Count(parts)))
                    : new FilesLine("files_state_running_parts",
                        ("parts", Fmt.Count(parts)), ("part", Fmt.Count(part)));
            case "saved":
                return new FilesLine(row.Unchanged ? "files_state_unchanged" : "files_state_saved");
            case "partial":
                return new FilesLine("files_state_partial");
            case "failed":
                return new FilesLine("files_state_failed");
            case "stopped":
                return new FilesLine("files_state_stopped");
            case "skipped":
                return new FilesLine("files_state_skipped");
            default:
                return new FilesLine("files_state_waiting");
        }
    }

    // The same, with the not-written wording only where it is known.
    public static FilesLine StateLine(FileJobRow row, FilesJob job, bool notWrittenKnown = true)
        => StateLine(row, job, key => notWrittenKnown || key != "files_state_not_written");

    /// <summary>
    /// `has` says whether a wording key exists; every special wording falls back to a plainer one
    /// when it does not.
    /// </summary>
    public static FilesLine StateLine(FileJobRow row, FilesJob job, Func<string, bool> has)
    {
        // Counted at the stop, worded as such.
        if (CountedAtStop(row, job))
        {
            // Without the counted wording, this falls through to the not-written check and then to
            // the plain state line.
            if (row.State == "failed" && has("files_state_not_saved_counted"))
                return new FilesLine("files_state_not_saved_counted");
            if (row.State == "stopped" && has("files_state_stopped_counted"))
                return new FilesLine("files_state_stopped_counted");
        }
        // Not-written is checked before the plain state, so a failed row sharing the job's stop
        // reads as not written rather than as failed.
        return has("files_state_not_written") && NotWritten(row, job)
            ? new FilesLine("files_state_not_written")
            : StateLine(row);
    }

    // The dropped-region note for a partial row, when the wording exists.
    public static string? DroppedNoteKey(FileJobRow? row,
        Func<string, bool> has)
        => row is { State: "partial", DroppedCounted: true }
           && has("files_note_dropped_counted")
            ? "files_note_dropped_counted" : null;

    // A counted row whose error, if any, is the stop the job ended with.
    public static bool CountedAtStop(FileJobRow row, FilesJob job)
        => row.DroppedCounted && (row.Error is null || ErrorKey(row.Error) == JobErrorKey(job));

    public static string? NoteKey(FileJobRow row, FilesJob job, Func<string, bool> has)
    {
        // Notes concern counted rows only; an uncounted row never gets one.
        if (!row.DroppedCounted) return null;
        // A partial row takes the dropped-region note or nothing, never the counted-used note.
        if (row.State == "partial") return DroppedNoteKey(row, has);
        // One note when the counted pages come up beyond a stop.
        return row.State is "failed" or "stopped" && !CountedAtStop(row, job)
            && has("files_note_counted_used")
            ? "files_note_counted_used" : null;
    }

    /// <summary>
    /// Only a failed row whose error is the job's own stop, on a job that is not Local. Lost sets
    /// Local, so a run lost with its process never says "not written".
    /// </summary>
    public static bool NotWritten(FileJobRow row, FilesJob job)
        => row.State == "failed" && !job.Local
            && row.Error is not null && ErrorKey(row.Error) == JobErrorKey(job);

    // A row's own reason; none when it's the same stop the job ended with, which the job line names.
    public static string? ReasonKey(FileJobRow row, FilesJob job)
    {
        // Only failed and partial rows carry a reason; other states give null even when Error is
        // set.
        var reason = row.State is "failed" or "partial" && row.Error is not null
            ? ErrorKey(row.Error) : null;
        // Drops the reason when it repeats the job's stop, so it is not shown twice.
        return reason is not null && reason == JobErrorKey(job) ? null : reason;
    }

    // Whether a new pick is refused: a run or a split check is going and the list isn't busy.
    public static bool RefusesPick(bool working, bool splitChecking, bool filesBusy)
        => (working || splitChecking) && !filesBusy;

    public static bool Dims(FileJobRow row)
        => row.State is "skipped" or "stopped";

    // Whether the file's name should lead to it — something on disk where it was left.
    public static bool Reveals(FileJobRow row, FilesJob job)
        => row.OutPath is not null && !job.IsRunning
           && row.State is "saved" or "partial";

    // Partial pieces: what the live job knows, topped up with the rows when a restore
    // loaded their states but not the tally.
    public static int PartialCount(FilesJob job)
        => Math.Max(job.Files.Count(r => r.State == "partial"), job.Partial);

    public static FilesLine DoneSummary(FilesJob job)
    {
        // The larger of the row count and the job tally, so a restore that lost the tally still
        // counts partial rows.
        int partial = PartialCount(job);
        // Partial files count as saved. With 3 saved, 1 partial and TotalFiles 5, this reads "4 of
        // 5" with 1 partial.
        string saved = Fmt.Count(job.Files.Count(r => r.State == "saved") + partial),
               total = Fmt.Count(Math.Max(job.TotalFiles, job.Files.Count));
        return partial > 0
            ? new FilesLine("files_done_summary_partial", ("total", total), ("saved", saved),
                ("partial", Fmt.Count(partial)))
            : new FilesLine("files_done_summary", ("saved", saved), ("total", total));
    }

    // The coded job error as its legacy wire value, translated at display.
    public static string? JobErrorKey(FilesJob job)
        => job.State is "error" ? ErrorKey(job.Error!) : null;

    // A run lost with its process: what was running shows failed, what was waiting skipped.
    public static FilesJob Lost(FilesJob job)
    {
        // A finished job is left as it is; only a running one is rewritten as lost.
        if (!job.IsRunning) return job;
        var files = job.Files.Select(r => r.State switch
        {
            "running" => r with { State = "failed", Error = "status_error_generic" },
            "waiting" => r with { State = "skipped" },
            _ => r,
        }).ToList();
        // Local marks the failure as this side's, which keeps NotWritten false for these rows.
        return job with { State = "error", Error = "status_error_generic", Files = files, Local = true };
    }
}
