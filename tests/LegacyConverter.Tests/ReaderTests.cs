using System.IO.Compression;
using System.Text;
using WpdConverter.Core.Conversion;

namespace LegacyConverter.Tests;

/// <summary>The own readers (WordStar, Ami Pro) and the mutool and pandoc engines.</summary>
public class ReaderTests
{
    // A WordStar 4 file: a dot command, a high-bit word end, bold and underline codes, a wrapped
    // line, a soft hyphen at a wrap, a justification space, a hard break and the ^Z end.
    private static readonly byte[] WordStarBytes =
    [
        .. ".op\r\n"u8, .. "The quic"u8, (byte)('k' | 0x80), .. " "u8, 0x02, .. "brown"u8, 0x02, .. " fox"u8, 0x8D, 0x0A,
        .. "jumps over a long exam"u8, 0x1F, 0x8D, 0x0A, .. "ple "u8, 0x13, .. "here"u8, 0x13, 0xA0, .. "now.\r\n"u8,
        .. "Second paragraph.\r\n"u8, 0x1A, .. "junk"u8,
    ];

    private static readonly string WordStarText =
        "The quick brown fox jumps over a long example here now.\nSecond paragraph.\n";

    [Fact]
    public void WordStarPreviewStripsControlCodesAndIsFoundByContent()
    {
        var dir = TestEnvironment.NewTempDir();
        var file = Path.Combine(dir, "LETTER");
        File.WriteAllBytes(file, WordStarBytes);
        var plain = Path.Combine(dir, "README");
        File.WriteAllText(plain, "Plain text, café naïve résumé déjà vu.\n");

        Assert.True(WordStarFormatConverter.IsWordStarInput(file));
        Assert.False(WordStarFormatConverter.IsWordStarInput(plain));
        Assert.True(WordStarFormatConverter.TryGetPreviewText(file, 1000, out var text, out var error), error);
        Assert.Equal(WordStarText, text!.ReplaceLineEndings("\n"));
        Assert.True(WordStarFormatConverter.TryGetPreviewText(file, 9, out text, out _));
        Assert.Equal("The quick", text);
        Assert.False(WordStarFormatConverter.TryGetPreviewText(Path.Combine(dir, "missing.ws"), 10, out _, out error));
        Assert.NotNull(error);
    }

    [Fact]
    public void AmiProTextLosesHeaderAndTags()
    {
        var file = Path.Combine(TestEnvironment.NewTempDir(), "memo.sam");
        File.WriteAllText(file, "[ver]\r\n\t4\r\n[sty]\r\n\tBody Text\r\n[tag]\r\n\tTitle\r\n[edoc]\r\n"
            + "@Title@Quarterly <+!>memo<-!>\r\n\r\nSales rose when <:f240,Arial>a << b\r\nheld.\r\n\r\n");
        Assert.Equal("Quarterly memo\nSales rose when a < b held.\n", AmiProReader.ReadText(file).ReplaceLineEndings("\n"));
    }

    [Fact]
    public async Task XpsConvertsToOnePagePdf()
    {
        var dir = TestEnvironment.NewTempDir();
        var xps = Path.Combine(dir, "drawing.xps");
        using (var zip = ZipFile.Open(xps, ZipArchiveMode.Create))
        {
            void Add(string name, string xml)
            {
                using var w = new StreamWriter(zip.CreateEntry(name).Open());
                w.Write(xml);
            }
            const string Xps = "http://schemas.microsoft.com/xps/2005/06";
            Add("[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
                + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
                + "<Default Extension=\"fdseq\" ContentType=\"application/vnd.ms-package.xps-fixeddocumentsequence+xml\"/>"
                + "<Default Extension=\"fdoc\" ContentType=\"application/vnd.ms-package.xps-fixeddocument+xml\"/>"
                + "<Default Extension=\"fpage\" ContentType=\"application/vnd.ms-package.xps-fixedpage+xml\"/></Types>");
            Add("_rels/.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                + $"<Relationship Type=\"{Xps}/fixedrepresentation\" Target=\"/FixedDocumentSequence.fdseq\" Id=\"R0\"/></Relationships>");
            Add("FixedDocumentSequence.fdseq", $"<FixedDocumentSequence xmlns=\"{Xps}\"><DocumentReference Source=\"/Documents/1/FixedDocument.fdoc\"/></FixedDocumentSequence>");
            Add("Documents/1/FixedDocument.fdoc", $"<FixedDocument xmlns=\"{Xps}\"><PageContent Source=\"/Documents/1/Pages/1.fpage\"/></FixedDocument>");
            Add("Documents/1/Pages/1.fpage", $"<FixedPage xmlns=\"{Xps}\" Width=\"816\" Height=\"1056\"><Path Data=\"M 100,100 L 300,100 L 300,300 Z\" Fill=\"#FF0000\"/></FixedPage>");
        }
        var pdf = Path.Combine(dir, "drawing.pdf");

        Assert.Null(await XpsConverter.ConvertToPdfAsync(xps, pdf, CancellationToken.None));
        Assert.Equal("1", (await Mutool("show", pdf, "trailer/Root/Pages/Count")).Trim());
        Assert.NotNull(await XpsConverter.ConvertToPdfAsync(Path.Combine(dir, "missing.xps"), pdf + "2", CancellationToken.None));
    }

    [Fact]
    public async Task TexProjectFolderAndArchiveConvertToDocxWithTheirInputs()
    {
        var project = Path.Combine(TestEnvironment.NewTempDir(), "thesis");
        Directory.CreateDirectory(Path.Combine(project, "sections"));
        File.WriteAllText(Path.Combine(project, "sections", "results.tex"), "Results were conclusive.\n");
        File.WriteAllText(Path.Combine(project, "macros.tex"), "\\newcommand{\\x}{x}\n");
        File.WriteAllText(Path.Combine(project, "main.tex"),
            "\\documentclass{article}\n\\begin{document}\nIntroduction comes first.\n\n\\input{sections/results}\n\\end{document}\n");
        var archive = Path.Combine(project, "..", "thesis.zip");
        ZipFile.CreateFromDirectory(project, archive);

        foreach (var input in new[] { project, archive })
        {
            var docx = Path.Combine(project, "..", Path.GetFileName(input) + ".docx");
            Assert.Null(await LatexDocumentConverter.ConvertAsync(input, docx, OutputFormat.Docx, CancellationToken.None));
            using var zip = ZipFile.OpenRead(docx);
            using var reader = new StreamReader(zip.GetEntry("word/document.xml")!.Open());
            var xml = reader.ReadToEnd();
            Assert.Contains("Introduction comes first.", xml);
            Assert.Contains("Results were conclusive.", xml);
        }
    }

    private static async Task<string> Mutool(params string[] args)
    {
        var result = await ProcessRunner.RunAsync(HostLocator.Find("mutool")!, args, TimeSpan.FromMinutes(1));
        Assert.Equal(0, result.ExitCode);
        return result.StdOut;
    }
}
