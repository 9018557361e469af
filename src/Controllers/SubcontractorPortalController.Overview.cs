/*
 * Builds the subcontractor portal overview for one account code in a single GET. It checks the
 * code, turns the optional date range into bounds, confirms access through
 * IsAuthorizedForSubCodeAsync, then runs a fixed sequence of Dapper queries on one connection and
 * returns all results as one anonymous object. Company details, ledger balances and unallocated
 * amounts ignore the date range, while load, diesel, washbay, invoice and remittance figures apply
 * it when it is active. Gross balances from audittrans are netted against unallocated amounts from
 * unalltrans, and the resulting current balance is reported in both the balances block and the
 * subcontractor block.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Mvc;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class SubcontractorPortalController : ControllerBase
    {
        // --- PORTAL OVERVIEW METRICS ---
        [HttpGet("portal/overview")]
        public async Task<IActionResult> GetOverview([FromQuery] string subCode, [FromQuery] string? startDate = null, [FromQuery] string? endDate = null)
        {
            // The code is checked before any connection is opened, so a missing or blank code
            // returns 400 without touching the database.
            if (string.IsNullOrWhiteSpace(subCode))
            {
                return BadRequest(new { message = "Subcontractor code is required." });
            }

            // Prepare date query bounds
            bool filterByDate = !string.IsNullOrWhiteSpace(startDate) && !string.IsNullOrWhiteSpace(endDate) && 
                                startDate.ToLower() != "all" && endDate.ToLower() != "all";
            // These defaults matter only when parameters are formatted. A half-parsed range never
            // filters: if the start parses but the end does not, filterByDate ends up false and no
            // date clause refers to either bound.
            DateTime parsedStart = DateTime.MinValue;
            DateTime parsedEnd = DateTime.MaxValue;

            // The filter needs both values, and neither may be "all" in any letter case. Any parse
            // failure below switches the filter off entirely rather than filtering on one side
            // only.
            if (filterByDate)
            {
                // DateTime.TryParse uses the current culture, so the accepted formats depend on
                // the server's culture settings. Any time of day on the start is dropped later,
                // because only its date part is sent to SQL.
                if (DateTime.TryParse(startDate, out DateTime parsedStartVal))
                    parsedStart = parsedStartVal;
                else
                    filterByDate = false;

                // The end bound is moved to the last tick of its day so that the whole end date is
                // inside the range. An end of day D becomes D 23:59:59.9999999, which the load
                // queries send as 23:59:59.
                if (DateTime.TryParse(endDate, out DateTime parsedEndVal))
                    parsedEnd = parsedEndVal.Date.AddDays(1).AddTicks(-1);
                else
                    filterByDate = false;
            }

            // Construct date clause SQL snippets (compatible with MariaDB and MySQL)
            string loadDateClause = filterByDate ? "AND COALESCE(ALLOCATEDDATE, OFFLOADEDDATE, LOADEDDATE) >= @StartDate AND COALESCE(ALLOCATEDDATE, OFFLOADEDDATE, LOADEDDATE) <= @EndDate" : "";
            // Diesel orders are filtered on ORDERDATE alone, and ORDERTIME plays no part in the
            // range.
            string dieselDateClause = filterByDate ? "AND ORDERDATE >= @StartDate AND ORDERDATE <= @EndDate" : "";
            // Without a date filter, the washbay clause still caps ORDERDATE at the day after the
            // database's current date. Orders dated further ahead are left out of both the washbay
            // stats and the washbay list. The load and diesel queries have no such cap.
            string washbayDateClause = filterByDate ? "AND ORDERDATE >= @StartDate AND ORDERDATE <= @EndDate" : "AND ORDERDATE <= CURDATE() + INTERVAL 1 DAY";

            using IDbConnection connection = _dbConnectionFactory.CreateConnection();

            // Verify authorized for this SubCode
            if (!await IsAuthorizedForSubCodeAsync(connection, subCode))
            {
                // The access check runs on the same connection the queries then reuse, and no data
                // query runs for a code that fails it.
                return Forbid();
            }

            // 1) Company / Subcontractor Basic Details & Balances (Unchanged by date filter as it represents current balances)
            string companyQuery = @"
                SELECT 
                    CRNUMBER AS SubCode,
                    CRNAME AS CompanyName,
                    CRE_CONTACT AS ContactPerson,
                    CRE_TEL_NO1 AS Telephone,
                    CRE_TEL_NO2 AS Telephone2,
                    CRE_REG_NO AS RegistrationNo,
                    CRE_VAT_NO AS VatNo,
                    CRE_ADDRESS_NO1 AS Address1,
                    CRE_ADDRESS_NO2 AS Address2,
                    CRE_ADDRESS_NO3 AS Address3,
                    CRE_ADDRESS_CODE AS AddressCode,
                    BANKNAME AS BankName,
                    BRANCHNAME AS BranchName,
                    BRANCHCODE AS BranchCode,
                    ACCOUNTNO AS AccountNo,
                    COALESCE(CURRENTBALANCE, 0) AS CurrentBalance,
                    COALESCE(CREDITLIMIT, 0) AS CreditLimit,
                    COALESCE(ORDERBALANCE, 0) AS OrderBalance,
                    SUSPENDED AS Suspended
                FROM subgeneralinfo
                WHERE CRNUMBER = @SubCode
                LIMIT 1";

            // QueryFirstOrDefaultAsync gives null when no subgeneralinfo row matches. That case is
            // not an error; it is carried through to a null subcontractor block in the response.
            var company = await connection.QueryFirstOrDefaultAsync<dynamic>(companyQuery, new { SubCode = subCode });

            // Balances lookup from audittrans (Unchanged by date filter as current running balances)
            string balancesQuery = @"
                SELECT 
                    COALESCE(SUM(CASE WHEN SYSTEMTYPE = 1 AND (TRANTYPE IN ('CI', 'CC') OR TRANTYPE != 'DI') THEN BALANCEDUE ELSE 0 END), 0) AS TransportBalance,
                    COALESCE(SUM(CASE WHEN SYSTEMTYPE = 2 THEN BALANCEDUE ELSE 0 END), 0) AS FuelBalance,
                    COALESCE(SUM(CASE WHEN SYSTEMTYPE IN (3, 7, 8) THEN BALANCEDUE ELSE 0 END), 0) AS TruckstopBalance
                FROM audittrans
                WHERE ACCOUNT = @SubCode";

            // An aggregate without GROUP BY always returns one row, so balancesResult exists even
            // for an account with no audittrans rows. The COALESCE wrappers make each sum 0 rather
            // than NULL in that case.
            var balancesResult = await connection.QueryFirstOrDefaultAsync<dynamic>(balancesQuery, new { SubCode = subCode });

            // 1.1 Unallocated transactions (Unchanged by date filter as current unallocated)
            string unallocatedQuery = @"
                SELECT 
                    COALESCE(SUM(CASE WHEN SYSTEMTYPE = 1 AND TRANTYPE IN ('CE', 'CC') THEN DEBITAMOUNT - CREDITAMOUNT ELSE 0 END), 0) AS UnallTransport,
                    COALESCE(SUM(CASE WHEN SYSTEMTYPE = 2 THEN (CASE WHEN TRANTYPE = 'CE' THEN DEBITAMOUNT - CREDITAMOUNT ELSE CREDITAMOUNT - DEBITAMOUNT END) ELSE 0 END), 0) AS UnallFuel,
                    COALESCE(SUM(CASE WHEN SYSTEMTYPE IN (3, 7, 8) THEN (CASE WHEN TRANTYPE = 'CE' THEN DEBITAMOUNT - CREDITAMOUNT ELSE CREDITAMOUNT - DEBITAMOUNT END) ELSE 0 END), 0) AS UnallTruckstop,
                    COALESCE(SUM(CASE WHEN TRANTYPE IN ('CE', 'CC') THEN DEBITAMOUNT - CREDITAMOUNT 
                                      WHEN TRANTYPE = 'DE' AND (SYSTEMTYPE != 1 OR SYSTEMTYPE IS NULL) THEN CREDITAMOUNT - DEBITAMOUNT 
                                      ELSE 0 END), 0) AS TotalUnallocated
                FROM unalltrans
                WHERE ACCOUNT = @SubCode";

            // This is the same single-row aggregate shape as the balances query. For fuel and
            // truckstop, 'CE' rows count as debit minus credit and all other types count as credit
            // minus debit. TotalUnallocated is computed on its own rules, so it need not equal the
            // sum of the three per-system figures. For example, a SYSTEMTYPE 2 row of any type
            // other than CE, CC or DE adds to UnallFuel but not to the total.
            var unallocatedResult = await connection.QueryFirstOrDefaultAsync<dynamic>(unallocatedQuery, new { SubCode = subCode });

            // Each figure is unboxed from the dynamic row. The ?? 0 fallback covers a missing row
            // or a NULL column.
            var unallocated = new
            {
                UnallTransport = (decimal)(unallocatedResult?.UnallTransport ?? 0),
                UnallFuel = (decimal)(unallocatedResult?.UnallFuel ?? 0),
                UnallTruckstop = (decimal)(unallocatedResult?.UnallTruckstop ?? 0),
                TotalUnallocated = (decimal)(unallocatedResult?.TotalUnallocated ?? 0)
            };

            // These gross figures are the raw audittrans sums before unallocated amounts are taken
            // off. They are returned unchanged as the fields ending in Gross.
            decimal transportBal = (decimal)(balancesResult?.TransportBalance ?? 0);
            decimal fuelBal = (decimal)(balancesResult?.FuelBalance ?? 0);
            decimal truckstopBal = (decimal)(balancesResult?.TruckstopBalance ?? 0);

            // Each net balance is its gross minus the unallocated amount for the same system. A
            // transport gross of 10,000 with 1,500 unallocated gives txBal 8,500.
            decimal txBal = transportBal - unallocated.UnallTransport;
            decimal fuBal = fuelBal - unallocated.UnallFuel;
            decimal tkStopBal = truckstopBal - unallocated.UnallTruckstop;
            // Transport counts as positive, and fuel and truckstop are subtracted from it. With
            // txBal 8,500, fuBal 3,000 and tkStopBal 500, the current balance is 5,000. The result
            // goes negative once fuel and truckstop together exceed transport.
            decimal calculatedCurrentBalance = txBal - fuBal - tkStopBal;

            // The same object is placed at the top level of the response and also nested in the
            // subcontractor block, so when a company row exists both copies carry identical
            // figures.
            var balances = new
            {
                TransportBalance = txBal,
                FuelBalance = fuBal,
                TruckstopBalance = tkStopBal,
                TotalUnallocated = unallocated.TotalUnallocated,
                UnallTransport = unallocated.UnallTransport,
                UnallFuel = unallocated.UnallFuel,
                UnallTruckstop = unallocated.UnallTruckstop,
                TransportBalanceGross = transportBal,
                FuelBalanceGross = fuelBal,
                TruckstopBalanceGross = truckstopBal,
                CurrentBalance = calculatedCurrentBalance,
                TotalBalanceIncludingOrders = calculatedCurrentBalance
            };

            // 2) Loads Stats (FILTERED by date)
            string loadsStatsQuery = @"
                SELECT 
                    COUNT(*) AS TotalLoads,
                    SUM(CASE WHEN SINVOICED = 'Y' THEN 1 ELSE 0 END) AS InvoicedLoads,
                    SUM(CASE WHEN SINVOICED != 'Y' AND RECEIVED = 'Y' THEN 1 ELSE 0 END) AS ProcessingLoads,
                    SUM(CASE WHEN SINVOICED != 'Y' AND RECEIVED != 'Y' AND OFFLOADED = 'Y' THEN 1 ELSE 0 END) AS OffloadedLoads,
                    SUM(CASE WHEN SINVOICED != 'Y' AND RECEIVED != 'Y' AND OFFLOADED != 'Y' AND LOADED = 'Y' THEN 1 ELSE 0 END) AS InTransitLoads,
                    SUM(CASE WHEN SINVOICED != 'Y' AND RECEIVED != 'Y' AND OFFLOADED != 'Y' AND LOADED != 'Y' AND ALLOCATED = 'Y' THEN 1 ELSE 0 END) AS PlannedLoads,
                    COALESCE(SUM(CASE WHEN OFFLOADED = 'Y' THEN COALESCE(NULLIF(SINVTONS, 0), NULLIF(OFFMASS, 0), NULLIF(LOADMASS, 0), 0) ELSE 0 END), 0) AS TotalOffloadedTonnes,
                    COALESCE(SUM(COALESCE(SINVSUBT, 0)), 0) AS TotalSubRevenue
                FROM loadcons
                WHERE SUBCODE = @SubCode " + loadDateClause;
            
            // The start bound is sent as a "yyyy-MM-dd" string; the end bound keeps its time of
            // day, so against a datetime column rows later on the end day are included. When the
            // filter is off these parameters are passed but not referenced.
            var loadsStats = await connection.QueryFirstOrDefaultAsync<dynamic>(
                loadsStatsQuery,
                new { SubCode = subCode, StartDate = parsedStart.ToString("yyyy-MM-dd"), EndDate = parsedEnd.ToString("yyyy-MM-dd HH:mm:ss") }
            );

            // 3) Recent Loads List (up to 500 for exhaustive historical reporting)
            string loadsListQuery = @"
                SELECT 
                    LOADCONNO AS LoadconNo,
                    ALLOCATED AS Allocated,
                    LOADED AS Loaded,
                    OFFLOADED AS Offloaded,
                    RECEIVED AS Received,
                    SINVOICED AS SInvoiced,
                    ALLOCATEDDATE AS AllocatedDate,
                    LOADEDDATE AS LoadedDate,
                    OFFLOADEDDATE AS OffloadedDate,
                    RECEIVEDDATE AS ReceivedDate,
                    SINVOICEDDATE AS SInvoicedDate,
                    SINVOICENO AS SInvoiceNo,
                    REGNO AS RegNo,
                    DRIVER AS Driver,
                    COALESCE(NULLIF(SINVTONS, 0), NULLIF(OFFMASS, 0), NULLIF(LOADMASS, 0), 0) AS Tonnage,
                    COALESCE(KILOREADING, 0) AS StartKilos,
                    COALESCE(KILOOFFLOAD, 0) AS EndKilos,
                    COALESCE(TOTALKILO, 0) AS TotalKilos,
                    COALESCE(SINVRATE, 0) AS SubRate,
                    COALESCE(SINVSUBT, 0) AS SubTotal,
                    INVLOADING AS LoadingPoint,
                    INVOFFLOADING AS OffloadingPoint
                FROM loadcons
                WHERE SUBCODE = @SubCode " + loadDateClause + @"
                ORDER BY COALESCE(ALLOCATEDDATE, OFFLOADEDDATE, LOADEDDATE) DESC, LOADCONNO DESC
                LIMIT 500";
            
            // Loads are listed newest first by the same coalesced date the filter uses, with
            // LOADCONNO breaking ties. When filtering, loads with all three dates NULL fail the
            // comparison and are excluded. Without a filter they sort last, because MySQL and
            // MariaDB place NULLs last in descending order. ToList materialises the rows before
            // the next query reuses the connection.
            var recentLoads = (await connection.QueryAsync<dynamic>(
                loadsListQuery,
                new { SubCode = subCode, StartDate = parsedStart.ToString("yyyy-MM-dd"), EndDate = parsedEnd.ToString("yyyy-MM-dd HH:mm:ss") }
            )).ToList();

            // 4) Diesel Stats (FILTERED by date)
            string dieselStatsQuery = @"
                SELECT 
                    COUNT(*) AS TotalOrders,
                    COALESCE(SUM(CASE WHEN INVOICED = 'Y' THEN COALESCE(INVOICELITERS, ORDERLITER, 0) ELSE COALESCE(ORDERLITER, 0) END), 0) AS TotalLiters,
                    COALESCE(SUM(CASE WHEN INVOICED = 'Y' THEN COALESCE(INVOICEAMOUNT, ORDERAMOUNT, 0) ELSE COALESCE(ORDERAMOUNT, 0) END), 0) AS TotalAmount,
                    SUM(CASE WHEN INVOICED = 'Y' THEN 1 ELSE 0 END) AS InvoicedOrders
                FROM dieseltrans
                WHERE SUBCODE = @SubCode " + dieselDateClause;
            
            // For amounts and litres, invoiced values take precedence once INVOICED is 'Y', with
            // order values as the fallback. An invoiced order with INVOICELITERS NULL and
            // ORDERLITER 200 counts as 200 litres.
            var dieselStats = await connection.QueryFirstOrDefaultAsync<dynamic>(
                dieselStatsQuery,
                new { SubCode = subCode, StartDate = parsedStart.ToString("yyyy-MM-dd"), EndDate = parsedEnd.ToString("yyyy-MM-dd") }
            );

            // 5) Diesel Orders (up to 500)
            string dieselOrdersQuery = @"
                SELECT 
                    ODERNO AS OrderNo,
                    ORDERDATE AS OrderDate,
                    ORDERTIME AS OrderTime,
                    HORSEREGNO AS HorseRegNo,
                    FLEETNO AS FleetNo,
                    DEPOTCODE AS DepotCode,
                    COALESCE(MERCHANTNAME, DEPOTCODE) AS DepotName,
                    ODOREADING AS OdometerReading,
                    CASE WHEN INVOICED = 'Y' THEN COALESCE(INVOICELITERS, ORDERLITER, 0) ELSE COALESCE(ORDERLITER, 0) END AS Liters,
                    CASE WHEN INVOICED = 'Y' THEN COALESCE(INVOICEPRICE, DEPOTPRICE, 0) ELSE COALESCE(DEPOTPRICE, 0) END AS PricePerLiter,
                    CASE WHEN INVOICED = 'Y' THEN COALESCE(INVOICEAMOUNT, ORDERAMOUNT, 0) ELSE COALESCE(ORDERAMOUNT, 0) END AS TotalAmount,
                    INVOICED AS Invoiced
                FROM dieseltrans
                WHERE SUBCODE = @SubCode " + dieselDateClause + @"
                ORDER BY ORDERDATE DESC, ORDERTIME DESC
                LIMIT 500";
            
            // Orders are sorted by ORDERDATE and then ORDERTIME, both descending, so the latest
            // order of a day comes first. The per-row Liters, PricePerLiter and TotalAmount follow
            // the same invoiced-over-order precedence as the diesel stats.
            var recentDiesel = (await connection.QueryAsync<dynamic>(
                dieselOrdersQuery,
                new { SubCode = subCode, StartDate = parsedStart.ToString("yyyy-MM-dd"), EndDate = parsedEnd.ToString("yyyy-MM-dd") }
            )).ToList();

            // 6) Washbay / Truckstop Stats (FILTERED by date)
            string washbayStatsQuery = @"
                SELECT 
                    COUNT(*) AS TotalOrders,
                    COALESCE(SUM(COALESCE(AMOUNT, CINVEXCL, 0)), 0) AS TotalAmount,
                    SUM(CASE WHEN CINVOICED = 'Y' THEN 1 ELSE 0 END) AS InvoicedOrders
                FROM washbaytrans
                WHERE SUBCODE = @SubCode " + washbayDateClause + @" AND CANCELORDER != 'Y'";
            
            // Cancelled orders are excluded with CANCELORDER != 'Y'. A row whose CANCELORDER is
            // NULL also fails that comparison in SQL, so it is left out of the stats as well. Each
            // amount uses AMOUNT first, then CINVEXCL, then 0.
            var washbayStats = await connection.QueryFirstOrDefaultAsync<dynamic>(
                washbayStatsQuery,
                new { SubCode = subCode, StartDate = parsedStart.ToString("yyyy-MM-dd"), EndDate = parsedEnd.ToString("yyyy-MM-dd") }
            );

            // 7) Washbay / Truckstop Orders (up to 500)
            string washbayOrdersQuery = @"
                SELECT 
                    w.ORDERNO AS OrderNo,
                    w.ORDERDATE AS OrderDate,
                    w.HORSEREGNO AS HorseRegNo,
                    w.FLEETNO AS FleetNo,
                    w.DEPOTCODE AS DepotCode,
                    COALESCE(d.DEPOTNAME, w.DEPOTCODE) AS DepotName,
                    COALESCE(wt.NAME, 'Wash / Truckstop') AS WashType,
                    COALESCE(w.AMOUNT, w.CINVEXCL, 0) AS Amount,
                    COALESCE(w.CINVINCL, 0) AS AmountIncl,
                    w.CINVOICED AS Invoiced,
                    w.CANCELORDER AS Cancelled,
                    w.DOCKET AS Docket
                FROM washbaytrans w
                LEFT JOIN washbay_depots d ON d.DEPOTCODE = w.DEPOTCODE
                LEFT JOIN washordertypes wot ON wot.ORDERNO = w.ORDERNO
                LEFT JOIN washtypes wt ON wt.NO = wot.WASHTYPE
                WHERE w.SUBCODE = @SubCode " + washbayDateClause + @"
                ORDER BY w.ORDERDATE DESC, w.ORDERNO DESC
                LIMIT 500";
            
            // Unlike the stats query, the list keeps cancelled orders and exposes the flag as
            // Cancelled, so its rows and the stats can disagree. The LEFT JOINs keep orders that
            // have no depot or wash type, falling back to the depot code and 'Wash / Truckstop'.
            // An order with several washordertypes rows appears once per row, and each copy counts
            // toward the 500 limit.
            var recentWashbay = (await connection.QueryAsync<dynamic>(
                washbayOrdersQuery,
                new { SubCode = subCode, StartDate = parsedStart.ToString("yyyy-MM-dd"), EndDate = parsedEnd.ToString("yyyy-MM-dd") }
            )).ToList();

            // 8) Recent Invoices (FILTERED by date)
            string invoiceStatsQuery = @"
                SELECT 
                    COUNT(*) AS TotalInvoices,
                    COALESCE(SUM(SUBTOTAL), 0) AS TotalInvoicedAmount
                FROM audittrans
                WHERE ACCOUNT = @SubCode AND SYSTEMTYPE = 1 AND TRANTYPE = 'CI'
                  " + (filterByDate ? "AND TRANDATE >= @StartDate AND TRANDATE <= @EndDate" : "");

            // Invoices are audittrans rows with SYSTEMTYPE 1 and TRANTYPE 'CI', summed on SUBTOTAL
            // and filtered on TRANDATE. With no matching rows, the count is 0 and COALESCE turns
            // the empty sum into 0.
            var invoiceStats = await connection.QueryFirstOrDefaultAsync<dynamic>(
                invoiceStatsQuery,
                new { SubCode = subCode, StartDate = parsedStart.ToString("yyyy-MM-dd"), EndDate = parsedEnd.ToString("yyyy-MM-dd") }
            );

            // 9) Recent Remittances (FILTERED by date)
            string remittanceStatsQuery = @"
                SELECT 
                    COUNT(*) AS TotalRemittances,
                    COALESCE(SUM(SUBTOTAL), 0) AS TotalRemittanceAmount
                FROM audittrans
                WHERE ACCOUNT = @SubCode AND SYSTEMTYPE = 1 AND TRANTYPE = 'CE'
                  " + (filterByDate ? "AND TRANDATE >= @StartDate AND TRANDATE <= @EndDate" : "");

            // Remittances use the same shape with TRANTYPE 'CE'. Their figures are merged with the
            // invoice figures into the single subInvoiceStatistics block of the response.
            var remittanceStats = await connection.QueryFirstOrDefaultAsync<dynamic>(
                remittanceStatsQuery,
                new { SubCode = subCode, StartDate = parsedStart.ToString("yyyy-MM-dd"), EndDate = parsedEnd.ToString("yyyy-MM-dd") }
            );

            // A missing company row gives a null subcontractor, while balances and activity are
            // still returned. The three address lines are joined with single spaces and trimmed:
            // empty lines at either end disappear, but an empty middle line leaves a double space.
            // CurrentBalance is the calculated figure, and the value held on the record is exposed
            // separately as StoredBalance. The direct decimal casts rely on the query's COALESCE
            // having already replaced NULL balances and limits with 0.
            var subInfo = company == null ? null : new
            {
                SubCode = (string)company.SubCode,
                CompanyName = (string)company.CompanyName,
                ContactPerson = (string)(company.ContactPerson ?? ""),
                Telephone = (string)(company.Telephone ?? ""),
                RegistrationNo = (string)(company.RegistrationNo ?? ""),
                VatNo = (string)(company.VatNo ?? ""),
                Address = string.Format("{0} {1} {2}", company.Address1 ?? "", company.Address2 ?? "", company.Address3 ?? "").Trim(),
                AddressCode = (string)(company.AddressCode ?? ""),
                BankName = (string)(company.BankName ?? ""),
                AccountNo = (string)(company.AccountNo ?? ""),
                CurrentBalance = calculatedCurrentBalance,
                StoredBalance = (decimal)company.CurrentBalance,
                CreditLimit = (decimal)company.CreditLimit,
                OrderBalance = (decimal)company.OrderBalance,
                IsSuspended = (string)(company.Suspended ?? "N") == "Y",
                Balances = balances
            };

            // Every count and amount falls back to 0 when its row or column is null. The SUM(CASE
            // ...) counts have no COALESCE, so they are NULL when nothing matches and become 0
            // here. A date range with no loads gives TotalLoads 0 and InvoicedLoads 0, and the
            // list fields stay as empty lists.
            return Ok(new
            {
                subcontractor = subInfo,
                balances = balances,
                loadStatistics = new 
                {
                    TotalLoads = (int)(loadsStats?.TotalLoads ?? 0),
                    InvoicedLoads = (int)(loadsStats?.InvoicedLoads ?? 0),
                    ProcessingLoads = (int)(loadsStats?.ProcessingLoads ?? 0),
                    OffloadedLoads = (int)(loadsStats?.OffloadedLoads ?? 0),
                    InTransitLoads = (int)(loadsStats?.InTransitLoads ?? 0),
                    PlannedLoads = (int)(loadsStats?.PlannedLoads ?? 0),
                    TotalOffloadedTonnes = (decimal)(loadsStats?.TotalOffloadedTonnes ?? 0),
                    TotalSubRevenue = (decimal)(loadsStats?.TotalSubRevenue ?? 0)
                },
                recentLoads = recentLoads,
                dieselStatistics = new
                {
                    TotalOrders = (int)(dieselStats?.TotalOrders ?? 0),
                    TotalLiters = (decimal)(dieselStats?.TotalLiters ?? 0),
                    TotalAmount = (decimal)(dieselStats?.TotalAmount ?? 0),
                    InvoicedOrders = (int)(dieselStats?.InvoicedOrders ?? 0)
                },
                recentDiesel = recentDiesel,
                washbayStatistics = new
                {
                    TotalOrders = (int)(washbayStats?.TotalOrders ?? 0),
                    TotalAmount = (decimal)(washbayStats?.TotalAmount ?? 0),
                    InvoicedOrders = (int)(washbayStats?.InvoicedOrders ?? 0)
                },
                recentWashbay = recentWashbay,
                subInvoiceStatistics = new
                {
                    TotalInvoices = (int)(invoiceStats?.TotalInvoices ?? 0),
                    TotalInvoicedAmount = (decimal)(invoiceStats?.TotalInvoicedAmount ?? 0),
                    TotalRemittances = (int)(remittanceStats?.TotalRemittances ?? 0),
                    TotalRemittanceAmount = (decimal)(remittanceStats?.TotalRemittanceAmount ?? 0)
                }
            });
        }
    }
}
