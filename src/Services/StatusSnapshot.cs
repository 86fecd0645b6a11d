using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace PelraTia.App.Services;

/// <summary>One snapshot — the whole truth the window renders from. Parsed from a
/// status/snapshot reply; an absent member reads as none / empty, so the window can never show
/// a stale half-state. <c>model_ok</c> must be present for the reply to count as a snapshot.</summary>
public sealed class StatusSnapshot
{
    /// <summary>
    /// Defaults to "idle" so a snapshot with no state still renders as quiet.
    /// </summary>
    public string State { get; init; } = "idle";
    public string? Stage { get; init; }
    public bool ModelOk { get; init; }
    public string? CkptDate { get; init; }
    /// <summary>
    /// Null when the reply has no port; nothing else stands in for it.
    /// </summary>
    public int? Port { get; init; }
    public bool Mock { get; init; }
    public int Queue { get; init; }
    public string? ErrorKey { get; init; }
    public ProfileRef? Profile { get; init; }
    /// <summary>
    /// Only rows that ProfileRef.From accepts end up here; bad rows are dropped without a trace, so
    /// the list can be shorter than the reply's array.
    /// </summary>
    public IReadOnlyList<ProfileRef> Profiles { get; init; } = [];
    public string? Engine { get; init; }
    /// <summary>
    /// Null means the reply had no account object, which is not the same as false (an account
    /// object that says signed out).
    /// </summary>
    public bool? SignedIn { get; init; }
    public Trial? Trial { get; init; }
    public Quota? Quota { get; init; }
    public string? Provider { get; init; }
    /// <summary>
    /// False both when the account object is missing and when it has no can_resume value.
    /// </summary>
    public bool CanResume { get; init; }
    /// <summary>
    /// Rows that Candidate.From turns down are dropped, so every entry has a profile, a positive
    /// count and a training family.
    /// </summary>
    public IReadOnlyList<Candidate> Candidates { get; init; } = [];
    /// <summary>The language the write engine replies in.</summary>
    public string? WritingLang { get; init; }
    /// <summary>Each engine's training family → the profile generations there choose from.</summary>
    public IReadOnlyDictionary<string, ProfileRef> Styles { get; init; } = new Dictionary<string, ProfileRef>();
    /// <summary>The table the window converts measurements through; null when the engine sends none.</summary>
    public UnitsTable? UnitTable { get; init; }

    /// <summary>Whether the cloud engine is on.</summary>
    public bool IsCloud => Engine == "cloud";
    /// <summary>The one case where the window should open its own sign-in window.</summary>
    public bool AsksForSignIn => IsCloud && ErrorKey == "status_error_signin";

    /// <summary>The input form choice; a value outside the known forms reads as none.</summary>
    public string? Form { get; init; }
    /// <summary>Reopen the dialog after each round settles.</summary>
    public bool FormSwitch { get; init; }
    /// <summary>A text is parked to pick up.</summary>
    public bool Inbox { get; init; }
    /// <summary>"cloud" | "local" | null — an empty value reads as none.</summary>
    public string? KpUse { get; init; }
    /// <summary>The file input's shape; present even when file input is not the chosen way, so the
    /// window keeps its packing state (folder/recursive) while the choice is something else.</summary>
    public FilesStatus? Files { get; init; }
    /// <summary>The confirmed sweep is still walking — seed the bar and switch the button to cancel.</summary>
    public bool FilesJobRunning { get; init; }
    /// <summary>Where the corpus token stays now: "vault" / "file" / "plain".</summary>
    public string? TokenStore { get; init; }

