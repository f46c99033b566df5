using System.Globalization;
using LegacyConverter.App.Purchasing;
using PmdConverter.Purchasing;

namespace LegacyConverter.Tests;

public class PurchasingTests
{
    private const string Page = "https://product.example/conversion-library";

    [Fact]
    public void SiteLocale_PrefixesSpanishButNotEnglish()
    {
        Assert.Equal(Page, SiteLocale.Prefix(Page, new CultureInfo("en-US")));
        Assert.Equal("https://product.example/es/conversion-library", SiteLocale.Prefix(Page, new CultureInfo("es-ES")));
    }

    [Fact]
    public void BundlePrice_FallsBackWhenMissingAndFormatsABareRemoteNumber()
    {
        Assert.Equal("$109.90", RemotePricing.NormalizePlusBundleDisplayPrice("  ", "$109.90"));
        Assert.Equal("$99.50", RemotePricing.NormalizePlusBundleDisplayPrice("99.5", "$109.90"));
    }

    [Fact]
    public void PlusProduct_IsTheAddOnOnlyForStandardOwners()
    {
        Assert.Equal(CheckoutProduct.PlusAddonPersonal, CheckoutProducts.PlusFor(hasStandardEntitlement: true));
        Assert.Equal(CheckoutProduct.PlusBundlePersonal, CheckoutProducts.PlusFor(hasStandardEntitlement: false));
    }

    [Fact]
    public async Task StorePurchase_NotPurchasedLeavesTheLicenceUnbought()
    {
        Assert.False(await AppPurchaseSetup.PurchaseLifetimeLicenseAsync());
    }
}
