using ImageMagick;

namespace WpdConverter.Core.Conversion;

/// <summary>
/// Text beside converted media: OCR of images (tesseract) and transcripts of audio/video (the
/// `whisper` command). Returns null on success, else the error text; never throws for a bad file.
/// </summary>
public static class MediaTextExtraction
{
    internal const string TesseractMissingMessage =
        "tesseract was not found. Install Tesseract OCR (apt-get install tesseract-ocr tesseract-ocr-eng; on Windows the Tesseract-OCR installer) to extract text from images.";

    internal const string WhisperMissingMessage =
        "whisper was not found. Install OpenAI Whisper (pip install openai-whisper, which puts the `whisper` command on the PATH) to extract text from speech.";

    /// <summary>OCR of an image output, written beside it as "&lt;output&gt;.txt".</summary>
    public static async Task<string?> OcrAsync(string imagePath, CancellationToken cancellationToken)
    {
        var tesseract = HostLocator.Find("tesseract", "Tesseract-OCR");
        if (tesseract == null)
            return TesseractMissingMessage;
        string? temp = null;
        try
        {
            var input = imagePath;
            if (Path.GetExtension(imagePath).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                // tesseract reads no PDF: the pages (an image converted to PDF) go to a TIFF first.
                temp = Path.Combine(Path.GetTempPath(), "lc-ocr-" + Guid.NewGuid().ToString("N") + ".tif");
                await Task.Run(() =>
                {
                    using var pages = new MagickImageCollection(imagePath, new MagickReadSettings { Density = new Density(300) });
                    pages.Write(temp, MagickFormat.Tiff);
                }, cancellationToken).ConfigureAwait(false);
                input = temp;
            }
            // tesseract appends ".txt" to the output base it is given.
            var result = await ProcessRunner.RunAsync(tesseract, [input, imagePath], TimeSpan.FromMinutes(10),
                cancellationToken).ConfigureAwait(false);
            return result.ExitCode == 0 && File.Exists(imagePath + ".txt")
                ? null
                : $"tesseract could not read {Path.GetFileName(imagePath)}: {Tail(result.StdErr)}";
        }
        catch (Exception ex) when (ex is MagickException or IOException or UnauthorizedAccessException
                                       or System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return $"Text could not be extracted from {Path.GetFileName(imagePath)}: {ex.Message}";
        }
        finally
        {
            if (temp != null)
                try { File.Delete(temp); } catch (IOException) { }
        }
    }

    /// <summary>Transcript of an audio/video output, written beside it as "&lt;output stem&gt;.txt".</summary>
    public static async Task<string?> TranscribeAsync(string mediaPath, CancellationToken cancellationToken)
    {
        var whisper = HostLocator.Find("whisper");
        if (whisper == null)
            return WhisperMissingMessage;
        var dir = Path.GetDirectoryName(Path.GetFullPath(mediaPath))!;
        // whisper names its text file after the media's stem, which is what the library index reads.
        var transcript = Path.Combine(dir, Path.GetFileNameWithoutExtension(mediaPath) + ".txt");
        try
        {
            var result = await ProcessRunner.RunAsync(whisper,
                [mediaPath, "--output_dir", dir, "--output_format", "txt"], TimeSpan.FromHours(4),
                cancellationToken).ConfigureAwait(false);
            return result.ExitCode == 0 && File.Exists(transcript)
                ? null
                : $"whisper could not transcribe {Path.GetFileName(mediaPath)}: {(result.TimedOut ? "timed out" : Tail(result.StdErr))}";
        }
        catch (Exception ex) when (ex is IOException or System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return $"whisper could not be started: {ex.Message}";
        }
    }

    private static string Tail(string text)
    {
        var lines = text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return lines.Length == 0 ? "unknown error" : string.Join(" ", lines.TakeLast(3));
    }
}
