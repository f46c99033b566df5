namespace PmdConverter.Preview.Abstractions;

/// <summary>Gives the preview text of a document format the host can't render itself.</summary>
public interface IDocumentTextProvider
{
    bool CanHandle(string? path);
    string GetFormatLabel(string? path);
    bool TryGetPreviewText(string path, int maxCharacters, out string? text, out string? error);
}

/// <summary>Tells images apart and locates the ImageMagick program the preview uses.</summary>
public interface IImagePreviewBackend
{
    bool IsImage(string? path);
    string? FindMagickPath();
}

/// <summary>Thumbnails and probes media; implementations return null instead of throwing.</summary>
public interface IMediaPreviewBackend
{
    /// <summary>A temporary PNG the caller deletes, or null.</summary>
    string? TryGetFirstFrameThumbnailPath(string? absoluteMediaPath);
    MediaProbeResult? TryProbe(string? absoluteMediaPath);
}

/// <summary>What the preview shows of a media file, e.g. "0:01" and "H.264 / AAC".</summary>
public sealed record MediaProbeResult(TimeSpan? Duration, string? CodecSummary);
