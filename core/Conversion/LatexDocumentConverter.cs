namespace WpdConverter.Core.Conversion;

// CONTRACT STUB — owner: scanning (issues 2 and 3): detection of TeX projects.
public static partial class LatexDocumentConverter
{
    public static bool IsTexProjectDirectory(string path) => throw new NotImplementedException();

    public static bool IsTexProjectArchive(string path) => throw new NotImplementedException();
}
