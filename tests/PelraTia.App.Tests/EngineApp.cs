using System.Net.Http.Json;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using PelraTia.App.Services;
using Xunit;

namespace PelraTia.App.Tests;

/// <summary>
/// The app as App.OnLaunched starts it, without a window: a folder of its own (ZALVAREN_STYLE_ROOT) made
/// afresh, and AppModel started with every posted piece of work run inline, so that it starts the
/// engine's stand-in laid beside the tests (python/, engine/) through LocalServer.
/// </summary>
internal sealed class EngineApp : IAsyncDisposable
{
    private static readonly HttpClient Http = new();

    public AppModel Model { get; }
    public string Root { get; }

    private EngineApp(AppModel model, string root) { Model = model; Root = root; }

    /// <summary>
    /// The language is settled before any test reads it, as <c>--lang ja</c> settles it: asking Windows
    /// for the person's languages is a WinRT call, and a WinRT module made here fails in its finalizer.
    /// </summary>
    [ModuleInitializer]
    internal static void SettleLanguage()
        => typeof(AppLanguage).GetField("_current", BindingFlags.NonPublic | BindingFlags.Static)!
            .SetValue(null, AppLanguage.Resolve(["ja"]) with { Rule = "forced (--lang)" });

    /// <param name="wire">What App.OnLaunched joins to the model before its start.</param>
    public static async Task<EngineApp> Start(string? settings = null, Action<AppModel>? wire = null)
    {
        var root = Directory.CreateTempSubdirectory("pelratia-app-").FullName;
        Environment.SetEnvironmentVariable("ZALVAREN_STYLE_ROOT", root);
        if (settings is not null)
        {
            Directory.CreateDirectory(AppPaths.SettingsDir);
            File.WriteAllText(AppPaths.ConfigPath, settings);
        }
        var model = new AppModel();
        wire?.Invoke(model);
        model.StartOn(() => true, work => { work(); return true; });
        var app = new EngineApp(model, root);
        await Until(() => model.Status is not null && model.Backend is not null, "the engine answers");
        return app;
    }

    /// <summary>Waits for a condition the app reaches by itself; fails naming it after the time is up.</summary>
    public static async Task Until(Func<bool> done, string what, int seconds = 20)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < until, "waited in vain: " + what + "; the app's log ends:\n" + LogTail());
            await Task.Delay(20);
        }
    }

    private static string LogTail()
    {
        try { return string.Join("\n", File.ReadLines(NativeLog.Path).TakeLast(15)); }
        catch (IOException) { return "(no log)"; }
    }

    /// <summary>A test's own call to the stand-in's control endpoints (nothing in the app calls them).</summary>
    public async Task<JsonNode?> Stub(string what, JsonObject body)
    {
        var key = File.ReadAllText(Path.Combine(AppPaths.ServerStateDir, "server.key")).Trim();
        using var req = new HttpRequestMessage(HttpMethod.Post, Model.Backend!.BaseUrl + "/api/stub/" + what)
        {
            Content = JsonContent.Create(body),
        };
        req.Headers.Add("X-ZALVAREN-Style-Key", key);
        using var res = await Http.SendAsync(req);
        res.EnsureSuccessStatusCode();
        return JsonNode.Parse(await res.Content.ReadAsStringAsync());
    }

    public async ValueTask DisposeAsync()
    {
        await Model.ShutdownAsync();
        Environment.SetEnvironmentVariable("ZALVAREN_STYLE_ROOT", null);
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
