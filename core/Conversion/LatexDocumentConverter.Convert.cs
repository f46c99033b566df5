namespace WpdConverter.Core.Conversion;

// CONTRACT STUB — owner: readers (issue 6): conversion with pandoc.
public static partial class LatexDocumentConverter
{
    /// <summary>True when pandoc writes the format itself; the others go through LibreOffice from pandoc's DOCX.</summary>
    public static bool PandocWrites(OutputFormat format) => throw new NotImplementedException();

    /// <summary>Converts a .tex file, a TeX project folder or a TeX project archive with pandoc; null on success.</summary>
    public static Task<string?> ConvertAsync(string inputPath, string outputPath, OutputFormat format,
        CancellationToken cancellationToken) => throw new NotImplementedException();
}
