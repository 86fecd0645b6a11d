
/*
 * Turns a guide status snapshot (a GuideInfo with its Train, Styles, Retrain and ExtraUse parts)
 * into display decisions: card kinds, offers, text keys, the states of the three onboarding steps,
 * and where a refusal leads next. CardOf and UseChoiceOf both read the same Train data, and
 * UseCardOf joins their results into one use card. BandOf reuses CardOf for the Intro phase.
 * Static tables of use guides and source choices feed the key lists that OnbCopyKeys gathers. Only
 * the refusal exits read state outside their arguments, through PurchaseLink.IsOn and
 * AccountPage.IsOffered.
 */
namespace PelraTia.App.Services;

public static class GuideRules
{
    /// <summary>
    /// Several of these constants are reused as values by the tables below: NoSubscriptionKey,
    /// PastDueKey and PurchasePendingKey fill NotBuyableTexts, and the extra-use and retrain keys
    /// are gathered in UseCardKeys.
    /// </summary>
    public const string RetrainBuyKey = "guide_blocked_retrain_buy_pattern";
    public const string RetrainButtonKey = "guide_buy_retrain_button";
    public const string HeldKey = "guide_ok_retrain_held_pattern";
    public const string NoSubscriptionKey = "guide_blocked_retrain_no_subscription";
    public const string PastDueKey = "guide_blocked_retrain_past_due";
    public const string ExtraUseBuyKey = "guide_blocked_extra_use_buy_pattern";
    public const string ExtraUseButtonKey = "guide_buy_extra_use_button";
    public const string ExtraUseHeldKey = "guide_ok_extra_use_held_pattern";
    public const string StyleSlotsUsedKey = "guide_blocked_style_slots_used";
    public const string ExtraUseTriesKey = "guide_blocked_extra_use_tries_used";
    public const string RetrainTriesKey = "guide_blocked_retrain_tries_used";
    public const string PurchasePendingKey = "guide_blocked_purchase_pending";
    public const string ContactButtonKey = "guide_contact_button";
    public const string HeldBadgeKey = "use_badge_held";
    public const string PolicyConsentReason = "policy_consent";
    public const string PolicyConsentKey = "guide_blocked_policy_consent";
    public const string AnotherUseMenuKey = "menu_another_use";
    public const string GuideMenuKey = "menu_onboarding";
    public const string StyleSlotsStatusKey = "status_error_style_slots_used";
    public const string RetrainTriesStatusKey = "status_error_retrain_tries_used";
    public const string ExtraUseTriesStatusKey = "status_error_extra_use_tries_used";
    public const string ContactOpenKey = "status_open_contact";
    public const string OpenGuideKey = "status_open_guide";

    /// <summary>
    /// Maps a retrain's refusal reason to its text key; a reason not listed here makes
    /// RetrainRefusalKey return null, for example "past_due" gives PastDueKey.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> NotBuyableTexts =
        new Dictionary<string, string>
        {
            ["no_monthly"] = NoSubscriptionKey,
            ["past_due"] = PastDueKey,
            ["purchase_pending"] = PurchasePendingKey,
        };

    /// <summary>
    /// The extra-use counterpart of NotBuyableTexts; purchase_pending shares its key with retrain,
    /// and UseChoiceOf falls back to StyleSlotsUsedKey for any reason not listed.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> ExtraUseRefusalTexts =
        new Dictionary<string, string>
        {
            ["no_monthly"] = "guide_blocked_extra_use_no_subscription",
            ["past_due"] = "guide_blocked_extra_use_past_due",
            ["purchase_pending"] = PurchasePendingKey,
        };

    /// <summary>
    /// Blocking reasons for which CardOf shows no card in per-use mode, once styles are reported
    /// and training cannot start.
    /// </summary>
    public static readonly HashSet<string> RemakeOnlyGates =
    [
        "train_allowance_used",
        "quota_exceeded",
        "retrain_tries_used",
    ];

    public static readonly IReadOnlyList<string> UseCardKeys =
    [
        ExtraUseBuyKey,
        ExtraUseButtonKey,
        StyleSlotsUsedKey,
        ExtraUseTriesKey,
        RetrainTriesKey,
        ContactButtonKey,
    ];

