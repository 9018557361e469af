namespace Talnomex.Dashboard.Backend.Services;

/// <summary>
/// Fuel supply data behind the fuel reports (FuelReportsController.DriverConsumptionOrders).
/// </summary>
public interface ISupplyDataService
{
    Task<SupplyDataResponse> GetDriverConsumptionOrdersAsync(string driverNo, DateTime? startDate, DateTime? endDate);
}
