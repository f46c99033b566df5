namespace WpdConverter.Core.Conversion;

// CONTRACT STUBS — owner: scanning (issues 2 and 3).
public static class ArchiveFormats
{
    public static bool IsArchiveFile(string path) => throw new NotImplementedException();
}

public static class CompanionInputFiles
{
    public static bool IsCompanionOnly(string path) => throw new NotImplementedException();
}

public static class ScanExclusions
{
    public static bool ShouldExcludeFile(string path) => throw new NotImplementedException();
}

public static class ImportListReader
{
    public static bool IsImportListFile(string path) => throw new NotImplementedException();

    public static IEnumerable<string> ReadExistingPaths(string path) => throw new NotImplementedException();
}

public static class FilenamePattern
{
    public static string Preview(string pattern, OutputFormat format) => throw new NotImplementedException();

    /// <summary>The output file name (without extension) for a source, from the pattern's tokens.</summary>
    public static string Apply(string? pattern, string sourcePath, OutputFormat format) => throw new NotImplementedException();
}

public static class ArchiveExtractor
{
    public static void CleanupTempRoot() => throw new NotImplementedException();

    public static IReadOnlyList<string> SnapshotExtractRoots() => throw new NotImplementedException();

    public static void RetireExtractRoots(IReadOnlyList<string> previous) => throw new NotImplementedException();

    /// <summary>Extracts an archive into a new folder under the temp root; null when it can't be read.</summary>
    public static Task<string?> ExtractAsync(string archivePath, CancellationToken cancellationToken) =>
        throw new NotImplementedException();
}
