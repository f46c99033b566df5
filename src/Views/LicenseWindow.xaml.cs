/*
 * Shows the Standard and Plus license state and activates a typed key with one of two license
 * managers, chosen by the Plus radio button. The button is disabled while activation is awaited. A
 * rejected key leaves the window open with the error shown in the error brush and re-enables the
 * button. An accepted key shows the manager's message and closes the dialog with true.
 */
using System.Windows;
using System.Windows.Controls;
using WpdConverter.Core.Licensing;

namespace LegacyConverter.App.Views;

/// <summary>Trial status and key activation; ShowDialog() returns true only when a key was accepted.</summary>
public partial class LicenseWindow : Window
{
    public LicenseWindow()
    {
        InitializeComponent();
        App.HookTitleBarTheme(this);
        ShowStatus();
        // A Standard owner is most likely here to enter the Plus key.
        if (App.HasStandardEntitlement)
            PlusRadio.IsChecked = true;
    }

    private void ShowStatus()
    {
        var status = App.LicenseManager.GetStatus();
        // Any state other than Licensed or Trial reads as expired. With 3 files left of a 10-file
        // limit, the trial line reads "Trial: 3 of 10 files remaining".
        StatusText.Text = status.State switch
        {
            LicenseState.Licensed => "✓ Standard license active",
            LicenseState.Trial => $"Trial: {status.TrialFilesRemaining} of {App.LicenseManager.TrialFileLimit} files remaining",
            _ => "Trial expired — enter a license key to continue converting.",
        };
        PlusStatusText.Text = App.HasPlusEntitlement ? "✓ Plus active (Conversion Library)" : "Plus is not active.";
    }

    private void KeyBox_TextChanged(object sender, TextChangedEventArgs e) =>
        ActivateButton.IsEnabled = !string.IsNullOrWhiteSpace(KeyBox.Text);

    private async void Activate_Click(object sender, RoutedEventArgs e)
    {
        // A checked Plus radio sends the key to the Plus manager; otherwise it goes to the
        // Standard manager.
        var manager = PlusRadio.IsChecked == true ? App.PlusLicenseManager : App.LicenseManager;
        ActivateButton.IsEnabled = false;
        ShowResult("Checking the key…", "TextSecondaryBrush");
        var (ok, message) = await manager.ActivateAsync(KeyBox.Text.Trim());
        if (!ok)
        {
            ShowResult(message, "ErrorBrush");
            ActivateButton.IsEnabled = true;
            return;
        }

        StyledMessageBox.Show(message, "License", MessageBoxButton.OK, MessageBoxImage.Information, this);
        // Reached only after a successful activation; setting DialogResult also closes the window.
        DialogResult = true;
    }

    private void ShowResult(string text, string brushKey)
    {
        ResultText.Text = text;
        // A resource reference, unlike a fixed brush, keeps the colour following theme changes.
        ResultText.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        ResultText.Visibility = Visibility.Visible;
    }
}
