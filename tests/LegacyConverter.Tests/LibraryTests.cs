/*
 * Checks the library search index, text extraction, the recent-libraries list and search trial
 * kept by ConversionLibraryHost, and the WordStar and ffmpeg preview back-ends. The index test
 * fills a folder with Markdown, HTML, DOCX and a media file beside a same-named .txt, rebuilds the
 * index, and queries uncommon words so each one matches a single document. The media tests
 * generate real MP4 and WAV files, so ffmpeg must be on the path.
 */
using System.IO.Compression;
using System.Text;
using LegacyConverter.App.Preview;
using LegacyConverter.App.Services;
using PmdConverter.Preview;
using PmdConverter.Preview.Localization;
using WpdConverter.Core.Conversion;

namespace LegacyConverter.Tests;

/// <summary>Conversion Library (J22) and the preview back-ends (J2).</summary>
public class LibraryTests
{
    [Fact]
    public async Task Rebuild_FindsEachOutputByItsContent()
    {
        var lib = TestEnvironment.NewTempDir();
        // Each test word is uncommon and appears in one file only, so a single hit shows the right
        // document was found.
        File.WriteAllText(Path.Combine(lib, "report.md"), "# Survey\n\nThe aardvark population grew this year.\n");
        // "quiet" sits only in an attribute and "zebra" only in a style rule; the later checks
        // expect neither one to be found.
        File.WriteAllText(Path.Combine(lib, "page.html"),
            "<html><head><style>.zebra{color:red}</style></head><body><p>Notes on <span class=\"quiet\">xylophone</span> tuning</p></body></html>");
        WriteDocx(Path.Combine(lib, "letter.docx"), "A quokka visited the office.");
        Directory.CreateDirectory(Path.Combine(lib, "media"));
        // The .mp3 holds just a few bytes; the search expects the text of talk.txt beside it to
        // turn up under the .mp3's hit.
        File.WriteAllBytes(Path.Combine(lib, "media", "talk.mp3"), [0xFF, 0xFB, 0x90, 0x00]);
        File.WriteAllText(Path.Combine(lib, "media", "talk.txt"), "the narrator describes a platypus swimming");

        // The index is disposable, so the using disposes it at the end of the test.
        using var index = new LibraryIndexService();
        // As after a run and again when the library window opens: each document stays one hit.
        await index.RebuildAsync(lib);
        // A search while the index is being rebuilt finds nothing, not a part of it; once it reports
        // ready, the new index answers.
        var searchesDuringRebuild = new List<int>();
        // Every progress report runs a search on the indexing thread: all reports before the last
        // see 0 hits and the final one sees 1.
        await index.RebuildAsync(lib, new InlineProgress(_ => searchesDuringRebuild.Add(index.Search("aardvark").Count)));
        Assert.Equal(1, searchesDuringRebuild[^1]);
        Assert.All(searchesDuringRebuild.SkipLast(1), count => Assert.Equal(0, count));

        Assert.Contains("aardvark", Assert.Single(index.Search("aardvark")).Snippet);
        Assert.Equal("page.html", Assert.Single(index.Search("xylophone")).RelativePath);
        Assert.Contains("quokka", Assert.Single(index.Search("quokka")).Snippet);
        // Assert.Single with a predicate allows other hits, such as the .txt itself, but needs
        // exactly one .mp3 hit.
        var media = Assert.Single(index.Search("platypus"), h => h.Extension == ".mp3");
        // The relative path uses forward slashes, whatever the platform's separator is.
        Assert.Equal("media/talk.mp3", media.RelativePath);
        Assert.Contains("platypus", media.Snippet);

        // Markup is not content: tag attributes and style rules are not indexed.
        Assert.Empty(index.Search("quiet"));
        Assert.Empty(index.Search("zebra"));
        // Stop words are stripped from a query, and a query of them alone finds nothing.
        Assert.Single(index.Search("what about the quokka"));
        Assert.Empty(index.Search("please tell me about"));
    }

