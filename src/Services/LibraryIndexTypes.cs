using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace LegacyConverter.App.Services;

/// <summary>A file of a library folder; RelativePath always uses '/'.</summary>
internal sealed record LibraryIndexDocument(string RelativePath, string AbsolutePath, string Title, string Extension,
    DateTimeOffset LastWriteUtc);

internal sealed record LibrarySearchHit(string RelativePath, string AbsolutePath, string Title, string Extension, string Snippet);

/// <summary>A matching document with the excerpt of its content that grounds an answer.</summary>
internal sealed record LibraryRagPassage(string RelativePath, string AbsolutePath, string Title, string Extension,
    string Snippet, string Body);

/// <summary>How the terms of a query combine in the FTS MATCH expression.</summary>
internal enum LibraryFtsMatchMode { And, Or }

/// <summary>
/// Which library files are indexed by their text or only listed, and the plain text of the former.
/// Extensions are passed with the leading dot.
/// </summary>
internal static class LibraryTextExtractor
{
    // The text outputs the converter writes.
    private static readonly HashSet<string> IndexExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".md", ".html", ".htm", ".csv", ".tsv", ".rtf", ".docx", ".odt",
    };

    private static readonly HashSet<string> AudioVideoExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".webm", ".mkv", ".avi", ".mov", ".m4v", ".mp3", ".m4a", ".wav", ".flac", ".ogg", ".opus", ".aac",
    };

    // The other outputs: shown and searchable by name, previewed but not read.
    private static readonly HashSet<string> BrowseExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".pdf", ".epub", ".pptx", ".xlsx", ".xls", ".ods", ".sqlite",
        ".jpg", ".jpeg", ".png", ".tif", ".tiff", ".gif", ".bmp", ".webp", ".heic", ".avif", ".svg",
    };

    public static bool CanIndex(string extension) => IndexExtensions.Contains(extension);

    public static bool CanBrowse(string extension) =>
        BrowseExtensions.Contains(extension) || AudioVideoExtensions.Contains(extension);

    public static bool IsAudioVideo(string extension) => AudioVideoExtensions.Contains(extension);

    /// <summary>The file's plain text, or null with the reason in <paramref name="error"/>.</summary>
    public static string? TryExtract(string path, out string? error)
    {
        error = null;
        try
        {
            return Path.GetExtension(path).ToLowerInvariant() switch
            {
                ".html" or ".htm" => HtmlToText(File.ReadAllText(path)),
                ".rtf" => RtfToText(File.ReadAllText(path, Encoding.Latin1)),
                ".docx" => ZipXmlToText(path, "word/document.xml"),
                ".odt" => ZipXmlToText(path, "content.xml"),
                _ => File.ReadAllText(path),
            };
        }
        // Any failure, not just I/O: the index rebuild calls this per file and must not stop on one.
        catch (Exception ex)
        {
            error = ex.Message;
            return null;
        }
    }

    private static readonly Regex HtmlDropBlocks = new(@"<(script|style)\b[^>]*>.*?</\1\s*>|<!--.*?-->",
        RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);
    private static readonly Regex HtmlBreakTags = new(@"<(br|/p|/div|/h[1-6]|/li|/tr|/td|/th)\b[^>]*>",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex HtmlTags = new(@"<[^>]*>", RegexOptions.Compiled);

    private static string HtmlToText(string html)
    {
        var text = HtmlDropBlocks.Replace(html, " ");
        // Block ends become line breaks so words of adjacent paragraphs don't run together.
        text = HtmlBreakTags.Replace(text, "\n");
        text = HtmlTags.Replace(text, " ");
        return CollapseBlankLines(WebUtility.HtmlDecode(text));
    }

    // Groups whose text is not document text (tables, metadata, pictures, generator notes).
    private static readonly HashSet<string> RtfSkippedDestinations = new(StringComparer.Ordinal)
    {
        "fonttbl", "colortbl", "stylesheet", "info", "pict", "object", "themedata", "datastore", "latentstyles",
        "listtable", "listoverridetable", "rsidtbl", "xmlnstbl", "generator", "pgdsctbl", "header", "footer",
        "headerl", "headerr", "headerf", "footerl", "footerr", "footerf", "fldinst", "filetbl", "revtbl",
    };

    /// <summary>Walks the RTF groups keeping only text: control words dropped, \par and \tab kept as breaks, \'hh and \uN decoded.</summary>
    private static string RtfToText(string rtf)
    {
        var sb = new StringBuilder(rtf.Length / 2);
        var skipStack = new Stack<(bool Skip, int Uc)>();
        bool skip = false;
        int uc = 1, pendingSkipChars = 0;
        var ansi = Encoding.Latin1;
        int i = 0;
        while (i < rtf.Length)
        {
            char c = rtf[i];
            if (c == '{')
            {
                skipStack.Push((skip, uc));
                i++;
                // "{\*\dest" marks a destination readers may ignore.
                if (i + 1 < rtf.Length && rtf[i] == '\\' && rtf[i + 1] == '*')
                    skip = true;
                continue;
            }
            if (c == '}')
            {
                if (skipStack.Count > 0)
                    (skip, uc) = skipStack.Pop();
                i++;
                continue;
            }
            if (c == '\r' || c == '\n')
            {
                i++;
                continue;
            }
            if (c != '\\')
            {
                if (pendingSkipChars > 0)
                    pendingSkipChars--;
                else if (!skip)
                    sb.Append(c);
                i++;
                continue;
            }

            // Control symbol or word.
            i++;
            if (i >= rtf.Length)
                break;
            char n = rtf[i];
            if (n == '\'' && i + 2 < rtf.Length)
            {
                var hex = rtf.Substring(i + 1, 2);
                i += 3;
                if (pendingSkipChars > 0)
                    pendingSkipChars--;
                else if (!skip && byte.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out var b))
                    sb.Append(ansi.GetString([b]));
                continue;
            }
            if (!char.IsAsciiLetter(n))
            {
                // \\ \{ \} are literal; \~ is a non-breaking space; others (\*, \-, \_) carry no text.
                if (!skip && pendingSkipChars == 0)
                {
                    if (n is '\\' or '{' or '}') sb.Append(n);
                    else if (n == '~') sb.Append(' ');
                }
                else if (pendingSkipChars > 0)
                    pendingSkipChars--;
                i++;
                continue;
            }
            int start = i;
            while (i < rtf.Length && char.IsAsciiLetter(rtf[i])) i++;
            var word = rtf[start..i];
            int numStart = i;
            if (i < rtf.Length && rtf[i] == '-') i++;
            while (i < rtf.Length && char.IsAsciiDigit(rtf[i])) i++;
            int? param = i > numStart && int.TryParse(rtf.AsSpan(numStart, i - numStart), out var p) ? p : null;
            // A single space ends the control word and is part of it.
            if (i < rtf.Length && rtf[i] == ' ') i++;

            if (RtfSkippedDestinations.Contains(word))
            {
                skip = true;
                continue;
            }
            if (skip)
                continue;
            switch (word)
            {
                case "par" or "line" or "sect" or "page" or "row":
                    sb.Append('\n');
                    break;
                case "tab" or "cell":
                    sb.Append('\t');
                    break;
                case "uc":
                    uc = param ?? 1;
                    break;
                case "u" when param is int code:
                    sb.Append((char)(code < 0 ? code + 65536 : code));
                    // The \uc fallback characters that follow stand in for readers without Unicode.
                    pendingSkipChars = uc;
                    break;
                case "ansicpg" when param is int cp:
                    ansi = TryGetEncoding(cp) ?? ansi;
                    break;
            }
        }
        return CollapseBlankLines(sb.ToString());
    }

    private static Encoding? TryGetEncoding(int codePage)
    {
        try
        {
            return Encoding.GetEncoding(codePage);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>Text nodes of one XML part of a DOCX/ODT, with paragraph ends, tabs and breaks kept.</summary>
    private static string ZipXmlToText(string path, string entryName)
    {
        using var zip = ZipFile.OpenRead(path);
        var entry = zip.GetEntry(entryName) ?? throw new InvalidDataException(entryName + " is missing from the package");
        using var stream = entry.Open();
        using var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore });
        var sb = new StringBuilder();
        while (reader.Read())
        {
            switch (reader.NodeType)
            {
                // Plain Whitespace nodes are indentation between elements; text that keeps its spaces
                // (w:t xml:space="preserve") arrives as SignificantWhitespace.
                case XmlNodeType.Text:
                case XmlNodeType.SignificantWhitespace:
                    sb.Append(reader.Value);
                    break;
                case XmlNodeType.Element:
                    switch (reader.LocalName)
                    {
                        case "tab": sb.Append('\t'); break;
                        case "br" or "cr" or "line-break": sb.Append('\n'); break;
                        // ODF compresses runs of spaces into <text:s text:c="n"/>.
                        case "s" when reader.Prefix == "text":
                            sb.Append(' ', int.TryParse(reader.GetAttribute("c", reader.NamespaceURI), out var count) ? count : 1);
                            break;
                    }
                    break;
                case XmlNodeType.EndElement:
                    if (reader.LocalName is "p" or "h")
                        sb.Append('\n');
                    break;
            }
        }
        return CollapseBlankLines(sb.ToString());
    }

    private static readonly Regex BlankRuns = new(@"[ \t]*\n\s*\n\s*", RegexOptions.Compiled);

    private static string CollapseBlankLines(string text) => BlankRuns.Replace(text, "\n\n").Trim();
}
