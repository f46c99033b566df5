/*
 * Holds the figures of one finished conversion run as plain settable properties, with separate
 * success, failed and skipped counters beside TotalFiles.
 */
namespace WpdConverter.Core.Services;

/// <summary>One past run, as the history window lists it.</summary>
public class ConversionSession
{
    public DateTime Date { get; set; }
    public List<string> Formats { get; set; } = [];
    public int TotalFiles { get; set; }
    public int SuccessCount { get; set; }
    public int FailedCount { get; set; }
    public int SkippedCount { get; set; }
    /// <summary>
    /// Run length in seconds, as a double so fractions are kept.
    /// </summary>
    public double ElapsedSeconds { get; set; }
    public long TotalInputBytes { get; set; }
    public long TotalOutputBytes { get; set; }
    public string? LogFilePath { get; set; }
    public string? AuditFilePath { get; set; }
}
