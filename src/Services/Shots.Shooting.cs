using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using PelraTia.App;

namespace PelraTia.App.Services;

// Screenshot harness. Drives scenes by direct invocation (not by synthesizing
// clicks), re-renders onto the window root, captures each scene, and logs a
// structural report beside the captures.
public static partial class Shots
{
    // Exercises the per-use fields end to end, window side included: the
    // keypoints input form, the six fields of a use, typed and assembled into
    // the text shown in the input box and opened in the preview; the window
    // narrowed; the switch to another use keeping what was typed; 自由に書く
    // taking the typed content along; the length hint; the person's own free
    // text kept behind the replace button; and a conversion open in a box not
    // dropped by a change from outside.
    private static async Task<int> KeypointFieldShots(AppModel model, MainWindow window,
        FrameworkElement root, string lang, List<string> log)
    {
        int taken = 0;
        var kp = model.Kp;
        // A 30 ms debounce lets each typed value reach the assembled text within the short waits
        // below instead of sitting behind the usual delay.
        kp.Debounce = TimeSpan.FromMilliseconds(30);
        model.PinStatusForShots(TrialStatus(signedIn: true, trialUse: "work_mail"));
        model.SetInputFormForShots("keypoints");
        model.ShowEmptyForShots();
        kp.SetWayForShots(KeypointFields.Way.Fields);
        // Waits for the trial use's schema to load before reading it, since it is checked right
        // after the form and the way are set.
        await Until(() => kp.Schema is { Use: "work_mail" }, 15);
        await Settle(root);
        bool shows = kp.Schema is { Use: "work_mail" } && kp.ShowsFields;
        log.Add($"kp fields : schema for {kp.Schema?.Use ?? "-"} with {kp.Schema?.Fields.Count ?? 0} fields; the fields are shown: {kp.ShowsFields}" + (shows && kp.Schema!.Fields.Count == 6 ? "" : " FAILED"));
        taken += await Shoot(root, lang, "50-kp-fields-empty", log, via: "the per-use fields (work mail), empty");

        // Six fields in place, content typed: assembled, shown in the input box.
        Assemble("work_mail", "party", "他社で働く同期の宮本さん");
        Assemble("work_mail", "self", "みどり商会 営業の山口");
        Assemble("work_mail", "subject", "勉強会の案内を送って、出るか聞く");
        Assemble("work_mail", "points", "会場は駅の近くの貸し会議室\r\n自分はまだ申し込んでいない");
        Assemble("work_mail", "numbers", "11月12日 19時、参加費1,000円");
        Assemble("work_mail", "request", "返事は今週中にほしい");
        // Waits until the input box holds exactly the assembled text, so the checks below read a
        // finished assembly and not one still catching up with the last field.
        await Until(() => kp.Assembled != null && model.Input == kp.Assembled.Text, 10);
        var text = kp.Assembled;
        bool shown = model.Input == text?.Text;
        log.Add($"kp fields : typed six fields; assembled {text?.Lines ?? 0} lines, {text?.Chars ?? 0} chars; the input mirrors it: {shown}"
            + (text is { Lines: 7, Error: null } && shown && text.Text.StartsWith("- 他社で働く同期の宮本さん\n- みどり商会 営業の山口\n- 勉強会の案内を送って、出るか聞く\n") && !text.Text.Contains("相手:") ? "" : " FAILED"));

        // The assembled text opened in the preview.
        kp.SetPreviewShown(true);
        await Settle(root);
        taken += await Shoot(root, lang, "51-kp-fields-preview", log, via: "the per-use fields typed, the assembled text opened");

        // The fields in a narrow window.
        window.ResizeForShots(760);
        await Settle(root);
        taken += await Shoot(root, lang, "52-kp-fields-narrow", log, via: "the per-use fields in a window 760 effective pixels wide");
        // Passing null restores the window's normal width; later scenes and the width sweep assume
        // they start from it.
        window.ResizeForShots(null);
        await Settle(root);

        // Switching the use keeps this work's content under its key and shows the
        // other use's shape.
        kp.ChooseUse("blog");
        await Until(() => kp.Schema is { Use: "blog" }, 10);
        await Settle(root);
        // The work mail's party value is read back under its own use after the switch to blog, so
        // the value is kept per use and not dropped.
        log.Add($"kp fields : the use picked from the menu: {kp.Schema?.Use ?? "-"} with {kp.Schema?.Fields.Count ?? 0} fields; the work mail's text is kept: {kp.ValueOf("work_mail", "party") == "他社で働く同期の宮本さん"}"
            + (kp.Schema is { Use: "blog" } && kp.ValueOf("work_mail", "party") == "他社で働く同期の宮本さん" ? "" : " FAILED"));
        taken += await Shoot(root, lang, "53-kp-fields-blog", log, via: "the per-use fields, another use picked from the menu");

        // The title shown as the first line with its head.
        Assemble("blog", "title", "はじめて食パンを焼いてみた");
        Assemble("blog", "events", "材料はスーパーで買えるものだけ\r\n1回目は生地がふくらまなかった");
        var shownTitle = await Until(() => (kp.Schema?.Fields.Any(f => f.Id == "title") ?? false)
            && (kp.Assembled?.Text.Split('\n')[0].Contains("はじめて食パンを焼いてみた") ?? false), 10);
        log.Add($"kp fields : the title is the first line with its head (blog): {shownTitle}"
            + (shownTitle ? "" : " FAILED"));
        // The blog fields are emptied so their text does not carry into the later scenes.
        Assemble("blog", "title", "");
        Assemble("blog", "events", "");

        // Back to no use picked from the menu.
        kp.ChooseUse(null);
        await Until(() => kp.Schema is { Use: null }, 10);

        // 自由に書く opens the text with the content already typed, with the note.
        kp.GoFree();
        await Settle(root);
        // Only the content typed before the switch to free writing is looked for, together with
        // the converted note and the fields being hidden.
        bool converted = model.Input.Contains("- 他社で働く同期の宮本さん") && kp.ConvertedNote && !kp.ShowsFields;
        log.Add($"kp fields : 自由に書く: the assembled text is in the free box ({model.Input.Length} chars), the note is shown: {kp.ConvertedNote}" + (converted ? "" : " FAILED"));
        taken += await Shoot(root, lang, "54-kp-free-converted", log, via: "自由に書く chosen after the fields were typed");

        // Back to the fields.
        kp.GoFields();
        await Settle(root);

        // Emptied and filled again: a party and a name alone are too short to
        // rewrite from; one content line turns the button on.
        foreach (var key in new[] { "party", "self", "subject", "points", "numbers", "request" })
            Assemble("work_mail", key, "");
        await Until(() => string.IsNullOrEmpty(model.Input), 5);
        Assemble("work_mail", "party", "他社で働く同期の宮本さん");
        Assemble("work_mail", "self", "みどり商会 営業の山口");
        bool tooShort = await Until(() => model.Input.Contains("みどり商会 営業の山口"), 8)
            && !model.CanRewrite && model.LengthHintKey == "input_too_short";
        log.Add($"kp fields : a party and a name alone are too short (the button is off, the hint says so): {tooShort}" + (tooShort ? "" : " FAILED"));
        Assemble("work_mail", "subject", "勉強会の案内を送って、出るか聞く");
        bool buttonOn = await Until(() => model.CanRewrite, 8);
        log.Add($"kp fields : with one content line the button is on: {buttonOn}" + (buttonOn ? "" : " FAILED"));

        // The person's own free text stays; the key points wait behind the button.
        kp.GoFree();
        await Until(() => !kp.ShowsFields, 8);
        // Typed straight into the input while in free mode, so this counts as the person's own
        // text and must survive the trip through the fields.
        model.Input = "自由欄に自分で打った要点です。ここに書いた文は、消えません。";
        kp.GoFields();
        await Until(() => kp.ShowsFields, 8);
        kp.GoFree();
        // Coming back to free mode must keep the person's text and offer the replace button
        // instead of overwriting it.
        bool keptOwn = await Until(() => model.Input == "自由欄に自分で打った要点です。ここに書いた文は、消えません。" && kp.ReplaceOffered, 8);
        log.Add($"kp fields : the person's own free text stays and the key points are offered behind the button: {keptOwn}" + (keptOwn ? "" : " FAILED"));
        await Settle(root);
        taken += await Shoot(root, lang, "55-kp-free-keeps-own-text", log, via: "the person's own free text kept, the button offered");
        kp.ReplaceWithAssembled();
        await Settle(root);
        bool replaced = model.Input.StartsWith("- 他社で働く同期の宮本さん") && !kp.ReplaceOffered;
        log.Add($"kp fields : the button replaces the free text with the key points: {replaced}" + (replaced ? "" : " FAILED"));

        // The replaced text is the software's own: no button the next time.
        kp.GoFields();
        await Settle(root);
        kp.GoFree();
        // After a replace the text came from the assembly, so the next return to free mode offers
        // no button.
        bool notOwn = await Until(() => !kp.ShowsFields && !kp.ReplaceOffered, 8);
        log.Add($"kp fields : a replaced text that went through the draft box is still not the person's own (no button offered): {notOwn}" + (notOwn ? "" : " FAILED"));
        kp.GoFields();
        kp.ChooseUse(null);
        await Until(() => kp.ShowsFields, 10);
        await Settle(root);

        // A conversion open in a box is not dropped by a change from outside.
        Assemble("work_mail", "points", "会場は駅の近く");
        await Settle(root);
        var pointsName = model.T("kpf_work_mail_points_name");
        var open = PointsBox();
        if (open is null)
        {
            log.Add("kp fields : no box for points to open a conversion in FAILED");
        }
        else
        {
            // Marks the box as mid-conversion, then clears the stored values from outside; the box
            // must still hold its text after 1.5 s, and the clear must arrive only once the
            // conversion ends.
            window.KpComposingForSelftest(open, true, null);
            kp.StoredCleared();
            await Settle(root);
            await Task.Delay(1500);
            // The same box object must still be in the tree; a rebuilt box would also mean the
            // conversion was dropped.
            bool kept = PointsBox() == open && open.Text == "会場は駅の近く";
            window.KpComposingForSelftest(open, false, null);
            bool cameIn = await Until(() => PointsBox() is { Text: "" }, 8);
            log.Add($"kp fields : a conversion open in a box is not dropped by a change from outside: {kept}; the change comes in after it: {cameIn}" + (kept && cameIn ? "" : " FAILED"));
            Assemble("work_mail", "points", "会場は");
            await Settle(root);
            var again = PointsBox();
            if (again is not null)
            {
                window.KpComposingForSelftest(again, true, null);
                kp.StoredCleared();
                await Settle(root);
                // Ends the conversion with a committed string while the outside clear is waiting;
                // the committed text has to win over the clear.
                window.KpComposingForSelftest(again, false, "会場は駅");
                bool committed = await Until(() => again.Text == "会場は駅", 8);
                log.Add($"kp fields : a conversion committed while the change from outside waited keeps its text: {committed}" + (committed ? "" : " FAILED"));
            }
            else
            {
                log.Add("kp fields : no box for points after the change came in FAILED");
            }
        }

        kp.GoFields();
        // Leaves the form in free mode with an empty input, so the scenes that follow start from a
        // known state.
        kp.SetWayForShots(KeypointFields.Way.Free);
        model.ShowEmptyForShots();
        await Settle(root);
        return taken;

        void Assemble(string use, string key, string value) => kp.SetValue(key, value);   // into the shown use (`use` names it)

        // The box is found by its localized header, so this lookup follows the language being
        // shot.
        TextBox? PointsBox() => Descendants(root).OfType<TextBox>()
            .FirstOrDefault(b => b.Header as string == pointsName);
    }

