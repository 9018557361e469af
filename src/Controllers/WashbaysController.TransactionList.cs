/*
 * Returns one page of washbay transactions, filtered by optional query-string values, together
 * with aggregate counts and amounts for all matching rows. The method builds a list of SQL WHERE
 * fragments and a single Dapper parameter bag, then uses both in two queries on one connection: a
 * metrics query over every matching row, then a page query with extra joins and per-order
 * subqueries. EnsureWashbayTransControllerColumnsAsync is awaited before either query runs. The
 * page query receives the same parameters plus Limit and Offset, which are added only after the
 * metrics query has run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Data;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class WashbaysController : ControllerBase
    {
        /// <summary>
        /// Every filter is optional. When invoicedStatus or exported is null or blank, a default
        /// filter still applies, so a call with no arguments returns only rows that are not fully
        /// invoiced and not exported.
        /// </summary>
        [HttpGet("transactions")]
        public async Task<IActionResult> GetTransactions(
            [FromQuery] string? invoicedStatus = null,
            [FromQuery] string? customerSubCode = null,
            [FromQuery] string? pastelRef = null,
            [FromQuery] int? orderNo = null,
            [FromQuery] string? horseRegNo = null,
            [FromQuery] string? exported = null,
            [FromQuery] string? cInvNo = null,
            [FromQuery] DateTime? fromDate = null,
            [FromQuery] DateTime? toDate = null,
            [FromQuery] bool? showCancelled = null,
            [FromQuery] string? search = null,
            [FromQuery] int page = 1,
            [FromQuery] int pageSize = 100)
        {
            // Any exception from the connection, the column check or either query ends in the 500
            // response at the bottom instead of reaching the framework.
            try
            {
                // The using declaration disposes the connection when the try block exits, after
                // both queries have run.
                using var connection = _dbConnectionFactory.CreateConnection();

                // The fragments collected here are joined with AND, so every added filter narrows
                // the result. The parameter bag is passed to both queries, so any name used in a
                // fragment must be added to it.
                var conditions = new List<string>();
                var parameters = new DynamicParameters();
                // This is awaited on every request and before the first query that reads
                // washbaytrans.
                await EnsureWashbayTransControllerColumnsAsync(connection);

                // This condition is added unconditionally, so the list always holds at least one
                // fragment and the clause always starts with WHERE.
                conditions.Add("dt.ORDERNO != 0");

                // Only an explicit true shows cancelled rows. When the value is null or false,
                // rows whose CANCELORDER is 'Y' (or any value other than 'N', NULL or empty) are
                // hidden.
                if (showCancelled != true)
                {
                    conditions.Add("(dt.CANCELORDER = 'N' OR dt.CANCELORDER IS NULL OR dt.CANCELORDER = '')");
                }

                // ── Invoiced status filter ───────────────────────────────────────
                if (!string.IsNullOrWhiteSpace(invoicedStatus))
                {
                    // The value is trimmed and uppercased, so " invoiced " matches INVOICED. A
                    // non-blank value that matches none of the branches adds no invoicing filter
                    // at all, which widens the result beyond the blank-value default below.
                    var norm = invoicedStatus.Trim().ToUpper();
                    
                    if (norm == "INVOICED")
                    {
                        // Fully invoiced — both CINVOICED='Y' AND SINVOICED='Y'
                        conditions.Add("(dt.CINVOICED = 'Y' AND dt.SINVOICED = 'Y')");
                    }
                    else if (norm == "UNINVOICED")
                    {
                        // Not fully invoiced — CINVOICED or SINVOICED is 'N' or NULL
                        conditions.Add("(dt.CINVOICED = 'N' OR dt.SINVOICED = 'N' OR dt.CINVOICED IS NULL OR dt.SINVOICED IS NULL)");
                    }
                    else if (norm == "CUSTOMER_PENDING" || norm == "C_UNINVOICED")
                    {
                        // A row counts as customer-pending if the customer side is not marked
                        // invoiced. It also counts if the row has a real customer subcode (not
                        // blank, '0' or '999999' after trimming) but no customer invoice number.
                        // For example, CINVOICED='Y' with SUBCODE '1234' and CINVNO '' is still
                        // listed.
                        conditions.Add("(dt.CINVOICED = 'N' OR dt.CINVOICED IS NULL OR (TRIM(COALESCE(dt.SUBCODE, '')) NOT IN ('', '0', '999999') AND COALESCE(dt.CINVNO, '') = ''))");
                    }
                    else if (norm == "SUPPLIER_PENDING" || norm == "S_UNINVOICED")
                    {
                        // Likewise, a row marked supplier-invoiced is still listed here when its
                        // supplier invoice number is NULL or empty.
                        conditions.Add("(dt.SINVOICED = 'N' OR dt.SINVOICED IS NULL OR COALESCE(dt.SINVNO, '') = '')");
                    }
                }
                else
                {
                    // DEFAULT: By default only show records that are NOT fully invoiced
                    conditions.Add("(dt.CINVOICED = 'N' OR dt.SINVOICED = 'N' OR dt.CINVOICED IS NULL OR dt.SINVOICED IS NULL)");
                }

                // The same pattern applies here: only 'Y' or 'N' (case-insensitive) add a filter,
                // and any other non-blank value leaves export status unfiltered.
                if (!string.IsNullOrWhiteSpace(exported))
                {
                    var normExp = exported.Trim().ToUpper();
                    if (normExp == "Y")
                    {
                        conditions.Add("dt.EXPORTED = 'Y'");
                    }
                    else if (normExp == "N")
                    {
                        // NULL and empty EXPORTED values are treated as not exported, matching the
                        // default branch below.
                        conditions.Add("(dt.EXPORTED = 'N' OR dt.EXPORTED IS NULL OR dt.EXPORTED = '')");
                    }
                }
                else
                {
                    // DEFAULT: Only show records that are NOT exported
                    conditions.Add("(dt.EXPORTED = 'N' OR dt.EXPORTED IS NULL OR dt.EXPORTED = '')");
                }

                // This is an exact match on the trimmed code, unlike the LIKE filters below.
                if (!string.IsNullOrWhiteSpace(customerSubCode))
                {
                    conditions.Add("dt.SUBCODE = @CustomerSubCode");
                    parameters.Add("CustomerSubCode", customerSubCode.Trim());
                }

                // The input is wrapped in % wildcards for a substring match. Any % or _ typed by
                // the caller also acts as a LIKE wildcard.
                if (!string.IsNullOrWhiteSpace(pastelRef))
                {
                    conditions.Add("dt.PASTELREF LIKE @PastelRef");
                    parameters.Add("PastelRef", $"%{pastelRef.Trim()}%");
                }

                // Zero or negative order numbers are ignored rather than matched.
                if (orderNo.HasValue && orderNo.Value > 0)
                {
                    conditions.Add("dt.ORDERNO = @OrderNo");
                    parameters.Add("OrderNo", orderNo.Value);
                }

                if (!string.IsNullOrWhiteSpace(horseRegNo))
                {
                    // One parameter is matched against both the horse registration and the fleet
                    // number, so either column can satisfy the filter.
                    conditions.Add("(dt.HORSEREGNO LIKE @HorseRegNo OR dt.FLEETNO LIKE @HorseRegNo)");
                    parameters.Add("HorseRegNo", $"%{horseRegNo.Trim()}%");
                }

                if (!string.IsNullOrWhiteSpace(cInvNo))
                {
                    conditions.Add("dt.CINVNO LIKE @CInvNo");
                    parameters.Add("CInvNo", $"%{cInvNo.Trim()}%");
                }

                // The time part of the argument is dropped and DATE() strips it from ORDERDATE
                // too. As a result, fromDate and toDate each include their whole day; a toDate
                // carrying an afternoon time still matches morning orders on that day.
                if (fromDate.HasValue)
                {
                    conditions.Add("DATE(dt.ORDERDATE) >= @FromDate");
                    parameters.Add("FromDate", fromDate.Value.Date);
                }

                if (toDate.HasValue)
                {
                    conditions.Add("DATE(dt.ORDERDATE) <= @ToDate");
                    parameters.Add("ToDate", toDate.Value.Date);
                }

                // The search condition refers to the sg, dd and u aliases. Both queries join those
                // three tables under the same aliases, so the shared WHERE clause must keep
                // working in each of them.
                if (!string.IsNullOrWhiteSpace(search))
                {
                    conditions.Add(@"(
                        dt.ORDERNO LIKE @Search 
                        OR dt.HORSEREGNO LIKE @Search 
                        OR dt.FLEETNO LIKE @Search 
                        OR sg.crname LIKE @Search 
                        OR sg.crnumber LIKE @Search 
                        OR dd.DEPOTNAME LIKE @Search 
                        OR u.SLNNAME LIKE @Search 
                        OR dt.CINVNO LIKE @Search 
                        OR dt.SINVNO LIKE @Search 
                        OR dt.PASTELREF LIKE @Search 
                        OR dt.DRIVER LIKE @Search
                    )");
                    // Like the other substring filters, the search term is wrapped in %. The
                    // numeric ORDERNO column is compared with LIKE as well, so a partial order
                    // number also matches.
                    parameters.Add("Search", $"%{search.Trim()}%");
                }

                // For example, a call with exported=Y and showCancelled=true gives "WHERE
                // dt.ORDERNO != 0 AND dt.EXPORTED = 'Y'" plus the default invoicing fragment.
                var whereClause = conditions.Count > 0 ? "WHERE " + string.Join(" AND ", conditions) : "";

                // Step 1: Fetch overall metrics (using the same joined tables and filters for accurate totals)
                var metricsSql = $@"
                    SELECT 
                        COUNT(*) AS TotalCount,
                        COALESCE(SUM(CASE WHEN (dt.CINVOICED = 'Y' AND dt.SINVOICED = 'Y') THEN 1 ELSE 0 END), 0) AS InvoicedCount,
                        COALESCE(SUM(CASE WHEN (dt.CINVOICED = 'N' OR dt.SINVOICED = 'N' OR dt.CINVOICED IS NULL OR dt.SINVOICED IS NULL) THEN 1 ELSE 0 END), 0) AS UninvoicedCount,
                        COALESCE(SUM(CASE WHEN dt.EXPORTED = 'Y' THEN 1 ELSE 0 END), 0) AS ExportedCount,
                        COALESCE(SUM(CASE WHEN dt.CANCELORDER = 'Y' THEN 1 ELSE 0 END), 0) AS CancelledCount,
                        COALESCE(SUM(dt.AMOUNT), 0) AS TotalAmount,
                        COALESCE(SUM(CASE WHEN (dt.CINVOICED = 'N' OR dt.SINVOICED = 'N' OR dt.CINVOICED IS NULL OR dt.SINVOICED IS NULL) THEN dt.AMOUNT ELSE 0 END), 0) AS UninvoicedAmount,
                        COALESCE(SUM(CASE WHEN (dt.CINVOICED = 'Y' AND dt.SINVOICED = 'Y') THEN dt.AMOUNT ELSE 0 END), 0) AS InvoicedAmount
                    FROM washbaytrans dt
                    LEFT OUTER JOIN subgeneralinfo sg ON sg.crnumber = dt.subcode
                    LEFT OUTER JOIN washbay_depots dd ON dd.depotcode = dt.depotcode
                    LEFT OUTER JOIN workemail u ON u.slncode = dt.captureby
                    {whereClause};";

                // The metrics query returns a single row of aggregates over all filtered rows,
                // ignoring paging. Because the breakdowns share the filter, some columns are fixed
                // by it: under the default uninvoiced filter, InvoicedCount and InvoicedAmount are
                // 0, and CancelledCount is 0 unless showCancelled is true.
                var metrics = await connection.QueryFirstOrDefaultAsync<dynamic>(metricsSql, parameters);

                // If no metrics row comes back, the total falls back to 0, which also yields zero
                // pages below.
                int totalRecords = (int)(metrics?.TotalCount ?? 0);
                // For example, page 3 with pageSize 100 gives offset 200. A page of 0 or less, or
                // a negative product, is clamped to 0, so the first rows are returned.
                var offset = Math.Max(0, (page - 1) * pageSize);
                // A pageSize of 0 or less is replaced by 100 for the query only. The response
                // still echoes the caller's pageSize and reports totalPages as 1.
                parameters.Add("Limit", pageSize > 0 ? pageSize : 100);
                parameters.Add("Offset", offset);

                // Step 2: Fetch paginated result set along with joined labels and subqueries
                var dataSql = $@"
                    SELECT 
                        dt.*,
                        sg.crname,
                        sg.crname AS crName,
                        sg.crname AS subName,
                        sg.crname AS CustomerName,
                        sg.crnumber AS CustomerCode,
                        COALESCE(sg.mainpricetype, CASE WHEN TRIM(dt.subcode) IN ('999999', '0') THEN 0 ELSE 1 END) AS MainPriceType,
                        COALESCE(sg.mainpricetype, CASE WHEN TRIM(dt.subcode) IN ('999999', '0') THEN 0 ELSE 1 END) AS mainPriceType,
                        dd.depotname,
                        dd.depotname AS depotName,
                        dd.depotname AS DepotName,
                        u.slnname,
                        u.slnname AS slnName,
                        u.slnname AS captureByName,
                        u.slnname AS CaptureByName,
                        cwe.slnname AS CancelByName,
                        COALESCE(dt.ORDERNO, 0) AS OrderNo,
                        COALESCE(dt.ORDERNO, 0) AS orderNo,
                        dt.HORSEREGNO AS HorseRegNo,
                        dt.HORSEREGNO AS horseRegNo,
                        dt.FLEETNO AS FleetNo,
                        dt.FLEETNO AS fleetNo,
                        dt.ORDERDATE AS OrderDate,
                        dt.ORDERDATE AS orderDate,
                        COALESCE(dt.MANUALTRAN, 'Y') AS ManualTran,
                        COALESCE(dt.MANUALTRAN, 'Y') AS manualTran,
                        dt.DEPOTCODE AS DepotCode,
                        dt.DEPOTCODE AS depotCode,
                        COALESCE(dt.DEPOTPRICE, 0) AS DepotPrice,
                        COALESCE(dt.DEPOTPRICE, 0) AS depotPrice,
                        COALESCE(dt.AMOUNT, 0) AS Amount,
                        COALESCE(dt.AMOUNT, 0) AS amount,
                        COALESCE(dt.AMOUNT, 0) AS TotalAmount,
                        COALESCE(dt.AMOUNT, 0) AS totalAmount,
                        dt.SUBCODE AS SubCode,
                        dt.SUBCODE AS subCode,
                        dt.CAPTUREDATETIME AS CaptureDateTime,
                        dt.CAPTUREDATETIME AS captureDateTime,
                        dt.CAPTUREBY AS CaptureBy,
                        dt.CAPTUREBY AS captureBy,
                        COALESCE(dt.CANCELORDER, 'N') AS CancelOrder,
                        COALESCE(dt.CANCELORDER, 'N') AS cancelOrder,
                        COALESCE(dt.CANCELORDER, 'N') AS cancelorder,
                        dt.CANCELBY AS CancelBy,
                        dt.CANCELBY AS cancelBy,
                        dt.CANCELDATETIME AS CancelDateTime,
                        dt.CANCELDATETIME AS cancelDateTime,
                        dt.PASTELREF AS PastelRef,
                        dt.PASTELREF AS pastelRef,
                        dt.PASTELREF AS pastelref,
                        COALESCE(dt.stsuborderno, 0) AS stsuborderno,
                        COALESCE(dt.stsuborderno, 0) AS stSubOrderNo,
                        COALESCE(dt.EXPORTED, 'N') AS Exported,
                        COALESCE(dt.EXPORTED, 'N') AS exported,
                        dt.DOCKET AS Docket,
                        dt.DOCKET AS docket,
                        dt.LOADCON AS LoadCon,
                        dt.LOADCON AS loadCon,
                        dt.DRIVER AS Driver,
                        dt.DRIVER AS driver,
                        dt.TIMEIN AS TimeIn,
                        dt.TIMEIN AS timeIn,
                        dt.TIMEOUT AS TimeOut,
                        dt.TIMEOUT AS timeOut,
                        dt.MEMO AS Memo,
                        dt.MEMO AS memo,
                        COALESCE(dt.CINVOICED, 'N') AS CInvoiced,
                        COALESCE(dt.CINVOICED, 'N') AS cInvoiced,
                        COALESCE(dt.CINVOICED, 'N') AS cinvoiced,
                        dt.CINVNO AS CInvNo,
                        dt.CINVNO AS cInvNo,
                        dt.CINVNO AS cinvno,
                        dt.CINVDATE AS CInvDate,
                        dt.CINVDATE AS cInvDate,
                        dt.CINVPERIOD AS CInvPeriod,
                        dt.CINVPERIOD AS cInvPeriod,
                        COALESCE(dt.CINVEXCL, 0) AS CInvExcl,
                        COALESCE(dt.CINVEXCL, 0) AS cInvExcl,
                        COALESCE(dt.CINVVAT, 0) AS CInvVat,
                        COALESCE(dt.CINVVAT, 0) AS cInvVat,
                        COALESCE(dt.CINVINCL, 0) AS CInvIncl,
                        COALESCE(dt.CINVINCL, 0) AS cInvIncl,
                        COALESCE(dt.CVATPERC, 15.00) AS CVatPerc,
                        COALESCE(dt.CVATPERC, 15.00) AS cVatPerc,
                        COALESCE(dt.SINVOICED, 'N') AS SInvoiced,
                        COALESCE(dt.SINVOICED, 'N') AS sInvoiced,
                        COALESCE(dt.SINVOICED, 'N') AS sinvoiced,
                        dt.SINVNO AS SInvNo,
                        dt.SINVNO AS sInvNo,
                        dt.SINVNO AS sinvno,
                        dt.SINVDATE AS SInvDate,
                        dt.SINVDATE AS sInvDate,
                        dt.SINVPERIOD AS SInvPeriod,
                        dt.SINVPERIOD AS sInvPeriod,
                        COALESCE(dt.SINVEXCL, 0) AS SInvExcl,
                        COALESCE(dt.SINVEXCL, 0) AS sInvExcl,
                        COALESCE(dt.SINVVAT, 0) AS SInvVat,
                        COALESCE(dt.SINVVAT, 0) AS sInvVat,
                        COALESCE(dt.SINVINCL, 0) AS SInvIncl,
                        COALESCE(dt.SINVINCL, 0) AS sInvIncl,
                        COALESCE(dt.SVATPERC, 15.00) AS SVatPerc,
                        COALESCE(dt.SVATPERC, 15.00) AS sVatPerc,
                        COALESCE(dt.ORDERCOMP, 'N') AS OrderComp,
                        COALESCE(dt.ORDERCOMP, 'N') AS orderComp,
                        dt.SUPPLIERCODE AS SupplierCode,
                        dt.SUPPLIERCODE AS supplierCode,
                        COALESCE(dt.ORDERCOSTPRICE, 0) AS OrderCostPrice,
                        COALESCE(dt.ORDERCOSTPRICE, 0) AS orderCostPrice,
                        COALESCE(dt.INVOICECOSTPRICE, 0) AS InvoiceCostPrice,
                        COALESCE(dt.INVOICECOSTPRICE, 0) AS invoiceCostPrice,
                        dt.controllernotification AS ControllerNotification,
                        dt.controllernotification AS controllerNotification,
                        dt.acontrollernotification AS AControllerNotification,
                        dt.acontrollernotification AS aControllerNotification,
                        dt.controller_telegram_id AS ControllerTelegramId,
                        dt.controller_telegram_id AS controllerTelegramId,
                        dt.acontroller_telegram_id AS AControllerTelegramId,
                        dt.acontroller_telegram_id AS aControllerTelegramId,
                        dt.controllernotification AS ControllerNotification,
                        dt.controllernotification AS controllerNotification,
                        dt.acontrollernotification AS AControllerNotification,
                        dt.acontrollernotification AS aControllerNotification,
                        dt.controller_telegram_id AS ControllerTelegramId,
                        dt.controller_telegram_id AS controllerTelegramId,
                        dt.acontroller_telegram_id AS AControllerTelegramId,
                        dt.acontroller_telegram_id AS aControllerTelegramId,
                        (
                            SELECT GROUP_CONCAT(COALESCE(wtp.NAME, CONCAT('Wash #', wot.WASHTYPE)) SEPARATOR ', ')
                            FROM washordertypes wot
                            LEFT OUTER JOIN washtypes wtp ON wtp.`NO` = wot.WASHTYPE
                            WHERE wot.ORDERNO = dt.ORDERNO
                        ) AS WashTypesSummary,
                        (
                            SELECT GROUP_CONCAT(wbt.TRAILERREGNO SEPARATOR ', ')
                            FROM washbaytrailers wbt
                            WHERE wbt.WASHBAYORDER = dt.ORDERNO
                        ) AS TrailersSummary
                    FROM washbaytrans dt
                    LEFT OUTER JOIN subgeneralinfo sg ON sg.crnumber = dt.subcode
                    LEFT OUTER JOIN washbay_depots dd ON dd.depotcode = dt.depotcode
                    LEFT OUTER JOIN workemail u ON u.slncode = dt.captureby
                    LEFT OUTER JOIN workemail cwe ON cwe.slncode = dt.cancelby
                    {whereClause}
                    ORDER BY dt.OrderNo Desc
                    LIMIT @Limit OFFSET @Offset;";

                // Each row comes back as a dynamic object keyed by column alias. Paging figures
                // are then derived from the metrics total: for example, 250 records with pageSize
                // 100 give Math.Ceiling(2.5), which is 3 pages.
                var transactions = await connection.QueryAsync<dynamic>(dataSql, parameters);

                // Step 3: Return results with paging info and metrics
                return Ok(new
                {
                    transactions = transactions,
                    totalRecords = totalRecords,
                    page = page,
                    pageSize = pageSize,
                    totalPages = pageSize > 0 ? (int)Math.Ceiling((double)totalRecords / pageSize) : 1,
                    metrics = new
                    {
                        totalCount = (int)(metrics?.TotalCount ?? 0),
                        invoicedCount = (int)(metrics?.InvoicedCount ?? 0),
                        uninvoicedCount = (int)(metrics?.UninvoicedCount ?? 0),
                        exportedCount = (int)(metrics?.ExportedCount ?? 0),
                        cancelledCount = (int)(metrics?.CancelledCount ?? 0),
                        totalAmount = (decimal)(metrics?.TotalAmount ?? 0m),
                        uninvoicedAmount = (decimal)(metrics?.UninvoicedAmount ?? 0m),
                        invoicedAmount = (decimal)(metrics?.InvoicedAmount ?? 0m)
                    }
                });
            }
            catch (Exception ex)
            {
                // The exception message is returned to the caller alongside a fixed description.
                return StatusCode(500, new { message = "Failed to retrieve washbay enquiry transactions", error = ex.Message });
            }
        }
    }
}
