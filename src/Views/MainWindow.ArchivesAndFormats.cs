/*
 * Lets the main window control how archives and output formats are handled. It turns archives in
 * the file selection into their contents, rebuilds the file tree from the result, and reads the
 * format, output-mode and conflict radio/check boxes into core enums. The change handlers refresh
 * the UI first. They write to Settings.Default only once _settingsLoaded is true.
 * ExpandArchivesInSelectionAsync and SplitArchivesAsync follow the same rules for each file, and
 * TryScanArchiveFileAsync does the scanning for both.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using LegacyConverter.App.Localization;
using LegacyConverter.App.Services;
using WpdConverter.Core.Conversion;

namespace LegacyConverter.App.Views;

public partial class MainWindow : Window
{
   /// <summary>
   /// The plan is refreshed even before settings are loaded; only the save step is skipped then, so
   /// changes made before loading are shown but not stored.
   /// </summary>
   private void SmartDatabaseFormat_Changed(object sender, SelectionChangedEventArgs e)
   {
      RefreshOutputPlan();
      if (!_settingsLoaded)
      {
         return;
      }

      Settings.Default.SmartDatabaseTarget = GetSmartDatabaseTarget().ToString();
      Settings.Default.Save();
   }

   private void SmartVideoFormat_Changed(object sender, SelectionChangedEventArgs e)
   {
      RefreshOutputPlan();
      if (!_settingsLoaded)
      {
         return;
      }

      Settings.Default.SmartVideoTarget = GetSmartVideoTarget().ToString();
      Settings.Default.Save();
   }

   private void SmartAudioFormat_Changed(object sender, SelectionChangedEventArgs e)
   {
      RefreshOutputPlan();
      if (!_settingsLoaded)
      {
         return;
      }

      Settings.Default.SmartAudioTarget = GetSmartAudioTarget().ToString();
      Settings.Default.Save();
   }

   private bool GetArchiveOutputAsZip()
   {
      // The null-conditional yields false when the control does not exist yet, is unchecked, or is
      // indeterminate.
      return ArchiveOutputZip?.IsChecked == true;
   }

   private void ArchivePackage_Changed(object sender, RoutedEventArgs e)
   {
      UpdateArchiveOutputDescription();
      if (!_settingsLoaded)
      {
         return;
      }

      Settings.Default.ArchiveOutputAsZip = GetArchiveOutputAsZip();
      Settings.Default.Save();
   }

   private void UpdateArchiveOutputDescription()
   {
      if (ArchiveOutputLocationText == null)
      {
         return;
      }

      var asZip = GetArchiveOutputAsZip();
      var outputMode = GetSelectedOutputMode();
      var mirrorPath = OutputPathTextBox?.Text?.Trim();

      // There are three cases: mirror mode with a path, which names that path; mirror mode with a
      // blank path, which asks for one; and any other mode, which writes next to the original
      // archive.
      if (outputMode == OutputMode.MirrorStructure && !string.IsNullOrEmpty(mirrorPath))
      {
         ArchiveOutputLocationText.Text = asZip
            ? $"Location: your export folder ({mirrorPath}). Each archive becomes <name>-converted.zip."
            : $"Location: your export folder ({mirrorPath}). Each archive gets a subfolder named after the archive file.";
      }
      else if (outputMode == OutputMode.MirrorStructure)
      {
         ArchiveOutputLocationText.Text = asZip
            ? "Location: your export folder (choose a path above). Each archive becomes <name>-converted.zip."
            : "Location: your export folder (choose a path above). Each archive gets a subfolder named after the archive file.";
      }
      else
      {
         ArchiveOutputLocationText.Text = asZip
            ? "Location: next to each original archive. Output: <name>-converted.zip."
            : "Location: next to each original archive. Output: a \"(converted)\" folder mirroring the archive structure.";
      }
   }

   private void UpdateArchiveOptionsVisibility()
   {
      if (ArchiveOutputPanel == null)
      {
         return;
      }

      // The panel collapses whenever the option is off, and the description is still refreshed so
      // it reflects the current mode and path.
      var show = LookInsideArchivesCheckBox?.IsChecked == true;
      ArchiveOutputPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;

      UpdateArchiveOutputDescription();
   }

   /// <summary>
   /// A root that exists on disk is rescanned from its path, so the new setting applies in both
   /// directions. For a dropped or selected root, archives are only expanded when the option is
   /// turned on; turning it off leads to no further step here.
   /// </summary>
   private async void LookInsideArchives_Changed(object sender, RoutedEventArgs e)
   {
      UpdateArchiveOptionsVisibility();
      if (!_settingsLoaded)
      {
         return;
      }

      Settings.Default.LookInsideArchives = LookInsideArchivesCheckBox.IsChecked == true;
      Settings.Default.Save();

      if (_rootFolder != null && IsPhysicalScanRoot(_rootFolder))
      {
         ScanDirectory(_rootFolder.FullPath);
      }
      else if (_rootFolder != null && LookInsideArchivesEnabled)
      {
         await ExpandArchivesInCurrentTreeAsync();
      }
   }

   private bool LookInsideArchivesEnabled => LookInsideArchivesCheckBox?.IsChecked == true;

   private static bool IsPhysicalScanRoot(WpdFolderInfo folder)
   {
      // The two localized labels mark the roots built from drops or selections, so a real folder
      // given one of those names would also count as not physical.
      return Directory.Exists(folder.FullPath) &&
             folder.FolderName != Strings.Status_DroppedItems &&
             folder.FolderName != Strings.Status_SelectedFiles;
   }

   private Task<WpdFolderInfo?> TryScanArchiveFileAsync(
      string archivePath,
      IProgress<string>? progress = null,
      CancellationToken cancellationToken = default)
   {
      // The content-detection checkbox is read at call time and passed through, so it affects what
      // the scanner finds inside the archive.
      return _scanner.ScanArchiveFileAsync(
         archivePath,
         progress,
         cancellationToken,
         DetectByContentCheckBox.IsChecked == true);
   }

   /// <summary>
   /// Returns the same list instance when the option is off. Otherwise the output keeps the input
   /// order. Files already from an archive, non-archives and TeX project archives pass through
   /// unchanged. An archive whose scan finds files is replaced by the scanner's selected files from
   /// it, and a failed or empty scan keeps the archive itself as one entry.
   /// </summary>
   private async Task<List<WpdFileInfo>> ExpandArchivesInSelectionAsync(
      List<WpdFileInfo> files,
      CancellationToken cancellationToken = default)
   {
      if (!LookInsideArchivesEnabled)
      {
         return files;
      }

      var expanded = new List<WpdFileInfo>(files.Count);

      foreach (var file in files)
      {
         // Cancellation is checked before each file, so an OperationCanceledException can stop the
         // loop partway.
         cancellationToken.ThrowIfCancellationRequested();

         if (file.IsFromArchive || !ArchiveFormats.IsArchiveFile(file.FullPath))
         {
            expanded.Add(file);
            continue;
         }

         if (LatexDocumentConverter.IsTexProjectArchive(file.FullPath))
         {
            expanded.Add(file);
            continue;
         }

         var archiveFolder = await TryScanArchiveFileAsync(file.FullPath, null, cancellationToken);
         if (archiveFolder != null && archiveFolder.TotalFileCount > 0)
         {
            expanded.AddRange(_scanner.GetSelectedFiles(archiveFolder));
         }
         else
         {
            expanded.Add(file);
         }
      }

      return expanded;
   }

   private async Task ExpandArchivesInCurrentTreeAsync()
   {
      if (_rootFolder == null)
      {
         return;
      }

      var selected = _scanner.GetSelectedFiles(_rootFolder).ToList();
      // Nothing happens unless at least one selected file is a top-level archive; entries already
      // taken from an archive are ignored here.
      if (!selected.Any(f => !f.IsFromArchive && ArchiveFormats.IsArchiveFile(f.FullPath)))
      {
         return;
      }

      StatusText.Text = "Opening archives...";
      // No cancellation token is passed, so this expansion runs until every archive is scanned.
      var expanded = await ExpandArchivesInSelectionAsync(selected);
      ReplaceRootWithFiles(expanded, _rootFolder.FolderName);
      SetIdleStatus(Strings.Main_Ready);
   }

   private void ReplaceRootWithFiles(List<WpdFileInfo> files, string rootName)
   {
      // Files from an archive are grouped by that archive's path, falling back to their directory,
      // and all other files by their directory. Each group becomes a flat, expanded folder with no
      // subfolders.
      var subFolders = files
         .GroupBy(f => f.IsFromArchive ? (f.SourceArchivePath ?? f.Directory) : f.Directory)
         .ToDictionary(g => g.Key, g => g.ToList())
         .Select(kvp => new WpdFolderInfo
         {
            FolderName = Path.GetFileName(kvp.Key),
            FullPath = kvp.Key,
            RelativePath = "",
            IsExpanded = true,
            Files = kvp.Value,
            SubFolders = new List<WpdFolderInfo>()
         })
         .ToList();

      // With a single group, that folder becomes the root directly. Otherwise a synthetic root
      // keeps the "dropped items" or "selected files" label, or uses "selected files" for any
      // other name, so IsPhysicalScanRoot treats it as non-physical later.
      if (subFolders.Count == 1)
      {
         _rootFolder = subFolders[0];
      }
      else
      {
         _rootFolder = new WpdFolderInfo
         {
            FolderName = rootName == Strings.Status_DroppedItems || rootName == Strings.Status_SelectedFiles
               ? rootName
               : Strings.Status_SelectedFiles,
            FullPath = subFolders.Count > 0 ? subFolders[0].FullPath : "",
            RelativePath = "",
            IsExpanded = true,
            Files = new List<WpdFileInfo>(),
            SubFolders = subFolders
         };
      }

      // The old items are cleared before repopulating so the tree does not show stale nodes next
      // to the new ones.
      FileTreeView.Items.Clear();
      RefreshFileSelectionSummary();
      PopulateTreeView(_rootFolder);
      ConvertButton.IsEnabled = CountFilesInFolder(_rootFolder) > 0;
   }

   /// <summary>
   /// Follows the same per-path rules as ExpandArchivesInSelectionAsync. The difference is that
   /// archives with files are returned as whole scanned folders in the second list, while every
   /// other path stays in the first. When the option is off, the input list itself is returned as
   /// Files.
   /// </summary>
   private async Task<(List<string> Files, List<WpdFolderInfo> ArchiveFolders)> SplitArchivesAsync(
      List<string> filePaths,
      CancellationToken cancellationToken = default)
   {
      var files = new List<string>();
      var archiveFolders = new List<WpdFolderInfo>();

      if (!LookInsideArchivesEnabled)
      {
         return (filePaths, archiveFolders);
      }

      foreach (var path in filePaths)
      {
         cancellationToken.ThrowIfCancellationRequested();

         if (!ArchiveFormats.IsArchiveFile(path))
         {
            files.Add(path);
            continue;
         }

         if (LatexDocumentConverter.IsTexProjectArchive(path))
         {
            files.Add(path);
            continue;
         }

         var archiveFolder = await TryScanArchiveFileAsync(path, null, cancellationToken);
         if (archiveFolder != null && archiveFolder.TotalFileCount > 0)
         {
            archiveFolders.Add(archiveFolder);
         }
         else
         {
            files.Add(path);
         }
      }

      return (files, archiveFolders);
   }

   private void SelectAllFormats_Click(object sender, MouseButtonEventArgs e)
   {
      // The suppress flag is true only while the four boxes are set; after that, the label, image
      // panel and plan are refreshed once.
      _suppressFormatCheck = true;
      FormatSmart.IsChecked = true;
      FormatPdf.IsChecked = true;
      FormatHtml.IsChecked = true;
      FormatMarkdown.IsChecked = true;
      _suppressFormatCheck = false;
      UpdateFormatLabel();
      UpdateSmartImagePanel();
      RefreshOutputPlan();
      if (_settingsLoaded) PersistOutputFormats();
   }

   private void ClearAllFormats_Click(object sender, MouseButtonEventArgs e)
   {
      _suppressFormatCheck = true;
      FormatPdf.IsChecked = false;
      FormatHtml.IsChecked = false;
      FormatMarkdown.IsChecked = false;
      // Smart is checked again so clearing still leaves one format selected.
      FormatSmart.IsChecked = true;
      _suppressFormatCheck = false;
      UpdateFormatLabel();
      UpdateSmartImagePanel();
      RefreshOutputPlan();
      if (_settingsLoaded) PersistOutputFormats();
   }

   private void PersistOutputFormats()
   {
      // Saved as a comma-separated list of enum names, for example "Auto,Pdf".
      Settings.Default.LastOutputFormats = string.Join(",", GetSelectedFormats().Select(f => f.ToString()));
      Settings.Default.Save();
   }

   private void UpdateFormatLabel()
   {
      if (FormatLabel == null)
      {
         return;
      }

      // For example, one checked box gives the localized single-format text, and three give
      // "Format (3 selected)"; zero also uses the count form.
      var count = GetCheckedFormats().Count;
      FormatLabel.Text = count == 1
         ? Strings.Main_FormatOneSelected
         : $"Format ({count} selected)";
   }

   private void EnsureAtLeastOneFormatSelected()
   {
      if (GetCheckedFormats().Count == 0)
      {
         // Smart is the fallback whenever every box is found unchecked.
         FormatSmart.IsChecked = true;
      }
   }

   /// <summary>
   /// The list order is fixed as Auto, Pdf, Html, Markdown, and GetSelectedFormat relies on it:
   /// with Pdf and Html checked it returns Pdf.
   /// </summary>
   private List<OutputFormat> GetCheckedFormats()
   {
      var formats = new List<OutputFormat>();
      if (FormatSmart?.IsChecked == true)
         formats.Add(OutputFormat.Auto);
      if (FormatPdf?.IsChecked == true)
         formats.Add(OutputFormat.Pdf);
      if (FormatHtml?.IsChecked == true)
         formats.Add(OutputFormat.Html);
      if (FormatMarkdown?.IsChecked == true)
         formats.Add(OutputFormat.Markdown);
      return formats;
   }

   private List<OutputFormat> GetSelectedFormats()
   {
      // Unlike GetCheckedFormats, this never returns an empty list, because Auto is added when
      // nothing is checked.
      var formats = GetCheckedFormats();
      if (formats.Count == 0)
      {
         formats.Add(OutputFormat.Auto);
      }

      return formats;
   }

   private OutputFormat GetSelectedFormat()
   {
      return GetSelectedFormats().First();
   }

   private OutputMode GetSelectedOutputMode()
   {
      // Alongside is checked first and is also the default when no mode button is checked.
      if (ModeAlongside.IsChecked == true) return OutputMode.InPlaceAlongside;
      if (ModeReplace.IsChecked == true) return OutputMode.InPlaceReplace;
      if (ModeMirror.IsChecked == true) return OutputMode.MirrorStructure;
      return OutputMode.InPlaceAlongside;
   }

   private ConflictResolution GetSelectedConflictResolution()
   {
      // Overwrite wins if both are checked, and AutoRename is used when neither Overwrite nor Skip
      // is checked.
      if (ConflictOverwrite.IsChecked == true) return ConflictResolution.Overwrite;
      if (ConflictSkip.IsChecked == true) return ConflictResolution.Skip;
      return ConflictResolution.AutoRename;
   }
}
