namespace WpdConverter.Core.Conversion;

/// <summary>
/// The one table of recognised inputs: extension to family, engine and label, plus the content
/// signatures that find inputs without their usual extension.
/// </summary>
public static class FormatRegistry
{
    public sealed record FormatEntry(OutputFamily Family, ConversionEngine Engine, string Label);

    private static readonly Dictionary<string, FormatEntry> Table = Build();

    public static IReadOnlyCollection<string> Extensions => Table.Keys;

    private static Dictionary<string, FormatEntry> Build()
    {
        var table = new Dictionary<string, FormatEntry>(StringComparer.OrdinalIgnoreCase);
        void Add(OutputFamily family, ConversionEngine engine, string label, params string[] exts)
        {
            foreach (var e in exts) table[e] = new FormatEntry(family, engine, label);
        }

        const ConversionEngine Lo = ConversionEngine.LibreOffice;
        Add(OutputFamily.Document, Lo, "WordPerfect document", ".wpd", ".wpt", ".wp", ".wp5", ".wp6");
        Add(OutputFamily.Document, Lo, "Word document", ".doc", ".dot", ".docx", ".docm", ".dotx");
        Add(OutputFamily.Document, Lo, "Rich Text document", ".rtf");
        Add(OutputFamily.Document, Lo, "Works document", ".wps");
        Add(OutputFamily.Document, Lo, "Lotus Word Pro document", ".lwp");
        Add(OutputFamily.Document, Lo, "Hangul document", ".hwp");
        Add(OutputFamily.Document, Lo, "StarOffice document", ".sdw", ".sxw", ".sm");
        Add(OutputFamily.Document, Lo, "OpenDocument text", ".odt", ".fodt");
        Add(OutputFamily.Document, Lo, "T602 document", ".602");
        Add(OutputFamily.Document, Lo, "AbiWord document", ".abw");
        Add(OutputFamily.Document, Lo, "ClarisWorks document", ".cwk");
        Add(OutputFamily.Document, Lo, "Hewlett-Packard document", ".hp", ".hp2", ".hp3", ".hpp");
        Add(OutputFamily.Document, Lo, "Pages document", ".pages");
        Add(OutputFamily.Document, ConversionEngine.AmiPro, "Ami Pro document", ".sam");
        Add(OutputFamily.Document, ConversionEngine.WordStar, "WordStar document",
            ".ws", ".ws1", ".ws2", ".ws3", ".ws4", ".ws5", ".ws6", ".ws7", ".ws8", ".wsd", ".wst");
        Add(OutputFamily.Document, ConversionEngine.Latex, "LaTeX document", ".tex", ".latex", ".ltx");
        Add(OutputFamily.Document, ConversionEngine.XpsDocument, "XPS document", ".xps", ".oxps");

        Add(OutputFamily.Spreadsheet, Lo, "Excel workbook", ".xls", ".xlsx", ".xlsm", ".xlt");
        Add(OutputFamily.Spreadsheet, Lo, "Lotus 1-2-3 sheet", ".123", ".wk1", ".wk2", ".wk3", ".wk4", ".wks", ".wku", ".wkb");
        Add(OutputFamily.Spreadsheet, Lo, "Quattro Pro sheet", ".wb", ".wb1", ".wb2", ".wb3", ".wq1", ".wq2", ".qpw");
        Add(OutputFamily.Spreadsheet, Lo, "StarOffice sheet", ".sdc", ".sxc", ".stc");
        Add(OutputFamily.Spreadsheet, Lo, "OpenDocument sheet", ".ods", ".fods");
        Add(OutputFamily.Spreadsheet, Lo, "Spreadsheet", ".dif", ".slk", ".et", ".pxl", ".px3", ".prn");
        Add(OutputFamily.Spreadsheet, Lo, "Numbers spreadsheet", ".numbers");
        Add(OutputFamily.Database, Lo, "dBASE table", ".dbf");

        Add(OutputFamily.Presentation, Lo, "PowerPoint presentation", ".ppt", ".pps", ".pptx", ".pot");
        Add(OutputFamily.Presentation, Lo, "Presentation", ".sxi", ".sdd", ".shw", ".odp", ".fodp");
        Add(OutputFamily.Presentation, Lo, "Keynote presentation", ".key");

        Add(OutputFamily.Drawing, Lo, "CorelDRAW drawing", ".cdr", ".cmx");
        Add(OutputFamily.Drawing, Lo, "FreeHand drawing",
            ".fh", ".fh1", ".fh2", ".fh3", ".fh4", ".fh5", ".fh6", ".fh7", ".fh8", ".fh9", ".fh10", ".fh11");
        Add(OutputFamily.Drawing, Lo, "Visio drawing", ".vsd", ".vsdx", ".vsdm", ".vss", ".vst", ".vstx", ".vdx");
        Add(OutputFamily.Drawing, Lo, "Vector graphic", ".wmf", ".wmz", ".emf", ".emz", ".cgm", ".dxf", ".wpg", ".zmf", ".wgp");
        Add(OutputFamily.Drawing, Lo, "StarOffice drawing", ".sda", ".sxd");
        Add(OutputFamily.Drawing, Lo, "PageMaker publication", ".p65", ".pm", ".pm6", ".pmd");
        Add(OutputFamily.Drawing, Lo, "QuarkXPress document", ".qxd", ".qxt");
        Add(OutputFamily.Drawing, ConversionEngine.MicrosoftPublisher, "Publisher document", ".pub");

        const ConversionEngine Im = ConversionEngine.ImageMagick;
        Add(OutputFamily.Image, Im, "Camera raw image",
            ".3fr", ".arw", ".cr2", ".cr3", ".crw", ".dcr", ".dng", ".erf", ".fff", ".iiq", ".kdc", ".mef", ".mos",
            ".mrw", ".nef", ".nrw", ".orf", ".pef", ".raf", ".raw", ".rw2", ".rwl", ".sr2", ".srf", ".srw", ".x3f");
        Add(OutputFamily.Image, Im, "HEIF image", ".heic", ".heif", ".avif");
        Add(OutputFamily.Image, Im, "Photoshop image", ".psd");
        Add(OutputFamily.Image, Im, "Image", ".tga", ".jp2", ".pbm", ".pgm", ".ppm", ".jfif", ".eps",
            ".bmp", ".gif", ".pcx", ".jpg", ".jpeg", ".png", ".tif", ".tiff", ".webp");

        const ConversionEngine Ff = ConversionEngine.Ffmpeg;
        Add(OutputFamily.Video, Ff, "Video", ".avi", ".mov", ".mpg", ".mpeg", ".wmv", ".flv", ".3gp", ".rm", ".rmvb",
            ".vob", ".asf", ".m4v", ".ogv", ".mkv", ".mp4", ".webm", ".dv", ".mts", ".m2ts");
        Add(OutputFamily.Audio, Ff, "Audio", ".wav", ".mp3", ".m4a", ".flac", ".ogg", ".wma", ".aif", ".aiff", ".au",
            ".ra", ".amr", ".ape", ".ac3", ".voc", ".oga");
        return table;
    }

