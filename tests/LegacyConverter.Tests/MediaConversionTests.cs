using ImageMagick;
using ImageMagick.Drawing;
using WpdConverter.Core.Conversion;

namespace LegacyConverter.Tests;

/// <summary>Images through Magick.NET, audio/video through ffmpeg, and the text options beside them.</summary>
public class MediaConversionTests
{
    private const string Recording =
        "/usr/share/pocketsphinx/test/data/librivox/sense_and_sensibility_01_austen_64kb-0870.wav";

    [Fact]
    public async Task Png_ConvertsToJpgTiffAndPdf()
    {
        var dir = TestEnvironment.NewTempDir();
        var png = DrawTextPng(dir);

        foreach (var (format, expected) in new[] { (OutputFormat.Jpg, MagickFormat.Jpeg), (OutputFormat.Tiff, MagickFormat.Tiff) })
        {
            var output = Path.Combine(dir, "out" + format.GetExtension());
            Assert.Null(await ImageMagickConverter.ConvertAsync(png, output, format, false, CancellationToken.None));
            Assert.Equal(expected, new MagickImageInfo(output).Format);
        }
        var pdf = Path.Combine(dir, "out.pdf");
        Assert.Null(await ImageMagickConverter.ConvertAsync(png, pdf, OutputFormat.Pdf, false, CancellationToken.None));
        Assert.StartsWith("%PDF", File.ReadAllText(pdf));
    }

    [Fact]
    public async Task CmykTiff_BecomesSrgbJpg_OnlyWithConvertToSrgb()
    {
        var dir = TestEnvironment.NewTempDir();
        var tiff = Path.Combine(dir, "cmyk.tif");
        using (var image = new MagickImage(MagickColors.OrangeRed, 32, 32))
        {
            image.TransformColorSpace(ColorProfiles.SRGB, ColorProfiles.USWebCoatedSWOP);
            image.Write(tiff, MagickFormat.Tiff);
        }

        var kept = Path.Combine(dir, "kept.jpg");
        var srgb = Path.Combine(dir, "srgb.jpg");
        Assert.Null(await ImageMagickConverter.ConvertAsync(tiff, kept, OutputFormat.Jpg, false, CancellationToken.None));
        Assert.Null(await ImageMagickConverter.ConvertAsync(tiff, srgb, OutputFormat.Jpg, true, CancellationToken.None));
        using var keptImage = new MagickImage(kept);
        using var srgbImage = new MagickImage(srgb);
        Assert.Equal(ColorSpace.CMYK, keptImage.ColorSpace);
        Assert.Equal(ColorSpace.sRGB, srgbImage.ColorSpace);
    }

    [Fact]
    public async Task DamagedImage_ReturnsErrorText_AndWritesNothing()
    {
        var dir = TestEnvironment.NewTempDir();
        var bad = Path.Combine(dir, "bad.png");
        File.WriteAllBytes(bad, [0x89, 0x50, 0x4E, 0x47, 1, 2, 3]);
        var output = Path.Combine(dir, "bad.jpg");

        Assert.NotNull(await ImageMagickConverter.ConvertAsync(bad, output, OutputFormat.Jpg, false, CancellationToken.None));
        Assert.False(File.Exists(output));
    }

    [Fact]
    public async Task ExtractTextFromImages_WritesDrawnWordsBesideOutput()
    {
        var dir = TestEnvironment.NewTempDir();
        var jpg = Path.Combine(dir, "scan.jpg");
        Assert.Null(await ImageMagickConverter.ConvertAsync(DrawTextPng(dir), jpg, OutputFormat.Jpg, false, CancellationToken.None));

        Assert.Null(await MediaTextExtraction.OcrAsync(jpg, CancellationToken.None));
        var text = File.ReadAllText(jpg + ".txt");
        Assert.Contains("LEGACY", text);
        Assert.Contains("FORMATS", text);
    }

    [Fact]
    public async Task Video_ConvertsToMp4AndWebmWithBothStreams_AndToMp3AudioOnly()
    {
        var dir = TestEnvironment.NewTempDir();
        var video = await MakeVideoAsync(dir);

        foreach (var (format, codecs) in new[]
                 {
                     (OutputFormat.Mp4, "h264,aac"), (OutputFormat.WebM, "vp9,opus"), (OutputFormat.Mp3, "mp3"),
                 })
        {
            var output = Path.Combine(dir, "out" + format.GetExtension());
            Assert.Null(await FfmpegConverter.ConvertAsync(video, output, format, CancellationToken.None));
            Assert.Equal(codecs, await StreamCodecsAsync(output));
        }
    }

    [Fact]
    public async Task ExtractEmbeddedSubtitles_WritesSrtBesideOutput()
    {
        var dir = TestEnvironment.NewTempDir();
        var video = await MakeVideoAsync(dir);

        var written = await FfmpegConverter.ExtractSubtitlesAsync(video, Path.Combine(dir, "film.mp4"), CancellationToken.None);

        var srt = Assert.Single(written);
        Assert.Equal(Path.Combine(dir, "film.1.srt"), srt);
        Assert.Contains("Hello from the subtitles", File.ReadAllText(srt));
    }

    [Fact]
    public async Task ExtractTextFromSpeech_WritesTranscriptBesideMp3()
    {
        var dir = TestEnvironment.NewTempDir();
        var mp3 = Path.Combine(dir, "chapter one.mp3");
        Assert.Null(await FfmpegConverter.ConvertAsync(Recording, mp3, OutputFormat.Mp3, CancellationToken.None));

        Assert.Null(await MediaTextExtraction.TranscribeAsync(mp3, CancellationToken.None));
        var transcript = File.ReadAllText(Path.Combine(dir, "chapter one.txt"));
        Assert.Contains("consider", transcript);
        Assert.Contains("power", transcript);
    }

    private static string DrawTextPng(string dir)
    {
        var path = Path.Combine(dir, "drawn.png");
        using var image = new MagickImage(MagickColors.White, 900, 160);
        new Drawables().FontPointSize(64).FillColor(MagickColors.Black).Text(30, 105, "LEGACY FORMATS").Draw(image);
        image.Write(path, MagickFormat.Png);
        return path;
    }

    /// <summary>A one-second legacy MPEG-4 video with a tone and a subtitle stream from an .srt.</summary>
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
        return string.Join(",", result.StdOut.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }
}

// HostLocator.PathOverride is process-wide, so this runs apart from the tests that need the hosts.
[CollectionDefinition(nameof(MissingMediaHostsTests), DisableParallelization = true)]
public class MissingMediaHostsCollection;

/// <summary>Without the hosts on the PATH, each engine and option says what to install instead of throwing.</summary>
[Collection(nameof(MissingMediaHostsTests))]
public class MissingMediaHostsTests
{
    [Fact]
    public async Task MissingFfmpegTesseractWhisper_ReturnWhatToInstall()
    {
        var dir = TestEnvironment.NewTempDir();
        var media = Path.Combine(dir, "a.wav");
        File.WriteAllBytes(media, [0]);
        HostLocator.PathOverride = TestEnvironment.NewTempDir();
        try
        {
            Assert.Contains("Install ffmpeg",
                await FfmpegConverter.ConvertAsync(media, Path.Combine(dir, "a.mp3"), OutputFormat.Mp3, CancellationToken.None));
            Assert.Contains("Install Tesseract", await MediaTextExtraction.OcrAsync(media, CancellationToken.None));
            Assert.Contains("Install OpenAI Whisper", await MediaTextExtraction.TranscribeAsync(media, CancellationToken.None));
        }
        finally
        {
            HostLocator.PathOverride = null;
        }
    }
}
