/*
 * Builds a lazily loaded folder tree rooted at the ready drives plus Documents, Desktop and
 * Downloads, and treats PathBox as the single holder of the chosen path. Tree selection,
 * navigation and typing all write PathBox, and its TextChanged handler enables Select only for an
 * existing folder. Select_Click turns that text into SelectedPath. NavigateTo runs after Loaded
 * and again after a folder is created. It expands nodes level by level, so each expansion loads
 * the next level's children before the walk descends.
 */
using System.Windows;
using System.Windows.Controls;
using LegacyConverter.App.Localization;

namespace LegacyConverter.App.Views;

/// <summary>
/// In-app folder picker: a source folder (with "include subfolders"), an output folder (with a
/// "new folder" button) or a watch folder. Confirmed = ShowDialog() == true with SelectedPath set.
/// </summary>
public partial class FolderBrowserWindow : Window
{
    private readonly string? _initialPath;

    public FolderBrowserWindow(string? initialPath)
    {
        InitializeComponent();
        App.HookTitleBarTheme(this);
        _initialPath = initialPath;
        LoadRoots();
        // Navigation waits for Loaded so that expanding and BringIntoView work on a tree that is
        // already in the window.
        Loaded += (_, _) =>
        {
            if (!string.IsNullOrEmpty(_initialPath) && Directory.Exists(_initialPath))
                NavigateTo(_initialPath);
        };
    }

    /// <summary>
    /// Reads the check box directly, so it keeps the caller's value even while the box is collapsed
    /// for output or watch folders.
    /// </summary>
    public bool IncludeSubfolders
    {
        get => IncludeSubfoldersCheckBox.IsChecked == true;
        set => IncludeSubfoldersCheckBox.IsChecked = value;
    }

    public string? SelectedPath { get; private set; }

    /// <summary>
    /// Call before ShowDialog; it only changes the title and which controls show.
    /// </summary>
    public void ConfigureForOutputFolder()
    {
        Title = "Choose Output Folder";
        IncludeSubfoldersCheckBox.Visibility = Visibility.Collapsed;
        NewFolderButton.Visibility = Visibility.Visible;
    }

    public void ConfigureForWatchFolder()
    {
        Title = "Choose Folder to Watch";
        IncludeSubfoldersCheckBox.Visibility = Visibility.Collapsed;
    }

