namespace WpdConverter.Core.Conversion;

// CONTRACT STUB — owner: images and media (issue 5). Returns null on success, else the error text.
public static class MediaTextExtraction
{
    /// <summary>OCR of an image output, written beside it as "&lt;output&gt;.txt".</summary>
    public static Task<string?> OcrAsync(string imagePath, CancellationToken cancellationToken) =>
        throw new NotImplementedException();

    /// <summary>Transcript of an audio/video output, written beside it as "&lt;output stem&gt;.txt".</summary>
    public static Task<string?> TranscribeAsync(string mediaPath, CancellationToken cancellationToken) =>
        throw new NotImplementedException();
}
