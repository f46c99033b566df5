namespace WpdConverter.Core.Conversion;

// CONTRACT STUB — owner: readers (issue 6). XPS/OXPS to PDF with mutool; null on success, else the error text.
public static class XpsConverter
{
    public static Task<string?> ConvertToPdfAsync(string inputPath, string outputPath, CancellationToken cancellationToken) =>
        throw new NotImplementedException();
}
