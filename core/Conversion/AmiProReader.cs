using System.Text;

namespace WpdConverter.Core.Conversion;

/// <summary>
/// Reads the text of Ami Pro (.sam) documents: the header sections before [edoc] are styles and
/// layout; the text after it carries &lt;...&gt; attribute tags and @Style@ paragraph marks.
/// </summary>
public static class AmiProReader
{
    /// <summary>The plain text of an Ami Pro (.sam) document.</summary>
    public static string ReadText(string path)
    {
        // Ami Pro wrote Windows ANSI text; Latin-1 keeps every byte.
        var lines = File.ReadAllText(path, Encoding.Latin1).Replace("\r\n", "\n").Split('\n');
        int start = Array.FindIndex(lines, l => l.Trim().Equals("[edoc]", StringComparison.OrdinalIgnoreCase));

        var sb = new StringBuilder();
        bool inParagraph = false;
        // Without [edoc] the whole file is text.
        for (int i = start + 1; i < lines.Length; i++)
        {
            var line = lines[i];
            // Sections after the text (bookmarks, notes) start with their own [name] line.
            if (start >= 0 && IsSectionHeader(line))
                break;
            var text = StripTags(line);
            if (line.Length == 0)
            {
                // A blank line ends the paragraph; the file wraps long paragraphs over several lines.
                if (inParagraph)
                    sb.Append(Environment.NewLine);
                inParagraph = false;
                continue;
            }
            if (inParagraph && sb.Length > 0 && sb[^1] != ' ' && text.Length > 0)
                sb.Append(' ');
            sb.Append(text);
            inParagraph = true;
        }
        return sb.ToString().TrimEnd() + Environment.NewLine;
    }

    private static bool IsSectionHeader(string line) =>
        line.Length > 2 && line[0] == '[' && line[^1] == ']' && line[1..^1].All(char.IsAsciiLetterLower);

    private static string StripTags(string line)
    {
        var sb = new StringBuilder(line.Length);
        int i = 0;
        // A paragraph that isn't Body Text opens with its style name between @ signs.
        if (line.StartsWith('@'))
        {
            int end = line.IndexOf('@', 1);
            if (end > 0)
                i = end + 1;
        }
        for (; i < line.Length; i++)
        {
            char c = line[i];
            if (c == '<' && i + 1 < line.Length && line[i + 1] == '<')
            {
                sb.Append('<');
                i++;
            }
            else if (c == '<')
            {
                // An attribute tag such as <+!> (bold on) or <:f240,Arial>: skip to its end.
                int end = line.IndexOf('>', i + 1);
                if (end < 0)
                    break;
                i = end;
            }
            else
            {
                sb.Append(c);
            }
        }
        return sb.ToString();
    }
}
