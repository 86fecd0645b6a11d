namespace PelraTia.App.Services;

using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// Client for the bundled localhost server. POST bodies use Content-Type: application/json;
/// charset=utf-8 (StringContent sets this by itself - do not override it).
/// Text goes out via TextNorm.Newlines and fields come back via Json.Str.
/// </summary>
public sealed class Backend
{
    /// <summary>
    /// Pooled connections are recycled after two minutes so a stale socket is not reused;
    /// <paramref name="useProxy"/> decides whether the system proxy applies.
    /// </summary>
    private static SocketsHttpHandler NewHandler(bool useProxy) => new()
    {
        PooledConnectionLifetime = TimeSpan.FromMinutes(2),
        AutomaticDecompression = DecompressionMethods.All,
        UseProxy = useProxy,
    };

    /// <summary>
    /// Both clients are static and shared by every Backend instance, so sockets are pooled across
    /// instances; they are never disposed.
    /// </summary>
    private static readonly HttpClient Http = new(NewHandler(true)) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
    /// <summary>
    /// Direct ignores the system proxy so loopback traffic to the bundled server never leaves the
    /// machine through a proxy.
    /// </summary>
    private static readonly HttpClient Direct = new(NewHandler(false)) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

    /// <summary>
    /// authKey and childAlive work together: with a key set, nothing is sent unless childAlive
    /// reports the child process alive (see MaySend).
    /// </summary>
    public Backend(string baseUrl, string? authKey = null, Func<bool>? childAlive = null)
    {
        _authKey = authKey;
        _childAlive = childAlive;
        BaseUrl = baseUrl.TrimEnd('/');
    }

    public string BaseUrl { get; }
    private string? _authKey;
    private Func<bool>? _childAlive;

    /// <summary>
    /// Loopback only goes direct; any other address goes through the proxy-aware client.
    /// </summary>
    private HttpClient Client =>
        Uri.TryCreate(BaseUrl, UriKind.Absolute, out var u) && u.IsLoopback ? Direct : Http;

    /// <summary>
    /// path must start with "/" and carry its own escaped query; nothing is escaped here.
    /// </summary>
    private Uri Url(string path) => new(BaseUrl + path);

    /// <summary>True when requests carry an auth key.</summary>
    public bool HasKey => _authKey != null;

    /// <summary>
    /// Every backend request is built here, so verb, body and auth header stay in lockstep.
    /// NoCache/NoStore keep every reply, GETs included, from being served from a cache.
    /// </summary>
    internal HttpRequestMessage NewRequest(Uri url, HttpMethod method, JsonObject? body)
    {
        // The caller owns the returned message and must dispose it, as Send does with using.
        var req = new HttpRequestMessage(method, url);
        if (body != null)
            req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        req.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
        // No key header when the caller did not supply a key.
        if (_authKey != null) req.Headers.TryAddWithoutValidation("X-ZALVAREN-Style-Key", _authKey);
        return req;
    }

    /// <summary>
    /// Nothing goes out while a key is set but the child process is not alive.
    /// </summary>
    internal bool MaySend => _authKey == null || (_childAlive?.Invoke() ?? false);

    private async Task<(int Code, JsonNode? Doc)> Send(Uri url, HttpMethod method, JsonObject? body, double timeoutSec)
    {
        // Refusing here rather than sending keeps the key from reaching whatever now listens on
        // the port once the child is gone; a key set without childAlive therefore blocks every
        // call.
        if (!MaySend) throw new ApiException("status_error_generic", 0);
        // One token covers both the send and the body read, so timeoutSec bounds the whole
        // exchange; on expiry the awaited call throws instead of returning a code.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSec));
        using var req = NewRequest(url, method, body);
        using var res = await Client.SendAsync(req, HttpCompletionOption.ResponseContentRead, cts.Token);
        // The body is read for every status code so error replies can still yield an "error"
        // label.
        var text = await res.Content.ReadAsStringAsync(cts.Token);
        JsonNode? doc = null;
        // An empty body leaves doc null rather than making JsonNode.Parse throw.
        if (text.Length > 0)
        {
            // A non-JSON body, such as a proxy or HTML error page, is swallowed so the caller
            // still sees the status code with a null doc.
            try { doc = JsonNode.Parse(text); } catch (JsonException) { /* non-JSON body */ }
        }
        // Only network, timeout and the MaySend refusal throw from Send; every HTTP status,
        // including 4xx and 5xx, comes back as a code.
        return ((int)res.StatusCode, doc);
    }

