/*
 * Builds the output-plan panel, which shows how the loaded files will be converted and lets the
 * user select them by type. When Auto output is chosen, files are grouped by lower-cased
 * extension, or by detected family and engine when they have none, and each group becomes a
 * checkbox row naming its smart target format. Each other checked format adds one summary line
 * counting the selected files it can take. Ticking a row, Select All or Deselect All sets
 * IsSelected on the matching tree files by path, then refreshes the selection summary and the tree
 * checkboxes. The same file also loads presets into the format, mode, conflict and metadata
 * controls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LegacyConverter.App;
using WpdConverter.Core.Conversion;
using WpdConverter.Core.Models;
using WpdConverter.Core.Services;

namespace LegacyConverter.App.Views;

public partial class MainWindow
{
    FrameworkElement CreatePlanTypeRow(OutputPlanTypeRow row)
    {
        // A row is checked when all its files are selected, unchecked when none are, and
        // indeterminate otherwise; for example, 3 of 5 selected gives null, and an empty row gives
        // false because the zero test comes first.
        var count = row.Files.Count(f => f.IsSelected);
        bool? checkState =
            count == 0 ? false :
            count == row.Files.Count ? true : null;

        var cb = new CheckBox
        {
            IsChecked = checkState,
            IsThreeState = false,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 1)
        };
        // Only the summary above sets indeterminate; a click moves a checked or mixed box to
        // unchecked and an unchecked box to checked, so Checked and Unchecked cover every click.
        cb.Checked += (_, _) => OnOutputPlanTypeToggled(row, true);
        cb.Unchecked += (_, _) => OnOutputPlanTypeToggled(row, false);

        var txt = new TextBlock
        {
            Text = row.LineText,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        // A resource reference rather than a fixed brush, so the text follows the brush if the
        // resource is replaced later.
        txt.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");

        var stack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 8, 3)
        };
        stack.Children.Add(cb);
        stack.Children.Add(txt);
        return stack;
    }

    private void OutputPlanSelectAll_Click(object sender, MouseButtonEventArgs e)
    {
        if (_outputPlanTypeRows.Count == 0) return;
        var all = _outputPlanTypeRows.SelectMany(r => r.Files).ToList();
        ApplyFilesSelected(all, true);
    }

    private void OutputPlanDeselectAll_Click(object sender, MouseButtonEventArgs e)
    {
        if (_outputPlanTypeRows.Count == 0) return;
        var all = _outputPlanTypeRows.SelectMany(r => r.Files).ToList();
        ApplyFilesSelected(all, false);
    }

    private void OnOutputPlanTypeToggled(OutputPlanTypeRow row, bool selected)
    {
        // Returns without touching selection while _updatingOutputPlanCheckboxes is set.
        if (_updatingOutputPlanCheckboxes) return;
        ApplyFilesSelected(row.Files, selected);
    }

    private void ApplyFilesSelected(IEnumerable<WpdFileInfo> files, bool selected)
    {
        // With no folder loaded there is no tree to update, so nothing happens.
        if (_rootFolder == null) return;

        // Files are matched by FullPath ignoring case, so every tree entry with a listed path is
        // updated even if it is a different object from the one passed in.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in files)
            paths.Add(f.FullPath);
        // An empty input skips the tree walk and both refreshes.
        if (paths.Count == 0) return;

        var allInTree = new List<WpdFileInfo>();
        // The whole tree is flattened from the root on every call, so the cost grows with the tree
        // size, not with the number of files passed.
        CollectAllFiles(_rootFolder, allInTree);
        foreach (var f in allInTree)
        {
            if (paths.Contains(f.FullPath))
                f.IsSelected = selected;
        }

        // The summary is refreshed before the tree checkboxes are synced.
        RefreshFileSelectionSummary();
        SyncFileTreeCheckboxes();
    }

    /// <summary>Updates tree leaf checkboxes after bulk selection changes.</summary>
    private void SyncFileTreeCheckboxes()
    {
        // The flag is held for the whole walk, and the finally clears it even if syncing throws.
        _suppressTreeCheckEvents = true;
        try
        {
            foreach (TreeViewItem item in FileTreeView.Items)
                SyncFolderTreeItemCheckboxes(item);
        }
        finally
        {
            _suppressTreeCheckEvents = false;
        }
    }

    private static void SyncFolderTreeItemCheckboxes(TreeViewItem item)
    {
        // Only leaf items whose Tag is a file are set, and only when the header is a StackPanel
        // whose first child is the CheckBox; any other shape is skipped without error, but its
        // children are still visited.
        if (item.Tag is WpdFileInfo file)
        {
            if (item.Header is StackPanel sp && sp.Children.Count > 0 && sp.Children[0] is CheckBox cb)
                cb.IsChecked = file.IsSelected;
        }

        foreach (var child in item.Items.OfType<TreeViewItem>())
            SyncFolderTreeItemCheckboxes(child);
    }

    private TextBlock CreatePlanLine(string text, bool muted)
    {
        var line = new TextBlock
        {
            Text = text,
            FontSize = 12,
            Margin = new Thickness(0, 0, 0, 2),
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        line.SetResourceReference(TextBlock.ForegroundProperty, muted ? "TextMutedBrush" : "TextSecondaryBrush");
        return line;
    }
    private void OutputPlanToggle_Click(object sender, MouseButtonEventArgs e)
    {
        _outputPlanExpanded = !_outputPlanExpanded;
        // Flipping the flag and rebuilding redraws the plan in its new expanded or collapsed
        // state.
        RefreshOutputPlan(null);
    }

    /// <summary>Two columns when the plan pane is wide enough; otherwise a single column stack.</summary>
    private void UpdateOutputPlanColumns()
    {
        if (OutputPlanList == null || OutputPlanScroll == null) return;

        var width = OutputPlanScroll.ActualWidth;
        // A width exactly equal to OutputPlanTwoColumnMinWidth already gets two columns.
        var cols = width >= OutputPlanTwoColumnMinWidth ? 2 : 1;
        // Columns is assigned only when it changes, so repeated SizeChanged events at the same
        // breakpoint do not reassign it.
        if (OutputPlanList.Columns != cols)
            OutputPlanList.Columns = cols;
    }

    private void OutputPlanScroll_SizeChanged(object sender, SizeChangedEventArgs e) =>
        UpdateOutputPlanColumns();

    private (List<OutputPlanTypeRow> TypeRows, List<string> ConversionRows) BuildOutputPlan(List<WpdFileInfo> files)
    {
        var types = new List<OutputPlanTypeRow>();
        var convs = new List<string>();
        if (files.Count == 0)
        {
            return (types, convs);
        }

        var formats = GetCheckedFormats();
        // No checked format is treated the same as Auto alone.
        if (formats.Count == 0) formats.Add(OutputFormat.Auto);

        // Type rows are built from all files, not only selected ones; the row checkbox then shows
        // how many of them are selected.
        if (formats.Contains(OutputFormat.Auto))
        {
            var withExt = files.Where(f => !string.IsNullOrEmpty(Path.GetExtension(f.FileName))).ToList();
            var withoutExt = files.Where(f => string.IsNullOrEmpty(Path.GetExtension(f.FileName))).ToList();

            // Lower-casing merges ".DOC" and ".doc" into one DOC row; groups are ordered largest
            // first, and extension rows always come before no-extension rows.
            foreach (var group in withExt.GroupBy(f => (Path.GetExtension(f.FileName) ?? "").ToLowerInvariant())
                         .OrderByDescending(g => g.Count()))
            {
                TryAddSmartTypeRow(types, group.ToList(), ExtLabel(group.Key));
            }

            // Files without an extension are grouped by the family and engine the registry
            // detects, so two different engines in the same family get separate rows.
            foreach (var group in withoutExt.GroupBy(f => (FormatRegistry.GetFamily(f.FullPath), FormatRegistry.GetEngine(f.FullPath)))
                         .OrderByDescending(g => g.Count()))
            {
                var (fam, eng) = group.Key;
                TryAddSmartTypeRow(types, group.ToList(), NoExtGroupLabel(fam, eng));
            }
        }

        // Explicit formats count only selected files, unlike the Auto type rows.
        var selected = files.Where(f => f.IsSelected).ToList();
        foreach (var fmt in formats.Where(f => f != OutputFormat.Auto))
        {
            var eligible = selected.Where(f => SupportsUniversalTarget(FormatRegistry.GetFamily(f.FullPath), fmt)).ToList();
            if (eligible.Count == 0) continue;
            int blocked = selected.Count - eligible.Count;
            string suffix = blocked > 0 ? $"  ({blocked} not supported)" : "";
            // For example, 10 selected files of which 7 can become DOCX give "7 files → 7 DOCX  (3
            // not supported)"; a format with no eligible file adds no line.
            convs.Add($"{eligible.Count} files → {eligible.Count} {OutputFormatLabel(fmt)}{suffix}");
        }

        return (types, convs);
    }

    /// <summary>
    /// Adds one plan row for the files of a group that will actually convert;
    /// files that already match their smart target format are left out.
    /// </summary>
    private void TryAddSmartTypeRow(List<OutputPlanTypeRow> typeRows, List<WpdFileInfo> groupFiles, string sourceLabel)
    {
        if (groupFiles.Count == 0) return;

        // Each file's smart target is resolved on its own, and a file already in that format is
        // dropped from the row.
        var convertible = groupFiles
            .Where(f => !OutputFormatExtensions.InputAlreadyMatchesTarget(f.FullPath, ResolveSmartTargetForFile(f.FullPath)))
            .ToList();
        if (convertible.Count == 0) return;

        // The row text names the target resolved for the first convertible file only.
        var smartTarget = ResolveSmartTargetForFile(convertible[0].FullPath);
        typeRows.Add(new OutputPlanTypeRow
        {
            Files = convertible,
            LineText = $"{convertible.Count} {sourceLabel} → {convertible.Count} {OutputFormatLabel(smartTarget)}"
        });
    }

    private OutputFormat ResolveSmartTargetForFile(string path)
    {
        var engine = FormatRegistry.GetEngine(path);
        // The engine test comes before the database and family tests, so XPS and Publisher inputs
        // go to PDF whatever family they report.
        if (engine is ConversionEngine.XpsDocument or ConversionEngine.MicrosoftPublisher)
            return OutputFormat.Pdf;

        // Database inputs are matched by path before the family lookup.
        if (FormatRegistry.IsDatabaseInput(path))
            return GetSmartDatabaseTarget();

        return ResolveSmartTargetForFamily(FormatRegistry.GetFamily(path));
    }

    /// <summary>
    /// Presentation and Drawing have fixed targets, five families take the target from their own
    /// smart-target getter, and any other family falls back to the registry default.
    /// </summary>
    private OutputFormat ResolveSmartTargetForFamily(OutputFamily family) =>
        family switch
        {
            OutputFamily.Image => GetSmartImageTarget(),
            OutputFamily.Document => GetSmartDocumentTarget(),
            OutputFamily.Spreadsheet => GetSmartSpreadsheetTarget(),
            OutputFamily.Database => GetSmartDatabaseTarget(),
            OutputFamily.Video => GetSmartVideoTarget(),
            OutputFamily.Audio => GetSmartAudioTarget(),
            OutputFamily.Presentation => OutputFormat.Pptx,
            OutputFamily.Drawing => OutputFormat.Pdf,
            _ => FormatRegistry.DefaultTargetFor(family)
        };

    private static string NoExtGroupLabel(OutputFamily family, ConversionEngine engine)
    {
        // The engine only refines Document files; other Document engines, the Database family and
        // unknown families all fall to "(no ext) document".
        return family switch
        {
            OutputFamily.Document when engine == ConversionEngine.AmiPro => "(no ext) Ami Pro",
            OutputFamily.Document when engine == ConversionEngine.WordStar => "(no ext) WordStar",
            OutputFamily.Document when engine == ConversionEngine.XpsDocument => "(no ext) XPS",
            OutputFamily.Spreadsheet => "(no ext) spreadsheet",
            OutputFamily.Presentation => "(no ext) presentation",
            OutputFamily.Drawing => "(no ext) drawing",
            OutputFamily.Image => "(no ext) image",
            OutputFamily.Video => "(no ext) video",
            OutputFamily.Audio => "(no ext) audio",
            _ => "(no ext) document"
        };
    }

    /// <summary>True if the format is offered as a choice for this input family.</summary>
    private static bool SupportsUniversalTarget(OutputFamily family, OutputFormat format)
    {
        // For example, Pdf is allowed for Image but Txt is not; Xlsx takes documents and
        // spreadsheets; formats not listed here are allowed for every family.
        return format switch
        {
            OutputFormat.Auto => true,
            OutputFormat.Pdf => family != OutputFamily.Video && family != OutputFamily.Audio && family != OutputFamily.Database,
            OutputFormat.Txt =>
                family != OutputFamily.Image && family != OutputFamily.Video && family != OutputFamily.Audio && family != OutputFamily.Database,
            OutputFormat.Xlsx => family == OutputFamily.Document || family == OutputFamily.Spreadsheet,
            OutputFormat.Docx => family == OutputFamily.Document,
            OutputFormat.Mp4 or OutputFormat.WebM or OutputFormat.Mkv or OutputFormat.Avi
                or OutputFormat.Mov or OutputFormat.Mp3 or OutputFormat.Wav or OutputFormat.Flac =>
                family == OutputFamily.Video || family == OutputFamily.Audio,
            _ => true
        };
    }

    /// <summary>
    /// ".docx" becomes "DOCX" and an empty extension becomes "(no ext)".
    /// </summary>
    private static string ExtLabel(string ext) => string.IsNullOrEmpty(ext) ? "(no ext)" : ext.TrimStart('.').ToUpperInvariant();

    private static string OutputFormatLabel(OutputFormat format) =>
        format.GetExtension().TrimStart('.').ToUpperInvariant();

    private static void CollectAllFiles(WpdFolderInfo folder, List<WpdFileInfo> files)
    {
        // A folder's own files are added before those of its subfolders, depth first.
        files.AddRange(folder.Files);
        foreach (var sub in folder.SubFolders)
            CollectAllFiles(sub, files);
    }

    private static string FormatPreviewSize(long bytes)
    {
        // 1023 gives "1023 B", 1536 gives "1.5 KB", and 1024 * 1024 and above switch to MB with
        // one decimal.
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F1} KB";
        return $"{bytes / (1024.0 * 1024):F1} MB";
    }

    private int CountFilesInFolder(WpdFolderInfo folder)
    {
        int count = folder.Files.Count;
        foreach (var sub in folder.SubFolders)
            count += CountFilesInFolder(sub);
        return count;
    }

    private int CountFoldersInFolder(WpdFolderInfo folder)
    {
        // The folder itself is counted, so a folder with two empty subfolders gives 3.
        int count = 1;
        foreach (var sub in folder.SubFolders)
            count += CountFoldersInFolder(sub);
        return count;
    }

    private void RefreshPresetDropdown()
    {
        // While set, PresetCombo_Changed returns early, so clearing and refilling the list does
        // not apply any preset.
        _suppressPresetChange = true;
        PresetCombo.Items.Clear();
        // Index 0 is the "(None)" placeholder, which PresetCombo_Changed never applies.
        PresetCombo.Items.Add("(None)");

        var presets = PresetManager.GetAll(App.Product);
        foreach (var p in presets)
            PresetCombo.Items.Add(p.Name);

        // The last used preset is reselected by exact name match; if it no longer exists, the list
        // falls back to index 0.
        var last = Settings.Default.LastPresetName;
        if (!string.IsNullOrEmpty(last))
        {
            for (int i = 0; i < PresetCombo.Items.Count; i++)
            {
                if (PresetCombo.Items[i]?.ToString() == last)
                {
                    PresetCombo.SelectedIndex = i;
                    break;
                }
            }
        }

        if (PresetCombo.SelectedIndex < 0)
            PresetCombo.SelectedIndex = 0;

        _suppressPresetChange = false;
    }

    private void PresetCombo_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressPresetChange) return;

        var idx = PresetCombo.SelectedIndex;
        // Index 0 ("(None)") or -1 (no selection) leaves all current settings as they are.
        if (idx <= 0) return;

        var name = PresetCombo.SelectedItem?.ToString();
        if (string.IsNullOrEmpty(name)) return;

        var preset = PresetManager.GetByName(name, App.Product);
        if (preset == null) return;

        // Only these four format boxes are set from the preset, with _suppressFormatCheck raised
        // while they change.
        _suppressFormatCheck = true;
        FormatSmart.IsChecked = preset.Formats.Contains(nameof(OutputFormat.Auto));
        FormatPdf.IsChecked = preset.Formats.Contains(nameof(OutputFormat.Pdf));
        FormatHtml.IsChecked = preset.Formats.Contains(nameof(OutputFormat.Html));
        FormatMarkdown.IsChecked = preset.Formats.Contains(nameof(OutputFormat.Markdown));
        EnsureAtLeastOneFormatSelected();
        _suppressFormatCheck = false;

        UpdateFormatLabel();
        UpdateSmartImagePanel();

        // An unrecognised output mode leaves the mode buttons unchanged, while an unrecognised
        // conflict value below falls back to auto-rename.
        switch (preset.OutputMode)
        {
            case "InPlaceAlongside": ModeAlongside.IsChecked = true; break;
            case "InPlaceReplace": ModeReplace.IsChecked = true; break;
            case "MirrorStructure": ModeMirror.IsChecked = true; break;
        }

        // An empty preset directory keeps whatever output path is already typed.
        if (!string.IsNullOrEmpty(preset.OutputDirectory))
            OutputPathTextBox.Text = preset.OutputDirectory;

        KeepFolderStructureCheckBox.IsChecked = preset.KeepFolderStructure;

        switch (preset.ConflictResolution)
        {
            case "Overwrite": ConflictOverwrite.IsChecked = true; break;
            case "Skip": ConflictSkip.IsChecked = true; break;
            default: ConflictAutoRename.IsChecked = true; break;
        }

        // The "{name}" pattern is shown as an empty box.
        FilenamePatternBox.Text = preset.FilenamePattern == "{name}" ? "" : preset.FilenamePattern;
        PreserveMetadataCheckBox.IsChecked = preset.PreserveMetadata;
        ExtractMetadataCheckBox.IsChecked = preset.ExtractMetadata;
        MetadataOnlyCheckBox.IsChecked = preset.MetadataOnly;

        // Saving the name lets RefreshPresetDropdown select this preset again next time.
        Settings.Default.LastPresetName = name;
        Settings.Default.Save();
    }
}
