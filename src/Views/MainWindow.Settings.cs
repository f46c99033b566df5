/*
 * Moves the window's conversion options between the controls and three sources: the persisted
 * settings store, onboarding answers, and a checkpoint left by an interrupted conversion. At
 * startup a resumable checkpoint is shown in a banner. Resuming pushes its settings back into the
 * controls, records the pending files and format index in fields, then runs Convert_Click.
 * BuildCheckpointSettings writes options as the same strings ApplyCheckpointSettings and
 * LoadSavedSettings read back, so those names and the combo indexes must stay in step. The file
 * also drives the update banner and the licence banner, whose purchase chrome follows the licence
 * state, Plus entitlement and a collapsed flag.
 */
using System.Drawing.Imaging;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shell;
using WpdConverter.Core.Conversion;
using WpdConverter.Core.Licensing;
using WpdConverter.Core.Models;
using WpdConverter.Core.Services;
using LegacyConverter.App.Purchasing;

namespace LegacyConverter.App.Views;

/// <summary>
/// Main application window for LegacyConverter.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Applies onboarding choices to the controls and settings, then may load items and start a
    /// conversion. It stops early when no files or folders were given, when StartConversion is
    /// false, when loading leaves no root folder, or when the scanner finds no selected files under
    /// it.
    /// </summary>
    private async Task ApplyOnboardingAnswersAsync(OnboardingAnswers answers)
    {
        IncludeSubfoldersCheckBox.IsChecked = answers.IncludeSubfolders;
        Settings.Default.IncludeSubfolders = answers.IncludeSubfolders;

        // The four format boxes are set with the handlers held off. EnsureAtLeastOneFormatSelected
        // then runs once on the final combination rather than on each intermediate state.
        _suppressFormatCheck = true;
        FormatSmart.IsChecked = answers.Formats.Contains(OutputFormat.Auto);
        FormatPdf.IsChecked = answers.Formats.Contains(OutputFormat.Pdf);
        FormatHtml.IsChecked = answers.Formats.Contains(OutputFormat.Html);
        FormatMarkdown.IsChecked = answers.Formats.Contains(OutputFormat.Markdown);
        _suppressFormatCheck = false;
        EnsureAtLeastOneFormatSelected();
        UpdateFormatLabel();
        UpdateSmartImagePanel();

        RefreshOutputPlan(null);

        switch (answers.OutputMode)
        {
            case OutputMode.InPlaceAlongside:
                ModeAlongside.IsChecked = true;
                break;
            case OutputMode.InPlaceReplace:
                ModeReplace.IsChecked = true;
                break;
            case OutputMode.MirrorStructure:
                ModeMirror.IsChecked = true;
                break;
            default:
                // An unlisted mode throws after the subfolder and format choices have already been
                // written, so those stay applied.
                throw new ArgumentOutOfRangeException(nameof(answers), answers.OutputMode, null);
        }

        // A blank or whitespace-only directory leaves both the text box and the stored last output
        // directory unchanged.
        if (!string.IsNullOrWhiteSpace(answers.OutputDirectory))
        {
            OutputPathTextBox.Text = answers.OutputDirectory;
            Settings.Default.LastOutputDirectory = answers.OutputDirectory;
        }

        if (answers.Files.Count == 0 && answers.Folders.Count == 0)
        {
            return;
        }

        // The start checks below depend on the state this load produces, so they must run after
        // it.
        await LoadMultipleItemsAsync(answers.Files, answers.Folders);

        if (!answers.StartConversion || _rootFolder == null)
        {
            return;
        }

        var selectedFiles = _scanner.GetSelectedFiles(_rootFolder);
        if (!selectedFiles.Any())
        {
            return;
        }

        // Starts the conversion through the same handler as the Convert button, passing a fresh
        // RoutedEventArgs.
        Convert_Click(this, new RoutedEventArgs());
    }

    /// <summary>
    /// Loads the saved checkpoint for App.Product and, only if it is resumable, keeps it in
    /// _pendingResumeCheckpoint and shows the resume banner with a summary.
    /// </summary>
    private async Task CheckForInterruptedConversionAsync()
    {
        var checkpoint = await ConversionCheckpointService.LoadAsync(App.Product);
        if (!ConversionCheckpointService.IsResumable(checkpoint))
        {
            return;
        }

        _pendingResumeCheckpoint = checkpoint;
        ResumeBanner.Visibility = Visibility.Visible;

        // The ! relies on IsResumable having accepted the checkpoint. The index is clamped to the
        // last name, so FormatNames ["Pdf","Html"] with CurrentFormatIndex 5 shows "Html". An
        // empty list shows the word "conversion".
        var currentFormat = checkpoint!.FormatNames.Count > 0
            ? checkpoint.FormatNames[Math.Min(checkpoint.CurrentFormatIndex, checkpoint.FormatNames.Count - 1)]
            : "conversion";
        // StartedAt is converted to local time and shown as abbreviated month, day and 12-hour
        // time.
        ResumeBannerText.Text =
            $"Interrupted {currentFormat}: {checkpoint.RemainingCount} file(s) remaining from {checkpoint.StartedAt.ToLocalTime():MMM d, h:mm tt}.";
    }

    /// <summary>
    /// Reverses BuildCheckpointSettings by mapping stored strings back onto controls. An
    /// unrecognised mode or conflict string matches no case and leaves the current radio button as
    /// it was. Each combo maps a lower-cased name to a fixed index, with null or unknown names
    /// falling to index 0, so the combo item order must match these numbers.
    /// </summary>
    private void ApplyCheckpointSettings(ConversionCheckpointSettings settings)
    {
        if (!string.IsNullOrEmpty(settings.OutputDirectory))
        {
            OutputPathTextBox.Text = settings.OutputDirectory;
        }

        switch (settings.OutputMode)
        {
            case "InPlaceAlongside":
                ModeAlongside.IsChecked = true;
                break;
            case "InPlaceReplace":
                ModeReplace.IsChecked = true;
                break;
            case "MirrorStructure":
                ModeMirror.IsChecked = true;
                break;
        }

        switch (settings.ConflictResolution)
        {
            case "Overwrite":
                ConflictOverwrite.IsChecked = true;
                break;
            case "Skip":
                ConflictSkip.IsChecked = true;
                break;
            case "AutoRename":
                ConflictAutoRename.IsChecked = true;
                break;
        }

        KeepFolderStructureCheckBox.IsChecked = settings.KeepFolderStructure;
        PreserveMetadataCheckBox.IsChecked = settings.PreserveMetadata;
        ExtractMetadataCheckBox.IsChecked = settings.ExtractMetadata;
        // "{name}" is the stored form of "no pattern" and shows as an empty box, as does null.
        // BuildCheckpointSettings turns empty back into "{name}".
        FilenamePatternBox.Text = settings.FilenamePattern == "{name}" ? "" : (settings.FilenamePattern ?? "");
        // Matching is case-insensitive: "TIFF" gives 2. A null target skips ToLowerInvariant
        // through ?. and falls to 0.
        SmartImageFormatCombo.SelectedIndex = settings.SmartImageTarget?.ToLowerInvariant() switch
        {
            "jpg" => 1,
            "tiff" => 2,
            "png" => 3,
            _ => 0
        };
        SmartDocFormatCombo.SelectedIndex = settings.SmartDocumentTarget?.ToLowerInvariant() switch
        {
            "pdf" => 1,
            "rtf" => 2,
            "txt" => 3,
            "markdown" => 4,
            _ => 0
        };
        SmartSheetFormatCombo.SelectedIndex = settings.SmartSpreadsheetTarget?.ToLowerInvariant() switch
        {
            "xlsx" => 1,
            "csv" => 2,
            "tsv" => 3,
            "sqlite" => 4,
            _ => 0
        };
        // The database mapping goes through DatabaseTargetIndex, which LoadSavedSettings also
        // uses.
        SmartDatabaseFormatCombo.SelectedIndex = DatabaseTargetIndex(settings.SmartDatabaseTarget);
        SmartVideoFormatCombo.SelectedIndex = settings.SmartVideoTarget?.ToLowerInvariant() switch
        {
            "mp4" => 1,
            "avi" => 2,
            "mp3" => 3,
            "m4a" => 4,
            _ => 0
        };
        SmartAudioFormatCombo.SelectedIndex = settings.SmartAudioTarget?.ToLowerInvariant() switch
        {
            "m4a" => 1,
            "flac" => 2,
            "wav" => 3,
            "ogg" => 4,
            _ => 0
        };
        // Both archive radios are set from the one flag as opposites, so exactly one ends up
        // checked.
        ArchiveOutputZip.IsChecked = settings.ArchiveOutputAsZip;
        ArchiveOutputFolder.IsChecked = !settings.ArchiveOutputAsZip;

        var formats = settings.Formats;
        // An empty format list leaves the current format checkboxes untouched rather than clearing
        // them all. The handlers are held off while the boxes change one by one, or unchecking the
        // last box would check it again.
        if (formats.Count > 0)
        {
            _suppressFormatCheck = true;
            FormatSmart.IsChecked = formats.Contains("Auto");
            FormatPdf.IsChecked = formats.Contains("Pdf");
            FormatHtml.IsChecked = formats.Contains("Html");
            FormatMarkdown.IsChecked = formats.Contains("Markdown");
            _suppressFormatCheck = false;
            EnsureAtLeastOneFormatSelected();
            UpdateFormatLabel();
            UpdateSmartImagePanel();
            RefreshOutputPlan();
        }
    }

    /// <summary>
    /// Snapshots the current options into a checkpoint. Enums are stored with ToString, giving
    /// names such as "MirrorStructure" or "AutoRename" that ApplyCheckpointSettings matches
    /// literally. A missing root folder is stored as "", and an empty pattern is stored as
    /// "{name}".
    /// </summary>
    private ConversionCheckpointSettings BuildCheckpointSettings(
        string outputDir,
        bool keepFolderStructure,
        ConflictResolution conflictResolution,
        string filenamePattern,
        bool preserveMetadata,
        bool extractMetadata)
    {
        return new ConversionCheckpointSettings
        {
            RootFolderPath = _rootFolder?.FullPath ?? "",
            Formats = GetSelectedFormats().Select(f => f.ToString()).ToList(),
            OutputMode = GetSelectedOutputMode().ToString(),
            OutputDirectory = outputDir,
            KeepFolderStructure = keepFolderStructure,
            ConflictResolution = conflictResolution.ToString(),
            FilenamePattern = string.IsNullOrEmpty(filenamePattern) ? "{name}" : filenamePattern,
            PreserveMetadata = preserveMetadata,
            ExtractMetadata = extractMetadata,
            SmartImageTarget = GetSmartImageTarget().ToString(),
            SmartDocumentTarget = GetSmartDocumentTarget().ToString(),
            SmartSpreadsheetTarget = GetSmartSpreadsheetTarget().ToString(),
            SmartDatabaseTarget = GetSmartDatabaseTarget().ToString(),
            SmartVideoTarget = GetSmartVideoTarget().ToString(),
            SmartAudioTarget = GetSmartAudioTarget().ToString(),
            ArchiveOutputAsZip = GetArchiveOutputAsZip()
        };
    }

    /// <summary>
    /// Resumes the checkpoint offered by the banner. If the conversion engine fails to initialise,
    /// a warning is shown and the banner and pending checkpoint stay in place, so the user can try
    /// again. Otherwise the saved settings are applied and all resume fields are set before
    /// Convert_Click runs with the same sender and args.
    /// </summary>
    private async void ResumeConversion_Click(object sender, RoutedEventArgs e)
    {
        if (_pendingResumeCheckpoint == null)
        {
            return;
        }

        if (!await _conversionService.InitializeAsync())
        {
            StyledMessageBox.Show(
                ConversionService.BuildLibreOfficeMissingDialogMessage(App.Product),
                LegacyConverter.App.Localization.Strings.Msg_EngineMissingTitle,
                MessageBoxButton.OK,
                MessageBoxImage.Warning,
                this);
            return;
        }

        ApplyCheckpointSettings(_pendingResumeCheckpoint.Settings);
        _conversionCheckpoint = _pendingResumeCheckpoint;
        _resumeSelectedFiles = ConversionCheckpointService.GetPendingFiles(_pendingResumeCheckpoint);
        _resumeFormatIndex = _pendingResumeCheckpoint.CurrentFormatIndex;
        _isResumeConversion = true;
        ResumeBanner.Visibility = Visibility.Collapsed;
        // Clearing the pending reference makes any later click return at the null check above.
        _pendingResumeCheckpoint = null;

        Convert_Click(sender, e);
    }

    /// <summary>
    /// Discards the interrupted run: clears the stored checkpoint for App.Product as well as both
    /// in-memory references, then hides the banner.
    /// </summary>
    private void DismissResume_Click(object sender, RoutedEventArgs e)
    {
        ConversionCheckpointService.Clear(App.Product);
        _pendingResumeCheckpoint = null;
        _conversionCheckpoint = null;
        ResumeBanner.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Asks the update endpoint for the latest version. Any exception is swallowed, so a failed
    /// check just leaves the banner hidden. The download URL is kept for UpdateDownload_Click.
    /// </summary>
    private async Task CheckForUpdatesAsync()
    {
        try
        {
            var info = await UpdateChecker.CheckForUpdateAsync(
                "https://updates.example/api/version",
                "LegacyConverter-UpdateCheck");

            if (info.IsUpdateAvailable)
            {
                _updateDownloadUrl = info.DownloadUrl;
                UpdateBannerText.Text = $"🚀 Version {info.LatestVersion} is available! You have {info.CurrentVersion}.";
                UpdateBanner.Visibility = Visibility.Visible;
            }
        }
        catch { }
    }

    /// <summary>
    /// Opens the stored download URL through the shell with UseShellExecute. It does nothing when
    /// no update was found, and launch failures are ignored.
    /// </summary>
    private void UpdateDownload_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_updateDownloadUrl)) return;
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = _updateDownloadUrl,
                UseShellExecute = true
            });
        }
        catch { }
    }

    private void DismissUpdate_Click(object sender, RoutedEventArgs e)
    {
        UpdateBanner.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Copies the persisted settings into the controls at window start. Unknown stored values fall
    /// back to defaults: Alongside mode, AutoRename conflicts, Stacked layout, and index 0 for the
    /// smart combos.
    /// </summary>
    private void LoadSavedSettings()
    {
        if (!string.IsNullOrEmpty(Settings.Default.LastOutputDirectory))
            OutputPathTextBox.Text = Settings.Default.LastOutputDirectory;

        // Format checkboxes
        var savedFormats = Settings.Default.LastOutputFormats;
        // The stored list is comma-separated, and entries are trimmed, so "Pdf, Html" checks Pdf
        // and Html. A string of separators only, such as ",", yields no names and falls back to
        // Smart, as an empty string does.
        if (!string.IsNullOrEmpty(savedFormats))
        {
            var formatNames = savedFormats.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            _suppressFormatCheck = true;
            FormatSmart.IsChecked = formatNames.Contains("Auto");
            FormatPdf.IsChecked = formatNames.Contains("Pdf");
            FormatHtml.IsChecked = formatNames.Contains("Html");
            FormatMarkdown.IsChecked = formatNames.Contains("Markdown");
            _suppressFormatCheck = false;
            if (!formatNames.Any())
            {
                FormatSmart.IsChecked = true;
            }
        }
        else
        {
            FormatSmart.IsChecked = true;
        }
        EnsureAtLeastOneFormatSelected();

        SmartDocFormatCombo.SelectedIndex = Settings.Default.SmartDocumentTarget?.ToLowerInvariant() switch
        {
            "pdf" => 1,
            "rtf" => 2,
            "txt" => 3,
            "markdown" => 4,
            _ => 0
        };
        SmartSheetFormatCombo.SelectedIndex = Settings.Default.SmartSpreadsheetTarget?.ToLowerInvariant() switch
        {
            "xlsx" => 1,
            "csv" => 2,
            "tsv" => 3,
            "sqlite" => 4,
            _ => 0
        };
        SmartDatabaseFormatCombo.SelectedIndex = DatabaseTargetIndex(Settings.Default.SmartDatabaseTarget);
        LookInsideArchivesCheckBox.IsChecked = Settings.Default.LookInsideArchives;
        // Zip output is chosen when either the boolean flag is set or ArchiveOutputMode equals
        // "ReZip" ignoring case. The folder radio is its complement, with != true treating an
        // unset state as not checked.
        ArchiveOutputZip.IsChecked = Settings.Default.ArchiveOutputAsZip ||
            string.Equals(Settings.Default.ArchiveOutputMode, "ReZip", StringComparison.OrdinalIgnoreCase);
        ArchiveOutputFolder.IsChecked = ArchiveOutputZip.IsChecked != true;
        UpdateArchiveOutputDescription();
        UpdateArchiveOptionsVisibility();
        SmartImageFormatCombo.SelectedIndex = Settings.Default.SmartImageTarget?.ToLowerInvariant() switch
        {
            "jpg" => 1,
            "tiff" => 2,
            "png" => 3,
            _ => 0
        };
        SmartVideoFormatCombo.SelectedIndex = Settings.Default.SmartVideoTarget?.ToLowerInvariant() switch
        {
            "mp4" => 1,
            "avi" => 2,
            "mp3" => 3,
            "m4a" => 4,
            _ => 0
        };
        SmartAudioFormatCombo.SelectedIndex = Settings.Default.SmartAudioTarget?.ToLowerInvariant() switch
        {
            "m4a" => 1,
            "flac" => 2,
            "wav" => 3,
            "ogg" => 4,
            _ => 0
        };
        UpdateFormatLabel();
        UpdateSmartImagePanel();

        // Output mode radio buttons
        switch (Settings.Default.LastOutputMode)
        {
            case "InPlaceAlongside": ModeAlongside.IsChecked = true; break;
            case "InPlaceReplace": ModeReplace.IsChecked = true; break;
            case "MirrorStructure": ModeMirror.IsChecked = true; break;
            default: ModeAlongside.IsChecked = true; break;
        }

        // Conflict resolution radio buttons
        switch (Settings.Default.LastConflictResolution)
        {
            case "Overwrite": ConflictOverwrite.IsChecked = true; break;
            case "Skip": ConflictSkip.IsChecked = true; break;
            case "AutoRename": ConflictAutoRename.IsChecked = true; break;
            default: ConflictAutoRename.IsChecked = true; break;
        }

        // Other options
        KeepFolderStructureCheckBox.IsChecked = Settings.Default.KeepFolderStructure;
        IncludeSubfoldersCheckBox.IsChecked = Settings.Default.IncludeSubfolders;
        DetectByContentCheckBox.IsChecked = Settings.Default.DetectWpdByContent;
        CheckUpdatesToggle.IsChecked = Settings.Default.CheckForUpdates;
        var filenamePattern = Settings.Default.FilenamePattern;
        // An empty or "{name}" pattern leaves the box as it is, matching how both save paths store
        // "no pattern".
        if (!string.IsNullOrEmpty(filenamePattern) && filenamePattern != "{name}")
            FilenamePatternBox.Text = filenamePattern;
        PreserveMetadataCheckBox.IsChecked = Settings.Default.PreserveMetadata;
        ExtractMetadataCheckBox.IsChecked = Settings.Default.ExtractMetadata;

        MetadataOnlyCheckBox.IsChecked = Settings.Default.MetadataOnly;
        ExtractTextFromImagesCheckBox.IsChecked = Settings.Default.ExtractTextFromImages;
        ConvertToSrgbCheckBox.IsChecked = Settings.Default.ConvertToSrgb;
        ExtractTextFromSpeechCheckBox.IsChecked = Settings.Default.ExtractTextFromSpeech;
        ExtractEmbeddedSubtitlesCheckBox.IsChecked = Settings.Default.ExtractEmbeddedSubtitles;

        RefreshPresetDropdown();
        UpdateConflictResolutionVisibility();

        // Restore layout toggle (Stacked / Columns / Split).
        _layoutMode = Settings.Default.LayoutMode switch
        {
            "Columns" => LayoutKind.Columns,
            "Split"   => LayoutKind.Split,
            _         => LayoutKind.Stacked
        };
        ApplyLayout(_layoutMode);

        // Settings fully applied — handlers from this point on are allowed to save.
        // Everything above ran with the flag false to avoid bulk-overwriting the store.
        _settingsLoaded = true;
    }

    /// <summary>
    /// Writes the current controls back to the store and persists it with Save. Formats are joined
    /// with "," (for example "Pdf,Html"), which LoadSavedSettings splits again. Unset checkboxes
    /// are saved as false. An empty output box does not overwrite the last directory, and a blank
    /// pattern after trimming is stored as "{name}".
    /// </summary>
    private void SaveCurrentSettings()
    {
        Settings.Default.LastOutputFormats = string.Join(",", GetSelectedFormats().Select(f => f.ToString()));
        Settings.Default.LastOutputMode = GetSelectedOutputMode().ToString();
        Settings.Default.LastConflictResolution = GetSelectedConflictResolution().ToString();
        Settings.Default.KeepFolderStructure = KeepFolderStructureCheckBox.IsChecked ?? false;
        Settings.Default.IncludeSubfolders = IncludeSubfoldersCheckBox.IsChecked ?? false;
        Settings.Default.DetectWpdByContent = DetectByContentCheckBox.IsChecked ?? false;
        if (!string.IsNullOrEmpty(OutputPathTextBox.Text))
            Settings.Default.LastOutputDirectory = OutputPathTextBox.Text;
        var filenamePattern = FilenamePatternBox.Text?.Trim();
        Settings.Default.FilenamePattern = string.IsNullOrEmpty(filenamePattern) ? "{name}" : filenamePattern;
        Settings.Default.PreserveMetadata = PreserveMetadataCheckBox.IsChecked ?? false;
        Settings.Default.ExtractMetadata = ExtractMetadataCheckBox.IsChecked ?? false;

        Settings.Default.MetadataOnly = MetadataOnlyCheckBox.IsChecked ?? false;
        Settings.Default.ExtractTextFromImages = ExtractTextFromImagesCheckBox.IsChecked ?? false;
        Settings.Default.ConvertToSrgb = ConvertToSrgbCheckBox.IsChecked ?? false;
        Settings.Default.ExtractTextFromSpeech = ExtractTextFromSpeechCheckBox.IsChecked ?? false;
        Settings.Default.ExtractEmbeddedSubtitles = ExtractEmbeddedSubtitlesCheckBox.IsChecked ?? false;
        Settings.Default.Save();
    }

    /// <summary>
    /// Sets the licence banner and purchase buttons from the licence status. Licensed with Plus
    /// hides all marketing chrome and shows the library footer. Licensed without Plus offers only
    /// the Plus upgrade. Trial and Expired show both buy buttons. Any other state throws, and
    /// ApplyLibraryChrome runs after each handled case.
    /// </summary>
    internal void UpdateTrialBanner()
    {
        var status = App.LicenseManager.GetStatus();
        var hasPlus = App.HasPlusEntitlement;

        switch (status.State)
        {
            case LicenseState.Licensed:
                if (hasPlus)
                {
                    HidePurchaseMarketingChrome();
                    LibraryFooterButton.Visibility = Visibility.Visible;
                }
                else
                {
                    TrialBannerText.Text = LegacyConverter.App.Localization.Strings.Main_StandardLicensedBanner;
                    BuyLicenseButton.Visibility = Visibility.Collapsed;
                    BuyPlusButton.Visibility = Visibility.Visible;
                    BuyPlusButton.Content = PmdConverter.Purchasing.PurchaseFlow.PlusUpgradeButtonTextForEntitlement(true);
                    EnterLicenseKeyButton.Content = LegacyConverter.App.Localization.Strings.Main_EnterPlusKey;
                    LibraryFooterButton.Visibility = Visibility.Collapsed;
                    ApplyPurchaseChromeLayout(showMarketing: true);
                }
                break;
            case LicenseState.Trial:
                if (TrialBannerText is not null)
                {
                    // With a limit of 10 and 7 files left this reads "7 of 10 files remaining".
                    TrialBannerText.Text = $"📁 Trial Mode: {status.TrialFilesRemaining} of {App.LicenseManager.TrialFileLimit} files remaining";
                }
                ApplyUnlicensedPurchaseButtons();
                LibraryFooterButton.Visibility = Visibility.Collapsed;
                ApplyPurchaseChromeLayout(showMarketing: true);
                break;
            case LicenseState.Expired:
                if (TrialBannerText is not null)
                {
                    TrialBannerText.Text = "⚠️ Trial expired - Please purchase a license to continue";
                }
                ApplyUnlicensedPurchaseButtons();
                LibraryFooterButton.Visibility = Visibility.Collapsed;
                ApplyPurchaseChromeLayout(showMarketing: true);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(status.State), status.State, null);
        }

        ApplyLibraryChrome();
    }

    /// <summary>
    /// Sets both buy buttons visible with their unlicensed captions, and sets the key button to the
    /// standard key label.
    /// </summary>
    private void ApplyUnlicensedPurchaseButtons()
    {
        BuyLicenseButton.Content = PmdConverter.Purchasing.PurchaseFlow.UpgradeButtonTextWithPrice;
        BuyLicenseButton.Visibility = Visibility.Visible;
        BuyPlusButton.Visibility = Visibility.Visible;
        BuyPlusButton.Content = PmdConverter.Purchasing.PurchaseFlow.PlusUpgradeButtonTextForEntitlement(false);
        EnterLicenseKeyButton.Content = LegacyConverter.App.Localization.Strings.Main_EnterKey;
    }

    private void HidePurchaseMarketingChrome()
    {
        TrialBanner.Visibility = Visibility.Collapsed;
        ShowPurchaseChromeButton.Visibility = Visibility.Collapsed;
        HidePurchaseChromeButton.Visibility = Visibility.Collapsed;
        LearnAboutPlusButton.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Decides which purchase chrome shows. When showMarketing is false, everything is hidden.
    /// Otherwise, if the collapsed setting is on, only the Show button appears. If it is off, the
    /// banner and Learn button appear, plus the Hide button when CanCollapse allows it.
    /// </summary>
    private void ApplyPurchaseChromeLayout(bool showMarketing)
    {
        if (!showMarketing)
        {
            HidePurchaseMarketingChrome();
            return;
        }

        var collapsed = PurchaseChromeSettings.ShouldHideUnentitledMarketing;
        ShowPurchaseChromeButton.Visibility = collapsed ? Visibility.Visible : Visibility.Collapsed;
        LearnAboutPlusButton.Visibility = !collapsed ? Visibility.Visible : Visibility.Collapsed;

        if (collapsed)
        {
            TrialBanner.Visibility = Visibility.Collapsed;
            HidePurchaseChromeButton.Visibility = Visibility.Collapsed;
            return;
        }

        TrialBanner.Visibility = Visibility.Visible;
        HidePurchaseChromeButton.Visibility = PurchaseChromeSettings.CanCollapse
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// Opens the Plus page in the browser, but not while a conversion is running. If the launch
    /// throws, the URL and error message are shown, so the user can open it by hand.
    /// </summary>
    private void LearnAboutPlus_Click(object sender, RoutedEventArgs e)
    {
        if (_isConversionRunning)
        {
            return;
        }

        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = PlusUpsellWindow.MarketingUrl,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            StyledMessageBox.Show(
                "Could not open the Plus page in your browser.\n\n" +
                PlusUpsellWindow.MarketingUrl + "\n\n" + ex.Message,
                LegacyConverter.App.Localization.Strings.Msg_OpenBrowserTitle,
                MessageBoxButton.OK,
                MessageBoxImage.Information,
                this);
        }
    }

    /// <summary>
    /// Collapses the marketing chrome only when collapsing is allowed, then reruns
    /// UpdateTrialBanner so the visibility rules above take effect.
    /// </summary>
    private void HidePurchaseChrome_Click(object sender, RoutedEventArgs e)
    {
        if (!PurchaseChromeSettings.CanCollapse)
        {
            return;
        }

        PurchaseChromeSettings.IsCollapsed = true;
        UpdateTrialBanner();
    }

    /// <summary>
    /// Expanding has no CanCollapse check. It always clears the flag and rebuilds the banner.
    /// </summary>
    private void ShowPurchaseChrome_Click(object sender, RoutedEventArgs e)
    {
        PurchaseChromeSettings.IsCollapsed = false;
        UpdateTrialBanner();
    }
}
