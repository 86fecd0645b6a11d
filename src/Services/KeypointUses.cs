namespace PelraTia.App.Services;

/// <summary>Writing categories selectable in keypoint Settings.</summary>
public static class KeypointUses
{
    /// <summary>
    /// Order is kept as listed; entries are stored keys.
    /// </summary>
    public static readonly string[] All =
        ["work_mail", "work_doc", "blog", "sns", "essay", "paper", "article", "general"];
}
