/*
 * Returns one page of detail rows for a provisions report drilldown, together with a match count
 * and summed excl, VAT and incl amounts over all matches. Each page is drawn from transport loads,
 * transport credit notes, diesel orders, washbay orders or maintenance jobcards. Query values pick
 * the section, fleet, client or supplier side, invoice status, timeframe and a free-text search.
 * Each choice becomes a fixed SQL text fragment, spliced into a count query and a page query that
 * share the same filters and bound values. Every branch fills the same locals, which the one
 * response at the end returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Dapper;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class ProvisionsReportController : ControllerBase
    {
        /// <summary>
        /// Values are compared without regard to case. A status or timeframe value that is not
        /// recognized adds no filter, so timeframe=foo behaves like all. A section that matches no
        /// branch falls through to the final response with zero totals and an empty list.
        /// </summary>
        [HttpGet("drilldown")]
        public async Task<IActionResult> GetDrilldown(
            [FromQuery] DateTime startDate,
            [FromQuery] DateTime endDate,
            [FromQuery] string section = "Transport",
            [FromQuery] string fleetType = "All",
            [FromQuery] string side = "clients",
            [FromQuery] string status = "all",
            [FromQuery] string timeframe = "all",
            [FromQuery] string? search = null,
            [FromQuery] int page = 1,
            [FromQuery] int pageSize = 50)
        {
            // Opening the connection and running the queries both sit inside this try, so a
            // database or conversion failure ends in the 500 body of the catch rather than leaving
            // the action.
            try
            {
                // A missing or unparseable startDate binds to the DateTime default value.
                if (startDate == default) 
                {
                    // The range then starts on day 1 of the current month by the server's local
                    // clock.
                    startDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
                }
                // A missing endDate is taken from startDate after startDate may have been
                // defaulted.
                if (endDate == default)
                {
                    // DaysInMonth gives the last day of the start month, so a start in a 30-day
                    // month ends on day 30 and leap-year February ends on day 29. An end given
                    // earlier than the start is kept, and BETWEEN then matches nothing.
                    endDate = new DateTime(startDate.Year, startDate.Month, DateTime.DaysInMonth(startDate.Year, startDate.Month));
                }

                // Zero and negative page numbers move to the first page.
                if (page < 1) page = 1;
                // Sizes outside 1 to 200 fall back to 50 rather than being clamped, so
                // pageSize=500 yields 50 rows, not 200.
                if (pageSize < 1 || pageSize > 200) pageSize = 50;

                // The using declaration disposes the connection when the action returns, including
                // on the early empty return and on the catch path.
                using var conn = _dbConnectionFactory.CreateConnection();
                
                // Gives the number of rows that OFFSET skips. Page 3 with pageSize 50 gives offset
                // 100, so rows 101 to 150 of the ordered result come back. A page past the end
                // returns an empty list, while TotalCount still counts every match.
                int offset = (page - 1) * pageSize;
                // These starting values are what the response carries when no section branch runs:
                // zero count, zero totals and no items.
                var items = new List<ProvisionsDetailItemDto>();
                int totalCount = 0;
                decimal totalExcl = 0;
                decimal totalVat = 0;
                decimal totalIncl = 0;

                // A null search becomes empty and surrounding spaces are trimmed, so a
                // whitespace-only search adds no filter. The trimmed text is also what goes into
                // the %text% pattern.
                string cleanSearch = (search ?? "").Trim();
                // Any side other than suppliers, unrecognized values included, is treated as the
                // clients side.
                bool isSuppliersSide = side.Equals("suppliers", StringComparison.OrdinalIgnoreCase);
                // Both spellings, with and without the space, set a fleet flag. Any other value,
                // such as All, sets neither flag, so no fleet condition is added except where a
                // section adds its own default.
                bool isOwnFleetFilter = fleetType.Equals("OwnFleet", StringComparison.OrdinalIgnoreCase) || fleetType.Equals("Own Fleet", StringComparison.OrdinalIgnoreCase);
                bool isSubsFleetFilter = fleetType.Equals("SubsFleet", StringComparison.OrdinalIgnoreCase) || fleetType.Equals("Subs Fleet", StringComparison.OrdinalIgnoreCase);

                // Non-transport sections are empty for the clients side with the own fleet filter
                if (!isSuppliersSide && isOwnFleetFilter)
                {
                    // The early return builds the same response shape as the end of the method and
                    // echoes the request values. The connection has been created by this point,
                    // but no query runs.
                    if (section.Equals("Diesel", StringComparison.OrdinalIgnoreCase) || 
                        section.Equals("Washbay", StringComparison.OrdinalIgnoreCase) || 
                        section.Equals("Maintenance", StringComparison.OrdinalIgnoreCase))
                    {
                        return Ok(new ProvisionsDrilldownResponse { 
                            Section = section, 
                            FleetType = fleetType, 
                            Side = side, 
                            Status = status, 
                            Timeframe = timeframe, 
                            TotalCount = 0, 
                            TotalExcl = 0, 
                            TotalVat = 0, 
                            TotalIncl = 0, 
                            Page = page, 
                            PageSize = pageSize, 
                            Items = new List<ProvisionsDetailItemDto>() 
                        });
                    }
                }

                // StartsWith also covers the exact match, so any section that begins with
                // Transport in any case takes this branch. The rows are still labelled
                // 'Transport'.
                if (section.Equals("Transport", StringComparison.OrdinalIgnoreCase) || section.StartsWith("Transport", StringComparison.OrdinalIgnoreCase))
                {
                    // Fleet is decided from SUBCODE: '999999', NULL or blank counts as Own Fleet,
                    // and anything else as Subs Fleet. The page queries use the same test for the
                    // FleetType column, so the filter and the label agree.
                    string fleetFilter = isOwnFleetFilter 
                        ? "AND (l.SUBCODE = '999999' OR l.SUBCODE IS NULL OR TRIM(l.SUBCODE) = '')" 
                        : isSubsFleetFilter 
                            ? "AND (l.SUBCODE != '999999' AND l.SUBCODE IS NOT NULL AND TRIM(l.SUBCODE) != '')" 
                            : "";

                    // The @Search parameter is always bound as %text%, so each column matches the
                    // text anywhere in its value. The fragment uses the c and s aliases, which
                    // both transport queries join, so it works for credit notes and loads alike.
                    string searchFilter = string.IsNullOrEmpty(cleanSearch) ? "" : @"AND (CAST(l.LOADCONNO AS CHAR) LIKE @Search 
                               OR l.REGNO LIKE @Search 
                               OR l.DEBCODE LIKE @Search 
                               OR c.DEB_NAME LIKE @Search 
                               OR l.CINVOICENO LIKE @Search 
                               OR l.SINVOICENO LIKE @Search 
                               OR s.CRNAME LIKE @Search)";

                    // The account follows the side: the sub code with the creditor name, or the
                    // debtor code with the client name. When the joined name row is missing, the
                    // name falls back to the raw code and then to a fixed label.
                    string accountCodeCol = isSuppliersSide ? "COALESCE(l.SUBCODE, '')" : "COALESCE(l.DEBCODE, '')";
                    string accountNameCol = isSuppliersSide ? "COALESCE(s.CRNAME, l.SUBCODE, 'Subcontractor')" : "COALESCE(c.DEB_NAME, l.DEBCODE, 'Customer')";

                    // Transport credit notes come from audit transactions linked to loads rather
                    // than from the loads table, so this branch has its own count query and page
                    // query.
                    if (status.Equals("credit_notes", StringComparison.OrdinalIgnoreCase))
                    {
                        // Supplier credit notes use the CC and CCN transaction types and client
                        // ones use DC and DCN. This takes the place of the invoice-status filter
                        // used for loads, and the date range is applied to the transaction date.
                        string tranTypeFilter = isSuppliersSide ? "a.TRANTYPE IN ('CC', 'CCN')" : "a.TRANTYPE IN ('DC', 'DCN')";
                        string tfFilter = "";
                        // The timeframe here tests the linked load's loaded date, on top of the
                        // range already required of the transaction date.
                        if (timeframe.Equals("current", StringComparison.OrdinalIgnoreCase))
                        {
                            tfFilter = "AND l.LOADEDDATE BETWEEN @StartDate AND @EndDate";
                        }
                        else if (timeframe.Equals("not_current", StringComparison.OrdinalIgnoreCase))
                        {
                            // The explicit IS NULL keeps loads with no loaded date, which NULL <
                            // @StartDate on its own would not match.
                            tfFilter = "AND (l.LOADEDDATE < @StartDate OR l.LOADEDDATE IS NULL)";
                        }

                        // 1. Get counts and totals
                        var countSql = $@"
                            SELECT 
                                COUNT(DISTINCT a.AUTONO) as TotalCount,
                                SUM(COALESCE(a.SUBTOTAL, a.DEBITAMOUNT + a.CREDITAMOUNT, 0)) as TotalExcl,
                                SUM(COALESCE(a.VATAMOUNT, 0)) as TotalVat,
                                SUM(COALESCE(a.DEBITAMOUNT + a.CREDITAMOUNT, a.SUBTOTAL, 0)) as TotalIncl
                            FROM audittrans a
                            JOIN loadcons l ON (a.LOADDIESELORDER = l.LOADCONNO OR (a.TRANNO = l.CINVOICENO AND NOT EXISTS (SELECT 1 FROM loadcons l2 WHERE l2.LOADCONNO = a.LOADDIESELORDER)))
                            LEFT JOIN clients c ON l.DEBCODE = c.DEB_CODE
                            LEFT JOIN subgeneralinfo s ON l.SUBCODE = s.CRNUMBER
                            WHERE {tranTypeFilter}
                              AND a.TRANDATE BETWEEN @StartDate AND @EndDate
                              {fleetFilter}
                              {tfFilter}
                              {searchFilter};";

                        // The start loses any time part and the end is the last second of its
                        // day. BETWEEN is inclusive at both ends, so any time on the last day counts.
                        var countRes = await conn.QueryFirstOrDefaultAsync<dynamic>(countSql, new { StartDate = startDate.Date, EndDate = endDate.Date.AddDays(1).AddSeconds(-1), Search = $"%{cleanSearch}%" });
                        // countRes is a single row holding the count and the three sums over every
                        // match, not just one page. A transaction links to a load when
                        // LOADDIESELORDER equals LOADCONNO. Only when no load carries that number
                        // does it match TRANNO against the load's client invoice number. A NULL
                        // LOADDIESELORDER finds no l2 row, so it always uses the invoice match.
                        // Excl prefers SUBTOTAL and incl prefers debit plus credit. A NULL in
                        // either addend makes that sum NULL, so the next choice applies.
                        if (countRes != null)
                        {
                            // With no matching rows, COUNT gives 0 and each SUM gives NULL. The
                            // NULL arrives as null and becomes 0 here. Convert turns whatever
                            // numeric type comes back into int or decimal.
                            totalCount = Convert.ToInt32(countRes.TotalCount ?? 0);
                            totalExcl = Convert.ToDecimal(countRes.TotalExcl ?? 0);
                            totalVat = Convert.ToDecimal(countRes.TotalVat ?? 0);
                            totalIncl = Convert.ToDecimal(countRes.TotalIncl ?? 0);
                        }

                        // 2. Fetch paginated items
                        var sql = $@"
                            SELECT 
                                CAST(a.AUTONO AS CHAR) AS Id,
                                CAST(COALESCE(l.LOADCONNO, a.LOADDIESELORDER, a.AUTONO) AS CHAR) AS OrderNo,
                                a.TRANDATE AS OrderDate,
                                COALESCE(l.OFFLOADEDDATE, l.LOADEDDATE, a.TRANDATE) AS DeliveryDate,
                                'Transport' AS Section,
                                CASE WHEN (l.SUBCODE = '999999' OR l.SUBCODE IS NULL OR TRIM(l.SUBCODE) = '') THEN 'Own Fleet' ELSE 'Subs Fleet' END AS FleetType,
                                '{(isSuppliersSide ? "Suppliers" : "Clients")}' AS Side,
                                CASE WHEN (l.LOADEDDATE BETWEEN @StartDate AND @EndDate) THEN 'Current' ELSE 'Not Current' END AS Timeframe,
                                COALESCE(l.REGNO, '') AS RegNo,
                                COALESCE(l.fleetno, '') AS FleetNo,
                                {accountCodeCol} AS AccountCode,
                                {accountNameCol} AS AccountName,
                                CONCAT('Credit Note #', a.TRANNO, ' - Load #', COALESCE(l.LOADCONNO, a.LOADDIESELORDER, 0)) AS Description,
                                1 AS IsInvoiced,
                                a.TRANNO AS InvoiceNo,
                                a.TRANDATE AS InvoiceDate,
                                1 AS IsCreditNote,
                                0 AS IsProvision,
                                COALESCE(l.OFFLOADMASS, l.CINVTONS, 1) AS Quantity,
                                'Credit' AS UnitMeasure,
                                COALESCE(a.SUBTOTAL, a.DEBITAMOUNT + a.CREDITAMOUNT, 0) AS UnitRate,
                                COALESCE(a.SUBTOTAL, a.DEBITAMOUNT + a.CREDITAMOUNT, 0) AS AmountExcl,
                                COALESCE(a.VATAMOUNT, 0) AS VatAmount,
                                COALESCE(a.DEBITAMOUNT + a.CREDITAMOUNT, a.SUBTOTAL, 0) AS AmountIncl,
                                'Credit Note' AS StatusLabel
                            FROM audittrans a
                            JOIN loadcons l ON (a.LOADDIESELORDER = l.LOADCONNO OR (a.TRANNO = l.CINVOICENO AND NOT EXISTS (SELECT 1 FROM loadcons l2 WHERE l2.LOADCONNO = a.LOADDIESELORDER)))
                            LEFT JOIN clients c ON l.DEBCODE = c.DEB_CODE
                            LEFT JOIN subgeneralinfo s ON l.SUBCODE = s.CRNUMBER
                            WHERE {tranTypeFilter}
                              AND a.TRANDATE BETWEEN @StartDate AND @EndDate
                              {fleetFilter}
                              {tfFilter}
                              {searchFilter}
                            ORDER BY a.TRANDATE DESC, a.AUTONO DESC
                            LIMIT @PageSize OFFSET @Offset;";

                        // The page query repeats the count query's joins and WHERE text, so the
                        // page is a slice of the rows the totals cover. Rows are ordered by
                        // transaction date and then AUTONO, newest first, which gives a stable
                        // order for LIMIT/OFFSET. OrderNo falls back from the load number to the
                        // transaction's order reference and then to AUTONO. Quantity is 1 when the
                        // load has no offloaded mass or invoiced tons.
                        var data = await conn.QueryAsync<ProvisionsDetailItemDto>(sql, new
                        {
                            StartDate = startDate.Date,
                            EndDate = endDate.Date.AddDays(1).AddSeconds(-1),
                            Search = $"%{cleanSearch}%",
                            PageSize = pageSize,
                            Offset = offset
                        });
                        // Every credit-note row has IsInvoiced and IsCreditNote set to 1 and
                        // IsProvision set to 0. The date range bound here is the same as the one
                        // used by the count.
                        items = data.ToList();
                    }
                    else
                    {
                        // For loads, the timeframe is judged on the loaded date.
                        string tfFilter = "";
                        if (timeframe.Equals("current", StringComparison.OrdinalIgnoreCase))
                        {
                            tfFilter = "AND l.LOADEDDATE BETWEEN @StartDate AND @EndDate";
                        }
                        else if (timeframe.Equals("not_current", StringComparison.OrdinalIgnoreCase))
                        {
                            // Loads with no loaded date drop out here, because NULL < @StartDate
                            // is not true. The credit-note branch keeps them.
                            tfFilter = "AND l.LOADEDDATE < @StartDate";
                        }

                        // Status filter
                        string tranTypeFilter = "";
                        // Status picks invoiced, provision or, for any other value including all,
                        // loads that were either loaded in the range or invoiced in the range on
                        // the chosen side.
                        if (status.Equals("invoiced", StringComparison.OrdinalIgnoreCase))
                        {
                            // Invoiced requires the side's flag to be 'Y', a non-empty invoice
                            // number and an invoice date inside the range.
                            tranTypeFilter = isSuppliersSide 
                                ? "AND l.SINVOICED = 'Y' AND l.SINVOICENO IS NOT NULL AND l.SINVOICENO != '' AND l.SINVOICEDDATE BETWEEN @StartDate AND @EndDate" 
                                : "AND l.CINVOICED = 'Y' AND l.CINVOICENO IS NOT NULL AND l.CINVOICENO != '' AND l.CINVOICEDDATE BETWEEN @StartDate AND @EndDate";
                        }
                        else if (status.Equals("provision", StringComparison.OrdinalIgnoreCase))
                        {
                            // Provision is the complement of invoiced without the date check: the
                            // flag is not 'Y' (NULL counts as 'N') or the number is missing or
                            // empty. It adds no date condition of its own, so with timeframe all
                            // it covers loads of any date.
                            tranTypeFilter = isSuppliersSide 
                                ? "AND (COALESCE(l.SINVOICED, 'N') != 'Y' OR l.SINVOICENO IS NULL OR l.SINVOICENO = '') AND COALESCE(l.CANCEL, 'N') != 'Y'" 
                                : "AND (COALESCE(l.CINVOICED, 'N') != 'Y' OR l.CINVOICENO IS NULL OR l.CINVOICENO = '') AND COALESCE(l.CANCEL, 'N') != 'Y'";
                        }
                        else
                        {
                            // all
                            tranTypeFilter = isSuppliersSide
                                ? "AND ((l.LOADEDDATE BETWEEN @StartDate AND @EndDate) OR (l.SINVOICED = 'Y' AND l.SINVOICEDDATE BETWEEN @StartDate AND @EndDate))"
                                : "AND ((l.LOADEDDATE BETWEEN @StartDate AND @EndDate) OR (l.CINVOICED = 'Y' AND l.CINVOICEDDATE BETWEEN @StartDate AND @EndDate))";
                        }

                        // Amount columns
                        string amountExclCol = isSuppliersSide ? "COALESCE(l.SINVSUBT, 0)" : "COALESCE(l.CINVTOTALEXCL, l.CINVSUBT, 0)";
                        // Amounts come from the supplier or the client invoice columns, depending
                        // on side. Client excl prefers CINVTOTALEXCL and then CINVSUBT. Client
                        // incl falls back to CINVTOTALEXCL when CINVTOTAL is NULL, so such a load
                        // reports its excl amount as incl. VAT defaults to 0.
                        string vatAmountCol = isSuppliersSide ? "COALESCE(l.SINVVAT, 0)" : "COALESCE(l.CINVVAT, 0)";
                        string amountInclCol = isSuppliersSide ? "COALESCE(l.SINVTOTAL, l.SINVSUBT, 0)" : "COALESCE(l.CINVTOTAL, l.CINVTOTALEXCL, 0)";
                        // Invoice number and date come from the chosen side's columns and can be
                        // NULL on provision rows.
                        string invNoCol = isSuppliersSide ? "l.SINVOICENO" : "l.CINVOICENO";
                        string invDateCol = isSuppliersSide ? "l.SINVOICEDDATE" : "l.CINVOICEDDATE";
                        // This is the invoiced status test without its date check. It is spliced
                        // into IsInvoiced, IsProvision and StatusLabel in the page query, so those
                        // three always agree for a row.
                        string isInvoicedCol = isSuppliersSide 
                            ? "CASE WHEN (l.SINVOICED = 'Y' AND l.SINVOICENO IS NOT NULL AND l.SINVOICENO != '') THEN 1 ELSE 0 END" 
                            : "CASE WHEN (l.CINVOICED = 'Y' AND l.CINVOICENO IS NOT NULL AND l.CINVOICENO != '') THEN 1 ELSE 0 END";

                        // 1. Get counts and totals
                        var countSql = $@"
                            SELECT 
                                COUNT(*) as TotalCount,
                                SUM({amountExclCol}) as TotalExcl,
                                SUM({vatAmountCol}) as TotalVat,
                                SUM({amountInclCol}) as TotalIncl
                            FROM loadcons l
                            LEFT JOIN clients c ON l.DEBCODE = c.DEB_CODE
                            LEFT JOIN subgeneralinfo s ON l.SUBCODE = s.CRNUMBER
                            WHERE COALESCE(l.CANCEL, 'N') != 'Y'
                              {fleetFilter}
                              {tfFilter}
                              {tranTypeFilter}
                              {searchFilter};";

                        // The base WHERE drops cancelled loads for every status, so the cancel
                        // test inside the provision fragment repeats a condition that already
                        // holds. The sums use the same amount expressions that the page shows per
                        // row.
                        var countRes = await conn.QueryFirstOrDefaultAsync<dynamic>(countSql, new { StartDate = startDate.Date, EndDate = endDate.Date.AddDays(1).AddSeconds(-1), Search = $"%{cleanSearch}%" });
                        if (countRes != null)
                        {
                            totalCount = Convert.ToInt32(countRes.TotalCount ?? 0);
                            totalExcl = Convert.ToDecimal(countRes.TotalExcl ?? 0);
                            totalVat = Convert.ToDecimal(countRes.TotalVat ?? 0);
                            totalIncl = Convert.ToDecimal(countRes.TotalIncl ?? 0);
                        }

                        // 2. Fetch paginated items
                        var sql = $@"
                            SELECT 
                                CAST(l.LOADCONNO AS CHAR) AS Id,
                                CAST(l.LOADCONNO AS CHAR) AS OrderNo,
                                l.ALLOCATEDDATE AS OrderDate,
                                COALESCE(l.OFFLOADEDDATE, l.LOADEDDATE) AS DeliveryDate,
                                'Transport' AS Section,
                                CASE WHEN (l.SUBCODE = '999999' OR l.SUBCODE IS NULL OR TRIM(l.SUBCODE) = '') THEN 'Own Fleet' ELSE 'Subs Fleet' END AS FleetType,
                                '{(isSuppliersSide ? "Suppliers" : "Clients")}' AS Side,
                                CASE WHEN (l.LOADEDDATE BETWEEN @StartDate AND @EndDate) THEN 'Current' ELSE 'Not Current' END AS Timeframe,
                                COALESCE(l.REGNO, '') AS RegNo,
                                COALESCE(l.fleetno, '') AS FleetNo,
                                {accountCodeCol} AS AccountCode,
                                {accountNameCol} AS AccountName,
                                CONCAT('Load #', l.LOADCONNO, ' - ', COALESCE(l.ADDINFO1, 'Freight')) AS Description,
                                {isInvoicedCol} AS IsInvoiced,
                                {invNoCol} AS InvoiceNo,
                                {invDateCol} AS InvoiceDate,
                                0 AS IsCreditNote,
                                CASE WHEN ({isInvoicedCol} = 0) THEN 1 ELSE 0 END AS IsProvision,
                                COALESCE(l.OFFLOADMASS, l.CINVTONS, 0) AS Quantity,
                                'Tons' AS UnitMeasure,
                                COALESCE(l.CINVRATE, l.SINVRATE, 0) AS UnitRate,
                                {amountExclCol} AS AmountExcl,
                                {vatAmountCol} AS VatAmount,
                                {amountInclCol} AS AmountIncl,
                                CASE 
                                    WHEN ({isInvoicedCol} = 1) THEN 'Invoiced' 
                                    ELSE 'Provision' 
                                END AS StatusLabel
                            FROM loadcons l
                            LEFT JOIN clients c ON l.DEBCODE = c.DEB_CODE
                            LEFT JOIN subgeneralinfo s ON l.SUBCODE = s.CRNUMBER
                            WHERE COALESCE(l.CANCEL, 'N') != 'Y'
                              {fleetFilter}
                              {tfFilter}
                              {tranTypeFilter}
                              {searchFilter}
                            ORDER BY COALESCE(l.LOADEDDATE, l.ALLOCATEDDATE) DESC, l.LOADCONNO DESC
                            LIMIT @PageSize OFFSET @Offset;";

                        // Loads are listed newest first by loaded date, or by allocated date when
                        // there is no loaded date, with the load number breaking ties for stable
                        // paging. UnitRate prefers the client rate over the supplier rate on
                        // either side. Quantity falls back from offloaded mass to invoiced tons to
                        // 0. The Timeframe label reads Current only when the loaded date is inside
                        // the range, so a NULL date reads Not Current.
                        var data = await conn.QueryAsync<ProvisionsDetailItemDto>(sql, new
                        {
                            StartDate = startDate.Date,
                            EndDate = endDate.Date.AddDays(1).AddSeconds(-1),
                            Search = $"%{cleanSearch}%",
                            PageSize = pageSize,
                            Offset = offset
                        });
                        items = data.ToList();
                    }
                }
                else if (section.Equals("Diesel", StringComparison.OrdinalIgnoreCase))
                {
                    // Diesel orders carry their own SUBCODE. With neither fleet flag set, the
                    // clients side still keeps only subs fleet orders, while the suppliers side
                    // adds no condition. Combined with the early return, client-side diesel rows
                    // are therefore always subs fleet.
                    string fleetFilter = isOwnFleetFilter 
                        ? "AND (d.SUBCODE = '999999' OR d.SUBCODE IS NULL OR TRIM(d.SUBCODE) = '')" 
                        : isSubsFleetFilter 
                            ? "AND (d.SUBCODE != '999999' AND d.SUBCODE IS NOT NULL AND TRIM(d.SUBCODE) != '')" 
                            : !isSuppliersSide ? "AND (d.SUBCODE != '999999' AND d.SUBCODE IS NOT NULL AND TRIM(d.SUBCODE) != '')" : "";

                    // Diesel has no load date, so the timeframe uses the order date. Not current
                    // drops orders that have no order date.
                    string timeframeFilter = "";
                    if (timeframe.Equals("current", StringComparison.OrdinalIgnoreCase))
                    {
                        timeframeFilter = "AND d.ORDERDATE BETWEEN @StartDate AND @EndDate";
                    }
                    else if (timeframe.Equals("not_current", StringComparison.OrdinalIgnoreCase))
                    {
                        timeframeFilter = "AND d.ORDERDATE < @StartDate";
                    }

                    string tranTypeFilter = "";
                    // Supplier invoiced accepts either the 'Y' flag or a non-empty creditor
                    // invoice number. It is dated by CRE_DATE, or by INVOICEDATE only when
                    // CRE_DATE is NULL. Client invoiced needs the flag, a non-empty number and
                    // INVOICEDATE inside the range.
                    if (status.Equals("invoiced", StringComparison.OrdinalIgnoreCase))
                    {
                        tranTypeFilter = isSuppliersSide
                            ? "AND (d.SINVOICED = 'Y' OR (d.CRE_INVNO IS NOT NULL AND d.CRE_INVNO != '')) AND (d.CRE_DATE BETWEEN @StartDate AND @EndDate OR (d.CRE_DATE IS NULL AND d.INVOICEDATE BETWEEN @StartDate AND @EndDate))"
                            : "AND d.INVOICED = 'Y' AND d.INVOICENUMBER IS NOT NULL AND d.INVOICENUMBER != '' AND d.INVOICEDATE BETWEEN @StartDate AND @EndDate";
                    }
                    else if (status.Equals("provision", StringComparison.OrdinalIgnoreCase))
                    {
                        // Supplier provision is the exact negation of the supplier invoiced test
                        // without dates: the flag is not 'Y' and there is no creditor number.
                        // Client provision instead needs only the flag not set or the number
                        // missing.
                        tranTypeFilter = isSuppliersSide
                            ? "AND (COALESCE(d.SINVOICED, 'N') != 'Y' AND (d.CRE_INVNO IS NULL OR d.CRE_INVNO = '')) AND COALESCE(d.CANCELORDER, 'N') != 'Y'"
                            : "AND (COALESCE(d.INVOICED, 'N') != 'Y' OR d.INVOICENUMBER IS NULL OR d.INVOICENUMBER = '') AND COALESCE(d.CANCELORDER, 'N') != 'Y'";
                    }
                    else if (status.Equals("credit_notes", StringComparison.OrdinalIgnoreCase))
                    {
                        // Diesel credit notes are orders with a positive credit amount for the
                        // side, dated inside the range. They are still listed with IsCreditNote 0,
                        // with amounts taken from the invoice and order columns below.
                        tranTypeFilter = isSuppliersSide
                            ? "AND d.SCREDITAMOUNT > 0 AND d.SCREDITDATE BETWEEN @StartDate AND @EndDate"
                            : "AND d.CCREDITAMOUNT > 0 AND d.CCREDITDATE BETWEEN @StartDate AND @EndDate";
                    }

                    // Search covers order number, horse registration, client invoice number, sub
                    // code and creditor name on both sides. The creditor invoice number is not
                    // among the searched columns.
                    string searchFilter = string.IsNullOrEmpty(cleanSearch) ? "" : @"AND (CAST(d.ODERNO AS CHAR) LIKE @Search 
                               OR d.HORSEREGNO LIKE @Search 
                               OR d.INVOICENUMBER LIKE @Search 
                               OR d.SUBCODE LIKE @Search 
                               OR s.CRNAME LIKE @Search)";

                    // Amount columns
                    string totalExclStatement = isSuppliersSide ? "COALESCE(d.SINVOICEAMOUNT, d.INVOICECOSTPRICE, d.ORDERCOSTPRICE, 0)" : "COALESCE(d.INVOICEAMOUNT, d.SUBTOTAL, d.ORDERAMOUNT, 0)";
                    // Excl and incl fall back from invoiced values to order values. Supplier excl
                    // and incl both prefer SINVOICEAMOUNT, so the two are equal whenever it is
                    // set. After that, supplier excl tries INVOICECOSTPRICE, while incl goes
                    // straight to ORDERCOSTPRICE. Client VAT falls back from VATAMOUNT to OILVAT.
                    string totalVatStatement = isSuppliersSide ? "COALESCE(d.SAMOUNTVAT, 0)" : "COALESCE(d.VATAMOUNT, d.OILVAT, 0)";
                    string totalInclStatement = isSuppliersSide ? "COALESCE(d.SINVOICEAMOUNT, d.ORDERCOSTPRICE, 0)" : "COALESCE(d.TOTAL, d.ORDERAMOUNT, 0)";

                    // The supplier invoice date prefers CRE_DATE, the same order of preference the
                    // invoiced filter uses for its range check.
                    string invNoStatement = isSuppliersSide ? "COALESCE(d.CRE_INVNO, '')" : "COALESCE(d.INVOICENUMBER, '')";
                    string invDateStatement = isSuppliersSide ? "COALESCE(d.CRE_DATE, d.INVOICEDATE)" : "d.INVOICEDATE";
                    // This is the invoiced test from the status filter without its dates. It
                    // drives IsInvoiced, IsProvision and StatusLabel, so those stay consistent.
                    string isInvoicedStatement = isSuppliersSide 
                        ? "CASE WHEN (d.SINVOICED = 'Y' OR (d.CRE_INVNO IS NOT NULL AND d.CRE_INVNO != '')) THEN 1 ELSE 0 END" 
                        : "CASE WHEN (d.INVOICED = 'Y' AND d.INVOICENUMBER IS NOT NULL AND d.INVOICENUMBER != '') THEN 1 ELSE 0 END";

                    // Each non-cancelled order is one row. The creditor join only supplies the
                    // name, for search and for AccountName.
                    var countSql = $@"
                        SELECT 
                            COUNT(*) as TotalCount,
                            SUM({totalExclStatement}) as TotalExcl,
                            SUM({totalVatStatement}) as TotalVat,
                            SUM({totalInclStatement}) as TotalIncl
                        FROM dieseltrans d
                        LEFT JOIN subgeneralinfo s ON d.SUBCODE = s.CRNUMBER
                        WHERE COALESCE(d.CANCELORDER, 'N') != 'Y'
                          {fleetFilter}
                          {timeframeFilter}
                          {tranTypeFilter}
                          {searchFilter};";

                    var countRes = await conn.QueryFirstOrDefaultAsync<dynamic>(countSql, new { StartDate = startDate.Date, EndDate = endDate.Date.AddDays(1).AddSeconds(-1), Search = $"%{cleanSearch}%" });
                    if (countRes != null)
                    {
                        totalCount = Convert.ToInt32(countRes.TotalCount ?? 0);
                        totalExcl = Convert.ToDecimal(countRes.TotalExcl ?? 0);
                        totalVat = Convert.ToDecimal(countRes.TotalVat ?? 0);
                        totalIncl = Convert.ToDecimal(countRes.TotalIncl ?? 0);
                    }

                    // The order date fills both OrderDate and DeliveryDate. Quantity is litres
                    // ordered and then litres invoiced, and the unit rate is the depot price and
                    // then the invoice price, whichever side is shown. Orders are listed newest
                    // first, with the order number breaking ties.
                    var sql = $@"
                        SELECT 
                            CAST(d.ODERNO AS CHAR) AS Id,
                            CAST(d.ODERNO AS CHAR) AS OrderNo,
                            d.ORDERDATE AS OrderDate,
                            d.ORDERDATE AS DeliveryDate,
                            'Diesel' AS Section,
                            CASE WHEN (d.SUBCODE = '999999' OR d.SUBCODE IS NULL OR TRIM(d.SUBCODE) = '') THEN 'Own Fleet' ELSE 'Subs Fleet' END AS FleetType,
                            '{(isSuppliersSide ? "Suppliers" : "Clients")}' AS Side,
                            CASE WHEN (d.ORDERDATE BETWEEN @StartDate AND @EndDate) THEN 'Current' ELSE 'Not Current' END AS Timeframe,
                            COALESCE(d.HORSEREGNO, '') AS RegNo,
                            COALESCE(d.FLEETNO, '') AS FleetNo,
                            COALESCE(d.SUBCODE, '') AS AccountCode,
                            COALESCE(s.CRNAME, d.SUBCODE, 'Fleet Fuel') AS AccountName,
                            CONCAT('Diesel Order #', d.ODERNO, ' - ', COALESCE(d.DEPOTCODE, 'Fuel Dispense')) AS Description,
                            {isInvoicedStatement} AS IsInvoiced,
                            {invNoStatement} AS InvoiceNo,
                            {invDateStatement} AS InvoiceDate,
                            0 AS IsCreditNote,
                            CASE WHEN ({isInvoicedStatement} = 0) THEN 1 ELSE 0 END AS IsProvision,
                            COALESCE(d.ORDERLITER, d.INVOICELITERS, 0) AS Quantity,
                            'Litres' AS UnitMeasure,
                            COALESCE(d.DEPOTPRICE, d.INVOICEPRICE, 0) AS UnitRate,
                            {totalExclStatement} AS AmountExcl,
                            {totalVatStatement} AS VatAmount,
                            {totalInclStatement} AS AmountIncl,
                            CASE 
                                WHEN ({isInvoicedStatement} = 1) THEN 'Invoiced' 
                                ELSE 'Provision' 
                            END AS StatusLabel
                        FROM dieseltrans d
                        LEFT JOIN subgeneralinfo s ON d.SUBCODE = s.CRNUMBER
                        WHERE COALESCE(d.CANCELORDER, 'N') != 'Y'
                          {fleetFilter}
                          {timeframeFilter}
                          {tranTypeFilter}
                          {searchFilter}
                        ORDER BY d.ORDERDATE DESC, d.ODERNO DESC
                        LIMIT @PageSize OFFSET @Offset;";

                    var data = await conn.QueryAsync<ProvisionsDetailItemDto>(sql, new
                    {
                        StartDate = startDate.Date,
                        EndDate = endDate.Date.AddDays(1).AddSeconds(-1),
                        Search = $"%{cleanSearch}%",
                        PageSize = pageSize,
                        Offset = offset
                    });
                    items = data.ToList();
                }
                else if (section.Equals("Washbay", StringComparison.OrdinalIgnoreCase))
                {
                    // Washbay fleet handling matches diesel: when no fleet flag is set, the
                    // clients side still keeps only subs fleet rows.
                    string fleetFilter = isOwnFleetFilter 
                        ? "AND (w.SUBCODE = '999999' OR w.SUBCODE IS NULL OR TRIM(w.SUBCODE) = '')" 
                        : isSubsFleetFilter 
                            ? "AND (w.SUBCODE != '999999' AND w.SUBCODE IS NOT NULL AND TRIM(w.SUBCODE) != '')" 
                            : !isSuppliersSide ? "AND (w.SUBCODE != '999999' AND w.SUBCODE IS NOT NULL AND TRIM(w.SUBCODE) != '')" : "";

                    // The timeframe is judged on the order date, and not current drops rows with
                    // no order date.
                    string timeframeFilter = "";
                    if (timeframe.Equals("current", StringComparison.OrdinalIgnoreCase))
                    {
                        timeframeFilter = "AND w.ORDERDATE BETWEEN @StartDate AND @EndDate";
                    }
                    else if (timeframe.Equals("not_current", StringComparison.OrdinalIgnoreCase))
                    {
                        timeframeFilter = "AND w.ORDERDATE < @StartDate";
                    }

                    string tranTypeFilter = "";
                    // Only invoiced and provision filter on status here. Any other status,
                    // credit_notes included, adds no condition and lists every matching order.
                    // Invoiced needs the 'Y' flag, a non-empty number and an invoice date inside
                    // the range.
                    if (status.Equals("invoiced", StringComparison.OrdinalIgnoreCase))
                    {
                        tranTypeFilter = isSuppliersSide
                            ? "AND w.SINVOICED = 'Y' AND w.SINVNO IS NOT NULL AND w.SINVNO != '' AND w.SINVDATE BETWEEN @StartDate AND @EndDate"
                            : "AND w.CINVOICED = 'Y' AND w.CINVNO IS NOT NULL AND w.CINVNO != '' AND w.CINVDATE BETWEEN @StartDate AND @EndDate";
                    }
                    else if (status.Equals("provision", StringComparison.OrdinalIgnoreCase))
                    {
                        // Provision is the flag not 'Y' or the number missing, on an order that is
                        // not cancelled. It has no date condition of its own.
                        tranTypeFilter = isSuppliersSide
                            ? "AND (COALESCE(w.SINVOICED, 'N') != 'Y' OR w.SINVNO IS NULL OR w.SINVNO = '') AND COALESCE(w.CANCELORDER, 'N') != 'Y'"
                            : "AND (COALESCE(w.CINVOICED, 'N') != 'Y' OR w.CINVNO IS NULL OR w.CINVNO = '') AND COALESCE(w.CANCELORDER, 'N') != 'Y'";
                    }

                    // Both client and supplier invoice numbers are searched, whatever the side.
                    string searchFilter = string.IsNullOrEmpty(cleanSearch) ? "" : @"AND (CAST(w.ORDERNO AS CHAR) LIKE @Search 
                               OR w.HORSEREGNO LIKE @Search 
                               OR w.CINVNO LIKE @Search 
                               OR w.SINVNO LIKE @Search 
                               OR w.SUBCODE LIKE @Search 
                               OR s.CRNAME LIKE @Search)";

                    // Supplier excl and incl both fall back to ORDERCOSTPRICE. Client excl tries
                    // CINVEXCL, then DEPOTPRICE, then AMOUNT, while client incl tries CINVINCL and
                    // then AMOUNT.
                    string totalExclStatement = isSuppliersSide ? "COALESCE(w.SINVEXCL, w.ORDERCOSTPRICE, 0)" : "COALESCE(w.CINVEXCL, w.DEPOTPRICE, w.AMOUNT, 0)";
                    string totalVatStatement = isSuppliersSide ? "COALESCE(w.SINVVAT, 0)" : "COALESCE(w.CINVVAT, 0)";
                    string totalInclStatement = isSuppliersSide ? "COALESCE(w.SINVINCL, w.ORDERCOSTPRICE, 0)" : "COALESCE(w.CINVINCL, w.AMOUNT, 0)";

                    string invNoStatement = isSuppliersSide ? "COALESCE(w.SINVNO, '')" : "COALESCE(w.CINVNO, '')";
                    string invDateStatement = isSuppliersSide ? "w.SINVDATE" : "w.CINVDATE";
                    string isInvoicedStatement = isSuppliersSide 
                        ? "CASE WHEN (w.SINVOICED = 'Y' AND w.SINVNO IS NOT NULL AND w.SINVNO != '') THEN 1 ELSE 0 END" 
                        : "CASE WHEN (w.CINVOICED = 'Y' AND w.CINVNO IS NOT NULL AND w.CINVNO != '') THEN 1 ELSE 0 END";

                    var countSql = $@"
                        SELECT 
                            COUNT(*) as TotalCount,
                            SUM({totalExclStatement}) as TotalExcl,
                            SUM({totalVatStatement}) as TotalVat,
                            SUM({totalInclStatement}) as TotalIncl
                        FROM washbaytrans w
                        LEFT JOIN subgeneralinfo s ON w.SUBCODE = s.CRNUMBER
                        WHERE COALESCE(w.CANCELORDER, 'N') != 'Y'
                          {fleetFilter}
                          {timeframeFilter}
                          {tranTypeFilter}
                          {searchFilter};";

                    // Count and totals cover every non-cancelled order that passes the fleet,
                    // timeframe, status and search fragments.
                    var countRes = await conn.QueryFirstOrDefaultAsync<dynamic>(countSql, new { StartDate = startDate.Date, EndDate = endDate.Date.AddDays(1).AddSeconds(-1), Search = $"%{cleanSearch}%" });
                    if (countRes != null)
                    {
                        totalCount = Convert.ToInt32(countRes.TotalCount ?? 0);
                        totalExcl = Convert.ToDecimal(countRes.TotalExcl ?? 0);
                        totalVat = Convert.ToDecimal(countRes.TotalVat ?? 0);
                        totalIncl = Convert.ToDecimal(countRes.TotalIncl ?? 0);
                    }

                    // Each wash counts as one unit, so UnitRate repeats the excl amount. MEMO
                    // passes through CONVERT ... USING utf8mb4 before CONCAT joins it to the text
                    // literals, and 'Truck Wash' stands in when it is NULL.
                    var sql = $@"
                        SELECT 
                            CAST(w.ORDERNO AS CHAR) AS Id,
                            CAST(w.ORDERNO AS CHAR) AS OrderNo,
                            w.ORDERDATE AS OrderDate,
                            w.ORDERDATE AS DeliveryDate,
                            'Washbay' AS Section,
                            CASE WHEN (w.SUBCODE = '999999' OR w.SUBCODE IS NULL OR TRIM(w.SUBCODE) = '') THEN 'Own Fleet' ELSE 'Subs Fleet' END AS FleetType,
                            '{(isSuppliersSide ? "Suppliers" : "Clients")}' AS Side,
                            CASE WHEN (w.ORDERDATE BETWEEN @StartDate AND @EndDate) THEN 'Current' ELSE 'Not Current' END AS Timeframe,
                            COALESCE(w.HORSEREGNO, '') AS RegNo,
                            COALESCE(w.FLEETNO, '') AS FleetNo,
                            COALESCE(w.SUBCODE, '') AS AccountCode,
                            COALESCE(s.CRNAME, w.SUBCODE, 'Washbay Service') AS AccountName,
                            CONCAT('Washbay Order #', w.ORDERNO, ' - ', COALESCE(CONVERT(w.MEMO USING utf8mb4), 'Truck Wash')) AS Description,
                            {isInvoicedStatement} AS IsInvoiced,
                            {invNoStatement} AS InvoiceNo,
                            {invDateStatement} AS InvoiceDate,
                            0 AS IsCreditNote,
                            CASE WHEN ({isInvoicedStatement} = 0) THEN 1 ELSE 0 END AS IsProvision,
                            1 AS Quantity,
                            'Wash' AS UnitMeasure,
                            {totalExclStatement} AS UnitRate,
                            {totalExclStatement} AS AmountExcl,
                            {totalVatStatement} AS VatAmount,
                            {totalInclStatement} AS AmountIncl,
                            CASE 
                                WHEN ({isInvoicedStatement} = 1) THEN 'Invoiced' 
                                ELSE 'Provision' 
                            END AS StatusLabel
                        FROM washbaytrans w
                        LEFT JOIN subgeneralinfo s ON w.SUBCODE = s.CRNUMBER
                        WHERE COALESCE(w.CANCELORDER, 'N') != 'Y'
                          {fleetFilter}
                          {timeframeFilter}
                          {tranTypeFilter}
                          {searchFilter}
                        ORDER BY w.ORDERDATE DESC, w.ORDERNO DESC
                        LIMIT @PageSize OFFSET @Offset;";

                    var data = await conn.QueryAsync<ProvisionsDetailItemDto>(sql, new
                    {
                        StartDate = startDate.Date,
                        EndDate = endDate.Date.AddDays(1).AddSeconds(-1),
                        Search = $"%{cleanSearch}%",
                        PageSize = pageSize,
                        Offset = offset
                    });
                    items = data.ToList();
                }
                else if (section.Equals("Maintenance", StringComparison.OrdinalIgnoreCase))
                {
                    // Jobcards have no SUBCODE, so ACCOUNTCODE takes its place in the same own and
                    // subs test, with the same clients-side subs default.
                    string fleetFilter = isOwnFleetFilter 
                        ? "AND (j.ACCOUNTCODE = '999999' OR j.ACCOUNTCODE IS NULL OR TRIM(j.ACCOUNTCODE) = '')" 
                        : isSubsFleetFilter 
                            ? "AND (j.ACCOUNTCODE != '999999' AND j.ACCOUNTCODE IS NOT NULL AND TRIM(j.ACCOUNTCODE) != '')" 
                            : !isSuppliersSide ? "AND (j.ACCOUNTCODE != '999999' AND j.ACCOUNTCODE IS NOT NULL AND TRIM(j.ACCOUNTCODE) != '')" : "";

                    // The timeframe is judged on the jobcard date.
                    string timeframeFilter = "";
                    if (timeframe.Equals("current", StringComparison.OrdinalIgnoreCase))
                    {
                        timeframeFilter = "AND j.JOBCARDDATE BETWEEN @StartDate AND @EndDate";
                    }
                    else if (timeframe.Equals("not_current", StringComparison.OrdinalIgnoreCase))
                    {
                        timeframeFilter = "AND j.JOBCARDDATE < @StartDate";
                    }

                    string tranTypeFilter = "";
                    // Jobcards keep a single invoice date, so both sides filter status on
                    // CINVOICEDATE: invoiced needs it inside the range and provision needs it
                    // NULL. Other statuses add nothing.
                    if (status.Equals("invoiced", StringComparison.OrdinalIgnoreCase))
                    {
                        tranTypeFilter = "AND j.CINVOICEDATE IS NOT NULL AND j.CINVOICEDATE BETWEEN @StartDate AND @EndDate";
                    }
                    else if (status.Equals("provision", StringComparison.OrdinalIgnoreCase))
                    {
                        tranTypeFilter = "AND j.CINVOICEDATE IS NULL AND COALESCE(j.JOBCARDCANCEL, 'N') != 'Y'";
                    }

                    // Search reaches the jobcard number, the truck registration and the converted
                    // instruction memo. There is no creditor join in the jobcard queries.
                    string searchFilter = string.IsNullOrEmpty(cleanSearch) ? "" : @"AND (CAST(j.JOBCARDNO AS CHAR) LIKE @Search 
                               OR j.TRUCKREGNO LIKE @Search 
                               OR CONVERT(j.INSTRUCTIONMEMO USING utf8mb4) LIKE @Search)";

                    // Side only chooses between the cost totals and the sell totals, and each
                    // value defaults to 0.
                    string totalExclStatement = isSuppliersSide ? "COALESCE(j.TOTALCOSTEXCL, 0)" : "COALESCE(j.TOTALSELLEXCL, 0)";
                    string totalVatStatement = isSuppliersSide ? "COALESCE(j.TOTALCOSTVAT, 0)" : "COALESCE(j.TOTALSELLVAT, 0)";
                    string totalInclStatement = isSuppliersSide ? "COALESCE(j.TOTALCOSTINCL, 0)" : "COALESCE(j.TOTALSELLINCL, 0)";

                    // Jobcards are queried alone, with no joins, and cancelled jobcards are
                    // excluded for every status.
                    var countSql = $@"
                        SELECT 
                            COUNT(*) as TotalCount,
                            SUM({totalExclStatement}) as TotalExcl,
                            SUM({totalVatStatement}) as TotalVat,
                            SUM({totalInclStatement}) as TotalIncl
                        FROM jobcards j
                        WHERE COALESCE(j.JOBCARDCANCEL, 'N') != 'Y'
                          {fleetFilter}
                          {timeframeFilter}
                          {tranTypeFilter}
                          {searchFilter};";

                    // The count and sum results come back through the same null-to-zero conversion
                    // as in the other sections.
                    var countRes = await conn.QueryFirstOrDefaultAsync<dynamic>(countSql, new { StartDate = startDate.Date, EndDate = endDate.Date.AddDays(1).AddSeconds(-1), Search = $"%{cleanSearch}%" });
                    if (countRes != null)
                    {
                        totalCount = Convert.ToInt32(countRes.TotalCount ?? 0);
                        totalExcl = Convert.ToDecimal(countRes.TotalExcl ?? 0);
                        totalVat = Convert.ToDecimal(countRes.TotalVat ?? 0);
                        totalIncl = Convert.ToDecimal(countRes.TotalIncl ?? 0);
                    }

                    // IsInvoiced, IsProvision and StatusLabel all depend only on whether
                    // CINVOICEDATE is set. InvoiceNo is always empty and AccountName is a fixed
                    // label on both sides. Quantity is 1, so UnitRate equals the excl amount.
                    var sql = $@"
                        SELECT 
                            CAST(j.JOBCARDNO AS CHAR) AS Id,
                            CAST(j.JOBCARDNO AS CHAR) AS OrderNo,
                            j.JOBCARDDATE AS OrderDate,
                            j.JOBCARDDATE AS DeliveryDate,
                            'Maintenance' AS Section,
                            CASE WHEN (j.ACCOUNTCODE = '999999' OR j.ACCOUNTCODE IS NULL OR TRIM(j.ACCOUNTCODE) = '') THEN 'Own Fleet' ELSE 'Subs Fleet' END AS FleetType,
                            '{(isSuppliersSide ? "Suppliers" : "Clients")}' AS Side,
                            CASE WHEN (j.JOBCARDDATE BETWEEN @StartDate AND @EndDate) THEN 'Current' ELSE 'Not Current' END AS Timeframe,
                            COALESCE(j.TRUCKREGNO, '') AS RegNo,
                            COALESCE(j.FLEETNO, '') AS FleetNo,
                            COALESCE(j.ACCOUNTCODE, '') AS AccountCode,
                            'Workshop Maintenance' AS AccountName,
                            CONCAT('Jobcard #', j.JOBCARDNO, ' - ', COALESCE(CONVERT(j.INSTRUCTIONMEMO USING utf8mb4), 'Workshop Service')) AS Description,
                            CASE WHEN (j.CINVOICEDATE IS NOT NULL) THEN 1 ELSE 0 END AS IsInvoiced,
                            '' AS InvoiceNo,
                            j.CINVOICEDATE AS InvoiceDate,
                            0 AS IsCreditNote,
                            CASE WHEN (j.CINVOICEDATE IS NULL) THEN 1 ELSE 0 END AS IsProvision,
                            1 AS Quantity,
                            'Service' AS UnitMeasure,
                            {totalExclStatement} AS UnitRate,
                            {totalExclStatement} AS AmountExcl,
                            {totalVatStatement} AS VatAmount,
                            {totalInclStatement} AS AmountIncl,
                            CASE 
                                WHEN (j.CINVOICEDATE IS NOT NULL) THEN 'Invoiced' 
                                ELSE 'Provision' 
                            END AS StatusLabel
                        FROM jobcards j
                        WHERE COALESCE(j.JOBCARDCANCEL, 'N') != 'Y'
                          {fleetFilter}
                          {timeframeFilter}
                          {tranTypeFilter}
                          {searchFilter}
                        ORDER BY j.JOBCARDDATE DESC, j.JOBCARDNO DESC
                        LIMIT @PageSize OFFSET @Offset;";

                    var data = await conn.QueryAsync<ProvisionsDetailItemDto>(sql, new
                    {
                        StartDate = startDate.Date,
                        EndDate = endDate.Date.AddDays(1).AddSeconds(-1),
                        Search = $"%{cleanSearch}%",
                        PageSize = pageSize,
                        Offset = offset
                    });
                    items = data.ToList();
                }

                // The response echoes the request filters, with page and size after correction,
                // alongside whole-result totals and one page of items. A page count follows as
                // TotalCount over PageSize rounded up: 120 matches at 50 per page gives 3 pages.
                return Ok(new ProvisionsDrilldownResponse
                {
                    Section = section,
                    FleetType = fleetType,
                    Side = side,
                    Status = status,
                    Timeframe = timeframe,
                    TotalCount = totalCount,
                    Page = page,
                    PageSize = pageSize,
                    TotalExcl = totalExcl,
                    TotalVat = totalVat,
                    TotalIncl = totalIncl,
                    Items = items
                });
            }
            catch (Exception ex)
            {
                // Any failure returns status 500 with a fixed error text and the exception's
                // message.
                return StatusCode(500, new { error = "Failed to load provisions drilldown detail", details = ex.Message });
            }
        }
    }
}
