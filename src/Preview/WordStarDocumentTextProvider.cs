/*
 * Adapts WordStarFormatConverter to the preview host's document-text interface, passing detection
 * and text extraction straight through and labelling every handled file "WordStar document".
 */
using PmdConverter.Preview.Abstractions;
using WpdConverter.Core.Conversion;

namespace LegacyConverter.App.Preview;

/// <summary>Exposes <see cref="WordStarFormatConverter"/> preview support to the shared host.</summary>
public sealed class WordStarDocumentTextProvider : IDocumentTextProvider
{
    public bool CanHandle(string? path) => WordStarFormatConverter.IsWordStarInput(path);

    public string GetFormatLabel(string? path) => "WordStar document";

    /// <summary>
    /// The character limit, the text and the error message all come from the converter unchanged.
    /// </summary>
    public bool TryGetPreviewText(string path, int maxCharacters, out string? text, out string? error) =>
        WordStarFormatConverter.TryGetPreviewText(path, maxCharacters, out text, out error);
}
