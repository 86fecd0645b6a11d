using System;
using System.Collections.Generic;
using System.Linq;

namespace PelraTia.App.Services;

/// <summary>The tray (menu-bar) menu as pure data: which rows exist, in what order, checked/enabled how, and with which shortcut text. Built by platform-independent code from a small state snapshot so every conditional path is testable without Windows.</summary>
public static class TrayMenu
{
    /// <summary>Ordered menu rows. t(key) supplies labels. Capture/Result are the hotkey tools, above the window row.</summary>
    public static IReadOnlyList<TrayEntry> Build(TrayMenuState s, Func<string, string> t)
    {
        TrayEntry Entry(TrayCommand command, string key) => new(command, key, t(key));
        TrayEntry Submenu(string key, IEnumerable<TrayEntry> rows) => new(null, key, t(key)) { Children = rows.ToList() };

        // Capture and Paste come first with their hotkey text; the window row is the default
        // action.
        var list = new List<TrayEntry>
        {
            Entry(TrayCommand.Capture, "menu_capture") with { Shortcut = s.CaptureShortcut },
            Entry(TrayCommand.Paste, "menu_paste_result") with { Shortcut = s.PasteShortcut },
            TrayEntry.Separator,
            Entry(TrayCommand.OpenWindow, "menu_open_window") with { IsDefault = true },
        };
        if (s.FilesOffered)
        {
            // The row is shown whenever files are offered, but greyed out until a run can start.
            list.Add(Entry(TrayCommand.Files, "files_button") with { Enabled = s.FilesCanStart });
        }
        list.Add(TrayEntry.Separator);
        list.Add(Entry(TrayCommand.Onboarding, "menu_onboarding"));
        if (s.AnotherUse != GuideRules.AnotherUse.Hidden)
        {
            // Off keeps the row visible but disabled; only Hidden removes it.
            list.Add(Entry(TrayCommand.AnotherUse, "menu_another_use") with { Enabled = s.AnotherUse == GuideRules.AnotherUse.On });
        }
        if (s.AiConnectOffered)
        {
            list.Add(Entry(TrayCommand.AiConnect, "menu_ai_connect"));
        }
        // Profile / writing language / input form are submenus; the profile submenu exists only with two or more profiles.
        if (s.Profiles.Count >= 2)
        {
            // A single profile would give a one-row submenu with nothing to switch to, so the
            // submenu is omitted below two.
            list.Add(Submenu("menu_profile", s.Profiles.Select(p => new TrayEntry(TrayCommand.Profile, null, p.Name) { Arg = p.Id, Checked = p.Id == s.CurrentProfile, Radio = true, Enabled = s.CanSwitchProfile })));
        }
        if (s.OffersWritingLanguage)
        {
            // Language and input-form changes are disabled while a job or file run is busy,
            // matching each other.
            list.Add(Submenu("writing_lang_label", s.WritingLanguages.Select(code => new TrayEntry(TrayCommand.WritingLang, "writing_lang_name_" + code, t("writing_lang_name_" + code)) { Arg = code, Checked = code == s.WritingLang, Radio = true, Enabled = !s.Working && !s.FilesBusy })));
        }
        if (s.OffersInputForm)
        {
            list.Add(Submenu("menu_input_form", InputForm.Forms.Select(f => new TrayEntry(TrayCommand.InputForm, InputForm.LabelKey(f), t(InputForm.LabelKey(f))) { Arg = f, Checked = f == s.CurrentForm, Radio = true, Enabled = !s.Working && !s.FilesBusy })));
        }
        if (s.LoginItemOffered)
        {
            list.Add(Entry(TrayCommand.LoginItem, "menu_login_item") with { Checked = s.LoginItemOn });
        }
        if (s.UpdatesOffered)
        {
            list.Add(Entry(TrayCommand.CheckUpdates, "menu_check_updates") with { Enabled = s.UpdatesCanCheck });
        }
        // Account rows exist only in cloud mode. The sign-out row stays, greyed out, while signed out.
        if (s.IsCloud)
        {
            list.Add(TrayEntry.Separator);
            list.Add(Entry(TrayCommand.AccountPage, "account_menu_open_page"));
            if (s.ShowsPurchase)
            {
                // The same command opens either the resume or the purchase page; only the label
                // differs.
                list.Add(Entry(TrayCommand.PurchasePage, s.ResumeOffered ? "resume_open_page" : "purchase_open_page"));
            }
            list.Add(Entry(TrayCommand.SignOut, "account_menu_signout") with { Enabled = s.SignedIn });
        }
        if (s.LicensesAvailable)
        {
            list.Add(Entry(TrayCommand.Licenses, "menu_licenses"));
        }
        list.Add(TrayEntry.Separator);
        // Unloading applies only to the local engine, so there is no such row in cloud mode.
        if (!s.IsCloud)
        {
            list.Add(Entry(TrayCommand.Unload, "menu_unload") with { Enabled = s.Ready });
        }
        list.Add(Entry(TrayCommand.Quit, "menu_quit"));
        return list;
    }

