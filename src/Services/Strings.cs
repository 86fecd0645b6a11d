/*
 * Loads a flat key-to-text JSON catalogue for one language, fills the keys that language lacks
 * from the ja source file, and answers every lookup from the merged result. Load reads ja first
 * and the language's own file second, records which keys came from ja, and checks the merged set
 * against a required key list so the caller can report Missing. A read or parse failure yields an
 * empty, unloaded catalogue whose ReadError names the file being read. T and Fill answer an absent
 * key with the key itself, and Korean text gets word joiners added at each lookup rather than when
 * the file is read.
 */
using System.Text;
using System.Text.Json;

namespace PelraTia.App.Services;

/// <summary>
/// One copy catalogue: the app's words (<c>app_strings.&lt;code&gt;.json</c>) or the onboarding's
/// (<c>onboarding_strings.&lt;code&gt;.json</c>), each a flat JSON object of key to text in the copy
/// folder (<see cref="AppPaths.CopyDir"/>). Japanese is the source: a key the language's file lacks,
/// or every key of a language with no file, is borrowed from ja.
/// </summary>
public sealed class Strings
{
    /// <summary>
    /// The file stems; Load joins each with a language code into "&lt;stem&gt;.&lt;code&gt;.json"
    /// inside the copy folder.
    /// </summary>
    public const string AppFile = "app_strings";
    public const string OnbFile = "onboarding_strings";

    /// <summary>
    /// The merged catalogue: the language's own keys plus those taken from ja. Has, T, Fill and the
    /// Missing check all read this one dictionary.
    /// </summary>
    private readonly IReadOnlyDictionary<string, string> _texts;

    /// <summary>
    /// Missing is worked out here rather than passed in. The failure path and Placeholder pass an
    /// empty required list, so their Missing is empty even though they hold no text.
    /// </summary>
    private Strings(IReadOnlyDictionary<string, string> texts, string origin, string language, bool loaded,
        IEnumerable<string> required, IReadOnlyList<string> borrowed, string? readError = null)
    {
        _texts = texts;
        Origin = origin;
        Language = language;
        Loaded = loaded;
        // Distinct lists a required key once even if the list repeats it. For example, required
        // ["a", "b", "a"] against texts holding only "b" gives Missing ["a"].
        Missing = required.Where(k => !texts.ContainsKey(k)).Distinct().ToList();
        Borrowed = borrowed;
        ReadError = readError;
    }

    /// <summary>Whether a catalogue was read; false for the placeholder and for an unreadable file.</summary>
    public bool Loaded { get; }
    /// <summary>The catalogue's language code (one of <see cref="AppLanguage.Available"/>).</summary>
    public string Language { get; }
    /// <summary>The required keys that neither the language nor ja has.</summary>
    public IReadOnlyList<string> Missing { get; }
    /// <summary>The keys taken from ja because the language lacks them.</summary>
    public IReadOnlyList<string> Borrowed { get; }
    /// <summary>Where the catalogue came from: its file, or what built it.</summary>
    public string Origin { get; }
    /// <summary>"&lt;path&gt;: &lt;message&gt;" when a catalogue file could not be read.</summary>
    public string? ReadError { get; }

    /// <summary>The writing language of the outputs, set at start and on every change.</summary>
    public static string WritingLangCode { get; set; } = AppLanguage.WritingTag;

    /// <summary>What stands until the catalogues are read: no text, every key answering itself.</summary>
    public static Strings Placeholder { get; } =
        new(new Dictionary<string, string>(), "placeholder", "", false, [], []);

    /// <summary>The pause between the parts of one name read out by a screen reader.</summary>
    public string SpokenStop => Language is "ja" or "zh-Hans" or "zh-Hant" or "yue-Hant" ? "。" : ". ";

    /// <summary>
    /// Because _texts is the merged set, a key borrowed from ja counts as present here.
    /// </summary>
    public bool Has(string key) => _texts.ContainsKey(key);

    /// <summary>The text of a key; a key the catalogue lacks answers itself, so nothing shows empty.</summary>
    public string T(string key)
    {
        // The key itself stands in for missing text. Placeholder.T("copy_button") returns
        // "copy_button", as does any catalogue that failed to load.
        if (!_texts.TryGetValue(key, out var text)) return key;
        // The joiners are added on every call and never stored. For ko, text borrowed from ja
        // passes through unchanged unless it contains Hangul.
        return Language == "ko" ? KeepKoreanWords(text) : text;
    }