    public async Task<StatusSnapshot> Status(double timeoutSec = 3.0, string lang = "ja", bool unsent = false, string? tried = null)
    {
        // lang drives the server's own translations.
        var (code, doc) = await Send(Url("/api/status?lang=" + Uri.EscapeDataString(lang)
            + (unsent ? "&unsent=1" : "")
            + (tried != null ? "&tried=" + Uri.EscapeDataString(tried) : "")), HttpMethod.Get, null, timeoutSec);
        // A 200 whose body StatusSnapshot.From cannot read is treated like an error status and
        // throws with the real code.
        return code == 200 ? StatusSnapshot.From(doc) ?? throw new ApiException("status_error_generic", code)
                           : throw new ApiException("status_error_generic", code);
    }

    /// <summary>Each submit function carries its own path, body and error label.</summary>
    public Task<string> Rewrite(string text, string? profile = null, string lang = "ja", string? form = null)
    {
        // Text is newline-normalized before it goes out so the server sees one line-ending
        // convention.
        var body = new JsonObject { ["text"] = TextNorm.Newlines(text), ["lang"] = lang };
        // Optional fields are omitted rather than sent as null.
        if (profile != null) body["profile"] = profile;
        if (form != null) body["form"] = form;
        return Submit("/api/rewrite", body);
    }

    public Task<string> Again(string id) => Submit("/api/again", new JsonObject { ["id"] = id });

    public Task<string> Redo(string id, int? part = null, bool revert = false)
        => Submit("/api/redo", RedoBody(id, part, revert));

    /// <summary>
    /// Whole-file redo sends only {id}; part and revert are added only when given.
    /// </summary>
    public static JsonObject RedoBody(string id, int? part, bool revert = false)
    {
        var b = new JsonObject { ["id"] = id };
        // part 0 is still sent; only a null part is left out.
        if (part is int p) b["part"] = p;
        if (revert) b["revert"] = true;
        return b;
    }

    /// <summary>
    /// Split shape for the page the user put in. `form` changes which ceiling wins.
    /// </summary>
    public async Task<SplitPlan?> RewritePlan(int units, string lang, string form)
    {
        // Invariant culture keeps units as plain ASCII digits whatever the user's regional
        // settings are.
        var (code, doc) = await Send(Url("/api/rewrite/plan?units=" + units.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + "&lang=" + Uri.EscapeDataString(lang) + "&form=" + Uri.EscapeDataString(form)), HttpMethod.Get, null, 5);
        // Any non-200 gives null rather than an exception, so callers must handle a missing plan.
        return code == 200 ? SplitPlan.From(doc) : null;
    }

    public Task<string> Resume(string id) => Submit("/api/rewrite/resume", new JsonObject { ["id"] = id });

    private async Task<string> Submit(string path, JsonObject body)
    {
        var (code, doc) = await Send(Url(path), HttpMethod.Post, body, 15);
        var o = doc as JsonObject;
        // A 200 without a non-empty "id" string is still an error, reported with code 200.
        if (code == 200 && o != null && Json.Str(o, "id") is { Length: > 0 } id) return id;
        throw ErrorFor(code, o);
    }