    /// <summary>Tooltip text, capped at Shell_NotifyIcon's 127-character limit including the terminator.</summary>
    public static string Tooltip(Func<string, string> t)
    {
        string s = t("menubar_tooltip");
        // 127 characters leave room for the terminator in the 128-character tooltip buffer; a
        // longer translation is cut, not rejected.
        return s.Length > 127 ? s[..127] : s;
    }

    /// <summary>Menu text with the shortcut after a tab (Windows-menu convention, e.g. "Capture\tctrl+shift+X"); "&" doubled so it is not read as an accelerator marker.</summary>
    public static string MenuText(TrayEntry e)
        => e.Text.Replace("&", "&&") + (string.IsNullOrEmpty(e.Shortcut) ? "" : "\t" + e.Shortcut);

    /// <summary>Small-icon size for a tray at the given DPI (GetSystemMetricsForDpi results injected, so this stays testable); a DPI of 0 counts as 96.</summary>
    public static (int X, int Y) IconSize(uint dpi, Func<int, uint, int> metrics)
    {
        // Treat an unknown DPI as the 100% scaling baseline rather than passing zero to the
        // metrics call.
        if (dpi == 0)
        {
            dpi = 96;
        }
        // 49 and 50 are the system-metric indices for small-icon width and height.
        return (metrics(49 /*SM_CXSMICON*/, dpi), metrics(50 /*SM_CYSMICON*/, dpi));
    }

    /// <summary>Whether the shared tray icon must be re-sliced: the size it was sliced at differs from what the tray wants now. A zero want (no screen yet) never forces a reload.</summary>
    public static bool IconNeedsReload((int X, int Y) currentSize, (int X, int Y) wanted)
        => wanted.X > 0 && wanted.Y > 0 && currentSize != wanted;

    /// <summary>Stamp a busy dot onto bgra in place: an anti-aliased filled circle of colour rgb (0x00RRGGBB, alpha ignored) in the bottom-right corner, radius 0.22 of the smaller side (at least 2 pixels), with a transparent ring cut out of the icon around it. Pure pixel math, no GDI; a non-positive size or a buffer smaller than w*h pixels is a no-op.</summary>
    public static void DrawBadge(byte[] bgra, int w, int h, uint rgb)
    {
        // Guards the index arithmetic below: every pixel touched is within w*h*4 bytes.
        if (w <= 0 || h <= 0 || bgra.Length < w * h * 4)
        {
            return;
        }
        // Casting to byte keeps only the low 8 bits, so the top byte of rgb never reaches any
        // channel.
        byte red = (byte)(rgb >> 16), green = (byte)(rgb >> 8), blue = (byte)rgb;
        int side = Math.Min(w, h);
        // The 2-pixel floor keeps the dot visible on tiny icons, where 0.22 of the side would
        // round away.
        double radius = Math.Max(2.0, side * 0.22);
        double outer = radius + Math.Max(1.0, side / 16.0);
        // Centre sits radius plus half a pixel in from the bottom-right so the dot just touches
        // the edges; for a 16x16 icon radius is 3.52, ring width 1.0, centre 12.0.
        double cx = w - radius - 0.5, cy = h - radius - 0.5;
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                double d = Math.Sqrt((x + 0.5 - cx) * (x + 0.5 - cx) + (y + 0.5 - cy) * (y + 0.5 - cy));
                // k is coverage of the outer ring: 1 inside outer, 0 beyond outer + 1, linear in
                // the one-pixel band between, which gives the cut-out its anti-aliased edge.
                double k = Math.Clamp(outer + 0.5 - d, 0, 1);
                if (k <= 0)
                {
                    continue;
                }
                int i = (y * w + x) * 4;
                // a is the icon pixel's alpha (0..1) left after the ring around the dot cuts it away.
                double a = bgra[i + 3] / 255.0 * (1 - k);
                double dot = Math.Clamp(radius + 0.5 - d, 0, 1);
                double outA = dot + a * (1 - dot);
                // Compositing the dot over the remaining icon pixel, divided by outA because the
                // buffer holds straight (non-premultiplied) colour; the division runs only after
                // the zero check below.
                byte Mix(byte dotC, byte ct) => (byte)Math.Round((dotC * dot + ct * a * (1 - dot)) / outA);
                // Only reachable when both dot and remaining icon alpha are zero; clearing the
                // pixel keeps Mix from dividing by zero.
                if (outA <= 0)
                {
                    bgra[i] = bgra[i + 1] = bgra[i + 2] = bgra[i + 3] = 0;
                    continue;
                }
                bgra[i] = Mix(blue, bgra[i]);
                bgra[i + 1] = Mix(green, bgra[i + 1]);
                bgra[i + 2] = Mix(red, bgra[i + 2]);
                bgra[i + 3] = (byte)Math.Round(outA * 255);
            }
        }
    }
}
