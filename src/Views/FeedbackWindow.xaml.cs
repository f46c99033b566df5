/*
 * Collects free-text feedback and hands it to the default mail program as a mailto link. The Send
 * button is enabled only while the text box holds non-whitespace text. If the mail program opens,
 * the window closes. If it fails, the window stays open and shows the address to write to.
 */
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace LegacyConverter.App.Views;

public partial class FeedbackWindow : Window
{
    private const string FeedbackAddress = "feedback@product.example";

    public FeedbackWindow()
    {
        InitializeComponent();
        App.HookTitleBarTheme(this);
    }

    private void FeedbackText_TextChanged(object sender, TextChangedEventArgs e) =>
        SendButton.IsEnabled = !string.IsNullOrWhiteSpace(FeedbackText.Text);

    /// <summary>The message becomes a mailto: link; the default mail program sends it, so nothing goes out from here.</summary>
    private void Send_Click(object sender, RoutedEventArgs e)
    {
        var version = Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "";
        var body = FeedbackText.Text.Trim() + $"\n\n--\nLegacy File Converter {version}, {Environment.OSVersion}";
        // Subject and body are both escaped so that spaces, newlines and ampersands survive inside
        // the URI query.
        var url = $"mailto:{FeedbackAddress}?subject={Uri.EscapeDataString("Legacy File Converter feedback")}&body={Uri.EscapeDataString(body)}";
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            Close();
        }
        catch (Exception ex)
        {
            StyledMessageBox.Show(
                $"No e-mail program could be opened. Please write to {FeedbackAddress}.\n\n{ex.Message}",
                "Send Feedback", MessageBoxButton.OK, MessageBoxImage.Information, this);
        }
    }
}
