using System.Text.Json.Nodes;

namespace PelraTia.App.Services;

/// <summary>
/// Typed shape <c>"file.status"</c> — the file-type toggle and its limits.
/// <see cref="From"/> reads an <c>invoke("file.status")</c> result; <c>exts</c> keep only entries
/// shaped like <c>".x"</c>, and a missing or empty list falls back to the defaults.
/// </summary>
public sealed record FilesStatus(bool Enabled, IReadOnlyList<string> Exts, int MaxFiles)
{
    /// <summary>The settings defaults, also the fallback when the backend reports none.</summary>
    public static readonly string[] DefaultExts = { ".docx", ".txt", ".md", ".pdf" };

    public static FilesStatus? From(JsonNode? node)
    {
        if (node is not JsonObject o) return null;
        var raw = (o["exts"] as JsonArray) ?? new JsonArray();
        // Non-string entries map to an empty string, which the length check then removes; each
        // kept entry is trimmed and lower-cased, so " .DOCX " becomes ".docx".
        var exts = raw.Select(e => e is JsonValue v && v.TryGetValue(out string? s)
                ? (s ?? "").Trim().ToLowerInvariant() : "")
            .Where(s => s.Length > 1 && s[0] == '.').ToList();
        // A bare "." is discarded, and if nothing survives the defaults apply; an absent enabled
        // reads as off and an absent max_files as 50.
        return new FilesStatus(Json.Bool(o, "enabled") ?? false,
            exts.Count > 0 ? exts : DefaultExts, Json.Int(o, "max_files") ?? 50);
    }
}

/// <summary>
/// Typed row shape of the <c>files.plan</c> response's <c>files</c> array and of the
/// <c>temp.files</c> queue. <see cref="From"/> decodes one row — a JSON object carrying a
/// non-empty <c>path</c>, anything else reads as nil. <see cref="Excluded"/> flags a file left
/// out of jobs (its <c>error</c> names why). <see cref="PdfCutPages"/> is the cut's page count
/// when the source PDF would exceed the output cap.
/// </summary>
public sealed record FilePlanRow(
    string Path,
    string Name,
    string Ext,
    string OutExt,
    int Chars,
    int Paragraphs,
    int WriteParagraphs,
    int Presses,
    bool Unchanged,
    string? Error,
    int? PdfCutPages = null)
{
    /// <summary>Whether this file is left out of jobs — it then carries an error.</summary>
    public bool Excluded => Error != null;

    public static FilePlanRow? From(JsonNode? node)
    {
        if (node is not JsonObject o) return null;
        var path = Json.Str(o, "path");
        if (path == null || path.Length == 0) return null;
        // The raw error string passes through FilesRules.PlanErrorKey, and Excluded follows
        // whatever that returns rather than the raw field.
        var error = FilesRules.PlanErrorKey(Json.Str(o, "error"));
        // Kept nullable so that an explicit write_paragraphs of 0 marks the row unchanged, while
        // an absent value does not.
        var written = Json.Int(o, "write_paragraphs");
        return new FilePlanRow(
            Path: path,
            Name: Json.Str(o, "name") is { Length: > 0 } n ? n : System.IO.Path.GetFileName(path),
            Ext: (Json.Str(o, "ext") ?? System.IO.Path.GetExtension(path)).ToLowerInvariant(),
            OutExt: (Json.Str(o, "out_ext") ?? "").ToLowerInvariant(),
            Chars: Json.Int(o, "chars") ?? 0,
            Paragraphs: Json.Int(o, "paragraphs") ?? 0,
            WriteParagraphs: written ?? 0,
            Presses: Json.Int(o, "presses") ?? 0,
            Unchanged: error == null && (Json.Bool(o, "unchanged") == true || written == 0),
            Error: error,
            PdfCutPages: FilesRules.CutPages(o));
    }
}

/// <summary>
/// Typed shape of the <c>files.plan</c> / <c>files.queue</c> response — a preview of the exclusive
/// jobs those messages would start. <see cref="From"/> decodes the response object;
/// <c>error</c> is only set by <see cref="Failed"/>.
/// </summary>
public sealed record FilesPlan(
    IReadOnlyList<FilePlanRow> Files,
    int TotalChars,
    int TotalPresses,
    double? EstSec,
    int? Remaining,
    string? Error = null,
    int? TrialLeft = null,
    bool TrialLeftSaid = false)
{
    /// <summary>An empty plan carrying a backend <c>error</c> key (missing temp selection).</summary>
    public static FilesPlan Failed(string key) => new([], 0, 0, null, null, key);

    /// <summary>
    /// Decode a plan from a non-nil response object. Missing totals fall back to sums over the
    /// non-excluded rows. A missing or negative <c>trial_left</c> is "not reported"; absent
    /// <c>trial_left</c> is <see cref="TrialLeftSaid"/> false.
    /// </summary>
    public static FilesPlan? From(JsonNode? node)
    {
        // Unlike the other decoders, a response without a files array is rejected outright rather
        // than read as an empty plan.
        if (node is not JsonObject o) return null;
        if (o["files"] is not JsonArray raw) return null;
        // Rows that fail to decode (non-objects or an empty path) are dropped silently, so Files
        // can be shorter than the raw array.
        var files = raw.Select(FilePlanRow.From).Where(r => r != null).Select(r => r!).ToList();
        // Only non-excluded rows feed the fallback totals; rows carrying an error never count
        // toward chars or presses.
        var kept = files.Where(r => !r.Excluded).ToList();
        return new FilesPlan(
            Files: files,
            TotalChars: Json.Int(o, "total_chars") ?? kept.Sum(r => r.Chars),
            TotalPresses: Json.Int(o, "total_presses") ?? kept.Sum(r => r.Presses),
            EstSec: Json.Double(o, "est_sec"),
            Remaining: Json.Int(o, "remaining"),
            TrialLeft: Json.Int(o, "trial_left") is { } left && left >= 0 ? left : null,
            TrialLeftSaid: o.ContainsKey("trial_left"));
    }
}
