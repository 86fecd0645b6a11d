/*
 * Runs self-checks against the onboarding rules and model and reports each result through the
 * caller's check delegate. Run first checks the pure text rules. These are counting, newline
 * handling, joining hint sentences, keeping Korean words together and rounding. It then runs the
 * store table and the model table against one temporary JSON file, which is deleted afterwards.
 * The model table builds a single OnboardingModel and TrainingMonitor and passes them on to the
 * way-back and guide tables. The model's sessions, copy, guide and training status carry over from
 * one check to the next, so each step sets the state it needs before reading the model.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PelraTia.App.Services;

// Exercises TextNorm.Newlines, OnbRules and Strings.KeepKoreanWords the way the service counts and
// sends text, and the onboarding rules that go with it: the draft store, the screen a session's record
// leads to, the tasks, headings, hints, the meter and 次へ, the way back, and the guide.
public static class OnboardingSelftest
{
    /// <summary>
    /// check takes a pass flag and a message; line writes a plain output line such as a section
    /// heading.
    /// </summary>
    public static void Run(Action<bool, string> check, Action<string> line)
    {
        line("");
        line("--- onboarding rules ---");

        // Each expected count is traced by hand. "a\r\nb" is 3 because \r\n counts once, and a
        // lone \r also counts once. "  あい \r\n" is 2 because the blanks around the text are not
        // counted. "😀x" is 2 even though the emoji takes two UTF-16 units.
        check(OnbRules.Count("あいう") == 3 && OnbRules.Count("  あい \r\n") == 2 &&
              OnbRules.Count("a\r\nb") == 3 && OnbRules.Count("a\rb") == 3 && OnbRules.Count("😀x") == 2,
              "onb: characters are counted as the server counts them (\\r\\n as one, an emoji as one)");
        check(TextNorm.Newlines("a\r\nb\rc\nd") == "a\nb\nc\nd" && TextNorm.Newlines("abc") == "abc",
              "onb: line breaks are made \\n before anything is sent");
        // An empty argument on either side yields the other argument with no separator added. The
        // Thai pair shows that only a closing 。 drops the space.
        check(OnbRules.JoinSentences("直さなくて構いません。", "素材の順番は") == "直さなくて構いません。素材の順番は" &&
              OnbRules.JoinSentences("fix the phrasing.", "Don't") == "fix the phrasing. Don't" &&
              OnbRules.JoinSentences("ได้เลย", "ไม่ต้อง") == "ได้เลย ไม่ต้อง" &&
              OnbRules.JoinSentences("", "b") == "b" && OnbRules.JoinSentences("a", "") == "a",
              "onb: two hint sentences join with nothing after 。 and a space after anything else");
        // U+2060 is inserted between Hangul syllables and between a digit or Latin letter and the
        // Hangul that follows it ("100통", "PC에서"). It is not inserted around spaces or commas.
        // Japanese and English text passes through unchanged.
        check(Strings.KeepKoreanWords("맺음말은 그대로") == "맺\u2060음\u2060말\u2060은 그\u2060대\u2060로" &&
              Strings.KeepKoreanWords("100통, PC에서") == "100\u2060통, PC\u2060에\u2060서" &&
              Strings.KeepKoreanWords("ファイルを選ぶ… Choose files") == "ファイルを選ぶ… Choose files",
              "copy: Korean words hold together (U+2060 inside a word), and nothing else changes");
        // Rounding examples: 2.5 gives 3 and 0.5 gives 1, where banker's rounding would give 2 and
        // 0; 1.49 still gives 1.
        check(OnbRules.Round(2.5) == 3 && OnbRules.Round(0.5) == 1 && OnbRules.Round(1.49) == 1,
              "onb: halves round away from zero, as on the Mac and the page (not to even)");

        // A GUID in the file name gives each run its own store file, so stale drafts from an
        // earlier run cannot leak into these checks.
        string path = Path.Combine(Path.GetTempPath(), $"zalvaren-onb-selftest-{Guid.NewGuid():N}.json");
        // The store file is shared by both tables. The finally block deletes it and swallows any
        // error, so a failed delete cannot hide the check results already reported.
        try
        {
            StoreTable(check, path);
            ModelTable(check, path);
        }
        finally { try { File.Delete(path); } catch { } }
    }

    private static void StoreTable(Action<bool, string> check, string path)
    {
        // LastSid is set before the first write, so the write that follows persists it along with
        // the draft.
        var store = new OnbStore(path) { LastSid = "onb-20260928-2200" };
        store.SetDraft("書きかけ", "onb-20260928-2200", 3);
        store.SetVariants(new Dictionary<int, int> { [2] = 1, [5] = 2 }, "onb-20260928-2200");

        // A second OnbStore on the same path stands in for an app restart: everything it returns
        // must have come from the file.
        var again = new OnbStore(path);
        // Variants come back as a piece-to-variant map; here piece 2 is on variant 1 and piece 5
        // on variant 2.
        var v = again.Variants("onb-20260928-2200");
        check(again.LastSid == "onb-20260928-2200" && again.Draft("onb-20260928-2200", 3) == "書きかけ" &&
              v.Count == 2 && v[2] == 1 && v[5] == 2,
              "onb: the draft store keeps the sid, the draft per piece and the variants across a restart");

        // Setting an empty draft must remove the entry, so the reopened store reports null rather
        // than an empty string.
        again.SetDraft("", "onb-20260928-2200", 3);
        again.Forget("onb-20260928-2200", 5);
        // Reopening again proves the removal and the Forget reached the file, not just the
        // in-memory copy.
        var cleared = new OnbStore(path);
        check(cleared.Draft("onb-20260928-2200", 3) == null && cleared.Variants("onb-20260928-2200").Count == 0,
              "onb: an empty draft is removed, and Forget clears the session's drafts and variants");

        // The paste box's text: kept through a restart, and a blank one is not.
        cleared.SetPasteDraft("貼りかけ", "onb-20260928-2201");
        // Each read of the paste draft uses a fresh store, so only what was written to disk
        // counts.
        string? keptPaste = new OnbStore(path).PasteDraft("onb-20260928-2201");
        // Text made only of spaces and a newline counts as blank and must remove the saved paste
        // draft.
        cleared.SetPasteDraft("  \n ", "onb-20260928-2201");
        string? blankPaste = new OnbStore(path).PasteDraft("onb-20260928-2201");
        // The paste draft is written again before Forget, so the last read shows that Forget
        // cleared it.
        cleared.SetPasteDraft("貼りかけ", "onb-20260928-2201");
        cleared.Forget("onb-20260928-2201", 0);
        // The message includes both read values, so a failure shows which of the two went wrong.
        check(keptPaste == "貼りかけ" && blankPaste == null && new OnbStore(path).PasteDraft("onb-20260928-2201") == null,
              $"onb: the paste box's text is kept across a restart, a blank one is removed, and Forget clears it ({keptPaste}/{blankPaste})");
    }

    private static void ModelTable(Action<bool, string> check, string storePath)
    {
        // The second delegate runs each action it receives at once, on the calling thread. This
        // lets the training status changes below show up on the model without waiting.
        var training = new TrainingMonitor(() => null, a => a(), () => Task.CompletedTask);
        // An app copy with no entries, passed to the model as its strings source.
        var app = Strings.FromRaw(new Dictionary<string, string>(), "test", "ja");
        // The model's store uses the same file as StoreTable, which has already cleared that
        // file's drafts for the sids used here.
        var model = new OnboardingModel(() => null, () => app, training, new OnbStore(storePath));
        // Headings and patterns are reduced to short markers with their placeholders kept, so a
        // check can compare the exact output, for example T{idx} becoming "T12".
        var copies = new Dictionary<string, string>
        {
            ["intro_h1"] = "H", ["warmup_h1"] = "W", ["task_h1_pattern"] = "T{idx}", ["done_h1"] = "D",
            ["upload_h1"] = "U", ["milestone_pattern"] = "M{chars}/{remaining}", ["training_failed_h1"] = "F",
            ["count_pattern"] = "C{chars}", ["count_remaining_pattern"] = "R{remaining}", ["count_ok_suffix"] = "OK",
            ["hint_material_order"] = "順番は気にしなくて大丈夫です。", ["register_hint_mail"] = "いつもの調子でどうぞ。"
        };
        // The key list passed alongside the copy is every key in the dictionary.
        model.ApplyCopy(Strings.FromRaw(copies, "test", "ja", copies.Keys.ToList()));

        // The task data has one use, "mail", with a goal of 300, plus a warmup prompt and two
        // tasks. The first task has one alternative whose material is explicitly null, so swapping
        // to it must clear the material, not keep "m1".
        var tasksJson = new JsonObject
        {
            ["uses"] = new JsonArray(new JsonObject { ["id"] = "mail", ["label"] = "L", ["len"] = 300 }),
            ["scenes"] = new JsonArray("S0", "S1"),
            ["warmup"] = new JsonObject { ["prompt"] = "wp" },
            ["tasks"] = new JsonArray(
                new JsonObject
                {
                    ["prompt"] = "p1", ["scene"] = 1, ["material"] = "m1",
                    ["alts"] = new JsonArray(new JsonObject { ["prompt"] = "p1b", ["material"] = null })
                },
                new JsonObject { ["prompt"] = "p2" })
        };
        model.IngestTasksForSelftest(tasksJson);

        // Adopting a session's record puts it on its screen.
        var rows = new List<(OnbSession Session, OnbPhase Phase)>
        {
            (Onb("", 0, 0, null), OnbPhase.Intro), (Onb("mail", 0, 0, null), OnbPhase.Route),
            (Onb("mail", 0, 0, "upload"), OnbPhase.Upload),
            (Onb("mail", 2, 400, "write"), OnbPhase.Write),
            (Onb("mail", 20, 3900, "write"), OnbPhase.Done),
            (Onb("mail", 2, 400, null), OnbPhase.Write)
        };
        // Where runs AdoptForSelftest as a side effect. Because LINQ pulls each row through Where
        // and then Select before the next row, model.Phase in the Select is still the phase of the
        // row just adopted.
        var screened = rows.Where(p =>
        {
            // The last row has two pieces but no route, and is still expected to open Write.
            model.AdoptForSelftest(p.Session);
            return model.Phase != p.Phase;
        }).Select(p => $"{p.Session.Use}/{p.Session.Pieces}/{p.Session.Route ?? "-"}->{model.Phase}").ToList();
        // Only mismatched rows are listed in the message, each as use/pieces/route->phase.
        check(screened.Count == 0,
              $"onb: a session's record decides the screen, {rows.Count} rows" +
              (screened.Count > 0 ? ": " + string.Join(", ", screened) : ""));

        // use_stored is offered only on the upload screen, with texts a restart can go on with.
        OnbSession UploadSession(bool stored) => new()
        {
            Sid = "onb-20260928-2200", Use = "mail", Pieces = 0, Chars = 0, Target = 2000, Route = "upload",
            Upload = new OnbUpload { StoredTexts = stored }
        };
        // Builds count copies of "word" joined by single spaces, for the English word-count
        // checks.
        string Words(int count) => string.Join(' ', Enumerable.Repeat("word", count));

        model.AdoptForSelftest(UploadSession(stored: false));
        bool offeredWithout = model.OffersUseStored;
        model.AdoptForSelftest(UploadSession(stored: true));
        bool offeredWith = model.OffersUseStored;
        // UseStored is set to true here so that the later ForgetForSelftest has a set value to
        // clear.
        model.UseStored = true;
        // Adopting a write session must stop offering use_stored even though UseStored was set to
        // true.
        model.AdoptForSelftest(Onb("mail", 2, 400, "write"));
        bool offeredElsewhere = model.OffersUseStored;
        model.AdoptForSelftest(UploadSession(stored: true));
        // Forgetting the session must reset both UseStored and the offer.
        model.ForgetForSelftest();
        check(!offeredWithout && offeredWith && !offeredElsewhere && !model.UseStored && !model.OffersUseStored,
              $"onb: use_stored is offered only on the upload screen with texts stored, and forgotten with the session " +
              $"({offeredWithout}/{offeredWith}/{offeredElsewhere}/{model.UseStored})");

        // The consent card is not shown before the service refuses a start.
        model.AdoptForSelftest(Onb("mail", 0, 0, "upload"));
        // ConsentRefused stays false until the service refuses a start, and these checks never
        // start one.
        check(!model.ConsentRefused,
              "onb: a session on screen shows no consent card before the service refuses a start");

        // Tasks: the warmup first with nothing to revise, then the tasks, the minimum, and the goal.
        model.AdoptForSelftest(Onb("mail", 0, 0, "write"));
        // Piece 0 is the warmup. With two tasks, pieces 1 and 3 both expect p1, which is how the
        // check shows that the task list wraps around.
        var warm = model.TaskAt(0);
        var second = model.TaskAt(1);
        var third = model.TaskAt(3);
        // The warmup's minimum and goal are both 150 characters, and it has no alternative to swap
        // to.
        check(warm.Warm && warm.Prompt == "wp" && !warm.HasAlts && model.Minimum(warm) == 150 && model.Goal(warm) == 150,
              "onb: piece 0 is the warmup (150 to write, no alternative)");
        check(model.LeadText.Length == 0,
              "onb: the warmup has no lead line (warmup_lead is not shown) (" + model.LeadText + ")");
        // The task's goal of 300 comes from the use's len in the task data, while its minimum is a
        // fixed 180.
        check(second.Prompt == "p1" && second.Scene == 1 && second.Material == "m1" && second.HasAlts &&
              model.Minimum(second) == 180 && model.Goal(second) == 300 && third.Prompt == "p1",
              "onb: a task has the use's goal and 180 to write, and the list laps");

        // One banked piece makes piece 1 the current task, so SwapTopic acts on the task that has
        // an alternative.
        model.AdoptForSelftest(Onb("mail", 1, 150, "write"));
        model.SwapTopic();
        var alt = model.TaskAt(1);
        // Prompt and material come from the alternative, including its null material. Scene 1 is
        // kept from the task because the alternative has no scene.
        check(alt.Prompt == "p1b" && alt.Material == null && alt.Scene == 1,
              "onb: お題を変える takes the alternative's fields over the task's, and keeps the rest");
        // With a single alternative, a second swap must land back on the original task.
        model.SwapTopic();
        check(model.TaskAt(1).Prompt == "p1",
              "onb: the alternatives cycle back to the task itself");

        // The hint line: the material order for a piece with its material, nothing without one.
        const string materialHint = "順番は気にしなくて大丈夫です。";
        // Read while piece 1, which has material m1, is current. The register hint in the copy
        // must not appear here.
        string withMaterial = model.HintLine;
        // With two pieces banked, piece 2 (p2) is current, and p2 has no material.
        model.AdoptForSelftest(Onb("mail", 2, 400, "write"));
        string withoutMaterial = model.HintLine;
        check(withMaterial == materialHint && withoutMaterial.Length == 0,
              $"onb: the hint line is the material-order sentence alone, nothing without a material, never the register hint ({withMaterial}|{withoutMaterial})");

        model.AdoptForSelftest(Onb("mail", 12, 1900, "write"));
        // Piece 12 must give "T12". A digit-grouping format would break the exact match.
        check(model.HeadingText == "T12", "onb: the piece's number is not grouped (" + model.HeadingText + ")");
        model.AdoptForSelftest(Onb("mail", 0, 0, "write"));
        check(model.HeadingText == "W", "onb: piece 0 is headed as the warmup");

        // Milestone: shown with 4 pieces banked, not with 3.
        model.AdoptForSelftest(Onb("mail", 4, 900, "write"));
        // Four banked pieces with 900 characters, against the target of 2000, should give the
        // banked count and the 1100 still to go.
        string? one = model.MilestoneLine;
        model.AdoptForSelftest(Onb("mail", 3, 700, "write"));
        // Both figures go through Fmt.Count, so the check follows whatever number format that
        // uses.
        check(one == "M" + Fmt.Count(900) + "/" + Fmt.Count(1100) && model.MilestoneLine == null,
              "onb: the milestone line comes every fourth piece, with the banked figures");

        // The progress bar: relative to the goal, in 5% steps, capped at 100%.
        model.AdoptForSelftest(Onb("mail", 0, 0, "write"));
        // For the warmup, with a goal of 150, 75 characters is exactly half, so the meter must
        // read 0.5.
        model.Text = new string('あ', 75);
        double atHalf = model.Progress;
        // 300 characters is twice the warmup goal, and the meter must stop at 1.0.
        model.Text = new string('あ', 300);
        double capped = model.Progress;
        model.Text = "";
        check(atHalf == 0.5 && capped == 1.0 && model.Progress == 0.0,
              $"onb: the meter moves in 5% steps and stops at 100% ({atHalf}, {capped})");

        // Characters: 次へ waits for the warmup's minimum (150 to write), and goes once it is there.
        model.Text = new string('あ', 149);
        // 149 characters is one short of the warmup minimum of 150.
        bool beforeMinimum = model.CanGoNext;
        model.Text = new string('あ', 150);
        bool atMinimum = model.CanGoNext;
        check(!beforeMinimum && atMinimum,
              "onb: 次へ needs the warmup's 150 characters, not 149");
        // The text is cleared so the next session starts without typed text.
        model.Text = "";

        // Words: in English the minimum is counted in words, for the warmup and for a task.
        foreach (var (banked, minimum, kind) in new[] { (0, 75, "warmup"), (2, 90, "task") })
        {
            // The English session counts in words. The banked count selects the warmup (0) or a
            // task (2), with expected minimums of 75 and 90 words.
            model.AdoptForSelftest(new OnbSession
            {
                Sid = "onb-20260928-2200", Use = "mail", Pieces = banked, Chars = banked * 100,
                Route = "write", Lang = "en", Unit = "words", Target = 2000, MinAny = 2000
            });
            // The floor is read from the model itself and compared with the table value, not
            // assumed.
            int floor = model.Minimum(model.CurrentTask);
            model.Text = Words(minimum - 1);
            bool under = model.CanGoNext;
            model.Text = Words(minimum);
            // The loop checks one word under the minimum and then exactly the minimum, in the same
            // way as the 149 and 150 character checks above.
            check(model.UnitTable.Unit == "words" && floor == minimum && !under && model.CanGoNext,
                  $"onb: in English 次へ opens at {minimum} words for the {kind}, not {minimum - 1} (floor {floor} {model.UnitTable.Unit})");
            model.Text = "";
        }

        // Reset to a fresh write session before the model is handed to the way-back and guide
        // tables.
        model.AdoptForSelftest(Onb("mail", 0, 0, "write"));
        // Onb is passed as the session factory, so these tables build sessions with the same fixed
        // sid and target of 2000.
        WayBackTable(check, model, training, Onb);
        GuideModelTable(check, model, training, Onb);
    }

    // The way back: what 戻る goes back to, and what the failure step's buttons say and do.
    private static void WayBackTable(Action<bool, string> check, OnboardingModel model,
        TrainingMonitor training, Func<string, int, int, string?, OnbSession> session)
    {
        // Unlike AUpload, this session has WriteRoute set. The step checks expect it to go back to
        // Route, where AUpload goes back to Intro.
        OnbSession HandingOpen(OnbUpload up) => new()
        {
            Sid = "onb-20260928-2200", Use = "mail", Pieces = 0, Chars = 0, Target = 2000, Route = "upload",
            Upload = up, WriteRoute = true
        };

        OnboardingModel.WayBackKind? WayBackKind(OnbSession s)
        {
            // WayBack is read right after adopting, before anything else changes the model.
            model.AdoptForSelftest(s);
            return model.WayBack;
        }

        string ScreenBackStep(OnbSession s)
        {
            model.AdoptForSelftest(s);
            // The phase after GoBack is returned as text, so it can be compared with the expected
            // screen names.
            model.GoBack();
            return model.Phase.ToString();
        }

        (string Heading, bool Writing, bool Over, string Lead) TrainView(OnbSession s, TrainStatus status)
        {
            // The status is ingested after adopting, so the view reflects this session together
            // with this training status.
            model.AdoptForSelftest(s);
            training.IngestForSelftest(status);
            return (model.HeadingText, model.CanAddWriting, model.CanStartOver, model.LeadText);
        }

        // What 戻る offers, per screen and whether anything is in.
        (string Name, OnboardingModel.WayBackKind? Got, OnboardingModel.WayBackKind? Want)[] rows =
        {
            ("the choice of a use", WayBackKind(session("", 0, 0, null)), null),
            ("the choice of a way", WayBackKind(session("mail", 0, 0, null)), OnboardingModel.WayBackKind.Back),
            ("writing, nothing sent", WayBackKind(session("mail", 0, 0, "write")), OnboardingModel.WayBackKind.Back),
            ("writing, a piece sent", WayBackKind(session("mail", 2, 400, "write")), OnboardingModel.WayBackKind.StartOver),
            ("handing over, nothing yet", WayBackKind(AUpload(new OnbUpload())), OnboardingModel.WayBackKind.Back),
            ("handing over, texts taken in", WayBackKind(AUpload(new OnbUpload { Units = 3 })), OnboardingModel.WayBackKind.StartOver),
            ("handing over, a file in", WayBackKind(AUpload(new OnbUpload { Files = [new OnbFile(1, "a.txt", "txt", 0, 0, null)] })), OnboardingModel.WayBackKind.StartOver),
            ("finished", WayBackKind(session("mail", 20, 3900, "write")), null)
        };
        // A null expectation means 戻る offers nothing on that screen. The message prints "none" in
        // that case.
        foreach (var (name, got, want) in rows)
            check(got == want, $"onb way back — {name}: {got?.ToString() ?? "none"}");

        // And where it goes back to.
        (string Got, string Want)[] steps =
        {
            (ScreenBackStep(session("mail", 0, 0, null)), "Intro"),
            (ScreenBackStep(session("mail", 0, 0, "write")), "Route"),
            (ScreenBackStep(AUpload(new OnbUpload())), "Intro"),
            (ScreenBackStep(HandingOpen(new OnbUpload())), "Route"),
            (ScreenBackStep(session("mail", 2, 400, "write")), "Write"),
            (ScreenBackStep(AUpload(new OnbUpload { Units = 3 })), "Upload")
        };
        // A session with a banked piece stays on Write, and an upload with units taken in stays on
        // Upload. Once something is in, going back does not leave the screen.
        check(steps.All(s => s.Got == s.Want),
              "onb way back: 戻る goes from the way to the use and from writing or handing over to the way, and not once something is in (" +
              string.Join(", ", steps.Select(s => s.Got)) + ")");

        // Puts the model on the finished screen for the upload route under the sid "shots". The
        // failure statuses below use that same sid.
        model.ShowDoneForShots("upload", null, true);
        // The sid and phase are captured before any status arrives, then checked as ("shots",
        // Done).
        var openSid = (model.Sid, model.Phase);

        // Too little handed over, or the texts deleted on the way: add writing, no start over.
        training.IngestForSelftest(new TrainStatus("failed", "learn", 60, "shots", "upload_too_little", null, null, false, false));
        // The fifth TrainStatus argument is the failure key, as FailedStatus shows.
        bool tooLittle = model.CanAddWriting && !model.CanStartOver && model.HeadingText == "F" && model.LeadText.Length == 0;
        training.IngestForSelftest(new TrainStatus("failed", "learn", 60, "shots", "training_purged", null, null, false, false));
        // A deleted training set is expected to give the same buttons as too little handed over.
        bool purged = model.CanAddWriting && !model.CanStartOver;

        // A retryable failure on its own says to go again.
        training.IngestForSelftest(new TrainStatus("failed", "learn", 60, "shots", "train_failed", null, null, true, false));
        // The eighth argument is the retryable flag. Set on its own, it should offer only the
        // retry.
        bool retryable = !model.CanAddWriting && !model.CanStartOver && model.CanRetryTraining;

        // Adding writing goes back to the upload screen only where it is offered.
        model.AddWritingAfterFailure();
        bool toDone = model.Phase == OnbPhase.Done;
        training.IngestForSelftest(new TrainStatus("failed", "learn", 60, "shots", "upload_too_little", null, null, false, false));
        // Under upload_too_little the same call must move the model to the upload screen.
        model.AddWritingAfterFailure();
        bool toUpload = model.Phase == OnbPhase.Upload;
        check(openSid == ("shots", OnbPhase.Done) && tooLittle && purged && retryable && toDone && toUpload,
              $"onb failed screen: too little or deleted on the way → 文章を足す (back to the upload screen), a retryable one → やり直す, " +
              $"the heading says it is not made ({tooLittle}/{purged}/{retryable}/{toDone}/{toUpload})");

        // A session that wrote: its failure offers a start over, a refused start keeps its line, a running one is finished.
        var wrote = session("mail", 20, 3900, "write");
        // The written route's failure with pairs_too_few should offer 最初からやり直す, not adding
        // writing, and show no lead line.
        var writtenFailed = TrainView(wrote, FailedStatus("pairs_too_few"));
        var refused = TrainView(wrote, new TrainStatus("none", null, 0, "onb-20260928-2200", "train_allowance_used", null, null, false, false));
        // Stopping between the two views keeps the refused status from carrying into the running
        // one.
        training.Stop();
        var running = TrainView(wrote, new TrainStatus("running", "learn", 10, "onb-20260928-2200", null, null, null, false, false));
        check(writtenFailed.Heading == "F" && !writtenFailed.Writing && writtenFailed.Over &&
              writtenFailed.Lead == "" && refused.Heading == "F" && !refused.Over && refused.Lead == "" &&
              running.Heading == "D" && !running.Over,
              $"onb failed screen: the written route's failure offers 最初からやり直す, a refused start keeps its line with the heading changed, " +
              $"a running one is the finished heading ({writtenFailed}/{refused}/{running})");

        // With no server, a start over asks nothing and changes nothing.
        int asked = 0;
        // The delegate counts calls and declines, so asked == 0 shows the start over never got as
        // far as asking.
        model.ConfirmNewSession = _ =>
        {
            asked++;
            return Task.FromResult(false);
        };
        model.AdoptForSelftest(session("mail", 2, 400, "write"));
        // Training is stopped so no watched status affects the start over.
        training.Stop();
        string before = $"{model.Sid}/{model.Phase}/{model.Pieces}";
        // The task is waited on synchronously, so the snapshot afterwards sees its final effect.
        model.StartOver().GetAwaiter().GetResult();
        check($"{model.Sid}/{model.Phase}/{model.Pieces}" == before && asked == 0,
              $"onb way back: with no server the start over asks nothing and changes nothing (asked={asked})");

        // The paste box's text is looked up per session: not another session's.
        model.ConfirmNewSession = _ => Task.FromResult(true);
        // Two upload sessions differ only in sid, so any paste text that crosses over must have
        // come from the wrong session.
        var s1 = AUpload(new OnbUpload(), sid: "onb-20260928-2210");
        var s2 = AUpload(new OnbUpload(), sid: "onb-20260928-2211");
        model.AdoptForSelftest(s1);
        model.PasteText = "貼ったまま";
        model.PasteChanged();
        // The pause comes between PasteChanged and the session switch, so the switch sees the text
        // after PasteChanged has had time to act on it.
        Thread.Sleep(700);
        model.AdoptForSelftest(s2);
        // The other session must open with an empty paste box.
        string onTheOther = model.PasteText;
        model.AdoptForSelftest(s1);
        string back = model.PasteText;
        model.PasteText = "";
        // Clearing the box and waiting again means the round trip through s2 must bring back
        // nothing for s1.
        model.PasteChanged();
        Thread.Sleep(700);
        model.AdoptForSelftest(s2);
        model.AdoptForSelftest(s1);
        check(onTheOther.Length == 0 && back == "貼ったまま" && model.PasteText.Length == 0,
              $"onb paste box: the text not yet added comes back with its session, and not with another ({onTheOther.Length}/{back})");
        // Leaves the training monitor stopped for the guide table that runs next.
        training.Stop();
    }

    // The style guide on this screen: the band, what the guide counts as written, and the offer of
    // another use when the plan may have one.
    private static void GuideModelTable(Action<bool, string> check, OnboardingModel model,
        TrainingMonitor training, Func<string, int, int, string?, OnbSession> session)
    {
        // An upload session without WriteRoute, built so the work-in-progress rows can pass any
        // upload contents.
        OnbSession Handing(OnbUpload up) => new()
        {
            Sid = "onb-20260928-2200", Use = "mail", Pieces = 0, Chars = 0, Target = 2000, Route = "upload", Upload = up
        };

        GuideRules.Band? BandAt(OnbSession s, bool trainingDone)
        {
            model.AdoptForSelftest(s);
            // Band is called with the trainingDone flag from the row and false for the second
            // argument.
            return model.Band(trainingDone, false);
        }

        // Sets the typed and pasted text, reads HasWorkInProgress, then clears both texts so later
        // rows start empty.
        bool OnbHasWorkInProgress(OnbSession s, string text = "", string paste = "")
        {
            model.AdoptForSelftest(s);
            model.Text = text;
            model.PasteText = paste;
            bool has = model.HasWorkInProgress;
            model.Text = "";
            model.PasteText = "";
            return has;
        }

        // Three guide readings are prepared: nothing made yet, a style made, and the allowance
        // used. Later checks switch between them with NoteGuide.
        var fresh = GuideSelftest.SignedInGuide(GuideSelftest.TrainJ(null, 0, 3), false);
        var made = GuideSelftest.SignedInGuide(GuideSelftest.TrainJ(null, 1, 3), true);
        var usedUp = GuideSelftest.SignedInGuide(GuideSelftest.TrainJ("train_allowance_used", 3, 3), true);

        // The band per screen, and with the training done.
        model.NoteGuide(fresh);
        (string Name, GuideRules.Band? Got, GuideRules.Band Want)[] bands =
        {
            ("the choice of a use", BandAt(session("", 0, 0, null), false), new GuideRules.Band(GuideRules.StepState.Current, GuideRules.StepState.Upcoming, GuideRules.StepState.Upcoming)),
            ("the choice of a way", BandAt(session("mail", 0, 0, null), false), new GuideRules.Band(GuideRules.StepState.Done, GuideRules.StepState.Current, GuideRules.StepState.Upcoming)),
            ("writing", BandAt(session("mail", 2, 400, "write"), false), new GuideRules.Band(GuideRules.StepState.Done, GuideRules.StepState.Current, GuideRules.StepState.Upcoming)),
            ("handing over", BandAt(session("mail", 0, 0, "upload"), false), new GuideRules.Band(GuideRules.StepState.Done, GuideRules.StepState.Current, GuideRules.StepState.Upcoming)),
            ("finished, the training not done", BandAt(session("mail", 20, 3900, "write"), false), new GuideRules.Band(GuideRules.StepState.Done, GuideRules.StepState.Done, GuideRules.StepState.Current)),
            ("finished, the training done", BandAt(session("mail", 20, 3900, "write"), true), new GuideRules.Band(GuideRules.StepState.Done, GuideRules.StepState.Done, GuideRules.StepState.Done)),
        };
        // A null band prints as "none", so the message shows which screen lost its band.
        foreach (var (name, got, want) in bands)
            check(got == want, $"onb guide: the band at {name}: {got?.ToString() ?? "none"}");

        // A purchase that is missing has no band; a missing consent is the consent card.
        model.NoteGuide(GuideSelftest.SignedInGuide(GuideSelftest.TrainJ("not_entitled", 0, 3), false));
        // A not_entitled reading yields no band, even on the choice of a use.
        check(BandAt(session("", 0, 0, null), false) is null,
              "onb guide: a purchase that is missing has no band (the card says why)");
        model.NoteGuide(GuideSelftest.SignedInGuide(GuideSelftest.TrainJ("policy_consent", 0, 3), false));
        // A missing consent gives no band, and Start is expected to be blocked with reason
        // policy_consent.
        check(BandAt(session("", 0, 0, null), false) is null &&
              model.Start is { Kind: "blocked", Reason: "policy_consent" },
              $"onb guide: a consent missing at the account service is the consent card, with no band ({model.Start})");

        // Under the band: the status line's figure while writing, the handed-over count while handing over.
        model.NoteGuide(fresh);
        // With 1240 characters banked, the line under the band must be the exact text of
        // StatusChars.
        model.AdoptForSelftest(session("mail", 2, 1240, "write"));
        string? written = model.BandProgressLine;
        string? status = model.StatusChars;
        model.AdoptForSelftest(session("mail", 0, 0, "upload"));
        // On the upload screen the line must exist and differ from the writing figure.
        string? handing = model.BandProgressLine;
        model.AdoptForSelftest(session("mail", 0, 0, null));
        string? choosing = model.BandProgressLine;
        model.AdoptForSelftest(session("", 0, 0, null));
        string? nothing = model.BandProgressLine;
        model.AdoptForSelftest(session("mail", 20, 3900, "write"));
        string? finished = model.BandProgressLine;
        // Choosing a use or a way, or being finished, gives no line at all.
        check(written == status && handing != null && handing != written &&
              choosing == null && nothing == null && finished == null,
              "onb guide: the figure under the band is the status line's own while writing, the handed-over count while handing over, none elsewhere");

        // The pieces it takes on the written route, none for an unknown use.
        model.AdoptForSelftest(session("mail", 0, 0, "write"));
        // 150 for the warmup plus seven pieces of 300 is 2250, which reaches 2000, while six
        // pieces would stop at 1950, so eight pieces are expected.
        int? expectedPieces = model.ExpectedPieces;
        model.AdoptForSelftest(session("no-such-use", 0, 0, "write"));
        // An unknown use has no length to divide by, so ExpectedPieces must be null.
        check(expectedPieces == 8 && model.ExpectedPieces == null,
              $"onb guide: the written route's pieces ({expectedPieces}: the warm-up's 150, then 300 a piece up to 2,000), none for a use the app does not have");

        // Whether a way has anything in that the guide counts as work in progress.
        (string Name, bool Want, bool Has)[] ways =
        {
            ("a choice of a use", false, OnbHasWorkInProgress(session("", 0, 0, null))),
            ("a choice of a way", false, OnbHasWorkInProgress(session("mail", 0, 0, null))),
            ("writing, nothing yet", false, OnbHasWorkInProgress(session("mail", 0, 0, "write"))),
            ("writing, only blanks typed", false, OnbHasWorkInProgress(session("mail", 0, 0, "write"), "  \r\n ")),
            ("writing, a few words typed", true, OnbHasWorkInProgress(session("mail", 0, 0, "write"), "あ")),
            ("writing, a piece the server has", true, OnbHasWorkInProgress(session("mail", 2, 400, "write"))),
            ("handing over, nothing yet", false, OnbHasWorkInProgress(Handing(new OnbUpload()))),
            ("handing over, a text pasted", true, OnbHasWorkInProgress(Handing(new OnbUpload()), paste: "あ")),
            ("handing over, texts taken in", true, OnbHasWorkInProgress(Handing(new OnbUpload { Units = 3 }))),
            ("handing over, a file in", true, OnbHasWorkInProgress(Handing(new OnbUpload { Files = [new OnbFile(1, "a.txt", "txt", 0, 0, null)] }))),
            ("finished", false, OnbHasWorkInProgress(session("mail", 20, 3900, "write"))),
        };
        // Each row pairs the expected answer with the one the model gave. Typed blanks do not
        // count, and a finished session counts as nothing in progress.
        foreach (var (name, like, has) in ways)
            check(like == has, $"onb guide: work in progress — {name}: {has}");

        // The offer of another use: only from a style made and a place left.
        var fiveMinutesAgo = DateTime.UtcNow.AddMinutes(-5);
        // Two form times, five minutes before and after now, are set around the training's end for
        // the offer checks.
        var inFiveMinutes = DateTime.UtcNow.AddMinutes(5);
        model.NoteGuide(made);
        bool offered = model.OffersAnotherUse(fiveMinutesAgo);
        bool notYet = model.OffersAnotherUse(inFiveMinutes);
        bool unknown = model.OffersAnotherUse(null);            // without a form time there is nothing to compare
        // A signed-out reading must leave the stored guide as the same instance, checked by
        // reference.
        model.NoteGuide(GuideInfo.From(JsonNode.Parse("{\"signed_in\": false}"))!);
        bool kept = ReferenceEquals(model.Guide, made);         // a reading that did not arrive keeps the last
        // With the allowance used, the offer must stop even with an earlier form time.
        model.NoteGuide(usedUp);
        bool usedUpOffered = model.OffersAnotherUse(fiveMinutesAgo);
        model.NoteGuide(made);
        // While training is being watched the offer is withheld; it is stopped again at once.
        training.Watch("onb-selftest");                          // the training still running means no
        bool underway = model.OffersAnotherUse(fiveMinutesAgo);
        training.Stop();
        // After ForgetGuide there is no guide left to offer from.
        model.ForgetGuide();
        bool forgotten = model.OffersAnotherUse(fiveMinutesAgo);
        check(offered && !notYet && !unknown && kept && !usedUpOffered && !underway && !forgotten,
              $"onb guide: another use is offered from an answer made after the training ended, a style made and a place left, " +
              $"and not otherwise ({offered}/{notYet}/{unknown}/{kept}/{usedUpOffered}/{underway}/{forgotten})");

        // Another use starts nothing and asks nothing where it cannot.
        int asked = 0;
        // This delegate would accept. The checks still expect asked to stay 0 in every case below.
        model.ConfirmNewSession = _ =>
        {
            asked++;
            return Task.FromResult(true);
        };
        model.NoteGuide(made);
        model.AdoptForSelftest(session("mail", 2, 400, "write"));
        model.Text = "あいう";
        // The snapshot covers sid, phase, pieces, route, text and paste lengths, and Sending, so
        // any change StartNewSession makes shows up.
        string before = StartNewSessionSnapshot();
        model.StartNewSession().GetAwaiter().GetResult();
        bool notMade = StartNewSessionSnapshot() == before && asked == 0;
        model.NoteGuide(usedUp);
        model.StartNewSession().GetAwaiter().GetResult();
        // The allowance used must block the start as well, without asking.
        bool usedUpUnchanged = StartNewSessionSnapshot() == before && asked == 0;
        model.NoteGuide(made);
        model.AdoptForSelftest(session("", 0, 0, null));
        model.Text = "";
        before = StartNewSessionSnapshot();
        model.StartNewSession().GetAwaiter().GetResult();
        // A use not yet chosen has nothing to start another use from.
        bool nothingToKeep = StartNewSessionSnapshot() == before && asked == 0;
        model.ForgetForSelftest();
        before = StartNewSessionSnapshot();
        model.StartNewSession().GetAwaiter().GetResult();
        // With no session at all nothing changes, and the phase is expected to be Connecting.
        bool noSession = StartNewSessionSnapshot() == before && asked == 0 &&
                         model.Phase == OnbPhase.Connecting;   // no session at all has nothing to keep back
        // The confirm delegate is reset to one that accepts without counting.
        model.ConfirmNewSession = _ => Task.FromResult(true);
        check(notMade && usedUpUnchanged && nothingToKeep && noSession,
              $"onb guide: another use starts nothing and asks nothing where it cannot ({notMade}/{usedUpUnchanged}/{nothingToKeep}/{noSession}, asked={asked})");

        // A local function may be called before it is declared, so the snapshots above use this
        // one.
        string StartNewSessionSnapshot() =>
            $"{model.Sid}/{model.Phase}/{model.Pieces}/{model.Route}/{model.Text.Length}/{model.PasteText.Length}/{model.Sending}";
    }

    /// <summary>
    /// Builds a session with the fixed sid and a target of 2000; an empty use stands for no use
    /// chosen.
    /// </summary>
    internal static OnbSession Onb(string use, int pieces, int chars, string? route) =>
        new()
        {
            Sid = "onb-20260928-2200", Use = use, Pieces = pieces, Chars = chars, Target = 2000, Route = route
        };

    /// <summary>
    /// An upload-route session for mail with no pieces. The sid can be changed when two sessions
    /// must be told apart.
    /// </summary>
    internal static OnbSession AUpload(OnbUpload u, string sid = "onb-20260928-2200") =>
        new()
        {
            Sid = sid, Use = "mail", Pieces = 0, Chars = 0, Target = 2000, Route = "upload", Upload = u
        };

    /// <summary>
    /// A failed learn status for the fixed sid. The failure key and the retryable flag are the only
    /// parts that vary.
    /// </summary>
    internal static TrainStatus FailedStatus(string? failKey, bool retry = false) =>
        new("failed", "learn", 60, "onb-20260928-2200", failKey, null, null, retry, false);
}
