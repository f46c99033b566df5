namespace WpdConverter.Core.Conversion;

// CONTRACT STUB — owner: readers (issue 6).
public static class WordStarFormatConverter
{
    public static bool IsWordStarInput(string? path) => throw new NotImplementedException();

    public static bool TryGetPreviewText(string path, int maxCharacters, out string? text, out string? error) =>
        throw new NotImplementedException();

    /// <summary>The plain text of a WordStar document.</summary>
    public static string ReadText(string path) => throw new NotImplementedException();
}
