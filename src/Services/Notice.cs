using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace PelraTia.App.Services;

/// <summary>The billing notice keys the engine echoes in a <c>notice</c> field; the window renders
/// its own copy of each.</summary>
public static class Notice
{
    /// <summary>The closed set the engine emits; anything else is no notice.</summary>
    public static readonly IReadOnlySet<string> Keys = new HashSet<string>
    {
        "monthly_result_active", "monthly_result_starting",
        "monthly_result_past_due", "monthly_result_failed", "monthly_result_card_declined",
    };

    /// <summary>The key a status/heal object carries, or null.</summary>
    public static string? KeyIn(JsonNode? node) => node is JsonObject o && Json.Str(o, "notice") is { } key && Keys.Contains(key) ? key : null;

    /// <summary>The keys shown as a warning band.</summary>
    public static bool IsWarning(string key) => key is "monthly_result_past_due" or "monthly_result_failed" or "monthly_result_card_declined";
}