    /// <summary>
    /// Builds the error from the server's label and carries any revert ranges along.
    /// </summary>
    internal static ApiException ErrorFor(int code, JsonObject? o) => new(o != null ? Json.Str(o, "error") ?? "status_error_generic" : "status_error_generic", code)
    {
        Reverts = o != null ? RevertRange.FromJson(o["reverts"]) : null,
    };

    public async Task<JobResult> Result(string id)
    {
        var (code, doc) = await Send(Url("/api/result?id=" + Uri.EscapeDataString(id)), HttpMethod.Get, null, 10);
        // Result throws only the label, without the revert ranges ErrorFor would carry.
        if (code != 200) throw new ApiException((doc as JsonObject) is { } o && Json.Str(o, "error") is { } e ? e : "status_error_generic", code);
        return JobResult.From(doc);
    }

    public Task Cancel(string id) => ExpectOk("/api/cancel", new JsonObject { ["id"] = id }, 10);

    public Task SaveOutput(string id, string text)
        => ExpectOk("/api/output", new JsonObject { ["id"] = id, ["text"] = TextNorm.Newlines(text) }, 15);

    /// <summary>
    /// Account changed without a backend restart: returns the notice key found in the reply.
    /// </summary>
    public async Task<string?> SetProfile(string sid)
        => Notice.KeyIn(await ExpectOk("/api/profile", new JsonObject { ["sid"] = sid }, AccountTimeoutSec));

    // Account-related calls can take long on slower machines.
    private const double AccountTimeoutSec = 30;

    /// <summary>
    /// The files plan's timeout (PlanFiles).
    /// </summary>
    public const int PlanTimeoutSeconds = 600;

    /// <summary>
    /// Returns the reply on 200; anything else throws with the server's error label.
    /// </summary>
    private async Task< JsonNode?> ExpectOk(string path, JsonObject body, double timeout)
    {
        var (code, doc) = await Send(Url(path), HttpMethod.Post, body, timeout);
        // A 200 returns doc as-is, which may be null for an empty or non-JSON body.
        if (code == 200) return doc;
        var o = doc as JsonObject;
        throw new ApiException(o != null ? Json.Str(o, "error") ?? "status_error_generic" : "status_error_generic", code);
    }

    public async Task<IReadOnlyList<HistoryItem>> History() => (await HistoryPage()).Items;

    /// <summary>
    /// Also carries redo_pending and account_loading.
    /// </summary>
    public async Task<(IReadOnlyList<HistoryItem> Items, bool Pending, bool Loading)> HistoryPage()
    {
        var (code, doc) = await Send(Url("/api/history"), HttpMethod.Get, null, 5);
        // Returns an empty page on non-200 instead of throwing; a network failure or timeout still
        // throws from Send.
        if (code != 200 || doc as JsonObject is not { } o || o["items"] is not JsonArray a)
            return ([], false, false); // non-200 or malformed reply: empty page
        // Items that HistoryItem.From rejects are dropped rather than failing the whole page;
        // missing flags read as false.
        return (a.Select(HistoryItem.From).Where(i => i != null).Select(i => i!).ToList(),
                Json.Bool(o, "redo_pending") ?? false, Json.Bool(o, "account_loading") ?? false);
    }

    public Task ClearHistory() => ExpectOk("/api/history/clear", new JsonObject(), 5);

    // ---- keypoint form values (backend-owned; the client only asks) ----

    public async Task<KpStoredValues?> KpValuesPage()
    {
        var (code, doc) = await Send(Url("/api/kp/values"), HttpMethod.Get, null, 5);
        return code == 200 ? KpStoredValues.From(doc) : null;
    }

