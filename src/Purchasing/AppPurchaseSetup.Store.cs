using LegacyConverter.App.Store;
using LegacyConverter.Stubs;

namespace LegacyConverter.App.Purchasing;

// The part of the store purchase without WPF, so the tests can link it.
public static partial class AppPurchaseSetup
{
    /// <summary>True when the Store reports the lifetime licence add-on as bought (now or before).</summary>
    internal static async Task<bool> PurchaseLifetimeLicenseAsync()
    {
        var status = await StoreContext.GetDefault()
            .RequestPurchaseAsync(StoreLicenseConstants.LifetimeLicenseAddOnStoreId).ConfigureAwait(true);
        return status is StorePurchaseStatus.Succeeded or StorePurchaseStatus.AlreadyPurchased;
    }
}
