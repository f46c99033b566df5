namespace WpdConverter.Core.Models;

/// <summary>A named option set; enum-valued members hold the enums' ToString() names.</summary>
public class ConversionPreset
{
    public string Name { get; set; } = "";
    public List<string> Formats { get; set; } = [];
    public string? OutputMode { get; set; }
    public string? OutputDirectory { get; set; }
    public bool KeepFolderStructure { get; set; }
    public string? ConflictResolution { get; set; }
    public string? FilenamePattern { get; set; }
    public bool PreserveMetadata { get; set; }
    public bool ExtractMetadata { get; set; }
    /// <summary>
    /// ConversionCheckpointSettings has no MetadataOnly member.
    /// </summary>
    public bool MetadataOnly { get; set; }
}

/// <summary>The options of a run, saved with its checkpoint so a resume converts the same way.</summary>
public class ConversionCheckpointSettings
{
    /// <summary>
    /// Unlike presets, checkpoint settings also hold the source root, the Smart targets and the zip
    /// option.
    /// </summary>
    public string RootFolderPath { get; set; } = "";
    public List<string> Formats { get; set; } = [];
    public string? OutputMode { get; set; }
    public string? OutputDirectory { get; set; }
    public bool KeepFolderStructure { get; set; }
    public string? ConflictResolution { get; set; }
    public string? FilenamePattern { get; set; }
    public bool PreserveMetadata { get; set; }
    public bool ExtractMetadata { get; set; }
    public string? SmartImageTarget { get; set; }
    public string? SmartDocumentTarget { get; set; }
    public string? SmartSpreadsheetTarget { get; set; }
    public string? SmartDatabaseTarget { get; set; }
    public string? SmartVideoTarget { get; set; }
    public string? SmartAudioTarget { get; set; }
    public bool ArchiveOutputAsZip { get; set; }
}
