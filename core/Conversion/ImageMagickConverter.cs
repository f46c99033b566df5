namespace WpdConverter.Core.Conversion;

// CONTRACT STUB — owner: images and media (issue 5). Returns null on success, else the error text.
public static class ImageMagickConverter
{
    public static Task<string?> ConvertAsync(string inputPath, string outputPath, OutputFormat format,
        bool convertToSrgb, CancellationToken cancellationToken) => throw new NotImplementedException();
}
