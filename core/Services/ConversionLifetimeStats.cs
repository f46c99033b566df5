using WpdConverter.Core.Conversion;

namespace WpdConverter.Core.Services;

/// <summary>Local tally of successful format jobs over the product's lifetime.</summary>
public static class ConversionLifetimeStats
{
    private const string FileName = "lifetime-stats.json";
    private static readonly object Gate = new();

    private sealed class Stats
    {
        public long SuccessfulFormatJobs { get; set; }
    }

    public static void AddSuccessfulFormatJobs(ProductProfile product, int count)
    {
        if (count <= 0)
            return;
        var path = DataStore.PathOf(product, FileName);
        // Main window, Quick Convert and the watch folder may finish together; the read-add-write is one step.
        lock (Gate)
        {
            var stats = DataStore.Read<Stats>(path) ?? new Stats();
            stats.SuccessfulFormatJobs += count;
            DataStore.Write(path, stats);
        }
    }

    public static long GetSuccessfulFormatJobs(ProductProfile product)
    {
        lock (Gate)
            return DataStore.Read<Stats>(DataStore.PathOf(product, FileName))?.SuccessfulFormatJobs ?? 0;
    }
}
