/*
 * Supplies media thumbnails and codec summaries for previews through FfmpegConverter. Both public
 * methods block on the converter's async calls and return null rather than throwing when the path
 * is blank or missing, ffmpeg isn't found, or anything fails, writing the reason to Trace. A
 * successful thumbnail is a new PNG left in the temp folder for the caller.
 */
using PmdConverter.Preview.Abstractions;
using WpdConverter.Core.Conversion;

namespace LegacyConverter.App.Preview;

public sealed class FfmpegMediaPreviewBackend : IMediaPreviewBackend
{
    public string? TryGetFirstFrameThumbnailPath(string? absoluteMediaPath)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(absoluteMediaPath) || !File.Exists(absoluteMediaPath))
                return null;

            if (FfmpegConverter.FindFfmpeg() == null)
                return null;

            // A GUID in the name gives each call its own temp file, so concurrent thumbnails never
            // overwrite one another.
            var thumbPath = Path.Combine(Path.GetTempPath(), "lfc-media-thumb-" + Guid.NewGuid().ToString("N") + ".png");
            var (ok, detail) = FfmpegConverter
                .ExtractFirstFramePngAsync(absoluteMediaPath, thumbPath)
                .GetAwaiter()
                .GetResult();

            // Success needs both the converter's flag and a non-empty file; a zero-byte PNG counts
            // as failure.
            if (ok && File.Exists(thumbPath) && new FileInfo(thumbPath).Length > 0)
                return thumbPath;

            // Partial or empty output is removed so failed attempts leave no temp files; a failed
            // delete is ignored.
            try
            {
                File.Delete(thumbPath);
            }
            catch
            {
                /* best-effort cleanup */
            }

            if (!string.IsNullOrWhiteSpace(detail))
                System.Diagnostics.Trace.WriteLine("[ConversionLibrary] Media thumb skipped: " + detail);
            return null;
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.WriteLine("[ConversionLibrary] Media thumb skipped: " + ex.Message);
            return null;
        }
    }

    public PmdConverter.Preview.Abstractions.MediaProbeResult? TryProbe(string? absoluteMediaPath)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(absoluteMediaPath) || !File.Exists(absoluteMediaPath))
                return null;

            if (FfmpegConverter.FindFfmpeg() == null)
                return null;

            var probe = FfmpegConverter.ProbeMediaAsync(absoluteMediaPath).GetAwaiter().GetResult();
            if (probe == null)
                return null;

            // Maps the core probe type onto the preview abstraction's type of the same name,
            // keeping the duration and the readable codec label.
            return new PmdConverter.Preview.Abstractions.MediaProbeResult(probe.Duration, FormatCodecSummary(probe));
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.WriteLine("[ConversionLibrary] Media probe skipped: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Joins the labels as "H.264 / AAC"; when only one stream has a codec that label stands alone,
    /// and null means both codecs were blank.
    /// </summary>
    internal static string? FormatCodecSummary(WpdConverter.Core.Conversion.MediaProbeResult probe)
    {
        var video = PrettyCodec(probe.VideoCodec);
        var audio = PrettyCodec(probe.AudioCodec);

        if (video == null && audio == null)
            return null;
        if (video == null)
            return audio;
        if (audio == null)
            return video;
        return video + " / " + audio;
    }

    /// <summary>
    /// Trims and lower-cases the id, maps common ffmpeg and container codec ids to display names,
    /// e.g. "hvc1" to "H.265", and upper-cases unknown ids, so "prores" becomes "PRORES".
    /// </summary>
    private static string? PrettyCodec(string? codec)
    {
        if (string.IsNullOrWhiteSpace(codec))
            return null;

        var key = codec.Trim().ToLowerInvariant();
        return key switch
        {
            "h264" or "avc1" or "avc" => "H.264",
            "hev1" or "hvc1" or "h265" or "hevc" => "H.265",
            "vp8" => "VP8",
            "vp9" => "VP9",
            "av1" => "AV1",
            "mp4v" or "mpeg4" => "MPEG-4",
            "mp4a" or "aac" => "AAC",
            "mp3" or "mp3float" => "MP3",
            "flac" => "FLAC",
            "opus" => "Opus",
            "vorbis" => "Vorbis",
            "pcm_s16le" or "pcm_s16be" or "pcm_s24le" or "pcm_f32le" => "PCM",
            "ac3" => "AC-3",
            "eac3" => "E-AC-3",
            _ => codec.Trim().ToUpperInvariant()
        };
    }
}
