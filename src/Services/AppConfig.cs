using System.Text.Json;
using System.Text.Json.Nodes;

namespace PelraTia.App.Services;

/// <summary>
/// The native layer's view of <c>settings/config.json</c>, a file shared with the switcher
/// (main.py), which owns most of its keys. This reader tolerates every key it does not know,
/// and the writer merges into the existing object so those keys round-trip untouched.
/// </summary>
/// <remarks>
/// Decides, at startup, whether this native app is a STANDALONE client (no server_url) or a
/// THIN one (server_url present, developer override).
///
/// Absence of the key is the normal case and means STANDALONE.
///
/// Validation here is deliberately small. The config file is USER-EDITABLE, so a missing
/// file, a missing key, an empty value, a malformed URL, or an unparsable document must all
/// fall back to STANDALONE rather than throw - and a fallback is not silent, it is logged.
/// </remarks>
public sealed class AppConfig
{
    /// <summary>
    /// The remote SWITCHER server's URL when - and only when - this process was pointed at
    /// one. <c>null</c> is the answer on every machine with no config.json or no usable
    /// server_url: <i>standalone</i>.
    /// </summary>
    public string? ServerUrl { get; set; }

    /// <summary>The folder the copy catalogues are read from; null = the app's own copy folder.</summary>
    public string? CopyDir { get; set; }

    /// <summary>Training-sample-harvest session id; null = unset.</summary>
    public string? TrainSid { get; set; }
    /// <summary>The capture/paste hotkey chords; null = the default.</summary>
    public string? HotkeyCapture { get; set; }
    /// <summary>
    /// The paste chord follows the same rule as the capture chord above it: null means the default,
    /// and Save leaves the stored key as it was.
    /// </summary>
    public string? HotkeyPaste { get; set; }
    /// <summary>
    /// The saved WRITING-LANGUAGE preference - the language every OUTPUT is written in,
    /// independent of the UI language.
    /// </summary>
    /// <remarks>
    /// Absent or blank = no preference.
    /// </remarks>
    public string? WritingLang { get; set; }
    /// <summary>The INPUT-FORM choice<c>"image" | "auto" | "ink"</c>, or null (= "auto").</summary>
    public string? InputFormChoice { get; set; }
    /// <summary>Training keypoint-detector MODE: default <c>"below_ocr"</c>, or <c>"local_pseudo_label"</c>.</summary>
    public string? KeypointMode { get; set; }
    /// <summary>
    /// Never throws for a missing, unreadable or non-object file; each of those paths returns an
    /// all-null config, which reads as standalone, and writes one log line saying why.
    /// </summary>
    public static AppConfig Load()
    {
        string path = AppPaths.ConfigPath;
        if (!File.Exists(path))
        {
            NativeLog.Write($"config: {path} not there; standalone (the bundled server)");
            return new AppConfig();
        }

        AppConfig config;
        try
        {
            // Parse throws JsonException for valid JSON that is not an object (an array or a bare
            // number), so that case lands in the same catch as malformed text.
            config = Parse(File.ReadAllText(path, System.Text.Encoding.UTF8));
        }
        catch (Exception ex)
        {
            // Unreadable or not JSON: fall back, but SAY so.
            NativeLog.Write($"config: {path} unreadable ({ex.Message}); standalone (the bundled server)");
            return new AppConfig();
        }

        NativeLog.Write($"config: read {path} " +
            (config.ServerUrl is null ? "no server_url; standalone (the bundled server)"
                                      : $"server_url={config.ServerUrl} (developer override: thin client)"));
        return config;
    }

    /// <summary>
    /// Parse the keys this class knows out of a config JSON document; blank or non-string
    /// values read as absent, and an unusable server_url is logged and ignored.
    /// </summary>
    internal static AppConfig Parse(string json)
    {
        if (JsonNode.Parse(json) is not JsonObject root)
            throw new JsonException("not an object");

        string? raw = Str(root, "server_url");
        string? normalized = NormalizeUrl(raw);
        // A usable server_url and an absent one are both silent here; only a present value that
        // NormalizeUrl rejects is logged.
        if (raw is not null && normalized is null)
            NativeLog.Write($"config: server_url \"{raw}\" is not an http(s) address; ignored (standalone)");

        return new AppConfig
        {
            ServerUrl = normalized,
            CopyDir = Str(root, "copy_dir"),
            TrainSid = Str(root, "train_sid"),
            HotkeyCapture = Str(root, "hotkey_capture"),
            HotkeyPaste = Str(root, "hotkey_paste"),
            WritingLang = Str(root, "writing_lang"),
            InputFormChoice = Str(root, "input_form"),
            KeypointMode = Str(root, "keypoint_mode"),
        };
    }

