/*
 * Runs ConversionService end to end on real files in temporary folders and checks each output by
 * its content: PDFs are read as text through mutool, DOCX and XLSX as ZIP entries, and SQLite
 * through a query. Inputs are WordPerfect files built by WriteWordPerfect, files LibreOffice
 * writes from plain text, or hand-built WordStar and Ami Pro bytes, and each is handed over
 * through Info with its path relative to the run root. Archive tests go through DirectoryScanner,
 * ApplyArchiveOutputPlan, ConvertParallelAsync and FinalizeArchivesAsync in that order, as
 * ConvertArchiveAsync does. The host lookup test sits in its own collection because it changes the
 * shared HostLocator.PathOverride.
 */
using System.IO.Compression;
using System.Text;
using Microsoft.Data.Sqlite;
using WpdConverter.Core.Conversion;
using WpdConverter.Core.Services;

namespace LegacyConverter.Tests;

public class ConversionServiceTests
{
    /// <summary>
    /// One profile for every test here; GetLogFilePath takes it as well, so the log checked in the
    /// first test is this profile's log.
    /// </summary>
    private static readonly ProductProfile Product = ProductProfile.LegacyConverter;

    [Fact]
    public async Task WordPerfectConvertsToFourFormatsNextToSourceWithOneMergedProgress()
    {
        var dir = TestEnvironment.NewTempDir();
        var wpd = WriteWordPerfect(Path.Combine(dir, "memo.wpd"), "Quarterly budget memo");
        // The preferred index root is the source folder, and all four OnConvertedOutputReady calls
        // are expected to report that same folder as their root.
        var service = new ConversionService(Product) { LibraryIndexPreferredRoot = dir };
        var ready = new List<(string Path, string? Root)>();
        // The list is locked so adding to it holds whether or not the callbacks come from one
        // thread.
        service.OnConvertedOutputReady = (path, root) => { lock (ready) ready.Add((path, root)); };
        var reports = new List<ParallelConversionProgress>();

        // One source and four formats make four jobs, so SuccessCount is 4, ready gets four
        // entries and the progress runs over four passes.
        var result = await service.ConvertParallelAsync([Info(wpd, dir)],
            [OutputFormat.Pdf, OutputFormat.Docx, OutputFormat.Html, OutputFormat.Markdown], OutputMode.InPlaceAlongside,
            null, dir, true, ConflictResolution.AutoRename, new SyncProgress(reports), CancellationToken.None, null, false);

        Assert.Equal(4, result.SuccessCount);
        // The input size counts the source once, not once per format, although it feeds four
        // outputs.
        Assert.Equal(new FileInfo(wpd).Length, result.TotalInputSize);
        Assert.Contains("Quarterly budget memo", await PdfText(Path.Combine(dir, "memo.pdf")));
        Assert.Contains("Quarterly budget memo", ZipEntryText(Path.Combine(dir, "memo.docx"), "word/document.xml"));
        // LibreOffice's HTML wraps long lines.
        Assert.Contains("Quarterly budget memo", OneLine(File.ReadAllText(Path.Combine(dir, "memo.html"))));
        // Whitespace is collapsed here as well, so a wrapped line in the Markdown cannot split the
        // phrase.
        Assert.Contains("Quarterly budget memo", OneLine(File.ReadAllText(Path.Combine(dir, "memo.md"))));
        Assert.Equal(4, ready.Count);
        Assert.All(ready, r => Assert.Equal(dir, r.Root));
        // The run log is expected to name the source's full path.
        Assert.Contains(wpd, File.ReadAllText(ConversionService.GetLogFilePath(Product)));

        // Four passes run 0-100% once: never backwards, 100 only at the very end, and the source is
        // named completed once (in the last pass), by an activity naming the file and format.
        var percents = reports.Select(r => r.PercentComplete).ToList();
        // Comparing the list with its sorted copy proves the percentages never go down; the next
        // two checks put exactly one 100 at the very end.
        Assert.Equal(percents.Order(), percents);
        Assert.Equal(100, percents[^1]);
        Assert.Single(percents, p => p == 100);
        // Only one report may name the source as completed, even though four formats were written
        // for it.
        Assert.Single(reports, r => r.LastCompletedSourcePath == wpd);
        // Charts is read with ! because the final report is expected to carry it, and its success
        // count matches the four jobs.
        Assert.Equal(4, reports[^1].Charts!.SuccessJobs);
        // The activity text names the format in capitals by its extension, so Markdown appears as
        // MD.
        Assert.Contains(reports, r => r.ActivityMessage == "Converting memo.wpd to MD");
    }

