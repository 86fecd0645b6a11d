namespace PelraTia.App.Services;

/// <summary>
/// Pure rules with no state; the dialogs and screens decide what to show by calling these.
/// </summary>
public static class SplitRules {
    // worth a choice from this on
    public const int AskFrom = 500;
    public const int QuietMs = 400;

    // daemon stop reasons; "" means plain, untagged error
    public const string StopPurchase = "purchase";
    /// <summary>
    /// The wait stop is the only one whose minutes are shown, and only when at least 1.
    /// </summary>
    public const string StopWait = "wait";
    public const string StopLimit = "limit";
    public const string StopOther = "stop";

    /// <summary>
    /// Refetch interval in ms, used only for the purchase and wait stops that may clear by
    /// themselves; 10000 is ten seconds.
    /// </summary>
    public const int StoppedRefetchMs = 10000;

    // at or past it the planner offers a choice
    public static bool AsksPlan(int units) => units >= AskFrom;

    // the eta is whole seconds; show it in whole minutes, never under one, and none as 0
    public static int EtaMinutes(int etaSec) =>
        etaSec > 0 ? Math.Max(1, etaSec / 60) : 0;

    // true when the plan really is split into more than one
    public static bool ShowsNote(SplitPlan? plan) => plan != null && plan.Parts > 1;

    // the plan's own eta, never under a minute
    public static int PlanMinutes(SplitPlan plan) => Math.Max(1, EtaMinutes(plan.EtaSec));

    // whether the plan asks to be confirmed
    public static bool Confirms(SplitPlan? plan) => plan != null && plan.Confirm;

    // the total eta shows only across more than one part, and only once known
    public static bool ShowsEta(int chunks, int? etaSec) => chunks > 1 && etaSec > 0;

    // a failure or a stop worth a redo shows the same, with its count
    public static bool ShowsStopped(string state, int? doneParts) =>
        state is "error" or "canceled" && doneParts > 0;

    // resume only a resumable run that wasn't stopped for a reason
    public static bool OffersResume(string state, int? doneParts, bool resumable, string? stop = null) =>
        resumable && string.IsNullOrEmpty(stop) && ShowsStopped(state, doneParts);

    // a hard stop's reason as ipc sent it; blank otherwise
    public static string? StopKind(string? stop, bool resumable) =>
        !resumable && !string.IsNullOrEmpty(stop) ? stop : null;

    // the stop's line, a throttle with its time; blank when there isn't one
    public static string? StopReasonKey(string? stop, int? waitMin) =>
        WaitMinutes(stop, waitMin) is not null ? "split_stop_wait_pattern" :
        StopReasonKey(stop);

    /// <summary>
    /// Null and "" give no key, and any tag that is not purchase, wait or limit falls to the
    /// "other" line, so a new daemon tag still shows something.
    /// </summary>
    public static string? StopReasonKey(string? stop) =>
        stop switch {
            null or "" => null,
            StopPurchase => "split_stop_purchase",
            StopWait => "split_stop_wait",
            StopLimit => "split_stop_limit",
            _ => "split_stop_other"
        };

    // the throttle's time, only from one that says it
    public static int? WaitMinutes(string? stop, int? waitMin) =>
        stop == StopWait && waitMin is >= 1 ? waitMin : null;

    // the stops that may clear by themselves, so worth refetching
    public static bool RefetchesWhileStopped(string? stop) =>
        stop is StopPurchase or StopWait;

    // a stop's redo, only where the part list was read
    public static bool OffersStoppedRedo(int? doneParts, IReadOnlyList<RedoPart>? parts) =>
        doneParts > 0 && OffersPartPicker(parts);

    // a quit of a longer run loses every part done
    public static bool QuitNeedsConfirm(bool working, int chunks) => working && chunks >= 2;

    // the part picker shows only with parts to pick from; a part is pickable while it has some left
    public static bool OffersPartPicker(IReadOnlyList<RedoPart>? parts) => parts is { Count: > 0 };

    /// <summary>
    /// A part is pickable only when some entry has that index and Left above zero; a null list
    /// never allows a pick.
    /// </summary>
    public static bool CanPickPart(IReadOnlyList<RedoPart>? parts, int i) =>
        parts is not null && parts.Any(p => p.I == i && p.Left > 0);

    /// <summary>
    /// The left pattern is the exact opposite of the picker, so it shows for a null or empty part
    /// list.
    /// </summary>
    public static bool ShowsLeftPattern(IReadOnlyList<RedoPart>? parts) => !OffersPartPicker(parts);

    // without a picker, an edited whole body needs a confirm; with one, only an edited part does
    public static bool NeedsRevertConfirm(IReadOnlyList<RedoPart>? parts, bool wholeEdited, int? part) =>
        !OffersPartPicker(parts)
            ? wholeEdited
            : part is int i && parts!.Any(p => p.I == i && p.Edited);

    // the one part, the run edited, or every part at once
    public static string RevertBodyKey(int? part, RevertRange? run) =>
        part is int i
            ? run is not RevertRange r || (r.From == i && r.To == i)
                ? "redo_revert_part_pattern"
                : "redo_revert_run_pattern"
            : "redo_revert_whole_body";

    /// <summary>
    /// Splits on CR and LF, trims each piece, drops the blank ones and joins with one space, so
    /// "a\r\n  b\n" becomes "a b" and an all-blank head becomes "".
    /// </summary>
    public static string HeadOneLine(string head) =>
        string.Join(' ', head.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
}