    /// <summary>The text of a key with each <c>{name}</c> replaced by its value.</summary>
    public string Fill(string key, params (string Key, string Value)[] vars)
    {
        // Fill starts from T, so a missing key still yields the key and Korean text already
        // carries its joiners before any value goes in.
        var sb = new StringBuilder(T(key));
        // Pairs are replaced in the order given, and each value is put in as it stands. With text
        // "{n} left" and ("n", "3"), the result is "3 left". A placeholder that no pair names
        // stays in the text literally. A value that itself contains "{m}" is replaced by a later
        // ("m", …) pair.
        foreach (var (name, value) in vars) sb.Replace("{" + name + "}", value);
        return sb.ToString();
    }

    /// <summary>A catalogue from keys already in hand (the self-tests'), nothing borrowed.</summary>
    public static Strings FromRaw(IReadOnlyDictionary<string, string> raw, string origin, string language,
        IEnumerable<string>? required = null)
        => new(new Dictionary<string, string>(raw), origin, language, true, required ?? [], []);

    /// <summary>The app's catalogue in the UI language.</summary>
    public static Strings Load() => Load(AppFile, AppLanguage.Current.Code, Required);

    /// <summary>The onboarding's catalogue in the UI language.</summary>
    public static Strings LoadOnboarding() => Load(OnbFile, AppLanguage.Current.Code, OnbRequired);

    /// <summary>
    /// The ja file must be readable even when another language is asked for: if it fails, the whole
    /// load fails and the language's own file is never read.
    /// </summary>
    internal static Strings Load(string name, string language, IEnumerable<string> required)
    {
        string PathOf(string code) => Path.Combine(AppPaths.CopyDir, $"{name}.{code}.json");
        // path always holds the file being read at the moment, so the catch can name the file that
        // failed.
        string path = PathOf(language);
        try
        {
            // The ja path is assigned before the read, so a failure here reports the ja file
            // rather than the language's.
            var source = Read(path = PathOf(AppLanguage.Source));
            // On success Origin is the language's path, even when that file does not exist and
            // every key came from ja.
            path = PathOf(language);
            // For ja itself the source is reused, so every TryAdd below fails and Borrowed is
            // empty. A language with no file starts from an empty dictionary, so every ja key is
            // borrowed.
            var own = language == AppLanguage.Source ? source
                : File.Exists(path) ? Read(path) : new Dictionary<string, string>();
            var texts = new Dictionary<string, string>(own);
            // The Where adds each ja entry the language lacks and selects only the keys it added.
            // ToList is needed so those adds happen once, before the constructor checks Missing.
            // For example, own {a: "A"} and ja {a: "x", b: "y"} give texts {a: "A", b: "y"} and
            // borrowed ["b"].
            var borrowed = source.Where(kv => texts.TryAdd(kv.Key, kv.Value)).Select(kv => kv.Key).ToList();
            return new Strings(texts, path, language, true, required, borrowed);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Only I/O, access and JSON errors are caught; a missing file is an IOException and
            // lands here as well. Any other exception escapes to the caller.
            return new Strings(new Dictionary<string, string>(), path, language, false, [], [], $"{path}: {ex.Message}");
        }
    }

