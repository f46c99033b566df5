namespace WpdConverter.Core.Conversion;

/// <summary>
/// Target of a conversion pass. ToString() is what settings, presets and checkpoints persist.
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
