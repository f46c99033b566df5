// STAND-IN for the Microsoft Store purchase API (Windows.Services.Store.StoreContext), which
// cannot run here. It is linked into the app and the tests. Every purchase request answers
// "not purchased": it never grants a licence.
namespace LegacyConverter.Stubs;

public enum StorePurchaseStatus { Succeeded, AlreadyPurchased, NotPurchased, NetworkError, ServerError }

public sealed class StoreContext
{
    public static StoreContext GetDefault() => new();

    /// <summary>The purchase dialog of the Store for one add-on id.</summary>
    public Task<StorePurchaseStatus> RequestPurchaseAsync(string storeId) =>
        Task.FromResult(StorePurchaseStatus.NotPurchased);
}
