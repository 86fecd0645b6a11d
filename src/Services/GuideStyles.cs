/*
 * Parses held styles and slot state strictly and answers whether a style covers a given use and
 * language. In Has, a held entry whose Use is null matches every use.
 */
namespace PelraTia.App.Services;

using System.Text.Json.Nodes;

/// <summary>Held styles and slot state.</summary>
public sealed record GuideStyles(IReadOnlyList<GuideStyleHeld> Held, int Slots, bool NewOk, string BlockedBy) {
    
    /// <summary>True if a style exists for (use, lang).</summary>
    public bool Has(string use, string lang) =>
        Held.Any(s => s.Lang == lang && (s.Use is null || s.Use == use));

    /// <summary>Strict parse; malformed -> null.</summary>
    public static GuideStyles From(JsonNode node) {
        if (node is not JsonObject obj
            || obj["held"] is not JsonArray held
            || Json.Int(obj, "slots") is not { } slots
            || Json.Bool(obj, "new_ok") is not { } newOk) return null;
        var list = new List<GuideStyleHeld>();
        foreach (var n in held) {
            // One bad entry, either a non-object or one without lang, rejects the whole styles
            // object.
            if (n is not JsonObject s) return null;
            var lang = Json.Str(s, "lang");
            if (lang is null) return null;
            list.Add(new GuideStyleHeld(Json.Str(s, "use"), lang));
        }
        var blocked = Json.Str(obj, "blocked_by");
        // new_ok and blocked_by must agree: true needs no blocked_by and false needs one, so
        // new_ok false with no blocked_by gives null.
        return newOk != (blocked is null) ? null : new GuideStyles(list, slots, newOk, blocked);
    }
}
