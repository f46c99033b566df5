/*
 * Maps the progress of one conversion pass onto the whole job when the same files are converted to
 * several output formats, one format per pass. The caller calls BeginPass with the format index,
 * feeds each pass snapshot through Map, and calls EndPass with the pass's last snapshot. Map
 * returns the snapshot rewritten with overall job counts, percent and status, plus chart series
 * that add earlier passes to the current one. Earlier passes live in the prior fields and
 * dictionaries, and the current pass lives in the pass dictionaries. FoldPassChartsIntoPrior moves
 * the current pass into the prior ones at each pass boundary.
 */
namespace WpdConverter.Core.Conversion;

public sealed class MultiFormatProgressMapper
{
    private readonly int _fileCount;
    private readonly int _formatCount;
    private readonly long _totalSourceBytes;
    /// <summary>
    /// Holds a positive totalJobs from the constructor; zero or negative counts as absent.
    /// </summary>
    private readonly int? _totalJobsOverride;
    /// <summary>
    /// Jobs each format's pass is expected to run, indexed by format. BeginPass sums the entries
    /// before the current index to get the jobs finished by earlier passes.
    /// </summary>
    private readonly int[] _compatibleJobsPerFormat;
    private readonly string[] _formatLabels;
    /// <summary>
    /// Largest output byte total seen per format label, matched case-insensitively.
    /// </summary>
    private readonly Dictionary<string, long> _bytesByFormat = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> _priorCompletedByType = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _passCompletedByType = new(StringComparer.Ordinal);
    /// <summary>
    /// The prior dictionaries hold finished passes. The pass dictionaries are replaced by each Map
    /// call with the latest snapshot's series.
    /// </summary>
    private readonly Dictionary<string, int> _priorSizeCompleted = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _passSizeCompleted = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _passSizeQueued = new(StringComparer.Ordinal);
    private int _formatIndex;
    private int _priorCompletedJobs;
    private int _priorSuccessJobs;
    private int _priorFailJobs;
    private int _priorSkipJobs;

    public MultiFormatProgressMapper(
        int fileCount,
        IReadOnlyList<string> formatLabels,
        long totalSourceBytes,
        int? totalJobs = null,
        IReadOnlyList<int>? compatibleJobsPerFormat = null)
    {
        _fileCount = Math.Max(0, fileCount);
        _formatLabels = formatLabels.Where(l => !string.IsNullOrWhiteSpace(l)).ToArray();
        // With no usable labels this is still 1, so TotalJobs and the clamp in BeginPass keep a
        // nonzero range.
        _formatCount = Math.Max(1, _formatLabels.Length);
        _totalSourceBytes = Math.Max(0, totalSourceBytes);
        _totalJobsOverride = totalJobs is > 0 ? totalJobs : null;
        _compatibleJobsPerFormat = compatibleJobsPerFormat is { Count: > 0 }
            ? compatibleJobsPerFormat.ToArray()
            : Enumerable.Repeat(_fileCount, _formatCount).ToArray();
        foreach (string label in _formatLabels)
        {
            _bytesByFormat[label] = 0;
        }
    }

    public int FormatCount => _formatCount;

    /// <summary>
    /// An explicit total wins; otherwise each file counts once per format, e.g. 10 files and 2
    /// formats make 20.
    /// </summary>
    public int TotalJobs => _totalJobsOverride ?? Math.Max(_fileCount * _formatCount, _fileCount);

    /// <summary>Starts a new multi-format pass; prior passes count toward overall 0–100%.</summary>
    public void BeginPass(int formatIndex)
    {
        // Moves any chart series still held for the current pass into the prior ones. After
        // EndPass these are already empty, so nothing is counted twice.
        FoldPassChartsIntoPrior();
        _formatIndex = Math.Clamp(formatIndex, 0, _formatCount - 1);
        _priorCompletedJobs = 0;
        // Prior completion comes from the planned job counts, not from what earlier passes
        // reported. With [10, 6] and index 1 it is 10.
        for (int i = 0; i < _formatIndex && i < _compatibleJobsPerFormat.Length; i++)
        {
            _priorCompletedJobs += _compatibleJobsPerFormat[i];
        }
    }

    /// <summary>
    /// Adds the pass's final success, fail and skip counts to the running totals, then folds its
    /// chart series. Calling it twice for one pass would count those results twice.
    /// </summary>
    public void EndPass(ParallelConversionProgress passProgress)
    {
        ConversionChartSnapshot? charts = passProgress.Charts;
        _priorSuccessJobs += charts?.SuccessCount ?? 0;
        _priorFailJobs += charts?.FailCount ?? 0;
        _priorSkipJobs += charts?.SkipCount ?? 0;
        MergeFormatBytes(charts);
        FoldPassChartsIntoPrior();
    }

