/*
 * Exercises the scanner against real temporary folders: each test builds plain files or archives
 * with Touch and Zip, runs ScanAsync or ScanArchiveFileAsync, and reads the chosen inputs back
 * through GetSelectedFiles. It covers recursive and flat scans, detection by content, zip, tar.gz
 * and lone gzip extraction, cancellation and missing roots, retiring old extract roots, and LaTeX
 * projects kept as single inputs. All tests share one scanner. Archive tests check the extracted
 * files on disk, so those files must still exist when the assertions run.
 */
using System.Formats.Tar;
using System.IO.Compression;
using WpdConverter.Core.Conversion;
using WpdConverter.Core.Services;

namespace LegacyConverter.Tests;

// One class, so the tests that extract archives never run in parallel with each other.
public class ScanTests
{
    /// <summary>
    /// Built for the LegacyConverter profile. Its rules decide which names count as inputs: in the
    /// first test .wpd and .doc files are kept, while notes.xyz, the ~$ file, Thumbs.db and
    /// table.dbt are dropped.
    /// </summary>
    private readonly DirectoryScanner _scanner = new(ProductProfile.LegacyConverter);

    /// <summary>
    /// Creates parent folders first, so nested names such as "sub/deep/old.doc" work. Files get
    /// three bytes by default, so none is empty.
    /// </summary>
    private static string Touch(string dir, string name, byte[]? bytes = null)
    {
        var path = Path.Combine(dir, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes ?? [1, 2, 3]);
        return path;
    }

