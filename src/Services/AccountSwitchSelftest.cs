/*
 * Runs a series of self-test tables over the writing screen, the training monitor, the rewrite
 * history and the key-point values, passing each assertion to `check` and each section heading to
 * `say`. Most tables start a `StubEngine`, a loopback HTTP server that keeps session records
 * tagged with an owning account, and point a real `Backend` at it. The tables then flip the stub's
 * `Account`, `Loading`, one-off failure and hold settings to act out sign-in, sign-out, an engine
 * still loading the account, and a request parked mid-flight. The hold pattern is `HoldNext`, then
 * `Arrived`, then act, then `Release`. Store files go to GUID-named temp paths and are deleted in
 * `finally` blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using PelraTia.App.Services;

namespace PelraTia.App.Services;

/// <summary>
/// Self-test of the writing screen, the training watch, the rewrite history and
/// the key-point field values across sign-in and sign-out, run against a stub of
/// the engine that remembers whose every session is.
/// </summary>
public static class AccountSwitchSelftest
{
    // --- the writing screen and sign-out ----------------------------------

    public static void Run(Action<bool, string> check, Action<string> say)
    {
        // Each async table is blocked on with `GetAwaiter().GetResult()`, so the tables run
        // strictly one after another. No two tables ever share a stub engine, and `LoadingTable`'s
        // change to the static `AccountLoadingTries` is undone before the next table starts.
        say("");
        say("--- the writing screen and sign-out (1.0.3) ---");
        // The two synchronous tables need no engine: `StoreTable` works on a file alone, and
        // `MonitorTable` feeds statuses in directly.
        StoreTable(check);
        MonitorTable(check);
        Flow(check).GetAwaiter().GetResult();
        say("--- 土台なし一本: the 8,000 floor and the written route shut ---");
        WriteRouteTable(check).GetAwaiter().GetResult();
        TriggerTable(check);
        GateTable(check).GetAwaiter().GetResult();
        LoadingTable(check).GetAwaiter().GetResult();
        say("--- the training watch picked up again at a start-up and a sign-in ---");
        RestoreTable(check).GetAwaiter().GetResult();
        RestorePendingTable(check).GetAwaiter().GetResult();
        say("--- the failed screen's 「やり直す」 after the app is opened again ---");
        RelaunchRetryTable(check).GetAwaiter().GetResult();
        say("--- the rewrite history belongs to the account (1.0.4) ---");
        HistoryTable(check).GetAwaiter().GetResult();
        say("--- the key-point field values belong to the account, and the tester's confirmation (1.0.4) ---");
        ConfirmKeyTable(check);
        KpValuesTable(check).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Exercises `OnbStore`'s per-language list of remembered session ids: newest first, no
    /// duplicates, at most eight, persisted to the file on each change, and read from an older file
    /// shape that held only `last_sid` and drafts.
    /// </summary>
    private static void StoreTable(Action<bool, string> check)
    {
        // A GUID in the file name keeps each run's store apart from any other file in the temp
        // folder; the `finally` below removes it whatever the checks report.
        string path = Path.Combine(Path.GetTempPath(), $"zalvaren-onb-acct-{Guid.NewGuid():N}.json");
        try
        {
            var store = new OnbStore(path);
            // After these three calls the expected list is onb-3, onb-2, onb-1. `LastSidFor` must
            // equal the first entry, because the pointer and the head of the list are one and the
            // same.
            store.SetLastSid("onb-1", "ja");
            store.SetLastSid("onb-2", "ja");
            store.SetLastSid("onb-3", "ja");
            check(store.SidsFor("ja").SequenceEqual(new[] { "onb-3", "onb-2", "onb-1" })
                  && store.LastSidFor("ja") == "onb-3",
                "store: the sessions remembered for a language are kept, the latest first (the pointer is the first)");

            // Remembering onb-1 again must move it to the head rather than add a second copy:
            // onb-3, onb-2, onb-1 becomes onb-1, onb-3, onb-2.
            store.SetLastSid("onb-1", "ja");
            check(store.SidsFor("ja").SequenceEqual(new[] { "onb-1", "onb-3", "onb-2" }),
                "store: a session that is remembered again moves to the front and is not listed twice");

            // An entry under "en" must leave the "ja" list and its pointer, still onb-1, as they
            // were.
            store.SetLastSid("en-1", "en");
            check(store.SidsFor("en").SequenceEqual(new[] { "en-1" }) && store.LastSidFor("en") == "en-1"
                  && store.LastSidFor("ja") == "onb-1",
                "store: each writing language has its own list");

            // Ten more ids land on a "ja" list of three. Only the eight newest survive, cap-9 down
            // to cap-2, so cap-1, cap-0 and all three onb ids are pushed out. That is why the
            // check expects cap-2 at `ja[^1]`.
            for (int i = 0; i < 10; i++) store.SetLastSid($"cap-{i}", "ja");
            var ja = store.SidsFor("ja");
            check(ja.Count == 8 && ja[0] == "cap-9" && ja[^1] == "cap-2",
                $"store: eight are kept, the oldest go ({ja.Count}: {ja[0]}..{ja[^1]})");

            // Dropping the head (cap-9) must take it out of both the list and the pointer, leaving
            // seven entries.
            store.DropSid("cap-9");
            check(!store.SidsFor("ja").Contains("cap-9") && store.LastSidFor("ja") != "cap-9"
                  && store.SidsFor("ja").Count == 7,
                "store: a session that is over is dropped from the list and from the pointer");

            // A second store opened on the same path must see the same lists, which holds only if
            // every change above was written to the file.
            var reloaded = new OnbStore(path);
            check(reloaded.SidsFor("ja").SequenceEqual(store.SidsFor("ja"))
                  && reloaded.SidsFor("en").SequenceEqual(new[] { "en-1" }),
                "store: the list is read back from the file");

            // A null sid clears only the "ja" pointer and list; the single "en" entry must stay.
            store.SetLastSid(null, "ja");
            check(store.SidsFor("ja").Count == 0 && store.LastSidFor("ja") == null
                  && store.SidsFor("en").Count == 1,
                "store: no session clears that language's pointer and list, and only that language's");

            // A file from before the lists (drafts and last_sid only) → the pointer as the list.
            File.WriteAllText(path, "{\"last_sid\":\"onb-old\",\"drafts\":{\"onb-old.3\":\"書きかけ\"}}");
            // The file just written has `last_sid` and one draft keyed "sid.piece", and no
            // per-language lists. The store is expected to present the old pointer as a one-entry
            // "ja" list and still find draft 3.
            var old = new OnbStore(path);
            check(old.SidsFor("ja").SequenceEqual(new[] { "onb-old" }) && old.Draft("onb-old", 3) == "書きかけ",
                "store: a file from before the list reads as a list of the pointer");
            // A new id on the old-format store goes in front, and the migrated old pointer stays
            // behind it.
            old.SetLastSid("onb-new", "ja");
            check(old.SidsFor("ja").SequenceEqual(new[] { "onb-new", "onb-old" }),
                "store: the old pointer is kept behind the new one");
            // `Forget` must remove the session from the list and drop its drafts. A fresh store on
            // the same file confirms that both reached the disk.
            old.Forget("onb-old", 3);
            var afterForget = new OnbStore(path);
            check(afterForget.SidsFor("ja").SequenceEqual(new[] { "onb-new" })
                  && afterForget.Draft("onb-old", 3) == null,
                "store: Forget takes the session out of the list too, with its drafts");
        }
        finally { try { File.Delete(path); } catch { } }
    }

    /// <summary>
    /// Checks that `TrainingMonitor.ForgetAll` clears every kind of watch state: a running status,
    /// a watch still waiting for its first answer, a finished status, and nothing at all.
    /// </summary>
    private static void MonitorTable(Action<bool, string> check)
    {
        // The monitor gets a backend factory that yields null, a runner that invokes its callback
        // at once, and a delegate returning a completed task. Statuses therefore come only from
        // `IngestForSelftest`, never from a network.
        var m = new TrainingMonitor(() => null, run => run(), () => Task.CompletedTask);
        m.IngestForSelftest(new TrainStatus("running", "learn", 12, "onb-1"));
        // The state is captured before `ForgetAll`, so the check can show both that the watch was
        // live and that it is gone afterwards.
        bool watching = m.Sid == "onb-1" && m.IsRunning;
        m.ForgetAll();
        check(watching && m.Sid == null && m.Status == null && !m.IsRunning && !m.IsOnItsWay
              && m.DoneAt == null,
            "train: ForgetAll puts away what was watched, a running training too");

        // `Watch` alone sets `IsOnItsWay` before any status has been read; `ForgetAll` must also
        // cancel that pending state.
        m.Watch("onb-2");
        bool onTheWay = m.IsOnItsWay;
        m.ForgetAll();
        check(onTheWay && !m.IsOnItsWay && m.Sid == null,
            "train: a session that was being watched is not watched any more");

        m.IngestForSelftest(new TrainStatus("done", null, 90, "onb-3"));
        m.ForgetAll();
        check(m.Sid == null && !m.IsDone && !m.HasState,
            "train: a finished one goes too (the next account does not see 「done」)");

        // A second `ForgetAll` with nothing watched must be harmless.
        m.ForgetAll();   // with nothing watched: touches nothing
        check(m.Sid == null, "train: ForgetAll with nothing watched changes nothing");
    }

    /// <summary>
    /// Polls a condition every 10 ms until it holds or `ms` has elapsed; with the 5000 ms default
    /// that is at most 500 checks. After the loop the condition is evaluated once more, so one that
    /// becomes true at the very end is still reported as met.
    /// </summary>
    private static async Task<bool> Until(Func<bool> cond, int ms = 5000)
    {
        for (int waited = 0; waited < ms; waited += 10)
        {
            if (cond()) return true;
            await Task.Delay(10);
        }
        return cond();
    }

    /// <summary>
    /// Races the hold's `Arrived` signal against a 5 s delay and returns true only if the stub
    /// parked the matching request in time. A parked request stays parked until `Release` whatever
    /// this returns.
    /// </summary>
    private static async Task<bool> Arrived(Hold hold) =>
        await Task.WhenAny(hold.Arrived.Task, Task.Delay(5000)) == hold.Arrived.Task;

    /// <summary>
    /// Covers a service that has shut the writing route. A session then goes straight from choosing
    /// a use to handing over text, the floor is 8,000, and the copy's floor lines have the figure
    /// filled in. Sessions that already hold written pieces keep the writing screen, and copies
    /// that lack the new keys fall back to the old lines.
    /// </summary>
    private static async Task WriteRouteTable(Action<bool, string> check)
    {
        using var engine = new StubEngine();
        var backend = new Backend(engine.BaseUrl);
        string path = Path.Combine(Path.GetTempPath(), $"zalvaren-onb-wr-{Guid.NewGuid():N}.json");
        // Each copy value is a short marker followed by its placeholder, so a check can tell from
        // the rendered text both which key was chosen and what `{min_any}` and `{remaining}` were
        // filled with.
        var copy = new Dictionary<string, string> {
            ["upload_too_little"] = "LOW{min_any}",
            ["upload_too_little_words"] = "LOWW{min_any}",
            ["upload_too_little_plain"] = "PLAIN",
            ["upload_floor_note"] = "FLOOR{min_any}",
            ["upload_floor_note_words"] = "FLOORW{min_any}",
            ["upload_short_note"] = "SHORT{min_any}/{remaining}",
            ["route_upload_desc_floor"] = "DESC{min_any}",
            ["upload_write_route_closed_note"] = "CLOSED{min_any}",
            ["intro_lead_app_upload_only"] = "ONLYUP",
            ["status_error_generic"] = "GENERIC"
        };
        // The last argument lists the keys the copy is said to have, here all of them. The
        // narrower copy further down lists only one key, to test the fallbacks.
        var strings = Strings.FromRaw(copy, "test", "ja", copy.Keys.ToList());
        var training = new TrainingMonitor(() => backend, run => run(), () => Task.CompletedTask);
        // Every model built here shares the stub backend, the training monitor and the store file.
        // `own` replaces the default copy for a single model.
        OnboardingModel Make(Strings own = null) =>
            new OnboardingModel(() => backend, () => own ?? strings, training, new OnbStore(path));

        // The expected figure is produced by `Fmt.Count(8000)`, the same formatter the model
        // presumably uses, so the checks do not depend on digit grouping.
        string floor = Fmt.Count(8000);
        try
        {
            // A service that has closed the written route.
            engine.Account = "W"; engine.WriteRoute = false;
            // The stub's next session will carry `limits.write_route = false` and will be owned by
            // account W.
            var m = Make();
            m.Open();
            bool started = await Until(() => m.Sid != null && m.Phase == OnbPhase.Intro);
            string lead = m.LeadText;
            await m.Pick("mail");
            // With the route shut, `Pick` must land on `Upload` with route "upload" and no
            // refusal. It must not land on the route choice.
            bool upload = m.Phase == OnbPhase.Upload && m.Route == "upload" && !m.WriteRouteOpen
                          && m.RefusalKey == null;
            check(started && lead == "ONLYUP" && upload,
                $"write route shut: the opening line speaks of handing over only, and choosing a use goes straight to the handing-over screen (phase={m.Phase} route={m.Route ?? "-"})");

            // The stub's `limits.min_any` is 8000. Nothing has been handed over yet, so the
            // remaining amount in the short note also equals the floor:
            // "SHORT{min_any}/{remaining}" renders as SHORT + floor + "/" + floor.
            // `status_error_generic` has no placeholder and passes through unchanged.
            check(m.MinAny == 8000 && m.Upload.MinAny == 8000
                  && m.UploadFloorNote == "FLOOR" + floor
                  && m.UploadShortNote == "SHORT" + floor + "/" + floor
                  && m.UploadDescFloor == "DESC" + floor
                  && m.ErrorLine("upload_too_little") == "LOW" + floor
                  && m.ErrorLine("status_error_generic") == "GENERIC",
                $"write route shut: the floor is 8,000 and the copy's floor lines are filled with it ({m.UploadFloorNote}/{m.UploadShortNote}/{m.ErrorLine("upload_too_little")})");

            // With the route shut, going back from the upload screen returns to the use choice
            // (`Intro`). Picking again goes straight back to `Upload`.
            m.GoBack();
            bool back = m.Phase == OnbPhase.Intro;
            await m.Pick("mail");
            check(back && m.Phase == OnbPhase.Upload,
                $"write route shut: 戻る is the choice of a use, and choosing again is the handing-over screen (back={back} phase={m.Phase})");

            // A copy without the new keys: the old line, no marker.
            var old = Strings.FromRaw(
                new Dictionary<string, string> { ["upload_too_little"] = "OLD" },
                "test", "ja", new[] { "upload_too_little" });
            // This copy has only `upload_too_little`. Every new note must come out null, and the
            // lead must be whatever the copy gives for `upload_lead`.
            var mOld = Make(old);
            mOld.AdoptForSelftest(new OnbSession { Sid = "onb-w-bare", Use = "mail", Route = "upload" });
            check(mOld.UploadFloorNote == null && mOld.UploadShortNote == null
                  && mOld.UploadDescFloor == null && mOld.WriteClosedNote == null
                  && mOld.ErrorLine("upload_too_little") == "OLD"
                  && mOld.LeadText == mOld.Copy.T("upload_lead"),
                "write route shut: a copy without the new keys keeps the old lines and shows no marker");

            // English: the _words forms, with the engine's unit.
            var en = Make();
            // A session whose `Lang` is "en" and whose `Unit` is "words" must select the `_words`
            // variants of the floor and too-little lines.
            en.AdoptForSelftest(new OnbSession { Sid = "onb-w-en", Use = "mail", Route = "upload", Lang = "en", Unit = "words" });
            check(en.UploadFloorNote == "FLOORW" + floor
                  && en.ErrorLine("upload_too_little") == "LOWW" + floor,
                "write route shut: English reads the _words lines (" + en.UploadFloorNote + ")");

            // A refusal that carries no figure.
            var noFigure = Make();
            // `MinAny` of 0 means there is no figure to quote, so the plain too-little line is
            // expected instead.
            noFigure.AdoptForSelftest(new OnbSession { Sid = "onb-w-0", Use = "mail", Route = "upload", MinAny = 0 });
            check(noFigure.ErrorLine("upload_too_little") == "PLAIN",
                "write route shut: a refusal with no figure to give is the plain line");

            // A session already written a piece stays on the writing screen.
            var part = Make();
            // Two written pieces on the write route with `WriteRoute = false`: the session stays
            // on `Write` and shows the closed-route note instead of being moved to upload.
            part.AdoptForSelftest(new OnbSession { Sid = "onb-w-p", Use = "mail", Route = "write",
                Pieces = 2, Chars = 400, WriteRoute = false });
            check(part.Phase == OnbPhase.Write && !part.WriteRouteOpen
                  && part.WriteClosedNote == "CLOSED" + floor,
                $"write route shut: a person part way through writing stays on the writing screen, with the note ({part.Phase}/{part.WriteClosedNote})");

            // A service that still takes writing: nothing of the new behaviour.
            engine.Account = "X"; engine.WriteRoute = true;
            // Same flow against an open writing route (`engine.WriteRoute` set to true just
            // above): picking a use must still lead to `Route`, with the ordinary lead text and no
            // floor description.
            var mOpen = Make();
            mOpen.Open();
            await Until(() => mOpen.Sid != null && mOpen.Phase == OnbPhase.Intro);
            string openLead = mOpen.LeadText;
            await mOpen.Pick("mail");
            check(mOpen.WriteRouteOpen && mOpen.Phase == OnbPhase.Route
                  && openLead != "ONLYUP" && mOpen.UploadDescFloor == null,
                $"write route open: choosing a use still goes to the choice of a way, with the old opening line (phase={mOpen.Phase})");
            // Going back from writing on an open route returns to `Route`, and the closed-route
            // note stays null.
            await mOpen.ChooseRoute("write");
            mOpen.GoBack();
            check(mOpen.Phase == OnbPhase.Route && mOpen.WriteClosedNote == null,
                "write route open: 戻る from writing is still the choice of a way, and there is no note");
            // Going back from upload on an open route also returns to `Route`, not to `Intro`.
            mOpen.AdoptForSelftest(new OnbSession { Sid = "onb-w-u", Use = "mail", Route = "upload", WriteRoute = true });
            mOpen.GoBack();
            check(mOpen.Phase == OnbPhase.Route,
                "write route open: 戻る from handing over is still the choice of a way");

            // The units table's write_route flag: the record's own wins, and
            // without one the table decides.
            part.IngestTasksForSelftest(new JsonObject {
                ["units"] = new JsonObject { ["lang"] = "ja", ["unit"] = "chars",
                    ["rewrite"] = new JsonObject { ["min"] = 50, ["max"] = 30000 },
                    ["onb"] = new JsonObject { ["target"] = 2000, ["piece_min"] = 100, ["warmup_min"] = 150, ["task_min"] = 180 },
                    ["upload"] = new JsonObject { ["min_any"] = 8000, ["min_full"] = 8000, ["cap"] = 200000, ["write_route"] = true } },
                ["uses"] = new JsonArray(), ["scenes"] = new JsonArray(), ["tasks"] = new JsonArray()
            });
            // `part`'s session record still carries `WriteRoute = false`, so the route must stay
            // shut even though the units table just ingested says `write_route` is true. The
            // session adopted next leaves `WriteRoute` unset, so the table's true decides.
            bool withRecordFlag = part.WriteRouteOpen;
            part.AdoptForSelftest(new OnbSession { Sid = "onb-w-p", Use = "mail", Route = "write", Pieces = 2, Chars = 400 });
            check(!withRecordFlag && part.WriteRouteOpen,
                $"write route: the record's flag beats the units table's, and without one the table decides ({withRecordFlag}/{part.WriteRouteOpen})");
        }
        finally { try { File.Delete(path); } catch { } }
    }

    /// <summary>
    /// The main sign-out scenario. One model is reused across accounts A and B, then fresh models
    /// act out a restart. Held requests then show that answers arriving after a sign-out are
    /// dropped, followed by handed-over files, a training started at sign-out, a consent refusal,
    /// and a session being created at sign-out.
    /// </summary>
    private static async Task Flow(Action<bool, string> check)
    {
        using var engine = new StubEngine();
        var backend = new Backend(engine.BaseUrl);
        string path = Path.Combine(Path.GetTempPath(), $"zalvaren-onb-flow-{Guid.NewGuid():N}.json");
        var app = Strings.FromRaw(new Dictionary<string, string>(), "test", "ja", Array.Empty<string>());
        var training = new TrainingMonitor(() => backend, run => run(), () => Task.CompletedTask);
        OnboardingModel Make() => new OnboardingModel(() => backend, () => app, training, new OnbStore(path));

        // 160 copies of a single BMP character. The stub counts runes and `Length` counts UTF-16
        // units, and here both give 160, so `Chars == piece.Length` holds.
        string piece = new string('あ', 160);
        const string unsent = "書きかけの文です";
        try
        {
            // --- A writes a session -----------------------------------------
            var m = Make();
            // The account is set before `Open`, so the stub's `POST /api/onb/start` records A as
            // the owner of the new session.
            engine.Account = "A";
            m.Open();
            bool started = await Until(() => m.Sid != null && m.Phase == OnbPhase.Intro);
            string sidA = m.Sid ?? "";
            await m.Pick("mail");
            await m.ChooseRoute("write");
            m.Text = piece;
            await m.Submit();
            bool wroteA = m.Pieces == 1 && m.Chars == piece.Length
                          && m.Use == "mail" && m.Phase == OnbPhase.Write;
            // This text is left in the box without being sent. Later checks expect it back,
            // unchanged, when A returns, including on a freshly built model.
            m.Text = unsent;   // 送っていない文
            check(started && wroteA && engine.Records[sidA].Owner == "A",
                $"account switch: A's session is made and written ({started}/{wroteA}/{engine.Records.GetValueOrDefault(sidA)?.Owner})");

            // --- sign-out: nothing of A's is on the screen -------------------
            engine.Account = null;
            // The stub already answers as nobody. `ForgetSession` must then clear every piece of
            // on-screen state: sid, use, text, counts, route, upload files, paste box and consent
            // card. The phase must go back to `Connecting`.
            m.ForgetSession();
            check(m.Sid == null && m.Use == "" && m.Text == "" && m.Pieces == 0 && m.Chars == 0
                  && m.Route == null && m.Phase == OnbPhase.Connecting
                  && m.Upload.Files.Count == 0 && m.Upload.Units == 0 && m.PasteText == ""
                  && !m.ConsentRefused && !m.HasWorkInProgress && m.UseLine == null,
                $"account switch: at the sign-out the screen holds nothing of A's (sid={m.Sid ?? "-"} use='{m.Use}' pieces={m.Pieces} "
                + $"text={m.Text.Length} phase={m.Phase})");
            // The sign-out touches only the client; A's record at the stub still has its piece and
            // its use.
            check(engine.Records[sidA].Pieces == 1 && engine.Records[sidA].Use == "mail",
                "account switch: A's session at the engine is untouched by the sign-out");

            // --- B signs in: an empty screen of its own ---------------------
            engine.Account = "B";
            // The store still remembers A's sid. B's open is expected to try it, receive a 404
            // (the stub's ownership rule), and then start a session of its own.
            m.Open();
            bool startedB = await Until(() => m.Sid != null);
            string sidB = m.Sid ?? "";
            check(startedB && sidB != sidA && m.Use == "" && m.Pieces == 0 && m.Text == ""
                  && m.Phase == OnbPhase.Intro && engine.Records[sidB].Owner == "B",
                $"account switch: B finds an empty screen and a session of its own (not A's {sidA}: {sidB})");
            // `Refused` and `Served` read the stub's log: B received a 404 for A's sid and never a
            // 200.
            check(engine.Refused("B", sidA) && !engine.Served("B", sidA),
                "account switch: the engine answered B 'no such session' for A's, and gave B none of it");

            // B writes its own；A のは残る.
            await m.Pick("mail");
            // B's piece is two copies, 320 characters. The check confirms it lands on B's session
            // while A's record stays at 1 piece and 160 characters.
            await m.ChooseRoute("write");
            m.Text = piece + piece;
            await m.Submit();
            check(m.Pieces == 1 && m.Chars == piece.Length * 2
                  && engine.Records[sidA].Pieces == 1 && engine.Records[sidA].Chars == piece.Length,
                "account switch: B's piece goes to B's session and A's is as it was");

            // --- back to A: its session and its unsent text ------------------
            engine.Account = null;
            // A's return goes through the remembered list, which by now has B's sid in front. A is
            // expected to be refused B's session, then resume its own on `Write` together with its
            // unsent draft.
            m.ForgetSession();
            engine.Account = "A";
            m.Open();
            bool resumedA = await Until(() => m.Sid == sidA && m.Phase == OnbPhase.Write);
            check(resumedA && m.Pieces == 1 && m.Chars == piece.Length && m.Use == "mail"
                  && m.Text == unsent,
                $"account switch: A signs in again and continues, with the text typed and not sent (sid={m.Sid}, pieces={m.Pieces}, "
                + $"text={(m.Text == unsent ? "same" : "different")})");
            check(engine.Refused("A", sidB) && !engine.Served("A", sidB),
                "account switch: A was refused B's session on the way, and is shown none of it");

            // --- a client started afresh ------------------------------------
            m.LeftTab();
            engine.Account = null;
            m.ForgetSession();
            var cold = Make();
            engine.Account = "B";
            cold.Open();
            bool coldB = await Until(() => cold.Sid == sidB && cold.Phase == OnbPhase.Write);
            // B resumes its own session, with an empty text box because B's text was sent as a
            // piece.
            check(coldB && cold.Pieces == 1 && cold.Text == "",
                "account switch: after a restart, B opens B's session, not A's");
            cold.ForgetSession();
            // C owns none of the remembered sessions, so every lookup is refused and a brand-new
            // session starts at `Intro`.
            engine.Account = "C";
            cold.Open();
            bool coldC = await Until(() => cold.Sid != null && cold.Phase == OnbPhase.Intro);
            string sidC = cold.Sid ?? "";
            check(coldC && sidC != sidA && sidC != sidB && cold.Use == "" && cold.Pieces == 0,
                "account switch: C, a third account, starts an empty one");
            cold.ForgetSession();
            // A, after B and C have used the screen, must still get its own session and its unsent
            // text.
            engine.Account = "A";
            cold.Open();
            bool coldA = await Until(() => cold.Sid == sidA && cold.Phase == OnbPhase.Write);
            check(coldA && cold.Text == unsent && cold.Pieces == 1,
                "account switch: A, after B and C have used the screen, still finds its own and its unsent text");

            // --- the sign-out has to reach a request that is already on its way ---
            cold.LeftTab();
            var m2 = Make();
            engine.Account = "A";
            // Arms a one-shot hold on the next session lookup. The stub builds its answer with A
            // as the account before parking, so the released answer really is A's session.
            var heldConnect = engine.HoldNext("GET", "/api/onb/session");
            m2.Open();
            bool connectArrived = await Arrived(heldConnect);
            engine.Account = null;
            m2.ForgetSession();
            heldConnect.Release();
            // The 300 ms gives the released answer time to reach the model. The check expects the
            // model to ignore it and stay empty on `Connecting`.
            await Task.Delay(300);
            check(connectArrived && m2.Sid == null && m2.Use == "" && m2.Phase == OnbPhase.Connecting,
                $"account switch: a resume that was on its way at the sign-out is dropped (sid={m2.Sid ?? "-"}, phase={m2.Phase})");
            engine.Account = "B";
            // A later `Open` for B must not be blocked or discarded by the dropped answer.
            m2.Open();
            bool revivedB = await Until(() => m2.Sid == sidB);
            check(revivedB, "account switch: the next account's own open goes ahead after that");
            m2.ForgetSession();

            // A use chosen at that moment.
            engine.Account = "D";
            m2.Open();
            bool startedD = await Until(() => m2.Sid != null && m2.Phase == OnbPhase.Intro);
            string sidD = m2.Sid ?? "";
            // The hold targets only the session lookup, so the earlier `POST /api/onb/use` reaches
            // the stub in full. That is why D's record ends up with the use even though the screen
            // never shows it.
            var heldPick = engine.HoldNext("GET", "/api/onb/session");
            var pick = m2.Pick("mail");
            bool pickArrived = await Arrived(heldPick);
            engine.Account = null;
            m2.ForgetSession();
            heldPick.Release();
            await pick;
            check(startedD && pickArrived && m2.Sid == null && m2.Use == "" && m2.Phase == OnbPhase.Connecting
                  && engine.Records[sidD].Use == "mail",
                $"account switch: the answer to a use chosen at the sign-out is not put on the screen (use='{m2.Use}'), D's session keeps it");

            // A piece's answer after the fields were already put away.
            engine.Account = "E";
            m2.Open();
            bool startedE = await Until(() => m2.Sid != null && m2.Phase == OnbPhase.Intro);
            string sidE = m2.Sid ?? "";
            await m2.Pick("mail");
            await m2.ChooseRoute("write");
            m2.Text = piece;
            // The stub records the piece before parking, so E's record counts it. The answer
            // released after the sign-out must not add it to the cleared screen.
            var heldPiece = engine.HoldNext("POST", "/api/onb/piece");
            var sending = m2.Submit();
            bool pieceArrived = await Arrived(heldPiece);
            engine.Account = null;
            m2.ForgetSession();
            heldPiece.Release();
            await sending;
            check(startedE && pieceArrived && m2.Sid == null && m2.Pieces == 0 && m2.Chars == 0 && m2.Text == ""
                  && m2.Phase == OnbPhase.Connecting && engine.Records[sidE].Pieces == 1,
                $"account switch: the answer to a piece that was being sent at the sign-out is not put on the screen "
                + $"(pieces={m2.Pieces}, chars={m2.Chars}); the engine has the piece for E");
            // E signing in again sees the piece, read back from the stub.
            engine.Account = "E";
            m2.Open();
            bool resumedE = await Until(() => m2.Sid == sidE && m2.Phase == OnbPhase.Write);
            check(resumedE && m2.Pieces == 1 && m2.Chars == piece.Length,
                "account switch: E signs in again and has the piece");

            // --- a handing-over, and the text pasted and not sent ------------
            m2.LeftTab();
            engine.Account = null;
            m2.ForgetSession();
            engine.Account = "F";
            m2.Open();
            bool startedF = await Until(() => m2.Sid != null && m2.Phase == OnbPhase.Intro);
            string sidF = m2.Sid ?? "";
            await m2.Pick("mail");
            await m2.ChooseRoute("upload");
            // The stub's import ignores the pasted text and always books 8000 counted characters
            // and one file named after the owner. One import therefore meets the 8000 floor
            // exactly.
            m2.PasteText = new string('い', 8000);           // counted 8,000: clears the floor
            await m2.AddPaste();
            bool handed = m2.Phase == OnbPhase.Upload && m2.Upload.Files.Count == 1 && m2.Upload.Counted == 8000
                          && m2.CanStartUpload && m2.PasteText == "";
            check(startedF && handed,
                $"account switch: F hands over a text (files={m2.Upload.Files.Count}, counted={m2.Upload.Counted})");
            // Text pasted but not sent must be wiped at sign-out along with the handed-over files.
            // Unlike the written draft, it is not expected back.
            m2.PasteText = "貼りかけの文";
            engine.Account = null;
            m2.ForgetSession();
            check(m2.Sid == null && m2.Upload.Files.Count == 0 && m2.Upload.Units == 0 && m2.Upload.Counted == 0
                  && m2.Route == null && m2.PasteText == "" && !m2.CanStartUpload && !m2.HasWorkInProgress
                  && m2.Phase == OnbPhase.Connecting,
                $"account switch: the files handed over, and the text pasted and not sent, are put away at the sign-out too "
                + $"(files={m2.Upload.Files.Count}, counted={m2.Upload.Counted}, paste={m2.PasteText.Length})");

            engine.Account = "G";
            m2.Open();
            bool gStarted = await Until(() => m2.Sid != null && m2.Phase == OnbPhase.Intro);
            // G must start afresh, and the log must show a 404 for F's sid and no 200.
            check(gStarted && m2.Sid != sidF && m2.Upload.Files.Count == 0
                  && engine.Refused("G", sidF) && !engine.Served("G", sidF),
                "account switch: the next account sees none of F's files and is refused F's session");
            engine.Account = null;
            m2.ForgetSession();
            engine.Account = "F";
            m2.Open();
            bool fBack = await Until(() => m2.Sid == sidF && m2.Phase == OnbPhase.Upload);
            // F's return reopens `Upload` with the single file the stub's import recorded,
            // "mail-of-F.txt".
            check(fBack && m2.Upload.Files.Count == 1 && m2.Upload.Files[0].Name == "mail-of-F.txt"
                  && m2.CanStartUpload,
                "account switch: F signs in again and finds what was handed over");

            // --- the training of F's handing-over ---------------------------
            var heldTrain = engine.HoldNext("POST", "/api/train");
            var starting = m2.StartUpload();
            bool trainArrived = await Arrived(heldTrain);
            engine.Account = null;            // the sign-out arrives while the engine is busy
            m2.ForgetSession();
            heldTrain.Release();
            await starting;
            // The monitor must not be left watching F's training for whoever signs in next.
            check(trainArrived && m2.Sid == null && m2.Phase == OnbPhase.Connecting
                  && training.Sid == null && !training.IsOnItsWay
                  && engine.Records[sidF].Train == "running",
                $"account switch: a training that was being started at the sign-out is not watched for whoever is there next (watching={training.Sid ?? "-"}); F's goes on at the service");
            engine.Account = "F";
            m2.Open();
            // On F's return the session's training is running, so the model is expected to show
            // `Done` and put the monitor on F's sid.
            bool watchF = await Until(() => m2.Sid == sidF && m2.Phase == OnbPhase.Done
                                            && training.Sid == sidF);
            check(watchF && training.Sid == sidF && training.IsOnItsWay,
                "account switch: F signs in again, and the training it started is watched");

            // --- a consent refusal is shown to the account that ran into it --
            training.ForgetAll();
            m2.ForgetSession();
            engine.NoConsent.Add("I");
            var mI = Make();
            engine.Account = "I";
            mI.Open();
            await Until(() => mI.Sid != null && mI.Phase == OnbPhase.Intro);
            string sidI = mI.Sid ?? "";
            await mI.Pick("mail");
            await mI.ChooseRoute("upload");
            mI.PasteText = new string('い', 8000);
            await mI.AddPaste();
            bool iReady = mI.Phase == OnbPhase.Upload && mI.CanStartUpload;
            await mI.StartUpload();
            // A consent refusal raises the consent card on the upload screen with no refusal key.
            // Training is not started, nothing is watched, and `Sending` is false again.
            bool refusedI = mI.ConsentRefused && mI.Phase == OnbPhase.Upload
                            && engine.Records[sidI].Train == "none" && mI.RefusalKey == null
                            && training.Sid == null && !mI.Sending;
            engine.Account = null;             // the account leaves before opening 設定
            mI.ForgetSession();
            bool goneAtSignOut = !mI.ConsentRefused;
            engine.Account = "J";
            mI.Open();
            await Until(() => mI.Sid != null && mI.Phase == OnbPhase.Intro);
            string sidJ = mI.Sid ?? "";
            await mI.Pick("mail");
            await mI.ChooseRoute("upload");
            mI.PasteText = new string('う', 8000);
            await mI.AddPaste();
            bool jReady = mI.Phase == OnbPhase.Upload && mI.CanStartUpload;
            check(iReady && refusedI && goneAtSignOut && jReady && !mI.ConsentRefused
                  && sidJ != sidI && engine.Records[sidJ].Train == "none",
                $"account switch: I's start refused for the consent puts up the card on I's screen only (ready {iReady}, "
                + $"refused {refusedI}, gone at the sign-out {goneAtSignOut}, J ready {jReady})");
            mI.ForgetSession();

            // --- a session being made at the sign-out is not remembered -----
            engine.NoConsent.Clear();
            // A separate store is used here, so that the check can show nothing was remembered,
            // both in memory and on disk.
            string path2 = Path.Combine(Path.GetTempPath(), $"zalvaren-onb-flow2-{Guid.NewGuid():N}.json");
            try
            {
                var store2 = new OnbStore(path2);
                var m3 = new OnboardingModel(() => backend, () => app, training, store2);
                engine.Account = "H";
                // The stub creates and records H's session before parking. The sid in the released
                // answer therefore exists at the stub, but must not reach the screen or the store.
                var heldStart = engine.HoldNext("POST", "/api/onb/start");
                m3.Open();
                bool startCalled = await Arrived(heldStart);
                engine.Account = null;            // the sign-out arrives before the answer is in
                m3.ForgetSession();
                heldStart.Release();
                await Task.Delay(300);
                check(startCalled && m3.Sid == null && m3.Phase == OnbPhase.Connecting
                      && store2.SidsFor("ja").Count == 0 && new OnbStore(path2).SidsFor("ja").Count == 0,
                    "account switch: a session that was being made at the sign-out is not put on the screen nor remembered as the one to open next");
            }
            finally { try { File.Delete(path2); } catch { } }
        }
        finally { try { File.Delete(path); } catch { } }
    }

    /// <summary>
    /// Drives `AppModel`'s sign-out poll without any engine. Only the first signed-out poll after a
    /// signed-in one clears the writing screen and the training watch. A reopen is queued only if
    /// the writing tab was in front, and the later signed-out polls do nothing.
    /// </summary>
    private static void TriggerTable(Action<bool, string> check)
    {
        // A minimal session already on the write route, with 2 pieces of 400 characters toward
        // 2000.
        OnbSession Session(string sid) => new OnbSession {
            Sid = sid, Use = "mail", Pieces = 2, Chars = 400, Target = 2000, Route = "write"
        };
        string path = Path.Combine(Path.GetTempPath(), $"zalvaren-onb-trigger-{Guid.NewGuid():N}.json");
        // The app model gets only the store path; the checks below never reach a backend.
        var app = new AppModel(path);

        // The writing screen in front at the sign-out.
        app.Onboarding.AdoptForSelftest(Session("onb-x"));
        app.Tab = AppModel.AppTab.Onboarding;
        app.Onboarding.Text = "書きかけ";
        app.Training.IngestForSelftest(new TrainStatus("running", "learn", 30, "onb-x"));
        app.SeenSignedInForSelftest();
        // The sign-in is marked first, so this call is a transition from signed in to signed out.
        // That transition is what triggers the clearing.
        app.SeenSignedOut();
        check(app.Onboarding.Sid == null && app.Onboarding.Text == "" && app.Onboarding.Use == ""
              && app.Onboarding.Pieces == 0 && app.Onboarding.Phase == OnbPhase.Connecting
              && app.Training.Sid == null && !app.Training.IsRunning,
            "sign-out poll: the writing screen and the training watch are put away when the status first says nobody is signed in");
        check(app.ReopenPending,
            "sign-out poll: the writing screen was in front, so it is to be opened again for the next account");
        check(app.RestoreWatchPending,
            "sign-out poll: a training the next account may have running is looked for once it has signed in");

        // The polls that follow, still signed out, change nothing.
        app.Onboarding.AdoptForSelftest(Session("onb-y"));
        // Repeated signed-out polls are not transitions, so the session adopted meanwhile must
        // survive them.
        app.SeenSignedOut();
        app.SeenSignedOut();
        check(app.Onboarding.Sid == "onb-y" && app.Onboarding.Pieces == 2,
            "sign-out poll: the polls that follow, still signed out, leave a session opened in the meantime alone");

        // The reopening happens once, and not again.
        app.ReopenWritingScreen();
        check(!app.ReopenPending, "sign-in poll: the reopening is made once, and not again");
        app.ReopenWritingScreen();   // nothing pending: nothing happens
        check(!app.ReopenPending, "sign-in poll: nothing to reopen the second time");

        // With another tab showing when the sign-out is seen.
        var app2 = new AppModel(path);
        app2.Onboarding.AdoptForSelftest(Session("onb-z"));
        app2.SeenSignedInForSelftest();
        app2.SeenSignedOut();
        check(app2.Onboarding.Sid == null && !app2.ReopenPending,
            "sign-out poll: with the rewrite tab in front the screen is put away and nothing waits to be reopened");

        // A first status that already says nobody is signed in.
        var app3 = new AppModel(path);
        app3.Onboarding.AdoptForSelftest(Session("onb-w"));
        // Without a prior signed-in poll there is no transition, so the adopted session must
        // remain.
        app3.SeenSignedOut();
        check(app3.Onboarding.Sid == "onb-w",
            "sign-out poll: a first status that already says nobody is signed in puts nothing away");

        // Outside a `finally`, so the file is deleted only when the table runs to its end.
        try { File.Delete(path); } catch { }
    }

    /// <summary>
    /// Builds a `StatusSnapshot` from literal JSON. `extra` is spliced in after `error` and so must
    /// begin with a comma. `error` becomes JSON null or a quoted string with no escaping. Example:
    /// `Snap("ready", ", \"engine\": \"local\" ")` gives `{... "error": null, "engine": "local" }`.
    /// </summary>
    private static StatusSnapshot Snap(string state, string extra, string error = null)
    {
        string err = error == null ? "null" : $"\"{error}\"";
        return StatusSnapshot.From(JsonNode.Parse(
            $"{{\"state\": \"{state}\", \"stage\": \"ready\", \"model_ok\": true, \"port\": 8951, "
            + $"\"mock\": true, \"queue\": 0, \"error\": {err}{extra}}}"));
    }

    /// <summary>
    /// Checks `WritingScreenWaitsForSignIn` and the tab behaviour around it. The screen waits only
    /// when the cloud engine reports nobody signed in, and while it waits, opening the tab sends no
    /// session request. The request would matter because the stub hands any record to a caller with
    /// no account.
    /// </summary>
    private static async Task GateTable(Action<bool, string> check)
    {
        var readyLocal = Snap("ready", ", \"engine\": \"local\" ");
        var loadingCloud = Snap("loading", ", \"engine\": \"cloud\", \"account\": {\"signed_in\": true}");
        var readyCloud = Snap("ready", ", \"engine\": \"cloud\", \"account\": {\"signed_in\": true}");
        var signedOut = Snap("error", ", \"engine\": \"cloud\", \"account\": {\"signed_in\": false}", "status_error_signin");

        using var engine = new StubEngine();
        string storePath = Path.Combine(Path.GetTempPath(), $"zalvaren-onb-gate-{Guid.NewGuid():N}.json");
        try
        {
            var app = new AppModel(storePath);
            // Routes the app's backend calls to the stub; the table ends by setting it back to
            // null.
            app.UseBackendForSelftest(new Backend(engine.BaseUrl));
            var m = app.Onboarding;

            // Moves off the writing tab and consumes any pending reopen, so the next step starts
            // with nothing queued.
            void ToRewriteTab()
            {
                app.Tab = AppModel.AppTab.Rewrite;
                app.ReopenWritingScreen();
            }

            // The gate opens only for a cloud snapshot with `signed_in` false. No status, the
            // local engine, a loading account and a ready account all leave it shut.
            app.IngestStatusForSelftest(null);
            check(!app.WritingScreenWaitsForSignIn(), "gate: before any status the screen does not wait");
            app.IngestStatusForSelftest(readyLocal);
            check(!app.WritingScreenWaitsForSignIn(), "gate: the local engine has no account to wait for");
            app.IngestStatusForSelftest(loadingCloud);
            check(!app.WritingScreenWaitsForSignIn(), "gate: a signed-in account that is still loading does not wait");
            app.IngestStatusForSelftest(readyCloud);
            check(!app.WritingScreenWaitsForSignIn() && !app.ReopenPending,
                "gate: a signed-in account does not wait, and nothing is left waiting");

            // Nobody signed in on the cloud engine: the screen waits.
            app.IngestStatusForSelftest(signedOut);
            check(app.WritingScreenWaitsForSignIn() && app.ReopenPending,
                "gate: with nobody signed in on the cloud engine the screen waits, to be opened after the next sign-in");
            // The reopen queued by the signed-out status is consumed here, so the session opened
            // next comes from the tab switch alone.
            ToRewriteTab();

            // A has a session with a piece at the engine…
            app.IngestStatusForSelftest(readyCloud);
            engine.Account = "A";
            // Putting the writing tab in front with a signed-in status is expected to open the
            // screen, which the following `Until` waits for.
            app.Tab = AppModel.AppTab.Onboarding;
            bool opened = await Until(() => m.Sid != null && m.Phase == OnbPhase.Intro);
            string sidA = m.Sid ?? "";
            await m.Pick("mail");
            await m.ChooseRoute("write");
            m.Text = new string('あ', 160);
            await m.Submit();
            bool wroteA = m.Pieces == 1;

            // …and signs out while the tab is in front.
            app.SeenSignedInForSelftest();
            app.IngestStatusForSelftest(signedOut);
            engine.Account = null;
            // The order of calls matters: the sign-in is marked, then the signed-out status is
            // ingested, then the stub drops the account, then the poll sees it. The screen is
            // cleared and, because the tab is in front, a reopen is queued. The session-call count
            // is taken afterwards as the baseline.
            app.SeenSignedOut();
            int calls = engine.SessionCalls();
            check(opened && wroteA && m.Sid == null
                  && m.Phase == OnbPhase.Connecting && app.ReopenPending,
                "gate: signed out with the writing screen in front, the screen is empty and waits");

            // Opening the tab while nobody is signed in asks for nothing.
            app.Tab = AppModel.AppTab.Rewrite;
            // Switching to the writing tab while signed out must make no call. Any call would be
            // answered with A's record, because the stub's `Open` ignores ownership when no
            // account is set.
            app.Tab = AppModel.AppTab.Onboarding;
            await Task.Delay(300);
            check(m.Sid == null && m.Phase == OnbPhase.Connecting
                  && engine.SessionCalls() == calls && !engine.Served(null, sidA),
                "gate: the writing tab opened while nobody is signed in asks the engine for no session, and shows none of A's "
                + $"(calls={engine.SessionCalls() - calls}, A's record served to nobody={engine.Served(null, sidA)})");

            // A signs in: opened with that account's own session, and nothing made.
            engine.Account = "A";
            app.IngestStatusForSelftest(readyCloud);
            app.SeenSignedInForSelftest();
            app.ReopenWritingScreen();
            // After the sign-in, the reopen must resume A's session with its single 160-character
            // piece. The store must list only A's sid, which shows that no session was made while
            // nobody was signed in.
            bool backAgain = await Until(() => m.Sid == sidA && m.Phase == OnbPhase.Write);
            var remembered = new OnbStore(storePath).SidsFor("ja");
            check(backAgain && m.Pieces == 1 && m.Chars == 160
                  && remembered.SequenceEqual(new[] { sidA }),
                "gate: after the sign-in the screen opens A's own session, and no empty one was made for nobody "
                + $"(remembered={remembered.Count})");

            // A signs out and another account signs in: that account's own.
            app.Tab = AppModel.AppTab.Rewrite;
            engine.Account = null;
            app.SeenSignedOut();
            app.IngestStatusForSelftest(signedOut);
            app.Tab = AppModel.AppTab.Onboarding;
            engine.Account = "B";
            app.IngestStatusForSelftest(readyCloud);
            app.SeenSignedInForSelftest();
            // After A leaves and B arrives, the reopen must give B a fresh session, owned by B at
            // the stub.
            app.ReopenWritingScreen();
            bool freshB = await Until(() => m.Sid != null && m.Phase == OnbPhase.Intro);
            check(freshB && m.Sid != sidA && m.Pieces == 0 && m.Use == ""
                  && engine.Records[m.Sid].Owner == "B",
                "gate: the next account that signs in gets a screen of its own");

            // The app is reset to no status and no backend, so nothing from this table carries
            // over.
            ToRewriteTab();
            app.IngestStatusForSelftest(null);
            app.UseBackendForSelftest(null);
        }
        finally { try { File.Delete(storePath); } catch { } }
    }

    /// <summary>
    /// While the stub answers account calls with 503 `onb_account_loading`, the model must keep
    /// retrying without making or dropping a session. It must resume the right one once the account
    /// is known, and after `AccountLoadingTries` tries it must give up on `Unreachable`.
    /// </summary>
    private static async Task LoadingTable(Action<bool, string> check)
    {
        using var engine = new StubEngine();
        var backend = new Backend(engine.BaseUrl);
        string storePath = Path.Combine(Path.GetTempPath(), $"zalvaren-onb-loading-{Guid.NewGuid():N}.json");
        string otherPath = Path.Combine(Path.GetTempPath(), $"zalvaren-onb-loading2-{Guid.NewGuid():N}.json");
        var copy = Strings.FromRaw(new Dictionary<string, string>(), "test", "ja", Array.Empty<string>());
        var training = new TrainingMonitor(() => backend, run => run(), () => Task.CompletedTask);
        OnboardingModel Make(string path) => new OnboardingModel(() => backend, () => copy, training, new OnbStore(path));

        // The static try count is saved here because the last case lowers it; the `finally` puts
        // it back.
        int tries = OnboardingModel.AccountLoadingTries;
        try
        {
            var m = Make(storePath);
            engine.Account = "A";
            m.Open();
            await Until(() => m.Sid != null && m.Phase == OnbPhase.Intro);
            string sidA = m.Sid ?? "";
            await m.Pick("mail");
            await m.ChooseRoute("write");
            m.Text = new string('あ', 160);
            await m.Submit();
            bool wrote = m.Pieces == 1 && engine.Records.Count == 1;
            m.LeftTab();

            // The engine does not know whose the session is yet.
            int opened0 = engine.Count("GET /api/onb/session", 200);
            int made0 = engine.Count("POST /api/onb/start", 200);
            engine.Loading = true;
            var cold = Make(storePath);
            cold.Open();
            // Waits up to 8 s for at least two 503 answers to the session lookup, which shows the
            // model asking again rather than stopping.
            await Until(() => engine.Count("GET /api/onb/session", 503) >= 2, 8000);
            int asked = engine.Count("GET /api/onb/session", 503);
            check(wrote && cold.Sid == null && cold.Phase == OnbPhase.Connecting && asked >= 2,
                $"loading: the screen waits on connecting and asks again (asked {asked} times, phase={cold.Phase}, sid={cold.Sid ?? "-"})");
            check(engine.Count("GET /api/onb/session", 200) == opened0
                  && engine.Count("POST /api/onb/start", 200) == made0 && engine.Records.Count == 1,
                "loading: nothing was opened and no session was made meanwhile");
            check(new OnbStore(storePath).SidsFor("ja").SequenceEqual(new[] { sidA }),
                "loading: the account's remembered session is neither dropped nor passed over");
            // Once loading ends, the next retry must resume A's session. The stub still holds
            // exactly one record, so nothing extra was made.
            engine.Loading = false;
            bool continued = await Until(() => cold.Sid == sidA && cold.Phase == OnbPhase.Write, 6000);
            check(continued && cold.Pieces == 1 && cold.Use == "mail" && engine.Records.Count == 1,
                "loading: once the engine knows the account the screen continues that account's own session, and no other was made");
            cold.LeftTab();

            // Refused once, then known.
            engine.Account = "A";
            int recordsQuick = engine.Records.Count;
            int madeQuick = engine.Count("POST /api/onb/start", 200);
            int refusedQuick = engine.Count("GET /api/onb/session", 503);
            // One one-off 503 for any account call (`LoadingCall` null). `Loading` stays false, so
            // the stub spends it on the very next such call, expected to be the session lookup.
            engine.LoadingAnswers = 1;
            engine.LoadingCall = null;
            var quick = Make(storePath);
            quick.Open();
            bool quickBack = await Until(() => quick.Sid == sidA && quick.Phase == OnbPhase.Write, 6000);
            check(quickBack && quick.Pieces == 1
                  && engine.Count("GET /api/onb/session", 503) == refusedQuick + 1
                  && engine.Records.Count == recordsQuick
                  && engine.Count("POST /api/onb/start", 200) == madeQuick,
                "loading: refused once and then known, the screen continues the account's own session and makes none beside it");
            quick.LeftTab();

            // A session whose training is over, its status refused once.
            string doneSid = "onb-20261005-3200";
            // A finished session owned by A, remembered alone in its own store. Only the
            // training-status call gets a single 503, and the model must ask again rather than
            // take the refusal for a running training. It then sees "done", starts a new session
            // and drops the finished one from the list.
            engine.Records[doneSid] = new Rec {
                Sid = doneSid, Owner = "A", Pieces = 5, Chars = 4000, Train = "done"
            };
            string donePath = Path.Combine(Path.GetTempPath(), $"zalvaren-onb-loading3-{Guid.NewGuid():N}.json");
            try
            {
                new OnbStore(donePath).SetLastSid(doneSid, "ja");
                int madeDone = engine.Count("POST /api/onb/start", 200);
                int refusedDone = engine.Count("GET /api/train/status", 503);
                engine.LoadingCall = "GET /api/train/status";
                engine.LoadingAnswers = 1;
                var over = Make(donePath);
                over.Open();
                bool startedOver = await Until(() => over.Sid != null && over.Phase == OnbPhase.Intro, 6000);
                check(startedOver && over.Sid != doneSid
                      && engine.Count("GET /api/train/status", 503) == refusedDone + 1
                      && engine.Count("POST /api/onb/start", 200) == madeDone + 1
                      && !new OnbStore(donePath).SidsFor("ja").Contains(doneSid),
                    "loading: a training status that is refused is asked again — a session whose training is over is not taken for one going on");
                over.LeftTab();
            }
            finally { try { File.Delete(donePath); } catch { } }

            // A first session is not made while the account is not known.
            engine.LoadingCall = null;
            // B has no remembered session and the stub is loading. After 6.5 s the model must
            // still be on `Connecting`, with no session made and no refusal shown.
            engine.Account = "B";
            engine.Loading = true;
            int before = engine.Records.Count;
            int madeBefore = engine.Count("POST /api/onb/start", 200);
            var fresh = Make(otherPath);
            fresh.Open();
            await Task.Delay(6500);
            check(fresh.Sid == null && fresh.Phase == OnbPhase.Connecting && engine.Records.Count == before
                  && engine.Count("POST /api/onb/start", 200) == madeBefore && fresh.RefusalKey == null,
                "loading: a first session is not made while the account is not known (for longer than the failed attempts allow), and nothing is shown as a refusal");
            // When loading ends, the first start attempt gets a 500. The model is expected to
            // recover within 9 s and create B's session.
            engine.FailCall = "POST /api/onb/start";
            engine.FailNext = 1;
            engine.Loading = false;
            bool made = await Until(() => fresh.Sid != null && fresh.Phase == OnbPhase.Intro, 9000);
            check(made && engine.Records.Count == before + 1 && engine.Records[fresh.Sid].Owner == "B",
                "loading: then the account makes its own session, after a long wait and one failure that was not the wait's");
            fresh.LeftTab();

            // The training status while loading.
            engine.Loading = true;
            // `Backend.TrainStatus` is called directly. The stub's 503 must surface as an
            // `ApiException` with `AccountLoading` set and code 503, not as a "none" status.
            ApiException thrown = null;
            try { await backend.TrainStatus(sidA); }
            catch (ApiException ex) { thrown = ex; }
            check(thrown != null && thrown.AccountLoading && thrown.Code == 503,
                "loading: the training status of a session is 'not known yet', not 'none'");
            engine.Loading = false;
            // For a sid it does not hold, the stub's training status returns state "none".
            var none = await backend.TrainStatus("onb-no-such-session");
            check(none.State == "none", "loading: a session the engine does not have is still 'none' (404), as before");

            // A piece sent while loading.
            engine.Account = "A";
            var open = Make(storePath);
            open.Open();
            await Until(() => open.Sid == sidA && open.Phase == OnbPhase.Write);
            int piecesBefore = engine.Records[sidA].Pieces;
            open.Text = new string('い', 600);
            engine.Loading = true;
            // The piece is refused with the loading 503 before the stub's piece branch runs, so
            // the record's count stays put. The screen must show the generic refusal key rather
            // than the engine's error string.
            await open.Submit();
            check(open.RefusalKey == "status_error_generic" && engine.Records[sidA].Pieces == piecesBefore,
                "loading: a piece sent during it shows the generic refusal, not the engine's key, and is not kept (" + (open.RefusalKey ?? "-") + ")");
            engine.Loading = false;
            open.LeftTab();

            // After the tries: the engine cannot be reached.
            OnboardingModel.AccountLoadingTries = 2;
            engine.Loading = true;
            int records = engine.Records.Count;
            var giving = Make(storePath);
            giving.Open();
            bool unreachable = await Until(() => giving.Phase == OnbPhase.Unreachable, 8000);
            check(unreachable && giving.Sid == null && engine.Records.Count == records,
                "loading: after the tries it shows that the engine cannot be reached, and made no session");
        }
        finally
        {
            // Puts the static try count back, so later tables and runs see the usual value.
            OnboardingModel.AccountLoadingTries = tries;
            try { File.Delete(storePath); } catch { }
            try { File.Delete(otherPath); } catch { }
        }
    }

    /// <summary>
    /// Tests `TrainingMonitor.RestoreIfNeeded`, which walks the session ids the store remembers and
    /// asks the training status of each. Only a running training owned by the current account is
    /// watched. Judging by the checks, its return value means the look settled: true even when
    /// nothing is found, false while the engine is still loading the account.
    /// </summary>
    private static async Task RestoreTable(Action<bool, string> check)
    {
        using var engine = new StubEngine();
        var backend = new Backend(engine.BaseUrl);
        string path = Path.Combine(Path.GetTempPath(), $"zalvaren-onb-restore-{Guid.NewGuid():N}.json");
        var copy = Strings.FromRaw(new Dictionary<string, string>(), "test", "ja", Array.Empty<string>());
        var training = new TrainingMonitor(() => backend, run => run(), () => Task.CompletedTask);
        try
        {
            // Two records: 3001 is A's and running, 3002 is B's and not trained. After the two
            // `SetLastSid` calls below the store lists 3002 first.
            engine.Records["onb-20261005-3001"] = new Rec {
                Sid = "onb-20261005-3001", Owner = "A", Pieces = 3, Chars = 600, Train = "running"
            };
            engine.Records["onb-20261005-3002"] = new Rec {
                Sid = "onb-20261005-3002", Owner = "B", Pieces = 3, Chars = 600, Train = "none"
            };

            var set = new OnbStore(path);
            set.SetLastSid("onb-20261005-3001", "ja");
            set.SetLastSid("onb-20261005-3002", "ja");
            // The model is built only for its side effect of giving the monitor a `Remembered`
            // delegate that reads this store; the instance itself is not kept.
            new OnboardingModel(() => backend, () => copy, training, set);
            check(training.Remembered?.Invoke().SequenceEqual(new[] { "onb-20261005-3002", "onb-20261005-3001" }) == true,
                "restore: the monitor asks about the sessions the onboarding store remembers, the latest first");

            // An account with no training running.
            engine.Account = "C";
            // C owns neither record, so the stub reports "none" for both. The look still settles,
            // returning true, with nothing watched.
            bool skipped = await training.RestoreIfNeeded();
            check(skipped && training.Sid == null && !training.IsOnItsWay,
                "restore: an account that has no training running finds none, whoever's are remembered");

            // A's own training has finished.
            engine.Account = "A";
            engine.Records["onb-20261005-3001"].Train = "done";
            // A's training marked done must not be picked up again.
            await training.RestoreIfNeeded();
            check(training.Sid == null && !training.IsOnItsWay && training.Status == null,
                "restore: a training that has finished is not watched again (its style is in the list by then)");

            // A's own running one is found behind another account's session.
            engine.Records["onb-20261005-3001"].Train = "running";
            // A asks 3002 first (B's, so "none") and then 3001, which is running and is watched.
            bool found = await training.RestoreIfNeeded();
            check(found && training.Sid == "onb-20261005-3001" && training.IsOnItsWay && training.IsRunning,
                "restore: the account's own running training is found though another account's session is the last remembered");

            // A watch that is already on is not moved.
            training.ForgetAll();
            training.Watch("onb-20261005-3002");
            await Until(() => training.Status != null);
            // With 3002 already being watched and its first status read, a restore must not switch
            // the watch to A's running 3001.
            await training.RestoreIfNeeded();
            check(training.Sid == "onb-20261005-3002",
                "restore: a watch that is already on is not moved");

            // A look on its way at the sign-out puts nothing on the watch.
            training.ForgetAll();
            // 3002 is the first sid asked, so the hold parks the restore's very first lookup. The
            // monitor is cleared while it is parked, and the result released later must not set a
            // watch.
            var held = engine.HoldNext("GET", "/api/train/status?sid=onb-20261005-3002");
            var restoring = training.RestoreIfNeeded();
            bool statusArrived = await Arrived(held);
            training.ForgetAll();
            held.Release();
            bool standing = await restoring;
            check(statusArrived && standing && training.Sid == null && !training.IsOnItsWay
                  && training.Status == null,
                "restore: a look for the running training that was on its way at the sign-out puts nothing on the watch");
            engine.Loading = true;
            // While loading, the restore returns false and watches nothing. The next call asks
            // again and finds A's 3001.
            bool tried = await training.RestoreIfNeeded();
            check(!tried && training.Sid == null && !training.IsOnItsWay,
                "restore: while the engine does not know the account yet nothing is watched, and it is to be asked again");
            engine.Loading = false;
            bool foundNow = await training.RestoreIfNeeded();
            check(foundNow && training.Sid == "onb-20261005-3001" && training.IsRunning,
                "restore: asked again, it finds the account's own running training");
        }
        finally
        {
            // Leaves the monitor idle before the stub is disposed by the `using`.
            training.ForgetAll();
            try { File.Delete(path); } catch { }
        }
    }

    /// <summary>
    /// Drives `AppModel.RestoreWatchIfPending`. The flag is set by the sign-out poll, and the look
    /// is made only on a ready, signed-in status that the stub can answer. Once settled, the flag
    /// clears, and the app shows a training as running without opening the onboarding tab.
    /// </summary>
    private static async Task RestorePendingTable(Action<bool, string> check)
    {
        var loading = Snap("loading", ", \"engine\": \"cloud\", \"account\": {\"signed_in\": true}");
        var readyCloud = Snap("ready", ", \"engine\": \"cloud\", \"account\": {\"signed_in\": true}");
        var signedOut = Snap("error", ", \"engine\": \"cloud\", \"account\": {\"signed_in\": false}", "status_error_signin");

        using var engine = new StubEngine();
        string storePath = Path.Combine(Path.GetTempPath(), $"zalvaren-onb-pending-{Guid.NewGuid():N}.json");
        // Declared outside the `try` so the `finally` can clean up even if construction fails;
        // hence the `?.`.
        AppModel app = null;
        try
        {
            engine.Records["onb-20261005-3101"] = new Rec {
                Sid = "onb-20261005-3101", Owner = "A", Pieces = 5, Chars = 4000, Train = "running"
            };
            // A's running session is the only one the store remembers.
            new OnbStore(storePath).SetLastSid("onb-20261005-3101", "ja");

            app = new AppModel(storePath);
            app.UseBackendForSelftest(new Backend(engine.BaseUrl));

            app.SeenSignedInForSelftest();
            app.IngestStatusForSelftest(signedOut);
            app.SeenSignedOut();
            check(app.RestoreWatchPending,
                "restore poll: the poll that sees the sign-out leaves a running training to be looked for");

            // Nobody signed in, or the account's load not settled: nothing is asked.
            int asked = engine.Count("GET /api/train/status");
            // Signed-out and loading snapshots must both leave the flag set without a single
            // training-status request.
            await app.RestoreWatchIfPending(signedOut);
            await app.RestoreWatchIfPending(loading);
            check(app.RestoreWatchPending && engine.Count("GET /api/train/status") == asked
                  && app.Training.Sid == null,
                "restore poll: while nobody is signed in or the account's load has not settled nothing is asked, and it stays to be looked for");

            // The engine does not know the account yet.
            engine.Account = "A";
            engine.Loading = true;
            app.IngestStatusForSelftest(readyCloud);
            // The snapshot says ready, but the stub answers 503. The flag must remain, and the
            // check requires at least one 503 to show the look was attempted.
            await app.RestoreWatchIfPending(readyCloud);
            check(app.RestoreWatchPending && app.Training.Sid == null
                  && !(engine.Count("GET /api/train/status", 503) < 1),
                "restore poll: an engine that does not know the account yet leaves it to be looked for at the next poll");

            engine.Loading = false;
            await app.RestoreWatchIfPending(readyCloud);
            // Loading over: A's running training is watched, the status row says running, and the
            // tab stays `Rewrite` with no onboarding session opened.
            check(!app.RestoreWatchPending
                  && app.Training.Sid == "onb-20261005-3101" && app.Training.IsRunning
                  && app.TrainingRunning && app.Tab == AppModel.AppTab.Rewrite && app.Onboarding.Sid == null,
                "restore poll: once the account is known its running training is watched and the status row says so, with the onboarding tab left shut");

            // Once is enough.
            app.Training.ForgetAll();
            // The flag is now clear, so a second poll makes no look, even though the watch was
            // just cleared.
            await app.RestoreWatchIfPending(readyCloud);
            check(app.Training.Sid == null,
                "restore poll: it is looked for once per sign-in, not at every poll");

            // The next account is looked for too.
            app.SeenSignedInForSelftest();
            app.IngestStatusForSelftest(signedOut);
            engine.Account = null;
            app.SeenSignedOut();
            engine.Account = "B";
            app.IngestStatusForSelftest(readyCloud);
            // B owns none of the remembered sessions; the look settles, the flag clears and
            // nothing is watched.
            await app.RestoreWatchIfPending(readyCloud);
            check(!app.RestoreWatchPending && app.Training.Sid == null && !app.TrainingRunning,
                "restore poll: the next account is looked for too, and finds none of the last account's");
        }
        finally
        {
            // Stops any watch and detaches the backend before the stub goes.
            app?.Training.ForgetAll();
            app?.UseBackendForSelftest(null);
            try { File.Delete(storePath); } catch { }
        }
    }

    /// <summary>
    /// Reopening a session whose training failed. The stub's failed status carries
    /// `upload_too_little` or `train_failed`, depending on `Retry`. The model must offer adding
    /// writing or retrying accordingly, and must hold the start until more has been counted than
    /// the failed run had.
    /// </summary>
    private static async Task RelaunchRetryTable(Action<bool, string> check)
    {
        using var engine = new StubEngine();
        var backend = new Backend(engine.BaseUrl);
        string storePath = Path.Combine(Path.GetTempPath(), $"zalvaren-onb-relaunch-{Guid.NewGuid():N}.json");
        var copy = Strings.FromRaw(new Dictionary<string, string>(), "test", "ja", Array.Empty<string>());
        var training = new TrainingMonitor(() => backend, run => run(), () => Task.CompletedTask);
        OnboardingModel Make() => new OnboardingModel(() => backend, () => copy, training, new OnbStore(storePath));
        try
        {
            engine.Account = "R";
            var m = Make();
            m.Open();
            await Until(() => m.Sid != null && m.Phase == OnbPhase.Intro);
            string sid = m.Sid ?? "";
            await m.Pick("mail");
            await m.ChooseRoute("upload");
            // The record is edited directly into the failed-run shape: one file, 8000 counted,
            // failed with no retry, and `FiredCounted` 8000. `FiredCounted` reaches the client as
            // `fired_counted`.
            var rec = engine.Records[sid];
            rec.Files.Add("mail-of-R.txt");
            rec.Pieces = 5;
            rec.Chars = 8000;
            rec.Train = "failed";
            rec.Retry = false;
            rec.FiredCounted = 8000;
            m.LeftTab();
            training.ForgetAll();

            // A failed upload that came out too little.
            var plain = Make();
            plain.Open();
            // A new model on the same store reopens on `Done`, with adding writing available and
            // neither retry nor start-over.
            bool reopened = await Until(() => plain.Sid == sid && plain.Phase == OnbPhase.Done && plain.CanAddWriting);
            check(reopened && !plain.CanRetryTraining && !plain.CanStartOver,
                "relaunch: a failed upload that came out too little reopens on its failed screen with 「文章を足す」, no 「やり直す」 "
                + $"(sid={plain.Sid ?? "-"} phase={plain.Phase} watching={training.Sid ?? "-"})");
            plain.AddWritingAfterFailure();
            check(plain.Phase == OnbPhase.Upload && plain.Sid == sid,
                $"relaunch: 「文章を足す」 leads to the same session's handing-over screen (phase={plain.Phase})");
            // Counted 8000 equals the 8000 of the failed run, so the start must wait.
            check(!plain.CanStartUpload && plain.NeedsMoreThanLastRun,
                "relaunch: with nothing added since the failed run, 「この内容で始める」 waits "
                + $"(counted={plain.Upload.Counted} fired={plain.Upload.FiredCounted?.ToString() ?? "-"})");
            plain.PasteText = "more";
            // The stub's import adds another 8000-counted file, giving `counted_chars` of 2 × 8000
            // = 16000, which is above the failed run's 8000.
            await plain.AddPaste();
            bool more = await Until(() => plain.Upload.Counted > 8000 && !plain.Importing);
            check(more && !plain.NeedsMoreThanLastRun && plain.CanStartUpload,
                $"relaunch: more writing than the failed run had lets 「この内容で始める」 be pressed (counted={plain.Upload.Counted})");
            // Undoes the stub import's file, 5 pieces and 8000 characters, leaving the record as
            // it was set up above.
            rec.Files.RemoveAt(rec.Files.Count - 1);
            rec.Pieces -= 5;
            rec.Chars -= 8000;
            plain.LeftTab();
            training.ForgetAll();

            // The texts handed over before, used or not by the failed run.
            rec.StoredTexts = true;
            // `StoredTexts` offers the earlier texts. `UsedStored` says the failed run used them.
            // Choosing them now adds nothing new if the run used them, so the start waits; if it
            // did not, it may go.
            foreach (bool used in new[] { false, true })
            {
                rec.UsedStored = used;
                var st = Make();
                st.Open();
                // Waiting for the monitor's status to reflect `UsedStored` ensures the failed
                // status has been read before the checks.
                bool shown = await Until(() => st.Sid == sid && st.Phase == OnbPhase.Done && st.CanAddWriting
                                               && training.Status?.UsedStored == used);
                st.AddWritingAfterFailure();
                st.UseStored = true;
                check(shown && st.OffersUseStored
                      && (used ? st.NeedsMoreThanLastRun && !st.CanStartUpload
                               : !st.NeedsMoreThanLastRun && st.CanStartUpload),
                    $"relaunch: 前に渡した文章も合わせて学ぶ {(used ? "chosen again after a run that used it keeps the start waiting" : "chosen anew lets the start go")} "
                    + $"(offered={st.OffersUseStored} waits={st.NeedsMoreThanLastRun} canStart={st.CanStartUpload})");
                st.UseStored = false;
                st.LeftTab();
                training.ForgetAll();
            }
            rec.StoredTexts = false;
            rec.UsedStored = false;

            // A failed training the server marks retry.
            rec.Retry = true;
            // With `Retry` set, the stub reports `train_failed` with retry true. The reopened
            // screen must offer retry and the monitor must watch the session.
            var cold = Make();
            cold.Open();
            bool failedShown = await Until(() => cold.Sid == sid && cold.Phase == OnbPhase.Done && cold.CanRetryTraining);
            check(failedShown && training.Sid == sid,
                "relaunch: a failed upload the server marks retry reopens on the failed screen, watched, with 「やり直す」 "
                + $"(sid={cold.Sid ?? "-"} phase={cold.Phase} canRetry={cold.CanRetryTraining} watching={training.Sid ?? "-"})");

            // A consent refusal on retry must leave the record untouched (no retry counted, still
            // failed) and show only the card.
            engine.NoConsent.Add("R");
            await cold.RetryTraining();
            bool refused = cold.ConsentRefused && rec.Retries == 0 && rec.Train == "failed"
                           && cold.RefusalKey == null && !cold.Sending && cold.CanRetryTraining;
            engine.NoConsent.Clear();
            check(refused,
                "relaunch: 「やり直す」 refused for the consent puts up the consent card and starts nothing "
                + $"(card={cold.ConsentRefused} retries={rec.Retries} state={rec.Train} refusal={cold.RefusalKey ?? "-"})");

            int starts = engine.Count("POST /api/onb/start");
            // The retry posts `/api/train` with `retry` true, so the stub counts one retry and
            // marks the session running. No new session may be started.
            await cold.RetryTraining();
            bool running = await Until(() => training.Sid == sid && training.IsRunning);
            check(running && !cold.ConsentRefused && rec.Retries == 1 && rec.Train == "running"
                  && cold.Sid == sid && cold.RefusalKey == null
                  && engine.Count("POST /api/onb/start") == starts,
                $"relaunch: 「やり直す」 starts the same session again (card={cold.ConsentRefused} retries={rec.Retries} "
                + $"state={rec.Train} sid={cold.Sid ?? "-"} refusal={cold.RefusalKey ?? "-"})");
            cold.LeftTab();
            training.ForgetAll();
        }
        finally { try { File.Delete(storePath); } catch { } }
    }

    /// <summary>
    /// The history is read once per sign-in, and only once the account's load has settled. It is
    /// cleared at sign-out, and an answer parked at sign-out is dropped. The stub signals loading
    /// with `account_loading` on a 200; the app answers that by re-reading, tracked in
    /// `HistoryLoadingRetries`, and a sign-out cancels the re-read. A local engine reads at once.
    /// </summary>
    private static async Task HistoryTable(Action<bool, string> check)
    {
        var loading = Snap("loading", ", \"engine\": \"cloud\", \"account\": {\"signed_in\": true}");
        var readyCloud = Snap("ready", ", \"engine\": \"cloud\", \"account\": {\"signed_in\": true}");
        var signedOut = Snap("error", ", \"engine\": \"cloud\", \"account\": {\"signed_in\": false}", "status_error_signin");
        var local = Snap("ready", ", \"engine\": \"local\" ");

        using var engine = new StubEngine();
        string storePath = Path.Combine(Path.GetTempPath(), $"zalvaren-onb-history-{Guid.NewGuid():N}.json");
        try
        {
            var app = new AppModel(storePath);
            // Job ids in display order. The stub returns them in the order stored, so A shows as
            // "a2,a1".
            string Ids() => string.Join(",", app.History.Select(r => r.Item.JobId));
            app.UseBackendForSelftest(new Backend(engine.BaseUrl));
            engine.Histories["A"] = new List<string> { "a2", "a1" };
            engine.Histories["B"] = new List<string> { "b1" };

            // A is signed in but the account's load has not settled.
            engine.Account = "A";
            app.SeenSignedInForSelftest();
            // A loading snapshot: no request at all, and the read is not marked done.
            await app.ReadHistoryOnceAccountIsKnown(loading);
            check(engine.Count("GET /api/history") == 0 && !app.HistoryReadForAccount
                  && Ids() == "",
                "history: while the account's load has not settled the history is not read");

            await app.ReadHistoryOnceAccountIsKnown(readyCloud);
            check(Ids() == "a2,a1" && app.HistoryReadForAccount,
                $"history: once the account is known its history is read ({Ids()})");

            // A second ready snapshot in the same sign-in must not read again; the stub sees one
            // request in total.
            await app.ReadHistoryOnceAccountIsKnown(readyCloud);
            check(engine.Count("GET /api/history") == 1,
                "history: it is read once per sign-in, not at every poll");

            // A signs out: the history on screen is put away with it.
            engine.Account = null;
            app.IngestStatusForSelftest(signedOut);
            // Signing out clears the listed history and the per-sign-in read flag, while the stub
            // still keeps A's.
            app.SeenSignedOut();
            check(Ids() == "" && app.HistoryIsEmpty && !app.HistoryReadForAccount,
                "history: at the sign-out the history on screen is put away");
            check(engine.Histories["A"].SequenceEqual(new[] { "a2", "a1" }),
                "history: the account's own history stays with it");

            // With no account the stub returns an empty list.
            await app.RefreshHistory();
            check(Ids() == "", "history: nobody signed in has none");

            // B signs in: B's own.
            engine.Account = "B";
            app.IngestStatusForSelftest(readyCloud);
            app.SeenSignedInForSelftest();
            await app.ReadHistoryOnceAccountIsKnown(readyCloud);
            check(Ids() == "b1", $"history: the next account's history is its own ({Ids()})");

            // A signs in again.
            engine.Account = null;
            app.SeenSignedOut();
            engine.Account = "A";
            app.SeenSignedInForSelftest();
            await app.ReadHistoryOnceAccountIsKnown(readyCloud);
            check(Ids() == "a2,a1", $"history: the account that signs in again finds its own history ({Ids()})");

            // An answer on its way at the sign-out.
            var held = engine.HoldNext("GET", "/api/history");
            // The stub builds A's list before parking. The sign-out comes while it is parked, and
            // the released list must not be shown.
            var read = app.RefreshHistory();
            var arrived = await Arrived(held);
            engine.Account = null;
            app.SeenSignedOut();
            held.Release();
            await read;
            check(arrived && Ids() == "",
                $"history: an answer that was on its way at the sign-out is not shown to the next account ({Ids()})");

            // While the engine does not know whose history it holds.
            engine.Account = "A";
            engine.Loading = true;
            app.SeenSignedInForSelftest();
            // The stub answers 200 with `account_loading`. Nothing is shown, one re-read is
            // scheduled, and once loading ends the re-read brings A's list and resets the counter
            // to 0.
            await app.ReadHistoryOnceAccountIsKnown(readyCloud);
            check(Ids() == "" && app.HistoryLoadingRetries == 1,
                "history: while the engine does not know whose it is nothing is shown, and the read is made again");
            engine.Loading = false;
            bool shown = await Until(() => Ids() == "a2,a1");
            check(shown && app.HistoryLoadingRetries == 0,
                $"history: once the engine knows, the account's own history comes ({Ids()})");

            // A sign-out before it does ends the wait.
            engine.Loading = true;
            // A re-read is scheduled again; the sign-out must cancel it. The 1.4 s pause lets any
            // leftover re-read fire, and the request count must stay unchanged.
            await app.RefreshHistory();
            bool waiting = app.HistoryLoadingRetries == 1;
            engine.Account = null;
            app.SeenSignedOut();
            engine.Loading = false;
            int reads = engine.Count("GET /api/history");
            await Task.Delay(1400);
            check(waiting && app.HistoryLoadingRetries == 0
                  && engine.Count("GET /api/history") == reads && Ids() == "",
                "history: the sign-out ends the wait, and nothing is read for the account that left");

            // A local engine has no account to wait for.
            app.IngestStatusForSelftest(null);
            app.UseBackendForSelftest(null);
            // A fresh app, given a local-engine snapshot, reads L's history immediately with no
            // sign-in state.
            var localApp = new AppModel(storePath);
            engine.Account = "L";
            engine.Histories["L"] = new List<string> { "l1" };
            localApp.UseBackendForSelftest(new Backend(engine.BaseUrl));
            await localApp.ReadHistoryOnceAccountIsKnown(local);
            check(localApp.History.Select(r => r.Item.JobId).SequenceEqual(new[] { "l1" }),
                "history: the local engine's history is read, with no account to wait for");
        }
        finally { try { File.Delete(storePath); } catch { } }
    }

    /// <summary>
    /// Pure checks on status parsing and key choice. `ConfirmBodyKey` gives the tester body only
    /// for exactly "tester": case, trailing space, empty and null all fall back. `provider` must be
    /// a non-empty string, and `can_resume` counts only when it is JSON true.
    /// </summary>
    private static void ConfirmKeyTable(Action<bool, string> check)
    {
        // Wraps `account` in a minimal cloud snapshot. `?.CanResume == true` also treats a null
        // snapshot as false.
        static bool CanResume(string account) => StatusSnapshot.From(JsonNode.Parse(
            $"{{\"model_ok\": true, \"engine\": \"cloud\", \"account\": {account}}}"))?.CanResume == true;

        var cases = new (string provider, string body)[] {
            ("tester", "trial_choose_confirm_body_tester"),
            (null, "trial_choose_confirm_body"),
            ("komoju", "trial_choose_confirm_body"),
            ("stripe", "trial_choose_confirm_body"),
            ("", "trial_choose_confirm_body"),
            ("Tester", "trial_choose_confirm_body"),
            ("tester ", "trial_choose_confirm_body")
        };
        // Each tuple is a provider value and the body key it must yield.
        foreach (var (provider, body) in cases)
            check(ChooseConfirm.ConfirmBodyKey(provider) == body,
                "confirm body: provider " + (provider == null ? "null" : $"\"{provider}\"") + $" is {body}");

        // A missing, null, empty, numeric or absent provider, and an account that is JSON null,
        // must all read as null.
        check(AccountProvider("{\"signed_in\": true, \"provider\": \"tester\"}") == "tester"
              && AccountProvider("{\"signed_in\": true, \"provider\": \"komoju\"}") == "komoju"
              && AccountProvider("{\"signed_in\": true, \"provider\": null}") == null
              && AccountProvider("{\"signed_in\": true, \"provider\": \"\"}") == null
              && AccountProvider("{\"signed_in\": true, \"provider\": 5}") == null
              && AccountProvider("{\"signed_in\": true}") == null
              && AccountProvider("null") == null,
            "confirm body: status.account.provider is read as a non-empty string; absent, null, empty or odd reads as not known");

        // Only the boolean true passes; a string "yes", the number 1, null and absence all read as
        // false.
        check(CanResume("{\"signed_in\": true, \"can_resume\": true}")
              && !CanResume("{\"signed_in\": true, \"can_resume\": false}")
              && !CanResume("{\"signed_in\": true, \"can_resume\": null}")
              && !CanResume("{\"signed_in\": true, \"can_resume\": \"yes\"}")
              && !CanResume("{\"signed_in\": true, \"can_resume\": 1}")
              && !CanResume("{\"signed_in\": true}")
              && !CanResume("null"),
            "account.can_resume is true only when it is a real true");
    }

    /// <summary>Reads status.account.provider through StatusSnapshot.</summary>
    internal static string AccountProvider(string account) =>
        StatusSnapshot.From(JsonNode.Parse(
            $"{{\"model_ok\": true, \"engine\": \"cloud\", \"account\": {account}}}"))?.Provider;

    /// <summary>
    /// The key-point field values belong to the account. They are read only once the account is
    /// known, saved with the owner they were read for, and dropped at sign-out. A save whose owner
    /// no longer matches gets a 409. Clearing the history removes only this account's values, and
    /// text typed before the read survives the merge.
    /// </summary>
    private static async Task KpValuesTable(Action<bool, string> check)
    {
        var ready = Snap("ready", ", \"engine\": \"cloud\", \"account\": {\"signed_in\": true}");
        var signedOut = Snap("error", ", \"engine\": \"cloud\", \"account\": {\"signed_in\": false}", "status_error_signin");

        using var engine = new StubEngine();
        string storePath = Path.Combine(Path.GetTempPath(), $"zalvaren-onb-kp-{Guid.NewGuid():N}.json");

        // Looks up a stored value under the "work_mail" use for `account`, returning null if the
        // account, the use or the field is missing.
        string EngineValue(string account, string id) =>
            engine.KpStore.TryGetValue(account, out var uses)
            && uses.TryGetValue("work_mail", out var values)
            && values.TryGetValue(id, out var value) ? value : null;

        try
        {
            var app = new AppModel(storePath);
            var backend = new Backend(engine.BaseUrl);
            app.UseBackendForSelftest(backend);
            var kp = app.Kp;
            // A short debounce keeps any automatic save quick; the checks call `SaveNow` directly
            // anyway.
            kp.SaveDebounce = TimeSpan.FromMilliseconds(30);

            app.IngestStatusForSelftest(ready);
            // The stub's schema: use "work_mail" with fields "party" (single line) and "points"
            // (multi-line).
            await kp.RefreshSchema(true);
            check(kp.Schema != null && kp.Schema.Use == "work_mail", "kp values: the fields have a schema (the stand-in's)");

            // --- A signs in: the account's own values -----------------------
            engine.KpStore["A"] = new() {
                ["work_mail"] = new() { ["party"] = "山田さん" }
            };
            engine.Account = "A";
            app.SeenSignedInForSelftest();
            // With A signed in, the stub returns A's values with owner A, so the model marks them
            // loaded.
            await kp.ReadStored();
            check(kp.StoredLoaded && kp.ValueOf("work_mail", "party") == "山田さん",
                $"kp values: the account's kept values are read once it is known ({kp.ValueOf("work_mail", "party")})");

            // What is typed is kept for the account, with no submit.
            await SaveAs("points", "- 見積書を送る");
            check(EngineValue("A", "points") == "- 見積書を送る" && EngineValue("A", "party") == "山田さん",
                "kp values: what is typed is kept for the account");

            // --- A signs out: what is on screen is put away ------------------
            engine.Account = null;
            app.IngestStatusForSelftest(signedOut);
            // Signing out empties the screen's copy and marks nothing loaded; the stub still holds
            // A's values.
            app.SeenSignedOut();
            check(kp.ValuesSnapshot().Count == 0 && !kp.StoredLoaded,
                "kp values: at the sign-out the screen's copy is put away");
            check(EngineValue("A", "party") == "山田さん",
                "kp values: the sign-out keeps the account's values");

            // With no account the stub returns owner null, so nothing is marked loaded.
            await kp.ReadStored();
            check(!kp.StoredLoaded && kp.ValuesSnapshot().Count == 0,
                "kp values: nobody signed in has none, and nothing is loaded");
            int posts = engine.Count("POST /api/kp/values");
            // Nothing is loaded, so a change made now has no owner to save under, and no POST may
            // reach the stub.
            kp.SetValue("party", "誰か");     // a field changed after the sign-out: nowhere to keep it
            await kp.SaveNow();
            check(engine.Count("POST /api/kp/values") == posts,
                "kp values: nothing typed while signed out is saved");

            // --- B signs in: its own, none of A's ----------------------------
            kp.ForgetAccount();
            engine.Account = "B";
            app.IngestStatusForSelftest(ready);
            app.SeenSignedInForSelftest();
            await kp.ReadStored();
            check(kp.StoredLoaded && kp.ValuesSnapshot().Count == 0, "kp values: the next account sees none of the last one's");
            // B's save replaces only B's map; A's value stays as it was.
            await SaveAs("party", "鈴木さん");
            check(EngineValue("B", "party") == "鈴木さん" && EngineValue("A", "party") == "山田さん",
                "kp values: each account's values stay its own");

            // --- back to A ----------------------------------------------------
            engine.Account = null;
            app.SeenSignedOut();
            engine.Account = "A";
            app.SeenSignedInForSelftest();
            await kp.ReadStored();
            check(kp.ValueOf("work_mail", "party") == "山田さん"
                  && kp.ValueOf("work_mail", "points") == "- 見積書を送る",
                $"kp values: the same account signing in again finds its values ({kp.ValueOf("work_mail", "party")})");

            // --- while the engine does not know whose they are ---------------
            engine.Account = null;
            app.SeenSignedOut();
            engine.Account = "A";
            // While loading, the stub returns values flagged `account_loading`. The model must
            // load none, then read A's values once loading ends.
            engine.Loading = true;
            app.SeenSignedInForSelftest();
            await kp.ReadStored();
            check(!kp.StoredLoaded && kp.ValuesSnapshot().Count == 0,
                "kp values: while the engine does not know whose they are none is loaded");
            engine.Loading = false;
            await kp.ReadStored();
            check(kp.StoredLoaded && kp.ValueOf("work_mail", "party") == "山田さん",
                "kp values: once the engine knows, the account's values come");

            // --- a save that does not own them is refused, and harms nobody --
            engine.Account = "B";
            // The stub now believes B is signed in while the model still holds A's values. The
            // post carries owner A, the stub answers 409 `kp_values_owner_changed`, and the model
            // drops its copy. B's stored value must not change.
            kp.SetValue("party", "A の画面に残っていた字");
            int refusedStatus = await kp.SaveNow();
            check(refusedStatus == 409 && !kp.StoredLoaded && kp.ValuesSnapshot().Count == 0
                  && EngineValue("B", "party") == "鈴木さん",
                $"kp values: a save for another account is refused, kept for nobody ({refusedStatus})");
            engine.Account = "A";
            await kp.ReadStored();

            // --- deleting the history deletes the account's values with it ----
            engine.KpStore["B"] = new() {
                ["work_mail"] = new() { ["party"] = "鈴木さん" }
            };
            check(kp.StoredLoaded && kp.ValueOf("work_mail", "party") == "山田さん",
                "kp values: A is read again before the history is deleted");
            bool cleared = true;
            // `POST /api/history/clear` removes both the history and the key-point values of the
            // current account, A. `StoredCleared` runs only when the call succeeded, and empties
            // the screen's copy.
            try { await backend.ClearHistory(); }
            catch { cleared = false; }
            if (cleared) kp.StoredCleared();
            check(cleared && kp.ValuesSnapshot().Count == 0 && !engine.KpStore.ContainsKey("A")
                  && EngineValue("B", "party") == "鈴木さん",
                "kp values: deleting the history deletes this account's values, and only its");

            // Typed after the deletion: kept afresh.
            await SaveAs("party", "また打った");
            // Typing after the clear is saved again under A.
            check(EngineValue("A", "party") == "また打った",
                "kp values: typing after the deletion is kept again");

            // Typed before the values were read for the account.
            kp.ForgetAccount();
            // A's stored values are reset, and the model forgets its account before any read.
            engine.KpStore["A"] = new() {
                ["work_mail"] = new() { ["party"] = "山田さん", ["points"] = "- 古い" }
            };
            int savesBefore = engine.Count("POST /api/kp/values");
            // Typed before any read: `SaveNow` must post nothing. After the read the typed "party"
            // must win, while the empty "points" is filled from the stored value. The next save
            // then stores the typed text.
            kp.SetValue("party", "先に打った");     // typed before the read came back
            await kp.SaveNow();
            check(engine.Count("POST /api/kp/values") == savesBefore,
                "kp values: nothing is saved before the values were read for the account");
            await kp.ReadStored();
            await kp.SaveNow();
            check(kp.ValueOf("work_mail", "party") == "先に打った"
                  && kp.ValueOf("work_mail", "points") == "- 古い"
                  && EngineValue("A", "party") == "先に打った",
                $"kp values: what was typed before the read stays; the empty fields are filled " +
                $"({kp.ValueOf("work_mail", "party")}, {kp.ValueOf("work_mail", "points")})");
            // Ends signed out, so no state carries past the table.
            engine.Account = null;
            app.SeenSignedOut();

            // Sets one field and saves straight away rather than waiting for the debounce.
            async Task SaveAs(string id, string text)
            {
                kp.SetValue(id, text);
                await kp.SaveNow();
            }
        }
        finally { try { File.Delete(storePath); } catch { } }
    }

    // --- the stub engine -------------------------------------------------

    private sealed class Rec
    {
        /// <summary>
        /// One stored session at the stub, mutated by its handlers and, in places, directly by the
        /// tables.
        /// </summary>
        public string Sid = "";
        /// <summary>
        /// Null means unclaimed: the first signed-in account to look the record up through `Open`
        /// becomes its owner.
        /// </summary>
        public string Owner;
        public string Use = "";
        public string Route;
        public string Lang = "ja";
        public int Pieces;
        public int Chars;
        /// <summary>
        /// One of "none", "running", "done" or "failed", returned as `state` by the training
        /// status.
        /// </summary>
        public string Train = "none";
        /// <summary>
        /// Only for a failed training: true gives `train_failed` with retry, false gives
        /// `upload_too_little`. A successful training start clears it.
        /// </summary>
        public bool Retry;
        /// <summary>
        /// Counts every accepted training start; `Retries` counts only those whose body had `retry`
        /// true.
        /// </summary>
        public int Trains;
        public int Retries;
        /// <summary>
        /// Sent as `fired_counted`, the counted amount of the run that failed.
        /// </summary>
        public int? FiredCounted;
        public bool StoredTexts;
        /// <summary>
        /// `StoredTexts` is sent on the session; `UsedStored` adds `use_stored` to a failed status.
        /// </summary>
        public bool UsedStored;
        /// <summary>
        /// One name per import. `SessionOf` reports each file as 10 units and 8000 characters.
        /// </summary>
        public readonly List<string> Files = new List<string>();
    }

    private sealed class Hold
    {
        /// <summary>
        /// Method and target prefix of the single request to park, matched with `StartsWith` on the
        /// full target, query included.
        /// </summary>
        public string Method = "";
        public string Path = "";
        /// <summary>
        /// `Arrived` is signalled once the stub has handled the request and computed its answer.
        /// `Gate` keeps the answer unsent until `Release`. Asynchronous continuations keep the test
        /// and the stub's connection task from running on each other's thread.
        /// </summary>
        public readonly TaskCompletionSource Arrived = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        public readonly TaskCompletionSource Gate = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        public void Release() => Gate.TrySetResult();
    }

    private sealed class StubEngine : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS pick a free loopback port; `BaseUrl` reads it back.
        /// </summary>
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>
        /// `Handle`, the hold swap and the log queries run under this lock.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// Numbers the sessions created by `POST /api/onb/start`, so each sid is unique.
        /// </summary>
        private int _counter;
        /// <summary>
        /// At most one armed hold, taken by the first matching request.
        /// </summary>
        private Hold _hold;

        /// <summary>
        /// The account the stub answers as. With null, `Open` hands out any record without an
        /// ownership check.
        /// </summary>
        public string Account;
        /// <summary>
        /// While true, every account call in `Handle`'s list is answered 503 `onb_account_loading`.
        /// </summary>
        public bool Loading;
        /// <summary>
        /// The number of one-off loading 503s to give, limited to one call when `LoadingCall` is
        /// set. These are spent only while `Loading` is false.
        /// </summary>
        public int LoadingAnswers;
        public string LoadingCall;
        /// <summary>
        /// The number of 500 answers to give to the call named in `FailCall`.
        /// </summary>
        public int FailNext;
        public string FailCall;
        /// <summary>
        /// Sent on every session as `limits.write_route`.
        /// </summary>
        public bool WriteRoute = true;
        /// <summary>
        /// Accounts whose training start gets 403 `policy_consent_required`.
        /// </summary>
        public readonly HashSet<string> NoConsent = new HashSet<string>();
        public readonly Dictionary<string, Rec> Records = new Dictionary<string, Rec>();
        /// <summary>
        /// Job ids per account, returned in stored order.
        /// </summary>
        public readonly Dictionary<string, List<string>> Histories = new Dictionary<string, List<string>>();
        /// <summary>
        /// Account to use to field id to text, as posted by the key-point values save.
        /// </summary>
        public readonly Dictionary<string, Dictionary<string, Dictionary<string, string>>> KpStore =
            new Dictionary<string, Dictionary<string, Dictionary<string, string>>>();
        /// <summary>
        /// One entry per answered request. It holds the account at the time, the call as "METHOD
        /// /path" without the query, the sid, and the status code. Held requests are logged when
        /// they arrive, not when released.
        /// </summary>
        public readonly List<(string Account, string Call, string Sid, int Code)> Log =
            new List<(string Account, string Call, string Sid, int Code)>();

        public string BaseUrl => $"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}";

        public StubEngine()
        {
            // Starts listening, then runs the accept loop without awaiting it.
            _listener.Start();
            _ = Accept();
        }

        public void Dispose()
        {
            // Stopping the listener makes the pending accept throw, which ends the `Accept` loop.
            try { _listener.Stop(); } catch { }
        }

        /// <summary>
        /// Replaces any hold armed earlier that has not yet been used.
        /// </summary>
        public Hold HoldNext(string method, string path)
        {
            var hold = new Hold { Method = method, Path = path };
            lock (_gate) _hold = hold;
            return hold;
        }

        /// <summary>
        /// True if that account got a 404 for that sid. A null account matches entries logged while
        /// nobody was signed in.
        /// </summary>
        public bool Refused(string account, string sid)
        {
            lock (_gate) return Log.Any(e => e.Account == account && e.Sid == sid && e.Code == 404);
        }

        public bool Served(string account, string sid)
        {
            lock (_gate) return Log.Any(e => e.Account == account && e.Sid == sid && e.Code == 200);
        }

        /// <summary>
        /// `call` is "METHOD /path" without a query; a null `code` counts every answer.
        /// </summary>
        public int Count(string call, int? code = null)
        {
            lock (_gate) return Log.Count(e => e.Call == call && (code == null || e.Code == code));
        }

        /// <summary>
        /// Counts session lookups and session starts, whatever their answer code.
        /// </summary>
        public int SessionCalls()
        {
            lock (_gate) return Log.Count(e => e.Call == "GET /api/onb/session" || e.Call == "POST /api/onb/start");
        }

        private async Task Accept()
        {
            while (true)
            {
                TcpClient client;
                try { client = await _listener.AcceptTcpClientAsync(); }
                catch { break; }
                // Each connection is served on its own task, so one parked request does not block
                // the others.
                _ = Serve(client);
            }
        }

        /// <summary>
        /// Returns the index of the first CR LF CR LF, where the headers end, or -1 if it has not
        /// arrived yet. For "GET / HTTP/1.1\r\n\r\n" that index is 14.
        /// </summary>
        private static int Find(byte[] data, int length)
        {
            for (int i = 0; i + 3 < length; i++)
                if (data[i] == 13 && data[i + 1] == 10 && data[i + 2] == 13 && data[i + 3] == 10)
                    return i;
            return -1;
        }

        /// <summary>
        /// Handles exactly one request per connection and answers with `Connection: close`. Any
        /// exception simply drops the connection.
        /// </summary>
        private async Task Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    var stream = client.GetStream();
                    var head = new List<byte>();
                    var buf = new byte[4096];
                    int end = -1;
                    // Reads until the blank line ending the headers has arrived; a closed stream
                    // before that abandons the request.
                    while (end < 0)
                    {
                        int n = await stream.ReadAsync(buf);
                        if (n == 0) return;
                        head.AddRange(buf.Take(n));
                        end = Find(head.ToArray(), head.Count);
                    }
                    byte[] raw = head.ToArray();
                    string[] lines = Encoding.ASCII.GetString(raw, 0, end).Split("\r\n");
                    // The request line splits into method, target and version; only the first two
                    // are used.
                    string[] first = lines[0].Split(' ');
                    // Content-Length is matched case-insensitively; a request without it has
                    // length 0 from `FirstOrDefault`.
                    int length = lines.Skip(1)
                        .Select(l => l.Split(':', 2))
                        .Where(p => p.Length == 2 && p[0].Trim().Equals("content-length", StringComparison.OrdinalIgnoreCase))
                        .Select(p => int.Parse(p[1].Trim()))
                        .FirstOrDefault();
                    // Bytes read past the headers are already the start of the body; the loop
                    // below reads the rest.
                    var body = new List<byte>(raw.Skip(end + 4));
                    while (body.Count < length)
                    {
                        int n = await stream.ReadAsync(buf);
                        if (n == 0) break;
                        body.AddRange(buf.Take(n));
                    }
                    JsonObject json = null;
                    if (body.Count > 0)
                    {
                        // Body text that fails to parse, or that is not a JSON object, leaves
                        // `json` null.
                        try { json = JsonNode.Parse(Encoding.UTF8.GetString(body.ToArray())) as JsonObject; }
                        catch { }
                    }

                    Hold held = null;
                    int code;
                    JsonNode answer;
                    // The answer is computed under the lock before any parking. A held request is
                    // therefore answered with the state at its arrival, even if the test changes
                    // `Account` before releasing it.
                    lock (_gate)
                    {
                        (code, answer) = Handle(first[0], first[1], json, out _);
                        var hold = _hold;
                        if (hold != null && hold.Method == first[0] && first[1].StartsWith(hold.Path, StringComparison.Ordinal))
                        {
                            held = hold;
                            _hold = null;
                        }
                    }
                    // Tell the waiting test the request has arrived, then hold the answer until
                    // `Release`.
                    if (held != null)
                    {
                        held.Arrived.TrySetResult();
                        await held.Gate.Task;
                    }

                    byte[] payload = Encoding.UTF8.GetBytes(answer.ToJsonString());
                    // The reason phrase is a fixed placeholder; only the code and the JSON body
                    // are read by the client.
                    byte[] header = Encoding.ASCII.GetBytes(
                        $"HTTP/1.1 {code} X\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: {payload.Length}\r\nConnection: close\r\n\r\n");
                    await stream.WriteAsync(header);
                    await stream.WriteAsync(payload);
                    await stream.FlushAsync();
                }
                catch { }
            }
        }

        /// <summary>
        /// Returns the first value for `name`, URL-unescaped, or null if it is absent.
        /// </summary>
        private static string Query(string query, string name)
        {
            foreach (string part in query.Split('&'))
            {
                string[] kv = part.Split('=', 2);
                if (kv.Length == 2 && kv[0] == name) return Uri.UnescapeDataString(kv[1]);
            }
            return null;
        }

        /// <summary>
        /// The stub's ownership rule. An unknown sid gives null. With no account, any record is
        /// returned. An unowned record is claimed by the current account. Otherwise only the owner
        /// gets it. For example, a record owned by A requested while `Account` is "B" gives null,
        /// which the handlers turn into a 404.
        /// </summary>
        private Rec Open(string sid)
        {
            if (sid == null || !Records.TryGetValue(sid, out var rec)) return null;
            if (Account == null) return rec;
            if (rec.Owner == null)
            {
                rec.Owner = Account;
                return rec;
            }
            return rec.Owner == Account ? rec : null;
        }

        /// <summary>
        /// Builds the session JSON: one placeholder piece per counted piece, a fixed target of
        /// 2000, and fixed limits of 8000. Import totals scale with the number of files, so two
        /// files report 20 units and 16000 counted characters.
        /// </summary>
        private JsonObject SessionOf(Rec r) => new JsonObject {
            ["id"] = r.Sid,
            ["use"] = r.Use,
            ["route"] = r.Route,
            ["pieces"] = new JsonArray(Enumerable.Range(0, r.Pieces)
                .Select(_ => (JsonNode)new JsonObject { ["text"] = "…" }).ToArray()),
            ["chars"] = r.Chars,
            ["target"] = 2000,
            ["lang"] = r.Lang,
            ["started"] = 1.0,
            ["limits"] = new JsonObject { ["min_any"] = 8000, ["min_full"] = 8000, ["write_route"] = WriteRoute },
            ["files"] = new JsonArray(r.Files.Select((f, i) => (JsonNode)new JsonObject {
                ["n"] = i + 1, ["name"] = f, ["type"] = "txt", ["units"] = 10, ["chars"] = 8000
            }).ToArray()),
            ["import"] = new JsonObject {
                ["units"] = 10 * r.Files.Count,
                ["chars"] = 8000 * r.Files.Count,
                ["counted_chars"] = 8000 * r.Files.Count,
                ["min_any"] = 8000,
                ["min_full"] = 8000
            },
            ["fired_counted"] = r.FiredCounted,
            ["stored_texts"] = r.StoredTexts
        };

        /// <summary>
        /// The body of every 404 answer.
        /// </summary>
        private static JsonObject NotFound() => new JsonObject { ["error"] = "status_error_generic" };

        private (int, JsonNode) Handle(string method, string target, JsonObject body, out string sid)
        {
            int q = target.IndexOf('?');
            string path = q < 0 ? target : target.Substring(0, q);
            string query = q < 0 ? "" : target.Substring(q + 1);
            // The sid comes from the query string first, then from the body's `sid`.
            sid = Query(query, "sid") ?? Json.Str(body ?? new JsonObject(), "sid");
            string call = method + " " + path;

            // Only these calls are subject to the loading 503s; history and key-point values
            // signal loading in their own way further down.
            bool accountCall = call is "GET /api/onb/session" or "POST /api/onb/import" or "POST /api/onb/start"
                or "POST /api/onb/route" or "POST /api/onb/piece" or "POST /api/onb/use"
                or "POST /api/train" or "GET /api/train/status";
            if (accountCall)
            {
                bool once = LoadingAnswers > 0 && (LoadingCall == null || LoadingCall == call);
                if (Loading || once)
                {
                    // A one-off loading answer is spent only while `Loading` is off, so those
                    // queued for later are not used up during a long load.
                    if (!Loading) LoadingAnswers--;
                    Log.Add((Account, call, sid, 503));
                    return (503, new JsonObject { ["error"] = "onb_account_loading" });
                }
            }
            // Checked after the loading test, so a loading 503 takes precedence over an armed
            // failure.
            if (FailNext > 0 && FailCall == call)
            {
                FailNext--;
                Log.Add((Account, call, sid, 500));
                return (500, new JsonObject { ["error"] = "status_error_generic" });
            }

            int code = 200;
            JsonNode answer;
            switch (call)
            {
                case "GET /api/onb/tasks":
                    answer = new JsonObject {
                        ["uses"] = new JsonArray(new JsonObject { ["id"] = "mail", ["label"] = "L", ["len"] = 300 }),
                        ["scenes"] = new JsonArray("S0", "S1"),
                        ["warmup"] = new JsonObject { ["prompt"] = "wp" },
                        ["tasks"] = new JsonArray(new JsonObject { ["prompt"] = "p1" }, new JsonObject { ["prompt"] = "p2" })
                    };
                    break;
                case "POST /api/onb/start":
                {
                    // Creates a session owned by the current account (null if nobody), with `lang`
                    // from the body or "ja" by default, and reports its new sid.
                    _counter++;
                    var rec = new Rec {
                        Sid = $"onb-20261005-{2100 + _counter}",
                        Owner = Account,
                        Lang = Json.Str(body ?? new JsonObject(), "lang") ?? "ja"
                    };
                    Records[rec.Sid] = rec;
                    sid = rec.Sid;
                    answer = new JsonObject { ["sid"] = rec.Sid };
                    break;
                }
                case "GET /api/onb/session":
                {
                    var rec = Open(sid);
                    if (rec != null) { answer = SessionOf(rec); break; }
                    code = 404;
                    answer = NotFound();
                    break;
                }
                case "POST /api/onb/use":
                {
                    var rec = Open(sid);
                    if (rec != null)
                    {
                        // Stores the posted use on the session, an empty string when absent; a
                        // session not found or not owned gets a 404.
                        rec.Use = Json.Str(body, "use") ?? "";
                        answer = new JsonObject { ["ok"] = true };
                        break;
                    }
                    code = 404;
                    answer = NotFound();
                    break;
                }
                case "POST /api/onb/route":
                {
                    var rec = Open(sid);
                    if (rec != null)
                    {
                        // Sets the route and answers with the whole session, as the route choice
                        // expects.
                        rec.Route = Json.Str(body, "route");
                        answer = SessionOf(rec);
                        break;
                    }
                    code = 404;
                    answer = NotFound();
                    break;
                }
                case "POST /api/onb/piece":
                {
                    var rec = Open(sid);
                    if (rec != null)
                    {
                        // Adds one piece and counts the text's runes: 160 characters of 'あ' add
                        // 160.
                        rec.Pieces++;
                        rec.Chars += Json.Str(body, "text")?.EnumerateRunes().Count() ?? 0;
                        answer = new JsonObject { ["ok"] = true, ["chars"] = rec.Chars, ["target"] = 2000, ["n"] = rec.Pieces };
                        break;
                    }
                    code = 404;
                    answer = NotFound();
                    break;
                }
                case "POST /api/onb/import":
                {
                    var rec = Open(sid);
                    if (rec != null)
                    {
                        // Ignores the posted content: every import adds one file named after the
                        // owner, 5 pieces and 8000 characters.
                        rec.Files.Add("mail-of-" + rec.Owner + ".txt");
                        rec.Pieces += 5;
                        rec.Chars += 8000;
                        answer = SessionOf(rec);
                        break;
                    }
                    code = 404;
                    answer = NotFound();
                    break;
                }
                case "POST /api/train":
                {
                    var rec = Open(sid);
                    // The consent check runs only for a found record while an account is signed
                    // in, and it leaves the record unchanged.
                    if (rec != null && Account != null && NoConsent.Contains(Account))
                    {
                        code = 403;
                        answer = new JsonObject {
                            ["error"] = "policy_consent_required",
                            ["sid"] = rec.Sid,
                            ["account_url"] = "https://vendor.example/account/?consent=1&from=app"
                        };
                        break;
                    }
                    if (rec != null)
                    {
                        rec.Trains++;
                        // Counts a retry only when the body's `retry` is a JSON true. Every
                        // accepted start marks the training running and clears `Retry`.
                        if (body?["retry"] is JsonValue retryValue && retryValue.TryGetValue(out bool retry) && retry)
                            rec.Retries++;
                        rec.Train = "running";
                        rec.Retry = false;
                        answer = new JsonObject { ["ok"] = true };
                        break;
                    }
                    code = 404;
                    answer = NotFound();
                    break;
                }
                case "GET /api/train/status":
                {
                    var rec = Open(sid);
                    // A sid not found or not owned reports "none" with a 200. Only a failed
                    // training adds an error key, the retry flag, and `use_stored` when set.
                    var status = new JsonObject { ["state"] = rec != null ? rec.Train : "none", ["sid"] = sid };
                    answer = status;
                    if (rec == null || rec.Train != "failed") break;
                    status["error"] = rec.Retry ? "train_failed" : "upload_too_little";
                    status["retry"] = rec.Retry;
                    if (rec.UsedStored) status["use_stored"] = true;
                    break;
                }
                case "GET /api/history":
                {
                    // Loading is signalled with a 200 carrying empty items and `account_loading`,
                    // not with a 503.
                    if (Loading)
                    {
                        answer = new JsonObject { ["items"] = new JsonArray(), ["account_loading"] = true };
                        break;
                    }
                    if (Account != null && Histories.TryGetValue(Account, out var ids))
                    {
                        answer = new JsonObject {
                            ["items"] = new JsonArray(ids.Select(id => (JsonNode)new JsonObject {
                                ["at"] = 1.0,
                                ["id"] = id,
                                ["input"] = "in-" + id,
                                ["output"] = "out-" + id,
                                ["warns"] = new JsonArray(),
                                ["regen"] = 0
                            }).ToArray())
                        };
                        break;
                    }
                    answer = new JsonObject { ["items"] = new JsonArray() };
                    break;
                }
                case "POST /api/history/clear":
                {
                    // Clearing the history also removes the account's key-point values; with no
                    // account nothing is removed, yet the answer is still ok.
                    if (Loading)
                    {
                        code = 503;
                        answer = new JsonObject { ["error"] = "onb_account_loading" };
                        break;
                    }
                    if (Account != null)
                    {
                        Histories.Remove(Account);
                        KpStore.Remove(Account);
                    }
                    answer = new JsonObject { ["ok"] = true, ["items"] = new JsonArray() };
                    break;
                }
                case "GET /api/kp/schema":
                    // A fixed schema: use "work_mail" with the fields "party" (single line) and
                    // "points" (multi-line).
                    answer = new JsonObject {
                        ["use"] = "work_mail",
                        ["current_use"] = "work_mail",
                        ["labels"] = false,
                        ["fields"] = new JsonArray(
                            new JsonObject { ["id"] = "party", ["label"] = null, ["multi"] = false, ["name"] = "n1", ["hint"] = "h1", ["example"] = "e1" },
                            new JsonObject { ["id"] = "points", ["label"] = null, ["multi"] = true, ["name"] = "n2", ["hint"] = "h2", ["example"] = "e2" })
                    };
                    break;
                case "POST /api/kp/assemble":
                    answer = new JsonObject { ["text"] = "- stub", ["chars"] = 6, ["lines"] = 1, ["blocks"] = 1 };
                    break;
                case "GET /api/kp/values":
                {
                    // A 200 with empty values and `account_loading` while loading; otherwise the
                    // account's values with `owner` set to it, or null when nobody is signed in.
                    if (Loading)
                    {
                        answer = new JsonObject { ["values"] = new JsonObject(), ["account_loading"] = true };
                        break;
                    }
                    string account = Account;
                    if (account != null)
                    {
                        var values = new JsonObject();
                        if (KpStore.TryGetValue(account, out var uses))
                        {
                            foreach (var (use, fields) in uses)
                            {
                                var obj = new JsonObject();
                                foreach (var (id, text) in fields) obj[id] = text;
                                values[use] = obj;
                            }
                        }
                        answer = new JsonObject { ["values"] = values, ["owner"] = account };
                        break;
                    }
                    answer = new JsonObject { ["values"] = new JsonObject(), ["owner"] = null };
                    break;
                }
                case "POST /api/kp/values":
                {
                    if (Loading)
                    {
                        code = 503;
                        answer = new JsonObject { ["error"] = "onb_account_loading" };
                        break;
                    }
                    string account = Account;
                    if (account != null)
                    {
                        // A save must name the current account as `owner`; any other owner gets
                        // 409 `kp_values_owner_changed` and nothing is stored.
                        if (Json.Str(body ?? new JsonObject(), "owner") != account)
                        {
                            code = 409;
                            answer = new JsonObject { ["error"] = "kp_values_owner_changed" };
                            break;
                        }
                        var stored = new Dictionary<string, Dictionary<string, string>>();
                        if (body?["values"] is JsonObject values)
                        {
                            foreach (var (use, node) in values)
                            {
                                // Only scalar field values are kept. A post with no uses removes
                                // the account's entry, and any other post replaces the account's
                                // whole map.
                                if (node is JsonObject fields)
                                    stored[use] = fields.Where(f => f.Value is JsonValue)
                                        .ToDictionary(f => f.Key, f => f.Value.GetValue<string>());
                            }
                        }
                        if (stored.Count == 0) KpStore.Remove(account);
                        else KpStore[account] = stored;
                        answer = new JsonObject { ["ok"] = true, ["saved"] = true };
                        break;
                    }
                    // With nobody signed in the save is acknowledged with `saved` false and
                    // nothing is stored.
                    answer = new JsonObject { ["ok"] = true, ["saved"] = false };
                    break;
                }
                default:
                    // Any unknown call gets a 404 with the generic error.
                    code = 404;
                    answer = NotFound();
                    break;
            }
            // Logs every answer that reaches the end of the switch; the early loading and failure
            // returns log themselves above.
            Log.Add((Account, call, sid, code));
            return (code, answer);
        }
    }
}
