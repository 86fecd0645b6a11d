using System.Text.Json.Nodes;

namespace PelraTia.App.Services;

/// <summary>
/// Job result from <c>vs-analyze</c>.
/// <list type="bullet">
/// <item><description><see cref="State"/> done/partial/stopped/stale/cancelled/error(/running/missing). State is source of truth.</description></item>
/// <item><description><see cref="WaitMin"/> rate limit basis (minutes, only when rate_limit).</description></item>
/// <item><description><see cref="EtaSec"/> rough remaining estimate (seconds, only while running, may be null).</description></item>
/// <item><description><see cref="ErrorKey"/> failure reason.</description></item>
/// <item><description><see cref="DoneParts"/> FIX-based frontier (not completed count).</description></item>
/// <item><description><see cref="PartsTotal"/> total parts. Null if unknown (old job).</description></item>
/// <item><description><see cref="Resumable"/> shows resume button (stopped/partial).</description></item>
/// <item><description><see cref="Stop"/> stop reason: manual (user) or rate_limit.</description></item>
/// </list>
/// </summary>
public sealed class JobResult
{
    public string State { get; init; } = "error"; // done/partial/stopped/stale/cancelled/error
    public string Output { get; init; } = "";
    public string Partial { get; init; } = "";
    public int? Chunk { get; init; }
    public int? Chunks { get; init; }
    public IReadOnlyList<string> Warns { get; init; } = Array.Empty<string>();
    public int Regen { get; init; }
    public double TookSec { get; init; }
    public string? ErrorKey { get; init; }
    public string? RedoRoot { get; init; }
    public int? RedoLeft { get; init; }
    public bool Redoing { get; init; }             // A redo is currently running
    /// <summary>A redo already spent one per-month generation on this record. Further
    /// redoing would stop partway and have to be resumed, so the UI blocks it rather
    /// than waiting for the run to fail.</summary>
    public bool RedoMonthUsedUp { get; init; }
    public IReadOnlyList<RedoPart>? RedoParts { get; init; }
    public bool RedoEdited { get; init; }          // Confirm/edit existence (ML panel)
    public bool ProfileChanged { get; init; }
    public string Form { get; init; } = "draft";  // draft/keypoints
    public bool InputProse { get; init; }
    public int? EtaSec { get; init; }
    public int? DoneParts { get; init; }
    public int? PartsTotal { get; init; }
    public bool Resumable { get; init; }
    public string? Stop { get; init; }
    public int? WaitMin { get; init; }
    public int? Parts { get; init; }

    public static JobResult From(JsonNode node)
    {
        if (node is not JsonObject o)
        {
            // Input that is not an object gives the defaults, with State "error" and empty text.
            return new JobResult();
        }

        JsonObject? redo = o["redo"] as JsonObject;

        return new JobResult
        {
            State = Json.Str(o, "state") ?? "error",
            Output = Json.Str(o, "output") ?? "",
            Partial = Json.Str(o, "partial") ?? "",
            Chunk = (o["progress"] as JsonObject) == null ? null : Json.Int((JsonObject)o["progress"]!, "chunk"),
            Chunks = (o["progress"] as JsonObject) == null ? null : Json.Int((JsonObject)o["progress"]!, "chunks"),
            Warns = (o["warns"] as JsonArray ?? new JsonArray()).Select(n => (n as JsonValue)?.GetValue<string>()).Where(s => s != null).Select(s => s!).ToList(),
            Regen = Json.Int(o, "regen") ?? 0,
            TookSec = Json.Double(o, "took_sec") ?? 0.0,
            ErrorKey = Json.Str(o, "error"),
            RedoRoot = redo != null ? Json.Str(redo, "root") : null,
            RedoLeft = redo == null ? null : Json.Int(redo, "left"),
            Redoing = Json.Str(o, "state") == "running" && (o["redo"] as JsonObject) is { } rd && Json.Str(rd, "root") != null,
            RedoMonthUsedUp = RedoMonthIsUsedUp(o["redo"] as JsonObject),
            RedoParts = RedoPart.ListFrom(o["redo"] as JsonObject),
            RedoEdited = (o["redo"] as JsonObject) is { } re && Json.Bool(re, "edited") == true,
            ProfileChanged = Json.Bool(o, "profile_changed") == true,
            Form = Json.Str(o, "form") == "keypoints" ? "keypoints" : "draft",
            InputProse = Json.Bool(o, "input_prose") == true,
            EtaSec = Json.Int(o, "eta_sec"),
            DoneParts = Json.Int(o, "done_parts"),
            PartsTotal = Json.Int(o, "parts_total"),
            Resumable = Json.Bool(o, "resumable") == true,
            Stop = Json.Str(o, "stop") is { Length: > 0 } s ? s : (o["stop"] != null ? "stop" : null),
            WaitMin = Json.Int(o, "wait_min") is { } wm && wm >= 1 ? wm : null,
            Parts = Json.Int(o, "parts"),
            Pairs = DiffPair.ListFrom(o["pairs"] as JsonArray),
        };
    }

