using ImageMagick;
using ImageMagick.Drawing;
using WpdConverter.Core.Conversion;
using WpdConverter.Core.Services;

namespace LegacyConverter.Tests;

/// <summary>Images (Magick.NET) and audio/video (ffmpeg) through the service, with the four media options.</summary>
public class MediaConversionTests
{
    /// <summary>
    /// A fixed path to a sample recording, so the speech test needs that file installed on the
    /// machine.
    /// </summary>
    private const string Recording =
        "/usr/share/pocketsphinx/test/data/librivox/sense_and_sensibility_01_austen_64kb-0870.wav";

    [Fact]
    public async Task Png_ConvertsToJpgTiffWebPAndPdf()
    {
        var dir = TestEnvironment.NewTempDir();
        var png = DrawTextPng(dir);

        var result = await ConvertAsync(new ConversionService(ProductProfile.LegacyConverter), png,
            OutputFormat.Jpg, OutputFormat.Tiff, OutputFormat.WebP, OutputFormat.Pdf);

        Assert.Equal(4, result.SuccessCount);
        // The format is read from the file contents, not taken from the extension.
        Assert.Equal(MagickFormat.Jpeg, new MagickImageInfo(Path.Combine(dir, "drawn.jpg")).Format);
        Assert.Equal(MagickFormat.Tiff, new MagickImageInfo(Path.Combine(dir, "drawn.tiff")).Format);
        Assert.Equal(MagickFormat.WebP, new MagickImageInfo(Path.Combine(dir, "drawn.webp")).Format);
        Assert.StartsWith("%PDF", File.ReadAllText(Path.Combine(dir, "drawn.pdf")));
    }

    [Fact]
    public async Task CmykTiff_BecomesSrgbJpg_OnlyWithConvertToSrgb()
    {
        var dir = TestEnvironment.NewTempDir();
        var tiff = Path.Combine(dir, "cmyk.tif");
        using (var image = new MagickImage(MagickColors.OrangeRed, 32, 32))
        {
            // Converting through the two profiles makes the source a real CMYK image.
            image.TransformColorSpace(ColorProfiles.SRGB, ColorProfiles.USWebCoatedSWOP);
            image.Write(tiff, MagickFormat.Tiff);
        }

        // cmyk.jpg exists after this first pass, so the second pass is auto-renamed to "cmyk
        // (2).jpg".
        await ConvertAsync(new ConversionService(ProductProfile.LegacyConverter), tiff, OutputFormat.Jpg);
        await ConvertAsync(new ConversionService(ProductProfile.LegacyConverter) { ConvertToSrgb = true }, tiff, OutputFormat.Jpg);

        using var kept = new MagickImage(Path.Combine(dir, "cmyk.jpg"));
        using var srgb = new MagickImage(Path.Combine(dir, "cmyk (2).jpg"));
        // Without ConvertToSrgb, the JPEG keeps the CMYK colour space of the source.
        Assert.Equal(ColorSpace.CMYK, kept.ColorSpace);
        Assert.Equal(ColorSpace.sRGB, srgb.ColorSpace);
    }

    [Fact]
    public async Task DamagedImage_FailsTheFile_WithImageMagicksError()
    {
        var dir = TestEnvironment.NewTempDir();
        var bad = Path.Combine(dir, "bad.png");
        // A PNG signature start followed by junk, so the file fails while decoding rather than at
        // type detection.
        File.WriteAllBytes(bad, [0x89, 0x50, 0x4E, 0x47, 1, 2, 3]);

        var result = await ConvertAsync(new ConversionService(ProductProfile.LegacyConverter), bad, OutputFormat.Jpg);

        Assert.Contains("ImageMagick", Assert.Single(result.FailedFiles).Error);
        // A failed file leaves no partial output behind.
        Assert.False(File.Exists(Path.Combine(dir, "bad.jpg")));
    }

