namespace WpdConverter.Core.Conversion;

// CONTRACT STUB — owner: images and media (issue 5). Returns null on success, else the error text.
public static partial class FfmpegConverter
{
    public static Task<string?> ConvertAsync(string inputPath, string outputPath, OutputFormat format,
        CancellationToken cancellationToken) => throw new NotImplementedException();

    /// <summary>Writes each subtitle stream of the input as "&lt;output stem&gt;.&lt;n&gt;.srt" beside the output.</summary>
    public static Task<IReadOnlyList<string>> ExtractSubtitlesAsync(string inputPath, string outputPath,
        CancellationToken cancellationToken) => throw new NotImplementedException();
}
