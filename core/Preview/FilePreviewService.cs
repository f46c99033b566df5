using WpdConverter.Core.Conversion;

namespace WpdConverter.Core.Preview;

/// <summary>Which files the in-app preview can show: what its image, media and WordStar backends read, plus plain text.</summary>
public static class FilePreviewService
{
    private static readonly HashSet<string> TextExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".text", ".md", ".markdown", ".csv", ".tsv", ".log", ".ini", ".json", ".xml", ".srt", ".asc",
    };

    public static bool IsPreviewable(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return false;
        if (TextExtensions.Contains(Path.GetExtension(path)))
            return true;
        return FormatRegistry.GetEngine(path) is ConversionEngine.ImageMagick or ConversionEngine.Ffmpeg or ConversionEngine.WordStar;
    }
}
