/*
 * Handles the main window's startup, its layout switching and its first-run guidance. Files passed
 * from the shell are queued under a lock until the Loaded sequence flushes them, and files that
 * arrive later are merged into the current selection on the UI thread. The Source, DropZone, Files
 * and Output sections are moved between slot controls owned by three layout hosts, and the chosen
 * layout is saved to settings. In Stacked mode the Source card shrinks to a one-line summary while
 * files are loaded. On first run, with no saved directories, a step-by-step UI tour starts.
 */
using Microsoft.Win32;
using PmdConverter.Purchasing;
using System.IO.Compression;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.IO;
using LegacyConverter.App.Localization;
using LegacyConverter.App.Services;
using WpdConverter.Core.Conversion;
using WpdConverter.Core.Services;

namespace LegacyConverter.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Each layout has its own set of slot ContentControls. ApplyLayout saves the member name
    /// through ToString, so renaming a member changes the stored value.
    /// </summary>
    private enum LayoutKind { Stacked, Columns, Split }

    /// <summary>
    /// Read once near the end of MainWindow_Loaded, and only if the conversion engine initialized.
    /// A directory is scanned and a single file is loaded.
    /// </summary>
    public string? StartupPath { get; set; }

    /// <summary>
    /// Safe to call from any thread, because work on the UI thread is dispatched through the
    /// Dispatcher. Blank or nonexistent paths are ignored. Before the flush, paths are queued.
    /// After it, each path goes straight to AddLateShellFileAsync.
    /// </summary>
    public void EnqueueShellPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;
        // Normalizing the path lets the duplicate check match relative and absolute spellings of
        // the same file.
        var full = Path.GetFullPath(path);
        lock (_shellQueueGate)
        {
            // This check shares the lock with the empty-queue test in FlushShellPathsAsync. Either
            // the path is queued before the flag flips and the flush picks it up, or it takes the
            // late route below. No path falls between the two.
            if (!_shellFlushed)
            {
                if (!_shellQueue.Exists(existing =>
                        existing.Equals(full, StringComparison.OrdinalIgnoreCase)))
                {
                    _shellQueue.Add(full);
                }

                return;
            }
        }

        if (Dispatcher.CheckAccess())
            _ = AddLateShellFileAsync(full);
        else
            Dispatcher.BeginInvoke(() => AddLateShellFileAsync(full));
    }

    /// <summary>
    /// Drains the queue in a loop, because paths can arrive while a batch is still loading. It
    /// stops only when it finds the queue empty under the lock, and at that moment it sets
    /// _shellFlushed.
    /// </summary>
    private async Task FlushShellPathsAsync()
    {
        var firstBatch = true;
        while (true)
        {
            List<string> batch;
            lock (_shellQueueGate)
            {
                if (_shellQueue.Count == 0)
                {
                    _shellFlushed = true;
                    break;
                }

                // The queue is copied and cleared so that the lock is never held across the awaits
                // below.
                batch = [.. _shellQueue];
                _shellQueue.Clear();
            }

            // Example: three paths are queued before load and no folder is open, so all three go
            // to LoadMultipleFiles. A fourth path that arrives during that load forms the next
            // batch and is merged through AddToExistingSelectionAsync.
            if (firstBatch && _rootFolder == null)
            {
                firstBatch = false;
                // First load always picks a source folder. Additional Open
                // With files merge in through AddToExisting so they are not
                // dropped.
                if (batch.Count == 1)
                    await LoadSingleFile(batch[0]);
                else
                    await LoadMultipleFiles(batch);
            }
            else
            {
                firstBatch = false;
                await AddToExistingSelectionAsync(batch, []);
            }
        }
    }

    /// <summary>
    /// With no source loaded, even a single late file goes through LoadMultipleFiles as a one-item
    /// list, not through LoadSingleFile.
    /// </summary>
    private async Task AddLateShellFileAsync(string full)
    {
        if (_rootFolder == null)
            await LoadMultipleFiles([full]);
        else
            await AddToExistingSelectionAsync([full], []);
    }

    private List<RecentLibraryRow> _libraryRecentRows = [];
    private int _libraryRecentColumns = -1;
    private int _libraryRecentVisibleCount = -1;
    private DateTime _lastCheckpointSaveUtc = DateTime.MinValue;

    /// <summary>
    /// Guards both _shellQueue and _shellFlushed. They must change together so that no enqueue is
    /// lost.
    /// </summary>
    private readonly object _shellQueueGate = new();
    private readonly List<string> _shellQueue = [];

    private List<OutputPlanTypeRow> _outputPlanTypeRows = [];
    private const int OutputPlanTypeCap = 6;
    private const double OutputPlanTwoColumnMinWidth = 340;

    /// <summary>
    /// Both services are built for App.Product. Each converted output is forwarded to the library
    /// index. The mode and checkbox handlers keep the conflict panel and the archive description in
    /// step with the options. Mirror is hooked on both Checked and Unchecked because the conflict
    /// panel depends on whether Mirror is on.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        AttachWindowPlacement();
        App.HookTitleBarTheme(this);
        _scanner = new DirectoryScanner(App.Product);
        _conversionService = new ConversionService(App.Product);
        _conversionService.OnConvertedOutputReady = (path, preferredRoot) =>
        {
            App.TryEnqueueLibraryIndex(path, preferredRoot);
        };
        Loaded += MainWindow_Loaded;
        ModeMirror.Checked += (_, _) =>
        {
            UpdateConflictResolutionVisibility();
            UpdateArchiveOutputDescription();
        };
        ModeMirror.Unchecked += (_, _) =>
        {
            UpdateConflictResolutionVisibility();
            UpdateArchiveOutputDescription();
        };
        ModeAlongside.Checked  += (_, _) => UpdateArchiveOutputDescription();
        ModeReplace.Checked    += (_, _) => UpdateArchiveOutputDescription();
        OutputPathTextBox.TextChanged += (_, _) => UpdateArchiveOutputDescription();
        KeepFolderStructureCheckBox.Checked += (_, _) => UpdateConflictResolutionVisibility();
        KeepFolderStructureCheckBox.Unchecked += (_, _) => UpdateConflictResolutionVisibility();
    }

    /// <summary>
    /// Only "Maximized" or "Normal" is stored as the window state, so a minimized window is saved
    /// as Normal.
    /// </summary>
    private void AttachWindowPlacement()
    {
        WindowPlacement.Attach(
            this,
            () => WindowPlacement.TryLoad(
                Settings.Default.WindowLeft,
                Settings.Default.WindowTop,
                Settings.Default.WindowWidth,
                Settings.Default.WindowHeight,
                Settings.Default.WindowState),
            placement =>
            {
                Settings.Default.WindowLeft = placement.Left;
                Settings.Default.WindowTop = placement.Top;
                Settings.Default.WindowWidth = placement.Width;
                Settings.Default.WindowHeight = placement.Height;
                Settings.Default.WindowState = placement.Maximized ? "Maximized" : "Normal";
                Settings.Default.Save();
            });
    }

    protected override void OnClosed(EventArgs e)
    {
        // Temporary archive extraction folders are removed when the main window closes.
        ArchiveExtractor.CleanupTempRoot();
        base.OnClosed(e);
    }

    private void UpdateConflictResolutionVisibility()
    {
        // The panel appears only when mirroring without keeping the folder structure. Because the
        // test is IsChecked == false, an indeterminate (null) checkbox also hides it.
        ConflictResolutionPanel.Visibility =
            ModeMirror.IsChecked == true && KeepFolderStructureCheckBox.IsChecked == false
                ? Visibility.Visible
                : Visibility.Collapsed;
    }

    /// <summary>
    /// An element can have only one logical parent, so the section is detached from its current
    /// container before it becomes the target's content. It does nothing if the section already
    /// sits in the target. Parents of any other kind are left untouched.
    /// </summary>
    private static void MoveSection(FrameworkElement section, ContentControl target)
    {
        if (section == null || target == null || target.Content == section) return;
        switch (section.Parent)
        {
            case ContentControl cc: cc.Content = null; break;
            case Panel panel: panel.Children.Remove(section); break;
            case Border border: border.Child = null; break;
            case Decorator dec: dec.Child = null; break;
        }
        target.Content = section;
    }

    /// <summary>
    /// SecSource serves as the marker because each layout mounts it first.
    /// </summary>
    private bool IsLayoutMounted(LayoutKind mode) => mode switch
    {
        LayoutKind.Stacked => SlotStkSource?.Content == SecSource,
        LayoutKind.Columns => SlotColSource?.Content == SecSource,
        LayoutKind.Split => SlotSplSource?.Content == SecSource,
        _ => false,
    };

    private async void ApplyLayout(LayoutKind mode)
    {
        if (SectionStash == null) return;
        // Reapplying the current, already mounted layout only refreshes the button highlights and
        // the Stacked collapse state.
        if (_layoutMode == mode && IsLayoutMounted(mode))
        {
            UpdateLayoutButtons();
            UpdateStackedCollapse();
            return;
        }

        _layoutMode = mode;
        LayoutStacked.Visibility = mode == LayoutKind.Stacked ? Visibility.Visible : Visibility.Collapsed;
        LayoutColumns.Visibility = mode == LayoutKind.Columns ? Visibility.Visible : Visibility.Collapsed;
        LayoutSplit.Visibility = mode == LayoutKind.Split ? Visibility.Visible : Visibility.Collapsed;
        UpdateLayoutButtons();

        System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
        try
        {
            // Let the host paint before heavy tile reparenting runs.
            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);

            // Suspend the file tree while cards move.
            var treeVisibility = FileTreeView.Visibility;
            // The tree's previous visibility is saved and restored after the moves, so a tree that
            // was hidden stays hidden.
            FileTreeView.Visibility = Visibility.Collapsed;

            switch (mode)
            {
                case LayoutKind.Stacked:
                    MoveSection(SecSource, SlotStkSource);
                    MoveSection(DropZone, SlotStkSummary);
                    // Yielding between moves lets each reparenting step render on its own instead
                    // of blocking the UI in one long pass.
                    await YieldUiAsync();
                    MoveSection(SecFiles, SlotStkFiles);
                    await YieldUiAsync();
                    MoveSection(SecOutput, SlotStkOutput);
                    break;
                case LayoutKind.Columns:
                    MoveSection(SecSource, SlotColSource);
                    MoveSection(SecOutput, SlotColOutput);
                    await YieldUiAsync();
                    MoveSection(DropZone, SlotColSummary);
                    MoveSection(SecFiles, SlotColFiles);
                    break;
                case LayoutKind.Split:
                    MoveSection(SecSource, SlotSplSource);
                    MoveSection(DropZone, SlotSplSummary);
                    await YieldUiAsync();
                    MoveSection(SecFiles, SlotSplFiles);
                    await YieldUiAsync();
                    MoveSection(SecOutput, SlotSplOutput);
                    break;
            }

            UpdateStackedCollapse();
            FileTreeView.Visibility = treeVisibility;
            await YieldUiAsync();
        }
        finally
        {
            // Runs even if a move throws, so the wait cursor never sticks.
            System.Windows.Input.Mouse.OverrideCursor = null;
        }
        Settings.Default.LayoutMode = mode.ToString();
        // The mode is written to disk only once settings have loaded, so applying a layout during
        // startup does not save settings before they are read.
        if (_settingsLoaded) Settings.Default.Save();
    }

    private Task YieldUiAsync() =>
        Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render).Task;

    private void UpdateLayoutButtons()
    {
        // If AccentBrush is missing, the active button gets the muted colour and a transparent
        // border. Only its 1.5 thickness then sets it apart.
        var accent = TryFindResource("AccentBrush") as Brush;
        var muted = TryFindResource("TextSecondaryBrush") as Brush ?? Brushes.Gray;
        void Highlight(Button? btn, bool on)
        {
            if (btn == null) return;
            btn.BorderBrush = on && accent != null ? accent : Brushes.Transparent;
            btn.BorderThickness = new Thickness(on ? 1.5 : 1);
            btn.Foreground = on && accent != null ? accent : muted;
        }
        Highlight(BtnLayoutStacked, _layoutMode == LayoutKind.Stacked);
        Highlight(BtnLayoutColumns, _layoutMode == LayoutKind.Columns);
        Highlight(BtnLayoutSplit, _layoutMode == LayoutKind.Split);
    }

    /// <summary>
    /// Stacked keeps Source collapsed to a slim bar while files are loaded.
    /// </summary>
    private void UpdateStackedCollapse()
    {
        if (StackedSourceCard == null || StackedSlimBar == null) return;

        // The card collapses only in Stacked mode, with files loaded, and when the user has not
        // expanded it. The collapse link appears in the opposite case, when it is expanded.
        var hasFiles = _rootFolder != null && CountFilesInFolder(_rootFolder) > 0;
        var collapsed = _layoutMode == LayoutKind.Stacked && hasFiles && !_sourceExpanded;

        StackedSlimBar.Visibility = collapsed ? Visibility.Visible : Visibility.Collapsed;
        StackedSourceCard.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
        StackedCollapseLink.Visibility =
            _layoutMode == LayoutKind.Stacked && hasFiles && _sourceExpanded
                ? Visibility.Visible
                : Visibility.Collapsed;

        if (collapsed && _rootFolder != null)
        {
            var total = CountFilesInFolder(_rootFolder);
            var selected = _rootFolder.SelectedFileCount;
            // Example: with 40 files and 12 selected, the text is "12 of 40 files selected". With
            // all 40 selected, it reads "40 files selected".
            StackedSlimText.Text = selected == total
                ? $"{total} files selected"
                : $"{selected} of {total} files selected";
        }
    }

    private void StackedSlimBar_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        _sourceExpanded = true;
        UpdateStackedCollapse();
    }

    private void StackedCollapseLink_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        _sourceExpanded = false;
        UpdateStackedCollapse();
    }

    private void LayoutStacked_Click(object sender, RoutedEventArgs e)
    {
        // Choosing Stacked with nothing loaded resets the expansion, so the next load starts
        // collapsed.
        if (_rootFolder == null || CountFilesInFolder(_rootFolder) == 0)
            _sourceExpanded = false;
        ApplyLayout(LayoutKind.Stacked);
    }

    private void LayoutColumns_Click(object sender, RoutedEventArgs e) => ApplyLayout(LayoutKind.Columns);
    private void LayoutSplit_Click(object sender, RoutedEventArgs e) => ApplyLayout(LayoutKind.Split);

    /// <summary>
    /// The order matters. The engine must initialize before StartupPath is honoured, and saved
    /// settings load before shell files are flushed. Shell files are flushed even if the engine is
    /// missing. The update check is not awaited.
    /// </summary>
    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        await PmdConverter.Purchasing.PurchaseFlow.ApplyPurchaseUiAsync(
            BuyLicenseButton,
            EnterLicenseKeyButton,
            persistStoreKey: false);
        UpdateTrialBanner();
        UpdateThemeButton();

        var initialized = await _conversionService.InitializeAsync();
        if (!initialized)
        {
            StatusText.Text = Strings.Msg_EngineMissing;
        }
        else
        {
            SetIdleStatus(Strings.Main_Ready);
        }

        LoadSavedSettings();
        RefreshLifetimeTotalDisplay();
        RefreshLibraryRecents();

        await CheckForInterruptedConversionAsync();

        if (Store.StoreBootstrap.ShouldCheckForExternalUpdates && Settings.Default.CheckForUpdates)
        {
            _ = CheckForUpdatesAsync();
        }

        await FlushShellPathsAsync();

        if (!string.IsNullOrEmpty(StartupPath) && initialized)
        {
            if (Directory.Exists(StartupPath))
                ScanDirectory(StartupPath);
            else if (File.Exists(StartupPath))
                await LoadSingleFile(StartupPath);
        }

        // Onboarding shows only on a first-run state: not completed, and with no saved source or
        // output directory.
        if (!Settings.Default.OnboardingCompleted &&
            string.IsNullOrWhiteSpace(Settings.Default.LastSourceDirectory) &&
            string.IsNullOrWhiteSpace(Settings.Default.LastOutputDirectory))
        {
            await ShowOnboardingAsync();
        }
    }

    private ConverterUiTour? _uiTour;

    private void ShowOnboardingTour()
    {
        // Any earlier tour is disposed first so that only one overlay exists. The completion
        // callback marks onboarding done and saves it, and the task from Start is not awaited.
        _uiTour?.Dispose();
        _uiTour = new ConverterUiTour(
            this,
            new ConverterUiTour.ChromeText(
                Strings.Onboarding_StepFormat,
                Strings.Skip,
                Strings.Back,
                Strings.Next,
                Strings.Done,
                Strings.Tour_GraphicKeepBoth,
                Strings.Tour_GraphicReplace,
                Strings.Tour_GraphicKeepFolders),
        [
            new ConverterUiTour.Step(
                Strings.Tour_WelcomeTitle,
                Strings.Tour_WelcomeBody),
            new ConverterUiTour.Step(
                Strings.Tour_DropTitle,
                Strings.Tour_DropBody,
                BrowseSourceButtons,
                DropZone),
            new ConverterUiTour.Step(
                Strings.Tour_FilesTitle,
                Strings.Tour_FilesBody,
                SecFiles)
            {
                PlaceAbove = true,
            },
            new ConverterUiTour.Step(
                Strings.Tour_FormatsTitle,
                Strings.Tour_FormatsBody,
                FormatPanel),
            new ConverterUiTour.Step(
                Strings.Tour_DestinationTitle,
                Strings.Tour_DestinationBody,
                ModeAlongside,
                ModeReplace,
                ModeMirror)
            {
                ShowDestinationGraphic = true,
                PlaceAbove = true,
            },
            new ConverterUiTour.Step(
                Strings.Tour_ConvertTitle,
                Strings.Tour_ConvertBody,
                ConvertButtonRing)
            {
                PlaceAbove = true,
            },
        ],
            () =>
            {
                Settings.Default.OnboardingCompleted = true;
                Settings.Default.Save();
            });
        _ = _uiTour.Start();
    }

    private async Task ShowOnboardingAsync()
    {
        ShowOnboardingTour();
        // Returns as soon as the tour is started. The tour runs on its own afterwards.
        await Task.CompletedTask;
    }

#pragma warning disable CS0618
    private async Task ShowOnboardingWizardAsync()
    {
        var dialog = new OnboardingWizardWindow { Owner = this };
        var done = dialog.ShowDialog() == true;
        // DontShowAgain is stored whether or not the wizard finished. The answers are applied only
        // when ShowDialog returns true.
        Settings.Default.OnboardingCompleted = dialog.DontShowAgain;
        Settings.Default.Save();
        if (done)
            await ApplyOnboardingAnswersAsync(dialog.Answers);
    }
#pragma warning restore CS0618

}
