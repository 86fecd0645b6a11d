namespace PelraTia.App.Services;

/// <summary>
/// Where the start guide lives on the web. The host is in one place.
/// </summary>
public static class StartPage
{
    /// <summary>
    /// Whether this build offers "read the guide" anywhere at all. Off, as shipped.
    /// </summary>
    public static readonly bool GuideLinkEnabled = false;

    /// <summary>
    /// Relative to the host in Url; the trailing slash keeps an anchor after the folder, not the
    /// file.
    /// </summary>
    public const string Path = "style/start/";

    /// <summary>
    /// A null anchor gives the bare page; an empty one still appends a lone "#".
    /// </summary>
    public static string Url(string? anchor) =>
        Site.Host + Path + (anchor is null ? "" : "#" + anchor);
}