    [Fact]
    public void TryExtract_RtfAndOdt_GiveTextWithoutControlWords()
    {
        var dir = TestEnvironment.NewTempDir();
        var rtf = Path.Combine(dir, "memo.rtf");
        File.WriteAllText(rtf, @"{\rtf1\ansi\ansicpg1252{\fonttbl{\f0 Times New Roman;}}{\colortbl;\red0\green0\blue0;}" +
            @"{\*\generator Writer;}\f0\fs24 Caf\'e9 \b menu\b0\par Price: 5\u8364?\par}", Encoding.Latin1);
        Assert.Equal("Café menu\nPrice: 5€", LibraryTextExtractor.TryExtract(rtf, out _));

        var odt = Path.Combine(dir, "notes.odt");
        // The ODT is only a ZIP holding content.xml; text:s with c="2" must give two spaces,
        // text:tab a tab, and the heading its own line.
        using (var zip = ZipFile.Open(odt, ZipArchiveMode.Create))
        using (var w = new StreamWriter(zip.CreateEntry("content.xml").Open()))
            w.Write("<office:document-content xmlns:office=\"urn:oasis:names:tc:opendocument:xmlns:office:1.0\" " +
                "xmlns:text=\"urn:oasis:names:tc:opendocument:xmlns:text:1.0\"><office:body><office:text>" +
                "<text:h>Title</text:h><text:p>one<text:s text:c=\"2\"/>two<text:tab/>three</text:p></office:text></office:body></office:document-content>");
        Assert.Equal("Title\none  two\tthree", LibraryTextExtractor.TryExtract(odt, out _));

        // A missing file gives null and sets the error, without throwing.
        Assert.Null(LibraryTextExtractor.TryExtract(Path.Combine(dir, "missing.docx"), out var error));
        Assert.NotNull(error);
    }

    [Fact]
    public void RecentLibraries_SameRootTwice_ListedOnceNewestFirst()
    {
        var a = TestEnvironment.NewTempDir();
        var b = TestEnvironment.NewTempDir();
        // The recent list is shared state, so it is cleared before the checks and again at the
        // end.
        ConversionLibraryHost.ClearRecentLibraries();

        ConversionLibraryHost.RecordLibrary(a, "Old name", 1);
        ConversionLibraryHost.RecordLibrary(b, null, 2);
        // The trailing separator still names folder a, so this replaces the first record's name
        // and count and moves a to the front.
        ConversionLibraryHost.RecordLibrary(a + Path.DirectorySeparatorChar, "Archive", 5);

        var recents = ConversionLibraryHost.GetRecentLibraries(32).ToList();
        // Folder a appears once and comes first, as the newest entry.
        Assert.Equal([a, b], recents.Select(r => r.FolderPath));
        Assert.Equal(("Archive", 5), (recents[0].DisplayName, recents[0].FileCount));
        Assert.True(recents[0].LastOpenedUtc >= recents[1].LastOpenedUtc);

        ConversionLibraryHost.RemoveRecentLibrary(a);
        Assert.Equal([b], ConversionLibraryHost.GetRecentLibraries(32).Select(r => r.FolderPath));
        ConversionLibraryHost.ClearRecentLibraries();
        Assert.Empty(ConversionLibraryHost.GetRecentLibraries(32));
    }

    [Fact]
    public void SearchTrial_CountsDownAndIsDisabledAtZero()
    {
        // The trial allows 10 searches; the format string is checked with 3 to show its wording.
        var status = ConversionLibraryHost.GetSearchTrialStatus();
        Assert.Equal(10, status.Limit);
        Assert.Equal("3 of 10 free library searches left",
            LibraryStrings.Format(LibraryStrings.SearchTrial_Remaining, 3, status.Limit));

        // Uses up whatever remains; each successful use drops the count by exactly one.
        while (status.Remaining > 0)
        {
            Assert.True(status.Enabled);
            Assert.True(ConversionLibraryHost.TryUseSearchTrial());
            var next = ConversionLibraryHost.GetSearchTrialStatus();
            Assert.Equal(status.Remaining - 1, next.Remaining);
            status = next;
        }

        // At zero the search is disabled, a further try is refused, and the count stays at 0
        // rather than going below it.
        Assert.False(status.Enabled);
        Assert.False(ConversionLibraryHost.TryUseSearchTrial());
        Assert.Equal(0, ConversionLibraryHost.GetSearchTrialStatus().Remaining);
    }

