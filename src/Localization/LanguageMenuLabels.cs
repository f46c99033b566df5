using System.Globalization;

namespace LegacyConverter.App.Localization;

/// <summary>
/// Language-menu rows: every row uses its native name (<c>Endonym</c>); every row except
/// the currently applied language also carries a localized exonym in the active UI language:
/// <c>"Español — Spanish"</c> while the UI is in English, or <c>"English — Engelsk"</c> while
/// the UI is in Danish.
/// </summary>
internal static class LanguageMenuLabels
{
    /// <summary>
    /// Shared between row composition and any caller that needs to split a row back into its parts.
    /// </summary>
    public const string Separator = " — ";

    private static readonly Dictionary<string, string> Endonyms = new(StringComparer.OrdinalIgnoreCase)
    {
        ["en"] = "English",
        ["es"] = "Español",
        ["fr"] = "Français",
        ["de"] = "Deutsch",
        ["da"] = "Dansk",
        ["nb"] = "Norsk",
        ["sv"] = "Svenska",
        ["fi"] = "Suomi",
        ["pt"] = "Português",
        ["pt-BR"] = "Português (Brasil)",
        ["nl"] = "Nederlands",
        ["it"] = "Italiano",
        ["ja"] = "日本語",
        ["ko"] = "한국어",
    };

    /// <summary>Native name for a catalog tag. Falls back to the tag itself for unknown entries.</summary>
    public static string Endonym(string tag)
        => Endonyms.TryGetValue(tag, out var endonym) ? endonym : tag;

    /// <summary>
    /// Resource key of the exonym for the row's language, matched case-insensitively by tag;
    /// <c>null</c> for unknown tags.
    /// </summary>
    public static string? ExonymResourceKey(string tag)
        => tag.ToLowerInvariant() switch
        {
            "en" => "LanguageExonym_English",
            "es" => "LanguageExonym_Spanish",
            "fr" => "LanguageExonym_French",
            "de" => "LanguageExonym_German",
            "da" => "LanguageExonym_Danish",
            "nb" => "LanguageExonym_Norwegian",
            "sv" => "LanguageExonym_Swedish",
            "fi" => "LanguageExonym_Finnish",
            "pt" or "pt-br" => "LanguageExonym_Portuguese",
            "nl" => "LanguageExonym_Dutch",
            "it" => "LanguageExonym_Italian",
            "ja" => "LanguageExonym_Japanese",
            "ko" => "LanguageExonym_Korean",
            _ => null,
        };

    public static string Format(string tag, string currentTag, string? exonym)
    {
        var endonym = Endonym(tag);
        // The active language shows only its native name, whatever exonym is passed.
        if (IsCurrent(tag, currentTag))
            return endonym;
        // Skips the suffix when it would repeat the native name, e.g. "English" under an English
        // UI, avoiding "English — English".
        if (string.IsNullOrWhiteSpace(exonym) || string.Equals(endonym, exonym, StringComparison.Ordinal))
            return endonym;
        return endonym + Separator + exonym;
    }

    /// <summary>
    /// Looks up the exonym through <paramref name="readResource"/> using
    /// <see cref="ExonymResourceKey"/> and composes the row with
    /// <see cref="Format(string, string, string?)"/>.
    /// </summary>
    public static string Format(string tag, string currentTag, Func<string, string?> readResource)
    {
        var key = ExonymResourceKey(tag);
        // Unknown tags never call readResource and end up as the endonym alone.
        var exonym = key == null ? null : readResource(key);
        return Format(tag, currentTag, exonym);
    }

    /// <summary>Maps a culture to its catalog tag, e.g. any Norwegian variant becomes "nb" and Brazilian Portuguese stays "pt-BR".</summary>
    public static string NeutralTag(CultureInfo culture)
    {
        // An empty or invariant culture is treated as English.
        if (string.IsNullOrEmpty(culture.Name) || culture.Equals(CultureInfo.InvariantCulture))
            return "en";

        // Checked before the two-letter reduction, which would otherwise collapse it to "pt".
        if (culture.Name.StartsWith("pt-BR", StringComparison.OrdinalIgnoreCase))
            return "pt-BR";

        // Neutral cultures keep their full name; specific ones reduce to the ISO language, so
        // "fr-CA" becomes "fr".
        var language = culture.IsNeutralCulture ? culture.Name : culture.TwoLetterISOLanguageName;
        // Bokmål, Nynorsk and generic Norwegian all share the single "nb" catalog entry.
        if (language.Equals("no", StringComparison.OrdinalIgnoreCase)
            || language.Equals("nn", StringComparison.OrdinalIgnoreCase)
            || culture.Name.StartsWith("nb-", StringComparison.OrdinalIgnoreCase)
            || culture.Name.StartsWith("nn-", StringComparison.OrdinalIgnoreCase)
            || culture.Name.StartsWith("no-", StringComparison.OrdinalIgnoreCase))
            return "nb";

        return language.ToLowerInvariant();
    }

    public static bool IsCurrent(string tag, string currentTag)
    {
        // Empty tags never match, so an unknown current language marks no row as current.
        if (string.IsNullOrEmpty(tag) || string.IsNullOrEmpty(currentTag))
            return false;
        return string.Equals(tag, currentTag, StringComparison.OrdinalIgnoreCase);
    }
}
