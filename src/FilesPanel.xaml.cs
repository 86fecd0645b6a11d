/*
 * Shows the model's current files job: each Render refreshes the stop and close buttons, the error
 * line with its exit button and the done summary, then rebuilds the file rows only if the job,
 * strings or theme differ from what was last drawn. Attach must be called first, or Render and
 * every button handler do nothing. Clear drops the record of what was drawn, so the next Render
 * rebuilds the rows. Each row is a grid of tagged text blocks plus an optional reveal button, and
 * DrawnForShots reads those tags back to describe the panel.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using PelraTia.App.Services;
using static PelraTia.App.Services.GuideRules;

namespace PelraTia.App;

/// <summary>Renders <see cref="AppModel.Files"/>' job: one line for the job, one for
/// each file. The file rows are rebuilt only when the job, the strings or the theme
/// change.</summary>
public sealed partial class FilesPanel : UserControl
{
    private AppModel? _m;
    (FilesJob Job, Strings Strings, ElementTheme Theme)? _drawn;
    /// <summary>
    /// Set by each Render from the job's error key and read by OnJobExit and DrawnForShots, so the
    /// exit button always acts on the error shown at the last render.
    /// </summary>
    RefusalExit _exit;

    public FilesPanel() => InitializeComponent();

    public void Attach(AppModel model) => _m = model;

    /// <summary>Host away: the next Render redraws from zero.</summary>
    public void Clear()
    {
        if (_drawn is null && Rows.Children.Count == 0) return;
        _drawn = null;
        Rows.Children.Clear();
        _exit = RefusalExit.None;
    }

    public void Render()
    {
        var m = _m;
        var job = m?.Files.Job;
        // With no model or no job, the panel is left exactly as it was, rows included.
        if (m is null || job is null) return;
        var running = job.IsRunning;

        // The two buttons never show together.
        StopButton.Content = m.T("files_stop");
        StopButton.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
        // Disabled once a stop is underway, so the stop request cannot be sent again while the job
        // winds down.
        StopButton.IsEnabled = running && !m.Files.Stopping;
        CloseButton.Content = m.T("files_close");
        CloseButton.Visibility = running ? Visibility.Collapsed : Visibility.Visible;

        var errorKey = FilesRules.JobErrorKey(job);
        JobErrorText.Text = errorKey is null ? "" : Words(m, errorKey);
        JobErrorText.Visibility = errorKey is null ? Visibility.Collapsed : Visibility.Visible;
        // When no error key exists, None is kept, which hides the exit button below and makes
        // OnJobExit do nothing.
        _exit = errorKey is null ? RefusalExit.None : RefusalExitFor(errorKey, null, m.ResumeOffered);
        JobExitButton.Content = _exit switch
        {
            RefusalExit.AccountPage => m.T("account_menu_open_page"),
            RefusalExit.PurchasePage or RefusalExit.ResumePage => m.T(m.PurchaseEntryKey),
            RefusalExit.Guide => m.T("status_open_guide"),
            RefusalExit.ContactPage => m.T("status_open_contact"),
            _ => "",
        };
        JobExitButton.Visibility = _exit is RefusalExit.None ? Visibility.Collapsed : Visibility.Visible;

        // The summary appears only after the job has stopped running.
        SummaryText.Text = running ? "" : Fill(m, FilesRules.DoneSummary(job));
        SummaryText.Visibility = running ? Visibility.Collapsed : Visibility.Visible;

        // Built after the cheap updates above, so buttons and texts refresh on every call while
        // unchanged rows are kept.
        var fp = (job, m.Strings, ActualTheme);
        if (_drawn == fp) return;
        _drawn = fp;

        // Rows are always rebuilt whole, never patched one by one.
        Rows.Children.Clear();
        foreach (var row in job.Files)
            Rows.Children.Add(Row(m, job, row));
    }

    static string Fill(AppModel m, FilesLine line) => m.Strings.Fill(line.Key, line.Vars);
    /// <summary>
    /// Error and reason keys are mapped through UnitKey and then FormKey with "draft" before
    /// lookup.
    /// </summary>
    static string Words(AppModel m, string key) => m.T(m.FormKey(m.UnitKey(key), "draft"));

    /// <summary>Describes what the panel currently shows: the rows with a count for each
    /// kind of line they carry, and which of the job's buttons and texts are visible.</summary>
    internal string DrawnForShots()
    {
        var rows = Rows.Children.OfType<Grid>().ToList();
        var revealRows = rows.Count(r => r.Children.OfType<Button>().Any());
        // These counts depend on the Tag strings set in Row; renaming a tag there silently zeroes
        // its count here.
        var failed = rows.Count(r => r.Children.OfType<StackPanel>().Any(t => t.Children.OfType<TextBlock>().Any(b => b.Tag as string == "reason")));
        var cut = rows.Count(r => r.Children.OfType<StackPanel>().Any(t => t.Children.OfType<TextBlock>().Any(b => b.Tag as string == "cut")));
        // A spinner sits inside the state grid, and Row adds one only for rows whose state is
        // "running".
        var runningRows = rows.Count(r => r.Children.OfType<StackPanel>().Any(t => t.Children.OfType<Grid>().Any(l => l.Children.OfType<ProgressRing>().Any())));
        var notWritten = Stamp("not written");
        var notSaved = Stamp("not saved counted");
        var notClosed = Stamp("stopped counted");
        var note = rows.Count(r => r.Children.OfType<StackPanel>().Any(t => t.Children.OfType<TextBlock>().Any(b => b.Tag as string == "dropped note")));
        var counted = rows.Count(r => r.Children.OfType<StackPanel>().Any(t => t.Children.OfType<TextBlock>().Any(b => b.Tag as string == "counted note")));
        // Rows whose spoken name ends with their cut line.
        var cutReadLast = Rows.Children.OfType<Grid>().Count(r =>
        {
            // The first StackPanel in a row is its info stack, which holds the cut line.
            var finished = r.Children.OfType<StackPanel>().FirstOrDefault();
            var cutNow = finished?.Children.OfType<TextBlock>().LastOrDefault(b => b.Tag as string == "cut");
            // This holds when the cut line is the last non-empty part joined into the row's spoken
            // name in Row.
            return cutNow is not null && AutomationProperties.GetName(r).EndsWith(cutNow.Text, StringComparison.Ordinal);
        });
        // Counts rows whose state text, inside the nested state grid, carries the given tag.
        int Stamp(string tag)
            => rows.Count(r => r.Children.OfType<StackPanel>().Any(t => t.Children.OfType<Grid>().Any(l => l.Children.OfType<TextBlock>().Any(b => b.Tag as string == tag))));
        // Only non-zero counts are listed, for example "3 rows, 1 reveal, 1 spinner, stop on".
        return $"{Rows.Children.Count} rows, {revealRows} reveal"
            + (failed > 0 ? $", {failed} reason" : "")
            + (cut > 0 ? $", {cut} cut" : "")
            + (cutReadLast > 0 ? $", {cutReadLast} cut read last" : "")
            + (runningRows > 0 ? $", {runningRows} spinner" : "")
            + (notWritten > 0 ? $", {notWritten} not written" : "")
            + (notSaved > 0 ? $", {notSaved} not saved counted" : "")
            + (notClosed > 0 ? $", {notClosed} stopped counted" : "")
            + (note > 0 ? $", {note} dropped note" : "")
            + (counted > 0 ? $", {counted} counted note" : "")
            + (Shown(StopButton) ? ", stop " + (StopButton.IsEnabled ? "on" : "off") : "")
            + (Shown(CloseButton) ? ", close" : "")
            + (Shown(JobErrorText) ? ", error line" : "")
            + (Shown(JobExitButton) ? ", exit " + _exit : "")
            + (Shown(SummaryText) ? ", summary[" + SummaryText.Text + "]" : "");
    }

    internal static bool Shown(UIElement e) => e.Visibility == Visibility.Visible;

    UIElement Row(AppModel m, FilesJob job, FileJobRow row)
    {
        // The casts throw if either resource is missing from the application resources.
        var secondary = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"];
        var caption = (Style)Application.Current.Resources["CaptionTextBlockStyle"];

        // The star column holds the file's texts, and the auto column holds the reveal button when
        // there is one.
        var line = new Grid { ColumnSpacing = 10 };
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var info = new StackPanel { Spacing = 2 };
        var name = new TextBlock { Text = row.Name, TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap };
        if (FilesRules.Dims(row)) name.Foreground = secondary;
        // The tooltip carries the full path, since the name is cut off with an ellipsis when space
        // runs out.
        ToolTipService.SetToolTip(name, row.Path);
        info.Children.Add(name);

        var state = new Grid();
        state.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        state.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The state text always goes in column 1, so it keeps the same place whether or not a
        // spinner fills column 0.
        if (row.State == "running")
            state.Children.Add(new ProgressRing { Width = 12, Height = 12, IsActive = true, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
        // The Has check lets StateLine choose a line based on which string keys exist.
        var stateLine = FilesRules.StateLine(row, job, m.Strings.Has);
        var stateText = new TextBlock
        {
            Text = Fill(m, stateLine),
            TextWrapping = TextWrapping.Wrap,
            Foreground = secondary,
            Style = caption,
            Tag = stateLine.Key switch
            {
                "files_state_not_written" => "not written",
                "files_state_not_saved_counted" => "not saved counted",
                "files_state_stopped_counted" => "stopped counted",
                _ => null,
            },
        };
        // Only the three keys matched above get a tag, and DrawnForShots counts them through
        // Stamp.
        Grid.SetColumn(stateText, 1);
        state.Children.Add(stateText);
        info.Children.Add(state);

        string? reasonText = null;
        var reasonKey = FilesRules.ReasonKey(row, job);
        if (reasonKey is not null)
        {
            reasonText = Words(m, reasonKey);
            info.Children.Add(new TextBlock { Text = reasonText, TextWrapping = TextWrapping.Wrap, Style = caption, Tag = "reason" });
        }
        string? noteText = null;
        var noteKey = FilesRules.NoteKey(row, job, m.Strings.Has);
        if (noteKey is not null)
        {
            noteText = m.T(noteKey);
            // Only the "files_note_counted_used" key is tagged as a counted note; every other note
            // is tagged as dropped.
            info.Children.Add(new TextBlock { Text = noteText, TextWrapping = TextWrapping.Wrap, Foreground = secondary, Style = caption, Tag = noteKey == "files_note_counted_used" ? "counted note" : "dropped note" });
        }

        string? cutText = null;
        var cut = FilesRules.CutLine(row);
        if (cut is not null)
        {
            cutText = Fill(m, cut);
            info.Children.Add(new TextBlock { Text = cutText, TextWrapping = TextWrapping.Wrap, Foreground = secondary, Style = caption, Tag = "cut" });
        }

        line.Children.Add(info);

        // The reveal button appears only if Reveals allows it and the row has an output path,
        // which the click handler captures.
        if (FilesRules.Reveals(row, job) && row.OutPath is { } outPath)
        {
            var reveal = new Button
            {
                Content = m.T("files_reveal_win"),
                FontSize = 12,
                Padding = new Thickness(8, 2, 8, 3),
                MinHeight = 0,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // The button's spoken label names the file as well as the action.
            AutomationProperties.SetName(reveal, row.Name + m.Strings.SpokenStop + m.T("files_reveal_win"));
            reveal.Click += (_, _) => Reveal(outPath);
            Grid.SetColumn(reveal, 1);
            line.Children.Add(reveal);
        }

        // What a sighted user reads of a row, set as one spoken name on the row.
        var said = new[] { row.Name, stateText.Text, reasonText, noteText, cutText };
        // Null or empty parts are skipped, so a row named "a.txt" with state "Done" and nothing
        // else is read as "a.txt", SpokenStop, "Done".
        AutomationProperties.SetName(line, string.Join(m.Strings.SpokenStop, said.Where(t => !string.IsNullOrEmpty(t))));
        return line;
    }

    static void Reveal(string path)
    {
        try
        {
            // The /select switch with the quoted path opens the containing folder with the file
            // highlighted.
            Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = false });
        }
        catch (Exception e)
        {
            // A failure is logged with only the exception type, and nothing changes on screen.
            NativeLog.Write("files: explorer could not be opened (" + e.GetType().Name + ")");
        }
    }

    void OnStop(object sender, RoutedEventArgs e) => _m?.Files.Stop();
    void OnClose(object sender, RoutedEventArgs e) => _m?.Files.Close();

    void OnJobExit(object sender, RoutedEventArgs e)
    {
        if (_m is not { } m) return;
        // PurchasePage and ResumePage both open the purchase page, matching the single label they
        // share in Render; None does nothing.
        switch (_exit)
        {
            case RefusalExit.AccountPage: m.OpenAccountPage(); break;
            case RefusalExit.PurchasePage:
            case RefusalExit.ResumePage: m.OpenPurchasePage(); break;
            case RefusalExit.Guide: m.OpenOnboarding(); break;
            case RefusalExit.ContactPage: m.OpenSupportPage(); break;
        }
    }
}