    [Fact]
    public async Task ExtractTextFromImages_WritesDrawnWordsBesideOutput()
    {
        var dir = TestEnvironment.NewTempDir();
        var png = DrawTextPng(dir);

        await ConvertAsync(new ConversionService(ProductProfile.LegacyConverter) { ExtractTextFromImages = true }, png, OutputFormat.Jpg);

        // The OCR text is named after the output including its extension, unlike the speech
        // transcript, which takes the input's stem.
        var text = File.ReadAllText(Path.Combine(dir, "drawn.jpg.txt"));
        Assert.Contains("LEGACY", text);
        Assert.Contains("FORMATS", text);
    }

    [Fact]
    public async Task Video_ConvertsToMp4AndWebmWithBothStreams_AndToMp3AudioOnly()
    {
        var dir = TestEnvironment.NewTempDir();
        var video = await MakeVideoAsync(dir);

        var result = await ConvertAsync(new ConversionService(ProductProfile.LegacyConverter), video,
            OutputFormat.Mp4, OutputFormat.WebM, OutputFormat.Mp3);

        Assert.Equal(3, result.SuccessCount);
        Assert.Equal("h264,aac", await StreamCodecsAsync(Path.Combine(dir, "clip.mp4")));
        Assert.Equal("vp9,opus", await StreamCodecsAsync(Path.Combine(dir, "clip.webm")));
        Assert.Equal("mp3", await StreamCodecsAsync(Path.Combine(dir, "clip.mp3")));
    }

    [Fact]
    public async Task ExtractEmbeddedSubtitles_WritesSrtBesideOutput()
    {
        var dir = TestEnvironment.NewTempDir();
        var video = await MakeVideoAsync(dir);

        await ConvertAsync(new ConversionService(ProductProfile.LegacyConverter) { ExtractEmbeddedSubtitles = true }, video, OutputFormat.Avi);

        Assert.Contains("Hello from the subtitles", File.ReadAllText(Path.Combine(dir, "clip.1.srt")));
    }

    [Fact]
    public async Task ExtractTextFromSpeech_WritesTranscriptBesideMp3()
    {
        var dir = TestEnvironment.NewTempDir();
        // The space in the name has to survive into both the output name and the transcript name.
        var wav = Path.Combine(dir, "chapter one.wav");
        File.Copy(Recording, wav);

        await ConvertAsync(new ConversionService(ProductProfile.LegacyConverter) { ExtractTextFromSpeech = true }, wav, OutputFormat.Mp3);

        Assert.True(File.Exists(Path.Combine(dir, "chapter one.mp3")));
        var transcript = File.ReadAllText(Path.Combine(dir, "chapter one.txt"));
        Assert.Contains("consider", transcript);
        Assert.Contains("power", transcript);
    }

    /// <summary>Converts one file next to itself, one pass per format, as the main window does.</summary>
    internal static Task<ConversionResult> ConvertAsync(ConversionService service, string path, params OutputFormat[] formats)
    {
        var dir = Path.GetDirectoryName(path)!;
        return service.ConvertParallelAsync([ConversionServiceTests.Info(path, dir)], formats, OutputMode.InPlaceAlongside,
            null, dir, true, ConflictResolution.AutoRename, null, CancellationToken.None, null, false);
    }

    internal static string DrawTextPng(string dir)
    {
        var path = Path.Combine(dir, "drawn.png");
        using var image = new MagickImage(MagickColors.White, 900, 160);
        // The 64-point text on a 900x160 canvas is large enough for OCR to read both words.
        new Drawables().FontPointSize(64).FillColor(MagickColors.Black).Text(30, 105, "LEGACY FORMATS").Draw(image);
        image.Write(path, MagickFormat.Png);
        return path;
    }

