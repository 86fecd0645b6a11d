/*
 * Adds to the onboarding control a fixed table that pairs short state codes with longer key
 * strings.
 */
using Microsoft.UI.Xaml.Controls;

namespace PelraTia.App;

public sealed partial class OnboardingView : UserControl
{
    /// <summary>
    /// Each of the six keys is its state code between the same "upload_ex_" prefix and "_pattern"
    /// suffix, for example "dup" gives "upload_ex_dup_pattern".
    /// </summary>
    private static readonly (string State, string Key)[] ExcludedReasons =
    [
        ("short", "upload_ex_short_pattern"),
        ("not_ja", "upload_ex_not_ja_pattern"),
        ("not_lang", "upload_ex_not_lang_pattern"),
        ("dup", "upload_ex_dup_pattern"),
        ("sender", "upload_ex_sender_pattern"),
        ("over_cap", "upload_ex_over_cap_pattern"),
    ];
}
