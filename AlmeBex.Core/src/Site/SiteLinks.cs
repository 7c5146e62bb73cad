/*
 * Exposes two fixed Uri values, built once, for the site's terms and privacy pages.
 */
namespace AlmeBex.Core.Site;

/// <summary>The website's legal pages.</summary>
public static class SiteLinks
{
    public static Uri Terms { get; } = new("https://docs.example/legal/terms");

    public static Uri Privacy { get; } = new("https://docs.example/legal/privacy");
}
