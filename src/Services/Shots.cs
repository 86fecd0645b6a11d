/*
 * Takes screen shots of the files page and its dialogs, one fixed state at a time, and logs a
 * check of what was drawn for each. FilesScreenShots pins each state on the shared AppModel and
 * MainWindow, awaits Settle on the root element, and reads the drawn state back as text through
 * the window's DrawnForShots helpers. It then logs a line that ends in " FAILED" when an expected
 * piece is missing, and adds the count that Shoot or ShootDialog returns. The states build on one
 * another, so a job or the planning state is cleared before an unrelated case, and the finally
 * block resets them all.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace PelraTia.App.Services;

/// <summary>
/// The automatic screen shots taken in a "--shots" run. Each group puts its pinned states
/// back when it is done.
/// </summary>
public static partial class Shots
{
    /// <summary>
    /// The fixed plan the files page is shot with: a document to write, a PDF written out as a
    /// document, a spreadsheet that is not supported, and a Markdown file that stays unchanged.
    /// </summary>
    private const string FilesPlanSample = "{\"files\": [\n"
        + "  {\"path\": \"C:\\\\Users\\\\shots\\\\Documents\\\\sample-report.docx\", \"name\": \"sample-report.docx\", \"ext\": \".docx\", \"out_ext\": \".docx\",\n"
        + "   \"chars\": 41200, \"paragraphs\": 120, \"write_paragraphs\": 96, \"presses\": 2, \"error\": null},\n"
        + "  {\"path\": \"C:\\\\Users\\\\shots\\\\Documents\\\\sample-minutes.pdf\", \"name\": \"sample-minutes.pdf\", \"ext\": \".pdf\", \"out_ext\": \".docx\",\n"
        + "   \"chars\": 2400, \"paragraphs\": 18, \"write_paragraphs\": 12, \"presses\": 1, \"error\": null},\n"
        + "  {\"path\": \"C:\\\\Users\\\\shots\\\\Documents\\\\sample-table.xlsx\", \"name\": \"sample-table.xlsx\", \"ext\": \".xlsx\", \"out_ext\": \"\",\n"
        + "   \"chars\": 0, \"paragraphs\": 0, \"write_paragraphs\": 0, \"presses\": 0, \"error\": \"files_error_unsupported\"},\n"
        + "  {\"path\": \"C:\\\\Users\\\\shots\\\\Documents\\\\sample-headings.md\", \"name\": \"sample-headings.md\", \"ext\": \".md\", \"out_ext\": \".md\",\n"
        + "   \"chars\": 0, \"paragraphs\": 8, \"write_paragraphs\": 0, \"presses\": 0, \"unchanged\": true, \"error\": null}\n"
        + "], \"total_chars\": 43600, \"total_presses\": 3, \"est_sec\": 900, \"remaining\": 61000}";

    /// <summary>
    /// Returns the number of shots taken, summed from each Shoot and ShootDialog call. Each log
    /// line starts with the "files     :" prefix and the shot id. A check that does not hold only
    /// adds " FAILED" to the log; it does not stop the run. The shots still go on and the count
    /// still grows. If any call throws, the finally block still restores the page, but no count is
    /// returned.
    /// </summary>
    private static async Task<int> FilesScreenShots(
        AppModel model, MainWindow window, FrameworkElement root, string lang, List<string> log)
    {
        // Starts at zero so that the first Shoot result can be assigned and every later one added.
        // If the first shot throws, the finally block still runs before the exception leaves the
        // method.
        int taken = 0;
        try
        {
            // The files entry belongs to the Rewrite tab, so the tab is switched before any form
            // or status is pinned.
            model.Tab = AppModel.AppTab.Rewrite;
            // The draft input form, an empty page and the files status pinned.
            model.SetInputFormForShots("draft");
            model.ShowEmptyForShots();
            // Pinning the files status is what makes the files entry appear on the empty page. The
            // finally block pins TrialStatus(true) again afterwards.
            model.PinStatusForShots(FilesStatusForShots());
            // Settle is awaited after every change of state and before every reading of the drawn
            // text or any shot. This way the log and the image both describe the state just set.
            await Settle(root);
            // The drawn text is logged as it is, with no check, for 99a and 99b; only later cases
            // compare it.
            log.Add("files     : 99a " + window.FilesDrawnForShots());
            // The first result is assigned rather than added, which is the same as adding because
            // taken is still zero here.
            taken = await Shoot(root, lang, "99a-main-files-entry", log, null,
                "PinStatusForShots (status.files enabled)");
            // The same page in a narrow window.
            window.ResizeForShots(760);
            await Settle(root);
            log.Add("files     : 99b " + window.FilesDrawnForShots());
            taken += await Shoot(root, lang, "99b-main-files-entry-narrow", log, null,
                "the same, in a window 760 effective pixels wide");
            // Passing null gives up the narrow width before the form changes. The finally block
            // passes null again in case a later step throws.
            window.ResizeForShots(null);
            await Settle(root);
            // A form whose output no file may keep: no files button, and no files run offered.
            model.SetInputFormForShots("keypoints");
            await Settle(root);
            // The key points form is checked but not shot. The log line gets " FAILED" unless the
            // drawn text says "no button" and the model neither offers files nor allows a files
            // start.
            string keyPoints = window.FilesDrawnForShots();
            log.Add("files     : key points: " + keyPoints + (keyPoints.Contains("no button")
                && !model.OffersFiles && !model.CanStartFiles ? "" : " FAILED"));
            // The draft form is set back, since 99a showed the files entry under that form.
            model.SetInputFormForShots("draft");
            await Settle(root);
            // The confirm dialog over the fixed plan: one file that cannot be done, one unchanged.
            FilesPlan plan = FilesPlan.From(JsonNode.Parse(FilesPlanSample));
            ContentDialog confirmDialog = window.FilesConfirmDialog(plan);
            // The dialog's text is read through a static helper before the dialog is shown. The
            // expected text "1 reason, 1 unchanged, start" traces to the sample: the .xlsx row
            // carries files_error_unsupported and the .md row has unchanged true.
            string confirmHuman = MainWindow.FilesConfirmDrawnForShots(confirmDialog);
            log.Add("files     : 99c " + confirmHuman
                + (confirmHuman == "1 reason, 1 unchanged, start" ? "" : " FAILED (want 1 reason, 1 unchanged, start)"));
            // Dialogs go through ShootDialog, which gets the dialog itself, while page states go
            // through Shoot.
            taken += await ShootDialog(confirmDialog, root, lang, "99c-dialog-files-confirm", log);
            // A plan nothing comes of: only the excluded rows and a file that cannot be read.
            FilesPlan nothing = plan with
            {
                Files = Enumerable.ToList<FilePlanRow>(Enumerable.Concat(
                    Enumerable.Where(plan.Files, r => r.Excluded),
                    new[] { plan.Files[1] with { Error = "files_error_unreadable" } }))
            };
            // The record `with` leaves plan as it was, so later cases still start from the four
            // sample rows. This variant keeps only the rows whose Excluded is set, plus a copy of
            // the PDF row, index 1, with its error replaced. 99e is built from FilesPlan.Failed
            // alone, with no rows from the sample.
            taken += await ShootDialog(window.FilesConfirmDialog(nothing), root, lang, "99d-dialog-files-nothing", log);
            // A plan that failed: too many files.
            taken += await ShootDialog(window.FilesConfirmDialog(FilesPlan.Failed("files_error_too_many")), root,
                lang, "99e-dialog-files-too-many", log);
            // The run going on: the first file running, the other two waiting.
            model.Files.ShowForShots(FilesJobSample("running",
                ("sample-report.docx", "running", 2, 2, 1, 3, false, null),
                ("sample-minutes.pdf", "waiting", 0, 0, 0, 0, false, null),
                ("sample-headings.md", "waiting", 0, 0, 0, 0, false, null)));
            // The tuples passed to FilesJobSample give each row's name, state, four counts, an
            // unchanged flag and an error key. 99f is only logged and shot, with no check.
            await Settle(root);
            log.Add("files     : 99f " + window.FilesDrawnForShots());
            taken += await Shoot(root, lang, "99f-main-files-progress", log, null,
                "AppModel.Files.ShowForShots (a run going on)");
            // The run over: one file saved, one failed, one saved unchanged.
            model.Files.ShowForShots(FilesJobSample("done",
                ("sample-report.docx", "saved", 2, 2, 3, 3, false, null),
                ("sample-minutes.pdf", "failed", 1, 1, 1, 1, false, "files_error_failed"),
                ("sample-headings.md", "saved", 0, 0, 0, 0, true, null)));
            // Same three files as 99f, now with the job state "done". The .md row's unchanged flag
            // is true here.
            await Settle(root);
            log.Add("files     : 99g " + window.FilesDrawnForShots());
            taken += await Shoot(root, lang, "99g-main-files-done", log, null,
                "AppModel.Files.ShowForShots (the end)");
            // The run ended by the month's limit: one saved, one failed, one skipped.
            model.Files.ShowForShots(FilesJobSample("error",
                ("sample-report.docx", "saved", 2, 2, 3, 3, false, null),
                ("sample-minutes.pdf", "failed", 1, 1, 1, 1, false, "status_error_quota"),
                ("sample-headings.md", "skipped", 0, 0, 0, 0, false, null)));
            // The job state "error" with status_error_quota on the failed row stands for a run the
            // month's limit ended.
            await Settle(root);
            string endedHuman = window.FilesDrawnForShots();
            // The check needs an error line, a close button and "1 not written", and no "reason"
            // text. Plan reasons belong to the confirm dialog, not to a run's end.
            log.Add("files     : 99h " + endedHuman
                + (!endedHuman.Contains("reason") && endedHuman.Contains("error line") && endedHuman.Contains(", close")
                && endedHuman.Contains("1 not written") ? "" : " FAILED"));
            taken += await Shoot(root, lang, "99h-main-files-ended", log, null,
                "AppModel.Files.ShowForShots (a run the month's limit ended)");
            // The plan being made: every start off and the cancel button on.
            model.Files.ShowForShots(null);
            // The job is cleared first so that only the planning state is on the page. The check
            // wants the planning text and the cancel button on, and neither a files start nor a
            // rewrite start allowed.
            model.Files.ShowPlanningForShots(true);
            await Settle(root);
            string planningHuman = window.FilesDrawnForShots();
            log.Add("files     : 99i " + planningHuman + (planningHuman.Contains("planning")
                && planningHuman.Contains("button(cancel on,") && !model.CanStartFiles && !model.CanRewrite
                ? "" : " FAILED"));
            taken += await Shoot(root, lang, "99i-main-files-planning", log, null,
                "AppModel.Files.ShowPlanningForShots (the plan on its way)");
            // Planning is turned off before the refused job is shown, so the two states never
            // stand together.
            model.Files.ShowPlanningForShots(false);
            // A start the server refused (FilesJob.Refused).
            model.Files.ShowForShots(FilesJob.Refused(FilesRules.StartPaths(plan), "status_error_quota"));
            // The refused job is built from the start paths of the fixed plan. The check wants an
            // error line and no plan reasons.
            await Settle(root);
            string refusedHuman = window.FilesDrawnForShots();
            log.Add("files     : 99j " + refusedHuman + (refusedHuman.Contains("error line")
                && !refusedHuman.Contains("reason") ? "" : " FAILED"));
            taken += await Shoot(root, lang, "99j-main-files-refused", log, null,
                "AppModel.Files.ShowForShots (FilesJob.Refused: a start the server refused)");
            // The job is cleared before the next two dialogs, which do not depend on it.
            model.Files.ShowForShots(null);
            await Settle(root);
            // A folder added to the plan, the PDF pages cut, and a file in a language not written;
            // the folder comes last and is not counted.
            FilesPlan withFolder = FilesRules.AddingFolders(
                new[] { FilesRules.FolderRow("C:\\Users\\shots\\Documents\\sample-folder") },
                plan with
                {
                    Files = Enumerable.ToList<FilePlanRow>(Enumerable.Concat(
                        Enumerable.Select(plan.Files, r => r.Ext == ".pdf" ? r with { PdfCutPages = 400 } : r),
                        new[] { plan.Files[1] with
                        {
                            Path = "C:\\Users\\shots\\Documents\\sample-letter.pdf",
                            Name = "sample-letter.pdf", Chars = 0, Paragraphs = 0, WriteParagraphs = 0,
                            Presses = 0, PdfCutPages = 450,
                            Error = FilesRules.PlanErrorKey("files_error_not_writing_lang")
                        } }))
                });
            // The check expects 3 reasons: the .xlsx row, the added letter row with its language
            // error, and the folder. Only 1 cut is expected, although the minutes row and the
            // letter row both carry cut pages. The letter adds 0 chars and 0 presses. The totals
            // must therefore equal the plan's 43600 and 3, and the folder must be the last row
            // with files_error_unsupported.
            ContentDialog folderDialog = window.FilesConfirmDialog(withFolder);
            string folderHuman = MainWindow.FilesConfirmDrawnForShots(folderDialog);
            log.Add("files     : 99k " + folderHuman + (folderHuman
                == "3 reason, 1 unchanged, 1 cut, start" && withFolder.TotalChars
                == plan.TotalChars && withFolder.TotalPresses == plan.TotalPresses
                && withFolder.Files[^1].Error == "files_error_unsupported"
                    ? "" : " FAILED (want 3 reason, 1 unchanged, 1 cut, start; the folder last, not counted)"));
            taken += await ShootDialog(folderDialog, root, lang, "99k-dialog-files-cut-and-lang", log);
            // Both notes on the confirm: over the month's remainder and over the trial.
            FilesPlan inBoth = plan with { Remaining = 20000, TrialLeft = 1, TrialLeftSaid = true };
            // The fixed plan's remaining of 61000 lies above its 43600 chars, while 20000 lies
            // below it. With TrialLeft 1 and TrialLeftSaid set, the text must carry both notes.
            ContentDialog inBothDialog = window.FilesConfirmDialog(inBoth);
            string inBothHuman = MainWindow.FilesConfirmDrawnForShots(inBothDialog);
            log.Add("files     : 99l " + inBothHuman
                + (inBothHuman == "1 reason, 1 unchanged, 1 over month, 1 over trial, start"
                    ? "" : " FAILED (want both notes)"));
            taken += await ShootDialog(inBothDialog, root, lang, "99l-dialog-files-over-month-trial", log);
            // One file running on its one piece and one part.
            FilesJob oneJob = FilesJobSample("running",
                ("sample-minutes.pdf", "running", 1, 1, 1, 1, false, null),
                ("sample-headings.md", "waiting", 0, 0, 0, 0, false, null));
            model.Files.ShowForShots(oneJob);
            await Settle(root);
            // The state key is taken from FilesRules for the row, and the spinner count from the
            // drawn text. The check therefore covers both the rule and the drawing.
            string oneState = FilesRules.StateLine(oneJob.Files[0]).Key;
            string oneHuman = window.FilesDrawnForShots();
            log.Add("files     : 99m " + oneHuman + " state=" + oneState
                + (oneState == "status_busy" && oneHuman.Contains("1 spinner") ? "" : " FAILED"));
            taken += await Shoot(root, lang, "99m-main-files-progress-one", log, null,
                "AppModel.Files.ShowForShots (one piece, one part)");
            // One file running on part 2 of 4.
            FilesJob partsJob = FilesJobSample("running",
                ("sample-minutes.pdf", "running", 1, 1, 2, 4, false, null),
                ("sample-headings.md", "waiting", 0, 0, 0, 0, false, null));
            model.Files.ShowForShots(partsJob);
            await Settle(root);
            // Only the counts in the tuple differ from 99m. The state key must change from
            // status_busy to files_state_running_parts.
            string partsState = FilesRules.StateLine(partsJob.Files[0]).Key;
            string partsHuman = window.FilesDrawnForShots();
            log.Add("files     : 99n " + partsHuman + " state=" + partsState
                + (partsState == "files_state_running_parts" && partsHuman.Contains("1 spinner") ? "" : " FAILED"));
            taken += await Shoot(root, lang, "99n-main-files-progress-parts", log, null,
                "AppModel.Files.ShowForShots (one piece, part 2 of 4)");
            // The run ended partway: one file saved, one saved partly with a cut read last
            // (WithCut), one skipped.
            FilesJob partialJob = WithCut(
                FilesJobSample("error",
                    ("sample-report.docx", "saved", 2, 2, 3, 3, false, null),
                    ("sample-minutes.pdf", "partial", 1, 2, 1, 1, false, null),
                    ("sample-headings.md", "skipped", 0, 0, 0, 0, false, null)),
                "sample-minutes.pdf", 37);
            // WithCut marks the minutes row with a cut read last. The check wants 2 reveals, a
            // cut, the cut read last and an error line, and no reasons or dropped note. The
            // summary key comes from DoneSummary on the job itself, not from the drawn text.
            model.Files.ShowForShots(partialJob);
            await Settle(root);
            string partialHuman = window.FilesDrawnForShots();
            string partialKey = FilesRules.DoneSummary(partialJob).Key;
            log.Add("files     : 99o " + partialHuman + " summary=" + partialKey
                + (partialHuman.Contains("2 reveal") && partialHuman.Contains("1 cut") && partialHuman.Contains("1 cut read last")
                    && !partialHuman.Contains("reason") && !partialHuman.Contains("dropped note")
                    && partialHuman.Contains("error line") && partialKey == "files_done_summary_partial"
                    ? "" : " FAILED"));
            taken += await Shoot(root, lang, "99o-main-files-partial", log, null,
                "AppModel.Files.ShowForShots (a file saved partly)");
            // Cleared between the partial job and the next job, so no state carries over between
            // them.
            model.Files.ShowForShots(null);
            await Settle(root);
            // A file the run stopped in before any of it was written, with a cut on it.
            FilesJob notWrittenJob = WithCut(FilesJobSample("error",
                    ("sample-report.docx", "saved", 2, 2, 3, 3, false, null),
                    ("sample-minutes.pdf", "failed", 1, 2, 1, 1, false, "status_error_quota"),
                    ("sample-headings.md", "skipped", 0, 0, 0, 0, false, null)),
                "sample-minutes.pdf", 37);
            model.Files.ShowForShots(notWrittenJob);
            await Settle(root);
            string notWrittenHuman = window.FilesDrawnForShots();
            // Only the text before the first ", summary[" is checked, so the Contains tests below
            // look at the counts part alone. If that marker is missing, Split keeps the whole
            // text.
            string notWrittenCounts = notWrittenHuman.Split(", summary[")[0];
            // This call passes true as the third argument, where 99r and later pass
            // model.Strings.Has.
            string notWrittenState = FilesRules.StateLine(notWrittenJob.Files[1], notWrittenJob, true).Key;
            log.Add("files     : 99q " + notWrittenHuman + " state=" + notWrittenState
                + (notWrittenState == "files_state_not_written" && notWrittenCounts.Contains("1 not written")
                    && notWrittenCounts.Contains("1 reveal") && !notWrittenCounts.Contains("reason")
                    && !notWrittenCounts.Contains(" cut") && notWrittenCounts.Contains("error line") ? "" : " FAILED"));
            taken += await Shoot(root, lang, "99q-main-files-not-written", log, null,
                "AppModel.Files.ShowForShots (a file the run stopped in before any of it was written)");
            model.Files.ShowForShots(null);
            await Settle(root);
            // A failed file some of which was counted (WithDroppedCounted).
            FilesJob droppedJob = WithDroppedCounted(
                FilesJobSample("error",
                    ("sample-report.docx", "saved", 2, 2, 3, 3, false, null),
                    ("sample-minutes.pdf", "failed", 1, 2, 1, 1, false, "status_error_quota"),
                    ("sample-headings.md", "skipped", 0, 0, 0, 0, false, null)),
                "sample-minutes.pdf");
            model.Files.ShowForShots(droppedJob);
            await Settle(root);
            string droppedHuman = window.FilesDrawnForShots();
            string droppedCounts = droppedHuman.Split(", summary[")[0];
            // The failed row with its dropped paragraphs counted must read
            // files_state_not_saved_counted. Its counts must not say "not written", which 99q's
            // row did.
            string droppedState = FilesRules.StateLine(droppedJob.Files[1], droppedJob, model.Strings.Has).Key;
            log.Add("files     : 99r " + droppedHuman + " state=" + droppedState
                + (droppedState == "files_state_not_saved_counted" && droppedCounts.Contains("1 not saved counted")
                    && !droppedCounts.Contains("not written") && droppedCounts.Contains("1 reveal")
                    && !droppedCounts.Contains("reason") && !droppedCounts.Contains("dropped note")
                    && droppedCounts.Contains("error line") ? "" : " FAILED"));
            taken += await Shoot(root, lang, "99r-main-files-not-saved-counted", log, null,
                "AppModel.Files.ShowForShots (a failed file some of which was counted: dropped_counted)");
            // The partly saved file with its cut read last and its dropped paragraphs counted.
            FilesJob partialDroppedJob = WithDroppedCounted(WithCut(
                FilesJobSample("error",
                    ("sample-report.docx", "saved", 2, 2, 3, 3, false, null),
                    ("sample-minutes.pdf", "partial", 1, 2, 1, 1, false, null),
                    ("sample-headings.md", "skipped", 0, 0, 0, 0, false, null)),
                "sample-minutes.pdf", 37), "sample-minutes.pdf");
            model.Files.ShowForShots(partialDroppedJob);
            await Settle(root);
            string partialDroppedHuman = window.FilesDrawnForShots();
            string partialDroppedCounts = partialDroppedHuman.Split(", summary[")[0];
            // DroppedNoteKey may return null; the log then shows "(none)", and the key check
            // cannot hold.
            string? noteKeyPartial = FilesRules.DroppedNoteKey(partialDroppedJob.Files[1], model.Strings.Has);
            log.Add("files     : 99s " + partialDroppedHuman + " note=" + (noteKeyPartial ?? "(none)")
                + (noteKeyPartial == "files_note_dropped_counted" && partialDroppedCounts.Contains("1 dropped note")
                    && partialDroppedCounts.Contains("2 reveal") && partialDroppedCounts.Contains("1 cut read last")
                    && !partialDroppedCounts.Contains("reason") && !partialDroppedCounts.Contains("not saved counted")
                    && !partialDroppedCounts.Contains("stopped counted")
                    && FilesRules.DoneSummary(partialDroppedJob).Key == "files_done_summary_partial"
                    ? "" : " FAILED"));
            taken += await Shoot(root, lang, "99s-main-files-partial-counted", log, null,
                "AppModel.Files.ShowForShots (a file saved partly, its cut paragraph counted: dropped_counted)");
            // A stopped run: one saved, one stopped after some of it was counted, one stopped.
            FilesJob stoppedDroppedJob = WithDroppedCounted(
                FilesJobSample("stopped",
                    ("sample-report.docx", "saved", 2, 2, 3, 3, false, null),
                    ("sample-minutes.pdf", "stopped", 1, 2, 1, 1, false, null),
                    ("sample-headings.md", "stopped", 0, 0, 0, 0, false, null)),
                "sample-minutes.pdf");
            model.Files.ShowForShots(stoppedDroppedJob);
            await Settle(root);
            string stoppedDroppedHuman = window.FilesDrawnForShots();
            // Every row's state key is logged, joined with "/". Only rows 1 and 2 are checked: row
            // 1 must be stopped counted and row 2 plain stopped.
            List<string> stoppedStates = Enumerable.ToList<string>(Enumerable.Select(stoppedDroppedJob.Files,
                r => FilesRules.StateLine(r, stoppedDroppedJob, model.Strings.Has).Key));
            log.Add("files     : 99t " + stoppedDroppedHuman + " states=" + string.Join("/", stoppedStates)
                + (stoppedStates[1] == "files_state_stopped_counted" && stoppedStates[2] == "files_state_stopped"
                    && stoppedDroppedHuman.Contains("1 stopped counted") && stoppedDroppedHuman.Contains("1 reveal")
                    && !stoppedDroppedHuman.Contains("dropped note") && stoppedDroppedHuman.Contains(", close")
                    ? "" : " FAILED"));
            taken += await Shoot(root, lang, "99t-main-files-stopped-counted", log, null,
                "AppModel.Files.ShowForShots (a stopped file some of which was counted: dropped_counted)");
            // Cleared so that the quit dialog is shot over an empty job area.
            model.Files.ShowForShots(null);
            await Settle(root);
            // The quit question for a file run: keeping the run is the default.
            ContentDialog quitDialog = window.QuitDialog(QuitRules.Ask.Files);
            // The quit dialog is checked by its properties rather than by drawn text. The confirm
            // and keep labels must match, Close must be the default button, and the content must
            // be a TextBlock with the files quit body. Any other content type makes the pattern
            // false.
            bool quitOk = quitDialog.PrimaryButtonText == model.T("split_quit_confirm")
                && quitDialog.CloseButtonText == model.T("split_quit_keep")
                && quitDialog.DefaultButton == ContentDialogButton.Close
                && quitDialog.Content is TextBlock quitText && quitText.Text == model.T("files_quit_body");
            // Logged and shot last, although its id is 99p.
            log.Add("files     : 99p the file run's quit question (files_quit_title / files_quit_body; "
                + "split_quit_confirm, split_quit_keep the default)" + (quitOk ? "" : " FAILED"));
            taken += await ShootDialog(quitDialog, root, lang, "99p-dialog-files-quit", log);
        }
        finally
        {
            // Back to the normal state whichever way the shots went, the planning state too, so
            // that it does not stand over the later pages' shots.
            model.Files.ShowPlanningForShots(false);
            model.Files.ShowForShots(null);
            window.ResizeForShots(null);
            model.PinStatusForShots(TrialStatus(true));
            model.ShowEmptyForShots();
            await Settle(root);
        }
        // Reached only when no step threw. The count then includes every shot from 99a to 99t.
        return taken;
    }
}
