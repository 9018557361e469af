/*
 * Advances integer year-month periods and looks up a depot's cost price for an order date by
 * opening a connection and delegating to an internal lookup.
 */
using Dapper;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class BulkFuelService : IBulkFuelService
    {
        /// <summary>
        /// The period is packed as year*100+month, so 202412 splits into 2024 and 12, wraps to
        /// month 1 of 2025, and returns 202501.
        /// </summary>
        private static int IncrementPeriod(int yyyymm)
        {
            int year = yyyymm / 100;
            int month = yyyymm % 100;
            month++;
            if (month > 12)
            {
                month = 1;
                year++;
            }
            return year * 100 + month;
        }

        public async Task<DepotCostPriceLookupDto?> GetDepotCostPriceAsync(int depotCode, DateTime orderDate)
        {
            // The connection is disposed only after the awaited lookup completes.
            using var conn = _dbConnectionFactory.CreateConnection();
            return await GetDepotCostPriceInternalAsync(conn, null, depotCode, orderDate);
        }
    }
}
