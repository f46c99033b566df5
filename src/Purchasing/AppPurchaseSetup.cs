using System.Windows;

namespace LegacyConverter.App.Purchasing;

public static partial class AppPurchaseSetup
{
    /// <summary>
    /// The Microsoft Store purchase of the lifetime licence; false sends PurchaseFlow on to the
    /// web checkout. The owner is where the Store dialog would be parented.
    /// </summary>
    public static Task<bool> RunStorePurchaseAsync(Window owner) => PurchaseLifetimeLicenseAsync();
}

/// <summary>The user's choice to fold the purchase banner away (kept in Settings).</summary>
public static class PurchaseChromeSettings
{
    /// <summary>An expired trial always shows its banner: it says why converting stopped.</summary>
    public static bool CanCollapse =>
        App.LicenseManager.GetStatus().State != WpdConverter.Core.Licensing.LicenseState.Expired;

    public static bool ShouldHideUnentitledMarketing => CanCollapse && IsCollapsed;

    public static bool IsCollapsed
    {
        get => Settings.Default.PurchaseChromeCollapsed;
        set
        {
            Settings.Default.PurchaseChromeCollapsed = value;
            Settings.Default.Save();
        }
    }
}