    /// <summary>
    /// Returns null rather than throwing for anything other than a snapshot-shaped object.
    /// </summary>
    public static StatusSnapshot? From(JsonNode? node)
    {
        // Any reply that lacks model_ok, or is not an object at all, gives null, so a partial or
        // unrelated reply never replaces the snapshot the window is showing.
        if (node is not JsonObject o || !o.ContainsKey("model_ok")) return null;
        // Every member below falls back to a fixed default when absent: "idle" for state, false
        // for flags, 0 for the queue, and empty lists or null elsewhere.
        return new StatusSnapshot
        {
            State = Json.Str(o, "state") ?? "idle",
            Stage = Json.Str(o, "stage"),
            ModelOk = Json.Bool(o, "model_ok") ?? false,
            CkptDate = Json.Str(o, "ckpt_date"),
            Port = Json.Int(o, "port"),
            Mock = Json.Bool(o, "mock") ?? false,
            Queue = Json.Int(o, "queue") ?? 0,
            ErrorKey = Json.Str(o, "error"),
            Profile = ProfileRef.From(o["profile"]),
            Profiles = (o["profiles"] as JsonArray ?? []).Select(ProfileRef.From).Where(p => p is not null).Cast<ProfileRef>().ToList(),
            Engine = Json.Str(o, "engine"),
            SignedIn = (o["account"] as JsonObject) is { } a ? Json.Bool(a, "signed_in") : null,
            Trial = (o["account"] as JsonObject)?["trial"] is { } t ? Trial.From(t) : null,
            Quota = (o["account"] as JsonObject)?["quota"] is { } q ? Quota.From(q) : null,
            Provider = (o["account"] as JsonObject) is { } p2 && Json.Str(p2, "provider") is { Length: > 0 } pv ? pv : null,
            CanResume = (o["account"] as JsonObject) is { } p3 && (Json.Bool(p3, "can_resume") ?? false),
            Candidates = (o["candidates"] as JsonArray ?? []).Select(Candidate.From).Where(c => c is not null).Cast<Candidate>().ToList(),
            WritingLang = Json.Str(o, "lang"),
            Styles = o["styles"] is JsonObject gens
                ? gens.Select(kv => (kv.Key, ref_: ProfileRef.From(kv.Value))).Where(x => x.ref_ is not null)
                    .ToDictionary(x => x.Key, x => x.ref_!)
                : new Dictionary<string, ProfileRef>(),
            UnitTable = UnitsTable.From(o["units"]),
            Form = Json.Str(o, "form") is { } f && InputForm.Forms.Contains(f) ? f : null,
            FormSwitch = Json.Bool(o, "form_switch") ?? false,
            Inbox = Json.Bool(o, "inbox") ?? false,
            KpUse = Json.Str(o, "kp_use") is { Length: > 0 } ku ? ku : null,
            Files = FilesStatus.From(o["files"]),
            FilesJobRunning = Json.Bool(o, "files_job") ?? false,
            TokenStore = Json.Str(o, "token_store"),
        };
    }
}

/// <summary>A profile generation's id and date — <c>Sid</c> is the full id the save wire takes
/// verbatim; a legacy row answers as a bare id, parsed here. <c>Date</c> is the date it was written
/// (null when the engine does not have it).</summary>
public sealed record ProfileRef(string Sid, string? Date = null)
{
    /// <summary>The dropdown/summary label: the id stays whole and the date rides along, empty
    /// dates dropping out.</summary>
    public string MenuTitle => string.IsNullOrEmpty(Date) ? Sid : $"{Sid}  {Date}";

    /// <summary>Parse one profile row — the object shape, or a bare id string with no date;
    /// nothing else is a profile (null).</summary>
    public static ProfileRef? From(JsonNode? node)
    {
        // A bare non-empty string is a legacy row: the string becomes the id and there is no date.
        if (node is JsonValue v && v.TryGetValue<string>(out var bare) && !string.IsNullOrEmpty(bare))
            return new ProfileRef(bare, null);
        // An object counts only when its sid is non-empty; an empty string id is rejected just
        // like a missing one.
        if (node is JsonObject o && Json.Str(o, "sid") is { Length: > 0 } id)
            return new ProfileRef(id, Json.Str(o, "date"));
        return null;
    }
}