    /// <summary>
    /// `owner` is the account label the values belong under.
    /// </summary>
    public async Task<int> KpValuesSave(IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> values, string owner)
    {
        // Each kind becomes a nested object, e.g.
        // {"values":{"kind":{"field":"value"}},"owner":...}; a repeated key within one dictionary
        // cannot occur, so no overwrite happens here.
        var v = new JsonObject();
        foreach (var (kind, fields) in values)
        {
            var obj = new JsonObject();
            foreach (var (k, val) in fields) obj[k] = val;
            v[kind] = obj;
        }
        // Returns 0 for any failure, including the MaySend refusal and timeouts, so 0 never means
        // an HTTP status.
        try
        {
            var (code, _) = await Send(Url("/api/kp/values"), HttpMethod.Post,
                new JsonObject { ["values"] = v, ["owner"] = owner }, 5);
            return code;
        }
        catch { return 0; } // best-effort
    }

    /// <summary>
    /// Pops the oldest item from the local inbox. Returns null when the inbox is empty or the
    /// reply is not usable.
    /// </summary>
    public async Task<(string Text, string Form)?> TakeInbox()
    {
        var (code, doc) = await Send(Url("/api/inbox/take"), HttpMethod.Post, new JsonObject(), 5);
        // The take is a POST because it removes the item on the server; a reply that fails these
        // checks is dropped, and the item may already be gone.
        if (code != 200 || doc as JsonObject is not { } o || o["item"] is not JsonObject item) return null;
        var text = Json.Str(item, "text");
        if (string.IsNullOrEmpty(text)) return null;
        // Any form other than "keypoints", missing included, becomes "draft".
        return (text, Json.Str(item, "form") == "keypoints" ? "keypoints" : "draft");
    }

    public async Task<KpSchema?> KpSchemaFor(string? use)
    {
        // A null use leaves the query string off entirely rather than sending an empty use.
        var q = "/api/kp/schema" + (use == null ? "" : "?use=" + Uri.EscapeDataString(use));
        var (code, doc) = await Send(Url(q), HttpMethod.Get, null, 3);
        return code == 200 ? KpSchema.From(doc) : null;
    }

    /// <summary>
    /// <paramref name="use"/> picks a per-use subset.
    /// </summary>
    public async Task<KpAssembled?> KpAssemble(string? use, IReadOnlyDictionary<string, string> values)
    {
        var v = new JsonObject();
        foreach (var (k, val) in values) v[k] = val;
        var body = new JsonObject { ["values"] = v };
        // An empty use string is still sent; only null is left out.
        if (use != null) body["use"] = use; // null -> only the values key
        var (code, doc) = await Send(Url("/api/kp/assemble"), HttpMethod.Post, body, 5);
        return code == 200 ? KpAssembled.From(doc) : null;
    }

    /// <summary>
    /// Puts an item into the inbox for the selftest and returns the status code with the error token.
    /// </summary>
    internal async Task<(int Code, string? Error)> PutInboxForSelftest(string text, string form)
    {
        var (code, doc) = await Send(Url("/api/inbox"), HttpMethod.Post,
            new JsonObject { ["text"] = text, ["form"] = form }, 5);
        // Returns the code whatever it is, so the selftest can check rejections as well as
        // successes.
        return (code, doc as JsonObject is { } o ? Json.Str(o, "error") : null);
    }

    public Task Load() => ExpectOk("/api/load", new JsonObject(), 10);
    public Task Unload() => ExpectOk("/api/unload", new JsonObject(), AccountTimeoutSec);

    /// <summary>
    /// Returns the status code. The now form gets a 6 s timeout, the plain one 3 s.
    /// </summary>
    public async Task<int> Quit(bool now = false)
        => (await Send(Url("/api/quit"), HttpMethod.Post, QuitBody(now), now && SendsQuitNow ? QuitNowTimeoutSec : 3)).Code;

    /// <summary>
    /// Because this is a readonly field rather than a constant, the now branches stay live code
    /// paths; setting it false would send {} with a 3 s timeout even for now.
    /// </summary>
    public static readonly bool SendsQuitNow = true;
    /// <summary>
    /// Sends {now:true} for the now form and {} otherwise.
    /// </summary>
    public static JsonObject QuitBody(bool now)
        => now && SendsQuitNow ? new JsonObject { [QuitNowKey] = true } : new JsonObject();
    public const string QuitNowKey = "now";
    /// <summary>
    /// The now form's timeout in Quit.
    /// </summary>
    public const double QuitNowTimeoutSec = 6;

