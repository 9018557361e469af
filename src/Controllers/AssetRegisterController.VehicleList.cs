/*
 * Serves a paged, filtered list of trucks and trailers for the asset register. It reads rows from
 * two tables with Dapper into one list of AssetRegisterItemDto, then narrows it in memory by
 * keyword, dropdown filters and suspension state. Each remaining item is then tagged with a
 * certificate-of-fitness status and a day count, and can be filtered on that status. The result is
 * sorted by fleet number and then registration, cut to one page, and returned with totals taken
 * over the whole filtered set. One connection is opened per request and disposed when the request
 * ends.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class AssetRegisterController : ControllerBase
    {
        /// <summary>
        /// GET endpoint. A filter parameter that is empty, whitespace or "ALL" is ignored, so
        /// calling it with no query string returns page 1 of every truck and trailer, 50 per page.
        /// </summary>
        [HttpGet("vehicles")]
        public async Task<IActionResult> GetVehicles(
            [FromQuery] string type = "ALL",
            [FromQuery] string? search = null,
            [FromQuery] string? company = null,
            [FromQuery] string? controller = null,
            [FromQuery] string? site = null,
            [FromQuery] string? category = null,
            [FromQuery] string? make = null,
            [FromQuery] string? model = null,
            [FromQuery] string? suspended = null,
            [FromQuery] string? complianceStatus = null,
            [FromQuery] int page = 1,
            [FromQuery] int pageSize = 50)
        {
            // The connection is created outside the try block and disposed in the finally block,
            // so both queries share it and it is released even when a query or a filter throws.
            var connection = _dbConnectionFactory.CreateConnection();

            try
            {
                // Trucks and trailers are collected into this list before any filtering, so every
                // filter below runs in memory on the combined set rather than in SQL.
                var results = new List<AssetRegisterItemDto>();

                // ── 1. Fetch from truckinfo (skip registrations listed as trailers) ───
                if (type == "ALL" || type == "TRUCK")
                {
                    // Column aliases match the DTO property names, and null columns get fixed
                    // defaults, such as company '999999', category 'OTHER', tank size 800 and fuel
                    // type '50PPM'. Text codes are joined with TRIM on both sides so padded values
                    // still match. The blower columns are constants so truck rows have the same
                    // shape as trailer rows. If CRNUMBER is null, CompanyCode falls back to
                    // '999999' but CompanyName can still come back null. A registration that also
                    // appears in trailerainfo is left out here, matched trimmed and upper-cased,
                    // so with type ALL it is listed only once, as a trailer.
                    var truckSql = @"
                    SELECT 
                        TRIM(t.REGISTRATIONO) as RegistrationNo,
                        COALESCE(TRIM(t.FLEETNO), '') as FleetNo,
                        'TRUCK' as AssetType,
                        COALESCE(TRIM(t.CRNUMBER), '999999') as CompanyCode,
                        COALESCE(TRIM(sg.CRNAME), CASE WHEN t.CRNUMBER = '999999' THEN 'NORTHWIND HAULAGE' ELSE t.CRNUMBER END) as CompanyName,
                        COALESCE(TRIM(t.CONTROLLER), '') as Controller,
                        COALESCE(TRIM(we.SLNNAME), t.CONTROLLER, '') as ControllerName,
                        COALESCE(TRIM(t.acontroller), '') as AssistantController,
                        COALESCE(TRIM(we2.SLNNAME), t.acontroller, '') as AssistantControllerName,
                        t.COFDATE as CofDate,
                        COALESCE(t.VINNO, '') as VinNo,
                        COALESCE(t.ENGINENO, '') as EngineNo,
                        COALESCE(t.MAKE, '') as Make,
                        COALESCE(t.model, '') as Model,
                        COALESCE(t.MANYEAR, 0) as ManYear,
                        COALESCE(t.CATEGORY, 0) as CategoryCode,
                        COALESCE(vc.DESCRIPTION, 'OTHER') as CategoryName,
                        COALESCE(t.SITECODE, 0) as SiteCode,
                        COALESCE(st.DESCRIPTION, '') as SiteName,
                        COALESCE(t.VEHGROUP, 0) as VehGroupCode,
                        COALESCE(vg.DESCRIPTION, '') as VehGroupName,
                        COALESCE(t.COSTGROUP, 0) as CostGroupCode,
                        COALESCE(cg.DESCRIPTION, '') as CostGroupName,
                        COALESCE(t.tanksize, 800) as TankSize,
                        COALESCE(t.fueltype, 0) as FuelType,
                        COALESCE(ft.fueltypename, '50PPM') as FuelTypeName,
                        COALESCE(t.TAREWEIGHT, 0) as TareWeight,
                        COALESCE(t.POWEROUTPUT, 0) as PowerOutput,
                        COALESCE(t.GVM, 0) as Gvm,
                        COALESCE(t.GCM, 56.00) as Gcm,
                        COALESCE(t.DANGEROUSGOODS, 'N') as DangerousGoods,
                        COALESCE(t.SUSPENDED, 'N') as Suspended,
                        t.SUSPENDEDDATE as SuspendedDate,
                        COALESCE(t.fuelmanmanual, 'N') as FuelManManual,
                        COALESCE(t.pbs, 'N') as Pbs,
                        COALESCE(TRIM(t.TRAILERA), '') as TrailerA,
                        COALESCE(TRIM(t.TRAILERB), '') as TrailerB,
                        COALESCE(t.DRIVECAMUNITNO, '') as DriveCamUnitNo,
                        t.DRIVECAMEXPDATE as DriveCamExpDate,
                        COALESCE(t.TRACKINGUNITNO, '') as TrackingUnitNo,
                        t.TRACKINGEXPDATE as TrackingExpDate,
                        COALESCE(t.BACKUPUNITNO, '') as BackupUnitNo,
                        t.BACKUPEXPDATE as BackupExpDate,
                        COALESCE(t.INSURANCEINVENTORY, '') as InsuranceInventory,
                        'N' as HasBlower,
                        '' as BlowerMakeModel,
                        0 as BlowerTankCapacity,
                        0 as BlowerCurrentHours
                    FROM truckinfo t
                    LEFT JOIN subgeneralinfo sg ON TRIM(sg.CRNUMBER) = TRIM(t.CRNUMBER)
                    LEFT JOIN workemail we ON TRIM(we.SLNCODE) = TRIM(t.CONTROLLER)
                    LEFT JOIN workemail we2 ON TRIM(we2.SLNCODE) = TRIM(t.acontroller)
                    LEFT JOIN vehcategories vc ON vc.CODE = t.CATEGORY
                    LEFT JOIN sites st ON st.CODE = t.SITECODE
                    LEFT JOIN vehgroups vg ON vg.CODE = t.VEHGROUP
                    LEFT JOIN costgroups cg ON cg.CODE = t.COSTGROUP
                    LEFT JOIN fueltypes ft ON ft.fueltype = t.fueltype
                    WHERE t.REGISTRATIONO IS NOT NULL AND TRIM(t.REGISTRATIONO) != '' AND UPPER(TRIM(t.REGISTRATIONO)) NOT IN (SELECT UPPER(TRIM(REGISTRATIONNO)) FROM trailerainfo WHERE REGISTRATIONNO IS NOT NULL AND TRIM(REGISTRATIONNO) != '')";

                    // Dapper maps each result column to the DTO property with the same alias name.
                    // Properties with no matching column, such as TrailerPos for truck rows, keep
                    // their default values.
                    var trucks = await connection.QueryAsync<AssetRegisterItemDto>(truckSql);
                    results.AddRange(trucks);
                }

                // ── 2. Fetch from trailerainfo ───
                if (type == "ALL" || type == "TRAILER")
                {
                    // Trailers have no controller, engine, fuel or tracking-unit data, so those
                    // columns are filled with empty strings, zeros or nulls. When the category has
                    // no lookup row, the name falls back on TRAILERPOS: a value of 2 gives
                    // 'TRAILER B', and any other value or null gives 'TRAILER A'. The GKM column
                    // is returned as Gcm. A missing blower tank capacity defaults to 100.
                    var trailerSql = @"
                    SELECT 
                        TRIM(tr.REGISTRATIONNO) as RegistrationNo,
                        COALESCE(TRIM(tr.FLEETNO), '') as FleetNo,
                        'TRAILER' as AssetType,
                        COALESCE(TRIM(tr.COMPANY), '999999') as CompanyCode,
                        COALESCE(TRIM(sg.CRNAME), CASE WHEN tr.COMPANY = '999999' THEN 'NORTHWIND HAULAGE' ELSE tr.COMPANY END) as CompanyName,
                        '' as Controller,
                        '' as ControllerName,
                        '' as AssistantController,
                        '' as AssistantControllerName,
                        tr.COFDATE as CofDate,
                        COALESCE(tr.VIN, '') as VinNo,
                        '' as EngineNo,
                        COALESCE(tr.MAKE, '') as Make,
                        COALESCE(tr.model, '') as Model,
                        COALESCE(tr.MANYEAR, 0) as ManYear,
                        COALESCE(tr.CATEGORY, 0) as CategoryCode,
                        COALESCE(vc.DESCRIPTION, CASE tr.TRAILERPOS WHEN 2 THEN 'TRAILER B' ELSE 'TRAILER A' END) as CategoryName,
                        COALESCE(tr.SITECODE, 0) as SiteCode,
                        COALESCE(st.DESCRIPTION, '') as SiteName,
                        COALESCE(tr.VEHGROUP, 0) as VehGroupCode,
                        COALESCE(vg.DESCRIPTION, '') as VehGroupName,
                        COALESCE(tr.COSTGROUP, 0) as CostGroupCode,
                        COALESCE(cg.DESCRIPTION, '') as CostGroupName,
                        0 as TankSize,
                        0 as FuelType,
                        '' as FuelTypeName,
                        COALESCE(tr.TAREWEIGHT, 0) as TareWeight,
                        0 as PowerOutput,
                        COALESCE(tr.GVM, 0) as Gvm,
                        COALESCE(tr.GKM, 0) as Gcm,
                        COALESCE(tr.DANGEROUSGOODS, 'N') as DangerousGoods,
                        COALESCE(tr.SUSPENDED, 'N') as Suspended,
                        null as SuspendedDate,
                        'N' as FuelManManual,
                        COALESCE(tr.pbs, 'N') as Pbs,
                        '' as TrailerA,
                        '' as TrailerB,
                        '' as DriveCamUnitNo,
                        null as DriveCamExpDate,
                        '' as TrackingUnitNo,
                        null as TrackingExpDate,
                        '' as BackupUnitNo,
                        null as BackupExpDate,
                        COALESCE(tr.INSURANCEINVENTORY, '') as InsuranceInventory,
                        COALESCE(tr.has_blower, 'N') as HasBlower,
                        COALESCE(tr.blower_make_model, '') as BlowerMakeModel,
                        COALESCE(tr.blower_tank_capacity, 100) as BlowerTankCapacity,
                        COALESCE(tr.blower_current_hours, 0) as BlowerCurrentHours,
                        COALESCE(tr.TRAILERPOS, 1) as TrailerPos
                    FROM trailerainfo tr
                    LEFT JOIN subgeneralinfo sg ON TRIM(sg.CRNUMBER) = TRIM(tr.COMPANY)
                    LEFT JOIN vehcategories vc ON vc.CODE = tr.CATEGORY
                    LEFT JOIN sites st ON st.CODE = tr.SITECODE
                    LEFT JOIN vehgroups vg ON vg.CODE = tr.VEHGROUP
                    LEFT JOIN costgroups cg ON cg.CODE = tr.COSTGROUP
                    WHERE tr.REGISTRATIONNO IS NOT NULL AND TRIM(tr.REGISTRATIONNO) != ''";

                    // Runs only when type is ALL or TRAILER. Any other type value, such as a typo,
                    // skips both queries and returns an empty page.
                    var trailers = await connection.QueryAsync<AssetRegisterItemDto>(trailerSql);
                    results.AddRange(trailers);
                }

                // From here on, each Where only wraps the sequence in another lazy filter. Nothing
                // runs until the foreach below or the final ToList, and each pass re-runs every
                // predicate added before it.
                IEnumerable<AssetRegisterItemDto> filtered = results.AsEnumerable();

                // ── 3. Search Keyword Filtering ───────────
                if (!string.IsNullOrWhiteSpace(search))
                {
                    // Matching is a case-insensitive substring test on both sides. For example,
                    // "abc" matches the registration "XABC123" or a make containing "Abc".
                    // CompanyName is null-guarded because the truck query can return it as null.
                    var searchLower = search.Trim().ToLower();
                    filtered = filtered.Where(v =>
                        v.RegistrationNo.ToLower().Contains(searchLower) ||
                        v.FleetNo.ToLower().Contains(searchLower) ||
                        v.Make.ToLower().Contains(searchLower) ||
                        v.Model.ToLower().Contains(searchLower) ||
                        v.VinNo.ToLower().Contains(searchLower) ||
                        (v.CompanyName ?? string.Empty).ToLower().Contains(searchLower) ||
                        v.ControllerName.ToLower().Contains(searchLower));
                }

                // ── 4. Dropdown filter criteria ──────────
                if (!string.IsNullOrWhiteSpace(company) && company != "ALL")
                {
                    // Company and controller are compared as exact codes, ignoring case, not as
                    // display names.
                    filtered = filtered.Where(v => string.Equals(v.CompanyCode, company, StringComparison.OrdinalIgnoreCase));
                }

                if (!string.IsNullOrWhiteSpace(controller) && controller != "ALL")
                {
                    filtered = filtered.Where(v => string.Equals(v.Controller, controller, StringComparison.OrdinalIgnoreCase));
                }

                if (!string.IsNullOrWhiteSpace(site) && site != "ALL")
                {
                    // Accepts either the numeric site code as text or the site name. For example,
                    // "3" matches SiteCode 3, and a site's description matches by name.
                    filtered = filtered.Where(v => 
                        string.Equals(v.SiteCode.ToString(), site, StringComparison.OrdinalIgnoreCase) || 
                        string.Equals(v.SiteName, site, StringComparison.OrdinalIgnoreCase));
                }

                if (!string.IsNullOrWhiteSpace(category) && category != "ALL")
                {
                    // Like the site filter, this matches the category code as text or the category
                    // name, including the fallback names 'OTHER', 'TRAILER A' and 'TRAILER B'.
                    filtered = filtered.Where(v => 
                        string.Equals(v.CategoryCode.ToString(), category, StringComparison.OrdinalIgnoreCase) || 
                        string.Equals(v.CategoryName, category, StringComparison.OrdinalIgnoreCase));
                }

                if (!string.IsNullOrWhiteSpace(make) && make != "ALL")
                {
                    // Because of the substring test, a partial value also matches. For example,
                    // "sca" keeps every make that contains "SCA" in any case.
                    filtered = filtered.Where(v => 
                        string.Equals(v.Make, make, StringComparison.OrdinalIgnoreCase) || 
                        v.Make.ToLower().Contains(make.ToLower()));
                }

                if (!string.IsNullOrWhiteSpace(model) && model != "ALL")
                {
                    filtered = filtered.Where(v => 
                        string.Equals(v.Model, model, StringComparison.OrdinalIgnoreCase) || 
                        v.Model.ToLower().Contains(model.ToLower()));
                }

                if (!string.IsNullOrWhiteSpace(suspended) && suspended != "ALL")
                {
                    // ACTIVE keeps every item whose flag is not "Y", including "N" and any other
                    // value. SUSPENDED keeps only "Y". Any other value applies no filter at all.
                    if (suspended == "ACTIVE")
                    {
                        filtered = filtered.Where(v => v.Suspended != "Y");
                    }
                    else if (suspended == "SUSPENDED")
                    {
                        filtered = filtered.Where(v => v.Suspended == "Y");
                    }
                }

                // ── 5. Compliance Status Tagging & Filter ──
                var today = DateTime.Today;
                // This loop runs the lazy filter chain and writes the status into the DTO objects
                // themselves. The compliance filter further down reads CofStatus, so this loop
                // must run before it.
                foreach (var item in filtered)
                {
                    if (item.CofDate.HasValue)
                    {
                        // Both dates are at midnight, so the difference is a whole number of days.
                        // For example, a COF date 10 days ahead gives 10 and EXPIRING_30, exactly
                        // 30 days gives EXPIRING_30, 31 days gives VALID, and yesterday gives -1
                        // and EXPIRED.
                        var diff = (item.CofDate.Value.Date - today).TotalDays;
                        item.DaysToCofExpiry = (int)diff;
                        if (diff < 0)
                        {
                            item.CofStatus = "EXPIRED";
                        }
                        else if (diff <= 30)
                        {
                            item.CofStatus = "EXPIRING_30";
                        }
                        else
                        {
                            item.CofStatus = "VALID";
                        }
                    }
                    else
                    {
                        // A missing COF date is never counted as expired or expiring. It gets its
                        // own UNKNOWN status with no day count.
                        item.CofStatus = "UNKNOWN";
                        item.DaysToCofExpiry = null;
                    }
                }

                if (!string.IsNullOrWhiteSpace(complianceStatus) && complianceStatus != "ALL")
                {
                    // Accepts EXPIRED, EXPIRING_30, VALID or UNKNOWN, ignoring case. Any other
                    // value matches nothing and returns an empty list.
                    filtered = filtered.Where(v => string.Equals(v.CofStatus, complianceStatus, StringComparison.OrdinalIgnoreCase));
                }

                // ToList runs the whole filter chain once more and fixes the order. Fleet numbers
                // were turned from null into '', so assets without a fleet number sort first,
                // ordered by registration.
                var sorted = filtered.OrderBy(v => v.FleetNo).ThenBy(v => v.RegistrationNo).ToList();

                // ── 6. Pagination ────────────────────────
                int totalCount = sorted.Count;
                // A page size of zero or less falls back to 50. Any positive size is used as
                // given, with no upper limit.
                int actualPageSize = pageSize <= 0 ? 50 : pageSize;
                // For example, 120 items at 50 per page gives 3 pages. An empty result gives 0
                // pages.
                int totalPages = (int)Math.Ceiling(totalCount / (double)actualPageSize);
                // The requested page is clamped into the range 1 to totalPages, with at least page
                // 1. For example, page 7 of 3 becomes 3, page 0 or a negative page becomes 1, and
                // with no results the page is 1 and the data is empty.
                int actualPage = Math.Max(1, Math.Min(page, Math.Max(1, totalPages)));

                // For example, page 3 with a size of 50 skips 100 items and takes the remaining 20
                // of 120.
                var pagedData = sorted
                    .Skip((actualPage - 1) * actualPageSize)
                    .Take(actualPageSize)
                    .ToList();

                // Summary stats
                int totalTrucks = sorted.Count(v => v.AssetType == "TRUCK");
                // These counts are taken over the whole sorted, filtered set, not just the current
                // page, so the summary stays the same when paging.
                int totalTrailers = sorted.Count(v => v.AssetType == "TRAILER");
                int expiredCount = sorted.Count(v => v.CofStatus == "EXPIRED");
                int expiringSoon = sorted.Count(v => v.CofStatus == "EXPIRING_30");
                int pbsCompliant = sorted.Count(v => v.Pbs == "Y");

                // The page and page size in the response are the clamped values actually used,
                // which can differ from the ones requested.
                return Ok(new
                {
                    page = actualPage,
                    pageSize = actualPageSize,
                    totalPages = totalPages,
                    totalCount = totalCount,
                    totalTrucks,
                    totalTrailers,
                    expiredCount,
                    expiringSoon,
                    pbsCompliant,
                    data = pagedData
                });
            }
            finally
            {
                // The null-conditional call covers the case where the factory returned no
                // connection. It runs whether the method returns normally or throws.
                connection?.Dispose();
            }
        }
    }
}
