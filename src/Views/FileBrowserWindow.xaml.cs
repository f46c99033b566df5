/*
 * A modal WPF dialog for picking input files, with a folder tree on one side and the matching
 * files of the selected folder on the other. Each tree node starts with one placeholder child,
 * which is replaced by its subfolders when the node is expanded; the subfolders are listed on a
 * thread-pool task, and concurrent loads of the same node share one task through _folderLoadTasks.
 * Selecting a folder starts a cancellable background scan that the detectByContent and
 * lookInsideArchives flags filter, and a generation counter drops results from scans that a newer
 * one has replaced. The list selection is copied into SelectedFiles, which the caller reads after
 * Select sets DialogResult to true, and the preview dialog can also change that selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WpdConverter.Core.Conversion;
using WpdConverter.Core.Preview;

namespace LegacyConverter.App.Views;

public partial class FileBrowserWindow : Window
{
    /// <summary>
    /// Either a file or a folder; for a file, the window opens on its containing folder.
    /// </summary>
    private readonly string? _initialPath;
    /// <summary>
    /// Set only in the constructor; the subtitle, the scan filter and the empty-folder message all
    /// read these two flags, and both may be on at once.
    /// </summary>
    private readonly bool _detectByContent;
    private readonly bool _lookInsideArchives;
    /// <summary>
    /// The cancellation source of the current file scan; each new scan cancels and disposes the
    /// previous one before replacing it.
    /// </summary>
    private CancellationTokenSource? _panelLoadCts;
    /// <summary>
    /// Bumped once per folder scan; a scan applies its result and hides the overlay only while its
    /// own generation is still the latest.
    /// </summary>
    private int _panelLoadGeneration;

    /// <summary>Folder path plus its display name.</summary>
    private sealed record SubfolderEntry(string Path, string Name);

    /// <summary>
    /// Nodes whose inner load is running; a failed Add turns a second inner call for the same node
    /// into a no-op.
    /// </summary>
    private readonly HashSet<TreeViewItem> _loadingFolderNodes = new();
    /// <summary>
    /// The in-flight load per node, so that a later caller awaits the same task instead of listing
    /// the folder again; the entry is removed when the load ends.
    /// </summary>
    private readonly Dictionary<TreeViewItem, Task> _folderLoadTasks = new();

    /// <summary>
    /// Rebuilt from the list selection, and emptied whenever another folder is loaded, so it only
    /// ever holds paths from the folder shown.
    /// </summary>
    public List<string> SelectedFiles { get; private set; } = new();

    public FileBrowserWindow(string? initialPath = null, bool detectByContent = false, bool lookInsideArchives = false)
    {
        InitializeComponent();
        App.HookTitleBarTheme(this);
        _initialPath = initialPath;
        _detectByContent = detectByContent;
        _lookInsideArchives = lookInsideArchives;
        Loaded += FileBrowserWindow_Loaded;
    }

    private void FileBrowserWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Content detection takes precedence over archives for the subtitle; with neither flag
        // set, the subtitle stays as defined in XAML.
        if (_detectByContent)
        {
            SubtitleText.Text = LegacyConverter.App.Localization.Strings.FileBrowser_DetectSubtitle;
        }
        else if (_lookInsideArchives)
        {
            SubtitleText.Text = $"Browse folders — {App.Product.SourceFormatLabel} files and archives " +
                                "(ZIP, 7z, RAR, TAR, GZIP, BZ2, XZ, LZIP, Zstandard, WIM) are shown";
        }

        // The drive nodes must exist first, because NavigateToPathAsync starts its search from the
        // root items of the tree.
        LoadDrives();

        // Navigate to initial path if provided
        if (!string.IsNullOrEmpty(_initialPath))
        {
            var pathToNavigate = _initialPath;
            if (File.Exists(_initialPath))
            {
                pathToNavigate = Path.GetDirectoryName(_initialPath);
            }

            if (!string.IsNullOrEmpty(pathToNavigate) && Directory.Exists(pathToNavigate))
            {
                // Started without awaiting, so the window shows while the tree is expanded step by
                // step.
                _ = NavigateToPathAsync(pathToNavigate);
            }
        }
    }

    private void LoadDrives()
    {
        FolderTreeView.Items.Clear();

        // Add local drives
        foreach (var drive in DriveInfo.GetDrives())
        {
            // Drives that are not ready are skipped; reading VolumeLabel on such a drive throws.
            if (!drive.IsReady) continue;

            var item = new TreeViewItem();
            item.Header = CreateFolderHeader($"💾 {drive.Name}", drive.VolumeLabel);
            // Every real folder node stores its full path in Tag; navigation and loading find
            // nodes by comparing against this string.
            item.Tag = drive.RootDirectory.FullName;

            // Add placeholder for lazy loading subfolders
            item.Items.Add(new TreeViewItem { Header = LegacyConverter.App.Localization.Strings.Folder_Loading });
            item.Expanded += FolderItem_Expanded;

            FolderTreeView.Items.Add(item);
        }

        // Add common folders
        AddSpecialFolder("📁 Documents", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
        AddSpecialFolder("🖥️ Desktop", Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
        // Environment.SpecialFolder has no Downloads entry, so the path is built under the user
        // profile and skipped if it does not exist.
        AddSpecialFolder("📥 Downloads", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"));
    }

    private void AddSpecialFolder(string name, string path)
    {
        if (!Directory.Exists(path)) return;

        var item = new TreeViewItem();
        item.Header = CreateFolderHeader(name, "");
        item.Tag = path;

        item.Items.Add(new TreeViewItem { Header = LegacyConverter.App.Localization.Strings.Folder_Loading });
        item.Expanded += FolderItem_Expanded;

        FolderTreeView.Items.Add(item);
    }

    private TextBlock CreateFolderHeader(string name, string? subtext)
    {
        // For example, name "💾 C:\" with label "System" gives "💾 C:\  (System)"; an empty or null
        // label leaves the name alone.
        var displayText = string.IsNullOrEmpty(subtext) ? name : $"{name}  ({subtext})";
        return new TextBlock
        {
            Text = displayText,
            VerticalAlignment = VerticalAlignment.Center
        };
    }

    /// <summary>
    /// Folder nodes have a string Tag and a TextBlock header, so only placeholder-like items match;
    /// the disabled "Unable to load folders" item matches too, so a failed node is tried again the
    /// next time it is expanded.
    /// </summary>
    private static bool IsLoadingPlaceholder(TreeViewItem item) =>
        item.Tag == null && item.Header is string;

    private void FolderItem_Expanded(object sender, RoutedEventArgs e)
    {
        if (sender is not TreeViewItem item) return;
        if (item.Tag is not string path) return;

        // Load subfolders if not already loaded
        if (item.Items.Count == 1 &&
            item.Items[0] is TreeViewItem child &&
            IsLoadingPlaceholder(child))
        {
            StartLoadingSubfolders(item, path);
        }
    }

    private void StartLoadingSubfolders(TreeViewItem parent, string path)
    {
        // Not awaited; the inner method catches its own failures and turns them into an error
        // child.
        _ = LoadSubfoldersCoreAsync(parent, path);
    }

    private async Task LoadSubfoldersCoreAsync(TreeViewItem parent, string path)
    {
        // A load for this node is already running, so this call only waits for it to finish.
        if (_folderLoadTasks.TryGetValue(parent, out var inFlight))
        {
            await inFlight;
            return;
        }

        var task = LoadSubfoldersCoreInnerAsync(parent, path);
        // Stored before the first await, so a caller that arrives while the listing runs finds it
        // and joins it.
        _folderLoadTasks[parent] = task;

        try
        {
            await task;
        }
        finally
        {
            // Removed whether the load succeeded or not, so the map does not keep finished nodes.
            _folderLoadTasks.Remove(parent);
        }
    }

    private async Task LoadSubfoldersCoreInnerAsync(TreeViewItem parent, string path)
    {
        if (!_loadingFolderNodes.Add(parent))
        {
            return;
        }

        try
        {
            // The directory listing runs off the UI thread; the continuation resumes on the UI
            // thread, where the tree items may be changed.
            var subfolders = await Task.Run(() => EnumerateSubfolders(path));
            if (!_loadingFolderNodes.Contains(parent)) return;

            // Clearing removes the placeholder before the real children are added.
            parent.Items.Clear();
            foreach (var folder in subfolders)
            {
                var subItem = new TreeViewItem();
                subItem.Header = CreateFolderHeader($"📁 {folder.Name}", null);
                subItem.Tag = folder.Path;
                // Each new child gets its own placeholder, so the tree is filled in only one level
                // per expansion.
                subItem.Items.Add(new TreeViewItem { Header = LegacyConverter.App.Localization.Strings.Folder_Loading });
                subItem.Expanded += FolderItem_Expanded;
                parent.Items.Add(subItem);
            }
        }
        catch
        {
            // Any failure replaces the children with one disabled item, which still counts as a
            // placeholder for a later retry.
            parent.Items.Clear();
            parent.Items.Add(new TreeViewItem { Header = "Unable to load folders", IsEnabled = false });
        }
        finally
        {
            _loadingFolderNodes.Remove(parent);
        }
    }

    /// <summary>
    /// Returns the visible subfolders sorted by name, skipping hidden, system and package
    /// directories. A failure on one entry skips only that entry. Because OrderBy reads the whole
    /// listing before sorting, a failure to list the folder leaves the result empty.
    /// </summary>
    private static List<SubfolderEntry> EnumerateSubfolders(string path)
    {
        var folders = new List<SubfolderEntry>();
        try
        {
            foreach (var dir in Directory.EnumerateDirectories(path).OrderBy(d => Path.GetFileName(d)))
            {
                try
                {
                    var dirInfo = new DirectoryInfo(dir);
                    if ((dirInfo.Attributes & FileAttributes.Hidden) != 0 ||
                        (dirInfo.Attributes & FileAttributes.System) != 0)
                        continue;

                    // Package directories stay out of the tree; the file scan adds the matching
                    // ones to the file list instead.
                    if (IWorkFormats.IsPackageDirectory(dir))
                        continue;

                    folders.Add(new SubfolderEntry(dir, dirInfo.Name));
                }
                catch { }
            }
        }
        catch { }

        return folders;
    }

    private void FolderTreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // NewValue can be null or a placeholder item, and neither carries a path.
        if (e.NewValue is not TreeViewItem item) return;
        if (item.Tag is not string path) return;

        LoadFileList(path);
    }

    private async void LoadFileList(string path)
    {
        // The generation is taken before the overlay starts, so any later call makes this scan's
        // result stale.
        var generation = Interlocked.Increment(ref _panelLoadGeneration);
        var cts = BeginPanelLoad(LegacyConverter.App.Localization.Strings.Status_ScanningFolder, path);

        // The old list and selection are cleared right away, so files from the previous folder
        // can't stay selected while the new scan runs.
        FileListBox.Items.Clear();
        SelectedFiles.Clear();
        UpdateSelectedFilesDisplay();
        UpdatePreviewButton();
        FileListBox.Visibility = Visibility.Collapsed;
        NoFilesText.Visibility = Visibility.Collapsed;
        FileCountText.Text = "";

        FileListScanResult result;
        try
        {
            // The token goes both to Task.Run and into the scan, which checks it between
            // extensions, files and packages.
            result = await Task.Run(() => ScanFilesInFolder(path, cts.Token), cts.Token);
        }
        catch (OperationCanceledException)
        {
            // A cancelled scan returns without hiding the overlay, because the newer scan that
            // cancelled it now owns the overlay.
            return;
        }

        // The scan may finish after a newer one has started; its result is then dropped instead of
        // overwriting the newer list.
        if (generation != _panelLoadGeneration || cts.Token.IsCancellationRequested)
        {
            return;
        }

        if (result.ErrorMessage != null)
        {
            FileListBox.Visibility = Visibility.Collapsed;
            NoFilesText.Visibility = Visibility.Visible;
            NoFilesText.Text = result.ErrorMessage;
            FileCountText.Text = "";
        }
        else if (result.Files.Count > 0)
        {
            foreach (var file in result.Files)
            {
                FileListBox.Items.Add(file);
            }

            NoFilesText.Visibility = Visibility.Collapsed;
            FileListBox.Visibility = Visibility.Visible;
            // The singular and plural texts are chosen by count: one file uses FileCountOne, any
            // other count uses FileCountMany.
            FileCountText.Text = result.Files.Count == 1
                ? string.Format(LegacyConverter.App.Localization.Strings.FileBrowser_FileCountOne, result.Files.Count)
                : string.Format(LegacyConverter.App.Localization.Strings.FileBrowser_FileCountMany, result.Files.Count);
        }
        else
        {
            FileListBox.Visibility = Visibility.Collapsed;
            NoFilesText.Visibility = Visibility.Visible;
            // With several flags set, the archive message wins over the detection message, and the
            // plain message is used only when both flags are off.
            NoFilesText.Text = _lookInsideArchives
                ? $"No {App.Product.SourceFormatLabel} files or archives in this folder"
                : _detectByContent
                    ? LegacyConverter.App.Localization.Strings.FileBrowser_NoDetected
                    : LegacyConverter.App.Localization.Strings.FileBrowser_NoFiles;
            FileCountText.Text = "";
        }

        UpdatePreviewButton();
        // Hides the overlay only if no newer scan started while the list was being filled.
        EndPanelLoad(generation);
    }

    /// <summary>
    /// Cancels and disposes the previous scan's source, then shows the overlay with the status and
    /// an optional detail line.
    /// </summary>
    private CancellationTokenSource BeginPanelLoad(string status, string? detail)
    {
        _panelLoadCts?.Cancel();
        _panelLoadCts?.Dispose();
        _panelLoadCts = new CancellationTokenSource();
        ScanningStatusText.Text = status;
        ScanningDetailText.Text = detail ?? "";
        ScanningOverlay.Visibility = Visibility.Visible;
        _ = Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);
        return _panelLoadCts;
    }

    private void EndPanelLoad(int generation)
    {
        if (generation == _panelLoadGeneration)
        {
            ScanningOverlay.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Runs on a thread-pool thread and touches no controls. A folder that is itself a matching
    /// package is returned as a single item. Otherwise it gathers the top-level candidate files,
    /// filters them, adds matching package and TeX project folders, and sorts everything by name.
    /// Cancellation propagates, and any other failure becomes an empty list with a message.
    /// </summary>
    private FileListScanResult ScanFilesInFolder(string path, CancellationToken cancellationToken)
    {
        try
        {
            // The selected folder is itself a package with an input extension, so it is offered as
            // the one file to pick.
            if (IWorkFormats.IsPackageDirectory(path) && App.Product.HasInputExtension(path))
            {
                return new FileListScanResult(new List<FileItem>
                {
                    new()
                    {
                        FullPath = path,
                        Name = Path.GetFileName(path),
                        SizeFormatted = FormatFileSize(IWorkFormats.GetContentLength(path))
                    }
                }, null);
            }

            IEnumerable<string> allFiles;
            if (_detectByContent || _lookInsideArchives)
            {
                // Content and archive modes need every file, because a match there does not depend
                // on an input extension alone.
                allFiles = Directory.GetFiles(path, "*", SearchOption.TopDirectoryOnly);
            }
            else
            {
                // A file can match more than one extension pattern, so paths are deduplicated
                // case-insensitively, keeping the order in which they were first found.
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var paths = new List<string>();

                foreach (var extension in GetDiscoveryExtensions())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    foreach (var file in Directory.GetFiles(path, $"*{extension}", SearchOption.TopDirectoryOnly))
                    {
                        if (seen.Add(file))
                            paths.Add(file);
                    }
                }

                allFiles = paths;
            }

            // Companion-only files and files inside packages are dropped first. Then a file is
            // kept for an input extension, for an archive that is not a TeX project archive when
            // archives are on, or for a signature match when detection is on. The lazy chain runs
            // at ToList, checking cancellation once per file.
            var files = allFiles
                .Where(f => !CompanionInputFiles.IsCompanionOnly(f))
                .Where(f => !IWorkFormats.IsInsidePackage(f))
                .Where(f =>
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (App.Product.HasInputExtension(f)) return true;
                    if (_lookInsideArchives && ArchiveFormats.IsArchiveFile(f) &&
                        !LatexDocumentConverter.IsTexProjectArchive(f))
                        return true;
                    if (_detectByContent && App.Product.MatchesSignature(f)) return true;
                    return _detectByContent && App.Product.UseFormatRegistry &&
                           FormatRegistry.MatchesContentSignature(f);
                })
                .Select(f => new FileInfo(f))
                .OrderBy(f => f.Name)
                .Select(f => new FileItem
                {
                    FullPath = f.FullName,
                    Name = f.Name,
                    SizeFormatted = FormatFileSize(f.Length)
                })
                .ToList();

            // Both enumerators yield nothing unless the format registry is in use, and the folders
            // found are added after the plain files.
            foreach (var package in EnumerateIWorkPackages(path).Concat(EnumerateTexProjectFolders(path)))
            {
                cancellationToken.ThrowIfCancellationRequested();
                files.Add(new FileItem
                {
                    FullPath = package,
                    Name = Path.GetFileName(package),
                    SizeFormatted = FormatFileSize(IWorkFormats.IsPackageDirectory(package)
                        ? IWorkFormats.GetContentLength(package)
                        : GetDirectoryByteSize(package))
                });
            }

            // The final case-insensitive ordinal sort puts the folder entries among the files by
            // name.
            files = files.OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase).ToList();

            return new FileListScanResult(files, null);
        }
        catch (OperationCanceledException)
        {
            // Rethrown so that LoadFileList sees the cancellation and does not show a "Cannot
            // access" message.
            throw;
        }
        catch (Exception ex)
        {
            // For example, a folder that can't be read gives an empty list and "Cannot access: "
            // followed by the exception message.
            return new FileListScanResult(new List<FileItem>(), $"Cannot access: {ex.Message}");
        }
    }

    /// <summary>
    /// With the registry in use, the compound extensions are also searched by pattern in the
    /// extension-only mode.
    /// </summary>
    private static IEnumerable<string> GetDiscoveryExtensions()
    {
        if (!App.Product.UseFormatRegistry)
            return App.Product.InputExtensions;

        return App.Product.InputExtensions.Concat(IWorkFormats.CompoundExtensions);
    }

    /// <summary>
    /// Yields the direct subfolders that are packages with an input extension. C# forbids yield
    /// return inside a try that has a catch, so only getting the enumerable is guarded; an error
    /// while iterating reaches the caller's catch.
    /// </summary>
    private static IEnumerable<string> EnumerateIWorkPackages(string folderPath)
    {
        if (!App.Product.UseFormatRegistry) yield break;

        IEnumerable<string> dirs;
        try
        {
            dirs = Directory.EnumerateDirectories(folderPath);
        }
        catch
        {
            yield break;
        }

        foreach (var dir in dirs)
        {
            if (!IWorkFormats.IsPackageDirectory(dir)) continue;
            if (!App.Product.HasInputExtension(dir)) continue;
            yield return dir;
        }
    }

    private static IEnumerable<string> EnumerateTexProjectFolders(string folderPath)
    {
        if (!App.Product.UseFormatRegistry) yield break;

        IEnumerable<string> dirs;
        try
        {
            dirs = Directory.EnumerateDirectories(folderPath);
        }
        catch
        {
            yield break;
        }

        foreach (var dir in dirs)
        {
            if (!LatexDocumentConverter.IsTexProjectDirectory(dir)) continue;
            if (!App.Product.HasInputExtension(dir)) continue;
            yield return dir;
        }
    }

    /// <summary>
    /// Sums the lengths of all files beneath the folder; any failure makes the whole result 0,
    /// which is shown as "0 B".
    /// </summary>
    private static long GetDirectoryByteSize(string path)
    {
        try
        {
            return Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories)
                .Sum(f => new FileInfo(f).Length);
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Rebuilt from the current list selection on every change, so it always matches the list box.
    /// </summary>
    private void FileListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        SelectedFiles.Clear();
        foreach (var item in FileListBox.SelectedItems)
        {
            if (item is FileItem file)
            {
                SelectedFiles.Add(file.FullPath);
            }
        }
        UpdateSelectedFilesDisplay();
        UpdatePreviewButton();
    }

    private void UpdatePreviewButton()
    {
        if (PreviewButton == null) return;
        // Depends on the listed files rather than the selection: the button is enabled when any
        // file in the folder can be previewed.
        PreviewButton.IsEnabled = PreviewableFileItems().Count > 0;
    }

    private List<FileItem> PreviewableFileItems() =>
        FileListBox.Items.OfType<FileItem>()
            .Where(f => FilePreviewService.IsPreviewable(f.FullPath))
            .ToList();

    private void FileListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (FileListBox.SelectedItem is FileItem item && FilePreviewService.IsPreviewable(item.FullPath))
        {
            OpenPreviewFor(item.FullPath);
        }
    }

    private void Preview_Click(object sender, RoutedEventArgs e)
    {
        // Prefers the first previewable file in the selection, and falls back to the first
        // previewable file in the list.
        var item = FileListBox.SelectedItems.OfType<FileItem>()
                       .FirstOrDefault(f => FilePreviewService.IsPreviewable(f.FullPath))
                   ?? PreviewableFileItems().FirstOrDefault();
        if (item != null)
            OpenPreviewFor(item.FullPath);
    }

    /// <summary> Open the in-app preview starting at <paramref name="startPath"/>, navigable across the folder's previewable files. </summary>
    private void OpenPreviewFor(string startPath)
    {
        // The preview steps through every previewable file in list order, not only the selected
        // ones.
        var paths = PreviewableFileItems().Select(f => f.FullPath).ToList();
        if (paths.Count == 0)
            return;

        // FindIndex returns -1 when the start path is not among them, and Math.Max clamps that to
        // the first file.
        var index = Math.Max(0, paths.FindIndex(p => string.Equals(p, startPath, StringComparison.OrdinalIgnoreCase)));
        // A copy of the selection is handed to the dialog; whatever the set holds after the dialog
        // closes becomes the list selection.
        var selection = new HashSet<string>(SelectedFiles, StringComparer.OrdinalIgnoreCase);

        var dialog = new PreviewDialog(paths, index, selection) { Owner = this };
        dialog.ShowDialog();

        ApplySelectionFromPreview(selection);
    }

    /// <summary> Mirror the preview dialog's selection into the list box and dialog result. </summary>
    private void ApplySelectionFromPreview(HashSet<string> selection)
    {
        // The handler is detached while items are added one by one, and SelectedFiles is rebuilt
        // once afterwards instead.
        FileListBox.SelectionChanged -= FileListBox_SelectionChanged;
        FileListBox.SelectedItems.Clear();

        foreach (var item in FileListBox.Items.OfType<FileItem>())
        {
            if (selection.Contains(item.FullPath))
                FileListBox.SelectedItems.Add(item);
        }

        FileListBox.SelectionChanged += FileListBox_SelectionChanged;

        SelectedFiles.Clear();
        // Built from the list box, so paths in the set that are not in the current list are
        // dropped.
        SelectedFiles.AddRange(FileListBox.SelectedItems.OfType<FileItem>().Select(f => f.FullPath));
        UpdateSelectedFilesDisplay();
    }

    private void UpdateSelectedFilesDisplay()
    {
        if (SelectedFiles.Count == 0)
        {
            SelectedFilesText.Text = "(none)";
            SelectButton.IsEnabled = false;
        }
        else if (SelectedFiles.Count == 1)
        {
            SelectedFilesText.Text = Path.GetFileName(SelectedFiles[0]);
            SelectButton.IsEnabled = true;
        }
        else
        {
            SelectedFilesText.Text = $"{SelectedFiles.Count} files selected";
            SelectButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// The resulting SelectionChanged event updates SelectedFiles and the buttons.
    /// </summary>
    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        FileListBox.SelectAll();
    }

    private void SelectNone_Click(object sender, RoutedEventArgs e)
    {
        FileListBox.UnselectAll();
    }

    /// <summary>
    /// Walks the tree one path segment at a time, loading each level before searching it. For
    /// example, "C:\Data\Reports" splits into C:, Data and Reports, and the tags matched are "C:\",
    /// "C:\Data" and then "C:\Data\Reports". The deepest node found is selected, which loads its
    /// file list.
    /// </summary>
    private async Task NavigateToPathAsync(string path)
    {
        // Split path into segments
        var parts = path.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
        // A path made only of separators yields no segments.
        if (parts.Length == 0) return;

        // Find the root drive in tree
        var rootPath = parts[0] + "\\";
        TreeViewItem? currentItem = null;

        foreach (TreeViewItem item in FolderTreeView.Items)
        {
            if (item.Tag is string tag && tag.Equals(rootPath, StringComparison.OrdinalIgnoreCase))
            {
                currentItem = item;
                break;
            }
        }

        // The drive is not in the tree, for example because it was not ready or the path has no
        // drive letter.
        if (currentItem == null) return;

        var currentPath = rootPath;
        // Setting IsExpanded raises Expanded, which starts the load; the next await then joins
        // that same task through _folderLoadTasks.
        currentItem.IsExpanded = true;
        await EnsureSubfoldersLoadedAsync(currentItem, currentPath);

        // Navigate through each subfolder
        for (int i = 1; i < parts.Length; i++)
        {
            currentPath = Path.Combine(currentPath, parts[i]);

            TreeViewItem? found = null;
            foreach (TreeViewItem item in currentItem.Items)
            {
                if (item.Tag is string tag && tag.Equals(currentPath, StringComparison.OrdinalIgnoreCase))
                {
                    found = item;
                    break;
                }
            }

            // The segment is not in the tree (hidden, system, a package, or gone), so the walk
            // stops at the last folder it found.
            if (found == null) break;

            found.IsExpanded = true;
            await EnsureSubfoldersLoadedAsync(found, currentPath);
            currentItem = found;
        }

        // Select the final item
        if (currentItem != null)
        {
            // Selecting the node raises SelectedItemChanged, which scans its files into the list.
            currentItem.IsSelected = true;
            currentItem.BringIntoView();
            FolderTreeView.Focus();
        }
    }

    /// <summary>
    /// Returns a finished task when the node was already loaded, including one that loaded to no
    /// children.
    /// </summary>
    private Task EnsureSubfoldersLoadedAsync(TreeViewItem item, string path)
    {
        if (item.Items.Count == 1 &&
            item.Items[0] is TreeViewItem child &&
            IsLoadingPlaceholder(child))
        {
            return LoadSubfoldersCoreAsync(item, path);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// For example, 512 gives "512 B", 1536 gives "1.5 KB" and 5242880 gives "5.0 MB"; there is no
    /// larger unit, and the decimal separator follows the current culture.
    /// </summary>
    private static string FormatFileSize(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F1} KB";
        return $"{bytes / (1024.0 * 1024.0):F1} MB";
    }

    private void Select_Click(object sender, RoutedEventArgs e)
    {
        // The caller reads SelectedFiles only after this true result.
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// One row in the file list; FullPath identifies the item for selection, preview and the
    /// result, and the size text is formatted in advance.
    /// </summary>
    public class FileItem
    {
        public string FullPath { get; set; } = "";
        public string Name { get; set; } = "";
        public string SizeFormatted { get; set; } = "";
    }

    /// <summary>
    /// On failure, Files is empty and ErrorMessage holds the text to show; on success, ErrorMessage
    /// is null.
    /// </summary>
    private sealed record FileListScanResult(List<FileItem> Files, string? ErrorMessage);
}