    // ---- onboarding ----

    /// <summary>
    /// 404 means nothing is running - Idle, not an error.
    /// </summary>
    public async Task<TrainStatus> TrainStatus(string sid)
    {
        var (code, doc) = await Send(Url("/api/train/status?sid=" + Uri.EscapeDataString(sid)), HttpMethod.Get, null, 10);
        // A 404 is turned into a synthetic "none" status for this sid so polling can stop quietly.
        if (code == 404) return new PelraTia.App.Services.TrainStatus("none", null, 0, sid, null, null, null, false, false);
        // Only this one 503 label is passed through; any other failure becomes the generic label.
        if (code == 503 && doc is JsonObject fail && Json.Str(fail, "error") == "onb_account_loading")
            throw new ApiException("onb_account_loading", code);
        return (code == 200 ? PelraTia.App.Services.TrainStatus.From(doc, sid) : null)
            ?? throw new ApiException("status_error_generic", code);
    }
    // ---- first-run onboarding ----
    // The server only carries fixed codes; every UI string is resolved on the client.

    public async Task<JsonObject?> OnbTasks(string lang = "ja")
    {
        var (code, doc) = await Send(Url("/api/onb/tasks?lang=" + Uri.EscapeDataString(lang)), HttpMethod.Get, null, 10);
        if (code == 200 && doc as JsonObject is { } o) return o;
        throw new ApiException("status_error_generic", code);
    }

    public async Task<string> OnbStart(string lang = "ja")
    {
        var (code, doc) = await Send(Url("/api/onb/start"), HttpMethod.Post, new JsonObject { ["lang"] = lang }, 10);
        var o = doc as JsonObject;
        // A 200 without a non-empty "sid" throws with code 200.
        if (code == 200 && o != null && Json.Str(o, "sid") is { Length: > 0 } sid) return sid;
        throw new ApiException(o != null ? Json.Str(o, "error") ?? "status_error_generic" : "status_error_generic", code);
    }

    public async Task<OnbSession> OnbSession(string sid)
    {
        var (code, doc) = await Send(Url("/api/onb/session?sid=" + Uri.EscapeDataString(sid)), HttpMethod.Get, null, 10);
        return code == 200 ? PelraTia.App.Services.OnbSession.From(doc)
            ?? throw new ApiException("status_error_generic", code)
            : throw new ApiException((doc as JsonObject) is { } o && Json.Str(o, "error") is { } e ? e : "status_error_generic", code);
    }

    public Task OnbUse(string sid, string use) => ExpectOk("/api/onb/use",
        new JsonObject { ["sid"] = sid, ["use"] = use }, 10);

    /// <summary>
    /// Runs one onboarding task. <paramref name="task"/> is the fixed backend code;
    /// <paramref name="scene"/>/<paramref name="material"/> pick the cell,
    /// <paramref name="text"/> is the raw input the task sees.
    /// </summary>
    public async Task<OnbPieceResult> OnbPiece(string sid, string task, int? scene, string? material, string text, int sec)
    {
        // scene and material are sent as JSON null when absent, unlike the omitted optional fields
        // elsewhere.
        var body = new JsonObject { ["sid"] = sid, ["task"] = task, ["scene"] = scene,
                                    ["material"] = material, ["text"] = TextNorm.Newlines(text), ["sec"] = sec };
        // 20 s exceeds the fixed 15 s of other submits because the task runs inside the request.
        var (code, doc) = await Send(Url("/api/onb/piece"), HttpMethod.Post, body, 20);
        if (code == 200) return OnbPieceResult.From(doc);
        throw new ApiException((doc as JsonObject) is { } o && Json.Str(o, "error") is { } e ? e : "status_error_generic", code);
    }

