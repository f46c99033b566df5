using System.Text.Json;

namespace PmdConverter.Purchasing;

/// <summary>Prices and payment links published by the product site; each missing value falls back to a built-in one.</summary>
public sealed class RemotePurchaseOptions
{
    public string? StandardPriceDisplay { get; init; }
    public string? PlusAddonPriceDisplay { get; init; }
    public string? PlusBundlePriceDisplay { get; init; }
    public string? PlusAddonCommercialPriceDisplay { get; init; }
    public string? PlusCommercialPriceDisplay { get; init; }
    public string? PlusAddonCommercialStripePaymentLink { get; init; }
    public string? PlusCommercialStripePaymentLink { get; init; }
}

/// <summary>
/// Fetches the purchase options once. Options stays null until the fetch succeeds, and after a
/// failed one, so every reader keeps its fallback prices when the site is unreachable.
/// </summary>
public static class PurchaseBootstrap
{
    public const string OptionsUrl = "https://product.example/api/purchase-options.json";

    private static Task? _fetch;

    public static RemotePurchaseOptions? Options { get; private set; }

    /// <summary>Starts the fetch on the first call; later calls await the same one.</summary>
    public static Task EnsureFetchedAsync() => _fetch ??= FetchAsync();

    private static async Task FetchAsync()
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            var json = await http.GetStringAsync(OptionsUrl).ConfigureAwait(false);
            Options = JsonSerializer.Deserialize<RemotePurchaseOptions>(json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            Options = null;
        }
    }
}
