using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;

namespace PelraTia.App.Services;

// Screenshots of the onboarding flow in one language: the band at a narrow width, the routes a
// session record takes, the upload step with each shown source, the finished screen for each
// training outcome, the failed and refused trainings, the unreachable state, the account menu's
// another-use item and the rewrite tab's no-style refusal. Every shot is checked against what
// the app drew.
public static partial class Shots
{
    public static async Task<int> TrainSessions(MainWindow window, FrameworkElement root, AppModel model, string lang, List<string> log)
    {
        int taken = 0;
        var m = model.Onboarding;
        var onb = window.OnboardingForShots;
        // the session record's time: 21 minutes before the shoot
        long sessionAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 1260;
        var viaSessionGuide = ShotsGuide(ShotsTrain(null, true, 3, false), true);
        // This guide answer is reused wherever a used-up allowance is needed: done screen 86,
        // refused training 89d, another-use item check and account menu shot 92.
        var tokenOut = ShotsGuide(ShotsTrain("train_allowance_used", true, 0, false), true);   // a Token plan that has used its trainings
        var menu = new List<string>();   // each item's state and route, beside its picture
        Exception? thrown = null;

        try
        {
            model.Tab = AppModel.AppTab.Onboarding;
            model.Training.ForgetFinished();
            // After every ResizeForShots, Settle is awaited so the shot is taken after the new
            // width has been laid out. ResizeForShots(null) later restores the normal size.
            window.ResizeForShots(760);
            await Settle(root);

            // ═══ the band at the narrow width ═══
            m.ShowIntroForShots(viaSessionGuide);
            taken += await Shoot(root, lang, "70-onb-band-use-narrow", log, onb.PageForShots,
                "shots-only: OnboardingModel.ShowIntroForShots (the service's answer) (a window 760 effective pixels wide)");
            // The three step states and the final flag are what the guide is expected to draw for
            // this shot. Later traces repeat the pattern per shot.
            GuideTrace("70-onb-band-use-narrow", GuideRules.StepState.Current, GuideRules.StepState.Upcoming, GuideRules.StepState.Upcoming, false);
            window.ResizeForShots(null);
            await Settle(root);

            // ═══ the routes a session record takes ═══
            m.ShowForShots(ShotsSession("work_mail", 0, 0, null, sessionAt), "");
            taken += await Shoot(root, lang, "71-onb-route-work-mail", log, onb.PageForShots,
                ViaSession);
            GuideTrace("71-onb-route-work-mail", GuideRules.StepState.Done, GuideRules.StepState.Current, GuideRules.StepState.Upcoming, false);
            RouteTrace("71-onb-route-work-mail", "work_mail");
            m.ShowForShots(ShotsSession("sns", 0, 0, null, sessionAt), "");
            taken += await Shoot(root, lang, "72-onb-route-sns-both-marked", log, onb.PageForShots,
                ViaSession);
            RouteTrace("72-onb-route-sns-both-marked", "sns");
            window.ResizeForShots(760);
            await Settle(root);
            taken += await Shoot(root, lang, "73-onb-route-narrow", log, onb.PageForShots,
                "shots-only: OnboardingModel.ShowForShots (a session record) (a window 760 effective pixels wide)");
            GuideTrace("73-onb-route-narrow", GuideRules.StepState.Done, GuideRules.StepState.Current, GuideRules.StepState.Upcoming, false);
            RouteTrace("73-onb-route-narrow", "sns");
            window.ResizeForShots(null);
            await Settle(root);

            m.ShowForShots(ShotsSession("work_doc", 2, 1240, "write", sessionAt), "");
            taken += await Shoot(root, lang, "74-onb-write-band-progress", log, onb.PageForShots,
                ViaSession);
            GuideTrace("74-onb-write-band-progress", GuideRules.StepState.Done, GuideRules.StepState.Current, GuideRules.StepState.Upcoming, true);

            // ═══ the upload step, with each source the guide shows ═══
            var sources = GuideRules.ShownSources;
            OnbSession upload = ShotsSession("work_mail", 0, 0, "upload", sessionAt, new OnbUpload());

            m.ShowForShots(upload, "");
            taken += await Shoot(root, lang, "75-onb-upload-source-none", log, onb.PageForShots,
                ViaSession);
            GuideTrace("75-onb-upload-source-none", GuideRules.StepState.Done, GuideRules.StepState.Current, GuideRules.StepState.Upcoming, true);
            SourceTrace("75-onb-upload-source-none", null);
            // At most 8 sources are shot, named 76 to 83. For example i = 0 gives
            // "76-onb-upload-source-{id}" and i = 7 gives "83-…". This keeps them clear of
            // "84-onb-upload-source-narrow". With more than 8 shown sources, the rest are not
            // pictured.
            for (int i = 0; i < Math.Min(sources.Count, 8); i++)
            {
                string id = sources[i].Id;
                string shotName = $"{76 + i}-onb-upload-source-{id}";
                m.ShowForShots(upload, "", null, id);
                taken += await Shoot(root, lang, shotName, log, onb.PageForShots,
                    "shots-only: OnboardingModel.ShowForShots (a session record) (the place named for the picture)");
                SourceTrace(shotName, id);
            }
            window.ResizeForShots(760);
            await Settle(root);
            // the narrow page shows the source a paste is redirected to, else the first one
            string? narrowSource = sources.FirstOrDefault(s => s.PasteRedirect)?.Id ?? sources.FirstOrDefault()?.Id;
            m.ShowForShots(upload, "", null, narrowSource);
            taken += await Shoot(root, lang, "84-onb-upload-source-narrow", log, onb.PageForShots,
                "shots-only: OnboardingModel.ShowForShots (a session record) (a window 760 effective pixels wide)");
            SourceTrace("84-onb-upload-source-narrow", narrowSource);
            window.ResizeForShots(null);
            await Settle(root);

            // ═══ the finished screen, every outcome ═══
            model.Training.IngestForSelftest(new TrainStatus("running", "train", 95, "onb-shots"));
            m.ShowDoneForShots("upload", viaSessionGuide, true);
            taken += await Shoot(root, lang, "88-onb-done-training-running", log, onb.PageForShots,
                "shots-only: OnboardingModel.ShowDoneForShots + Training.IngestForSelftest (running)");
            DoneTrace("88-onb-done-training-running", GuideRules.StepState.Current, false);
            // The selection is self-consistent: 40 units in and 31 used leaves 9 dropped. The
            // dropped reasons add up to exactly that: 2 + 1 × 7 = 9.
            model.Training.IngestForSelftest(new TrainStatus("done", null, 3480, "onb-shots", null, new TrainSelection
            {
                UnitsIn = 40,
                UnitsUsed = 31,
                CharsUsed = 9100,
                Dropped = [("short_or_long", 2), ("not_ja", 1), ("list", 1), ("url_symbols", 1), ("twin", 1), ("register", 1), ("ai_like", 1), ("near_dup", 1)],
            }));
            m.ShowDoneForShots("upload", viaSessionGuide, true);
            taken += await Shoot(root, lang, "85-onb-done-another-use", log, onb.PageForShots,
                "shots-only: OnboardingModel.ShowDoneForShots + Training.IngestForSelftest (done)");
            DoneTrace("85-onb-done-another-use", GuideRules.StepState.Done, true);
            m.ShowDoneForShots("upload", tokenOut, true);
            taken += await Shoot(root, lang, "86-onb-done-allowance-used", log, onb.PageForShots,
                "shots-only: OnboardingModel.ShowDoneForShots + Training.IngestForSelftest (done; the plan's trainings used up)");
            DoneTrace("86-onb-done-allowance-used", GuideRules.StepState.Done, false);
            // The last argument false is the only change from shot 85, and it is expected to
            // remove the another-use offer.
            m.ShowDoneForShots("upload", viaSessionGuide, false);
            taken += await Shoot(root, lang, "87-onb-done-no-answer-since", log, onb.PageForShots,
                "shots-only: OnboardingModel.ShowDoneForShots + Training.IngestForSelftest (done; no answer since it ended)");
            DoneTrace("87-onb-done-no-answer-since", GuideRules.StepState.Done, false);
            window.ResizeForShots(760);
            await Settle(root);
            m.ShowDoneForShots("upload", viaSessionGuide, true);
            taken += await Shoot(root, lang, "89-onb-done-narrow", log, onb.PageForShots,
                "shots-only: OnboardingModel.ShowDoneForShots + Training.IngestForSelftest (done) (a window 760 effective pixels wide)");
            DoneTrace("89-onb-done-narrow", GuideRules.StepState.Done, true);
            window.ResizeForShots(null);
            await Settle(root);

            // a training that failed or was refused, each with the way out its screen offers
            await ShootFailedTrain("89a-onb-done-failed-add-writing", new TrainStatus("failed", "learn", 60, "shots", "upload_too_little"), "upload", viaSessionGuide, "add-writing", GuideRules.StepState.Failed);
            await ShootFailedTrain("89b-onb-done-failed-start-over", new TrainStatus("failed", "learn", 60, "shots", "pairs_too_few"), "write", viaSessionGuide, "start-over", GuideRules.StepState.Failed);
            await ShootFailedTrain("89c-onb-done-failed-retry", new TrainStatus("failed", "learn", 60, "shots", "upstream_failed", null, null, true), "upload", viaSessionGuide, "retry", GuideRules.StepState.Failed);
            // A refusal is expected to leave the step Current rather than Failed, because no
            // training was started.
            await ShootFailedTrain("89d-onb-done-refused-allowance-used", new TrainStatus("none", null, 0, "shots", "status_error_train_allowance_used"), "write", tokenOut, "refused+exit", GuideRules.StepState.Current);

            m.ShowUnreachableForShots();
            taken += await Shoot(root, lang, "89e-onb-unreachable-reconnect", log, onb.PageForShots,
                "shots-only: OnboardingModel.ShowUnreachableForShots");
            Expect("89e-onb-unreachable-reconnect", onb.ReconnectShownForShots, $"もう一度つなぐ is drawn: {onb.ReconnectShownForShots}");
            model.Training.ForgetFinished();
            // These checks run after ForgetFinished, so the done training ingested above does not
            // shape what the start button shows.
            await CheckAnotherUseItem("a training on its way (the button is not on the finished screen)", viaSessionGuide, true);
            await CheckAnotherUseItem("can start", viaSessionGuide, false);
            await CheckAnotherUseItem("the plan's trainings used up", tokenOut, false);
            await CheckAnotherUseItem("not asked since", null, false);
            foreach ((string key, string train) in new (string, string)[]
            {
                ("job_busy", ShotsTrain("job_busy", true, 3, true)),
                ("quota_exceeded", ShotsTrain("quota_exceeded", true, 3, false)),
                ("not_entitled", ShotsTrain("not_entitled", false, 0, false)),
            })
                await CheckAnotherUseItem(key + " (the card on the next screen says it)", ShotsGuide(train, true), false);
            // Same answer as viaSessionGuide, except for the second ShotsGuide argument. This case
            // isolates the user with no style yet.
            await CheckAnotherUseItem("a person who has made no style yet", ShotsGuide(ShotsTrain(null, true, 3, false), false), false);

            // A failure to write the menu file is only logged, so the account-menu and rewrite
            // shots below still run.
            try
            {
                File.WriteAllLines(Path.Combine(Dir, lang + "-guide-menu.txt"), menu);
                log.Add($"guide     : {lang}-guide-menu.txt {menu.Count} lines (the item's text | the state | what the rule says | what was drawn)");
            }
            catch (Exception e) { log.Add($"guide     : {lang}-guide-menu.txt FAILED {e.GetType().Name}: {e.Message}"); }

            // the account menu's another-use item, on and off
            m.ShowIntroForShots(viaSessionGuide);
            await Settle(root);
            // The menu item's state is checked before its picture is taken. A mismatch is recorded
            // through Expect instead of stopping the run.
            Expect("91-menu-account-another-use-on", window.AnotherUseItemStateForShots() == "On", "the item is drawn " + window.AnotherUseItemStateForShots());
            taken += await ShootAccountMenu(window, root, lang, "91-menu-account-another-use-on", log);
            m.ShowIntroForShots(tokenOut);
            await Settle(root);
            Expect("92-menu-account-another-use-off", window.AnotherUseItemStateForShots() == "Off", "the item is drawn " + window.AnotherUseItemStateForShots());
            taken += await ShootAccountMenu(window, root, lang, "92-menu-account-another-use-off", log);

            // the rewrite tab refusing for want of a style, with the ways out it draws
            model.Tab = AppModel.AppTab.Rewrite;
            model.PinStatusForShots(new StatusSnapshot
            {
                State = "error", ErrorKey = "status_error_no_profile", Engine = "cloud",
                SignedIn = true,
            });
            // The pinned status says there is no profile, and ShowErrorForShots shows the same
            // key, so the status row and the rewrite tab both draw the refusal.
            model.ShowErrorForShots("status_error_no_profile");
            taken += await Shoot(root, lang, "90-main-rewrite-no-style", log,
                null, "PinStatusForShots (cloud, no style) + ShowErrorForShots (FinishWithError)");
            string? refusalExits = window.RefusalExitsForShots();
            // The drawn ways out must match this exact text, order and separators included.
            Expect("90-main-rewrite-no-style", refusalExits == "status row: guide; rewrite tab: guide", "the way out of the refusal as drawn — " + refusalExits);
        }
        catch (Exception ex) { thrown = ex; }      // still put the page back below, so the next lang's count starts here

        // Everything from here on runs whether or not the try block threw. Every reset must stay
        // below the catch.
        window.ResizeForShots(null);
        model.Training.ForgetFinished();
        model.PinStatusForShots(TrialStatus(true));
        model.ShowEmptyForShots();
        await Settle(root);
        // Capture keeps the original stack trace when the exception is thrown again. The rethrow
        // comes only after the window, training, status and page have been put back, so a failure
        // here leaves the next language starting from the same state.
        if (thrown != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(thrown).Throw();
        return taken;

        // One check's line in the log: the shot's name, what was seen, and FAILED when it is not
        // what the shot stands for. A mismatch never stops the run.
        void Expect(string name, bool ok, string seen) =>
            log.Add($"guide     : {name}: {seen}" + (ok ? "" : " FAILED"));

        // The band's three steps as the model works them out, against the states this shot stands
        // for; the view must draw a band, and its progress line only where one is wanted.
        void GuideTrace(string name, GuideRules.StepState use, GuideRules.StepState prepare,
            GuideRules.StepState train, bool progress)
        {
            GuideRules.Band? band = m.Band(model.Training.IsDone, model.Training.IsFailed);
            string drawn = onb!.BandForShots() ?? "no band";
            bool progressShown = onb.BandProgressShownForShots;
            Expect(name, band is { } b && b.Use == use && b.Prepare == prepare && b.Train == train
                    && drawn != "no band" && progressShown == progress,
                $"band {Steps(band)} (want {use}/{prepare}/{train}), drawn as {drawn}; "
                + $"progress line shown: {progressShown} (want {progress})");
        }

        // The route page: the ways the use's guide recommends are the ones marked, in the order the
        // buttons stand (write, then upload), and only when both ways are offered.
        void RouteTrace(string name, string use)
        {
            var recommended = GuideRules.UseGuideFor(use)?.Recommended ?? Array.Empty<GuideRules.Way>();
            string want = m.WriteRouteOpen
                ? string.Join("+", new[] { GuideRules.Way.Write, GuideRules.Way.Upload }
                    .Where(recommended.Contains).Select(w => w.ToString().ToLowerInvariant()))
                : "";
            string marked = onb!.RouteMarksForShots();
            bool reason = onb.RouteReasonShownForShots;
            Expect(name, marked == want && reason == (want.Length > 0),
                $"route for {use}: marked {(marked.Length > 0 ? marked : "none")} (want {(want.Length > 0 ? want : "none")}), "
                + $"the reason shown: {reason}");
        }

        // The upload page: the source whose steps are open (none for null), with one step line for
        // each of its steps, and a button for every shown source.
        void SourceTrace(string name, string? id)
        {
            string open = onb!.SourceForShots();
            int lines = onb.SourceStepLinesForShots();
            int wantLines = GuideRules.ShownSources.FirstOrDefault(s => s.Id == id)?.Steps ?? 0;
            string buttons = onb.SourceButtonsForShots();
            bool allButtons = buttons.Split(',', StringSplitOptions.RemoveEmptyEntries).OrderBy(b => b, StringComparer.Ordinal)
                .SequenceEqual(GuideRules.ShownSources.Select(s => s.Id).OrderBy(b => b, StringComparer.Ordinal));
            Expect(name, open == (id ?? "") && lines == wantLines && allButtons,
                $"source {(open.Length > 0 ? open : "none")} (want {id ?? "none"}) with {lines} step lines (want {wantLines}); "
                + $"buttons {buttons}");
        }

        // The finished screen: the training step's state, and whether training for another use is
        // offered on it.
        void DoneTrace(string name, GuideRules.StepState train, bool another)
        {
            GuideRules.Band? band = m.Band(model.Training.IsDone, model.Training.IsFailed);
            bool offered = onb!.AnotherButtonShownForShots;
            Expect(name, band?.Train == train && offered == another,
                $"training step {band?.Train.ToString() ?? "none"} (want {train}); another use offered: {offered} (want {another})");
        }

        // A training that failed or was refused, shown on the finished screen: the shot, then the
        // way on the screen draws and the training step's state.
        async Task ShootFailedTrain(string name, TrainStatus status, string route, GuideInfo? guide,
            string way, GuideRules.StepState train)
        {
            model.Training.IngestForSelftest(status);
            m.ShowDoneForShots(route, guide, true);
            taken += await Shoot(root, lang, name, log, onb!.PageForShots,
                $"shots-only: OnboardingModel.ShowDoneForShots + Training.IngestForSelftest ({status.State}, {status.ErrorKey})");
            string drawn = onb.FailedWayShownForShots;
            GuideRules.Band? band = m.Band(model.Training.IsDone, model.Training.IsFailed);
            Expect(name, drawn == way && band?.Train == train,
                $"the way on drawn: {drawn} (want {way}); training step {band?.Train.ToString() ?? "none"} (want {train})");
        }

        // The account menu's another-use item for one guide answer: what the rule says against what
        // the menu draws, one line of the menu file each. A training on its way is watched for the
        // check alone and put away after it.
        async Task CheckAnotherUseItem(string label, GuideInfo? guide, bool onItsWay)
        {
            if (onItsWay) model.Training.Watch("onb-shots");
            m.ShowIntroForShots(guide);
            await Settle(root);
            GuideRules.AnotherUse rule = model.AnotherUse;
            string drawn = window.AnotherUseItemStateForShots();
            if (onItsWay)
            {
                model.Training.Stop();
                model.Training.ForgetFinished();
            }
            menu.Add($"{model.T(GuideRules.AnotherUseMenuKey)} | {label} | {rule} | {drawn}");
            Expect("menu " + label, drawn == rule.ToString(), $"the another-use item: the rule says {rule}, drawn {drawn}");
        }

        static string Steps(GuideRules.Band? band) =>
            band is null ? "none" : $"{band.Use}/{band.Prepare}/{band.Train}";
    }

    /// <summary>
    /// The guide's screens (shots 70-92): the pass's name for <see cref="TrainSessions"/>, in the
    /// core's argument order.
    /// </summary>
    private static Task<int> GuideScreenShots(AppModel model, MainWindow window, FrameworkElement page,
        string lang, List<string> log) => TrainSessions(window, page, model, lang, log);
}
