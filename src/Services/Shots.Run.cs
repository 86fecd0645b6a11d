/*
 * Photographs the app in a fixed run of states and saves each picture, counting how many were
 * saved and logging checks along the way. Run pushes sample data into one shared AppModel, its
 * OnboardingModel and the MainWindow through the ForShots setters, then calls a shooting helper;
 * each helper returns a count that is added to saved. Order matters: a state left behind (a tab, a
 * window width, an override, a checkbox) carries into the next picture, so each one is reset once
 * its pictures are taken. The log is kept in memory and appended to LogPath only at the end, even
 * after an exception.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;

namespace PelraTia.App.Services;

// The screenshot pass: it walks the onboarding states, the task sets of both
// languages, the result screens, the dialogs and the guide's states with sample
// data, and saves each as <lang>-<id>.png under Dir. The checks it makes along
// the way go to the log file; when it is done, the app quits.

public static partial class Shots
{
    /// <summary>
    /// One try block covers the whole pass, so any exception ends it early with an EXCEPTION line
    /// and a FAILED result line; the log write and the quit below still run in every case.
    /// </summary>
    internal static async Task Run(AppModel model, MainWindow window)
    {
        // One sample text serves as the output of the redo, error, key-point and history shots.
        const string sample = "サンプルの書き換えです。Sample output for the screenshot only.";
        // The code is read once, so every file name and the log header of this run use the same
        // prefix.
        string lang = AppLanguage.Current.Code;
        // Every entry starts with a label padded to a fixed width and a colon, so the log reads in
        // columns.
        var log = new List<string> { $"=== {lang} {DateTime.Now:yyyy-MM-dd HH:mm:ss} {AppLanguage.Current.LogLine} ===" };
        // Counts only what the helpers report as saved; the RESULT line reports it even after a
        // failure.
        int saved = 0;
        try
        {
            // CreateDirectory does nothing when the folder already exists, so GetFiles below
            // always has a folder to list.
            Directory.CreateDirectory(Dir);
            // Turned off before any resizing below and not turned back on here, because the app
            // quits when the pass ends.
            WindowFloor.Enabled = false;
            // Last run's pictures out first, so only this run's stand in the folder.
            foreach (string f in Directory.GetFiles(Dir, $"{lang}-*.png"))
                File.Delete(f);

            // This page is what every Shoot, ShootDialog and Settle call below receives as its
            // page argument.
            FrameworkElement? page = window.PrepareForShots();
            model.Kp.SetWayForShots(KeypointFields.Way.Free);
            // The onboarding shots later use this view with the null-forgiving operator, so it is
            // expected to be set.
            OnboardingView? onb = window.OnboardingForShots;
            OnboardingModel m = model.Onboarding;

            // Waits up to 30 seconds for sign-in to leave its waiting step before the copy counts
            // are logged.
            await Until(() => model.SignIn.Step != SignInFlow.StepKind.Waiting, seconds: 30);
            // Logs the language and missing-string count of both the app's strings and the
            // onboarding copy.
            log.Add($"copy      : app={model.Strings.Language} missing={model.Strings.Missing.Count} " +
                $"onboarding={m.Copy.Language} missing={m.Copy.Missing.Count}");
            // The tab is set before waiting on readiness, so the first picture shows the main
            // screen.
            model.Tab = AppModel.AppTab.Rewrite;
            // The first picture needs the mock server's status to have arrived through the real
            // poll, so the pass waits for it (a ready state) first.
            await Until(() => model.IsReady, seconds: 30);
            saved += await Shoot(page, lang, "01-main", log, via: "status from the mock server (the real poll)");
            // Opening onboarding goes through the real path; the pass then waits up to 40 seconds
            // for the tab to switch and the phase to leave Connecting before logging the uses.
            model.OpenOnboarding();
            await Until(() => model.Tab == AppModel.AppTab.Onboarding && m.Phase != OnbPhase.Connecting, seconds: 40);
            log.Add($"onboarding: phase={m.Phase} uses={m.Uses.Count}");

            // The session is dated 1260 seconds in the past, so it looks 21 minutes old.
            long started = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 1260;
            // The session's id follows whether the guide says a style exists: "sid-demo" with one,
            // otherwise an empty id. The use, counts, route and upload vary per shot; the
            // pieces count picks the task shown (0 is the warm-up).
            OnbSession Session(string use, int pieces, int chars, string? route, OnbUpload? upload) =>
                new() { Sid = model.Onboarding.Guide?.HasStyle == true ? "sid-demo" : "", Started = started,
                    Use = use, Chars = chars, Route = route, Upload = upload, Pieces = pieces };

            // ShowForShots takes a session record, typed text, a phase and one more value; most
            // calls pass empty text and two nulls, and only the write shot adds typed text and
            // only shot 09 sets a phase.
            m.ShowForShots(Session("", 0, 0, null, null), "", null, null);
            saved += await Shoot(page, lang, "02-onb-intro", log, null, ViaSession);
            m.ShowForShots(Session("work_mail", 0, 0, null, null), "", null, null);
            saved += await Shoot(page, lang, "03-onb-route", log, null, ViaSession);
            m.ShowForShots(Session("work_mail", 4, 920, "write", null), TypedPiece, null, null);
            saved += await Shoot(page, lang, "04-onb-write", log, null, "shots-only: OnboardingModel.ShowForShots (a session record) + typed text");
            // The paste area is expanded for this one picture and folded again straight after, so
            // the later upload shots show it folded.
            m.ShowForShots(Session("work_mail", 0, 0, "upload", new OnbUpload()), "", null, null);
            onb!.ExpandPasteForShots(true);
            saved += await Shoot(page, lang, "05-onb-upload-empty", log, onb.PageForShots, "shots-only: OnboardingModel.ShowForShots (a session record) + ExpandPasteForShots");
            onb.ExpandPasteForShots(false);
            // Across the upload shots only Handed's arguments change: shot 07 turns the first flag
            // on, 26 the second, 50 the third, and 52 raises the count to 40.
            m.ShowForShots(Session("work_mail", 0, 0, "upload", Handed(false, false, false, 0)), "", null, null);
            saved += await Shoot(page, lang, "06-onb-upload-files", log, onb.PageForShots, ViaSession);
            m.ShowForShots(Session("work_mail", 0, 0, "upload", Handed(true, false, false, 0)), "", null, null);
            saved += await Shoot(page, lang, "07-onb-upload-full", log, onb.PageForShots, ViaSession);
            m.ShowForShots(Session("work_mail", 20, 3910, "write", null), "", null, null);
            // A running status is fed straight into the training model, so the done screen shows a
            // job in progress with no job on the server.
            model.Training.IngestForSelftest(new TrainStatus("running", "train", 312, "onb-shots", null, null, null, false, false));
            saved += await Shoot(page, lang, "08-onb-done-running", log, null, "shots-only: OnboardingModel.ShowForShots (a session record) + Training.IngestForSelftest");
            m.ShowForShots(Session("work_mail", 0, 0, "upload", Handed(true, false, false, 0)), "", OnbPhase.Done, null);
            // The dropped counts 9+2+3+4+1+4+8 add up to 31, exactly UnitsIn 91 minus UnitsUsed
            // 60.
            model.Training.IngestForSelftest(new TrainStatus("done", null, 1805, "onb-shots", null,
                new TrainSelection { UnitsIn = 91, UnitsUsed = 60, CharsUsed = 9870, Dropped = [("short_or_long", 9), ("not_ja", 2), ("twin", 3),
                    ("register", 4), ("ai_like", 1), ("near_dup", 4), ("over_budget", 8)] }, null, false, false));
            saved += await Shoot(page, lang, "09-onb-done-selection", log, null, "shots-only: OnboardingModel.ShowForShots (a session record) (phase Done set) + Training.IngestForSelftest");

            // Both task sets are read and every use's warm-up and longest task shown.
            var piecesBy = new Dictionary<string, SortedDictionary<string, int>>();
            // Joins "use=count" pairs with commas in key order; a language whose tasks did not
            // load yields "", which makes the pieces check below fail.
            string PiecesLine(string setLang) =>
                piecesBy.TryGetValue(setLang, out var byUse) ? string.Join(",", byUse.Select(p => $"{p.Key}={p.Value}")) : "";

            foreach (string dataLang in new[] { "ja", "en" })
            {
                // A language whose task set cannot be loaded is logged as failed and skipped, so
                // it gets no entry in piecesBy.
                if (!await m.LoadTasksForShots(dataLang))
                {
                    log.Add($"task      : {dataLang}: no server FAILED");
                    continue;
                }
                piecesBy[dataLang] = new SortedDictionary<string, int>();
                var units = UnitsTable.Fallback(dataLang);
                (string Use, int Piece, int Length)? longest = null;
                (string Use, int Length)? longestWarmup = null;
                // Task sessions use the write route, with no characters counted and no upload.
                OnbSession TaskSession(string use, int piece) => Session(use, piece, 0, "write", null);

                foreach (var use in m.Uses)
                {
                    // Piece 0 is the warm-up; it passes when the task is flagged warm, shows no
                    // lead text and its minimum equals the unit table's warm-up minimum.
                    m.ShowForShots(TaskSession(use.Id, 0), "", null, null);
                    OnbTask warmup = m.CurrentTask;
                    bool warmupOk = warmup.Warm && m.LeadText.Length == 0 && m.Minimum(warmup) == m.UnitTable.OnbWarmupMin;
                    log.Add($"warmup    : {dataLang} {use.Id} prompt={warmup.Prompt.Length} min={m.Minimum(warmup)}" +
                        (warmupOk ? "" : $" lead={m.LeadText} FAILED"));
                    saved += await Shoot(page, lang, $"44-onb-warmup-{dataLang}-{use.Id}", log, onb.PageForShots,
                        $"shots-only: OnboardingModel.ShowForShots (a session record) ({dataLang} task data)");
                    // Strict "greater than" keeps the first use among equal lengths; starting from
                    // -1 lets even an empty prompt be taken.
                    if (warmup.Prompt.Length > (longestWarmup?.Length ?? -1))
                        longestWarmup = (use.Id, warmup.Prompt.Length);

                    // Piece 1 is shown only to read ExpectedPieces; a null count is recorded as
                    // -1.
                    m.ShowForShots(TaskSession(use.Id, 1), "", null, null);
                    piecesBy[dataLang][use.Id] = m.ExpectedPieces ?? -1;
                    (int Piece, int Length) widest = (1, -1);
                    // All 64 pieces are scanned, whatever the expected count; strict comparison
                    // keeps the lowest piece among equals, so lengths 40, 55, 55 for pieces 1 to 3
                    // pick piece 2.
                    for (int piece = 1; piece <= 64; piece++)
                    {
                        if (m.TaskAt(piece).Prompt.Length > widest.Length)
                            widest = (piece, m.TaskAt(piece).Prompt.Length);
                    }
                    m.ShowForShots(TaskSession(use.Id, widest.Piece), "", null, null);
                    OnbTask shown = m.CurrentTask;
                    IReadOnlyList<string> scenes = m.ScenesForShots;
                    // The chip is checked only when the task's scene is an index inside the scene
                    // list; any other task passes this check.
                    bool chipOk = shown.Scene is int scene && scene >= 0 && scene < scenes.Count
                        ? m.SceneChip == scenes[scene]
                        : true;
                    // The hint must be the material-order line when the task has material and
                    // empty when it has none.
                    bool hintOk = m.HintLine == (shown.Material == null ? "" : m.Copy.T("hint_material_order"));
                    log.Add($"task      : {dataLang} {use.Id} piece={widest.Piece} prompt={widest.Length} chip={m.SceneChip ?? "-"} " +
                        $"hint={(m.HintLine.Length > 0 ? "material order" : "none")}" + (chipOk & hintOk ? "" : " FAILED"));
                    saved += await Shoot(page, lang, $"45-onb-task-{dataLang}-{use.Id}", log, onb.PageForShots,
                        $"shots-only: OnboardingModel.ShowForShots (a session record) ({dataLang} task data)");
                    // Keeps the use and piece of the longest prompt across all uses of this
                    // language.
                    if (widest.Length > (longest?.Length ?? -1))
                        longest = (use.Id, widest.Piece, widest.Length);
                }

                // The longest task and the longest warm-up are shot again in a window 760 wide;
                // the same loop sets both, so the warm-up shot runs whenever this branch does.
                if (longest is { } top)
                {
                    m.ShowForShots(TaskSession(top.Use, top.Piece), "", null, null);
                    window.ResizeForShots(760);
                    saved += await Shoot(page, lang, $"46-onb-task-{dataLang}-longest-narrow", log, onb.PageForShots,
                        $"shots-only: OnboardingModel.ShowForShots (a session record) ({dataLang} task data, a window 760 effective pixels wide)");
                    if (longestWarmup is { } topWarmup)
                    {
                        m.ShowForShots(TaskSession(topWarmup.Use, 0), "", null, null);
                        saved += await Shoot(page, lang, $"44-onb-warmup-{dataLang}-longest-narrow", log, onb.PageForShots,
                            $"shots-only: OnboardingModel.ShowForShots (a session record) ({dataLang} task data, a window 760 effective pixels wide)");
                    }
                    // Passing null restores the window's size before the next language or the main
                    // screens.
                    window.ResizeForShots(null);
                }
                else
                {
                    // Reached when no use loaded at all, since each use would have set a longest
                    // task.
                    log.Add($"task      : {dataLang}: no uses were loaded FAILED");
                }
            }
            // Both languages must match these fixed counts exactly, in key order; one missing or
            // extra use fails the line.
            bool piecesOk = PiecesLine("ja") == "article=4,blog=4,essay=4,paper=4,sns=8,work_doc=5,work_mail=8"
                && PiecesLine("en") == "article=6,blog=6,essay=6,paper=6,sns=14,work_doc=9,work_mail=14";
            log.Add($"task      : pieces ja {PiecesLine("ja")} / en {PiecesLine("en")}" + (piecesOk ? "" : " FAILED"));
            // The English set was loaded last, so the writing language's tasks are loaded again
            // for the onboarding shots further down.
            await m.LoadTasksForShots(m.WritingLangForShots);

            model.Tab = AppModel.AppTab.Rewrite;
            // A trial status is pinned in place of the polled one for the main and dialog shots
            // that follow.
            model.PinStatusForShots(TrialStatus(true, null));
            saved += await Shoot(page, lang, "10-main-trial", log, null, "PinStatusForShots (a status the poll does not overwrite)");
            // The confirm title fills its pattern with n set to "1".
            saved += await ShootDialog(window.ChoiceDialog(model.Strings.Fill("trial_choose_confirm_title_pattern", new[] { ("n", "1") }),
                model.T("trial_choose_confirm_body")), page, lang, "11-dialog-choose", log);
            saved += await ShootDialog(window.NoticeDialog("monthly_result_active", false), page, lang, "12-dialog-notice-active", log);
            saved += await ShootDialog(window.NoticeDialog("monthly_result_past_due", true), page, lang, "13-dialog-notice-past-due", log);
            // The stopwatch times building, showing and photographing the licenses dialog; the
            // sample text stands in whenever the notices file is not available.
            var clock = Stopwatch.StartNew();
            saved += await ShootDialog(window.LicensesDialog(Notices.Available ? null : NoticesSample), page, lang, "29-dialog-licenses", log);
            log.Add($"licenses  : {(Notices.Available ? Notices.Read().Length : NoticesSample.Length)} characters " +
                $"({(Notices.Available ? "the build's own file" : "the sample")}); built, shown and photographed in " +
                $"{clock.ElapsedMilliseconds} ms (of which 700 ms are the pictures' own waits)");
            saved += await ShootAccountMenu(window, page, lang, "30-menu-account", log);

            // Each error shot reuses the empty main screen, with a different message key for each
            // one.
            model.ShowErrorForShots("status_error_trial_exhausted");
            saved += await Shoot(page, lang, "14-main-error", log, null, "ShowErrorForShots (FinishWithError)");
            model.ShowErrorForShots("input_not_writing_lang");
            saved += await Shoot(page, lang, "15-main-not-japanese", log, null, "ShowErrorForShots (FinishWithError)");
            // Across the redo shots the second argument goes 2, 0, 2, null, 1, matching the names
            // redo, used, month, no redo and style changed; the two flags vary only in shots 19
            // and 21.
            model.ShowRedoForShots(sample, 2, false, false);
            saved += await Shoot(page, lang, "16-main-redo", log, null, "ShowRedoForShots");
            model.ShowRedoForShots(sample, 0, false, false);
            saved += await Shoot(page, lang, "17-main-redo-used", log, null, "ShowRedoForShots");
            model.ShowRedoingForShots();
            saved += await Shoot(page, lang, "18-main-redoing", log, null, "ShowRedoingForShots");
            model.ShowRedoForShots(sample, 2, true, false);
            saved += await Shoot(page, lang, "19-main-redo-month", log, null, "ShowRedoForShots");
            model.ShowRedoForShots(sample, null, false, false);
            saved += await Shoot(page, lang, "20-main-no-redo", log, null, "ShowRedoForShots (a gateway without redo)");
            model.ShowRedoForShots(sample, 1, false, true);
            saved += await Shoot(page, lang, "21-main-redo-style-changed", log, null, "ShowRedoForShots (profile_changed)");
            // A history row with one redo left is restored through the normal Restore path.
            model.Restore(new HistoryRow(new HistoryItem { Input = sample, Output = sample, JobId = "shots", RedoLeft = 1 }, "", ""));
            saved += await Shoot(page, lang, "22-main-history-redo", log, null, "Restore (a history row with redo)");

            // One Japanese and one English pair, so the diff view is seen with both scripts.
            DiffPair[] diffPairs =
            [
                new DiffPair("サンプルの文です。", "サンプルの書き換えです。"),
                new DiffPair("Sample input for the screenshot only.", "Sample output for the screenshot only."),
            ];
            model.ShowDiffForShots(diffPairs, false);
            saved += await Shoot(page, lang, "37-main-diff-offered", log, null, "ShowDiffForShots");
            model.ShowDiffForShots(diffPairs, true);
            saved += await Shoot(page, lang, "38-main-diff-on", log, null, "ShowDiffForShots (ticked)");

            // Key points is set again after the error shot, which left the screen in an error
            // state.
            model.SetInputFormForShots("keypoints");
            model.ShowEmptyForShots();
            saved += await Shoot(page, lang, "23-main-keypoints-input", log, null, "ShowEmptyForShots (key points)");
            model.ShowKeypointsResultForShots(sample, ["entity_new", "points_missing", "not_in_points"], 1);
            saved += await Shoot(page, lang, "24-main-keypoints-result", log, null, "ShowKeypointsResultForShots");
            model.ShowErrorForShots("input_not_writing_lang");
            saved += await Shoot(page, lang, "25-main-keypoints-not-japanese", log, null, "ShowErrorForShots (key points)");
            model.SetInputFormForShots("keypoints");
            model.ShowEmptyForShots();
            saved += await Shoot(page, lang, "31-main-form-switch-points", log, null, "ShowEmptyForShots (key points chosen)");

            // Settle waits for layout after the resize, so the logged width is measured on the
            // narrow window.
            window.ResizeForShots(760);
            await Settle(page);
            log.Add($"form      : the switch in a window 760 wide: the window's content is {page.ActualWidth:0}");
            saved += await Shoot(page, lang, "35-main-form-switch-narrow", log, null, "the window resized to 760 effective pixels wide");
            window.ResizeForShots(null);
            await Settle(page);
            // A redo result is on screen when FitSweep runs, and the empty screen comes back after
            // it.
            model.ShowRedoForShots(sample, 2, false, false);
            await Settle(page);
            saved += await FitSweep(window, page, lang, log);
            model.ShowEmptyForShots();
            await Settle(page);

            // The control's own pick of the draft way has to reach the model, and the screen has to follow.
            model.SetInputFormForShots(null);
            window.PickInputFormForShots("draft");
            await Settle(page);
            // Passes only when the model's current and chosen forms, the control's selected index
            // and the placeholder all agree on the draft.
            bool pickFollowed = model.CurrentForm == "draft" && model.ChosenInputForm == "draft"
                && window.InputFormSelectionForShots == Array.IndexOf(InputForm.Forms, "draft")
                && model.PlaceholderText == model.T("input_placeholder");
            log.Add("form      : the control's own pick of the draft way " +
                (pickFollowed ? "reached the model and the screen followed" : "FAILED (model/screen did not follow)"));
            saved += await Shoot(page, lang, "32-main-form-switch-draft", log, null, "the control's own pick of the draft way");
            // Forgetting the pick returns the form to the server's default, which is logged as
            // found.
            model.ClearInputFormChoiceForShots();
            await Settle(page);
            log.Add($"form      : the pick forgotten, back to {model.CurrentForm} (the server's default)");

            // Restoring a history row must not move the user's own pick of the way.
            HistoryItem? keypointsRow = HistoryItem.From(JsonNode.Parse(
                "{\"id\": \"selftest-kp\", \"input\": \"サンプルの入力です。\", \"output\": \"サンプルの出力です。\", \"lang\": \"ja\", \"form\": \"keypoints\"}"));
            HistoryItem? draftRow = HistoryItem.From(JsonNode.Parse(
                "{\"id\": \"selftest-dr\", \"input\": \"サンプルの入力です。\", \"output\": \"サンプルの出力です。\", \"lang\": \"ja\"}"));
            // Either row failing to build skips the restore check and logs it as failed.
            if (keypointsRow != null && draftRow != null)
            {
                // The switch is set one way, a row of the other form is restored, and the switch
                // must not move; then the same is done in reverse.
                window.PickInputFormForShots("draft");
                await Settle(page);
                model.Restore(new HistoryRow(keypointsRow, "", ""));
                bool keptDraft = model.CurrentForm == "draft" && model.ChosenInputForm == "draft";
                window.PickInputFormForShots("keypoints");
                await Settle(page);
                model.Restore(new HistoryRow(draftRow, "", ""));
                bool keptKeypoints = model.CurrentForm == "keypoints" && model.ChosenInputForm == "keypoints";
                log.Add($"form      : restoring a key-point row left the switch on the draft: {keptDraft}; a draft row left it on key points: {keptKeypoints}" +
                    (keptDraft & keptKeypoints ? "" : " FAILED"));
                // The choice is cleared again so the later shots start from the server's default.
                model.ClearInputFormChoiceForShots();
                await Settle(page);
            }
            else
            {
                log.Add("form      : the history rows for the restore check could not be built FAILED");
            }

            // With a status that offers no forms, the switch must be hidden and the form must be
            // the draft.
            model.PinStatusForShots(TrialStatus(false, null));
            model.ShowEmptyForShots();
            await Settle(page);
            log.Add($"form      : drafts only: switch offered={model.OffersInputForm}, form={model.CurrentForm}" +
                (!model.OffersInputForm && model.CurrentForm == "draft" ? "" : " FAILED"));
            saved += await Shoot(page, lang, "33-main-form-no-switch", log, null, "PinStatusForShots (no forms: drafts only)");
            // The status offering forms is pinned back before the key-point field shots.
            model.PinStatusForShots(TrialStatus(true, null));
            saved += await KeypointFieldShots(model, window, page, lang, log);

            // Fixed entry paths are set so the connect dialogs show the same paths on any machine;
            // the override is cleared once the five variants are shot.
            AIConnect.OverrideEntry = new AIConnect.Entry(@"C:\Program Files\ZALVAREN Style\python\python.exe",
                @"C:\Program Files\ZALVAREN Style\engine\pelratia_mcp.py");
            saved += await ShootDialog(window.AiConnectDialog(null, false), page, lang, "34-dialog-ai-connect", log);
            saved += await ShootDialog(window.AiConnectDialog(AIConnect.ClaudeOutcome.Opened, false), page, lang, "34b-dialog-ai-connect-claude-opened", log);
            saved += await ShootDialog(window.AiConnectDialog(AIConnect.ClaudeOutcome.Missing, false), page, lang, "34c-dialog-ai-connect-claude-missing", log);
            saved += await ShootDialog(window.AiConnectDialog(AIConnect.ClaudeOutcome.Failed, false), page, lang, "34d-dialog-ai-connect-claude-failed", log);
            saved += await ShootDialog(window.AiConnectDialog(null, true), page, lang, "34e-dialog-ai-connect-by-hand", log);
            AIConnect.OverrideEntry = null;

            // The earlier steps left the Rewrite tab on, so the stored-text upload shots switch
            // back to onboarding first.
            model.Tab = AppModel.AppTab.Onboarding;
            m.ShowForShots(Session("work_mail", 0, 0, "upload", Handed(true, true, false, 0)), "", null, null);
            saved += await Shoot(page, lang, "26-onb-upload-stored", log, onb.PageForShots, "shots-only: OnboardingModel.ShowForShots (a session record) (StoredTexts)");
            // The stored-text checkbox is ticked for one picture and unticked again before the
            // next session is shown.
            m.UseStored = true;
            saved += await Shoot(page, lang, "27-onb-upload-stored-checked", log, onb.PageForShots, "shots-only: OnboardingModel.ShowForShots (a session record) (StoredTexts, chosen)");
            m.UseStored = false;
            m.ShowForShots(Session("work_mail", 0, 0, "upload", Handed(true, false, false, 0)), "", null, null);
            saved += await Shoot(page, lang, "28-onb-upload-nothing-stored", log, onb.PageForShots, "shots-only: OnboardingModel.ShowForShots (a session record) (nothing stored: no checkbox)");
            m.ShowForShots(Session("work_mail", 0, 0, "upload", Handed(true, false, true, 0)), "", null, null);
            saved += await Shoot(page, lang, "50-onb-upload-masked-row", log, onb.PageForShots, "shots-only: OnboardingModel.ShowForShots (a session record) (names hidden)");
            // The masked dialog is built from the session shown just before it, so the three calls
            // show the third flag on, the count at 40, and the third flag off.
            saved += await ShootDialog(onb.MaskedDialog(), page, lang, "51-dialog-masked", log);
            m.ShowForShots(Session("work_mail", 0, 0, "upload", Handed(true, false, true, 40)), "", null, null);
            saved += await ShootDialog(onb.MaskedDialog(), page, lang, "52-dialog-masked-many", log);
            m.ShowForShots(Session("work_mail", 0, 0, "upload", Handed(true, false, false, 0)), "", null, null);
            saved += await ShootDialog(onb.MaskedDialog(), page, lang, "53-dialog-masked-empty", log);

            // The guide's panel, drawn from the service's answer as it would come.
            long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            (string Id, string Train)[] guides =
            [
                ("60-onb-guide-can-start", ShotsTrain(null, true, 3, false, null, null, null)),
                ("61-onb-guide-not-entitled", ShotsTrain("not_entitled", false, 0, false, null, null, null)),
                ("62-onb-guide-allowance-used", ShotsTrain("train_allowance_used", true, 0, false, null, null, null)),
                ("63-onb-guide-training-running", ShotsTrain("job_busy", true, 3, true, null, null, null)),
                ("64-onb-guide-quota-days", ShotsTrain("quota_exceeded", true, 3, false, nowMs + 432_000_000L - 3_600_000L, null, null)),
                ("65-onb-guide-quota-no-date", ShotsTrain("quota_exceeded", true, 3, false, null, null, null)),
                ("66-onb-guide-other", ShotsTrain("other", true, 3, false, null, null, null)),
                ("66b-onb-guide-policy-consent", ShotsTrain("policy_consent", true, 3, false, null, null, null)),
                ("62a-onb-guide-retrain-buy", ShotsTrain("train_allowance_used", true, 0, false, null, ShotsRetrain(true, null, 0, null), null)),
                ("62b-onb-guide-retrain-no-monthly", ShotsTrain("train_allowance_used", true, 0, false, null, ShotsRetrain(false, "no_monthly", 0, null), null)),
                ("62c-onb-guide-retrain-past-due", ShotsTrain("train_allowance_used", true, 0, false, null, ShotsRetrain(false, "past_due", 0, null), null)),
                ("60a-onb-guide-retrain-held", ShotsTrain(null, true, 1, false, null, ShotsRetrain(false, "already_held", 1, nowMs + 7_689_600_000L), null)),
            ];
            // Each train fragment is placed inside a guide answer with no style, no training and
            // no uses, then parsed as the service's JSON would be.
            foreach (var (id, train) in guides)
            {
                m.ShowIntroForShots(GuideInfo.From(JsonNode.Parse(
                    "{\"signed_in\": true, \"has_style\": false, \"train\": " + train + ", \"training\": null, \"uses\": {}, \"error\": null}")), null);
                saved += await Shoot(page, lang, id, log, onb.PageForShots, "shots-only: OnboardingModel.ShowIntroForShots (the service's answer)");
            }

            // This fragment serves most extra-use entries; the shot 63c entry uses its own, and
            // its held date lies 5,184,000,000 ms (60 days) ahead.
            string styles = ShotsStyles(false, "style_slots_used");
            (string Id, string Train, string? Use)[] extras =
            [
                ("63a-onb-guide-extra-use-buy", ShotsTrainWith(styles + ", " + ShotsExtraUse(true, null, 0, null)), "blog"),
                ("63b-onb-guide-extra-use-no-monthly", ShotsTrainWith(styles + ", " + ShotsExtraUse(false, "no_monthly", 0, null)), "blog"),
                ("63c-onb-guide-extra-use-tries", ShotsTrainWith(ShotsStyles(false, "extra_use_tries_used") + ", " +
                    ShotsExtraUse(false, "already_held", 1, nowMs + 5_184_000_000L)), "blog"),
                ("63d-onb-guide-remake-used-up", ShotsTrainWith(styles + ", " + ShotsExtraUse(true, null, 0, null) +
                    ", \"retrain\": " + ShotsRetrain(true, null, 0, null)), "work_mail"),
                ("63e-onb-guide-retrain-tries", ShotsTrain("retrain_tries_used", true, 0, false, null, null, styles), "work_mail"),
                ("60b-onb-guide-extra-use-held", ShotsTrain(null, true, 1, false, null, null,
                    ShotsStyles(true, null) + ", " + ShotsExtraUse(false, "already_held", 1, nowMs + 7_689_600_000L)), null),
            ];
            // These answers say a style exists, and each passes a chosen use, or none for the held
            // case.
            foreach (var (id, train, use) in extras)
            {
                m.ShowIntroForShots(GuideInfo.From(JsonNode.Parse(
                    "{\"signed_in\": true, \"has_style\": true, \"train\": " + train + ", \"training\": null, \"uses\": {}, \"error\": null}")), use);
                saved += await Shoot(page, lang, id, log, onb.PageForShots, "shots-only: ShowIntroForShots (a use chosen and held back)");
            }
            // A null answer shows the panel as it looks when the service says nothing.
            m.ShowIntroForShots(null, null);
            saved += await Shoot(page, lang, "67-onb-guide-service-says-nothing", log, onb.PageForShots, "shots-only: ShowIntroForShots (no answer)");
            // A work_doc write session at piece 0 shows the use line.
            m.ShowForShots(Session("work_doc", 0, 0, "write", null), "", null, null);
            saved += await Shoot(page, lang, "68-onb-write-use-line", log, onb.PageForShots, "shots-only: OnboardingModel.ShowForShots (a session record) (the use line)");

            // The guide shots run on the onboarding tab; the tab is set to Rewrite before the
            // quota, style and file screen helpers.
            saved += await GuideScreenShots(model, window, page, lang, log);
            model.Tab = AppModel.AppTab.Rewrite;
            saved += await QuotaScreenShots(model, window, page, lang, log);
            saved += await StyleSwitchShots(model, window, page, lang, log);
            saved += await FilesScreenShots(model, window, page, lang, log);
            // This line is written only when every step finished without an exception.
            log.Add($"RESULT    : {saved} pictures ({lang})");
        }
        catch (Exception e)
        {
            // The whole exception, stack trace included, goes into the log.
            log.Add($"EXCEPTION : {e}");
            log.Add($"RESULT    : FAILED after {saved} pictures ({lang})");
        }
        // Any error while writing the log is swallowed, so the native log line and the quit still
        // happen.
        try { File.AppendAllLines(LogPath, log); } catch { }
        NativeLog.Write($"shots: {saved} pictures ({lang}); quitting");
        // The quit comes last, after both logs are written.
        await App.QuitAsync();
    }
}
