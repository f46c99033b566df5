using System.Globalization;

namespace PmdConverter.Purchasing;

public static class SiteLocale
{
    /// <summary>The languages the product site has pages in besides English (the app's UI languages).</summary>
    private static readonly HashSet<string> SiteLanguages =
        ["es", "fr", "de", "da", "nb", "sv", "fi", "pt", "nl", "it", "ja", "ko"];

    /// <summary>
    /// Inserts "/xx" after the host for a site language ("https://h/page" -> "https://h/es/page");
    /// English and any language the site lacks keep the address unchanged. Null means the UI culture.
    /// </summary>
    public static string Prefix(string url, CultureInfo? culture)
    {
        var lang = (culture ?? CultureInfo.CurrentUICulture).TwoLetterISOLanguageName;
        if (!SiteLanguages.Contains(lang) || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return url;
        return new UriBuilder(uri) { Path = "/" + lang + uri.AbsolutePath }.Uri.ToString();
    }
}