    /// <summary>
    /// Kind is "none", "ok" with Remaining, or "blocked" with Reason and DaysLeft, as TrainCard
    /// builds them.
    /// </summary>
    public sealed record Card(
        string Kind,
        int? Remaining = null,
        string? Reason = null,
        int? DaysLeft = null)
    {
        public static readonly Card None = new("none");
    }

    /// <summary>
    /// Kind is "ok", "tries", "buy" with Price, or "refused" with Key, as UseChoiceOf builds them.
    /// </summary>
    public sealed record NewStyle(
        string Kind,
        int? Price = null,
        string? Key = null,
        double? HeldUntil = null);

    /// <summary>
    /// Kind is "as_before", "remake" or "new"; New is set only for "new".
    /// </summary>
    public sealed record UseChoice(string Kind, NewStyle? New = null);

    public static Card CardOf(GuideInfo? g,
        DateTimeOffset? now = null,
        bool perUse = false)
    {
        var t = g?.Train;
        if (t is null) return Card.None;
        // Per-use mode leaves remake-only blocks without a card; every other case goes through
        // TrainCard.
        if (perUse && t.Styles is not null && !t.CanStart)
        {
            var b = t.BlockedBy;
            if (b is not null && RemakeOnlyGates.Contains(b)) return Card.None;
        }
        return TrainCard(t, now);
    }

    private static Card TrainCard(GuideTrain t, DateTimeOffset? now)
    {
        // A startable train with no Remaining count yields Card.None rather than an "ok" card
        // without a number.
        if (t.CanStart)
            return t.Remaining is int left ? new Card("ok", left) : Card.None;

        // Days are rounded up and never below 1: 30 hours ahead is 1.25 days, giving 2; a time
        // already passed gives 0 or less and is raised to 1.
        int? daysLeft = t.NextFreeAt is DateTimeOffset next
            ? Math.Max(1, (int)Math.Ceiling((next - (now ?? DateTimeOffset.UtcNow)).TotalDays))
            : null;
        // A block with no reported reason reads as "other".
        return new Card("blocked", Reason: t.BlockedBy ?? "other", DaysLeft: daysLeft);
    }

    /// <summary>
    /// A price is offered only when training is blocked by the used train allowance and the retrain
    /// can be bought; any other state gives null.
    /// </summary>
    public static int? RetrainOffer(GuideInfo? g)
    {
        var t = g?.Train;
        if (t is null || t.CanStart || t.BlockedBy != "train_allowance_used") return null;
        return t.Retrain is { CanBuy: true } r ? r.Price : null;
    }

    /// <summary>
    /// The companion of RetrainOffer for the same blocked state: it gives a key only when the
    /// retrain cannot be bought and its reason is in NotBuyableTexts.
    /// </summary>
    public static string? RetrainRefusalKey(GuideInfo? g)
    {
        var t = g?.Train;
        if (t is null || t.CanStart || t.BlockedBy != "train_allowance_used") return null;
        return t.Retrain is { CanBuy: false, Reason: string reason }
            && NotBuyableTexts.TryGetValue(reason, out var key) ? key : null;
    }

    /// When the held retrain slots expire, shown only while no more slots remain than are held.
    public static double? HeldUntil(GuideInfo? g)
    {
        var t = g?.Train;
        if (t is null || !t.CanStart) return null;
        var r = t.Retrain;
        if (r is null || r.Held <= 0) return null;
        // A missing Remaining counts as equal to Held; with Remaining 3 and Held 2 the result is
        // null, with Remaining 2 and Held 2 it is ExpiresAt.
        return (t.Remaining ?? r.Held) <= r.Held ? r.ExpiresAt : null;
    }

