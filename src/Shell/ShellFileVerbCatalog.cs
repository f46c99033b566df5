/*
 * Registers a per-user Explorer context-menu command for a fixed set of file extensions, pointing
 * it at the running executable. EnsureRegistered builds one localized label and one command line,
 * then writes the same verb key under each extension's SystemFileAssociations entry in the current
 * user's registry hive. MenuLabel chooses the label text from the UI language. Calls can be
 * repeated, because each run opens or creates the keys and overwrites their values.
 */
using System.Globalization;
using Microsoft.Win32;

namespace LegacyConverter.App.Shell;

public static class ShellFileVerbCatalog
{
    /// <summary>
    /// Used as the registry key name under each extension's shell key. EnsureRegistered writes only
    /// under this name and deletes nothing, so keys written under any other name stay in place.
    /// </summary>
    public const string VerbName = "LegacyFileConverter.Convert";

    /// <summary>
    /// Each entry becomes a key name under SystemFileAssociations, so it must keep its leading dot.
    /// </summary>
    public static readonly string[] Extensions =
    [
        ".123",
        ".3fr",
        ".602",
        ".abw",
        ".arw",
        ".avif",
        ".cdr",
        ".cgm",
        ".cmx",
        ".cr2",
        ".cr3",
        ".crw",
        ".cwk",
        ".dbf",
        ".dcr",
        ".dif",
        ".dng",
        ".doc",
        ".dot",
        ".dvi",
        ".dxf",
        ".emf",
        ".emz",
        ".eps",
        ".epub",
        ".erf",
        ".et",
        ".fff",
        ".fh",
        ".fh1",
        ".fh10",
        ".fh11",
        ".fh2",
        ".fh3",
        ".fh4",
        ".fh5",
        ".fh6",
        ".fh7",
        ".fh8",
        ".fh9",
        ".fodp",
        ".fods",
        ".fodt",
        ".heic",
        ".heif",
        ".hp",
        ".hp2",
        ".hp3",
        ".hpp",
        ".hwp",
        ".iiq",
        ".jfif",
        ".jp2",
        ".kdc",
        ".key",
        ".latex",
        ".ltx",
        ".lwp",
        ".mef",
        ".mos",
        ".mrw",
        ".nef",
        ".nrw",
        ".numbers",
        ".orf",
        ".oxps",
        ".p65",
        ".pages",
        ".pbm",
        ".pcl",
        ".pef",
        ".pgm",
        ".pm",
        ".pm6",
        ".pmd",
        ".ppm",
        ".pps",
        ".ppt",
        ".prn",
        ".psd",
        ".pub",
        ".px3",
        ".pxl",
        ".qpw",
        ".qxd",
        ".qxt",
        ".raf",
        ".raw",
        ".rtf",
        ".rw2",
        ".rwl",
        ".sam",
        ".sda",
        ".sdc",
        ".sdw",
        ".shw",
        ".slk",
        ".sm",
        ".sr2",
        ".srf",
        ".srw",
        ".stc",
        ".sxc",
        ".sxd",
        ".sxi",
        ".tex",
        ".tga",
        ".vdx",
        ".vsd",
        ".vsdm",
        ".vsdx",
        ".vss",
        ".vst",
        ".vstx",
        ".wb",
        ".wb1",
        ".wb2",
        ".wb3",
        ".wgp",
        ".wk1",
        ".wk2",
        ".wk3",
        ".wk4",
        ".wkb",
        ".wks",
        ".wku",
        ".wmf",
        ".wmz",
        ".wpd",
        ".wpg",
        ".wps",
        ".wpt",
        ".wq1",
        ".wq2",
        ".ws",
        ".ws2",
        ".ws3",
        ".ws4",
        ".ws5",
        ".ws6",
        ".ws7",
        ".ws8",
        ".wsd",
        ".wst",
        ".x3f",
        ".xls",
        ".xps",
        ".zmf"
    ];

    public static void EnsureRegistered()
    {
        // Without a process path there is nothing for the command or icon to point at, so no keys
        // are written.
        var exe = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(exe))
            return;

        var menuLabel = MenuLabel(CultureInfo.CurrentUICulture);
        // The shell replaces %1 with the clicked file's path. Both parts are quoted so that paths
        // containing spaces stay single arguments, for example "C:\Apps\conv.exe" "D:\My
        // Docs\a.wpd".
        var cmd = $"\"{exe}\" \"%1\"";

        foreach (var ext in Extensions)
        {
            // Each extension gets its own try block, so a registry error on one extension does not
            // stop the rest from being registered.
            try
            {
                var keyPath = $@"Software\Classes\SystemFileAssociations\{ext}\shell\{VerbName}";
                // The key sits under HKEY_CURRENT_USER, so no elevation is needed. CreateSubKey
                // opens the key if it already exists and otherwise creates the whole path.
                using var key = Registry.CurrentUser.CreateSubKey(keyPath);
                if (key is null)
                    continue;

                // The empty name sets the key's default value, which Explorer shows as the menu
                // text. The command subkey below holds the command line Explorer runs for this
                // verb.
                key.SetValue("", menuLabel);
                key.SetValue("Icon", exe);
                key.SetValue("MultiSelectModel", "Document");
                using var command = key.CreateSubKey("command");
                command?.SetValue("", cmd);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Maps the culture's two-letter language code to a fixed label and falls back to English for
    /// any language not listed. For example, de-AT gives "de" and the German text, while zh-CN
    /// gives "zh" and the English text.
    /// </summary>
    private static string MenuLabel(CultureInfo culture)
    {
        var iso = culture.TwoLetterISOLanguageName;
        // Any culture name that begins with pt, in any letter case, is sent to the Portuguese
        // label.
        if (culture.Name.StartsWith("pt", StringComparison.OrdinalIgnoreCase))
            iso = "pt";

        return iso switch
        {
            "es" => "Convertir con Legacy File Converter",
            "fr" => "Convertir avec Legacy File Converter",
            "de" => "Konvertieren mit Legacy File Converter",
            "da" => "Konverter med Legacy File Converter",
            "nb" => "Konverter med Legacy File Converter",
            "sv" => "Konvertera med Legacy File Converter",
            "fi" => "Muunna ohjelmalla Legacy File Converter",
            "pt" => "Converter com Legacy File Converter",
            "nl" => "Converteren met Legacy File Converter",
            "it" => "Converti con Legacy File Converter",
            "ja" => "Legacy File Converter で変換",
            "ko" => "Legacy File Converter(으)로 변환",
            _ => "Convert with Legacy File Converter"
        };
    }
}
