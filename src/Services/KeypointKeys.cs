/*
 * Holds one flat, ordered list of 132 string keys and does nothing else: no code here reads,
 * groups or resolves them. The first 21 keys use the kp_ prefix. The other 111 use kpf_ and are
 * built as kpf_, then a use, then a field, then a part. The part is name, hint or example, always
 * in that order. A use can itself contain an underscore, as work_mail and work_doc do, so
 * splitting a key on underscores does not give back its segments.
 */
namespace PelraTia.App.Services;
/// <summary>
/// Being static and internal, the list exists once per process and is visible only within this
/// assembly. The field initializer runs before the field is first read.
/// </summary>
internal static class KeypointKeys
{
    /// <summary>
    /// readonly only stops the field from being reassigned, so any code in the assembly can still
    /// overwrite the array's slots. The eight uses listed after kp_use_label, from work_mail to
    /// general, each get their own kpf_ block in the same order. Those blocks hold 6, 5, 5, 3, 3,
    /// 6, 5 and 4 fields, so 37 fields times three parts gives 111 keys. The comma after the last
    /// entry is allowed in a C# array initializer.
    /// </summary>
    internal static readonly string[] All = new[]
    {
        "kp_mode_fields","kp_mode_free","kp_mode_hint_fields","kp_mode_hint_free",
        "kp_use_label","kp_use_work_mail","kp_use_work_doc","kp_use_blog","kp_use_sns","kp_use_essay","kp_use_paper","kp_use_article","kp_use_general",
        "kp_preview_show","kp_preview_hide","kp_preview_note","kp_preview_empty","kp_multi_hint","kp_free_converted_note",
        "kp_replace_note","kp_replace_button",
        "kpf_work_mail_party_name","kpf_work_mail_party_hint","kpf_work_mail_party_example",
        "kpf_work_mail_self_name","kpf_work_mail_self_hint","kpf_work_mail_self_example",
        "kpf_work_mail_subject_name","kpf_work_mail_subject_hint","kpf_work_mail_subject_example",
        "kpf_work_mail_points_name","kpf_work_mail_points_hint","kpf_work_mail_points_example",
        "kpf_work_mail_numbers_name","kpf_work_mail_numbers_hint","kpf_work_mail_numbers_example",
        "kpf_work_mail_request_name","kpf_work_mail_request_hint","kpf_work_mail_request_example",
        "kpf_work_doc_kind_name","kpf_work_doc_kind_hint","kpf_work_doc_kind_example",
        "kpf_work_doc_points_name","kpf_work_doc_points_hint","kpf_work_doc_points_example",
        "kpf_work_doc_numbers_name","kpf_work_doc_numbers_hint","kpf_work_doc_numbers_example",
        "kpf_work_doc_decided_name","kpf_work_doc_decided_hint","kpf_work_doc_decided_example",
        "kpf_work_doc_next_name","kpf_work_doc_next_hint","kpf_work_doc_next_example",
        "kpf_blog_title_name","kpf_blog_title_hint","kpf_blog_title_example",
        "kpf_blog_theme_name","kpf_blog_theme_hint","kpf_blog_theme_example",
        "kpf_blog_events_name","kpf_blog_events_hint","kpf_blog_events_example",
        "kpf_blog_numbers_name","kpf_blog_numbers_hint","kpf_blog_numbers_example",
        "kpf_blog_thoughts_name","kpf_blog_thoughts_hint","kpf_blog_thoughts_example",
        "kpf_sns_events_name","kpf_sns_events_hint","kpf_sns_events_example",
        "kpf_sns_numbers_name","kpf_sns_numbers_hint","kpf_sns_numbers_example",
        "kpf_sns_feeling_name","kpf_sns_feeling_hint","kpf_sns_feeling_example",
        "kpf_essay_title_name","kpf_essay_title_hint","kpf_essay_title_example",
        "kpf_essay_events_name","kpf_essay_events_hint","kpf_essay_events_example",
        "kpf_essay_thoughts_name","kpf_essay_thoughts_hint","kpf_essay_thoughts_example",
        "kpf_paper_title_name","kpf_paper_title_hint","kpf_paper_title_example",
        "kpf_paper_question_name","kpf_paper_question_hint","kpf_paper_question_example",
        "kpf_paper_facts_name","kpf_paper_facts_hint","kpf_paper_facts_example",
        "kpf_paper_numbers_name","kpf_paper_numbers_hint","kpf_paper_numbers_example",
        "kpf_paper_view_name","kpf_paper_view_hint","kpf_paper_view_example",
        "kpf_paper_next_name","kpf_paper_next_hint","kpf_paper_next_example",
        "kpf_article_title_name","kpf_article_title_hint","kpf_article_title_example",
        "kpf_article_facts_name","kpf_article_facts_hint","kpf_article_facts_example",
        "kpf_article_conditions_name","kpf_article_conditions_hint","kpf_article_conditions_example",
        "kpf_article_caution_name","kpf_article_caution_hint","kpf_article_caution_example",
        "kpf_article_numbers_name","kpf_article_numbers_hint","kpf_article_numbers_example",
        "kpf_general_title_name","kpf_general_title_hint","kpf_general_title_example",
        "kpf_general_points_name","kpf_general_points_hint","kpf_general_points_example",
        "kpf_general_numbers_name","kpf_general_numbers_hint","kpf_general_numbers_example",
        "kpf_general_note_name","kpf_general_note_hint","kpf_general_note_example",
    };
}
