/*
 * Code-behind for a window that watches a folder and converts newly detected files into the output
 * formats chosen with checkboxes. The constructor routes the watch service's status and detection
 * events to the UI thread and loads saved paths and formats. When the window loads, InitAsync
 * starts the conversion engine and resumes watching if watching was saved as enabled.
 * ConvertDetectedFiles runs each detected file through every selected format, counts trial usage,
 * logs each step and records a history session. Settings are written back on start, stop and
 * format changes, and the watch service is disposed when the window closes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls.Primitives;
using LegacyConverter.App;
using LegacyConverter.App.Localization;
using WpdConverter.Core.Conversion;
using WpdConverter.Core.Licensing;
using WpdConverter.Core.Services;

namespace LegacyConverter.App.Views;

/// <summary>
/// Standalone window for folder watch functionality.
/// </summary>
public partial class WatchFolderWindow : Window
{
    /// <summary>
    /// Both services belong to this window alone. The watch service is disposed in the Closing
    /// handler.
    /// </summary>
    private readonly WatchFolderService _watchService = new(App.Product);
    private readonly ConversionService _conversionService = new(App.Product);

    /// <summary>
    /// Set only by InitAsync from the engine's start-up result. It gates conversions and also gates
    /// saving format changes, so while the engine is missing, format changes are never persisted.
    /// </summary>
    private bool _isInitialized;
    /// <summary>
    /// Stops WatchFormat_CheckChanged from reacting to the re-check it makes itself.
    /// </summary>
    private bool _suppressFormatCheck;

    public WatchFolderWindow()
    {
        InitializeComponent();
        App.HookTitleBarTheme(this);

        // Every converted output path is passed on to the app's library indexing, together with
        // the root that was set on the service before each conversion.
        _conversionService.OnConvertedOutputReady = (path, preferredRoot) => App.TryEnqueueLibraryIndex(path, preferredRoot);
        // Engine start and the resume of watching wait until the window has loaded, so the saved
        // settings in the text boxes are already in place.
        Loaded += async (_, _) => await InitAsync();
        // The watcher is disposed without saving settings, so the stored WatchFolderEnabled value
        // stays as it was last saved. The next window can then resume watching from it.
        Closing += (_, _) => _watchService.Dispose();

        // Status messages can arrive off the UI thread. They are written directly when already on
        // the dispatcher thread and marshalled with a blocking Invoke otherwise.
        _watchService.StatusChanged += (_, msg) =>
        {
            if (Dispatcher.CheckAccess())
                StatusText.Text = msg;
            else
                Dispatcher.Invoke(() => StatusText.Text = msg);
        };

        // Because ConvertDetectedFiles is async void, the awaited dispatcher operation finishes
        // when that method first yields, not when all of its conversions end.
        _watchService.FilesDetected += async (_, files) =>
        {
            await Dispatcher.InvokeAsync(() => ConvertDetectedFiles(files));
        };

        LoadSettings();
    }

    private async Task InitAsync()
    {
        _isInitialized = await _conversionService.InitializeAsync();
        if (!_isInitialized)
        {
            AppendLog(Strings.Watch_LogEngineMissing);
        }
        else
        {
            AppendLog("Ready.");
        }
        
        // Resume watching if it was enabled
        if (Settings.Default.WatchFolderEnabled && !string.IsNullOrEmpty(WatchPathBox.Text))
        {
            StartWatching();
        }
    }

    /// <summary>
    /// Runs from the constructor, before InitAsync has set _isInitialized. The checkbox changes
    /// made here therefore do not trigger SaveSettings.
    /// </summary>
    private void LoadSettings()
    {
        WatchPathBox.Text = Settings.Default.WatchFolderPath;
        OutputPathBox.Text = Settings.Default.WatchFolderOutputDir;

        // Load format selection
        var savedFormats = (Settings.Default.LastOutputFormats ?? "Xlsx")
            .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        // Matching is exact and case-sensitive against the names SaveSettings writes from
        // OutputFormat.ToString. For example, a stored value of "Pdf, Csv" is split and trimmed to
        // Pdf and Csv, which checks only those two boxes.
        WatchXlsx.IsChecked = savedFormats.Contains("Xlsx");
        WatchPdf.IsChecked = savedFormats.Contains("Pdf");
        WatchHtml.IsChecked = savedFormats.Contains("Html");
        WatchMd.IsChecked = savedFormats.Contains("Markdown");
        WatchCsv.IsChecked = savedFormats.Contains("Csv");
        WatchXls.IsChecked = savedFormats.Contains("Xls");
        WatchSqlite.IsChecked = savedFormats.Contains("Sqlite");
        // If nothing matched, for example with a stored value of "pdf", Xlsx is checked so the
        // window never starts with no formats selected.
        EnsureAtLeastOneFormatSelected();
        UpdateWatchFormatLabel();
    }

    /// <summary>
    /// Save current settings to persistence.
    /// </summary>
    private void SaveSettings()
    {
        Settings.Default.WatchFolderPath = WatchPathBox.Text;
        Settings.Default.WatchFolderOutputDir = OutputPathBox.Text;
        // Persists the live watcher state, which decides whether InitAsync resumes watching the
        // next time the window opens.
        Settings.Default.WatchFolderEnabled = _watchService.IsWatching;
        Settings.Default.LastOutputFormats = string.Join(",",
            GetSelectedFormats().Select(f => f.ToString()));
        Settings.Default.Save();
    }

    /// <summary>
    /// Returns the checked formats in a fixed order. The null-conditional checks let it run before
    /// every named checkbox has been assigned.
    /// </summary>
    private List<OutputFormat> GetCheckedFormats()
    {
        var formats = new List<OutputFormat>();
        if (WatchXlsx?.IsChecked == true) formats.Add(OutputFormat.Xlsx);
        if (WatchPdf?.IsChecked == true) formats.Add(OutputFormat.Pdf);
        if (WatchHtml?.IsChecked == true) formats.Add(OutputFormat.Html);
        if (WatchMd?.IsChecked == true) formats.Add(OutputFormat.Markdown);
        if (WatchCsv?.IsChecked == true) formats.Add(OutputFormat.Csv);
        if (WatchXls?.IsChecked == true) formats.Add(OutputFormat.Xls);
        if (WatchSqlite?.IsChecked == true) formats.Add(OutputFormat.Sqlite);
        return formats;
    }

    /// <summary>
    /// Guarantees at least one format for saving and converting by falling back to Xlsx when no box
    /// is checked. The checkboxes themselves are left unchanged.
    /// </summary>
    private List<OutputFormat> GetSelectedFormats()
    {
        var formats = GetCheckedFormats();
        if (formats.Count == 0)
            formats.Add(OutputFormat.Xlsx);
        return formats;
    }

    private void EnsureAtLeastOneFormatSelected()
    {
        if (GetCheckedFormats().Count == 0)
            WatchXlsx.IsChecked = true;
    }

    private void UpdateWatchFormatLabel()
    {
        if (WatchFormatLabel == null) return;

        var count = GetCheckedFormats().Count;
        // With seven format checkboxes, a count of 7 means every one is checked.
        WatchFormatLabel.Text = count switch
        {
            1 => "Output format(s) (1 selected)",
            7 => "Output format(s) (all 7 selected)",
            _ => $"Output format(s) ({count} selected)"
        };
    }

    /// <summary>
    /// Shared handler for all format checkboxes.
    /// </summary>
    private void WatchFormat_CheckChanged(object sender, RoutedEventArgs e)
    {
        if (_suppressFormatCheck) return;

        // Unchecking the last checked box is undone. The flag stops the re-check from running this
        // handler again, and the early return skips both the label update and the save.
        if (sender is ToggleButton toggle && toggle.IsChecked == false && GetCheckedFormats().Count == 0)
        {
            _suppressFormatCheck = true;
            toggle.IsChecked = true;
            _suppressFormatCheck = false;
            return;
        }

        UpdateWatchFormatLabel();
        // Saves only after the engine has started, so the checkbox events raised while settings
        // load or while the engine is missing write nothing.
        if (_isInitialized) SaveSettings();
    }

    private void StartWatching()
    {
        var watchPath = WatchPathBox.Text.Trim();
        // The trimmed text must name an existing directory; otherwise a warning is shown and
        // nothing starts.
        if (string.IsNullOrEmpty(watchPath) || !Directory.Exists(watchPath))
        {
            StyledMessageBox.Show(Strings.Watch_InvalidPath, Strings.Watch_InvalidPathTitle,
                MessageBoxButton.OK, MessageBoxImage.Warning,
                this);
            return;
        }

        try
        {
            _watchService.Start(watchPath);
            StartStopButton.Content = Strings.Watch_StopWatching;
            AppendLog("Started watching: " + watchPath);
            // Saving here stores WatchFolderEnabled as true. If Start throws, only a log line is
            // written and the settings stay unchanged.
            SaveSettings();
        }
        catch (Exception ex)
        {
            AppendLog("Error: " + ex.Message);
        }
    }

    private void StopWatching()
    {
        _watchService.Stop();
        StartStopButton.Content = Strings.Watch_Start;
        AppendLog(Strings.Watch_LogStopped);
        // Saves after Stop, so WatchFolderEnabled is stored as false.
        SaveSettings();
    }

    /// <summary>
    /// Converts one detected batch file by file and format by format. Each file is converted alone
    /// against its own directory, so the results for one file and format never mix with another.
    /// </summary>
    private async void ConvertDetectedFiles(List<string> filePaths)
    {
        if (!_isInitialized)
            return;

        // The license state is read once per batch. An expired trial skips the entire batch, and a
        // trial licence decides below whether usage is recorded.
        var licenseStatus = App.LicenseManager.GetStatus();
        if (licenseStatus.State == LicenseState.TrialExpired)
        {
            AppendLog(Strings.Watch_LogTrialExpired);
            UpdateOwnerTrialBanner();
            return;
        }

        var formats = GetSelectedFormats();
        // A blank output box means results are written next to each source file. Any other value
        // mirrors the structure under the trimmed output directory.
        var outputDir = string.IsNullOrWhiteSpace(OutputPathBox.Text) ? null : OutputPathBox.Text.Trim();
        var mode = outputDir != null ? OutputMode.MirrorStructure : OutputMode.InPlaceAlongside;
        var stopwatch = Stopwatch.StartNew();
        var aggregated = new ConversionResult();
        var completedFormats = new List<string>();

        foreach (var filePath in filePaths)
        {
            var file = new WpdFileInfo
            {
                FullPath = filePath,
                FileName = Path.GetFileName(filePath),
                RelativePath = Path.GetFileName(filePath),
                Directory = Path.GetDirectoryName(filePath) ?? "",
                FileSize = IWorkFormats.GetContentLength(filePath),
                IsSelected = true
            };

            // The trial counter charges each file once, and only when its first selected format
            // succeeds. For example, with Pdf then Csv selected, a Pdf failure followed by a Csv
            // success records nothing, because the flag is cleared after every attempt.
            var isFirstFormat = true;

            foreach (var format in formats)
            {
            try
            {
                AppendLog($"Converting: {file.FileName} → {format}");

                // These service options are set again before every conversion, so changes made to
                // the settings in the meantime take effect on the next file and format.
                _conversionService.LibraryIndexPreferredRoot =
                    App.ResolveLibraryIndexRoot(outputDir, file.Directory);
                _conversionService.ExtractTextFromImages = Settings.Default.ExtractTextFromImages;
                _conversionService.ConvertToSrgb = Settings.Default.ConvertToSrgb;
                _conversionService.ExtractTextFromSpeech = Settings.Default.ExtractTextFromSpeech;
                _conversionService.ExtractEmbeddedSubtitles = Settings.Default.ExtractEmbeddedSubtitles;

                var result = await _conversionService.ConvertParallelAsync(new[] { file }, format, mode, outputDir,
                    file.Directory, singleCollectionFolder: true);

                foreach (var f in result.SuccessfulFiles) aggregated.SuccessfulFiles.Add(f);
                foreach (var f in result.FailedFiles) aggregated.FailedFiles.Add(f);
                // A format is listed once it has been attempted without an exception, whether or
                // not it succeeded.
                if (!completedFormats.Contains(format.ToString()))
                    completedFormats.Add(format.ToString());

                if (result.SuccessCount > 0)
                {
                    AppendLog($"  ✓ {file.FileName} → {format}");

                    if (isFirstFormat && licenseStatus.State == LicenseState.Trial)
                    {
                        App.LicenseManager.RecordConversions(1);
                        UpdateOwnerTrialBanner();
                    }
                }
                else
                {
                    // Uses the first failure's error text, or a localized unknown-error text when
                    // there is none.
                    var err = result.FailedFiles.FirstOrDefault()?.Error ?? Strings.Watch_UnknownError;
                    AppendLog("  ✗ " + file.FileName + ": " + err);
                }
            }
            catch (Exception ex)
            {
                AppendLog("  ✗ Error: " + ex.Message);
            }

            isFirstFormat = false;
            }
        }

        stopwatch.Stop();
        // A session is recorded only when at least one conversion succeeded or failed. Batches
        // that were skipped entirely or blocked save nothing.
        if (aggregated.SuccessCount > 0 || aggregated.FailureCount > 0)
        {
            try
            {
                var logCopy = ConversionHistory.SnapshotLogFile(ConversionService.GetLogFilePath(App.Product), App.Product);
                // The session save is started but not awaited. Any error thrown here, and any
                // error from the lifetime statistics update, is swallowed so the completion dialog
                // below still runs.
                _ = ConversionHistory.SaveSessionAsync(new ConversionSession
                {
                    Date = DateTime.Now,
                    Formats = completedFormats,
                    TotalFiles = aggregated.TotalCount,
                    SuccessCount = aggregated.SuccessCount,
                    FailedCount = aggregated.FailureCount,
                    SkippedCount = aggregated.SkippedCount,
                    ElapsedSeconds = stopwatch.Elapsed.TotalSeconds,
                    TotalInputBytes = aggregated.TotalInputSize,
                    TotalOutputBytes = aggregated.TotalOutputSize,
                    LogFilePath = logCopy
                }, App.Product);
                try
                {
                    if (aggregated.SuccessCount > 0)
                        ConversionLifetimeStats.AddSuccessfulFormatJobs(App.Product, aggregated.SuccessCount);
                }
                catch { }
            }
            catch { }

            // The library index root for the summary uses the first input path that has a
            // non-blank parent directory.
            var parentForSave = filePaths.Select(Path.GetDirectoryName).FirstOrDefault(d => !string.IsNullOrWhiteSpace(d));
            var libraryIndexRootForSave = App.ResolveLibraryIndexRoot(outputDir, parentForSave);

            CompletionDialog.RememberResultAndRefreshRecents(this, aggregated, stopwatch.Elapsed, libraryIndexRootForSave);
        }
    }

    /// <summary>
    /// Prefixes each message with a 24-hour local time, appends it to the log text and keeps the
    /// view scrolled to the newest line.
    /// </summary>
    private void AppendLog(string message)
    {
        var timestamp = DateTime.Now.ToString("HH:mm:ss");
        LogText.Text += $"[{timestamp}] {message}\n";
        LogScrollViewer?.ScrollToEnd();
    }

    /// <summary>
    /// Refreshes the trial banner only when the owner window is a MainWindow. Any exception from
    /// that refresh is ignored.
    /// </summary>
    private void UpdateOwnerTrialBanner()
    {
        if (Owner is not MainWindow mw)
            return;
        try
        {
            mw.UpdateTrialBanner();
        }
        catch
        {
        }
    }

    /// <summary>
    /// The button toggles between stopping and starting, depending on the watcher's live state.
    /// </summary>
    private void StartStop_Click(object sender, RoutedEventArgs e)
    {
        if (_watchService.IsWatching)
        {
            StopWatching();
            return;
        }

        StartWatching();
    }

    /// <summary>
    /// The folder picker opens at the current path text, and the text changes only when a non-empty
    /// folder is confirmed. Watching does not restart until Start is pressed again.
    /// </summary>
    private void BrowseWatch_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new FolderBrowserWindow(WatchPathBox.Text)
        {
            Owner = this
        };
        dialog.ConfigureForWatchFolder();

        if (dialog.ShowDialog() == true && !string.IsNullOrEmpty(dialog.SelectedPath))
            WatchPathBox.Text = dialog.SelectedPath;
    }

    private void BrowseOutput_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new FolderBrowserWindow(OutputPathBox.Text)
        {
            Owner = this
        };
        dialog.ConfigureForOutputFolder();

        if (dialog.ShowDialog() == true && !string.IsNullOrEmpty(dialog.SelectedPath))
            OutputPathBox.Text = dialog.SelectedPath;
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
