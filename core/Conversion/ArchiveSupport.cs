namespace WpdConverter.Core.Conversion;

/// <summary>Archives the scanner can open as folders (by extension; SharpCompress reads them).</summary>
public static class ArchiveFormats
{
    private static readonly HashSet<string> Extensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".zip", ".7z", ".rar", ".tar", ".gz", ".tgz", ".bz2", ".tbz", ".tbz2", ".xz", ".txz", ".lz", ".tlz", ".zst", ".tzst",
    };

    public static bool IsArchiveFile(string path) => Extensions.Contains(Path.GetExtension(path)) && File.Exists(path);
}

/// <summary>
/// Files that only serve another input (dBASE memo and index files, Lotus format files, camera
/// sidecars and thumbnails): converting them alone makes no sense, so they are never listed.
/// </summary>
public static class CompanionInputFiles
{
    private static readonly HashSet<string> Extensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".dbt", ".fpt", ".cdx", ".mdx", ".ndx", ".fmt", ".fm3", ".fmb", ".xmp", ".thm", ".lrv",
    };

    public static bool IsCompanionOnly(string path) => Extensions.Contains(Path.GetExtension(path));
}

/// <summary>System, lock and temporary files that are never inputs, whatever their extension or content.</summary>
public static class ScanExclusions
{
    private static readonly HashSet<string> Names = new(StringComparer.OrdinalIgnoreCase)
    {
        "Thumbs.db", "ehthumbs.db", "desktop.ini", ".DS_Store",
    };

    public static bool ShouldExcludeFile(string path)
    {
        var name = Path.GetFileName(path);
        // ~$ = Office owner file, .~lock. = LibreOffice lock, ._ = macOS resource fork copy.
        return Names.Contains(name)
            || name.StartsWith("~$", StringComparison.Ordinal)
            || name.StartsWith(".~lock.", StringComparison.Ordinal)
            || name.StartsWith("._", StringComparison.Ordinal)
            || Path.GetExtension(name).Equals(".tmp", StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// An import list is a .txt or .lst file whose non-empty lines are all rooted paths (optionally in
/// quotes, as Explorer's "Copy as path" writes them), one a line.
/// </summary>
public static class ImportListReader
{
    // Bigger text files are documents, not lists; this also keeps a drop from reading a huge file.
    private const long MaxListBytes = 4 * 1024 * 1024;

    public static bool IsImportListFile(string path)
    {
        var ext = Path.GetExtension(path);
        if (!ext.Equals(".txt", StringComparison.OrdinalIgnoreCase) && !ext.Equals(".lst", StringComparison.OrdinalIgnoreCase))
            return false;
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists || info.Length > MaxListBytes)
                return false;
            var any = false;
            foreach (var line in ReadEntries(path))
            {
                if (!Path.IsPathRooted(line))
                    return false;
                any = true;
            }
            return any;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>The listed files, packages and TeX project folders that exist, in list order.</summary>
    public static IEnumerable<string> ReadExistingPaths(string path) =>
        ReadEntries(path).Where(p => Path.IsPathRooted(p)
            && (File.Exists(p) || IWorkFormats.IsPackageDirectory(p) || LatexDocumentConverter.IsTexProjectDirectory(p)));

    private static IEnumerable<string> ReadEntries(string path) =>
        File.ReadLines(path).Select(l => l.Trim().Trim('"').Trim()).Where(l => l.Length > 0);
}

/// <summary>
/// Output names from a pattern: {name} = source name without extension, {ext} = source extension,
/// {format} = target extension, {date} = today (yyyy-MM-dd). Empty pattern = "{name}".
/// </summary>
public static class FilenamePattern
{
    /// <summary>The source name a preview shows; with Smart, its target is the one a run gives this file.</summary>
    public const string SampleSource = "Report.wpd";

    // Not allowed in Windows file names; replaced the same way on every system so names don't differ.
    private static readonly char[] Invalid = ['<', '>', ':', '"', '/', '\\', '|', '?', '*'];

    public static string Preview(string pattern, OutputFormat format) => Apply(pattern, SampleSource, format) + format.GetExtension();

    /// <summary>The output file name (without extension) for a source, from the pattern's tokens.</summary>
    public static string Apply(string? pattern, string sourcePath, OutputFormat format)
    {
        var source = Path.TrimEndingDirectorySeparator(sourcePath);
        var stem = Path.GetFileNameWithoutExtension(source);
        if (string.IsNullOrWhiteSpace(pattern))
            return stem;
        var name = pattern
            .Replace("{name}", stem, StringComparison.OrdinalIgnoreCase)
            .Replace("{ext}", Path.GetExtension(source).TrimStart('.'), StringComparison.OrdinalIgnoreCase)
            .Replace("{format}", format.GetExtension().TrimStart('.'), StringComparison.OrdinalIgnoreCase)
            .Replace("{date}", DateTime.Now.ToString("yyyy-MM-dd"), StringComparison.OrdinalIgnoreCase);
        var chars = name.Select(c => char.IsControl(c) || Invalid.Contains(c) ? '_' : c).ToArray();
        // Windows drops trailing dots and spaces; a name of nothing falls back to the source's.
        name = new string(chars).Trim().TrimEnd('.');
        return name.Length == 0 ? stem : name;
    }
}
