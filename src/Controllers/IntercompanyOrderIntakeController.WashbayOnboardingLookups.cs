/*
 * Serves a GET endpoint that returns three washbay onboarding lookup lists in one JSON body:
 * active intercompany partners with a resolved display label, non-suspended vehicles with their
 * subcontractor and price type, and sub-price overrides with a positive price. All three queries
 * run on one connection from the factory. Partner and override loading each catch their own
 * errors, so a failure there still yields a 200 response. An exception from the vehicle query
 * reaches the outer handler, which logs it and returns 500.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class IntercompanyOrderIntakeController : ControllerBase
    {
        [HttpGet("washbay-onboarding/lookups")]
        public async Task<IActionResult> GetWashbayOnboardingLookups()
        {
            // The connection stays open across all three queries and is disposed when the method
            // returns, including after an error.
            using var conn = _dbConnectionFactory.CreateConnection();
            try
            {
                // The list is filled row by row. If a later partner throws, the rows already added
                // are still returned.
                List<object> partners = new List<object>();
                // The join looks up the supplier name by the washbay supplier code when that code
                // is non-blank, and otherwise by the plain supplier code. Partners with neither
                // code set are left out.
                try
                {
                    // 1. Partners
                    var partnersDb = await conn.QueryAsync(@"
                        SELECT
                            p.id,
                            p.partner_name,
                            p.supplier_code,
                            p.washbay_supplier_code,
                            p.connection_mode,
                            p.target_database,
                            p.api_url,
                            COALESCE(s.CRNAME, '') AS supplier_name
                        FROM intercompany_partners p
                        LEFT JOIN subgeneralinfo s
                            ON TRIM(s.CRNUMBER) = TRIM(COALESCE(NULLIF(TRIM(p.washbay_supplier_code), ''), p.supplier_code))
                        WHERE p.is_active = 'Y'
                          AND (
                              (p.washbay_supplier_code IS NOT NULL AND TRIM(p.washbay_supplier_code) != '')
                              OR (p.supplier_code IS NOT NULL AND TRIM(p.supplier_code) != '')
                          )
                        ORDER BY p.partner_name ASC;");
                    // The cache is shared by every call to ResolvePartnerDisplayNameAsync in this
                    // request, and its keys ignore case.
                    var remoteCompanyCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var p in partnersDb)
                    {
                        string pCode = Convert.ToString(p.washbay_supplier_code ?? "")?.Trim() ?? "";
                        // This repeats the SQL fallback. For example, a washbay code of " WB12 "
                        // gives "WB12", while a blank washbay code falls back to the trimmed
                        // supplier_code.
                        string effectiveCode = pCode == "" ? Convert.ToString(p.supplier_code ?? "")?.Trim() ?? "" : pCode;
                        string pName = Convert.ToString(p.partner_name ?? "")?.Trim() ?? "";
                        string sName = Convert.ToString(p.supplier_name ?? "")?.Trim() ?? "";
                        string displayName = await ResolvePartnerDisplayNameAsync(pName, "", sName, remoteCompanyCache);
                        string sCode = effectiveCode;
                        string sNameLocal = sName;
                        // For example, displayName "North Depot" with sName "NORTH DEPOT LTD" and
                        // code "S01" gives "North Depot (Supplier: S01 - NORTH DEPOT LTD)". If
                        // sName is blank or equals displayName ignoring case, the label is "North
                        // Depot (Supplier: S01)".
                        string displayLabel = !string.IsNullOrWhiteSpace(sName) && !string.Equals(displayName, sName, StringComparison.OrdinalIgnoreCase)
                            ? $"{displayName} (Supplier: {sCode} - {sName})"
                            : displayName + " (Supplier: " + sCode + ")";

                        // Both supplierCode and washbaySupplierCode carry the effective code.
                        // connectionMode is "REST_API" only when the stored value matches it
                        // ignoring case. Any other value, including null, becomes "TOKEN_API".
                        partners.Add(new
                        {
                            id = Convert.ToInt32(p.id),
                            supplierCode = sCode,
                            partnerName = displayName,
                            washbaySupplierCode = sCode,
                            supplierName = sNameLocal,
                            displayName = displayLabel,
                            connectionMode = string.Equals(Convert.ToString(p.connection_mode ?? "TOKEN_API"), "REST_API", StringComparison.OrdinalIgnoreCase) ? "REST_API" : "TOKEN_API"
                        });
                    }
                }
                catch {}

                // 2. Vehicles
                var vehiclesDb = await conn.QueryAsync(@"
                    SELECT
                        TRIM(t.REGISTRATIONO) AS RegNo,
                        TRIM(COALESCE(t.FLEETNO, '')) AS FleetNo,
                        CASE
                            WHEN t.CRNUMBER IS NULL OR TRIM(t.CRNUMBER) = '' OR TRIM(t.CRNUMBER) = '0' THEN '999999'
                            ELSE TRIM(t.CRNUMBER)
                        END AS SubCode,
                        COALESCE(NULLIF(TRIM(sg.CRNAME), ''), 'OWN FLEET') AS SubName,
                        CASE
                            WHEN t.CRNUMBER IS NULL OR TRIM(t.CRNUMBER) = '' OR TRIM(t.CRNUMBER) = '0' OR TRIM(t.CRNUMBER) = '999999' THEN 0
                            ELSE COALESCE(sg.MAINPRICETYPE, 1)
                        END AS WashbayPriceType,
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
                // In the query above, a null, blank or "0" CRNUMBER maps to sub code "999999".
                // SubName falls back to "OWN FLEET" when no name is found. Those rows, and an
                // explicit "999999", get price type 0, while other rows use MAINPRICETYPE or 1
                // when it is null. Suspended vehicles and blank registrations are excluded.
                var vehicles = vehiclesDb.Select(v => 
                {
                    string r = v.RegNo?.ToString()?.Trim() ?? "";
                    // Removing spaces and upper-casing lets callers match registrations however
                    // they were typed. For example, "ab 12 cde" becomes "AB12CDE".
                    string NormReg = r.Replace(" ", "").ToUpperInvariant();

                    return new
                    {
                        regNo = r,
                        normalizedRegNo = NormReg,
                        fleetNo = v.FleetNo?.ToString()?.Trim() ?? "",
                        subCode = v.SubCode?.ToString()?.Trim() ?? "999999",
                        subName = v.SubName?.ToString()?.Trim() ?? "OWN FLEET",
                        washbayPriceType = Convert.ToInt32(v.WashbayPriceType ?? 1),
                        priceTypeLabel = GetPriceTypeLabel(Convert.ToInt32(v.WashbayPriceType ?? 1)),
                        costGroup = v.CostGroup != null ? Convert.ToInt32(v.CostGroup) : 0,
                        vehGroup = v.VehGroup != null ? Convert.ToInt32(v.VehGroup) : 0
                    };
                }).ToList();

                // 3. Sub Price Overrides
                var subPriceOverrides = new List<object>();
                // The query keeps only rows with a non-blank sub code and a price above zero, and
                // a null depot or wash type becomes 0. The list is assigned only after ToList
                // completes, so a failure leaves it empty rather than partly filled.
                try
                {
                    var overridesDb = await conn.QueryAsync(@"
                        SELECT
                            TRIM(SUBCODE) AS SubCode,
                            COALESCE(DEPOTCODE, 0) AS DepotCode,
                            COALESCE(WASHTYPE, 0) AS WashType,
                            FROMDATE AS FromDate,
                            TODATE AS ToDate,
                            COALESCE(SUBPRICE, 0) AS SubPrice
                        FROM washbay_subpricelist
                        WHERE SUBCODE IS NOT NULL AND TRIM(SUBCODE) != '' AND COALESCE(SUBPRICE, 0) > 0;");
                    subPriceOverrides = overridesDb.Select(r => (object)new
                    {
                        SubCode = r.SubCode?.ToString()?.Trim() ?? "",
                        DepotCode = Convert.ToInt32(r.DepotCode ?? 0),
                        WashType = Convert.ToInt32(r.WashType ?? 0),
                        FromDate = r.FromDate != null ? Convert.ToDateTime(r.FromDate).ToString("yyyy-MM-dd") : null,
                        ToDate = r.ToDate != null ? Convert.ToDateTime(r.ToDate).ToString("yyyy-MM-dd") : null,
                        SubPrice = Convert.ToDecimal(r.SubPrice ?? 0)
                    }).ToList();
                }
                catch {}

                return Ok(new
                {
                    partners = partners,
                    vehicles = vehicles,
                    subPriceOverrides = subPriceOverrides
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading washbay onboarding lookups");
                // The exception message is passed to the caller in the error body, as well as
                // being logged with the full exception.
                return StatusCode(500, new { error = "Failed to load washbay onboarding lookups: " + ex.Message });
            }
        }
    }
}
