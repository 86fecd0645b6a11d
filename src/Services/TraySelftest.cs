using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PelraTia.App.Services;

/// <summary>Checks the notification-area menu's rows against the Mac's menu, reading only TrayMenu
/// and the copy keys it asks for.</summary>
public static class TraySelftest
{
    public static void Run(Action<bool, string> check, Action<string> say)
    {
        say("--- the notification-area menu ---");

        // MenuText: the caption escapes a '&' itself (the menu draws one as an underline).
        // Build(): the rows in the Mac's order, the account ones only when there is one, the unload
        // one off until the engine is ready, the profiles per style; and no row-specific copy of its own.
        var local = new TrayMenuState { Ready = true };
        // Each key is echoed in angle brackets, so a row's text shows which copy key it used and
        // no copy file is read.
        var localRows = TrayMenu.Build(local, key => $"<{key}>");
        check(FirstColumn(localRows) == "Capture,Paste,-,OpenWindow,-,Onboarding,AiConnect,-,Unload,Quit",
            "tray: a local engine with one style — the Mac's order, unload above quit, no account rows: " + FirstColumn(localRows));
        check(localRows[0].Shortcut == "Alt+C" && localRows[1].Shortcut == "Alt+V"
            && localRows.Skip(2).All(e => e.Shortcut is null),
            "tray: the two hotkeys are printed on the first two rows only");
        check(TrayMenu.MenuText(localRows[0]) == "<menu_capture>\tAlt+C",
            "tray: the shortcut follows a tab (the menu right-aligns it)");
        // A bare caption with no command and no shortcut, so only the '&' doubling is under test.
        check(TrayMenu.MenuText(new TrayEntry(null, null, "A & B")) == "A && B",
            "tray: an '&' in the copy is shown, not taken for an underline");
        // Single also fails if more than one row is marked default.
        check(localRows.Single(e => e.IsDefault).Command == TrayCommand.OpenWindow,
            "tray: ウィンドウを開く is the bold row (a click on the icon does it)");
        check(localRows[^1].Command == TrayCommand.Quit && localRows[^2].Command == TrayCommand.Unload,
            "tray: quit is the last row");
        // `with` copies the record, so `local` keeps Ready = true for the checks above.
        var waiting = TrayMenu.Build(local with { Ready = false }, key => $"<{key}>");
        check(!waiting.Single(e => e.Command == TrayCommand.Unload).Enabled,
            "tray: unload is off until the engine is ready (the Mac's isReady)");
        check(localRows.All(e => e.IsSeparator || e.Text == $"<{e.Key}>"),
            "tray: every row's text is its copy key's");

        // The cloud engine: the files row right under the window row; another use, the style,
        // writing-language and input-form submenus (the model's list), the login item and
        // updates; then the account group.
        var cloud = new TrayMenuState
        {
            IsCloud = true, SignedIn = true, ShowsPurchase = true, LicensesAvailable = true, AnotherUse = GuideRules.AnotherUse.On,
            LoginItemOffered = true, LoginItemOn = true, UpdatesOffered = true, UpdatesCanCheck = true,
            Profiles = new[] { ("a", "A"), ("b", "B") }, CurrentProfile = "b", CanSwitchProfile = true,
            OffersWritingLanguage = true, WritingLanguages = new[] { "ja", "en" }, WritingLang = "en",
            OffersInputForm = true, CurrentForm = "keypoints", FilesOffered = true, FilesCanStart = true,
        };
        var full = TrayMenu.Build(cloud, key => $"<{key}>");
        check(FirstColumn(full) == "Capture,Paste,-,OpenWindow,Files,-,Onboarding,AnotherUse,AiConnect,menu_profile>,writing_lang_label>,menu_input_form>,LoginItem,CheckUpdates,-,AccountPage,PurchasePage,SignOut,Licenses,-,Quit",
            "tray: the cloud engine with everything on — the Mac's order, no unload: " + FirstColumn(full));
        var filesRow = full.Single(e => e.Command == TrayCommand.Files);
        check(filesRow is not null && filesRow.Key == "files_button" && filesRow.Text == "<files_button>"
            && filesRow.Enabled && !filesRow.IsDefault,
            "tray: the files row is the window's button's words, right under ウィンドウを開く, on while nothing runs");
        // A row that is there but off differs from a missing one: Single would throw if Build left
        // it out.
        var filesLocked = TrayMenu.Build(cloud with { FilesCanStart = false }, key => $"<{key}>")
            .Single(e => e.Command == TrayCommand.Files);
        check(!filesLocked.Enabled, "tray: the files row is there and off while anything runs (the window's button's rule)");
        // FilesCanStart is cleared too, so the row being gone can only come from FilesOffered.
        check(!TrayMenu.Build(cloud with { FilesOffered = false, FilesCanStart = false }, key => $"<{key}>")
            .Any(e => e.Command == TrayCommand.Files),
            "tray: no files row where the window shows no button (local engine, signed out, key points)");
        var style = full.Single(e => e.Key == "menu_profile").Children!;
        check(style.Select(p => p.Text).SequenceEqual(["A", "B"]) && style.All(p => p.Radio && p.Enabled)
            && style.Single(p => p.Checked).Arg == "b",
            "tray: one row per style, titled by the model, the one in use checked");
        var langs = full.Single(e => e.Key == "writing_lang_label").Children!;
        check(langs.Select(l => l.Arg).SequenceEqual(["ja", "en"])
            && langs.Single(l => l.Checked).Arg == "en"
            && langs[0].Text == "<writing_lang_name_ja>",
            "tray: the writing languages, the one in use checked");
        var forms = full.Single(e => e.Key == "menu_input_form").Children!;
        check(forms.Select(f => f.Arg).SequenceEqual(InputForm.Forms)
            && forms.Single(f => f.Checked).Arg == "keypoints"
            && forms[0].Text == "<input_form_points>",
            "tray: the two input forms in the screen's order, the one in use checked");
        check(full.Single(e => e.Command == TrayCommand.LoginItem).Checked,
            "tray: the login item carries its check mark");
        check(full.Single(e => e.Command == TrayCommand.PurchasePage).Key == "purchase_open_page"
            && TrayMenu.Build(cloud with { ResumeOffered = true }, key => $"<{key}>")
                .Single(e => e.Command == TrayCommand.PurchasePage).Key == "resume_open_page",
            "tray: the purchase row says resume while the plan can be resumed");

        // Mid-rewrite every switching row of every pane is off, but the submenus still open (the
        // window's rule: only the switch is refused) — and the files row with them.
        var busy = TrayMenu.Build(cloud with { Working = true, CanSwitchProfile = false, FilesCanStart = false }, key => $"<{key}>");
        // Only the children are checked here; the parent rows stay on, as the next check requires.
        check(busy.Where(e => e.Children is not null).SelectMany(e => e.Children!).All(e => !e.Enabled),
            "tray: mid-rewrite every style, language and form row is off");
        check(!busy.Single(e => e.Command == TrayCommand.Files).Enabled,
            "tray: mid-rewrite the files row is off");
        check(busy.Where(e => e.Children is not null).All(e => e.Enabled),
            "tray: the submenus themselves stay open to look at");
        // FilesBusy alone turns the language and form rows off; CanSwitchProfile is cleared as
        // well here, since the style rows follow it and not FilesBusy.
        var fileBusy = TrayMenu.Build(cloud with { FilesBusy = true, CanSwitchProfile = false, FilesCanStart = false }, key => $"<{key}>");
        check(fileBusy.Where(e => e.Children is not null).SelectMany(e => e.Children!).All(e => !e.Enabled)
            && fileBusy.Where(e => e.Children is not null).All(e => e.Enabled),
            "tray: during a file run every style, language and form row is off (the submenus still open)");
        check(!fileBusy.Single(e => e.Command == TrayCommand.Files).Enabled
            && fileBusy.Single(e => e.Command == TrayCommand.Capture).Enabled
            && fileBusy.Single(e => e.Command == TrayCommand.Paste).Enabled,
            "tray: during a file run the files row is off; Alt+C and Alt+V stay (they say hud_busy themselves)");
        // FilesBusy with CanSwitchProfile left on: the style rows stay on while the language rows
        // go off, which keeps the two rules apart.
        var byFile = TrayMenu.Build(cloud with { FilesBusy = true }, key => $"<{key}>");
        check(byFile.Single(e => e.Key == "menu_profile").Children!.All(p => p.Enabled)
            && byFile.Single(e => e.Key == "writing_lang_label").Children!.All(l => !l.Enabled),
            "tray: the style rows follow CanSwitchProfile (the model's, which a file run turns off); the language rows FilesBusy");

        // Signed out: サインアウト stays, off, and 購入ページ goes.
        var signedOut = TrayMenu.Build(cloud with { SignedIn = false, ShowsPurchase = false }, key => $"<{key}>");
        check(!signedOut.Single(e => e.Command == TrayCommand.SignOut).Enabled
            && !signedOut.Any(e => e.Command == TrayCommand.PurchasePage),
            "tray: サインアウト is off, not gone, while nobody is signed in");
        // Another use: there, and off when the guide says off — the Mac's appearance rule.
        var anotherUseOff = TrayMenu.Build(
            cloud with { AnotherUse = GuideRules.AnotherUse.Off, UpdatesCanCheck = false }, key => $"<{key}>");
        check(!anotherUseOff.Single(e => e.Command == TrayCommand.AnotherUse).Enabled,
            "tray: another use is there and off when the guide says off");
        check(!anotherUseOff.Single(e => e.Command == TrayCommand.CheckUpdates).Enabled,
            "tray: the update check is off while WinSparkle is not running");
        // A check already under way outside the Store build, WinSparkle running: the row must still be
        // there, but off.
        var checking = MenuRules.CheckUpdates(storeBuild: false, running: true, checking: true);
        var checkingRow = TrayMenu.Build(cloud with { UpdatesOffered = checking.Shown, UpdatesCanCheck = checking.Enabled }, key => $"<{key}>")
            .Single(e => e.Command == TrayCommand.CheckUpdates);
        check(!checkingRow.Enabled, "tray: the update check is there and off while a check is under way (the window's rule)");
        // The cloud engine, one style, the Store build: the rows the screen does not have are gone.
        var store = TrayMenu.Build(cloud with
        {
            AnotherUse = GuideRules.AnotherUse.Hidden, Profiles = new[] { ("a", "A") }, OffersWritingLanguage = false, OffersInputForm = false,
            LoginItemOffered = false, UpdatesOffered = false, LicensesAvailable = false, AiConnectOffered = false,
            FilesOffered = false,
        }, key => $"<{key}>");
        // The separator runs collapse to single dashes here, since the rows between them are gone.
        check(FirstColumn(store) == "Capture,Paste,-,OpenWindow,-,Onboarding,-,AccountPage,PurchasePage,SignOut,-,Quit",
            "tray: what is not offered is not there (one style, the Store build's rows): " + FirstColumn(store));
        // the tooltip is the window's heading, cut to what the notification area will keep.
        check(TrayMenu.Tooltip(key => $"<{key}>") == "<menubar_tooltip>"
            && TrayMenu.Tooltip(_ => new string('x', 300)).Length == 127,
            "tray: the tooltip is menubar_tooltip, cut to what the notification area keeps");

        // The working mark: the little dot at the bottom right.
        var pixels = new byte[16 * 16 * 4];
        // Every alpha byte is set to 255 first, so a lowered alpha afterwards can only come from
        // DrawBadge.
        for (var i = 3; i < pixels.Length; i += 4) pixels[i] = 255; // an opaque icon
        TrayMenu.DrawBadge(pixels, 16, 16, 0x78D4);
        // The buffer is read as blue, green, red, alpha, so 0x78D4 lands as blue 0xD4, green 0x78,
        // red 0x00; the dot must also leave alpha at 255.
        check(pixels[PixelIndex(13, 13) + 2] == 0x00 && pixels[PixelIndex(13, 13) + 1] == 0x78 && pixels[PixelIndex(13, 13)] == 0xD4
            && pixels[PixelIndex(13, 13) + 3] == 255,
            "tray: the working dot is drawn in the accent colour at the bottom right");
        check(pixels[PixelIndex(0, 0) + 3] == 255 && pixels[PixelIndex(0, 0) + 2] == 0, "tray: the rest of the icon is untouched");
        // (8, 13) sits on the dot's row, left of it: an alpha below 255 there shows a cleared
        // ring, not just an opaque dot laid over the icon.
        check(pixels[PixelIndex(8, 13) + 3] < 255, "tray: a clear ring separates the dot from the icon");

        // The icon fits the notification area whatever the scale: 16 at 100 %, 24 at 150 %;
        // a DPI that cannot be read counts as 96.
        check(TrayMenu.IconSize(96, SmallIconAt) is (16, 16) && TrayMenu.IconSize(144, SmallIconAt) is (24, 24)
            && TrayMenu.IconSize(0, SmallIconAt) is (16, 16),
            "tray: the icon's size is the small icon's at the DPI (96 when it cannot be read)");
        // Only a change of size asks for a reload: 16 to 24 at 144 DPI does, 24 staying 24 does
        // not.
        check(TrayMenu.IconNeedsReload(currentSize: (16, 16), TrayMenu.IconSize(144, SmallIconAt))
            && !TrayMenu.IconNeedsReload(currentSize: (24, 24), TrayMenu.IconSize(144, SmallIconAt)),
            "tray: a scale change that changes the size loads the icon again; one that does not, leaves it");
        // A (0, 0) target never asks for a reload, whatever the current size.
        check(!TrayMenu.IconNeedsReload(currentSize: (16, 16), (0, 0)),
            "tray: never to a size that cannot be");

        LoginItemSelftest(check);
    }

