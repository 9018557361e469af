/*
 * Serves the paged, filtered job card list and the single job card lookup through Dapper queries.
 * The list action normalises paging and builds SQL fragments that derive an invoiced status from
 * the job card header and its linked purchase orders. Each supplied filter adds a WHERE condition
 * with matching named parameters, and the company order-approval flag is read. A count query and a
 * page query then share those conditions and parameters, and the page is returned with its totals.
 * Both actions leave out cancelled job cards.
 */
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Dapper;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class JobCardsController : ControllerBase
{
    /// <summary>
    /// A query argument that is null, blank or out of range adds no condition, and every filter
    /// that is given is combined with AND.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> Get(
        [FromQuery] int page = 1, 
        [FromQuery] int pageSize = 15, 
        [FromQuery] string? jobCardNo = null,
        [FromQuery] string? orderNo = null,
        [FromQuery] string? fleetNo = null,
        [FromQuery] string? regNo = null,
        [FromQuery] string? completed = null,
        [FromQuery] DateTime? date = null,
        [FromQuery] DateTime? startDate = null,
        [FromQuery] DateTime? endDate = null,
        [FromQuery] int? plannerId = null,
        [FromQuery] string? search = null)
    {
        // Out-of-range paging falls back instead of failing: page 0 becomes 1, and a pageSize of 0
        // or 200 becomes 15, so LIMIT stays between 1 and 100.
        if (page < 1) page = 1;
        if (pageSize < 1 || pageSize > 100) pageSize = 15;

        // For example, page 3 with pageSize 15 skips 30 rows and lists rows 31 to 45.
        int offset = (page - 1) * pageSize;

        using var connection = _dbConnectionFactory.CreateConnection();

        // A job card counts as invoiced when its header is flagged as invoiced, or when
        // all of its linked purchase orders are completed or carry an invoice number.
        var cols = await GetJobCardsColumnsAsync(connection, null);
        // INVOICED is referenced only when the column list contains it; otherwise the header test
        // relies on CNVOICED alone.
        bool hasInvoicedFlag = cols.Contains("INVOICED");

        string jcHeaderInvoicedExpr = hasInvoicedFlag
            ? "(COALESCE(j.CNVOICED, 'N') = 'Y' OR COALESCE(j.INVOICED, 'N') = 'Y')"
            : "(COALESCE(j.CNVOICED, 'N') = 'Y')";

        // A joined header order counts as invoiced when it is completed or its trimmed invoice
        // number is neither blank nor '0'. The IS NOT NULL check makes a missing header order fail
        // the test.
        string headerOrderInvoicedExpr =
            "(p.ORDERNO IS NOT NULL AND (COALESCE(p.COMPLETED, 'N') = 'Y' OR (p.INVOICENO IS NOT NULL AND TRIM(p.INVOICENO) != '' AND TRIM(p.INVOICENO) != '0')))";

        // The cases are checked in order. A header flag wins. Otherwise, when detail orders exist,
        // all of them must be invoiced and the header order must be absent or invoiced. With no
        // detail orders, the header order alone decides. For example, three detail orders with two
        // invoiced give 'N' unless the header is flagged.
        string isInvoicedExpr = $@"(CASE
                WHEN {jcHeaderInvoicedExpr} THEN 'Y'
                WHEN COALESCE(det_po.TotalOrders, 0) > 0 AND det_po.InvoicedOrders = det_po.TotalOrders
                     AND (p.ORDERNO IS NULL OR {headerOrderInvoicedExpr}) THEN 'Y'
                WHEN COALESCE(det_po.TotalOrders, 0) = 0 AND {headerOrderInvoicedExpr} THEN 'Y'
                ELSE 'N'
            END)";

        // An ORDERNO of 0 or less joins no header order. The detail summary is grouped by
        // jobcardno, so it adds at most one row per card. Its MIN over 'Y'/'N' yields 'Y' only
        // when every non-cancelled detail order is approved.
        string orderJoinsSql = @"
                LEFT JOIN purchorder p ON j.ORDERNO > 0 AND j.ORDERNO = p.ORDERNO AND COALESCE(p.ORDCANCEL, 'N') != 'Y'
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
                    WHERE d.detlorderno > 0 AND COALESCE(po_d.ORDCANCEL, 'N') != 'Y'
                    GROUP BY d.jobcardno
                ) det_po ON det_po.jobcardno = j.JOBCARDNO";

        var conditions = new List<string>();
        var parameters = new DynamicParameters();

        // A row whose JOBCARDCANCEL is NULL is treated as not cancelled, so it is listed.
        conditions.Add("COALESCE(j.JOBCARDCANCEL, 'N') != 'Y'");

        if (plannerId.HasValue && plannerId.Value > 0)
        {
            conditions.Add("j.maintenancescheduleid = @PlannerId");
            parameters.Add("PlannerId", plannerId.Value);
        }

        if (!string.IsNullOrWhiteSpace(jobCardNo))
        {
            var s = jobCardNo.Trim();
            // Inputs such as 'JC 123' or 'jc #123' are reduced to '123'. That value matches job
            // card 123 exactly, or any number containing 123, such as 1234.
            if (s.StartsWith("JC", StringComparison.OrdinalIgnoreCase)) s = s.Substring(2).Trim();
            if (s.StartsWith("#")) s = s.Substring(1).Trim();

            if (int.TryParse(s, out int exactJcNo))
            {
                conditions.Add("(j.JOBCARDNO = @ExactJobCardNo OR CAST(j.JOBCARDNO AS CHAR) LIKE @JobCardNoLike)");
                parameters.Add("ExactJobCardNo", exactJcNo);
                parameters.Add("JobCardNoLike", "%" + s + "%");
            }
            else
            {
                // Input that is still non-numeric after stripping, such as '12a', can match only
                // through the text substring test.
                conditions.Add("CAST(j.JOBCARDNO AS CHAR) LIKE @JobCardNoLike");
                parameters.Add("JobCardNoLike", "%" + s + "%");
            }
        }

        if (!string.IsNullOrWhiteSpace(orderNo))
        {
            var s = orderNo.Trim();
            // Prefix handling is the same as for job cards, with 'PO' in place of 'JC'. Detail
            // lines are searched through EXISTS, so a card with several matches is listed once.
            if (s.StartsWith("PO", StringComparison.OrdinalIgnoreCase)) s = s.Substring(2).Trim();
            if (s.StartsWith("#")) s = s.Substring(1).Trim();

            if (int.TryParse(s, out int exactOrderNo))
            {
                conditions.Add(@"(j.ORDERNO = @ExactOrderNo 
                        OR CAST(j.ORDERNO AS CHAR) LIKE @OrderNoLike 
                        OR EXISTS (
                            SELECT 1 FROM jobcarddetail jd_po 
                            WHERE jd_po.jobcardno = j.JOBCARDNO 
                              AND (jd_po.detlorderno = @ExactOrderNo OR CAST(jd_po.detlorderno AS CHAR) LIKE @OrderNoLike)
                        ))");
                parameters.Add("ExactOrderNo", exactOrderNo);
                parameters.Add("OrderNoLike", "%" + s + "%");
            }
            else
            {
                conditions.Add(@"(CAST(j.ORDERNO AS CHAR) LIKE @OrderNoLike 
                        OR EXISTS (
                            SELECT 1 FROM jobcarddetail jd_po 
                            WHERE jd_po.jobcardno = j.JOBCARDNO 
                              AND CAST(jd_po.detlorderno AS CHAR) LIKE @OrderNoLike
                        ))");
                parameters.Add("OrderNoLike", "%" + s + "%");
            }
        }

        if (!string.IsNullOrWhiteSpace(fleetNo))
        {
            var s = fleetNo.Trim();
            conditions.Add(@"(j.FLEETNO LIKE @FleetNoLike 
                    OR EXISTS (
                        SELECT 1 FROM jobcardtrailers jt_f 
                        WHERE jt_f.JOBCARDNO = j.JOBCARDNO AND jt_f.fleetno LIKE @FleetNoLike
                    ))");
            parameters.Add("FleetNoLike", "%" + s + "%");
        }

        if (!string.IsNullOrWhiteSpace(regNo))
        {
            var s = regNo.Trim();
            // Registration is matched on the truck, on any trailer and on any detail line.
            conditions.Add(@"(j.TRUCKREGNO LIKE @RegNoLike 
                    OR EXISTS (
                        SELECT 1 FROM jobcardtrailers jt_r 
                        WHERE jt_r.JOBCARDNO = j.JOBCARDNO AND jt_r.TRAILERREGNO LIKE @RegNoLike
                    )
                    OR EXISTS (
                        SELECT 1 FROM jobcarddetail jd_r 
                        WHERE jd_r.jobcardno = j.JOBCARDNO AND jd_r.regno LIKE @RegNoLike
                    ))");
            parameters.Add("RegNoLike", "%" + s + "%");
        }

        if (!string.IsNullOrWhiteSpace(search))
        {
            var s = search.Trim();
            // Free text is matched as a substring across header numbers, header text fields,
            // detail order numbers and detail registrations.
            conditions.Add(@"(CAST(j.JOBCARDNO AS CHAR) LIKE @SearchLike
                    OR CAST(j.ORDERNO AS CHAR) LIKE @SearchLike
                    OR j.FLEETNO LIKE @SearchLike
                    OR j.TRUCKREGNO LIKE @SearchLike
                    OR j.REFERENCENO LIKE @SearchLike
                    OR j.DOCKETNO LIKE @SearchLike
                    OR EXISTS (
                        SELECT 1 FROM jobcarddetail jd_s 
                        WHERE jd_s.jobcardno = j.JOBCARDNO 
                          AND (CAST(jd_s.detlorderno AS CHAR) LIKE @SearchLike OR jd_s.regno LIKE @SearchLike)
                    ))");
            parameters.Add("SearchLike", "%" + s + "%");
        }

        // --- Completion Filter ---
        // 'INVOICED', 'Y' and 'N' are resolved through the derived invoiced expression,
        // which needs the order joins; any other value is matched against the header.
        bool needsOrderJoinsInCount = false;

        if (!string.IsNullOrWhiteSpace(completed))
        {
            // Matching trims the value and ignores case, so ' invoiced ' selects the derived case.
            // Any other value, such as 'x', is compared to j.COMPLETED as 'X'.
            var completedValue = completed.Trim().ToUpperInvariant();
            if (completedValue == "INVOICED")
            {
                conditions.Add(isInvoicedExpr + " = 'Y'");
                needsOrderJoinsInCount = true;
            }
            else if (completedValue == "Y")
            {
                // 'Y' lists completed cards that are not invoiced, so an invoiced card appears
                // only under 'INVOICED'. The 'N' case treats a NULL COMPLETED as not completed.
                conditions.Add("j.COMPLETED = 'Y' AND " + isInvoicedExpr + " != 'Y'");
                needsOrderJoinsInCount = true;
            }
            else if (completedValue == "N")
            {
                conditions.Add("COALESCE(j.COMPLETED, 'N') != 'Y' AND " + isInvoicedExpr + " != 'Y'");
                needsOrderJoinsInCount = true;
            }
            else
            {
                conditions.Add("j.COMPLETED = @Completed");
                parameters.Add("Completed", completedValue);
            }
        }

        // Specific Date (Exact Day) Filter
        if (date.HasValue)
        {
            // The range covers the whole calendar day whatever the time part: from midnight to one
            // tick before the next midnight.
            conditions.Add("j.JOBCARDDATE >= @SpecificDateStart AND j.JOBCARDDATE <= @SpecificDateEnd");
            parameters.Add("SpecificDateStart", date.Value.Date);
            parameters.Add("SpecificDateEnd", date.Value.Date.AddDays(1).AddTicks(-1));
        }

        // Start Date Filter
        if (startDate.HasValue)
        {
            conditions.Add("j.JOBCARDDATE >= @StartDate");
            parameters.Add("StartDate", startDate.Value.Date);
        }

        // End Date Filter
        if (endDate.HasValue)
        {
            conditions.Add("j.JOBCARDDATE <= @EndDate");
            // endDate is extended to the end of its day, so cards later that day are still
            // included.
            parameters.Add("EndDate", endDate.Value.Date.AddDays(1).AddTicks(-1));
        }

        // The cancellation condition is always added, so this clause is never empty.
        string whereClause = conditions.Count > 0 ? "WHERE " + string.Join(" AND ", conditions) : "";

        // Get orderapproval from companyinfo
        var orderApprovalRaw = await connection.QueryFirstOrDefaultAsync<string>("SELECT orderapproval FROM companyinfo LIMIT 1");
        // Approval is enabled only by 'Y', after trimming and ignoring case; a missing row or a
        // NULL value gives false.
        bool orderApprovalActive = (orderApprovalRaw ?? "").Trim().Equals("Y", StringComparison.OrdinalIgnoreCase);

        // Count query (needs the order JOINs only when filtering on derived
        // expressions that reference them; otherwise the single-table
        // count is used).
        string countSql = needsOrderJoinsInCount
            ? $"SELECT COUNT(*) FROM jobcards j {orderJoinsSql} {whereClause}"
            : $"SELECT COUNT(*) FROM jobcards j {whereClause}";

        // The count runs before Limit and Offset are added, so it covers every matching card
        // rather than only this page.
        int totalRecords = await connection.ExecuteScalarAsync<int>(
            countSql,
            parameters);

        // EffectiveOrderNo takes a non-zero header ORDERNO first, then the lowest detail order,
        // then 0. When no detail orders exist, the linked-order counts fall back to 1 or 0 from
        // the header order. Sorting breaks date ties by JOBCARDNO, so the row order is fixed
        // across pages.
        string mainSql = $@"
                SELECT 
                    j.*,
                    {isInvoicedExpr} AS IsInvoiced,
                    COALESCE(NULLIF(j.ORDERNO, 0), det_po.FirstOrderNo, 0) AS EffectiveOrderNo,
                    det_po.LinkedOrderNos AS LinkedOrderNos,
                    COALESCE(det_po.TotalOrders, CASE WHEN p.ORDERNO IS NOT NULL THEN 1 ELSE 0 END) AS TotalLinkedOrders,
                    COALESCE(det_po.InvoicedOrders, CASE WHEN {headerOrderInvoicedExpr} THEN 1 ELSE 0 END) AS InvoicedLinkedOrders,
                    COALESCE(p.approved, det_po.AllDetOrdersApproved, 'N') AS OrderApproved,
                    p.approvedby AS OrderApprovedBy,
                    p.approveddate AS OrderApprovedDate,
                    s.CRNAME AS CompanyName,
                    st.DESCRIPTION AS SiteName,
                    jt.description AS JobTypeName,
                    ms.servicetypename AS PlannerServiceTypeName,
                    ms.scheduledate AS PlannerScheduleDate,
                    ms.status AS PlannerStatus
                FROM jobcards j
                {orderJoinsSql}
                LEFT JOIN subgeneralinfo s ON j.ACCOUNTCODE = s.CRNUMBER
                LEFT JOIN sites st ON j.SITECODE = st.CODE
                LEFT JOIN jobcardtypes jt ON j.JOBCARDTYPE = jt.autono
                LEFT JOIN maintenance_schedules ms ON j.maintenancescheduleid = ms.autono
                {whereClause} 
                ORDER BY j.JOBCARDDATE DESC, j.JOBCARDNO DESC
                LIMIT @Limit OFFSET @Offset";

        parameters.Add("Limit", pageSize);
        parameters.Add("Offset", offset);

        var jobCards = await connection.QueryAsync(mainSql, parameters);

        // totalPages rounds up: 31 cards at 15 per page give 3 pages, and 0 cards give 0.
        return Ok(new
        {
            totalRecords,
            currentPage = page,
            pageSize,
            totalPages = (int)Math.Ceiling((double)totalRecords / pageSize),
            orderApprovalActive,
            data = jobCards
        });
    }

    /// <summary>
    /// Returns the raw jobcards row with no joined order or lookup data. It responds 404 both when
    /// no row exists and when the card is cancelled.
    /// </summary>
    [HttpGet("{id}")]
    public async Task<IActionResult> GetById(int id)
    {
        using var connection = _dbConnectionFactory.CreateConnection();
        var jobCard = await connection.QueryFirstOrDefaultAsync<dynamic>(
            "SELECT * FROM jobcards WHERE JOBCARDNO = @Id AND COALESCE(JOBCARDCANCEL, 'N') != 'Y'", new { Id = id });
        if (jobCard == null) return NotFound(new { message = "Job Card not found" });

        return Ok(jobCard);
    }
}
