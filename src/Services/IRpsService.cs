namespace Talnomex.Dashboard.Backend.Services;

/// <summary>
/// Client for the external RPS virtual-card API.
/// </summary>
public interface IRpsService
{
    /// <summary>
    /// Sync pulls the depot list from the external API; GetDepotsAsync reads the depots without
    /// calling it.
    /// </summary>
    Task<RpsResponse> SyncDepotsAsync();
    Task<IEnumerable<RpsDepotDto>> GetDepotsAsync();
    /// <summary>
    /// Orders are referenced by local order number; cancels are logged as "System" unless a user is
    /// passed.
    /// </summary>
    Task<RpsResponse> CreateOrderAsync(int orderNo);
    Task<RpsResponse> CancelOrderAsync(int orderNo, string cancelUser = "System");
}
