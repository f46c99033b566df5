/*
 * Looks up a localized string by Key in the Strings resources, using Strings.Culture when it is
 * set and otherwise the current UI culture.
 */
using System.Windows.Markup;

namespace LegacyConverter.App.Localization;

/// <summary>Resolves <see cref="Strings"/> by key at use in XAML or code.</summary>
[MarkupExtensionReturnType(typeof(string))]
public sealed class LocExtension : MarkupExtension
{
    public string Key { get; set; } = "";

    public LocExtension()
    {
    }

    public LocExtension(string key) => Key = key;

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        if (string.IsNullOrEmpty(Key))
            return "";

        var culture = Strings.Culture ?? System.Globalization.CultureInfo.CurrentUICulture;
        // A missing resource shows the raw key instead of null, and an empty Key yields an empty
        // string.
        return Strings.ResourceManager.GetString(Key, culture) ?? Key;
    }
}
