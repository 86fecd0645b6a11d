using System.Text.Json.Nodes;

namespace PelraTia.App.Services;

/// <summary>
/// One row of the Files dialog: the file's own name, its state, the
/// pieces and parts it splits into, and where it went or why it stopped.
/// </summary>
public sealed record FileJobRow(
    string Path,
    string Name,
    string State,
    int Piece,
    int Pieces,
    int Part,
    int Parts,
    string? OutPath,
    bool Unchanged,
    string? Error,
    int? PdfCutPages = null,
    bool DroppedCounted = false)
{
    /// <summary>
    /// Returns null for anything but a JSON object with a non-empty "path", so one malformed entry
    /// yields no row instead of a row with no file behind it.
    /// </summary>
    public static FileJobRow? From(JsonNode? node)
    {
        if (node is not JsonObject o || Json.Str(o, "path") is not { Length: > 0 } path)
        {
            return null;
        }
        // Missing fields fall back to defaults: the file name comes from the path, the state is
        // "waiting" and counters are 0. Empty "out_path" and "error" become null, so callers only
        // need to test for null.
        return new FileJobRow(
            path,
            Json.Str(o, "name") is { Length: > 0 } n ? n : System.IO.Path.GetFileName(path),
            Json.Str(o, "state") ?? "waiting",
            Json.Int(o, "piece") ?? 0,
            Json.Int(o, "pieces") ?? 0,
            Json.Int(o, "part") ?? 0,
            Json.Int(o, "parts") ?? 0,
            Json.Str(o, "out_path") is { Length: > 0 } out_path ? out_path : null,
            Json.Bool(o, "unchanged") ?? false,
            Json.Str(o, "error") is { Length: > 0 } err ? err : null,
            FilesRules.CutPages(o),
            Json.Bool(o, "dropped_counted") ?? false);
    }
}

/// <summary>
/// The Files engine's whole job: its state, error, file counts and rows.
///
/// `Local` marks a refused batch built by the app itself rather than
/// read from the engine.
/// </summary>
public sealed record FilesJob(
    string State,
    string? Error,
    int TotalFiles,
    int DoneFiles,
    IReadOnlyList<FileJobRow> Files,
    int Partial = 0)
{
    /// <summary>
    /// This is an exact, case-sensitive match, so any other spelling of the state reads as not
    /// running.
    /// </summary>
    public bool IsRunning => State == "running";

    /// <summary>
    /// This is init-only and From never sets it, so every job read from the engine has it false.
    /// </summary>
    public bool Local { get; init; }

    /// <summary>
    /// Returns null unless the node is an object with a non-empty "state". A job without a state is
    /// rejected as a whole.
    /// </summary>
    public static FilesJob? From(JsonNode? node)
    {
        if (node is not JsonObject o || Json.Str(o, "state") is not { Length: > 0 } state)
        {
            return null;
        }
        // A missing or non-array "files" gives an empty list. Entries that FileJobRow.From rejects
        // are dropped, not treated as a failure of the whole job.
        var files = (o["files"] as JsonArray ?? new JsonArray())
            .Select(FileJobRow.From)
            .Where(r => r is not null)
            .Select(r => r!)
            .ToList();
        // "total_files" falls back to the count of rows that parsed, so dropped rows lower it.
        // "partial" is clamped to zero or more, for example -2 becomes 0.
        return new FilesJob(
            state,
            Json.Str(o, "error") is { Length: > 0 } err ? err : null,
            Json.Int(o, "total_files") ?? files.Count,
            Json.Int(o, "done_files") ?? 0,
            files,
            Math.Max(0, Json.Int(o, "partial") ?? 0));
    }

    /// <summary>
    /// Rows up front, every one waiting, before the engine has written
    /// a single line.
    /// </summary>
    public static FilesJob Pending(IReadOnlyList<string> paths)
        => new("running", null, paths.Count, 0,
            [
                .. paths.Select(p => new FileJobRow(
                    p,
                    System.IO.Path.GetFileName(p),
                    "waiting",
                    0,
                    0,
                    0,
                    0,
                    null,
                    false,
                    null))
            ]);

    /// <summary>
    /// A refused batch: what you dropped, each file skipped, with the one
    /// reason as the job's error. Local.
    /// </summary>
    public static FilesJob Refused(IReadOnlyList<string> paths, string key)
        => new("error", key, paths.Count, 0,
            [
                .. paths.Select(p => new FileJobRow(
                    p,
                    System.IO.Path.GetFileName(p),
                    "skipped",
                    0,
                    0,
                    0,
                    0,
                    null,
                    false,
                    null))
            ],
            0)
        {
            // This is the only place Local is set. It marks the refused batch as built by the app.
            Local = true
        };
}

/// <summary>
/// What the confirm panel says per file: a translation key and its
/// substitutions.
/// </summary>
public sealed record FilesLine(string Key, params (string, string)[] Vars);

/// <summary>
/// Every translation key the Files UI uses.
/// </summary>
public static class FilesKeys
{
    public static readonly string[] All =
    [
        "files_button",
        "files_pick_title",
        "files_drop_hint",
        "files_confirm_title",
        "files_confirm_body",
        "files_confirm_body_words",
        "files_confirm_remaining",
        "files_confirm_remaining_words",
        "files_confirm_row_pattern",
        "files_confirm_row_pattern_words",
        "files_confirm_note_save",
        "files_confirm_note_pdf",
        "files_confirm_start",
        "files_confirm_cancel",
        "files_confirm_none_ok",
        "files_state_waiting",
        "files_state_unchanged",
        "files_state_running",
        "files_state_saved",
        "files_state_failed",
        "files_state_stopped",
        "files_state_skipped",
        "files_reveal_win",
        "files_stop",
        "files_close",
        "files_done_summary",
        "files_out_suffix",
        "files_error_unsupported",
        "files_error_unreadable",
        "files_error_too_big",
        "files_error_too_many",
        "files_error_failed",
        "files_error_save_failed",
        "files_out_suffix_partial",
        "files_state_partial",
        "files_done_summary_partial",
        "files_quit_title",
        "files_quit_body",
        "files_pdf_cut",
        "files_error_not_writing_lang",
        "files_state_running_parts",
        "files_confirm_over_month",
        "files_confirm_over_trial",
        "files_state_not_written",
        "files_state_not_saved_counted",
        "files_state_stopped_counted",
        "files_note_dropped_counted",
        "files_note_counted_used",
    ];
}
