/*
 * Prompts for one line of text, with the default text focused and fully selected after loading so
 * that typing replaces it.
 */
using System.Windows;

namespace LegacyConverter.App.Views;

/// <summary>One-line text prompt; InputText is read after ShowDialog() returns true.</summary>
public partial class InputDialog : Window
{
    public InputDialog(string title, string prompt, string defaultText)
    {
        InitializeComponent();
        App.HookTitleBarTheme(this);
        Title = title;
        PromptText.Text = prompt;
        InputBox.Text = defaultText;
        Loaded += (_, _) =>
        {
            InputBox.Focus();
            InputBox.SelectAll();
        };
    }

    /// <summary>
    /// Trimmed on every read, so a name made only of spaces comes back empty.
    /// </summary>
    public string InputText => InputBox.Text.Trim();

    private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