    private static FormatEntry? Lookup(string path)
    {
        var ext = Path.GetExtension(path);
        if (Table.TryGetValue(ext, out var entry))
            return entry;
        // TeX project folders and archives are single LaTeX documents.
        if (LatexDocumentConverter.IsTexProjectDirectory(path) || LatexDocumentConverter.IsTexProjectArchive(path))
            return Table[".tex"];
        // Inputs without a known extension are placed by their content.
        return DetectBySignature(path);
    }

    public static bool IsKnownExtension(string path) => Table.ContainsKey(Path.GetExtension(path));

    public static ConversionEngine GetEngine(string path) => Lookup(path)?.Engine ?? ConversionEngine.None;

    public static OutputFamily GetFamily(string path) => Lookup(path)?.Family ?? OutputFamily.Other;

    public static bool IsDatabaseInput(string path) => GetFamily(path) == OutputFamily.Database;

    public static string GetDetectedFormatLabel(string path) =>
        Lookup(path)?.Label ?? (Path.GetExtension(path) is { Length: > 1 } e ? e.TrimStart('.').ToUpperInvariant() + " file" : "Unknown file");

    public static OutputFormat DefaultTargetFor(OutputFamily family) => family switch
    {
        OutputFamily.Document => OutputFormat.Docx,
        OutputFamily.Spreadsheet => OutputFormat.Xlsx,
        OutputFamily.Database => OutputFormat.Xlsx,
        OutputFamily.Presentation => OutputFormat.Pptx,
        OutputFamily.Image => OutputFormat.Png,
        OutputFamily.Video => OutputFormat.Mp4,
        OutputFamily.Audio => OutputFormat.Mp3,
        _ => OutputFormat.Pdf,
    };

