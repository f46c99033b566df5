namespace WpdConverter.Core.Conversion;

/// <summary>Audio and video conversions through ffmpeg. Returns null on success, else the error text.</summary>
public static partial class FfmpegConverter
{
    internal const string FfmpegMissingMessage =
        "ffmpeg was not found. Install ffmpeg (apt-get install ffmpeg; on Windows put ffmpeg.exe and ffprobe.exe beside the app or on the PATH) to convert audio and video.";

    // Long recordings take a while on slow machines; the timeout only guards against a hung ffmpeg.
    private static readonly TimeSpan ConvertTimeout = TimeSpan.FromHours(4);

    public static async Task<string?> ConvertAsync(string inputPath, string outputPath, OutputFormat format,
        CancellationToken cancellationToken)
    {
        var codecs = CodecArguments(format);
        if (codecs == null)
            return $"Audio and video cannot be converted to {format}.";
        var ffmpeg = LocateFfmpeg();
        if (ffmpeg == null)
            return FfmpegMissingMessage;

        // Subtitle and data streams are left out: most containers reject the input's codecs for
        // them, and ExtractEmbeddedSubtitles writes subtitles as .srt instead.
        var args = new List<string> { "-nostdin", "-hide_banner", "-loglevel", "error", "-y", "-i", inputPath, "-sn", "-dn" };
        args.AddRange(codecs);
        args.Add(outputPath);
        try
        {
            var result = await ProcessRunner.RunAsync(ffmpeg, args, ConvertTimeout, cancellationToken).ConfigureAwait(false);
            if (result.ExitCode == 0 && !result.TimedOut && File.Exists(outputPath))
                return null;
            TryDeleteOutput(outputPath);
            return result.TimedOut
                ? $"ffmpeg timed out converting {Path.GetFileName(inputPath)}."
                : $"ffmpeg could not convert {Path.GetFileName(inputPath)}: {StderrTail(result.StdErr)}";
        }
        catch (OperationCanceledException)
        {
            // A cancelled run leaves no half-written file beside the source.
            TryDeleteOutput(outputPath);
            throw;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException or InvalidOperationException)
        {
            return $"ffmpeg could not be started: {ex.Message}";
        }
    }

    /// <summary>Writes each subtitle stream of the input as "&lt;output stem&gt;.&lt;n&gt;.srt" beside the output.</summary>
    public static async Task<IReadOnlyList<string>> ExtractSubtitlesAsync(string inputPath, string outputPath,
        CancellationToken cancellationToken)
    {
        var written = new List<string>();
        var ffmpeg = LocateFfmpeg();
        if (ffmpeg == null)
            return written;
        try
        {
            await WriteSubtitleStreamsAsync(ffmpeg, inputPath, outputPath, written, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException or InvalidOperationException)
        {
            // A failed option never fails the converted file; what was written stays.
        }
        return written;
    }

    private static async Task WriteSubtitleStreamsAsync(string ffmpeg, string inputPath, string outputPath,
        List<string> written, CancellationToken cancellationToken)
    {
        var count = await CountSubtitleStreamsAsync(ffmpeg, inputPath, cancellationToken).ConfigureAwait(false);
        var dir = Path.GetDirectoryName(Path.GetFullPath(outputPath))!;
        var stem = Path.GetFileNameWithoutExtension(outputPath);
        for (int i = 0; i < count; i++)
        {
            var srt = Path.Combine(dir, $"{stem}.{i + 1}.srt");
            // One run per stream: bitmap subtitles (DVD, Blu-ray) cannot become text and only that stream is lost.
            var result = await ProcessRunner.RunAsync(ffmpeg,
                ["-nostdin", "-hide_banner", "-loglevel", "error", "-y", "-i", inputPath, "-map", $"0:s:{i}", "-c:s", "srt", srt],
                TimeSpan.FromMinutes(10), cancellationToken).ConfigureAwait(false);
            if (result.ExitCode == 0 && File.Exists(srt) && new FileInfo(srt).Length > 0)
                written.Add(srt);
            else
                TryDeleteOutput(srt);
        }
    }

    private static string[]? CodecArguments(OutputFormat format)
    {
        // libx264 with 4:2:0 needs even frame sizes, which old video doesn't always have.
        string[] h264 = ["-c:v", "libx264", "-preset", "veryfast", "-crf", "23", "-pix_fmt", "yuv420p",
            "-vf", "scale=trunc(iw/2)*2:trunc(ih/2)*2"];
        return format switch
        {
            OutputFormat.Mp4 => [.. h264, "-c:a", "aac", "-b:a", "160k", "-movflags", "+faststart"],
            OutputFormat.Mov => [.. h264, "-c:a", "aac", "-b:a", "160k"],
            OutputFormat.Mkv => [.. h264, "-c:a", "aac", "-b:a", "160k"],
            OutputFormat.WebM => ["-c:v", "libvpx-vp9", "-b:v", "0", "-crf", "33", "-deadline", "realtime", "-cpu-used", "8",
                "-c:a", "libopus", "-b:a", "128k"],
            OutputFormat.Avi => ["-c:v", "mpeg4", "-q:v", "4", "-c:a", "libmp3lame", "-q:a", "4"],
            OutputFormat.Mp3 => ["-vn", "-c:a", "libmp3lame", "-q:a", "2"],
            OutputFormat.M4a => ["-vn", "-c:a", "aac", "-b:a", "192k"],
            OutputFormat.Wav => ["-vn", "-c:a", "pcm_s16le"],
            OutputFormat.Flac => ["-vn", "-c:a", "flac"],
            OutputFormat.Ogg => ["-vn", "-c:a", "libvorbis", "-q:a", "5"],
            _ => null,
        };
    }

    private static async Task<int> CountSubtitleStreamsAsync(string ffmpeg, string inputPath, CancellationToken cancellationToken)
    {
        var ffprobe = LocateFfprobe(ffmpeg);
        if (ffprobe == null)
            return 0;
        var result = await ProcessRunner.RunAsync(ffprobe,
            ["-v", "error", "-select_streams", "s", "-show_entries", "stream=index", "-of", "csv=p=0", inputPath],
            TimeSpan.FromMinutes(2), cancellationToken).ConfigureAwait(false);
        return result.ExitCode == 0
            ? result.StdOut.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Length
            : 0;
    }

    // Until the preview's FindFfmpeg/FindFfprobe land, the same lookup: beside the app, Program Files, PATH.
    private static string? LocateFfmpeg() => HostLocator.Find("ffmpeg", Path.Combine("ffmpeg", "bin"), "ffmpeg");

    private static string? LocateFfprobe(string ffmpeg)
    {
        var beside = Path.Combine(Path.GetDirectoryName(ffmpeg)!, Path.GetFileName(ffmpeg).Replace("ffmpeg", "ffprobe"));
        return File.Exists(beside) ? beside : HostLocator.Find("ffprobe", Path.Combine("ffmpeg", "bin"), "ffmpeg");
    }

    private static string StderrTail(string text)
    {
        var lines = text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return lines.Length == 0 ? "unknown error" : string.Join(" ", lines.TakeLast(3));
    }

    private static void TryDeleteOutput(string path)
    {
        try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
