using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace PelraTia.App.Services;

public static partial class Shots
{
    /// <summary>
    /// Walk the style switch's layouts and capture each one.
    /// </summary>
    public static async Task<int> StyleSwitchLayouts(
        MainWindow window, AppModel model, string lang, FrameworkElement root, List<string> log)
    {
        var captured = 0;
        var today = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // The two candidates in the latest set carry today's date, and the third carries a fixed
        // earlier date and a different tag, so adding it gives the three-style case.
        var latest = new[] { new Candidate("p-shots-1", 1, "onb-shots", today), new Candidate("p-shots-2", 2, "onb-shots", today) };
        var older = new Candidate("p-shots-0", 1, "onb-earlier", "2026-10-24");
        try
        {
            model.Tab = AppModel.AppTab.Rewrite;
            model.SetInputFormForShots("draft");
            model.ShowEmptyForShots();
            // The same three-times repeated sample is put back after the working shot, so the
            // narrow shot shows the same text.
            model.Input = string.Concat(Enumerable.Repeat("サンプルの書き換えです。Sample output for the screenshot only.", 3));

            // The second argument is false here and true in the last shot, which is the case the
            // descriptions call the trial.
            model.PinStatusForShots(StyleSwitchStatus(latest, false, today, latest));
            await Settle(root);
            CheckStyleSwitch(window, model, log, "56-style-switch-two", true, true);
            captured += await Shoot(root, lang, "56-style-switch-two", log, page: null, "PinStatusForShots (two styles, no trial)");

            // The collection expression spreads the two latest candidates and appends the older
            // one, giving three styles.
            model.PinStatusForShots(StyleSwitchStatus([.. latest, older], false, today, latest));
            await Settle(root);
            CheckStyleSwitch(window, model, log, "57-style-switch-three", true, true);
            captured += await Shoot(root, lang, "57-style-switch-three", log, page: null, "PinStatusForShots (three styles, no trial)");

            // The text file has its own try, so a failed write is only logged and the screenshots
            // still go on.
            try
            {
                var current = model.CurrentProfileSid;
                var rows = model.Profiles.Select(p => StyleSwitchLine(model, p, current));
                File.WriteAllText(Path.Combine(Dir, lang + "-style-switch.txt"),
                    string.Join("\n", new[] { model.T("style_switch_label"), model.T("style_switch_help") }.Concat(rows)) + "\n");
            }
            catch (Exception e) { log.Add($"style     : {lang}-style-switch.txt FAILED {e.Message}"); }

            // The open list is drawn in the popup layer, not under root, so it is found among the
            // open popups for root's XamlRoot. The first popup child holding any ComboBoxItem is
            // taken.
            window.OpenStyleSwitchForShots(true);
            await Settle(root);
            // Waits a further 400 ms after Settle so the popup is there before the search runs.
            await Task.Delay(400);
            var list = VisualTreeHelper.GetOpenPopupsForXamlRoot(root.XamlRoot)
                .Select(p => p.Child).OfType<FrameworkElement>()
                .FirstOrDefault(c => Descendants(c).OfType<ComboBoxItem>().Any());
            // When no popup is found the shot is logged as failed and adds nothing to the count.
            if (list is null)
                log.Add($"shot      : {lang}-57a-style-switch-three-open.png FAILED no open list");
            else
                captured += await Capture(list, Path.Combine(Dir, $"{lang}-57a-style-switch-three-open.png"),
                    log, backdrop: null, "the style row's list (popup layer)");
            window.OpenStyleSwitchForShots(false);
            // Waits for the list to close before the next state is set.
            await Task.Delay(300);

            model.ShowRedoingForShots();
            await Settle(root);
            CheckStyleSwitch(window, model, log, "58-style-switch-working", true, false);
            captured += await Shoot(root, lang, "58-style-switch-working", log, page: null, "ShowRedoingForShots (three styles)");

            model.ShowEmptyForShots();
            model.Input = string.Concat(Enumerable.Repeat("サンプルの書き換えです。Sample output for the screenshot only.", 3));
            // Narrows the window to 760 effective pixels for one shot, and passing null right
            // after restores the usual size.
            window.ResizeForShots(760);
            await Settle(root);
            CheckStyleSwitch(window, model, log, "58a-style-switch-narrow", true, true);
            captured += await Shoot(root, lang, "58a-style-switch-narrow", log, page: null, "the window resized to 760 effective pixels wide");
            window.ResizeForShots(null);
            await Settle(root);

            model.PinStatusForShots(StyleSwitchStatus([.. latest, older], true, today, latest));
            await Settle(root);
            CheckStyleSwitch(window, model, log, "59-style-switch-trial-bar-instead", false, true);
            captured += await Shoot(root, lang, "59-style-switch-trial-bar-instead", log, page: null, "PinStatusForShots (three styles, in the trial)");
        }
        finally
        {
            window.OpenStyleSwitchForShots(false);
            window.ResizeForShots(null);
            // Pins a trial status with true and null, so later passes do not inherit the last
            // shot's three styles.
            model.PinStatusForShots(TrialStatus(true, null));
            model.ShowEmptyForShots();
            await Settle(root);
        }
        return captured;
    }

    /// <summary>
    /// The style switch's layouts (shots 56-59): the pass's name for <see cref="StyleSwitchLayouts"/>,
    /// in the core's argument order.
    /// </summary>
    private static Task<int> StyleSwitchShots(AppModel model, MainWindow window, FrameworkElement page,
        string lang, List<string> log) => StyleSwitchLayouts(window, model, lang, page, log);
}