    /// <summary>
    /// route: "local" | "stored" | "import" | "import_senders" | "custom" | "skip".
    /// </summary>
    public Task<OnbSession> OnbRoute(string sid, string route) => OnbSessionPost("/api/onb/route",
        new JsonObject { ["sid"] = sid, ["route"] = route }, 10);

    /// <summary>
    /// <paramref name="paths"/> may name whole folders. <paramref name="paste"/>
    /// is sent only when given.
    /// </summary>
    public Task<OnbSession> OnbImport(string sid, IReadOnlyList<string> paths, string? paste)
    {
        // The cast gives JsonArray string nodes; each path is sent as given, folders included.
        var b = new JsonObject { ["sid"] = sid, ["paths"] = new JsonArray(paths.Select(p => (JsonNode?)p).ToArray()) };
        if (paste != null) b["paste"] = TextNorm.Newlines(paste);
        // 600 s because the server reads every file before it answers.
        return OnbSessionPost("/api/onb/import", b, 600);
    }

    /// <summary>
    /// Remove one queued import input by index ("n").
    /// </summary>
    public Task<OnbSession> OnbImportRemove(string sid, int n)
        => OnbSessionPost("/api/onb/import/remove", new JsonObject { ["sid"] = sid, ["n"] = n }, AccountTimeoutSec);

    /// <summary>
    /// Picks sender names for this session. <paramref name="pick"/> holds the exact display names.
    /// </summary>
    public Task<OnbSession> OnbImportSenders(string sid, IReadOnlyList<string> pick)
        => OnbSessionPost("/api/onb/import/senders", new JsonObject { ["sid"] = sid, ["pick"] = new JsonArray(pick.Select(p => (JsonNode?)p).ToArray()) }, AccountTimeoutSec);

    /// <summary>
    /// kind: person/place/org/date/false_pos; show lists this session's terms.
    /// </summary>
    public Task<OnbSession> OnbMask(string sid, string op, string? word, string? kind)
    {
        // "w" is always present, as null when word is null, while "k" is left out when kind is
        // null.
        var b = new JsonObject { ["sid"] = sid, ["op"] = op, ["w"] = word };
        if (kind != null) b["k"] = kind;
        return OnbSessionPost("/api/onb/mask", b, 60);
    }

    /// <summary>
    /// Dry-run: how many occurrences of <paramref name="word"/> exist in the session's full
    /// text. Adds nothing, changes nothing.
    /// </summary>
    public async Task<int> OnbMaskFind(string sid, string word)
    {
        var (code, doc) = await Send(Url("/api/onb/mask"), HttpMethod.Post,
            new JsonObject { ["sid"] = sid, ["op"] = "find", ["w"] = word }, 20);
        // A 200 reply without an integer "n" throws as an error with code 200.
        if (code == 200 && doc as JsonObject is { } o && Json.Int(o, "n") is { } n) return n;
        throw new ApiException((doc as JsonObject) is { } o2 && Json.Str(o2, "error") is { } e ? e : "status_error_generic", code);
    }

    private async Task<OnbSession> OnbSessionPost(string path, JsonObject body, double timeout)
    {
        var (code, doc) = await Send(Url(path), HttpMethod.Post, body, timeout);
        return code == 200 ? PelraTia.App.Services.OnbSession.From(doc)
            ?? throw new ApiException("status_error_generic", code)
            : throw new ApiException((doc as JsonObject) is { } o && Json.Str(o, "error") is { } e ? e : "status_error_generic", code);
    }

    /// <summary>
    /// Starts training for the session.
    /// </summary>
    /// <param name="useStored">The user's explicit "use what is stored" intent.</param>
    /// <param name="retry">Continue from the checkpoints the interrupted run kept.</param>
    public Task Train(string sid, bool useStored = false, bool retry = false)
    {
        // retry takes precedence; only one of the two flags is ever sent.
        var body = new JsonObject { ["sid"] = sid };
        // When both flags are true only retry is sent.
        if (retry) body["retry"] = true;
        else if (useStored) body["use_stored"] = true;
        return ExpectOk("/api/train", body, 15);
    }

