/*
 * Holds per-language length limits for rewrites, onboarding and uploads, built from a JSON node or
 * from built-in defaults. From returns null unless lang and unit are present and the rewrite, onb
 * and upload objects each supply their positive integer limits. The optional points object falls
 * back to the rewrite bounds, and write_route falls back to false.
 */
using System.Text.Json.Nodes;

namespace PelraTia.App.Services;

public sealed record UnitsTable(string Lang, string Unit, int RewriteMin, int RewriteMax, int OnbTarget, int OnbPieceMin, int OnbWarmupMin, int OnbTaskMin, int UploadMinAny, int UploadMinFull, int UploadCap)
{
    public int PointsMin { get; init; }
    public int PointsMax { get; init; }
    public bool WriteRoute { get; init; }

    public int OnbSwapKeep => Unit == "words" ? 50 : 100;

    /// <summary>
    /// PointsMin and PointsMax of 0, as in a record built without setting them, fall back to the
    /// rewrite bounds; From never leaves them at 0.
    /// </summary>
    public (int Min, int Max) RewriteRange(string form) =>
        form == "keypoints" ? (PointsMin > 0 ? PointsMin : RewriteMin, PointsMax > 0 ? PointsMax : RewriteMax)
                            : (RewriteMin, RewriteMax);

    public static UnitsTable? From(JsonNode node)
    {
        if (node is not JsonObject o) return null;
        var lang = Json.Str(o, "lang");
        var unit = Json.Str(o, "unit");
        if (lang is null || unit is null) return null;
        if (o["rewrite"] is not JsonObject rw) return null;
        if (o["onb"] is not JsonObject onb) return null;
        if (o["upload"] is not JsonObject up) return null;
        // Zero and negative values count as absent, so they reject the table or trigger the points
        // fallback.
        int? Positive(JsonObject x, string k) { int? v = Json.Int(x, k); return v is > 0 ? v : null; }
        if (Positive(rw, "min") is not { } rMin) return null;
        if (Positive(rw, "max") is not { } rMax) return null;
        if (Positive(onb, "target") is not { } onbTarget) return null;
        if (Positive(onb, "piece_min") is not { } pieceMin) return null;
        if (Positive(onb, "warmup_min") is not { } warmupMin) return null;
        if (Positive(onb, "task_min") is not { } taskMin) return null;
        if (Positive(up, "min_any") is not { } minAny) return null;
        if (Positive(up, "min_full") is not { } minFull) return null;
        if (Positive(up, "cap") is not { } cap) return null;
        var pts = o["points"] as JsonObject;
        return new UnitsTable(lang, unit, rMin, rMax, onbTarget, pieceMin, warmupMin, taskMin, minAny, minFull, cap)
        {
            PointsMin = (pts is null ? null : Positive(pts, "min")) ?? rMin,
            PointsMax = (pts is null ? null : Positive(pts, "max")) ?? rMax,
            WriteRoute = Json.Bool(up, "write_route") ?? false
        };
    }

    /// <summary>
    /// Only "en" gets the word-based table; every other lang gets the ja table in chars, with Lang
    /// set to "ja".
    /// </summary>
    public static UnitsTable Fallback(string lang) => lang == "en"
        ? new("en", "words", 24, 14000, 2000, 50, 75, 90, 8000, 8000, 100000) { PointsMin = 5, PointsMax = 1900 }
        : new("ja", "chars", 50, 30000, 2000, 100, 150, 180, 8000, 8000, 200000) { PointsMin = 10, PointsMax = 4000 };
}
