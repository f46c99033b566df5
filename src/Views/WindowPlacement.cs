using System.Windows;

namespace LegacyConverter.App.Views;

/// <summary>Position, size and maximized state of a window as saved between sessions.</summary>
public sealed record SavedWindowPlacement(double Left, double Top, double Width, double Height, bool Maximized);

/// <summary>Restores a window's saved placement when it opens and saves it when it closes.</summary>
public static class WindowPlacement
{
    public static void Attach(Window window, Func<SavedWindowPlacement?> load, Action<SavedWindowPlacement> save)
    {
        var saved = load();
        if (saved != null)
            Apply(window, saved);

        window.Closing += (_, _) =>
        {
            // RestoreBounds keeps the normal-size rectangle while the window is maximized or minimized.
            var bounds = window.WindowState == WindowState.Normal
                ? new Rect(window.Left, window.Top, window.ActualWidth, window.ActualHeight)
                : window.RestoreBounds;
            if (bounds.IsEmpty || bounds.Width <= 0 || bounds.Height <= 0)
                return;
            save(new SavedWindowPlacement(bounds.Left, bounds.Top, bounds.Width, bounds.Height,
                window.WindowState == WindowState.Maximized));
        };
    }

    /// <summary>Null when nothing usable was saved (the settings hold zero sizes until the first close).</summary>
    public static SavedWindowPlacement? TryLoad(double left, double top, double width, double height, string? windowState)
    {
        if (!double.IsFinite(left) || !double.IsFinite(top) || !double.IsFinite(width) || !double.IsFinite(height))
            return null;
        if (width < 100 || height < 100)
            return null;
        return new SavedWindowPlacement(left, top, width, height,
            string.Equals(windowState, nameof(WindowState.Maximized), StringComparison.OrdinalIgnoreCase));
    }

    private static void Apply(Window window, SavedWindowPlacement saved)
    {
        window.Width = saved.Width;
        window.Height = saved.Height;
        // A monitor may have gone since the last session; the position is kept only while the
        // title bar would still be on the desktop, else the window opens centred.
        var desktop = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
            SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
        if (desktop.IntersectsWith(new Rect(saved.Left, saved.Top, saved.Width, 40)))
        {
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Left = saved.Left;
            window.Top = saved.Top;
        }
        if (saved.Maximized)
            window.WindowState = WindowState.Maximized;
    }
}