    // Reads how far the window can shrink before a fixed control is cut off,
    // from the full 900 down to 660 in steps of 10, then shoots the window at
    // its floor and, where a narrower width fits, at the narrowest width that fits.
    private static async Task<int> FitSweep(MainWindow window, FrameworkElement root, string lang, List<string> log)
    {
        int? narrowest = null;
        string firstCut = "";
        double contentAtNarrowest = 0;
        // Walks down from 900 in steps of 10 and stops at the first width where something is cut
        // off; narrowest keeps the last width that fit, so it stays null when 900 itself cuts.
        for (int w = 900; w >= 660; w -= 10)
        {
            window.ResizeForShots(w);
            await Settle(root);
            var cut = window.CutOffForShots();
            if (cut.Count > 0)
            {
                firstCut = $"{w}: {string.Join(", ", cut)} [{window.TrialBarReport}]";
                break;
            }
            narrowest = w;
            contentAtNarrowest = root.ActualWidth;
        }
        var floor = WindowFloor.For(lang);
        // Passes only when something fits at or below the floor for this language; with narrowest
        // at 700 and a floor of 720 the slack is 20.
        var ok = narrowest is { } n && n <= floor;
        log.Add($"fit       : lang={lang} narrowest with nothing cut off={(narrowest is { } nw ? nw == 660 ? "660 or less (the sweep's end)" : nw.ToString() : "none (cut at 900)")}"
            + (firstCut.Length > 0 ? "; first cut at " + firstCut : "")
            + $"; floor={floor}; content {contentAtNarrowest:0} wide there"
            + (ok ? $" (slack {floor - narrowest!.Value})" : " FAILED (the floor is under the narrowest width that fits)"));

        window.ResizeForShots(floor);
        await Settle(root);
        var taken = await Shoot(root, lang, "39-main-at-floor", log, via: $"the window at its floor, {floor} effective pixels wide");
        // The second capture is taken only when something narrower than the floor still fits.
        if (narrowest is { } nw2 && nw2 < floor)
        {
            window.ResizeForShots(nw2);
            await Settle(root);
            taken += await Shoot(root, lang, "40-main-at-narrowest", log, via: $"the window at the narrowest width that fits, {nw2} effective pixels wide");
        }
        window.ResizeForShots(null);
        await Settle(root);
        return taken;
    }

    // Opens the account menu and captures its flyout, found among the open
    // popups of the root's XamlRoot.
    private static async Task<int> ShootAccountMenu(MainWindow window, FrameworkElement root,
        string lang, string name, List<string> log)
    {
        log.Add($"account    : menu items: {window.AccountMenuItemsForShots()}");
        window.OpenAccountMenuForShots();
        await Settle(root);
        await Task.Delay(400);

        var popups = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetOpenPopupsForXamlRoot(root.XamlRoot);
        // The menu flyout is drawn in the popup layer and not under the root, so it is searched
        // among the open popups, either as the presenter itself or as a child holding one.
        var flyoutHost = popups.Select(p => p.Child).OfType<FrameworkElement>()
            .FirstOrDefault(c => c is MenuFlyoutPresenter || Descendants(c).OfType<MenuFlyoutPresenter>().Any());
        int taken = 0;
        if (flyoutHost is null)
        {
            log.Add($"shot      : {lang}-{name}.png FAILED no open flyout");
        }
        else
        {
            taken = await Capture(flyoutHost, Path.Combine(Dir, $"{lang}-{name}.png"), log, via: "the account menu's flyout (popup layer)");
        }

        // Closes the menu even when no flyout was found, so the next scene does not start with it
        // open.
        window.CloseAccountMenuForShots();
        await Task.Delay(300);
        return taken;
    }

    // Opens the dialog through the window and captures it.
    private static async Task<int> ShootDialog(ContentDialog dialog, FrameworkElement root,
        string lang, string name, List<string> log)
    {
        App.Window!.ShowForShots(dialog);
        await Settle(root);
        await Task.Delay(400);
        var taken = await Capture(dialog, Path.Combine(Dir, $"{lang}-{name}.png"), log, via: "the window's dialog door (ShowOther)");
        // Hides the dialog after the capture, since a dialog still open would cover the later
        // scenes.
        dialog.Hide();
        await Task.Delay(300);
        return taken;
    }

    // Settles the root, logs the onboarding layout for onboarding scenes, and
    // captures the root; `page` adds a capture of that element with the root
    // as its backdrop.
    private static async Task<int> Shoot(FrameworkElement root, string lang, string name, List<string> log,
        FrameworkElement? page = null, string via = "")
    {
        await Settle(root);
        LogOnbLayout(root, name, log);
        int taken = 0;
        taken += await Capture(root, Path.Combine(Dir, $"{lang}-{name}.png"), log, via: via);
        if (page is not null)
        {
            taken += await Capture(page, Path.Combine(Dir, $"{lang}-{name}-page.png"), log, root, via);
        }
        return taken;
    }

    // For onboarding scenes: logs the widths of the view, its scroller and its
    // page, and every visible element whose desired width exceeds the window.
    private static void LogOnbLayout(FrameworkElement root, string name, List<string> log)
    {
        // Only onboarding scenes, named with "-onb-", get the layout log.
        if (!name.Contains("-onb-")) return;
        var onb = Descendants(root).OfType<OnboardingView>().FirstOrDefault();
        if (onb is null) return;

        var scroller = Descendants(onb).OfType<ScrollViewer>().FirstOrDefault();
        var page = onb.PageForShots;
        var x = page.TransformToVisual(root).TransformPoint(new Windows.Foundation.Point(0, 0)).X;
        log.Add($"layout    : {name} window={root.ActualWidth:0.#} view={onb.ActualWidth:0.#}/{onb.DesiredSize.Width:0.#} "
            + $"scroller={scroller?.ActualWidth:0.#} extent={scroller?.ExtentWidth:0.#} viewport={scroller?.ViewportWidth:0.#} "
            + $"offset={scroller?.HorizontalOffset:0.#} page={page.ActualWidth:0.#}/{page.DesiredSize.Width:0.#} at x={x:0.#}");
        foreach (var element in Descendants(onb).OfType<FrameworkElement>())
        {
            // A one-pixel margin keeps an element exactly as wide as the window from being logged.
            if (element.Visibility == Visibility.Visible && element.DesiredSize.Width > root.ActualWidth - 1)
                log.Add($"layout    :   wider than the window: {element.GetType().Name} '{element.Name}' {element.DesiredSize.Width:0.#}");
        }
    }

    /// <summary>
    /// Walks the visual tree depth first, returning each child before its own children.
    /// </summary>
    private static IEnumerable<DependencyObject> Descendants(DependencyObject parent)
    {
        int count = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < count; i++)
        {
            var child = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(parent, i);
            yield return child;
            foreach (var descendant in Descendants(child))
                yield return descendant;
        }
    }

    private static async Task Settle(FrameworkElement root)
    {
        // Lays out, waits 350 ms and lays out again, so changes raised by the first layout pass
        // are measured before the capture; the second, shorter wait lets rendering catch up.
        root.UpdateLayout();
        await Task.Delay(350);
        root.UpdateLayout();
        await Task.Delay(150);
    }

    private static async Task<bool> Until(Func<bool> ok, int seconds)
    {
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(seconds);
        while (!ok() && DateTime.UtcNow < deadline) await Task.Delay(200);
        return ok();
    }
}
