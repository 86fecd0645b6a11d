namespace PelraTia.App.Services;

using System.Text.Json.Nodes;

/// <summary>Retrain purchase state.</summary>
public sealed record GuideRetrain(bool CanBuy, int? Price, int Held, double? ExpiresAt = null, string Reason = null) {
    
    /// <summary>Parse the retrain object. Returns null if malformed.</summary>
    public static GuideRetrain From(JsonNode node) => node is JsonObject o
        && Json.Bool(o, "can_buy") is { } canBuy
        && Json.Int(o, "held") is { } held && held >= 0
        && Json.Int(o, "price") is var price
        && !(price is <= 0 || (canBuy && price is null))
        ? new GuideRetrain(canBuy, price, held, Json.Double(o, "expires_at") is { } exp && exp > 0d ? exp : null, canBuy ? null : Json.Str(o, "reason"))
        : null;
}
