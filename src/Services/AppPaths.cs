namespace PelraTia.App.Services;

/// <summary>
/// Where the app finds its own files and keeps the user's. A run with its own folder (a dev or test
/// checkout) names that folder in ZALVAREN_STYLE_ROOT; its data then lives there instead of the
/// user's local application data.
/// </summary>
public static class AppPaths
{
    /// <summary>The install folder: python\, engine\, copy\ and the icon sit beside the exe.</summary>
    public static string AppDir => AppContext.BaseDirectory;

    /// <summary>Non-null only for a run with its own folder.</summary>
    public static string? DevRoot
        => Environment.GetEnvironmentVariable("ZALVAREN_STYLE_ROOT") is { Length: > 0 } root ? root : null;

    /// <summary>The per-user data folder.</summary>
    public static string SupportDir
        => DevRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZALVAREN Style");

    public static string SettingsDir => Path.Combine(SupportDir, "settings");

    /// <summary>settings/config.json, shared with the switcher.</summary>
    public static string ConfigPath => Path.Combine(SettingsDir, "config.json");

    /// <summary>The engine's state folder.</summary>
    public static string ServerStateDir => Path.Combine(SupportDir, "state");

    /// <summary>The config's copy_dir; set at start, before the copy is read.</summary>
    public static string? CopyDirOverride { get; set; }

    /// <summary>The folder the copy catalogues are read from.</summary>
    public static string CopyDir => CopyDirOverride ?? Path.Combine(AppDir, "copy");
}
