using WpdConverter.Core.Conversion;
using WpdConverter.Core.Models;

namespace WpdConverter.Core.Services;

/// <summary>
/// A run's resume plan: its files, formats and options, and the sources not yet done in every format.
/// </summary>
public class ConversionCheckpoint
{
    // Guards the pending list and the completed set: the UI marks files while a background task saves.
    internal readonly object Sync = new();
    // Marked sources not yet removed from PendingSourcePaths; removing them in batches keeps
    // marking a file O(1) on large runs.
    internal readonly HashSet<string> Completed = new(StringComparer.OrdinalIgnoreCase);
    internal int Generation;

    internal ConversionCheckpoint(CheckpointData data)
    {
        Data = data;
        PendingSourcePaths = data.PendingSourcePaths;
    }

    internal CheckpointData Data { get; }

    /// <summary>Display names of the run's formats.</summary>
    public IReadOnlyList<string> FormatNames => Data.FormatNames;

    public int CurrentFormatIndex
    {
        get => Data.CurrentFormatIndex;
        set => Data.CurrentFormatIndex = value;
    }

    public DateTime StartedAt => Data.StartedAt;

    public ConversionCheckpointSettings Settings => Data.Settings;

    /// <summary>Sources still to convert. The UI clears it when a pass has finished every file.</summary>
    public List<string> PendingSourcePaths { get; }

    public int RemainingCount
    {
        get
        {
            lock (Sync)
                return SnapshotPending().Count;
        }
    }

    /// <summary>
    /// Copy of the pending paths without the completed ones. Caller holds Sync. ToArray copies
    /// without enumerating, so a Clear() on the UI thread at the same moment leaves at worst null
    /// slots (dropped here), never an exception.
    /// </summary>
    internal List<string> SnapshotPending() =>
        PendingSourcePaths.ToArray().Where(p => p != null && !Completed.Contains(p)).ToList();
}

/// <summary>The checkpoint as stored; enum values are their ToString() names.</summary>
internal sealed class CheckpointData
{
    public DateTime StartedAt { get; set; }
    public List<string> Formats { get; set; } = [];
    public List<string> FormatNames { get; set; } = [];
    public int CurrentFormatIndex { get; set; }
    public ConversionCheckpointSettings Settings { get; set; } = new();
    public List<CheckpointFile> Files { get; set; } = [];
    public List<string> PendingSourcePaths { get; set; } = [];
}

internal sealed class CheckpointFile
{
    public string FullPath { get; set; } = "";
    public string RelativePath { get; set; } = "";
    public bool IsFromArchive { get; set; }
    public string? SourceArchivePath { get; set; }
    public string? ArchiveEntryPath { get; set; }
}

public static class ConversionCheckpointService
{
    private const string FileName = "checkpoint.json";
    private static readonly object WriteLock = new();
    // Bumped by Clear: checkpoints created or loaded before it are finished, so a save of one still
    // in flight on a background thread can't bring a cleared checkpoint back.
    private static int _generation;

    public static ConversionCheckpoint Create(List<WpdFileInfo> files, List<OutputFormat> formats,
        List<string> formatDisplayNames, ConversionCheckpointSettings settings)
    {
        var data = new CheckpointData
        {
            StartedAt = DateTime.UtcNow,
            Formats = formats.Select(f => f.ToString()).ToList(),
            FormatNames = [.. formatDisplayNames],
            Settings = settings,
            Files = files.Select(f => new CheckpointFile
            {
                FullPath = f.FullPath,
                RelativePath = f.RelativePath,
                IsFromArchive = f.IsFromArchive,
                SourceArchivePath = f.SourceArchivePath,
                ArchiveEntryPath = f.ArchiveEntryPath,
            }).ToList(),
            PendingSourcePaths = files.Select(f => f.FullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
        };
        return new ConversionCheckpoint(data) { Generation = Volatile.Read(ref _generation) };
    }

    /// <summary>Safe from any thread: the copy written is taken under the checkpoint's lock.</summary>
    public static void Save(ConversionCheckpoint checkpoint, ProductProfile product)
    {
        CheckpointData copy;
        lock (checkpoint.Sync)
        {
            var d = checkpoint.Data;
            copy = new CheckpointData
            {
                StartedAt = d.StartedAt,
                Formats = [.. d.Formats],
                FormatNames = [.. d.FormatNames],
                CurrentFormatIndex = d.CurrentFormatIndex,
                Settings = d.Settings,
                Files = d.Files,
                PendingSourcePaths = checkpoint.SnapshotPending(),
            };
        }

        var path = DataStore.PathOf(product, FileName);
        lock (WriteLock)
        {
            if (checkpoint.Generation != _generation)
                return;
            DataStore.Write(path, copy);
        }
    }

    public static async Task<ConversionCheckpoint?> LoadAsync(ProductProfile product)
    {
        var data = await DataStore.ReadAsync<CheckpointData>(DataStore.PathOf(product, FileName));
        return data == null ? null : new ConversionCheckpoint(data) { Generation = Volatile.Read(ref _generation) };
    }

    public static bool IsResumable(ConversionCheckpoint? checkpoint) => checkpoint != null && checkpoint.RemainingCount > 0;

    /// <summary>The pending sources that still exist, selected, with their place in the source tree.</summary>
    public static List<WpdFileInfo> GetPendingFiles(ConversionCheckpoint checkpoint)
    {
        List<string> pending;
        lock (checkpoint.Sync)
            pending = checkpoint.SnapshotPending();
        var known = new Dictionary<string, CheckpointFile>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in checkpoint.Data.Files)
            known.TryAdd(f.FullPath, f);

        var result = new List<WpdFileInfo>();
        foreach (var path in pending)
        {
            // iWork packages are folders.
            if (!File.Exists(path) && !Directory.Exists(path))
                continue;
            known.TryGetValue(path, out var rec);
            result.Add(new WpdFileInfo
            {
                FullPath = path,
                FileName = Path.GetFileName(path),
                RelativePath = rec?.RelativePath is { Length: > 0 } rel ? rel : Path.GetFileName(path),
                Directory = Path.GetDirectoryName(path) ?? "",
                FileSize = IWorkFormats.GetContentLength(path),
                IsSelected = true,
                IsFromArchive = rec?.IsFromArchive ?? false,
                SourceArchivePath = rec?.SourceArchivePath,
                ArchiveEntryPath = rec?.ArchiveEntryPath,
            });
        }
        return result;
    }

    public static void MarkCompleted(ConversionCheckpoint checkpoint, string completedSourcePath)
    {
        lock (checkpoint.Sync)
        {
            checkpoint.Completed.Add(completedSourcePath);
            if (checkpoint.Completed.Count >= 256)
            {
                checkpoint.PendingSourcePaths.RemoveAll(p => checkpoint.Completed.Contains(p));
                checkpoint.Completed.Clear();
            }
        }
    }

    public static void Clear(ProductProfile product)
    {
        var path = DataStore.PathOf(product, FileName);
        lock (WriteLock)
        {
            _generation++;
            if (File.Exists(path))
                File.Delete(path);
        }
    }
}
