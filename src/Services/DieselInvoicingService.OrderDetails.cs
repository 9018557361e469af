/*
 * Loads one fuel order from dieseltrans, with its depot, subscriber, fuel type, staff, driver and
 * supplier names joined in, into a details DTO. It then fills the DTO's dropdown lists and a range
 * of invoice periods. The core query runs first and gates everything else: when no row matches,
 * null is returned and no lookups run. Each lookup uses the same connection inside its own try
 * block, so a failing query leaves only that list unassigned. The tank list depends on the
 * DepotCode read by the core query, and the period range comes from the month-end table or falls
 * back to the current month.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Extensions.Configuration;
using Talnomex.Dashboard.Backend.Data.Repositories;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Controllers;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class DieselInvoicingService : IDieselInvoicingService
    {
        /// <summary>
        /// Returns null for an unknown orderNo; otherwise returns the populated DTO, with each
        /// lookup list filled only if its query succeeded.
        /// </summary>
        public async Task<FuelInvoiceOrderDetailsDto?> GetFuelInvoiceOrderDetailsAsync(int orderNo)
        {
            // The connection is disposed when the method ends, and all queries run on it one after
            // another.
            using var connection = _dbConnectionFactory.CreateConnection();
            
            // Step 1: Load core details
            string coreSql = @"
                SELECT 
                    dt.ODERNO AS OrderNo,
                    COALESCE(dt.HORSEREGNO, '') AS RegNo,
                    COALESCE(dt.FLEETNO, '') AS FleetNo,
                    COALESCE(dt.SUBCODE, '') AS SubCode,
                    COALESCE(s.CRNAME, '') AS SubName,
                    COALESCE(dt.DEPOTCODE, 0) AS DepotCode,
                    COALESCE(dd.depotname, 'Unknown Depot') AS DepotName,
                    CASE WHEN COALESCE(dd.CONTROLSTOCK, 'N') = 'Y' THEN 1 ELSE 0 END AS StockControl,
                    COALESCE(dt.fueltype, 0) AS FuelType,
                    COALESCE(ft.fueltypename, '50PPM DIESEL') AS FuelTypeName,
                    CASE WHEN COALESCE(dt.fuelfulltype, 0) = 1 THEN 1 ELSE 0 END AS FuelFullType,
                    COALESCE(dt.DEPOTPRICE, 0) AS DepotPrice,
                    COALESCE(dt.ORDERLITER, 0) AS OrderLiters,
                    COALESCE(dt.ORDERAMOUNT, 0) AS OrderAmount,
                    dt.ORDERDATE AS OrderDate,
                    COALESCE(dt.ORDERBYCODE, '') AS OrderByCode,
                    COALESCE(wb.SLNNAME, dt.ORDERBYCODE, '') AS OrderByName,
                    COALESCE(dt.OILORDER, 'N') AS OilOrder,
                    COALESCE(dt.TANKNO, '') AS TankNo,
                    COALESCE(dt.ODOREADING, 0) AS OdoReading,
                    COALESCE(dt.DRIVERNUMBER, '') AS DriverNumber,
                    TRIM(CONCAT(COALESCE(dr.DRIVERNAMES, ''), ' ', COALESCE(dr.DRIVERSURENAME, ''))) AS DriverName,
                    COALESCE(dt.KWSORDER, '') AS DocketNo,
                    COALESCE(dt.PASTELREF, '') AS AdditionalRef,
                    COALESCE(CAST(NULLIF(dt.sites, 0) AS CHAR), '') AS SiteCode,
                    COALESCE(dt.COSTGROUP, 0) AS CostGroup,
                    COALESCE(CAST(NULLIF(dt.VEHTYPES, 0) AS CHAR), '') AS VehTypes,
                    COALESCE(dt.VEHGROUP, 0) AS VehGroup,
                    COALESCE(dt.PUMPOPENING, 0) AS PumpOpening,
                    COALESCE(dt.PUMPCLOSING, 0) AS PumpClosing,
                    COALESCE(dt.tfnorderno, '') AS TfnOrderNo,
                    COALESCE(TRIM(dt.tfnvirtualcardnumber), '') AS TfnVirtualCardNumber,
                    COALESCE(TRIM(dt.tfnpushed), 'N') AS TfnPushed,
                    COALESCE(TRIM(dt.tfnerrormsg), '') AS TfnErrorMsg,
                    COALESCE(TRIM(dt.fuelu2pushed), 'N') AS FuelU2Pushed,
                    COALESCE(TRIM(dt.fuelu2errormsg), '') AS FuelU2ErrorMsg,

                    COALESCE(dt.INVOICED, 'N') AS Invoiced,
                    COALESCE(dt.invoicenumber, '') AS SubInvNo,
                    dt.INVOICEDATE AS InvoiceDate,
                    COALESCE(NULLIF(dt.INVOICEPRICE, 0), dt.DEPOTPRICE, 0) AS InvoicePrice,
                    COALESCE(NULLIF(dt.INVOICELITERS, 0), dt.ORDERLITER, 0) AS InvoiceLiters,
                    CASE
                        WHEN COALESCE(NULLIF(dt.INVOICELITERS, 0), dt.ORDERLITER, 0) > 0
                             AND COALESCE(NULLIF(dt.INVOICEPRICE, 0), dt.DEPOTPRICE, 0) > 0
                            THEN ROUND(COALESCE(NULLIF(dt.INVOICELITERS, 0), dt.ORDERLITER, 0) * COALESCE(NULLIF(dt.INVOICEPRICE, 0), dt.DEPOTPRICE, 0), 2)
                        ELSE COALESCE(NULLIF(dt.INVOICEAMOUNT, 0), dt.ORDERAMOUNT, 0)
                    END AS InvoiceAmount,
                    COALESCE(dt.INVOICEPERIOD, 0) AS InvoicePeriod,
                    COALESCE(dt.INVOICEBYCODE, '') AS InvoiceByCode,
                    COALESCE(wi.SLNNAME, dt.INVOICEBYCODE, '') AS InvoiceByName,
                    COALESCE(dt.OILPRICE, 0) AS OilPrice,
                    COALESCE(dt.OILQTY, 0) AS OilQty,
                    COALESCE(dt.OILEXCL, 0) AS OilExcl,
                    COALESCE(dt.OILVAT, 0) AS OilVat,
                    COALESCE(dt.OILAMOUNT, 0) AS OilAmount,
                    COALESCE(dt.HANDELINGFEESUB, 0) AS HandlingFeeSub,
                    COALESCE(dt.HANDELINGFEEVAT, 0) AS HandlingFeeVat,
                    COALESCE(dt.HANDELINGFEETOTAL, 0) AS HandlingFeeTotal,

                    COALESCE(dt.SINVOICED, 'N') AS SInvoiced,
                    COALESCE(dt.CRE_CODE, NULLIF(TRIM(dd.fuelu2Supplier), ''), dd.tfnsuppliercode, dd.fmssupplier, '') AS CreCode,
                    COALESCE(sc.CRNAME, '') AS CreName,
                    COALESCE(dt.CRE_INVNO, '') AS CreInvNo,
                    dt.CRE_DATE AS CreDate,
                    COALESCE(dt.INVOICECOSTPRICE, dt.DEPOTPRICE, 0) AS InvoiceCostPrice,
                    COALESCE(dt.SINVOICEAMOUNT, 0) AS SInvoiceAmount,
                    COALESCE(dt.COILQTY, 0) AS CoilQty,
                    COALESCE(dt.COILCOST, 0) AS CoilCost,
                    COALESCE(dt.COILEXCL, 0) AS CoilExcl,
                    COALESCE(dt.COILVAT, 0) AS CoilVat,
                    COALESCE(dt.COILINCL, 0) AS CoilIncl
                FROM dieseltrans dt
                LEFT JOIN diesel_depots dd ON dt.DEPOTCODE = dd.DEPOTCODE
                LEFT JOIN subgeneralinfo s ON dt.SUBCODE = s.CRNUMBER
                LEFT JOIN fueltypes ft ON dt.fueltype = ft.fueltype
                LEFT JOIN workemail wb ON dt.ORDERBYCODE = wb.SLNCODE
                LEFT JOIN workemail wi ON dt.INVOICEBYCODE = wi.SLNCODE
                LEFT JOIN drivers dr ON dt.DRIVERNUMBER = dr.DRIVERNO
                LEFT JOIN subgeneralinfo sc ON dt.CRE_CODE = sc.CRNUMBER
                WHERE dt.ODERNO = @OrderNo LIMIT 1";

            // The query turns NULLs into defaults. A zero or NULL INVOICEPRICE or INVOICELITERS
            // falls back to DEPOTPRICE or ORDERLITER. InvoiceAmount is recomputed as liters times
            // price, rounded to 2 places, when both are positive (200 liters at 21.5 gives
            // 4300.00); otherwise it takes the stored invoice amount, then the order amount.
            // CreCode tries CRE_CODE, then a non-blank depot fuelu2Supplier, then tfnsuppliercode,
            // then fmssupplier. CreName joins only on dt.CRE_CODE, so a CreCode taken from the
            // depot has an empty name. A zero site or vehicle type becomes an empty string. LIMIT
            // 1 without ORDER BY picks an arbitrary row if order numbers repeat.
            var dto = await connection.QueryFirstOrDefaultAsync<FuelInvoiceOrderDetailsDto>(coreSql, new { OrderNo = orderNo });
            // Returning here skips every lookup query, so callers get no lists for a missing
            // order.
            if (dto == null) return null;
            
            // Step 2: Supplementary dropdowns (non-critical: fail gracefully)
            try
            {
                // A NULL SUSPENDED counts as active and only 'Y' is excluded. Codes are cast to
                // CHAR so that every lookup returns its codes as text.
                var sitesCmd = "SELECT CAST(CODE AS CHAR) AS Code, DESCRIPTION AS Description FROM sites WHERE COALESCE(SUSPENDED, 'N') != 'Y' ORDER BY DESCRIPTION";
                var sites = await connection.QueryAsync<LookupItemDto>(sitesCmd);
                dto.Sites = sites.ToList();
            }
            catch { }
            
            // Like the sites block, an exception here is swallowed and dto.CostGroups is left as
            // the DTO initialises it.
            try
            {
                var costsCmd = "SELECT CAST(CODE AS CHAR) AS Code, DESCRIPTION AS Description FROM costgroups WHERE COALESCE(SUSPENDED, 'N') != 'Y' ORDER BY DESCRIPTION";
                var costGroups = await connection.QueryAsync<LookupItemDto>(costsCmd);
                dto.CostGroups = costGroups.ToList();
            }
            catch { }
            
            try
            {
                // Vehicle categories feed VehTypesList, which matches the VehTypes code the core
                // query returned as text.
                var vehTypesCmd = "SELECT CAST(CODE AS CHAR) AS Code, DESCRIPTION AS Description FROM vehcategories WHERE COALESCE(SUSPENDED, 'N') != 'Y' ORDER BY DESCRIPTION";
                var vehTypes = await connection.QueryAsync<LookupItemDto>(vehTypesCmd);
                dto.VehTypesList = vehTypes.ToList();
            }
            catch { }
            
            try
            {
                // Vehicle groups follow the same active-only and ordering rule as the other
                // code/description lookups.
                var vehGroupsCmd = "SELECT CAST(CODE AS CHAR) AS Code, DESCRIPTION AS Description FROM vehgroups WHERE COALESCE(SUSPENDED, 'N') != 'Y' ORDER BY DESCRIPTION";
                var vehGroups = await connection.QueryAsync<LookupItemDto>(vehGroupsCmd);
                dto.VehGroups = vehGroups.ToList();
            }
            catch { }
            
            try
            {
                // SUBTYPES is compared as both a number and a string so the filter matches
                // whichever way the column stores it. Only subscribers of subtype 1 are offered as
                // suppliers.
                var suppliersCmd = @"
                    SELECT CRNUMBER AS Code, CRNAME AS Description 
                    FROM subgeneralinfo 
                    WHERE (SUBTYPES = 1 OR SUBTYPES = '1') AND COALESCE(SUSPENDED, 'N') != 'Y' 
                    ORDER BY CRNAME";
                var suppliers = await connection.QueryAsync<LookupItemDto>(suppliersCmd);
                dto.Suppliers = suppliers.ToList();
            }
            catch { }
            
            try
            {
                // The description reads "number - names surname". Because the suspended flag is
                // trimmed and upper-cased, ' y ' also counts as suspended. Sorting by this
                // description means drivers sort by the text of their number first.
                var driversCmd = @"
                    SELECT DRIVERNO AS Code, 
                           TRIM(CONCAT(DRIVERNO, ' - ', COALESCE(DRIVERNAMES, ''), ' ', COALESCE(DRIVERSURENAME, ''))) AS Description 
                    FROM drivers 
                    WHERE UPPER(TRIM(COALESCE(DRIVERSUSPENDED, 'N'))) != 'Y' 
                    ORDER BY Description";
                var drivers = await connection.QueryAsync<LookupItemDto>(driversCmd);
                dto.Drivers = drivers.ToList();
            }
            catch { }
            
            try
            {
                var tanksCmd = @"
                    SELECT CAST(TankNo AS CHAR) AS Code, TankName AS Description 
                    FROM dieselstock 
                    WHERE DepotCode = @DepotCode AND COALESCE(Suspended, 'N') != 'Y' 
                    ORDER BY TankName";
                // DepotCode comes from the core query and is 0 when the order had no depot, so the
                // list then holds whatever active tanks are stored under depot 0.
                var tanks = await connection.QueryAsync<LookupItemDto>(tanksCmd, new { DepotCode = dto.DepotCode });
                dto.Tanks = tanks.ToList();
            }
            catch { }
            
            try
            {
                // Only one month-end row is used. A 'D' row is preferred, and otherwise an
                // arbitrary 'W' or 'L' row is taken, since those two share a sort rank.
                var periodsCmd = @"
                    SELECT closeperiod AS ClosePeriod, openperiod AS OpenPeriod 
                    FROM system_monthend 
                    WHERE SYSTEMTYPE = 'D' OR SYSTEMTYPE = 'W' OR SYSTEMTYPE = 'L' 
                    ORDER BY (CASE WHEN SYSTEMTYPE = 'D' THEN 1 ELSE 2 END) 
                    LIMIT 1";
                // The result is read as dynamic, so the aliases ClosePeriod and OpenPeriod must
                // match the property names used below.
                var pDto = await connection.QueryFirstOrDefaultAsync<dynamic>(periodsCmd);
                var periods = new List<int>();
                // Both values must be non-NULL; otherwise the range stays empty and the
                // current-month fallback applies.
                if (pDto != null && pDto.ClosePeriod != null && pDto.OpenPeriod != null)
                {
                    int closePeriod = Convert.ToInt32(pDto.ClosePeriod);
                    int openPeriod = Convert.ToInt32(pDto.OpenPeriod);
                    // The open period becomes the default. The fallback below still overrides it
                    // if the range turns out empty.
                    dto.DefaultPeriod = openPeriod;
                    
                    // Periods are encoded as year*100+month. The range starts one month after the
                    // close period, and month 12 rolls to month 1 of the next year. For example, a
                    // close period of 1012 starts the range at 1101.
                    int startYear = closePeriod / 100;
                    int startMonth = closePeriod % 100;
                    if (startMonth == 12) { startYear++; startMonth = 1; } else { startMonth++; }
                    int currentPeriod = startYear * 100 + startMonth;
                    // The open period itself is included. When the open period is not after the
                    // close period, the loop never runs and the list stays empty.
                    while (currentPeriod <= openPeriod)
                    {
                        periods.Add(currentPeriod);
                        int y = currentPeriod / 100;
                        int m = currentPeriod % 100;
                        // Each step applies the same month rollover as the start. With an open
                        // period of 1103 and a close of 1012, the list becomes 1101, 1102, 1103.
                        if (m == 12) { y++; m = 1; } else { m++; }
                        currentPeriod = y * 100 + m;
                    }
                }
                // Covers missing rows, NULL periods and an empty range. Callers always get at
                // least one period, and a default that is in the list.
                if (periods.Count == 0)
                {
                    int fallback = DateTime.Today.Year * 100 + DateTime.Today.Month;
                    periods.Add(fallback);
                    dto.DefaultPeriod = fallback;
                }
                dto.Periods = periods;
            }
            catch
            {
                // A failing query or a failing Convert.ToInt32 also ends in the single
                // current-month period, so Periods and DefaultPeriod are always set.
                int def = DateTime.Today.Year * 100 + DateTime.Today.Month;
                dto.Periods = new List<int> { def };
                dto.DefaultPeriod = def;
            }

            // Lookup lists whose queries failed are left unassigned in the returned DTO.
            return dto;
        }
    }
}
