using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using LegacyConverter.App.Localization;

namespace PmdConverter.Purchasing;

/// <summary>Purchase button texts and the checkouts: the Store first, else the product site in the browser.</summary>
public static class PurchaseFlow
{
    private const string StandardCheckoutUrl = "https://product.example/buy/standard";
    private const string PlusAddonCheckoutUrl = "https://product.example/buy/plus-addon";
    private const string PlusBundleCheckoutUrl = "https://product.example/buy/plus-bundle";

    // Same fallbacks as PlusUpsellWindow; the bundle is the Standard price plus the add-on.
    private static string StandardPrice => OptionOr(PurchaseBootstrap.Options?.StandardPriceDisplay, "$79.95");
    private static string PlusAddonPrice => OptionOr(PurchaseBootstrap.Options?.PlusAddonPriceDisplay, "$29.95");
    private static string PlusBundlePrice =>
        RemotePricing.NormalizePlusBundleDisplayPrice(PurchaseBootstrap.Options?.PlusBundlePriceDisplay, "$109.90");

    private static string OptionOr(string? remote, string fallback) =>
        string.IsNullOrWhiteSpace(remote) ? fallback : remote.Trim();

    public static string UpgradeButtonTextWithPrice => $"Buy License — {StandardPrice}";

    public static string PlusUpgradeButtonTextForEntitlement(bool hasStandardEntitlement) =>
        hasStandardEntitlement ? $"Add Plus — {PlusAddonPrice}" : $"Get Standard + Plus — {PlusBundlePrice}";

    /// <summary>
    /// Labels the buy button with the built-in price at once, and refreshes the banner's buttons
    /// once the remote prices arrive, so startup never waits for the site. A store build would
    /// persist the Store's licence key here when persistStoreKey is set; the Store stand-in holds none.
    /// </summary>
    public static Task ApplyPurchaseUiAsync(Button buyLicenseButton, Button enterLicenseKeyButton, bool persistStoreKey)
    {
        buyLicenseButton.Content = UpgradeButtonTextWithPrice;
        _ = RelabelWhenFetchedAsync(buyLicenseButton);
        return Task.CompletedTask;
    }

    private static async Task RelabelWhenFetchedAsync(Button buyLicenseButton)
    {
        await PurchaseBootstrap.EnsureFetchedAsync();
        if (PurchaseBootstrap.Options != null && Window.GetWindow(buyLicenseButton) is LegacyConverter.App.Views.MainWindow main)
            main.UpdateTrialBanner();
    }

    public static async Task StartUpgradeAsync(Window owner, Func<Window, Task<bool>> runStorePurchaseAsync)
    {
        if (await runStorePurchaseAsync(owner))
            return;
        OpenCheckout(StandardCheckoutUrl);
    }

    public static CheckoutProduct PlusProductForEntitlement(bool hasStandardEntitlement) =>
        CheckoutProducts.PlusFor(hasStandardEntitlement);

    public static Task StartPlusPurchaseAsync(Window owner, CheckoutProduct product)
    {
        OpenCheckout(product == CheckoutProduct.PlusAddonPersonal ? PlusAddonCheckoutUrl : PlusBundleCheckoutUrl);
        return Task.CompletedTask;
    }

    /// <summary>The checkout page in the UI language; a failure to start the browser goes to the caller's message.</summary>
    private static void OpenCheckout(string url) =>
        Process.Start(new ProcessStartInfo(SiteLocale.Prefix(url, Strings.Culture)) { UseShellExecute = true });
}
