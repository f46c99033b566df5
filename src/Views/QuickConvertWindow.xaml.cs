/*
 * Dialog that takes one or more input paths, summarizes them, lets the user pick output formats
 * and an output folder, and converts the inputs once for each chosen format. The constructors
 * normalize and deduplicate the paths, then fill in the summary, restore saved format choices,
 * choose the output folder and show the license state, in that order. Convert_Click saves the
 * choices, checks the license, initializes the conversion service and turns folders into file
 * lists through a scanner. It then calls ConvertParallelAsync once per format, with a shared step
 * count driving one overall progress bar. Results from every pass are merged into one
 * ConversionResult, which feeds the history record, the lifetime tallies and the completion panel.
 */
using LegacyConverter.App.Localization;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using WpdConverter.Core.Conversion;
using WpdConverter.Core.Licensing;
using WpdConverter.Core.Services;
using Settings = LegacyConverter.App.Properties.Settings;

namespace LegacyConverter.App.Views;

public partial class QuickConvertWindow : Window
{
    /// <summary>
    /// Full paths, unique without regard to case. Index 0 is the first path given, and it decides
    /// the default output folder and the default root path.
    /// </summary>
    private readonly List<string> _inputPaths = new();
    /// <summary>
    /// Set only for ordinary folders, not package or TeX project folders. It is never reset, so one
    /// folder keeps the window in folder or multi-item display.
    /// </summary>
    private bool _hasDirectory;
    /// <summary>
    /// One service instance is shared by every format pass. Its settings properties are reassigned
    /// before each pass.
    /// </summary>
    private readonly ConversionService _conversionService = new(App.Product);
    /// <summary>
    /// Created at the start of each conversion run. While it is null, Cancel does nothing.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Null only until InitializeOutputDir runs. A null value makes conversion write beside the
    /// source files.
    /// </summary>
    private string? _outputDir;
    /// <summary>
    /// Lets code change checkboxes without Format_Changed undoing an uncheck.
    /// </summary>
    private bool _suppressFormatCheck;

    public QuickConvertWindow(string inputPath)
    {
        InitializeComponent();
        App.HookTitleBarTheme(this);

        // Queue a background library index pass for each converted output.
        _conversionService.OnConvertedOutputReady = (path, preferredRoot) =>
            App.TryEnqueueLibraryIndex(path, preferredRoot);

        // Paths are added before the UI is filled in, because each later step reads _inputPaths.
        AddPathInternal(inputPath);

        PopulateFileInfo();
        LoadSavedFormats();
        InitializeOutputDir();
        UpdateLicenseStatus();
    }

    /// <summary>
    /// Chains to the single-path constructor with the first path, so an empty sequence throws
    /// there. The remaining paths are added afterwards and the summary is rebuilt, but the output
    /// folder is still based only on the first path.
    /// </summary>
    public QuickConvertWindow(IEnumerable<string> inputPaths) : this(inputPaths.First())
    {
        foreach (var path in inputPaths.Skip(1))
            AddPathInternal(path);

        PopulateFileInfo();
    }

    private void AddPathInternal(string path)
    {
        // Normalizing first makes relative and absolute spellings of the same path compare equal
        // in the duplicate check.
        var fullPath = Path.GetFullPath(path);
        if (!_inputPaths.Contains(fullPath, StringComparer.OrdinalIgnoreCase))
        {
            _inputPaths.Add(fullPath);

            // Package folders and TeX project folders are treated like single files, so they do
            // not switch the window into folder mode.
            if (Directory.Exists(fullPath) &&
                !IWorkFormats.IsPackageDirectory(fullPath) &&
                !LatexDocumentConverter.IsTexProjectDirectory(fullPath))
                _hasDirectory = true;
        }
    }

    /// <summary>Add a path to an existing window (for right-click multi-select).</summary>
    public void AddInputPath(string path)
    {
        // Used when more paths arrive after the window exists. A duplicate path leaves the list
        // unchanged, but the summary and output folder are still refreshed.
        AddPathInternal(path);
        PopulateFileInfo();
        InitializeOutputDir();
    }

