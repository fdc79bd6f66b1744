using System.Threading.Tasks;

namespace SensorPulse.Services
{
    /// <summary>
    /// Stand-in for the Microsoft Store licence query and purchase (WinRT StoreContext, not
    /// available here). It always answers unpaid: no Store licence is active and no purchase
    /// completes.
    /// </summary>
    public static class StoreLicenseService
    {
        public static Task<bool> IsActiveAsync() => Task.FromResult(false);

        public static Task<bool> RequestPurchaseAsync() => Task.FromResult(false);
    }
}
