/*
 * Builds the lookup data for the TFN onboarding screen in one GET response: fuel-card customer
 * accounts, active vehicles and per-depot price overrides for subcontractors. Accounts are
 * gathered from three tables in a fixed order. A shared case-insensitive key set drops repeats, so
 * the first source to list a subcontractor/customer pair supplies its name and pricing. Every
 * account, vehicle and override carries a numeric price type, a label from GetPriceTypeLabel and a
 * custom price. The subcontractor code "999999" stands for the own fleet throughout, and blank,
 * null or "0" codes are folded into it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Dapper;
using System.Collections.Concurrent;
using System.Data;
using Talnomex.Dashboard.Backend.Services;
using System.Linq.Expressions;
using FluentFTP;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Microsoft.Extensions.Configuration;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class TfnController : ControllerBase
    {
        /// <summary>
        /// Every query uses the one connection opened below. The account and override queries each
        /// sit in their own try block, so if one of them fails its rows are just left out and the
        /// rest still return with 200. The vehicle query has no inner catch, so its failure turns
        /// the whole call into a 500.
        /// </summary>
        [HttpGet("onboarding/lookups")]
        public async Task<IActionResult> GetOnboardingLookups()
        {
            // This line is outside the try, so an exception while creating the connection is not
            // turned into the 500 response below. The connection is disposed when the method
            // returns.
            using var connection = _dbConnectionFactory.CreateConnection();

            try
            {
                var accounts = new List<object>();
                // Keys look like "SubCode|CustomerNumber". Because the comparison is
                // OrdinalIgnoreCase, "123|ab1" and "123|AB1" count as the same account.
                var seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // 1. Read from apiserverschild (apiserverno = 1)
                try
                {
                    // Own-fleet rows come first, then rows sorted by name. A missing subcontractor
                    // name falls back to the raw code, or to "OWN FLEET" for 999999. A missing
                    // price type defaults to 1.
                    var childAccounts = await connection.QueryAsync(@"
                        SELECT 
                            TRIM(COALESCE(c.subcontractorno, '999999')) AS SubCode,
                            TRIM(COALESCE(c.apiaccountno, '')) AS CustomerNumber,
                            COALESCE(sg.CRNAME, CASE WHEN TRIM(COALESCE(c.subcontractorno, '999999')) = '999999' THEN 'OWN FLEET' ELSE c.subcontractorno END) AS SubName,
                            COALESCE(sg.DIESELPRICETYPE, 1) AS DieselPriceType,
                            COALESCE(sg.dieselcustomprice, 0) AS DieselCustomPrice
                        FROM apiserverschild c
                        LEFT JOIN subgeneralinfo sg ON TRIM(sg.CRNUMBER) = TRIM(c.subcontractorno)
                        WHERE c.apiserverno = 1
                          AND c.apiaccountno IS NOT NULL
                          AND TRIM(c.apiaccountno) != ''
                        ORDER BY (TRIM(COALESCE(c.subcontractorno, '')) = '999999') DESC, SubName ASC");

                    foreach (var row in childAccounts)
                    {
                        string subCode = row.SubCode?.ToString()?.Trim() ?? "999999";
                        // The SQL already maps a null code to 999999. This line also maps "0" and
                        // blanks, so every own-fleet row lands on the same key.
                        if (string.IsNullOrWhiteSpace(subCode) || subCode == "0") subCode = "999999";
                        string custNo = row.CustomerNumber?.ToString()?.Trim() ?? "";
                        if (!string.IsNullOrWhiteSpace(custNo))
                        {
                            string comboKey = $"{subCode}|{custNo}";
                            // Add returns false for a key already seen, so a duplicate row from
                            // the same query is skipped too.
                            if (seenKeys.Add(comboKey))
                            {
                                int priceType = (row.DieselPriceType == null ? 1 : Convert.ToInt32(row.DieselPriceType));
                                accounts.Add(new { Key = comboKey, SubCode = subCode, SubName = row.SubName?.ToString()?.Trim() ?? subCode, CustomerNumber = custNo, PriceType = priceType, PriceTypeLabel = GetPriceTypeLabel(priceType), CustomPrice = row.DieselCustomPrice == null ? 0m : Convert.ToDecimal(row.DieselCustomPrice), Source = "apiserverschild" });
                            }
                        }
                    }
                }
                catch { /* Ignore if query fails */ }

                // 2. Read from apiservers robust source (apino = 1 or TFN)
                try
                {
                    // Picks at most one row: apino 1 if it exists, otherwise the lowest apino
                    // whose description contains TFN in any case.
                    var srvCust = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT TRIM(COALESCE(apiaccount, '')) AS CustomerNumber
                        FROM apiservers
                        WHERE apino = 1 OR UPPER(TRIM(apidescription)) LIKE '%TFN%'
                        ORDER BY (apino = 1) DESC, apino ASC
                        LIMIT 1");

                    string robustCust = srvCust?.CustomerNumber?.ToString()?.Trim() ?? "";
                    if (!string.IsNullOrWhiteSpace(robustCust))
                    {
                        // The own-fleet pricing is read from the subgeneralinfo row with code
                        // 999999. Unlike the other account sources, a missing value here defaults
                        // the price type to 0, not 1.
                        var ownFleetInfo = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                            SELECT COALESCE(DIESELPRICETYPE, 0) AS DieselPriceType, COALESCE(dieselcustomprice, 0) AS DieselCustomPrice
                            FROM subgeneralinfo
                            WHERE TRIM(CRNUMBER) = '999999'
                            LIMIT 1");

                        int robustPriceType = (ownFleetInfo?.DieselPriceType == null ? 0 : Convert.ToInt32(ownFleetInfo.DieselPriceType));
                        decimal robustCustomPrice = (ownFleetInfo?.DieselCustomPrice == null ? 0m : Convert.ToDecimal(ownFleetInfo.DieselCustomPrice));

                        string robustKey = $"999999|{robustCust}";
                        // If step 1 already listed this customer number under 999999, the row is
                        // skipped, and the "Master TFN Account" name only shows up when the
                        // account is new.
                        if (seenKeys.Add(robustKey))
                        {
                            accounts.Add(new { Key = robustKey, SubCode = "999999", SubName = "OWN FLEET (Master TFN Account)", CustomerNumber = robustCust, PriceType = robustPriceType, PriceTypeLabel = GetPriceTypeLabel(robustPriceType), CustomPrice = robustCustomPrice, Source = "apiservers" });
                        }
                    }
                }
                catch { /* Ignore if apiservers query fails */ }

                // 3. Combine with existing accounts configured in supplierapiaccessinfo
                try
                {
                    // Only rows with apitype 1 and a non-blank account number are read. A missing
                    // subcontractor name becomes "TFN Account" rather than the code.
                    var existingAccounts = await connection.QueryAsync(@"
                        SELECT 
                            TRIM(COALESCE(sa.crnumber, '999999')) AS SubCode,
                            TRIM(COALESCE(sa.accountno, '')) AS CustomerNumber,
                            COALESCE(sg.CRNAME, 'TFN Account') AS SubName,
                            COALESCE(sg.DIESELPRICETYPE, 1) AS DieselPriceType,
                            COALESCE(sg.dieselcustomprice, 0) AS DieselCustomPrice
                        FROM supplierapiaccessinfo sa
                        LEFT JOIN subgeneralinfo sg ON TRIM(sg.CRNUMBER) = TRIM(sa.crnumber)
                        WHERE sa.apitype = 1 AND sa.accountno IS NOT NULL AND TRIM(sa.accountno) != ''");

                    foreach (var row in existingAccounts)
                    {
                        string subCode = row.SubCode?.ToString()?.Trim() ?? "999999";
                        // The same normalisation as in step 1, so a pair already listed from
                        // apiserverschild or apiservers is skipped here.
                        if (string.IsNullOrWhiteSpace(subCode) || subCode == "0") subCode = "999999";
                        string custNo = row.CustomerNumber?.ToString()?.Trim() ?? "";
                        if (!string.IsNullOrWhiteSpace(custNo))
                        {
                            string comboKey = $"{subCode}|{custNo}";
                            if (seenKeys.Add(comboKey))
                            {
                                int priceType = (row.DieselPriceType == null ? 1 : Convert.ToInt32(row.DieselPriceType));
                                accounts.Add(new { Key = comboKey, SubCode = subCode, SubName = row.SubName?.ToString()?.Trim() ?? subCode, CustomerNumber = custNo, PriceType = priceType, PriceTypeLabel = GetPriceTypeLabel(priceType), CustomPrice = row.DieselCustomPrice == null ? 0m : Convert.ToDecimal(row.DieselCustomPrice), Source = "supplierapiaccessinfo" });
                            }
                        }
                    }
                }
                catch { /* Ignore */ }

                // 4. Fetch vehicles / trucks
                var vehiclesDb = await connection.QueryAsync(@"
                    SELECT 
                        TRIM(t.REGISTRATIONO) AS RegNo,
                        TRIM(COALESCE(t.FLEETNO, '')) AS FleetNo,
                        CASE 
                            WHEN t.CRNUMBER IS NULL OR TRIM(t.CRNUMBER) = '' OR TRIM(t.CRNUMBER) = '0' THEN '999999' 
                            ELSE TRIM(t.CRNUMBER) 
                        END AS SubCode,
                        COALESCE(sg.CRNAME, 'OWN FLEET') AS SubName,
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
                    WHERE COALESCE(t.SUSPENDED, 'N') != 'Y'
                      AND t.REGISTRATIONO IS NOT NULL
                      AND TRIM(t.REGISTRATIONO) != ''
                    ORDER BY t.FLEETNO ASC, t.REGISTRATIONO ASC");

                // The SQL has already resolved each vehicle's price type. With no subgeneralinfo
                // match, own-fleet vehicles (blank, "0" or 999999) get 0 and all others get 1. The
                // SQL's 0/1 fallback means the C# default of 1 only applies if the column itself
                // comes back null.
                var vehicles = vehiclesDb.Select(v => {
                    string reg = (v.RegNo?.ToString()?.Trim() ?? "");
                    // This gives a form for matching registrations regardless of spacing and case,
                    // e.g. "ab 12 cd" becomes "AB12CD". RegNo keeps the trimmed original.
                    string regNormalized = reg.Replace(" ", "").ToUpperInvariant();
                    int priceType = (v.DieselPriceType == null ? 1 : Convert.ToInt32(v.DieselPriceType));
                    string fleetNoVal = v.FleetNo?.ToString()?.Trim() ?? "";
                    string subCodeVal = v.SubCode?.ToString()?.Trim() ?? "999999";
                    string subNameVal = v.SubName?.ToString()?.Trim() ?? "OWN FLEET";
                    decimal customPrice = (v.DieselCustomPrice == null ? 0m : Convert.ToDecimal(v.DieselCustomPrice));
                    int costGroup = (v.CostGroup == null ? 0 : Convert.ToInt32(v.CostGroup));
                    int vehGroup = (v.VehGroup == null ? 0 : Convert.ToInt32(v.VehGroup));
                    // Each vehicle carries its subcontractor's pricing, not the pricing of a
                    // matched account entry, so vehicles still come back when no account was found
                    // for their subcontractor.
                    return new
                    {
                        RegNo = reg,
                        RegNoNormalized = regNormalized,
                        FleetNo = fleetNoVal,
                        SubCode = subCodeVal,
                        SubName = subNameVal,
                        PriceType = priceType,
                        PriceTypeLabel = GetPriceTypeLabel(priceType),
                        CustomPrice = customPrice,
                        CostGroup = costGroup,
                        VehGroup = vehGroup
                    };
                }).ToList();

                // 5. Fetch sub depot overrides (subsdepotprice)
                var subDepotOverrides = new List<object>();
                try
                {
                    // All rows are returned unfiltered and not deduplicated, so several overrides
                    // for the same subcontractor and depot all appear.
                    var subDepotDb = await connection.QueryAsync(@"
                        SELECT 
                            TRIM(crnumber) AS SubCode,
                            depotcode AS DepotCode,
                            COALESCE(pricetype, 1) AS PriceType,
                            COALESCE(customprice, 0) AS CustomPrice
                        FROM subsdepotprice");

                    foreach (var row in subDepotDb)
                    {
                        int pType = (row.PriceType == null ? 1 : Convert.ToInt32(row.PriceType));
                        // A null subcontractor code stays blank here instead of becoming 999999 as
                        // in the other sections.
                        string srv = row.SubCode?.ToString()?.Trim() ?? "";
                        // A null depot code becomes 0, and a null price type or custom price
                        // becomes 1 or 0m.
                        int depot = (row.DepotCode == null ? 0 : Convert.ToInt32(row.DepotCode));
                        decimal price = (row.CustomPrice == null ? 0m : Convert.ToDecimal(row.CustomPrice));
                        subDepotOverrides.Add(new { SubCode = srv, DepotCode = depot, PriceType = pType, PriceTypeLabel = GetPriceTypeLabel(pType), CustomPrice = price });
                    }
                }
                catch { /* Ignore if subsdepotprice query fails */ }

                // Any of the three lists can be empty, e.g. when its tables have no rows or the
                // guarded queries failed.
                return Ok(new { Accounts = accounts, Vehicles = vehicles, SubDepotOverrides = subDepotOverrides });
            }
            catch (Exception ex)
            {
                // Only the exception message is returned to the caller, under Details.
                return StatusCode(500, new { Error = "Error loading TFN onboarding lookups", Details = ex.Message });
            }
        }
    }
}
