/*
 * Runs a three-step first-run wizard (source files, output formats, destination) and gathers the
 * choices into Answers, which the caller reads after the dialog closes. ShowStep is the single
 * place that switches pages and resets the step label, hint and Next/Back buttons, and _step
 * records the current page. The browse handlers fill Answers.Files and Answers.Folders, and
 * UpdateSelectionSummary redraws the summary after each change. Format toggles and output controls
 * are read only when Next or Finish runs. Finish copies everything into Answers and closes with
 * DialogResult true, while Skip closes with false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LegacyConverter.App.Localization;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using WpdConverter.Core.Conversion;

namespace LegacyConverter.App.Views;

/// <summary>First-run wizard answers for a guided conversion.</summary>
public partial class OnboardingWizardWindow : Window
{
    /// <summary>
    /// Current wizard page; Back_Click, Next_Click and UpdateSelectionSummary branch on it, so it
    /// must change only through ShowStep.
    /// </summary>
    private OnboardingStep _step = OnboardingStep.Files;
    /// <summary>
    /// Set while Format_CheckChanged re-checks a toggle itself, so the Checked event raised by that
    /// assignment returns early instead of running the check again.
    /// </summary>
    private bool _suppressFormatCheck;

    /// <summary>
    /// Reads the checkbox directly, so it holds whichever way the dialog closed, Skip included.
    /// </summary>
    internal bool DontShowAgain => DontShowAgainCheckBox.IsChecked == true;

    /// <summary>
    /// Get-only and created once; the wizard mutates its lists and properties in place, and the
    /// caller reads them after ShowDialog returns.
    /// </summary>
    internal OnboardingAnswers Answers { get; } = new();

    public OnboardingWizardWindow()
    {
        InitializeComponent();
        App.HookTitleBarTheme(this);
        ShowStep(OnboardingStep.Files);
    }

    /// <summary>
    /// Each page is collapsed unless it matches step, so exactly one page is visible; Back is
    /// disabled only on the first page.
    /// </summary>
    private void ShowStep(OnboardingStep step)
    {
        _step = step;
        StepFiles.Visibility = step == OnboardingStep.Files ? Visibility.Visible : Visibility.Collapsed;
        StepFormats.Visibility = step == OnboardingStep.Formats ? Visibility.Visible : Visibility.Collapsed;
        StepDestination.Visibility = step == OnboardingStep.Destination ? Visibility.Visible : Visibility.Collapsed;
        BackButton.IsEnabled = step != OnboardingStep.Files;

        switch (step)
        {
            case OnboardingStep.Files:
                StepLabel.Text = string.Format(Strings.Onboarding_StepFormat, 1, 3);
                // Next stays disabled on the Files page until at least one file or folder has been
                // added; UpdateSelectionSummary re-evaluates this after every selection change.
                StepHint.Text = HasSourceSelection()
                    ? Strings.Onboarding_FilesReadyHelp
                    : "Choose a folder of documents. Next you'll pick a format, then conversion starts on this computer.";
                NextButton.Content = Strings.Next;
                NextButton.IsEnabled = HasSourceSelection();
                break;
            case OnboardingStep.Formats:
                StepLabel.Text = string.Format(Strings.Onboarding_StepFormat, 2, 3);
                StepHint.Text = Strings.Onboarding_Step2Hint;
                NextButton.Content = Strings.Next;
                NextButton.IsEnabled = true;
                break;
            case OnboardingStep.Destination:
                StepLabel.Text = string.Format(Strings.Onboarding_StepFormat, 3, 3);
                StepHint.Text = Strings.Onboarding_Step3Hint;
                // With sources selected the last button reads as starting a conversion, otherwise
                // as plain finish; Finish sets Answers.StartConversion from the same test.
                NextButton.Content = HasSourceSelection() ? Strings.Onboarding_StartConverting : Strings.Onboarding_Finish;
                NextButton.IsEnabled = true;
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(step), step, null);
        }
    }

    private bool HasSourceSelection() => Answers.Files.Count > 0 || Answers.Folders.Count > 0;

    /// <summary>
    /// Picks the starting folder for browse dialogs: the most recently added folder, else the
    /// directory of the most recently added file, else the saved last source directory, else null.
    /// </summary>
    private string? CurrentSourceDirectory()
    {
        if (Answers.Folders.Count > 0) return Answers.Folders[^1];
        if (Answers.Files.Count > 0) return Path.GetDirectoryName(Answers.Files[^1]);
        if (!string.IsNullOrWhiteSpace(Settings.Default.LastSourceDirectory)) return Settings.Default.LastSourceDirectory;
        return null;
    }

    private void BrowseFolder_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new FolderBrowserWindow(CurrentSourceDirectory())
        {
            Owner = this,
            IncludeSubfolders = IncludeSubfoldersCheckBox.IsChecked == true,
        };
        // A cancelled dialog or an empty path leaves the selection unchanged.
        if (dlg.ShowDialog() != true || string.IsNullOrEmpty(dlg.SelectedPath))
            return;

        // Copies the dialog's subfolder choice back so the checkbox and the dialog stay in
        // agreement; Finish reads the checkbox, not the dialog.
        IncludeSubfoldersCheckBox.IsChecked = dlg.IncludeSubfolders;
        // Duplicates are skipped case-insensitively, so C:\Docs and c:\docs count as one folder.
        if (!Answers.Folders.Contains(dlg.SelectedPath, StringComparer.OrdinalIgnoreCase))
            Answers.Folders.Add(dlg.SelectedPath);
        UpdateSelectionSummary();
    }

    private void BrowseFile_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new FileBrowserWindow(
            CurrentSourceDirectory(),
            Settings.Default.DetectWpdByContent,
            Settings.Default.LookInsideArchives)
        {
            Owner = this,
        };
        if (dlg.ShowDialog() != true || dlg.SelectedFiles.Count == 0)
            return;

        // Each picked file is added unless it is already present under a case-insensitive
        // comparison, keeping the earlier entries' order.
        foreach (var file in dlg.SelectedFiles)
        {
            if (!Answers.Files.Contains(file, StringComparer.OrdinalIgnoreCase))
                Answers.Files.Add(file);
        }

        UpdateSelectionSummary();
    }

    private void ClearSelection_Click(object sender, MouseButtonEventArgs e)
    {
        Answers.Files.Clear();
        Answers.Folders.Clear();
        UpdateSelectionSummary();
    }

    /// <summary>
    /// Builds one line per folder plus one line for all files, e.g. two files a.wpd and b.wpd give
    /// "2 files: a.wpd, b.wpd".
    /// </summary>
    private void UpdateSelectionSummary()
    {
        if (!HasSourceSelection())
        {
            SelectionSummary.Text = Strings.Onboarding_NoFolder;
        }
        else
        {
            var lines = new List<string>();
            if (Answers.Folders.Count > 0)
                lines.AddRange(Answers.Folders.Select(f => "Folder: " + f));
            if (Answers.Files.Count > 0)
            {
                var n = Answers.Files.Count;
                var names = string.Join(", ", Answers.Files.Select(Path.GetFileName));
                lines.Add($"{n} file{(n == 1 ? "" : "s")}: {names}");
            }

            SelectionSummary.Text = string.Join(Environment.NewLine, lines);
        }

        // Button and hint are touched only on the Files page, because the other pages set their
        // own Next state in ShowStep.
        if (_step == OnboardingStep.Files)
        {
            NextButton.IsEnabled = HasSourceSelection();
            StepHint.Text = HasSourceSelection()
                ? Strings.Onboarding_FilesReadyHelp
                : "Choose a folder of documents. Next you'll pick a format, then conversion starts on this computer.";
        }
    }

    /// <summary>
    /// Keeps at least one format selected: if the user unchecks the last checked toggle,
    /// GetSelectedFormats returns an empty list and the toggle is checked again.
    /// </summary>
    private void Format_CheckChanged(object sender, RoutedEventArgs e)
    {
        if (_suppressFormatCheck)
            return;
        if (sender is ToggleButton tb && tb.IsChecked == false && GetSelectedFormats().Count == 0)
        {
            _suppressFormatCheck = true;
            tb.IsChecked = true;
            _suppressFormatCheck = false;
        }
    }

    /// <summary>
    /// Order is fixed by the checks below, e.g. PDF and Markdown checked give [Pdf, Markdown]
    /// whatever order they were clicked in.
    /// </summary>
    private List<OutputFormat> GetSelectedFormats()
    {
        var formats = new List<OutputFormat>();
        if (FormatSmart.IsChecked == true) formats.Add(OutputFormat.Auto);
        if (FormatPdf.IsChecked == true) formats.Add(OutputFormat.Pdf);
        if (FormatHtml.IsChecked == true) formats.Add(OutputFormat.Html);
        if (FormatMarkdown.IsChecked == true) formats.Add(OutputFormat.Markdown);
        return formats;
    }

    private void BrowseOutput_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new FolderBrowserWindow(
            string.IsNullOrWhiteSpace(OutputPathTextBox.Text) ? Settings.Default.LastOutputDirectory : OutputPathTextBox.Text)
        {
            Owner = this,
        };
        dlg.ConfigureForOutputFolder();
        if (dlg.ShowDialog() == true && !string.IsNullOrEmpty(dlg.SelectedPath))
            OutputPathTextBox.Text = dlg.SelectedPath;
    }

    private void Skip_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult to false tells the caller the wizard was skipped; Answers is left
        // as it was.
        DialogResult = false;
        Close();
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        switch (_step)
        {
            case OnboardingStep.Formats:
                ShowStep(OnboardingStep.Files);
                break;
            case OnboardingStep.Destination:
                ShowStep(OnboardingStep.Formats);
                break;
            case OnboardingStep.Files:
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(_step), _step, null);
        }
    }

    /// <summary>
    /// Each branch validates the current page before moving on; only the Destination page ends the
    /// wizard.
    /// </summary>
    private void Next_Click(object sender, RoutedEventArgs e)
    {
        switch (_step)
        {
            case OnboardingStep.Files:
                if (!HasSourceSelection())
                    return;
                ShowStep(OnboardingStep.Formats);
                break;
            case OnboardingStep.Formats:
                // Falls back to the smart format if nothing is checked, so the Destination page
                // and Finish always see a selection.
                if (GetSelectedFormats().Count == 0)
                    FormatSmart.IsChecked = true;
                ShowStep(OnboardingStep.Destination);
                break;
            case OnboardingStep.Destination:
                Finish();
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(_step), _step, null);
        }
    }

    private void Finish()
    {
        // Alongside output is the default when neither the replace nor the mirror option is
        // checked.
        var mode = OutputMode.InPlaceAlongside;
        if (ModeReplace.IsChecked == true)
            mode = OutputMode.InPlaceReplace;
        else if (ModeMirror.IsChecked == true)
            mode = OutputMode.MirrorStructure;

        // Mirroring needs a target root, so a blank output path shows a warning and keeps the
        // wizard open on the Destination page.
        if (mode == OutputMode.MirrorStructure && string.IsNullOrWhiteSpace(OutputPathTextBox.Text))
        {
            StyledMessageBox.Show(
                Strings.Msg_OutputRequired,
                Strings.Msg_OutputRequiredTitle,
                MessageBoxButton.OK,
                MessageBoxImage.Warning,
                this);
            return;
        }

        Answers.IncludeSubfolders = IncludeSubfoldersCheckBox.IsChecked == true;
        Answers.Formats.Clear();
        Answers.Formats.AddRange(GetSelectedFormats());
        // Kept as a second guard so Answers.Formats is never empty, even if no toggle is checked
        // here.
        if (Answers.Formats.Count == 0)
            Answers.Formats.Add(OutputFormat.Auto);
        Answers.OutputMode = mode;
        // A blank path becomes null rather than an empty string; otherwise surrounding whitespace
        // is trimmed.
        Answers.OutputDirectory = string.IsNullOrWhiteSpace(OutputPathTextBox.Text)
            ? null
            : OutputPathTextBox.Text.Trim();
        Answers.StartConversion = HasSourceSelection();

        DialogResult = true;
        Close();
    }
}
