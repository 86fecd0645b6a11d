using System.Text.Json.Nodes;

namespace PelraTia.App.Services;

/// <summary>
/// What the training selection reports: how many units came in, how many were used, how many
/// characters were used, and how many were dropped for each reason.
/// </summary>
public sealed class TrainSelection
{
    /// <summary>The drop reasons, in the order they are reported.</summary>
    public static readonly string[] Reasons = {
        "short_or_long", "not_ja", "list", "url_symbols", "twin", "register", "ai_like", "near_dup", "over_budget", "not_lang"
    };

    /// <summary>
    /// Counts read absent as 0, so a missing field cannot be told from a real zero.
    /// </summary>
    public int UnitsIn { get; init; }
    public int UnitsUsed { get; init; }
    public int CharsUsed { get; init; }
    public IReadOnlyList<(string Reason, int Count)> Dropped { get; init; } = Array.Empty<(string, int)>();

    /// <summary>Reads the selection; null when the node is not an object.</summary>
    public static TrainSelection? From(JsonNode? node)
    {
        if (node is not JsonObject o) return null;
        // Drops are listed in the order of Reasons, not the order of the JSON; reasons not in
        // Reasons, and counts of zero or below, are left out.
        var dropped = new List<(string, int)>();
        // A missing or non-object "dropped" gives an empty list rather than null.
        if (o["dropped"] is JsonObject d)
            foreach (var r in Reasons)
                if (Json.Int(d, r) is { } n && n > 0) dropped.Add((r, n));
        return new TrainSelection
        {
            UnitsIn = Json.Int(o, "units_in") ?? 0,
            UnitsUsed = Json.Int(o, "units_used") ?? 0,
            CharsUsed = Json.Int(o, "chars_used") ?? 0,
            Dropped = dropped,
        };
    }
}
