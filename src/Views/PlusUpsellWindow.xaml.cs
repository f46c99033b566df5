/*
 * Offers the Plus add-on and bundles, with prices taken from the remote purchase options or
 * built-in fallback strings. ApplyOfferState sets the visible buttons and message from the current
 * entitlements and runs again after every purchase or key entry. Personal offers go through the
 * in-app purchase flow, while commercial offers open a payment page in the browser. When a
 * purchase or an entered key grants Plus, the window closes with DialogResult true; any other
 * close gives false.
 */
using System;
using System.Diagnostics;
using LegacyConverter.App.Localization;
using System.Windows;
using PmdConverter.Purchasing;

namespace LegacyConverter.App.Views;

public partial class PlusUpsellWindow : Window
{
    /// <summary>
    /// Built from the current UI culture on each read, so a language change affects later opens.
    /// </summary>
    public static string MarketingUrl => SiteLocale.Prefix("https://product.example/conversion-library", Strings.Culture);

    /// <summary>
    /// Records whether the caller supplied a message, so repeated ApplyOfferState calls never
    /// overwrite it with a default line.
    /// </summary>
    private readonly bool _customMessage;

    /// <param name="detailMessage">Optional replacement for the default upsell line.</param>
    public PlusUpsellWindow(string? detailMessage = null)
    {
        InitializeComponent();
        App.HookTitleBarTheme(this);
        _customMessage = !string.IsNullOrWhiteSpace(detailMessage);
        if (_customMessage)
            MessageText.Text = detailMessage;
        ApplyOfferState();
    }

    /// <summary>
    /// A null, empty or whitespace remote value falls back, e.g. OptionOr(" ", "x") returns "x".
    /// </summary>
    private static string OptionOr(string? remote, string fallback) =>
        string.IsNullOrWhiteSpace(remote) ? fallback : remote!;

    /// <summary>
    /// Repeatable: it reads the current entitlements each time and sets every price and visibility,
    /// so calling it after a purchase redraws the window.
    /// </summary>
    private void ApplyOfferState()
    {
        var standardOwned = App.HasStandardEntitlement;
        var opt = PurchaseBootstrap.Options;
        var addonPrice = OptionOr(opt?.PlusAddonPriceDisplay, "$29.95");
        var bundlePrice = RemotePricing.NormalizePlusBundleDisplayPrice(
            opt?.PlusBundlePriceDisplay,
            "$109.90");

        var commercialAddon = OptionOr(opt?.PlusAddonCommercialPriceDisplay, "$300");
        var commercialLicense = OptionOr(opt?.PlusCommercialPriceDisplay, "$1299");

        PersonalAddonPriceText.Text = string.Format(Strings.PlusUpsell_AddonPriceFormat, addonPrice);
        PersonalBundlePriceText.Text = string.Format(Strings.PlusUpsell_BundlePriceFormat, bundlePrice);
        CommercialAddonPriceText.Text = string.Format(Strings.PlusUpsell_AddonPriceFormat, commercialAddon);
        CommercialLicensePriceText.Text = string.Format(Strings.PlusUpsell_BundlePriceFormat, commercialLicense);

        // With Standard already owned, only the add-on offers and their prices stay visible; the
        // bundle buttons and bundle price lines are collapsed.
        if (standardOwned)
        {
            PersonalAddonButton.Visibility = Visibility.Visible;
            PersonalBundleButton.Visibility = Visibility.Collapsed;
            PersonalBundlePriceText.Visibility = Visibility.Collapsed;
            CommercialAddonButton.Visibility = Visibility.Visible;
            CommercialBundleButton.Visibility = Visibility.Collapsed;
            CommercialLicensePriceText.Visibility = Visibility.Collapsed;
            if (!_customMessage)
                MessageText.Text = "Standard is active. Buy the Plus add-on (or enter a LFCP key) to unlock Conversion Library.";
        }
        else
        {
            PersonalAddonButton.Visibility = Visibility.Visible;
            PersonalBundleButton.Visibility = Visibility.Visible;
            PersonalBundlePriceText.Visibility = Visibility.Visible;
            CommercialAddonButton.Visibility = Visibility.Visible;
            CommercialBundleButton.Visibility = Visibility.Visible;
            CommercialLicensePriceText.Visibility = Visibility.Visible;
            // Without Standard, a held Plus license gets a message saying the key needs Standard,
            // unless the caller's message takes precedence.
            if (!_customMessage && App.PlusLicenseManager.IsLicensed)
                MessageText.Text = Strings.PlusUpsell_PlusKeyNeedsStandardMessage;
        }
    }