    /// <summary>
    /// Checks in order: no train or no styles gives "as_before", an existing style for this use and
    /// language gives "remake", new styles allowed gives "new"/"ok", and otherwise the Styles block
    /// reason decides.
    /// </summary>
    public static UseChoice UseChoiceOf(GuideInfo? g, string use, string lang)
    {
        var t = g?.Train;
        var styles = t?.Styles;
        if (t is null || styles is null) return new UseChoice("as_before");
        if (styles.Has(use, lang)) return new UseChoice("remake");
        if (styles.NewOk)
        {
            var extra = t.ExtraUse;
            // The held expiry is passed on only while the extra use holds at least one slot.
            return new UseChoice("new", new NewStyle("ok",
                HeldUntil: extra is null || extra.Held <= 0 ? null : extra.ExpiresAt));
        }

        switch (styles.BlockedBy)
        {
            case "extra_use_tries_used":
                return new UseChoice("new", new NewStyle("tries"));
            case "style_slots_used":
                if (t.ExtraUse is { CanBuy: true, Price: int price })
                    return new UseChoice("new", new NewStyle("buy", price));
                // Leaving the switch here, when the extra use cannot be bought or has no price,
                // leads to the refusal built below.
                break;
            default:
                return new UseChoice("as_before");
        }

        // A refusal reason found in ExtraUseRefusalTexts picks its own key; no reason or an
        // unknown one shows StyleSlotsUsedKey.
        var reason = t.ExtraUse?.Reason;
        var key = reason is not null && ExtraUseRefusalTexts.TryGetValue(reason, out var text)
            ? text
            : StyleSlotsUsedKey;
        return new UseChoice("new", new NewStyle("refused", Key: key));
    }

    /// <summary>
    /// Builds a card only where something stands in the way: a blocked train card for a remake, or
    /// a non-"ok" NewStyle for a new use; everything else returns null.
    /// </summary>
    public static UseCard? UseCardOf(GuideInfo? g, string use, string lang, DateTimeOffset? now = null)
    {
        var choice = UseChoiceOf(g, use, lang);
        if (choice.Kind == "remake")
        {
            var t = g?.Train;
            if (t is null) return null;
            // Calls TrainCard directly, so a remake shows its block even for the remake-only gates
            // that CardOf hides in per-use mode.
            var card = TrainCard(t, now);
            return card.Kind == "blocked" ? new UseCard(card) : null;
        }
        if (choice.Kind == "new" && choice.New is { } style && style.Kind != "ok")
            return new UseCard(New: style);
        return null;
    }

    /// <summary>
    /// Gives the same expiry that UseChoiceOf attaches to a "new"/"ok" choice, but without needing
    /// a use or language.
    /// </summary>
    public static double? ExtraUseHeldUntil(GuideInfo? g)
    {
        var t = g?.Train;
        if (t is null || t.Styles is not { NewOk: true }) return null;
        return t.ExtraUse is { Held: > 0 } extra ? extra.ExpiresAt : null;
    }

    /// Whether the guide opens on its own: not once a style exists or a training is open or running.
    public static bool OpensByItself(GuideInfo? g, bool trainingRunningHere)
    {
        if (g is not null)
        {
            if (g.HasStyle) return false;
            // An open train or a training in state "training" or "ready" counts as busy; a null
            // guide falls through to the local flag alone.
            var busy = g.Train?.Open is not null || g.Training?.State is "training" or "ready";
            if (busy) return false;
        }
        return !trainingRunningHere;
    }

    /// <summary>
    /// Any value other than Use or Prepare maps to the train key.
    /// </summary>
    public static string StepNameKey(Step step) => step switch
    {
        Step.Use => "guide_step_use",
        Step.Prepare => "guide_step_prepare",
        _ => "guide_step_train",
    };

    /// <summary>
    /// Any value not listed, Upcoming included, maps to the upcoming key.
    /// </summary>
    public static string StepStateKey(StepState state) => state switch
    {
        StepState.Done => "guide_step_state_done",
        StepState.Current => "guide_step_state_current",
        StepState.Failed => "guide_step_state_failed",
        _ => "guide_step_state_upcoming",
    };

    /// <summary>
    /// Connecting and Unreachable show no band, and Route, Write and Upload put Prepare as current;
    /// any other phase has the first two steps done.
    /// </summary>
    public static Band? BandOf(OnbPhase phase, string route, bool trainingDone, GuideInfo? guide,
        bool trainingFailed = false)
    {
        switch (phase)
        {
            case OnbPhase.Connecting:
            case OnbPhase.Unreachable:
                return null;
            case OnbPhase.Intro:
                var card = CardOf(guide);
                // At Intro a job_busy block shows the Train step as current; any other block hides
                // the band.
                if (card.Kind == "blocked")
                    return card.Reason == "job_busy"
                        ? new Band(StepState.Done, StepState.Done, StepState.Current)
                        : null;
                return new Band(StepState.Current, StepState.Upcoming, StepState.Upcoming);
            case OnbPhase.Route:
            case OnbPhase.Write:
            case OnbPhase.Upload:
                return new Band(StepState.Done, StepState.Current, StepState.Upcoming);
            default:
                // trainingDone wins over trainingFailed when both are true.
                return new Band(StepState.Done, StepState.Done,
                    trainingDone ? StepState.Done : trainingFailed ? StepState.Failed : StepState.Current);
        }
    }

