/*
 * Serves one GET endpoint that gathers three lookup lists for diesel onboarding over a single
 * database connection: active intercompany partners with a supplier code, non-suspended fleet
 * vehicles with their subcontractor pricing defaults, and per-depot price overrides for
 * subcontractors. The three queries run one after another, each shaped into anonymous objects and
 * returned together as one JSON payload. Failures in the partner and override sections are
 * swallowed, so those lists can come back empty, and partners can come back partly filled. A
 * failure in the vehicle query reaches the outer handler instead and produces a 500 response.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Dapper;
using MySqlConnector;
using System.Text.Json;
using System.Data;
using System.Net.Http;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Caching.Memory;
using System.Security.Claims;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class IntercompanyOrderIntakeController : ControllerBase
    {
        [HttpGet("diesel-onboarding/lookups")]
        public async Task<IActionResult> GetDieselOnboardingLookups()
        {
            // The using declaration keeps the connection open for all three queries and disposes
            // it when the method returns, on both the success path and the error path.
            using var conn = _dbConnectionFactory.CreateConnection();
            try
            {
                // 1. Fetch Partners with Supplier Mapping
                var partners = new List<object>();
                // Any error in this section, from the query or from name resolution, is discarded.
                // The partners list keeps whatever rows were already added, and the response still
                // reports success.
                try
                {
                    // The LEFT JOIN keeps partners that have no matching supplier row, and
                    // COALESCE gives them a blank supplier_name. Both sides of the join are
                    // trimmed, so codes that differ only by padding still match.
                    var pRes = await conn.QueryAsync(@"
                        SELECT 
                            p.id, p.partner_name, p.supplier_code, p.connection_mode, p.target_database, p.api_url,
                            COALESCE(s.CRNAME, '') AS supplier_name
                        FROM intercompany_partners p
                        LEFT JOIN subgeneralinfo s ON TRIM(s.CRNUMBER) = TRIM(p.supplier_code)
                        WHERE p.is_active = 'Y'
                          AND p.supplier_code IS NOT NULL
                          AND TRIM(p.supplier_code) != ''
                        ORDER BY p.partner_name ASC;");
                    // The dictionary is created once per request and passed to every
                    // ResolvePartnerDisplayNameAsync call in the loop. Anything that method stores
                    // in it is reused for later partners, and its keys compare case-insensitively.
                    var remoteCompanyCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var row in pRes)
                    {
                        string sCode = row.supplier_code?.ToString()?.Trim() ?? "";
                        string dbName = "";
                        string localName = row.partner_name?.ToString()?.Trim() ?? "";
                        string sName = row.supplier_name?.ToString()?.Trim() ?? "";
                        // Each name is resolved with an await inside the loop, so partners are
                        // resolved one at a time in partner_name order.
                        string resolvedName = await ResolvePartnerDisplayNameAsync(localName, dbName, sName, remoteCompanyCache);
                        string partnerName = resolvedName;
                        // For example, partner "Alpha", code "S01" and supplier "Alpha Fuels" give
                        // "Alpha (Supplier: S01 - Alpha Fuels)". If the supplier name is blank or
                        // equals the partner name ignoring case, the label is just "Alpha
                        // (Supplier: S01)".
                        var supplierLabel = !string.IsNullOrWhiteSpace(sName) && !string.Equals(partnerName, sName, StringComparison.OrdinalIgnoreCase)
                            ? $"{partnerName} (Supplier: {sCode} - {sName})"
                            : $"{partnerName} (Supplier: {sCode})";
                        // Only a connection_mode of REST_API, in any letter case, maps to
                        // "REST_API". Every other value, including null, becomes "TOKEN_API".
                        partners.Add(new
                        {
                            id = Convert.ToInt32(row.id),
                            code = sCode,
                            partnerName = partnerName,
                            supplierCode = sCode,
                            supplierName = sName,
                            displayName = supplierLabel,
                            connectionMode = (row.connection_mode?.ToString()?.Equals("REST_API", StringComparison.OrdinalIgnoreCase) ?? false) ? "REST_API" : "TOKEN_API"
                        });
                    }
                }
                catch { }

                // 2. Fetch Fleet Vehicles
                var vRes = await conn.QueryAsync(@"
                    SELECT 
                        TRIM(t.REGISTRATIONO) AS RegNo,
                        TRIM(COALESCE(t.FLEETNO, '')) AS FleetNo,
                        CASE 
                            WHEN t.CRNUMBER IS NULL OR TRIM(t.CRNUMBER) = '' OR TRIM(t.CRNUMBER) = '0' THEN '999999' 
                            ELSE TRIM(t.CRNUMBER) 
                        END AS SubCode,
                        COALESCE(NULLIF(TRIM(sg.CRNAME), ''), 'OWN FLEET') AS SubName,
                        COALESCE(sg.DIESELPRICETYPE, CASE WHEN t.CRNUMBER IS NULL OR TRIM(t.CRNUMBER) = '' OR TRIM(t.CRNUMBER) = '0' OR TRIM(t.CRNUMBER) = '999999' THEN 0 ELSE 1 END) AS DieselPriceType,
                        COALESCE(sg.dieselcustomprice, 0) AS DieselCustomPrice,
                        COALESCE(t.COSTGROUP, 0) AS CostGroup,
                        COALESCE(t.VEHGROUP, 0) AS VehGroup
                    FROM truckinfo t
                    LEFT JOIN subgeneralinfo sg ON TRIM(sg.CRNUMBER) = (
                        CASE 
                            WHEN t.CRNUMBER IS NULL OR TRIM(t.CRNUMBER) = '' OR TRIM(t.CRNUMBER) = '0' THEN '999999' 
                            ELSE TRIM(t.CRNUMBER) 
                        END
                    )
                    WHERE t.REGISTRATIONO IS NOT NULL 
                      AND TRIM(t.REGISTRATIONO) != ''
                      AND COALESCE(t.SUSPENDED, 'N') != 'Y'
                    ORDER BY TRIM(t.REGISTRATIONO) ASC;");
                // In the SQL above, a null, blank or "0" CRNUMBER is treated as "999999" both in
                // the output and in the join. Those vehicles get SubName "OWN FLEET" and, with no
                // subgeneralinfo price type, DieselPriceType 0; other unmatched vehicles get 1.
                // This section has no inner try, so a failure here returns a 500.
                var vehicles = vRes.Select(v =>
                {
                    // A null price type falls back to 1 here, although the SQL COALESCE normally
                    // supplies a value.
                    int autoPrice = (v.DieselPriceType == null) ? 1 : Convert.ToInt32(v.DieselPriceType);
                    string regNo = v.RegNo?.ToString()?.Trim() ?? "";
                    // Only spaces are removed before upper-casing, so "ab 12 cd" becomes "AB12CD".
                    string regNoClean = regNo.Replace(" ", "").ToUpperInvariant();
                    string fleetNo = v.FleetNo?.ToString()?.Trim() ?? "";
                    // These fallbacks repeat the SQL defaults in case a column comes back null.
                    string subCode = v.SubCode?.ToString()?.Trim() ?? "999999";
                    string subName = v.SubName?.ToString()?.Trim() ?? "OWN FLEET";
                    
                    decimal customPrice = (v.DieselCustomPrice == null) ? 0 : Convert.ToDecimal(v.DieselCustomPrice);
                    int costGroup = (v.CostGroup == null) ? 0 : Convert.ToInt32(v.CostGroup);
                    int vehGroup = (v.VehGroup == null) ? 0 : Convert.ToInt32(v.VehGroup);

                    // AutoPriceTypeLabel is the text GetPriceTypeLabel returns for the same number
                    // held in AutoPriceType.
                    return new
                    {
                        RegNo = regNo,
                        RegNoClean = regNoClean,
                        FleetNo = fleetNo,
                        SubCode = subCode,
                        SubName = subName,
                        AutoPriceType = autoPrice,
                        AutoPriceTypeLabel = GetPriceTypeLabel(autoPrice),
                        DieselCustomPrice = customPrice,
                        CostGroup = costGroup,
                        VehGroup = vehGroup
                    };
                }).ToList();

                // 3. Fetch Sub-Depot Price Overrides
                var subDepotOverrides = new List<object>();
                try
                {
                    // Rows with a null or blank crnumber are excluded. A null pricetype defaults
                    // to 1 and a null customprice defaults to 0.
                    var sRes = await conn.QueryAsync(@"
                        SELECT 
                            TRIM(crnumber) AS SubCode,
                            depotcode AS DepotCode,
                            COALESCE(pricetype, 1) AS PriceType,
                            COALESCE(customprice, 0) AS CustomPrice
                        FROM subsdepotprice
                        WHERE crnumber IS NOT NULL AND TRIM(crnumber) != '';");
                    // The list is assigned only after ToList finishes. If any row fails
                    // conversion, such as a depotcode that Convert.ToInt32 cannot parse, the
                    // exception is swallowed and the list stays empty.
                    subDepotOverrides = sRes.Select(r =>
                    {
                        string code = r.SubCode?.ToString()?.Trim() ?? "";
                        int depotId = (r.DepotCode == null) ? 0 : Convert.ToInt32(r.DepotCode);
                        int priceType = (r.PriceType == null) ? 1 : Convert.ToInt32(r.PriceType);
                        decimal price = (r.CustomPrice == null) ? 0 : Convert.ToDecimal(r.CustomPrice);
                        return new
                        {
                            SubCode = code,
                            DepotCode = depotId,
                            PriceType = priceType,
                            CustomPrice = price
                        };
                    }).ToList<object>();
                }
                catch { }
                // success is always true on this path, even when the partner or override sections
                // failed silently.
                return Ok(new { 
                    success = true, 
                    partners = partners, 
                    vehicles = vehicles,
                    subDepotOverrides = subDepotOverrides
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading diesel onboarding lookups");
                // The 500 response body includes the exception message after the fixed prefix.
                return StatusCode(500, new { error = "Failed to load diesel onboarding lookups: " + ex.Message });
            }
        }
    }
}
