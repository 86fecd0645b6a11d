/*
 * Supplies lenient typed readers over JsonObject fields, which TrainStatus.From uses to parse
 * status payloads without exceptions.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PelraTia.App.Services;

internal static class Json
{
    // Lenient accessors: a missing or mistyped field reads as null.
    public static string? Str(this JsonObject o, string k) =>
        o.TryGetPropertyValue(k, out var n) && n is JsonValue v && v.TryGetValue<string>(out var s)
            ? s : null;

    /// <summary>
    /// Unlike Str and Int, Bool and Double are not extension methods, so callers pass the object as
    /// an argument.
    /// </summary>
    public static bool? Bool(JsonObject o, string k) =>
        o.TryGetPropertyValue(k, out var n) && n is JsonValue v && v.TryGetValue<bool>(out var b) ? b : null;

    public static int? Int(this JsonObject o, string k) =>
        o.TryGetPropertyValue(k, out var n) && n is JsonValue v && v.TryGetValue<int>(out var i) ? i : null;

    public static double? Double(JsonObject o, string k) =>
        o.TryGetPropertyValue(k, out var n) && n is JsonValue v && v.TryGetValue<double>(out var d) ? d : null;
}