    /// <summary>
    /// Whether the settings page shows the server-address section: true when a switcher
    /// address is configured.
    /// </summary>
    public bool ShowsServerSettings => ServerUrl is not null;

    /// <summary>Null when missing, not a string, or blank - the fallback reads as standalone.</summary>
    private static string? Str(JsonObject o, string key)
        => o.TryGetPropertyValue(key, out JsonNode? n) && n is JsonValue v
           && v.TryGetValue<string>(out string? s) && !string.IsNullOrWhiteSpace(s) ? s : null;

    /// <summary>
    /// Write this state to <c>settings/config.json</c>.
    /// Merges into the EXISTING object rather than rewriting the file, so every key this
    /// writer does not own is untouched and the switcher's own dialect round-trips; an
    /// existing file that cannot be read or parsed is left as it is and the save is skipped, with a log line.
    /// </summary>
    public void Save()
    {
        string path = AppPaths.ConfigPath;
        JsonObject? existing = null;
        if (File.Exists(path))
        {
            // A file that parses but is not an object becomes null through the "as" cast, so an
            // array is replaced by a fresh object.
            try { existing = JsonNode.Parse(File.ReadAllText(path, System.Text.Encoding.UTF8)) as JsonObject; }
            catch (Exception ex)
            {
                NativeLog.Write($"config: {path} unreadable ({ex.Message}); not saved, file left as it is");
                return;
            }
        }

        var merged = MergeInto(existing);
        // Creating the directory first lets the first save on a fresh machine succeed; a directory
        // that already exists is not an error.
        Directory.CreateDirectory(AppPaths.SettingsDir);
        File.WriteAllText(path,
            merged.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) + Environment.NewLine,
            new System.Text.UTF8Encoding(false));
        NativeLog.Write($"config: wrote {path} server_url={ServerUrl ?? "(none: standalone)"}");
    }

    /// <summary>Merge this state into an existing config object (if any) and return the object to
    /// write - every unowned key preserved, and a null property leaves its key as it was.</summary>
    internal JsonObject MergeInto(JsonObject? existing)
    {
        // Mutates and returns the caller's object when one is given, so the result and the
        // argument are the same instance.
        var cfg = existing ?? new JsonObject();
        // Null skips the key rather than removing it, so clearing a property in memory cannot
        // erase a saved value; setting ServerUrl to null leaves an existing server_url in the
        // file.
        if (ServerUrl is not null) cfg["server_url"] = ServerUrl;
        if (CopyDir is not null) cfg["copy_dir"] = CopyDir;
        if (TrainSid is not null) cfg["train_sid"] = TrainSid;
        if (WritingLang is not null) cfg["writing_lang"] = WritingLang;
        if (InputFormChoice is not null) cfg["input_form"] = InputFormChoice;
        if (KeypointMode is not null) cfg["keypoint_mode"] = KeypointMode;
        if (HotkeyCapture is not null) cfg["hotkey_capture"] = HotkeyCapture;
        if (HotkeyPaste is not null) cfg["hotkey_paste"] = HotkeyPaste;
        return cfg;
    }

    /// <summary>
    /// Normalize a user-entered switcher address to the canonical form
    /// ("http://host:7400", no trailing slash), or null when it is not usable.
    /// </summary>
    /// <remarks>
    /// Accepts what a user would type: "http://203.0.113.58:7400/" round-trips to
    /// "http://203.0.113.58:7400", and anything that is not an absolute http(s) URL with a
    /// host is null. The port is never invented and never substituted.
    /// </remarks>
    public static string? NormalizeUrl(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        if (!Uri.TryCreate(raw.Trim(), UriKind.Absolute, out var uri)) return null;
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return null;
        // This also rejects an http URL whose host part is empty.
        if (string.IsNullOrEmpty(uri.Host)) return null;
        // Scheme + host + port only - the path, query and trailing slash are dropped.
        var port = uri.IsDefaultPort ? "" : ":" + uri.Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return uri.Scheme + "://" + uri.Host + port;
    }
}
