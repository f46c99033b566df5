using System.Windows;
using System.Windows.Controls;

namespace LegacyConverter.App.Views;

/// <summary>
/// 세션 표시 모델
/// </summary>
public class SessionViewModel
{
    public string DateDisplay { get; set; } = "";
    public string TimeDisplay { get; set; } = "";
    public string FormatsDisplay { get; set; } = "";
    public string SizeDisplay { get; set; } = "";
    public int SuccessCount { get; set; }
    public int FailedCount { get; set; }
    public int SkippedCount { get; set; }
    public string? LogFilePath { get; set; }

    /// <summary>
    /// Zero or negative counts collapse the element rather than show it.
    /// </summary>
    public Visibility HasFailed => FailedCount > 0 ? Visibility.Visible : Visibility.Collapsed;
    public Visibility HasSkipped => SkippedCount > 0 ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Checks the file system on every read, so a log deleted after loading hides the button on the
    /// next binding refresh; the empty check skips the disk lookup.
    /// </summary>
    public Visibility HasLog => !string.IsNullOrEmpty(LogFilePath) && System.IO.File.Exists(LogFilePath) 
        ? Visibility.Visible : Visibility.Collapsed;
}
