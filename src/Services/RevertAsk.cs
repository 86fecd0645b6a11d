namespace PelraTia.App.Services;

/// <summary>One revert ask: the change id, optionally narrowed to one part or to a range of parts.</summary>
public sealed record RevertAsk(string Id, int? Part, RevertRange? Run);
