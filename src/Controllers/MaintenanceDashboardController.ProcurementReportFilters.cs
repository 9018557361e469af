/*
 * Builds the option lists for a procurement report's filter controls from one database connection:
 * active trucks and trailers, the distinct vehicle makes among them, and service types. Truck and
 * trailer rows are merged into a single vehicle list, and makes are taken from that merged list,
 * so a make appears only if some listed vehicle has it. Service types come from a servicetype
 * table whose id and name columns are chosen at run time, or else from a maintenance_service_types
 * table. If neither table exists, the service-type list is empty. Any exception becomes a 500
 * response carrying the exception message.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using System.Data;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class MaintenanceDashboardController : ControllerBase
    {
        [HttpGet("procurement-report-filters")]
        public async Task<IActionResult> GetProcurementReportFilters()
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();

                // A row is kept if SUSPENDED is not 'Y' (null counts as 'N') and at least one of
                // the trimmed registration or fleet number is non-blank. Missing text comes back
                // as an empty string, not null.
                var trucks = (await connection.QueryAsync<dynamic>(@"
                    SELECT
                        COALESCE(TRIM(FLEETNO), '') AS FleetNo,
                        COALESCE(TRIM(REGISTRATIONO), '') AS RegNo,
                        COALESCE(TRIM(MAKE), '') AS Make,
                        COALESCE(TRIM(MODEL), '') AS Model,
                        'TRUCK' AS VehicleType
                    FROM truckinfo
                    WHERE COALESCE(SUSPENDED, 'N') != 'Y'
                      AND (COALESCE(TRIM(REGISTRATIONO), '') != '' OR COALESCE(TRIM(FLEETNO), '') != '')
                    ORDER BY FLEETNO ASC, REGISTRATIONO ASC;")).ToList();

                // Uses the same filter as the truck query, but this table's registration column is
                // REGISTRATIONNO rather than REGISTRATIONO.
                var trailers = (await connection.QueryAsync<dynamic>(@"
                    SELECT
                        COALESCE(TRIM(FLEETNO), '') AS FleetNo,
                        COALESCE(TRIM(REGISTRATIONNO), '') AS RegNo,
                        COALESCE(TRIM(MAKE), '') AS Make,
                        COALESCE(TRIM(MODEL), '') AS Model,
                        'TRAILER' AS VehicleType
                    FROM trailerainfo
                    WHERE COALESCE(SUSPENDED, 'N') != 'Y'
                      AND (COALESCE(TRIM(REGISTRATIONNO), '') != '' OR COALESCE(TRIM(FLEETNO), '') != '')
                    ORDER BY FLEETNO ASC, REGISTRATIONNO ASC;")).ToList();

                // Trucks come first, then trailers, each in its own SQL order. The combined list
                // is not sorted again. The lowercase property names set the JSON field names.
                var vehicles = trucks
                    .Concat(trailers)
                    .Select(v => new
                    {
                        fleetNo = SafeStr(v.FleetNo),
                        regNo = SafeStr(v.RegNo),
                        make = SafeStr(v.Make),
                        model = SafeStr(v.Model),
                        vehicleType = SafeStr(v.VehicleType)
                    })
                    .ToList();

                // Duplicates are removed ignoring case, so "Volvo" and "VOLVO" yield a single
                // entry. Blank makes are dropped.
                var makes = vehicles
                    .Select(v => (string)v.make)
                    .Where(m => !string.IsNullOrWhiteSpace(m))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(m => m, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // Service types: query actual columns dynamically
                var serviceTypesTableCount = await connection.ExecuteScalarAsync<int>(@"SELECT COUNT(*) FROM information_schema.TABLES WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'servicetype'");
                // This result decides which of the two service-type sources is read. The fallback
                // table is checked only when servicetype is absent.
                var serviceTypesTable = serviceTypesTableCount > 0;

                var serviceTypes = new List<object>();
                if (serviceTypesTable)
                {
                    var serviceCols = (await connection.QueryAsync<string>(@"SELECT COLUMN_NAME FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'servicetype'")).ToList();
                    if (serviceCols.Count > 0)
                    {
                        // Takes the first column, in the order information_schema lists them,
                        // named autono, code or id, ignoring case. If none matches, the first
                        // column is used.
                        var idCol = serviceCols.FirstOrDefault(c => c.Equals("autono", StringComparison.OrdinalIgnoreCase) || c.Equals("code", StringComparison.OrdinalIgnoreCase) || c.Equals("id", StringComparison.OrdinalIgnoreCase))
                                    ?? serviceCols.First();
                        // If no column is named description, name or servicetype, the last column
                        // is used. With a one-column table, id and name read the same column.
                        var nameCol = serviceCols.FirstOrDefault(c => c.Equals("description", StringComparison.OrdinalIgnoreCase) || c.Equals("name", StringComparison.OrdinalIgnoreCase) || c.Equals("servicetype", StringComparison.OrdinalIgnoreCase))
                                      ?? serviceCols.Last();
                        // The column names come from schema metadata rather than being fixed in
                        // the query, so they are back-quoted. Rows are sorted by the chosen name
                        // column.
                        var rows = await connection.QueryAsync<dynamic>($"SELECT `{idCol}` AS Id, `{nameCol}` AS Name FROM servicetype ORDER BY `{nameCol}` ASC");
                        foreach (var r in rows)
                        {
                            // A textual code that is not a number (e.g. "OIL") is returned as it is,
                            // since it cannot be read as an integer id.
                            serviceTypes.Add(new { id = r.Id is string code && !int.TryParse(code, out _) ? (object)code : SafeInt(r.Id), name = SafeStr(r.Name) });
                        }
                    }
                }
                else
                {
                    var fallbackCount = await connection.ExecuteScalarAsync<int>(@"SELECT COUNT(*) FROM information_schema.TABLES WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'maintenance_service_types'");
                    if (fallbackCount > 0)
                    {
                        // This table is read with fixed autono and name columns, and every id goes
                        // through SafeInt.
                        var rows = await connection.QueryAsync<dynamic>("SELECT autono AS Id, name AS Name FROM maintenance_service_types ORDER BY name ASC");
                        foreach (var r in rows)
                        {
                            serviceTypes.Add(new { id = SafeInt(r.Id), name = SafeStr(r.Name) });
                        }
                    }
                }

                return Ok(new
                {
                    vehicles,
                    makes,
                    serviceTypes
                });
            }
            catch (Exception ex)
            {
                // The response body puts a fixed prefix before the exception text, for example
                // "Failed to load procurement report filters: " followed by a connection error
                // message.
                return StatusCode(500, new { error = "Failed to load procurement report filters: " + ex.Message });
            }
        }
    }
}