    [Fact]
    public async Task SpreadsheetConvertsToXlsxCsvAndSqliteWithTheSheetRows()
    {
        var dir = TestEnvironment.NewTempDir();
        var csv = Path.Combine(dir, "stock.csv");
        // The second data row has a quoted field holding a comma, which each output must keep as
        // one value.
        File.WriteAllText(csv, "Item,Qty\nApple,3\n\"Pear, green\",5\n");
        // The CSV is deleted once the .xls exists; left in place, stock.csv would collide with the
        // CSV output and AutoRename would write a renamed file instead.
        var xls = await LibreOfficeWrites(csv, "xls");
        File.Delete(csv);
        var service = new ConversionService(Product);

        var result = await service.ConvertParallelAsync([Info(xls, dir)],
            [OutputFormat.Xlsx, OutputFormat.Csv, OutputFormat.Sqlite], OutputMode.InPlaceAlongside,
            null, dir, true, ConflictResolution.AutoRename, null, CancellationToken.None, null, false);

        Assert.Equal(3, result.SuccessCount);
        Assert.Contains("Pear, green", ZipEntryText(Path.Combine(dir, "stock.xlsx"), "xl/sharedStrings.xml"));
        // Trimming and turning CRLF into LF make the check independent of line endings; the quotes
        // around the comma field must survive.
        Assert.Equal("Item,Qty\nApple,3\n\"Pear, green\",5", File.ReadAllText(Path.Combine(dir, "stock.csv")).Trim().Replace("\r\n", "\n"));
        // With pooling off, disposing the connection also closes the database file in the temp
        // folder.
        using var db = new SqliteConnection($"Data Source={Path.Combine(dir, "stock.sqlite")};Pooling=False");
        db.Open();
        using var cmd = db.CreateCommand();
        // The table is named after the file stem, and the header row is expected to become the
        // column names Item and Qty.
        cmd.CommandText = "SELECT Item || '=' || Qty FROM stock ORDER BY Item";
        using var reader = cmd.ExecuteReader();
        var rows = new List<string>();
        while (reader.Read())
            rows.Add(reader.GetString(0));
        // Two rows, not three, show the header row did not become a data row.
        Assert.Equal(["Apple=3", "Pear, green=5"], rows);
    }

    [Fact]
    public async Task DocumentsConvertToXlsxAndCsvThroughTheHtmlBridge()
    {
        var dir = TestEnvironment.NewTempDir();
        var txt = Path.Combine(dir, "memo.txt");
        File.WriteAllText(txt, "Board memo text");
        // LibreOffice writes memo.doc beside memo.txt.
        var doc = await LibreOfficeWrites(txt, "doc");
        // Renaming the text first makes the RTF come out as letter.rtf, so the three sources have
        // the distinct stems memo, letter and notes.
        File.Move(txt, Path.Combine(dir, "letter.txt"));
        var rtf = await LibreOfficeWrites(Path.Combine(dir, "letter.txt"), "rtf");
        File.Delete(Path.Combine(dir, "letter.txt"));
        var ws = Path.Combine(dir, "notes.ws");
        // WordStar text with ^B bold markers around a word; the outputs are checked for the plain
        // words without them.
        File.WriteAllBytes(ws, [.. "Dear "u8, 0x02, .. "reader"u8, 0x02, .. "\r\n"u8, 0x1A]);
        var service = new ConversionService(Product);

        var result = await service.ConvertParallelAsync([Info(doc, dir), Info(rtf, dir), Info(ws, dir)],
            [OutputFormat.Xlsx, OutputFormat.Csv], OutputMode.InPlaceAlongside, null, dir, true,
            ConflictResolution.AutoRename, null, CancellationToken.None, null, false);

        // Three sources times two formats give six successes.
        Assert.Equal(6, result.SuccessCount);
        foreach (var (stem, text) in new[] { ("memo", "Board memo text"), ("letter", "Board memo text"), ("notes", "Dear reader") })
        {
            Assert.Contains(text, ZipEntryText(Path.Combine(dir, stem + ".xlsx"), "xl/sharedStrings.xml"));
            Assert.Contains(text, File.ReadAllText(Path.Combine(dir, stem + ".csv")));
        }
    }

