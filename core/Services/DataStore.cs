using System.Text.Json;
using WpdConverter.Core.Conversion;

namespace WpdConverter.Core.Services;

/// <summary>Reads and writes the JSON files of the product's data folder.</summary>
internal static class DataStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public static string PathOf(ProductProfile product, string fileName) => Path.Combine(product.DataDirectory, fileName);

    /// <summary>The folder of session history: saved sessions, log snapshots and audits.</summary>
    public static string HistoryDirectory(ProductProfile product)
    {
        var dir = Path.Combine(product.DataDirectory, "History");
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>A missing or unreadable file reads as null, so a damaged file never blocks the app.</summary>
    public static T? Read<T>(string path) where T : class
    {
        try
        {
            if (!File.Exists(path))
                return null;
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return JsonSerializer.Deserialize<T>(fs, Options);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public static async Task<T?> ReadAsync<T>(string path) where T : class
    {
        try
        {
            if (!File.Exists(path))
                return null;
            await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return await JsonSerializer.DeserializeAsync<T>(fs, Options);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Writes a temporary file and moves it over the target, so a reader or a crash never sees half
    /// a file; each write has its own temporary name, so concurrent writers don't collide.
    /// </summary>
    public static void Write<T>(string path, T value)
    {
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(value, Options));
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temp))
                File.Delete(temp);
        }
    }

    /// <summary>One CSV field, quoted when it holds a separator, quote or line break.</summary>
    public static string CsvField(string? value)
    {
        value ??= "";
        return value.IndexOfAny([',', '"', '\r', '\n']) >= 0 ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;
    }

    public static string CsvLine(IEnumerable<string?> fields) => string.Join(",", fields.Select(CsvField));
}
