namespace Talnomex.Dashboard.Backend.Services;

/// <summary>
/// Fuel supply data behind the fuel reports (FuelReportsController.6).
/// </summary>
public interface ISupplyDataService
{
    Task<SupplyDataResponse> GetDriverConsumptionOrdersAsync(string driverNo, DateTime? startDate, DateTime? endDate);
}
