/*
 * Loads one bulk fuel order by its number on a new connection, and provides a formatter that turns
 * date values into yyyy-MM-dd text, returning null for null, DBNull or years up to 1900.
 */
using System;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.SqlClient;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.DTOs.Fuel;
using Talnomex.Dashboard.Backend.Models.Fuel;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class BulkFuelService : IBulkFuelService
    {
        // Formats a date value as yyyy-MM-dd; missing values and dates up to 1900 yield null
        private static string? FormatDateDynamic(object? val)
        {
            if (val == null || val == DBNull.Value) return null;
            
            if (val is DateTime dt)
            {
                // For example, 1900-12-31 returns null and 1901-01-01 returns "1901-01-01".
                if (dt.Year <= 1900) return null;
                return dt.ToString("yyyy-MM-dd");
            }

            // Values that are not DateTime are parsed from their string form, and unparseable text
            // returns null.
            if (DateTime.TryParse(Convert.ToString(val), out DateTime parsedDt) && parsedDt.Year > 1900)
                return parsedDt.ToString("yyyy-MM-dd");

            return null;
        }

        public async Task<BulkFuelOrderDto?> GetOrderByIdAsync(int bulkOrderNo)
        {
            // The connection is disposed only after the awaited lookup finishes.
            using var conn = _dbConnectionFactory.CreateConnection();
            return await GetOrderByIdInternalAsync(conn, null, bulkOrderNo);
        }
    }
}
