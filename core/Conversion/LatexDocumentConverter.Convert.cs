namespace WpdConverter.Core.Conversion;

/// <summary>LaTeX conversion with pandoc: a .tex file, a TeX project folder or a TeX project archive.</summary>
public static partial class LatexDocumentConverter
{
    /// <summary>True when pandoc writes the format itself; the others go through LibreOffice from pandoc's DOCX.</summary>
    public static bool PandocWrites(OutputFormat format) => PandocWriter(format) != null;

    private static string? PandocWriter(OutputFormat format) => format switch
    {
        OutputFormat.Txt => "plain",
        OutputFormat.Docx => "docx",
        OutputFormat.Html => "html",
        OutputFormat.Markdown => "markdown",
        OutputFormat.Odt => "odt",
        OutputFormat.Rtf => "rtf",
        OutputFormat.Epub => "epub",
        _ => null,
    };

    /// <summary>Converts a .tex file, a TeX project folder or a TeX project archive with pandoc; null on success.</summary>
    public static async Task<string?> ConvertAsync(string inputPath, string outputPath, OutputFormat format,
        CancellationToken cancellationToken)
    {
        var writer = PandocWriter(format);
        if (writer == null)
            return "pandoc does not write " + format + ".";
        var pandoc = HostLocator.Find("pandoc", "Pandoc");
        if (pandoc == null)
            return "pandoc was not found. Install pandoc to convert LaTeX documents.";

        string? extracted = null;
        try
        {
            string? main;
            if (Directory.Exists(inputPath))
            {
                main = FindMainFile(inputPath);
            }
            // Tested before the single-file case: the registry places TeX project archives as LaTeX too.
            else if (ArchiveFormats.IsArchiveFile(inputPath))
            {
                // The scanner's extractor: it skips entries that would leave the folder.
                extracted = await ArchiveExtractor.ExtractAsync(inputPath, cancellationToken).ConfigureAwait(false);
                if (extracted == null)
                    return "Could not read " + Path.GetFileName(inputPath) + ".";
                main = FindMainFile(extracted);
            }
            else
            {
                main = inputPath;
            }
            if (main == null)
                return "No main .tex file (one with \\documentclass) was found in " + Path.GetFileName(inputPath) + ".";

            // \input and \include are resolved against the working folder, so pandoc runs beside the main file.
            var result = await ProcessRunner.RunAsync(pandoc,
                ["-f", "latex", "-t", writer, "-s", "-o", Path.GetFullPath(outputPath), Path.GetFileName(main)],
                TimeSpan.FromMinutes(10), cancellationToken, Path.GetDirectoryName(Path.GetFullPath(main)))
                .ConfigureAwait(false);
            if (result.TimedOut)
                return "pandoc timed out converting " + Path.GetFileName(inputPath) + ".";
            if (result.ExitCode != 0 || !File.Exists(outputPath))
                return "pandoc could not convert " + Path.GetFileName(inputPath) + ": "
                    + (result.StdErr.Trim() is { Length: > 0 } err ? err : "exit code " + result.ExitCode);
            return null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            return "Could not read " + Path.GetFileName(inputPath) + ": " + e.Message;
        }
        finally
        {
            if (extracted != null)
                ArchiveExtractor.RetireExtractRoots([extracted]);
        }
    }

    /// <summary>The project's main file: a .tex with \documentclass, nearest the top, main.tex first.</summary>
    private static string? FindMainFile(string folder) =>
        Directory.EnumerateFiles(folder, "*.*", SearchOption.AllDirectories)
            .Where(f => FormatRegistry.GetEngine(f) == ConversionEngine.Latex && !Path.GetFileName(f).StartsWith('.'))
            .Where(f => File.ReadLines(f).Take(200).Any(l => l.TrimStart().StartsWith(@"\documentclass", StringComparison.Ordinal)))
            .OrderBy(f => Path.GetRelativePath(folder, f).Count(c => c == Path.DirectorySeparatorChar))
            .ThenBy(f => Path.GetFileNameWithoutExtension(f).Equals("main", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(f => f, StringComparer.Ordinal)
            .FirstOrDefault();
}
