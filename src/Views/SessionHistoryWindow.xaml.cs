/*
 * Lists past conversion sessions, turning each loaded session record into a display row with
 * formatted date, time, formats, sizes and counts. Sessions are read asynchronously once the
 * window has loaded, then bound to the list, and an empty message shows when there are none. The
 * open-log handler reads a file path from the clicked element's Tag and opens it with the shell.
 */
using System.Windows;
using System.Windows.Controls;

namespace LegacyConverter.App.Views;

/// <summary>
/// Display row for one past conversion session.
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
    /// A count of zero gives Collapsed, so the failed and skipped values can hide whatever binds to
    /// them.
    /// </summary>
    public Visibility HasFailed => FailedCount > 0 ? Visibility.Visible : Visibility.Collapsed;
    public Visibility HasSkipped => SkippedCount > 0 ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// The disk is checked each time this is read, so a missing log file keeps the result
    /// Collapsed.
    /// </summary>
    public Visibility HasLog => !string.IsNullOrEmpty(LogFilePath) && System.IO.File.Exists(LogFilePath) 
        ? Visibility.Visible : Visibility.Collapsed;
}

/// <summary>Past sessions of the main window, Quick Convert and Watch Folder, newest first (the loader's order).</summary>
public partial class SessionHistoryWindow : Window
{
    public SessionHistoryWindow()
    {
        InitializeComponent();
        App.HookTitleBarTheme(this);
        Loaded += async (_, _) =>
        {
            var sessions = await WpdConverter.Core.Services.ConversionHistory.LoadSessionsAsync(App.Product);
            // Null Formats join to an empty string, and ["pdf","docx"] becomes "PDF, DOCX"; "d"
            // and "t" are the current culture's short date and time.
            var rows = sessions.Select(s => new SessionViewModel
            {
                DateDisplay = s.Date.ToString("d"),
                TimeDisplay = s.Date.ToString("t"),
                FormatsDisplay = string.Join(", ", (s.Formats ?? new List<string>()).Select(f => f.ToUpperInvariant())),
                SizeDisplay = $"{WpdConverter.Core.Conversion.WpdFileInfo.FormatSize(s.TotalInputBytes)} → {WpdConverter.Core.Conversion.WpdFileInfo.FormatSize(s.TotalOutputBytes)}",
                SuccessCount = s.SuccessCount,
                FailedCount = s.FailedCount,
                SkippedCount = s.SkippedCount,
                LogFilePath = s.LogFilePath,
            }).ToList();
            SessionList.ItemsSource = rows;
            EmptyText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        };
    }

    private void OpenLog_Click(object sender, RoutedEventArgs e)
    {
        // Shell execute opens the log with its associated application, and a non-string Tag or a
        // missing file does nothing.
        if (sender is FrameworkElement { Tag: string path } && System.IO.File.Exists(path))
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
    }
}
