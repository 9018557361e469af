/*
 * Serves a GET endpoint that builds a provisions report for a date period. The report holds
 * invoiced amounts, credit notes and open provisions for clients and suppliers, split by own fleet
 * versus subcontractor fleet and by current versus not current. Seven SQL aggregate queries run in
 * sequence on one connection, over loadcons with audittrans, dieseltrans, washbaytrans and
 * jobcards. The transport rows are assembled inline from four single-row results. The three
 * grouped queries are keyed into dictionaries and handed to BuildMatrixFromDict. The four section
 * matrices are then merged row by row through CombineRows into a master matrix, whose total row
 * feeds the executive KPIs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Controllers
{
    [ApiController]
    [Route("api/management-reports/provisions-report")]
    public partial class ProvisionsReportController : ControllerBase
    {
        /// <summary>
        /// Supplies database connections; it is set once in the constructor, and GetSummary opens
        /// one connection per request from it.
        /// </summary>
        private readonly DbConnectionFactory _dbConnectionFactory;

        /// <summary>
        /// The factory arrives through the constructor, so the host's dependency injection must
        /// have it registered for the controller to be created.
        /// </summary>
        public ProvisionsReportController(DbConnectionFactory dbConnectionFactory)
        {
            _dbConnectionFactory = dbConnectionFactory;
        }

        /// <summary>
        /// Answers GET on api/management-reports/provisions-report/summary. The query string
        /// carries startDate and endDate, and a missing one binds as default(DateTime), which the
        /// checks below replace.
        /// </summary>
        [HttpGet("summary")]
        public async Task<IActionResult> GetSummary(
            [FromQuery] DateTime startDate,
            [FromQuery] DateTime endDate)
        {
            // Everything up to the response sits in this try, so a failing query or conversion
            // reaches the catch and is answered with a 500 instead of escaping the action.
            try
            {
                // default(DateTime) is the sentinel for a missing start date.
                if (startDate == default)
                {
                    // The fallback start is the first day of the current month, read from the
                    // server's local clock.
                    startDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
                }
                if (endDate == default)
                {
                    // A missing end date becomes the last day of startDate's month, whether
                    // startDate was supplied or defaulted. With startDate on day 10 of a 30-day
                    // month, endDate is day 30 of that month. DaysInMonth accounts for month
                    // lengths and leap years.
                    endDate = new DateTime(startDate.Year, startDate.Month, DateTime.DaysInMonth(startDate.Year, startDate.Month));
                }

                // The using declaration disposes this one connection when the method leaves, by
                // return or by exception. It serves all seven queries, which run one after another
                // because each is awaited before the next starts.
                using var conn = _dbConnectionFactory.CreateConnection();

                // StartDate has its time part dropped, and every SQL BETWEEN below includes
                // both ends. EndDate is the last second of the last day, so a timestamp
                // later on that day still falls inside the period.
                var dateParams = new { StartDate = startDate.Date, EndDate = endDate.Date.AddDays(1).AddSeconds(-1) };

                // Transport (loadcons) Queries
                var tOwnData = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT 
                        -- Current Invoiced
                        COUNT(CASE WHEN CINVOICED = 'Y' AND CINVOICEDDATE BETWEEN @StartDate AND @EndDate AND LOADEDDATE BETWEEN @StartDate AND @EndDate THEN 1 END) as CurInvCount,
                        SUM(CASE WHEN CINVOICED = 'Y' AND CINVOICEDDATE BETWEEN @StartDate AND @EndDate AND LOADEDDATE BETWEEN @StartDate AND @EndDate THEN COALESCE(CINVTOTALEXCL, CINVSUBT, 0) ELSE 0 END) as CurInvAmt,
                        -- Current Provision
                        COUNT(CASE WHEN (COALESCE(CINVOICED, 'N') != 'Y' OR CINVOICENO IS NULL OR CINVOICENO = '' OR CINVOICEDDATE > @EndDate) AND COALESCE(CANCEL, 'N') != 'Y' AND LOADEDDATE BETWEEN @StartDate AND @EndDate THEN 1 END) as CurProvCount,
                        SUM(CASE WHEN (COALESCE(CINVOICED, 'N') != 'Y' OR CINVOICENO IS NULL OR CINVOICENO = '' OR CINVOICEDDATE > @EndDate) AND COALESCE(CANCEL, 'N') != 'Y' AND LOADEDDATE BETWEEN @StartDate AND @EndDate THEN COALESCE(CINVTOTALEXCL, CINVSUBT, 0) ELSE 0 END) as CurProvAmt,
                        -- Not Current Invoiced
                        COUNT(CASE WHEN CINVOICED = 'Y' AND CINVOICEDDATE BETWEEN @StartDate AND @EndDate AND LOADEDDATE < @StartDate THEN 1 END) as NotCurInvCount,
                        SUM(CASE WHEN CINVOICED = 'Y' AND CINVOICEDDATE BETWEEN @StartDate AND @EndDate AND LOADEDDATE < @StartDate THEN COALESCE(CINVTOTALEXCL, CINVSUBT, 0) ELSE 0 END) as NotCurInvAmt,
                        -- Not Current Provision
                        COUNT(CASE WHEN (COALESCE(CINVOICED, 'N') != 'Y' OR CINVOICENO IS NULL OR CINVOICENO = '' OR CINVOICEDDATE > @EndDate) AND COALESCE(CANCEL, 'N') != 'Y' AND LOADEDDATE < @StartDate THEN 1 END) as NotCurProvCount,
                        SUM(CASE WHEN (COALESCE(CINVOICED, 'N') != 'Y' OR CINVOICENO IS NULL OR CINVOICENO = '' OR CINVOICEDDATE > @EndDate) AND COALESCE(CANCEL, 'N') != 'Y' AND LOADEDDATE < @StartDate THEN COALESCE(CINVTOTALEXCL, CINVSUBT, 0) ELSE 0 END) as NotCurProvAmt
                    FROM loadcons
                    WHERE (SUBCODE = '999999' OR SUBCODE IS NULL OR TRIM(SUBCODE) = '');",
                    dateParams);

                // The load query just above takes own-fleet loads, those whose SUBCODE is
                // '999999', null or blank. It splits them into current or not current by
                // LOADEDDATE, and into invoiced or provision. Invoiced needs CINVOICED 'Y' with
                // CINVOICEDDATE inside the period. Provision takes uncancelled loads that lack the
                // invoice flag or number, or were invoiced after EndDate. This query adds
                // own-fleet client credit notes (DC, DCN). A credit whose load was loaded after
                // EndDate matches neither CASE, so it lands in neither bucket.
                var tOwnCn = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT 
                        COUNT(CASE WHEN l.LOADEDDATE BETWEEN @StartDate AND @EndDate THEN 1 END) as CurCnCount,
                        SUM(CASE WHEN l.LOADEDDATE BETWEEN @StartDate AND @EndDate THEN COALESCE(a.SUBTOTAL, a.DEBITAMOUNT + a.CREDITAMOUNT, 0) ELSE 0 END) as CurCnAmt,
                        COUNT(CASE WHEN l.LOADEDDATE < @StartDate OR l.LOADEDDATE IS NULL THEN 1 END) as NotCurCnCount,
                        SUM(CASE WHEN l.LOADEDDATE < @StartDate OR l.LOADEDDATE IS NULL THEN COALESCE(a.SUBTOTAL, a.DEBITAMOUNT + a.CREDITAMOUNT, 0) ELSE 0 END) as NotCurCnAmt
                    FROM audittrans a
                    JOIN loadcons l ON (a.LOADDIESELORDER = l.LOADCONNO OR (a.TRANNO = l.CINVOICENO AND NOT EXISTS (SELECT 1 FROM loadcons l2 WHERE l2.LOADCONNO = a.LOADDIESELORDER)))
                    WHERE a.TRANTYPE IN ('DC', 'DCN')
                      AND (l.SUBCODE = '999999' OR l.SUBCODE IS NULL OR TRIM(l.SUBCODE) = '')
                      AND a.TRANDATE BETWEEN @StartDate AND @EndDate;",
                    dateParams);

                // Subcontracted loads are those whose SUBCODE is present, not blank and not
                // '999999', so no load falls into both this query and the own-fleet one. Client
                // columns repeat the own-fleet rules and take the amount from CINVTOTALEXCL, then
                // CINVSUBT, then 0. Supplier columns use SINVSUBT. In the supplier current
                // invoiced test, AND binds tighter than OR, so a load counts when it was either
                // client-invoiced or supplier-invoiced inside the period. Supplier current
                // provision needs both: no client invoice by EndDate and no supplier invoice dated
                // inside the period.
                var tSubData = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT 
                        -- Clients Current Invoiced
                        COUNT(CASE WHEN CINVOICED = 'Y' AND CINVOICEDDATE BETWEEN @StartDate AND @EndDate AND LOADEDDATE BETWEEN @StartDate AND @EndDate THEN 1 END) as CliCurInvCount,
                        SUM(CASE WHEN CINVOICED = 'Y' AND CINVOICEDDATE BETWEEN @StartDate AND @EndDate AND LOADEDDATE BETWEEN @StartDate AND @EndDate THEN COALESCE(CINVTOTALEXCL, CINVSUBT, 0) ELSE 0 END) as CliCurInvAmt,
                        -- Clients Current Provision
                        COUNT(CASE WHEN (COALESCE(CINVOICED, 'N') != 'Y' OR CINVOICENO IS NULL OR CINVOICENO = '' OR CINVOICEDDATE > @EndDate) AND COALESCE(CANCEL, 'N') != 'Y' AND LOADEDDATE BETWEEN @StartDate AND @EndDate THEN 1 END) as CliCurProvCount,
                        SUM(CASE WHEN (COALESCE(CINVOICED, 'N') != 'Y' OR CINVOICENO IS NULL OR CINVOICENO = '' OR CINVOICEDDATE > @EndDate) AND COALESCE(CANCEL, 'N') != 'Y' AND LOADEDDATE BETWEEN @StartDate AND @EndDate THEN COALESCE(CINVTOTALEXCL, CINVSUBT, 0) ELSE 0 END) as CliCurProvAmt,
                        -- Clients Not Current Invoiced
                        COUNT(CASE WHEN CINVOICED = 'Y' AND CINVOICEDDATE BETWEEN @StartDate AND @EndDate AND LOADEDDATE < @StartDate THEN 1 END) as CliNotCurInvCount,
                        SUM(CASE WHEN CINVOICED = 'Y' AND CINVOICEDDATE BETWEEN @StartDate AND @EndDate AND LOADEDDATE < @StartDate THEN COALESCE(CINVTOTALEXCL, CINVSUBT, 0) ELSE 0 END) as CliNotCurInvAmt,
                        -- Clients Not Current Provision
                        COUNT(CASE WHEN (COALESCE(CINVOICED, 'N') != 'Y' OR CINVOICENO IS NULL OR CINVOICENO = '' OR CINVOICEDDATE > @EndDate) AND COALESCE(CANCEL, 'N') != 'Y' AND LOADEDDATE < @StartDate THEN 1 END) as CliNotCurProvCount,
                        SUM(CASE WHEN (COALESCE(CINVOICED, 'N') != 'Y' OR CINVOICENO IS NULL OR CINVOICENO = '' OR CINVOICEDDATE > @EndDate) AND COALESCE(CANCEL, 'N') != 'Y' AND LOADEDDATE < @StartDate THEN COALESCE(CINVTOTALEXCL, CINVSUBT, 0) ELSE 0 END) as CliNotCurProvAmt,

                        -- Suppliers Current Invoiced (all loads invoiced to client in period or marked sinvoiced)
                        COUNT(CASE WHEN (CINVOICED = 'Y' AND CINVOICEDDATE BETWEEN @StartDate AND @EndDate OR (SINVOICED = 'Y' AND SINVOICEDDATE BETWEEN @StartDate AND @EndDate)) AND LOADEDDATE BETWEEN @StartDate AND @EndDate THEN 1 END) as SupCurInvCount,
                        SUM(CASE WHEN (CINVOICED = 'Y' AND CINVOICEDDATE BETWEEN @StartDate AND @EndDate OR (SINVOICED = 'Y' AND SINVOICEDDATE BETWEEN @StartDate AND @EndDate)) AND LOADEDDATE BETWEEN @StartDate AND @EndDate THEN COALESCE(SINVSUBT, 0) ELSE 0 END) as SupCurInvAmt,
                        -- Suppliers Current Provision (loads still uninvoiced to client and not supplier-invoiced in period)
                        COUNT(CASE WHEN (COALESCE(CINVOICED, 'N') != 'Y' OR CINVOICEDDATE > @EndDate) AND (COALESCE(SINVOICED, 'N') != 'Y' OR SINVOICEDDATE IS NULL OR SINVOICEDDATE < @StartDate OR SINVOICEDDATE > @EndDate) AND COALESCE(CANCEL, 'N') != 'Y' AND LOADEDDATE BETWEEN @StartDate AND @EndDate THEN 1 END) as SupCurProvCount,
                        SUM(CASE WHEN (COALESCE(CINVOICED, 'N') != 'Y' OR CINVOICEDDATE > @EndDate) AND (COALESCE(SINVOICED, 'N') != 'Y' OR SINVOICEDDATE IS NULL OR SINVOICEDDATE < @StartDate OR SINVOICEDDATE > @EndDate) AND COALESCE(CANCEL, 'N') != 'Y' AND LOADEDDATE BETWEEN @StartDate AND @EndDate THEN COALESCE(SINVSUBT, 0) ELSE 0 END) as SupCurProvAmt,
                        -- Suppliers Not Current Invoiced
                        COUNT(CASE WHEN (SINVOICED = 'Y' AND SINVOICEDDATE BETWEEN @StartDate AND @EndDate) AND LOADEDDATE < @StartDate THEN 1 END) as SupNotCurInvCount,
                        SUM(CASE WHEN (SINVOICED = 'Y' AND SINVOICEDDATE BETWEEN @StartDate AND @EndDate) AND LOADEDDATE < @StartDate THEN COALESCE(SINVSUBT, 0) ELSE 0 END) as SupNotCurInvAmt,
                        -- Suppliers Not Current Provision
                        COUNT(CASE WHEN (COALESCE(SINVOICED, 'N') != 'Y' OR SINVOICENO IS NULL OR SINVOICENO = '' OR SINVOICEDDATE > @EndDate) AND COALESCE(CANCEL, 'N') != 'Y' AND LOADEDDATE < @StartDate THEN 1 END) as SupNotCurProvCount,
                        SUM(CASE WHEN (COALESCE(SINVOICED, 'N') != 'Y' OR SINVOICENO IS NULL OR SINVOICENO = '' OR SINVOICEDDATE > @EndDate) AND COALESCE(CANCEL, 'N') != 'Y' AND LOADEDDATE < @StartDate THEN COALESCE(SINVSUBT, 0) ELSE 0 END) as SupNotCurProvAmt
                    FROM loadcons
                    WHERE (SUBCODE != '999999' AND SUBCODE IS NOT NULL AND TRIM(SUBCODE) != '');",
                    dateParams);

                // Credit notes for subcontracted loads. Client credits (DC, DCN) link through the
                // load number or the client invoice number. Supplier credits (CC, CCN) may also
                // link through SINVOICENO. As in the own-fleet query, TRANDATE picks the period,
                // LOADEDDATE picks current or not current, and a null LOADEDDATE counts as not
                // current. An invoice-number link counts only when the load number matches no
                // load, so one credit is not counted against two loads.
                var tCn = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT 
                        -- Client Credit Notes
                        COUNT(CASE WHEN a.TRANTYPE IN ('DC', 'DCN') AND l.LOADEDDATE BETWEEN @StartDate AND @EndDate THEN 1 END) as CliCurCnCount,
                        SUM(CASE WHEN a.TRANTYPE IN ('DC', 'DCN') AND l.LOADEDDATE BETWEEN @StartDate AND @EndDate THEN COALESCE(a.SUBTOTAL, a.DEBITAMOUNT + a.CREDITAMOUNT, 0) ELSE 0 END) as CliCurCnAmt,
                        COUNT(CASE WHEN a.TRANTYPE IN ('DC', 'DCN') AND (l.LOADEDDATE < @StartDate OR l.LOADEDDATE IS NULL) THEN 1 END) as CliNotCurCnCount,
                        SUM(CASE WHEN a.TRANTYPE IN ('DC', 'DCN') AND (l.LOADEDDATE < @StartDate OR l.LOADEDDATE IS NULL) THEN COALESCE(a.SUBTOTAL, a.DEBITAMOUNT + a.CREDITAMOUNT, 0) ELSE 0 END) as CliNotCurCnAmt,

                        -- Supplier Credit Notes
                        COUNT(CASE WHEN a.TRANTYPE IN ('CC', 'CCN') AND l.LOADEDDATE BETWEEN @StartDate AND @EndDate THEN 1 END) as SupCurCnCount,
                        SUM(CASE WHEN a.TRANTYPE IN ('CC', 'CCN') AND l.LOADEDDATE BETWEEN @StartDate AND @EndDate THEN COALESCE(a.SUBTOTAL, a.DEBITAMOUNT + a.CREDITAMOUNT, 0) ELSE 0 END) as SupCurCnAmt,
                        COUNT(CASE WHEN a.TRANTYPE IN ('CC', 'CCN') AND (l.LOADEDDATE < @StartDate OR l.LOADEDDATE IS NULL) THEN 1 END) as SupNotCurCnCount,
                        SUM(CASE WHEN a.TRANTYPE IN ('CC', 'CCN') AND (l.LOADEDDATE < @StartDate OR l.LOADEDDATE IS NULL) THEN COALESCE(a.SUBTOTAL, a.DEBITAMOUNT + a.CREDITAMOUNT, 0) ELSE 0 END) as SupNotCurCnAmt
                    FROM audittrans a
                    JOIN loadcons l ON (a.LOADDIESELORDER = l.LOADCONNO OR ((a.TRANNO = l.CINVOICENO OR (a.TRANTYPE IN ('CC', 'CCN') AND a.TRANNO = l.SINVOICENO)) AND NOT EXISTS (SELECT 1 FROM loadcons l2 WHERE l2.LOADCONNO = a.LOADDIESELORDER)))
                    WHERE a.TRANTYPE IN ('DC', 'DCN', 'CC', 'CCN')
                      AND (l.SUBCODE != '999999' AND l.SUBCODE IS NOT NULL AND TRIM(l.SUBCODE) != '')
                      AND a.TRANDATE BETWEEN @StartDate AND @EndDate;",
                    dateParams);

                // Section header for transport; its Rows and TotalRow are filled once the four
                // rows below exist.
                var transportMatrix = new ProvisionsSectionMatrixDto
                {
                    SectionKey = "TRANSPORT",
                    SectionName = "Transport (Loads)",
                    Description = "Primary freight logistics and load cartage for Own Fleet and Subcontractors"
                };

                // Own fleet, current. InvoicedAmount is the load invoice sum plus the credit-note
                // sum, while CreditNotesAmount reports that credit sum again on its own. With
                // CurInvAmt 1000 and CurCnAmt 150, the row shows 1150 invoiced and 150 in credit
                // notes. The ?. operator yields null only if a query returned no row. SUM columns
                // are also NULL when no load matches, while COUNT gives 0. Suppliers is a fresh
                // empty object because these queries give own-fleet loads no supplier figures.
                var c1 = new ProvisionsMatrixRowDto
                {
                    RowKey = "OWN_CURRENT",
                    RowLabel = "OWN FLEET - CURRENT",
                    FleetType = "Own Fleet",
                    IsCurrent = true,
                    Clients = new ProvisionsColumnMetricsDto
                    {
                        InvoicedCount = ToInt(tOwnData?.CurInvCount),
                        InvoicedAmount = ToDec(tOwnData?.CurInvAmt) + ToDec(tOwnCn?.CurCnAmt),
                        CreditNotesCount = ToInt(tOwnCn?.CurCnCount),
                        CreditNotesAmount = ToDec(tOwnCn?.CurCnAmt),
                        ProvisionCount = ToInt(tOwnData?.CurProvCount),
                        ProvisionAmount = ToDec(tOwnData?.CurProvAmt)
                    },
                    Suppliers = new ProvisionsColumnMetricsDto()
                };

                // Same shape as the current row, fed from the NotCur columns: loads loaded before
                // StartDate whose invoice or credit falls in the period, or that are still open at
                // EndDate.
                var c2 = new ProvisionsMatrixRowDto
                {
                    RowKey = "OWN_NOT_CURRENT",
                    RowLabel = "OWN FLEET - NOT CURRENT",
                    FleetType = "Own Fleet",
                    IsCurrent = false,
                    Clients = new ProvisionsColumnMetricsDto
                    {
                        InvoicedCount = ToInt(tOwnData?.NotCurInvCount),
                        InvoicedAmount = ToDec(tOwnData?.NotCurInvAmt) + ToDec(tOwnCn?.NotCurCnAmt),
                        CreditNotesCount = ToInt(tOwnCn?.NotCurCnCount),
                        CreditNotesAmount = ToDec(tOwnCn?.NotCurCnAmt),
                        ProvisionCount = ToInt(tOwnData?.NotCurProvCount),
                        ProvisionAmount = ToDec(tOwnData?.NotCurProvAmt)
                    },
                    Suppliers = new ProvisionsColumnMetricsDto()
                };

                // Subcontractor current row, the first row with a Suppliers block. Client figures
                // come from the Cli columns and tCn's DC/DCN totals, and supplier figures from the
                // Sup columns and tCn's CC/CCN totals. Each invoiced amount again includes its own
                // credit-note sum.
                var c3 = new ProvisionsMatrixRowDto
                {
                    RowKey = "SUB_CURRENT",
                    RowLabel = "SUBS FLEET - CURRENT",
                    FleetType = "Subs Fleet",
                    IsCurrent = true,
                    Clients = new ProvisionsColumnMetricsDto
                    {
                        InvoicedCount = ToInt(tSubData?.CliCurInvCount),
                        InvoicedAmount = ToDec(tSubData?.CliCurInvAmt) + ToDec(tCn?.CliCurCnAmt),
                        CreditNotesCount = ToInt(tCn?.CliCurCnCount),
                        CreditNotesAmount = ToDec(tCn?.CliCurCnAmt),
                        ProvisionCount = ToInt(tSubData?.CliCurProvCount),
                        ProvisionAmount = ToDec(tSubData?.CliCurProvAmt)
                    },
                    Suppliers = new ProvisionsColumnMetricsDto
                    {
                        InvoicedCount = ToInt(tSubData?.SupCurInvCount),
                        InvoicedAmount = ToDec(tSubData?.SupCurInvAmt) + ToDec(tCn?.SupCurCnAmt),
                        CreditNotesCount = ToInt(tCn?.SupCurCnCount),
                        CreditNotesAmount = ToDec(tCn?.SupCurCnAmt),
                        ProvisionCount = ToInt(tSubData?.SupCurProvCount),
                        ProvisionAmount = ToDec(tSubData?.SupCurProvAmt)
                    }
                };

                // Subcontractor not-current row, mapped the same way but from the NotCur columns
                // of both queries.
                var c4 = new ProvisionsMatrixRowDto
                {
                    RowKey = "SUB_NOT_CURRENT",
                    RowLabel = "SUBS FLEET - NOT CURRENT",
                    FleetType = "Subs Fleet",
                    IsCurrent = false,
                    Clients = new ProvisionsColumnMetricsDto
                    {
                        InvoicedCount = ToInt(tSubData?.CliNotCurInvCount),
                        InvoicedAmount = ToDec(tSubData?.CliNotCurInvAmt) + ToDec(tCn?.CliNotCurCnAmt),
                        CreditNotesCount = ToInt(tCn?.CliNotCurCnCount),
                        CreditNotesAmount = ToDec(tCn?.CliNotCurCnAmt),
                        ProvisionCount = ToInt(tSubData?.CliNotCurProvCount),
                        ProvisionAmount = ToDec(tSubData?.CliNotCurProvAmt)
                    },
                    Suppliers = new ProvisionsColumnMetricsDto
                    {
                        InvoicedCount = ToInt(tSubData?.SupNotCurInvCount),
                        InvoicedAmount = ToDec(tSubData?.SupNotCurInvAmt) + ToDec(tCn?.SupNotCurCnAmt),
                        CreditNotesCount = ToInt(tCn?.SupNotCurCnCount),
                        CreditNotesAmount = ToDec(tCn?.SupNotCurCnAmt),
                        ProvisionCount = ToInt(tSubData?.SupNotCurProvCount),
                        ProvisionAmount = ToDec(tSubData?.SupNotCurProvAmt)
                    }
                };

                // The list order OWN_CURRENT, OWN_NOT_CURRENT, SUB_CURRENT, SUB_NOT_CURRENT uses
                // the same keys the consolidation loop looks up later.
                transportMatrix.Rows = new List<ProvisionsMatrixRowDto> { c1, c2, c3, c4 };
                // The section total is built with key TOTAL, fleet All and isCurrent true, from
                // all four rows in list order.
                transportMatrix.TotalRow = CombineRows("TOTAL", "TRANSPORT TOTAL", "All", true, c1, c2, c3, c4);


                // Diesel (dieseltrans) Queries
                var dieselRows = await conn.QueryAsync<dynamic>(@"
                    SELECT 
                        CASE WHEN (SUBCODE = '999999' OR SUBCODE IS NULL OR TRIM(SUBCODE) = '') THEN 'OWN' ELSE 'SUB' END as Fleet,
                        CASE WHEN ORDERDATE BETWEEN @StartDate AND @EndDate THEN 'CURRENT' ELSE 'NOT_CURRENT' END as Timeframe,
                        -- Clients Invoiced
                        COUNT(CASE WHEN INVOICED = 'Y' AND INVOICENUMBER IS NOT NULL AND INVOICENUMBER != '' AND INVOICEDATE BETWEEN @StartDate AND @EndDate THEN 1 END) as CliInvCount,
                        SUM(CASE WHEN INVOICED = 'Y' AND INVOICENUMBER IS NOT NULL AND INVOICENUMBER != '' AND INVOICEDATE BETWEEN @StartDate AND @EndDate THEN COALESCE(INVOICEAMOUNT, SUBTOTAL, 0) ELSE 0 END) as CliInvAmt,
                        -- Clients Credit Notes
                        COUNT(CASE WHEN CCREDITAMOUNT > 0 AND CCREDITDATE BETWEEN @StartDate AND @EndDate THEN 1 END) as CliCnCount,
                        SUM(CASE WHEN CCREDITAMOUNT > 0 AND CCREDITDATE BETWEEN @StartDate AND @EndDate THEN CCREDITAMOUNT ELSE 0 END) as CliCnAmt,
                        -- Clients Provision
                        COUNT(CASE WHEN (COALESCE(INVOICED, 'N') != 'Y' OR INVOICENUMBER IS NULL OR INVOICENUMBER = '') AND COALESCE(CANCELORDER, 'N') != 'Y' AND ORDERDATE <= @EndDate THEN 1 END) as CliProvCount,
                        SUM(CASE WHEN (COALESCE(INVOICED, 'N') != 'Y' OR INVOICENUMBER IS NULL OR INVOICENUMBER = '') AND COALESCE(CANCELORDER, 'N') != 'Y' AND ORDERDATE <= @EndDate THEN COALESCE(ORDERAMOUNT, 0) ELSE 0 END) as CliProvAmt,

                        -- Suppliers Invoiced
                        COUNT(CASE WHEN (SINVOICED = 'Y' OR (CRE_INVNO IS NOT NULL AND CRE_INVNO != '')) AND (CRE_DATE BETWEEN @StartDate AND @EndDate OR (CRE_DATE IS NULL AND INVOICEDATE BETWEEN @StartDate AND @EndDate)) THEN 1 END) as SupInvCount,
                        SUM(CASE WHEN (SINVOICED = 'Y' OR (CRE_INVNO IS NOT NULL AND CRE_INVNO != '')) AND (CRE_DATE BETWEEN @StartDate AND @EndDate OR (CRE_DATE IS NULL AND INVOICEDATE BETWEEN @StartDate AND @EndDate)) THEN COALESCE(SINVOICEAMOUNT, INVOICECOSTPRICE, ORDERCOSTPRICE, 0) ELSE 0 END) as SupInvAmt,
                        -- Suppliers Credit Notes
                        COUNT(CASE WHEN SCREDITAMOUNT > 0 AND SCREDITDATE BETWEEN @StartDate AND @EndDate THEN 1 END) as SupCnCount,
                        SUM(CASE WHEN SCREDITAMOUNT > 0 AND SCREDITDATE BETWEEN @StartDate AND @EndDate THEN SCREDITAMOUNT ELSE 0 END) as SupCnAmt,
                        -- Suppliers Provision
                        COUNT(CASE WHEN (COALESCE(SINVOICED, 'N') != 'Y' AND (CRE_INVNO IS NULL OR CRE_INVNO = '')) AND COALESCE(CANCELORDER, 'N') != 'Y' AND ORDERDATE <= @EndDate THEN 1 END) as SupProvCount,
                        SUM(CASE WHEN (COALESCE(SINVOICED, 'N') != 'Y' AND (CRE_INVNO IS NULL OR CRE_INVNO = '')) AND COALESCE(CANCELORDER, 'N') != 'Y' AND ORDERDATE <= @EndDate THEN COALESCE(ORDERCOSTPRICE, 0) ELSE 0 END) as SupProvAmt
                    FROM dieseltrans
                    WHERE (ORDERDATE <= @EndDate 
                           OR INVOICEDATE BETWEEN @StartDate AND @EndDate 
                           OR CRE_DATE BETWEEN @StartDate AND @EndDate 
                           OR CCREDITDATE BETWEEN @StartDate AND @EndDate 
                           OR SCREDITDATE BETWEEN @StartDate AND @EndDate)
                    GROUP BY Fleet, Timeframe;",
                    dateParams);

                // GROUP BY Fleet, Timeframe yields at most one row per pair, so the keys are
                // unique and ToDictionary meets no duplicate; a pair with no matching orders is
                // simply absent. The key joins the two CASE results with an underscore: Fleet
                // 'SUB' and Timeframe 'NOT_CURRENT' give 'SUB_NOT_CURRENT', the same text as the
                // row keys used elsewhere. The casts make the key a string rather than a dynamic
                // value.
                var dieselDict = dieselRows.ToDictionary(r => (string)r.Fleet + "_" + (string)r.Timeframe, r => r);
                // An order is current when its ORDERDATE is in the period. Every other row the
                // WHERE lets in is NOT_CURRENT, including orders dated after EndDate that were
                // invoiced or credited inside the period. Provisions have no lower date bound: any
                // uncancelled, uninvoiced order dated up to EndDate counts. A client order is
                // uninvoiced if it lacks the flag or the number. A supplier order is uninvoiced
                // only if it lacks both SINVOICED 'Y' and a CRE_INVNO. Supplier invoices are dated
                // by CRE_DATE, or by INVOICEDATE when CRE_DATE is null. Credits count only with a
                // positive amount.
                var dieselMatrix = BuildMatrixFromDict("DIESEL", "Diesel (Fuel Orders)", "Fuel orders and depot dispensing for Own Fleet consumption and Subcontractor on-account recoveries", dieselDict, false);


                // Washbay (washbaytrans) Queries
                var washbayRows = await conn.QueryAsync<dynamic>(@"
                    SELECT 
                        CASE WHEN (SUBCODE = '999999' OR SUBCODE IS NULL OR TRIM(SUBCODE) = '') THEN 'OWN' ELSE 'SUB' END as Fleet,
                        CASE WHEN ORDERDATE BETWEEN @StartDate AND @EndDate THEN 'CURRENT' ELSE 'NOT_CURRENT' END as Timeframe,
                        -- Clients Invoiced
                        COUNT(CASE WHEN CINVOICED = 'Y' AND CINVNO IS NOT NULL AND CINVNO != '' AND CINVDATE BETWEEN @StartDate AND @EndDate THEN 1 END) as CliInvCount,
                        SUM(CASE WHEN CINVOICED = 'Y' AND CINVNO IS NOT NULL AND CINVNO != '' AND CINVDATE BETWEEN @StartDate AND @EndDate THEN COALESCE(CINVEXCL, 0) ELSE 0 END) as CliInvAmt,
                        -- Clients Provision
                        COUNT(CASE WHEN (COALESCE(CINVOICED, 'N') != 'Y' OR CINVNO IS NULL OR CINVNO = '') AND COALESCE(CANCELORDER, 'N') != 'Y' AND ORDERDATE <= @EndDate THEN 1 END) as CliProvCount,
                        SUM(CASE WHEN (COALESCE(CINVOICED, 'N') != 'Y' OR CINVNO IS NULL OR CINVNO = '') AND COALESCE(CANCELORDER, 'N') != 'Y' AND ORDERDATE <= @EndDate THEN COALESCE(DEPOTPRICE, 0) ELSE 0 END) as CliProvAmt,

                        -- Suppliers Invoiced
                        COUNT(CASE WHEN SINVOICED = 'Y' AND SINVNO IS NOT NULL AND SINVNO != '' AND SINVDATE BETWEEN @StartDate AND @EndDate THEN 1 END) as SupInvCount,
                        SUM(CASE WHEN SINVOICED = 'Y' AND SINVNO IS NOT NULL AND SINVNO != '' AND SINVDATE BETWEEN @StartDate AND @EndDate THEN COALESCE(SINVEXCL, 0) ELSE 0 END) as SupInvAmt,
                        -- Suppliers Provision
                        COUNT(CASE WHEN (COALESCE(SINVOICED, 'N') != 'Y' OR SINVNO IS NULL OR SINVNO = '') AND COALESCE(CANCELORDER, 'N') != 'Y' AND ORDERDATE <= @EndDate THEN 1 END) as SupProvCount,
                        SUM(CASE WHEN (COALESCE(SINVOICED, 'N') != 'Y' OR SINVNO IS NULL OR SINVNO = '') AND COALESCE(CANCELORDER, 'N') != 'Y' AND ORDERDATE <= @EndDate THEN COALESCE(ORDERCOSTPRICE, 0) ELSE 0 END) as SupProvAmt
                    FROM washbaytrans
                    WHERE (ORDERDATE <= @EndDate 
                           OR CINVDATE BETWEEN @StartDate AND @EndDate 
                           OR SINVDATE BETWEEN @StartDate AND @EndDate)
                    GROUP BY Fleet, Timeframe;",
                    dateParams);

                // Keys are built as for diesel, and the same grouping keeps them unique.
                var washbayDict = washbayRows.ToDictionary(r => (string)r.Fleet + "_" + (string)r.Timeframe, r => r);
                // Washbay orders follow the diesel timeframe and open-provision rules, using
                // CINVNO/CINVDATE on the client side and SINVNO/SINVDATE on the supplier side. On
                // each side, a missing flag or a missing number makes an order uninvoiced. Client
                // invoices are valued at CINVEXCL and open client orders at DEPOTPRICE. Supplier
                // invoices are valued at SINVEXCL and open supplier orders at ORDERCOSTPRICE. This
                // query returns no credit-note columns.
                var washbayMatrix = BuildMatrixFromDict("WASHBAY", "Washbay (Truck Cleaning)", "Truck and trailer washbay services and cleaning orders for Own Fleet and Subcontractors", washbayDict, false);


                // Jobcards (jobcards) Queries
                var jobRows = await conn.QueryAsync<dynamic>(@"
                    SELECT 
                        CASE WHEN (ACCOUNTCODE = '999999' OR ACCOUNTCODE IS NULL OR TRIM(ACCOUNTCODE) = '') THEN 'OWN' ELSE 'SUB' END as Fleet,
                        CASE WHEN JOBCARDDATE BETWEEN @StartDate AND @EndDate THEN 'CURRENT' ELSE 'NOT_CURRENT' END as Timeframe,
                        -- Clients (Sell) Invoiced
                        COUNT(CASE WHEN CINVOICEDATE IS NOT NULL AND CINVOICEDATE BETWEEN @StartDate AND @EndDate THEN 1 END) as CliInvCount,
                        SUM(CASE WHEN CINVOICEDATE IS NOT NULL AND CINVOICEDATE BETWEEN @StartDate AND @EndDate THEN COALESCE(TOTALSELLEXCL, 0) ELSE 0 END) as CliInvAmt,
                        -- Clients Provision
                        COUNT(CASE WHEN CINVOICEDATE IS NULL AND COALESCE(JOBCARDCANCEL, 'N') != 'Y' AND JOBCARDDATE <= @EndDate THEN 1 END) as CliProvCount,
                        SUM(CASE WHEN CINVOICEDATE IS NULL AND COALESCE(JOBCARDCANCEL, 'N') != 'Y' AND JOBCARDDATE <= @EndDate THEN COALESCE(TOTALSELLEXCL, 0) ELSE 0 END) as CliProvAmt,

                        -- Suppliers (Cost) Invoiced
                        COUNT(CASE WHEN CINVOICEDATE IS NOT NULL AND CINVOICEDATE BETWEEN @StartDate AND @EndDate THEN 1 END) as SupInvCount,
                        SUM(CASE WHEN CINVOICEDATE IS NOT NULL AND CINVOICEDATE BETWEEN @StartDate AND @EndDate THEN COALESCE(TOTALCOSTEXCL, 0) ELSE 0 END) as SupInvAmt,
                        -- Suppliers Provision
                        COUNT(CASE WHEN CINVOICEDATE IS NULL AND COALESCE(JOBCARDCANCEL, 'N') != 'Y' AND JOBCARDDATE <= @EndDate THEN 1 END) as SupProvCount,
                        SUM(CASE WHEN CINVOICEDATE IS NULL AND COALESCE(JOBCARDCANCEL, 'N') != 'Y' AND JOBCARDDATE <= @EndDate THEN COALESCE(TOTALCOSTEXCL, 0) ELSE 0 END) as SupProvAmt
                    FROM jobcards
                    WHERE (JOBCARDDATE <= @EndDate 
                           OR CINVOICEDATE BETWEEN @StartDate AND @EndDate)
                    GROUP BY Fleet, Timeframe;",
                    dateParams);

                // Jobcards split own versus subcontractor on ACCOUNTCODE rather than SUBCODE, and
                // current versus not current on JOBCARDDATE.
                var jobDict = jobRows.ToDictionary(r => (string)r.Fleet + "_" + (string)r.Timeframe, r => r);
                // Both the client and supplier sides decide invoiced or open from CINVOICEDATE
                // alone, so within each group their counts match and only the amounts differ:
                // TOTALSELLEXCL for clients, TOTALCOSTEXCL for suppliers. A jobcard is open when
                // it has no CINVOICEDATE, is not cancelled and is dated up to EndDate. An invoiced
                // jobcard needs its CINVOICEDATE inside the period, whatever its JOBCARDDATE.
                var jobMatrix = BuildMatrixFromDict("MAINTENANCE", "Jobcards (Maintenance & Workshop)", "Internal and external workshop jobcards, vehicle repairs, and spares for Own Fleet and Subcontractors", jobDict, false);


                // Consolidate the rows
                var consolidatedRows = new List<ProvisionsMatrixRowDto>();
                // Each tuple holds the row key, label, fleet type and current flag, in that order.
                // The array order becomes the order of the master rows. Each key must equal the
                // RowKey a section uses for that row, or the lookup below finds nothing.
                var rowConfigs = new[]
                {
                    ("OWN_CURRENT", "OWN FLEET - CURRENT", "Own Fleet", true),
                    ("OWN_NOT_CURRENT", "OWN FLEET - NOT CURRENT", "Own Fleet", false),
                    ("SUB_CURRENT", "SUBS FLEET - CURRENT", "Subs Fleet", true),
                    ("SUB_NOT_CURRENT", "SUBS FLEET - NOT CURRENT", "Subs Fleet", false)
                };

                // For each of the four row kinds, the matching row is taken from every section and
                // the four are merged into one master row.
                foreach (var rowConfig in rowConfigs)
                {
                    // Item1 to Item4 are the unnamed tuple fields, read in the order the tuples
                    // list them.
                    var rowKey = rowConfig.Item1;
                    var rowLabel = rowConfig.Item2;
                    var fleetType = rowConfig.Item3;
                    var isCurrent = rowConfig.Item4;

                    // FirstOrDefault returns null when a section has no row with this key. A new
                    // empty row then stands in, so CombineRows still receives four rows in the
                    // order transport, diesel, washbay, jobcards.
                    var r1 = transportMatrix.Rows.FirstOrDefault(r => r.RowKey == rowKey) ?? new ProvisionsMatrixRowDto();
                    var r2 = dieselMatrix.Rows.FirstOrDefault(r => r.RowKey == rowKey) ?? new ProvisionsMatrixRowDto();
                    var r3 = washbayMatrix.Rows.FirstOrDefault(r => r.RowKey == rowKey) ?? new ProvisionsMatrixRowDto();
                    var r4 = jobMatrix.Rows.FirstOrDefault(r => r.RowKey == rowKey) ?? new ProvisionsMatrixRowDto();

                    // The merged row takes its key, label, fleet and current flag from the tuple,
                    // not from the section rows.
                    consolidatedRows.Add(CombineRows(rowKey, rowLabel, fleetType, isCurrent, r1, r2, r3, r4));
                }

                // The master total combines the four consolidated rows, passed as an array, with
                // the same TOTAL key, All fleet and isCurrent true as the transport total.
                var masterTotalRow = CombineRows("TOTAL", "REPORT TOTAL", "All", true, consolidatedRows.ToArray());

                // The master matrix reuses the list built in the loop as its Rows, next to the
                // total above; its total row is also the source of the KPIs that follow.
                var masterSummaryMatrix = new ProvisionsSectionMatrixDto
                {
                    SectionKey = "ALL",
                    SectionName = "All Sections (Consolidated Master Report)",
                    Description = "Consolidated summary across Transport, Diesel, Washbay, and Jobcards",
                    Rows = consolidatedRows,
                    TotalRow = masterTotalRow
                };


                // Executive KPIs
                var kpis = new ProvisionsExecutiveKpisDto
                {
                    TotalClientsProjectedExcl = masterTotalRow.Clients.NetTotalAmount,
                    TotalSuppliersProjectedExcl = masterTotalRow.Suppliers.NetTotalAmount,
                    NetProjectedOperatingMarginExcl = masterTotalRow.NetMarginAmount,
                    OperatingMarginPercent = masterTotalRow.MarginPercent,
                    TotalClientsInvoicedExcl = masterTotalRow.Clients.InvoicedAmount,
                    TotalSuppliersInvoicedExcl = masterTotalRow.Suppliers.InvoicedAmount,
                    TotalClientsProvisionExcl = masterTotalRow.Clients.ProvisionAmount,
                    TotalSuppliersProvisionExcl = masterTotalRow.Suppliers.ProvisionAmount,
                    TotalClientsCreditNotesExcl = masterTotalRow.Clients.CreditNotesAmount,
                    TotalSuppliersCreditNotesExcl = masterTotalRow.Suppliers.CreditNotesAmount
                };

                // The response echoes the first and last days of the period, including any defaults
                // filled in above, so the caller can see which period was applied.
                var response = new ProvisionsReportSummaryResponse
                {
                    StartDate = startDate.Date,
                    EndDate = endDate.Date,
                    Kpis = kpis,
                    MasterSummary = masterSummaryMatrix,
                    Sections = new List<ProvisionsSectionMatrixDto>
                    {
                        transportMatrix,
                        dieselMatrix,
                        washbayMatrix,
                        jobMatrix
                    }
                };

                // A 200 response carrying the KPIs, the master matrix and the four section
                // matrices in the order transport, diesel, washbay, jobcards.
                return Ok(response);
            }
            catch (Exception ex)
            {
                // Any exception from the try block, such as a database error or a failed dynamic
                // conversion, becomes a 500 whose body holds a fixed Error text and the exception
                // message in Details.
                return StatusCode(500, new { Error = "Failed to load provisions report summary", Details = ex.Message });
            }
        }
    }
}
