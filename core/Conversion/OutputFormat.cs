namespace WpdConverter.Core.Conversion;

/// <summary>
/// Target of a conversion pass. One name per value: ToString() is what settings, presets and
/// checkpoints persist, so the other spellings are the extension properties below.
/// </summary>
public enum OutputFormat
{
    Auto, Skip, Pdf, Html, Markdown, Docx, Rtf, Txt, Odt, Epub, Xlsx, Xls, Csv, Tsv, Sqlite, Pptx,
    Original, Jpg, Png, Tiff, Mp4, WebM, Mkv, Avi, Mov, Mp3, M4a, Wav, Flac, Ogg, WebP,
}

/// <summary>Where output goes.</summary>
public enum OutputMode { InPlaceAlongside, InPlaceReplace, MirrorStructure }

/// <summary>What to do when the output file exists; keeping both is the fallback.</summary>
public enum ConflictResolution { AutoRename, Overwrite, Skip }

/// <summary>Family of an input file; selects its smart target.</summary>
public enum OutputFamily { Document, Spreadsheet, Presentation, Drawing, Image, Database, Video, Audio, Other }

/// <summary>The engine that handles an input.</summary>
public enum ConversionEngine { LibreOffice, ImageMagick, Ffmpeg, XpsDocument, MicrosoftPublisher, AmiPro, WordStar, Latex, None }

public static partial class OutputFormatExtensions
{
    extension(OutputFormat)
    {
        public static OutputFormat Smart => OutputFormat.Auto;
        public static OutputFormat SmartDocument => OutputFormat.Auto;
        public static OutputFormat PDF => OutputFormat.Pdf;
        public static OutputFormat HTML => OutputFormat.Html;
        public static OutputFormat MD => OutputFormat.Markdown;
        public static OutputFormat DOCX => OutputFormat.Docx;
        public static OutputFormat RTF => OutputFormat.Rtf;
        public static OutputFormat TXT => OutputFormat.Txt;
        public static OutputFormat XLSX => OutputFormat.Xlsx;
        public static OutputFormat XLS => OutputFormat.Xls;
        public static OutputFormat CSV => OutputFormat.Csv;
        public static OutputFormat TSV => OutputFormat.Tsv;
        public static OutputFormat SQLite => OutputFormat.Sqlite;
        public static OutputFormat SQLITE => OutputFormat.Sqlite;
        public static OutputFormat ORIGINAL => OutputFormat.Original;
        public static OutputFormat JPG => OutputFormat.Jpg;
        public static OutputFormat PNG => OutputFormat.Png;
        public static OutputFormat TIFF => OutputFormat.Tiff;
        public static OutputFormat MP4 => OutputFormat.Mp4;
        public static OutputFormat WEBM => OutputFormat.WebM;
        public static OutputFormat AVI => OutputFormat.Avi;
        public static OutputFormat MP3 => OutputFormat.Mp3;
        public static OutputFormat M4A => OutputFormat.M4a;
        public static OutputFormat WAV => OutputFormat.Wav;
        public static OutputFormat FLAC => OutputFormat.Flac;
        public static OutputFormat OGG => OutputFormat.Ogg;
    }

    extension(OutputMode)
    {
        public static OutputMode NextToOriginal => OutputMode.InPlaceAlongside;
        public static OutputMode Alongside => OutputMode.InPlaceAlongside;
        public static OutputMode SameAsInput => OutputMode.InPlaceAlongside;
        public static OutputMode ReplaceOriginal => OutputMode.InPlaceReplace;
        public static OutputMode Replace => OutputMode.InPlaceReplace;
        public static OutputMode SameFolder => OutputMode.InPlaceReplace;
        public static OutputMode MirrorToFolder => OutputMode.MirrorStructure;
        public static OutputMode OutputTree => OutputMode.MirrorStructure;
        public static OutputMode SeparateFolder => OutputMode.MirrorStructure;
        public static OutputMode CustomFolder => OutputMode.MirrorStructure;
    }

    extension(ConflictResolution)
    {
        public static ConflictResolution KeepBothNumbered => ConflictResolution.AutoRename;
    }
}
