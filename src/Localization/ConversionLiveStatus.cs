namespace LegacyConverter.App.Localization;

/// <summary>
/// Turns the engine's progress facts into the live status line.
/// Everything is localized here, in the shell, at the moment of display.
/// </summary>
public static class ConversionLiveStatus
{
    public static string Starting(int formatCount)
    {
        // Counts of zero or below are treated as one format, giving the plain starting line.
        var n = Math.Max(1, formatCount);
        return n <= 1
            ? Strings.Status_Starting
            : string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.Status_StartingFormatsFormat, n);
    }

    public static string ForPass(string formatName, int formatIndex1Based, int formatCount, string activityMessage)
    {
        var name = string.IsNullOrWhiteSpace(formatName) ? "output" : formatName.Trim();
        var total = Math.Max(1, formatCount);
        // Clamped so an out-of-range index from the engine still renders as e.g. "3 of 3" rather
        // than "5 of 3".
        var index = Math.Clamp(formatIndex1Based, 1, total);
        var lead = DescribeActivity(activityMessage, name);
        // The pass counter is added only when more than one format is being produced.
        return total <= 1
            ? lead
            : string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                Strings.Status_ConvertingFormatPassFormat, lead, index, total);
    }

    // The current format is the one after those the active file has finished, clamped so the
    // last pass keeps naming the last format.
    public static string ForCurrentFormat(IReadOnlyList<string> formatNames, int activeFileFormatsCompleted, string fileText)
    {
        var count = formatNames.Count;
        var index = Math.Clamp(activeFileFormatsCompleted, 0, Math.Max(0, count - 1));
        var name = count == 0 ? "" : formatNames[index];
        return ForPass(name, activeFileFormatsCompleted + 1, count, fileText);
    }

    public static string ExtractingMetadata() => Strings.Status_ExtractingMetadata;

    public static string PackingArchives() => Strings.Status_PackingArchives;

    public static string Completed(int successCount) =>
        string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            Strings.Status_CompletedFormat, successCount);

    public static string Cancelled() => Strings.Status_Cancelled;

    public static string Failed() => Strings.Status_Failed;

    // Map the engine's activity text onto a localized lead, falling back to the format-named line.
    // Containment checks against informative tokens pick the lead; anything unrecognised degrades to the generic line.
    private static string DescribeActivity(string activityMessage, string formatName)
    {
        var a = activityMessage?.Trim() ?? "";
        if (a.Length == 0)
            return string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                Strings.Status_ConvertingFormatNowFormat, formatName);

        // Order matters: the first matching token wins, so a message mentioning both "extract" and
        // "error" reads as extracting metadata, not failure.
        if (Contains(a, "extract") || Contains(a, "metadata"))
            return ExtractingMetadata();
        if (Contains(a, "prepar"))
            return string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                Strings.Status_PreparingFormatNowFormat, formatName);
        // Matches "cancel" anywhere, including "cancelled", so it shows the cancelling line.
        if (Contains(a, "cancel"))
            return Strings.Status_Cancelling;
        if (Contains(a, "archiv") || Contains(a, "zip"))
            return Strings.Status_PackingArchives;
        if (Contains(a, "skip"))
            return string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                Strings.Status_SkippingFormatFormat, formatName);
        if (Contains(a, "fail") || Contains(a, "error"))
            return Failed();

        return string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            Strings.Status_ConvertingFormatNowFormat, formatName);
    }

    private static bool Contains(string haystack, string needle) =>
        haystack.Contains(needle, StringComparison.OrdinalIgnoreCase);
}
