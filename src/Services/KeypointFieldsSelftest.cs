using System.Text.Json.Nodes;

namespace PelraTia.App.Services;

/// <summary><para>kp fields:</para> key-point fields (python/app/json_kit.py: kp_fields_schema /
/// kp_assemble / kp_use; EngineClient.KeypointFieldsSchema / KeypointFieldsAssemble / KpFieldsView).
/// The reading of the answers is checked against the shape the engine sends; the way the screen moves:
/// the schema is read once per use, a change is put together by the engine only after it has rested
/// (Debounce), the slow request and the fast one can come back in either order, and going free / back
/// keeps what is in the fields and what was free-typed.</summary>
public static class KeypointFieldsSelftest
{
    public static void Run(Action<bool, string> check, Action<string> say)
    {
        say("--- key-point fields (10/2) ---");

        ReadingTheAnswers(check);

        // Run stays synchronous for its caller, so every awaited step of the flow has finished
        // before Run returns and the next group of checks starts.
        Flow(check).GetAwaiter().GetResult();
    }

    /// <summary>The answers are read as the engine sends them.</summary>
    private static void ReadingTheAnswers(Action<bool, string> check)
    {
        const string schemaJson =
            "{\"use\": \"work_mail\", \"current_use\": \"work_mail\", \"labels\": true, \"min_chars\": 10, \"max_chars\": 4000,\n" +
            " \"fields\": [{\"id\": \"party\", \"label\": \"相手\", \"multi\": false, \"name\": \"kpf_work_mail_party_name\",\n" +
            "             \"hint\": \"kpf_work_mail_party_hint\", \"example\": \"kpf_work_mail_party_example\"},\n" +
            "            {\"id\": \"points\", \"label\": null, \"multi\": true, \"name\": \"kpf_work_mail_points_name\",\n" +
            "             \"hint\": \"kpf_work_mail_points_hint\", \"example\": \"kpf_work_mail_points_example\"}]}";
        KpSchema? schema = KpSchema.From(JsonNode.Parse(schemaJson));
        check(schema != null
              && schema.Use == "work_mail" && schema.CurrentUse == "work_mail" && schema.Labels
              && schema.Fields.Count == 2
              && schema.Fields[0] == new KpField("party", "相手", false,
                     "kpf_work_mail_party_name", "kpf_work_mail_party_hint", "kpf_work_mail_party_example")
              && schema.Fields[1].Multi && schema.Fields[1].Label == null,
              "kp fields: the schema is read as the engine sends it (fields in order, label or none, multi-line)");
        // The cases are an empty field list, a schema with no use, a JSON array at the root, and a
        // null node. Each must come back null, not as an empty schema.
        check(KpSchema.From(JsonNode.Parse("{\"use\": \"blog\", \"fields\": []}")) == null
              && KpSchema.From(JsonNode.Parse("{\"fields\": [{\"id\": \"a\"}]}")) == null
              && KpSchema.From(JsonNode.Parse("[1]")) == null
              && KpSchema.From(null) == null,
              "kp fields: a schema with no field, no use or the wrong shape reads as nothing (the screen offers the free box only)");
        const string mixedFields =
            "{\"use\": \"blog\", \"fields\": [{\"id\": \"x\", \"name\": \"n\", \"hint\": \"h\"}, {\"id\": \"t\", \"name\": \"n\", \"hint\": \"h\", \"example\": \"e\"}]}";
        KpSchema? kept = KpSchema.From(JsonNode.Parse(mixedFields));
        // The first field has no "example", so only "t" is kept. The missing current_use reads as
        // null, and the missing labels reads as true.
        check(kept != null && kept.Fields.Count == 1 && kept.Fields[0].Id == "t" && kept.CurrentUse == null && kept.Labels,
              "kp fields: a field that is not that shape is dropped, the rest stay (current_use absent, labels default on)");

        const string assembledJson =
            "{\"text\": \"- 相手: 宮本さん\", \"chars\": 10, \"lines\": 1, \"blocks\": 1, \"ok\": true, \"error\": null}";
        KpAssembled? assembled = KpAssembled.From(JsonNode.Parse(assembledJson));
        check(assembled == new KpAssembled("- 相手: 宮本さん", 10, 1, 1, null),
              "kp fields: the assembled text is read as the engine sends it");
        const string errJson = "{\"text\": \"短\", \"error\": \"too_short\"}";
        KpAssembled? withErr = KpAssembled.From(JsonNode.Parse(errJson));
        // No "chars" is sent here, yet Chars is expected to be 1, the length of the one-character
        // text. The error and the text are both kept.
        check(withErr != null && withErr.Error == "too_short" && withErr.Text == "短" && withErr.Chars == 1,
              "kp fields: an error comes with the text (the screen shows it either way)");
        // An answer without a text is null even when it carries an error.
        check(KpAssembled.From(JsonNode.Parse("{\"error\": \"empty\"}")) == null && KpAssembled.From(null) == null,
              "kp fields: an answer without a text reads as nothing");

        // status carries the use the engine would put the key points together under.
        check(StatusSnapshot.From(JsonNode.Parse("{\"model_ok\": true, \"kp_use\": \"blog\"}"))?.KpUse == "blog"
              && StatusSnapshot.From(JsonNode.Parse("{\"model_ok\": true, \"kp_use\": null}"))?.KpUse == null
              && StatusSnapshot.From(JsonNode.Parse("{\"model_ok\": true, \"kp_use\": \"\"}"))?.KpUse == null
              && StatusSnapshot.From(JsonNode.Parse("{\"model_ok\": true}"))?.KpUse == null
              && StatusSnapshot.From(JsonNode.Parse("{\"model_ok\": true, \"kp_use\": 5}"))?.KpUse == null,
              "kp fields: status.kp_use is the use when it is a non-empty string (absent, null, empty or odd reads as not known)");
    }

