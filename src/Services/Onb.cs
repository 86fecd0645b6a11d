using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace PelraTia.App.Services;

public sealed record OnbFile(int N, string Name, string Type, int Units, int Chars, string? Error);
public sealed record OnbSender(string Addr, int N, bool Picked);
public sealed record OnbMaskedItem(string W, string Kind, int N, bool Kept);
public sealed record OnbMaskWord(string W, string Kind);

/// <summary>What a memory upload (an archive or mailbox of the author's own text) found: the files
/// it read, the counts, the senders it saw and the personal words it masked. The texts themselves
/// are never here.</summary>
public sealed class OnbUpload
{
    public IReadOnlyList<OnbFile> Files { get; init; } = Array.Empty<OnbFile>();
    public int Units { get; init; }
    public int Chars { get; init; }
    public int Counted { get; init; }
    public int MinAny { get; init; } = 8000;
    public int MinFull { get; init; } = 8000;
    public int Cap { get; init; } = 200000;
    public int BoilerLines { get; init; }
    public IReadOnlyDictionary<string, int> Excluded { get; init; } = new Dictionary<string, int>();
    public int MboxCapped { get; init; }
    public IReadOnlyList<OnbSender> Senders { get; init; } = Array.Empty<OnbSender>();
    public bool StoredTexts { get; init; }
    public int MaskedPlaces { get; init; }
    public int MaskedKept { get; init; }
    public IReadOnlyList<OnbMaskedItem> MaskedItems { get; init; } = Array.Empty<OnbMaskedItem>();
    public int MaskedMore { get; init; }
    public IReadOnlyList<OnbMaskWord> MaskWords { get; init; } = Array.Empty<OnbMaskWord>();
    /// <summary>The reply's fired_counted; null when the reply carries none.</summary>
    public int? FiredCounted { get; init; }

    /// <summary>Reads an upload from a reply: the counts, the excluded set, the senders and the
    /// masked places sit under "import"; the files, the mask words and the stored flag at the top.</summary>
    public static OnbUpload From(JsonObject d)
    {
        // A reply without "import" still parses: every count then takes its default, such as
        // MinAny 8000 and Cap 200000.
        var imp = d["import"] as JsonObject ?? new JsonObject();
        var excluded = new Dictionary<string, int>();
        if (imp["excluded"] is JsonObject ex)
            foreach (var kv in ex)
                if (Json.Int(ex, kv.Key) is { } e) excluded[kv.Key] = e;
        var masked = imp["masked"] as JsonObject ?? new JsonObject();
        var items = new List<OnbMaskedItem>();
        // Items with a missing or empty "w" are skipped; any kind other than "company" becomes
        // "name", so Kind is always one of the two.
        foreach (var node in masked["items"] as JsonArray ?? new JsonArray())
            if (node is JsonObject o && Json.Str(o, "w") is { Length: > 0 } wt)
                items.Add(new OnbMaskedItem(wt,
                    Json.Str(o, "k") == "company" ? "company" : "name",
                    Json.Int(o, "n") ?? 0, Json.Bool(o, "kept") ?? false));
        var words = new List<OnbMaskWord>();
        foreach (var node in d["mask_words"] as JsonArray ?? new JsonArray())
            if (node is JsonObject o && Json.Str(o, "w") is { Length: > 0 } wt)
                words.Add(new OnbMaskWord(wt, Json.Str(o, "k") == "company" ? "company" : "name"));
        var senders = new List<OnbSender>();
        // A sender needs an "addr"; an empty address is kept here, unlike empty mask words.
        foreach (var node in imp["senders"] as JsonArray ?? new JsonArray())
            if (node is JsonObject o && Json.Str(o, "addr") is { } addr)
                senders.Add(new OnbSender(addr,
                    Json.Int(o, "n") ?? 0, Json.Bool(o, "picked") ?? false));
        var files = new List<OnbFile>();
        // A file entry without a numeric "n" is dropped; Type becomes "" when absent, while Name
        // and Error may stay null.
        foreach (var node in d["files"] as JsonArray ?? new JsonArray())
            if (node is JsonObject o && Json.Int(o, "n") is { } n)
                files.Add(new OnbFile(n, Json.Str(o, "name"), Json.Str(o, "type") ?? "",
                    Json.Int(o, "units") ?? 0, Json.Int(o, "chars") ?? 0, Json.Str(o, "error")));
        return new OnbUpload
        {
            Files = files,
            Units = Json.Int(imp, "units") ?? 0, Chars = Json.Int(imp, "chars") ?? 0,
            Counted = Json.Int(imp, "counted_chars") ?? 0,
            MinAny = Json.Int(imp, "min_any") ?? 8000, MinFull = Json.Int(imp, "min_full") ?? 8000,
            Cap = Json.Int(imp, "cap") ?? 200000,
            BoilerLines = Json.Int(imp, "boiler_lines") ?? 0, Excluded = excluded,
            MboxCapped = Json.Int(imp, "mbox_capped") ?? 0, Senders = senders,
            StoredTexts = Json.Bool(d, "stored_texts") ?? false,
            MaskedPlaces = Json.Int(masked, "n") ?? 0, MaskedKept = Json.Int(masked, "kept") ?? 0,
            MaskedItems = items, MaskedMore = Json.Int(masked, "more") ?? 0,
            MaskWords = words,
            FiredCounted = Json.Int(d, "fired_counted")};
    }
}

