/*
 * Runs each of the app's jobs end to end: EngineApp.Start builds an AppModel and starts an engine,
 * and every test then drives the model and polls its properties until a state is reached. Tests
 * change what the engine reports through app.Stub commands such as "set", "die" and
 * "browser_done". Ready and SignedIn do the common start-up steps, and Rewritten and
 * WrittenToTheTarget are shared job steps. Most tests dispose the app with await using, so its
 * engine stops at the end of the test. Tests in the "engine" collection share the process
 * environment, so xUnit runs them one at a time.
 */
using System.Text.Json.Nodes;
using PelraTia.App.Services;
using Xunit;

namespace PelraTia.App.Tests;

/// <summary>
/// Each job of the app, through AppModel started as the app starts it, against the engine's stand-in
/// (stubs/engine). One engine at a time: they share the tests' process environment.
/// </summary>
[Collection("engine")]
public class EngineJobTests
{
    /// <summary>
    /// Input whose rewrite is expected to equal Polite, sentence for sentence; several tests repeat
    /// it to build longer inputs.
    /// </summary>
    private const string Plain = "今日は晴れだ。明日は雨である。昨日の会議は長かった。資料は三つだった。次の会議は月曜日に開く予定だ。";

    /// <summary>
    /// Waits until done returns true, failing after the given seconds; what labels the awaited
    /// condition. The default of 20 seconds is raised to 40 for the long runs.
    /// </summary>
    private static Task Until(Func<bool> done, string what, int seconds = 20) => EngineApp.Until(done, what, seconds);

    /// <summary>
    /// Sends a text through Rewrite and returns only once the result is Done and the model is no
    /// longer working.
    /// </summary>
    private static async Task Rewritten(AppModel m, string text)
    {
        m.Input = text;
        // Rewrite returns true when the job is sent; an empty input makes it return false instead.
        Assert.True(m.Rewrite());
        await Until(() => m.Result == AppModel.ResultKind.Done && !m.Working, "the rewrite is done");
    }

    [Fact]
    public async Task TheEngineStartsAndTurnsReady()
    {
        // The hotkeys are installed when the model says that it has read the settings file.
        string? capture = null;
        // The ConfigRead handler is attached in the callback passed to Start, so it is already in
        // place when the model reports reading the settings file.
        await using var app = await EngineApp.Start("{\"hotkey_capture\": \"ctrl+shift+F10\"}",
            m => m.ConfigRead += () => capture = HotkeySpec.Parse(m.Config.HotkeyCapture)?.Display);
        await Until(() => app.Model.IsReady, "the status reads ready");
        // The parsed hotkey's display form has different capitalisation from the settings string,
        // which shows that it went through HotkeySpec.Parse.
        Assert.Equal("Ctrl+Shift+F10", capture);
        Assert.True(app.Model.OwnsServer);
        Assert.Null(app.Model.StatusErrorKey);
        Assert.True(app.Model.Strings.Loaded);
    }

    [Fact]
    public async Task ASettingsFileWithASlipIsLeftAsItIsWhenASettingChanges()
    {
        // The trailing comma makes this invalid JSON, so the model cannot write it back without
        // losing or changing it.
        const string slip = "{\"switcher_profile\": \"work\",}";
        await using var app = await EngineApp.Start(slip);
        app.Model.WritingLang = "en";
        // Changing a setting must leave the unreadable file byte for byte as it was.
        Assert.Equal(slip, File.ReadAllText(AppPaths.ConfigPath));
    }

    [Fact]
    public async Task ARewriteShowsTheEnginesResult()
    {
        await using var app = await EngineApp.Start();
        await Until(() => app.Model.IsReady, "ready");
        await Rewritten(app.Model, Plain);
        Assert.False(app.Model.ResultIsError);
        // Partial holds the shown output; for one short input it is the whole rewrite.
        Assert.Equal(Polite, app.Model.Partial);
    }

    [Fact]
    public async Task AnEmptyTextIsNotSentAndTheAppSaysWhy()
    {
        await using var app = await EngineApp.Start();
        await Until(() => app.Model.IsReady, "ready");
        app.Model.Input = "";
        // Nothing is sent: Rewrite returns false and the model sets a note key and an Empty result
        // instead.
        Assert.False(app.Model.Rewrite());
        Assert.Equal("input_too_short", app.Model.NoteKey);
        Assert.Equal(AppModel.ResultKind.Empty, app.Model.Result);
    }

