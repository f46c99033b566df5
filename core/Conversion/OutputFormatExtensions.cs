namespace WpdConverter.Core.Conversion;

public static class OutputFormatExtensions
{
    /// <summary>The file extension of a format, with its leading dot ("" for Auto, Skip and Original).</summary>
    public static string GetExtension(this OutputFormat format) => format switch
    {
        OutputFormat.Auto or OutputFormat.Skip or OutputFormat.Original => "",
        OutputFormat.Markdown => ".md",
        OutputFormat.Sqlite => ".sqlite",
        OutputFormat.WebM => ".webm",
        _ => "." + format.ToString().ToLowerInvariant(),
    };

    /// <summary>True when the input is already in the target format, so converting it would change nothing.</summary>
    public static bool InputAlreadyMatchesTarget(string path, OutputFormat target)
    {
        if (target == OutputFormat.Original)
            return FormatRegistry.GetFamily(path) == OutputFamily.Image;
        var ext = Path.GetExtension(path).ToLowerInvariant();
        if (ext.Length == 0 || target is OutputFormat.Auto or OutputFormat.Skip)
            return false;
        return ext == target.GetExtension()
            || (target, ext) is (OutputFormat.Jpg, ".jpeg") or (OutputFormat.Tiff, ".tif") or (OutputFormat.Markdown, ".markdown")
                or (OutputFormat.Sqlite, ".db") or (OutputFormat.Html, ".htm");
    }
}
