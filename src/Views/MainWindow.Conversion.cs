/*
 * Runs a batch conversion from the main window. Convert_Click first builds the file list, either
 * from a fresh scan or from saved resume state, and checks formats, the conversion engine, the
 * license and the destination. It then locks the form, pushes the user's options onto the shared
 * _conversionService and runs one parallel call that covers every remaining format. A Progress
 * callback on the UI thread updates the bars, charts and status text and moves the checkpoint's
 * format index forward. On success the code merges results, records trial usage, repacks archives,
 * saves the audit and history and clears the checkpoint; a cancel saves the checkpoint instead,
 * and finally restores the UI. _isConversionRunning tells SetIdleStatus to leave the live status
 * alone while a run is under way.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;
using WpdConverter.Core.Conversion;
using WpdConverter.Core.Licensing;
using WpdConverter.Core.Metadata;
using WpdConverter.Core.Services;
using PmdConverter.Purchasing;
using LegacyConverter.App.Localization;

namespace LegacyConverter.App.Views;

public partial class MainWindow : Window
{
    // ==================== CONVERSION ====================

    private async void Convert_Click(object sender, RoutedEventArgs e)
    {
        // A fresh run starts at format 0. A resume takes the saved index, and
        // formats.Skip(startFormatIndex) later drops the passes already finished for every file.
        int startFormatIndex = 0;

        // Resume needs the flag and a non-empty saved list; a null or empty list takes the fresh
        // path. The resume fields are cleared at once, so the next click starts from a scan unless
        // resume state is set again.
        bool isResume = _isResumeConversion && _resumeSelectedFiles?.Count > 0;
        List<WpdFileInfo> selectedFiles;
        if (isResume)
        {
            selectedFiles = _resumeSelectedFiles!;
            startFormatIndex = _resumeFormatIndex;
            _isResumeConversion = false;
            _resumeSelectedFiles = null;
        }
        else
        {
            // Without a scanned folder there is nothing to select, so the click does nothing and
            // shows no message.
            if (_rootFolder == null) return;

            selectedFiles = _scanner.GetSelectedFiles(_rootFolder).ToList();
            if (selectedFiles.Count == 0)
            {
                StyledMessageBox.Show(Strings.Msg_NoFilesSelected, Strings.Msg_NoFilesTitle, MessageBoxButton.OK, MessageBoxImage.Information, this);
                return;
            }

            // Only a fresh selection has its archives expanded. A resumed list is used as it was
            // saved.
            selectedFiles = await ExpandArchivesInSelectionAsync(selectedFiles);
        }

        // startFormatIndex indexes into this list, so a resume relies on the formats coming back
        // in the order they had when the checkpoint was created.
        var formats = GetSelectedFormats();

        // Check if user selected zero formats
        if (formats.Count == 0)
        {
            StyledMessageBox.Show(Strings.Msg_NoFormat, Strings.Msg_NoFormatTitle, MessageBoxButton.OK, MessageBoxImage.Warning, this);
            return;
        }

        // Filter out files with no valid output format for any selected output
        // e.g. .avi is recognized but has no compatible output format — skip it
        if (App.Product.UseFormatRegistry && !formats.Contains(OutputFormat.Skip))
        {
            // The count is taken before filtering so the status can report what was removed. For
            // example, 10 selected with 7 compatible shows "3 file(s) removed". Choosing Skip as a
            // format bypasses this filter.
            var initialCount = selectedFiles.Count;
            selectedFiles = selectedFiles.Where(f =>
                FormatRegistry.HasAnyCompatibleTarget(f.FullPath, formats)).ToList();

            if (selectedFiles.Count == 0)
            {
                StyledMessageBox.Show(
                    "None of the selected files can be converted to the chosen output format(s).\n\n" +
                    "Try different output formats or a different file selection.",
                    "No Compatible Files",
                    MessageBoxButton.OK, MessageBoxImage.Information, this);
                return;
            }

            if (selectedFiles.Count < initialCount)
            {
                StatusText.Text = $"{initialCount - selectedFiles.Count} file(s) removed — incompatible with selected output format(s).";
            }
        }

        // An engine failure stops the run before any UI is locked, so nothing has to be restored.
        if (!await _conversionService.InitializeAsync())
        {
            StatusText.Text = Strings.Msg_EngineMissing;
            StyledMessageBox.Show(ConversionService.BuildLibreOfficeMissingDialogMessage(App.Product), Strings.Msg_EngineMissingTitle, MessageBoxButton.OK, MessageBoxImage.Warning, this);
            return;
        }

        var licenseStatus = App.LicenseManager.GetStatus();
        if (licenseStatus.State == LicenseState.Expired)
        {
            StyledMessageBox.Show(
                Strings.Msg_TrialExpired,
                Strings.Msg_TrialExpiredTitle,
                MessageBoxButton.OK, MessageBoxImage.Warning, this);
            // The license window opens modally and the banner refreshes afterwards. The run does
            // not continue even if a license is entered; the user has to click Convert again.
            var licWin = new LicenseWindow { Owner = this };
            licWin.ShowDialog();
            UpdateTrialBanner();
            return;
        }

        List<WpdFileInfo>? trialSkippedFiles = null;
        // The trial cap applies only to fresh runs. For example, 12 files with 5 remaining:
        // answering Yes keeps the first 5, and the other 7 are reported later as skipped for the
        // trial limit.
        if (!isResume && licenseStatus.State == LicenseState.Trial && selectedFiles.Count > licenseStatus.TrialFilesRemaining)
        {
            var trialLimitResult = StyledMessageBox.Show(string.Format(Strings.Msg_TrialLimitFormat, selectedFiles.Count, licenseStatus.TrialFilesRemaining),
                Strings.Msg_TrialLimitTitle,
                MessageBoxButton.YesNo, MessageBoxImage.Warning, this);
            if (trialLimitResult != MessageBoxResult.Yes)
                return;

            trialSkippedFiles = selectedFiles.Skip((int)licenseStatus.TrialFilesRemaining).ToList();
            selectedFiles = selectedFiles.Take((int)licenseStatus.TrialFilesRemaining).ToList();
        }

        SaveCurrentSettings();

        var mode = GetSelectedOutputMode();
        // Only MirrorStructure uses an output folder. In other modes this is null, and the
        // metadata CSV paths below fall back to rootPath.
        string? outputDir = mode == OutputMode.MirrorStructure ? OutputPathTextBox.Text : null;
        // A resume prefers the checkpoint's stored source root, so paths resolve against the
        // original folder even if the window now shows another one.
        string? rootPath = isResume && _conversionCheckpoint != null && !string.IsNullOrEmpty(_conversionCheckpoint.Settings.RootFolderPath)
            ? _conversionCheckpoint.Settings.RootFolderPath
            : _rootFolder?.FullPath;
        if (string.IsNullOrEmpty(rootPath))
        {
            StyledMessageBox.Show("Source folder is unavailable. Scan the folder again before resuming.", "Resume Unavailable", MessageBoxButton.OK, MessageBoxImage.Warning, this);
            return;
        }
        // The tree is rescanned when no folder is loaded or the loaded folder differs from the
        // checkpoint root. The comparison ignores case, as Windows paths do.
        if (isResume && (_rootFolder == null || !string.Equals(_rootFolder.FullPath, rootPath, StringComparison.OrdinalIgnoreCase)))
        {
            ScanDirectory(rootPath);
        }

        if (mode == OutputMode.MirrorStructure && string.IsNullOrWhiteSpace(outputDir))
        {
            StyledMessageBox.Show(Strings.Msg_OutputRequired, Strings.Msg_OutputRequiredTitle, MessageBoxButton.OK, MessageBoxImage.Warning, this);
            return;
        }

        // Confirm destructive operation
        if (!isResume && mode == OutputMode.InPlaceReplace)
        {
            // The confirmation is asked only on fresh runs. A resume continues a run that was
            // already confirmed when it first started.
            var confirmResult = StyledMessageBox.Show(
                $"WARNING: You have selected to replace original files.\n\n" +
                $"This will permanently DELETE {selectedFiles.Count} original {App.Product.SourceFormatLabel} file(s) after conversion.\n\n" +
                $"This action cannot be undone. Are you sure you want to continue?",
                Strings.Msg_ConfirmDeleteTitle,
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning, this);

            if (confirmResult != MessageBoxResult.Yes)
                return;
        }

        // Setup UI for conversion
        _isConversionRunning = true;
        // Each change in this block is undone in the finally block. All the early returns above
        // happen before the UI is locked.
        SetPurchaseCtasEnabled(false);
        ProgressPanel.Visibility = Visibility.Visible;
        _latestChartSnapshot = null;
        ProgressCharts.Reset();
        ApplyProgressChartsExpanded(expanded: true, persist: false);
        FooterAuxiliaryPanel.Visibility = Visibility.Collapsed;
        StatusText.Text = ConversionLiveStatus.Starting(formats.Count);
        SetConversionFooter(running: true);
        FormatPanel.IsEnabled = false;
        DestinationPanel.IsEnabled = false;
        // The bar stays indeterminate until the conversion pass is prepared, then switches to the
        // determinate style.
        ConversionProgressBar.Style = (Style)FindResource("IndeterminateProgressBar");
        ConversionProgressBar.IsIndeterminate = true;
        ConversionProgressBar.Value = 0;
        ConversionProgressBar.Visibility = Visibility.Visible;
        ResetMultiFormatProgressChrome();
        ProgressCountText.Text = "";
        ProgressFileText.Text = "Preparing conversion…";
        // Seed lifetime total into the footer before the first progress tick fires.
        try
        {
            // If the stored total cannot be read, the footer starts from 0 instead of aborting the
            // run.
            _lifetimeTotalAtConversionStart = ConversionLifetimeStats.GetSuccessfulFormatJobs(App.Product);
        }
        catch
        {
            _lifetimeTotalAtConversionStart = 0;
        }
        RefreshLifetimeTotalDisplay();

        // Each run gets a new token source, and the finally block disposes and nulls it.
        // Cancelling it surfaces below as OperationCanceledException.
        _cancellationTokenSource = new CancellationTokenSource();
        var isTrial = licenseStatus.State == LicenseState.Trial;

        // Get destination options
        bool keepFolderStructure = KeepFolderStructureCheckBox.IsChecked == true;
        // These values are read once here. They feed both the checkpoint settings and the
        // conversion call, so both see the same options.
        ConflictResolution conflictResolution = GetSelectedConflictResolution();

        // Get naming options
        string? filenamePattern = FilenamePatternBox.Text?.Trim();
        bool preserveMetadata = PreserveMetadataCheckBox.IsChecked == true;
        bool extractMetadata = ExtractMetadataCheckBox.IsChecked == true;
        bool metadataOnly = MetadataOnlyCheckBox.IsChecked == true;

        var stopwatch = Stopwatch.StartNew();

        // Smart (Auto) targets for each file family
        _conversionService.SmartImageTarget = GetSmartImageTarget();
        _conversionService.SmartDocumentTarget = GetSmartDocumentTarget();
        _conversionService.SmartSpreadsheetTarget = GetSmartSpreadsheetTarget();
        _conversionService.SmartDatabaseTarget = GetSmartDatabaseTarget();
        _conversionService.SmartVideoTarget = GetSmartVideoTarget();
        _conversionService.SmartAudioTarget = GetSmartAudioTarget();

        // Media AI / color conversion options
        _conversionService.ExtractTextFromImages = ExtractTextFromImagesCheckBox.IsChecked == true;
        _conversionService.ConvertToSrgb = ConvertToSrgbCheckBox.IsChecked == true;
        _conversionService.ExtractTextFromSpeech = ExtractTextFromSpeechCheckBox.IsChecked == true;
        _conversionService.ExtractEmbeddedSubtitles = ExtractEmbeddedSubtitlesCheckBox.IsChecked == true;

        // ZIP wrapper is output-only; source archives always convert
        _conversionService.ArchiveOutputAsZip = GetArchiveOutputAsZip();
        _conversionService.LookInsideArchives = LookInsideArchivesEnabled;
        // The plan is applied after both archive flags are assigned and is given the output mode.
        _conversionService.ApplyArchiveOutputPlan(mode);

        // The index root is resolved from the output folder and the source root, which falls back
        // to the checkpoint's root when no folder is loaded.
        _conversionService.LibraryIndexPreferredRoot = App.ResolveLibraryIndexRoot(outputDir, _rootFolder?.FullPath ?? rootPath);

        // A fresh conversion writes a new checkpoint before any file is touched, so a crash
        // mid-run can be resumed. A metadata-only run converts nothing, so it leaves none to resume.
        if (!isResume && !metadataOnly)
        {
            var selectedFormatNames = formats.Select(GetFormatDisplayName).ToList();
            _conversionCheckpoint = ConversionCheckpointService.Create(
                selectedFiles,
                formats,
                selectedFormatNames,
                BuildCheckpointSettings(outputDir, keepFolderStructure, conflictResolution, filenamePattern, preserveMetadata, extractMetadata));
            ConversionCheckpointService.Save(_conversionCheckpoint, App.Product);
        }
        else if (_conversionCheckpoint == null)
        {
            // This branch runs when the first one is skipped and no checkpoint is held. It records
            // startFormatIndex so that a second interruption resumes at the same pass.
            var selectedFormatNames = formats.Select(GetFormatDisplayName).ToList();
            _conversionCheckpoint = ConversionCheckpointService.Create(
                selectedFiles,
                formats,
                selectedFormatNames,
                BuildCheckpointSettings(outputDir, keepFolderStructure, conflictResolution, filenamePattern, preserveMetadata, extractMetadata));
            _conversionCheckpoint.CurrentFormatIndex = startFormatIndex;
            ConversionCheckpointService.Save(_conversionCheckpoint, App.Product);
        }

        // Aggregated results across all format passes
        var aggregatedResult = new ConversionResult();
        var completedFormats = new List<string>();

        try
        {
            // Make sure the log directory exists
            var logPath = ConversionService.GetDebugLogFilePath(App.Product);
            var logDir = Path.GetDirectoryName(logPath);
            if (!string.IsNullOrEmpty(logDir) && !Directory.Exists(logDir))
            {
                Directory.CreateDirectory(logDir);
            }

            if (metadataOnly)
            {
                ProgressFileText.Text = Strings.Status_ExtractingMetadata;
                StatusText.Text = ConversionLiveStatus.ExtractingMetadata();
                // The timestamp runs to the second, so repeated exports do not overwrite each
                // other unless two start within the same second.
                var csvPath = Path.Combine(outputDir ?? rootPath, $"wpd_metadata_{DateTime.Now:yyyyMMdd_HHmmss}.csv");
                var metaProgress = new Progress<(int current, int total)>(p =>
                {
                    // Percent is current over total, scaled to 100 and truncated. For example, 3
                    // of 12 files gives 25.
                    ConversionProgressBar.Value = (int)((double)p.current / p.total * 100);
                    ProgressCountText.Text = $"{p.current} of {p.total} files";
                });
                await WpdMetadataExtractor.ExtractToCsvAsync(selectedFiles.Select(f => f.FullPath), csvPath, metaProgress, _cancellationTokenSource.Token);
                stopwatch.Stop();
                StyledMessageBox.Show(
                    $"Metadata extracted for {selectedFiles.Count} files.\n\nSaved to: {csvPath}",
                    Strings.Msg_MetadataExportedTitle,
                    MessageBoxButton.OK, MessageBoxImage.Information, this);
            }
            else
            {
            // Prepare progress reporting
            var formatsThisRun = formats.Skip(startFormatIndex).ToList();

            string formatLabel = formatsThisRun.Count == 1
                ? GetFormatDisplayName(formatsThisRun[0])
                : string.Join(", ", formatsThisRun.Select(GetFormatDisplayName));
            var passLabel = formats.Count > 1 ? $" ({formatsThisRun.Count} format{(formatsThisRun.Count == 1 ? "" : "s")})" : "";

            // Hide progress bar and set fresh for each format pass
            ConversionProgressBar.IsIndeterminate = false;
            ConversionProgressBar.Style = (Style)FindResource("ModernProgressBar");
            // With several formats, the single bar is hidden and a strip with one segment per
            // format shows progress instead.
            if (formatsThisRun.Count > 1)
            {
                ConversionProgressBar.Visibility = Visibility.Collapsed;
                EnsureFormatSegmentStrip(formatsThisRun.Count);
            }
            ProgressCountText.Text = $"0 of {selectedFiles.Count} files (0%){passLabel}";
            ProgressFileText.Text = string.Format(Strings.Status_ConvertingToFormat, formatLabel);

            // All formats in the current run — used for the live status tooltip.
            var liveFormatNames = formatsThisRun.Select(GetFormatDisplayName).ToList();
            StatusText.Text = ConversionLiveStatus.ForCurrentFormat(
                liveFormatNames,
                activeFileFormatsCompleted: 0,
                fileText: ProgressFileText.Text);

            // Yielding lets the "preparing" texts render before the long conversion call begins.
            await YieldUiAsync();

            // Progress<T> posts to the context it was created on, here the UI thread, so this
            // callback can touch controls directly.
            var parallelProgress = new Progress<ParallelConversionProgress>(p =>
            {
                ApplyConversionProgressBars(p);
                ProgressCountText.Text = p.StatusMessage + passLabel;
                string currentFileLabel = string.IsNullOrEmpty(p.ActivityMessage)
                    ? $"Converting to {formatLabel}…"
                    : p.ActivityMessage;
                ProgressFileText.Text = currentFileLabel;
                StatusText.Text = ConversionLiveStatus.ForCurrentFormat(
                    liveFormatNames,
                    p.ActiveFileFormatsCompleted,
                    currentFileLabel);
                if (p.Charts != null)
                {
                    // The latest snapshot is kept even while the charts are collapsed. It is
                    // applied only when the chart host is visible.
                    _latestChartSnapshot = p.Charts;
                    if (ProgressChartsHost.Visibility == Visibility.Visible)
                        ProgressCharts.ApplySnapshot(p.Charts);
                }

                RefreshLifetimeTotalDuringRun(p);

                // The pass under way is where a resume starts: earlier formats are done for every file.
                if (_conversionCheckpoint != null)
                    _conversionCheckpoint.CurrentFormatIndex = startFormatIndex + p.ActiveFileFormatsCompleted;

                if (!string.IsNullOrEmpty(p.LastCompletedSourcePath) && _conversionCheckpoint != null)
                    QueueCheckpointSave(p.LastCompletedSourcePath, p.CompletedCount);
            });

            // The log lists enum names for the formats, not the display names shown in the UI.
            File.AppendAllText(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] UI: Starting multi-format conversion — formats: {string.Join(", ", formatsThisRun)}\n");

            // A single call converts every file to every remaining format. Per-file progress
            // arrives through parallelProgress.
            var passResult = await _conversionService.ConvertParallelAsync(
                selectedFiles,
                formatsThisRun,
                mode,
                outputDir,
                _rootFolder?.FullPath ?? rootPath,
                keepFolderStructure,
                conflictResolution,
                parallelProgress,
                _cancellationTokenSource.Token,
                filenamePattern,
                preserveMetadata);

            // Merge pass results into aggregate
            foreach (var s in passResult.SuccessfulFiles) aggregatedResult.SuccessfulFiles.Add(s);
            // Errors from the pass are joined into one string, each followed by "; ".
            foreach (var f in passResult.FailedFiles) aggregatedResult.FailedFiles.Add(f);
            foreach (var s in passResult.SkippedFiles) aggregatedResult.SkippedFiles.Add(s);
            if (!string.IsNullOrEmpty(passResult.Error))
                aggregatedResult.Error = (aggregatedResult.Error ?? "") + passResult.Error + "; ";

            foreach (var fmt in formatsThisRun)
                completedFormats.Add(GetFormatDisplayName(fmt));

            // Trial quota counts unique source files, not format passes × appearances
            // across multiple passes. A single source converted to PNG/JPEG/WebP counts
            // as 1 conversion, not 3.
            var uniqueSourcesConverted = passResult.SuccessfulFiles
                .Select(s => s.SourceFile.FullPath)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count();
            // Only trial licenses record usage. A cancel or an exception skips this block, so
            // nothing from that run is recorded here.
            if (isTrial && uniqueSourcesConverted > 0)
            {
                App.LicenseManager.RecordConversions(uniqueSourcesConverted);
                UpdateTrialBanner();
            }

            // This run completed; drop it from the resume plan so a later crash/cancel
            // after earlier passes does not re-convert formats that already succeeded.
            if (_conversionCheckpoint != null)
            {
                _conversionCheckpoint.PendingSourcePaths.Clear();
                ConversionCheckpointService.Save(_conversionCheckpoint, App.Product);
            }

            File.AppendAllText(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] UI: Conversion complete — Success: {passResult.SuccessCount}, Failed: {passResult.FailureCount}\n");

            // Archives are repacked after the conversion pass and before any metadata export.
            StatusText.Text = ConversionLiveStatus.PackingArchives();
            var repackedArchives = await _conversionService.FinalizeArchivesAsync();
            if (repackedArchives.Count > 0)
                File.AppendAllText(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] UI: Re-zipped {repackedArchives.Count} archive(s).\n");

            // Metadata extraction
            if (extractMetadata && aggregatedResult.SuccessCount > 0)
            {
                try
                {
                    var csvPath = Path.Combine(outputDir ?? rootPath, $"wpd_metadata_{DateTime.Now:yyyyMMdd_HHmmss}.csv");
                    await WpdMetadataExtractor.ExtractToCsvAsync(
                        selectedFiles.Select(f => f.FullPath), csvPath);
                }
                catch { /* non-critical */ }
            }
            } // end else (normal conversion, not metadata-only)

            // In the metadata-only path the stopwatch was already stopped; calling Stop again
            // leaves the elapsed time unchanged.
            stopwatch.Stop();

            if (!metadataOnly)
            {
            // Files left out by the trial cap are added as skipped entries with the Skip format,
            // so the audit, the history and the completion dialog count them.
            if (trialSkippedFiles is not null)
            {
                foreach (var skipped in trialSkippedFiles)
                {
                    aggregatedResult.SkippedFiles.Add(new SkippedFileResult
                    {
                        File = skipped,
                        Reason = Strings.Status_TrialLimitReached,
                        OutputFormat = OutputFormat.Skip,
                        DetectedFormatLabel = FormatRegistry.GetDetectedFormatLabel(skipped.FullPath)
                    });
                }
            }

            // Log file is session-scoped — snapshot it before later runs overwrite history log / app.log path
            var logFilePath = ConversionHistory.SnapshotLogFile(ConversionService.GetLogFilePath(App.Product), App.Product);
            var auditPath = await MigrationAuditExporter.SaveSessionAuditAsync(aggregatedResult, App.Product);
            // The checkpoint is cleared only after the log snapshot and the audit are saved. A
            // crash before this point leaves it on disk for a resume.
            ConversionCheckpointService.Clear(App.Product);
            _conversionCheckpoint = null;
            // The history save is started without being awaited. Its outcome is not observed here.
            _ = ConversionHistory.SaveSessionAsync(new ConversionSession
            {
                Date = DateTime.Now,
                Formats = completedFormats,
                TotalFiles = aggregatedResult.TotalCount,
                SuccessCount = aggregatedResult.SuccessCount,
                FailedCount = aggregatedResult.FailureCount,
                SkippedCount = aggregatedResult.SkippedCount,
                ElapsedSeconds = stopwatch.Elapsed.TotalSeconds,
                TotalInputBytes = aggregatedResult.TotalInputSize,
                TotalOutputBytes = aggregatedResult.TotalOutputSize,
                LogFilePath = logFilePath,
                AuditFilePath = auditPath
            }, App.Product);

            RecordLifetimeSuccessfulFormatJobs(aggregatedResult.SuccessCount);

            App.TryFlushLibraryIndexInBackground(null, App.ResolveLibraryIndexRoot(outputDir, _rootFolder?.FullPath ?? rootPath));

            var trialSkippedCount = trialSkippedFiles?.Count ?? 0;
            // The dialog receives the first selected format together with the number of files cut
            // by the trial cap.
            ShowCompletionDialog(aggregatedResult, stopwatch.Elapsed, outputDir, formats.First(), trialSkippedCount, logFilePath);
            } // end if (!metadataOnly)
        }
        catch (OperationCanceledException)
        {
            // The checkpoint is saved, not cleared, keeping its current format index and pending
            // paths so a later click can resume.
            StatusText.Text = ConversionLiveStatus.Cancelled();
            if (_conversionCheckpoint != null)
                ConversionCheckpointService.Save(_conversionCheckpoint, App.Product);
        }
        catch (Exception ex)
        {
            // Other failures show the exception message. The checkpoint stays as it was last
            // saved.
            StatusText.Text = ConversionLiveStatus.Failed();
            StyledMessageBox.Show(string.Format(Strings.Msg_ConversionErrorFormat, ex.Message), Strings.Error, MessageBoxButton.OK, MessageBoxImage.Error, this);
        }
        finally
        {
            // The finally block reverses the UI setup done before the try, whether the run
            // succeeded, was cancelled or threw.
            _isConversionRunning = false;
            SetPurchaseCtasEnabled(true);
            RestoreConvertFormAfterProgress();
            ProgressChartsHost.Visibility = Visibility.Collapsed;
            _latestChartSnapshot = null;
            ConversionProgressBar.IsIndeterminate = false;
            ConversionProgressBar.Style = (Style)FindResource("ModernProgressBar");
            ConversionProgressBar.Visibility = Visibility.Visible;
            ResetMultiFormatProgressChrome();
            ProgressPanel.Visibility = Visibility.Collapsed;
            FooterAuxiliaryPanel.Visibility = Visibility.Visible;
            SetConversionFooter(running: false);
            // SetConversionFooter(false) does not re-enable the Convert button, so it is
            // re-enabled here.
            ConvertButton.IsEnabled = true;
            FormatPanel.IsEnabled = true;
            DestinationPanel.IsEnabled = true;
            RefreshLifetimeTotalDisplay();
            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = null;
        }
    }

    /// <summary>
    /// Switches the footer between its running and idle layouts. Only the running case changes the
    /// Convert button; the caller re-enables it when the run ends.
    /// </summary>
    private void SetConversionFooter(bool running)
    {
        FooterAuxiliaryPanel.Visibility = running ? Visibility.Collapsed : Visibility.Visible;
        CancelButton.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
        ConvertButtonRing.Visibility = running ? Visibility.Collapsed : Visibility.Visible;
        if (running)
        {
            ConvertButton.IsEnabled = false;
        }
    }

    /// <summary>
    /// During a run this does nothing, so idle messages cannot overwrite the live conversion
    /// status.
    /// </summary>
    private void SetIdleStatus(string text)
    {
        if (_isConversionRunning) return;
        StatusText.Text = text;
    }

    private void ProgressExpandButton_Click(object sender, RoutedEventArgs e)
    {
        // Toggles the charts based on their current visibility. This saves the choice, unlike the
        // run start, which expands them without saving.
        bool expand = ProgressChartsHost.Visibility != Visibility.Visible;
        ApplyProgressChartsExpanded(expand, true);
    }

    /// <summary>
    /// overlayTotal lets a caller show a total it has already computed instead of reading the store
    /// again. Any error is swallowed, so a refresh never disrupts the caller.
    /// </summary>
    private void RefreshLifetimeTotalDisplay(long? overlayTotal = null)
    {
        try
        {
            long total = overlayTotal ?? ConversionLifetimeStats.GetSuccessfulFormatJobs(App.Product);
            string label = FormatLifetimeTotalLabel(total);
            if (LifetimeTotalText != null)
                LifetimeTotalText.Text = label;
            ProgressCharts?.SetLifetimeTotal(total);
        }
        catch
        {
        }
    }
}
