using ImageMagick;

namespace WpdConverter.Core.Conversion;

/// <summary>
/// Images through Magick.NET, in process: raster, raw camera, HEIC/AVIF, PSD, TGA, JP2, PNM, JFIF and
/// EPS (the latter through ghostscript) to JPG, PNG, TIFF or PDF. Returns null on success, else the error text.
/// </summary>
public static class ImageMagickConverter
{
    public static Task<string?> ConvertAsync(string inputPath, string outputPath, OutputFormat format,
        bool convertToSrgb, CancellationToken cancellationToken)
    {
        var target = format switch
        {
            OutputFormat.Jpg => MagickFormat.Jpeg,
            OutputFormat.Png => MagickFormat.Png,
            OutputFormat.Tiff => MagickFormat.Tiff,
            OutputFormat.WebP => MagickFormat.WebP,
            OutputFormat.Pdf => MagickFormat.Pdf,
            _ => MagickFormat.Unknown,
        };
        if (target == MagickFormat.Unknown)
            return Task.FromResult<string?>($"Images cannot be converted to {format}.");

        return Task.Run<string?>(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // Vector EPS is rasterised by ghostscript; 300 dpi keeps text legible.
                var settings = new MagickReadSettings();
                if (IsPostScript(inputPath))
                    settings.Density = new Density(300);
                // The first frame is the composite of a PSD and the main picture of the others.
                using var image = new MagickImage(inputPath, settings);
                image.AutoOrient();

                if (convertToSrgb)
                {
                    // An embedded profile wins; without one, CMYK is taken as US Web Coated SWOP.
                    var source = image.ColorSpace == ColorSpace.CMYK ? ColorProfiles.USWebCoatedSWOP : ColorProfiles.SRGB;
                    image.TransformColorSpace(source, ColorProfiles.SRGB);
                    if (image.ColorSpace != ColorSpace.sRGB && image.ColorSpace != ColorSpace.Gray)
                        image.ColorSpace = ColorSpace.sRGB;
                }

                // JPEG has no alpha: transparent areas would turn black, so they go onto white.
                if (target == MagickFormat.Jpeg && image.HasAlpha)
                {
                    image.BackgroundColor = MagickColors.White;
                    image.Alpha(AlphaAction.Remove);
                }

                cancellationToken.ThrowIfCancellationRequested();
                image.Write(outputPath, target);
                return null;
            }
            catch (Exception ex) when (ex is MagickException or IOException or UnauthorizedAccessException or ArgumentException)
            {
                TryDelete(outputPath);
                return $"ImageMagick could not convert {Path.GetFileName(inputPath)}: {ex.Message}"
                    + (IsPostScript(inputPath) ? " EPS images need Ghostscript (apt-get install ghostscript; on Windows its installer from ghostscript.com)." : "");
            }
        }, cancellationToken);
    }

    private static bool IsPostScript(string path) =>
        Path.GetExtension(path).ToLowerInvariant() is ".eps" or ".epsf" or ".epsi" or ".ps";

    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
