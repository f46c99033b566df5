using System.Globalization;
using System.Resources;

namespace PmdConverter.Preview.Localization;

/// <summary>The library host's own string table (LibraryStrings.resx beside this file).</summary>
public static class LibraryStrings
{
    private static readonly ResourceManager Resources = new(typeof(LibraryStrings));

    /// <summary>Format args: remaining, limit.</summary>
    public static string SearchTrial_Remaining => Get(nameof(SearchTrial_Remaining));

    public static string Format(string format, params object?[] args) =>
        string.Format(CultureInfo.CurrentCulture, format, args);

    // Falls back to the key so a missing translation shows something rather than throwing.
    private static string Get(string key) => Resources.GetString(key, CultureInfo.CurrentUICulture) ?? key;
}