    /// <summary>
    /// Expected rewrite of Plain.
    /// </summary>
    private const string Polite = "今日は晴れです。明日は雨です。昨日の会議は長かった。資料は三つでした。次の会議は月曜日に開く予定です。";

    /// <summary>
    /// Starts the app with optional settings JSON and waits until the model reports ready before
    /// returning it.
    /// </summary>
    private static async Task<EngineApp> Ready(string? settings = null)
    {
        var app = await EngineApp.Start(settings);
        await Until(() => app.Model.IsReady, "ready");
        return app;
    }

    /// <summary>The cloud engine with an account signed in that has bought its plan.</summary>
    private static async Task<EngineApp> SignedIn()
    {
        var app = await Ready();
        // Switches the engine to cloud with an account that is signed in and entitled.
        await app.Stub("set", new JsonObject { ["engine"] = "cloud", ["signed_in"] = true, ["entitled"] = true });
        // All three conditions must hold together, because the model may turn ready before the
        // sign-in is reported.
        await Until(() => app.Model.IsCloud && app.Model.IsSignedIn && app.Model.IsReady, "signed in and ready");
        return app;
    }

    [Fact]
    public async Task ALongTextIsRewrittenInParts()
    {
        await using var app = await Ready();
        var m = app.Model;
        // Forty copies of Plain joined by newlines make an input long enough to be split.
        m.Input = string.Join("\n", Enumerable.Repeat(Plain, 40));
        m.RewriteFromWindow();
        await Until(() => m.Result == AppModel.ResultKind.Done && !m.Working, "the split rewrite is done", 40);
        // This input is split into exactly two chunks, and the parts joined back keep the forty
        // newline-separated copies in order.
        Assert.Equal(2, m.Chunks);
        Assert.Equal(string.Join("\n", Enumerable.Repeat(Polite, 40)), m.Partial);
    }

    [Fact]
    public async Task AgainAndRedoAndARedoThatWouldUndoAnEditAsksFirst()
    {
        await using var app = await Ready();
        var m = app.Model;
        await Rewritten(m, Plain);
        var first = m.JobId;
        m.Again();
        // The JobId check stops the wait from passing on the previous job's Done state.
        await Until(() => m.Result == AppModel.ResultKind.Done && !m.Working && m.JobId != first, "again is done");
        Assert.Equal(Polite, m.Partial);

        m.Redo();
        await Until(() => m.Result == AppModel.ResultKind.Done && !m.Working, "the redo is done");
        // Regen counts redos, so one redo gives 1.
        Assert.Equal(1, m.Regen);

        // After a hand edit the redo would undo it: the app asks first (the window's question),
        // and sends nothing until it is answered.
        await Until(() => m.CanEdit, "the result may be edited");
        m.BeginEdit();
        m.EditingText = "手で直した文です。";
        m.SaveEdit();
        // After the edit, a whole redo is not sent; instead the model puts an id into
        // RedoWholeToConfirm and waits for an answer.
        await Until(() => m.RedoWholeToConfirm is not null, "the redo asks before undoing the edit");
        var id = m.RedoWholeToConfirm!;
        // A plain Redo while the question is open sends nothing, so the hand-edited text stays.
        m.Redo();
        Assert.Equal("手で直した文です。", m.Partial);
        // Passing the pending id and true answers the question, and the redo replaces the edit and
        // clears ResultEdited.
        m.Redo(null, id, true);
        await Until(() => m.Result == AppModel.ResultKind.Done && !m.Working && !m.ResultEdited, "the redo is done");
        Assert.Equal(Polite, m.Partial);
    }

    [Fact]
    public async Task ACanceledRewriteEndsCanceled()
    {
        await using var app = await Ready();
        var m = app.Model;
        m.Input = string.Join("\n", Enumerable.Repeat(Plain, 40));
        m.RewriteFromWindow();
        // The long input keeps the job running, and waiting for CanCancel makes the cancel arrive
        // while it is under way.
        await Until(() => m.CanCancel, "the job is under way");
        m.CancelRewrite();
        await Until(() => m.Result == AppModel.ResultKind.Canceled && !m.Working, "the run is canceled");
    }

