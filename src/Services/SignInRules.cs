namespace PelraTia.App.Services;

public static class SignInRules
{
    /// <summary>The copy key that tells why an account request failed: the engine's own key, else the generic one.</summary>
    public static string MessageKey(Exception ex) => ex is ApiException e ? e.Key : "status_error_generic";
}