    [Fact]
    public async Task SmartConvertsDocToDocxAndSkipsADocx()
    {
        var dir = TestEnvironment.NewTempDir();
        var txt = Path.Combine(dir, "letter.txt");
        File.WriteAllText(txt, "Dear committee");
        var doc = await LibreOfficeWrites(txt, "doc");
        File.Delete(txt);
        var docx = Path.Combine(dir, "ready.docx");
        // A 22-byte file with a .docx name; the assertions below expect it detected as a Word
        // document, which is already the smart target, so it is skipped.
        File.WriteAllBytes(docx, [0x50, 0x4B, 0x05, 0x06, .. new byte[18]]);
        var service = new ConversionService(Product) { SmartDocumentTarget = OutputFormat.Docx };

        // OutputFormat.Auto with the named arguments leaves the choice of target to
        // SmartDocumentTarget for each source.
        var result = await service.ConvertParallelAsync([Info(doc, dir), Info(docx, dir)], OutputFormat.Auto,
            OutputMode.InPlaceAlongside, rootPath: dir);

        // Only the .doc counts as a success; the .docx goes to SkippedFiles with its detected
        // label.
        Assert.Equal(doc, Assert.Single(result.SuccessfulFiles).SourceFile.FullPath);
        Assert.Contains("Dear committee", ZipEntryText(Path.Combine(dir, "letter.docx"), "word/document.xml"));
        var skipped = Assert.Single(result.SkippedFiles);
        Assert.Equal(docx, skipped.File.FullPath);
        Assert.Equal("Word document", skipped.DetectedFormatLabel);
    }

    [Fact]
    public async Task OutputPlacementFollowsModeStructureAndConflictRule()
    {
        var src = TestEnvironment.NewTempDir();
        var top = WriteWordPerfect(Path.Combine(src, "a.wpd"), "Top level");
        // Same file name as the top-level file, but one folder down, so flat output forces a name
        // clash.
        var nested = WriteWordPerfect(Path.Combine(src, "sub", "a.wpd"), "Nested level");
        var service = new ConversionService(Product);

        // MirrorStructure with folder structure kept.
        var mirror = TestEnvironment.NewTempDir();
        // The true argument keeps the folder structure, so the output follows the source's
        // relative path sub/a.wpd.
        await service.ConvertParallelAsync([Info(nested, src)], [OutputFormat.Pdf], OutputMode.MirrorStructure,
            mirror, src, true, ConflictResolution.AutoRename, null, CancellationToken.None, null, false);
        Assert.True(File.Exists(Path.Combine(mirror, "sub", "a.pdf")));

        // Flat: the second "a" is renamed, and a rerun with Skip converts nothing.
        var flat = TestEnvironment.NewTempDir();
        // With structure off, both outputs land in one folder; AutoRename gives the later one a "
        // (2)" suffix, and the check sorts the names because it does not fix which file gets it.
        var renamed = await service.ConvertParallelAsync([Info(top, src), Info(nested, src)], [OutputFormat.Pdf],
            OutputMode.MirrorStructure, flat, src, false, ConflictResolution.AutoRename, null, CancellationToken.None, null, false);
        Assert.Equal(2, renamed.SuccessCount);
        Assert.Equal(["a (2).pdf", "a.pdf"], Directory.GetFiles(flat).Select(Path.GetFileName).Order());
        // With Skip, the existing a.pdf stops the conversion, so the folder still holds two files.
        var skipped = await service.ConvertParallelAsync([Info(top, src)], [OutputFormat.Pdf],
            OutputMode.MirrorStructure, flat, src, false, ConflictResolution.Skip, null, CancellationToken.None, null, false);
        Assert.Equal(1, skipped.SkippedCount);
        Assert.Equal(2, Directory.GetFiles(flat).Length);

        // InPlaceReplace removes the original once its output exists.
        var replaced = await service.ConvertParallelAsync([Info(nested, src)], [OutputFormat.Pdf],
            OutputMode.InPlaceReplace, null, src, true, ConflictResolution.AutoRename, null, CancellationToken.None, null, false);
        Assert.Equal(1, replaced.SuccessCount);
        Assert.False(File.Exists(nested));
        Assert.Contains("Nested level", await PdfText(Path.Combine(src, "sub", "a.pdf")));
    }

