using System.Text;
using WpdConverter.Core.Conversion;

namespace WpdConverter.Core.Services;

/// <summary>The audit of a run: one CSV row for every file's outcome, kept in the history folder.</summary>
public static class MigrationAuditExporter
{
    /// <summary>Path of the CSV, or null when it could not be written (the run's outcome stands either way).</summary>
    public static async Task<string?> SaveSessionAuditAsync(ConversionResult result, ProductProfile product)
    {
        var sb = new StringBuilder();
        sb.AppendLine(DataStore.CsvLine(["Source", "Output", "Status", "Format", "Reason"]));
        foreach (var s in result.SuccessfulFiles)
            sb.AppendLine(DataStore.CsvLine([s.SourceFile.FullPath, s.OutputPath, "Converted", s.OutputFormat.ToString(), ""]));
        foreach (var f in result.FailedFiles)
            sb.AppendLine(DataStore.CsvLine([f.SourceFile.FullPath, "", "Failed", f.OutputFormat.ToString(), f.Error]));
        foreach (var k in result.SkippedFiles)
            sb.AppendLine(DataStore.CsvLine([k.File.FullPath, "", "Skipped", k.OutputFormat.ToString(), k.Reason]));

        try
        {
            var path = Path.Combine(DataStore.HistoryDirectory(product), $"audit_{ConversionHistory.UniqueStamp()}.csv");
            // BOM so Excel reads non-ASCII file names correctly.
            await File.WriteAllTextAsync(path, sb.ToString(), new UTF8Encoding(true));
            return path;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
