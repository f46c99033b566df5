/*
 * Handles items dropped onto the main window. Each path is sorted into candidate inputs or folders
 * to scan, and the result either replaces the source tree held in _rootFolder or is merged into
 * it. ProcessDroppedPathsAsync chooses the route: AddToExistingSelectionAsync, ScanDirectory,
 * LoadSingleFile or LoadMultipleItems. The add and multi-load routes work the same way: they split
 * archives out, group loose files into one folder node per parent directory, scan folders with the
 * shared _scanner under the scanning indicator's cancellation token, and then rebuild the tree.
 * After a tree change, RefreshFileSelectionSummary updates the counts and calls UpdateFilePreview,
 * which calls RefreshOutputPlan with every file in the tree.
 */
using Microsoft.Win32;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WpdConverter.Core.Conversion;
using LegacyConverter.App.Controls;
using LegacyConverter.App.Localization;
using LegacyConverter.App.Services;
namespace LegacyConverter.App.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Paths are tested in a fixed order: import-list file first, then directory, then plain
        /// file. So an import list is never judged by its own extension, and a directory is never
        /// treated as a file.
        /// </summary>
        private async Task ProcessDroppedPathsAsync(string[] paths)
        {
            // Read once, before any awaits. With no current tree the checkbox is ignored and the
            // drop replaces the selection.
            var isAddToExisting = AddToExistingCheckBox.IsChecked == true && _rootFolder != null;
            var wpdFiles = new List<string>();
            var folders = new List<string>();
            foreach (var path in paths)
            {
                // Paths from an import list skip the extension and content checks below. Only the
                // companion-only and exclusion filters apply to them.
                if (File.Exists(path) && ImportListReader.IsImportListFile(path))
                {
                    foreach (var listPath in ImportListReader.ReadExistingPaths(path))
                    {
                        if (!CompanionInputFiles.IsCompanionOnly(listPath) && !ScanExclusions.ShouldExcludeFile(listPath))
                            wpdFiles.Add(listPath);
                    }
                }
                else if (Directory.Exists(path))
                {
                    // Package directories that carry an input extension, and TeX project
                    // directories when the format registry is in use, become single inputs. They
                    // are not scanned as folders.
                    if (IWorkFormats.IsPackageDirectory(path) && App.Product.HasInputExtension(path))
                        wpdFiles.Add(path);
                    else if (App.Product.UseFormatRegistry && LatexDocumentConverter.IsTexProjectDirectory(path))
                        wpdFiles.Add(path);
                    else
                        folders.Add(path);
                }
                else if (File.Exists(path) && !CompanionInputFiles.IsCompanionOnly(path) && !ScanExclusions.ShouldExcludeFile(path))
                {
                    // An archive is taken whole only when looking inside archives is enabled and
                    // it is not a TeX project archive. A TeX project archive falls through to the
                    // extension test in the else branch.
                    if (LookInsideArchivesEnabled && ArchiveFormats.IsArchiveFile(path)
                        && !LatexDocumentConverter.IsTexProjectArchive(path))
                    {
                        wpdFiles.Add(path);
                    }
                    else
                    {
                        // The content signature is checked only when the extension test fails and
                        // content detection is ticked. The registry signature is consulted only
                        // when the product uses the format registry.
                        var looksGood = App.Product.HasInputExtension(path);
                        if (!looksGood && DetectByContentCheckBox.IsChecked == true)
                        {
                            looksGood = App.Product.MatchesSignature(path)
                                || (App.Product.UseFormatRegistry && FormatRegistry.MatchesContentSignature(path));
                        }
                        if (looksGood)
                            wpdFiles.Add(path);
                    }
                }
            }
            // Duplicates are removed case-insensitively, keeping the first occurrence. For
            // example, "C:\d\A.wpd" from an import list and "c:\d\a.WPD" dropped directly become
            // one entry. The folders list is not deduplicated.
            wpdFiles = wpdFiles.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (wpdFiles.Count == 0 && folders.Count == 0)
            {
                // The tip is appended only when content detection is off, because with it on there
                // is nothing more to suggest.
                var contentHint = DetectByContentCheckBox.IsChecked == true ? "" :
                    "\n\nTip: Enable \"Detect " + App.Product.SourceFormatLabel + " files by content\" to include files without a recognised extension.";
                StyledMessageBox.Show($"No valid {App.Product.SourceFormatLabel} files or folders were found in the dropped items.\n\nPlease drop {App.Product.SourceFormatLabel} files or folders containing them.{contentHint}",
                    Strings.Msg_NoValidDropTitle, MessageBoxButton.OK, MessageBoxImage.Warning, this);
                return;
            }
            // Add mode is checked before the single-item shortcuts, so even a lone folder or file
            // is merged into the tree rather than replacing it.
            if (isAddToExisting)
            {
                await AddToExistingSelectionAsync(wpdFiles, folders);
                return;
            }
            // Exactly one folder and no files: it becomes the remembered source directory and is
            // scanned the same way as a picked folder.
            if (folders.Count == 1 && wpdFiles.Count == 0)
            {
                var folder = folders[0];
                Properties.Settings.Default.LastSourceDirectory = folder;
                Properties.Settings.Default.Save();
                ScanDirectory(folder);
                return;
            }
            if (wpdFiles.Count == 1 && folders.Count == 0)
            {
                var file = wpdFiles[0];
                // For a single file, its parent directory is remembered. If GetDirectoryName
                // returns null, as for a root path, an empty string is stored instead.
                var dir = Path.GetDirectoryName(file) ?? "";
                Properties.Settings.Default.LastSourceDirectory = dir;
                Properties.Settings.Default.Save();
                await LoadSingleFile(file);
                return;
            }
            // Any other mix, such as two folders or one folder plus one file, goes to the
            // multi-item loader.
            LoadMultipleItems(wpdFiles, folders);
        }
        /// <summary>
        /// Merges new inputs into the existing tree, so _rootFolder must be non-null, which the
        /// caller guarantees. Files already in the tree are matched by full path, ignoring case,
        /// and dropped both from the loose files and from the scan results.
        /// </summary>
        private async Task AddToExistingSelectionAsync(List<string> wpdFiles, List<string> folders)
        {
            StatusText.Text = Strings.Status_AddingItems;
            var existingPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Snapshot of the tree before anything is added. New items are compared only against
            // it, not against each other.
            CollectExistingFilePaths(_rootFolder!, existingPaths);
            var newFolderInfos = new List<WpdFolderInfo>();
            var wpdFilesToAdd = wpdFiles.Where(f => !existingPaths.Contains(f)).ToList();
            // The first part of the result is treated as loose file paths. The second part is
            // added unchanged as ready-made folder nodes.
            var (looseFiles, archiveFolders) = await SplitArchivesAsync(wpdFilesToAdd);
            newFolderInfos.AddRange(archiveFolders);
            if (looseFiles.Count > 0)
            {
                // One node per parent directory. For example, C:\a\x, C:\a\y and C:\b\z give nodes
                // "a" (two files) and "b" (one file), each file pre-selected, with its name as its
                // RelativePath.
                var byFolder = looseFiles
                    .GroupBy(f => Path.GetDirectoryName(f) ?? "")
                    .ToDictionary(g => g.Key, g => g.ToList());
                foreach (var (folderPath, files) in byFolder)
                {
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
                    newFolderInfos.Add(folderInfo);
                }
            }
            if (folders.Count > 0)
            {
                // Cancelling stops the remaining folders, but folders already scanned are still
                // merged.
                var ct = await ShowScanningIndicatorAsync("Scanning folders…");
                var progress = new Progress<string>(msg => { ScanningDetailText.Text = msg; });
                foreach (var folder in folders)
                {
                    if (ct.IsCancellationRequested)
                        break;
                    var result = await _scanner.ScanAsync(folder, IncludeSubfoldersCheckBox.IsChecked == true, progress, ct, DetectByContentCheckBox.IsChecked == true,
                    LookInsideArchivesCheckBox.IsChecked == true);
                    if (result.Success && result.RootFolder != null)
                    {
                        // Pruning happens in place on the scan result, and the count is checked
                        // afterwards. A folder whose files were all already present is therefore
                        // not added.
                        RemoveDuplicateFiles(result.RootFolder, existingPaths);
                        if (result.RootFolder.TotalFileCount > 0)
                            newFolderInfos.Add(result.RootFolder);
                    }
                }
                HideScanningIndicator();
            }
            // Nothing new: only the status changes, and the existing tree is left as it is.
            if (newFolderInfos.Count == 0)
            {
                SetIdleStatus(Strings.Status_ReadyNoNew);
                return;
            }
            // The container test compares display names. If the root is already one of the two
            // synthetic containers, the new nodes become its siblings. Otherwise the old root is
            // wrapped under a new container that keeps the old root's FullPath.
            if (_rootFolder!.FolderName == Strings.Status_DroppedItems || _rootFolder.FolderName == Strings.Status_SelectedFiles)
                _rootFolder.SubFolders.AddRange(newFolderInfos);
            else
            {
                var oldRoot = _rootFolder;
                _rootFolder = new WpdFolderInfo
                {
                    FolderName = Strings.Status_DroppedItems,
                    FullPath = oldRoot.FullPath,
                    RelativePath = "",
                    IsExpanded = true,
                    Files = new List<WpdFileInfo>(),
                    SubFolders = new List<WpdFolderInfo> { oldRoot }
                };
                _rootFolder.SubFolders.AddRange(newFolderInfos);
            }
            // The tree view is cleared and rebuilt from _rootFolder. The summary is refreshed
            // before population, and the Convert button then follows the total file count.
            FileTreeView.Items.Clear();
            var totalFileCount = CountFilesInFolder(_rootFolder);
            RefreshFileSelectionSummary();
            PopulateTreeView(_rootFolder);
            ConvertButton.IsEnabled = totalFileCount > 0;
            SetIdleStatus(Strings.Main_Ready);
        }
        /// <summary>
        /// Depth-first walk adding every file path. The set's comparer comes from the caller, which
        /// is case-insensitive here.
        /// </summary>
        private void CollectExistingFilePaths(WpdFolderInfo folder, HashSet<string> paths)
        {
            foreach (var f in folder.Files)
                paths.Add(f.FullPath);
            foreach (var sub in folder.SubFolders)
                CollectExistingFilePaths(sub, paths);
        }
        /// <summary>
        /// Removes matching files from each level in place. Emptied subfolders stay in the
        /// structure.
        /// </summary>
        private void RemoveDuplicateFiles(WpdFolderInfo folder, HashSet<string> existingPaths)
        {
            folder.Files.RemoveAll(f => existingPaths.Contains(f.FullPath));
            foreach (var sub in folder.SubFolders)
                RemoveDuplicateFiles(sub, existingPaths);
        }
        /// <summary>
        /// Lets ProcessDroppedPathsAsync start the load without awaiting it, so the drop handler
        /// returns while loading continues.
        /// </summary>
        private async void LoadMultipleItems(List<string> wpdFiles, List<string> folders)
        {
            await LoadMultipleItemsAsync(wpdFiles, folders);
        }
        /// <summary>
        /// Replaces the current selection with the dropped files and folders. It shares the archive
        /// splitting and grouping steps with AddToExistingSelectionAsync but does not prune
        /// duplicates.
        /// </summary>
        private async Task LoadMultipleItemsAsync(List<string> wpdFiles, List<string> folders)
        {
            StatusText.Text = Strings.Status_LoadingDropped;
            // Disabled and cleared before the first await, so no stale tree can be converted while
            // loading runs.
            ConvertButton.IsEnabled = false;
            FileTreeView.Items.Clear();
            // Extraction roots that exist before this load are snapshotted and retired only after
            // a new root is set. When nothing is found, the early return keeps them on disk.
            var previousExtracts = ArchiveExtractor.SnapshotExtractRoots();
            var folderInfos = new List<WpdFolderInfo>();
            // The tuple is read the same way as in AddToExistingSelectionAsync: loose paths first,
            // then archive folder nodes.
            var (looseFilePaths, archiveFolders) = await SplitArchivesAsync(wpdFiles);
            folderInfos.AddRange(archiveFolders);
            if (looseFilePaths.Count > 0)
            {
                var byFolder = looseFilePaths
                    .GroupBy(f => Path.GetDirectoryName(f) ?? "")
                    .ToDictionary(g => g.Key, g => g.ToList());
                foreach (var (folderPath, files) in byFolder)
                {
                    var fileInfos = files.Select(f => new WpdFileInfo
                    {
                        FileName = Path.GetFileName(f),
                        FullPath = f,
                        RelativePath = Path.GetFileName(f),
                        Directory = folderPath,
                        FileSize = IWorkFormats.GetContentLength(f),
                        IsSelected = true
                    }).ToList();
                    var folderInfo = new WpdFolderInfo
                    {
                        FolderName = Path.GetFileName(folderPath),
                        FullPath = folderPath,
                        RelativePath = "",
                        IsExpanded = true,
                        Files = fileInfos,
                        SubFolders = new List<WpdFolderInfo>()
                    };
                    folderInfos.Add(folderInfo);
                }
            }
            if (folders.Count > 0)
            {
                var ct = await ShowScanningIndicatorAsync("Scanning folders…");
                var progress = new Progress<string>(msg => { ScanningDetailText.Text = msg; });
                foreach (var folder in folders)
                {
                    // On cancellation the remaining folders are skipped, and whatever was gathered
                    // so far is still loaded.
                    if (ct.IsCancellationRequested)
                        break;
                    var result = await _scanner.ScanAsync(folder, IncludeSubfoldersCheckBox.IsChecked == true, progress, ct, DetectByContentCheckBox.IsChecked == true,
                    LookInsideArchivesCheckBox.IsChecked == true);
                    // Any successful scan is kept, even an empty one. The zero-file case is
                    // handled by the Convert button and summary text.
                    if (result.Success && result.RootFolder != null)
                        folderInfos.Add(result.RootFolder);
                }
                HideScanningIndicator();
            }
            if (folderInfos.Count == 0)
            {
                // The tree was cleared above, so the old root goes too, as when a folder scan finds
                // nothing; its extracts stay on disk.
                _rootFolder = null;
                UpdateSourceFileCount(0);
                FileCountText.Text = Strings.Main_NoFilesFound;
                SetIdleStatus(Strings.Main_Ready);
                return;
            }
            // A single node becomes the root itself and its path is remembered. Several nodes go
            // under a "dropped items" container whose FullPath is the first node's, and in that
            // case the remembered directory is left unchanged.
            if (folderInfos.Count == 1)
            {
                _rootFolder = folderInfos[0];
                Properties.Settings.Default.LastSourceDirectory = _rootFolder.FullPath;
            }
            else
            {
                _rootFolder = new WpdFolderInfo
                {
                    FolderName = Strings.Status_DroppedItems,
                    FullPath = folderInfos[0].FullPath,
                    RelativePath = "",
                    IsExpanded = true,
                    Files = new List<WpdFileInfo>(),
                    SubFolders = folderInfos
                };
            }
            // The settings are saved in both branches. The old extracts are retired only now that
            // _rootFolder points at the new tree.
            Properties.Settings.Default.Save();
            ArchiveExtractor.RetireExtractRoots(previousExtracts);
            var totalFileCount = CountFilesInFolder(_rootFolder);
            RefreshFileSelectionSummary();
            PopulateTreeView(_rootFolder);
            ConvertButton.IsEnabled = totalFileCount > 0;
            SetIdleStatus(Strings.Main_Ready);
        }
        private void UpdateSourceFileCount(int fileCount)
        {
            // Zero or a negative value shows no count text at all.
            SourceFileCount.Text = fileCount > 0 ? $"({fileCount} files)" : "";
            UpdateFilePreview();
        }
        /// <summary>
        /// Shows selected and total counts and sets the Convert button from the selected count. A
        /// null root resets everything and collapses the source section.
        /// </summary>
        private void RefreshFileSelectionSummary()
        {
            if (_rootFolder == null)
            {
                UpdateSourceFileCount(0);
                FileCountText.Text = Strings.Main_NoFilesFound;
                ConvertButton.IsEnabled = false;
                _sourceExpanded = false;
                UpdateStackedCollapse();
                return;
            }
            var totalCount = CountFilesInFolder(_rootFolder);
            // The section is only ever expanded here, never collapsed, while a root exists.
            if (totalCount > 0)
                _sourceExpanded = true;
            var selectedCount = _rootFolder.SelectedFileCount;
            SourceFileCount.Text = selectedCount > 0 ? $"({selectedCount} files)" : "";
            // For example, 3 selected of 10 reads "3 of 10 files selected", 10 of 10 reads "10
            // files selected", and 0 total shows the no-files text.
            FileCountText.Text = totalCount == 0
                ? Strings.Main_NoFilesFound
                : selectedCount == totalCount
                    ? $"{totalCount} files selected"
                    : $"{selectedCount} of {totalCount} files selected";
            ConvertButton.IsEnabled = selectedCount > 0;
            UpdateFilePreview();
            UpdateStackedCollapse();
        }
        /// <summary>
        /// Switches between the empty drop zone and the preview panel. Count, size and dates come
        /// from the selected files only, while the output plan receives every file in the tree.
        /// </summary>
        private void UpdateFilePreview()
        {
            if (_rootFolder == null)
            {
                DropZoneDefault.Visibility = Visibility.Visible;
                FilePreviewPanel.Visibility = Visibility.Collapsed;
                return;
            }
            var allFiles = new List<WpdFileInfo>();
            CollectAllFiles(_rootFolder, allFiles);
            if (allFiles.Count == 0)
            {
                DropZoneDefault.Visibility = Visibility.Visible;
                FilePreviewPanel.Visibility = Visibility.Collapsed;
                return;
            }
            DropZoneDefault.Visibility = Visibility.Collapsed;
            FilePreviewPanel.Visibility = Visibility.Visible;
            var selectedFiles = allFiles.Where(f => f.IsSelected).ToList();
            PreviewFileCount.Text = selectedFiles.Count.ToString();
            // The sizes recorded when the tree was built are summed. No file is re-read here.
            var totalBytes = selectedFiles.Sum(f => f.FileSize);
            PreviewTotalSize.Text = FormatPreviewSize(totalBytes);
            try
            {
                // Dates are read from disk at this moment. Files that no longer exist are skipped,
                // and any exception while reading falls back to a dash.
                var dates = selectedFiles
                    .Select(f => new FileInfo(f.FullPath))
                    .Where(fi => fi.Exists)
                    .Select(fi => fi.LastWriteTime)
                    .ToList();
                if (dates.Count > 0)
                {
                    var minDate = dates.Min();
                    var maxDate = dates.Max();
                    // Within one month only that month is shown, so Mar 2019 to Nov 2019 reads
                    // "Mar 2019 – Nov 2019".
                    PreviewDateRange.Text = minDate.Year == maxDate.Year && minDate.Month == maxDate.Month
                        ? minDate.ToString("MMM yyyy")
                        : $"{minDate:MMM yyyy} – {maxDate:MMM yyyy}";
                }
                else
                {
                    PreviewDateRange.Text = "—";
                }
            }
            catch
            {
                PreviewDateRange.Text = "—";
            }
            RefreshOutputPlan(allFiles);
        }
        /// <summary>
        /// Acts only when Auto is among the checked formats, with no checked format counting as
        /// Auto. Each non-archive file whose input already matches its resolved target is
        /// deselected, and no file is ever re-selected here.
        /// </summary>
        private void DeselectAlreadyTargetFormatFiles()
        {
            if (_rootFolder == null) return;
            var enabled = GetCheckedFormats();
            if (enabled.Count == 0)
                enabled.Add(OutputFormat.Auto);
            if (!enabled.Contains(OutputFormat.Auto))
                return;
            var allFiles = new List<WpdFileInfo>();
            CollectAllFiles(_rootFolder, allFiles);
            foreach (var file in allFiles)
            {
                var smartTarget = ResolveSmartTargetForFile(file.FullPath);
                if (!file.IsFromArchive && OutputFormatExtensions.InputAlreadyMatchesTarget(file.FullPath, smartTarget))
                    file.IsSelected = false;
            }
        }
        private void RefreshOutputPlan(List<WpdFileInfo>? files = null)
        {
            // Nothing happens unless all three plan controls exist.
            if (OutputPlanBox == null || OutputPlanList == null || OutputPlanUniversalList == null)
                return;
            OutputPlanList.Children.Clear();
            OutputPlanUniversalList.Children.Clear();
            if (OutputPlanUniversalBox != null)
                OutputPlanUniversalBox.Visibility = Visibility.Collapsed;
            _outputPlanTypeRows.Clear();
            // Without an explicit list, the files are collected from the current root. With no
            // root, the box is hidden.
            if (files == null)
            {
                if (_rootFolder == null)
                {
                    OutputPlanBox.Visibility = Visibility.Collapsed;
                    return;
                }
                var discovered = new List<WpdFileInfo>();
                CollectAllFiles(_rootFolder, discovered);
                files = discovered;
            }
            // If there are neither per-type rows nor universal targets, the box is hidden and
            // nothing else changes. In that case the stored rows stay cleared.
            var (typeRows, universalTargets) = BuildOutputPlan(files);
            if (typeRows.Count == 0 && universalTargets.Count == 0)
            {
                OutputPlanBox.Visibility = Visibility.Collapsed;
                return;
            }
            _outputPlanTypeRows = typeRows;
            UpdateOutputPlanColumns();
            // Collapsed, only the first OutputPlanTypeCap rows are shown. For example, with a cap
            // of 5 and 8 rows, 5 rows appear and the toggle reads "+ 3 more file types".
            var hasOverflow = typeRows.Count > OutputPlanTypeCap;
            var visibleSpecific = !hasOverflow || _outputPlanExpanded
                ? typeRows
                : typeRows.Take(OutputPlanTypeCap);
            // Held true while rows are created. The finally block resets it even if creating a row
            // throws.
            _updatingOutputPlanCheckboxes = true;
            try
            {
                foreach (var row in visibleSpecific)
                    OutputPlanList.Children.Add(CreatePlanTypeRow(row));
                if (universalTargets.Count > 0)
                {
                    if (OutputPlanUniversalBox != null)
                    {
                        // The header reads "also export as" only when specific rows are shown
                        // above it. Otherwise it reads "export as" and the separator is hidden.
                        var showSeparator = visibleSpecific.Any();
                        OutputPlanUniversalBox.Visibility = Visibility.Visible;
                        if (OutputPlanUniversalSeparator != null)
                            OutputPlanUniversalSeparator.Visibility = showSeparator ? Visibility.Visible : Visibility.Collapsed;
                        if (OutputPlanUniversalHeader != null)
                        {
                            OutputPlanUniversalHeader.Text = showSeparator ? Strings.Main_AlsoExportAs : Strings.Main_ExportAs;
                            OutputPlanUniversalHeader.Visibility = Visibility.Visible;
                        }
                    }
                    foreach (var target in universalTargets)
                        OutputPlanUniversalList.Children.Add(CreatePlanLine(target, muted: true));
                }
            }
            finally
            {
                _updatingOutputPlanCheckboxes = false;
            }
            // The select and deselect links apply only to per-type rows, so they are hidden when
            // only universal targets exist.
            if (OutputPlanSelectAllLink != null)
                OutputPlanSelectAllLink.Visibility = typeRows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            if (OutputPlanDeselectAllLink != null)
                OutputPlanDeselectAllLink.Visibility = typeRows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            // The height cap and scrollbar apply only to the expanded list with overflow.
            // Otherwise the list grows freely with no scrollbar.
            if (_outputPlanExpanded && hasOverflow)
            {
                OutputPlanScroll.MaxHeight = 150;
                OutputPlanScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            }
            else
            {
                OutputPlanScroll.MaxHeight = double.PositiveInfinity;
                OutputPlanScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
            }
            if (hasOverflow)
            {
                OutputPlanToggle.Visibility = Visibility.Visible;
                OutputPlanToggle.Text = _outputPlanExpanded
                    ? "▴  Show fewer file types"
                    : $"▾  + {typeRows.Count - OutputPlanTypeCap} more file types";
            }
            else
            {
                OutputPlanToggle.Visibility = Visibility.Collapsed;
            }
            OutputPlanBox.Visibility = Visibility.Visible;
        }
    }
}