    // ---- account ----

    /// <summary>Lightweight reachability probe: any successful status call means the server is up.</summary>
    public async Task<bool> Probe()
    {
        // Any exception, the MaySend refusal included, counts as down; lang is left at its
        // default.
        try { await Status(3.0); return true; } catch { return false; }
    }

    /// <summary>Starts the account signup.</summary>
    public Task AccountSignup(string email)
        => ExpectAccountOk("/api/account/signup", new JsonObject { ["email"] = email, ["locale"] = AppLanguage.Current.Code });

    /// <summary>Sends the code the user typed in.</summary>
    public Task AccountVerify(string email, string code)
        => ExpectAccountOk("/api/account/verify", new JsonObject { ["email"] = email, ["code"] = code, ["locale"] = AppLanguage.Current.Code });

    /// <summary>Opens the login browser.</summary>
    public Task AccountBrowserStart()
        => ExpectAccountOk("/api/account/browser/start", new JsonObject { ["locale"] = AppLanguage.Current.Code });

    /// <summary>Polled by the UI while the browser sign-in runs.</summary>
    public async Task<BrowserSignInStatus> AccountBrowserStatus()
    {
        var (code, doc) = await Send(Url("/api/account/browser/status"), HttpMethod.Get, null, 10);
        return code == 200 ? BrowserSignInStatus.From(doc) ?? throw new ApiException("status_error_generic", code)
            : throw new ApiException((doc as JsonObject) is { } o && Json.Str(o, "error") is { } e ? e : "status_error_generic", code);
    }

    /// <summary>Stops the login browser.</summary>
    public Task AccountBrowserCancel()
        => ExpectAccountOk("/api/account/browser/cancel", new JsonObject());

    public async Task<AccountInfo> Account()
    {
        var (code, doc) = await Send(Url("/api/account"), HttpMethod.Get, null, AccountTimeoutSec);
        return code == 200 ? AccountInfo.From(doc) ?? throw new ApiException("status_error_generic", code)
            : throw new ApiException((doc as JsonObject) is { } o && Json.Str(o, "error") is { } e ? e : "status_error_generic", code);
    }

    /// <summary>
    /// Site status for the main-screen light. null when there is no usable answer.
    /// </summary>
    public async Task<GuideInfo?> Guide(bool refresh)
    {
        try
        {
            // Uses the long account timeout because refresh may wait on the remote site.
            var (code, doc) = await Send(Url("/api/guide" + (refresh ? "?refresh=1" : "")), HttpMethod.Get, null, AccountTimeoutSec);
            return code == 200 ? GuideInfo.From(doc) : null;
        }
        catch (Exception) { return null; } // any failure: no answer
    }

    public Task QuotaSeen(string lang) => ExpectOk("/api/quota/seen", new JsonObject { ["lang"] = lang }, 5);

    public Task QuotaRefresh(string lang) => ExpectOk("/api/quota/refresh", new JsonObject { ["lang"] = lang }, 5);

    /// <summary>
    /// Returns the server's "warm" value, or null when the reply carries none.
    /// </summary>
    public async Task<string?> WarmOnOpen(string lang)
    {
        var doc = await ExpectOk("/api/warmup", new JsonObject { ["lang"] = lang }, 5);
        return doc is JsonObject o ? Json.Str(o, "warm") : null;
    }

    /// <summary>Signs the account out.</summary>
    public Task AccountLogout() => ExpectAccountOk("/api/account/logout", new JsonObject());

