using Dapper;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Services;

public class SupplyDataService : ISupplyDataService
{
    private readonly DbConnectionFactory _dbConnectionFactory;

    public SupplyDataService(DbConnectionFactory dbConnectionFactory)
    {
        _dbConnectionFactory = dbConnectionFactory;
    }

    /// <summary>
    /// The driver's orders that are not cancelled, oldest first. Without dates the range is the
    /// first of the current month to today, as in the other fuel reports.
    /// </summary>
    public async Task<SupplyDataResponse> GetDriverConsumptionOrdersAsync(string driverNo, DateTime? startDate, DateTime? endDate)
    {
        var start = startDate ?? new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        var end = endDate ?? DateTime.Today;

        using var connection = _dbConnectionFactory.CreateConnection();
        var rows = (await connection.QueryAsync(@"
            SELECT d.ODERNO AS OrderNo, d.ORDERDATE AS OrderDate, d.ORDERTIME AS OrderTime,
                   d.HORSEREGNO AS RegistrationNo, d.DEPOTCODE AS DepotCode, d.ODOREADING AS OdoReading,
                   CASE WHEN d.INVOICED = 'Y' AND d.INVOICELITERS > 0 THEN d.INVOICELITERS ELSE d.ORDERLITER END AS Liters,
                   CASE WHEN d.INVOICED = 'Y' AND d.INVOICEAMOUNT > 0 THEN d.INVOICEAMOUNT ELSE d.ORDERAMOUNT END AS Amount
            FROM dieseltrans d
            WHERE d.DRIVERNUMBER = @DriverNo AND d.CANCELORDER != 'Y'
              AND d.ORDERDATE >= @StartDate AND d.ORDERDATE <= @EndDate
            ORDER BY d.ORDERDATE, d.ORDERTIME, d.ODERNO",
            new { DriverNo = driverNo, StartDate = start, EndDate = end })).ToList();

        return new SupplyDataResponse { Data = rows, Total = rows.Count };
    }
}
