using System.Reflection;
using System.Windows;

namespace LegacyConverter.App.Views;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        App.HookTitleBarTheme(this);
        var version = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(1, 0);
        VersionText.Text = $"Version {version.ToString(3)}";
    }

    /// <summary>True when the user asked for the tour; the caller replays it after this window closes.</summary>
    public bool RestartOnboardingRequested { get; private set; }

    private void RestartTour_Click(object sender, RoutedEventArgs e)
    {
        RestartOnboardingRequested = true;
        Close();
    }
}
