namespace WpdConverter.Core.Conversion;

/// <summary>
/// Apple iWork documents: package folders (.pages, .numbers, .key) count as single documents, not folders.
/// </summary>
public static partial class IWorkFormats
{
    public static IEnumerable<string> CompoundExtensions { get; } = [".pages", ".numbers", ".key"];

    public static bool IsPackageDirectory(string path) =>
        CompoundExtensions.Contains(Path.GetExtension(path.TrimEnd('/', '\\')), StringComparer.OrdinalIgnoreCase)
        && Directory.Exists(path);

    /// <summary>True for a path below a package folder.</summary>
    public static bool IsInsidePackage(string path)
    {
        var dir = Path.GetDirectoryName(path);
        while (!string.IsNullOrEmpty(dir))
        {
            if (IsPackageDirectory(dir))
                return true;
            dir = Path.GetDirectoryName(dir);
        }
        return false;
    }

    /// <summary>The size of a file, or the summed size of a package folder.</summary>
    public static long GetContentLength(string path)
    {
        try
        {
            if (Directory.Exists(path))
                return new DirectoryInfo(path).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
            return File.Exists(path) ? new FileInfo(path).Length : 0;
        }
        catch (Exception)
        {
            return 0;
        }
    }
}