    [Fact]
    public void WordStarProvider_GivesPreviewText()
    {
        var path = Path.Combine(TestEnvironment.NewTempDir(), "letter.ws");
        // WordStar marks the last letter of a word with the high bit and uses ^B for bold.
        var bytes = new List<byte>();
        bytes.AddRange(Encoding.ASCII.GetBytes(".op\r\nThe quick \u0002brown\u0002 fo"));
        bytes.Add((byte)('x' | 0x80));
        bytes.AddRange(Encoding.ASCII.GetBytes("\r\n\u001A"));
        File.WriteAllBytes(path, bytes.ToArray());

        var provider = new WordStarDocumentTextProvider();
        Assert.True(provider.CanHandle(path));
        Assert.True(provider.TryGetPreviewText(path, 1000, out var text, out var error), error);
        // The bold markers are gone and the high-bit last letter is read as a plain x, so the
        // phrase comes out joined.
        Assert.Contains("quick brown fox", text);
    }

    [Fact]
    public async Task MediaBackend_Mp4_GivesThumbnailAndProbe()
    {
        var dir = TestEnvironment.NewTempDir();
        var mp4 = Path.Combine(dir, "clip.mp4");
        // One second of test video at 160x120 with a sine audio track, encoded as H.264 and AAC,
        // so the probe can name both codecs.
        await RunFfmpeg("-f", "lavfi", "-i", "testsrc=duration=1:size=160x120:rate=10", "-f", "lavfi", "-i", "sine=duration=1",
            "-c:v", "libx264", "-pix_fmt", "yuv420p", "-c:a", "aac", "-shortest", mp4);
        var backend = new FfmpegMediaPreviewBackend();

        var thumb = backend.TryGetFirstFrameThumbnailPath(mp4);
        Assert.NotNull(thumb);
        // The thumbnail file must begin with the PNG signature.
        Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], File.ReadAllBytes(thumb).Take(4));
        // The returned thumbnail is a file on disk, which the test deletes itself.
        File.Delete(thumb);

        var probe = backend.TryProbe(mp4);
        Assert.NotNull(probe);
        Assert.Equal("H.264 / AAC", probe.CodecSummary);
        // The range allows for the container's duration being slightly longer or shorter than the
        // one second requested.
        Assert.InRange(probe.Duration!.Value.TotalSeconds, 0.9, 1.2);
    }

    [Fact]
    public async Task MediaBackend_AudioOnlyOrNotMedia_NoThumbnail()
    {
        var dir = TestEnvironment.NewTempDir();
        var wav = Path.Combine(dir, "tone.wav");
        // Audio only: the probe still names its codec, but there is no first frame to draw.
        await RunFfmpeg("-f", "lavfi", "-i", "sine=duration=1", wav);
        var fake = Path.Combine(dir, "fake.mp4");
        File.WriteAllText(fake, "not a video");
        var backend = new FfmpegMediaPreviewBackend();

        Assert.Null(backend.TryGetFirstFrameThumbnailPath(wav));
        Assert.Equal("PCM", backend.TryProbe(wav)?.CodecSummary);
        // A text file with an .mp4 name gives no probe result rather than an exception.
        Assert.Null(backend.TryProbe(fake));
    }

    private static async Task RunFfmpeg(params string[] args)
    {
        // -y lets ffmpeg overwrite, and on failure its standard error becomes the assertion
        // message.
        var result = await ProcessRunner.RunAsync("ffmpeg", ["-hide_banner", "-y", .. args], TimeSpan.FromMinutes(1));
        Assert.True(result.ExitCode == 0, result.StdErr);
    }

    /// <summary>Reports on the indexing thread itself, as a search from another thread would meet the index mid-build.</summary>
    private sealed class InlineProgress(Action<LibraryLoadProgress> report) : IProgress<LibraryLoadProgress>
    {
        /// <summary>
        /// Calls the action at once on the reporting thread, so the search in it runs while the
        /// rebuild is still going.
        /// </summary>
        public void Report(LibraryLoadProgress value) => report(value);
    }

    /// <summary>The smallest DOCX a reader needs: the package with word/document.xml.</summary>
    private static void WriteDocx(string path, string paragraph)
    {
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        using var w = new StreamWriter(zip.CreateEntry("word/document.xml").Open());
        // The paragraph is XML-escaped so characters such as & or < cannot break the document.
        w.Write("<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body><w:p><w:r><w:t>"
            + System.Security.SecurityElement.Escape(paragraph) + "</w:t></w:r></w:p></w:body></w:document>");
    }
}