/// <summary>
/// The session state parsed from a reply, with Upload filled only on the upload route.
/// </summary>
public sealed class OnbSession
{
    public string Sid { get; init; } = "";
    public string Use { get; init; } = "";
    public int Pieces { get; init; }
    public int Chars { get; init; }
    /// <summary>
    /// Defaults to 2000 when neither the reply nor the session carries a target.
    /// </summary>
    public int Target { get; init; } = 2000;
    public int MinAny { get; init; } = 8000;
    public double Started { get; init; }
    public string Route { get; init; }
    /// <summary>
    /// Null unless Route is exactly "upload".
    /// </summary>
    public OnbUpload Upload { get; init; }
    public string Lang { get; init; } = "ja";
    public string Unit { get; init; } = "chars";  // the step's length unit
    // the write_route choice from the limits, null when the step carries none
    public bool? WriteRoute { get; init; }

    /// <summary>The session object from a reply; null when the reply is not an object or carries
    /// no id. An upload route brings its upload summary along.</summary>
    public static OnbSession From(JsonNode node)
    {
        if (node is not JsonObject d) return null;
        // the session may ride inside under "session"; the limits sit beside it or inside it
        var s = d["session"] as JsonObject ?? d;
        // The id is looked up in the session object first, then as "sid" on the outer reply; an
        // absent or empty id makes the whole reply yield null.
        var sid = Json.Str(s, "id") ?? Json.Str(d, "sid") ?? "";
        if (sid.Length == 0) return null;
        var route = Json.Str(s, "route") ?? Json.Str(d, "route");
        // A top-level "limits" wins over one nested in the session; with neither, MinAny stays
        // 8000 and WriteRoute stays null.
        var limits = d["limits"] as JsonObject ?? s["limits"] as JsonObject;
        // the session's own lang, limited to the writing languages
        var lang = Json.Str(s, "lang") ?? Json.Str(d, "lang");
        // A lang outside Units.WritingLanguages falls back to "ja" rather than passing through, so
        // Unit below is always derived from a supported language when the reply names no unit.
        if (lang is null || Array.IndexOf(Units.WritingLanguages, lang) < 0) lang = "ja";
        return new OnbSession
        {
            Sid = sid,
            Use = Json.Str(s, "use") ?? "",
            Pieces = (s["pieces"] as JsonArray)?.Count ?? (Json.Int(d, "pieces") ?? 0),
            Chars = Json.Int(d, "chars") ?? (Json.Int(s, "chars") ?? 0),
            Target = Json.Int(d, "target") ?? (Json.Int(s, "target") ?? 2000),
            Started = Json.Double(s, "started") ?? (Json.Double(d, "started") ?? 0.0),
            Route = route,
            Upload = route == "upload" ? OnbUpload.From(d) : null,
            MinAny = limits is null ? 8000 : (Json.Int(limits, "min_any") ?? 8000),
            WriteRoute = limits is null ? null : Json.Bool(limits, "write_route"),
            Lang = lang,
            Unit = Json.Str(d, "unit") ?? Units.UnitOf(lang)};
    }
}
