namespace WpdConverter.Core.Conversion;

/// <summary>Outcome of one pass; windows merge passes by adding to the lists, so counts come from them.</summary>
public class ConversionResult
{
    public List<SuccessfulFileResult> SuccessfulFiles { get; } = [];
    public List<FailedFileResult> FailedFiles { get; } = [];
    public List<SkippedFileResult> SkippedFiles { get; } = [];
    public int SuccessCount => SuccessfulFiles.Count;
    public int FailureCount => FailedFiles.Count;
    public int SkippedCount => SkippedFiles.Count;
    public int TotalCount => SuccessCount + FailureCount + SkippedCount;
    // A source converted to several formats counts once.
    public long TotalInputSize => SuccessfulFiles.Select(f => f.SourceFile)
        .DistinctBy(f => f.FullPath, StringComparer.OrdinalIgnoreCase).Sum(f => f.FileSize);
    public long TotalOutputSize => SuccessfulFiles.Sum(f => f.OutputSize);
    public string? Error { get; set; }
}

public class SuccessfulFileResult
{
    public WpdFileInfo SourceFile { get; set; } = new();
    public string OutputPath { get; set; } = "";
    public long OutputSize { get; set; }
    public OutputFormat OutputFormat { get; set; }
}

public class FailedFileResult
{
    public WpdFileInfo SourceFile { get; set; } = new();
    public string? Error { get; set; }
    public OutputFormat OutputFormat { get; set; }
}

/// <summary>A file not converted, with the reason.</summary>
public class SkippedFileResult
{
    public WpdFileInfo File { get; set; } = new();
    public string Reason { get; set; } = "";
    public OutputFormat OutputFormat { get; set; }
    public string DetectedFormatLabel { get; set; } = "";
}

/// <summary>The progress payload of ConversionService.ConvertParallelAsync.</summary>
public class ParallelConversionProgress
{
    public int CompletedCount { get; set; }
    public int TotalFiles { get; set; }
    public int PercentComplete { get; set; }
    public int CompletedJobs { get; set; }
    public int TotalJobs { get; set; }
    public int FormatCount { get; set; }
    public int ActiveFileFormatsCompleted { get; set; }
    public int ActiveFileFormatsTotal { get; set; }
    public IReadOnlyList<string>? ThreadStatuses { get; set; }
    public string StatusMessage { get; set; } = "";
    public string? ActivityMessage { get; set; }
    public string? LastCompletedSourcePath { get; set; }
    public ConversionChartSnapshot? Charts { get; set; }
}

/// <summary>Data for the live progress charts.</summary>
public class ConversionChartSnapshot
{
    public double RateFilesPerMinute { get; set; }
    public double RateMovingAverage { get; set; }
    public IReadOnlyList<int> FilesCompletedPerWindow { get; set; } = [];
    public IReadOnlyList<int> CompletedOverTime { get; set; } = [];
    public double ElapsedSeconds { get; set; }
    public IReadOnlyList<ConversionTypeCount> RemainingByType { get; set; } = [];
    public long RemainingSourceBytes { get; set; }
    public long CompletedSourceBytes { get; set; }
    public double LatestBytesPerSecond { get; set; }
    public IReadOnlyList<ConversionSizeBucketCount> SizeBuckets { get; set; } = [];
    public IReadOnlyList<ConversionTypeCount> CompletedByType { get; set; } = [];
    public IReadOnlyList<ConversionFormatSizeTotal>? FormatSizeTotals { get; set; }
    public int TotalFiles { get; set; }
    public int CompletedCount { get; set; }
    public int SuccessCount { get; set; }
    public int FailCount { get; set; }
    public int SkipCount { get; set; }
    public int TotalJobs { get; set; }
    public int CompletedJobs { get; set; }
    public int SuccessJobs { get; set; }
    public int FailJobs { get; set; }
    public int SkipJobs { get; set; }
    public int FormatCount { get; set; }
    public int ActiveFileFormatsCompleted { get; set; }
    public int ActiveFileFormatsTotal { get; set; }
    public long TotalSourceBytes { get; set; }
}

public sealed record ConversionTypeCount(string Type, int Count);
public sealed record ConversionSizeBucketCount(string Label, int Queued, int Completed);
/// <summary>Output bytes of one format; the label "Original" holds the source total.</summary>
public sealed record ConversionFormatSizeTotal(string Label, long Bytes);

public static class ConversionSizeBuckets
{
    /// <summary>The bucket labels, in display order.</summary>
    public static string[] All { get; } = ["< 100 KB", "100 KB – 1 MB", "1 – 10 MB", "10 – 100 MB", "> 100 MB"];

    public static string For(long bytes) => bytes switch
    {
        < 100 * 1024 => All[0],
        < 1024 * 1024 => All[1],
        < 10L * 1024 * 1024 => All[2],
        < 100L * 1024 * 1024 => All[3],
        _ => All[4],
    };
}
