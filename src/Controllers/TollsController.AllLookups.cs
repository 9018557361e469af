/*
 * Serves two GET endpoints on the toll controller that read lookup lists from the database through
 * Dapper. The larger one opens a single connection and runs its queries one after another,
 * gathering trucks, subcontractors, merchants, sites, vehicle groups, vehicle types, cost groups
 * and accounting periods into one response object. The smaller one returns only the merchant
 * table. A failure in the truck, subcontractor or merchant query fails the whole request with a
 * 500. Each later list loads inside its own try block and stays empty on error, and merchants and
 * periods fall back to built-in values when nothing comes back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;
using Dapper;
using System.Data;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class TollsController : ControllerBase
    {
        /// <summary>
        /// The outer try catches any failure in opening the connection or in the first three
        /// queries and turns it into a 500 response.
        /// </summary>
        [HttpGet("all-lookups")]
        public async Task<IActionResult> GetAllLookups()
        {
            try
            {
                // Every query below shares this one connection, and each is awaited before the
                // next starts. The connection is disposed when the using block ends, including on
                // the early return.
                using (IDbConnection connection = _dbConnectionFactory.CreateConnection())
                {
                    // 1. Fleet/Trucks
                    string sqlTrucks = @"
                    SELECT 
                        REGISTRATIONO as RegNo,
                        FLEETNO as FleetNo,
                        CRNUMBER as CrNumber,
                        CARDNUMBER as CardNumber,
                        MAKE as Make,
                        model as Model,
                        SITECODE as SiteCode,
                        CATEGORY as Category,
                        VEHGROUP as VehGroup,
                        COSTGROUP as CostGroup
                    FROM truckinfo
                    WHERE REGISTRATIONO IS NOT NULL AND REGISTRATIONO != ''
                    ORDER BY REGISTRATIONO ASC;";
                    // Dapper maps columns onto TollTruckLookup properties through the aliases, so
                    // renaming an alias breaks that mapping. Trucks with a null or empty
                    // registration are left out.
                    var trucksData = await connection.QueryAsync<TollTruckLookup>(sqlTrucks);
                    var trucks = trucksData.ToList();

                    // 2. Creditors / Subcontractors
                    string sqlSubs = @"
                    SELECT 
                        CRNUMBER as CrNumber,
                        CRNAME as CrName
                    FROM subgeneralinfo
                    WHERE CRNUMBER IS NOT NULL AND CRNUMBER != ''
                    ORDER BY CRNAME ASC;";
                    // This one list is returned twice below, as both Subs and Creditors.
                    var subsData = await connection.QueryAsync<TollSubcontractorLookup>(sqlSubs);
                    var subs = subsData.ToList();

                    // 3. Merchants
                    string sqlMerchants = @"
                    SELECT merchantno as MerchantNo, merchantname as MerchantName 
                    FROM tollmerchant
                    WHERE merchantname IS NOT NULL AND merchantname != ''
                    UNION
                    SELECT DISTINCT '' as MerchantNo, MERCHANTNAME as MerchantName
                    FROM tolltrans
                    WHERE MERCHANTNAME IS NOT NULL AND MERCHANTNAME != ''
                    ORDER BY MerchantName ASC;";
                    // UNION drops duplicate rows across both sources. A name found only in
                    // transactions comes back with an empty MerchantNo, and a name found in both
                    // tables with a number gives two rows, because the MerchantNo values differ.
                    // The ORDER BY sorts the combined result.
                    var merchantsData = await connection.QueryAsync<TollMerchant>(sqlMerchants);
                    var merchants = merchantsData.ToList();

                    // If merchants is completely empty, provide the 15 fallback toll plazas
                    if (merchants.Count == 0)
                    {
                        // These entries are built in memory only when both sources return zero
                        // rows, so the merchant list in the response is never empty.
                        merchants = new List<TollMerchant>
                        {
                            new TollMerchant { MerchantNo = "TM001", MerchantName = "N3TC Mooi River Plaza" },
                            new TollMerchant { MerchantNo = "TM002", MerchantName = "N3TC Tugela Plaza" },
                            new TollMerchant { MerchantNo = "TM003", MerchantName = "N3TC Wilge Plaza" },
                            new TollMerchant { MerchantNo = "TM004", MerchantName = "N3TC De Hoek Plaza" },
                            new TollMerchant { MerchantNo = "TM005", MerchantName = "Bakwena Carousel Plaza" },
                            new TollMerchant { MerchantNo = "TM006", MerchantName = "Bakwena Pumulani Plaza" },
                            new TollMerchant { MerchantNo = "TM007", MerchantName = "Bakwena Swartruggens Plaza" },
                            new TollMerchant { MerchantNo = "TM008", MerchantName = "Bakwena Marikana Plaza" },
                            new TollMerchant { MerchantNo = "TM009", MerchantName = "TRAC Middelburg Plaza" },
                            new TollMerchant { MerchantNo = "TM010", MerchantName = "TRAC Machado Plaza" },
                            new TollMerchant { MerchantNo = "TM011", MerchantName = "TRAC Nkomazi Plaza" },
                            new TollMerchant { MerchantNo = "TM012", MerchantName = "SANRAL Grassridge Plaza" },
                            new TollMerchant { MerchantNo = "TM013", MerchantName = "SANRAL Vaal Plaza" },
                            new TollMerchant { MerchantNo = "TM014", MerchantName = "SANRAL Grasmere Plaza" },
                            new TollMerchant { MerchantNo = "TM015", MerchantName = "SANRAL Huguenot Tunnel" }
                        };
                    }

                    // 4. Sites
                    List<TollLookupItem> sites = new();
                    // Any error here is swallowed and sites stays empty. Unlike the three lists
                    // below, a site with a null SUSPENDED value is still included.
                    try
                    {
                        var sitesData = await connection.QueryAsync<TollLookupItem>(@"
                        SELECT CODE as Code, DESCRIPTION as Description 
                        FROM sites 
                        WHERE SUSPENDED = 'N' OR SUSPENDED IS NULL 
                        ORDER BY DESCRIPTION ASC;");
                        sites = sitesData.ToList();
                    }
                    catch { }

                    // 5. Vehicle Groups
                    List<TollLookupItem> vehGroups = new();
                    try
                    {
                        // Only rows with Suspended = 'N' are returned, so a row whose Suspended is
                        // null is left out.
                        var vehGroupsData = await connection.QueryAsync<TollLookupItem>(@"
                        SELECT CODE as Code, DESCRIPTION as Description 
                        FROM vehgroups 
                        WHERE Suspended = 'N' 
                        ORDER BY Description ASC;");
                        vehGroups = vehGroupsData.ToList();
                    }
                    catch { }

                    // 6. Vehicle Types
                    List<TollLookupItem> vehTypes = new();
                    try
                    {
                        var vehTypesData = await connection.QueryAsync<TollLookupItem>(@"
                        SELECT CODE as Code, DESCRIPTION as Description 
                        FROM vehcategories 
                        WHERE Suspended = 'N' 
                        ORDER BY Description ASC;");
                        vehTypes = vehTypesData.ToList();
                    }
                    catch { }

                    // 7. Cost Groups
                    List<TollLookupItem> costGroups = new();
                    try
                    {
                        var costGroupsData = await connection.QueryAsync<TollLookupItem>(@"
                        SELECT CODE as Code, DESCRIPTION as Description 
                        FROM costgroups 
                        WHERE Suspended = 'N' 
                        ORDER BY Description ASC;");
                        costGroups = costGroupsData.ToList();
                    }
                    catch { }

                    // 8. Periods
                    List<int> periods = new();
                    try
                    {
                        // With LIMIT 1 and no ORDER BY, the row used is whichever of the T, W or D
                        // rows the database returns first. The result is dynamic, so the columns
                        // are read by name at run time.
                        dynamic? monthEnd = await connection.QueryFirstOrDefaultAsync(@"
                        SELECT ClosePeriod, OpenPeriod 
                        FROM system_monthend 
                        WHERE SYSTEMTYPE = 'T' OR SYSTEMTYPE = 'W' OR SYSTEMTYPE = 'D' 
                        LIMIT 1;");

                        if (monthEnd != null && monthEnd.ClosePeriod != null && monthEnd.OpenPeriod != null)
                        {
                            // Periods are yyyyMM integers, and start is the month after
                            // ClosePeriod. When the month part is 12, adding 89 rolls over to
                            // January of the next year, for example 202412 + 89 = 202501.
                            // Otherwise it adds 1, for example 202503 becomes 202504.
                            int start = Convert.ToInt32(Convert.ToInt32(monthEnd.ClosePeriod) % 100 == 12
                                ? Convert.ToInt32(monthEnd.ClosePeriod) + 89
                                : Convert.ToInt32(monthEnd.ClosePeriod) + 1);
                            int end = Convert.ToInt32(monthEnd.OpenPeriod);
                            // The loop steps with the same rollover and stops one step past
                            // OpenPeriod. For ClosePeriod 202411 and OpenPeriod 202501, start is
                            // 202412 and the limit is 202502, so the list is 202412, 202501,
                            // 202502. If start is already above the limit, the list stays empty
                            // and the fallback below fills it.
                            for (int p = start; p <= end + 1; p = (p % 100 == 12 ? p + 89 : p + 1))
                            {
                                periods.Add(p);
                            }
                        }
                    }
                    catch { }

                    // Falls back to last month, this month and next month when the month-end row
                    // is missing, has null periods or the query failed. The year rolls over,
                    // so in January 202501 the list is 202412, 202501, 202502.
                    if (periods.Count == 0)
                    {
                        // These dates come from the server's local clock.
                        int today = int.Parse(DateTime.Today.ToString("yyyyMM"));
                        periods.Add(int.Parse(DateTime.Today.AddMonths(-1).ToString("yyyyMM")));
                        periods.Add(today);
                        periods.Add(int.Parse(DateTime.Today.AddMonths(1).ToString("yyyyMM")));
                    }

                    // The merchant and period lists always hold at least one entry here. The other
                    // lists can be empty.
                    return Ok(new TollAllLookupsResponse
                    {
                        Trucks = trucks,
                        Subs = subs,
                        Merchants = merchants,
                        Sites = sites,
                        VehGroups = vehGroups,
                        VehTypes = vehTypes,
                        CostGroups = costGroups,
                        Creditors = subs,
                        Periods = periods
                    });
                }
            }
            catch (Exception ex)
            {
                // The exception message is sent to the caller in the detail field.
                return StatusCode(500, new { error = "Failed to load toll lookups", detail = ex.Message });
            }
        }

        /// <summary>
        /// Reads only the tollmerchant table, with no filter on empty or null names and no fallback
        /// list, so it can return an empty array.
        /// </summary>
        [HttpGet("merchants")]
        public async Task<IActionResult> GetMerchants()
        {
            try
            {
                using (IDbConnection connection = _dbConnectionFactory.CreateConnection())
                {
                    string sql = @"
                    SELECT merchantno as MerchantNo, merchantname as MerchantName 
                    FROM tollmerchant
                    ORDER BY merchantname ASC;";
                    var data = await connection.QueryAsync<TollMerchant>(sql);
                    return Ok(data.ToList());
                }
            }
            catch (Exception ex)
            {
                // Errors are returned in the same shape as in all-lookups: an error text plus the
                // exception message.
                return StatusCode(500, new { error = "Failed to load toll merchants", detail = ex.Message });
            }
        }
    }
}