    /// <summary>The shortcut's backing file: that the placed shortcut means the item, and
    /// that removing it turns the item off again — on a folder of its own, so nothing in the user's
    /// Startup folder is written.</summary>
    static void LoginItemSelftest(Action<bool, string> check)
    {
        // The shortcut calls only work on Windows; elsewhere the check is skipped, and no failure
        // is reported.
        if (!OperatingSystem.IsWindows()) return;
        // The process id keeps folders of two runs at once apart; the real Startup folder is never
        // touched.
        var folder = Path.Combine(Path.GetTempPath(), "zalvaren-style-loginitem-" + Environment.ProcessId);
        try
        {
            Directory.CreateDirectory(folder);
            // ProcessPath can be null, so the shortcut then aims at the app's own exe in its base
            // folder.
            var exe = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "PelraTia.exe");
            check(!LoginItem.IsEnabledIn(folder, exe), "login item: off with no shortcut");
            check(LoginItem.WriteIn(folder, exe) && LoginItem.IsEnabledIn(folder, exe),
                "login item: a shortcut to this exe turns it on");
            // The shortcut in the folder points at `exe`, so asking about another path must say
            // off.
            check(!LoginItem.IsEnabledIn(folder, Path.Combine(folder, "other.exe")),
                "login item: a shortcut to another exe does not count");
            check(LoginItem.RemoveIn(folder) && !LoginItem.IsEnabledIn(folder, exe),
                "login item: removing the shortcut turns it off");
            // A second RemoveIn with nothing left to remove must still report success.
            check(LoginItem.RemoveIn(folder), "login item: removing it twice is fine");
        }
        catch (Exception error) { check(false, $"login item: {error.GetType().Name}: {error.Message}"); }
        finally { try { Directory.Delete(folder, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    }

    /// <summary>The first word of each row — the shape check wants, nothing else depends on it.</summary>
    internal static string FirstColumn(IReadOnlyList<TrayEntry> entries) =>
        string.Join(",", entries.Select(e => e.IsSeparator ? "-" : e.Children is null ? e.Command.ToString() : e.Key + ">"));

    /// <summary>
    /// Byte offset of pixel (x, y) in a 16×16 buffer of four bytes per pixel, row by row: (13, 13)
    /// is (13*16+13)*4 = 884. It holds only for the 16-wide buffer the badge test draws into.
    /// </summary>
    internal static int PixelIndex(int x, int y) => (y * 16 + x) * 4;

    /// <summary>The small icon's metric at a DPI, scaled from 16 at 96.</summary>
    internal static int SmallIconAt(int index, uint dpi) => (int)(16u * dpi / 96u);
}