    private void LoadRoots()
    {
        // Drives that are not ready, such as an empty optical drive, are skipped because their
        // root cannot be listed.
        foreach (var drive in DriveInfo.GetDrives().Where(d => d.IsReady))
            FolderTreeView.Items.Add(CreateNode($"💾 {drive.Name}", drive.RootDirectory.FullName));
        AddSpecial("📁 Documents", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
        AddSpecial("🖥️ Desktop", Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
        // Downloads has no SpecialFolder value, so it is built from the user profile, and
        // AddSpecial drops it when that folder is absent.
        AddSpecial("📥 Downloads", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"));
    }

    private void AddSpecial(string name, string path)
    {
        // Empty or missing paths are skipped so that no dead node appears.
        if (!string.IsNullOrEmpty(path) && Directory.Exists(path))
            FolderTreeView.Items.Add(CreateNode(name, path));
    }

    /// <summary>Each node gets a placeholder child so it shows an expander; subfolders load on first expand.</summary>
    private TreeViewItem CreateNode(string header, string path)
    {
        var item = new TreeViewItem { Header = header, Tag = path };
        // The placeholder is a plain string, which Node_Expanded uses to tell an unloaded node
        // from a loaded one.
        item.Items.Add(Strings.Folder_Loading);
        item.Expanded += Node_Expanded;
        return item;
    }

    private void Node_Expanded(object sender, RoutedEventArgs e)
    {
        // Expanded bubbles, so a child's expansion also reaches its ancestors' handlers. Requiring
        // the single child to still be the string placeholder stops a loaded node, even one with
        // exactly one subfolder, from reloading.
        if (sender is TreeViewItem { Tag: string path } item && item.Items.Count == 1 && item.Items[0] is string)
            LoadChildren(item, path);
    }

    private void LoadChildren(TreeViewItem item, string path)
    {
        // Clearing first removes the placeholder, so an unreadable folder ends with no children
        // and no expander.
        item.Items.Clear();
        try
        {
            foreach (var dir in new DirectoryInfo(path).EnumerateDirectories()
                         .Where(d => !d.Attributes.HasFlag(FileAttributes.Hidden) && !d.Attributes.HasFlag(FileAttributes.System))
                         .OrderBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase))
                item.Items.Add(CreateNode("📁 " + dir.Name, dir.FullName));
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            // An unreadable folder simply shows no children.
        }
    }

    /// <summary>Expands the tree down to the folder from the root node that contains it.</summary>
    private void NavigateTo(string path)
    {
        // Normalizes to an absolute path without a trailing separator, so C:\Work\ becomes C:\Work
        // while a drive root keeps C:\. This matches the trimmed form used for node tags.
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        // Picks the deepest root that contains the path, so a folder inside Documents is reached
        // from the Documents node rather than from its drive.
        var node = FolderTreeView.Items.OfType<TreeViewItem>()
            .Where(n => IsUnder(full, (string)n.Tag))
            .OrderByDescending(n => ((string)n.Tag).Length)
            .FirstOrDefault();
        while (node != null)
        {
            node.IsExpanded = true;
            if (string.Equals(Path.TrimEndingDirectorySeparator((string)node.Tag), full, StringComparison.OrdinalIgnoreCase))
            {
                node.IsSelected = true;
                node.BringIntoView();
                break;
            }
            // Setting IsExpanded raises Expanded at once, so this node's children are already
            // loaded here. If none of them contains the path, for example a hidden or unreadable
            // folder, the walk stops.
            node = node.Items.OfType<TreeViewItem>().FirstOrDefault(c => IsUnder(full, (string)c.Tag));
        }
        // PathBox gets the full path even when the tree could not reach it, which also re-runs the
        // Select button check.
        PathBox.Text = full;
    }

    private static bool IsUnder(string path, string folder)
    {
        var f = Path.TrimEndingDirectorySeparator(folder);
        // A drive root keeps its separator ("C:\"), other folders get one added.
        var prefix = Path.EndsInDirectorySeparator(f) ? f : f + Path.DirectorySeparatorChar;
        // The separator in the prefix stops false matches: C:\Work\Notes is under C:\Work, but
        // C:\Workshop is not.
        return path.Equals(f, StringComparison.OrdinalIgnoreCase) || path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    private void FolderTreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (e.NewValue is TreeViewItem { Tag: string path })
            PathBox.Text = path;
    }

    /// <summary>
    /// Select is enabled only when the trimmed text names an existing directory.
    /// </summary>
    private void PathBox_TextChanged(object sender, TextChangedEventArgs e) =>
        SelectButton.IsEnabled = Directory.Exists(PathBox.Text.Trim());

    private void NewFolder_Click(object sender, RoutedEventArgs e)
    {
        // The new folder goes under whatever PathBox holds, which need not be the selected node.
        var parent = PathBox.Text.Trim();
        if (!Directory.Exists(parent))
            return;
        var dialog = new InputDialog("New Folder", "Folder name:", "New folder") { Owner = this };
        // Cancel or a blank name does nothing.
        if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(dialog.InputText))
            return;
        try
        {
            // CreateDirectory does not fail when the folder already exists, so an existing name
            // simply navigates to it.
            var created = Directory.CreateDirectory(Path.Combine(parent, dialog.InputText));
            // Reload the parent's children so the new folder appears, then select it.
            if (FolderTreeView.SelectedItem is TreeViewItem { Tag: string p } selected && p == parent)
                LoadChildren(selected, parent);
            NavigateTo(created.FullName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            StyledMessageBox.Show("Could not create the folder.\n\n" + ex.Message, Strings.Error,
                MessageBoxButton.OK, MessageBoxImage.Error, this);
        }
    }

    private void Select_Click(object sender, RoutedEventArgs e)
    {
        // GetFullPath resolves a relative entry against the current directory.
        SelectedPath = Path.GetFullPath(PathBox.Text.Trim());
        // Setting DialogResult closes the dialog and makes ShowDialog return true.
        DialogResult = true;
    }
}
