/*
 * Builds one page of bulk diesel orders, plus summary totals, for a dashboard list. The optional
 * filters become SQL conditions and Dapper parameters, and all three queries reuse them. The
 * summary query runs before the status filter is added, so its per-state counts cover every status
 * that matches the other filters. After that, the status condition is appended and the same WHERE
 * clause feeds both the total-count query and the paged data query. Each returned row is then
 * passed through MapOrderRow.
 */
using System.Data;
using Dapper;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class BulkFuelService : IBulkFuelService
    {
        /// <summary>
        /// Returns the requested page together with the matching total and the summary. Filters
        /// that are null, blank or out of range are skipped, so calling it with no filters lists
        /// every order, newest order number first.
        /// </summary>
        public async Task<BulkFuelOrderListResponse> GetOrdersAsync(
            string? search,
            string? status,
            int? depotCode,
            string? supplierCode,
            DateTime? fromDate,
            DateTime? toDate,
            int page = 1,
            int pageSize = 25)
        {
            // Out-of-range paging falls back to defaults instead of failing: page 0 becomes 1, and
            // pageSize 0 or 500 becomes 25, not 200.
            if (page < 1) page = 1;
            if (pageSize < 1 || pageSize > 200) pageSize = 25;

            // For example, page 3 with pageSize 25 gives offset 50, so rows 51 to 75 are returned.
            int offset = (page - 1) * pageSize;
            using var conn = _dbConnectionFactory.CreateConnection();

            var conditions = new List<string>();
            var parameters = new DynamicParameters();

            // A depot code of zero or below is treated the same as no depot filter.
            if (depotCode.HasValue && depotCode.Value > 0)
            {
                conditions.Add("b.DIESELDEPOT = @DepotCode");
                parameters.Add("DepotCode", depotCode.Value);
            }

            if (!string.IsNullOrWhiteSpace(supplierCode))
            {
                // Both the stored column and the input are trimmed, so padding on either side does
                // not stop a match.
                conditions.Add("TRIM(b.CRNUMBER) = @SupplierCode");
                parameters.Add("SupplierCode", supplierCode.Trim());
            }

            if (fromDate.HasValue)
            {
                conditions.Add("b.ORDERDATE >= @FromDate");
                // The time part is dropped, so the lower bound is midnight at the start of the
                // given day.
                parameters.Add("FromDate", fromDate.Value.Date);
            }

            if (toDate.HasValue)
            {
                conditions.Add("b.ORDERDATE <= @ToDate");
                // This bound is also moved to midnight of the given day and compared inclusively.
                parameters.Add("ToDate", toDate.Value.Date);
            }

            if (!string.IsNullOrWhiteSpace(search))
            {
                // The trimmed term is wrapped in wildcards, so it matches anywhere in each
                // searched field.
                var term = "%" + search.Trim() + "%";
                // An order number can be found in its displayed forms. With a blank prefix, order
                // 42 matches as "42", "B00042" and "B42". The padded and unpadded forms both work.
                // The term is also matched against supplier code and name, depot name, delivery
                // number and invoice number.
                conditions.Add(@"(
                    CAST(b.BULKORDERNO AS CHAR) LIKE @Search
                    OR CONCAT(COALESCE(NULLIF(TRIM(b.BULKPREFIX), ''), 'B'), LPAD(b.BULKORDERNO, 5, '0')) LIKE @Search
                    OR CONCAT(COALESCE(NULLIF(TRIM(b.BULKPREFIX), ''), 'B'), b.BULKORDERNO) LIKE @Search
                    OR b.CRNUMBER LIKE @Search
                    OR s.CRNAME LIKE @Search
                    OR d.DEPOTNAME LIKE @Search
                    OR b.DELIVERYNUMBER LIKE @Search
                    OR b.INVOICENUMBER LIKE @Search
                )");
                parameters.Add("Search", term);
            }

            // This WHERE clause is captured before any status condition exists, which keeps the
            // summary independent of the status tab the user picked.
            string summaryWhereClause = conditions.Count > 0 ? "WHERE " + string.Join(" AND ", conditions) : "";

            // SUMMARY QUERY: CALCULATES METRICS FROM EXISTING DATABASE FIELDS
            string summaryQuery = $@"
                SELECT 
                    COUNT(*) AS TotalOrders,
                    SUM(CASE WHEN COALESCE(b.CANCELED, 'N') != 'Y' AND COALESCE(b.DELIVERED, 'N') != 'Y' AND COALESCE(b.INVOICED, 'N') != 'Y' THEN 1 ELSE 0 END) AS PendingDeliveryCount,
                    COALESCE(SUM(CASE WHEN COALESCE(b.CANCELED, 'N') != 'Y' AND COALESCE(b.DELIVERED, 'N') != 'Y' AND COALESCE(b.INVOICED, 'N') != 'Y' THEN COALESCE(b.ORDERLITERS, 0) ELSE 0 END), 0) AS PendingDeliveryLiters,
                    COALESCE(SUM(CASE WHEN COALESCE(b.CANCELED, 'N') != 'Y' AND COALESCE(b.DELIVERED, 'N') != 'Y' AND COALESCE(b.INVOICED, 'N') != 'Y' THEN ROUND(COALESCE(b.ORDERLITERS, 0) * COALESCE(b.ORDERPRICE, 0), 2) ELSE 0 END), 0) AS PendingDeliveryValue,
                    SUM(CASE WHEN COALESCE(b.CANCELED, 'N') != 'Y' AND COALESCE(b.DELIVERED, 'N') = 'Y' AND COALESCE(b.INVOICED, 'N') != 'Y' THEN 1 ELSE 0 END) AS PendingInvoiceCount,
                    COALESCE(SUM(CASE WHEN COALESCE(b.CANCELED, 'N') != 'Y' AND COALESCE(b.DELIVERED, 'N') = 'Y' AND COALESCE(b.INVOICED, 'N') != 'Y' THEN COALESCE(b.TOTALLITERSDELV, 0) ELSE 0 END), 0) AS PendingInvoiceLiters,
                    COALESCE(SUM(CASE WHEN COALESCE(b.CANCELED, 'N') != 'Y' AND COALESCE(b.DELIVERED, 'N') = 'Y' AND COALESCE(b.INVOICED, 'N') != 'Y' THEN ROUND(COALESCE(b.TOTALLITERSDELV, 0) * COALESCE(b.DELIVEREDPRICE, 0), 2) ELSE 0 END), 0) AS PendingInvoiceValue,
                    SUM(CASE WHEN COALESCE(b.CANCELED, 'N') != 'Y' AND COALESCE(b.INVOICED, 'N') = 'Y' THEN 1 ELSE 0 END) AS InvoicedCount,
                    COALESCE(SUM(CASE WHEN COALESCE(b.CANCELED, 'N') != 'Y' AND COALESCE(b.INVOICED, 'N') = 'Y' THEN COALESCE(b.TOTALLITERSINVOICED, 0) ELSE 0 END), 0) AS InvoicedLiters,
                    COALESCE(SUM(CASE WHEN COALESCE(b.CANCELED, 'N') != 'Y' AND COALESCE(b.INVOICED, 'N') = 'Y' THEN ROUND(COALESCE(b.TOTALLITERSINVOICED, 0) * COALESCE(b.INVOICEPRICE, 0), 2) ELSE 0 END), 0) AS InvoicedValue,
                    SUM(CASE WHEN COALESCE(b.CANCELED, 'N') = 'Y' THEN 1 ELSE 0 END) AS CanceledCount
                FROM dieselbulkorders b
                LEFT JOIN diesel_depots d ON b.DIESELDEPOT = d.DEPOTCODE
                LEFT JOIN subgeneralinfo s ON TRIM(b.CRNUMBER) = TRIM(s.CRNUMBER)
                {summaryWhereClause};";

            // An aggregate query without GROUP BY yields one row even when nothing matches. The
            // fallback below still guarantees a non-null summary.
            var summary = await conn.QueryFirstOrDefaultAsync<BulkFuelSummaryStatsDto>(summaryQuery, parameters);
            summary ??= new BulkFuelSummaryStatsDto();

            // PAGINATED RESULT QUERY WITH STATUS FILTERING
            if (!string.IsNullOrWhiteSpace(status) && !string.Equals(status, "ALL", StringComparison.OrdinalIgnoreCase))
            {
                // Status matching ignores case and surrounding spaces. An unrecognised value adds
                // no condition, so it behaves like ALL.
                var s = status.Trim().ToUpperInvariant();
                // Each status condition repeats the matching CASE expression in the summary, so a
                // tab's total agrees with its summary count. A null flag counts as 'N'.
                if (s == "ORDERED" || s == "PENDING_DELIVERY")
                {
                    conditions.Add("COALESCE(b.CANCELED, 'N') != 'Y' AND COALESCE(b.DELIVERED, 'N') != 'Y' AND COALESCE(b.INVOICED, 'N') != 'Y'");
                }
                else if (s == "DELIVERED" || s == "PENDING_INVOICE")
                {
                    // Delivered but not yet invoiced. Canceled orders are excluded even if their
                    // delivered flag is set.
                    conditions.Add("COALESCE(b.CANCELED, 'N') != 'Y' AND COALESCE(b.DELIVERED, 'N') = 'Y' AND COALESCE(b.INVOICED, 'N') != 'Y'");
                }
                else if (s == "INVOICED" || s == "COMPLETED")
                {
                    // Invoiced ignores the delivered flag, so an order invoiced without a delivery
                    // mark still lands here.
                    conditions.Add("COALESCE(b.CANCELED, 'N') != 'Y' AND COALESCE(b.INVOICED, 'N') = 'Y'");
                }
                else if (s == "CANCELED" || s == "CANCELLED")
                {
                    // Cancellation outranks every other flag, so a canceled order appears only
                    // under this status.
                    conditions.Add("COALESCE(b.CANCELED, 'N') = 'Y'");
                }
            }

            // This clause has the same filters as the summary plus the status condition. The count
            // query and the data query both use it, so totals and pages stay consistent.
            string whereClause = conditions.Count > 0 ? "WHERE " + string.Join(" AND ", conditions) : "";

            string countQuery = $@"
                SELECT COUNT(*)
                FROM dieselbulkorders b
                LEFT JOIN diesel_depots d ON b.DIESELDEPOT = d.DEPOTCODE
                LEFT JOIN subgeneralinfo s ON TRIM(b.CRNUMBER) = TRIM(s.CRNUMBER)
                {whereClause};";

            // This total counts only rows that pass the status filter, and clients use it to work
            // out the number of pages.
            int totalRecords = await conn.ExecuteScalarAsync<int>(countQuery, parameters);

            // The prefix falls back from the order's own prefix to the depot's prefix and then to
            // 'B'. Missing names fall back to "Depot #code" or to the supplier code. A missing
            // requested delivery date falls back to the delivered date. Each amount is liters
            // times price, rounded to 2 decimals, with nulls treated as zero.
            string dataQuery = $@"
                SELECT 
                    b.BULKORDERNO AS BulkOrderNo,
                    COALESCE(NULLIF(TRIM(b.BULKPREFIX), ''), COALESCE(NULLIF(TRIM(d.BULKORDERPREFIX), ''), 'B')) AS BulkPrefix,
                    COALESCE(b.DIESELDEPOT, 0) AS DepotCode,
                    COALESCE(d.DEPOTNAME, CONCAT('Depot #', COALESCE(b.DIESELDEPOT, 0))) AS DepotName,
                    COALESCE(TRIM(b.CRNUMBER), '') AS SupplierCode,
                    COALESCE(s.CRNAME, COALESCE(TRIM(b.CRNUMBER), '')) AS SupplierName,
                    b.ORDERDATE AS OrderDate,
                    b.ORDERTIME AS OrderTime,
                    COALESCE(b.ORDERUSER, '') AS OrderUser,
                    COALESCE(b.REQUESTEDDELIVERYDATE, b.DELIVEREDDATE) AS RequestedDeliveryDate,
                    COALESCE(b.ORDERLITERS, 0) AS OrderLiters,
                    COALESCE(b.ORDERPRICE, 0) AS OrderPrice,
                    ROUND(COALESCE(b.ORDERLITERS, 0) * COALESCE(b.ORDERPRICE, 0), 2) AS OrderAmount,
                    COALESCE(b.DELIVERED, 'N') AS DeliveredFlag,
                    b.DELIVEREDDATE AS DeliveredDate,
                    COALESCE(b.DELIVEREDUSER, '') AS DeliveredUser,
                    COALESCE(b.DELIVERYNUMBER, '') AS DeliveryNumber,
                    COALESCE(b.TOTALLITERSDELV, 0) AS TotalLitersDelivered,
                    COALESCE(b.DELIVEREDPRICE, 0) AS DeliveredPrice,
                    ROUND(COALESCE(b.TOTALLITERSDELV, 0) * COALESCE(b.DELIVEREDPRICE, 0), 2) AS DeliveredAmount,
                    COALESCE(b.INVOICED, 'N') AS InvoicedFlag,
                    b.INVOICEDATE AS InvoiceDate,
                    COALESCE(b.INVOICENUMBER, '') AS InvoiceNumber,
                    COALESCE(b.INVOICEUSER, '') AS InvoiceUser,
                    COALESCE(b.TOTALLITERSINVOICED, 0) AS TotalLitersInvoiced,
                    COALESCE(b.INVOICEPRICE, 0) AS InvoicePrice,
                    ROUND(COALESCE(b.TOTALLITERSINVOICED, 0) * COALESCE(b.INVOICEPRICE, 0), 2) AS InvoiceAmount,
                    COALESCE(b.CANCELED, 'N') AS CanceledFlag,
                    b.CANCELDATE AS CancelDate,
                    COALESCE(b.CANCELUSER, '') AS CancelUser,
                    COALESCE(b.CANCELREASON, '') AS CancelReason,
                    COALESCE(b.REMARKS, '') AS Remarks
                FROM dieselbulkorders b
                LEFT JOIN diesel_depots d ON b.DIESELDEPOT = d.DEPOTCODE
                LEFT JOIN subgeneralinfo s ON TRIM(b.CRNUMBER) = TRIM(s.CRNUMBER)
                {whereClause}
                ORDER BY b.BULKORDERNO DESC
                LIMIT @Limit OFFSET @Offset;";

            // The paging values join the shared parameter set only now, after the summary and
            // count queries have already run with it.
            parameters.Add("Limit", pageSize);
            parameters.Add("Offset", offset);

            // Rows come back as dynamic objects, and MapOrderRow converts each one into the item
            // type.
            var rows = await conn.QueryAsync<dynamic>(dataQuery, parameters);
            var items = rows.Select(MapOrderRow).ToList();

            // Page and PageSize echo the clamped values, not the raw arguments, so the client sees
            // the paging that was actually applied.
            return new BulkFuelOrderListResponse
            {
                Items = items,
                TotalRecords = totalRecords,
                Page = page,
                PageSize = pageSize,
                Summary = summary
            };
        }
    }
}