    /// <summary>
    /// Entry names are stored exactly as given, including "../escape.doc", so a test can check how
    /// the scanner handles entries that point outside the folder. Each writer is disposed at the
    /// end of its loop pass, because a zip in Create mode allows only one open entry stream at a
    /// time.
    /// </summary>
    private static string Zip(string dir, string name, params (string Entry, string Text)[] entries)
    {
        var path = Path.Combine(dir, name);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (entry, text) in entries)
        {
            using var writer = new StreamWriter(zip.CreateEntry(entry).Open());
            writer.Write(text);
        }
        return path;
    }

    /// <summary>
    /// Sorted so the assertions do not depend on the order in which folders are walked.
    /// </summary>
    private static List<string> Names(DirectoryScanner scanner, WpdFolderInfo root) =>
        scanner.GetSelectedFiles(root).Select(f => f.FileName).Order().ToList();

    [Fact]
    public async Task RecursiveScanFindsNestedInputsAndSkipsExclusionsWhileFlatScanStaysInTheFolder()
    {
        var dir = TestEnvironment.NewTempDir();
        Touch(dir, "top.wpd");
        Touch(dir, "notes.xyz");
        Touch(dir, "~$top.doc");
        Touch(dir, "Thumbs.db");
        Touch(dir, "table.dbt");
        Touch(dir, "sub/deep/old.doc");
        var reported = new List<string>();

        // SyncProgress adds each reported folder path to the list during the scan, so the list is
        // complete once the await returns.
        var deep = await _scanner.ScanAsync(dir, recursive: true, new SyncProgress(reported.Add));
        var flat = await _scanner.ScanAsync(dir, recursive: false);

        Assert.True(deep.Success);
        Assert.Equal(["old.doc", "top.wpd"], Names(_scanner, deep.RootFolder!));
        Assert.Equal(2, deep.TotalFiles);
        // RelativePath is measured from the scan root and uses the platform separator. The
        // indexing follows the folder tree root → sub → deep.
        Assert.Equal(Path.Combine("sub", "deep", "old.doc"), deep.RootFolder!.SubFolders[0].SubFolders[0].Files[0].RelativePath);
        Assert.Contains(Path.Combine(dir, "sub", "deep"), reported);
        // Without recursion, sub/deep/old.doc is not reached.
        Assert.Equal(["top.wpd"], Names(_scanner, flat.RootFolder!));
    }

    [Fact]
    public async Task DetectByContentFindsWordPerfectFileWithoutExtension()
    {
        var dir = TestEnvironment.NewTempDir();
        // The file has no extension, so only its leading bytes can mark it as an input. A plain
        // scan therefore finds nothing (TotalFiles 0).
        Touch(dir, "LETTER", [0xFF, 0x57, 0x50, 0x43, 0x10, 0, 0, 0]);

        var plain = await _scanner.ScanAsync(dir, recursive: true);
        var detected = await _scanner.ScanAsync(dir, recursive: true, detectByContent: true);

        Assert.True(plain.Success);
        Assert.Equal(0, plain.TotalFiles);
        Assert.Equal(["LETTER"], Names(_scanner, detected.RootFolder!));
    }

    [Fact]
    public async Task ZipScansIntoSubfolderOfSelectedArchiveFilesAndSkipsEscapingEntries()
    {
        var dir = TestEnvironment.NewTempDir();
        var zip = Zip(dir, "old docs.zip", ("one.doc", "1"), ("letters/two.wpd", "2"), ("../escape.doc", "x"));

        var result = await _scanner.ScanAsync(dir, recursive: false, lookInsideArchives: true);

        // Each archive appears as a subfolder of the root, named with the archive's file name,
        // spaces included.
        var archive = Assert.Single(result.RootFolder!.SubFolders);
        Assert.Equal("old docs.zip", archive.FolderName);
        var files = _scanner.GetSelectedFiles(archive).ToList();
        Assert.Equal(["one.doc", "two.wpd"], files.Select(f => f.FileName).Order());
        Assert.All(files, f => Assert.True(f.IsSelected && f.IsFromArchive && f.SourceArchivePath == zip && File.Exists(f.FullPath)));
        // ArchiveEntryPath keeps the zip's forward slash, unlike the platform-separated
        // RelativePath.
        Assert.Equal(["letters/two.wpd", "one.doc"], files.Select(f => f.ArchiveEntryPath).Order());
        var extractFolder = Path.GetDirectoryName(files.Single(f => f.FileName == "one.doc").FullPath)!;
        // If "../escape.doc" had been written as named, it would sit in the parent of the extract
        // folder.
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(extractFolder)!, "escape.doc")));
    }

    [Fact]
    public async Task CompressedTarAndLoneGzipExtract()
    {
        var dir = TestEnvironment.NewTempDir();
        var src = TestEnvironment.NewTempDir();
        Touch(src, "inner/report.doc");
        var tgz = Path.Combine(dir, "set.tar.gz");
        // Disposing the gzip stream at the end of the using block writes its trailer before the
        // scanner reads the file.
        using (var gz = new GZipStream(File.Create(tgz), CompressionLevel.Fastest))
            TarFile.CreateFromDirectory(src, gz, includeBaseDirectory: false);
        var lone = Path.Combine(dir, "memo.wpd.gz");
        using (var gz = new GZipStream(File.Create(lone), CompressionLevel.Fastest))
            gz.Write([0xFF, 0x57, 0x50, 0x43]);

        var tarFolder = await _scanner.ScanArchiveFileAsync(tgz, null, CancellationToken.None, false);
        var loneFolder = await _scanner.ScanArchiveFileAsync(lone, null, CancellationToken.None, false);

        Assert.Equal("inner/report.doc", Assert.Single(_scanner.GetSelectedFiles(tarFolder!)).ArchiveEntryPath);
        // A lone .gz produces one file, named by dropping the ".gz" suffix.
        Assert.Equal("memo.wpd", Assert.Single(_scanner.GetSelectedFiles(loneFolder!)).ArchiveEntryPath);
        // Bytes that are not a zip, under a .zip name, give null instead of an exception.
        Assert.Null(await _scanner.ScanArchiveFileAsync(Touch(dir, "broken.zip", [1, 2, 3, 4]), null, CancellationToken.None, false));
    }

    [Fact]
    public async Task CancelledScanReportsScanCancelledAndMissingRootIsAnError()
    {
        var dir = TestEnvironment.NewTempDir();
        Touch(dir, "a.doc");

        // The token is already cancelled, so the scan stops before doing any work and reports
        // failure.
        var cancelled = await _scanner.ScanAsync(dir, true, null, new CancellationToken(canceled: true));
        var missing = await _scanner.ScanAsync(Path.Combine(dir, "nope"), true);

        Assert.False(cancelled.Success);
        Assert.Equal("Scan cancelled.", cancelled.Error);
        Assert.False(missing.Success);
        Assert.NotNull(missing.Error);
    }

    [Fact]
    public async Task RetireExtractRootsRemovesOldExtractAndKeepsNewOne()
    {
        var dir = TestEnvironment.NewTempDir();
        var zip = Zip(dir, "a.zip", ("a.doc", "1"));
        // Takes a snapshot first, so the set difference below isolates the root created by the
        // next extraction.
        var before = ArchiveExtractor.SnapshotExtractRoots();

        var old = await ArchiveExtractor.ExtractAsync(zip, CancellationToken.None);
        var previous = ArchiveExtractor.SnapshotExtractRoots().Except(before).ToList();
        var current = await ArchiveExtractor.ExtractAsync(zip, CancellationToken.None);
        // Only the first root is retired. The second extraction of the same zip goes to a separate
        // root that must survive.
        ArchiveExtractor.RetireExtractRoots(previous);

        Assert.Equal([old!], previous);
        Assert.False(Directory.Exists(old));
        Assert.True(File.Exists(Path.Combine(current!, "a.doc")));
    }

    [Fact]
    public async Task TexProjectsStaySingleLatexInputs()
    {
        var dir = TestEnvironment.NewTempDir();
        // Only main.tex contains a \documentclass line. chapter.tex gets the default bytes.
        Touch(dir, "paper/main.tex", "\\documentclass{article}\n\\begin{document}Hi\\end{document}"u8.ToArray());
        Touch(dir, "paper/chapter.tex");
        var zip = Zip(dir, "thesis.zip", ("thesis/main.tex", "\\documentclass{book}"), ("thesis/fig.png", "x"));

        var result = await _scanner.ScanAsync(dir, recursive: true, lookInsideArchives: true);

        // The paper folder and thesis.zip are each listed as one input, and no archive subfolder
        // is created.
        Assert.Equal(["paper", "thesis.zip"], Names(_scanner, result.RootFolder!));
        Assert.Empty(result.RootFolder!.SubFolders);
        Assert.True(LatexDocumentConverter.IsTexProjectArchive(zip));
        // GetEngine accepts a folder path as well as a file path.
        Assert.Equal(ConversionEngine.Latex, FormatRegistry.GetEngine(Path.Combine(dir, "paper")));
        Assert.Equal(ConversionEngine.Latex, FormatRegistry.GetEngine(zip));
    }

    // Progress<T> posts to the thread pool; this one reports in place so the test sees every call.
    private sealed class SyncProgress(Action<string> report) : IProgress<string>
    {
        public void Report(string value) => report(value);
    }
}
