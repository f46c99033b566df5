/*
 * Declares only fields, so every MainWindow part reads and writes the same scan, conversion,
 * checkpoint, layout, update and cancellation state, with no logic here. What each bool flag
 * guards is decided by the code that sets it.
 */
using System.Windows;
using WpdConverter.Core.Conversion;
using WpdConverter.Core.Services;

namespace LegacyConverter.App.Views;

// State of the main window that the other MainWindow parts share.
public partial class MainWindow : Window
{
    /// <summary>
    /// Readonly, so these two are assigned once during construction and never replaced.
    /// </summary>
    private readonly DirectoryScanner _scanner;
    private readonly ConversionService _conversionService;
    private WpdFolderInfo? _rootFolder;
    private LayoutKind _layoutMode;
    private bool _settingsLoaded;
    private bool _sourceExpanded;
    private bool _suppressFormatCheck;
    private bool _suppressPresetChange;
    private bool _suppressTreeCheckEvents;
    private bool _updatingOutputPlanCheckboxes;
    private bool _outputPlanExpanded;
    private bool _isConversionRunning;
    private bool _isResumeConversion;
    private bool _libraryRecentsWasVisible;
    // Read and written under _shellQueueGate.
    private bool _shellFlushed;
    private ConversionCheckpoint? _pendingResumeCheckpoint;
    private ConversionCheckpoint? _conversionCheckpoint;
    // Compared by reference and cleared from a Task.Run thread.
    private ConversionCheckpoint? _checkpointSaveInFlight;
    private List<WpdFileInfo>? _resumeSelectedFiles;
    private int _resumeFormatIndex;
    private string? _updateDownloadUrl;
    private ConversionChartSnapshot? _latestChartSnapshot;
    private long _lifetimeTotalAtConversionStart;
    /// <summary>
    /// Separate sources let a conversion and a directory scan be cancelled independently of each
    /// other.
    /// </summary>
    private CancellationTokenSource? _cancellationTokenSource;
    private CancellationTokenSource? _scanCancellationTokenSource;
}