    /// <summary>True once the record's monthly redo slot is spent: the month's used
    /// count has reached its limit.</summary>
    public static bool RedoMonthIsUsedUp(JsonObject? redo)
    {
        // The check needs both counts under "month"; if either is missing or not an integer the
        // slot counts as not used up. For example used 1 and limit 1 gives true, used 0 and limit
        // 1 gives false.
        if (redo?["month"] is JsonObject m && Json.Int(m, "used_month") is { } u && Json.Int(m, "limit_month") is { } l)
        {
            // Using >= instead of == keeps a used count above the limit reported as used up.
            return u >= l;
        }
        return false;
    }

    public IReadOnlyList<DiffPair> Pairs { get; init; } = Array.Empty<DiffPair>(); // Before/after pairs
}

/// <summary>A before/after pair shared by the preview's diff view and Reconcile.
/// The runner supplies both sides verbatim — a missing
/// side becomes empty — so the app never truncates or reconstructs them.</summary>
public sealed record DiffPair(string Before, string After)
{
    public static IReadOnlyList<DiffPair> ListFrom(JsonArray? list)
    {
        // A missing array gives an empty list, never null.
        return list == null
            ? new List<DiffPair>()
            : list.OfType<JsonObject>()
                .Select(p => new DiffPair(Json.Str(p, "in") ?? "", Json.Str(p, "out") ?? ""))
                .ToList();
    }
}

/// <summary>redo.parts entry. Reverts = contiguous run
/// connecting I (blank means no revert part).</summary>
public sealed record RedoPart(int I, int Left, string Head, bool Edited = false, RevertRange? Reverts = null)
{
    /// <summary>Collects from redo.parts (I/left/head). Excludes invalid entries and duplicate I
    /// to prevent division by zero.</summary>
    public static IReadOnlyList<RedoPart>? ListFrom(JsonObject? redo)
    {
        if (redo?["parts"] is not JsonArray arr)
        {
            return null;
        }

        var parts = new List<RedoPart>();
        foreach (JsonNode? n in arr)
        {
            if (n is not JsonObject p || Json.Int(p, "i") is not { } i || i < 1 || parts.Any(x => x.I == i))
            {
                continue;
            }

            bool edited = Json.Bool(p, "edited") == true;
            // A negative or missing "left" is clamped to 0, so Left is never negative.
            parts.Add(new RedoPart(i, Math.Max(0, Json.Int(p, "left") ?? 0), Json.Str(p, "head") ?? "",
                edited, edited ? RevertRange.FromJson(p["reverts"]) : null));
        }

        return parts.Count == 0 ? null : parts.OrderBy(p => p.I).ToList();
    }

    /// <summary>What this trial would snap back with — the current attempt for a part
    /// never edited, so confirming without touching the box is a call to look at the
    /// new text rather than an error.</summary>
    public RevertRange RevertRun => Reverts ?? new RevertRange(I, I);
}

/// <summary>A contiguous run of parts: From..To inclusive.</summary>
public readonly record struct RevertRange(int From, int To)
{
    public static RevertRange? FromJson(JsonNode? node)
    {
        // Only a two-element array of integers with 1 <= from <= to is accepted, e.g. [2,4] gives
        // 2..4. [4,2], [0,3] or a three-element array gives null.
        return node is JsonArray { Count: 2 } a && a[0] is JsonValue x && a[1] is JsonValue y
            && x.TryGetValue(out int from) && y.TryGetValue(out int to) && from >= 1 && to >= from
            ? new RevertRange(from, to)
            : null;
    }
}

