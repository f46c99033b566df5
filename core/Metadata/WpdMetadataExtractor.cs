using System.Buffers.Binary;
using System.Text;
using WpdConverter.Core.Conversion;
using WpdConverter.Core.Services;

namespace WpdConverter.Core.Metadata;

/// <summary>
/// One CSV row a file: name, folder, size, dates, detected format, and for WordPerfect files the
/// document summary stored in the file's prefix.
/// </summary>
public static class WpdMetadataExtractor
{
    private static readonly string[] SummaryFields = ["Title", "Subject", "Author", "Typist", "Account", "Keywords", "Abstract"];

    public static Task ExtractToCsvAsync(IEnumerable<string> filePaths, string csvPath,
        IProgress<(int current, int total)>? progress = null, CancellationToken cancellationToken = default)
    {
        var paths = filePaths.ToList();
        // Reading headers of thousands of files should not hold the UI thread.
        return Task.Run(() =>
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(csvPath))!);
            using var writer = new StreamWriter(csvPath, false, new UTF8Encoding(true));
            writer.WriteLine(DataStore.CsvLine(
                new[] { "Name", "Folder", "Size", "Created", "Modified", "Detected Format" }.Concat(SummaryFields)));
            for (int i = 0; i < paths.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                writer.WriteLine(DataStore.CsvLine(Row(paths[i])));
                progress?.Report((i + 1, paths.Count));
            }
        }, cancellationToken);
    }

    private static IEnumerable<string?> Row(string path)
    {
        bool isFile = File.Exists(path);
        bool exists = isFile || Directory.Exists(path);
        var summary = isFile ? ReadWordPerfectSummary(path) : null;
        string Date(DateTime d) => d.ToString("yyyy-MM-dd HH:mm:ss");
        return new[]
        {
            Path.GetFileName(path),
            Path.GetDirectoryName(path),
            exists ? IWorkFormats.GetContentLength(path).ToString() : "",
            exists ? Date(isFile ? File.GetCreationTime(path) : Directory.GetCreationTime(path)) : "",
            exists ? Date(isFile ? File.GetLastWriteTime(path) : Directory.GetLastWriteTime(path)) : "",
            exists ? FormatRegistry.GetDetectedFormatLabel(path) : "",
        }.Concat(SummaryFields.Select(f => summary?.GetValueOrDefault(f)));
    }

    /// <summary>
    /// The document summary of a WordPerfect 5.x or 6.x file, or null when the file has none (or is
    /// not WordPerfect, or is password-protected). Malformed prefixes read as "no summary".
    /// </summary>
    internal static Dictionary<string, string>? ReadWordPerfectSummary(string path)
    {
        byte[] data;
        try
        {
            // The prefix sits before the text; 1 MB covers it in any real file.
            using var fs = File.OpenRead(path);
            data = new byte[(int)Math.Min(fs.Length, 1 << 20)];
            fs.ReadExactly(data);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }

        // Header: FF 'WPC', document pointer (4), product type (1 = WordPerfect), file type,
        // major version (0 = 5.x, 2 = 6.x and later), minor version, encryption key (2).
        if (data.Length < 16 || data[0] != 0xFF || data[1] != 'W' || data[2] != 'P' || data[3] != 'C')
            return null;
        if (BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(12)) != 0)
            return null;
        try
        {
            return data[10] switch
            {
                0 or 1 => ReadWp5(data),
                >= 2 => ReadWp6(data),
            };
        }
        catch (Exception ex) when (ex is ArgumentOutOfRangeException or IndexOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>
    /// WordPerfect 5.x: index blocks from offset 16, each a 10-byte header (FFFB, number of entries
    /// counting the header, block size, offset of the next block) and 10-byte entries (packet type,
    /// length, offset). Packet type 1 is the document summary.
    /// </summary>
    private static Dictionary<string, string>? ReadWp5(byte[] data)
    {
        int block = 16;
        for (int guard = 0; guard < 64 && block > 0 && block + 10 <= data.Length; guard++)
        {
            if (BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(block)) != 0xFFFB)
                return null;
            int count = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(block + 2));
            for (int i = 1; i < count; i++)
            {
                var entry = data.AsSpan(block + 10 * i, 10);
                if (BinaryPrimitives.ReadUInt16LittleEndian(entry) != 1)
                    continue;
                int length = (int)BinaryPrimitives.ReadUInt32LittleEndian(entry[2..]);
                int offset = (int)BinaryPrimitives.ReadUInt32LittleEndian(entry[6..]);
                return ParseWp5Summary(data.AsSpan(offset, Math.Min(length, data.Length - offset)));
            }
            block = (int)BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(block + 6));
        }
        return null;
    }

    /// <summary>
    /// 5.x summary: creation date (26 bytes), descriptive name (68), descriptive type (20), then
    /// NUL-terminated subject, author, typist, account, keywords and abstract.
    /// </summary>
    private static Dictionary<string, string> ParseWp5Summary(ReadOnlySpan<byte> p)
    {
        var result = new Dictionary<string, string>();
        void Put(string field, ReadOnlySpan<byte> bytes)
        {
            int end = bytes.IndexOf((byte)0);
            var text = Encoding.Latin1.GetString(end >= 0 ? bytes[..end] : bytes).Trim();
            if (text.Length > 0)
                result[field] = text;
        }

        if (p.Length < 114)
            return result;
        Put("Title", p.Slice(26, 68));
        int pos = 114;
        foreach (var field in new[] { "Subject", "Author", "Typist", "Account", "Keywords", "Abstract" })
        {
            if (pos >= p.Length)
                break;
            var rest = p[pos..];
            int end = rest.IndexOf((byte)0);
            Put(field, end >= 0 ? rest[..end] : rest);
            pos += end >= 0 ? end + 1 : rest.Length;
        }
        return result;
    }

    /// <summary>
    /// WordPerfect 6.x: the index header's offset is at byte 14; the header (flags, number of
    /// entries counting the header, 10 reserved bytes) and its entries are 14 bytes each (flags,
    /// packet type, use count, hidden count, data size, data offset). Packet 0x12 is the extended
    /// document summary.
    /// </summary>
    private static Dictionary<string, string>? ReadWp6(byte[] data)
    {
        int header = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(14));
        int count = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(header + 2));
        for (int i = 1; i < count; i++)
        {
            var entry = data.AsSpan(header + 14 * i, 14);
            if (entry[1] != 0x12)
                continue;
            int size = (int)BinaryPrimitives.ReadUInt32LittleEndian(entry[6..]);
            int offset = (int)BinaryPrimitives.ReadUInt32LittleEndian(entry[10..]);
            return ParseWp6Summary(data.AsSpan(offset, Math.Min(size, data.Length - offset)));
        }
        return null;
    }

    /// <summary>
    /// 6.x summary: groups of (group length, tag, flags byte, field name, value), the strings as
    /// NUL-terminated WordPerfect characters (character byte, character-set byte).
    /// </summary>
    private static Dictionary<string, string> ParseWp6Summary(ReadOnlySpan<byte> p)
    {
        var result = new Dictionary<string, string>();
        int pos = 0;
        while (pos + 5 <= p.Length)
        {
            int groupLength = BinaryPrimitives.ReadUInt16LittleEndian(p[pos..]);
            if (groupLength < 5 || pos + groupLength > p.Length)
                break;
            var group = p.Slice(pos + 5, groupLength - 5);
            int used = ReadWpString(group, out var name);
            ReadWpString(group[used..], out var value);
            var field = name.ToLowerInvariant() switch
            {
                "descriptive name" or "document name" or "title" => "Title",
                var n => SummaryFields.FirstOrDefault(f => f.Equals(n, StringComparison.OrdinalIgnoreCase)),
            };
            if (field != null && value.Trim().Length > 0)
                result[field] = value.Trim();
            pos += groupLength;
        }
        return result;
    }

    /// <summary>Reads one NUL-terminated WordPerfect string; returns the bytes used.</summary>
    private static int ReadWpString(ReadOnlySpan<byte> p, out string text)
    {
        var sb = new StringBuilder();
        int pos = 0;
        while (pos + 2 <= p.Length)
        {
            byte ch = p[pos], set = p[pos + 1];
            pos += 2;
            if (ch == 0 && set == 0)
                break;
            // Set 0 is ASCII; other sets (accents, symbols) aren't mapped here.
            sb.Append(set == 0 ? (char)ch : '?');
        }
        text = sb.ToString();
        return pos;
    }
}
