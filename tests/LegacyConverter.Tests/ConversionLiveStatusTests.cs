using LegacyConverter.App.Localization;

namespace LegacyConverter.Tests;

public class ConversionLiveStatusTests
{
    [Fact]
    public void ForCurrentFormat_NamesTheCurrentFormatAndItsPass()
    {
        var formats = new List<string> { "PDF", "DOCX", "HTML" };

        Assert.Equal("Converting to DOCX… (format 2 of 3)",
            ConversionLiveStatus.ForCurrentFormat(formats, activeFileFormatsCompleted: 1, fileText: "report.wpd"));
        // Past the last format (the engine reports "all done" on the final pass) it stays on the last one.
        Assert.Equal("Converting to HTML… (format 3 of 3)",
            ConversionLiveStatus.ForCurrentFormat(formats, 3, "report.wpd"));
        // A single format shows no pass counter.
        Assert.Equal("Converting to PDF…",
            ConversionLiveStatus.ForCurrentFormat(new List<string> { "PDF" }, 0, ""));
    }
}