    /// <summary>
    /// ok:false also arrives at HTTP 200, so it is checked there too; every other
    /// status throws with the server's error label.
    /// </summary>
    private async Task ExpectAccountOk(string path, JsonObject body)
    {
        var (code, doc) = await Send(Url(path), HttpMethod.Post, body, AccountTimeoutSec);
        var o = doc as JsonObject;
        // A 200 with no body, or with "ok" missing, counts as success; only an explicit ok:false
        // fails.
        if (code == 200 && (o == null || Json.Bool(o, "ok") != false)) return;
        throw new ApiException(o != null ? Json.Str(o, "error") ?? "status_error_generic" : "status_error_generic", code);
    }

    // ---- files ----

    /// <summary>
    /// Plans the reading for the body a start would send. 600 s: the answer waits for the
    /// last file to be read.
    /// </summary>
    public async Task<FilesPlan> PlanFiles(IReadOnlyList<string> paths, string lang, string? planId = null)
    {
        var (code, doc) = await Send(Url("/api/files/plan"), HttpMethod.Post, PlanBody(paths, lang, planId), PlanTimeoutSeconds);
        // A 200 whose plan cannot be read throws "files_error_no_job" with code 200.
        return code == 200 ? FilesPlan.From(doc) ?? throw new ApiException("files_error_no_job", code)
                           : throw ErrorFor(code, doc as JsonObject);
    }

    internal static JsonObject PlanBody(IReadOnlyList<string> paths, string lang, string? planId)
    {
        var b = new JsonObject { ["paths"] = new JsonArray(paths.Select(p => (JsonNode?)p).ToArray()), ["lang"] = lang };
        if (planId != null) b["plan_id"] = planId;
        return b;
    }

    /// <summary>
    /// Stops a plan that is being read. A server without the route answers 404, which is
    /// logged and otherwise ignored.
    /// </summary>
    public async Task CancelPlan(string planId)
    {
        var (code, doc) = await Send(Url("/api/files/plan/cancel"), HttpMethod.Post,
            new JsonObject { ["plan_id"] = planId }, 10);
        if (code == 200) return;
        // A 404 returns normally, so the caller cannot tell it apart from a real cancel and must
        // drop the late answer itself.
        if (code == 404) { NativeLog.Write("files: this server cannot cancel a reading (404); its answer will be dropped"); return; }
        throw ErrorFor(code, doc as JsonObject);
    }

    public async Task StartFiles(IReadOnlyList<string> paths, string lang, string? suffix, string? suffixPartial, string? profile)
    {
        var body = StartBody(paths, lang, suffix, suffixPartial, profile);
        var (code, doc) = await Send(Url("/api/files/start"), HttpMethod.Post, body, AccountTimeoutSec);
        // Start needs an explicit ok:true; a 200 without it throws via ErrorFor.
        if (code == 200 && doc as JsonObject is { } ok && Json.Bool(ok, "ok") == true) return;
        throw ErrorFor(code, doc as JsonObject);
    }

    internal static JsonObject StartBody(IReadOnlyList<string> paths, string lang, string? suffix, string? suffixPartial, string? profile)
    {
        var body = new JsonObject { ["paths"] = new JsonArray(paths.Select(p => (JsonNode?)p).ToArray()), ["lang"] = lang };
        // Each optional field is left out when null so the server applies its own default.
        if (suffix != null) body["suffix"] = suffix;
        if (suffixPartial != null) body["suffix_partial"] = suffixPartial;
        if (profile != null) body["profile"] = profile;
        return body;
    }

    public async Task<FilesJob> ReadFilesJob()
    {
        var (code, doc) = await Send(Url("/api/files/job"), HttpMethod.Get, null, 10);
        // A 200 body that FilesJob.From cannot read is reported as no job.
        return code == 200 ? FilesJob.From(doc) ?? throw new ApiException("files_error_no_job", code)
                           : throw ErrorFor(code, doc as JsonObject);
    }

    public Task CancelFiles() => ExpectOk("/api/files/cancel", new JsonObject(), 10);
    public Task ClearFiles() => ExpectOk("/api/files/clear", new JsonObject(), 10);
}
