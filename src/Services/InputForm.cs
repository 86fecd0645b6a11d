/*
 * Picks the input form a task uses, keypoints or draft, and maps that form to resource keys. A
 * valid --input-form launch argument overrides everything. Otherwise Resolve takes the user's
 * choice when choices are offered, then the server's value, then draft.
 */
namespace PelraTia.App.Services;

public static class InputForm
{
    public static readonly string[] Forms = { "keypoints", "draft" };
    public const string Draft = "draft";
    public const string Keypoints = "keypoints";

    // 起動時の --input-form だけ（不正値は null）
    public static string? Forced()
    {
        var argv = Environment.GetCommandLineArgs();
        var i = Array.FindIndex(argv, a => a.Equals("--input-form", StringComparison.OrdinalIgnoreCase));
        return i >= 0 && i + 1 < argv.Length && Forms.Contains(argv[i + 1]) ? argv[i + 1] : null;
    }

    public static string Resolve(string? forced, bool offers, string? chosen, string? server)
    {
        if (forced != null && Forms.Contains(forced)) return forced;
        var eff = server != null && Forms.Contains(server) ? server : Draft;
        // An absent or invalid choice falls back to the server value, e.g. offers true, chosen
        // "x", server "keypoints" gives "keypoints"; server null gives "draft".
        if (!offers || chosen == null || !Forms.Contains(chosen)) return eff;
        return chosen;
    }

    /// <summary>
    /// Any form other than keypoints, including unknown values, gets the draft key here and in the
    /// two helpers below.
    /// </summary>
    public static string ChoiceKey(string form) => form == Keypoints ? "input_form_choice_points" : "input_form_choice_draft";

    public static string HintKey(string form) => form == Keypoints ? "input_form_hint_points" : "input_form_hint_draft";

    public static string LabelKey(string form) => form == Keypoints ? "input_form_points" : "input_form_draft";

    /// <summary>
    /// For keypoints, the _points variant is used only when has reports that it exists.
    /// </summary>
    public static string CopyKey(string key, string form, Func<string, bool> has) =>
        form == Keypoints && has(key + "_points") ? key + "_points" : key;
}
