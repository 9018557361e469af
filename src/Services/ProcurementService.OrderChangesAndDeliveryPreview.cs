/*
 * Edits and cancels purchase orders and reads the data behind the supplier lookup, the
 * pending-delivery list and the delivery preview. Each method gets its own connection from the
 * factory and runs SQL through Dapper. An update recomputes the header totals from the request
 * lines, then rewrites the header and replaces every detail line inside one transaction. A cancel
 * checks for delivery rows and then flags the order, and it is the only method here that writes an
 * audit entry. The read methods join orders to supplier, site, detail and stock rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Http;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class ProcurementService : IProcurementService
    {

        /// <summary>
        /// Refuses a missing order or one whose COMPLETED status is "Y" or "P"; any other status,
        /// including null, passes through to the transactional rewrite.
        /// </summary>
        public async Task<ProcurementActionResult<bool>> UpdateOrderAsync(int orderNo, SavePurchaseOrderRequest request, HttpContext? httpContext = null)
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            // BeginTransaction below needs an open connection, so it is opened here rather than
            // left for Dapper to open per call.
            if (connection.State != ConnectionState.Open) connection.Open();

            // Verify order exists and has no deliveries yet
            var existingPo = await connection.QueryFirstOrDefaultAsync<dynamic>(
                "SELECT approved, COMPLETED FROM purchorder WHERE ORDERNO = @OrderNo",
                new { OrderNo = orderNo });

            if (existingPo == null)
            {
                return new ProcurementActionResult<bool>
                {
                    Success = false,
                    Message = $"Purchase Order #{orderNo} not found."
                };
            }

            // The null-conditional turns a null COMPLETED into null, which matches neither "Y" nor
            // "P", so such an order can still be edited.
            if (existingPo.COMPLETED?.ToString() == "Y" || existingPo.COMPLETED?.ToString() == "P")
            {
                return new ProcurementActionResult<bool>
                {
                    Success = false,
                    Message = $"Cannot modify Purchase Order #{orderNo} as goods have already been received against it."
                };
            }

            using var transaction = connection.BeginTransaction();
            try
            {
                // These totals go to the header. Example: qty 3 at 10.50 gives 31.50, and VAT at
                // 15% gives 4.725, which rounds to 4.72 under Math.Round's default to-even rule,
                // for a total of 36.22.
                decimal totalCostExcl = 0;
                decimal totalCostVat = 0;
                decimal totalCostIncl = 0;

                foreach (var line in request.Lines)
                {
                    // Rounding happens per line before summing, so the header total is the sum of
                    // the rounded line amounts, not the rounded sum of raw products.
                    decimal extended = Math.Round(line.StockQty * line.StockUnitPrice, 2);
                    // VAT applies only when VatItem is exactly "Y". A null here means no VAT, and
                    // the insert below stores null as "N".
                    decimal vat = (line.VatItem == "Y") ? Math.Round(extended * (line.VatPerc / 100m), 2) : 0;
                    decimal total = extended + vat;

                    totalCostExcl += extended;
                    totalCostVat += vat;
                    totalCostIncl += total;
                }

                // Update main table purchorder
                var updateMainSql = @"
                    UPDATE purchorder SET
                        ACCOUNTCODE = @AccountCode,
                        ORDERDATE = @OrderDate,
                        TOTALCOSTEXCL = @TotalCostExcl,
                        TOTALCOSTVAT = @TotalCostVat,
                        TOTALCOSTINCL = @TotalCostIncl,
                        SITECODE = @SiteCode,
                        REMARKS = @Remarks,
                        docketno = @DocketNo,
                        REFNO = @RefNo
                    WHERE ORDERNO = @OrderNo;";

                // The header is written before the lines are touched. Because it shares the
                // transaction, a failure in any later insert also undoes this update.
                await connection.ExecuteAsync(updateMainSql, new
                {
                    OrderNo = orderNo,
                    AccountCode = request.AccountCode.Trim(),
                    OrderDate = request.OrderDate,
                    TotalCostExcl = totalCostExcl,
                    TotalCostVat = totalCostVat,
                    TotalCostIncl = totalCostIncl,
                    SiteCode = request.SiteCode,
                    Remarks = request.Remarks,
                    DocketNo = request.DocketNo,
                    RefNo = request.RefNo
                }, transaction);

                // Delete existing detail lines
                await connection.ExecuteAsync("DELETE FROM purchorderdetail WHERE ORDERNO = @OrderNo", new { OrderNo = orderNo }, transaction);

                // Insert new detail lines
                var insertLineSql = @"
                    INSERT INTO purchorderdetail (
                        ORDERNO, STOCKITEM, STOCKCODE, STOCKDESCRIPTION, STOCKQTY, STOCKUNITPRICE,
                        VATITEM, VATPERC, TOTALEXCL, TOTALVAT, TOTALINCL, WAREHOUSENO, DELQTY,
                        COMPLETED, category, reason, costdescription
                    ) VALUES (
                        @OrderNo, @StockItem, @StockCode, @StockDescription, @StockQty, @StockUnitPrice,
                        @VatItem, @VatPerc, @TotalExcl, @TotalVat, @TotalIncl, @WarehouseNo, 0.00,
                        'N', @Category, @Reason, @CostDescription
                    );";

                // Recomputes the same values as the first loop so that each stored line total adds
                // up to the header totals. Changing one formula without the other would make them
                // disagree. With an empty Lines list, the header totals are zero and the order is
                // left with no detail lines.
                foreach (var line in request.Lines)
                {
                    decimal extended = Math.Round(line.StockQty * line.StockUnitPrice, 2);
                    decimal vat = (line.VatItem == "Y") ? Math.Round(extended * (line.VatPerc / 100m), 2) : 0;
                    decimal total = extended + vat;

                    // Defaults: StockItem becomes "Y" and VatItem "N" when null, the description falls
                    // back to the stock code, and a warehouse of zero or less becomes 1. StockCode
                    // and AccountCode are trimmed without a null check, so a null throws and rolls
                    // back.
                    await connection.ExecuteAsync(insertLineSql, new
                    {
                        OrderNo = orderNo,
                        StockItem = line.StockItem ?? "Y",
                        StockCode = line.StockCode.Trim(),
                        StockDescription = line.StockDescription?.Trim() ?? line.StockCode.Trim(),
                        StockQty = line.StockQty,
                        StockUnitPrice = line.StockUnitPrice,
                        VatItem = line.VatItem ?? "N",
                        VatPerc = line.VatPerc,
                        TotalExcl = extended,
                        TotalVat = vat,
                        TotalIncl = total,
                        WarehouseNo = line.WarehouseNo > 0 ? line.WarehouseNo : 1,
                        Category = line.Category,
                        Reason = line.Reason,
                        CostDescription = line.CostDescription
                    }, transaction);
                }

                // Commit runs only after every line insert has succeeded.
                transaction.Commit();
                
                return new ProcurementActionResult<bool>
                {
                    Success = true,
                    Message = $"Purchase Order #{orderNo} updated successfully.",
                    Data = true
                };
            }
            catch (Exception ex)
            {
                // Any exception from the update, delete or inserts undoes the whole change. The
                // error is returned as a failed result carrying the exception text rather than
                // rethrown.
                transaction.Rollback();
                return new ProcurementActionResult<bool>
                {
                    Success = false,
                    Message = "Failed to update order: " + ex.Message
                };
            }
        }

        /// <summary>
        /// The guard counts rows in purchdelivery instead of reading COMPLETED as the update does.
        /// No transaction is used, and the connection is left closed for Dapper to open per call.
        /// Success depends only on the delivery count, because the update's affected-row count is
        /// not read.
        /// </summary>
        public async Task<ProcurementActionResult<bool>> CancelOrderAsync(int orderNo, HttpContext? httpContext = null)
        {
            using var connection = _dbConnectionFactory.CreateConnection();

            // Ensure no deliveries have been posted
            var hasDeliveries = await connection.ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM purchdelivery WHERE ORDERNO = @OrderNo",
                new { OrderNo = orderNo });

            // A single delivery row is enough to block cancellation.
            if (hasDeliveries > 0)
            {
                return new ProcurementActionResult<bool>
                {
                    Success = false,
                    Message = $"Cannot cancel Purchase Order #{orderNo} because deliveries have already been posted against it."
                };
            }

            // Set COMPLETED = 'C'
            await connection.ExecuteAsync(
                "UPDATE purchorder SET COMPLETED = 'C', ORDCANCEL = 'Y' WHERE ORDERNO = @OrderNo",
                new { OrderNo = orderNo });

            // The audit entry records the table, the order number as key and the cancel action. It
            // is written only after the status update has run.
            await _auditService.LogAsync("purchorder", orderNo.ToString(), "CANCEL_PURCHASE_ORDER", httpContext, null, null, $"Cancelled Purchase Order #{orderNo}", null, null);

            return new ProcurementActionResult<bool>
            {
                Success = true,
                Message = $"Purchase Order #{orderNo} has been cancelled.",
                Data = true
            };
        }

        public async Task<IEnumerable<ProcurementSupplierLookupDto>> GetSuppliersAsync(string? search)
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            var sql = @"
                SELECT 
                    CRNUMBER AS Code, 
                    COALESCE(NULLIF(TRIM(CRNAME), ''), CRNUMBER) AS Name,
                    CRE_VAT_NO AS VatNo,
                    CRE_TEL_NO1 AS Tel,
                    CRE_CONTACT AS Email
                FROM subgeneralinfo
                WHERE SUBTYPES = 2
                  AND (@Search IS NULL OR CRNUMBER LIKE @Search OR CRNAME LIKE @Search)
                ORDER BY CRNAME ASC
                LIMIT 50;";
                
            // Example: " acme " becomes "%acme%", a contains-match on either the code or the name.
            var formattedSearch = string.IsNullOrWhiteSpace(search) ? null : $"%{search.Trim()}%";
            return await connection.QueryAsync<ProcurementSupplierLookupDto>(sql, new { Search = formattedSearch });
        }

        /// <summary>
        /// Out-of-range paging is corrected, not rejected. Page 0 becomes 1, and a page size of 0
        /// or 150 becomes 20, not the nearest bound. Example: page 3 with size 20 gives offset 40.
        /// </summary>
        public async Task<PagedProcurementResult<PendingDeliveryOrderDto>> GetPendingDeliveriesAsync(string? search, int? siteCode, int page, int pageSize)
        {
            if (page < 1) page = 1;
            if (pageSize < 1 || pageSize > 100) pageSize = 20;
            int offset = (page - 1) * pageSize;

            using var connection = _dbConnectionFactory.CreateConnection();

            var filters = new List<string>();
            // Keeps approved orders that are neither fully received ("Y") nor cancelled ("C"), so
            // partly received ("P") orders stay listed. Under SQL's comparison rules, a null
            // COMPLETED fails the != tests and its row is dropped.
            filters.Add("po.approved = 'Y'");
            filters.Add("po.COMPLETED != 'Y'");
            filters.Add("po.COMPLETED != 'C'");

            var parameters = new DynamicParameters();
            if (!string.IsNullOrWhiteSpace(search))
            {
                // This filter reads s.CRNAME, so the count and data queries both have to keep the
                // supplier join.
                filters.Add("(po.ORDERNO LIKE @Search OR po.ACCOUNTCODE LIKE @Search OR s.CRNAME LIKE @Search)");
                parameters.Add("Search", $"%{search.Trim()}%");
            }
            if (siteCode.HasValue && siteCode.Value > 0)
            {
                filters.Add("po.SITECODE = @SiteCode");
                parameters.Add("SiteCode", siteCode.Value);
            }

            // Both queries share one WHERE clause so the total matches the rows being paged. The
            // count query leaves out the detail join, so it counts orders, not lines.
            var whereClause = "WHERE " + string.Join(" AND ", filters);

            var countSql = $@"
                SELECT COUNT(*) 
                FROM purchorder po
                LEFT JOIN subgeneralinfo s ON po.ACCOUNTCODE = s.CRNUMBER
                {whereClause};";
                
            // The count runs before Limit and Offset are added to the shared parameter set.
            var total = await connection.ExecuteScalarAsync<int>(countSql, parameters);

            // Rows are grouped per order. Through the left join and COALESCE, an order with no
            // detail lines still appears, with TotalItems 0 and zero quantities. SiteName falls
            // back to "Site #" plus the code when the site has no description.
            var dataSql = $@"
                SELECT 
                    po.ORDERNO AS OrderNo,
                    po.ACCOUNTCODE AS AccountCode,
                    COALESCE(NULLIF(TRIM(s.CRNAME), ''), po.ACCOUNTCODE) AS SupplierName,
                    po.ORDERDATE AS OrderDate,
                    po.SITECODE AS SiteCode,
                    COALESCE(NULLIF(TRIM(st.DESCRIPTION), ''), CONCAT('Site #', po.SITECODE)) AS SiteName,
                    po.TOTALCOSTEXCL AS TotalCostExcl,
                    po.TOTALCOSTINCL AS TotalCostIncl,
                    po.COMPLETED AS Completed,
                    COUNT(pod.AUTONO) AS TotalItems,
                    COALESCE(SUM(pod.STOCKQTY), 0) AS TotalOrderedQty,
                    COALESCE(SUM(pod.DELQTY), 0) AS TotalDeliveredQty,
                    COALESCE(SUM(pod.STOCKQTY - pod.DELQTY), 0) AS TotalRemainingQty
                FROM purchorder po
                LEFT JOIN subgeneralinfo s ON po.ACCOUNTCODE = s.CRNUMBER
                LEFT JOIN sites st ON po.SITECODE = st.CODE
                LEFT JOIN purchorderdetail pod ON po.ORDERNO = pod.ORDERNO
                {whereClause}
                GROUP BY po.ORDERNO, po.ACCOUNTCODE, s.CRNAME, po.ORDERDATE, po.SITECODE, st.DESCRIPTION, po.TOTALCOSTEXCL, po.TOTALCOSTINCL, po.COMPLETED
                ORDER BY po.ORDERNO ASC
                LIMIT @Limit OFFSET @Offset;";

            parameters.Add("Limit", pageSize);
            parameters.Add("Offset", offset);

            var data = await connection.QueryAsync<PendingDeliveryOrderDto>(dataSql, parameters);

            // TotalPages rounds up. For example, 45 orders at size 20 give 3 pages, and 0 orders
            // give 0.
            return new PagedProcurementResult<PendingDeliveryOrderDto>
            {
                Total = total,
                Page = page,
                PageSize = pageSize,
                TotalPages = (int)Math.Ceiling((double)total / pageSize),
                Data = data
            };
        }

        /// <summary>
        /// Returns null when the order header is not found; otherwise it returns the header with
        /// its lines in AUTONO order. RemainingQty is ordered minus delivered, computed in SQL.
        /// Serialized is 1 only when a matching stockmain row has SERIALIZED = 'Y', and a line with
        /// no stock row gets 0.
        /// </summary>
        public async Task<DeliveryPreviewDto?> GetDeliveryPreviewAsync(int orderNo)
        {
            using var connection = _dbConnectionFactory.CreateConnection();

            var headerSql = @"
                SELECT 
                    po.ORDERNO AS OrderNo,
                    po.ACCOUNTCODE AS AccountCode,
                    COALESCE(NULLIF(TRIM(s.CRNAME), ''), po.ACCOUNTCODE) AS SupplierName,
                    po.SITECODE AS SiteCode,
                    po.ORDERDATE AS OrderDate
                FROM purchorder po
                LEFT JOIN subgeneralinfo s ON po.ACCOUNTCODE = s.CRNUMBER
                WHERE po.ORDERNO = @OrderNo;";

            // The header and the lines come from two separate queries outside any transaction, and
            // the lines are attached to the header afterwards.
            var header = await connection.QueryFirstOrDefaultAsync<DeliveryPreviewDto>(headerSql, new { OrderNo = orderNo });
            if (header == null) return null;

            var linesSql = @"
                SELECT 
                    pod.AUTONO AS AutoNo,
                    pod.STOCKCODE AS StockCode,
                    pod.STOCKDESCRIPTION AS StockDescription,
                    pod.STOCKQTY AS OrderedQty,
                    pod.DELQTY AS DeliveredQty,
                    (pod.STOCKQTY - pod.DELQTY) AS RemainingQty,
                    pod.STOCKUNITPRICE AS StockUnitPrice,
                    pod.VATPERC AS VatPerc,
                    pod.WAREHOUSENO AS WarehouseNo,
                    (CASE WHEN sm.SERIALIZED = 'Y' THEN 1 ELSE 0 END) AS Serialized
                FROM purchorderdetail pod
                LEFT JOIN stockmain sm ON pod.STOCKCODE = sm.STOCKCODE
                WHERE pod.ORDERNO = @OrderNo
                ORDER BY pod.AUTONO ASC;";

            var lines = await connection.QueryAsync<DeliveryPreviewLineDto>(linesSql, new { OrderNo = orderNo });
            // ToList materialises the query result before the DTO is returned.
            header.Lines = lines.ToList();

            return header;
        }
    }
}
