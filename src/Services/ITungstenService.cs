namespace Talnomex.Dashboard.Backend.Services;

/// <summary>
/// Client for the external Tungsten virtual-card API.
/// </summary>
public interface ITungstenService
{
    /// <summary>
    /// Sync pulls the depot list from the Tungsten API; GetDepotsAsync reads the depots without
    /// calling it.
    /// </summary>
    Task<TungstenResponse> SyncDepotsAsync();
    Task<IEnumerable<TungstenDepotDto>> GetDepotsAsync();
    /// <summary>
    /// Orders are referenced by local order number; cancels are logged as "System" unless a user is
    /// passed.
    /// </summary>
    Task<TungstenResponse> CreateOrderAsync(int orderNo);
    Task<TungstenResponse> CancelOrderAsync(int orderNo, string cancelUser = "System");
}
