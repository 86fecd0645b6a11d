using PelraTia.App.Services;

namespace PelraTia.App.Services;

/// <summary>
/// One row of the tray menu, as a pure value. Children, when non-null, make the
/// row a submenu. Shortcut is the label shown beside the row's text.
/// </summary>
public sealed record TrayEntry(
    TrayCommand? Command,
    string? Key,
    string Text)
{
    /// <summary>
    /// Separator is one shared instance; its text is empty and its command and key are null, so
    /// code building menus must check IsSeparator rather than the text.
    /// </summary>
    public static readonly TrayEntry Separator = new(null, null, "") { IsSeparator = true };

    public bool IsSeparator { get; init; }
    public string? Shortcut { get; init; }
    /// <summary>
    /// Rows are enabled unless a caller turns them off, so a row built without setting this can
    /// always be clicked.
    /// </summary>
    public bool Enabled { get; init; } = true;
    public bool Checked { get; init; }
    public bool Radio { get; init; }
    public bool IsDefault { get; init; }
    public string? Arg { get; init; }
    public IReadOnlyList<TrayEntry>? Children { get; init; }
}

/// <summary>
/// Everything the tray menu consults, gathered into one plain value.
/// </summary>
public sealed record TrayMenuState
{
    public string CaptureShortcut { get; init; } = "Alt+C";
    public string PasteShortcut { get; init; } = "Alt+V";
    public GuideRules.AnotherUse AnotherUse { get; init; }
    public bool AiConnectOffered { get; init; } = true;

    /// <summary>
    /// Defaults to an empty list, never null, so the menu can enumerate profiles without a null
    /// check.
    /// </summary>
    public IReadOnlyList<(string Id, string Name)> Profiles { get; init; } = [];
    public string? CurrentProfile { get; init; }
    public bool CanSwitchProfile { get; init; }

    public bool OffersWritingLanguage { get; init; }
    public IReadOnlyList<string> WritingLanguages { get; init; } = [];
    /// <summary>
    /// Without a stored choice the writing language starts as "ja" and the form as "draft".
    /// </summary>
    public string WritingLang { get; init; } = "ja";
    public bool OffersInputForm { get; init; }
    public string CurrentForm { get; init; } = "draft";
    public bool Working { get; init; }

    public bool FilesBusy { get; init; }
    public bool FilesOffered { get; init; }
    public bool FilesCanStart { get; init; }

    public bool LoginItemOffered { get; init; }
    public bool LoginItemOn { get; init; }
    public bool UpdatesOffered { get; init; }
    public bool UpdatesCanCheck { get; init; }

    public bool IsCloud { get; init; }

    /// <summary>
    /// The purchase row shows by default until the state says otherwise; it says "resume" only when
    /// the state says the plan can be resumed (the model's ResumeOffered).
    /// </summary>
    public bool ShowsPurchase { get; init; } = true;
    public bool ResumeOffered { get; init; }
    public bool SignedIn { get; init; }
    public bool LicensesAvailable { get; init; }
    public bool Ready { get; init; }
}
