/*
 * Offers an empty async startup hook and a fixed true external-update flag.
 */
namespace LegacyConverter.App.Store;

public static class StoreBootstrap
{
    public static async Task InitializeAsync()
    {
    }

    public static bool ShouldCheckForExternalUpdates => true;
}
