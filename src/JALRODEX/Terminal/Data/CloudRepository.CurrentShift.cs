/*
 * Finds the shift record for a depot in truckstop_shifts, preferring the newest shift whose status
 * is OPEN. For an open shift, it also attaches tank and pump readings, loaded on the same
 * connection and keyed by depot and shift number. Failing that, it returns the newest shift of any
 * status, marked CLOSED. If the depot has no shift at all, it returns a placeholder, so each path
 * returns a record rather than null.
 */
using System;
using System.Threading.Tasks;
using Dapper;
using JALRODEX.Terminal.Core.Models;

namespace JALRODEX.Terminal.Data
{
    public partial class CloudRepository
    {
        public async Task<ShiftRecord?> GetCurrentShiftAsync(int? depotCode = null)
        {
            using var conn = CreateConnection();
            // Runs on the same connection before either shift query.
            await EnsureWashbayAuthorizedSchemaAsync(conn);
            
            // An explicit depotCode overrides the configured depot; passing 7 queries depot 7
            // whatever the settings hold.
            int targetDepot = depotCode ?? _settings.DepotCode;
            var sql = @"
            SELECT 
                shift_id AS ShiftNumber,
                depotcode AS DepotCode,
                opened_by AS AttendantName,
                opened_at AS OpenDateTime,
                closed_at AS CloseDateTime,
                status AS Status,
                opening_float AS OpeningCashFloat
            FROM truckstop_shifts
            WHERE depotcode = @DepotCode
              AND status = 'OPEN'
            ORDER BY shift_id DESC
            LIMIT 1;";

            // The row comes back dynamic, so each column is converted explicitly below; a null
            // opened_by becomes "Washbay" and a null opening_float becomes 0.
            var result = await conn.QueryFirstOrDefaultAsync(sql, new { DepotCode = targetDepot });
            if (result != null)
            {
                var shift = new ShiftRecord
                {
                    ShiftNumber = Convert.ToInt32(result.ShiftNumber),
                    DepotCode = Convert.ToInt32(result.DepotCode),
                    AttendantName = Convert.ToString(result.AttendantName ?? "Washbay"),
                    OpenDateTime = Convert.ToDateTime(result.OpenDateTime),
                    CloseDateTime = result.CloseDateTime == null ? null : Convert.ToDateTime(result.CloseDateTime),
                    Status = "OPEN",
                    OpeningCashFloat = Convert.ToDecimal(result.OpeningCashFloat ?? 0m)
                };
                // Any failure loading readings is swallowed, so the open shift is still returned,
                // with its readings as ShiftRecord initialises them.
                try
                {
                    // Depot 12 and shift 345 give the key "12_345".
                    var sKey = $"{targetDepot}_{shift.ShiftNumber}";
                    var tBoth = await GetDepotTanksAndPumpsInternalAsync(conn, targetDepot, sKey);
                    shift.TankReadings = tBoth.Tanks; shift.PumpReadings = tBoth.Pumps;
                }
                catch { }
                return shift;
            }

            var anyShiftSql = @"
            SELECT 
                shift_id AS ShiftNumber,
                depotcode AS DepotCode,
                opened_by AS AttendantName,
                opened_at AS OpenDateTime,
                closed_at AS CloseDateTime,
                status AS Status,
                opening_float AS OpeningCashFloat
            FROM truckstop_shifts
            WHERE depotcode = @DepotCode
            ORDER BY shift_id DESC
            LIMIT 1;";
            var anyResult = await conn.QueryFirstOrDefaultAsync(anyShiftSql, new { DepotCode = targetDepot });
            if (anyResult != null)
            {
                // The stored status is not copied: this row is reported as CLOSED, and no readings
                // are loaded for it.
                var shift = new ShiftRecord
                {
                    ShiftNumber = Convert.ToInt32(anyResult.ShiftNumber),
                    DepotCode = Convert.ToInt32(anyResult.DepotCode),
                    AttendantName = Convert.ToString(anyResult.AttendantName ?? "Washbay"),
                    OpenDateTime = Convert.ToDateTime(anyResult.OpenDateTime),
                    CloseDateTime = anyResult.CloseDateTime == null ? null : Convert.ToDateTime(anyResult.CloseDateTime),
                    Status = "CLOSED",
                    OpeningCashFloat = Convert.ToDecimal(anyResult.OpeningCashFloat ?? 0m)
                };
                return shift;
            }
            // No shift exists for the depot, so shift number 0 marks the placeholder and
            // OpenDateTime keeps its default.
            return new ShiftRecord
            {
                ShiftNumber = 0,
                DepotCode = targetDepot,
                AttendantName = "Washbay",
                Status = "CLOSED",
                OpeningCashFloat = 0.00m
            };
        }
    }
}