    /// <summary>Polls a condition until it holds or the time runs out (the debounce and the rebuild are short).</summary>
    private static async Task<bool> UntilAsync(Func<bool> cond, int ms = 2000)
    {
        // The condition is polled every 10 ms, so the default 2000 ms allows 200 tries. The check
        // after the loop lets a condition that becomes true at the deadline still pass.
        for (int waited = 0; waited < ms; waited += 10)
        {
            if (cond()) return true;
            await Task.Delay(10);
        }
        return cond();
    }

    private static async Task Flow(Action<bool, string> check)
    {
        var rig = new Rig();
        check(!rig.Kp.Available && !rig.Kp.ShowsFields,
              "kp fields: before the engine has answered, nothing is offered (the free box only)");
        await rig.Kp.RefreshSchema(force: false);
        check(rig.Kp.Available && rig.Kp.ShowsFields && rig.Kp.CurrentWay == KeypointFields.Way.Fields
              && rig.Kp.Schema?.Use == "work_mail",
              "kp fields: with the schema read, the fields of the style's use are shown, in the fields way");

        // Reading the schema asks the engine once per use: the status poll comes back many times a second.
        await rig.Kp.RefreshSchema(force: false);
        await rig.Kp.RefreshSchema(force: false);
        // Three RefreshSchema calls for the same use must reach FetchSchema exactly once.
        check(rig.SchemaAsked.SequenceEqual(new[] { "work_mail" }),
              "kp fields: the same use is not read again on every poll (" + string.Join(",", rig.SchemaAsked) + ")");

        // Typing puts the fields together after the screen has rested: one call, and the text in the input.
        rig.Kp.SetValue("party", "宮本さん");
        check(rig.Kp.AssemblePending, "kp fields: a change waits a moment before it is put together");
        check(await UntilAsync(() => rig.Input == "- 相手: 宮本さん"),
              "kp fields: the assembled text arrives in the input");
        check(!rig.Kp.AssemblePending && rig.Kp.Assembled?.Text == "- 相手: 宮本さん",
              "kp fields: nothing is pending once it has arrived");

        // The rewrite button puts together at once and waits for the text.
        rig.Kp.SetValue("points", "勉強会の案内");
        await rig.Kp.AssembleNow();
        check(rig.Input == "- 相手: 宮本さん\n- 勉強会の案内" && !rig.Kp.AssemblePending,
              "kp fields: AssembleNow puts it together at once (the rewrite button waits for it)");

        // Setting the same value again asks for nothing.
        int before = rig.Assembled.Count;
        rig.Kp.SetValue("party", "宮本さん");
        // 80 ms is four times the 20 ms debounce, so an assemble started by this SetValue would
        // already have been recorded.
        await Task.Delay(80);
        check(rig.Assembled.Count == before, "kp fields: the same value again asks for nothing");
        check(rig.Kp.FilledCount == 2 && rig.Kp.ValueOf("work_mail", "party") == "宮本さん",
              "kp fields: what is typed is kept per use and field");

        // Going free keeps the assembled text; going back keeps the fields and the way.
        rig.Kp.GoFree();
        check(rig.Kp.CurrentWay == KeypointFields.Way.Free && !rig.Kp.ShowsFields
              && rig.SavedWay == "free" && rig.Kp.ConvertedNote
              && rig.Input == "- 相手: 宮本さん\n- 勉強会の案内",
              "kp fields: to the free box, the assembled text stays in it, the way is kept and the note says so");
        // The free box is now a normal box: typing there does not touch the fields or what they made.
        rig.Input = "自由欄で直した要点を、ここに書きました";
        // The field changes while the free box is shown. Going back to the fields later must bring
        // this value to the engine.
        rig.Kp.SetValue("party", "別の人");
        await Task.Delay(80);
        check(rig.Input == "自由欄で直した要点を、ここに書きました",
              "kp fields: typing in a field while the free box is shown does not touch the input");
        rig.Kp.GoFields();
        check(rig.Kp.CurrentWay == KeypointFields.Way.Fields && rig.SavedWay == "fields" && !rig.Kp.ConvertedNote,
              "kp fields: back to the fields, the way is kept");
        // The engine sees the last typed value (what is shown is what is sent) — the input changes twice,
        // ours then the engine's joining.
        check(await UntilAsync(() => rig.Input.StartsWith("- 相手: 別の人")),
              "kp fields: the input becomes what the fields say");

        // Going back to the fields with nothing in them: the free text is kept aside.
        var blank = new Rig { StoredWay = "free" };
        await blank.Kp.RefreshSchema(force: false);
        blank.Input = "最初から自由欄に書いた文";
        blank.Kp.GoFields();
        // Back in empty fields, the free text is set aside and the input is cleared once the
        // engine's answer arrives.
        check(await UntilAsync(() => blank.Input == ""),
              "kp fields: back to empty fields, the input is empty (the free text is kept aside)");
        blank.Kp.GoFree();
        check(blank.Input == "最初から自由欄に書いた文",
              "kp fields: to the free box again with nothing assembled, the free text comes back");

        // A text from an AI app or a history row: the free box, the fields kept for when they come back.
        var ext = new Rig();
        await ext.Kp.RefreshSchema(force: false);
        ext.Kp.ShowFreeForExternalText();
        check(ext.Kp.CurrentWay == KeypointFields.Way.Free && !ext.Kp.ConvertedNote && ext.SavedWay == null
              && !ext.Kp.ShowsFields,
              "kp fields: a text from an AI app or a history row goes to the free box (the fields keep what was typed; the person's pick is not changed)");
        ext.Kp.GoFields();
        check(ext.Kp.CurrentWay == KeypointFields.Way.Fields && ext.Kp.ShowsFields && ext.SavedWay == null,
              "kp fields: and the fields come back when they are picked (the pick was the fields already)");

        // A window starts where the person last was.
        var startedFree = new Rig { StoredWay = "free" };
        await startedFree.Kp.RefreshSchema(force: false);
        check(startedFree.Kp.CurrentWay == KeypointFields.Way.Free && !startedFree.Kp.ShowsFields,
              "kp fields: the last pick (free) is what a new window starts in");
        // An unknown stored value such as "nope" and no stored value both fall back to the fields.
        check(new Rig { StoredWay = "nope" }.Kp.CurrentWay == KeypointFields.Way.Fields
              && new Rig().Kp.CurrentWay == KeypointFields.Way.Fields,
              "kp fields: no pick, or one this build does not know, starts in the fields");

        // The draft form and a local engine: no fields.
        var draftForm = new Rig();
        await draftForm.Kp.RefreshSchema(force: false);
        draftForm.KeypointForm = false;
        check(draftForm.Kp.Available && !draftForm.Kp.ShowsFields,
              "kp fields: in the draft form the fields are not what is shown");
        draftForm.KeypointForm = true;
        draftForm.Cloud = false;
        // StatusChanged must drop the schema once the engine is no longer in the cloud.
        draftForm.Kp.StatusChanged();
        check(!draftForm.Kp.Available && draftForm.Kp.Schema == null,
              "kp fields: with a local engine there is no schema (the free box only)");

        // Choosing a use in the menu reads and shows that use's fields; what was typed under each use stays.
        var useMenu = new Rig();
        await useMenu.Kp.RefreshSchema(force: false);
        useMenu.Kp.SetValue("party", "宮本さん");
        useMenu.Kp.ChooseUse("blog");
        check(await UntilAsync(() => useMenu.Kp.Schema?.Use == "blog"),
              "kp fields: the menu's use is read and shown");
        check(useMenu.SchemaAsked.Last() == "blog" && useMenu.Kp.UseChoice == "blog",
              "kp fields: the schema is asked for that use");
        // Values are kept per use: "blog" starts with an empty party even though "work_mail" has
        // one.
        check(useMenu.Kp.ValueOf("work_mail", "party") == "宮本さん" && useMenu.Kp.ValueOf("blog", "party") == "",
              "kp fields: what was typed under the style's use is kept, the other use starts empty");
        useMenu.Kp.ChooseUse(null);
        check(await UntilAsync(() => useMenu.Kp.Schema?.Use == "work_mail"),
              "kp fields: back to the style's use");
        check(useMenu.Kp.ValueOf("work_mail", "party") == "宮本さん", "kp fields: and what was typed there is still there");

        // A change of the style's own use leaves the use menu out and takes the schema along.
        var styleUse = new Rig();
        await styleUse.Kp.RefreshSchema(force: false);
        styleUse.StyleUse = "essay";
        styleUse.Kp.StatusChanged();
        check(await UntilAsync(() => styleUse.Kp.Schema?.Use == "essay"),
              "kp fields: when the style's use changes, the fields follow");
        // And a use the build does not know gets the general set.
        styleUse.StyleUse = null;
        styleUse.Kp.StatusChanged();
        check(await UntilAsync(() => styleUse.Kp.Schema?.Use == "general"),
              "kp fields: a style whose use is not known gets the general set");
        // The count is taken after "general" was read once. The two StatusChanged calls that
        // follow must add nothing.
        int statusCount = styleUse.SchemaAsked.Count;
        styleUse.Kp.StatusChanged();
        styleUse.Kp.StatusChanged();
        await Task.Delay(60);
        check(styleUse.SchemaAsked.Count == statusCount,
              "kp fields: and the general set is not read again on every poll");
        // A slow read answering after a newer one must not take the shown schema back.
        var slow = new Rig { SchemaDelayMs = 150 };
        await slow.Kp.RefreshSchema(force: false);
        slow.Kp.ChooseUse("blog");
        slow.Kp.ChooseUse("essay");
        check(await UntilAsync(() => slow.Kp.Schema?.Use == "essay"), "kp fields: the newer pick shows");
        // 300 ms is more than the 150 ms blog delay, so the late blog read has come back by the
        // next check.
        await Task.Delay(300);
        check(slow.Kp.Schema?.Use == "essay",
              "kp fields: an older, slower read does not take it back");

        // Assembling changes nothing while the free box is shown (the person's text comes first).
        var busy = new Rig();
        await busy.Kp.RefreshSchema(force: false);
        busy.Kp.SetValue("party", "宮本さん");
        await busy.Kp.AssembleNow();
        string shown = busy.Input;
        busy.Kp.GoFree();
        busy.Input = "手で直した文";
        await busy.Kp.AssembleNow();
        check(busy.Input == "手で直した文" && shown.Length > 0,
              "kp fields: assembling while the free box is shown leaves the input alone");

        // A switch between the two forms changes nothing about the box — which of the two the keys go to changes.
        var forms = new Rig();
        await forms.Kp.RefreshSchema(force: false);
        forms.Kp.SetValue("party", "宮本さん");
        await forms.Kp.AssembleNow();
        forms.KeypointForm = false;
        forms.Kp.FormChanged();
        // FormChanged to the draft form must not touch the input or the way.
        check(forms.Kp.CurrentWay == KeypointFields.Way.Fields && forms.Input == "- 相手: 宮本さん",
              "kp fields: leaving for the draft form changes nothing");
        forms.KeypointForm = true;
        forms.Kp.FormChanged();
        await forms.Kp.AssembleNow();
        check(forms.Kp.CurrentWay == KeypointFields.Way.Fields && forms.Input == "- 相手: 宮本さん" && forms.SavedWay == null,
              "kp fields: back from the draft form with the input as it was: still the fields");
        // A draft text typed under the other form is kept when the fields come back (the person's pick is not changed).
        forms.KeypointForm = false;
        forms.Input = "下書きの文章です。ここで書いた分は消えません。";
        forms.KeypointForm = true;
        forms.Kp.FormChanged();
        await forms.Kp.AssembleNow();
        // The input no longer matches the last assembled text, so the fields give way to the free
        // box. SavedWay stays null because the person's saved pick is not rewritten.
        check(forms.Kp.CurrentWay == KeypointFields.Way.Free && forms.SavedWay == null
              && forms.Input == "下書きの文章です。ここで書いた分は消えません。",
              "kp fields: a draft typed under the other form stays, in the free box, when the key points come back");
        // Emptied under the other form: the fields go back to what they say.
        var emptied = new Rig();
        await emptied.Kp.RefreshSchema(force: false);
        emptied.Kp.SetValue("party", "宮本さん");
        await emptied.Kp.AssembleNow();
        emptied.KeypointForm = false;
        emptied.Input = "";          // the screen emptied it in the draft form
        emptied.KeypointForm = true;
        emptied.Kp.FormChanged();
        check(await UntilAsync(() => emptied.Input == "- 相手: 宮本さん")
              && emptied.Kp.CurrentWay == KeypointFields.Way.Fields,
              "kp fields: an input emptied under the other form comes back as what the fields say");

        // The engine's answers: the newest change wins, a slow older answer is dropped.
        var race = new Rig { AssembleDelaysMs = new[] { 400 } };    // the first call is slow
        await race.Kp.RefreshSchema(force: false);
        race.Kp.SetValue("party", "A");                 // call 1 (slow, 400 ms)
        // 80 ms is past the 20 ms debounce, so call 1 has started before the second change.
        await Task.Delay(80);
        race.Kp.SetValue("party", "AB");                // call 2 (fast)
        check(await UntilAsync(() => race.Input == "- 相手: AB"),
              "kp fields: the newer text is written when its answer comes");
        // 500 ms covers the 400 ms delay of call 1, so its stale "A" answer has arrived before the
        // check.
        await Task.Delay(500);                          // call 1 comes back later with "A"
        check(race.Input == "- 相手: AB" && race.Kp.Assembled?.Text == "- 相手: AB" && !race.Kp.AssemblePending,
              "kp fields: a slow answer to an older request is dropped (the input and the preview stay at the newer text)");
        // The button's AssembleNow obeys the same rule across the wait.
        var press = new Rig { AssembleDelaysMs = new[] { 400 } };
        await press.Kp.RefreshSchema(force: false);
        press.Kp.SetValue("party", "A");                // the change starts call 1 (slow)
        await Task.Delay(80);
        press.Kp.SetValue("party", "AB");               // call 2 (fast)
        // AssembleNow flushes the pending change and waits for its own answer. The late call 1
        // must still be dropped after it returns.
        bool okBtn = await press.Kp.AssembleNow();      // the button waits for its own answer
        await Task.Delay(500);                          // call 1 comes back afterwards
        check(okBtn && press.Input == "- 相手: AB" && press.Kp.Assembled?.Text == "- 相手: AB",
              "kp fields: after the button's AssembleNow a late older answer does not take the input back");
        // The button also fails without an answer, and says so.
        var noEngine = new Rig();
        await noEngine.Kp.RefreshSchema(force: false);
        noEngine.Kp.SetValue("party", "宮本さん");
        await noEngine.Kp.AssembleNow();
        string kept = noEngine.Input;
        noEngine.AssembleFails = true;
        noEngine.Kp.SetValue("party", "宮本さんへ");
        // AssembleNow returns false when the engine gives no answer.
        bool ok = await noEngine.Kp.AssembleNow();
        // The input keeps the earlier text and nothing stays pending after a failed call.
        check(!ok && noEngine.Input == kept && !noEngine.Kp.AssemblePending,
              "kp fields: when the engine does not answer, AssembleNow says so and the input is not written");
        noEngine.AssembleFails = false;
        // The same values are sent again by this call, so the input follows once the engine
        // answers.
        bool retried = await noEngine.Kp.AssembleNow();
        check(retried && noEngine.Input == "- 相手: 宮本さんへ",
              "kp fields: and it is written when the engine answers again");

        // The free box's own text is never thrown away.
        var mine = new Rig { StoredWay = "free" };      // a window where last time the person was in the free box
        await mine.Kp.RefreshSchema(force: false);
        mine.Input = "自由欄に自分で打った要点です";    // the person's own text, in the free box
        mine.Kp.GoFields();                             // the fields are still empty
        check(await UntilAsync(() => mine.Input == ""),
              "kp fields: (the free text is kept aside while the fields are empty)");
        mine.Kp.SetValue("party", "宮本さん");           // the fields now say something ...
        await mine.Kp.AssembleNow();
        mine.Kp.GoFree();                               // ... and the person goes to the free box
        check(await UntilAsync(() => mine.Kp.CurrentWay == KeypointFields.Way.Free),
              "kp fields: 自由に書く from the fields");
        // The free box holds the person's own text, so the assembled key points are only offered.
        // The input is not replaced.
        check(mine.Input == "自由欄に自分で打った要点です" && mine.Kp.ReplaceOffered && !mine.Kp.ConvertedNote,
              "kp fields: the person's own free text stays, and the assembled key points are offered behind the button");
        mine.Kp.ReplaceWithAssembled();
        check(mine.Input == "- 相手: 宮本さん" && !mine.Kp.ReplaceOffered && mine.Kp.ConvertedNote,
              "kp fields: the button replaces the free text with the key points (and only the button)");

        // An untouched converted text is not the person's own: the newer key points go in on their own next time.
        mine.Kp.GoFields();
        mine.Kp.SetValue("party", "別の人");
        await mine.Kp.AssembleNow();
        mine.Kp.GoFree();
        // A converted text left as it was is overwritten on the next GoFree without an offer.
        check(await UntilAsync(() => mine.Kp.CurrentWay == KeypointFields.Way.Free && mine.Input == "- 相手: 別の人")
              && !mine.Kp.ReplaceOffered && mine.Kp.ConvertedNote,
              "kp fields: an untouched converted text is not the person's own: the new key points go in without an offer");
        // Edited after it - now it is the person's own, kept and offered.
        mine.Input = "- 相手: 別の人 を自分で直した";
        mine.Kp.GoFields();
        mine.Kp.SetValue("party", "三人目");
        await mine.Kp.AssembleNow();
        mine.Kp.GoFree();
        check(await UntilAsync(() => mine.Kp.CurrentWay == KeypointFields.Way.Free)
              && mine.Input == "- 相手: 別の人 を自分で直した" && mine.Kp.ReplaceOffered,
              "kp fields: an edited converted text is the person's own: it stays and the key points are offered");

        // An outside text takes the offer away.
        mine.Kp.ShowFreeForExternalText();
        check(!mine.Kp.ReplaceOffered,
              "kp fields: an outside text takes the offer away");

        // With nothing of the person's own there, 自由に書く puts the key points in with no fuss and no offer.
        var fresh = new Rig { StoredWay = "free" };     // a window where last time the person was in the free box
        await fresh.Kp.RefreshSchema(force: false);
        fresh.Kp.GoFields();                            // the fields are still empty; the free box holds nothing
        fresh.Kp.SetValue("party", "宮本さん");
        await fresh.Kp.AssembleNow();
        fresh.Kp.GoFree();
        check(await UntilAsync(() => fresh.Kp.CurrentWay == KeypointFields.Way.Free)
              && fresh.Input == "- 相手: 宮本さん" && !fresh.Kp.ReplaceOffered && fresh.Kp.ConvertedNote,
              "kp fields: with nothing of the person's own in the free box, 自由に書く puts the key points in (no offer)");

        // Pressing 自由に書く right after typing flushes first, and uses what the flush assembled.
        var flushFirst = new Rig();
        await flushFirst.Kp.RefreshSchema(force: false);
        // A 400 ms debounce keeps the assemble pending when GoFree is called, so GoFree itself
        // must flush and use that result.
        flushFirst.Kp.Debounce = TimeSpan.FromMilliseconds(400);
        flushFirst.Kp.SetValue("party", "宮本さん");
        check(flushFirst.Kp.AssemblePending, "kp fields: (the wait before the put-together is on)");
        flushFirst.Kp.GoFree();
        check(await UntilAsync(() => flushFirst.Kp.CurrentWay == KeypointFields.Way.Free),
              "kp fields: 自由に書く after a flush: the free way");
        // Nothing may be pending afterwards, and the note marks the text as moved from the fields.
        check(flushFirst.Input == "- 相手: 宮本さん" && flushFirst.Kp.ConvertedNote && !flushFirst.Kp.AssemblePending,
              "kp fields: 自由に書く right after typing puts the last words in the free box (the note says the text was moved)");
    }

