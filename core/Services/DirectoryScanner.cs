using WpdConverter.Core.Conversion;

namespace WpdConverter.Core.Services;

/// <summary>Outcome of a folder scan; Error is "Scan cancelled." when the scan was stopped.</summary>
public class DirectoryScanResult
{
    public DirectoryScanResult(bool success, WpdFolderInfo? rootFolder, string? error)
    {
        Success = success;
        RootFolder = rootFolder;
        TotalFiles = rootFolder?.TotalFileCount ?? 0;
        Error = error;
    }

    public bool Success { get; }
    public WpdFolderInfo? RootFolder { get; }
    public int TotalFiles { get; }
    public string? Error { get; }
}

/// <summary>
/// Scans a folder or an archive into a tree of the inputs the product accepts: by extension, with
/// detectByContent also by signature; iWork packages and TeX project folders count as single files,
/// and with lookInsideArchives archives become subfolders of their extracted contents.
/// </summary>
public class DirectoryScanner
{
    // The main window compares this text to tell a stopped scan from a failed one.
    private const string CancelledError = "Scan cancelled.";

    private readonly ProductProfile _product;

    public DirectoryScanner(ProductProfile product) => _product = product;

    public async Task<DirectoryScanResult> ScanAsync(string path, bool recursive, IProgress<string>? progress = null,
        CancellationToken cancellationToken = default, bool detectByContent = false, bool lookInsideArchives = false)
    {
        if (!Directory.Exists(path))
            return new DirectoryScanResult(false, null, $"Folder not found: {path}");
        var scan = new Scan(detectByContent, lookInsideArchives, progress, cancellationToken);
        try
        {
            var root = await Task.Run(() => ScanFolderAsync(path, recursive, new Origin(path, "", null), scan), cancellationToken);
            root.IsExpanded = true;
            return new DirectoryScanResult(true, root, null);
        }
        catch (OperationCanceledException)
        {
            return new DirectoryScanResult(false, null, CancelledError);
        }
    }

    /// <summary>Every selected file of the tree, depth first (a folder's files before its subfolders).</summary>
    public IEnumerable<WpdFileInfo> GetSelectedFiles(WpdFolderInfo root)
    {
        foreach (var file in root.Files)
        {
            if (file.IsSelected)
                yield return file;
        }
        foreach (var sub in root.SubFolders)
        {
            foreach (var file in GetSelectedFiles(sub))
                yield return file;
        }
    }

    /// <summary>Extracts an archive and returns the tree of its inputs; null when it can't be read.</summary>
    public Task<WpdFolderInfo?> ScanArchiveFileAsync(string archivePath, IProgress<string>? progress,
        CancellationToken cancellationToken, bool detectByContent) =>
        Task.Run(() => ScanArchiveAsync(archivePath, "", new Scan(detectByContent, false, progress, cancellationToken)), cancellationToken);

    private sealed record Scan(bool DetectByContent, bool LookInsideArchives, IProgress<string>? Progress, CancellationToken Token);

    /// <summary>Where files come from: the folder relative paths start at, their prefix, and the archive they were extracted from.</summary>
    private sealed record Origin(string Root, string Prefix, string? ArchivePath);

    private async Task<WpdFolderInfo?> ScanArchiveAsync(string archivePath, string prefix, Scan scan)
    {
        scan.Progress?.Report(archivePath);
        var folder = await ArchiveExtractor.ExtractAsync(archivePath, scan.Token);
        if (folder == null)
            return null;
        var node = await ScanFolderAsync(folder, true, new Origin(folder, prefix, archivePath), scan);
        // The node stands for the archive: the tree shows its name, and its path groups its entries.
        node.FolderName = Path.GetFileName(archivePath);
        node.FullPath = archivePath;
        return node;
    }

    private async Task<WpdFolderInfo> ScanFolderAsync(string dir, bool recursive, Origin origin, Scan scan)
    {
        scan.Token.ThrowIfCancellationRequested();
        scan.Progress?.Report(dir);
        var node = new WpdFolderInfo
        {
            FolderName = Path.GetFileName(Path.TrimEndingDirectorySeparator(dir)),
            FullPath = dir,
            RelativePath = Relative(origin, dir),
        };

        string[] files, dirs;
        try
        {
            files = Directory.GetFiles(dir);
            dirs = Directory.GetDirectories(dir);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return node; // unreadable folders are skipped
        }
        Array.Sort(files, StringComparer.OrdinalIgnoreCase);
        Array.Sort(dirs, StringComparer.OrdinalIgnoreCase);

        foreach (var file in files)
        {
            scan.Token.ThrowIfCancellationRequested();
            if (CompanionInputFiles.IsCompanionOnly(file) || ScanExclusions.ShouldExcludeFile(file))
                continue;
            // Archives inside archives stay closed; TeX project archives are one document.
            if (scan.LookInsideArchives && origin.ArchivePath == null && ArchiveFormats.IsArchiveFile(file)
                && !LatexDocumentConverter.IsTexProjectArchive(file))
            {
                var archive = await ScanArchiveAsync(file, Relative(origin, file), scan);
                if (archive is { TotalFileCount: > 0 })
                    node.SubFolders.Add(archive);
                continue;
            }
            if (IsAccepted(file, scan.DetectByContent))
                node.Files.Add(NewFile(file, dir, origin));
        }

        foreach (var sub in dirs)
        {
            scan.Token.ThrowIfCancellationRequested();
            if ((IWorkFormats.IsPackageDirectory(sub) && _product.HasInputExtension(sub))
                || (_product.UseFormatRegistry && LatexDocumentConverter.IsTexProjectDirectory(sub)))
            {
                node.Files.Add(NewFile(sub, dir, origin));
            }
            else if (recursive && new DirectoryInfo(sub).LinkTarget == null) // links could loop
            {
                var child = await ScanFolderAsync(sub, true, origin, scan);
                if (child.TotalFileCount > 0)
                    node.SubFolders.Add(child);
            }
        }
        return node;
    }

    private bool IsAccepted(string file, bool detectByContent) =>
        _product.HasInputExtension(file)
        || (detectByContent && (_product.MatchesSignature(file)
            || (_product.UseFormatRegistry && FormatRegistry.MatchesContentSignature(file))));

    private static WpdFileInfo NewFile(string path, string dir, Origin origin) => new()
    {
        FullPath = path,
        FileName = Path.GetFileName(path),
        RelativePath = Relative(origin, path),
        Directory = dir,
        FileSize = IWorkFormats.GetContentLength(path),
        IsSelected = true,
        IsFromArchive = origin.ArchivePath != null,
        SourceArchivePath = origin.ArchivePath,
        ArchiveEntryPath = origin.ArchivePath == null ? null : Path.GetRelativePath(origin.Root, path).Replace('\\', '/'),
    };

    private static string Relative(Origin origin, string path)
    {
        var rel = Path.GetRelativePath(origin.Root, path);
        return Path.Combine(origin.Prefix, rel == "." ? "" : rel);
    }
}
