namespace Talrarix.Launcher;

/// <summary>Pages of the website, which the launcher opens in the system browser.</summary>
public static class SiteLinks
{
    public const string Host = "https://aeriongames.com";

    /// <summary>The site's <paramref name="page"/> in a site language (a Localizer SiteCode such as "pt-br").</summary>
    public static string Url(string page, string siteLang)
        => Host + "/" + (string.IsNullOrEmpty(siteLang) ? "fr" : siteLang) + "/" + page.TrimStart('/');
}