    /// <summary>The screen's holds: the settings (the default way and the form) and the status. The schema read, the debounce and the answers are the object's own.</summary>
    private sealed class Rig
    {
        /// <summary>
        /// SavedWay is null until the screen saves, so a null here means the saved pick was left
        /// alone.
        /// </summary>
        public string? SavedWay;                       // what the screen saved last
        public string? StoredWay;                       // what was saved before the window opened
        public int SchemaDelayMs;                       // the read: how long it takes
        public bool AssembleFails;                      // the engine does not answer
        private int _assembleCalls;

        public KeypointFields Kp;

        /// <summary>The schema the engine gives for a use (the field names carry the use, so every case is told apart).</summary>
        public static KpSchema SchemaFor(string? use) => new(
            use, use == "general" ? null : "work_mail", true,
            new[]
            {
                new KpField("party", "相手", false, "kpf_" + use + "_party_name", "kpf_" + use + "_party_hint",
                            "kpf_" + use + "_party_example"),
                new KpField("points", null, true, "kpf_" + use + "_points_name", "kpf_" + use + "_points_hint",
                            "kpf_" + use + "_points_example")
            });

        public string? StyleUse = "work_mail";
        public bool Cloud = true;
        public bool KeypointForm = true;
        public string Input = "";
        public readonly List<string?> SchemaAsked = new();
        public readonly List<(string? Use, Dictionary<string, string> Values)> Assembled = new();
        /// <summary>
        /// Per-call delays by call order. An empty array means every call answers at once.
        /// </summary>
        public int[] AssembleDelaysMs = Array.Empty<int>();

