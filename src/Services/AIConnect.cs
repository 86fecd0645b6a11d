/*
 * Finds the bundled Python interpreter and server script, describes how to launch them, and
 * packages that launch into a .mcpb extension that Windows opens with whatever program is
 * registered for the extension. ConnectClaudeAsync checks the entry from Current and the
 * registered handler, builds the order with Order, pipes it as UTF-8 JSON into the bundling script
 * through RunToolAsync, then opens the written file through the shell. CheckWrittenBundleAsync
 * runs the same script with --read and compares the reported manifest with what Order asked for.
 * The static Override properties are shared state: when set, they replace the file, registry and
 * shell lookups. Every Python launch built here passes -I -B -X utf8 before the script.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace PelraTia.App.Services;

public static class AIConnect
{
    public const string ServerName = "zalvaren-style";

    /// <summary>
    /// Interpreter path and script path as a pair; Current builds one only when both files exist.
    /// </summary>
    public readonly record struct Entry(string Python, string Script);

    /// <summary>
    /// Reasons the connection cannot be offered; Unavailable reports NoEngine when the engine files
    /// are absent.
    /// </summary>
    public enum Why
    {
        StoreBuild,
        NoEngine
    }

    private static readonly JsonSerializerOptions Raw = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// When set, Current returns it without checking the disk and Unavailable reports nothing
    /// missing.
    /// </summary>
    public static Entry? OverrideEntry { get; set; }

    public static Entry? Current()
    {
        if (OverrideEntry is { } fixture)
            return fixture;
        var py = Path.Combine(AppPaths.AppDir, "python", "python.exe");
        var script = Path.Combine(AppPaths.AppDir, "engine", "pelratia_mcp.py");
        // Both files must exist; a null here is what Unavailable turns into NoEngine.
        return File.Exists(py) && File.Exists(script)
            ? new Entry(py, script)
            : null;
    }

    public static Why? Unavailable()
    {
        // An override counts as available even if its paths do not exist.
        if (OverrideEntry is not null) return null;
        return Current() is null ? Why.NoEngine : null;
    }

    public static bool Offered => Unavailable() is not Why.StoreBuild;

    /// <summary>
    /// Returns a quoted JSON string literal, for example C:\a becomes "C:\\a" with the quotes
    /// included.
    /// </summary>
    public static string JsonString(string s) => JsonSerializer.Serialize(s, Raw);

    /// <summary>
    /// Builds a "name": { command, args } fragment with no outer braces, meant to sit inside a
    /// larger servers object; each argument goes on its own line with six spaces of indent.
    /// </summary>
    public static string Snippet(Entry e)
    {
        var args = string.Join(",\n",
            new[] { "-I", "-B", "-X", "utf8", e.Script }
                .Select(a => "      " + JsonString(a)));
        // Doubled braces in the interpolated string come out as single literal braces.
        return $"\"{ServerName}\": {{\n  \"command\": {JsonString(e.Python)},\n  \"args\": [\n{args}\n  ]\n}}";
    }


    /// <summary>
    /// The folder the .mcpb waits in until Claude takes it, and the name it
    /// waits as.
    /// </summary>
    public static string ClaudeFolder => Path.Combine(AppPaths.SupportDir, "claude");

    public static string BundlePath => Path.Combine(ClaudeFolder, BundleFileName);

    /// <summary>
    /// Opened means the shell launch did not throw, Missing means no program is registered for
    /// .mcpb, and Failed covers everything else.
    /// </summary>
    public enum ClaudeOutcome { Opened, Missing, Failed }

    /// <summary>
    /// Handing it over ends the same way as for the others, and a file that
    /// did not open is worth a sentence.
    /// </summary>
    public static string OutcomeKey(ClaudeOutcome o) => o switch
    {
        ClaudeOutcome.Opened => "ai_connect_claude_opened",
        ClaudeOutcome.Missing => "ai_connect_claude_missing",
        _ => "ai_connect_claude_failed",
    };

    /// <summary>
    /// What `assoc .mcpb` names, and nothing more: the friendly name of the
    /// program Windows opens the file with, answered from the registry.
    /// </summary>
    public static Func<string?>? OverrideHandler { get; set; }

    /// <summary>
    /// Flag and string-kind values passed to AssocQueryString: ignore unknown types, and ask for
    /// the friendly application name.
    /// </summary>
    private const uint AssocfInitIgnoreUnknown = 1024u;
    private const int AssocstrFriendlyAppName = 4;

    /// <summary>
    /// Uses the usual two-call pattern: ask for the length with no buffer, then fill a buffer of
    /// that size.
    /// </summary>
    public static string? Handler()
    {
        if (OverrideHandler is { } fixture)
            return fixture();
        try
        {
            uint size = 0;
            // With a null buffer the call reports the needed length in characters, terminator
            // included, and returns S_FALSE (1) rather than S_OK, so both codes are accepted here.
            int r = AssocQueryString(AssocfInitIgnoreUnknown, AssocstrFriendlyAppName, BundleExtension, null, null, ref size);
            // Any other result, or a zero length, means no association is registered.
            if ((r != 0 && r != 1) || size == 0) return null;
            var b = new StringBuilder((int)size);
            r = AssocQueryString(AssocfInitIgnoreUnknown, AssocstrFriendlyAppName, BundleExtension, null, b, ref size);
            // Only S_OK with non-empty text counts as a handler.
            return r == 0 && b.Length > 0 ? b.ToString() : null;
        }
        catch (Exception e)
        {
            // Covers a failure to load or call shlwapi; only the exception type is logged.
            NativeLog.Write($"ai connect: claude: the .mcpb lookup failed ({e.GetType().Name})");
            return null;
        }
    }

    [DllImport("shlwapi.dll", EntryPoint = "AssocQueryStringW", CharSet = CharSet.Unicode)]
    private static extern int AssocQueryString(
        uint flags, int str, string assoc, string? extra, StringBuilder? outText, ref uint outLength);


    // ── the extension from here ──────────────────────────────────────────

    /// <summary>
    /// The entry assembly's version as major.minor.build, or 1.0.0 when it
    /// has none.
    /// </summary>
    public static string AppVersion
    {
        get
        {
            var v = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version;
            return v is null ? "1.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    /// <summary>
    /// Which page the language asks for, falling back to English; Japanese
    /// has no language prefix.
    /// </summary>
    public static string Homepage(string code)
    {
        // A code outside AppLanguage.Available falls back to "en"; "ja" gets no prefix and any
        // other listed code gets its lowercased form plus a slash.
        var lang = Array.IndexOf(AppLanguage.Available, code) >= 0 ? code : "en";
        var prefix = lang == "ja" ? "" : lang.ToLowerInvariant() + "/";
        return "https://products.example/" + prefix + "style/";
    }

    /// <summary>
    /// Unlike Homepage, there are only two variants here: "ja" with no prefix, and every other
    /// code, listed or not, under en/.
    /// </summary>
    public static string PrivacyPolicy(string code)
        => "https://products.example/" + (code == "ja" ? "" : "en/") + "privacy/style/";

    /// <summary>
    /// The bundling script, next to the server script it packages.
    /// </summary>
    public static string BundleTool(Entry e)
        => Path.Combine(Path.GetDirectoryName(e.Script) ?? "", "mcp_bundle.py");

    public const string BundleExtension = ".mcpb";
    public const string BundleFileName = "ZALVAREN Style.mcpb";

    /// <summary>
    /// The app's icon file, or null where this build has none.
    /// </summary>
    public static string? IconSource()
    {
        var p = Path.Combine(AppPaths.AppDir, "PelraTia.ico");
        return File.Exists(p) ? p : null;
    }

    /// <summary>
    /// The order the bundling tool reads on its input: where to write, what
    /// to launch, and the details the manifest carries.
    /// </summary>
    public static JsonObject Order(Entry e, string outPath, string? icon,
        string description, string code)
    {
        // The same interpreter flags and script as Snippet, so the bundle launches the server as a
        // pasted config would.
        var args = new JsonArray();
        foreach (var a in new[] { "-I", "-B", "-X", "utf8", e.Script })
            args.Add(a);
        var manifest = new JsonObject
        {
            ["out"] = outPath,
            ["command"] = e.Python,
            ["args"] = args,
            ["version"] = AppVersion,
            ["description"] = description,
            ["homepage"] = Homepage(code),
            ["privacy_policy"] = PrivacyPolicy(code),
            ["platform"] = "win32"
        };
        // The icon key is left out entirely rather than written as null.
        if (icon is not null) manifest["icon"] = icon;
        // The env block is added only in dev runs; CheckWrittenBundleAsync expects exactly that:
        // the state folder in a dev run, no environment otherwise.
        if (AppPaths.DevRoot is not null)
            manifest["env"] = new JsonObject
            {
                ["ZALVAREN_STYLE_STATE_DIR"] = AppPaths.ServerStateDir
            };
        return manifest;
    }

    /// <summary>
    /// One tool run, output read to the end, with a wall it cannot sit past.
    /// Nullable is the whole answer there is for "did not work".
    /// </summary>
    public static async Task<JsonObject?> RunToolAsync(
        string python, string tool, IEnumerable<string> args, byte[]? input,
        int seconds = 30)
    {
        // All three streams are redirected and decoded as UTF-8 without a byte-order mark,
        // matching the -X utf8 flag on the child.
        var psi = new System.Diagnostics.ProcessStartInfo(python)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = new UTF8Encoding(false),
            StandardErrorEncoding = new UTF8Encoding(false),
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // ArgumentList quotes each element separately, so paths with spaces survive as one
        // argument.
        foreach (var a in new[] { "-I", "-B", "-X", "utf8", tool }.Concat(args))
            psi.ArgumentList.Add(a);
        try
        {
            using var p = System.Diagnostics.Process.Start(psi);
            if (p is null) return null;
            // Stderr draining starts before stdin is written, so a child that writes much to
            // stderr cannot stall on a full pipe while this side is still writing.
            var errors = p.StandardError.ReadToEndAsync();
            if (input is not null)
                await p.StandardInput.BaseStream.WriteAsync(input);
            // Closed even when there is no input, so a tool reading stdin sees end of file and
            // does not wait.
            p.StandardInput.Close();
            var read = p.StandardOutput.ReadToEndAsync();
            // The wall is seconds times 1000 milliseconds, 30000 by default; on timeout the child
            // is killed and the result is null.
            if (await Task.WhenAny(read, Task.Delay(seconds * 1000)) != read)
            {
                try { p.Kill(); } catch (Exception) { }
                NativeLog.Write($"ai connect: {Path.GetFileName(tool)} did not answer " +
                    $"in {seconds}s");
                return null;
            }
            // Only the last non-empty trimmed line of stdout is the answer; for
            // "working\n{\"ok\":true}\n" that is {"ok":true}.
            var line = read.Result.Split('\n', StringSplitOptions.RemoveEmptyEntries
                | StringSplitOptions.TrimEntries).LastOrDefault();
            if (line is null)
            {
                // Only the last stderr line goes into the log.
                var err = (await errors).Trim().Split('\n').LastOrDefault()?.Trim() ?? "";
                NativeLog.Write($"ai connect: {Path.GetFileName(tool)} said nothing " +
                    $"(stderr: {err})");
                return null;
            }
            // Valid JSON that is not an object gives null; malformed JSON throws and is caught
            // below as null.
            return JsonNode.Parse(line) as JsonObject;
        }
        catch (Exception e)
        {
            NativeLog.Write($"ai connect: {Path.GetFileName(tool)} could not run " +
                $"({e.GetType().Name})");
            return null;
        }
    }

    /// <summary>
    /// Left to the shell, so the file opens with whatever Windows has
    /// registered for it.
    /// </summary>
    public static Func<string, bool>? OverrideOpener { get; set; }

    /// <summary>
    /// UseShellExecute hands the path to the shell, so the registered program opens it; true only
    /// means the launch did not throw.
    /// </summary>
    public static bool Open(string path)
    {
        if (OverrideOpener is { } fixture) return fixture(path);
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path)
            {
                UseShellExecute = true
            });
            return true;
        }
        catch (Exception e)
        {
            NativeLog.Write($"ai connect: claude: open failed ({e.GetType().Name})");
            return false;
        }
    }

    /// <summary>
    /// Write the bundle, open it with whatever Windows takes .mcpb, and
    /// report how that went.
    /// </summary>
    public static async Task<ClaudeOutcome> ConnectClaudeAsync(string description,
        string code)
    {
        var e = Current();
        // The pattern unwraps the nullable entry into c in the same test that rejects an
        // unavailable engine.
        if (Unavailable() is not null || e is not Entry c)
        {
            NativeLog.Write("ai connect: claude: no lines in this build, nothing to install");
            return ClaudeOutcome.Failed;
        }
        // The handler is checked before anything is written, so no bundle is left on disk when
        // nothing could open it.
        var app = Handler();
        if (app is null)
        {
            NativeLog.Write("ai connect: claude: nothing opens .mcpb (no Claude desktop, or one too old)");
            return ClaudeOutcome.Missing;
        }
        try { Directory.CreateDirectory(ClaudeFolder); }
        catch (Exception ex)
        {
            NativeLog.Write($"ai connect: claude: cannot make the folder ({ex.GetType().Name})");
            return ClaudeOutcome.Failed;
        }
        var icon = IconSource();
        var order = Order(c, BundlePath, icon, description, code);
        // No arguments are passed; the whole order, including BundlePath as "out", arrives as
        // UTF-8 JSON on stdin.
        var wrote = await RunToolAsync(c.Python, BundleTool(c), Array.Empty<string>(),
            Encoding.UTF8.GetBytes(order.ToJsonString()), seconds: 30);
        // Success needs a reply whose "ok" is exactly true; no reply or no key both land here as
        // Failed, with why and detail logged when present.
        if (wrote?["ok"]?.GetValue<bool>() != true)
        {
            NativeLog.Write($"ai connect: claude: the extension was not written: " +
                $"why={wrote?["why"]?.ToString() ?? "no answer"} " +
                $"detail={wrote?["detail"]?.ToString() ?? "-"}");
            return ClaudeOutcome.Failed;
        }
        NativeLog.Write($"ai connect: claude: wrote {BundleFileName} " +
            $"({wrote["bytes"]} bytes, icon={icon is not null}), " +
            $"opening it with {app}");
        var opened = Open(BundlePath);
        NativeLog.Write($"ai connect: claude: opened={opened}");
        // The handler was already found, so a false from Open is reported as Failed, not Missing.
        return opened ? ClaudeOutcome.Opened : ClaudeOutcome.Failed;
    }

    /// <summary>
    /// The archive read back: what is in it, what it launches, and what in it
    /// is not as expected. A null launch means the file could not be read.
    /// </summary>
    public static async Task<(List<string> Unexpected, (
        string Command, string[] Args, Dictionary<string, string> Env
        )? Launch)>
        CheckWrittenBundleAsync(Entry e, string description)
    {
        var unexpected = new List<string>();
        // Read mode takes the bundle path as an argument and sends nothing on stdin.
        var read = await RunToolAsync(e.Python, BundleTool(e),
            new[] { "--read", BundlePath }, null, seconds: 30);
        // A missing reply, an "ok" other than true, or no manifest object all end in one entry and
        // a null launch.
        if (read?["ok"]?.GetValue<bool>() != true
            || read["manifest"] is not JsonObject m)
        {
            unexpected.Add("the extension could not be read back");
            return (unexpected, null);
        }
        var names = (read["files"] as JsonArray)?
            .Select(f => f?.GetValue<string>() ?? "").ToArray() ?? Array.Empty<string>();
        string[] expect = { "icon.png", "manifest.json" };
        // The comparison is order-sensitive: exactly icon.png then manifest.json.
        if (!names.SequenceEqual(expect))
            unexpected.Add($"the extension holds [{string.Join(", ", names)}]");

        // The launch is taken from server.mcp_config; missing parts become an empty command, empty
        // args or empty env.
        var server = m["server"]?["mcp_config"];
        var cmd = server?["command"]?.GetValue<string>() ?? "";
        var args = (server?["args"] as JsonArray)?
            .Select(a => a?.GetValue<string>() ?? "").ToArray() ?? Array.Empty<string>();
        var env = new Dictionary<string, string>();
        if (server?["env"] is JsonObject ev)
            foreach (var (k, v) in ev)
                env[k] = v?.GetValue<string>() ?? "";

        if (m["name"]?.GetValue<string>() != ServerName)
            unexpected.Add($"name is {m["name"]}");
        if (m["server"]?["type"]?.GetValue<string>() != "binary")
            unexpected.Add($"server.type is {m["server"]?["type"]}");
        // The command is compared ignoring case, as Windows paths are; the args must match element
        // for element.
        if (!string.Equals(cmd, e.Python, StringComparison.OrdinalIgnoreCase))
            unexpected.Add($"command is {cmd}, not this install's python.exe");
        if (!args.SequenceEqual(new[] { "-I", "-B", "-X", "utf8", e.Script }))
            unexpected.Add($"args are [{string.Join(", ", args)}]");
        if (m["description"]?.GetValue<string>() != description)
            unexpected.Add("the description is not the copy key's");
        if (m["version"]?.GetValue<string>() != AppVersion)
            unexpected.Add($"version is {m["version"]}");
        // A missing platforms array yields null, which is not true, so it is flagged just as a
        // wrong list is.
        if ((m["compatibility"]?["platforms"] as JsonArray)?
            .Select(p => p?.GetValue<string>()).SequenceEqual(new[] { "win32" }) != true)
            unexpected.Add("compatibility.platforms is not [win32]");
        if (m["user_config"] is not null)
            unexpected.Add("the extension asks for settings (user_config)");
        // The environment is checked in both directions: a dev run must name the matching state
        // folder, a real run must carry none.
        if (AppPaths.DevRoot is not null)
        {
            if (!env.TryGetValue("ZALVAREN_STYLE_STATE_DIR", out var stateDir)
                || stateDir != AppPaths.ServerStateDir)
                unexpected.Add("a run with its own folder did not name its state folder");
        }
        else if (env.Count > 0)
            unexpected.Add("the real run's extension carries an environment");
        // The launch is returned even when problems were found, so the caller gets both the list
        // and what was read.
        return (unexpected, (cmd, args, env));
    }
}