    [Fact]
    public async Task AnEditedOutputIsSaved()
    {
        await using var app = await Ready();
        var m = app.Model;
        await Rewritten(m, Plain);
        await Until(() => m.CanEdit, "the result may be edited");
        m.BeginEdit();
        m.EditingText = "手で直した文です。";
        m.SaveEdit();
        // Both flags must clear: the editor is closed and the save has finished.
        await Until(() => !m.IsEditing && !m.SavingEdit, "the edit is saved");
        Assert.Equal("手で直した文です。", m.Partial);
        Assert.True(m.ResultEdited);
        Assert.Null(m.EditErrorKey);
    }

    [Fact]
    public async Task HistoryShowsTheRewriteAndRestoresIt()
    {
        await using var app = await Ready();
        var m = app.Model;
        await Rewritten(m, Plain);
        await Until(() => m.History.Count == 1, "the rewrite is in the history");
        m.Input = "";
        // A second, different input adds a second history entry.
        await Rewritten(m, Plain + Plain);
        await Until(() => m.History.Count == 2, "both rewrites are in the history");
        // The first entry is the only one whose input is exactly Plain; restoring it brings back
        // its output and a Done result.
        m.Restore(m.History.Single(r => r.Item.Input == Plain));
        Assert.Equal(Polite, m.Partial);
        Assert.Equal(AppModel.ResultKind.Done, m.Result);
    }

    [Fact]
    public async Task FilesArePlannedRewrittenAndSaved()
    {
        await using var app = await Ready();
        var m = app.Model;
        var file = Path.Combine(app.Root, "memo.txt");
        File.WriteAllText(file, Plain);
        await Until(() => m.CanStartFiles, "files may start");
        var plan = await m.Files.Plan([file], m.WritingLang);
        Assert.Null(plan?.Error);
        // The file holds only Plain, so the plan counts exactly Plain.Length characters.
        Assert.Equal(Plain.Length, plan!.TotalChars);
        // Start returns null when the run starts; the output-name suffixes come from the model's
        // copy strings.
        Assert.Null(await m.Files.Start([file], m.WritingLang, m.T("files_out_suffix"), m.T("files_out_suffix_partial"), ""));
        // The wait needs the job to have stopped running and the model to be no longer busy with
        // files.
        await Until(() => m.Files.Job is { IsRunning: false } && !m.FilesBusy, "the file run ends", 40);
        var output = m.Files.Job!.Files.Single().OutPath;
        // The one input file yields one output file, which holds the rewrite of Plain.
        Assert.Equal(Polite, File.ReadAllText(output!));
    }

    [Fact]
    public async Task OnboardingStartsASessionAndTakesPieces()
    {
        await using var app = await Ready();
        var m = app.Model.Onboarding;
        app.Model.OpenOnboarding();
        // Opening the onboarding starts a session asynchronously, so the test waits for a session
        // id at the intro phase.
        await Until(() => m.Sid is not null && m.Phase == OnbPhase.Intro, "a session at the intro");
        await m.Pick("work_mail");
        await m.ChooseRoute("write");
        m.Text = new string('あ', 200);
        await m.Submit();
        m.Text = new string('い', 300);
        await m.Submit();
        Assert.Null(m.RefusalKey);
        Assert.Equal(2, m.Pieces);
        // Two submits of 200 and 300 characters give 2 pieces and 200 + 300 = 500 characters.
        Assert.Equal(500, m.Chars);
        // The writing language changes while a piece is on its way: the tab follows, and the
        // session for the new language is not left sending.
        m.PropertyChanged += (_, e) =>
        {
            // Switches the writing language the moment a send begins; the "en" check makes it
            // switch only once.
            if (e.PropertyName == nameof(m.Sending) && m.Sending && app.Model.WritingLang != "en") app.Model.WritingLang = "en";
        };
        m.Text = new string('う', 200);
        await m.Submit();
        // The onboarding follows the language change with a new session in "en".
        await Until(() => m.Sid is not null && m.Lang == "en", "a session for the new language");
        // The new session must not be left in the sending state by the piece that was in flight.
        Assert.False(m.Sending);
    }

