using WpdConverter.Core.Conversion;
using WpdConverter.Core.Services;

namespace PmdConverter.Preview;

/// <summary>A library folder the user opened or converted into, newest first in the recents row.</summary>
public sealed record RecentLibraryEntry(string? DisplayName, string FolderPath, int? FileCount, DateTimeOffset LastOpenedUtc);

/// <summary>The free library-search trial of users without Plus; a struct because callers use default.</summary>
public readonly record struct SearchTrialStatus(bool Enabled, int Remaining, int Limit);

/// <summary>
/// Conversion Library state kept in the per-user data folder: the recent libraries and the count of
/// free searches used.
/// </summary>
public static class ConversionLibraryHost
{
    public const int SearchTrialLimit = 10;
    private const int MaxStoredRecents = 50;

    private static readonly object Gate = new();
    private static readonly StringComparer PathComparer =
        OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    private static string RecentsPath => DataStore.PathOf(ProductProfile.LegacyConverter, "library-recents.json");
    private static string TrialPath => DataStore.PathOf(ProductProfile.LegacyConverter, "library-search-trial.json");

    /// <summary>Adds the folder or moves it to the front with the new name, count and time.</summary>
    public static void RecordLibrary(string folderPath, string? displayName, int? fileCount)
    {
        var path = NormalizeFolder(folderPath);
        lock (Gate)
        {
            var list = ReadRecents();
            list.RemoveAll(e => PathComparer.Equals(e.FolderPath, path));
            list.Insert(0, new RecentLibraryEntry(displayName, path, fileCount, DateTimeOffset.UtcNow));
            DataStore.Write(RecentsPath, list.Take(MaxStoredRecents).ToList());
        }
    }

    public static IEnumerable<RecentLibraryEntry> GetRecentLibraries(int max)
    {
        lock (Gate)
            return ReadRecents().OrderByDescending(e => e.LastOpenedUtc).Take(Math.Max(0, max)).ToList();
    }

    public static void RemoveRecentLibrary(string folderPath)
    {
        var path = NormalizeFolder(folderPath);
        lock (Gate)
        {
            var list = ReadRecents();
            if (list.RemoveAll(e => PathComparer.Equals(e.FolderPath, path)) > 0)
                DataStore.Write(RecentsPath, list);
        }
    }

    public static void ClearRecentLibraries()
    {
        lock (Gate)
            DataStore.Write(RecentsPath, new List<RecentLibraryEntry>());
    }

    public static SearchTrialStatus GetSearchTrialStatus()
    {
        lock (Gate)
            return StatusFor(ReadTrialUsed());
    }

    /// <summary>Uses one free search; false when none are left (the trial is then disabled).</summary>
    public static bool TryUseSearchTrial()
    {
        lock (Gate)
        {
            var used = ReadTrialUsed();
            if (used >= SearchTrialLimit)
                return false;
            DataStore.Write(TrialPath, new TrialState(used + 1));
            return true;
        }
    }

    private static SearchTrialStatus StatusFor(int used)
    {
        var remaining = Math.Max(0, SearchTrialLimit - used);
        return new SearchTrialStatus(remaining > 0, remaining, SearchTrialLimit);
    }

    private sealed record TrialState(int Used);

    // A missing or unreadable trial file counts as unused: the file only records spent searches.
    private static int ReadTrialUsed() => Math.Max(0, DataStore.Read<TrialState>(TrialPath)?.Used ?? 0);

    private static List<RecentLibraryEntry> ReadRecents() =>
        DataStore.Read<List<RecentLibraryEntry>>(RecentsPath)?.Where(e => !string.IsNullOrWhiteSpace(e.FolderPath)).ToList() ?? [];

    private static string NormalizeFolder(string folderPath) =>
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(folderPath));
}