    public ParallelConversionProgress Map(ParallelConversionProgress pass)
    {
        MergeFormatBytes(pass.Charts);
        // Replaces the pass series with this snapshot's, since the series already cover the whole
        // pass so far.
        CapturePassChartSeries(pass.Charts);

        int passCompleted = Math.Max(0, pass.CompletedCount);
        // Overall progress is planned earlier jobs plus this pass's count, capped at TotalJobs.
        // For example, 10 prior plus 3 done of 20 gives 13 and 65%.
        int overallCompleted = Math.Min(TotalJobs, _priorCompletedJobs + passCompleted);
        int overallPercent = TotalJobs > 0
            ? Math.Min(100, (int)(100.0 * overallCompleted / TotalJobs))
            : 0;

        // Only the success total is capped at TotalJobs; fail and skip totals are not.
        int overallSuccess = Math.Min(TotalJobs, _priorSuccessJobs + (pass.Charts?.SuccessCount ?? 0));
        int overallFail = _priorFailJobs + (pass.Charts?.FailCount ?? 0);
        int overallSkip = _priorSkipJobs + (pass.Charts?.SkipCount ?? 0);
        int passSuccess = pass.Charts?.SuccessCount ?? 0;
        int passFail = pass.Charts?.FailCount ?? 0;
        int passSkip = pass.Charts?.SkipCount ?? 0;
        int passFileDone = pass.CompletedCount;

        int activeFormatsDone = pass.Charts?.ActiveFileFormatsCompleted ?? 0;
        int activeFormatsTotal = pass.Charts?.ActiveFileFormatsTotal ?? 0;
        // A pass that reports no active-format total is reported as 0 of 1.
        if (activeFormatsTotal <= 0)
        {
            activeFormatsTotal = 1;
            activeFormatsDone = 0;
        }

        // With one format the pass's own status text is passed through unchanged.
        string status = _formatCount > 1
            ? $"{overallCompleted:N0} of {TotalJobs:N0} file conversions ({overallPercent}%) · format {_formatIndex + 1}/{_formatCount}"
            : pass.StatusMessage;

        ConversionChartSnapshot? charts = pass.Charts;
        ConversionChartSnapshot? mapped = null;
        if (charts != null)
        {
            // Fields named for files or counts (CompletedCount, SuccessCount) describe the current
            // pass. The Jobs fields describe the whole job across passes.
            mapped = new ConversionChartSnapshot
            {
                RateFilesPerMinute = charts.RateFilesPerMinute,
                RateMovingAverage = charts.RateMovingAverage,
                FilesCompletedPerWindow = charts.FilesCompletedPerWindow,
                CompletedOverTime = charts.CompletedOverTime,
                ElapsedSeconds = charts.ElapsedSeconds,
                SizeBuckets = BuildCumulativeSizeBuckets(),
                CompletedByType = BuildCumulativeCompletedByType(),
                RemainingByType = charts.RemainingByType,
                TotalFiles = _fileCount > 0 ? _fileCount : charts.TotalFiles,
                CompletedCount = passFileDone,
                SuccessCount = passSuccess,
                FailCount = passFail,
                SkipCount = passSkip,
                TotalJobs = TotalJobs,
                CompletedJobs = overallCompleted,
                SuccessJobs = overallSuccess,
                FailJobs = overallFail,
                SkipJobs = overallSkip,
                FormatCount = _formatCount,
                ActiveFileFormatsCompleted = activeFormatsDone,
                ActiveFileFormatsTotal = activeFormatsTotal,
                RemainingSourceBytes = charts.RemainingSourceBytes,
                CompletedSourceBytes = charts.CompletedSourceBytes,
                TotalSourceBytes = _totalSourceBytes > 0 ? _totalSourceBytes : charts.TotalSourceBytes,
                LatestBytesPerSecond = charts.LatestBytesPerSecond,
                FormatSizeTotals = BuildFormatSizeTotals(),
            };
        }

        return new ParallelConversionProgress
        {
            CompletedCount = passFileDone,
            TotalFiles = _fileCount > 0 ? _fileCount : pass.TotalFiles,
            PercentComplete = overallPercent,
            CompletedJobs = overallCompleted,
            TotalJobs = TotalJobs,
            FormatCount = _formatCount,
            ActiveFileFormatsCompleted = activeFormatsDone,
            ActiveFileFormatsTotal = activeFormatsTotal,
            ThreadStatuses = pass.ThreadStatuses,
            StatusMessage = status,
            ActivityMessage = pass.ActivityMessage,
            LastCompletedSourcePath = pass.LastCompletedSourcePath,
            Charts = mapped,
        };
    }

    /// <summary>
    /// Adds the per-type and per-size completed counts into the prior totals and clears the pass
    /// entries. Queued counts are not kept, because a finished pass's queued files are reported
    /// through its completed count.
    /// </summary>
    private void FoldPassChartsIntoPrior()
    {
        foreach (KeyValuePair<string, int> kv in _passCompletedByType)
        {
            _priorCompletedByType[kv.Key] = _priorCompletedByType.GetValueOrDefault(kv.Key) + kv.Value;
        }

        _passCompletedByType.Clear();
        foreach (KeyValuePair<string, int> kv in _passSizeCompleted)
        {
            _priorSizeCompleted[kv.Key] = _priorSizeCompleted.GetValueOrDefault(kv.Key) + kv.Value;
        }

        _passSizeCompleted.Clear();
        _passSizeQueued.Clear();
    }