    /// <summary>A one-second MPEG-4 video with a tone and a subtitle stream from an .srt.</summary>
    private static async Task<string> MakeVideoAsync(string dir)
    {
        var srt = Path.Combine(dir, "subs.srt");
        File.WriteAllText(srt, "1\n00:00:00,000 --> 00:00:01,000\nHello from the subtitles\n\n");
        var video = Path.Combine(dir, "clip.mkv");
        var result = await ProcessRunner.RunAsync("ffmpeg",
            ["-nostdin", "-loglevel", "error", "-y", "-f", "lavfi", "-i", "testsrc=d=1:s=160x120:r=10",
             "-f", "lavfi", "-i", "sine=f=440:d=1", "-i", srt, "-map", "0", "-map", "1", "-map", "2",
             "-c:v", "mpeg4", "-c:a", "libmp3lame", "-c:s", "srt", video], TimeSpan.FromMinutes(1));
        Assert.True(result.ExitCode == 0, result.StdErr);
        return video;
    }

    private static async Task<string> StreamCodecsAsync(string path)
    {
        var result = await ProcessRunner.RunAsync("ffprobe",
            ["-v", "error", "-show_entries", "stream=codec_name", "-of", "csv=p=0", path], TimeSpan.FromMinutes(1));
        // ffprobe prints one codec per line in stream order, video first. TrimEntries removes
        // '\r', and RemoveEmptyEntries drops the trailing newline.
        return string.Join(",", result.StdOut.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }
}

/// <summary>Without a host, the file or the option fails with what to install; nothing throws out of the run.</summary>
[Collection(nameof(HostSearchCollection))]
public class MissingMediaHostsTests
{
    /// <summary>
    /// HostLocator.PathOverride is static, so this test runs in a collection that keeps tests
    /// sharing that state from running in parallel.
    /// </summary>
    [Fact]
    public async Task MissingFfmpegTesseractWhisper_SayWhatToInstall()
    {
        var dir = TestEnvironment.NewTempDir();
        var png = MediaConversionTests.DrawTextPng(dir);
        var wav = Path.Combine(dir, "tone.wav");
        var made = await ProcessRunner.RunAsync("ffmpeg", ["-nostdin", "-loglevel", "error", "-f", "lavfi", "-i", "sine=d=1", wav],
            TimeSpan.FromMinutes(1));
        Assert.Equal(0, made.ExitCode);
        // A search path holding ffmpeg alone: no tesseract, no whisper.
        var onlyFfmpeg = TestEnvironment.NewTempDir();
        // A link to the real ffmpeg makes it the only host this directory can provide.
        File.CreateSymbolicLink(Path.Combine(onlyFfmpeg, "ffmpeg"), HostLocator.Find("ffmpeg")!);
        var service = new ConversionService(ProductProfile.LegacyConverter) { ExtractTextFromImages = true, ExtractTextFromSpeech = true };
        var previous = HostLocator.PathOverride;
        try
        {
            HostLocator.PathOverride = onlyFfmpeg;
            var withFfmpeg = await MediaConversionTests.ConvertAsync(service, wav, OutputFormat.Mp3);
            var image = await MediaConversionTests.ConvertAsync(service, png, OutputFormat.Jpg);
            // An empty directory leaves no ffmpeg to find.
            HostLocator.PathOverride = TestEnvironment.NewTempDir();
            var noFfmpeg = await MediaConversionTests.ConvertAsync(service, wav, OutputFormat.Flac);

            // A missing tesseract or whisper fails only the option, not the file; the install
            // hints go to the log instead.
            Assert.Equal(1, withFfmpeg.SuccessCount);
            Assert.Equal(1, image.SuccessCount);
            Assert.Contains("Install ffmpeg", Assert.Single(noFfmpeg.FailedFiles).Error);
        }
        finally
        {
            // The override is restored in finally so that later tests see the normal search path.
            HostLocator.PathOverride = previous;
        }
        var log = File.ReadAllText(ConversionService.GetLogFilePath(ProductProfile.LegacyConverter));
        Assert.Contains("Install Tesseract", log);
        Assert.Contains("Install OpenAI Whisper", log);
    }
}
