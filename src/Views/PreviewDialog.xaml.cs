/*
 * Steps through a list of paths, building each preview on a worker thread and showing it as an
 * image, text or message. Every ShowItem call takes a generation number, so a slow preview that
 * finishes after the user has moved on is thrown away. Any temporary PNG it produced is deleted
 * whether it was shown or dropped. BuildPreview tries document text providers first, then the
 * image backend, then the media backend, and finally reads the file as plain text.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using PmdConverter.Preview;
using WpdConverter.Core.Conversion;

namespace LegacyConverter.App.Views;

/// <summary>
/// Previews the caller's files one at a time. The "Selected" box adds to or removes from the
/// caller's set in place; the caller reads the set back after the dialog closes.
/// </summary>
public partial class PreviewDialog : Window
{
    /// <summary>
    /// Caps both provider text and plain-text reads, so a large file shows only its first 20000
    /// characters.
    /// </summary>
    private const int MaxPreviewCharacters = 20000;
    /// <summary>
    /// Formats BitmapImage decodes directly; other images go through ImageMagick.
    /// </summary>
    private static readonly HashSet<string> WpfImageExtensions = new(StringComparer.OrdinalIgnoreCase)
        { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff", ".ico" };

    private readonly List<string> _paths;
    private readonly HashSet<string> _selection;
    private int _index;
    private int _generation;
    private bool _updatingCheckBox;

    /// <summary>What a preview produced: an image file, text, a message, and an info line.</summary>
    private sealed record PreviewContent(string? ImagePath, string? Text, string? Message, string? Info, bool DeleteImage);

    public PreviewDialog(List<string> paths, int startIndex, HashSet<string> selection)
    {
        InitializeComponent();
        App.HookTitleBarTheme(this);
        _paths = paths;
        _selection = selection;
        App.EnsurePreviewConfigured();
        // Clamping keeps a bad start index valid: with 5 paths a start of 9 becomes 4, and an
        // empty list gives 0, which ShowItem then ignores.
        ShowItem(Math.Clamp(startIndex, 0, Math.Max(0, paths.Count - 1)));
    }

    private async void ShowItem(int index)
    {
        if (_paths.Count == 0)
            return;
        _index = index;
        var path = _paths[index];
        // Only the call still holding the latest generation may update the view.
        var generation = ++_generation;
        FileNameText.Text = Path.GetFileName(path);
        PositionText.Text = $"{index + 1} of {_paths.Count}";
        PreviousButton.IsEnabled = index > 0;
        NextButton.IsEnabled = index < _paths.Count - 1;
        // The flag stops SelectedCheckBox_Changed from treating this programmatic update as a user
        // toggle.
        _updatingCheckBox = true;
        SelectedCheckBox.IsChecked = _selection.Contains(path);
        _updatingCheckBox = false;

        PreviewImage.Source = null;
        PreviewImage.Visibility = Visibility.Collapsed;
        PreviewTextBox.Visibility = Visibility.Collapsed;
        MessageText.Text = "Loading preview…";
        InfoText.Text = "";

        // Backends shell out (magick, ffmpeg), so they run off the UI thread; a newer item wins.
        var content = await Task.Run(() => BuildPreview(path));
        // A newer ShowItem started while this preview was being built, so the result is dropped
        // and its temp image removed.
        if (generation != _generation)
        {
            if (content.DeleteImage)
                TryDelete(content.ImagePath);
            return;
        }

        InfoText.Text = content.Info ?? "";
        MessageText.Text = content.Message ?? "";
        if (content.Text != null)
        {
            PreviewTextBox.Text = content.Text;
            PreviewTextBox.Visibility = Visibility.Visible;
        }
        if (content.ImagePath != null)
        {
            try
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad reads the whole file during EndInit, so deleting the temp PNG in finally
                // does not affect the displayed image.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.UriSource = new Uri(content.ImagePath);
                bitmap.EndInit();
                PreviewImage.Source = bitmap;
                PreviewImage.Visibility = Visibility.Visible;
            }
            catch (Exception ex) when (ex is NotSupportedException or IOException or InvalidOperationException)
            {
                MessageText.Text = "This image could not be shown.\n" + ex.Message;
            }
            finally
            {
                if (content.DeleteImage)
                    TryDelete(content.ImagePath);
            }
        }
    }

    /// <summary>Documents through the text providers, then images, media, and plain text.</summary>
    private static PreviewContent BuildPreview(string path)
    {
        try
        {
            // The first provider that claims the path wins, and its format label becomes the info
            // line whether or not any text was extracted.
            var provider = PreviewBootstrap.DocumentTextProviders.FirstOrDefault(p => p.CanHandle(path));
            if (provider != null)
            {
                return provider.TryGetPreviewText(path, MaxPreviewCharacters, out var text, out var error)
                    ? new PreviewContent(null, text, null, provider.GetFormatLabel(path), false)
                    : new PreviewContent(null, null, error ?? "No preview available.", provider.GetFormatLabel(path), false);
            }

            var imageBackend = PreviewBootstrap.ImageBackend;
            if (imageBackend?.IsImage(path) == true)
            {
                // These are shown straight from the original file, which must not be deleted, so
                // DeleteImage is false.
                if (WpfImageExtensions.Contains(Path.GetExtension(path)))
                    return new PreviewContent(path, null, null, WpdFileInfo.FormatSize(new FileInfo(path).Length), false);
                // Other image formats are rendered to a temp PNG, which ShowItem deletes after
                // loading it.
                var png = RenderWithMagick(imageBackend.FindMagickPath(), path);
                return png != null
                    ? new PreviewContent(png, null, null, WpdFileInfo.FormatSize(new FileInfo(path).Length), true)
                    : new PreviewContent(null, null, "No preview available: ImageMagick could not read this image.", null, false);
            }

            // Media files get a duration and codec line when probing succeeds; a 205-second file
            // shows 0:03:25. A first-frame thumbnail, if any, is a temp file to delete.
            if (FormatRegistry.GetEngine(path) == ConversionEngine.Ffmpeg)
            {
                var media = PreviewBootstrap.MediaBackend;
                var probe = media?.TryProbe(path);
                var info = probe == null
                    ? null
                    : string.Join(" · ", new[] { probe.Duration?.ToString(@"h\:mm\:ss"), probe.CodecSummary }.Where(s => !string.IsNullOrEmpty(s)));
                var thumb = media?.TryGetFirstFrameThumbnailPath(path);
                return new PreviewContent(thumb, null, thumb == null ? "🎵 No picture in this file." : null, info, thumb != null);
            }

            // Plain text: only the head of a large file.
            using var reader = new StreamReader(path, detectEncodingFromByteOrderMarks: true);
            var buffer = new char[MaxPreviewCharacters];
            // ReadBlock stops at the buffer size or at end of file, so read is the real character
            // count for short files.
            var read = reader.ReadBlock(buffer, 0, buffer.Length);
            return new PreviewContent(null, new string(buffer, 0, read), null, null, false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new PreviewContent(null, null, "The file could not be read.\n" + ex.Message, null, false);
        }
    }

    /// <summary>First frame or page of the image as a temporary PNG; null when magick is missing or fails.</summary>
    private static string? RenderWithMagick(string? magickPath, string path)
    {
        if (magickPath == null)
            return null;
        // A random name per call keeps overlapping previews from writing to the same file.
        var png = Path.Combine(Path.GetTempPath(), "lfc-preview-" + Guid.NewGuid().ToString("N") + ".png");
        var info = new ProcessStartInfo(magickPath) { CreateNoWindow = true, UseShellExecute = false };
        // The [0] suffix asks ImageMagick for the first frame or page only.
        info.ArgumentList.Add(path + "[0]");
        info.ArgumentList.Add("-thumbnail");
        // The > flag shrinks only images larger than 1600x1600 to fit inside that box and leaves
        // smaller ones at their own size.
        info.ArgumentList.Add("1600x1600>");
        info.ArgumentList.Add(png);
        using var process = Process.Start(info);
        // A run longer than 30 seconds is killed and counts as failure; Kill throws
        // InvalidOperationException if the process has already exited.
        if (process == null || !process.WaitForExit(30000))
        {
            try { process?.Kill(); } catch (InvalidOperationException) { }
            return null;
        }
        // Success needs both a zero exit code and the output file.
        return process.ExitCode == 0 && File.Exists(png) ? png : null;
    }

    private static void TryDelete(string? path)
    {
        try
        {
            if (path != null)
                File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A leftover temp PNG is harmless.
        }
    }

    private void SelectedCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        // Ignores changes made by ShowItem, and the empty list, where _index has no item.
        if (_updatingCheckBox || _paths.Count == 0)
            return;
        if (SelectedCheckBox.IsChecked == true)
            _selection.Add(_paths[_index]);
        else
            _selection.Remove(_paths[_index]);
    }

    private void Previous_Click(object sender, RoutedEventArgs e)
    {
        if (_index > 0)
            ShowItem(_index - 1);
    }

    private void Next_Click(object sender, RoutedEventArgs e)
    {
        if (_index < _paths.Count - 1)
            ShowItem(_index + 1);
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // Arrow keys reuse the button handlers, so the same bounds checks apply.
        if (e.Key == Key.Left)
            Previous_Click(sender, e);
        else if (e.Key == Key.Right)
            Next_Click(sender, e);
    }
}
