namespace WpdConverter.Core.Conversion;

/// <summary>
/// Text beside converted media: OCR of images (tesseract) and transcripts of audio/video (the
/// `whisper` command). Returns null on success, else the error text; never throws for a bad file.
/// </summary>
public static class MediaTextExtraction
{
    private const string TesseractMissingMessage =
        "tesseract was not found. Install Tesseract OCR (apt-get install tesseract-ocr tesseract-ocr-eng; on Windows the Tesseract-OCR installer) to extract text from images.";

    private const string WhisperMissingMessage =
        "whisper was not found. Install OpenAI Whisper (pip install openai-whisper, which puts the `whisper` command on the PATH) to extract text from speech.";

    /// <summary>OCR of an image output, written beside it as "&lt;output&gt;.txt".</summary>
    public static async Task<string?> OcrAsync(string imagePath, CancellationToken cancellationToken)
    {
        var tesseract = HostLocator.Find("tesseract", "Tesseract-OCR");
        if (tesseract == null)
            return TesseractMissingMessage;
        try
        {
            // tesseract appends ".txt" to the output base it is given.
            var result = await ProcessRunner.RunAsync(tesseract, [imagePath, imagePath], TimeSpan.FromMinutes(10),
                cancellationToken).ConfigureAwait(false);
            return result.ExitCode == 0 && File.Exists(imagePath + ".txt")
                ? null
                : $"tesseract could not read {Path.GetFileName(imagePath)}: {Tail(result.StdErr)}";
        }
        catch (Exception ex) when (ex is IOException or System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return $"tesseract could not be started: {ex.Message}";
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
