namespace PelraTia.App.Services;

/// <summary>One entry in the styles array (Use may be null).</summary>
public sealed record GuideStyleHeld(string Use, string Lang);
