using System.Net.Http.Json;
using System.Text.Json;
using WpdConverter.Core.Conversion;
using WpdConverter.Core.Services;

namespace WpdConverter.Core.Licensing;

public class LicenseStatus
{
    public LicenseStatus(LicenseState state, int trialFilesRemaining)
    {
        State = state;
        TrialFilesRemaining = trialFilesRemaining;
    }

    public LicenseState State { get; }
    public int TrialFilesRemaining { get; }
}

/// <summary>
/// Trial count and licence of one edition (the app holds one for Standard and one for Plus). A key
/// counts only once the licence server has accepted it: nothing here judges a key itself.
/// </summary>
public class LicenseManager
{
    private readonly ProductProfile _product;
    private readonly string _edition;
    private readonly string _licenseServerUrl;
    private readonly object _gate = new();

    private sealed class State
    {
        public int TrialFilesUsed { get; set; }
        public string? ActivatedKey { get; set; }
        public DateTime? ActivatedAtUtc { get; set; }
    }

    /// <param name="edition">"Standard" or "Plus"; each edition keeps its own state file.</param>
    /// <param name="licenseServerUrl">The activation address; the key is POSTed there.</param>
    public LicenseManager(ProductProfile product, string edition, string licenseServerUrl)
    {
        _product = product;
        _edition = edition;
        _licenseServerUrl = licenseServerUrl;
    }

    public int TrialFileLimit => 10;

    public bool IsLicensed
    {
        get
        {
            lock (_gate)
                return !string.IsNullOrEmpty(Load().ActivatedKey);
        }
    }

    public LicenseStatus GetStatus()
    {
        lock (_gate)
        {
            var s = Load();
            var remaining = Math.Max(0, TrialFileLimit - s.TrialFilesUsed);
            if (!string.IsNullOrEmpty(s.ActivatedKey))
                return new LicenseStatus(LicenseState.Licensed, remaining);
            return new LicenseStatus(remaining > 0 ? LicenseState.Trial : LicenseState.Expired, remaining);
        }
    }

    /// <summary>Counts converted files against the trial.</summary>
    public void RecordConversions(int count)
    {
        if (count <= 0)
            return;
        lock (_gate)
        {
            var s = Load();
            s.TrialFilesUsed += count;
            DataStore.Write(StatePath, s);
        }
    }

    /// <summary>
    /// Sends the key to the licence server; only its explicit acceptance licenses this edition.
    /// Refusal, an unreachable server or an unreadable answer leave the state as it was.
    /// </summary>
    public async Task<(bool Ok, string Message)> ActivateAsync(string key)
    {
        key = key?.Trim() ?? "";
        if (key.Length == 0)
            return (false, "Please enter a licence key.");

        bool accepted;
        string? message;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            using var response = await http.PostAsJsonAsync(_licenseServerUrl,
                new { product = _product.DataFolderName, edition = _edition, key });
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            var root = doc.RootElement;
            accepted = response.IsSuccessStatusCode
                && root.TryGetProperty("accepted", out var a) && a.ValueKind == JsonValueKind.True;
            message = root.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString() : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException)
        {
            return (false, "The licence server could not be reached. Check your connection and try again.");
        }

        if (!accepted)
            return (false, string.IsNullOrWhiteSpace(message) ? "The licence key was not accepted." : message);

        lock (_gate)
        {
            var s = Load();
            s.ActivatedKey = key;
            s.ActivatedAtUtc = DateTime.UtcNow;
            DataStore.Write(StatePath, s);
        }
        return (true, string.IsNullOrWhiteSpace(message) ? $"{_edition} licence activated." : message);
    }

    private string StatePath => DataStore.PathOf(_product, $"license-{_edition}.json");

    private State Load() => DataStore.Read<State>(StatePath) ?? new State();
}