    private async void BuyPlusAddon_Click(object sender, RoutedEventArgs e)
    {
        await StartInAppPlusAsync(CheckoutProduct.PlusAddonPersonal);
    }

    private async void BuyPlusBundle_Click(object sender, RoutedEventArgs e)
    {
        await StartInAppPlusAsync(CheckoutProduct.PlusBundlePersonal);
    }

    /// <summary>
    /// Holders of Standard are always sent to the personal add-on, even from the bundle button.
    /// Failures become a message box, so the async void handlers that await this never receive an
    /// exception.
    /// </summary>
    private async System.Threading.Tasks.Task StartInAppPlusAsync(CheckoutProduct product)
    {
        if (App.HasStandardEntitlement)
            product = CheckoutProduct.PlusAddonPersonal;

        try
        {
            await PurchaseFlow.StartPlusPurchaseAsync(this, product);
            // Refreshes the offers after the flow returns, and closes only if Plus is now granted;
            // a cancelled purchase leaves the window open.
            ApplyOfferState();
            if (App.HasPlusEntitlement)
            {
                DialogResult = true;
                Close();
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                this,
                "Could not open Plus checkout.\n\n" + ex.Message,
                "Purchase",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
    }

    private void BuyPlusAddonCommercial_Click(object sender, RoutedEventArgs e)
    {
        // Failures are not reported here, because OpenUrl only shows errors when showError is set.
        OpenUrl(OptionOr(PurchaseBootstrap.Options?.PlusAddonCommercialStripePaymentLink,
            "https://buy.stripe.com/YOUR_PLUS_ADDON_COMMERCIAL_LINK"));
    }

    private void BuyPlusCommercial_Click(object sender, RoutedEventArgs e)
    {
        // Standard holders get the commercial add-on page; everyone else gets the full commercial
        // license page.
        var url = App.HasStandardEntitlement
            ? OptionOr(PurchaseBootstrap.Options?.PlusAddonCommercialStripePaymentLink,
                "https://buy.stripe.com/YOUR_PLUS_ADDON_COMMERCIAL_LINK")
            : OptionOr(PurchaseBootstrap.Options?.PlusCommercialStripePaymentLink,
                "https://buy.stripe.com/YOUR_PLUS_COMMERCIAL_LINK");
        OpenUrl(url);
    }

    private void EnterKey_Click(object sender, RoutedEventArgs e)
    {
        // The license window is owned by this window's owner when it has one, otherwise by this
        // window.
        var w = new LicenseWindow { Owner = Owner ?? this };
        w.ShowDialog();
        // Redraws the offers after the key dialog closes, and closes this window if the key
        // granted Plus.
        ApplyOfferState();
        if (App.HasPlusEntitlement)
        {
            DialogResult = true;
            Close();
        }
    }

    private void LearnMore_Click(object sender, RoutedEventArgs e)
    {
        OpenUrl(MarketingUrl, showError: true);
    }

    /// <summary>
    /// DialogResult is not set, so ShowDialog returns false to the caller.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void OpenUrl(string url, bool showError = false)
    {
        try
        {
            // UseShellExecute is needed on .NET Core and later for Process.Start to open a URL in
            // the default browser instead of treating it as a program path.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            if (!showError)
                return;

            MessageBox.Show(
                this,
                "Could not open this page in your browser.\n\n" + url + "\n\n" + ex.Message,
                Strings.Msg_OpenBrowserTitle,
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
    }

}