    private void UpdateLicenseStatus()
    {
        var status = App.LicenseManager.GetStatus();

        switch (status.State)
        {
            case LicenseState.Licensed:
                LicenseStatusText.Text = "✓ Licensed";
                LicenseStatusText.Foreground = (System.Windows.Media.Brush)FindResource("SuccessBrush");
                break;

            case LicenseState.Trial:
                LicenseStatusText.Text = string.Format(Strings.Quick_TrialFormat, status.TrialFilesRemaining, App.LicenseManager.TrialFileLimit);
                // Five or fewer remaining trial files switch the text to the warning colour.
                LicenseStatusText.Foreground = status.TrialFilesRemaining <= 5
                    ? (System.Windows.Media.Brush)FindResource("WarningBrush")
                    : (System.Windows.Media.Brush)FindResource("TextSecondaryBrush");
                break;

            case LicenseState.TrialExpired:
                LicenseStatusText.Text = Strings.Quick_TrialExpiredStatus;
                LicenseStatusText.Foreground = (System.Windows.Media.Brush)FindResource("ErrorBrush");
                // Disabling the button here and checking again in Convert_Click keeps an expired
                // trial from starting any conversion.
                ConvertButton.IsEnabled = false;
                break;

            default:
                // Any license state not handled above throws from the constructor.
                throw new ArgumentOutOfRangeException(nameof(status.State), status.State, null);
        }
    }

    private void PopulateFileInfo()
    {
        // The list always holds at least one path after construction, so the last branch covers
        // two or more items.
        if (_inputPaths.Count == 1 && !_hasDirectory)
        {
            // Single file
            var path = _inputPaths[0];
            FileNameText.Text = Path.GetFileName(path);
            // A single package folder also reaches this branch, because _hasDirectory stays false
            // for it. GetContentLength gives its size.
            FileInfoText.Text = FormatSize(IWorkFormats.GetContentLength(path));
        }
        else if (_inputPaths.Count == 1 && _hasDirectory)
        {
            // Single directory
            var dir = new DirectoryInfo(_inputPaths[0]);
            FileNameText.Text = dir.Name;
            try
            {
                // Counts matches for each configured extension across all subfolders, so the
                // number can be large on deep trees.
                var count = 0;
                foreach (var ext in App.Product.InputExtensions)
                    count += dir.GetFiles("*" + ext, SearchOption.AllDirectories).Length;

                FileInfoText.Text = count > 0
                    ? $"Folder — {count} {App.Product.SourceFormatLabel} file{(count == 1 ? "" : "s")} found"
                    : $"Folder — will scan for {App.Product.SourceFormatLabel} files by content";
            }
            catch
            {
                // An exception during enumeration, such as a folder that cannot be read, falls
                // back to a generic folder label instead of failing the window.
                FileInfoText.Text = Strings.Quick_Folder;
            }
        }
        else
        {
            // Multiple items
            var fileCount = _inputPaths.Count(p => File.Exists(p));
            // Package folders count as folders here, even though conversion later treats them as
            // single files.
            var folderCount = _inputPaths.Count(p => Directory.Exists(p));
            FileNameText.Text = $"{_inputPaths.Count} items selected";

            var parts = new List<string>();
            if (fileCount > 0) parts.Add($"{fileCount} file{(fileCount == 1 ? "" : "s")}");
            if (folderCount > 0) parts.Add($"{folderCount} folder{(folderCount == 1 ? "" : "s")}");

            // Only plain files add to the size total. When it is zero, the size part is left out
            // of the text.
            var fileSize = _inputPaths.Where(File.Exists).Sum(p => new FileInfo(p).Length);
            if (fileSize > 0) parts.Add(FormatSize(fileSize));

            FileInfoText.Text = string.Join(" · ", parts);
        }
    }

    /// <summary>
    /// Runs from the constructor and from AddInputPath, so adding paths can move the folder if
    /// nothing was saved.
    /// </summary>
    private void InitializeOutputDir()
    {
        // Prefer last-used output folder if it still exists
        var lastDir = Settings.Default.LastQuickOutputDir;
        // A saved folder that still exists always wins over any folder derived from the inputs.
        if (!string.IsNullOrEmpty(lastDir) && Directory.Exists(lastDir))
        {
            _outputDir = lastDir;
        }
        else if (_outputDir == null || !Directory.Exists(_outputDir))
        {
            // Default to first item's location or directory itself
            var first = _inputPaths[0];
            // GetDirectoryName returns null for a drive root, in which case the path itself is
            // used.
            _outputDir = Directory.Exists(first)
                ? first
                : Path.GetDirectoryName(first) ?? first;
        }

        OutputDirText.Text = _outputDir;
    }