    /// <summary>
    /// The file is read as UTF-8. A file holding the JSON literal null would deserialize to null,
    /// so it is turned into a JsonException and takes the same failure path as malformed JSON or a
    /// non-string value.
    /// </summary>
    private static Dictionary<string, string> Read(string path)
        => JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path, Encoding.UTF8))
           ?? throw new JsonException("not an object");

    /// <summary>
    /// Korean text with a word joiner (U+2060) between two letters or digits of which one is Hangul,
    /// so a line breaks between words, never inside one; other text is left as it is.
    /// </summary>
    public static string KeepKoreanWords(string text)
    {
        // The capacity is only a starting size, since each joiner adds one char.
        var sb = new StringBuilder(text.Length);
        // The loop works on UTF-16 chars, not code points. A surrogate half is not a letter or
        // digit to char.IsLetterOrDigit, so no joiner is ever put next to one.
        for (int i = 0; i < text.Length; i++)
        {
            // A joiner goes before char i when it and the char before it are both letters or
            // digits and at least one of them is Hangul. "한국어" (3 chars) becomes 5 chars with two
            // joiners. "3개" gets one joiner. A space, or "A1" with no Hangul, gets none.
            if (i > 0 && char.IsLetterOrDigit(text[i - 1]) && char.IsLetterOrDigit(text[i])
                && (IsHangul(text[i - 1]) || IsHangul(text[i])))
                sb.Append('\u2060');
            sb.Append(text[i]);
        }
        return sb.ToString();
    }

    /// <summary>
    /// The ranges are the Hangul Syllables, Hangul Jamo, Hangul Compatibility Jamo, Jamo Extended-A
    /// and Jamo Extended-B blocks.
    /// </summary>
    private static bool IsHangul(char c)
        => c is >= '\uAC00' and <= '\uD7A3' or >= '\u1100' and <= '\u11FF' or >= '\u3130' and <= '\u318F'
            or >= '\uA960' and <= '\uA97F' or >= '\uD7B0' and <= '\uD7FF';

    // The keys the code asks for by name; the computed ones are added to them below.
    private static readonly string[] AppKeys =
    [
        "about_version_pattern_win", "account_menu_open_page", "account_menu_signout",
        "account_signout_confirm", "again_button", "ai_connect_claude_button", "ai_connect_claude_description",
        "ai_connect_claude_failed", "ai_connect_claude_hint", "ai_connect_claude_missing",
        "ai_connect_claude_opened", "ai_connect_copy", "ai_connect_intro", "ai_connect_manual_label",
        "ai_connect_note", "ai_connect_note_records", "ai_connect_note_taskbar", "ai_connect_step_1",
        "ai_connect_step_2", "ai_connect_step_3", "ai_connect_step_4", "ai_connect_title",
        "ai_connect_unavailable", "app_title", "cancel_button", "canceled_note", "candidate_dated_pattern",
        "candidate_dated_use_pattern", "candidate_pattern", "copied", "copy_button", "diff_legend_added",
        "diff_legend_removed", "diff_show", "edit_button", "edit_cancel_button", "edit_save_button",
        "edited_saved_note", "files_error_no_job", "history_clear", "history_clear_confirm", "history_empty",
        "history_partial_note", "history_partial_tag", "history_restore_hint", "history_title", "hud_busy",
        "hud_clipboard_empty", "hud_copied_result_win", "hud_done_manual_win", "hud_done_not_copied_win",
        "hud_no_result", "hud_pasted", "hud_split_confirm", "hud_started_pattern", "hud_started_pattern_words",
        "input_count_pattern", "input_count_pattern_words", "input_form_choice_draft",
        "input_form_choice_points", "input_form_draft", "input_form_hint_draft", "input_form_hint_points",
        "input_form_points", "input_placeholder", "input_too_long", "input_too_long_words", "input_too_short",
        "input_writing_lang_note", "licenses_intro", "menu_about_win", "menu_ai_connect", "menu_another_use",
        "menu_capture", "menu_check_updates", "menu_input_form", "menu_licenses", "menu_login_item",
        "menu_onboarding", "menu_open_window", "menu_paste_result", "menu_profile", "menu_quit",
        "menu_settings_win", "menu_unload", "menu_unload_done", "menubar_tooltip", "mock_badge",
        "monthly_result_active", "monthly_result_card_declined", "monthly_result_failed",
        "monthly_result_past_due", "monthly_result_starting", "onb_resume_notice", "onb_resume_notice_words",
        "points_prose_note", "progress_chunks_pattern", "purchase_open_page", "quit_confirm",
        "quota_buy_extra_button", "quota_near_close", "quota_near_notice_pattern", "quota_out_body",
        "quota_out_body_buy", "quota_out_body_upgrade", "quota_out_title", "quota_remaining_extra_pattern",
        "quota_remaining_pattern", "quota_resets_pattern", "quota_upgrade_button", "redo_busy", "redo_button",
        "redo_left_pattern", "redo_part_edited_tag", "redo_part_left_pattern", "redo_part_row_pattern",
        "redo_part_title", "redo_profile_changed", "redo_revert_confirm", "redo_revert_part_pattern",
        "redo_revert_run_pattern", "redo_revert_title", "redo_revert_whole_body", "regen_note_pattern",
        "result_empty_hint", "resume_open_page", "rewrite_button", "rewriting",
        "selection_drop_ai_like_pattern", "selection_drop_list_pattern", "selection_drop_near_dup_pattern",
        "selection_drop_not_ja_pattern", "selection_drop_not_lang_pattern",
        "selection_drop_over_budget_pattern", "selection_drop_register_pattern",
        "selection_drop_short_or_long_pattern", "selection_drop_twin_pattern",
        "selection_drop_url_symbols_pattern", "selection_dropped_title", "selection_title",
        "selection_used_pattern", "selection_used_pattern_words", "settings_server_apply",
        "settings_server_label", "signin_body", "signin_purchase_line", "signin_start_button", "signin_title",
        "signin_waiting", "split_confirm_body_pattern", "split_confirm_cancel", "split_confirm_start",
        "split_confirm_title", "split_note_pattern", "split_quit_body", "split_quit_confirm", "split_quit_keep",
        "split_quit_title", "split_resume_button", "split_stop_limit", "split_stop_other",
        "split_stop_purchase", "split_stop_wait", "split_stop_wait_pattern", "split_stopped_pattern",
        "status_busy", "status_checking", "status_error_extra_use_tries_used", "status_error_generic",
        "status_error_model_missing", "status_error_network", "status_error_no_profile",
        "status_error_not_entitled", "status_error_quota", "status_error_redo_limit_item",
        "status_error_redo_limit_month", "status_error_retrain_tries_used", "status_error_signin",
        "status_error_style_slots_used", "status_error_train_allowance_used", "status_error_trial_exhausted",
        "status_loading_style", "status_open_contact", "status_open_guide", "status_ready_pattern",
        "status_starting", "status_warming", "style_switch_help", "style_switch_label", "tab_onboarding",
        "tab_rewrite", "took_pattern", "training_done", "training_done_note", "training_done_note_trial",
        "training_failed", "training_retry_button", "training_running", "training_running_note",
        "trial_choose_button", "trial_choose_confirm_body", "trial_choose_confirm_body_tester",
        "trial_choose_confirm_title_pattern", "trial_left_pattern", "trial_try_label", "writing_lang_label",
        "writing_lang_note",
    ];

    /// <summary>
    /// Unlike the app's list, OnbRequired is built from these keys alone, with no computed keys
    /// added.
    /// </summary>
    private static readonly string[] OnbKeys =
    [
        "count_ok_suffix", "count_pattern", "count_pattern_words", "count_remaining_pattern",
        "count_remaining_pattern_words", "done_h1", "done_lead_pattern", "done_lead_pattern_words",
        "guide_blocked_allowance_used", "guide_blocked_extra_use_buy_pattern",
        "guide_blocked_extra_use_tries_used", "guide_blocked_heading", "guide_blocked_job_busy",
        "guide_blocked_not_entitled", "guide_blocked_not_entitled_nobutton", "guide_blocked_other",
        "guide_blocked_quota", "guide_blocked_quota_pattern", "guide_blocked_retrain_tries_used",
        "guide_blocked_style_slots_used", "guide_buy_extra_use_button", "guide_contact_button",
        "guide_ok_remaining_pattern", "guide_page_more", "guide_progress_upload_pattern",
        "guide_progress_upload_pattern_words", "guide_recheck", "guide_step_prepare",
        "guide_step_state_current", "guide_step_state_done", "guide_step_state_failed",
        "guide_step_state_upcoming", "guide_step_train", "guide_step_use", "hint_material_order", "intro_h1",
        "intro_lead_app", "masked_words_kind_company", "masked_words_kind_name", "milestone_pattern",
        "milestone_pattern_words", "new_session_confirm", "next_button", "onb_back_button",
        "onb_collect_article", "onb_collect_blog", "onb_collect_essay", "onb_collect_paper", "onb_collect_sns",
        "onb_collect_work_doc", "onb_collect_work_mail", "onb_reconnect_button", "onb_start_over_button",
        "onb_use_line_pattern", "privacy_line_app", "route_note", "route_prompt", "route_reason_article",
        "route_reason_blog", "route_reason_essay", "route_reason_paper", "route_reason_sns",
        "route_reason_work_doc", "route_reason_work_mail", "route_recommended", "route_upload_desc",
        "route_upload_desc_words", "route_upload_title", "route_write_desc", "route_write_desc_words",
        "route_write_title", "scene_pattern", "source_gmail_name", "source_gmail_step_1", "source_gmail_step_2",
        "source_gmail_step_3", "source_gmail_step_4_win", "source_gmail_step_5", "source_md_name",
        "source_md_step_1", "source_md_step_2", "source_md_step_3", "source_outlook_name",
        "source_outlook_step_1", "source_outlook_step_2", "source_outlook_step_3", "source_outlook_step_4",
        "source_paste_name", "source_paste_step_1", "source_paste_step_2", "source_paste_step_3",
        "source_paste_step_4", "source_pdf_name", "source_pdf_step_1", "source_pdf_step_2", "source_pdf_step_3",
        "source_pdf_step_4", "source_txt_name", "source_txt_step_1", "source_txt_step_2", "source_txt_step_3",
        "source_word_name", "source_word_step_1_win", "source_word_step_2", "source_word_step_3",
        "status_chars_pattern", "status_chars_pattern_words", "status_minutes_pattern", "status_pieces_pattern",
        "swap_confirm", "task_h1_pattern", "task_lead_pattern", "task_lead_pattern_words",
        "textarea_placeholder", "train_another_use", "training_add_writing_button", "training_failed_h1",
        "upload_boiler_pattern", "upload_boiler_pattern_words", "upload_choose_button", "upload_choose_folder",
        "upload_count_pattern", "upload_count_pattern_words", "upload_drop_hint", "upload_ex_dup_pattern",
        "upload_ex_not_ja_pattern", "upload_ex_not_lang_pattern", "upload_ex_over_cap_pattern",
        "upload_ex_over_cap_pattern_words", "upload_ex_sender_pattern", "upload_ex_short_pattern",
        "upload_excluded_title", "upload_file_error_no_text", "upload_file_error_pdf_vertical",
        "upload_file_pattern", "upload_file_pattern_words", "upload_formats_win", "upload_h1", "upload_lead",
        "upload_mail_hint_win", "upload_masked_close", "upload_masked_count_pattern", "upload_masked_intro",
        "upload_masked_keep", "upload_masked_kept", "upload_masked_more_pattern", "upload_masked_none",
        "upload_masked_note", "upload_masked_pattern", "upload_masked_stored_note", "upload_masked_title",
        "upload_masked_unkeep", "upload_masked_view", "upload_mix_note", "upload_need_more_pattern",
        "upload_need_more_pattern_words", "upload_need_more_than_last", "upload_note_mbox_capped_pattern",
        "upload_own_only", "upload_paste_button", "upload_paste_item", "upload_paste_label",
        "upload_paste_placeholder", "upload_privacy_note_win", "upload_reading", "upload_ready",
        "upload_remove_button", "upload_sender_pattern", "upload_senders_prompt", "upload_source_open_paste",
        "upload_source_other_note", "upload_source_prompt", "upload_source_skip_note", "upload_start_button",
        "upload_use_stored", "upload_use_stored_note", "upload_words_add", "upload_words_count_pattern",
        "upload_words_hint", "upload_words_none", "upload_words_placeholder", "upload_words_remove",
        "upload_words_title", "use_hint", "use_len_suffix", "use_len_suffix_words", "use_note", "use_prompt",
        "warmup_h1",
    ];

    /// <summary>Every key the app asks its catalogue for.</summary>
    public static IReadOnlyCollection<string> Required { get; } = new HashSet<string>(
        AppKeys
            .Concat(KeypointKeys.All)
            .Concat(FilesKeys.All)
            .Concat(QuotaText.UnitKeys.Select(k => k + "_words"))
            .Concat(Units.WritingLanguages.Select(l => "writing_lang_name_" + l)));

    /// <summary>Every key the onboarding asks its catalogue for.</summary>
    public static IReadOnlyCollection<string> OnbRequired { get; } = new HashSet<string>(OnbKeys);
}