    /// <summary>
    /// Retry wins whenever allowed; AddWriting needs the upload route and a failure key listed in
    /// AddWritingFailures.
    /// </summary>
    public static FailedWayOn FailedWayOnOf(string route, string? failureKey, bool canRetry)
    {
        if (canRetry) return FailedWayOn.Retry;
        if (route == "upload" && failureKey is not null && AddWritingFailures.Contains(failureKey))
            return FailedWayOn.AddWriting;
        return FailedWayOn.StartOver;
    }

    /// <summary>
    /// Write counts characters against the target (Written true), and Upload counts counted items
    /// against need (Written false).
    /// </summary>
    public static BandProgress? BandProgressOf(OnbPhase phase, int chars, int target, int counted, int need) =>
        phase switch
        {
            OnbPhase.Write => new BandProgress(true, chars, target),
            OnbPhase.Upload => new BandProgress(false, counted, need),
            _ => null,
        };

    /// How many pieces a text of the target length splits into: one warm-up piece, then one per len beyond it.
    public static int ExpectedPieces(int target, int warmup, int len) =>
        len > 0 ? 1 + (int)Math.Ceiling((double)Math.Max(0, target - warmup) / len) : 1;

    /// The three steps of the guide, in order.
    public enum Step { Use = 3, Prepare = 4, Train = 5 }

    /// Where a step stands in a <see cref="Band"/>: Done, Current, Upcoming, or Failed after the run went wrong.
    public enum StepState { Done, Current, Upcoming, Failed }

    /// The way on after a failed run: Retry while the attempt can be retried, AddWriting for an Upload failure in <see cref="AddWritingFailures"/>, else StartOver.
    public enum FailedWayOn { Retry, AddWriting, StartOver }

    /// <summary>
    /// The result of AnotherUseOf; only On counts as offered in OffersAnotherUse.
    /// </summary>
    public enum AnotherUse { Hidden, Off, On }

    /// The state of each of the three steps.
    public sealed record Band(StepState Use, StepState Prepare, StepState Train)
    {
        /// <summary>
        /// Any value other than Use or Prepare reads the Train state.
        /// </summary>
        public StepState State(Step s) => s switch
        {
            Step.Use => Use, Step.Prepare => Prepare, _ => Train,
        };

        /// The first step that is Current or Failed, else none.
        public Step? Current
        {
            get
            {
                // AllSteps runs Use, Prepare, Train, so the earliest Current or Failed step wins.
                foreach (var s in AllSteps)
                    if (State(s) is StepState.Current or StepState.Failed) return s;
                return null;
            }
        }
    }

    /// <summary>
    /// For example, ExpectedPieces(1000, 200, 300) is 1 + ceil(800 / 300) = 4; a target at or below
    /// the warm-up gives 1, and so does a len of zero or less.
    /// </summary>
    public sealed record BandProgress(bool Written, int Count, int Of);

    public static readonly IReadOnlyList<Step> AllSteps = [Step.Use, Step.Prepare, Step.Train];

    /// The Upload failures whose way on is AddWriting.
    public static readonly IReadOnlySet<string> AddWritingFailures = new HashSet<string>
    {
        "upload_too_little",
        "training_purged",
    };

    /// <summary>
    /// UseCardOf fills Remake or New, never both.
    /// </summary>
    public sealed record UseCard(Card? Remake = null, NewStyle? New = null);

    /// <summary>
    /// Keys derive from Id: "blog" gives "onb_collect_blog" and "route_reason_blog".
    /// </summary>
    public sealed record UseGuide(string Id, IReadOnlyList<Way> Recommended)
    {
        public string CollectKey => "onb_collect_" + Id;

        public string ReasonKey => "route_reason_" + Id;
    }

    public enum Way { Write, Upload }

