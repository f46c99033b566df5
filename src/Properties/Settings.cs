using System.Configuration;

namespace LegacyConverter.App.Properties;

/// <summary>
/// The user's persisted settings, shared by the main, Quick Convert and Watch Folder windows.
/// Written by hand in the shape the settings designer generates.
/// </summary>
internal sealed partial class Settings : ApplicationSettingsBase
{
    public static Settings Default { get; } = (Settings)Synchronized(new Settings());

    [UserScopedSetting]
    [DefaultSettingValue("False")]
    public bool ArchiveOutputAsZip
    {
        get => (bool)this[nameof(ArchiveOutputAsZip)];
        set => this[nameof(ArchiveOutputAsZip)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("")]
    public string ArchiveOutputMode
    {
        get => (string)this[nameof(ArchiveOutputMode)];
        set => this[nameof(ArchiveOutputMode)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("True")]
    public bool CheckForUpdates
    {
        get => (bool)this[nameof(CheckForUpdates)];
        set => this[nameof(CheckForUpdates)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("False")]
    public bool ConvertToSrgb
    {
        get => (bool)this[nameof(ConvertToSrgb)];
        set => this[nameof(ConvertToSrgb)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("False")]
    public bool DarkMode
    {
        get => (bool)this[nameof(DarkMode)];
        set => this[nameof(DarkMode)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("False")]
    public bool DetectWpdByContent
    {
        get => (bool)this[nameof(DetectWpdByContent)];
        set => this[nameof(DetectWpdByContent)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("False")]
    public bool ExtractEmbeddedSubtitles
    {
        get => (bool)this[nameof(ExtractEmbeddedSubtitles)];
        set => this[nameof(ExtractEmbeddedSubtitles)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("False")]
    public bool ExtractMetadata
    {
        get => (bool)this[nameof(ExtractMetadata)];
        set => this[nameof(ExtractMetadata)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("False")]
    public bool ExtractTextFromImages
    {
        get => (bool)this[nameof(ExtractTextFromImages)];
        set => this[nameof(ExtractTextFromImages)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("False")]
    public bool ExtractTextFromSpeech
    {
        get => (bool)this[nameof(ExtractTextFromSpeech)];
        set => this[nameof(ExtractTextFromSpeech)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("{name}")]
    public string FilenamePattern
    {
        get => (string)this[nameof(FilenamePattern)];
        set => this[nameof(FilenamePattern)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("True")]
    public bool IncludeSubfolders
    {
        get => (bool)this[nameof(IncludeSubfolders)];
        set => this[nameof(IncludeSubfolders)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("True")]
    public bool KeepFolderStructure
    {
        get => (bool)this[nameof(KeepFolderStructure)];
        set => this[nameof(KeepFolderStructure)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("AutoRename")]
    public string LastConflictResolution
    {
        get => (string)this[nameof(LastConflictResolution)];
        set => this[nameof(LastConflictResolution)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("")]
    public string LastOutputDirectory
    {
        get => (string)this[nameof(LastOutputDirectory)];
        set => this[nameof(LastOutputDirectory)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("")]
    public string LastOutputFormats
    {
        get => (string)this[nameof(LastOutputFormats)];
        set => this[nameof(LastOutputFormats)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("InPlaceAlongside")]
    public string LastOutputMode
    {
        get => (string)this[nameof(LastOutputMode)];
        set => this[nameof(LastOutputMode)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("")]
    public string LastPresetName
    {
        get => (string)this[nameof(LastPresetName)];
        set => this[nameof(LastPresetName)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("")]
    public string LastQuickOutputDir
    {
        get => (string)this[nameof(LastQuickOutputDir)];
        set => this[nameof(LastQuickOutputDir)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("")]
    public string LastSourceDirectory
    {
        get => (string)this[nameof(LastSourceDirectory)];
        set => this[nameof(LastSourceDirectory)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("Stacked")]
    public string LayoutMode
    {
        get => (string)this[nameof(LayoutMode)];
        set => this[nameof(LayoutMode)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("False")]
    public bool LookInsideArchives
    {
        get => (bool)this[nameof(LookInsideArchives)];
        set => this[nameof(LookInsideArchives)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("False")]
    public bool MetadataOnly
    {
        get => (bool)this[nameof(MetadataOnly)];
        set => this[nameof(MetadataOnly)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("False")]
    public bool OnboardingCompleted
    {
        get => (bool)this[nameof(OnboardingCompleted)];
        set => this[nameof(OnboardingCompleted)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("False")]
    public bool PreserveMetadata
    {
        get => (bool)this[nameof(PreserveMetadata)];
        set => this[nameof(PreserveMetadata)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("False")]
    public bool ProgressChartsMaximized
    {
        get => (bool)this[nameof(ProgressChartsMaximized)];
        set => this[nameof(ProgressChartsMaximized)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("")]
    public string SmartImageTarget
    {
        get => (string)this[nameof(SmartImageTarget)];
        set => this[nameof(SmartImageTarget)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("")]
    public string SmartDocumentTarget
    {
        get => (string)this[nameof(SmartDocumentTarget)];
        set => this[nameof(SmartDocumentTarget)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("")]
    public string SmartSpreadsheetTarget
    {
        get => (string)this[nameof(SmartSpreadsheetTarget)];
        set => this[nameof(SmartSpreadsheetTarget)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("")]
    public string SmartDatabaseTarget
    {
        get => (string)this[nameof(SmartDatabaseTarget)];
        set => this[nameof(SmartDatabaseTarget)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("")]
    public string SmartVideoTarget
    {
        get => (string)this[nameof(SmartVideoTarget)];
        set => this[nameof(SmartVideoTarget)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("")]
    public string SmartAudioTarget
    {
        get => (string)this[nameof(SmartAudioTarget)];
        set => this[nameof(SmartAudioTarget)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("")]
    public string UiLanguage
    {
        get => (string)this[nameof(UiLanguage)];
        set => this[nameof(UiLanguage)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("False")]
    public bool WatchFolderEnabled
    {
        get => (bool)this[nameof(WatchFolderEnabled)];
        set => this[nameof(WatchFolderEnabled)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("")]
    public string WatchFolderOutputDir
    {
        get => (string)this[nameof(WatchFolderOutputDir)];
        set => this[nameof(WatchFolderOutputDir)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("")]
    public string WatchFolderPath
    {
        get => (string)this[nameof(WatchFolderPath)];
        set => this[nameof(WatchFolderPath)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("0")]
    public double WindowLeft
    {
        get => (double)this[nameof(WindowLeft)];
        set => this[nameof(WindowLeft)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("0")]
    public double WindowTop
    {
        get => (double)this[nameof(WindowTop)];
        set => this[nameof(WindowTop)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("0")]
    public double WindowWidth
    {
        get => (double)this[nameof(WindowWidth)];
        set => this[nameof(WindowWidth)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("0")]
    public double WindowHeight
    {
        get => (double)this[nameof(WindowHeight)];
        set => this[nameof(WindowHeight)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("Normal")]
    public string WindowState
    {
        get => (string)this[nameof(WindowState)];
        set => this[nameof(WindowState)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("False")]
    public bool PurchaseChromeCollapsed
    {
        get => (bool)this[nameof(PurchaseChromeCollapsed)];
        set => this[nameof(PurchaseChromeCollapsed)] = value;
    }
}