    [Fact]
    public async Task TrainingFromHandedOverTextsRunsToDone()
    {
        await using var app = await Ready();
        var m = app.Model.Onboarding;
        var texts = Directory.CreateDirectory(Path.Combine(app.Root, "texts")).FullName;
        // Two hundred files, each with its index at the start so that no two texts are the same.
        for (int i = 0; i < 200; i++) File.WriteAllText(Path.Combine(texts, $"t{i}.txt"), $"{i}番目の記録。" + Plain);
        app.Model.OpenOnboarding();
        await Until(() => m.Sid is not null && m.Phase == OnbPhase.Intro, "a session at the intro");
        await m.Pick("work_mail");
        await m.ChooseRoute("upload");
        await m.AddFiles([texts]);
        // Upload can start only once the handed-over texts are enough.
        await Until(() => m.CanStartUpload, "the handed-over texts are enough");
        await m.StartUpload();
        await Until(() => app.Model.Training.IsOnItsWay, "the training is watched");
        await Until(() => app.Model.Training.IsDone, "the training is done", 40);
        // The training that is watched belongs to the same session the upload came from.
        Assert.Equal(m.Sid, app.Model.Training.Sid);
    }

    /// <summary>The onboarding's write route for a use, its pieces up to the target, where the engine
    /// starts the training itself.</summary>
    private static async Task WrittenToTheTarget(EngineApp app, string use)
    {
        var m = app.Model.Onboarding;
        app.Model.OpenOnboarding();
        await Until(() => m.Sid is not null && m.Phase == OnbPhase.Intro, "a session at the intro");
        await m.Pick(use);
        await m.ChooseRoute("write");
        // Two pieces of 1000 characters each (2000 in all) reach the target, so the phase must be
        // Done after the second submit.
        foreach (var c in "あい") { m.Text = new string(c, 1000); await m.Submit(); }
        Assert.Equal(OnbPhase.Done, m.Phase);
    }

    [Fact]
    public async Task TheWriteRouteTrainsNothingForAnAccountThatHasNotBought()
    {
        await using var app = await Ready();
        // Signed in but with no entitled flag, so the account has not bought the plan.
        await app.Stub("set", new JsonObject { ["engine"] = "cloud", ["signed_in"] = true });
        await Until(() => app.Model.IsSignedIn, "signed in");
        await WrittenToTheTarget(app, "work_mail");
        await Until(() => app.Model.Training.HasState, "the training's answer");
        // The engine refuses the training, and the onboarding records that its training stopped.
        Assert.Equal("status_error_not_entitled", app.Model.Training.RefusalKey);
        Assert.True(app.Model.Onboarding.TrainingStopped);
    }

    [Fact]
    public async Task InATrialATrainingsCandidatesAreTriedAndOneIsChosen()
    {
        await using var app = await Ready();
        var m = app.Model;
        // Signed in without entitlement but in a trial with a limit of 5.
        await app.Stub("set", new JsonObject { ["engine"] = "cloud", ["signed_in"] = true, ["trial"] = new JsonObject { ["limit"] = 5 } });
        await Until(() => m.IsInTrial && m.IsReady, "in the trial and ready");
        await WrittenToTheTarget(app, "work_mail");
        // The trial's training offers two candidates, and the second is tried for the next
        // rewrite.
        await Until(() => m.TrialCandidates.Count == 2, "the training's candidates are offered", 40);
        var second = m.TrialCandidates[1].Profile;
        m.TryingProfile = second;
        await Rewritten(m, Plain);
        // One rewrite in the trial counts one use.
        await Until(() => m.Status?.Trial?.Used == 1, "the rewrite is counted against the trial");
        // Answers the confirmation automatically so that choosing the candidate does not wait on a
        // dialog.
        m.ConfirmChoice = (_, _) => Task.FromResult(true);
        m.ChooseTriedCandidate();
        await Until(() => m.CurrentProfileSid == second, "the tried candidate is chosen");
    }

    [Fact]
    public async Task WithTheOnlyStyleSlotUsedAnotherUseIsOfferedForPurchase()
    {
        await using var app = await SignedIn();
        var m = app.Model.Onboarding;
        await WrittenToTheTarget(app, "work_mail");
        // NewOk false means no further style can be made without buying one.
        await Until(() => app.Model.Training.IsDone && m.Guide?.Train?.Styles is { NewOk: false }, "the style holds the only slot", 40);
        await m.StartNewSession();
        await Until(() => m.Phase == OnbPhase.Intro, "a new session at the intro");
        await m.Pick("blog");
        // Choosing another use now offers a purchase instead of a free new style.
        Assert.Equal(new GuideRules.NewStyle("buy", 6000), m.UseCard?.New);
    }

