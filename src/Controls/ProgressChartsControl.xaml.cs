using System.Windows.Controls;
using WpdConverter.Core.Conversion;

namespace LegacyConverter.App.Controls;

/// <summary>The live dashboard of a run: text lines and plain bars fed from ConversionChartSnapshot.</summary>
public partial class ProgressChartsControl : UserControl
{
    /// <summary>One bar; Max is the largest value of its list so the bars compare within the list.</summary>
    public sealed record BarRow(string Label, double Value, double Max, string Detail);

    public ProgressChartsControl()
    {
        InitializeComponent();
        Reset();
    }

    public void Reset()
    {
        RateText.Text = "—";
        CountsText.Text = "";
        BytesText.Text = "";
        SizeBucketList.ItemsSource = null;
        CompletedTypeList.ItemsSource = null;
        RemainingTypeList.ItemsSource = null;
        FormatSizeList.ItemsSource = null;
    }

    public void ApplySnapshot(ConversionChartSnapshot snapshot)
    {
        RateText.Text = $"{snapshot.RateFilesPerMinute:F1} files/min (average {snapshot.RateMovingAverage:F1})";
        CountsText.Text = $"{snapshot.CompletedCount} of {snapshot.TotalFiles} files · ✓ {snapshot.SuccessCount} · ✗ {snapshot.FailCount} · ⤼ {snapshot.SkipCount}"
            + (snapshot.FormatCount > 1 ? $" · {snapshot.CompletedJobs} of {snapshot.TotalJobs} jobs" : "");
        BytesText.Text = $"{WpdFileInfo.FormatSize(snapshot.CompletedSourceBytes)} done, {WpdFileInfo.FormatSize(snapshot.RemainingSourceBytes)} left"
            + (snapshot.LatestBytesPerSecond > 0 ? $" · {WpdFileInfo.FormatSize((long)snapshot.LatestBytesPerSecond)}/s" : "");

        SizeBucketList.ItemsSource = Rows(snapshot.SizeBuckets, b => b.Label, b => b.Queued,
            b => b.Completed, b => $"{b.Completed} of {b.Queued}");
        CompletedTypeList.ItemsSource = Rows(snapshot.CompletedByType, t => t.Type, t => t.Count, t => t.Count, t => t.Count.ToString());
        RemainingTypeList.ItemsSource = Rows(snapshot.RemainingByType, t => t.Type, t => t.Count, t => t.Count, t => t.Count.ToString());
        FormatSizeList.ItemsSource = Rows(snapshot.FormatSizeTotals ?? [], f => f.Label, f => f.Bytes, f => f.Bytes,
            f => WpdFileInfo.FormatSize(f.Bytes));
    }

    public void SetLifetimeTotal(long total) => LifetimeText.Text = $"Total file conversions: {total:N0}";

    /// <summary>Every brush is a dynamic resource; re-linking the control's own ones covers a theme swap made before it loaded.</summary>
    public void ApplyThemeColors()
    {
        SetResourceReference(ForegroundProperty, "TextPrimaryBrush");
        SetResourceReference(BackgroundProperty, "SurfaceBrush");
    }

    /// <summary>Bars scaled to the list's largest total (scale) and filled to value.</summary>
    private static List<BarRow> Rows<T>(IEnumerable<T> items, Func<T, string> label, Func<T, double> scale,
        Func<T, double> value, Func<T, string> detail)
    {
        var list = items.ToList();
        var max = Math.Max(1, list.Count == 0 ? 1 : list.Max(scale));
        return list.Select(i => new BarRow(label(i), value(i), max, detail(i))).ToList();
    }
}
