using PmdConverter.Preview.Abstractions;

namespace PmdConverter.Preview;

/// <summary>
/// The preview back-ends the app registers at start (App.EnsurePreviewConfigured); the preview and
/// library windows take them from here.
/// </summary>
public static class PreviewBootstrap
{
    private static IReadOnlyList<IDocumentTextProvider> _documentTextProviders = [];

    public static bool IsConfigured { get; private set; }
    public static IImagePreviewBackend? ImageBackend { get; private set; }
    public static IMediaPreviewBackend? MediaBackend { get; private set; }
    public static IReadOnlyList<IDocumentTextProvider> DocumentTextProviders => _documentTextProviders;

    public static void Configure(IImagePreviewBackend imageBackend, IMediaPreviewBackend mediaBackend,
        params IEnumerable<IDocumentTextProvider> documentTextProviders)
    {
        ImageBackend = imageBackend ?? throw new ArgumentNullException(nameof(imageBackend));
        MediaBackend = mediaBackend ?? throw new ArgumentNullException(nameof(mediaBackend));
        _documentTextProviders = documentTextProviders.ToList();
        // Set last so a reader that sees IsConfigured also sees the backends.
        IsConfigured = true;
    }
}
