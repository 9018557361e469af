/*
 * Returns one job card as a single JSON object made of its header row, its trailers and its detail
 * lines, all read with Dapper over one connection from the controller's connection factory. The
 * header query is built only after checking which columns the jobcards table has. Its invoiced
 * status combines the card's own flags, the purchase order linked on the header and a summary of
 * uncancelled orders linked through detail lines. The three queries run one after another, and a
 * missing or cancelled card returns 404 before the trailer and detail queries run.
 */
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class JobCardsController : ControllerBase
    {
        // GET: api/JobCards/5/full
        [HttpGet("{id}/full")]
        public async Task<IActionResult> GetFull(int id)
        {
            // The using declaration disposes the connection when the method returns, and the
            // header, trailer and detail queries all share it.
            using var connection = _dbConnectionFactory.CreateConnection();
            
            // Discovery of actual table columns to prevent SQL 1054 
            var jobCardColsSet = await GetJobCardsColumnsAsync(connection, null);
            // CNVOICED is always referenced, while INVOICED is added only when the column set
            // contains it. A NULL flag counts as 'N', and either flag being 'Y' marks the header
            // as invoiced.
            string invoicedHeaderCondition = jobCardColsSet.Contains("INVOICED")
                ? "(COALESCE(j.CNVOICED, 'N') = 'Y' OR COALESCE(j.INVOICED, 'N') = 'Y')"
                : "(COALESCE(j.CNVOICED, 'N') = 'Y')";

            // A header-linked order counts as invoiced when it exists and is either completed or
            // has an invoice number that is neither blank nor '0' after trimming. For example,
            // INVOICENO ' 0 ' trims to '0' and only counts if COMPLETED is 'Y'. The det_po
            // subquery applies the same test to each detail-linked order.
            string purchOrderInvoicedCondition = "(po.ORDERNO IS NOT NULL AND (COALESCE(po.COMPLETED, 'N') = 'Y' OR " +
                "(po.INVOICENO IS NOT NULL AND TRIM(po.INVOICENO) != '' AND TRIM(po.INVOICENO) != '0')))";

            // Multi-Order Invoiced Status 
            string isInvoicedCondition = $@"(CASE
                WHEN {invoicedHeaderCondition} THEN 'Y'
                WHEN COALESCE(det_po.TotalOrders, 0) > 0 AND det_po.InvoicedOrders = det_po.TotalOrders
                     AND (po.ORDERNO IS NULL OR {purchOrderInvoicedCondition}) THEN 'Y'
                WHEN COALESCE(det_po.TotalOrders, 0) = 0 AND {purchOrderInvoicedCondition} THEN 'Y'
                ELSE 'N'
            END)";

            // Header Aggregations
            var headerSql = $@"
                SELECT 
                    j.*,
                    {isInvoicedCondition} AS IsInvoiced,
                    COALESCE(NULLIF(j.ORDERNO, 0), det_po.FirstOrderNo, 0) AS EffectiveOrderNo,
                    det_po.LinkedOrderNos AS LinkedOrderNos,
                    COALESCE(det_po.TotalOrders, CASE WHEN po.ORDERNO IS NOT NULL THEN 1 ELSE 0 END) AS TotalLinkedOrders,
                    COALESCE(det_po.InvoicedOrders, CASE WHEN {purchOrderInvoicedCondition} THEN 1 ELSE 0 END) AS InvoicedLinkedOrders,
                    s.CRNAME AS CompanyName,
                    st.DESCRIPTION AS SiteName,
                    jt.description AS JobTypeName,
                    COALESCE(po.approved, det_po.AllDetOrdersApproved, 'N') AS HeaderOrderApproved,
                    po.approvedby AS HeaderOrderApprovedBy,
                    po.approveddate AS HeaderOrderApprovedDate,
                    ms.autono AS PlannerId,
                    ms.servicetypename AS PlannerServiceTypeName,
                    ms.scheduledate AS PlannerScheduleDate,
                    ms.status AS PlannerStatus,
                    ms.startat AS PlannerStartAt,
                    ms.endat AS PlannerEndAt,
                    ms.est_startat AS PlannerEstStartAt,
                    ms.est_endat AS PlannerEstEndAt,
                    ms.suppliername AS PlannerSupplierName,
                    ms.notes AS PlannerNotes,
                    ms.estimatedkilos AS PlannerEstimatedKilos
                FROM jobcards j
                LEFT JOIN subgeneralinfo s ON j.ACCOUNTCODE = s.CRNUMBER
                LEFT JOIN sites st ON j.SITECODE = st.CODE
                LEFT JOIN jobcardtypes jt ON j.JOBCARDTYPE = jt.autono
                LEFT JOIN purchorder po ON j.ORDERNO > 0 AND j.ORDERNO = po.ORDERNO AND COALESCE(po.ORDCANCEL, 'N') != 'Y'
                LEFT JOIN (
                    SELECT 
                        d.jobcardno,
                        MIN(po_d.ORDERNO) AS FirstOrderNo,
                        GROUP_CONCAT(DISTINCT po_d.ORDERNO ORDER BY po_d.ORDERNO SEPARATOR ', ') AS LinkedOrderNos,
                        COUNT(DISTINCT po_d.ORDERNO) AS TotalOrders,
                        COUNT(DISTINCT CASE 
                            WHEN COALESCE(po_d.COMPLETED, 'N') = 'Y' 
                                 OR (po_d.INVOICENO IS NOT NULL AND TRIM(po_d.INVOICENO) != '' AND TRIM(po_d.INVOICENO) != '0')
                            THEN po_d.ORDERNO 
                        END) AS InvoicedOrders,
                        MIN(CASE WHEN COALESCE(po_d.approved, 'N') = 'Y' THEN 'Y' ELSE 'N' END) AS AllDetOrdersApproved
                    FROM jobcarddetail d
                    JOIN purchorder po_d ON po_d.ORDERNO = d.detlorderno
                    WHERE d.jobcardno = @Id AND d.detlorderno > 0 AND COALESCE(po_d.ORDCANCEL, 'N') != 'Y'
                    GROUP BY d.jobcardno
                ) det_po ON det_po.jobcardno = j.JOBCARDNO
                LEFT JOIN maintenance_schedules ms ON j.maintenancescheduleid = ms.autono
                WHERE j.JOBCARDNO = @Id AND COALESCE(j.JOBCARDCANCEL, 'N') != 'Y'";

            // Given three distinct uncancelled detail orders, all invoiced, and a header ORDERNO
            // of 0, po is NULL and IsInvoiced is 'Y'; with only two of three invoiced it falls to
            // 'N' unless a header flag is set. An order repeated on several detail lines is
            // counted once. EffectiveOrderNo turns a header ORDERNO of 0 into NULL, falls back to
            // the smallest linked detail order, then 0. AllDetOrdersApproved is 'N' if any linked
            // order is unapproved, because 'N' sorts before 'Y'.
            var header = await connection.QueryFirstOrDefaultAsync<dynamic>(headerSql, new { Id = id });
            // QueryFirstOrDefaultAsync yields null when no row matches, which also covers cards
            // with JOBCARDCANCEL = 'Y'.
            if (header == null) return NotFound(new { error = "Job Card not found" });

            // Trailers matching MAUI POCOs
            var trailersSql = @"
                SELECT 
                    autono AS AutoNo,
                    JOBCARDNO AS JobcardNo,
                    TRAILERREGNO AS TrailerRegNo,
                    TRAILERPOS AS TrailerPos,
                    KILOMETERS AS Kilometers,
                    fleetno AS FleetNo
                FROM jobcardtrailers 
                WHERE JOBCARDNO = @Id 
                ORDER BY TRAILERPOS ASC";
            // The aliases match JobCardTrailerDto property names so Dapper can map each column.
            // Rows come back ordered by trailer position.
            var trailersQuery = await connection.QueryAsync<JobCardTrailerDto>(trailersSql, new { Id = id });
            // Materialising the results here keeps the response from holding an open enumeration
            // over the connection.
            var trailers = trailersQuery.ToList();

            // Extract Detail items matching MAUI POCO aliases
            var detailsSql = @"
                SELECT 
                    d.autono AS AutoNo,
                    d.JOBCARDNO AS JobcardNo,
                    d.TRAILERNO AS TrailerNo,
                    COALESCE(d.STOCKITEM, 'Y') AS StockItem,
                    d.STOCKCODE AS StockCode,
                    d.STOCKDESCRIPTION AS StockDescription,
                    d.STOCKQTY AS StockQty,
                    d.REQQTY AS ReqQty,
                    d.STOCKUNITPRICE AS StockUnitPrice,
                    COALESCE(d.VATITEM, 'Y') AS VatItem,
                    d.VATPERC AS VatPerc,
                    d.TOTALEXCL AS TotalExcl,
                    d.TOTALVAT AS TotalVat,
                    d.TOTALINCL AS TotalIncl,
                    d.STOCKSELLPRICE AS StockSellPrice,
                    d.SELLVATPERC AS SellVatPerc,
                    d.SELLTOTALEXCL AS SellTotalExcl,
                    d.SELLTOTALVAT AS SellTotalVat,
                    d.SELLTOTALINCL AS SellTotalIncl,
                    COALESCE(d.STOCKREPLACE, 'N') AS StockReplace,
                    COALESCE(d.WARRANTYPRODUCT, 'N') AS WarrantyProduct,
                    d.SERIALNO AS SerialNo,
                    d.SERIALDATE AS SerialDate,
                    COALESCE(d.SYSTEMTYPE, 4) AS SystemType,
                    d.glcode AS GlCode,
                    d.reason AS Reason,
                    COALESCE(d.category, 0) AS Category,
                    COALESCE(d.costdescription, 0) AS CostDescription,
                    d.jobtypeselection AS JobTypeSelection,
                    d.regno AS Regno,
                    d.fleetno AS Fleetno,
                    COALESCE(d.detlorderno, 0) AS DetlOrderNo,
                    COALESCE(d.WAREHOUSENO, 0) AS WarehouseNo,
                    COALESCE(NULLIF(UPPER(TRIM(d.repmain)), ''), 'N') AS RepMain,
                    COALESCE(NULLIF(UPPER(TRIM(d.repmain)), ''), 'N') AS repmain,
                    po.approved AS DetlOrderApproved,
                    po.approvedby AS DetlOrderApprovedBy,
                    po.COMPLETED AS DetlOrderCompleted,
                    po.INVOICENO AS DetlOrderInvoiceNo
                FROM jobcarddetail d
                LEFT JOIN purchorder po ON d.detlorderno = po.ORDERNO AND d.detlorderno > 0
                WHERE d.JOBCARDNO = @Id 
                ORDER BY d.autono ASC";
            // Unlike the header's order join, this purchorder join does not exclude cancelled
            // orders, so a detail line shows its order's approval and invoice fields whatever the
            // cancel flag. The repmain value is trimmed and uppercased, with NULL or blank
            // becoming 'N', and is returned under two aliases that differ only in case. Lines come
            // back in autono order.
            var detailsQuery = await connection.QueryAsync<dynamic>(detailsSql, new { Id = id });
            // Listing the dynamic rows lets them be serialised after the query has finished.
            var details = detailsQuery.ToList();

            // The anonymous object's property names set the keys of the JSON response: header,
            // trailers and details.
            return Ok(new
            {
                header = header,
                trailers = trailers,
                details = details
            });
        }
    }
}