    /// <summary>
    /// Only "sns" lists Write among its recommended ways, after Upload.
    /// </summary>
    public static readonly IReadOnlyList<UseGuide> UseGuides =
    [
        new("work_mail", [Way.Upload]),
        new("work_doc", [Way.Upload]),
        new("blog", [Way.Upload]),
        new("sns", [Way.Upload, Way.Write]),
        new("essay", [Way.Upload]),
        new("paper", [Way.Upload]),
        new("article", [Way.Upload]),
    ];

    /// <summary>
    /// A null or unknown id gives null.
    /// </summary>
    public static UseGuide? UseGuideFor(string? id) =>
        UseGuides.FirstOrDefault(g => g.Id == id);

    /// One way in: its name, its steps, where Submit sends it.
    public sealed record SourceChoice(
        string Id,
        bool Enabled,
        int Steps,
        bool PasteRedirect,
        string? Anchor,
        string? OwnKey = null,
        int OwnAt = 1)
    {
        /// <summary>
        /// For example "gmail" gives "source_gmail_name".
        /// </summary>
        public string NameKey => $"source_{Id}_name";

        /// The text key of step n: <c>OwnKey</c> at step <c>OwnAt</c> where one is set, else <c>source_{id}_step_{n}</c>.
        public string StepKey(int n) => n == OwnAt && OwnKey is not null ? OwnKey : $"source_{Id}_step_{n}";

        /// <summary>
        /// Steps run from 1 to Steps: gmail gives step_1 to step_3, then source_gmail_step_4_win,
        /// then step_5; word's OwnAt defaults to 1, so its first key is source_word_step_1_win.
        /// </summary>
        public IReadOnlyList<string> StepKeys =>
            Enumerable.Range(1, Steps).Select(StepKey).ToList();
    }

    /// <summary>
    /// Disabled rows drop out of ShownSources, and their keys drop out of SourceKeys.
    /// </summary>
    public static readonly IReadOnlyList<SourceChoice> SourceChoices =
    [
        new("outlook", true, 4, false, "outlook-windows"),
        new("gmail", true, 5, false, "gmail", "source_gmail_step_4_win", 4),
        new("word", true, 3, false, "word", "source_word_step_1_win"),
        new("txt", true, 3, false, null),
        new("md", true, 3, false, null),
        new("paste", true, 4, true, null),
        new("pdf", true, 4, false, "pdf"),
        new("google_docs", false, 3, true, "google-docs"),
        new("line", false, 3, true, "chat"),
        new("other", false, 3, true, null),
    ];

    /// The enabled ways in, in table order.
    public static IReadOnlyList<SourceChoice> ShownSources => ShownIn(SourceChoices);

    /// The enabled choices out of a table, in order.
    public static IReadOnlyList<SourceChoice> ShownIn(IEnumerable<SourceChoice> table) =>
        table.Where(s => s.Enabled).ToList();

    /// <summary>
    /// These keys always come first in SourceKeysIn, whatever the table holds.
    /// </summary>
    public static readonly IReadOnlyList<string> SourceChooserKeys =
    [
        "upload_source_prompt",
        "upload_source_skip_note",
        "upload_source_other_note",
        "upload_source_open_paste",
        "guide_page_more",
    ];

    public static IReadOnlyList<string> SourceKeys => SourceKeysIn(SourceChoices);

    /// <summary>
    /// The order is the chooser keys, then for each enabled source its name key followed by its
    /// step keys.
    /// </summary>
    public static IReadOnlyList<string> SourceKeysIn(IEnumerable<SourceChoice> table)
    {
        var ks = new List<string>(SourceChooserKeys);
        foreach (var s in ShownIn(table)) { ks.Add(s.NameKey); ks.AddRange(s.StepKeys); }
        return ks;
    }

    /// The anchor a way's link points to, or none while links are off.
    public static string? MoreAnchor(SourceChoice item, bool linkEnabled) =>
        linkEnabled ? item.Anchor : null;


    /// <summary>
    /// The list is rebuilt on each access; Distinct drops any repeated key and keeps the first
    /// occurrence in place.
    /// </summary>
    public static IReadOnlyList<string> OnbCopyKeys =>
        new[]
        {
            "guide_step_use",
            "guide_step_prepare",
            "guide_step_train",
            "guide_step_state_done",
            "guide_step_state_current",
            "guide_step_state_upcoming",
            "guide_step_state_failed",
            "guide_progress_upload_pattern",
            "guide_progress_upload_pattern_words",
            "route_write_desc_words",
            "upload_file_error_no_text",
            "upload_file_error_pdf_vertical",
            "upload_note_mbox_capped_pattern",
        }
            .Concat(UseGuideKeys)
            .Concat(SourceKeys)
            .Concat(AnotherUseKeys)
            .Distinct()
            .ToList();