    public static bool MatchesContentSignature(string path) => DetectBySignature(path) != null;

    /// <summary>
    /// True when at least one chosen format applies to the file's family (the rules of the main
    /// window's output plan).
    /// </summary>
    public static bool HasAnyCompatibleTarget(string path, IReadOnlyCollection<OutputFormat> formats)
    {
        var family = GetFamily(path);
        if (family == OutputFamily.Other)
            return false;
        return formats.Any(f => IsCompatible(family, f));
    }

    public static bool IsCompatible(OutputFamily family, OutputFormat format)
    {
        bool media = family is OutputFamily.Video or OutputFamily.Audio;
        return format switch
        {
            OutputFormat.Auto or OutputFormat.Skip => true,
            OutputFormat.Pdf => !media && family != OutputFamily.Database,
            OutputFormat.Html or OutputFormat.Markdown or OutputFormat.Txt or OutputFormat.Rtf or OutputFormat.Odt
                or OutputFormat.Epub => !media && family != OutputFamily.Image && family != OutputFamily.Database,
            OutputFormat.Docx => family == OutputFamily.Document,
            OutputFormat.Xlsx or OutputFormat.Xls or OutputFormat.Csv or OutputFormat.Tsv or OutputFormat.Sqlite =>
                family is OutputFamily.Document or OutputFamily.Spreadsheet or OutputFamily.Database,
            OutputFormat.Pptx => family == OutputFamily.Presentation,
            OutputFormat.Original or OutputFormat.Jpg or OutputFormat.Png or OutputFormat.Tiff or OutputFormat.WebP => family == OutputFamily.Image,
            OutputFormat.Mp4 or OutputFormat.WebM or OutputFormat.Mkv or OutputFormat.Avi or OutputFormat.Mov =>
                family == OutputFamily.Video,
            OutputFormat.Mp3 or OutputFormat.M4a or OutputFormat.Wav or OutputFormat.Flac or OutputFormat.Ogg => media,
            _ => false,
        };
    }

    private static FormatEntry? DetectBySignature(string path)
    {
        byte[] head = new byte[16];
        int n;
        try
        {
            if (!File.Exists(path))
                return null;
            using var fs = File.OpenRead(path);
            n = fs.Read(head, 0, head.Length);
        }
        catch (Exception)
        {
            return null;
        }

        bool Starts(params byte[] sig) => n >= sig.Length && head.AsSpan(0, sig.Length).SequenceEqual(sig);
        if (Starts(0xFF, 0x57, 0x50, 0x43))
            return Table[".wpd"];
        if (Starts(0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1))
            return Table[".doc"];
        if (Starts((byte)'{', (byte)'\\', (byte)'r', (byte)'t', (byte)'f'))
            return Table[".rtf"];
        if (Starts((byte)'[', (byte)'v', (byte)'e', (byte)'r', (byte)']'))
            return Table[".sam"];
        if (Starts(0x00, 0x00, 0x02, 0x00, 0x06, 0x04, 0x06, 0x00))
            return Table[".wk1"];
        if (Starts(0x89, (byte)'P', (byte)'N', (byte)'G'))
            return Table[".png"];
        if (Starts(0xFF, 0xD8, 0xFF))
            return Table[".jpg"];
        if (Starts((byte)'8', (byte)'B', (byte)'P', (byte)'S'))
            return Table[".psd"];
        if (Starts((byte)'R', (byte)'I', (byte)'F', (byte)'F') && n >= 12)
            return head[8] == 'A' && head[9] == 'V' && head[10] == 'I' ? Table[".avi"] : head[8] == 'W' ? Table[".wav"] : null;
        return null;
    }
}
