namespace PelraTia.App.Services;

/// <summary>
/// The vendor's site, the one host every page link of the app is on. Japanese pages sit at the
/// root; each other language the app ships sits under its lower-cased code, and a language the
/// site does not ship reads English.
/// </summary>
internal static class Site
{
    public const string Host = "https://vendor.example/";

    public static string Root(string lang)
        => Host + (lang == AppLanguage.Source ? ""
            : AppLanguage.Available.Contains(lang) ? lang.ToLowerInvariant() + "/"
            : AppLanguage.Fallback + "/");
}

/// <summary>Whether the app offers the purchase page, and where.</summary>
public static class PurchaseLink
{
    /// <summary>This build opens payments.</summary>
    public static readonly bool Enabled = true;

    /// <summary>Until a Store review refuses the link, the Store build shows it too.</summary>
    public static readonly bool HiddenInStore = false;

    /// <summary>This build is unpackaged, never the Store's, and takes no override.</summary>
    public static bool IsOn => Decide(Enabled, null, false, HiddenInStore);

    /// <summary>"1" turns the link on whatever the build says; the Store build hides it when told to.</summary>
    public static bool Decide(bool enabled, string? overrideValue, bool storeBuild, bool hiddenInStore)
        => (enabled || overrideValue == "1") && !(storeBuild && hiddenInStore);

    /// <summary>The menu's entry: on, with the cloud engine, unless the plan is known to be bought.</summary>
    public static bool ShowsMenuItem(bool on, bool cloud, bool? entitled) => on && cloud && entitled != true;

    /// <summary>The sign-in dialog's purchase line follows the switch alone.</summary>
    public static bool ShowsInSignIn(bool on, SignInFlow.StepKind step) => on;

    /// <summary>Whether the app looks again at what was bought: up to 30 minutes after the page was opened.</summary>
    public static bool ShouldRecheck(DateTime? mark, DateTime now)
        => mark is { } m && now >= m && now - m <= TimeSpan.FromMinutes(30);
}

/// <summary>The account page, where the plan is seen and bought.</summary>
public static class AccountPage
{
    public static string Url => UrlFor(AppLanguage.Current.Code);

    public static string UrlFor(string lang) => Site.Root(lang) + "account/";

    /// <summary>The refusals the account page is the way out of: the plan's two.</summary>
    public static bool IsOffered(string? key) => key is "status_error_quota" or "status_error_not_entitled";
}

public static class PurchasePage
{
    public static string Url => UrlFor(AppLanguage.Current.Code);

    public static string UrlFor(string lang) => Site.Root(lang) + "style/buy/?from=app";
}

/// <summary>The account page's offer to take up a plan that was stopped.</summary>
public static class ResumePage
{
    public static string Url => UrlFor(AppLanguage.Current.Code);

    public static string UrlFor(string lang) => AccountPage.UrlFor(lang) + "?resume=1&from=app";
}

public static class SupportPage
{
    public static string Url => UrlFor(AppLanguage.Current.Code);

    public static string UrlFor(string lang) => Site.Root(lang) + "support/";
}

/// <summary>The account page's terms, to be accepted before a training.</summary>
public static class ConsentPage
{
    public static string Url => AccountPage.Url + "?consent=1&from=app";
}

/// <summary>The account page, open at what a quota button buys.</summary>
public static class QuotaPage
{
    public static string Url(QuotaBuy buy) => UrlFor(AppLanguage.Current.Code, buy);

    public static string UrlFor(string lang, QuotaBuy buy) => AccountPage.UrlFor(lang) + "?buy=" + buy switch
    {
        QuotaBuy.Extra => "extra",
        QuotaBuy.Upgrade => "upgrade",
        QuotaBuy.Retrain => "retrain",
        _ => "extra_use",
    };
}