/// <summary>Split plan (<c>plan-split</c>). Estimate/confirm only (no rewriting).
/// <c>confirm</c> true when exceeding the device's parts limit.</summary>
public sealed record SplitPlan(int Parts, int EtaSec, bool Confirm)
{
    public static SplitPlan? From(JsonNode node)
    {
        // A plan needs an integer parts value of at least 1, otherwise the result is null. A
        // negative or missing eta is clamped to 0.
        return node is JsonObject o && Json.Int(o, "parts") is { } parts && parts >= 1
            ? new SplitPlan(parts, Math.Max(0, Json.Int(o, "eta_sec") ?? 0), Json.Bool(o, "confirm") == true)
            : null;
    }
}

/// <summary>Local history item. The app remembers but does not touch the
/// server. If <c>job_id</c> still exists on the server, diagnostics/reconstruction
/// is possible.</summary>
public sealed class HistoryItem
{
    public double At { get; init; }             // Unix seconds
    public string Input { get; init; } = "";
    public string Output { get; init; } = "";
    public IReadOnlyList<string> Warns { get; init; } = Array.Empty<string>();
    public int Regen { get; init; }
    public bool Edited { get; init; }
    public string Lang { get; init; } = "ja";    // Target language
    public string Form { get; init; } = "draft"; // Material form
    public string? JobId { get; init; }

    /// <summary>Remaining per-record redo count. Restored from the result.
    /// null means not acquired (plan resumption or old job) so only Empty
    /// display (not N/max).</summary>
    public int? RedoLeft { get; init; }

    /// <summary>The record already spent its one monthly generation on a redo, so a
    /// further redo stops partway and needs resuming rather than succeeding in place —
    /// the UI blocks it up front.</summary>
    public bool RedoMonthUsedUp { get; init; }

    public IReadOnlyList<RedoPart>? RedoParts { get; init; }
    public bool RedoEdited { get; init; }

    /// <summary>This item ended stopped: restoring reports it as
    /// stopped with its resume frontier, choices locked.</summary>
    public bool Partial { get; init; }

    public int? DoneParts { get; init; }
    public int? PartsTotal { get; init; }

    /// <summary>Reason for a failure. Null for done/stopped. Used for row
    /// tooltips and restoring error diagnostics (<see cref="Diagnostics.DiagnoseStatus"/>).</summary>
    public string? ErrorKey { get; init; }

    public string? Stop { get; init; }

    /// <summary>The item stopped with at least one part produced, so it can be opened
    /// as stopped. <c>Partial</c> alone is also true for an empty
    /// start, whose rows cannot be opened or diagnosed.</summary>
    public bool OpensAsStopped => Partial && DoneParts is > 0;

    public static HistoryItem? From(JsonNode node)
    {
        if (node is not JsonObject o)
        {
            // Unlike JobResult.From, a non-object entry gives null, so the caller can drop the
            // row.
            return null;
        }

        JsonObject? redo = o["redo"] as JsonObject;
        return new HistoryItem
        {
            At = Json.Double(o, "at") ?? 0.0,
            Input = Json.Str(o, "input") ?? "",
            Output = Json.Str(o, "output") ?? "",
            Warns = (o["warns"] as JsonArray ?? new JsonArray()).Select(n => (n as JsonValue)?.GetValue<string>()).Where(s => s != null).Select(s => s!).ToList(),
            Regen = Json.Int(o, "regen") ?? 0,
            Edited = Json.Bool(o, "edited") == true,
            Lang = Json.Str(o, "lang") is { } l && Units.WritingLanguages.Contains(l) ? l : "ja",
            JobId = Json.Str(o, "id"),
            RedoLeft = redo == null ? null : Json.Int(redo, "left"),
            RedoMonthUsedUp = JobResult.RedoMonthIsUsedUp(o["redo"] as JsonObject),
            RedoParts = RedoPart.ListFrom(o["redo"] as JsonObject),
            RedoEdited = (o["redo"] as JsonObject) is { } re && Json.Bool(re, "edited") == true,
            Form = Json.Str(o, "form") == "keypoints" ? "keypoints" : "draft",
            Partial = Json.Bool(o, "partial") == true,
            DoneParts = Json.Int(o, "done_parts"),
            PartsTotal = Json.Int(o, "parts_total"),
            ErrorKey = Json.Str(o, "error"),
            Stop = Json.Str(o, "stop"),
        };
    }
}
