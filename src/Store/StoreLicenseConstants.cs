/*
 * Holds Store identifiers. StoreProductUri links to the product page when a product id is set and
 * otherwise to the downloads-and-updates page.
 */
namespace LegacyConverter.App.Store;

public static class StoreLicenseConstants
{
    public const string StoreProductId = "";

    public const string StoreUpdatesUri = "ms-windows-store://downloadsandupdates";

    public static string StoreProductUri =>
        !string.IsNullOrEmpty(StoreProductId)
            ? "ms-windows-store://pdp/?ProductId=" + StoreProductId
            : StoreUpdatesUri;

    public const string LifetimeLicenseAddOnStoreId = "lfc_lifetime_license";
}
