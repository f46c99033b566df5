namespace WpdConverter.Core.Conversion;

/// <summary>
/// The product edition: its inputs, the label its messages use, and the folder of its per-user data.
/// </summary>
public sealed class ProductProfile
{
    public ProductProfile(string sourceFormatLabel, string dataFolderName)
    {
        SourceFormatLabel = sourceFormatLabel;
        DataFolderName = dataFolderName;
    }

    /// <summary>The profile of this app.</summary>
    public static ProductProfile LegacyConverter { get; } = new("legacy", "LegacyFileConverter");

    public string SourceFormatLabel { get; }
    public string DataFolderName { get; }
    public bool UseFormatRegistry => true;
    public IEnumerable<string> InputExtensions => FormatRegistry.Extensions;

    /// <summary>Per-user data folder (presets, checkpoint, history, stats, trial, logs); created on demand.</summary>
    public string DataDirectory
    {
        get
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
                Environment.SpecialFolderOption.Create), DataFolderName);
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    public bool HasInputExtension(string path) =>
        (FormatRegistry.IsKnownExtension(path) && (File.Exists(path) || IWorkFormats.IsPackageDirectory(path)))
        || LatexDocumentConverter.IsTexProjectDirectory(path) || LatexDocumentConverter.IsTexProjectArchive(path);

    /// <summary>WordPerfect's FF 57 50 43 header.</summary>
    public bool MatchesSignature(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            Span<byte> head = stackalloc byte[4];
            return fs.Read(head) == 4 && head[0] == 0xFF && head[1] == 0x57 && head[2] == 0x50 && head[3] == 0x43;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
