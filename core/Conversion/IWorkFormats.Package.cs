namespace WpdConverter.Core.Conversion;

// CONTRACT STUB — owner: readers (issue 6).
public static partial class IWorkFormats
{
    /// <summary>
    /// LibreOffice reads iWork documents only in their zipped form: a package folder is zipped into
    /// workDir under the same name; a zipped document is returned as it is.
    /// </summary>
    public static string PrepareForLibreOffice(string path, string workDir) => throw new NotImplementedException();
}