    private void BrowseOutput_Click(object sender, RoutedEventArgs e)
    {
        // The current folder opens as the picker's starting point.
        var picker = new FolderBrowserWindow(_outputDir) { Owner = this };
        picker.ConfigureForOutputFolder();
        if (picker.ShowDialog() == true && !string.IsNullOrEmpty(picker.SelectedPath))
        {
            _outputDir = picker.SelectedPath;
            OutputDirText.Text = _outputDir;
            // Saved at once, so the choice survives even if no conversion is run.
            Settings.Default.LastQuickOutputDir = _outputDir;
            Settings.Default.Save();
        }
    }

    /// <summary>
    /// Restore last-used output formats from saved settings.
    /// Falls back to XLSX if nothing is saved or if the settings are empty.
    /// </summary>
    private void LoadSavedFormats()
    {
        var saved = Settings.Default.LastOutputFormats;
        if (string.IsNullOrEmpty(saved))
            return; // XLSX is already checked by default in XAML

        // Without the flag, Format_Changed would force back on the last checked box as it is
        // cleared below.
        _suppressFormatCheck = true;

        // Clear all checkboxes first, then apply saved selections
        FormatXlsx.IsChecked = false;
        FormatPdf.IsChecked = false;
        FormatHtml.IsChecked = false;
        FormatMarkdown.IsChecked = false;
        FormatCsv.IsChecked = false;
        FormatXls.IsChecked = false;
        FormatSqlite.IsChecked = false;

        // Example: "Xlsx, Pdf" becomes "Xlsx" and "Pdf", then lowercase matching checks XLSX and
        // PDF. Unknown names are skipped.
        var names = saved.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var name in names)
        {
            switch (name.ToLower())
            {
                case "xlsx": FormatXlsx.IsChecked = true; break;
                case "pdf": FormatPdf.IsChecked = true; break;
                case "html": FormatHtml.IsChecked = true; break;
                case "markdown": FormatMarkdown.IsChecked = true; break;
                case "csv": FormatCsv.IsChecked = true; break;
                case "xls": FormatXls.IsChecked = true; break;
                case "sqlite": FormatSqlite.IsChecked = true; break;
            }
        }

        // The flag is cleared before the fallback check, so a saved string with no known names
        // ends with XLSX checked.
        _suppressFormatCheck = false;

