namespace WpdConverter.Core.Conversion;

/// <summary>XPS/OXPS to PDF with mutool (MuPDF reads XPS natively); null on success, else the error text.</summary>
public static class XpsConverter
{
    public static async Task<string?> ConvertToPdfAsync(string inputPath, string outputPath, CancellationToken cancellationToken)
    {
        var mutool = HostLocator.Find("mutool", "MuPDF", "mupdf");
        if (mutool == null)
            return "mutool was not found. Install MuPDF (mutool) to convert XPS documents.";
        var result = await ProcessRunner.RunAsync(mutool, ["convert", "-o", outputPath, inputPath],
            TimeSpan.FromMinutes(10), cancellationToken).ConfigureAwait(false);
        if (result.TimedOut)
            return "mutool timed out converting " + Path.GetFileName(inputPath) + ".";
        // A zero exit code alone is not enough. A missing or empty output file also counts as
        // failure.
        if (result.ExitCode != 0 || !File.Exists(outputPath) || new FileInfo(outputPath).Length == 0)
        {
            // stderr comes first. When both streams are empty, the exit code is reported instead.
            var message = (result.StdErr + "\n" + result.StdOut).Trim();
            return "mutool could not convert " + Path.GetFileName(inputPath) + ": "
                + (message.Length > 0 ? message : "exit code " + result.ExitCode);
        }
        return null;
    }
}