    private void CapturePassChartSeries(ConversionChartSnapshot? charts)
    {
        if (charts == null)
        {
            return;
        }

        _passCompletedByType.Clear();
        // Rows with a blank type or a zero count are dropped.
        foreach (ConversionTypeCount row in charts.CompletedByType)
        {
            if (!string.IsNullOrWhiteSpace(row.Type) && row.Count > 0)
            {
                _passCompletedByType[row.Type] = row.Count;
            }
        }

        _passSizeCompleted.Clear();
        _passSizeQueued.Clear();
        foreach (ConversionSizeBucketCount row in charts.SizeBuckets)
        {
            if (string.IsNullOrWhiteSpace(row.Label))
            {
                continue;
            }

            _passSizeCompleted[row.Label] = Math.Max(0, row.Completed);
            _passSizeQueued[row.Label] = Math.Max(0, row.Queued);
        }
    }

    /// <summary>
    /// Combines prior and current counts per type, drops zeros, and orders by count descending,
    /// then type name.
    /// </summary>
    private IReadOnlyList<ConversionTypeCount> BuildCumulativeCompletedByType()
    {
        Dictionary<string, int> merged = new(StringComparer.Ordinal);
        foreach (KeyValuePair<string, int> kv in _priorCompletedByType)
        {
            merged[kv.Key] = kv.Value;
        }

        foreach (KeyValuePair<string, int> kv in _passCompletedByType)
        {
            merged[kv.Key] = merged.GetValueOrDefault(kv.Key) + kv.Value;
        }

        return merged
            .Where(kv => kv.Value > 0)
            .OrderByDescending(kv => kv.Value)
            .ThenBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => new ConversionTypeCount(kv.Key, kv.Value))
            .ToArray();
    }

    private IReadOnlyList<ConversionSizeBucketCount> BuildCumulativeSizeBuckets()
    {
        string[] labels = ConversionSizeBuckets.All;
        List<ConversionSizeBucketCount> output = new(labels.Length);
        foreach (string label in labels)
        {
            int priorDone = _priorSizeCompleted.GetValueOrDefault(label);
            int passDone = _passSizeCompleted.GetValueOrDefault(label);
            int passQueued = _passSizeQueued.GetValueOrDefault(label);
            int completed = priorDone + passDone;
            // Earlier passes' completed files are also counted as queued, so each bucket's queue
            // covers every pass. For example, 5 prior and a pass with 5 queued and 2 done give 10
            // queued and 7 completed.
            int queued = priorDone + passQueued;
            if (queued > 0 || completed > 0)
            {
                output.Add(new ConversionSizeBucketCount(label, queued, completed));
            }
        }

        // Labels outside ConversionSizeBuckets.All come after the known ones, but only when the
        // current pass queued them.
        foreach (KeyValuePair<string, int> queued in _passSizeQueued)
        {
            if (labels.Contains(queued.Key, StringComparer.Ordinal))
            {
                continue;
            }

            int priorDone = _priorSizeCompleted.GetValueOrDefault(queued.Key);
            int passDone = _passSizeCompleted.GetValueOrDefault(queued.Key);
            output.Add(new ConversionSizeBucketCount(queued.Key, priorDone + queued.Value, priorDone + passDone));
        }

        return output;
    }

    private void MergeFormatBytes(ConversionChartSnapshot? charts)
    {
        if (charts?.FormatSizeTotals == null)
        {
            return;
        }

        foreach (ConversionFormatSizeTotal row in charts.FormatSizeTotals)
        {
            // "Original" rows are skipped because BuildFormatSizeTotals adds that row from the
            // source byte total.
            if (string.Equals(row.Label, "Original", StringComparison.OrdinalIgnoreCase) || row.Bytes <= 0)
            {
                continue;
            }

            // A label matching a configured format takes that format's spelling. Other labels are
            // stored as given but are left out of BuildFormatSizeTotals.
            string label = _formatLabels.FirstOrDefault(l =>
                string.Equals(l, row.Label, StringComparison.OrdinalIgnoreCase)) ?? row.Label;
            long prior = _bytesByFormat.GetValueOrDefault(label);
            // Only a larger value replaces the stored one, so the figure never goes down between
            // snapshots.
            if (row.Bytes > prior)
            {
                _bytesByFormat[label] = row.Bytes;
            }
        }
    }

    private IReadOnlyList<ConversionFormatSizeTotal> BuildFormatSizeTotals()
    {
        // The "Original" row comes first, then one row per configured format in constructor order,
        // with 0 for any format not yet reported.
        List<ConversionFormatSizeTotal> rows = new(_formatLabels.Length + 1)
        {
            new ConversionFormatSizeTotal("Original", _totalSourceBytes),
        };

        foreach (string label in _formatLabels)
        {
            rows.Add(new ConversionFormatSizeTotal(label, _bytesByFormat.GetValueOrDefault(label)));
        }

        return rows;
    }
}
