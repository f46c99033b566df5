/*
 * Builds a modal WPF window in code that mimics MessageBox: an icon glyph and a wrapped message
 * above a right-aligned row of buttons, all coloured through dynamic resource brushes. Each button
 * stores its MessageBoxResult in a captured local and closes the window. Show returns that local
 * after ShowDialog, or the preset value when the window is closed another way.
 */
using System.Windows;
using System.Windows.Controls;

namespace LegacyConverter.App.Views;

/// <summary>MessageBox.Show with the app's brushes and title bar; returns the button pressed.</summary>
public static class StyledMessageBox
{
    public static MessageBoxResult Show(string message, string title, MessageBoxButton buttons, MessageBoxImage icon, Window owner)
    {
        // Closing by the title bar counts as the cancelling button, as in MessageBox.
        var result = buttons switch
        {
            MessageBoxButton.YesNo => MessageBoxResult.No,
            MessageBoxButton.OK => MessageBoxResult.OK,
            _ => MessageBoxResult.Cancel,
        };
        // The width is fixed at 460, while the height follows the wrapped message.
        var window = new Window
        {
            Title = title,
            Width = 460,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            WindowStartupLocation = owner is { IsLoaded: true } ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
        };
        // Only a loaded window is set as owner, which matches the CenterOwner choice above;
        // otherwise the box is unowned and centred on screen.
        if (owner is { IsLoaded: true })
            window.Owner = owner;
        window.SetResourceReference(Control.BackgroundProperty, "SurfaceBrush");

        // Aliases such as Stop or Asterisk share values with the listed members and map the same
        // way. None gets no glyph but keeps the accent brush.
        var (glyph, brushKey) = icon switch
        {
            MessageBoxImage.Error => ("✖", "ErrorBrush"),
            MessageBoxImage.Warning => ("⚠", "WarningBrush"),
            MessageBoxImage.Question => ("?", "AccentBrush"),
            MessageBoxImage.Information => ("ℹ", "AccentBrush"),
            _ => ("", "AccentBrush"),
        };
        var iconText = new TextBlock { Text = glyph, FontSize = 24, Margin = new Thickness(0, 0, 14, 0) };
        iconText.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        var messageText = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        messageText.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
        var body = new DockPanel { Margin = new Thickness(0, 0, 0, 16) };
        // The icon is added first and docked left, so the message fills the remaining width and
        // wraps there.
        DockPanel.SetDock(iconText, Dock.Left);
        body.Children.Add(iconText);
        body.Children.Add(messageText);

        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        // IsDefault answers Enter and IsCancel answers Escape.
        void Add(string text, MessageBoxResult value, bool isDefault = false, bool isCancel = false)
        {
            var b = new Button { Content = text, MinWidth = 80, Margin = new Thickness(8, 0, 0, 0), IsDefault = isDefault, IsCancel = isCancel };
            b.Click += (_, _) => { result = value; window.Close(); };
            row.Children.Add(b);
        }
        switch (buttons)
        {
            case MessageBoxButton.YesNo:
                Add("Yes", MessageBoxResult.Yes, isDefault: true);
                Add("No", MessageBoxResult.No, isCancel: true);
                break;
            case MessageBoxButton.YesNoCancel:
                Add("Yes", MessageBoxResult.Yes, isDefault: true);
                Add("No", MessageBoxResult.No);
                Add("Cancel", MessageBoxResult.Cancel, isCancel: true);
                break;
            case MessageBoxButton.OKCancel:
                Add("OK", MessageBoxResult.OK, isDefault: true);
                Add("Cancel", MessageBoxResult.Cancel, isCancel: true);
                break;
            default:
                // The lone OK button is both default and cancel, so Enter and Escape both return
                // OK; any other button value also lands here.
                Add("OK", MessageBoxResult.OK, isDefault: true, isCancel: true);
                break;
        }

        var root = new StackPanel { Margin = new Thickness(20) };
        root.Children.Add(body);
        root.Children.Add(row);
        window.Content = root;
        App.HookTitleBarTheme(window);
        // Blocks until a button or the title bar closes the window, after which result holds the
        // choice.
        window.ShowDialog();
        return result;
    }
}
