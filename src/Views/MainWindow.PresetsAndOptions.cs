/*
 * Handles the main window's presets, filename pattern, metadata-only mode, saved extraction
 * options, keyboard shortcuts and language menu. Saving a preset copies the current control values
 * into a ConversionPreset, stores it through PresetManager, records its name as the last preset in
 * Settings and rebuilds the dropdown; deleting reverses this. The option checkboxes write to
 * Settings only after _settingsLoaded is set, so loading stored values into the controls does not
 * save them again. Several handlers first check that a control exists before touching it.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Shell;
using Microsoft.Win32;
using WpdConverter.Core.Conversion;
using WpdConverter.Core.Models;
using WpdConverter.Core.Services;

namespace LegacyConverter.App.Views
{
    public partial class MainWindow : Window
    {
        private void SavePreset_Click(object sender, RoutedEventArgs e)
        {
            // Index 0 is treated as a non-preset entry, so the dialog is prefilled with a name
            // only when a real preset is selected.
            var currentPreset = PresetCombo.SelectedIndex > 0 ? PresetCombo.SelectedItem?.ToString() : null;
            var dialog = new InputDialog(
                "Save Preset",
                Localization.Strings.Input_PresetName,
                currentPreset ?? "") { Owner = this };
            // A cancelled dialog, or a name that is empty or only whitespace, saves nothing.
            if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(dialog.InputText)) return;

            var preset = new ConversionPreset
            {
                Name = dialog.InputText.Trim(),
                Formats = GetSelectedFormats().Select(f => f.ToString()).ToList(),
                OutputMode = GetSelectedOutputMode().ToString(),
                OutputDirectory = OutputPathTextBox.Text,
                KeepFolderStructure = KeepFolderStructureCheckBox.IsChecked == true,
                ConflictResolution = GetSelectedConflictResolution().ToString(),
                FilenamePattern = string.IsNullOrWhiteSpace(FilenamePatternBox.Text) ? "{name}" : FilenamePatternBox.Text.Trim(),
                PreserveMetadata = PreserveMetadataCheckBox.IsChecked == true,
                ExtractMetadata = ExtractMetadataCheckBox.IsChecked == true,
                MetadataOnly = MetadataOnlyCheckBox.IsChecked == true
            };
            // The saved name becomes the last-used preset, and the dropdown is reloaded so a new
            // name shows up in the list.
            PresetManager.Save(preset, App.Product);
            Settings.Default.LastPresetName = preset.Name;
            Settings.Default.Save();
            RefreshPresetDropdown();
        }

        private void DeletePreset_Click(object sender, RoutedEventArgs e)
        {
            // Nothing happens when entry 0 is selected or when nothing is selected (index -1).
            if (PresetCombo.SelectedIndex <= 0) return;
            var name = PresetCombo.SelectedItem?.ToString();
            if (string.IsNullOrEmpty(name)) return;
            if (StyledMessageBox.Show($"Delete preset \"{name}\"?", Localization.Strings.Msg_DeletePresetTitle,
                MessageBoxButton.YesNo, MessageBoxImage.Question, this) != MessageBoxResult.Yes) return;
            PresetManager.Delete(name, App.Product);
            // The last-used preset name is cleared, so it does not keep the name of the preset
            // that was just deleted.
            Settings.Default.LastPresetName = "";
            Settings.Default.Save();
            RefreshPresetDropdown();
        }

        private void FilenamePattern_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Returns while PatternPreview has not been created yet, so the preview is never
            // written before the control exists.
            if (PatternPreview is null) return;
            var pattern = FilenamePatternBox.Text?.Trim();
            if (string.IsNullOrEmpty(pattern))
            {
                PatternPreview.Text = "";
                return;
            }
            var firstFormat = GetSelectedFormats().FirstOrDefault();
            // An Auto format is resolved to a concrete target for the sample source, so the
            // preview is built with that target instead of Auto.
            if (firstFormat == OutputFormat.Auto)
                firstFormat = ResolveSmartTargetForFile(FilenamePattern.SampleSource);
            PatternPreview.Text = Localization.Strings.Status_PreviewPrefix + " " + FilenamePattern.Preview(pattern, firstFormat);
        }

        private void InsertPatternToken_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe) return;
            var token = fe.Tag?.ToString();
            if (string.IsNullOrEmpty(token)) return;

            // The token goes in at the caret, and the caret then moves past it: for example, caret
            // 5 and a 6-character token leave the caret at 11. Focus returns to the box so typing
            // can continue.
            var caret = FilenamePatternBox.CaretIndex;
            FilenamePatternBox.Text = FilenamePatternBox.Text.Insert(caret, token);
            FilenamePatternBox.CaretIndex = caret + token.Length;
            FilenamePatternBox.Focus();
        }

        private void MetadataOnly_Changed(object sender, RoutedEventArgs e)
        {
            if (FormatPanel is null) return;
            var metadataOnly = MetadataOnlyCheckBox.IsChecked == true;
            // Metadata-only mode disables the format panel and dims it to 40% opacity.
            FormatPanel.IsEnabled = !metadataOnly;
            FormatPanel.Opacity = metadataOnly ? 0.4 : 1.0;
            PreserveMetadataCheckBox.IsEnabled = !metadataOnly;
            // Extraction is switched on before its checkbox is locked, so metadata-only mode
            // always runs with extraction enabled and the user cannot clear it.
            if (metadataOnly) ExtractMetadataCheckBox.IsChecked = true;
            ExtractMetadataCheckBox.IsEnabled = !metadataOnly;
            if (ConvertButton is not null)
                ConvertButton.Content = metadataOnly ? Localization.Strings.Main_ExtractMetadataButton : Localization.Strings.Main_ConvertAll;
        }

        private void ExtractTextFromImages_Changed(object sender, RoutedEventArgs e)
        {
            // Skips saving while the stored settings are being loaded into the controls.
            if (!_settingsLoaded) return;
            Settings.Default.ExtractTextFromImages = ExtractTextFromImagesCheckBox.IsChecked == true;
            Settings.Default.Save();
        }

        private void ConvertToSrgb_Changed(object sender, RoutedEventArgs e)
        {
            if (!_settingsLoaded) return;
            Settings.Default.ConvertToSrgb = ConvertToSrgbCheckBox.IsChecked == true;
            Settings.Default.Save();
        }

        private void ExtractTextFromSpeech_Changed(object sender, RoutedEventArgs e)
        {
            if (!_settingsLoaded) return;
            Settings.Default.ExtractTextFromSpeech = ExtractTextFromSpeechCheckBox.IsChecked == true;
            Settings.Default.Save();
        }

        private void ExtractEmbeddedSubtitles_Changed(object sender, RoutedEventArgs e)
        {
            if (!_settingsLoaded) return;
            Settings.Default.ExtractEmbeddedSubtitles = ExtractEmbeddedSubtitlesCheckBox.IsChecked == true;
            Settings.Default.Save();
        }

        private void OpenWatchFolder_Click(object sender, RoutedEventArgs e)
        {
            // Show is non-modal, so the main window stays usable while the watch-folder window is
            // open.
            new WatchFolderWindow { Owner = this }.Show();
        }

        private void Logo_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            var dlg = new EasterEggWindow { Owner = this };
            // ShowDialog is modal and blocks the main window until this window closes.
            dlg.ShowDialog();
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // HasFlag with the combined mask needs both Ctrl and Shift. Extra modifiers such as
            // Alt still match. This case returns before the Ctrl-only switch.
            if (e.Key == Key.F && Keyboard.Modifiers.HasFlag(ModifierKeys.Control | ModifierKeys.Shift))
            {
                BrowseFile_Click(this, new RoutedEventArgs());
                e.Handled = true;
                return;
            }
            // Only Ctrl has to be held, so Ctrl+Shift+O, for example, also opens the source
            // browser.
            if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) return;
            switch (e.Key)
            {
                case Key.O:
                    BrowseSource_Click(this, new RoutedEventArgs());
                    e.Handled = true;
                    break;
                case Key.Enter:
                    Convert_Click(this, new RoutedEventArgs());
                    e.Handled = true;
                    break;
                case Key.H:
                    OpenHistory_Click(this, new RoutedEventArgs());
                    e.Handled = true;
                    break;
                case Key.T:
                    ToggleTheme_Click(this, new RoutedEventArgs());
                    e.Handled = true;
                    break;
                case Key.A:
                    // The select-all handler takes mouse event arguments, so a left-button event
                    // with timestamp 0 is built for it.
                    SelectAllFormats_Click(this, new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left));
                    e.Handled = true;
                    break;
            }
        }

        private void LanguageButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not System.Windows.Controls.Button btn || btn.ContextMenu is null) return;
            var menu = btn.ContextMenu;
            menu.PlacementTarget = btn;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.HorizontalOffset = 0;
            menu.VerticalOffset = 4;
            // Opening is queued on the dispatcher, so the menu opens only after this click handler
            // has returned.
            Dispatcher.BeginInvoke(new Action(() => menu.IsOpen = true));
        }

        private void LanguageMenu_Opened(object sender, RoutedEventArgs e)
        {
            if (sender is not System.Windows.Controls.ContextMenu menu) return;
            // Runs on every opening, so the menu's state is rebuilt from the saved UiLanguage each
            // time.
            Localization.UiLanguage.ApplyLanguageMenu(menu, Settings.Default.UiLanguage);
        }

        private void Language_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not System.Windows.Controls.MenuItem mi) return;
            // A missing or non-string Tag becomes an empty string, which is still passed on to be
            // saved before the restart.
            var target = mi.Tag as string ?? "";
            Localization.UiLanguage.PersistAndRestart(target, this);
        }
    }
}
