/*
 * Detects files that the registry routes to the ImageMagick engine and locates a magick.exe for
 * previewing them. The search runs once per instance, and its result, including null for not
 * found, is cached for later calls.
 */
using PmdConverter.Preview.Abstractions;
using WpdConverter.Core.Conversion;

namespace LegacyConverter.App.Preview;

/// <summary>
/// Resolves <c>magick.exe</c> in the shell output folder, under <c>HEIC/HEICConverter/Assets</c> in a parent folder, or on the PATH.
/// </summary>
public sealed class MagickImagePreviewBackend : IImagePreviewBackend
{
    private string? _cachedMagickPath;
    /// <summary>
    /// Kept apart from the cached path so a failed search, which leaves the path null, is also
    /// remembered and not repeated.
    /// </summary>
    private bool _resolved;

    public bool IsImage(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;
        return FormatRegistry.GetEngine(path) == ConversionEngine.ImageMagick;
    }

    public string? FindMagickPath()
    {
        if (_resolved)
            return _cachedMagickPath;

        _cachedMagickPath = ResolveMagickPath();
        _resolved = true;
        return _cachedMagickPath;
    }

    private static string? ResolveMagickPath()
    {
        // The first existing candidate wins; an exception from any one candidate just skips it.
        foreach (var candidate in EnumerateMagickCandidates())
        {
            try
            {
                if (File.Exists(candidate))
                    return Path.GetFullPath(candidate);
            }
            catch
            {
                /* ignored */
            }
        }

        return null;
    }

    private static IEnumerable<string> EnumerateMagickCandidates()
    {
        var baseDir = AppContext.BaseDirectory;
        // Order sets priority: bundled copies beside the app, then up to eight ancestor folders,
        // then each PATH directory.
        yield return Path.Combine(baseDir, "ImageMagick", "x64", "magick.exe");
        yield return Path.Combine(baseDir, "ImageMagick", "x86", "magick.exe");

        DirectoryInfo? dir = null;
        try
        {
            dir = new DirectoryInfo(baseDir);
        }
        catch
        {
            dir = null;
        }

        // Climbs at most eight levels, stopping early at the root where Parent is null; at i = 0
        // dir is the base folder itself, so its x64 candidate repeats the first one.
        for (var i = 0; i < 8 && dir != null; i++)
        {
            yield return Path.Combine(dir.FullName, "ImageMagick", "x64", "magick.exe");
            yield return Path.Combine(
                dir.FullName,
                "HEIC",
                "HEICConverter",
                "Assets",
                "ImageMagick-7.1.2-34-portable-Q16-HDRI-x64",
                "magick.exe");
            dir = dir.Parent;
        }

        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        foreach (var part in path.Split(Path.PathSeparator))
        {
            if (string.IsNullOrWhiteSpace(part))
                continue;
            yield return Path.Combine(part, "magick.exe");
        }
    }
}
