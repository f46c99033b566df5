using System.Text;

namespace WpdConverter.Core.Conversion;

/// <summary>
/// Reads the text of WordStar documents (3.x to 7): high bits cleared, dot commands and control
/// codes dropped, soft hyphens and soft line breaks joined back into the paragraph.
/// </summary>
public static class WordStarFormatConverter
{
    private const byte SoftCr = 0x8D, SoftSpace = 0xA0, InactiveSoftHyphen = 0x1E, SoftHyphen = 0x1F,
        Escape = 0x1B, EscapeEnd = 0x1C, Sequence = 0x1D, EndOfFile = 0x1A;

    public static bool IsWordStarInput(string? path)
    {
        if (string.IsNullOrEmpty(path))
            return false;
        if (FormatRegistry.IsKnownExtension(path))
            return FormatRegistry.GetEngine(path) == ConversionEngine.WordStar;
        // A file with a plain or unknown extension (.txt, none) counts when its bytes look like WordStar.
        try
        {
            if (!File.Exists(path))
                return false;
            var head = new byte[4096];
            int n;
            using (var fs = File.OpenRead(path))
                n = fs.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
            return LooksLikeWordStar(head.AsSpan(0, n));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    public static bool TryGetPreviewText(string path, int maxCharacters, out string? text, out string? error)
    {
        try
        {
            text = Read(File.ReadAllBytes(path), Math.Max(0, maxCharacters));
            error = null;
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            text = null;
            error = e.Message;
            return false;
        }
    }

    /// <summary>The plain text of a WordStar document.</summary>
    public static string ReadText(string path) => Read(File.ReadAllBytes(path), int.MaxValue);

    private static bool LooksLikeWordStar(ReadOnlySpan<byte> b)
    {
        // WordStar 5 and later open with a 128-byte header sequence.
        if (b.Length >= 3 && b[0] == Sequence && b[1] == 0x7D && b[2] == 0)
            return true;
        if (b.Contains((byte)0))
            return false;
        // Older versions mark word ends with the high bit and wrapped lines with a soft return,
        // neither of which happens in UTF-8 text.
        int marks = 0, high = 0;
        for (int i = 0; i < b.Length; i++)
        {
            if (b[i] < 0x80 || b[i] == SoftSpace)
                continue;
            high++;
            byte next = i + 1 < b.Length ? b[i + 1] : (byte)' ';
            if (b[i] == SoftCr ? next == 0x0A : char.IsAsciiLetter((char)(b[i] & 0x7F)) && next is (byte)' ' or SoftSpace or SoftCr or 0x0D)
                marks++;
        }
        return marks >= 3 && marks * 2 >= high;
    }

    private static string Read(byte[] b, int maxCharacters)
    {
        var sb = new StringBuilder();
        bool lineStart = true, softBreak = false, hyphenated = false;
        for (int i = 0; i < b.Length && sb.Length < maxCharacters; i++)
        {
            byte c = b[i];
            if (c == EndOfFile)
                break;
            if (c == Sequence && i + 2 < b.Length && i + 2 + (b[i + 1] | b[i + 2] << 8) < b.Length)
            {
                // Embedded sequence (header, fonts, notes): 1D, 16-bit length, that many bytes.
                i += 2 + (b[i + 1] | b[i + 2] << 8);
                continue;
            }
            if (c == Escape && i + 2 < b.Length && b[i + 2] == EscapeEnd)
            {
                // Extended character: 1B, the IBM PC character, 1C.
                sb.Append(Cp437(b[i + 1]));
                i += 2;
                lineStart = hyphenated = false;
                continue;
            }
            if (lineStart && (c & 0x7F) == '.')
            {
                // Dot command: the whole line is formatting.
                while (i < b.Length && b[i] != 0x0A)
                    i++;
                continue;
            }
            if (c == SoftCr)
            {
                softBreak = true;
                continue;
            }
            if (c == 0x0A)
            {
                if (softBreak)
                {
                    // A wrapped line: rejoin it, without a space after a soft hyphen.
                    if (!hyphenated && sb.Length > 0 && sb[^1] != ' ')
                        sb.Append(' ');
                }
                else
                {
                    sb.Append('\n');
                    lineStart = true;
                }
                softBreak = hyphenated = false;
                continue;
            }
            if ((c & 0x7F) is InactiveSoftHyphen or SoftHyphen)
            {
                hyphenated = true;
                continue;
            }
            if (c == SoftSpace)
            {
                // Justification padding.
                if (sb.Length > 0 && sb[^1] != ' ')
                    sb.Append(' ');
                continue;
            }
            if (c == 0x0C)
            {
                sb.Append('\n');
                lineStart = true;
                continue;
            }
            c &= 0x7F;
            if (c < 0x20 && c != '\t' || c == 0x7F)
                continue;
            sb.Append((char)c);
            lineStart = softBreak = hyphenated = false;
        }
        if (sb.Length > maxCharacters)
            sb.Length = maxCharacters;
        return sb.ToString().Replace("\n", Environment.NewLine);
    }

    private static char Cp437(byte c)
    {
        if (c < 0x80)
            return (char)c;
        const string upper =
            "ÇüéâäàåçêëèïîìÄÅÉæÆôöòûùÿÖÜ¢£¥₧ƒáíóúñÑªº¿⌐¬½¼¡«»░▒▓│┤╡╢╖╕╣║╗╝╜╛┐└┴┬├─┼╞╟╚╔╩╦╠═╬╧╨╤╥╙╘╒╓╫╪┘┌█▄▌▐▀" +
            "αßΓπΣσµτΦΘΩδ∞φε∩≡±≥≤⌠⌡÷≈°∙·√ⁿ²■\u00A0";
        return upper[c - 0x80];
    }
}
