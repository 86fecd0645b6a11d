/*
 * Runs the guide's self-checks. Each case writes a service answer as JSON text, parses it with
 * GuideInfo.From, Candidate.From or TrainStatus.From, and passes a boolean and a message to the
 * caller's check callback; headings and a key count go to the line callback. Run checks how
 * answers are read, the first card and when the guide opens, then calls Screens, Retrain,
 * ExtraUse, MonitorChecks and KeysNote in that order. The helpers TrainJ, Train, SignedInGuide,
 * Info, Styles and NewChoice build the JSON and the expected values used across the sections.
 * MonitorChecks drives one monitor through a fixed sequence, so its checks depend on the calls
 * made before them.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PelraTia.App.Services;

/// <summary>
/// The selftests of the guide: how the service's answers are read, and what the guide's
/// screens do with them.
/// </summary>
public static class GuideSelftest
{
    /// <summary>
    /// A me.training value with state none, nothing running, no candidates and no last result. The
    /// opens table passes it to Info so that the guide's decision rests on the train gate and the
    /// style flag alone.
    /// </summary>
    const string NoTraining = "{\"state\": \"none\", \"running\": null, \"candidates\": 0, \"last\": null}";

    /// <summary>
    /// Entry point. check(ok, message) records one result and line(text) prints. Every check's
    /// message begins with a section prefix, so a failure can be traced to its case.
    /// </summary>
    public static void Run(Action<bool, string> check, Action<string> line)
    {
        // Receives the out value of the TryGetValue call on the uses map further down. It is
        // declared here because the static local function below cannot be followed by an inline
        // out declaration inside the check's expression.
        string stated;
        // Builds a full thirty-day window with all three places used. A null nextFree is written
        // as the JSON literal null. A number is written as plain millisecond digits, so the reader
        // must take values past the 32-bit range.
        static string Window(long? nextFree)
            => "{\"days\": 30, \"limit\": 3, \"used\": 3, \"next_free_at\": " + (nextFree?.ToString() ?? "null") + "}";

        line("");
        // The label printed above this group of results. It does not affect any check.
        line("--- the guide after a purchase (1.0.3) ---");
        // A fixed instant in Unix milliseconds is used as "now", so the day counts below do not
        // depend on the clock. For example, 1790432000000 − 1790000000000 = 432,000,000 ms, which
        // is exactly five days.
        var now = DateTimeOffset.FromUnixTimeMilliseconds(1790000000000);
        (string, string, GuideRules.Card)[] cards =
        [
            // (line, server's answer, the card it reads)
            ("can start with three left", Train(null), new GuideRules.Card("ok", 3, null, null)),
            ("can start, no cap (a development bypass)", Train(null).Replace("\"remaining\": 3", "\"remaining\": null"), GuideRules.Card.None),
            ("not entitled", Train("not_entitled"), new GuideRules.Card("blocked", null, "not_entitled", null)),
            ("the plan's trainings used", Train("train_allowance_used"), new GuideRules.Card("blocked", null, "train_allowance_used", null)),
            ("a training is running", Train("job_busy"), new GuideRules.Card("blocked", null, "job_busy", null)),
            ("three in thirty days, five days to a place", Train("quota_exceeded", window: Window(1790432000000)), new GuideRules.Card("blocked", null, "quota_exceeded", 5)),
            ("four and a half days: counted up to five", Train("quota_exceeded", window: Window(1790388800000)), new GuideRules.Card("blocked", null, "quota_exceeded", 5)),
            ("a place opens in two hours: one day, not none", Train("quota_exceeded", window: Window(1790007200000)), new GuideRules.Card("blocked", null, "quota_exceeded", 1)),
            ("a date already past: one day", Train("quota_exceeded", window: Window(1789913600000)), new GuideRules.Card("blocked", null, "quota_exceeded", 1)),
            ("a gate the app does not know yet", Train("other"), new GuideRules.Card("blocked", null, "other", null)),
            ("blocked with no key at all is still blocked", Train("x").Replace("\"blocked_by\": \"x\"", "\"blocked_by\": null"), new GuideRules.Card("blocked", null, "other", null)),
        ];
        // Each tuple gives a label, the raw train JSON and the card expected from it, read at
        // now without the copy flag.
        foreach (var (item, json, expected) in cards)
        {
            // The copy flag is false, so every row exercises the first card as it was before the
            // style choice. The expected values for the window rows trace as follows: 4.5 days
            // rounds up to 5, two hours gives 1, and a time one day in the past also gives 1,
            // never 0.
            var card = GuideRules.CardOf(Info(json), now, false);
            // The card is a record, so == compares state, remaining, gate and days member by
            // member. The message includes the card that was read, which makes a wrong field
            // visible.
            check(card == expected, $"guide: {item}: card read as {card}");
        }
        // With no answer at all, and no now, the result must be the None card rather than an
        // exception.
        check(GuideRules.CardOf(null, null, false) == GuideRules.Card.None, "guide: no answer at all must be no card");
        // A train value of JSON null stands for a service that does not send train yet. Info still
        // wraps it in a signed-in answer, so only the missing train leads to None.
        check(GuideRules.CardOf(Info("null"), null, false) == GuideRules.Card.None, "guide: an older service (no train) must be no card");
        // A train that has entitled and can_start but no window must also give None. The window is
        // therefore required before any card is built.
        check(GuideRules.CardOf(Info("{\"entitled\": true, \"can_start\": true}"), null, false) == GuideRules.Card.None,
            "guide: a train without its window must be no card");

        {
            // A signed-out answer is accepted with only signed_in present. The train, training and
            // uses members are not needed in this case.
            var sign = GuideInfo.From(JsonNode.Parse("{\"signed_in\": false}"));
            check(sign is { SignedIn: false }, "guide: a signed-out answer was not read");
            // From returns null when signed_in is absent, even if other guide members are present.
            // This is how answers from other routes are kept out.
            check(GuideInfo.From(JsonNode.Parse("{\"has_style\": true}")) == null, "guide: an answer without signed_in is not this route's");
            // A JSON array also gives null rather than throwing. Only an object can be this
            // route's answer.
            check(GuideInfo.From(JsonNode.Parse("[]")) == null, "guide: an array is not this route's answer");
            // Train("job_busy") writes "open": null. The replace puts a running job in its place,
            // because that helper, unlike TrainJ, never fills open.
            var running = Info(Train("job_busy").Replace(
                "\"open\": null", "\"open\": {\"id\": \"J1\", \"sid\": \"onb-9\", \"status\": \"running\", \"created_at\": 1}"));
            // GuideRunning is compared with three values. The created_at member in the JSON is not
            // among them, so it is not part of what the check expects.
            check(running?.Train?.Open == new GuideRunning("J1", "onb-9", "running"), "guide: the running training was not read");
            // Info maps onb-1 to work_mail. The check reads that entry back through TryGetValue
            // into stated.
            check(running?.Uses.TryGetValue("onb-1", out stated) == true && stated == "work_mail", "guide: the uses were not read");
            // 1790432000000 does not fit in an int. The check converts the expected value with
            // FromUnixTimeMilliseconds, so a reader that truncated the number or treated it as
            // seconds would fail.
            var date = Info(Train("quota_exceeded", window: Window(1790432000000)))?.Train?.NextFreeAt;
            check(date.HasValue && date.Value == DateTimeOffset.FromUnixTimeMilliseconds(1790432000000),
                "guide: the date a place opens (milliseconds, beyond a 32-bit integer) was not read");
            // Passes a me.training in the ready state with two candidates. It is reused below as
            // the candidates-waiting row of the opens table.
            var trained = Info(Train(null), false,
                "{\"state\": \"ready\", \"running\": null, \"candidates\": 2, \"last\": {\"status\": \"done\", \"at\": 1, \"error\": null}}");
            // The expected GuideTraining holds the last result's status string ("done"), not the
            // whole last object. The at and error members of last are not compared.
            check(trained?.Training == new GuideTraining("ready", null, 2, "done"), "guide: me.training was not read");

            (string, GuideInfo?, bool, bool)[] opens =
            [
                ("an older server, nothing training here", null, false, true),
                ("an older server, a training running here", null, true, false),
                ("no style, nothing on its way", Info(Train(null), false, NoTraining), false, true),
                ("a style in another writing language", Info(Train(null), true, NoTraining), false, false),
                ("a training on another device (usage.train.open)", running, false, false),
                ("me.training says training", Info(Train(null), false, "{\"state\": \"training\", \"running\": {\"id\": \"J1\", \"sid\": \"onb-9\", \"status\": \"queued\", \"created_at\": 1}, " +
                    "\"candidates\": 0, \"last\": null}"), false, false),
                ("candidates are waiting", trained, false, false),
                ("no style, a training running here", Info(Train(null), false, NoTraining), true, false),
                // A person the service would refuse is told why by the card.
                ("cannot start (not bought): the card tells it, so the guide still opens",
                    Info(Train("not_entitled"), false, NoTraining), false, true),
            ];
            // Each row is (label, answer, a training on its way on this device, expected). The
            // expectations show that any training in flight blocks opening: here, on another
            // device, through me.training, or as waiting candidates. A style in another language
            // also blocks it. A refused gate such as not_entitled still opens, because the card
            // explains the refusal.
            foreach (var (item, info, onItsWay, expected) in opens)
            {
                // OpensByItself gets only the parsed answer and the local flag. With a null
                // answer, the local flag alone decides the result.
                check(GuideRules.OpensByItself(info, onItsWay) == expected, $"guide: opens by itself — {item}: expected {expected}");
            }

            // The three candidates cover a use that is present, a member that is missing, and an
            // empty string. The third also omits date.
            var withUse = Candidate.From(JsonNode.Parse("{\"profile\": \"onb-1.c1\", \"n\": 1, \"training\": \"onb-1\", \"date\": \"2026-10-04\", \"use\": \"work_mail\"}"));
            var withoutUse = Candidate.From(JsonNode.Parse("{\"profile\": \"onb-2.c1\", \"n\": 1, \"training\": \"onb-2\", \"date\": \"2026-10-04\"}"));
            var emptyUse = Candidate.From(JsonNode.Parse("{\"profile\": \"onb-3.c1\", \"n\": 1, \"training\": \"onb-3\", \"use\": \"\"}"));
            // The null-conditional reads mean that a From returning null would also give a null
            // use. The first candidate, whose use must equal work_mail, is the part that proves
            // parsing took place.
            check(withUse?.Use == "work_mail" && withoutUse?.Use == null && emptyUse?.Use == null, "guide: a candidate's use was not read");
        }

        // The remaining sections run after the reading checks and share nothing with them except
        // the two callbacks.
        Screens(check, line);
        Retrain(check);
        ExtraUse(check);
        MonitorChecks(check);
        // KeysNote runs last and only prints a count. It records no pass or fail.
        KeysNote(line);
    }

    /// <summary>
    /// Checks how the optional retrain offer inside train is read and what it drives: the price
    /// offered on the used-up card, the refusal text, the held line, and the buy link.
    /// </summary>
    static void Retrain(Action<bool, string> check)
    {
        // An offer that can be bought: price 3000, none held, no refusal reason. The other cases
        // are built from it by text replacement, so the exact spacing in this literal must match
        // the replace patterns.
        const string Buyable = "{\"price\": 3000, \"held\": 0, \"expires_at\": null, \"can_buy\": true, \"reason\": null, " +
            "\"next_free_at\": null, \"bought\": 0, \"used\": 0}";
        // One held retrain with an expiry in milliseconds and reason already_held. With it the
        // card can start even though nothing more can be bought.
        const string HeldOne = "{\"price\": 3000, \"held\": 1, \"expires_at\": 1801234567000, \"can_buy\": false, \"reason\": \"already_held\", " +
            "\"next_free_at\": null, \"bought\": 1, \"used\": 0}";
        void Check(bool ok, string what) => check(ok, "retrain: " + what);
        // Cuts the closing brace off the train JSON and appends a retrain member. This works only
        // while the train text ends in "}" with nothing after it, which holds for TrainJ and
        // Train.
        static string With(string train, string retrain) => train[..^1] + ", \"retrain\": " + retrain + "}";
        // Replaces only the can_buy and reason pair. The price, held and counts stay as in
        // Buyable.
        static string BuyWith(string change)
            => Buyable.Replace("\"can_buy\": true, \"reason\": null", change);
        // The used-up gate with all three of three done, so remaining is 0. This is the only card
        // on which a retrain is offered.
        var base0 = TrainJ("train_allowance_used", 3, 3);
        var read = SignedInGuide(With(base0, Buyable))?.Train?.Retrain;
        // GuideRetrain is compared as (can_buy, price, held, expires_at, reason). In Buyable the
        // last two are null.
        Check(read == new GuideRetrain(true, 3000, 0, null, null), $"the service's retrain was not read ({read})");
        Check(GuideRules.RetrainOffer(SignedInGuide(With(base0, Buyable))) == 3000,
            "a used-up card that can buy must offer the price");
        // Replacing "3000" affects only the price, because no other member of Buyable contains
        // those digits. The offer must be whatever price the service sends, not a fixed amount.
        Check(GuideRules.RetrainOffer(SignedInGuide(With(base0, Buyable.Replace("3000", "1500")))) == 1500,
            "Platinum's price must be the service's");
        // A service that says the offer cannot be bought gives no offer, even though the price is
        // still present.
        Check(GuideRules.RetrainOffer(SignedInGuide(With(base0, BuyWith("\"can_buy\": false, \"reason\": \"payments_off\"")))) is null,
            "a retrain the service says cannot be bought must not be offered");
        // The same used-up train with no retrain member gives null rather than a default price.
        Check(GuideRules.RetrainOffer(SignedInGuide(base0)) is null, "an older service (no retrain) must not offer one");
        // The thirty-day quota card and a card that can start both get no offer, even with a
        // buyable retrain attached. Only train_allowance_used offers one.
        Check(GuideRules.RetrainOffer(SignedInGuide(With(TrainJ("quota_exceeded"), Buyable))) is null,
            "only the used-up card offers buying (the thirty days' card says its own)");
        Check(GuideRules.RetrainOffer(SignedInGuide(With(TrainJ(null), Buyable))) is null, "a card that can start offers nothing");
        // Only three reasons have refusal keys of their own. Every other reason, including one the
        // app does not know, gives null, and the used-up card then shows its own text. In every
        // case there is no offer.
        foreach (var (reason, key) in new (string, string?)[]
        {
            ("no_monthly", "guide_blocked_retrain_no_subscription"),
            ("past_due", "guide_blocked_retrain_past_due"),
            ("purchase_pending", "guide_blocked_purchase_pending"),
            ("payments_off", null),
            ("no_plan", null),
            ("included_left", null),
            ("already_held", null),
            ("something_new", null),
        })
        {
            var info = SignedInGuide(With(base0, BuyWith("\"can_buy\": false, \"reason\": \"" + reason + "\"")));
            Check(GuideRules.RetrainOffer(info) is null && GuideRules.RetrainRefusalKey(info) == key,
                $"{reason}: no offer, the text {key ?? "of the used-up card"} ({GuideRules.RetrainRefusalKey(info)})");
        }
        // A buyable offer gives no refusal key, so the buy card and a refusal line never appear
        // together.
        Check(GuideRules.RetrainRefusalKey(SignedInGuide(With(base0, Buyable))) is null,
            "can buy is no refusal text");
        // A refusal reason on a card other than the used-up one gives no key. The thirty-day card
        // keeps its own wording.
        Check(GuideRules.RetrainRefusalKey(SignedInGuide(With(TrainJ("quota_exceeded"),
            BuyWith("\"can_buy\": false, \"reason\": \"no_monthly\"")))) is null, "only the used-up card says why none can be bought");
        // Each malformed value is a case that must be dropped: an array, can_buy as a string, a
        // price of 0 or null, held missing, and held negative. Replacing "\"held\": 0, " with the
        // trailing comma keeps the remaining JSON valid.
        foreach (var broken in new[]
        {
            "[]",
            Buyable.Replace("\"can_buy\": true", "\"can_buy\": \"yes\""),
            Buyable.Replace("\"price\": 3000", "\"price\": 0"),
            Buyable.Replace("\"price\": 3000", "\"price\": null"),
            Buyable.Replace("\"held\": 0, ", ""),
            Buyable.Replace("\"held\": 0", "\"held\": -1"),
        })
        {
            var info = SignedInGuide(With(base0, broken));
            // Only the retrain member is dropped. Train must still be read, so a bad offer never
            // hides the gate.
            Check(info?.Train is not null && info.Train.Retrain is null, "a malformed retrain must be dropped, the gate kept: " + broken);
        }
        // TrainJ(null, 1, 1) gives remaining max(0, 1 − 1) = 0. The replace sets it to 1 so that
        // the held retrain shows as one training that can start.
        var heldNow = With(TrainJ(null, 1, 1).Replace("\"remaining\": 0", "\"remaining\": 1"), HeldOne);
        Check(SignedInGuide(heldNow)?.Train?.Retrain == new GuideRetrain(false, 3000, 1, 1801234567000, "already_held"),
            "the held one was not read");
        // HeldUntil returns the held offer's expires_at unchanged in milliseconds, here
        // 1801234567000.
        Check(GuideRules.HeldUntil(SignedInGuide(heldNow)) == 1801234567000, "the held one's end was not read");
        // A buyable offer with held 0 gives no held line.
        Check(GuideRules.HeldUntil(SignedInGuide(With(TrainJ(null), Buyable))) is null,
            "none held: no held line");
        // The card reads remaining from train (1), not from the offer.
        Check(GuideRules.CardOf(SignedInGuide(heldNow), null, false) == new GuideRules.Card("ok", 1, null, null), "a held one: the card can start");
        // TrainJ(null, 1, 3) gives remaining 2. The replace raises it to 3, and with three of the
        // plan's own left, the held one gets no line of its own.
        var planLeft = With(TrainJ(null, 1, 3).Replace("\"remaining\": 2", "\"remaining\": 3"), HeldOne);
        Check(GuideRules.HeldUntil(SignedInGuide(planLeft)) is null
            && GuideRules.CardOf(SignedInGuide(planLeft), null, false) == new GuideRules.Card("ok", 3, null, null),
            $"the plan's own trainings left: no held line ({SignedInGuide(planLeft)?.Train?.Remaining})");
        // The third argument is the copy flag, false here. A used-up card with a buyable retrain
        // still turns the second entry On, because that entry leads to the card that sells the
        // retrain.
        Check(GuideRules.AnotherUseOf(SignedInGuide(With(base0, Buyable), true), false, false)
            == GuideRules.AnotherUse.On, "used up but one can be bought: the second entry leads to the card that sells it");
        Check(GuideRules.AnotherUseOf(SignedInGuide(base0, true), false, false)
            == GuideRules.AnotherUse.Off, "used up and nothing to buy: the second entry stays off");
        // The retrain buy link is the account address with ?buy=retrain appended for the given
        // language. ExtraUse checks the same pattern for ?buy=extra_use.
        var buy = QuotaPage.UrlFor("ja", QuotaBuy.Retrain);
        Check(buy == AccountPage.UrlFor("ja") + "?buy=retrain", "the buy button must open the account center with ?buy=retrain (" + buy + ")");
    }

    /// <summary>
    /// Checks the styles list and the extra-use offer: how they are read, which choice a use and
    /// language lead to, the card shown after that choice, and the second entry when the copy flag
    /// is on.
    /// </summary>
    static void ExtraUse(Action<bool, string> check)
    {
        // A member fragment (name and value, no outer braces) for an extra use that can be bought
        // for 6000. With appends it after the train's own members.
        const string ExtraBuyable = "\"extra_use\": {\"price\": 6000, \"held\": 0, \"expires_at\": null, \"can_buy\": true, \"reason\": null, " +
            "\"bought\": 0, \"used\": 0}";
        // One held style, written as the text of a JSON array element.
        const string WorkMailJa = "{\"use\": \"work_mail\", \"lang\": \"ja\"}";
        void Check(bool ok, string what) => check(ok, "extra use: " + what);
        // Like Retrain's With, except that the appended text is a ready-made "name": value
        // fragment, or several of them joined with ", ".
        static string With(string train, string more) => train[..^1] + ", " + more + "}";
        static string NotBuyable(string why)
            => ExtraBuyable.Replace("\"can_buy\": true, \"reason\": null", "\"can_buy\": false, \"reason\": \"" + why + "\"");
        // The used-up train, and one that can start with one of three done. They are used as bases
        // throughout this section.
        var usedUp = TrainJ("train_allowance_used", 3, 3);
        var available = TrainJ(null, 1, 3);
        // Styles with new_ok false and blocked_by style_slots_used: the single slot is taken by
        // work_mail in ja.
        var held = Styles(WorkMailJa, false, "style_slots_used");
        var info = SignedInGuide(With(usedUp, held + ", " + ExtraBuyable));
        // A property pattern checks new_ok and a list pattern checks that held has exactly one
        // entry with that use and language.
        Check(info?.Train?.Styles is { NewOk: false, Held: [{ Use: "work_mail", Lang: "ja" }] },
            $"the styles were not read ({info?.Train?.Styles})");
        // new_ok true while blocked_by is set does not agree. The whole styles member is dropped
        // and train is kept.
        var disagreeing = SignedInGuide(With(usedUp, Styles(WorkMailJa, true, "style_slots_used")));
        Check(disagreeing?.Train != null && disagreeing.Train.Styles == null, "new_ok and blocked_by must agree, or the styles are dropped");
        (string, string?, string, string, GuideRules.UseChoice)[] ways =
        [
            // (name, styles or null, the use, the language, choice)
            ("an older service (no styles)", null, "work_mail", "ja", new GuideRules.UseChoice("as_before", null)),
            ("the held use and language", held, "work_mail", "ja", new GuideRules.UseChoice("remake", null)),
            ("another use, slots used, can buy", held + ", " + ExtraBuyable, "blog", "ja", NewChoice("buy", 6000)),
            ("the same use in another language", held + ", " + ExtraBuyable, "work_mail", "en", NewChoice("buy", 6000)),
            ("no monthly", held + ", " + NotBuyable("no_monthly"), "blog", "ja",
                NewChoice("refused", key: "guide_blocked_extra_use_no_subscription")),
            ("past due", held + ", " + NotBuyable("past_due"), "blog", "ja",
                NewChoice("refused", key: "guide_blocked_extra_use_past_due")),
            ("purchase pending", held + ", " + NotBuyable("purchase_pending"), "blog", "ja",
                NewChoice("refused", key: "guide_blocked_purchase_pending")),
            ("payments off", held + ", " + NotBuyable("payments_off"), "blog", "ja",
                NewChoice("refused", key: "guide_blocked_style_slots_used")),
            ("no extra_use at all", held, "blog", "ja",
                NewChoice("refused", key: "guide_blocked_style_slots_used")),
            ("three tries", Styles(WorkMailJa, false, "extra_use_tries_used"), "blog", "ja", NewChoice("tries")),
            ("the first style", Styles("", true, null), "blog", "ja", NewChoice("ok")),
            ("an old style with no use is every use of its language", Styles("{\"use\": null, \"lang\": \"ja\"}", false, "style_slots_used"),
                "blog", "ja", new GuideRules.UseChoice("remake", null)),
        ];
        // A null styles value uses the used-up train as it is, which is an older service.
        // Otherwise the styles fragment is appended. Each row fixes the choice for one use and
        // language: the held pair gives remake, a new pair gives buy, a refusal key, tries, or ok,
        // and a held style with a null use counts for every use in its language.
        foreach (var (item, styles, use, language, expected) in ways)
        {
            var fromMe = styles is null ? usedUp : With(usedUp, styles);
            var choice = GuideRules.UseChoiceOf(SignedInGuide(fromMe), use, language);
            Check(choice == expected, $"{item}: {choice}, expected {expected}");
        }
        // Turns the buyable extra use into a held one that cannot be bought, with reason
        // already_held and an expiry.
        var heldExtra = ExtraBuyable.Replace("\"held\": 0, \"expires_at\": null, \"can_buy\": true, \"reason\": null",
            "\"held\": 1, \"expires_at\": 1801234567000, \"can_buy\": false, \"reason\": \"already_held\"");
        var heldExtraUse = SignedInGuide(With(usedUp, Styles(WorkMailJa, true, null) + ", " + heldExtra));
        // With a held extra use, a new use gives the ok kind and carries the held expiry as its
        // fourth value, 1801234567000.
        Check(GuideRules.UseChoiceOf(heldExtraUse, "blog", "ja") == NewChoice("ok", null, null, 1801234567000), "a held extra use: a new style can start");
        Check(GuideRules.ExtraUseHeldUntil(heldExtraUse) == 1801234567000, "the held extra use's end was not read");
        Check(GuideRules.ExtraUseHeldUntil(info) is null, "none held: no line");
        GuideRules.Card used0 = new("blocked", null, "train_allowance_used", null);
        // With the copy flag on and styles present, the first card is held back because the
        // used-up card is shown after the use is chosen. Without the flag, or with no styles, the
        // first card is shown as before.
        Check(GuideRules.CardOf(info, null, true) == GuideRules.Card.None, "used up with styles: no first card (the remake's card comes after the choice)");
        Check(GuideRules.CardOf(info, null, false) == used0, "without the copy: the first card as before");
        Check(GuideRules.CardOf(SignedInGuide(usedUp), null, true) == used0, "an older service: the first card as before");
        // job_busy blocks both paths, so the first card appears even with the copy flag on.
        Check(GuideRules.CardOf(SignedInGuide(With(TrainJ("job_busy"), held)), null, true)
            == new GuideRules.Card("blocked", null, "job_busy", null), "a training running stops both: the first card");
        // UseCardOf gives either a Card or a NewStyle, or null to go on. Choosing the held use on
        // a used-up train gives the used-up card.
        Check(GuideRules.UseCardOf(info, "work_mail", "ja", null) == new GuideRules.UseCard(used0, null), "the held use, used up: the used-up card after the choice");
        Check(GuideRules.UseCardOf(SignedInGuide(With(available, held)), "work_mail", "ja", null) is null, "the held use, can start: go on");
        // A new use with a buyable extra use gives the buy card with the price, no key and no
        // expiry.
        Check(GuideRules.UseCardOf(info, "blog", "ja", null) == new GuideRules.UseCard(null, new GuideRules.NewStyle("buy", 6000, null, null)), "a new use: the buy card");
        Check(GuideRules.UseCardOf(heldExtraUse, "blog", "ja", null) is null, "a new use with a held extra use: go on");
        // With retrain_tries_used, the first card is held back and the refusal appears only once
        // the held use is chosen.
        var tries = SignedInGuide(With(TrainJ("retrain_tries_used", 3, 3), held));
        Check(GuideRules.CardOf(tries, null, true) == GuideRules.Card.None &&
            GuideRules.UseCardOf(tries, "work_mail", "ja", null) == new GuideRules.UseCard(new GuideRules.Card("blocked", null, "retrain_tries_used", null), null),
            "three retraining tries: said after the held use is chosen");
        // With the copy flag on, the second entry follows whether anything can happen next: a new
        // style that can be bought or started, or a remake that can start, turns it On, while
        // nothing to buy turns it Off.
        foreach (var (item, fromMe, expected) in new (string, string, GuideRules.AnotherUse)[]
        {
            ("used up, a new style can be bought", With(usedUp, held + ", " + ExtraBuyable), GuideRules.AnotherUse.On),
            ("used up, a new style can start", With(usedUp, Styles(WorkMailJa, true, null)), GuideRules.AnotherUse.On),
            ("used up, nothing to buy", With(usedUp, held + ", " + NotBuyable("no_monthly")), GuideRules.AnotherUse.Off),
            ("can start a remake", With(available, held), GuideRules.AnotherUse.On),
        })
        {
            Check(GuideRules.AnotherUseOf(SignedInGuide(fromMe, true), false, true) == expected, "second entry — " + item);
        }
        // The same buyable answer with the copy flag off gives Off. The flag is what changes the
        // result.
        Check(GuideRules.AnotherUseOf(SignedInGuide(With(usedUp, held + ", " + ExtraBuyable), true), false, false)
            == GuideRules.AnotherUse.Off, "without the copy: the second entry as before");
        // The second argument is null here, where the purchase tests pass a bool. A three-tries
        // card leads to the contact page.
        Check(GuideRules.CardExit("retrain_tries_used", null, false) == GuideRules.RefusalExit.ContactPage,
            "three tries: the card leads to the contact form");
        // The two tries refusals lead to the contact page. Slots used leads to the account page.
        Check(GuideRules.RefusalExitFor("status_error_retrain_tries_used", null, false) == GuideRules.RefusalExit.ContactPage
            && GuideRules.RefusalExitFor("status_error_extra_use_tries_used", null, false) == GuideRules.RefusalExit.ContactPage
            && GuideRules.RefusalExitFor("status_error_style_slots_used", null, false) == GuideRules.RefusalExit.AccountPage,
            "the 402s' ways out");
        // The same pattern as the retrain link: the account address for the language with
        // ?buy=extra_use.
        Check(QuotaPage.UrlFor("ja", QuotaBuy.ExtraUse) == AccountPage.UrlFor("ja") + "?buy=extra_use",
            "the buy button must open the account center with ?buy=extra_use");
        // The contact address has no language segment for Japanese and an en segment for English.
        Check(SupportPage.UrlFor("ja") == "https://vendor.example/support/" && SupportPage.UrlFor("en") == "https://vendor.example/en/support/",
            "the contact form's address");
    }

    /// <summary>
    /// Builds a complete train JSON from one gate name. entitled is false only for not_entitled.
    /// remaining is included − done, floored at 0 (done 3 of 3 gives 0). open is filled only for
    /// job_busy. The window counts 3 used only for quota_exceeded. can_start is true only when no
    /// gate is given.
    /// </summary>
    internal static string TrainJ(string? blockedBy, int done = 0, int included = 3)
        => "{\"entitled\": " + (blockedBy == "not_entitled" ? "false" : "true") + ", \"included\": " + included + ", \"done\": " + done
           + ", \"remaining\": " + Math.Max(0, included - done) + ", \"open\": "
           + (blockedBy == "job_busy" ? "{\"id\": \"J1\", \"sid\": \"onb-9\", \"status\": \"running\", \"created_at\": 1}" : "null")
           + ", \"window\": {\"days\": 30, \"limit\": 3, \"used\": " + (blockedBy == "quota_exceeded" ? 3 : 0) + ", \"next_free_at\": null}, \"can_start\": "
           + (blockedBy == null ? "true" : "false") + ", \"blocked_by\": " + (blockedBy == null ? "null" : "\"" + blockedBy + "\"") + "}";

    /// <summary>
    /// Wraps a train (or JSON null) in a signed-in answer with no training and an empty uses map.
    /// hasStyle sets has_style.
    /// </summary>
    internal static GuideInfo? SignedInGuide(string? train, bool hasStyle = false)
        => GuideInfo.From(JsonNode.Parse("{\"signed_in\": true, \"has_style\": " + (hasStyle ? "true" : "false")
            + ", \"train\": " + (train ?? "null") + ", \"training\": null, \"uses\": {}, \"error\": null}"));

    /// <summary>
    /// Checks the guide's screens: the three-step band and its shape over many states, the failed
    /// screen's next step, progress figures, the use and source tables with their text keys, the
    /// second entry, the exits from refusals, and the purchase link's switches and addresses.
    /// </summary>
    static void Screens(Action<bool, string> check, Action<string> line)
    {
        void Check(bool ok, string what) => check(ok, "guide screens: " + what);
        // Shorthand for a band of the use, prepare and train step states, in that order.
        static GuideRules.Band B(GuideRules.StepState use, GuideRules.StepState prepare, GuideRules.StepState train)
            => new(use, prepare, train);
        line("");
        line("--- the guide's screens (1.0.3, U2) ---");
        // An answer that can start, reused by the band rows and the shape sweep.
        var canStart = SignedInGuide(TrainJ(null));
        (string, OnbPhase, string?, bool, GuideInfo?, GuideRules.Band?)[] bands =
        [
            ("connecting says nothing", OnbPhase.Connecting, null, false, canStart, null),
            ("unreachable says nothing", OnbPhase.Unreachable, null, false, null, null),
            ("the choice of a use: 3 now", OnbPhase.Intro, null, false, canStart,
                B(GuideRules.StepState.Current, GuideRules.StepState.Upcoming, GuideRules.StepState.Upcoming)),
            ("…with a service that says nothing", OnbPhase.Intro, null, false, null,
                B(GuideRules.StepState.Current, GuideRules.StepState.Upcoming, GuideRules.StepState.Upcoming)),
            ("…not bought: no band (the card says why)", OnbPhase.Intro, null, false,
                SignedInGuide(TrainJ("not_entitled")), null),
            ("…the plan's trainings used: no band", OnbPhase.Intro, null, false,
                SignedInGuide(TrainJ("train_allowance_used", 3, 3)), null),
            ("…three in thirty days: no band", OnbPhase.Intro, null, false,
                SignedInGuide(TrainJ("quota_exceeded")), null),
            ("…a gate the app does not know: no band", OnbPhase.Intro, null, false,
                SignedInGuide(TrainJ("other")), null),
            ("…no consent to the terms on record: no band", OnbPhase.Intro, null, false,
                SignedInGuide(TrainJ("policy_consent")), null),
            ("…a training on another device: 5 now", OnbPhase.Intro, null, false,
                SignedInGuide(TrainJ("job_busy")),
                B(GuideRules.StepState.Done, GuideRules.StepState.Done, GuideRules.StepState.Current)),
            ("the choice of the way: 4 now", OnbPhase.Route, null, false, canStart,
                B(GuideRules.StepState.Done, GuideRules.StepState.Current, GuideRules.StepState.Upcoming)),
            ("writing: 4 now", OnbPhase.Write, "write", false, canStart,
                B(GuideRules.StepState.Done, GuideRules.StepState.Current, GuideRules.StepState.Upcoming)),
            ("handing over: 4 now", OnbPhase.Upload, "upload", false, canStart,
                B(GuideRules.StepState.Done, GuideRules.StepState.Current, GuideRules.StepState.Upcoming)),
            ("the finished screen, the training under way: 5 now", OnbPhase.Done, "upload", false, canStart,
                B(GuideRules.StepState.Done, GuideRules.StepState.Done, GuideRules.StepState.Current)),
            ("the finished screen, the training done: all three done", OnbPhase.Done, "upload", true, canStart,
                B(GuideRules.StepState.Done, GuideRules.StepState.Done, GuideRules.StepState.Done)),
            ("the finished screen of the written route, done", OnbPhase.Done, "write", true, canStart,
                B(GuideRules.StepState.Done, GuideRules.StepState.Done, GuideRules.StepState.Done)),
        ];
        // Each row is (label, phase, route, training done, answer, expected band). A null expected
        // band means none is shown. Expected bands are null while connecting or unreachable, and
        // on the intro when a gate refuses. job_busy is the exception: there the band jumps to
        // step 5 as current.
        foreach (var (item, phase, route, trainDone, info, expected) in bands)
        {
            // The last argument marks a failed training. It is false for every row in this table.
            var band = GuideRules.BandOf(phase, route, trainDone, info, false);
            Check(band == expected, $"band — {item}: {band?.ToString() ?? "none"}");
        }
        // On the finished screen, a failure turns the train step Failed. The route and a null
        // answer do not change this.
        Check(GuideRules.BandOf(OnbPhase.Done, "upload", false, canStart, true)
            == B(GuideRules.StepState.Done, GuideRules.StepState.Done, GuideRules.StepState.Failed),
            "band — a failed training: ⑤ failed");
        Check(GuideRules.BandOf(OnbPhase.Done, "write", false, null, true)
            == B(GuideRules.StepState.Done, GuideRules.StepState.Done, GuideRules.StepState.Failed),
            "band — a failed training of the written route: ⑤ failed");
        // Without the failure flag, the finished screen of a start that was refused keeps step 5
        // Current.
        Check(GuideRules.BandOf(OnbPhase.Done, "write", false, null, false)
            == B(GuideRules.StepState.Done, GuideRules.StepState.Done, GuideRules.StepState.Current),
            "band — a refused start: ⑤ now, no failure mark");
        // A failure is marked on the finished screen only.
        foreach (var phase in new[] { OnbPhase.Intro, OnbPhase.Route, OnbPhase.Write, OnbPhase.Upload })
        {
            // On every phase before Done, the band must be the same with and without the failure
            // flag.
            Check(GuideRules.BandOf(phase, "upload", false, canStart, true)
                == GuideRules.BandOf(phase, "upload", false, canStart, false),
                $"band — a failure is marked on the finished screen only ({phase})");
        }
        // Current names the step that is Current or Failed. Done, Done, Failed gives Train.
        Check(B(GuideRules.StepState.Done, GuideRules.StepState.Done, GuideRules.StepState.Failed).Current
            == GuideRules.Step.Train, "band — the failed step is where the person is");
        // With retry set, the result is Retry whatever the route or error. Otherwise,
        // upload_too_little and training_purged add writing on the upload route only; the written
        // route, and a failure with no reason, start over.
        foreach (var (item, route, error, retry, expected) in new (string, string?, string?, bool, GuideRules.FailedWayOn)[]
        {
            ("the service's side failed: the same writing again", "upload", "train_failed", true, GuideRules.FailedWayOn.Retry),
            ("…on the written route too", "write", null, true, GuideRules.FailedWayOn.Retry),
            ("too little after the selection: more writing", "upload", "upload_too_little", false, GuideRules.FailedWayOn.AddWriting),
            ("the texts deleted on the way: more writing", "upload", "training_purged", false, GuideRules.FailedWayOn.AddWriting),
            ("the written route, too few pairs: a new start", "write", "pairs_too_few", false, GuideRules.FailedWayOn.StartOver),
            ("the written route, a broken session: a new start", "write", "session_invalid", false, GuideRules.FailedWayOn.StartOver),
            ("too little, but written (no upload to add to): a new start", "write", "upload_too_little", false, GuideRules.FailedWayOn.StartOver),
            ("a failure with no reason: a new start", "upload", null, false, GuideRules.FailedWayOn.StartOver),
        })
        {
            var way = GuideRules.FailedWayOnOf(route, error, retry);
            Check(way == expected, $"failed screen — {item}: {way}");
        }

        // Every band any state can give has one shape.
        GuideInfo?[] infos =
        [
            null,
            canStart,
            SignedInGuide(TrainJ("not_entitled")),
            SignedInGuide(TrainJ("train_allowance_used", 3, 3)),
            SignedInGuide(TrainJ("job_busy")),
            SignedInGuide(TrainJ("quota_exceeded")),
            SignedInGuide(TrainJ("other")),
            SignedInGuide(TrainJ("policy_consent")),
        ];
        // The sweep covers every phase, route (none, write, upload), done flag, answer and failure
        // flag.
        OnbPhase[] phases = [OnbPhase.Connecting, OnbPhase.Unreachable, OnbPhase.Intro, OnbPhase.Route, OnbPhase.Write, OnbPhase.Upload, OnbPhase.Done];
        var count = 0;
        var misshapen = new List<string>();
        foreach (var phase in phases)
        {
            foreach (var route in new string?[] { null, "write", "upload" })
            {
                foreach (var trainDone in new[] { false, true })
                {
                    foreach (var info in infos)
                    {
                        foreach (var failed in new[] { false, true })
                        {
                            // A training that is both done and failed is left out of the sweep.
                            if (trainDone && failed)
                            {
                                continue;
                            }
                            var band = GuideRules.BandOf(phase, route, trainDone, info, failed);
                            // States that show no band are skipped and not counted.
                            if (band is null)
                            {
                                continue;
                            }
                            count++;
                            GuideRules.StepState[] states = [band.Use, band.Prepare, band.Train];
                            // first is the index of the first step that is not Done. If all three
                            // are Done it becomes 3, and the expected Current is then null.
                            var first = Array.FindIndex(states, s => s != GuideRules.StepState.Done);
                            if (first < 0)
                            {
                                first = states.Length;
                            }
                            // after holds the states past that first step. None of them may be
                            // Done.
                            var after = states.Skip(first + 1);
                            GuideRules.Step? expected = first >= states.Length ? null : GuideRules.AllSteps[first];
                            // The band is well shaped when at most one step is Current or Failed,
                            // nothing after the first not-done step is Done, and that first step
                            // is Current or Failed rather than Upcoming. For example, Done,
                            // Current, Upcoming gives first 1, so Current must be the step at
                            // index 1.
                            var shaped = states.Count(s => s is GuideRules.StepState.Current or GuideRules.StepState.Failed) <= 1
                                && !after.Contains(GuideRules.StepState.Done);
                            if (shaped)
                            {
                                shaped = first == states.Length || states[first] is GuideRules.StepState.Current or GuideRules.StepState.Failed;
                            }
                            // A Failed state is also allowed only on the third step, the training.
                            var ok = shaped
                                && (!states.Contains(GuideRules.StepState.Failed) || states[2] == GuideRules.StepState.Failed)
                                && band.Current == expected;
                            if (!ok)
                            {
                                // The label lists phase, route, done and failed. Only the first
                                // three problems go into the final message.
                                misshapen.Add($"{phase}/{route ?? "-"}/done {trainDone}/failed {failed}: {band}");
                            }
                        }
                    }
                }
            }
        }
        Check(misshapen.Count == 0, "every band is of a shape (one current at most, the first that is not done, nothing done after it): "
            + string.Join("; ", misshapen.Take(3)));
        // The sweep can give up to 7 × 3 × 8 × 3 = 504 inputs once done-and-failed is skipped.
        // Requiring more than 100 bands keeps the shape check from passing with nothing in it.
        Check(count > 100, $"the shape check ran over {count} bands");
        // The step enum's integer values are 3, 4 and 5, in AllSteps order.
        Check(GuideRules.AllSteps.Select(s => (int)s).SequenceEqual(new[] { 3, 4, 5 }), "the steps are numbered 3, 4, 5 as the site and the mails number them");
        Check(GuideRules.AllSteps.Select(s => GuideRules.StepNameKey(s)).SequenceEqual(new[] { "guide_step_use", "guide_step_prepare", "guide_step_train" }),
            "the step names' keys");
        Check(new[] { GuideRules.StepState.Done, GuideRules.StepState.Current, GuideRules.StepState.Upcoming, GuideRules.StepState.Failed }
                .Select(s => GuideRules.StepStateKey(s))
                .SequenceEqual(new[] { "guide_step_state_done", "guide_step_state_current", "guide_step_state_upcoming", "guide_step_state_failed" }),
            "the step states' keys (a state is said in words too)");
        // On Write, the first pair of figures is reported with the flag true. On Upload, the
        // second pair is reported with the flag false.
        Check(GuideRules.BandProgressOf(OnbPhase.Write, 1240, 3850, 9, 9) == new GuideRules.BandProgress(true, 1240, 3850), "progress while writing");
        Check(GuideRules.BandProgressOf(OnbPhase.Upload, 9, 9, 2100, 3850) == new GuideRules.BandProgress(false, 2100, 3850), "progress while handing over");
        foreach (var phase in new[] { OnbPhase.Connecting, OnbPhase.Unreachable, OnbPhase.Intro, OnbPhase.Route, OnbPhase.Done })
        {
            // Every other phase gives null, whatever figures are passed.
            Check(GuideRules.BandProgressOf(phase, 1, 2, 3, 4) is null, $"no progress on {phase}");
        }

        // The use table.
        string[] uses = ["work_mail", "work_doc", "blog", "sns", "essay", "paper", "article"];
        // The table's ids must be the seven uses in this exact order.
        Check(GuideRules.UseGuides.Select(g => g.Id).SequenceEqual(uses), "the use table is the app's seven uses, in the app's order");
        foreach (var guide in GuideRules.UseGuides)
        {
            Check(guide.Recommended.Count > 0 && guide.Recommended.Distinct().Count() == guide.Recommended.Count, guide.Id + ": a way is marked, none twice");
            // The collect and reason keys are formed as a fixed prefix followed by the id.
            Check(guide.CollectKey == "onb_collect_" + guide.Id && guide.ReasonKey == "route_reason_" + guide.Id, guide.Id + ": the keys are made from the id");
            // UseGuideFor must return the same row object as the table, not an equal copy.
            Check(ReferenceEquals(GuideRules.UseGuideFor(guide.Id), guide), guide.Id + ": found by its id");
            // Only sns recommends both ways, upload first. Every other use recommends only upload.
            var marked = guide.Id == "sns" ? new[] { GuideRules.Way.Upload, GuideRules.Way.Write } : new[] { GuideRules.Way.Upload };
            Check(guide.Recommended.SequenceEqual(marked),
                guide.Id + ": marked " + string.Join("+", guide.Recommended) + " (a short post marks both ways, the rest the hand-over)");
        }
        // The lookup matches exactly: a null, empty, unknown, upper-case, padded or partial id
        // finds no row.
        foreach (var odd in new string?[] { null, "", "unknown", "WORK_MAIL", "work_mail ", "work" })
        {
            Check(GuideRules.UseGuideFor(odd) is null, "a use with no row (" + (odd ?? "null") + ") gets neither line");
        }
        var useKeys = GuideRules.UseGuideKeys;
        // One shared recommended mark plus two keys per use gives 1 + 2 × 7 = 15 keys, none
        // repeated.
        Check(useKeys.Count == 1 + 2 * uses.Length && useKeys.Distinct().Count() == useKeys.Count && useKeys.Contains("route_recommended"),
            "the use table asks for one mark and two lines a use, none twice");

        // The pieces the writing takes.
        foreach (var (target, warmup, length, expected) in new (int, int, int, int)[]
        {
            (3850, 300, 1000, 5),
            (3850, 300, 3550, 2),
            (3850, 300, 3551, 2),
            (3850, 300, 3549, 3),
            (3850, 4000, 500, 1),
            (3850, 0, 0, 1),
            (3850, 0, -5, 1),
            (3850, 300, 1, 3551),
            (0, 0, 100, 1),
        })
        {
            // The expected counts fit one warm-up piece plus the rest of the target divided by the
            // length and rounded up. For example, (3850 − 300) / 1000 = 3.55 rounds up to 4, plus
            // 1 gives 5. A length of 1 gives 3550 + 1 = 3551. When the warm-up covers the target,
            // or the length is 0 or negative, the count is 1.
            var pieces = GuideRules.ExpectedPieces(target, warmup, length);
            Check(pieces == expected, $"pieces for target {target}, warm-up {warmup}, length {length}: {pieces}, not {expected}");
        }
        // The built-in figure sets for the two languages. The check compares each English
        // per-piece minimum with half the Japanese one.
        var ja = UnitsTable.Fallback("ja");
        var en = UnitsTable.Fallback("en");
        Check(en.OnbPieceMin * 2 == ja.OnbPieceMin && en.OnbWarmupMin * 2 == ja.OnbWarmupMin && en.OnbTaskMin * 2 == ja.OnbTaskMin
            && en.OnbSwapKeep * 2 == ja.OnbSwapKeep && en.OnbTarget == 2000 && en.UploadMinAny == 8000,
            "the English per-piece figures are half of Japanese and the total stays 2,000 words");
        // Both totals are 2000 and both upload floors are 8000. The Japanese table has the written
        // route closed.
        Check(ja is not null && ja.OnbTarget == 2000 && ja.UploadMinAny == 8000 && ja.UploadMinFull == 8000 && !ja.WriteRoute,
            "the Japanese total is 2,000 characters; the hand-over floor is 8,000 for both and the written route reads closed");
        // Each length is in Japanese characters. English is given half that number of words, and
        // each language is checked against its own target and warm-up.
        foreach (var (length, jaExpected, enExpected) in new (int, int, int)[] { (300, 8, 14), (500, 5, 9), (800, 4, 6) })
        {
            var jaPieces = GuideRules.ExpectedPieces(ja.OnbTarget, ja.OnbWarmupMin, length);
            var enPieces = GuideRules.ExpectedPieces(en.OnbTarget, en.OnbWarmupMin, length / 2);
            Check(jaPieces == jaExpected && enPieces == enExpected,
                $"a use of {length} characters / {length / 2} words takes {jaPieces} / {enPieces} pieces, not {jaExpected} / {enExpected}");
        }

        // The places the writing is taken from.
        var sources = GuideRules.SourceChoices;
        // ShownSources is the list of enabled rows in table order. The test compares it with that
        // filter.
        var shown = GuideRules.ShownSources;
        Check(sources.Select(s => s.Id).Distinct().Count() == sources.Count, "the places' ids are unique");
        Check(shown.Select(s => s.Id).SequenceEqual(new[] { "outlook", "gmail", "word", "txt", "md", "paste", "pdf" }),
            "the places that are on (this PC's: Outlook, Gmail, Word, .txt, .md, pasting, PDF): " + string.Join(",", shown.Select(s => s.Id)));
        Check(sources.Where(s => !s.Enabled).Select(s => s.Id).SequenceEqual(new[] { "google_docs", "line", "other" }), "the places kept off");
        Check(sources.All(s => s.Id is not ("mac_mail" or "pages")), "this PC's table has no row for the Mac's Mail and Pages");
        Check(shown.SequenceEqual(sources.Where(s => s.Enabled)), "the screen lists exactly the rows that are on, in the table's order");
        // Every source has between three and five steps.
        Check(sources.All(s => s.Steps is >= 3 and <= 5), "a place has three to five steps");
        Check(sources.First(s => s.Id == "paste").PasteRedirect, "the paste place opens the paste box");
        // Every disabled row still leads to the paste box, so it is never presented as a file to
        // choose.
        Check(sources.Where(s => !s.Enabled).All(s => s.PasteRedirect), "a place that is off is told as a paste, not as a file");
        var sourceKeys = GuideRules.SourceKeys;
        Check(sourceKeys.Distinct().Count() == sourceKeys.Count, "the chooser's keys are asked for once each");
        foreach (var item in sources)
        {
            // The expected keys are built from the id and step number. At the row's OwnAt
            // position, the row's OwnKey takes the place of the shared key.
            var stepKeys = Enumerable.Range(1, item.Steps)
                .Select(n => (n == item.OwnAt ? item.OwnKey : null) ?? $"source_{item.Id}_step_{n}")
                .ToList();
            Check(item.NameKey == "source_" + item.Id + "_name" && item.StepKeys.SequenceEqual(stepKeys), item.Id + ": the keys are made from the id");
            var asked = sourceKeys.Contains(item.NameKey);
            // The name key and the step keys appear in SourceKeys exactly when the row is enabled.
            Check(asked == item.Enabled && item.StepKeys.All(k => sourceKeys.Contains(k) == item.Enabled),
                item.Id + ": its keys are asked for exactly while it is on");
        }
        var word = sources.First(s => s.Id == "word");
        // For the word row only step 1 is its own key. Step 2 keeps the shared pattern.
        Check(word.StepKey(1) == "source_word_step_1_win" && word.StepKey(2) == "source_word_step_2",
            "Word's first step is this PC's own (Explorer, not Finder); the others are the shared ones");
        var gmail = sources.First(s => s.Id == "gmail");
        // The gmail row is enabled, does not redirect to paste, and has five steps, of which only
        // the fourth is its own.
        Check(gmail.Enabled && !gmail.PasteRedirect && gmail.Steps == 5 && gmail.StepKey(4) == "source_gmail_step_4_win"
            && gmail.StepKey(3) == "source_gmail_step_3" && gmail.StepKey(5) == "source_gmail_step_5",
            "Gmail is on, leads to the .mbox file, and its fourth step is this PC's own (「すべて展開」)");
        Check(sources.Where(s => s.Id is not ("word" or "gmail")).All(s => s.OwnKey == null), "no other place has a step of its own");
        // The record copies switch one shown row off and one hidden row on. The table itself is
        // unchanged, which lets ShownIn and SourceKeysIn be checked against any table.
        var switched = sources.Select(s => s.Id switch
        {
            "outlook" => s with { Enabled = false },
            "google_docs" => s with { Enabled = true },
            _ => s,
        }).ToList();
        var shownSwitched = GuideRules.ShownIn(switched).Select(s => s.Id).ToList();
        var keysSwitched = GuideRules.SourceKeysIn(switched);
        // The count stays the same, and the switched-on row comes last because ShownIn keeps the
        // table's order.
        Check(!shownSwitched.Contains("outlook") && shownSwitched.Contains("google_docs") && shownSwitched.Count == shown.Count
            && shownSwitched.IndexOf("google_docs") == shownSwitched.Count - 1,
            "a row switched off leaves the screen, a row switched on joins it in the table's place");
        Check(!keysSwitched.Contains("source_outlook_name") && !keysSwitched.Contains("source_outlook_step_1")
            && keysSwitched.Contains("source_google_docs_name") && keysSwitched.Contains("source_google_docs_step_3"),
            "…and the keys the screen asks for follow the switch");
        var outlook = sources.First(s => s.Id == "outlook");
        // A section anchor is given only while the link flag passed in is true and the row has an
        // anchor. Some rows have none.
        Check(GuideRules.MoreAnchor(outlook, false) == null && GuideRules.MoreAnchor(outlook, true) == "outlook-windows"
            && GuideRules.MoreAnchor(sources.First(s => s.Id == "txt"), true) == null,
            "「詳しくは」 opens a section only while the page's link is on and the place has one");
        // The start page link is off in this build.
        Check(!StartPage.GuideLinkEnabled, "the start page's link is OFF in 1.0.3 (the page is not published; a later build turns it on)");
        // Url(null) gives the bare start page, and an anchor is appended after "#".
        Check(StartPage.Url(null) == "https://vendor.example/style/start/"
            && StartPage.Url("outlook-windows") == "https://vendor.example/style/start/#outlook-windows", "the start page's address");

        // The second entry into the guide.
        var signedOut = GuideInfo.From(JsonNode.Parse("{\"signed_in\": false}"));
        // An answer with a style and one of three trainings done.
        var withStyle = SignedInGuide(TrainJ(null, 1, 3), true);
        // The second entry is Hidden when nothing is signed in, when there is no train, or when
        // there is neither a style nor a past training. It is Off while a training is on its way
        // or the plan is used up. A gate the card explains still leaves it On.
        foreach (var (item, info, onItsWay, expected) in new (string, GuideInfo?, bool, GuideRules.AnotherUse)[]
        {
            ("nothing read yet", null, false, GuideRules.AnotherUse.Hidden),
            ("nobody signed in", signedOut, false, GuideRules.AnotherUse.Hidden),
            ("a service that says nothing about trainings", SignedInGuide(null, true), false, GuideRules.AnotherUse.Hidden),
            ("a person who has made no style and has no training behind them", SignedInGuide(TrainJ(null)), false, GuideRules.AnotherUse.Hidden),
            ("a style, a place left", withStyle, false, GuideRules.AnotherUse.On),
            ("a training done and no style yet in this language", SignedInGuide(TrainJ(null, 1, 3)), false, GuideRules.AnotherUse.On),
            ("a training is on its way here", withStyle, true, GuideRules.AnotherUse.Off),
            ("the plan's trainings used up", SignedInGuide(TrainJ("train_allowance_used", 3, 3), true), false, GuideRules.AnotherUse.Off),
            ("…and one on its way besides", SignedInGuide(TrainJ("train_allowance_used", 3, 3), true), true, GuideRules.AnotherUse.Off),
            ("used up, no style in this language but trainings behind", SignedInGuide(TrainJ("train_allowance_used", 3, 3)), false, GuideRules.AnotherUse.Off),
            ("one running on another device (the next screen's card says it)", SignedInGuide(TrainJ("job_busy", 1, 3), true), false, GuideRules.AnotherUse.On),
            ("three in thirty days (the card says it)", SignedInGuide(TrainJ("quota_exceeded", 1, 3), true), false, GuideRules.AnotherUse.On),
            ("not bought (the card says it)", SignedInGuide(TrainJ("not_entitled", 1, 3), true), false, GuideRules.AnotherUse.On),
            ("a gate the app does not know (the card says it)", SignedInGuide(TrainJ("other", 1, 3), true), false, GuideRules.AnotherUse.On),
        })
        {
            var got = GuideRules.AnotherUseOf(info, onItsWay, false);
            Check(got == expected, $"another use — {item}: {got}, not {expected}");
            // OffersAnotherUse must be true exactly when AnotherUseOf is On. Off and Hidden both
            // give false.
            Check(GuideRules.OffersAnotherUse(info, onItsWay, false) == (expected == GuideRules.AnotherUse.On), "another use offered — " + item);
        }
        // These pairs fix the edges: (1, 1) and anything lower give false, while (2, 1), (1, 2)
        // and (3, 0) give true.
        foreach (var (done, trainings, expected) in new (int, int, bool)[]
        {
            (0, 0, false), (1, 0, false), (0, 1, false), (1, 1, false), (2, 1, true),
            (1, 2, true), (2, 2, true), (3, 3, true), (3, 0, true),
        })
        {
            Check(GuideRules.IsLaterTraining(done, trainings) == expected, $"later training — done {done}, {trainings} trainings among the candidates: {expected}");
        }
        Check(GuideRules.AnotherUseKeys.SequenceEqual(new[] { "train_another_use", "new_session_confirm" })
            && GuideRules.AppCopyKeys.SequenceEqual(new[] { "menu_another_use", "status_open_guide" }),
            "the keys of the second entry, of the rewrite tab's way to the guide, and the menu's way into it (the app's own existing key)");

        // The ways out of a refusal.
        foreach (var (key, expected) in new (string?, GuideRules.RefusalExit)[]
        {
            ("status_error_no_profile", GuideRules.RefusalExit.Guide),
            ("status_error_quota", GuideRules.RefusalExit.AccountPage),
            ("status_error_not_entitled", GuideRules.RefusalExit.AccountPage),
            ("status_error_generic", GuideRules.RefusalExit.None),
            ("status_error_signin", GuideRules.RefusalExit.None),
            ("input_not_writing_lang", GuideRules.RefusalExit.None),
            ("", GuideRules.RefusalExit.None),
            (null, GuideRules.RefusalExit.None),
        })
        {
            // With purchase and resume both off, a missing style leads to the guide, quota and
            // not_entitled lead to the account page, and every other key (empty, null or unknown)
            // leads nowhere.
            var got = GuideRules.RefusalExitFor(key, false, false);
            Check(got == expected, $"the way out of {key ?? "no refusal"}: {got}, not {expected}");
        }
        foreach (var (key, expected) in new (string?, GuideRules.RefusalExit)[]
        {
            ("status_error_quota", GuideRules.RefusalExit.AccountPage),
            ("status_error_not_entitled", GuideRules.RefusalExit.PurchasePage),
            ("status_error_no_profile", GuideRules.RefusalExit.Guide),
            ("status_error_network", GuideRules.RefusalExit.None),
            (null, GuideRules.RefusalExit.None),
        })
        {
            // With purchase on, only not_entitled changes, and it now leads to the purchase page.
            var got = GuideRules.RefusalExitFor(key, true, false);
            Check(got == expected, $"purchase on: the way out of {key ?? "no refusal"}: {got}, not {expected}");
        }
        foreach (var (gate, purchaseOff, purchaseOn) in new (string, GuideRules.RefusalExit, GuideRules.RefusalExit)[]
        {
            ("not_entitled", GuideRules.RefusalExit.AccountPage, GuideRules.RefusalExit.PurchasePage),
            ("train_allowance_used", GuideRules.RefusalExit.AccountPage, GuideRules.RefusalExit.AccountPage),
            ("job_busy", GuideRules.RefusalExit.None, GuideRules.RefusalExit.None),
            ("quota_exceeded", GuideRules.RefusalExit.None, GuideRules.RefusalExit.None),
            ("other", GuideRules.RefusalExit.None, GuideRules.RefusalExit.None),
        })
        {
            // CardExit uses the gate names from the card rather than status keys. Only
            // not_entitled depends on the purchase switch.
            Check(GuideRules.CardExit(gate, false, false) == purchaseOff && GuideRules.CardExit(gate, true, false) == purchaseOn,
                "the first card's way out for " + gate + " is wrong");
        }
        foreach (var purchase in new[] { false, true })
        {
            // When resume is on, not_entitled goes to the resume page whether purchase is on or
            // not, both as a refusal and on the card.
            Check(GuideRules.RefusalExitFor("status_error_not_entitled", purchase, true) == GuideRules.RefusalExit.ResumePage
                && GuideRules.CardExit("not_entitled", purchase, true) == GuideRules.RefusalExit.ResumePage,
                $"resume offered (purchase {purchase}): the refusal for want of a purchase leads to the resume page");
            Check(GuideRules.RefusalExitFor("status_error_quota", purchase, true) == GuideRules.RefusalExit.AccountPage
                && GuideRules.RefusalExitFor("status_error_no_profile", purchase, true) == GuideRules.RefusalExit.Guide
                && GuideRules.CardExit("train_allowance_used", purchase, true) == GuideRules.RefusalExit.AccountPage
                && GuideRules.CardExit("job_busy", purchase, true) == GuideRules.RefusalExit.None,
                "resume offered: the other exits are unchanged");
        }
        foreach (var language in AppLanguage.Available)
        {
            // The resume address for each language is the account address with resume=1&from=app
            // appended.
            Check(ResumePage.UrlFor(language) == AccountPage.UrlFor(language) + "?resume=1&from=app",
                "the resume page for " + language + " is " + ResumePage.UrlFor(language));
        }
        Check(!ResumePage.Url.Contains('@'), "the resume link carries more than resume=1 and from=app");

        // The purchase link.
        Check(PurchaseLink.Enabled && !PurchaseLink.HiddenInStore,
            "PurchaseLink.Enabled must be true in the build that opens payments, and HiddenInStore false until a Store review refuses");
        // With the first flag off, the string "1" turns the link on and null or "0" does not. With
        // the first flag on, it is off only when both of the last two flags are true.
        Check(!PurchaseLink.Decide(false, null, false, false) && !PurchaseLink.Decide(false, "0", false, false)
            && PurchaseLink.Decide(false, "1", false, false) && PurchaseLink.Decide(true, null, false, false)
            && PurchaseLink.Decide(true, null, true, false) && !PurchaseLink.Decide(true, null, true, true)
            && PurchaseLink.Decide(true, null, false, true),
            "the purchase switch is wrong (the Store constant hides the Store build only)");
        // The menu entry appears only when both switches are on and entitled is not true. A null
        // entitled still shows it.
        foreach (var (on, cloud, entitled, expected) in new (bool, bool, bool?, bool)[]
        {
            (true, true, null, true),
            (true, true, false, true),
            (true, true, true, false),
            (false, true, null, false),
            (true, false, null, false),
        })
        {
            Check(PurchaseLink.ShowsMenuItem(on, cloud, entitled) == expected,
                $"the purchase menu entry for on={on} cloud={cloud} entitled={entitled} is not {expected}");
        }
        foreach (var step in new[] { SignInFlow.StepKind.Start, SignInFlow.StepKind.Waiting })
        {
            // The sign-in dialog's line follows the first argument only, at both steps.
            Check(PurchaseLink.ShowsInSignIn(true, step) && !PurchaseLink.ShowsInSignIn(false, step),
                $"the sign-in dialog's purchase line on the {step} step follows the switch only");
        }
        var at = new DateTime(2026, 10, 6, 12, 0, 0, DateTimeKind.Utc);
        // A look-again is due from just after the mark up to exactly thirty minutes, and not
        // before the mark or past that time. With no mark it is never due.
        Check(!PurchaseLink.ShouldRecheck(null, at) && PurchaseLink.ShouldRecheck(at, at.AddSeconds(5))
            && PurchaseLink.ShouldRecheck(at, at.AddMinutes(30)) && !PurchaseLink.ShouldRecheck(at, at.AddMinutes(30).AddSeconds(1))
            && !PurchaseLink.ShouldRecheck(at, at.AddSeconds(-1)),
            "the purchase look-again mark is wrong");
        Check(AppLanguage.Available.Length == 15, $"the site ships fifteen languages, the app lists {AppLanguage.Available.Length}");
        foreach (var language in AppLanguage.Available)
        {
            // Japanese addresses have no language segment. Every other language adds its
            // lower-cased code and a slash.
            var prefix = language == "ja" ? "" : language.ToLowerInvariant() + "/";
            Check(PurchasePage.UrlFor(language) == "https://vendor.example/" + prefix + "style/buy/?from=app",
                "the buy page for " + language + " is " + PurchasePage.UrlFor(language));
        }
        // An unknown code falls back to the English address.
        Check(PurchasePage.UrlFor("xx") == "https://vendor.example/en/style/buy/?from=app" && !PurchasePage.Url.Contains('@'),
            "a language the site does not ship gets English; the link carries no address");
        Check(!AccountPage.IsOffered("status_error_no_profile") && AccountPage.IsOffered("status_error_quota") && AccountPage.IsOffered("status_error_not_entitled"),
            "the account page is the way out of the plan's two refusals only; with no style it is the guide");
    }

    /// <summary>
    /// Drives one TrainingMonitor through watch, stop, status, forget and new-run steps. The calls
    /// are ordered, and each check reads the state left by the calls before it.
    /// </summary>
    static void MonitorChecks(Action<bool, string> check)
    {
        void Check(bool ok, string what) => check(ok, "guide screens: " + what);
        // The second argument runs each action as soon as it is handed over, so state is updated
        // before the next line reads it.
        var monitor = new TrainingMonitor(() => null, a => a(), () => Task.CompletedTask);
        Check(!monitor.IsOnItsWay && !monitor.DoneAt.HasValue && !monitor.IsDone, "a monitor that watches nothing has no training on its way and no end");
        monitor.Watch("onb-1");
        Check(monitor.IsOnItsWay && monitor.Sid == "onb-1", "a training that is watched and not answered yet is on its way");
        // ForgetFinished leaves a training that is still on its way unchanged.
        monitor.ForgetFinished();
        Check(monitor.IsOnItsWay && monitor.Sid == "onb-1", "a training on its way is not put away by the next use");
        monitor.Stop();
        Check(!monitor.IsOnItsWay, "a watch that is stopped is no training on its way");
        // IngestForSelftest feeds a status as if the service had sent it. done records DoneAt and
        // ends the on-its-way state.
        monitor.IngestForSelftest(new TrainStatus("done", null, 3480, "onb-2", null, null, null, false, false));
        Check(monitor.IsDone && monitor.DoneAt.HasValue && !monitor.IsOnItsWay, "a finished training has its end noted, and is not on its way");
        // Watching a new session id clears the previous status and DoneAt.
        monitor.Watch("onb-3");
        Check(monitor.Status is null && !monitor.DoneAt.HasValue && monitor.Sid == "onb-3" && monitor.IsOnItsWay,
            "watching another session puts away what the last one ended with");
        monitor.Stop();
        monitor.IngestForSelftest(new TrainStatus("done", null, 10, "onb-4", null, null, null, false, false));
        // After a finished training, ForgetFinished clears status, session and end together.
        monitor.ForgetFinished();
        Check(monitor.Status is null && monitor.Sid == null && !monitor.DoneAt.HasValue && !monitor.IsDone && !monitor.IsOnItsWay,
            "a finished training is put away when another use begins");
        monitor.IngestForSelftest(new TrainStatus("failed", null, 10, "onb-5", "upload_too_little", null, null, false, false));
        Check(!monitor.IsOnItsWay && !monitor.DoneAt.HasValue, "a failed training is not on its way and has no end noted");
        // A status in the none state that carries an error key is a refusal to start. The key is
        // exposed as RefusalKey and nothing is marked on its way.
        monitor.IngestForSelftest(new TrainStatus("none", null, 0, "onb-6", "status_error_train_allowance_used", null, null, false, false));
        Check(monitor.RefusalKey == "status_error_train_allowance_used" && !monitor.IsOnItsWay,
            "a refusal to start is read as its key and is not a training on its way");
        Check(!monitor.CanRetry, "a refusal to start offers no 「やり直す」");
        monitor.IngestForSelftest(new TrainStatus("failed", null, 10, "onb-5", "upload_too_little", null, null, false, false));
        Check(!monitor.CanRetry, "a failure without the server's retry offers no 「やり直す」");
        // From reads retry only on the failed state and only as the JSON boolean true. On done it
        // is false, and the string "yes" also gives false.
        var retryable = TrainStatus.From(new JsonObject { ["state"] = "failed", ["error"] = "status_error_generic", ["retry"] = true }, "onb-7");
        var doneRetry = TrainStatus.From(new JsonObject { ["state"] = "done", ["retry"] = true }, "onb-8");
        var wordRetry = TrainStatus.From(new JsonObject { ["state"] = "failed", ["retry"] = "yes" }, "onb-9");
        Check(retryable?.Retry == true && doneRetry?.Retry == false && wordRetry?.Retry == false, "retry is read only on failed, and only as true");
        monitor.IngestForSelftest(retryable);
        Check(monitor.CanRetry, "a failure the server marks retry offers 「やり直す」");
        // WatchNewRun on the same session clears the failure and watches afresh.
        monitor.WatchNewRun("onb-7");
        Check(monitor.Status is null && !monitor.IsFailed && monitor.Sid == "onb-7" && monitor.IsOnItsWay,
            "starting a failed session again puts the failure away and watches it afresh");
        monitor.Stop();
    }

    /// <summary>
    /// Prints how many of the guide's copy keys are not yet in the Strings required lists. It is
    /// only a note and checks nothing.
    /// </summary>
    static void KeysNote(Action<string> line)
    {
        var onb = GuideRules.OnbCopyKeys.Where(k => !Strings.OnbRequired.Contains(k)).ToList();
        var app = GuideRules.AppCopyKeys.Where(k => !Strings.Required.Contains(k)).ToList();
        line($"  guide: keys asked for and not yet in the required lists: onboarding {onb.Count} of {GuideRules.OnbCopyKeys.Count}, "
            + $"app {app.Count} of {GuideRules.AppCopyKeys.Count}");
    }

    /// <summary>
    /// Always sends entitled true, three included, none done, three remaining and no open job. The
    /// gate only sets can_start and blocked_by. window can be replaced, and extra is inserted
    /// before the closing brace, so it must start with a comma.
    /// </summary>
    internal static string Train(string? blockedBy, string extra = "", string window = "{\"days\": 30, \"limit\": 3, \"used\": 0, \"next_free_at\": null}")
        => "{\"entitled\": true, \"included\": 3, \"done\": 0, \"remaining\": 3, \"open\": null, \"window\": " + window
           + ", \"can_start\": " + (blockedBy == null ? "true" : "false")
           + ", \"blocked_by\": " + (blockedBy == null ? "null" : "\"" + blockedBy + "\"") + extra + "}";

    /// <summary>
    /// Like SignedInGuide, except that the uses map onb-1 to work_mail and the training state can be supplied.
    /// </summary>
    internal static GuideInfo? Info(string trainJson, bool hasStyle = false, string training = "null")
        => GuideInfo.From(JsonNode.Parse("{\"signed_in\": true, \"has_style\": " + (hasStyle ? "true" : "false")
            + ", \"train\": " + trainJson + ", \"training\": " + training + ", \"uses\": {\"onb-1\": \"work_mail\"}, \"error\": null}"));

    /// <summary>
    /// Returns a "styles" member fragment rather than an object. held is inserted as is into the
    /// array, so an empty string gives an empty list.
    /// </summary>
    internal static string Styles(string held, bool newOk, string? blocked)
        => "\"styles\": {\"held\": [" + held + "], \"slots\": 1, \"new_ok\": " + (newOk ? "true" : "false")
           + ", \"blocked_by\": " + (blocked == null ? "null" : "\"" + blocked + "\"") + "}";

    /// <summary>
    /// The expected choice for a use that is new. kind, price, key and expiry fill the NewStyle in
    /// that order.
    /// </summary>
    internal static GuideRules.UseChoice NewChoice(string kind, int? price = null, string? key = null, double? until = null)
        => new("new", new GuideRules.NewStyle(kind, price, key, until));
}
