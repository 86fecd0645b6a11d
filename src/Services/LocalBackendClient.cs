using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace PelraTia.App.Services;

public sealed record KpAssembled(string Text, int Chars, int Lines, int Blocks, string Error)
{
    /// <summary>Parse a plugin's /api/assemble response. Null when Text is missing.</summary>
    public static KpAssembled From(JsonNode node)
    {
        // Anything other than a JSON object, or an object without a string "text", yields null
        // rather than a partial result.
        if (node is not JsonObject o || Json.Str(o, "text") is not { } text) return null;
        // A missing "chars" falls back to the text length, so "abc" gives 3; missing line and
        // block counts become 0.
        return new KpAssembled(text, Json.Int(o, "chars") ?? text.Length,
            Json.Int(o, "lines") ?? 0, Json.Int(o, "blocks") ?? 0, Json.Str(o, "error"));
    }
}

public sealed record KpStoredValues(
    IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> Values,
    string Owner,
    bool AccountLoading)
{
    /// <summary>Parse a plugin's /api/stored-values response. Null on a malformed body.</summary>
    public static KpStoredValues From(JsonNode node)
    {
        if (node is not JsonObject o) return null;
        var values = new Dictionary<string, IReadOnlyDictionary<string, string>>();
        if (o["values"] is JsonObject vals)
        {
            foreach (var (section, node2) in vals)
            {
                if (node2 is not JsonObject obj) continue;
                var inner = new Dictionary<string, string>();
                // Only string values are kept; numbers, booleans, nulls and nested objects are
                // dropped silently.
                foreach (var (key, v) in obj)
                    if (v is JsonValue jv && jv.TryGetValue<string>(out var s))
                        inner[key] = s;
                // Sections left with no string values are omitted, so callers never see an empty
                // inner dictionary.
                if (inner.Count > 0) values[section] = inner;
            }
        }
        // A missing "account_loading" is read as false.
        return new KpStoredValues(values, Json.Str(o, "owner"), Json.Bool(o, "account_loading") ?? false);
    }
}

/// <summary>Provider-aware wording for the choose confirm dialog.</summary>
public static class ChooseConfirm
{
    public const string TesterProvider = "tester";

    /// <summary>
    /// Confirm-dialog body key for a provider. The tester provider gets its own copy; every
    /// other provider shares the generic wording.
    /// </summary>
    public static string ConfirmBodyKey(string provider) => provider switch
    {
        TesterProvider => "trial_choose_confirm_body_tester",
        _ => "trial_choose_confirm_body",
    };
}
