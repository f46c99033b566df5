/*
 * Checks for a newer release by fetching a small JSON document and parsing its version text. It
 * compares that version with the running app's after both are padded to four parts, and
 * UpdateCheckResult carries the outcome and both versions as display text.
 */
using System.Net.Http.Headers;
using System.Reflection;
using System.Text.Json;

namespace WpdConverter.Core.Services;

public class UpdateCheckResult
{
    public UpdateCheckResult(bool isUpdateAvailable, string? downloadUrl, string? latestVersion, string? currentVersion)
    {
        IsUpdateAvailable = isUpdateAvailable;
        DownloadUrl = downloadUrl;
        LatestVersion = latestVersion;
        CurrentVersion = currentVersion;
    }

    public bool IsUpdateAvailable { get; }
    public string? DownloadUrl { get; }
    public string? LatestVersion { get; }
    public string? CurrentVersion { get; }
}

/// <summary>Asks the update address for the latest version and compares it with the running app's.</summary>
public static class UpdateChecker
{
    /// <summary>GETs JSON {"version", "downloadUrl"}; network and HTTP errors throw (the caller hides the banner).</summary>
    public static async Task<UpdateCheckResult> CheckForUpdateAsync(string versionUrl, string userAgent)
    {
        // A new client is created and disposed for each call, and the 15-second timeout makes a
        // stalled request throw instead of hanging.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue(userAgent, null));
        http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        using var response = await http.GetAsync(versionUrl);
        response.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());

        var root = doc.RootElement;
        // A missing or non-string field becomes null instead of throwing.
        var latestText = root.TryGetProperty("version", out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        var downloadUrl = root.TryGetProperty("downloadUrl", out var d) && d.ValueKind == JsonValueKind.String ? d.GetString() : null;

        // Falls back to the executing assembly when there is no entry assembly, and a null version
        // becomes 0.0.0.0.
        var current = Normalize((Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version);
        // A leading v is stripped, so "v1.4" becomes 1.4.0.0. Text that fails to parse leaves
        // latest null, so no update is reported, but the raw text is still returned.
        var latest = Version.TryParse(latestText?.Trim().TrimStart('v', 'V'), out var parsed) ? Normalize(parsed) : null;
        var available = latest != null && latest > current;
        return new UpdateCheckResult(available, downloadUrl, latest != null ? Display(latest) : latestText, Display(current));
    }

    /// <summary>Missing parts count as 0, so "1.2" equals "1.2.0.0".</summary>
    private static Version Normalize(Version? v) =>
        v == null ? new Version(0, 0, 0, 0) : new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

    private static string Display(Version v) => v.Revision > 0 ? v.ToString(4) : v.ToString(3);
}