    [Fact]
    public async Task AIConnectWritesTheClaudeExtensionThatReadsBackAsWritten()
    {
        await using var app = await Ready();
        var description = app.Model.T("ai_connect_claude_description");
        string? opened = null;
        // Both overrides are static: the handler reports Claude as present and the opener records
        // the path instead of opening it. The finally block resets them for other tests.
        AIConnect.OverrideHandler = () => "Claude";
        AIConnect.OverrideOpener = path => { opened = path; return true; };
        try
        {
            Assert.Equal(AIConnect.ClaudeOutcome.Opened, await AIConnect.ConnectClaudeAsync(description, "ja"));
            Assert.Equal(AIConnect.BundlePath, opened);
            // Reading the written bundle back against the same description finds nothing
            // unexpected.
            var (unexpected, _) = await AIConnect.CheckWrittenBundleAsync(AIConnect.Current()!.Value, description);
            Assert.Empty(unexpected);
        }
        finally { AIConnect.OverrideHandler = null; AIConnect.OverrideOpener = null; }
    }

    [Fact]
    public async Task KeyPointsHaveASchemaAndAreAssembled()
    {
        await using var app = await SignedIn();
        var m = app.Model;
        m.ChosenInputForm = "keypoints";
        await Until(() => m.Kp.ShowsFields, "the key-point fields show");
        // Fills the schema's first field only.
        m.Kp.SetValue(m.Kp.Schema!.Fields[0].Id, "来週の会議");
        Assert.True(await m.Kp.AssembleNow());
        // Assembling writes the field's value into Input as one "- " line.
        Assert.Equal("- 来週の会議", m.Input);
    }

    [Fact]
    public async Task TheQuotaIsShownFromTheStatus()
    {
        await using var app = await SignedIn();
        var m = app.Model;
        await app.Stub("set", new JsonObject { ["quota"] = new JsonObject { ["limit"] = 10000, ["used"] = 9000 } });
        // With a limit of 10000 and 9000 used, Left is 10000 − 9000 = 1000.
        await Until(() => m.QuotaInfo is { Left: 1000 }, "the quota is read");
        // The remaining line shows the count formatted as Fmt.Count formats it.
        Assert.Contains(Fmt.Count(1000), m.QuotaRemainingLine);
    }

    [Fact]
    public async Task SigningInInTheBrowserSignsTheAccountIn()
    {
        await using var app = await Ready();
        var m = app.Model;
        await app.Stub("set", new JsonObject { ["engine"] = "cloud" });
        // Switching to cloud with no account signed in makes the model ask for the sign-in dialog.
        await Until(() => m.SignInShown, "the sign-in dialog is asked for");
        var started = m.SignIn.Start();
        await Until(() => m.SignIn.Step == SignInFlow.StepKind.Waiting, "the browser sign-in waits");
        await app.Stub("browser_done", new JsonObject());
        // The Start task finishes only after the stub reports the browser step done, so it is
        // awaited after browser_done.
        await started;
        await Until(() => m.IsSignedIn && !m.SignInShown, "signed in, the dialog put away");
    }

    [Fact]
    public async Task TheInboxHandsATextOver()
    {
        await using var app = await Ready();
        // A text in the engine's inbox reaches the model's input box without any other step.
        await app.Stub("set", new JsonObject { ["inbox"] = Plain });
        await Until(() => app.Model.Input == Plain, "the text is in the box");
    }

    [Fact]
    public async Task QuitStopsTheEngineAndADeadEngineIsStartedAgain()
    {
        // This test disposes the app itself, so it has no await using.
        var app = await Ready();
        var m = app.Model;
        var first = m.Backend!.BaseUrl;
        await app.Stub("die", new JsonObject());
        // After the engine dies, a new one is started at a new BaseUrl, and the model turns ready
        // against it.
        await Until(() => m.Backend is { } b && b.BaseUrl != first && m.IsReady, "a new engine answers", 40);

        var url = m.Backend!.BaseUrl;
        await app.DisposeAsync();
        // Once the app is disposed, nothing answers at the last engine's address, so the request
        // throws.
        await Assert.ThrowsAsync<HttpRequestException>(() => new HttpClient().GetAsync(url + "/api/status"));
    }
}