        // Ensure at least one format is selected
        if (GetSelectedFormats().Count == 0)
            FormatXlsx.IsChecked = true;
    }

    /// <summary>
    /// Order follows this fixed list, not the order the boxes were clicked. That order sets the
    /// pass order and the saved string.
    /// </summary>
    private List<OutputFormat> GetSelectedFormats()
    {
        var formats = new List<OutputFormat>();
        // The null checks cover checkbox events that fire during InitializeComponent, before every
        // named control has been assigned.
        if (FormatXlsx?.IsChecked == true) formats.Add(OutputFormat.Xlsx);
        if (FormatPdf?.IsChecked == true) formats.Add(OutputFormat.Pdf);
        if (FormatHtml?.IsChecked == true) formats.Add(OutputFormat.Html);
        if (FormatMarkdown?.IsChecked == true) formats.Add(OutputFormat.Markdown);
        if (FormatCsv?.IsChecked == true) formats.Add(OutputFormat.Csv);
        if (FormatXls?.IsChecked == true) formats.Add(OutputFormat.Xls);
        if (FormatSqlite?.IsChecked == true) formats.Add(OutputFormat.Sqlite);
        return formats;
    }

    private void Format_Changed(object sender, RoutedEventArgs e)
    {
        if (_suppressFormatCheck) return;

        // Prevent unchecking the last checkbox — force it back on
        if (sender is System.Windows.Controls.Primitives.ToggleButton tb
            && tb.IsChecked == false
            && GetSelectedFormats().Count == 0)
        {
            // The re-check raises Checked again, and the flag keeps that nested call from running
            // this logic.
            _suppressFormatCheck = true;
            tb.IsChecked = true;
            _suppressFormatCheck = false;
        }
    }

    /// <summary>
    /// Order matters: settings are saved before the license check, and the UI is only locked after
    /// it, so an expired trial leaves the window untouched.
    /// </summary>
    private async void Convert_Click(object sender, RoutedEventArgs e)
    {
        var formats = GetSelectedFormats();
        if (formats.Count == 0) return;

        // Save format selection and output dir for next time
        var formatNames = formats.Select(f => f.ToString()).ToList();
        // Names come from the enum's ToString (for example "Xlsx", "Markdown", "Sqlite").
        // LoadSavedFormats lowercases them before matching, so they round-trip.
        Settings.Default.LastOutputFormats = string.Join(",", formatNames);
        if (!string.IsNullOrEmpty(_outputDir))
            Settings.Default.LastQuickOutputDir = _outputDir;
        Settings.Default.Save();

        // This status is also used below to cap the file list and record trial use. It reflects
        // the state before this run.
        var status = App.LicenseManager.GetStatus();
        if (status.State == LicenseState.TrialExpired)
        {
            StyledMessageBox.Show(
                Strings.Msg_TrialExpiredPurchase,
                Strings.Msg_TrialExpiredTitle,
                MessageBoxButton.OK,
                MessageBoxImage.Warning,
                this);
            return;
        }

        // Show progress
        ProgressPanel.Visibility = Visibility.Visible;
        ProgressText.Text = Strings.Quick_Initializing;
        ConvertButton.IsEnabled = false;
        CancelButton.Visibility = Visibility.Visible;

        // Initialize LibreOffice
        var initialized = await _conversionService.InitializeAsync();
        // Every control changed above must be put back here, or the window would stay locked.
        if (!initialized)
        {
            ProgressPanel.Visibility = Visibility.Collapsed;
            ConvertButton.IsEnabled = true;
            CancelButton.Visibility = Visibility.Collapsed;

            StyledMessageBox.Show(
                ConversionService.BuildLibreOfficeMissingDialogMessage(App.Product),
                Strings.Msg_EngineMissingTitle,
                MessageBoxButton.OK,
                MessageBoxImage.Warning,
                this);
            return;
        }

        // Scan files
        ProgressText.Text = Strings.Quick_ScanningFiles;
        var scanner = new DirectoryScanner(App.Product);
        var files = new List<WpdFileInfo>();
        // Root for relative output paths. It starts as the first input's parent and is replaced by
        // each folder that scans successfully, so the last such folder wins.
        var rootPath = Path.GetDirectoryName(_inputPaths[0]) ?? _inputPaths[0];

        foreach (var inputPath in _inputPaths)
        {
            // Single files, package folders and TeX projects become one entry each without
            // scanning.
            if (IWorkFormats.IsPackageDirectory(inputPath) ||
                LatexDocumentConverter.IsTexProjectDirectory(inputPath) ||
                File.Exists(inputPath))
            {
                // Direct file or package directory — build WpdFileInfo directly
                files.Add(new WpdFileInfo
                {
                    FileName = Path.GetFileName(inputPath),
                    FullPath = Path.GetFullPath(inputPath),
                    RelativePath = Path.GetFileName(inputPath),
                    Directory = Path.GetDirectoryName(inputPath) ?? "",
                    FileSize = IWorkFormats.IsPackageDirectory(inputPath)
                        ? IWorkFormats.GetContentLength(inputPath)
                        : File.Exists(inputPath) ? new FileInfo(inputPath).Length : 0,
                    IsSelected = true
                });
            }
            else if (Directory.Exists(inputPath))
            {
                // Scan directory recursively
                var scanResult = await scanner.ScanAsync(inputPath, recursive: true);
                if (scanResult.Success && scanResult.RootFolder != null)
                {
                    files.AddRange(scanner.GetSelectedFiles(scanResult.RootFolder));
                    // A folder that fails to scan adds nothing and leaves the root unchanged.
                    rootPath = inputPath;
                }
            }
        }

        if (files.Count == 0)
        {
            ShowError("No " + App.Product.SourceFormatLabel + " files found.");
            return;
        }

        // Trial limit check
        if (status.State == LicenseState.Trial && files.Count > status.TrialFilesRemaining)
        {
            // Example: 10 files found with 4 trial conversions left keeps the first 4.
            files = files.Take(status.TrialFilesRemaining).ToList();
        }

        _cts = new CancellationTokenSource();
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();

        // Each file counts once per format. Example: 3 files and 2 formats give 6 steps.
        var totalSteps = files.Count * formats.Count;
        var aggregated = new ConversionResult();

        ProgressText.Text = string.Format(Strings.Quick_ConvertingFilesFormat, files.Count, formats.Count);

        try
        {
            // Convert each selected format in its own pass
            for (var fi = 0; fi < formats.Count; fi++)
            {
                var format = formats[fi];
                // Steps already done by earlier passes. Example: in the second pass of 3 files,
                // the offset is 3, so 2 completed gives 5 of 6, or 83%.
                var passOffset = fi * files.Count;

                // Progress<T> is created on the UI thread, so this callback can set controls
                // directly.
                var progress = new Progress<ParallelConversionProgress>(p =>
                {
                    var globalCompleted = passOffset + p.CompletedCount;
                    // The cast truncates, so the bar reaches 100 only when every step is done.
                    var overall = totalSteps > 0 ? (int)(globalCompleted * 100.0 / totalSteps) : 0;
                    ConvertProgress.Value = overall;
                    var detail = string.IsNullOrEmpty(p.ActivityMessage) ? p.StatusMessage : p.ActivityMessage;
                    ProgressText.Text = $"{detail} · {globalCompleted}/{totalSteps} ({overall}%)";
                });

                // Use output folder if specified, otherwise output alongside source files
                // Paths are compared in full form and ignoring case. When the output folder is the
                // root, files are written alongside their sources and no output directory is
                // passed on.
                var sameAsSource = _outputDir is null
                    || string.Equals(Path.GetFullPath(_outputDir), Path.GetFullPath(rootPath), StringComparison.OrdinalIgnoreCase);
                var outputMode = sameAsSource
                    ? OutputMode.InPlaceAlongside
                    : OutputMode.MirrorStructure;
                // A null directory goes with in-place mode, because the service is given no
                // separate target.
                var outDir = sameAsSource ? null : _outputDir;

                // The service's output-ready callback reads this root when it queues index passes.
                _conversionService.LibraryIndexPreferredRoot = App.ResolveLibraryIndexRoot(
                    outDir,
                    rootPath);

                // Use user's saved extraction settings
                _conversionService.ExtractTextFromImages = Settings.Default.ExtractTextFromImages;
                _conversionService.ConvertToSrgb = Settings.Default.ConvertToSrgb;
                _conversionService.ExtractTextFromSpeech = Settings.Default.ExtractTextFromSpeech;
                _conversionService.ExtractEmbeddedSubtitles = Settings.Default.ExtractEmbeddedSubtitles;

                // Overwrite replaces earlier outputs. This matters when a folder is converted
                // again into the same target.
                var result = await _conversionService.ConvertParallelAsync(
                    files,
                    format,
                    outputMode,
                    outputDirectory: outDir,
                    rootPath: rootPath,
                    createSubfolders: true,
                    conflictResolution: ConflictResolution.Overwrite,
                    progress: progress,
                    cancellationToken: _cts.Token);

                // Merge results
                foreach (var f in result.SuccessfulFiles) aggregated.SuccessfulFiles.Add(f);
                // Counts are summed across passes, so one file converted to two formats counts as
                // two successes.
                foreach (var f in result.FailedFiles) aggregated.FailedFiles.Add(f);
                foreach (var f in result.SkippedFiles) aggregated.SkippedFiles.Add(f);

                // Record trial conversions once (not per format)
                if (fi == 0 && status.State == LicenseState.Trial && result.SuccessCount > 0)
                    App.LicenseManager.RecordConversions(result.SuccessCount);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancelling skips history, tallies and the completion panel. ShowError restores the
            // idle UI.
            ShowError(Strings.Quick_Cancelled);
            return;
        }

        stopwatch.Stop();

        // Refreshes the license text after trial use was recorded. If the trial has now expired,
        // this also disables Convert.
        UpdateLicenseStatus();

        // Save to conversion history
        var logPath = ConversionService.GetLogFilePath(App.Product);
        // The log is snapshotted so the history entry keeps its own copy of this session's log.
        var historyLogPath = ConversionHistory.SnapshotLogFile(logPath, App.Product);
        ConversionHistory.SaveSessionAsync(new ConversionSession
        {
            Date = DateTime.Now,
            Formats = formatNames,
            TotalFiles = aggregated.TotalCount,
            SuccessCount = aggregated.SuccessCount,
            FailedCount = aggregated.FailureCount,
            SkippedCount = aggregated.SkippedCount,
            ElapsedSeconds = stopwatch.Elapsed.TotalSeconds,
            TotalInputBytes = aggregated.TotalInputSize,
            TotalOutputBytes = aggregated.TotalOutputSize,
            LogFilePath = historyLogPath
        }, App.Product);

        // Keep running lifetime tallies of successful conversions.
        try
        {
            // A failure while updating the tallies is ignored so that the completion panel still
            // appears.
            if (aggregated.SuccessCount > 0)
                ConversionLifetimeStats.AddSuccessfulFormatJobs(App.Product, aggregated.SuccessCount);
        }
        catch { /* non-fatal */ }

        // Show completion
        ConvertProgress.Value = 100;
        ProgressPanel.Visibility = Visibility.Collapsed;
        CancelButton.Visibility = Visibility.Collapsed;
        ConvertButton.Visibility = Visibility.Collapsed;

        CompletionPanel.Visibility = Visibility.Visible;
        OpenFolderButton.Visibility = Visibility.Visible;
        CloseButton.Visibility = Visibility.Visible;

        // Skipped files do not count as failures, so a run with only skips still shows success.
        if (aggregated.FailureCount == 0)
        {
            CompletionText.Text = Strings.Quick_Complete;
            CompletionText.Foreground = (System.Windows.Media.Brush)FindResource("SuccessBrush");
        }
        else
        {
            CompletionText.Text = Strings.Quick_FinishedErrors;
            CompletionText.Foreground = (System.Windows.Media.Brush)FindResource("WarningBrush");
        }

        // Shows the enum names in upper case, for example "XLSX, MARKDOWN".
        var formatList = string.Join(", ", formatNames.Select(f => f.ToUpper()));
        CompletionDetails.Text = $"{aggregated.SuccessCount} converted · {aggregated.FailureCount} failed · {formatList} · {stopwatch.Elapsed.TotalSeconds:F1}s";

        // Uses _outputDir directly, unlike the passes, which pass null when the output folder
        // matches the root.
        var completionRoot = App.ResolveLibraryIndexRoot(_outputDir, rootPath);
        CompletionDialog.RememberResultAndRefreshRecents(
            this,
            aggregated,
            stopwatch.Elapsed,
            completionRoot);
    }

    private void ShowError(string message)
    {
        // Resets the same controls that Convert_Click changed while the run was in progress.
        ProgressPanel.Visibility = Visibility.Collapsed;
        ConvertButton.IsEnabled = true;
        CancelButton.Visibility = Visibility.Collapsed;

        StyledMessageBox.Show(message, Strings.Error, MessageBoxButton.OK, MessageBoxImage.Error, this);
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Cancellation reaches the conversion through its token and ends in the
        // OperationCanceledException handler in Convert_Click.
        _cts?.Cancel();
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when no folder is set or the folder no longer exists.
        if (!string.IsNullOrEmpty(_outputDir) && Directory.Exists(_outputDir))
        {
            // Shell execution opens the folder in the system's default handler.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = _outputDir,
                UseShellExecute = true
            });
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private static string FormatSize(long bytes)
    {
        // Uses binary units and one decimal place. Example: 1_536 gives "1.5 KB" and 2_097_152
        // gives "2.0 MB".
        if (bytes >= 1_048_576) return $"{bytes / 1_048_576.0:F1} MB";
        if (bytes >= 1_024) return $"{bytes / 1_024.0:F1} KB";
        return $"{bytes} B";
    }
}
