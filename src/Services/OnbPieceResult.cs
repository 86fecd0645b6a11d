using System.Text.Json.Nodes;

namespace PelraTia.App.Services;

/// <summary>
/// The piece job's result: how many characters came back, the target, and how many pieces there
/// were. A missing or non-object node reads as nothing returned.
/// </summary>
public sealed record OnbPieceResult(int Chars, int Target, int Pieces)
{
    /// <summary>
    /// Each missing or non-integer field falls back on its own: chars and pieces to 0, the target
    /// to 2000.
    /// </summary>
    public static OnbPieceResult From(JsonNode? node)
    {
        // An empty object stands in for a null or non-object node, so every field takes its
        // default.
        var o = node as JsonObject ?? new JsonObject();
        return new OnbPieceResult(
            Json.Int(o, "chars") ?? 0,
            Json.Int(o, "target") ?? 2000,
            Json.Int(o, "n") ?? 0);
    }
}
