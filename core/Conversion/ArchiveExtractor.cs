using SharpCompress.Archives;
using SharpCompress.Common;
using SharpCompress.Compressors;
using SharpCompress.Compressors.BZip2;
using SharpCompress.Compressors.LZMA;
using SharpCompress.Compressors.Xz;
using SharpCompress.Compressors.ZStandard;
using SharpCompress.Readers;

namespace WpdConverter.Core.Conversion;

/// <summary>
/// Extracts archives into per-archive folders under one temp root and keeps track of them, so a
/// new load can retire the folders of the previous one and closing the window can remove them all.
/// </summary>
public static class ArchiveExtractor
{
    // One root per process: another window's or instance's cleanup never deletes these extracts.
    private static readonly string TempRoot =
        Path.Combine(Path.GetTempPath(), "LegacyConverter-archives-" + Environment.ProcessId);

    private static readonly object Gate = new();
    private static readonly List<string> Roots = [];

    public static void CleanupTempRoot()
    {
        lock (Gate)
        {
            Roots.Clear();
            TryDelete(TempRoot);
        }
    }

    public static IReadOnlyList<string> SnapshotExtractRoots()
    {
        lock (Gate)
            return Roots.ToList();
    }

    /// <summary>Deletes the extract folders of an earlier load; folders made since stay.</summary>
    public static void RetireExtractRoots(IReadOnlyList<string> previous)
    {
        lock (Gate)
        {
            foreach (var root in previous)
            {
                Roots.Remove(root);
                TryDelete(root);
            }
        }
    }

    /// <summary>Extracts an archive into a new folder under the temp root; null when it can't be read.</summary>
    public static Task<string?> ExtractAsync(string archivePath, CancellationToken cancellationToken) =>
        Task.Run(() => Extract(archivePath, cancellationToken), cancellationToken);

    private static string? Extract(string archivePath, CancellationToken cancellationToken)
    {
        var folder = Path.Combine(TempRoot, Path.GetFileNameWithoutExtension(archivePath) + "-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(folder);
        lock (Gate)
            Roots.Add(folder);
        try
        {
            ReadEntries(archivePath, (key, open) =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                var target = ResolveInside(folder, key);
                if (target == null)
                    return true;
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                using var input = open();
                using var output = File.Create(target);
                input.CopyTo(output);
                return true;
            });
            return folder;
        }
        catch (Exception e)
        {
            lock (Gate)
                Roots.Remove(folder);
            TryDelete(folder);
            if (e is OperationCanceledException)
                throw;
            return null;
        }
    }

    /// <summary>
    /// Calls onEntry(key, open) for every file entry until it returns false. Compressed tars are read
    /// as tars; a lone .gz/.bz2/.xz/.lz/.zst is one entry named after the archive without that extension.
    /// </summary>
    internal static void ReadEntries(string archivePath, Func<string, Func<Stream>, bool> onEntry)
    {
        var ext = Path.GetExtension(archivePath).ToLowerInvariant();
        var stem = Path.GetFileNameWithoutExtension(archivePath);
        bool compressedTar = ext is ".tgz" or ".tbz" or ".tbz2" or ".txz" or ".tlz" or ".tzst"
            || (ext is ".gz" or ".bz2" or ".xz" or ".lz" or ".zst" && Path.GetExtension(stem).Equals(".tar", StringComparison.OrdinalIgnoreCase));

        using var file = File.OpenRead(archivePath);
        if (!compressedTar && ext is ".gz" or ".bz2" or ".xz" or ".lz" or ".zst")
        {
            onEntry(stem, () => ext switch
            {
                ".gz" => new System.IO.Compression.GZipStream(file, System.IO.Compression.CompressionMode.Decompress, leaveOpen: true),
                ".bz2" => new BZip2Stream(file, CompressionMode.Decompress, decompressConcatenated: true),
                ".xz" => new XZStream(file),
                ".lz" => new LZipStream(file, CompressionMode.Decompress),
                _ => new DecompressionStream(file),
            });
            return;
        }

        if (compressedTar)
        {
            using var reader = ReaderFactory.Open(file, new ReaderOptions { LeaveStreamOpen = true });
            ReadAll(reader, onEntry);
            return;
        }

        using var archive = ArchiveFactory.Open(file, new ReaderOptions { LeaveStreamOpen = true });
        // Solid archives (and 7z) must be read in one pass; the others entry by entry.
        if (archive.IsSolid || archive.Type == ArchiveType.SevenZip)
        {
            using var reader = archive.ExtractAllEntries();
            ReadAll(reader, onEntry);
            return;
        }
        foreach (var entry in archive.Entries)
        {
            if (IsFileEntry(entry) && !onEntry(entry.Key!, entry.OpenEntryStream))
                return;
        }
    }

    private static void ReadAll(IReader reader, Func<string, Func<Stream>, bool> onEntry)
    {
        while (reader.MoveToNextEntry())
        {
            if (IsFileEntry(reader.Entry) && !onEntry(reader.Entry.Key!, reader.OpenEntryStream))
                return;
        }
    }

    // Links and encrypted entries are left out: a link could point anywhere, and there is no password.
    private static bool IsFileEntry(IEntry entry) =>
        !entry.IsDirectory && !entry.IsEncrypted && string.IsNullOrEmpty(entry.LinkTarget) && !string.IsNullOrEmpty(entry.Key);

    /// <summary>The entry's path under the folder, or null when it would leave the folder.</summary>
    private static string? ResolveInside(string folder, string key)
    {
        var full = Path.GetFullPath(Path.Combine(folder, key.Replace('\\', '/')));
        return full.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.Ordinal) ? full : null;
    }

    private static void TryDelete(string dir)
    {
        try
        {
            if (Directory.Exists(dir))
                Directory.Delete(dir, recursive: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A file still open elsewhere; the folder goes with the temp root at the latest.
        }
    }
}