    [Fact]
    public async Task ArchiveEntriesGoToAConvertedFolderOrAConvertedZip()
    {
        var dir = TestEnvironment.NewTempDir();
        var zip = Path.Combine(dir, "docs.zip");
        // The WordPerfect files are built in a separate folder, so the archive's folder holds only
        // the archive and whatever the runs write.
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            var staging = TestEnvironment.NewTempDir();
            archive.CreateEntryFromFile(WriteWordPerfect(Path.Combine(staging, "one.wpd"), "First entry"), "one.wpd");
            // The second entry sits in a subfolder inside the archive, which must reappear in both
            // kinds of output.
            archive.CreateEntryFromFile(WriteWordPerfect(Path.Combine(staging, "two.wpd"), "Second entry"), "old/two.wpd");
        }

        // The ZIP run comes first; its docs-converted.zip and the folder run's "docs (converted)"
        // differ in name, so the second run meets no conflict.
        foreach (var asZip in new[] { true, false })
        {
            var (result, packed) = await ConvertArchiveAsync(zip, asZip, OutputFormat.Pdf, ConflictResolution.AutoRename);

            Assert.Equal(2, result.SuccessCount);
            var folder = Path.Combine(dir, "docs (converted)");
            if (asZip)
            {
                // The packed output is named after the archive stem with "-converted.zip" and is
                // the only path FinalizeArchivesAsync returns.
                Assert.Equal(Path.Combine(dir, "docs-converted.zip"), Assert.Single(packed));
                using var output = ZipFile.OpenRead(packed[0]);
                // Backslashes are turned into slashes so the entry paths compare the same on every
                // platform.
                Assert.Equal(["old/two.pdf", "one.pdf"], output.Entries.Select(e => e.FullName.Replace('\\', '/')).Order());
                // Packing as ZIP leaves no "(converted)" folder behind.
                Assert.False(Directory.Exists(folder));
            }
            else
            {
                // With folder output nothing is packed, so FinalizeArchivesAsync returns an empty
                // list.
                Assert.Empty(packed);
                Assert.True(File.Exists(Path.Combine(folder, "one.pdf")));
                Assert.Contains("Second entry", await PdfText(Path.Combine(folder, "old", "two.pdf")));
            }
        }
    }

    [Fact]
    public async Task ZipOutputRerunFollowsTheConflictRuleAndPacksOnlyItsOwnOutputs()
    {
        var dir = TestEnvironment.NewTempDir();
        var zip = Path.Combine(dir, "docs.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            archive.CreateEntryFromFile(WriteWordPerfect(Path.Combine(TestEnvironment.NewTempDir(), "one.wpd"), "First entry"), "one.wpd");
        Task<(ConversionResult Result, IReadOnlyList<string> Zips)> Run(OutputFormat format, ConflictResolution rule) =>
            ConvertArchiveAsync(zip, asZip: true, format, rule);
        string[] Names(string path)
        {
            using var packed = ZipFile.OpenRead(path);
            return packed.Entries.Select(e => e.FullName).ToArray();
        }

        // The first run writes docs-converted.zip holding one.pdf.
        await Run(OutputFormat.Pdf, ConflictResolution.AutoRename);
        // The second run finds that name taken, so AutoRename writes docs-converted (2).zip
        // holding only this run's one.txt, not the earlier PDF.
        var kept = await Run(OutputFormat.Txt, ConflictResolution.AutoRename);
        Assert.Equal(Path.Combine(dir, "docs-converted (2).zip"), Assert.Single(kept.Zips));
        Assert.Equal(["one.pdf"], Names(Path.Combine(dir, "docs-converted.zip")));
        Assert.Equal(["one.txt"], Names(kept.Zips[0]));

        // With Skip, the taken output name stops the run: nothing is converted, nothing is packed,
        // and the first zip keeps its PDF.
        var skipped = await Run(OutputFormat.Txt, ConflictResolution.Skip);
        Assert.Equal(0, skipped.Result.SuccessCount);
        Assert.Empty(skipped.Zips);
        Assert.Equal(["one.pdf"], Names(Path.Combine(dir, "docs-converted.zip")));

        // Overwrite reuses docs-converted.zip and replaces its content with this run's one.txt.
        var replaced = await Run(OutputFormat.Txt, ConflictResolution.Overwrite);
        Assert.Equal(Path.Combine(dir, "docs-converted.zip"), Assert.Single(replaced.Zips));
        Assert.Equal(["one.txt"], Names(replaced.Zips[0]));
        // Three files remain (the archive and the two converted zips), so the runs leave no
        // extracted entries in the folder.
        Assert.Equal(3, Directory.GetFiles(dir).Length);
    }

    [Fact]
    public async Task WordStarAndAmiProConvertThroughTheirReadersToTxtAndPdf()
    {
        var dir = TestEnvironment.NewTempDir();
        var ws = Path.Combine(dir, "letter.ws4");
        // The .op line and the markers are expected to be absent from the text, and the last
        // letter carrying the high bit must come out as a plain r.
        File.WriteAllBytes(ws, [.. ".op\r\n"u8, .. "Dear "u8, 0x02, .. "reader"u8, 0x02, .. " of WordSta"u8, (byte)('r' | 0x80), .. "\r\n"u8, 0x1A]);
        var sam = Path.Combine(dir, "memo.sam");
        // The Ami Pro version and document sections, the @Title@ tag and the <+!> and <-!> markers
        // are all expected to be absent from the output text.
        File.WriteAllText(sam, "[ver]\r\n\t4\r\n[edoc]\r\n@Title@Ami <+!>Pro<-!> minutes\r\n");
        var service = new ConversionService(Product);

        var result = await service.ConvertParallelAsync([Info(ws, dir), Info(sam, dir)], [OutputFormat.Txt, OutputFormat.Pdf],
            OutputMode.InPlaceAlongside, null, dir, true, ConflictResolution.AutoRename, null, CancellationToken.None, null, false);

        // Two sources times two formats give four successes.
        Assert.Equal(4, result.SuccessCount);
        Assert.Equal("Dear reader of WordStar", File.ReadAllText(Path.Combine(dir, "letter.txt")).Trim());
        Assert.Equal("Ami Pro minutes", File.ReadAllText(Path.Combine(dir, "memo.txt")).Trim());
        Assert.Equal("Dear reader of WordStar", (await PdfText(Path.Combine(dir, "letter.pdf"))).Trim());
        Assert.Equal("Ami Pro minutes", (await PdfText(Path.Combine(dir, "memo.pdf"))).Trim());
    }

    [Fact]
    public async Task CancellationStopsNewFilesAndKeepsFinishedOutputs()
    {
        var dir = TestEnvironment.NewTempDir();
        // Six sources, so stopping after the first completed one leaves files that were never
        // started.
        var files = Enumerable.Range(1, 6)
            .Select(i => Info(WriteWordPerfect(Path.Combine(dir, $"f{i}.wpd"), "Text of file " + i), dir)).ToList();
        using var cts = new CancellationTokenSource();
        // The token is cancelled in the first report that names a completed source, on the
        // reporting thread itself.
        var progress = new SyncProgress([], p =>
        {
            if (p.LastCompletedSourcePath != null)
                _ = cts.CancelAsync();
        });

        // ThrowsAnyAsync also accepts a TaskCanceledException or any other type derived from
        // OperationCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new ConversionService(Product).ConvertParallelAsync(
            files, OutputFormat.Txt, OutputMode.InPlaceAlongside, rootPath: dir, progress: progress, cancellationToken: cts.Token));

        var outputs = Directory.GetFiles(dir, "*.txt");
        // At least the file that triggered the cancel has its output, and fewer than all six got
        // one.
        Assert.InRange(outputs.Length, 1, 5);
        // Every .txt left behind holds its own file's text.
        Assert.All(outputs, o => Assert.Contains("Text of file", File.ReadAllText(o)));
    }

    /// <summary>One run over an archive's entries beside it, as the main window hands them over (extracted by the scanner), then packing.</summary>
    private static async Task<(ConversionResult Result, IReadOnlyList<string> Zips)> ConvertArchiveAsync(string zip, bool asZip,
        OutputFormat format, ConflictResolution rule)
    {
        var scanner = new DirectoryScanner(Product);
        // The scanner extracts the entries and gives them back as the selected files, the same
        // list the main window hands over.
        var entries = scanner.GetSelectedFiles((await scanner.ScanArchiveFileAsync(zip, null, CancellationToken.None, false))!).ToList();
        var service = new ConversionService(Product) { LookInsideArchives = true, ArchiveOutputAsZip = asZip };
        // The archive output plan is set before conversion, and FinalizeArchivesAsync then packs
        // the results and returns the paths of the zips it wrote.
        service.ApplyArchiveOutputPlan(OutputMode.InPlaceAlongside);
        // The root is the archive's folder, so the outputs are placed beside the archive.
        var result = await service.ConvertParallelAsync(entries, [format], OutputMode.InPlaceAlongside,
            null, Path.GetDirectoryName(zip), true, rule, null, CancellationToken.None, null, false);
        return (result, await service.FinalizeArchivesAsync());
    }

    /// <summary>A minimal WordPerfect 5.1 document: the 16-byte prefix, then the text.</summary>
    internal static string WriteWordPerfect(string path, string text)
    {
        // Creates the parent folder first, so callers can name a subfolder that does not exist
        // yet.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        byte[] header = [0xFF, (byte)'W', (byte)'P', (byte)'C', 16, 0, 0, 0, 1, 10, 0, 1, 0, 0, 0, 0];
        // The text is encoded as ASCII, so test texts must stay plain ASCII.
        File.WriteAllBytes(path, [.. header, .. Encoding.ASCII.GetBytes(text), 0x0A]);
        return path;
    }

    /// <summary>
    /// RelativePath is taken against the run root, and MirrorStructure uses it to place outputs;
    /// FileSize is read here, so the file must already exist.
    /// </summary>
    internal static WpdFileInfo Info(string path, string root) => new()
    {
        FullPath = path,
        FileName = Path.GetFileName(path),
        Directory = Path.GetDirectoryName(path)!,
        RelativePath = Path.GetRelativePath(root, path),
        FileSize = new FileInfo(path).Length,
        IsSelected = true,
    };

    /// <summary>An input written by LibreOffice itself (e.g. a .doc from text), beside the source.</summary>
    private static async Task<string> LibreOfficeWrites(string source, string extension)
    {
        // A fresh profile folder per call, passed as a file URI, gives each LibreOffice run its
        // own user installation.
        var profile = TestEnvironment.NewTempDir();
        var dir = Path.GetDirectoryName(source)!;
        await ProcessRunner.RunAsync(LibreOfficeConverter.FindSoffice()!,
            ["-env:UserInstallation=" + new Uri(profile + "/").AbsoluteUri, "--headless", "--convert-to", extension, "--outdir", dir, source],
            TimeSpan.FromMinutes(5));
        // LibreOffice names the output after the source stem with the new extension, in the output
        // folder, which is the source's folder.
        var output = Path.ChangeExtension(source, extension);
        Assert.True(File.Exists(output), "LibreOffice did not write " + output);
        return output;
    }

    private static async Task<string> PdfText(string pdf)
    {
        // mutool draws the PDF as plain text into standard output.
        var run = await ProcessRunner.RunAsync("mutool", ["draw", "-F", "txt", "-o", "-", pdf], TimeSpan.FromMinutes(1));
        return run.StdOut;
    }

    /// <summary>
    /// Turns every run of whitespace, line breaks included, into one space.
    /// </summary>
    private static string OneLine(string text) => System.Text.RegularExpressions.Regex.Replace(text, @"\s+", " ");

    private static string ZipEntryText(string zip, string entry)
    {
        using var archive = ZipFile.OpenRead(zip);
        // A missing entry makes GetEntry return null, so the test fails here.
        using var reader = new StreamReader(archive.GetEntry(entry)!.Open());
        return reader.ReadToEnd();
    }

    /// <summary>Records reports in order, on the reporting thread (Progress&lt;T&gt; would post them later).</summary>
    private sealed class SyncProgress(List<ParallelConversionProgress> reports, Action<ParallelConversionProgress>? onReport = null)
        : IProgress<ParallelConversionProgress>
    {
        public void Report(ParallelConversionProgress value)
        {
            // Reports from different threads are added one at a time under the lock; the callback
            // then runs after the lock is released.
            lock (reports) reports.Add(value);
            onReport?.Invoke(value);
        }
    }
}

/// <summary>
/// Tests in this collection never run in parallel with other tests, since the host search path is
/// shared by the whole process.
/// </summary>
[CollectionDefinition(nameof(HostSearchCollection), DisableParallelization = true)]
public class HostSearchCollection;

/// <summary>Changes the host search path, so it runs alone.</summary>
[Collection(nameof(HostSearchCollection))]
public class ConversionServiceHostTests
{
    [Fact]
    public async Task InitializeIsFalseWhenLibreOfficeCannotBeFound()
    {
        var previous = HostLocator.PathOverride;
        // An empty temp folder as the search path leaves no LibreOffice to find.
        HostLocator.PathOverride = TestEnvironment.NewTempDir();
        try
        {
            Assert.False(await new ConversionService(ProductProfile.LegacyConverter).InitializeAsync());
        }
        finally
        {
            // Restored in finally, so a failed check cannot leave the override on for later tests.
            HostLocator.PathOverride = previous;
        }
        // With the path restored, Initialize succeeds, so the false above came from the override
        // alone.
        Assert.True(await new ConversionService(ProductProfile.LegacyConverter).InitializeAsync());
    }
}
