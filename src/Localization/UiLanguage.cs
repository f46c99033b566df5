using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace LegacyConverter.App.Localization;

/// <summary>The language menu and switching the UI language (saved, then applied by a restart).</summary>
public static class UiLanguage
{
    /// <summary>
    /// Labels the menu's language items (their Tag is the language tag) and checks the applied
    /// language; an empty saved tag means the system's language.
    /// </summary>
    public static void ApplyLanguageMenu(ContextMenu menu, string? currentLanguageTag)
    {
        var uiCulture = Strings.Culture ?? CultureInfo.CurrentUICulture;
        var current = string.IsNullOrWhiteSpace(currentLanguageTag)
            ? LanguageMenuLabels.NeutralTag(uiCulture)
            : currentLanguageTag;
        foreach (var item in menu.Items.OfType<MenuItem>())
        {
            if (item.Tag is not string tag || tag.Length == 0)
                continue;
            item.Header = LanguageMenuLabels.Format(tag, current,
                key => Strings.ResourceManager.GetString(key, uiCulture));
            item.IsCheckable = false;
            item.IsChecked = LanguageMenuLabels.IsCurrent(tag, current);
        }
    }

    /// <summary>Saves the chosen language and restarts the app, whose startup applies it.</summary>
    public static void PersistAndRestart(string languageTag, Window owner)
    {
        if (string.Equals(languageTag, Settings.Default.UiLanguage, StringComparison.OrdinalIgnoreCase))
            return;
        Settings.Default.UiLanguage = languageTag;
        Settings.Default.Save();
        // The new process starts only once this one has released its single-instance claim,
        // otherwise it would hand itself back to this instance and exit.
        App.RestartOnExit = true;
        Application.Current.Shutdown();
    }
}
