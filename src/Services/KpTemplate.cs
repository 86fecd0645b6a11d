using System.Text.Json.Nodes;

namespace PelraTia.App.Services;

/// <summary>
/// One field of a loaded schema: its id, its label, whether it takes several lines, and the
/// keys of its name, hint and example.
/// </summary>
public sealed record KpField(
    string Id, string Label, bool Multi,
    string NameKey, string HintKey, string ExampleKey)
{
    public static KpField? From(JsonNode? node)
    {
        // Anything other than an object is skipped, not an error.
        if (node is not JsonObject o) return null;
        var id = Json.Str(o, "id");
        var name = Json.Str(o, "name");
        var hint = Json.Str(o, "hint");
        var example = Json.Str(o, "example");
        // A field needs a non-empty id and all three keys; an empty name, hint or example is kept,
        // only a missing one drops the field.
        if (string.IsNullOrEmpty(id) || name is null || hint is null || example is null) return null;
        // The label may be missing; multi defaults to single-line when not given.
        return new KpField(id, Json.Str(o, "label"), Json.Bool(o, "multi") ?? false, name, hint, example);
    }
}

/// <summary>
/// A loaded generate-preset schema: what it is for (<c>use</c>), what it is currently set to
/// (<c>current_use</c>), and its fields in display order.
/// </summary>
/// <param name="Labels">Whether the schema uses labels; true when not given.</param>
public sealed record KpSchema(string Use, string? CurrentUse, bool Labels, IReadOnlyList<KpField> Fields)
{
    public static KpSchema? From(JsonNode? node)
    {
        // A schema needs a "use"; a missing or non-array "fields" reads as empty.
        if (node is not JsonObject o || Json.Str(o, "use") is not { } use) return null;
        // Fields that fail KpField.From are dropped and the rest keep their order; with none left
        // the whole schema is null.
        var fields = (o["fields"] as JsonArray ?? [])
            .Select(KpField.From).Where(f => f is not null).Select(f => f!).ToList();
        return fields.Count == 0
            ? null
            : new KpSchema(use, Json.Str(o, "current_use"), Json.Bool(o, "labels") ?? true, fields);
    }

    /// <summary>Same shape and wording: re-pushing an unchanged schema must not touch the window's boxes.</summary>
    public bool SameAs(KpSchema? other) =>
        other is not null && Use == other.Use && CurrentUse == other.CurrentUse && Labels == other.Labels
        && Fields.Count == other.Fields.Count && Fields.Zip(other.Fields).All(p => p.First == p.Second);
}
