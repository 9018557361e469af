/*
 * Lists a maintenance section's supplier invoices for one source mode (order, job card or direct),
 * as either saved drafts or posted audit-trail transactions, one page at a time with totals. It
 * first normalizes the query inputs and always computes the draft count and sums, because both
 * response shapes report draftCount. For posted rows it builds a mode-specific UNION query,
 * optionally wraps it in an order-number search, and reads a page plus window totals in one pass.
 * The page rows are then re-read with display details and given an order number from a fixed chain
 * of sources. One connection serves every query in the request, and draft and posted results share
 * the same response fields.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Security.Claims;
using Dapper;
using FluentFTP;
using FluentValidation;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class MaintenanceInvoicingController : ControllerBase
{
    [HttpGet("section-supplier-invoices")]
    public async Task<IActionResult> GetSectionSupplierInvoices(
        [FromQuery] string sourceMode = "direct",
        [FromQuery] string status = "posted",
        [FromQuery] string? supplierCode = null,
        [FromQuery] DateTime? dateFrom = null,
        [FromQuery] DateTime? dateTo = null,
        [FromQuery] string? invoiceNo = null,
        [FromQuery] string? orderNo = null,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 25)
    {
        // Any mode other than order or jobcard falls back to direct, so "JobCard " becomes
        // "jobcard" and "foo" becomes "direct". Later code places normMode as a literal in SQL
        // text, so it must stay one of these three values.
        string normMode = (sourceMode ?? "direct").Trim().ToLowerInvariant();
        if (normMode != "order" && normMode != "jobcard" && normMode != "direct") normMode = "direct";
        // Only "draft", in any case and with surrounding spaces, selects drafts; every other
        // value, including an empty string, means posted.
        string normStatus = (status ?? "posted").Trim().ToLowerInvariant() == "draft" ? "draft" : "posted";

        // Page is at least 1 and page size is clamped to 5..100. For example, page=3 with
        // pageSize=200 gives a size of 100 and an offset of 200, and page=0 with pageSize=2 gives
        // page 1, size 5 and offset 0.
        int safePage = Math.Max(1, page);
        int safePageSize = Math.Clamp(pageSize, 5, 100);
        int offset = (safePage - 1) * safePageSize;

        // A supplier code of "all" means no supplier filter, the same as a blank code.
        bool hasSuppFilter = !string.IsNullOrWhiteSpace(supplierCode) && supplierCode != "all";
        bool hasInvFilter = !string.IsNullOrWhiteSpace(invoiceNo);
        bool hasOrderFilter = !string.IsNullOrWhiteSpace(orderNo);
        // q holds only which filters are active and the date range, and is passed by ref to every
        // SQL builder below; the filter values themselves are bound separately through
        // postedParams.
        var q = new SupplierInvoicesSearchParams { hasSuppFilter = hasSuppFilter, hasInvFilter = hasInvFilter, hasOrderFilter = hasOrderFilter, dateFrom = dateFrom, dateTo = dateTo };

        try
        {
            using IDbConnection conn = _dbConnectionFactory.CreateConnection();

            // The drafts table may be absent. In that case the draft count and sums stay zero and
            // a draft listing returns no items.
            bool hasDraftsTable = await TableExistsCachedAsync(conn, "maintenance_supplier_invoice_drafts");

            // Every draft query is limited to the chosen source mode and DRAFT status. Each active
            // filter adds one more condition, and all conditions are joined with AND.
            var draftWhereConditions = new List<string>
            {
                "d.source_mode = @SourceMode",
                "d.status = 'DRAFT'"
            };
            var draftParams = new DynamicParameters();
            draftParams.Add("SourceMode", normMode);
            if (hasSuppFilter)
            {
                draftWhereConditions.Add("d.supplier_code = @SupplierCode");
                draftParams.Add("SupplierCode", supplierCode!.Trim());
            }
            // The time part of each date is dropped, and both bounds are inclusive.
            if (dateFrom.HasValue)
            {
                draftWhereConditions.Add("d.invoice_date >= @DateFrom");
                draftParams.Add("DateFrom", dateFrom.Value.Date);
            }
            if (dateTo.HasValue)
            {
                draftWhereConditions.Add("d.invoice_date <= @DateTo");
                draftParams.Add("DateTo", dateTo.Value.Date);
            }
            if (hasInvFilter)
            {
                // Invoice number matching is a substring match: "123" matches any invoice number
                // that contains "123".
                draftWhereConditions.Add("d.invoice_no LIKE @InvoiceNo");
                draftParams.Add("InvoiceNo", $"%{invoiceNo!.Trim()}%");
            }
            if (hasOrderFilter)
            {
                // One order search text is checked against four reference columns. The
                // numeric-looking columns are cast to text and nulls become empty strings, so LIKE
                // can match a substring on each of them.
                draftWhereConditions.Add(@"(
                        CAST(COALESCE(d.order_no, '') AS CHAR) LIKE @OrderSearch
                        OR CAST(COALESCE(d.jobcard_no, '') AS CHAR) LIKE @OrderSearch
                        OR COALESCE(d.docket_no, '') LIKE @OrderSearch
                        OR COALESCE(d.ref_no, '') LIKE @OrderSearch
                    )");
                draftParams.Add("OrderSearch", $"%{orderNo!.Trim()}%");
            }
            // The result is never empty, because the mode and status conditions are always
            // present.
            string draftWhere = string.Join(" AND ", draftWhereConditions);

            int draftCount = 0;
            decimal draftSumExcl = 0, draftSumVat = 0, draftSumIncl = 0;
            // COUNT with COALESCE'd SUMs returns exactly one row even when nothing matches, so the
            // zero totals come from the SQL itself; the null-conditional fallbacks only guard a
            // missing row.
            if (hasDraftsTable)
            {
                var draftSummary = await conn.QueryFirstOrDefaultAsync<dynamic>(
                    $@"
                        SELECT COUNT(*) AS Cnt,
                               COALESCE(SUM(d.total_excl), 0) AS SumExcl,
                               COALESCE(SUM(d.vat_amount), 0) AS SumVat,
                               COALESCE(SUM(d.total_incl), 0) AS SumIncl
                        FROM maintenance_supplier_invoice_drafts d
                        WHERE {draftWhere};",
                    draftParams);
                draftCount = Convert.ToInt32(draftSummary?.Cnt ?? 0);
                draftSumExcl = Convert.ToDecimal(draftSummary?.SumExcl ?? 0m);
                draftSumVat = Convert.ToDecimal(draftSummary?.SumVat ?? 0m);
                draftSumIncl = Convert.ToDecimal(draftSummary?.SumIncl ?? 0m);
            }

            // Build data source query for regular postings
            var postedParams = new DynamicParameters();
            // These are the same trimmed and wildcard-wrapped values as for drafts, under the same
            // names, but in a separate parameter set because the posted SQL is a different query.
            if (hasSuppFilter) postedParams.Add("SupplierCode", supplierCode!.Trim());
            if (dateFrom.HasValue) postedParams.Add("DateFrom", dateFrom.Value.Date);
            if (dateTo.HasValue) postedParams.Add("DateTo", dateTo.Value.Date);
            if (hasInvFilter) postedParams.Add("InvoiceNo", $"%{invoiceNo!.Trim()}%");
            if (hasOrderFilter) postedParams.Add("OrderSearch", $"%{orderNo!.Trim()}%");

            // Each mode unions several ways a posted audittrans row can belong to it. Direct mode
            // takes rows whose CI transaction appears in stocktransmisc or as a CIN stock header,
            // both also limited by the legacy match helper. It also takes audit rows of SYSTEMTYPE
            // 4 or 6 with no positive LOADDIESELORDER whose link is DIRECT or starts with VEH-.
            string dataSourceSql;
            // Order mode takes audit rows linked with a PO- prefix, rows whose transaction number
            // is an invoice on a purchase order for the same account, and CI stock transactions
            // that carry an order number. The last path excludes job-card links and any nonzero
            // LOADDIESELORDER. UNION drops rows that come out identical from more than one branch.
            if (normMode == "order")
            {
                dataSourceSql = $@"
                        SELECT {BuildSupplierInvoicesJsonCols("a1", ref q)}
                        FROM audittrans a1
                        WHERE {BuildSupplierInvoicesWhereClause("a1", ref q)}
                          AND a1.LINKEDINVNO LIKE 'PO-%'
                        UNION
                        SELECT {BuildSupplierInvoicesJsonCols("a2", ref q)}
                        FROM (
                            SELECT DISTINCT po.ACCOUNTCODE, po.INVOICENO
                            FROM purchorder po
                            WHERE po.INVOICENO IS NOT NULL AND po.INVOICENO != '' AND po.INVOICENO != '0'
                              {BuildSupplierInvoiceDetailsNestedFilter(ref q)}
                        ) po
                        INNER JOIN audittrans a2
                          ON a2.TRANNO = po.INVOICENO AND a2.ACCOUNT = po.ACCOUNTCODE
                        WHERE {BuildSupplierInvoicesWhereClause("a2", ref q)}
                        UNION
                        SELECT {BuildSupplierInvoicesJsonCols("a3", ref q)}
                        FROM (
                            SELECT DISTINCT st.ACCOUNTCODE, st.TRANNO
                            FROM stocktrans st
                            WHERE st.TRANTYPE = 'CI' AND st.ORDERNO > 0
                              {BuildSupplierInvoicesDetailsFilter("st", ref q)}
                        ) st
                        INNER JOIN audittrans a3
                          ON a3.TRANNO = st.TRANNO AND a3.ACCOUNT = st.ACCOUNTCODE
                        WHERE {BuildSupplierInvoicesWhereClause("a3", ref q)}
                          AND a3.SYSTEMTYPE = 4
                          AND COALESCE(a3.LINKEDINVNO, '') NOT LIKE 'JC-%'
                          AND COALESCE(a3.LOADDIESELORDER, 0) = 0";
            }
            else if (normMode == "jobcard")
            {
                // Job card mode takes rows linked with a JC- prefix, SYSTEMTYPE 4 rows with a
                // positive LOADDIESELORDER, and CI stock transactions whose REFNO starts with JC-.
                dataSourceSql = $@"
                        SELECT {BuildSupplierInvoicesJsonCols("a1", ref q)}
                        FROM audittrans a1
                        WHERE {BuildSupplierInvoicesWhereClause("a1", ref q)}
                          AND a1.LINKEDINVNO LIKE 'JC-%'
                        UNION
                        SELECT {BuildSupplierInvoicesJsonCols("a2", ref q)}
                        FROM audittrans a2
                        WHERE {BuildSupplierInvoicesWhereClause("a2", ref q)}
                          AND a2.SYSTEMTYPE = 4
                          AND a2.LOADDIESELORDER > 0
                        UNION
                        SELECT {BuildSupplierInvoicesJsonCols("a3", ref q)}
                        FROM (
                            SELECT DISTINCT st.ACCOUNTCODE, st.TRANNO
                            FROM stocktrans st
                            WHERE st.TRANTYPE = 'CI' AND st.REFNO LIKE 'JC-%'
                              {BuildSupplierInvoicesDetailsFilter("st", ref q)}
                        ) st
                        INNER JOIN audittrans a3
                          ON a3.TRANNO = st.TRANNO AND a3.ACCOUNT = st.ACCOUNTCODE
                        WHERE {BuildSupplierInvoicesWhereClause("a3", ref q)}";
            }
            else
            {
                // Direct Maintenance
                dataSourceSql = $@"
                        SELECT {BuildSupplierInvoicesJsonCols("a1", ref q)}
                        FROM (
                            SELECT DISTINCT stm.ACCOUNTCODE, stm.TRANNO
                            FROM stocktransmisc stm
                            WHERE stm.TRANTYPE = 'CI'
                              {BuildSupplierInvoicesDetailsFilter("stm", ref q)}
                        ) stm
                        INNER JOIN audittrans a1
                          ON a1.TRANNO = stm.TRANNO AND a1.ACCOUNT = stm.ACCOUNTCODE
                        WHERE {BuildSupplierInvoicesWhereClause("a1", ref q)}
                          AND {BuildSupplierInvoiceLegacyMatchSql("a1")}
                        UNION
                        SELECT {BuildSupplierInvoicesJsonCols("a2", ref q)}
                        FROM (
                            SELECT DISTINCT sth.ACCOUNTCODE, sth.TRANNO
                            FROM stocktransheader sth
                            WHERE sth.TRANTYPE = 'CI' AND sth.TRANCODE = 'CIN'
                              {BuildSupplierInvoicesDetailsFilter("sth", ref q)}
                        ) sth
                        INNER JOIN audittrans a2
                          ON a2.TRANNO = sth.TRANNO AND a2.ACCOUNT = sth.ACCOUNTCODE
                        WHERE {BuildSupplierInvoicesWhereClause("a2", ref q)}
                          AND {BuildSupplierInvoiceLegacyMatchSql("a2")}
                        UNION
                        SELECT {BuildSupplierInvoicesJsonCols("a3", ref q)}
                        FROM audittrans a3
                        WHERE {BuildSupplierInvoicesWhereClause("a3", ref q)}
                          AND a3.SYSTEMTYPE IN (4, 6)
                          AND COALESCE(a3.LOADDIESELORDER, 0) <= 0
                          AND (a3.LINKEDINVNO = 'DIRECT' OR a3.LINKEDINVNO LIKE 'VEH-%')";
            }

            // Filter posted matched rows by order search
            string filteredMatchedSql = hasOrderFilter
                ? $@"
                        SELECT m.AUTONO, m.TRANDATE, m.SUBTOTAL, m.VATAMOUNT, m.CREDITAMOUNT
                        FROM ({dataSourceSql}) m
                        LEFT JOIN (
                            SELECT DISTINCT po.ACCOUNTCODE, po.INVOICENO
                            FROM purchorder po
                            WHERE po.INVOICENO IS NOT NULL AND po.INVOICENO != ''
                              AND (CAST(po.ORDERNO AS CHAR) LIKE @OrderSearch
                                   OR COALESCE(po.docketno, '') LIKE @OrderSearch
                                   OR COALESCE(po.REFNO, '') LIKE @OrderSearch)
                        ) po_ord ON po_ord.ACCOUNTCODE = m.ACCOUNT AND po_ord.INVOICENO = m.TRANNO
                        LEFT JOIN (
                            SELECT DISTINCT sth.ACCOUNTCODE, sth.TRANNO
                            FROM stocktransheader sth
                            WHERE sth.TRANNO IS NOT NULL AND sth.TRANNO != ''
                              AND (COALESCE(sth.ORDERNO, '') LIKE @OrderSearch
                                   OR COALESCE(sth.SUPPREF, '') LIKE @OrderSearch
                                   OR COALESCE(sth.TRANREF, '') LIKE @OrderSearch)
                        ) sth_ord ON sth_ord.ACCOUNTCODE = m.ACCOUNT AND sth_ord.TRANNO = m.TRANNO
                        WHERE (
                            COALESCE(m.LINKEDINVNO, '') LIKE @OrderSearch
                            OR CAST(COALESCE(m.LOADDIESELORDER, '') AS CHAR) LIKE @OrderSearch
                            OR COALESCE(m.REASON, '') LIKE @OrderSearch
                            OR po_ord.INVOICENO IS NOT NULL
                            OR sth_ord.TRANNO IS NOT NULL
                        )"
                : dataSourceSql;

            // With an order search active, filteredMatchedSql keeps a posted row if its
            // LINKEDINVNO, LOADDIESELORDER or REASON contains the text, or if a purchase order or
            // CI stock header for the same account and number matches on order, docket or
            // reference. The outer query reads ACCOUNT, TRANNO, LINKEDINVNO, LOADDIESELORDER and
            // REASON from the mode query, so its column list must expose them. It keeps only the
            // key, date and amounts, which is all the count and page queries use.
            int postedCount = 0;
            if (normStatus == "draft")
            {
                // In draft status the posted count is still computed, so the client can show both
                // tallies. This runs the full posted query under a 90-second timeout.
                postedCount = await conn.ExecuteScalarAsync<int>($@"SELECT COUNT(*) FROM ({filteredMatchedSql}) f;", postedParams, commandTimeout: 90);
                var draftRecords = new List<object>();
                // The page query is skipped when the table is missing or no drafts match, which
                // leaves items empty.
                if (hasDraftsTable && draftCount > 0)
                {
                    // Limit and Offset are added only now, after the summary query has used
                    // draftParams. Neither name appears in draftWhere.
                    draftParams.Add("Limit", safePageSize);
                    draftParams.Add("Offset", offset);
                    // Drafts are ordered by invoice date, falling back to the creation day, with
                    // id as a tie-breaker so paging stays stable. The supplier name falls back to
                    // the code when subgeneralinfo has no match, and VatPerc falls back to 15.00
                    // when null.
                    var dr = await conn.QueryAsync<dynamic>(
                        $@"
                            SELECT d.id AS Id,
                                   d.id AS DraftId,
                                   d.source_mode AS SourceMode,
                                   'DRAFT' AS Status,
                                   COALESCE(d.invoice_no, '') AS TranNo,
                                   COALESCE(d.supplier_code, '') AS SupplierCode,
                                   COALESCE(s.CRNAME, d.supplier_code) AS SupplierName,
                                   COALESCE(s.CRE_VAT_NO, '') AS SupplierVatNo,
                                   d.invoice_date AS TranDate,
                                   d.fin_period AS FinPeriod,
                                   d.due_date AS DueDate,
                                   d.order_no AS OrderNo,
                                   d.jobcard_no AS JobCardNo,
                                   d.site_code AS SiteCode,
                                   COALESCE(d.docket_no, '') AS DocketNo,
                                   COALESCE(d.ref_no, '') AS RefNo,
                                   COALESCE(d.reg_no, '') AS RegNo,
                                   COALESCE(d.trailer_reg_no, '') AS TrailerRegNo,
                                   COALESCE(d.tax_option, 'STANDARD') AS TaxOption,
                                   COALESCE(d.vat_perc, 15.00) AS VatPerc,
                                   COALESCE(d.total_excl, 0) AS Subtotal,
                                   COALESCE(d.vat_amount, 0) AS VatAmount,
                                   COALESCE(d.total_incl, 0) AS TotalAmount,
                                   COALESCE(d.remarks, '') AS Reason,
                                   d.document_auto_no AS DocumentAutoNo,
                                   COALESCE(d.staged_doc_filename, '') AS DocumentFileName,
                                   d.created_by AS CreatedBy,
                                   d.created_at AS CreatedAt,
                                   d.updated_at AS UpdatedAt
                            FROM maintenance_supplier_invoice_drafts d
                            LEFT JOIN subgeneralinfo s ON d.supplier_code = s.CRNUMBER
                            WHERE {draftWhere}
                            ORDER BY COALESCE(d.invoice_date, DATE(d.created_at)) DESC, d.id DESC
                            LIMIT @Limit OFFSET @Offset;",
                        draftParams);
                    draftRecords = dr.ToList();
                }
                // In draft status totalCount equals draftCount, and the sums are the draft totals
                // computed earlier.
                return Ok(new
                {
                    items = draftRecords,
                    totalCount = draftCount,
                    draftCount = draftCount,
                    postedCount = postedCount,
                    sumExcl = draftSumExcl,
                    sumVat = draftSumVat,
                    sumIncl = draftSumIncl,
                    page = safePage,
                    pageSize = safePageSize,
                    sourceMode = normMode,
                    status = normStatus
                });
            }

            // Fetch current page + summaries
            postedParams.Add("Limit", safePageSize);
            postedParams.Add("Offset", offset);
            // Window functions attach the count and sums over every filtered row, taken before
            // LIMIT applies, to each returned row. One round trip therefore yields both the page
            // and its totals, and the order of date then AUTONO, both descending, keeps pages
            // stable.
            var postedSummaryResult = await conn.QueryAsync<dynamic>($@"
                        SELECT f.AUTONO AS AutoNo,
                               COUNT(*) OVER() AS TotalCnt,
                               SUM(COALESCE(f.SUBTOTAL, 0)) OVER() AS SumExcl,
                               SUM(COALESCE(f.VATAMOUNT, 0)) OVER() AS SumVat,
                               SUM(COALESCE(f.CREDITAMOUNT, 0)) OVER() AS SumIncl
                        FROM ({filteredMatchedSql}) f
                        ORDER BY f.TRANDATE DESC, f.AUTONO DESC
                        LIMIT @Limit OFFSET @Offset;",
                    postedParams,
                    commandTimeout: 90);
            var pageSlice = postedSummaryResult.ToList();
            postedCount = 0;
            decimal postedSumExcl = 0, postedSumVat = 0, postedSumIncl = 0;
            // Every row carries the same window totals, so the first row is enough.
            if (pageSlice.Count > 0)
            {
                var first = pageSlice[0];
                postedCount = Convert.ToInt32(first.TotalCnt ?? 0);
                postedSumExcl = Convert.ToDecimal(first.SumExcl ?? 0m);
                postedSumVat = Convert.ToDecimal(first.SumVat ?? 0m);
                postedSumIncl = Convert.ToDecimal(first.SumIncl ?? 0m);
            }
            else if (offset > 0)
            {
                // A page past the end returns no rows, and with them the window totals. For
                // example, with 30 matches, a page size of 25 and page 3, the offset is 50, the
                // page is empty, and this aggregate recovers count 30 and the sums. When the
                // offset is 0, an empty page really means zero totals, so no extra query runs.
                var pctRes = await conn.QueryFirstOrDefaultAsync<dynamic>($@"
                            SELECT COUNT(*) AS Cnt,
                                   COALESCE(SUM(f.SUBTOTAL), 0) AS SumExcl,
                                   COALESCE(SUM(f.VATAMOUNT), 0) AS SumVat,
                                   COALESCE(SUM(f.CREDITAMOUNT), 0) AS SumIncl
                            FROM ({filteredMatchedSql}) f;",
                        postedParams,
                        commandTimeout: 90);
                postedCount = Convert.ToInt32(pctRes?.Cnt ?? 0);
                postedSumExcl = Convert.ToDecimal(pctRes?.SumExcl ?? 0m);
                postedSumVat = Convert.ToDecimal(pctRes?.SumVat ?? 0m);
                postedSumIncl = Convert.ToDecimal(pctRes?.SumIncl ?? 0m);
            }

            var postedItems = new List<object>();
            if (pageSlice.Count > 0)
            {
                // Enrich page rows with Source docs, JC details and resolved direct PO No
                int[] autoNos = pageSlice.Select(r => (int)Convert.ToInt32(r.AutoNo)).ToArray();
                // scancssuppliers is optional, and without it DocumentAutoNo is NULL. Otherwise
                // the subquery picks the newest document for the same transaction number whose
                // supplier code matches or is blank.
                bool hasScancssuppliers = await TableExistsCachedAsync(conn, "scancssuppliers");
                string scancDocExpr = hasScancssuppliers
                    ? @"(SELECT sdoc.AUTONO
                                 FROM scancssuppliers sdoc
                                 WHERE sdoc.TRANNO = a.TRANNO
                                   AND (sdoc.SUPPCODE = a.ACCOUNT OR sdoc.SUPPCODE = '')
                                 ORDER BY sdoc.AUTONO DESC
                                 LIMIT 1)"
                    : "NULL";

                // Display details are re-read for just the page's AUTONO values, with the same
                // ordering as the page query so the output keeps page order. SUBSTRING is 1-based,
                // so "PO-123" gives DirectPoNo "123" and "VEH-ABC" gives RegNo "ABC". JobCardNo
                // prefers a positive LOADDIESELORDER over the text after "JC-", and docket and
                // reference come from the newest CI stock header.
                var rawDetails = await conn.QueryAsync<dynamic>($@"
                            SELECT a.AUTONO AS AutoNo,
                                   '{normMode}' AS SourceMode,
                                   'POSTED' AS Status,
                                   a.TRANNO AS TranNo,
                                   a.ACCOUNT AS SupplierCode,
                                   COALESCE(s.CRNAME, a.ACCOUNT) AS SupplierName,
                                   COALESCE(s.CRE_VAT_NO, '') AS SupplierVatNo,
                                   a.TRANDATE AS TranDate,
                                   a.TRANPERIOD AS FinPeriod,
                                   CASE
                                       WHEN a.LINKEDINVNO LIKE 'PO-%' THEN SUBSTRING(a.LINKEDINVNO, 4)
                                       ELSE ''
                                   END AS DirectPoNo,
                                   COALESCE(
                                       (SELECT CAST(j.ORDERNO AS CHAR)
                                        FROM jobcards j
                                        WHERE j.JOBCARDNO = a.LOADDIESELORDER AND COALESCE(j.ORDERNO, 0) > 0
                                        LIMIT 1),
                                       '') AS JcOrderNo,
                                   CASE
                                       WHEN COALESCE(a.LOADDIESELORDER, 0) > 0 THEN CAST(a.LOADDIESELORDER AS CHAR)
                                       WHEN a.LINKEDINVNO LIKE 'JC-%' THEN SUBSTRING(a.LINKEDINVNO, 4)
                                       ELSE ''
                                   END AS JobCardNo,
                                   COALESCE(
                                       (SELECT sth.SUPPREF
                                        FROM stocktransheader sth
                                        WHERE sth.TRANNO = a.TRANNO AND sth.ACCOUNTCODE = a.ACCOUNT AND sth.TRANTYPE = 'CI'
                                        ORDER BY sth.AUTONO DESC LIMIT 1),
                                       '') AS DocketNo,
                                   COALESCE(
                                       (SELECT sth.TRANREF
                                        FROM stocktransheader sth
                                        WHERE sth.TRANNO = a.TRANNO AND sth.ACCOUNTCODE = a.ACCOUNT AND sth.TRANTYPE = 'CI'
                                        ORDER BY sth.AUTONO DESC LIMIT 1),
                                       '') AS RefNo,
                                   CASE
                                       WHEN a.LINKEDINVNO LIKE 'VEH-%' THEN SUBSTRING(a.LINKEDINVNO, 5)
                                       WHEN COALESCE(a.LOADDIESELORDER, 0) > 0 THEN COALESCE(
                                           (SELECT j.TRUCKREGNO FROM jobcards j WHERE j.JOBCARDNO = a.LOADDIESELORDER LIMIT 1), '')
                                       ELSE ''
                                   END AS RegNo,
                                   COALESCE(a.SUBTOTAL, 0) AS Subtotal,
                                   COALESCE(a.VATAMOUNT, 0) AS VatAmount,
                                   COALESCE(a.CREDITAMOUNT, 0) AS TotalAmount,
                                   COALESCE(a.REASON, '') AS Reason,
                                   COALESCE(a.LINKEDINVNO, '') AS LinkedInvNo,
                                   {scancDocExpr} AS DocumentAutoNo
                            FROM audittrans a
                            LEFT JOIN subgeneralinfo s ON a.ACCOUNT = s.CRNUMBER
                            WHERE a.AUTONO IN @AutoNos
                            ORDER BY a.TRANDATE DESC, a.AUTONO DESC;",
                            new { AutoNos = autoNos });

                var rawItems = rawDetails.ToList();
                // Rows with no PO- prefix but with a transaction number are candidates for a
                // purchase-order lookup by supplier and invoice.
                var poLookupCandidates = rawItems.Where(r => string.IsNullOrEmpty((string)r.DirectPoNo ?? "") && !string.IsNullOrWhiteSpace((string)r.TranNo)).ToList();
                var poLookup = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (poLookupCandidates.Count > 0)
                {
                    // Numbers and supplier codes are deduplicated without regard to case. Both
                    // lists feed independent IN filters, so the query can return supplier and
                    // invoice pairs beyond the candidates, and those extra pairs never match a
                    // candidate key.
                    string[] tranNos = poLookupCandidates.Select(r => ((string)r.TranNo).Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                    string[] suppCodes = poLookupCandidates.Select(r => ((string)r.SupplierCode ?? "").Trim()).Where(c => c.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                    // If either list is empty, the lookup stays empty and these rows fall through
                    // to the job card order number.
                    if (tranNos.Length > 0 && suppCodes.Length > 0)
                    {
                        // MIN picks the lowest order number when several purchase orders share a
                        // supplier and invoice number.
                        var lookupRes = await conn.QueryAsync<dynamic>($@"
                                    SELECT po.ACCOUNTCODE AS AccountCode,
                                           po.INVOICENO AS InvoiceNo,
                                           CAST(MIN(po.ORDERNO) AS CHAR) AS OrderNo
                                    FROM purchorder po
                                    WHERE po.ACCOUNTCODE IN @SuppCodes
                                      AND po.INVOICENO IN @TranNos
                                    GROUP BY po.ACCOUNTCODE, po.INVOICENO;",
                                new { TranNos = tranNos, SuppCodes = suppCodes });
                        foreach (var lr in lookupRes)
                        {
                            string lSupp = ((string)lr.AccountCode ?? "").Trim();
                            string lInv = ((string)lr.InvoiceNo ?? "").Trim();
                            string lPono = ((string)lr.OrderNo ?? "");
                            // The key is the trimmed supplier and invoice joined with a pipe, so
                            // "S01" and "INV9" give "S01|INV9". The dictionary ignores case, and a
                            // repeated key keeps the last value.
                            poLookup[$"{lSupp}|{lInv}"] = lPono;
                        }
                    }
                }

                // The order number is chosen in this order: the PO- prefix, then the
                // purchase-order lookup, then the job card's order number, and otherwise an empty
                // string.
                foreach (var r in rawItems)
                {
                    string dirPono = (string)r.DirectPoNo ?? "";
                    string jcOrderNo = (string)r.JcOrderNo ?? "";
                    string pono = dirPono;
                    if (string.IsNullOrEmpty(pono))
                    {
                        string lookupKey = $"{((string)r.SupplierCode ?? "").Trim()}|{((string)r.TranNo ?? "").Trim()}";
                        if (!poLookup.TryGetValue(lookupKey, out pono) || string.IsNullOrEmpty(pono))
                        {
                            pono = jcOrderNo;
                        }
                    }
                    // Dapper's dynamic rows can be cast to IDictionary. That lets OrderNo be added
                    // and the two helper columns removed before the row is serialized.
                    var dict = (IDictionary<string, object>)r;
                    dict["OrderNo"] = pono ?? string.Empty;
                    dict.Remove("DirectPoNo");
                    dict.Remove("JcOrderNo");
                    postedItems.Add(dict);
                }
            }

            // In posted status totalCount equals postedCount, while draftCount still comes from
            // the draft summary computed at the start.
            return Ok(new
            {
                items = postedItems,
                totalCount = postedCount,
                draftCount = draftCount,
                postedCount = postedCount,
                sumExcl = postedSumExcl,
                sumVat = postedSumVat,
                sumIncl = postedSumIncl,
                page = safePage,
                pageSize = safePageSize,
                sourceMode = normMode,
                status = normStatus
            });
        }
        catch (Exception ex)
        {
            // Any failure in building or running the queries ends in a 500 response with a fixed
            // message and the exception text.
            return StatusCode(500, new { message = "Failed to load section supplier invoices", detail = ex.Message });
        }
    }
}
