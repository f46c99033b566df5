/*
 * Opens a window defined by its markup and applies the shared title-bar theme.
 */
using System.Windows;

namespace LegacyConverter.App.Views;

public partial class EasterEggWindow : Window
{
    public EasterEggWindow()
    {
        InitializeComponent();
        App.HookTitleBarTheme(this);
    }
}
