using System.Text.Json;
using System.Text.Json.Nodes;

namespace PelraTia.App.Services;

/// A sample's in-progress state: its drafts (one per shot), which of each shot's variants
/// is selected, and the hand-typed paste text — restored when the sample is opened again.
public sealed record OnbTask(
    string Prompt, string? Material, int? Scene, bool Warm, bool HasAlts)
{
    public static readonly OnbTask Empty = new("", null, null, false, false);
}

public sealed record OnbUse(string Id, string Label, int Len);

public sealed class OnbStore
{
    private readonly string _path;
    private readonly JsonObject _root;

    /// How many recent samples each language keeps.
    private const int SidsKept = 8;

    public OnbStore(string path)
    {
        _path = path;
        _root = Read(path);
    }

    /// Where the store keeps its file, inside the application support directory.
    public static string DefaultPath => Path.Combine(AppPaths.SupportDir, "onboarding.json");

    /// <summary>
    /// Reads and writes the "ja" marker only.
    /// </summary>
    public string? LastSid { get => LastSidFor("ja"); set => SetLastSid(value, "ja"); }

    /// The sample edited most recently IN THAT LANGUAGE — each language resumes its own sample.
    public string? LastSidFor(string lang) => _root.Str(SidKey(lang));

    /// This language's recent samples, most recent first — the last edited sample, then
    /// the ones kept in the language's recent list.
    public IReadOnlyList<string> SidsFor(string lang) {
        var list = new List<string>();
        var last = LastSidFor(lang);
        if (last is not null && last.Length > 0) list.Add(last);
        if ((_root["recent"] as JsonObject)?[lang] is JsonArray a)
            foreach (var node in a)
                if (node is JsonValue v && v.TryGetValue<string>(out var sid)
                    && sid.Length > 0 && !list.Contains(sid))
                    list.Add(sid);
        return list;
    }

    public void SetLastSid(string? sid, string lang) {
        // A null sid clears both this language's marker and its recent list.
        if (sid is null) { _root.Remove(SidKey(lang)); (_root["recent"] as JsonObject)?.Remove(lang); }
        else {
            // Other samples are read before the marker is overwritten, so the new sid goes first
            // and at most seven others follow, giving eight in all with no duplicate.
            var prev = SidsFor(lang).Where(s => s != sid).Take(SidsKept - 1).ToList();
            _root[SidKey(lang)] = sid;
            var a = new JsonArray { sid };
            foreach (var p in prev) a.Add(p);
            Section("recent")[lang] = a;
        }
        Save();
    }

    /// A deleted sample leaves nothing to resume: the active marker AND every list entry go.
    public void DropSid(string sid) {
        // The matching keys are copied with ToList first, because removing from a JsonObject while
        // enumerating it would throw. The prefix matches both "last_sid" and keys like
        // "last_sid.en".
        foreach (var (k, _) in _root.Where(
            p => p.Key.StartsWith("last_sid", StringComparison.Ordinal) && _root.Str(p.Key) == sid).ToList())
            _root.Remove(k);
        if (_root["recent"] is JsonObject recent)
            foreach (var lang in recent.Select(p => p.Key).ToList())
                if (recent[lang] is JsonArray a)
                    for (int i = a.Count - 1; i >= 0; i--)
                        if (a[i] is JsonValue v && v.TryGetValue<string>(out var s) && s == sid) a.RemoveAt(i);
        Save();
    }

    /// <summary>
    /// "ja" keeps the bare "last_sid" key, and any other language gets a suffix, for example "en"
    /// becomes "last_sid.en".
    /// </summary>
    private static string SidKey(string lang) => lang == "ja" ? "last_sid" : "last_sid." + lang;

    public string? Draft(string sid, int idx)
        => (_root["drafts"] as JsonObject)?.Str($"{sid}.{idx}");

    public void SetDraft(string text, string sid, int idx) {
        var d = Section("drafts");
        if (text.Length == 0) d.Remove($"{sid}.{idx}"); else d[$"{sid}.{idx}"] = text;
        Save();
    }

    public string? PasteDraft(string sid) => (_root["paste"] as JsonObject)?.Str(sid);

    public void SetPasteDraft(string text, string sid) {
        var d = Section("paste");
        // trimmed-empty is empty: nothing but whitespace is stored as nothing
        if (text.Trim().Length == 0) { if (!d.Remove(sid)) return; } else d[sid] = text;
        Save();
    }

    public void ClearDraft(string sid, int idx) {
        // Saves only when an entry was actually removed.
        if (_root["drafts"] is JsonObject d && d.Remove($"{sid}.{idx}")) Save();
    }

    public Dictionary<int, int> Variants(string sid) {
        var m = new Dictionary<int, int>();
        if ((_root["variants"] as JsonObject)?[sid] is JsonObject v)
            foreach (var (k, _) in v)
                if (int.TryParse(k, out var i) && v.Int(k) is int n) m[i] = n;
        return m;
    }

    public void SetVariants(IReadOnlyDictionary<int, int> variants, string sid) {
        var o = new JsonObject();
        foreach (var (i, v) in variants) o[i.ToString()] = v;
        // Replaces the sample's whole variant map, and an empty dictionary stores an empty object.
        Section("variants")[sid] = o;
        Save();
    }

    /// Drops one sample's whole progress — every draft, its variant choices, its paste draft,
    /// and its place in the recent lists.
    public void Forget(string sid, int upTo) {
        // Drafts are keyed "sid.idx" for indices 0 to upTo. A negative upTo still clears index 0.
        if (_root["drafts"] is JsonObject d) for (int i = 0; i <= Math.Max(upTo, 0); i++) d.Remove($"{sid}.{i}");
        (_root["variants"] as JsonObject)?.Remove(sid);
        (_root["paste"] as JsonObject)?.Remove(sid);
        DropSid(sid);
    }

    private JsonObject Section(string name) {
        if (_root[name] is JsonObject o) return o;
        var n = new JsonObject();
        _root[name] = n;
        return n;
    }

    private static JsonObject Read(string path) {
        // A missing, unreadable or non-object file starts an empty store instead of throwing.
        try { return JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? new JsonObject(); }
        catch { return new JsonObject(); }
    }

    private void Save()
    {
        // Failures are logged, not thrown, and the in-memory state stays ahead of the file until
        // the next successful save.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Writes to a temp file, then moves it over the real one, so a failed write leaves the
            // previous file in place.
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, _root.ToJsonString());
            File.Move(tmp, _path, overwrite: true);
        }
        catch (Exception e) { NativeLog.Write($"onb: the draft store could not be written ({e.GetType().Name})"); }
    }
}
