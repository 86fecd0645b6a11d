namespace PelraTia.App.Services;

/// <summary>
/// The quota's copy keys that name the unit: counted in words, each of these reads its
/// <c>_words</c> twin; every other quota key is the same in both units.
/// </summary>
public static class QuotaText
{
    public static readonly string[] UnitKeys =
    [
        "quota_remaining_extra_pattern",
        "quota_near_notice_pattern",
        "quota_out_body",
        "quota_out_body_buy",
        "quota_out_title",
        "quota_buy_extra_button",
    ];

    public static string Key(string key, string unit)
        => unit == "words" && UnitKeys.Contains(key) ? key + "_words" : key;
}
