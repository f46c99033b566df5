using WpdConverter.Core.Conversion;

namespace WpdConverter.Core.Services;

/// <summary>
/// Past sessions of a product, one JSON file each in the history folder, so windows saving at the
/// same time never overwrite each other's entry.
/// </summary>
public static class ConversionHistory
{
    private const string SessionPrefix = "session_";

    /// <summary>Copies the session log into the history folder; null when there is no log to copy.</summary>
    public static string? SnapshotLogFile(string logPath, ProductProfile product)
    {
        try
        {
            if (string.IsNullOrEmpty(logPath) || !File.Exists(logPath))
                return null;
            var copy = Path.Combine(DataStore.HistoryDirectory(product), $"log_{UniqueStamp()}.log");
            File.Copy(logPath, copy);
            return copy;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public static Task SaveSessionAsync(ConversionSession session, ProductProfile product) =>
        Task.Run(() => DataStore.Write(
            Path.Combine(DataStore.HistoryDirectory(product), $"{SessionPrefix}{UniqueStamp()}.json"), session));

    /// <summary>Every saved session, newest first; unreadable entries are left out.</summary>
    public static Task<List<ConversionSession>> LoadSessionsAsync(ProductProfile product) =>
        Task.Run(() => Directory.GetFiles(DataStore.HistoryDirectory(product), SessionPrefix + "*.json")
            .Select(DataStore.Read<ConversionSession>)
            .OfType<ConversionSession>()
            .OrderByDescending(s => s.Date)
            .ToList());

    /// <summary>Time stamp plus a random suffix: two saves in one millisecond still get two files.</summary>
    internal static string UniqueStamp() => $"{DateTime.Now:yyyyMMdd_HHmmss_fff}_{Guid.NewGuid().ToString("N")[..8]}";
}
