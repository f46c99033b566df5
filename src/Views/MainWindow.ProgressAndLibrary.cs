/*
 * Drives the conversion progress display, the library recents card and a set of small window event
 * handlers. Each progress snapshot goes to ApplyConversionProgressBars, which shows one bar for a
 * single output format or spreads overall job completion across a strip of per-format segments.
 * The lifetime total label is bumped during a run and rewritten after
 * RecordLifetimeSuccessfulFormatJobs. Expanding the charts while a run is active switches to a
 * dashboard layout that hides the convert form and recents, and leaving it or finishing restores
 * the rows and refreshes the recents. The library chrome is shown only with the Plus entitlement
 * or an enabled search trial, which TryGetSearchTrial reads.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using LegacyConverter.App;
using LegacyConverter.App.Localization;
using Microsoft.Win32;
using PmdConverter.Preview;
using PmdConverter.Preview.Localization;
using WpdConverter.Core.Conversion;
using WpdConverter.Core.Services;

namespace LegacyConverter.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Zero or negative totals show the localized zero string. Otherwise the count gets group
    /// separators from the current culture, so 12345 shows as "12,345" under an English culture.
    /// </summary>
    private static string FormatLifetimeTotalLabel(long total) =>
        total <= 0
            ? Strings.Main_TotalConversionsZero
            : $"Total file conversions: {total:N0}";

    private void RefreshLifetimeTotalDuringRun(ParallelConversionProgress p)
    {
        // Optimistic bump: lets the user see their lifetime total climb
        // mid-conversion (per-file ticks) instead of only after the run
        // finishes. Driven by the running SuccessJobs delta on top of the
        // captured baseline; the authoritative final write happens in
        // RecordLifetimeSuccessfulFormatJobs once the run completes.
        int runningSuccess = p.Charts?.SuccessJobs ?? 0;
        // A null Charts counts as zero successes, so the label falls back to the baseline. For
        // example, a baseline of 500 with 12 successes so far shows 512.
        RefreshLifetimeTotalDisplay(_lifetimeTotalAtConversionStart + runningSuccess);
    }

    private void RecordLifetimeSuccessfulFormatJobs(int successCount)
    {
        // With zero or negative counts both the stats write and the label refresh are skipped, so
        // the label stays as last shown.
        if (successCount <= 0)
        {
            return;
        }

        // Any exception from the stats store is swallowed here, and the label refresh below still
        // runs.
        try
        {
            ConversionLifetimeStats.AddSuccessfulFormatJobs(App.Product, successCount);
        }
        catch
        {
            // Local-only stats must never affect conversion completion UX.
        }

        // Explicit null so the label always reflects the post-write per-product
        // total.
        RefreshLifetimeTotalDisplay(null);
    }

    /// <summary>
    /// Empties and hides the segment strip. It does nothing when the strip element is null.
    /// </summary>
    private void ResetMultiFormatProgressChrome()
    {
        if (FormatSegmentStrip is null)
        {
            return;
        }
        FormatSegmentStrip.Children.Clear();
        FormatSegmentStrip.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Grows or trims the strip so it holds exactly formatCount bars, one per column. Counts of one
    /// or fewer leave it untouched because a single format uses the main bar. Existing bars are
    /// reused, so a repeat call with the same count only resets visibility and columns and keeps
    /// the bar values.
    /// </summary>
    private void EnsureFormatSegmentStrip(int formatCount)
    {
        if (FormatSegmentStrip is null)
        {
            return;
        }
        if (formatCount <= 1)
        {
            return;
        }
        FormatSegmentStrip.Visibility = Visibility.Visible;
        FormatSegmentStrip.Columns = formatCount;
        while (FormatSegmentStrip.Children.Count < formatCount)
        {
            int i = FormatSegmentStrip.Children.Count;
            // The first bar has no left margin so the row starts flush, and each later bar gets a
            // 3-pixel gap.
            var pb = new ProgressBar
            {
                Style = (Style)FindResource("ModernProgressBar"),
                Height = 8,
                Margin = new Thickness(i == 0 ? 0 : 3, 0, 0, 0),
                Maximum = 100,
                Value = 0
            };
            FormatSegmentStrip.Children.Add(pb);
        }
        // When the format count shrinks, surplus bars are removed from the end.
        while (FormatSegmentStrip.Children.Count > formatCount)
        {
            FormatSegmentStrip.Children.RemoveAt(FormatSegmentStrip.Children.Count - 1);
        }
    }

    /// <summary>
    /// Updates the main conversion bar (one format) or the per-format segment strip (several formats).
    /// </summary>
    private void ApplyConversionProgressBars(ParallelConversionProgress p)
    {
        // A FormatCount of zero or less is treated as one, which selects the single-bar path.
        int formatCount = Math.Max(1, p.FormatCount);
        if (formatCount <= 1)
        {
            ConversionProgressBar.Visibility = Visibility.Visible;
            ConversionProgressBar.Value = p.PercentComplete;
            if (FormatSegmentStrip is not null)
            {
                FormatSegmentStrip.Visibility = Visibility.Collapsed;
            }
            return;
        }

        ConversionProgressBar.Visibility = Visibility.Collapsed;
        EnsureFormatSegmentStrip(formatCount);
        // Fraction of all jobs finished, capped at 1. It is 0 when TotalJobs is zero, which also
        // avoids dividing by zero.
        double overall = p.TotalJobs > 0 ? Math.Min(1, p.CompletedJobs / (double)p.TotalJobs) : 0;
        // Children that are not ProgressBars are skipped but still keep their slot index.
        for (int i = 0; i < FormatSegmentStrip.Children.Count; i++)
        {
            if (FormatSegmentStrip.Children[i] is not ProgressBar pb)
            {
                continue;
            }
            // Each segment owns an equal slice of overall progress and fills by how far overall
            // has moved into that slice. With 3 formats and 50 of 100 jobs done, overall is 0.5.
            // Segment 0 (0 to 0.333) clamps to 100, segment 1 (0.333 to 0.667) gets
            // (0.5-0.333)/0.333 = 50, and segment 2 clamps to 0. The segments therefore follow the
            // overall job count, not each format's own completion.
            double start = i / (double)formatCount;
            double end = (i + 1) / (double)formatCount;
            double withinSlot = end <= start ? 0 : Math.Clamp((overall - start) / (end - start), 0, 1);
            pb.Value = withinSlot * 100.0;
        }
    }

    /// <summary>
    /// The expanded flag drives chart visibility and the button text and tooltip. The persist flag
    /// decides whether the choice is saved to settings.
    /// </summary>
    private void ApplyProgressChartsExpanded(bool expanded, bool persist)
    {
        ProgressChartsHost.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
        ProgressExpandButton.Content = expanded ? Strings.Main_Charts : Strings.Main_ChartsCollapsed;
        ProgressExpandButton.ToolTip = expanded ? Strings.Status_HideCharts : Strings.Status_ShowCharts;

        // The layout only changes while a run is active. Outside a run only chart visibility and
        // the button text change.
        if (_isConversionRunning)
        {
            if (expanded)
                EnterProgressDashboardLayout();
            else
                ExitProgressDashboardLayout();
        }

        // Re-applying the cached snapshot makes the charts show the latest data as soon as they
        // are expanded, instead of waiting for the next progress update.
        if (expanded && _latestChartSnapshot is not null)
        {
            ProgressCharts.ApplySnapshot(_latestChartSnapshot);
        }

        if (persist)
        {
            Settings.Default.ProgressChartsMaximized = expanded;
            Settings.Default.Save();
        }
    }

    /// <summary>
    /// Records whether the recents card was visible before hiding it, so
    /// ExitProgressDashboardLayout can decide whether to refresh it. Zero-height rows for the form
    /// and the recents let the star-sized progress row take all remaining height.
    /// </summary>
    private void EnterProgressDashboardLayout()
    {
        _libraryRecentsWasVisible = LibraryRecentsCard.Visibility == Visibility.Visible;
        LibraryRecentsCard.Visibility = Visibility.Collapsed;
        ConvertFormHost.Visibility = Visibility.Collapsed;
        ConvertFormRow.Height = new GridLength(0);
        LibraryRecentsRow.Height = new GridLength(0);
        ProgressPanelRow.Height = new GridLength(1, GridUnitType.Star);
        ProgressPanel.Margin = new Thickness(0, 8, 0, 0);
    }

    /// <summary>
    /// Card visibility is not set here. RefreshLibraryRecents sets it from the entitlement and
    /// trial state, and it runs only if the card was visible before, Plus is held or a trial is
    /// enabled. Otherwise the card stays collapsed.
    /// </summary>
    private void ExitProgressDashboardLayout()
    {
        ConvertFormHost.Visibility = Visibility.Visible;
        ConvertFormRow.Height = new GridLength(1, GridUnitType.Star);
        LibraryRecentsRow.Height = GridLength.Auto;
        ProgressPanelRow.Height = GridLength.Auto;
        ProgressPanel.Margin = new Thickness(0, 16, 0, 0);
        if (_libraryRecentsWasVisible || App.HasPlusEntitlement || (TryGetSearchTrial(out var exitTrial) && exitTrial.Enabled))
        {
            RefreshLibraryRecents();
        }
    }

    /// <summary>
    /// Restores the same rows and margin as ExitProgressDashboardLayout, but refreshes the recents
    /// unconditionally, so the card's visibility is recomputed after every run.
    /// </summary>
    private void RestoreConvertFormAfterProgress()
    {
        // Defensive: in non-maximized dashboard mode the convert form and
        // library recents were never hidden, but if a stale layout flag
        // matches still do here to keep post-conversion state clean.
        ConvertFormHost.Visibility = Visibility.Visible;
        ConvertFormRow.Height = new GridLength(1, GridUnitType.Star);
        LibraryRecentsRow.Height = GridLength.Auto;
        ProgressPanelRow.Height = GridLength.Auto;
        ProgressPanel.Margin = new Thickness(0, 16, 0, 0);
        RefreshLibraryRecents();
    }

    /// <summary>
    /// Auto maps to a descriptive phrase rather than a format name. Enum values not listed fall
    /// back to their upper-cased name.
    /// </summary>
    private static string GetFormatDisplayName(OutputFormat format)
    {
        return format switch
        {
            OutputFormat.Auto => "modern equivalent",
            OutputFormat.Docx => "DOCX",
            OutputFormat.Pdf => "PDF",
            OutputFormat.Rtf => "RTF",
            OutputFormat.Txt => "TXT",
            OutputFormat.Odt => "ODT",
            OutputFormat.Html => "HTML",
            OutputFormat.Markdown => "Markdown",
            OutputFormat.Epub => "EPUB",
            _ => format.ToString().ToUpperInvariant()
        };
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // With no token source nothing is running and the click does nothing. Cancel only signals
        // the token, and the conversion loop has to observe it.
        _cancellationTokenSource?.Cancel();
    }

    /// <summary>
    /// Marks each completed path on the in-memory checkpoint, but writes to disk only on every
    /// 100th completion or once 30 seconds have passed since the last write. At count 250, ten
    /// seconds after a write, 250 % 100 = 50 and 10 &lt; 30, so no write happens. At count 300 it
    /// writes regardless of time.
    /// </summary>
    private void QueueCheckpointSave(string completedSourcePath, int completedCount)
    {
        if (_conversionCheckpoint is null)
        {
            return;
        }

        ConversionCheckpointService.MarkCompleted(_conversionCheckpoint, completedSourcePath);

        var now = DateTime.UtcNow;
        if (completedCount % 100 != 0 && (now - _lastCheckpointSaveUtc).TotalSeconds < 30)
        {
            return;
        }
        // The timestamp updates before the in-flight check, so a write skipped below still
        // restarts the 30-second window.
        _lastCheckpointSaveUtc = now;

        var snapshot = _conversionCheckpoint;
        // The comparison is by object identity, so only the same checkpoint instance counts as
        // already being saved.
        if (ReferenceEquals(snapshot, _checkpointSaveInFlight))
        {
            // Prior save for this exact checkpoint still running; skip
            // rather than racing two writers on the same file.
            return;
        }
        _checkpointSaveInFlight = snapshot;
        // Fire-and-forget: don't block the UI thread on the checkpoint save.
        _ = System.Threading.Tasks.Task.Run(() =>
        {
            try
            {
                ConversionCheckpointService.Save(snapshot, App.Product);
            }
            finally
            {
                // Clears the in-flight marker only if it still points at this snapshot, so a
                // marker set for a different checkpoint object is not wiped. Being in a finally
                // block, this runs even when Save throws.
                System.Threading.Interlocked.CompareExchange(ref _checkpointSaveInFlight, null, snapshot);
            }
        });
    }

    /// <summary>
    /// The trial banner updates on both sides of the modal dialog. After the dialog closes, the
    /// recents and the status line refresh, and the status line uses the success count.
    /// </summary>
    private void ShowCompletionDialog(ConversionResult result, TimeSpan elapsed, string outputFolder, OutputFormat format,
        int trialSkippedCount = 0, string? sessionLogPath = null)
    {
        // Show all completion state changes in one dialog so the user
        // doesn't see a cascade of sequential popups.
        UpdateTrialBanner();

        CompletionDialog.Show(this, result, elapsed, outputFolder, format, trialSkippedCount, sessionLogPath);

        UpdateTrialBanner();
        RefreshLibraryRecents();

        StatusText.Text = ConversionLiveStatus.Completed(result.SuccessCount);
    }

    private void OpenLicenseWindow_Click(object sender, RoutedEventArgs e)
    {
        // The license window cannot open during a conversion. The banner updates only when the
        // dialog returns true.
        if (_isConversionRunning)
        {
            return;
        }
        var window = new LicenseWindow { Owner = this };
        bool? dialogResult = window.ShowDialog();
        if (dialogResult == true)
        {
            UpdateTrialBanner();
        }
    }

    /// <summary>
    /// The onboarding flow starts only after the About dialog has closed, and only if the dialog
    /// set its restart flag.
    /// </summary>
    private async void OpenAbout_Click(object sender, RoutedEventArgs e)
    {
        var aboutWindow = new AboutWindow { Owner = this };
        aboutWindow.ShowDialog();
        if (aboutWindow.RestartOnboardingRequested)
        {
            await ShowOnboardingAsync();
        }
    }

    private void OpenConversionLibrary_Click(object sender, RoutedEventArgs e)
    {
        App.OpenConversionLibrary(this);
    }

    private void OpenRecentLibrary_Click(object sender, RoutedEventArgs e)
    {
        // The sender's Tag must be a non-blank string, otherwise the click is ignored.
        if (sender is FrameworkElement { Tag: string folderPath } && !string.IsNullOrWhiteSpace(folderPath))
        {
            App.OpenConversionLibrary(this, folderPath);
        }
    }

    private void RemoveRecentLibrary_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem item)
        {
            return;
        }

        // The folder path is looked up in order: the context menu target's Tag, then the target's
        // RecentLibraryRow, then the menu item's own RecentLibraryRow. If the result is blank,
        // nothing is removed.
        string? folderPath = null;
        if (item.Parent is ContextMenu menu && menu.PlacementTarget is FrameworkElement target)
        {
            folderPath = target.Tag as string ?? (target.DataContext as RecentLibraryRow)?.FolderPath;
        }

        folderPath ??= (item.DataContext as RecentLibraryRow)?.FolderPath;
        if (string.IsNullOrWhiteSpace(folderPath))
        {
            return;
        }

        // The preview layer is configured before each library host call, the same order used by
        // the other library methods here.
        App.EnsurePreviewConfigured();
        ConversionLibraryHost.RemoveRecentLibrary(folderPath);
        RefreshLibraryRecents();
    }

    private void ClearRecentLibraries_Click(object sender, RoutedEventArgs e)
    {
        App.EnsurePreviewConfigured();
        ConversionLibraryHost.ClearRecentLibraries();
        RefreshLibraryRecents();
    }

    /// <summary>
    /// Returns false, with status left at its default, when the preview layer is not configured or
    /// any exception is thrown. Callers treat false as no trial.
    /// </summary>
    private static bool TryGetSearchTrial(out SearchTrialStatus status)
    {
        status = default;
        try
        {
            App.EnsurePreviewConfigured();
            if (!PreviewBootstrap.IsConfigured)
            {
                return false;
            }

            status = ConversionLibraryHost.GetSearchTrialStatus();
            return true;
        }
        catch
        {
            return false;
        }
    }

    private void UpdateSearchTrialMeter(bool plusLicensed, SearchTrialStatus trial)
    {
        if (LibrarySearchTrialMeter is null)
        {
            return;
        }

        // The meter is shown only to unlicensed users with an enabled trial, as remaining out of
        // limit.
        if (!plusLicensed && trial.Enabled)
        {
            LibrarySearchTrialMeter.Text = LibraryStrings.Format(
                LibraryStrings.SearchTrial_Remaining,
                trial.Remaining,
                trial.Limit);
            LibrarySearchTrialMeter.Visibility = Visibility.Visible;
        }
        else
        {
            LibrarySearchTrialMeter.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Updates only the footer button, which is null-guarded, and the trial meter. It leaves the
    /// recents card and list alone.
    /// </summary>
    private void ApplyLibraryChrome()
    {
        bool plusLicensed = App.HasPlusEntitlement;
        bool hasTrial = TryGetSearchTrial(out var trial);
        bool libraryEnabled = plusLicensed || (hasTrial && trial.Enabled);

        if (LibraryFooterButton is not null)
        {
            LibraryFooterButton.Visibility = libraryEnabled ? Visibility.Visible : Visibility.Collapsed;
        }

        UpdateSearchTrialMeter(plusLicensed, hasTrial ? trial : default);
    }

    /// <summary>
    /// Returns early when the library is disabled, leaving the list as it was but hidden. Otherwise
    /// it loads up to 32 entries. A blank display name falls back to the last folder segment after
    /// trimming trailing separators, so "C:\Docs\Archive\" becomes "Archive".
    /// </summary>
    internal void RefreshLibraryRecents()
    {
        bool plusLicensed = App.HasPlusEntitlement;
        bool hasTrial = TryGetSearchTrial(out var trial);
        bool libraryEnabled = plusLicensed || (hasTrial && trial.Enabled);

        LibraryRecentsCard.Visibility = libraryEnabled
            ? Visibility.Visible
            : Visibility.Collapsed;
        LibraryFooterButton.Visibility = libraryEnabled
            ? Visibility.Visible
            : Visibility.Collapsed;

        UpdateSearchTrialMeter(plusLicensed, hasTrial ? trial : default);

        if (!libraryEnabled)
        {
            return;
        }

        App.EnsurePreviewConfigured();
        _libraryRecentRows = ConversionLibraryHost.GetRecentLibraries(32)
            .Select(entry => new RecentLibraryRow
            {
                DisplayName = string.IsNullOrWhiteSpace(entry.DisplayName)
                    ? System.IO.Path.GetFileName(entry.FolderPath.TrimEnd('\\', '/'))
                    : entry.DisplayName,
                FolderPath = entry.FolderPath,
                MetaLine = BuildRecentMeta(entry.FileCount, entry.LastOpenedUtc)
            })
            .ToList();
        // Setting both to -1 clears the layout cache, so ApplyLibraryRecentsLayout cannot skip
        // rebuilding just because the new list matches the old counts.
        _libraryRecentColumns = -1;
        _libraryRecentVisibleCount = -1;

        bool any = _libraryRecentRows.Count > 0;
        LibraryRecentsEmpty.Visibility = any ? Visibility.Collapsed : Visibility.Visible;
        LibraryRecentsList.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
        // The full list is bound here, and ApplyLibraryRecentsLayout then narrows the binding to
        // the chips that fit.
        LibraryRecentsList.ItemsSource = any ? _libraryRecentRows : null;
        if (any)
        {
            ApplyLibraryRecentsLayout();
        }
    }

    /// <summary>
    /// Only width changes trigger a relayout, because the column count depends only on width.
    /// </summary>
    private void LibraryRecentsList_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (e.WidthChanged)
        {
            ApplyLibraryRecentsLayout();
        }
    }

    private void ApplyLibraryRecentsLayout()
    {
        // Nothing happens when there are no rows or the list has not been measured yet (width
        // under 1).
        if (_libraryRecentRows.Count == 0 || LibraryRecentsList.ActualWidth < 1)
        {
            return;
        }

        // A single row of chips.
        const int maxRows = 1;
        // Keep chip columns on the tighter padded chip grid so the list can
        // show several scan-friendly two-line chips instead of one wide block.
        const double cellWidth = 208;

        // For example, a width of 640 gives floor(648 / 208) = 3 columns. visibleCount is the
        // smaller of the row count and the columns, so 2 rows shown in 3 columns give 2 grid
        // columns.
        int columns = Math.Max(1, (int)Math.Floor((LibraryRecentsList.ActualWidth + 8) / cellWidth));
        int visibleCount = Math.Min(_libraryRecentRows.Count, columns);
        int gridColumns = visibleCount <= columns
            ? Math.Max(1, visibleCount)
            : Math.Min(columns, (int)Math.Ceiling(visibleCount / 2.0));

        // When neither count changed since the last layout, rebinding and rebuilding the panel are
        // skipped.
        if (gridColumns == _libraryRecentColumns && visibleCount == _libraryRecentVisibleCount)
        {
            return;
        }

        _libraryRecentColumns = gridColumns;
        _libraryRecentVisibleCount = visibleCount;
        LibraryRecentsList.Height = 52;
        // The fixed height holds one row of two-line chips. Only the first visibleCount rows are
        // bound, and the rest appear once the list is wide enough.
        LibraryRecentsList.ItemsSource = _libraryRecentRows.Take(visibleCount).ToList();

        // The items panel becomes a new one-row UniformGrid with gridColumns columns, so every
        // visible chip gets an equal share of the width.
        var panelFactory = new FrameworkElementFactory(typeof(System.Windows.Controls.Primitives.UniformGrid));
        panelFactory.SetValue(System.Windows.Controls.Primitives.UniformGrid.RowsProperty, maxRows);
        panelFactory.SetValue(System.Windows.Controls.Primitives.UniformGrid.ColumnsProperty, gridColumns);
        LibraryRecentsList.ItemsPanel = new ItemsPanelTemplate(panelFactory);
    }

    /// <summary>
    /// The timestamp is converted to local time and uses the current culture's short date-and-time
    /// pattern. The file count prefix appears only when the count is known and positive, so 1234
    /// gives "1,234 file(s) · " before the time. A null or zero count gives just the time.
    /// </summary>
    private static string BuildRecentMeta(int? fileCount, DateTimeOffset lastOpenedUtc)
    {
        string opened = lastOpenedUtc.ToLocalTime().ToString("g");
        if (fileCount is > 0)
        {
            return $"{fileCount:N0} file(s) · {opened}";
        }

        return opened;
    }

    private void OpenFeedback_Click(object sender, RoutedEventArgs e)
    {
        var window = new FeedbackWindow { Owner = this };
        window.ShowDialog();
    }

    private void OpenHistory_Click(object sender, RoutedEventArgs e)
    {
        var window = new SessionHistoryWindow { Owner = this };
        window.ShowDialog();
    }

    /// <summary>
    /// After the theme flips, the button text and the theme-bound visuals refresh.
    /// </summary>
    private void ToggleTheme_Click(object sender, RoutedEventArgs e)
    {
        App.ToggleTheme();
        UpdateThemeButton();
        RefreshThemeDependentUi();
    }

    private void CheckUpdatesToggle_Changed(object sender, RoutedEventArgs e)
    {
        // CheckBox raises Checked before InitializeComponent finishes.
        if (CheckUpdatesToggle is null)
        {
            return;
        }
        Settings.Default.CheckForUpdates = CheckUpdatesToggle.IsChecked == true;
        Settings.Default.Save();
        // Turning updates off hides the banner at once. Turning them on does not show it here.
        if (!Settings.Default.CheckForUpdates && UpdateBanner is not null)
        {
            UpdateBanner.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// DropZone_DragEnter assigns brushes directly, and a direct local value replaces a resource
    /// reference. Re-binding here makes the drop zone follow the new theme again.
    /// </summary>
    private void RefreshThemeDependentUi()
    {
        DropZone.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        DropZone.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
        DropZoneIcon.SetResourceReference(Shape.FillProperty, "TextSecondaryBrush");
        UpdateLayoutButtons();
        RefreshOutputPlan();
        ProgressCharts.ApplyThemeColors();
    }

    private void UpdateThemeButton()
    {
        ThemeToggleButton.Content = Settings.Default.DarkMode ? Strings.Main_ThemeDark : Strings.Main_ThemeLight;
    }

    /// <summary>
    /// Over the tree the event is left unhandled so the tree scrolls itself. Elsewhere the offset
    /// moves by Delta / 3, so one 120-unit wheel notch scrolls 40 units, and marking the event
    /// handled stops the default scroll.
    /// </summary>
    private void ScrollViewer_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        // Skip mouse wheel over the tree view so the tree can scroll its own content
        if (IsMouseOverElement(FileTreeView))
        {
            return;
        }

        if (sender is ScrollViewer sv)
        {
            sv.ScrollToVerticalOffset(sv.VerticalOffset - e.Delta / 3.0);
            e.Handled = true;
        }
    }

    /// <summary>
    /// A plain bounds test on the mouse position relative to the element's top-left corner.
    /// </summary>
    private bool IsMouseOverElement(FrameworkElement element)
    {
        if (element == null)
        {
            return false;
        }

        var position = System.Windows.Input.Mouse.GetPosition(element);
        return position.X >= 0 && position.X <= element.ActualWidth &&
               position.Y >= 0 && position.Y <= element.ActualHeight;
    }

    /// <summary>
    /// The tree is rebuilt on every text change and cleared before either branch. An empty query
    /// restores the full tree. With no match the tree stays empty and the count text shows the
    /// no-match message.
    /// </summary>
    private void FileSearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_rootFolder is null)
        {
            return;
        }

        string query = FileSearchBox.Text?.Trim() ?? "";

        FileTreeView.Items.Clear();

        if (string.IsNullOrEmpty(query))
        {
            PopulateTreeView(_rootFolder);
            return;
        }

        var filteredRoot = CreateFilteredFolderTree(_rootFolder, query);
        if (filteredRoot != null)
        {
            var item = CreateFolderTreeItem(filteredRoot);
            FileTreeView.Items.Add(item);
            item.IsExpanded = true;
            ExpandAllTreeItems(item);
        }
        else
        {
            FileCountText.Text = Strings.Status_NoMatching;
        }
    }

    /// <summary>
    /// Recursively matches file names by case-insensitive substring, never folder names. A folder
    /// is kept only if it or a descendant has a matching file. The result is a new pruned copy, and
    /// the loaded tree is left unchanged. For example, query "memo" keeps a root with no matching
    /// files if its "Letters" subfolder holds "Memo.wpd".
    /// </summary>
    private WpdFolderInfo? CreateFilteredFolderTree(WpdFolderInfo folder, string query)
    {
        var matchingFiles = folder.Files.Where(f =>
            f.FileName.Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();

        var matchingSubFolders = folder.SubFolders
            .Select(sf => CreateFilteredFolderTree(sf, query))
            .Where(sf => sf != null)
            .Cast<WpdFolderInfo>()
            .ToList();

        if (matchingFiles.Count == 0 && matchingSubFolders.Count == 0)
        {
            return null;
        }

        return new WpdFolderInfo
        {
            FolderName = folder.FolderName,
            FullPath = folder.FullPath,
            RelativePath = folder.RelativePath,
            IsExpanded = true,
            Files = matchingFiles,
            SubFolders = matchingSubFolders
        };
    }

    /// <summary>
    /// Expands this item and every nested TreeViewItem, depth first.
    /// </summary>
    private void ExpandAllTreeItems(TreeViewItem item)
    {
        item.IsExpanded = true;
        foreach (var child in item.Items.OfType<TreeViewItem>())
        {
            ExpandAllTreeItems(child);
        }
    }

    /// <summary>
    /// For file drops the preview panel is hidden so the drop prompt shows, the accent colour is
    /// applied and Copy is offered. Any other data gets None.
    /// </summary>
    private void DropZone_DragEnter(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            FilePreviewPanel.Visibility = Visibility.Collapsed;
            DropZoneDefault.Visibility = Visibility.Visible;
            DropZone.BorderBrush = (Brush)FindResource("AccentBrush");
            // ResetDropZoneVisual restores the icon geometry set here.
            DropZoneIcon.Data = Geometry.Parse("M5,20H19V18H5M19,9H15V3H9V9H5L12,16L19,9Z");
            DropZoneIcon.Fill = (Brush)FindResource("AccentBrush");
            DropZoneText.Text = Strings.Status_DropToAdd;
            e.Effects = DragDropEffects.Copy;
        }
        else
        {
            e.Effects = DragDropEffects.None;
        }
        e.Handled = true;
    }

    private void DropZone_DragLeave(object sender, DragEventArgs e)
    {
        ResetDropZoneVisual();
        e.Handled = true;
    }

    /// <summary>
    /// The effect is set again on every DragOver, so the cursor shows Copy only while file data is
    /// over the zone.
    /// </summary>
    private void DropZone_DragOver(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            e.Effects = DragDropEffects.Copy;
        }
        else
        {
            e.Effects = DragDropEffects.None;
        }
        e.Handled = true;
    }

    /// <summary>
    /// The visual is reset first, so the highlight clears even when the drop is ignored. A null or
    /// empty path array is ignored.
    /// </summary>
    private async void DropZone_Drop(object sender, DragEventArgs e)
    {
        ResetDropZoneVisual();

        if (!e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            return;
        }

        var paths = (string[])e.Data.GetData(DataFormats.FileDrop);
        if (paths == null || paths.Length == 0)
        {
            return;
        }

        // Handled must be set before the await: the drop event has finished routing once it yields.
        e.Handled = true;
        await ProcessDroppedPathsAsync(paths);
    }

    /// <summary>
    /// Re-binds the themed brushes that DragEnter replaced and restores the icon and prompt text.
    /// It then shows the file preview if the loaded tree holds any files, and the default drop
    /// prompt otherwise.
    /// </summary>
    private void ResetDropZoneVisual()
    {
        DropZone.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        DropZone.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
        DropZoneIcon.Data = Geometry.Parse("M10,4H4C2.89,4 2,4.89 2,6V18A2,2 0 0,0 4,20H20A2,2 0 0,0 22,18V8C22,6.89 21.1,6 20,6H12L10,4Z");
        DropZoneIcon.SetResourceReference(Shape.FillProperty, "TextSecondaryBrush");
        DropZoneText.Text = Strings.Main_DragAndDrop;

        // Restore based on whether we have loaded files
        if (_rootFolder != null && CountFilesInFolder(_rootFolder) > 0)
        {
            DropZoneDefault.Visibility = Visibility.Collapsed;
            FilePreviewPanel.Visibility = Visibility.Visible;
        }
        else
        {
            DropZoneDefault.Visibility = Visibility.Visible;
            FilePreviewPanel.Visibility = Visibility.Collapsed;
        }
    }
}
