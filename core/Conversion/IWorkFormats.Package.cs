using System.IO.Compression;

namespace WpdConverter.Core.Conversion;

public static partial class IWorkFormats
{
    /// <summary>
    /// LibreOffice reads iWork documents only in their zipped form: a package folder is zipped into
    /// workDir under the same name; a zipped document is returned as it is.
    /// </summary>
    public static string PrepareForLibreOffice(string path, string workDir)
    {
        if (!Directory.Exists(path))
            return path;
        Directory.CreateDirectory(workDir);
        var zip = Path.Combine(workDir, Path.GetFileName(path.TrimEnd('/', '\\')));
        File.Delete(zip);
        ZipFile.CreateFromDirectory(path, zip, CompressionLevel.Fastest, includeBaseDirectory: false);
        return zip;
    }
}
