using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using LegacyConverter.App.Services;
using PmdConverter.Preview;
using PmdConverter.Preview.Localization;

namespace LegacyConverter.App.Views;

/// <summary>
/// Full-text search over a folder of converted files. Plus holders search freely; others spend one
/// free search per query, and with none left the Plus offer shows instead.
/// </summary>
public partial class ConversionLibraryWindow : Window
{
    private readonly LibraryIndexService _index = new();
    private string? _folder;
    private CancellationTokenSource? _indexCts;
    private Task _indexTask = Task.CompletedTask;

    public ConversionLibraryWindow(string? folderPath)
    {
        InitializeComponent();
        App.HookTitleBarTheme(this);
        Closed += (_, _) =>
        {
            _indexCts?.Cancel();
            _index.Dispose();
        };
        ShowTrialStatus();
        // Without a folder the most recent library opens; with none the user picks one.
        var folder = folderPath ?? ConversionLibraryHost.GetRecentLibraries(1).FirstOrDefault()?.FolderPath;
        if (!string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder))
            Loaded += async (_, _) => await OpenFolderAsync(folder);
        else
            IndexStatusText.Text = "Choose a folder of converted files to search.";
    }

    private async Task OpenFolderAsync(string folder)
    {
        // One rebuild at a time: the previous folder's pass ends before the index is reused.
        _indexCts?.Cancel();
        try { await _indexTask; } catch (Exception) { /* reported by its own call */ }
        var cts = _indexCts = new CancellationTokenSource();
        _folder = folder;
        FolderText.Text = folder;
        HitList.ItemsSource = null;
        SearchButton.IsEnabled = false;
        IndexProgress.Visibility = Visibility.Visible;
        IndexProgress.IsIndeterminate = true;
        var progress = new Progress<LibraryLoadProgress>(p =>
        {
            if (cts.IsCancellationRequested)
                return;
            IndexProgress.IsIndeterminate = p.Percent is null;
            IndexProgress.Value = p.Percent ?? 0;
            IndexStatusText.Text = $"{p.Phase}: {p.Detail}";
        });
        try
        {
            await (_indexTask = _index.RebuildAsync(folder, progress, cts.Token));
            ConversionLibraryHost.RecordLibrary(folder, Path.GetFileName(Path.TrimEndingDirectorySeparator(folder)), _index.DocumentCount);
            IndexStatusText.Text = $"{_index.IndexedCount:N0} searchable document(s) of {_index.DocumentCount:N0} file(s)";
            SearchButton.IsEnabled = true;
            SearchBox.Focus();
        }
        catch (OperationCanceledException)
        {
            // Another folder was chosen or the window closed.
        }
        catch (Exception ex)
        {
            IndexStatusText.Text = "The library could not be indexed: " + ex.Message;
        }
        finally
        {
            if (!cts.IsCancellationRequested)
                IndexProgress.Visibility = Visibility.Collapsed;
        }
    }

    private void Search_Click(object sender, RoutedEventArgs e)
    {
        var query = SearchBox.Text.Trim();
        if (query.Length == 0)
            return;
        // A search of a user without Plus spends one free search; with none left the offer shows,
        // and a purchase made there lets this search go ahead.
        if (!App.HasPlusEntitlement && !ConversionLibraryHost.TryUseSearchTrial())
        {
            var upsell = new PlusUpsellWindow("Your free library searches are used up. Plus unlocks unlimited Conversion Library searches.") { Owner = this };
            if (upsell.ShowDialog() != true || !App.HasPlusEntitlement)
            {
                ShowTrialStatus();
                return;
            }
        }
        ShowTrialStatus();
        var hits = _index.Search(query);
        HitList.ItemsSource = hits;
        IndexStatusText.Text = hits.Count == 0 ? "No matches." : $"{hits.Count} match(es)";
    }

    private void ShowTrialStatus()
    {
        var trial = ConversionLibraryHost.GetSearchTrialStatus();
        TrialText.Text = App.HasPlusEntitlement ? "" : LibraryStrings.Format(LibraryStrings.SearchTrial_Remaining, trial.Remaining, trial.Limit);
    }

    private async void ChooseFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new FolderBrowserWindow(_folder) { Owner = this };
        dialog.ConfigureForWatchFolder();
        dialog.Title = "Choose Library Folder";
        if (dialog.ShowDialog() == true && !string.IsNullOrEmpty(dialog.SelectedPath))
            await OpenFolderAsync(dialog.SelectedPath);
    }

    private void HitList_MouseDoubleClick(object sender, MouseButtonEventArgs e) => OpenSelectedHit();

    private void Open_Click(object sender, RoutedEventArgs e) => OpenSelectedHit();

    private void OpenSelectedHit()
    {
        if (HitList.SelectedItem is not LibrarySearchHit hit || !File.Exists(hit.AbsolutePath))
            return;
        try
        {
            Process.Start(new ProcessStartInfo(hit.AbsolutePath) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            StyledMessageBox.Show("The file could not be opened.\n\n" + ex.Message, "Conversion Library",
                MessageBoxButton.OK, MessageBoxImage.Information, this);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
