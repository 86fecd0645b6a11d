/*
 * Turns a JSON object into account and training info. GuideInfo.From needs only a boolean
 * signed_in and fails with null otherwise. The train and training sub-objects go to their own From
 * parsers, which may return null without failing the whole parse.
 */
namespace PelraTia.App.Services;

using System.Text.Json.Nodes;

/// <summary>The `training:` block — current training state, the running job and the last run's status.</summary>
public sealed record GuideTraining(string State, GuideRunning Running, int Candidates, string LastStatus) {
    /// <summary>
    /// A non-object node, or a missing state or candidates, yields null; running is passed on
    /// unchecked, and LastStatus stays null unless last is an object.
    /// </summary>
    public static GuideTraining From(JsonNode node) => node is JsonObject o
        && Json.Str(o, "state") is { } state
        && Json.Int(o, "candidates") is { } candidates
        ? new GuideTraining(state, GuideRunning.From(o["running"]), candidates, o["last"] is JsonObject last ? Json.Str(last, "status") : null) : null;
}

/// <summary>Account and training info: sign-in state, style per use and the training settings.</summary>
public sealed class GuideInfo {
    public bool SignedIn { get; init; }
    public bool HasStyle { get; init; }
    /// <summary>
    /// Starts empty, so a missing uses object gives an empty map rather than null.
    /// </summary>
    public IReadOnlyDictionary<string, string> Uses { get; init; } = new Dictionary<string, string>();
    public GuideTrain Train { get; init; }
    public GuideTraining Training { get; init; }
    public string ErrorKey { get; init; }

    /// <summary>Strict parse; malformed/structurally invalid → null.</summary>
    public static GuideInfo From(JsonNode node) {
        if (node is not JsonObject o || Json.Bool(o, "signed_in") is not { } signedIn) return null;
        var uses = new Dictionary<string, string>();
        if (o["uses"] is JsonObject usesObj)
            foreach (var (sid, n) in usesObj) if (n is JsonValue v && v.TryGetValue<string>(out var use)) uses[sid] = use;
        return new GuideInfo {
            SignedIn = signedIn,
            HasStyle = Json.Bool(o, "has_style") ?? false,
            Train = GuideTrain.From(o["train"]),
            Training = GuideTraining.From(o["training"]),
            Uses = uses,
            ErrorKey = Json.Str(o, "error"),
        };
    }
}
