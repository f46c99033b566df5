namespace PmdConverter.Purchasing;

/// <summary>The Plus products sold through the web checkout.</summary>
public enum CheckoutProduct { PlusAddonPersonal, PlusBundlePersonal }

public static class CheckoutProducts
{
    /// <summary>A Standard owner needs only the add-on; anyone else buys Standard and Plus together.</summary>
    public static CheckoutProduct PlusFor(bool hasStandardEntitlement) =>
        hasStandardEntitlement ? CheckoutProduct.PlusAddonPersonal : CheckoutProduct.PlusBundlePersonal;
}
