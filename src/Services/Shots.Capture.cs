using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics.Imaging;

namespace PelraTia.App.Services;

// What the pass stands on: the switch that starts it, where its pictures and its log go, the
// capture itself, the quota group, the style switch's checks, and the sample records the shots are
// drawn from. Every sample goes through the record's own parser or constructor, so a shot shows
// what the app would show for that answer.
public static partial class Shots
{
    /// <summary>"--shots" on the command line (exact, any case), read once.</summary>
    public static bool Requested { get; } = Environment.GetCommandLineArgs()
        .Any(a => a.Equals("--shots", StringComparison.OrdinalIgnoreCase));

    /// <summary>The pictures, &lt;lang&gt;-&lt;id&gt;.png, and the text dumps beside them: under the
    /// support folder's logs, beside the native log.</summary>
    private static string Dir => Path.Combine(AppPaths.SupportDir, "logs", "shots");

    /// <summary>The pass's checks, one run appended after another.</summary>
    private static string LogPath => Path.Combine(AppPaths.SupportDir, "logs", "shots.log");

    // -- the capture ----------------------------------------------------------------------------

    /// <summary>
    /// Renders the element and saves it as a PNG at <paramref name="path"/>. With a backdrop, the
    /// element's see-through pixels are laid over the backdrop's own background colour, so a page
    /// drawn on nothing still reads as it does in the window. Returns 1 when the file was written;
    /// 0, with a FAILED line, when it was not.
    /// </summary>
    private static async Task<int> Capture(FrameworkElement element, string path, List<string> log,
        FrameworkElement? backdrop = null, string via = "")
    {
        string file = Path.GetFileName(path);
        string how = via.Length > 0 ? " — " + via : "";
        try
        {
            if (element.ActualWidth < 1 || element.ActualHeight < 1)
            {
                log.Add($"shot      : {file} FAILED nothing drawn ({element.ActualWidth:0}x{element.ActualHeight:0}){how}");
                return 0;
            }
            var bitmap = new RenderTargetBitmap();
            await bitmap.RenderAsync(element);
            int width = bitmap.PixelWidth, height = bitmap.PixelHeight;
            if (width == 0 || height == 0)
            {
                log.Add($"shot      : {file} FAILED an empty render{how}");
                return 0;
            }
            byte[] pixels = (await bitmap.GetPixelsAsync()).ToArray();
            if (backdrop is not null) OverBackground(pixels, BackgroundOf(backdrop));

            double dpi = 96 * (element.XamlRoot?.RasterizationScale ?? 1.0);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using (var stream = File.Create(path))
            {
                var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream.AsRandomAccessStream());
                encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied,
                    (uint)width, (uint)height, dpi, dpi, pixels);
                await encoder.FlushAsync();
            }
            log.Add($"shot      : {file} {width}x{height}{how}");
            return 1;
        }
        catch (Exception e)
        {
            log.Add($"shot      : {file} FAILED {e.GetType().Name}: {e.Message}{how}");
            return 0;
        }
    }

    /// <summary>The colour behind an element: its own solid background, else the nearest one up
    /// the tree, else the theme's window colour.</summary>
    private static Windows.UI.Color BackgroundOf(FrameworkElement element)
    {
        for (DependencyObject? at = element; at is not null; at = VisualTreeHelper.GetParent(at))
        {
            Brush? brush = at switch
            {
                Panel p => p.Background,
                Control c => c.Background,
                Border b => b.Background,
                _ => null,
            };
            if (brush is SolidColorBrush { Color.A: 255 } solid) return solid.Color;
        }
        return element.ActualTheme == ElementTheme.Dark
            ? Windows.UI.Color.FromArgb(255, 0x20, 0x20, 0x20)
            : Windows.UI.Color.FromArgb(255, 0xF3, 0xF3, 0xF3);
    }

    /// <summary>Lays premultiplied BGRA pixels over an opaque colour, in place.</summary>
    private static void OverBackground(byte[] bgra, Windows.UI.Color under)
    {
        for (int i = 0; i + 3 < bgra.Length; i += 4)
        {
            int rest = 255 - bgra[i + 3];
            if (rest == 0) continue;
            bgra[i] = (byte)(bgra[i] + under.B * rest / 255);
            bgra[i + 1] = (byte)(bgra[i + 1] + under.G * rest / 255);
            bgra[i + 2] = (byte)(bgra[i + 2] + under.R * rest / 255);
            bgra[i + 3] = 255;
        }
    }

    // -- the quota group ------------------------------------------------------------------------

    /// <summary>
    /// Shoots the month's allowance as the rewrite page draws it: the remaining line alone, with
    /// extra quota beside it, the near-the-limit band (wide, narrow and without the buy button) and
    /// the out-of-quota panel with each pair of buttons. Each drawn state is checked against what
    /// the quota says; a wrong one adds FAILED to its line and the run goes on.
    /// </summary>
    private static async Task<int> QuotaScreenShots(
        AppModel model, MainWindow window, FrameworkElement root, string lang, List<string> log)
    {
        int taken = 0;
        long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        long resets = nowMs + 10L * 86_400_000L;
        (string Id, string Quota, int? Width, string Want, string Via)[] states =
        [
            ("93-main-quota-line", QuotaJson(80000, "null", false, true, true, resets, 0, null), null,
                "line only", "PinStatusForShots (a quota with plenty left)"),
            ("93a-main-quota-line-extra", QuotaJson(80000, "null", false, true, true, resets, 30000, nowMs + 40L * 86_400_000L), null,
                "line only", "PinStatusForShots (a quota with extra quota beside it)"),
            ("94-main-quota-near", QuotaJson(9000, "\"near\"", false, true, true, resets, 0, null), null,
                "band(buy,upgrade)", "PinStatusForShots (notice: near)"),
            ("94a-main-quota-near-narrow", QuotaJson(9000, "\"near\"", false, true, true, resets, 0, null), 760,
                "band(buy,upgrade)", "PinStatusForShots (notice: near) in a window 760 effective pixels wide"),
            ("94b-main-quota-near-upgrade-only", QuotaJson(9000, "\"near\"", false, false, true, resets, 0, null), null,
                "band(-,upgrade)", "PinStatusForShots (notice: near, no extra quota to buy)"),
            ("95-main-quota-out", QuotaJson(0, "\"out\"", true, true, true, resets, 0, null), null,
                "panel(buy,upgrade,body,date)", "PinStatusForShots (notice: out)"),
            ("95a-main-quota-out-buy-only", QuotaJson(0, "\"out\"", true, true, false, resets, 0, null), null,
                "panel(buy,-,body,date)", "PinStatusForShots (notice: out, no upgrade)"),
            ("95b-main-quota-out-upgrade-only", QuotaJson(0, "\"out\"", true, false, true, resets, 0, null), null,
                "panel(-,upgrade,body,date)", "PinStatusForShots (notice: out, no extra quota to buy)"),
            ("95c-main-quota-out-neither", QuotaJson(0, "\"out\"", true, false, false, resets, 0, null), null,
                "panel(-,-,date)", "PinStatusForShots (notice: out, nothing to buy)"),
        ];
        try
        {
            model.Tab = AppModel.AppTab.Rewrite;
            model.SetInputFormForShots("draft");
            model.ShowEmptyForShots();
            foreach (var (id, quota, width, want, via) in states)
            {
                var status = StatusJson(true, null, trial: false);
                ((JsonObject)status["account"]!)["quota"] = JsonNode.Parse(quota);
                model.PinStatusForShots(StatusSnapshot.From(status)!);
                window.ResizeForShots(width);
                await Settle(root);
                string drawn = window.QuotaDrawnForShots();
                // The line is drawn in every state; "line only" means no band and no panel with it.
                bool ok = drawn.StartsWith("line[") && (want == "line only"
                    ? !drawn.Contains(" band(") && !drawn.Contains(" panel(")
                    : drawn.Split(' ').Contains(want));
                log.Add($"quota     : {id} {drawn}" + (ok ? "" : $" FAILED (want {want})"));
                taken += await Shoot(root, lang, id, log, null, via);
            }
        }
        finally
        {
            window.ResizeForShots(null);
            model.PinStatusForShots(TrialStatus(true));
            model.ShowEmptyForShots();
            await Settle(root);
        }
        return taken;
    }

    /// <summary>One account.quota reading, in characters, as the service sends it.</summary>
    private static string QuotaJson(int left, string notice, bool outOf, bool canBuyExtra, bool canUpgrade,
        long resetsAt, int extraLeft, long? extraExpiresAt) =>
        $"{{\"unit\": \"chars\", \"plan\": \"standard\", \"limit\": 100000, \"used\": {100000 - left}, \"left\": {left}, "
        + $"\"near\": {Lower(notice == "\"near\"")}, \"out\": {Lower(outOf)}, \"resets_at\": {resetsAt}, "
        + $"\"extra\": {{\"left\": {extraLeft}, \"next_expires_at\": {Num(extraExpiresAt)}}}, "
        + $"\"can_buy_extra\": {Lower(canBuyExtra)}, \"can_upgrade\": {Lower(canUpgrade)}, \"notice\": {notice}}}";

    // -- the style switch's checks --------------------------------------------------------------

    /// <summary>
    /// A status with these styles to switch between, the first of <paramref name="latest"/> the
    /// current one; the latest pair also stands as the newest training's candidates, which puts up
    /// the trial bar when <paramref name="trial"/> is on. A style without a date is dated today.
    /// </summary>
    private static StatusSnapshot StyleSwitchStatus(IReadOnlyList<Candidate> styles, bool trial, string today,
        IReadOnlyList<Candidate> latest)
    {
        var status = StatusJson(true, null, trial);
        JsonObject Ref(Candidate c) => new() { ["sid"] = c.Profile, ["date"] = c.Date ?? today };
        status["profiles"] = new JsonArray(styles.Select(c => (JsonNode)Ref(c)).ToArray());
        status["profile"] = Ref(latest[0]);
        status["candidates"] = new JsonArray(latest.Select(c => (JsonNode)new JsonObject
        {
            ["profile"] = c.Profile, ["n"] = c.N, ["training"] = c.Training, ["date"] = c.Date ?? today,
        }).ToArray());
        return StatusSnapshot.From(status)!;
    }

    /// <summary>
    /// Logs the style switch as drawn, with FAILED when it is not as this shot stands for: shown
    /// (on or off as <paramref name="enabled"/> says, one item for each style, the current one
    /// starred) or hidden with the trial bar in its place.
    /// </summary>
    private static void CheckStyleSwitch(MainWindow window, AppModel model, List<string> log, string name,
        bool shown, bool enabled)
    {
        string drawn = window.StyleSwitchForShots();
        bool trialBar = window.TrialBarShownForShots;
        int items = drawn.StartsWith("on [") || drawn.StartsWith("off [")
            ? drawn[(drawn.IndexOf('[') + 1)..^1].Split(" | ").Length : 0;
        bool ok = shown
            ? drawn.StartsWith(enabled ? "on [" : "off [") && items == model.Profiles.Count && drawn.Contains("* ")
            : drawn == "hidden" && trialBar;
        log.Add($"style     : {name} {drawn}; the trial bar {(trialBar ? "shown" : "hidden")}"
            + (ok ? "" : $" FAILED (want {(shown ? (enabled ? "on" : "off") + $", {model.Profiles.Count} items" : "hidden, the trial bar")})"));
    }

    /// <summary>One style as the switch's list names it, the current one starred.</summary>
    private static string StyleSwitchLine(AppModel model, ProfileRef style, string? current) =>
        (style.Sid == current ? "* " : "  ") + model.ProfileMenuTitle(style);

    // -- the status samples ---------------------------------------------------------------------

    /// <summary>
    /// The cloud status the later shots stand on: signed in, in the trial with the newest
    /// training's two candidates, both input forms offered; signed out, drafts only and no trial.
    /// <paramref name="trialUse"/> is the style's use the key points show fields for.
    /// </summary>
    private static StatusSnapshot TrialStatus(bool signedIn, string? trialUse = null) =>
        StatusSnapshot.From(StatusJson(signedIn, trialUse))!;

    /// <summary>The trial status with file input on: any of the default kinds, up to 50 files.</summary>
    private static StatusSnapshot FilesStatusForShots()
    {
        var status = StatusJson(true, null);
        status["files"] = new JsonObject
        {
            ["enabled"] = true,
            ["exts"] = new JsonArray(FilesStatus.DefaultExts.Select(e => (JsonNode)JsonValue.Create(e)!).ToArray()),
            ["max_files"] = 50,
        };
        return StatusSnapshot.From(status)!;
    }

    /// <summary>The status reply behind <see cref="TrialStatus"/>, for the samples that add to it.</summary>
    private static JsonObject StatusJson(bool signedIn, string? trialUse, bool trial = true)
    {
        string today = DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        var account = new JsonObject { ["signed_in"] = signedIn };
        if (signedIn && trial) account["trial"] = new JsonObject { ["limit"] = 5, ["used"] = 2 };
        var status = new JsonObject
        {
            ["state"] = "ready", ["stage"] = "ready", ["model_ok"] = true, ["mock"] = true, ["queue"] = 0,
            ["error"] = null, ["engine"] = "cloud", ["account"] = account,
            ["form_switch"] = signedIn, ["kp_use"] = trialUse,
        };
        if (signedIn)
        {
            status["profile"] = new JsonObject { ["sid"] = "p-shots-1", ["date"] = today };
            status["profiles"] = new JsonArray(
                new JsonObject { ["sid"] = "p-shots-1", ["date"] = today },
                new JsonObject { ["sid"] = "p-shots-2", ["date"] = today });
            if (trial)
                status["candidates"] = new JsonArray(
                    new JsonObject { ["profile"] = "p-shots-1", ["n"] = 1, ["training"] = "onb-shots", ["date"] = today },
                    new JsonObject { ["profile"] = "p-shots-2", ["n"] = 2, ["training"] = "onb-shots", ["date"] = today });
        }
        return status;
    }

    // -- the files samples ----------------------------------------------------------------------

    /// <summary>
    /// A files run in <paramref name="state"/>, one row for each (name, state, piece, pieces,
    /// part, parts, unchanged, error). Saved and partly saved files carry where they went. A run
    /// that ended in error carries the first row's error as its stop, or the month's limit.
    /// </summary>
    private static FilesJob FilesJobSample(string state,
        params (string Name, string State, int Piece, int Pieces, int Part, int Parts, bool Unchanged, string? Error)[] rows)
    {
        const string folder = "C:\\Users\\shots\\Documents\\";
        var files = rows.Select(r => new FileJobRow(folder + r.Name, r.Name, r.State, r.Piece, r.Pieces, r.Part, r.Parts,
            r.State is "saved" or "partial"
                ? folder + Path.GetFileNameWithoutExtension(r.Name) + "-rewritten" + (r.Name.EndsWith(".pdf") ? ".docx" : Path.GetExtension(r.Name))
                : null,
            r.Unchanged, r.Error)).ToList();
        string? error = state == "error"
            ? rows.Select(r => r.Error).FirstOrDefault(e => e is not null) ?? "status_error_quota"
            : null;
        return new FilesJob(state, error, files.Count, files.Count(f => f.State is "saved" or "partial"), files,
            files.Count(f => f.State == "partial"));
    }

    /// <summary>The job with a PDF cut of <paramref name="pages"/> pages on the named file.</summary>
    private static FilesJob WithCut(FilesJob job, string name, int pages) =>
        job with { Files = job.Files.Select(r => r.Name == name ? r with { PdfCutPages = pages } : r).ToList() };

    /// <summary>The job with the named file's dropped part counted (dropped_counted).</summary>
    private static FilesJob WithDroppedCounted(FilesJob job, string name) =>
        job with { Files = job.Files.Select(r => r.Name == name ? r with { DroppedCounted = true } : r).ToList() };

    // -- the onboarding samples -----------------------------------------------------------------

    /// <summary>How the onboarding shots drawn from a session record were put up.</summary>
    private const string ViaSession = "shots-only: OnboardingModel.ShowForShots (a session record)";

    /// <summary>The text typed into the writing page's box.</summary>
    private const string TypedPiece =
        "先週の勉強会では、駅の近くの貸し会議室を借りました。はじめての会場でしたが、"
        + "案内の紙を入口に貼っておいたので、迷った人はいなかったようです。";

    /// <summary>The licenses dialog's text when the build has no notices file.</summary>
    private const string NoticesSample =
        "Third-party notices (a sample for the screenshot)\n\n"
        + "Windows App SDK\nCopyright (c) Microsoft Corporation.\nLicensed under the MIT License.\n\n"
        + "Permission is hereby granted, free of charge, to any person obtaining a copy of this software and "
        + "associated documentation files (the \"Software\"), to deal in the Software without restriction, "
        + "including without limitation the rights to use, copy, modify, merge, publish, distribute, sublicense, "
        + "and/or sell copies of the Software, and to permit persons to whom the Software is furnished to do so, "
        + "subject to the following conditions:\n\n"
        + "The above copyright notice and this permission notice shall be included in all copies or substantial "
        + "portions of the Software.\n\n"
        + "THE SOFTWARE IS PROVIDED \"AS IS\", WITHOUT WARRANTY OF ANY KIND, EXPRESS OR IMPLIED.\n";

    private static readonly string[] MaskedNames =
        ["佐藤", "鈴木", "高橋", "田中", "伊藤", "渡辺", "山本", "中村", "小林", "加藤"];

    /// <summary>
    /// What an upload handed over: three files, enough counted when <paramref name="full"/>, the
    /// texts already stored when <paramref name="stored"/>, and, when <paramref name="masked"/>,
    /// the personal words hidden in them — a company and two names, or <paramref name="many"/>
    /// names when that is above zero.
    /// </summary>
    private static OnbUpload Handed(bool full, bool stored, bool masked, int many)
    {
        int counted = full ? 12400 : 3200;
        var items = !masked ? new List<OnbMaskedItem>()
            : many > 0
                ? Enumerable.Range(0, many).Select(i => new OnbMaskedItem(MaskedNames[i % MaskedNames.Length]
                    + (i < MaskedNames.Length ? "" : (i / MaskedNames.Length + 1).ToString()), "name", 1 + i % 3, false)).ToList()
                : [new OnbMaskedItem("みどり商会", "company", 4, false), new OnbMaskedItem("宮本", "name", 3, false),
                    new OnbMaskedItem("山口", "name", 2, true)];
        return new OnbUpload
        {
            Files =
            [
                new OnbFile(1, "2025-mail.mbox", "mbox", full ? 64 : 18, full ? 9800 : 2400, null),
                new OnbFile(2, "report-draft.docx", "docx", full ? 12 : 4, full ? 2600 : 800, null),
                new OnbFile(3, "scan.pdf", "pdf", 0, 0, "upload_file_error_no_text"),
            ],
            Units = full ? 76 : 22,
            Chars = full ? 12400 : 3200,
            Counted = counted,
            StoredTexts = stored,
            MaskedPlaces = items.Sum(i => i.N),
            MaskedKept = items.Where(i => i.Kept).Sum(i => i.N),
            MaskedItems = items,
        };
    }

    /// <summary>A session record for the guide's shots: the use, pieces written, characters, the
    /// route taken (null before one is) and when it began (Unix seconds).</summary>
    private static OnbSession ShotsSession(string use, int pieces, int chars, string? route, long at,
        OnbUpload? upload = null) =>
        new() { Sid = "sid-shots", Use = use, Pieces = pieces, Chars = chars, Route = route, Started = at, Upload = upload };

    /// <summary>The guide's answer around a train part, for a person with or without a style.</summary>
    private static GuideInfo ShotsGuide(string train, bool hasStyle) =>
        GuideInfo.From(JsonNode.Parse("{\"signed_in\": true, \"has_style\": " + Lower(hasStyle) + ", \"train\": " + train
            + ", \"training\": null, \"uses\": {}, \"error\": null}"))!;

    /// <summary>
    /// The guide's train part: why a start is blocked (null: it can start), entitled, trainings
    /// remaining of the three included, a training open on the service, when the next free slot
    /// comes (Unix ms), the retrain offer, and more members to add (styles, extra_use, ...).
    /// </summary>
    private static string ShotsTrain(string? blockedBy, bool entitled, int remaining, bool open,
        long? nextFreeAt = null, string? retrain = null, string? more = null) =>
        "{\"entitled\": " + Lower(entitled) + ", \"included\": 3, \"done\": 0, \"remaining\": " + remaining
        + ", \"open\": " + (open ? "{\"id\": \"job-shots\", \"sid\": \"onb-shots\", \"status\": \"running\"}" : "null")
        + ", \"window\": {\"limit\": 3, \"used\": " + (blockedBy == "quota_exceeded" ? 3 : 0) + ", \"next_free_at\": " + Num(nextFreeAt) + "}"
        + ", \"can_start\": " + Lower(blockedBy is null) + ", \"blocked_by\": " + Str(blockedBy)
        + (retrain is null ? "" : ", \"retrain\": " + retrain)
        + (more is { Length: > 0 } ? ", " + more : "") + "}";

    /// <summary>A train part whose own trainings are used up, with these members added.</summary>
    private static string ShotsTrainWith(string more) =>
        ShotsTrain("train_allowance_used", true, 0, false, null, null, more);

    /// <summary>A retrain offer: buyable (at 980) or why not, how many are held, and until when (Unix ms).</summary>
    private static string ShotsRetrain(bool canBuy, string? reason, int held, long? expiresAt) =>
        "{\"can_buy\": " + Lower(canBuy) + ", \"price\": " + (canBuy ? "980" : "null") + ", \"held\": " + held
        + ", \"expires_at\": " + Num(expiresAt) + ", \"reason\": " + Str(canBuy ? null : reason) + "}";

    /// <summary>The "extra_use" member: an extra use offered the way a retrain is.</summary>
    private static string ShotsExtraUse(bool canBuy, string? reason, int held, long? expiresAt) =>
        "\"extra_use\": " + ShotsRetrain(canBuy, reason, held, expiresAt);

    /// <summary>The "styles" member: a work mail style held in Japanese, and whether a new style
    /// may be made (or what blocks it).</summary>
    private static string ShotsStyles(bool newOk, string? blockedBy) =>
        "\"styles\": {\"held\": [{\"use\": \"work_mail\", \"lang\": \"ja\"}], \"slots\": " + (newOk ? 2 : 1)
        + ", \"new_ok\": " + Lower(newOk) + ", \"blocked_by\": " + Str(newOk ? null : blockedBy) + "}";

    private static string Lower(bool b) => b ? "true" : "false";

    private static string Num(long? n) => n is { } v ? v.ToString(System.Globalization.CultureInfo.InvariantCulture) : "null";

    private static string Str(string? s) => s is null ? "null" : JsonValue.Create(s)!.ToJsonString();
}
