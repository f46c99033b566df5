using WpdConverter.Core.Conversion;

namespace LegacyConverter.Tests;

public class RegistryTests
{
    [Fact]
    public void RegistryPlacesInputsByExtensionAndByWordPerfectHeader()
    {
        var dir = TestEnvironment.NewTempDir();
        var noExtension = Path.Combine(dir, "LETTER");
        File.WriteAllBytes(noExtension, [0xFF, 0x57, 0x50, 0x43, 0x10, 0, 0, 0, 1, 0x0A]);

        var cases = new (string Path, OutputFamily Family, ConversionEngine Engine, OutputFormat Target)[]
        {
            ("report.doc", OutputFamily.Document, ConversionEngine.LibreOffice, OutputFormat.Docx),
            ("budget.xls", OutputFamily.Spreadsheet, ConversionEngine.LibreOffice, OutputFormat.Xlsx),
            ("photo.jpg", OutputFamily.Image, ConversionEngine.ImageMagick, OutputFormat.Png),
            ("clip.mp4", OutputFamily.Video, ConversionEngine.Ffmpeg, OutputFormat.Mp4),
            (noExtension, OutputFamily.Document, ConversionEngine.LibreOffice, OutputFormat.Docx),
        };
        foreach (var (path, family, engine, target) in cases)
        {
            Assert.Equal(family, FormatRegistry.GetFamily(path));
            Assert.Equal(engine, FormatRegistry.GetEngine(path));
            Assert.Equal(target, FormatRegistry.DefaultTargetFor(FormatRegistry.GetFamily(path)));
        }
        Assert.Equal("WordPerfect document", FormatRegistry.GetDetectedFormatLabel(noExtension));
    }

    [Fact]
    public void TargetRulesRefusePdfForAudioAndSpotInputsAlreadyInTheTarget()
    {
        Assert.False(FormatRegistry.HasAnyCompatibleTarget("song.mp3", [OutputFormat.Pdf]));
        Assert.True(FormatRegistry.HasAnyCompatibleTarget("song.mp3", [OutputFormat.Pdf, OutputFormat.Flac]));
        Assert.True(OutputFormatExtensions.InputAlreadyMatchesTarget("paper.pdf", OutputFormat.Pdf));
        Assert.False(OutputFormatExtensions.InputAlreadyMatchesTarget("paper.doc", OutputFormat.Pdf));
    }

    [Fact]
    public void ImportListYieldsOnlyListedPathsThatExist()
    {
        var dir = TestEnvironment.NewTempDir();
        var a = Path.Combine(dir, "a.doc");
        var b = Path.Combine(dir, "b.wpd");
        File.WriteAllText(a, "x");
        File.WriteAllText(b, "x");
        var list = Path.Combine(dir, "list.txt");
        File.WriteAllLines(list, [a, "", Path.Combine(dir, "gone.doc"), $"\"{b}\""]);
        var notes = Path.Combine(dir, "notes.txt");
        File.WriteAllLines(notes, ["Meeting notes", a]);

        Assert.True(ImportListReader.IsImportListFile(list));
        Assert.False(ImportListReader.IsImportListFile(notes));
        Assert.Equal([a, b], ImportListReader.ReadExistingPaths(list));
    }

    [Fact]
    public void FilenamePatternFillsTokensAndKeepsNamesValid()
    {
        var today = DateTime.Now.ToString("yyyy-MM-dd");
        Assert.Equal($"Report_{today}.docx", FilenamePattern.Preview("{name}_{date}", OutputFormat.Docx));
        Assert.Equal("memo-wpd-to-pdf", FilenamePattern.Apply("{name}-{ext}-to-{format}", "/d/memo.wpd", OutputFormat.Pdf));
        Assert.Equal("memo", FilenamePattern.Apply(null, "/d/memo.wpd", OutputFormat.Pdf));
        Assert.Equal("a_b_memo", FilenamePattern.Apply("a:b/{name}", "/d/memo.wpd", OutputFormat.Pdf));
        Assert.Equal("memo", FilenamePattern.Apply("...", "/d/memo.wpd", OutputFormat.Pdf));
    }
}
