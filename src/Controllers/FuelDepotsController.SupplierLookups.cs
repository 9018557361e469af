/*
 * Serves the lookup lists behind the depot screens: fuel types, the company name, and suppliers
 * filtered by an API type, each shaped as value/label pairs or a single value. Every action opens
 * its own connection from the factory and disposes it when the action returns. Both supplier
 * endpoints share QuerySuppliersByApiTypeAsync and return the same shape. They differ only on
 * failure: one returns a 500 with the error text, the other an empty list with status 200.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using System.Text.Json;
using System.Net.Http.Headers;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class FuelDepotsController : ControllerBase
    {
        [HttpGet("lookups/fuel-types")]
        public async Task<IActionResult> GetFuelTypes()
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            
            var sql = "SELECT fueltype AS Id, fueltypename AS Name FROM fueltypes ORDER BY fueltype ASC";
            
            var result = await connection.QueryAsync<dynamic>(sql);
            // A missing fuel type name becomes an empty label rather than null.
            return Ok(result.Select(i => new { value = Convert.ToInt32(i.Id), label = i.Name?.ToString() ?? "" }));
        }

        [HttpGet("lookups/company-info")]
        public async Task<IActionResult> GetCompanyInfo()
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            
            var sql = "SELECT COALESCE(COMPANYNAME, '') AS CompanyName FROM companyinfo LIMIT 1";
            
            // Gives null when companyinfo has no rows; COALESCE turns a null column into an empty
            // string, so both cases reach the fallback below.
            var companyName = await connection.QueryFirstOrDefaultAsync<string>(sql);
            
            // Fallback if empty
            if (string.IsNullOrWhiteSpace(companyName))
            {
                companyName = "TalnoMex Fleet Management System";
            }

            return Ok(new
            {
                value = companyName
            });
        }

        /// <summary>
        /// Chooses a supplier query by apiType. An apitypes row whose display reads as off yields
        /// an empty list. Type 0 lists every active vendor, with API-linked vendors first. Type 1
        /// lists only vendors registered with type 1. Types above 1 list vendors registered with
        /// that type, or all active vendors if none match. Negative types go straight to the
        /// all-vendors query. "Active" means subtypes 1 and not suspended.
        /// </summary>
        private async Task<IEnumerable<object>> QuerySuppliersByApiTypeAsync(System.Data.IDbConnection connection, int apiType)
        {
            // Check apitypes table to see if this API type has status NO/0
            try
            {
                var typeSql = @"
                    SELECT display 
                    FROM apitypes 
                    WHERE apino = @ApiType
                    LIMIT 1";
                var typeDisplay = await connection.QueryFirstOrDefaultAsync<string>(typeSql, new { ApiType = apiType });
                if (typeDisplay != null)
                {
                    var val = typeDisplay.Trim().ToUpper();
                    // Example: a display of " no " trims and uppercases to "NO", so an empty list
                    // is returned. Any other text, a null display or no row at all lets the lookup
                    // continue.
                    if (val == "NO" || val == "0" || val == "FALSE" || val == "N")
                    {
                        return new List<object>();
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed apitypes check is only logged, and the lookup continues as if the type
                // were enabled.
                Console.WriteLine("Notice checking apitypes display: " + ex.Message);
            }

            if (apiType == 0)
            {
                // Active vendors, with those that have external API access configured in the database first
                var sql = @"
                    SELECT DISTINCT s.CRNUMBER AS SupplierCode, s.CRNAME AS SupplierName,
                           (CASE 
                               WHEN ip.id IS NOT NULL THEN 1 
                               WHEN eac.id IS NOT NULL THEN 1 
                               ELSE 0 
                            END) AS HasApi
                    FROM subgeneralinfo s
                    LEFT JOIN intercompany_partners ip 
                        ON (TRIM(ip.supplier_code) = TRIM(s.CRNUMBER) OR TRIM(ip.client_code) = TRIM(s.CRNUMBER) OR TRIM(ip.partner_name) = TRIM(s.CRNAME)) AND ip.is_active = 'Y'
                    LEFT JOIN external_api_credentials eac 
                        ON (TRIM(eac.sub_code) = TRIM(s.CRNUMBER) OR TRIM(eac.client_name) = TRIM(s.CRNAME)) AND eac.is_active = 'Y'
                    WHERE (s.subtypes = 1 OR s.subtypes = '1')
                      AND COALESCE(s.suspended, 'N') != 'Y'
                    ORDER BY HasApi DESC, s.CRNAME ASC";
                // HasApi is 1 when either an active intercompany partner or active external
                // credentials match on trimmed code or name. DISTINCT collapses the extra rows
                // that several matches would produce. Unlike the other branches, an empty result
                // here is returned as is.
                return await connection.QueryAsync<dynamic>(sql);
            }
            else if (apiType == 1)
            {
                // Vendors registered with apitype = 1 in supplierapiaccessinfo
                var sql = @"
                    SELECT DISTINCT s.CRNUMBER AS SupplierCode, s.CRNAME AS SupplierName
                    FROM subgeneralinfo s
                    INNER JOIN supplierapiaccessinfo sa 
                        ON TRIM(sa.crnumber) = TRIM(s.CRNUMBER)
                    WHERE sa.apitype = 1
                      AND (s.subtypes = 1 OR s.subtypes = '1')
                      AND COALESCE(s.suspended, 'N') != 'Y'
                    ORDER BY s.CRNAME ASC";
                // The SQL filters on a literal apitype of 1. An empty result is returned as is and
                // does not reach the all-vendors fallback.
                return await connection.QueryAsync<dynamic>(sql, new { ApiType = apiType });
            }
            else if (apiType > 1)
            {
                // Other API types - Check if specific API vendors exist
                try
                {
                    var countSql = "SELECT COUNT(*) FROM supplierapiaccessinfo WHERE apitype = @ApiType";
                    var count = await connection.ExecuteScalarAsync<int>(countSql, new { ApiType = apiType });
                    // A count of zero skips the join and drops to the all-vendors fallback.
                    if (count > 0)
                    {
                        var sql = @"
                            SELECT DISTINCT s.CRNUMBER AS SupplierCode, s.CRNAME AS SupplierName
                            FROM subgeneralinfo s
                            INNER JOIN supplierapiaccessinfo sa 
                                ON TRIM(sa.crnumber) = TRIM(s.CRNUMBER)
                            WHERE sa.apitype = @ApiType
                              AND (s.subtypes = 1 OR s.subtypes = '1')
                              AND COALESCE(s.suspended, 'N') != 'Y'
                            ORDER BY s.CRNAME ASC";
                        var result = await connection.QueryAsync<dynamic>(sql, new { ApiType = apiType });
                        var list = result.ToList();
                        // Registrations can exist whose crnumber matches no active vendor. The
                        // join then returns nothing, and this also falls through to the fallback.
                        if (list.Count > 0)
                        {
                            return list;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors in this branch are logged, and the all-vendors fallback answers
                    // instead.
                    Console.WriteLine($"Notice checking supplierapiaccessinfo for apiType {apiType}: {ex.Message}");
                }
            }

            // Fallback: List all active vendors in subgeneralinfo if specific registrations are empty or error
            var fallbackSql = @"
                SELECT DISTINCT s.CRNUMBER AS SupplierCode, s.CRNAME AS SupplierName
                FROM subgeneralinfo s
                WHERE (s.subtypes = 1 OR s.subtypes = '1')
                  AND COALESCE(s.suspended, 'N') != 'Y'
                ORDER BY s.CRNAME ASC";
            // Reached for negative types, and for types above 1 with no usable registrations or
            // after an error in that branch.
            return await connection.QueryAsync<dynamic>(fallbackSql, new { ApiType = apiType });
        }

        [HttpGet("lookups/suppliers")]
        public async Task<IActionResult> GetSuppliersByApiType([FromQuery] int apiType = 0)
        {
            using var connection = _dbConnectionFactory.CreateConnection();

            try
            {
                // Exceptions escaping the helper, such as a failing type 0, type 1 or fallback
                // query, land in the catch below.
                var suppliers = await QuerySuppliersByApiTypeAsync(connection, apiType);

                // The lambda parameter is typed dynamic so that the row's SupplierCode and
                // SupplierName resolve at run time. Nulls become empty strings.
                return Ok(suppliers.Select((dynamic i) => new
                {
                    value = i.SupplierCode?.ToString() ?? "",
                    label = i.SupplierName?.ToString() ?? ""
                }));
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error retrieving suppliers for apiType {apiType}: {ex.Message}");
                // The exception message is passed through to the client in the response body.
                return StatusCode(500, new { message = "Error retrieving suppliers: " + ex.Message });
            }
        }

        [HttpGet("lookups/st-suppliers")]
        public async Task<IActionResult> GetStSuppliers([FromQuery] int apiType = 0)
        {
            using var connection = _dbConnectionFactory.CreateConnection();

            try
            {
                var suppliers = await QuerySuppliersByApiTypeAsync(connection, apiType);

                return Ok(suppliers.Select((dynamic i) => new
                {
                    value = i.SupplierCode?.ToString() ?? "",
                    label = i.SupplierName?.ToString() ?? ""
                }));
            }
            catch
            {
                // Any failure yields an empty array with status 200, so the caller cannot tell an
                // error from an empty list.
                return Ok(new List<object>());
            }
        }
    }
}
