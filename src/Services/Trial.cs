using System;
using System.Text.Json.Nodes;

namespace PelraTia.App.Services;

/// <summary>The trial window. <c>Limit</c> is the cap, <c>Used</c> what was reserved against it,
/// <c>Left</c> what remains.</summary>
public sealed record Trial(int Limit, int Used)
{
    /// <summary>
    /// Clamped at 0, so Limit 5 with Used 7 gives Left 0, not -2.
    /// </summary>
    public int Left => Math.Max(0, Limit - Used);
    /// <summary>
    /// Only a positive limit and a non-negative used make a trial; anything else, or a missing
    /// value, gives null.
    /// </summary>
    public static Trial? From(JsonNode? node) =>
        node is JsonObject o && Json.Int(o, "limit") is { } limit && Json.Int(o, "used") is { } used && limit > 0 && used >= 0
            ? new Trial(limit, used)
            : null;
}
