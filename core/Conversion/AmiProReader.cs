namespace WpdConverter.Core.Conversion;

// CONTRACT STUB — owner: readers (issue 6).
public static class AmiProReader
{
    /// <summary>The plain text of an Ami Pro (.sam) document.</summary>
    public static string ReadText(string path) => throw new NotImplementedException();
}