        public Rig()
        {
            Kp = new KeypointFields
            {
                IsCloud = () => Cloud,
                IsKeypointForm = () => KeypointForm,
                StyleUse = () => StyleUse,
                CurrentInput = () => Input,
                SetInput = t => Input = t,
                LoadWay = () => StoredWay,
                SaveWay = w => SavedWay = w,
                Debounce = TimeSpan.FromMilliseconds(20),
                FetchSchema = async use =>
                {
                    SchemaAsked.Add(use);
                    // Only "blog" is slowed. In the slow case, ChooseUse("blog") then
                    // ChooseUse("essay") lets the essay read finish about 150 ms before the blog
                    // read.
                    if (SchemaDelayMs > 0 && use == "blog") await Task.Delay(SchemaDelayMs);
                    // A null use is read as "general", so a style with no known use gets the
                    // general set.
                    return SchemaFor(use ?? "general");
                },
                Assemble = async (use, values) =>
                {
                    // The zero-based index of this call, counted atomically, so
                    // AssembleDelaysMs[0] delays the first call, [1] the second, and so on. Calls
                    // past the end of the array answer at once.
                    int callIndex = Interlocked.Increment(ref _assembleCalls) - 1;
                    // The values are copied into a new dictionary, so later SetValue calls do not
                    // change what this call recorded.
                    Assembled.Add((use, new Dictionary<string, string>(values)));
                    // the text is built the way the engine builds it (label + line, label-less one line)
                    IEnumerable<string> lines = values.Where(kv => !string.IsNullOrWhiteSpace(kv.Value))
                                                      .Select(kv => (kv.Key == "party" ? "- 相手: " : "- ") + kv.Value.Trim());
                    string text = string.Join("\n", lines);
                    // The delay comes after the text is built, so a slow call still answers with
                    // the values it was given. That makes the older answer arrive after the newer
                    // one, which the race and press cases rely on.
                    if (callIndex < AssembleDelaysMs.Length && AssembleDelaysMs[callIndex] > 0)
                        await Task.Delay(AssembleDelaysMs[callIndex]);
                    return AssembleFails
                        ? null
                        : new KpAssembled(text, text.Length, 0, 1, text.Length == 0 ? "empty" : null);
                },
            };
        }
    }
}