    /// <summary>
    /// "route_recommended" comes first, then the collect and reason keys of each guide in table
    /// order.
    /// </summary>
    public static IReadOnlyList<string> UseGuideKeys =>
        ["route_recommended", .. UseGuides.SelectMany(g => new[] { g.CollectKey, g.ReasonKey })];

    public static readonly IReadOnlyList<string> AnotherUseKeys =
        [
            "train_another_use",
            "new_session_confirm",
        ];

    public static readonly IReadOnlyList<string> AppCopyKeys =
        [
            AnotherUseMenuKey,
            OpenGuideKey,
        ];

    /// Whether another use is offered: hidden until signed in with a style or a finished training, off while a training is on its way or nothing can be started or bought.
    public static AnotherUse AnotherUseOf(GuideInfo? g,
        bool trainingOnItsWay,
        bool perUse = false)
    {
        var t = g?.Train;
        if (g is null || !g.SignedIn || t is null || !(g.HasStyle || t.Done > 0)) return AnotherUse.Hidden;
        if (trainingOnItsWay) return AnotherUse.Off;
        // Per-use mode turns On when anything can be started or bought, and it skips the allowance
        // rule below.
        if (perUse && t.Styles is { } styles)
        {
            var open = t.CanStart
                || t.Retrain is { CanBuy: true }
                || styles.NewOk
                || t.ExtraUse is { CanBuy: true };
            return open ? AnotherUse.On : AnotherUse.Off;
        }
        // Outside per-use mode only a used train allowance without a buyable retrain turns it Off;
        // other blocks leave it On.
        if (!t.CanStart && t.BlockedBy == "train_allowance_used" && t.Retrain is not { CanBuy: true })
            return AnotherUse.Off;
        return AnotherUse.On;
    }

    public static bool OffersAnotherUse(GuideInfo? g,
        bool trainingOnItsWay,
        bool perUse = false) =>
        AnotherUseOf(g, trainingOnItsWay, perUse) is AnotherUse.On;

    /// Whether this is the second training or a later one.
    public static bool IsLaterTraining(int trainingsDone,
        int distinctTrainingsInCandidates) =>
        trainingsDone >= 2 || distinctTrainingsInCandidates >= 2;

    /// Where a refusal leads next; None keeps it on the message.
    public enum RefusalExit { None, AccountPage, Guide, PurchasePage, ResumePage, ContactPage }

    /// <summary>
    /// Arms are tried in order: a not-entitled refusal goes to the resume page first, then to the
    /// purchase page when purchaseOn (or PurchaseLink.IsOn when null) is true, and otherwise falls
    /// on to the later arms.
    /// </summary>
    public static RefusalExit RefusalExitFor(string key,
        bool? purchaseOn = null,
        bool resumeOffered = false) => key switch
        {
            "status_error_no_profile" => RefusalExit.Guide,
            "status_error_not_entitled" when resumeOffered => RefusalExit.ResumePage,
            "status_error_not_entitled" when purchaseOn ?? PurchaseLink.IsOn => RefusalExit.PurchasePage,
            RetrainTriesStatusKey or ExtraUseTriesStatusKey => RefusalExit.ContactPage,
            _ when key == StyleSlotsStatusKey || AccountPage.IsOffered(key) => RefusalExit.AccountPage,
            _ => RefusalExit.None,
        };

    /// A Use-card refusal's next place: retrain tries used go to Contact, a used train allowance to Account, a non-entitled one to the resume when offered, else to Purchase when it is on, else to Account.
    public static RefusalExit CardExit(string? reason,
        bool? purchaseOn = null,
        bool resumeOffered = false) => reason switch
        {
            "not_entitled" => resumeOffered ? RefusalExit.ResumePage
                : purchaseOn ?? PurchaseLink.IsOn ? RefusalExit.PurchasePage : RefusalExit.AccountPage,
            "train_allowance_used" => RefusalExit.AccountPage,
            "retrain_tries_used" => RefusalExit.ContactPage,
            _ => RefusalExit.None,
        };
}
