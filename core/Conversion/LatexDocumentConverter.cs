namespace WpdConverter.Core.Conversion;

// Detection of TeX projects, used by scanning.
public static partial class LatexDocumentConverter
{
    // \documentclass sits in the preamble; a main file's first 64 KB always hold it.
    private const int HeadBytes = 64 * 1024;

    /// <summary>A folder with a top-level .tex file that has \documentclass (its main file).</summary>
    public static bool IsTexProjectDirectory(string path)
    {
        try
        {
            if (!Directory.Exists(path) || IWorkFormats.IsPackageDirectory(path))
                return false;
            foreach (var tex in Directory.EnumerateFiles(path, "*.tex"))
            {
                using var stream = File.OpenRead(tex);
                if (HasDocumentClass(stream))
                    return true;
            }
            return false;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>An archive with such a main .tex at its top or one folder down.</summary>
    public static bool IsTexProjectArchive(string path)
    {
        if (!ArchiveFormats.IsArchiveFile(path))
            return false;
        var found = false;
        try
        {
            ArchiveExtractor.ReadEntries(path, (key, open) =>
            {
                // Deeper .tex files belong to an archive of many things, not to one project.
                if (key.EndsWith(".tex", StringComparison.OrdinalIgnoreCase) && key.Replace('\\', '/').Trim('/').Count(c => c == '/') <= 1)
                {
                    using var stream = open();
                    found = HasDocumentClass(stream);
                }
                return !found;
            });
        }
        catch (Exception)
        {
            // Unreadable or corrupt archives are no projects.
        }
        return found;
    }

    private static bool HasDocumentClass(Stream stream)
    {
        var buffer = new byte[HeadBytes];
        int total = 0, n;
        while (total < buffer.Length && (n = stream.Read(buffer, total, buffer.Length - total)) > 0)
            total += n;
        return System.Text.Encoding.Latin1.GetString(buffer, 0, total).Contains(@"\documentclass", StringComparison.Ordinal);
    }
}
