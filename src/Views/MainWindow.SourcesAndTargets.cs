/*
 * Handles the purchase buttons, loading source files and folders, the scan overlay, the checkbox
 * file tree, the output folder choice, and mapping the smart-format combos to an OutputFormat. The
 * browse handlers route a selection to LoadSingleFile, LoadMultipleFiles, ScanDirectory or the
 * add-to-existing path. Each of these clears or extends the tree and may replace the WpdFolderInfo
 * model held in _rootFolder, then redraws the tree, refreshes the selection summary and enables
 * Convert. Selection state lives in the model; tree checkboxes write into it unless
 * _suppressTreeCheckEvents is set. Scans must call ShowScanningIndicatorAsync first and
 * HideScanningIndicator after, because these two share _scanCancellationTokenSource with
 * StopScan_Click.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Microsoft.Win32;
using WpdConverter.Core.Conversion;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using LegacyConverter.App.Localization;
using LegacyConverter.App.Purchasing;
using PmdConverter.Purchasing;
using WpdConverter.Core.Licensing;
using WpdConverter.Core.Preview;

namespace LegacyConverter.App.Views;

#nullable disable

public partial class MainWindow
{
	/// <summary>
	/// All five purchase buttons are switched together, so they always share one enabled state.
	/// </summary>
	private void SetPurchaseCtasEnabled(bool enabled)
	{
		BuyLicenseButton.IsEnabled = enabled;
		BuyPlusButton.IsEnabled = enabled;
		LearnAboutPlusButton.IsEnabled = enabled;
		EnterLicenseKeyButton.IsEnabled = enabled;
		ShowPurchaseChromeButton.IsEnabled = enabled;
	}

	private async void BuyLicense_Click(object sender, RoutedEventArgs e)
	{
		// Clicks during a running conversion are dropped silently, with no message.
		if (_isConversionRunning)
			return;

		try
		{
			// The store purchase routine is passed in as a delegate. The trial banner is refreshed
			// after the flow completes so it reflects any new licence. An exception from either
			// step ends in the message box below.
			await PurchaseFlow.StartUpgradeAsync(
				this,
				AppPurchaseSetup.RunStorePurchaseAsync);
			UpdateTrialBanner();
		}
		catch (Exception ex)
		{
			StyledMessageBox.Show(
				"Could not open checkout.\n\n" + ex.Message,
				"Purchase",
				MessageBoxButton.OK,
				MessageBoxImage.Information,
				this);
		}
	}

	private async void BuyPlus_Click(object sender, RoutedEventArgs e)
	{
		if (_isConversionRunning)
			return;

		try
		{
			App.EnsurePreviewConfigured();
			// ConfigureAwait(true) resumes on the UI thread, which UpdateTrialBanner needs because
			// it touches controls.
			await OpenPlusCheckoutAsync(this).ConfigureAwait(true);
			UpdateTrialBanner();
		}
		catch (Exception ex)
		{
			StyledMessageBox.Show(
				"Could not open Plus checkout.\n\n" + ex.Message,
				"Purchase",
				MessageBoxButton.OK,
				MessageBoxImage.Information,
				this);
		}
	}

	internal static Task OpenPlusCheckoutAsync(Window owner)
	{
		// The Plus product offered depends on whether the user already holds the standard
		// entitlement. The method is static so other windows can open the same checkout.
		var product = PurchaseFlow.PlusProductForEntitlement(App.HasStandardEntitlement);
		return PurchaseFlow.StartPlusPurchaseAsync(owner, product);
	}

	private void BrowseSource_Click(object sender, RoutedEventArgs e)
	{
		var dialog = new FolderBrowserWindow(Settings.Default.LastSourceDirectory)
		{
			Owner = this,
			IncludeSubfolders = IncludeSubfoldersCheckBox.IsChecked == true
		};

		// Nothing is saved or loaded unless the dialog was confirmed with a non-empty path.
		if (dialog.ShowDialog() == true && !string.IsNullOrEmpty(dialog.SelectedPath))
		{
			Settings.Default.LastSourceDirectory = dialog.SelectedPath;
			Settings.Default.Save();

			// Merging happens only when the checkbox is set and a tree already exists. Otherwise a
			// fresh scan replaces the current selection.
			if (AddToExistingCheckBox.IsChecked == true && _rootFolder != null)
				AddFolderToExistingSelection(dialog.SelectedPath);
			else
				ScanDirectory(dialog.SelectedPath);
		}
	}

	private async void BrowseFile_Click(object sender, RoutedEventArgs e)
	{
		var dialog = new FileBrowserWindow(
			Settings.Default.LastSourceDirectory,
			DetectByContentCheckBox.IsChecked == true,
			LookInsideArchivesEnabled)
		{
			Owner = this
		};

		if (dialog.ShowDialog() == true && dialog.SelectedFiles.Count > 0)
		{
			var files = dialog.SelectedFiles;
			// Only the first file's directory is remembered. A null from GetDirectoryName, as for
			// a root path, is stored as an empty string.
			var directory = Path.GetDirectoryName(files[0]) ?? "";
			Settings.Default.LastSourceDirectory = directory;
			Settings.Default.Save();

			// Add-to-existing takes precedence over the single-file versus multiple-file choice.
			if (AddToExistingCheckBox.IsChecked == true && _rootFolder != null)
				AddFilesToExistingSelection(files);
			else if (files.Count == 1)
				await LoadSingleFile(files[0]);
			else
				await LoadMultipleFiles(files);
		}
	}

	private async void AddFolderToExistingSelection(string folderPath)
	{
		// Passes the chosen folder as the only folder and no loose files to the shared merge
		// routine.
		await AddToExistingSelectionAsync(new List<string>(), new List<string> { folderPath });
	}

	private async void AddFilesToExistingSelection(List<string> filePaths)
	{
		await AddToExistingSelectionAsync(filePaths, new List<string>());
	}

	private async Task LoadMultipleFiles(List<string> filePaths)
	{
		StatusText.Text = Strings.Status_LoadingFiles;
		ConvertButton.IsEnabled = false;
		FileTreeView.Items.Clear();

		// Archive inputs are split off into ready-made folder nodes, so only plain files are
		// grouped below.
		var (plainFiles, archiveFolders) =
			await SplitArchivesAsync(filePaths, CancellationToken.None);

		// Plain files are grouped by parent directory, and every file starts selected. For
		// example, a\x, a\y and b\z give two groups: a with 2 files and b with 1 file.
		var grouped = plainFiles
			.GroupBy(f => Path.GetDirectoryName(f) ?? "")
			.ToDictionary(g => g.Key, g => g.ToList());

		var folders = new List<WpdFolderInfo>();
		foreach (var kvp in grouped)
		{
			var folderPath = kvp.Key;
			var files = kvp.Value;

			var folderInfo = new WpdFolderInfo
			{
				FolderName = Path.GetFileName(folderPath),
				FullPath = folderPath,
				RelativePath = "",
				IsExpanded = true,
				Files = files.Select(f => new WpdFileInfo
				{
					FileName = Path.GetFileName(f),
					FullPath = f,
					RelativePath = Path.GetFileName(f),
					Directory = folderPath,
					FileSize = IWorkFormats.GetContentLength(f),
					IsSelected = true
				}).ToList(),
				SubFolders = new List<WpdFolderInfo>()
			};
			folders.Add(folderInfo);
		}

		folders.AddRange(archiveFolders);

		// A single group becomes the root directly. Several groups sit under a synthetic root
		// named from Status_SelectedFiles, whose FullPath is borrowed from the first group.
		if (folders.Count == 1)
		{
			_rootFolder = folders[0];
		}
		else
		{
			_rootFolder = new WpdFolderInfo
			{
				FolderName = Strings.Status_SelectedFiles,
				FullPath = folders[0].FullPath,
				RelativePath = "",
				IsExpanded = true,
				Files = new List<WpdFileInfo>(),
				SubFolders = folders
			};
		}

		var count = CountFilesInFolder(_rootFolder);
		RefreshFileSelectionSummary();
		PopulateTreeView(_rootFolder);
		// Convert stays disabled when the counted total is zero, for example when the added
		// archive folders hold no files.
		ConvertButton.IsEnabled = count > 0;
		SetIdleStatus(Strings.Main_Ready);
	}

	private async Task LoadSingleFile(string filePath)
	{
		StatusText.Text = Strings.Status_LoadingFile;
		ConvertButton.IsEnabled = false;
		FileTreeView.Items.Clear();

		// Archives are opened only when look-inside is enabled, and TeX project archives are
		// excluded. If the archive scan returns null or no files, control falls through and the
		// archive is loaded as an ordinary file.
		if (LookInsideArchivesEnabled
			&& ArchiveFormats.IsArchiveFile(filePath)
			&& !LatexDocumentConverter.IsTexProjectArchive(filePath))
		{
			var archiveFolder = await TryScanArchiveFileAsync(
				filePath,
				null,
				CancellationToken.None);
			if (archiveFolder != null && archiveFolder.TotalFileCount > 0)
			{
				archiveFolder.IsExpanded = true;
				_rootFolder = archiveFolder;

				RefreshFileSelectionSummary();
				PopulateTreeView(_rootFolder);
				ConvertButton.IsEnabled = true;
				SetIdleStatus(Strings.Main_Ready);
				return;
			}
		}

		// Package directories and TeX project directories pass this check even though they are not
		// regular files. For any other missing path the tree is already cleared, but _rootFolder
		// is not reassigned here.
		if (!File.Exists(filePath)
			&& !IWorkFormats.IsPackageDirectory(filePath)
			&& !LatexDocumentConverter.IsTexProjectDirectory(filePath))
		{
			UpdateSourceFileCount(0);
			FileCountText.Text = Strings.Status_FileNotFound;
			SetIdleStatus(Strings.Main_Ready);
			return;
		}

		var directory = Path.GetDirectoryName(filePath) ?? "";

		var fileInfo = new WpdFileInfo
		{
			FileName = Path.GetFileName(filePath),
			FullPath = filePath,
			RelativePath = Path.GetFileName(filePath),
			Directory = directory,
			FileSize = IWorkFormats.GetContentLength(filePath),
			IsSelected = true
		};

		// The single file is wrapped in a node for its parent directory, so the tree root is
		// always a folder.
		_rootFolder = new WpdFolderInfo
		{
			FolderName = Path.GetFileName(directory),
			FullPath = directory,
			RelativePath = "",
			IsExpanded = true,
			Files = new List<WpdFileInfo> { fileInfo },
			SubFolders = new List<WpdFolderInfo>()
		};

		RefreshFileSelectionSummary();
		PopulateTreeView(_rootFolder);
		ConvertButton.IsEnabled = true;
		SetIdleStatus(Strings.Main_Ready);
	}

	private async Task<CancellationToken> ShowScanningIndicatorAsync(string message = null)
	{
		message ??= Strings.Status_ScanningForFiles;
		// Any earlier scan is cancelled and its token source disposed. Only the newest scan can
		// then be stopped from the overlay.
		_scanCancellationTokenSource?.Cancel();
		_scanCancellationTokenSource?.Dispose();
		_scanCancellationTokenSource = new CancellationTokenSource();

		ScanningStatusText.Text = message;
		ScanningDetailText.Text = "";
		StopScanButton.IsEnabled = true;
		ScanningOverlay.Visibility = Visibility.Visible;

		// Awaiting an empty Render-priority dispatcher call lets WPF draw the overlay before the
		// scan starts.
		await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);

		return _scanCancellationTokenSource.Token;
	}

	private void HideScanningIndicator()
	{
		ScanningOverlay.Visibility = Visibility.Collapsed;
		// The source is disposed without being cancelled and then cleared, so a later
		// StopScan_Click does nothing.
		_scanCancellationTokenSource?.Dispose();
		_scanCancellationTokenSource = null;
	}

	private void StopScan_Click(object sender, RoutedEventArgs e)
	{
		// Cancelling only signals the token; the scan ends when the scanner observes it. The
		// button is disabled so the request is not repeated.
		_scanCancellationTokenSource?.Cancel();
		StopScanButton.IsEnabled = false;
		ScanningStatusText.Text = Strings.Status_Stopping;
	}

	private async void ScanDirectory(string path)
	{
		StatusText.Text = Strings.Status_Scanning;
		ConvertButton.IsEnabled = false;
		FileTreeView.Items.Clear();

		// Existing extract roots are snapshotted before scanning. They are retired only if the new
		// scan succeeds, even with zero files; a failed or cancelled scan leaves them in place.
		var previousExtracts = ArchiveExtractor.SnapshotExtractRoots();

		var includeSubfolders = IncludeSubfoldersCheckBox.IsChecked == true;
		var cancellationToken = await ShowScanningIndicatorAsync(
			includeSubfolders
				? Strings.Main_ScanningSubfolders
				: Strings.Status_ScanningFolder);

		// Progress<T> created on the UI thread posts its callbacks back to that thread, so the
		// lambda may update the text blocks.
		var progress = new Progress<string>(msg =>
		{
			StatusText.Text = msg;
			ScanningDetailText.Text = msg;
		});

		var result = await _scanner.ScanAsync(
			path,
			includeSubfolders,
			progress,
			cancellationToken,
			DetectByContentCheckBox.IsChecked == true,
			LookInsideArchivesCheckBox.IsChecked == true);

		HideScanningIndicator();

		// A successful scan that finds zero files takes the else branch and reports an empty
		// folder.
		if (result.Success && result.RootFolder != null && result.TotalFiles > 0)
		{
			ArchiveExtractor.RetireExtractRoots(previousExtracts);
			_rootFolder = result.RootFolder;
			// The previous tree was cleared at the start of this method, so PopulateTreeView adds
			// a single new root.
			DeselectAlreadyTargetFormatFiles();
			RefreshFileSelectionSummary();
			PopulateTreeView(result.RootFolder);
			ConvertButton.IsEnabled = true;
			SetIdleStatus(Strings.Main_Ready);
		}
		else
		{
			if (result.Success)
				ArchiveExtractor.RetireExtractRoots(previousExtracts);
			_rootFolder = null;
			UpdateSourceFileCount(0);
			// The exact error text "Scan cancelled." maps to the stopped message. Success with no
			// files names the product's source format. Any other failure shows its error, or the
			// generic no-files text when the error is null.
			FileCountText.Text = result.Error == "Scan cancelled."
				? Strings.Status_ScanStopped
				: result.Success
					? string.Format(Strings.Folder_NoSourceInFolderFormat, App.Product.SourceFormatLabel)
					: result.Error ?? Strings.Main_NoFilesFound;
			SetIdleStatus(Strings.Main_Ready);
		}
	}

	/// <summary>
	/// This method only adds items, so callers clear FileTreeView first to avoid duplicate roots.
	/// </summary>
	private void PopulateTreeView(WpdFolderInfo folder)
	{
		var rootItem = CreateFolderTreeItem(folder);
		FileTreeView.Items.Add(rootItem);
		rootItem.IsExpanded = true;
	}

	private TreeViewItem CreateFolderTreeItem(WpdFolderInfo folder)
	{
		// The full path is used when the folder name is empty, for example for a drive root, where
		// Path.GetFileName returns "".
		var displayName = string.IsNullOrEmpty(folder.FolderName) ? folder.FullPath : folder.FolderName;
		var item = new TreeViewItem
		{
			Header = CreateFolderHeader(displayName),
			IsExpanded = folder.IsExpanded,
			Tag = folder
		};

		foreach (var file in folder.Files)
		{
			var fileItem = new TreeViewItem
			{
				Header = CreateFileHeader(file),
				Tag = file
			};
			item.Items.Add(fileItem);
		}

		foreach (var subFolder in folder.SubFolders)
		{
			// Subfolders with no files, counted recursively, are left out of the tree entirely.
			if (CountFilesInFolder(subFolder) > 0)
			{
				item.Items.Add(CreateFolderTreeItem(subFolder));
			}
		}

		return item;
	}

	private object CreateFolderHeader(string folderName)
	{
		var panel = new StackPanel { Orientation = Orientation.Horizontal };

		var iconPath = new System.Windows.Shapes.Path
		{
			Data = Geometry.Parse("M10,4H4C2.89,4 2,4.89 2,6V18A2,2 0 0,0 4,20H20A2,2 0 0,0 22,18V8C22,6.89 21.1,6 20,6H12L10,4Z"),
			Fill = (Brush)FindResource("TextPrimaryBrush"),
			Width = 16,
			Height = 16,
			Stretch = Stretch.Uniform,
			VerticalAlignment = VerticalAlignment.Center,
			Margin = new Thickness(0, 0, 6, 0)
		};

		var textBlock = new TextBlock
		{
			Text = folderName,
			VerticalAlignment = VerticalAlignment.Center
		};

		panel.Children.Add(iconPath);
		panel.Children.Add(textBlock);

		return panel;
	}

	private object CreateFileHeader(WpdFileInfo file)
	{
		var panel = new StackPanel { Orientation = Orientation.Horizontal };

		var checkbox = new CheckBox
		{
			IsChecked = file.IsSelected,
			VerticalAlignment = VerticalAlignment.Center,
			Margin = new Thickness(0, 0, 8, 0)
		};
		// Checkbox changes write straight into the WpdFileInfo. The suppress flag lets code set
		// checkbox states without altering the model or refreshing the summary.
		checkbox.Checked += (s, e) =>
		{
			if (_suppressTreeCheckEvents) return;
			file.IsSelected = true;
			RefreshFileSelectionSummary();
		};
		checkbox.Unchecked += (s, e) =>
		{
			if (_suppressTreeCheckEvents) return;
			file.IsSelected = false;
			RefreshFileSelectionSummary();
		};

		var textBlock = new TextBlock
		{
			Text = file.FileName,
			VerticalAlignment = VerticalAlignment.Center
		};

		var sizeText = new TextBlock
		{
			Text = "  (" + file.FileSizeFormatted + ")",
			VerticalAlignment = VerticalAlignment.Center,
			Opacity = 0.6
		};

		panel.Children.Add(checkbox);
		panel.Children.Add(textBlock);
		panel.Children.Add(sizeText);

		return panel;
	}

	private void BrowseOutput_Click(object sender, RoutedEventArgs e)
	{
		var dialog = new FolderBrowserWindow(Settings.Default.LastOutputDirectory)
		{
			Owner = this
		};
		// The dialog is switched to output-folder mode before it is shown. A confirmed path fills
		// the text box and is saved as the last output directory.
		dialog.ConfigureForOutputFolder();

		if (dialog.ShowDialog() == true && !string.IsNullOrEmpty(dialog.SelectedPath))
		{
			OutputPathTextBox.Text = dialog.SelectedPath;
			Settings.Default.LastOutputDirectory = dialog.SelectedPath;
			Settings.Default.Save();
		}
	}

	private void SelectAll_Click(object sender, RoutedEventArgs e)
	{
		SetAllFilesSelected(true);
	}

	private void DeselectAll_Click(object sender, RoutedEventArgs e)
	{
		SetAllFilesSelected(false);
	}

	private void ClearFiles_Click(object sender, RoutedEventArgs e)
	{
		// Clearing drops the model, empties the tree and disables Convert, leaving the same state
		// as an empty scan.
		_rootFolder = null;
		FileTreeView.Items.Clear();
		UpdateSourceFileCount(0);
		FileCountText.Text = Strings.Main_NoFilesFound;
		ConvertButton.IsEnabled = false;
		SetIdleStatus(Strings.Main_Ready);
	}

	private void SetAllFilesSelected(bool selected)
	{
		if (_rootFolder == null) return;

		// The model is changed and the tree rebuilt from it, instead of toggling each checkbox, so
		// no per-file checkbox events fire. Rebuilt items take their expansion from each folder's
		// IsExpanded.
		SetFolderFilesSelected(_rootFolder, selected);
		FileTreeView.Items.Clear();
		PopulateTreeView(_rootFolder);
		RefreshFileSelectionSummary();
	}

	private void SetFolderFilesSelected(WpdFolderInfo folder, bool selected)
	{
		foreach (var file in folder.Files)
		{
			file.IsSelected = selected;
		}

		foreach (var subFolder in folder.SubFolders)
		{
			SetFolderFilesSelected(subFolder, selected);
		}
	}

	private void Format_CheckChanged(object sender, RoutedEventArgs e)
	{
		if (_suppressFormatCheck)
			return;

		// This stops the user from unchecking the last format. If the toggle leaves no formats
		// checked, it is re-checked with _suppressFormatCheck set, so the re-entrant event returns
		// at the guard above. For example, unchecking the only checked format simply re-checks it.
		if (sender is ToggleButton cb && cb.IsChecked == false && GetCheckedFormats().Count == 0)
		{
			_suppressFormatCheck = true;
			cb.IsChecked = true;
			_suppressFormatCheck = false;
			return;
		}

		UpdateFormatLabel();
		UpdateSmartImagePanel();
		RefreshOutputPlan();
		// Formats are persisted only after settings have loaded, so the initial population does
		// not write back.
		if (_settingsLoaded)
			PersistOutputFormats();
	}

	private void UpdateSmartImagePanel()
	{
		// This guard lets the method run before the named panel is assigned.
		if (SmartImagePanel == null)
			return;

		SmartImagePanel.Visibility = FormatSmart?.IsChecked == true
			? Visibility.Visible
			: Visibility.Collapsed;
	}

	/// <summary>
	/// Each combo index maps to a format. Index 0, no selection (-1) or a null combo fall to the
	/// default. For example, index 2 gives Tiff, and a null combo gives Original.
	/// </summary>
	private OutputFormat GetSmartImageTarget() =>
		SmartImageFormatCombo?.SelectedIndex switch
		{
			1 => OutputFormat.Jpg,
			2 => OutputFormat.Tiff,
			3 => OutputFormat.Png,
			_ => OutputFormat.Original
		};

	private OutputFormat GetSmartDocumentTarget() =>
		SmartDocFormatCombo?.SelectedIndex switch
		{
			1 => OutputFormat.Pdf,
			2 => OutputFormat.Rtf,
			3 => OutputFormat.Txt,
			4 => OutputFormat.Markdown,
			_ => OutputFormat.Docx
		};

	private OutputFormat GetSmartSpreadsheetTarget() =>
		SmartSheetFormatCombo?.SelectedIndex switch
		{
			1 => OutputFormat.Xlsx,
			2 => OutputFormat.Csv,
			3 => OutputFormat.Tsv,
			4 => OutputFormat.Sqlite,
			_ => OutputFormat.Xls
		};

	private OutputFormat GetSmartDatabaseTarget() =>
		SmartDatabaseFormatCombo?.SelectedIndex switch
		{
			1 => OutputFormat.Csv,
			2 => OutputFormat.Sqlite,
			_ => OutputFormat.Xls
		};

	/// <summary>
	/// This is the inverse of GetSmartDatabaseTarget, so the indices must stay in step with it. The
	/// match is case-insensitive: "Csv" gives 1 and "sqlite" gives 2. Null, "Xls" or anything
	/// unknown gives 0.
	/// </summary>
	private static int DatabaseTargetIndex(string saved) =>
		saved?.ToLowerInvariant() switch
		{
			"csv" => 1,
			"sqlite" => 2,
			_ => 0
		};

	private OutputFormat GetSmartVideoTarget() =>
		SmartVideoFormatCombo?.SelectedIndex switch
		{
			1 => OutputFormat.Mp4,
			2 => OutputFormat.Avi,
			3 => OutputFormat.Mp3,
			4 => OutputFormat.M4a,
			_ => OutputFormat.WebM
		};

	private OutputFormat GetSmartAudioTarget() =>
		SmartAudioFormatCombo?.SelectedIndex switch
		{
			1 => OutputFormat.M4a,
			2 => OutputFormat.Flac,
			3 => OutputFormat.Wav,
			4 => OutputFormat.Ogg,
			_ => OutputFormat.Mp3
		};

	private void SmartImageFormat_Changed(object sender, SelectionChangedEventArgs e)
	{
		// The output plan refreshes on every change, including during loading. The target is saved
		// only after settings load, stored as the enum name, for example "Png".
		RefreshOutputPlan();
		if (!_settingsLoaded)
			return;
		Settings.Default.SmartImageTarget = GetSmartImageTarget().ToString();
		Settings.Default.Save();
	}

	private void SmartDocFormat_Changed(object sender, SelectionChangedEventArgs e)
	{
		// Same pattern as the image combo: the plan always refreshes, and the document target is
		// saved by enum name once settings are loaded.
		RefreshOutputPlan();
		if (!_settingsLoaded)
			return;
		Settings.Default.SmartDocumentTarget = GetSmartDocumentTarget().ToString();
		Settings.Default.Save();
	}

	private void SmartSheetFormat_Changed(object sender, SelectionChangedEventArgs e)
	{
		// Index 0 and no selection both give Xls here. The saved value is the enum name of that
		// result.
		RefreshOutputPlan();
		if (!_settingsLoaded)
			return;
		Settings.Default.SmartSpreadsheetTarget = GetSmartSpreadsheetTarget().ToString();
		Settings.Default.Save();
	}
}
