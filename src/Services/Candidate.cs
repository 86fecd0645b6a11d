using System.Text.Json.Nodes;

namespace PelraTia.App.Services;

/// <summary>One candidate profile: its id, sample count, training family, date and optional use.</summary>
public sealed record Candidate(string Profile, int N, string Training, string? Date = null, string? Use = null)
{
    /// <summary>Parse one candidate row; a row without a profile, a positive count or a training
    /// family is no candidate (null).</summary>
    public static Candidate? From(JsonNode? node)
    {
        // A count of 0 or below rejects the whole row, as does an empty profile or training
        // string.
        if (node is not JsonObject o
            || Json.Str(o, "profile") is not { Length: > 0 } profile
            || Json.Int(o, "n") is not { } n || n <= 0
            || Json.Str(o, "training") is not { Length: > 0 } training)
            return null;
        // An empty use string becomes null, so a caller only needs to check for null.
        var use = Json.Str(o, "use");
        return new Candidate(profile, n, training, Json.Str(o, "date"), string.IsNullOrEmpty(use) ? null : use);
    }
}
