using System;

namespace PelraTia.App.Services;

/// <summary>
/// The person-icon menu's rules — what is shown, and for how long a check stays under
/// way after its start — in one place, plain arithmetic, so the window's thread reads them and the
/// self-test checks them without the app.
/// </summary>
public static class MenuRules
{
    /// <summary>How long a check for updates that is never reported over keeps the item off;
    /// after this the item comes back.</summary>
    public static readonly TimeSpan CheckingCap = TimeSpan.FromMinutes(5);

    /// <summary>True while a check begun at <paramref name="since"/> is still under way at
    /// <paramref name="now"/> — false for a check never stamped, reported over, or running longer
    /// than <see cref="CheckingCap"/>, and false when the clock was set back.</summary>
    public static bool StillChecking(DateTime? since, DateTime now)
        => since is DateTime at && now >= at && now - at < CheckingCap;

    /// <summary>True when the account's items belong in the menu: only with the cloud engine.</summary>
    public static bool AccountItems(bool isCloud) => isCloud;

    /// <summary>The "Check for updates" item's two answers: shown only outside the Store build (the
    /// Store updates it there), pressable only while WinSparkle runs and no check is under
    /// way.</summary>
    public static (bool Shown, bool Enabled) CheckUpdates(bool storeBuild, bool running, bool checking)
        => (!storeBuild, !storeBuild && running && !checking);
}
