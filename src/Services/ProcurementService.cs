/*
 * Lists, loads and creates purchase orders in MySQL through Dapper queries. GetOrdersAsync builds
 * one WHERE clause from optional filters and shares it between a count query and a paged list
 * query. GetOrderByIdAsync loads an order header and then its lines. CreateOrderAsync recomputes
 * totals from the request lines, inserts the header and lines in a single transaction, commits,
 * and then writes an audit entry. The public methods each open and dispose their own connection,
 * while GetActiveCostingMethodAsync runs on a connection and optional transaction supplied by its
 * caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using MySqlConnector;
using Microsoft.Extensions.Configuration;
using System.Text.Json;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;

namespace Talnomex.Dashboard.Backend.Services;

public partial class ProcurementService : IProcurementService
{
    /// <summary>
    /// Source of connections; each public method creates one and disposes it when the method ends.
    /// </summary>
    private readonly DbConnectionFactory _dbConnectionFactory;
    private readonly IAuditService _auditService;
    private readonly ISupplierInvoiceValidator _supplierInvoiceValidator;

    public ProcurementService(
        DbConnectionFactory dbConnectionFactory,
        IAuditService auditService,
        ISupplierInvoiceValidator supplierInvoiceValidator)
    {
        _dbConnectionFactory = dbConnectionFactory;
        _auditService = auditService;
        _supplierInvoiceValidator = supplierInvoiceValidator;
    }

    /// <summary>
    /// Reads stock_costing_method from companyinfo, trims it and upper-cases it, so " fifo "
    /// becomes "FIFO". LIMIT 1 with no ORDER BY takes whichever row the server returns first. A
    /// null, blank or failed read yields "LATEST". Passing the caller's transaction lets the read
    /// run inside an open unit of work.
    /// </summary>
    private async Task<string> GetActiveCostingMethodAsync(IDbConnection connection, IDbTransaction? transaction = null)
    {
        try
        {
            var sql = "SELECT stock_costing_method FROM companyinfo LIMIT 1";
            var method = await connection.ExecuteScalarAsync<string>(sql, transaction: transaction);
            if (!string.IsNullOrWhiteSpace(method))
            {
                return method.Trim().ToUpperInvariant();
            }
        }
        catch
        {
            // Fall back gracefully to LATEST if column doesn't exist or query fails
        }
        return "LATEST";
    }

    public async Task<PagedProcurementResult<PurchaseOrderSummaryDto>> GetOrdersAsync(
        string? search,
        string? status,
        string? supplierCode,
        int? siteCode,
        DateTime? fromDate,
        DateTime? toDate,
        int page,
        int pageSize)
    {
        // A page below 1 becomes 1. A pageSize outside 1..100 is reset to 20, not capped, so a
        // request for 150 returns 20 rows.
        if (page < 1) page = 1;
        if (pageSize < 1 || pageSize > 100) pageSize = 20;
        // Zero-based row skip; page 3 with pageSize 20 gives an offset of 40.
        var offset = (page - 1) * pageSize;

        using var connection = _dbConnectionFactory.CreateConnection();
        var conditions = new List<string>();
        var parameters = new DynamicParameters();

        if (!string.IsNullOrWhiteSpace(search))
        {
            // The trimmed term is wrapped in % for a substring match. The single @Search parameter
            // is reused across order number, account, supplier name, reference and docket columns.
            conditions.Add("(po.ORDERNO LIKE @Search OR po.ACCOUNTCODE LIKE @Search OR s.CRNAME LIKE @Search OR po.REFNO LIKE @Search OR po.docketno LIKE @Search)");
            parameters.Add("Search", "%" + search.Trim() + "%");
        }
        if (!string.IsNullOrWhiteSpace(status))
        {
            // Statuses match without regard to case. An unrecognised status adds no condition, so
            // every order comes back. APPROVED tests a different column from PARTIAL, COMPLETED
            // and CANCELLED, so one order can meet more than one status. PENDING_APPROVAL leaves
            // out cancelled orders.
            if (status.Equals("APPROVED", StringComparison.OrdinalIgnoreCase))
                conditions.Add("po.approved = 'Y'");
            else if (status.Equals("PENDING_APPROVAL", StringComparison.OrdinalIgnoreCase))
                conditions.Add("po.approved != 'Y' AND po.COMPLETED != 'C'");
            else if (status.Equals("PARTIAL", StringComparison.OrdinalIgnoreCase))
                conditions.Add("po.COMPLETED = 'P'");
            else if (status.Equals("COMPLETED", StringComparison.OrdinalIgnoreCase))
                conditions.Add("po.COMPLETED = 'Y'");
            else if (status.Equals("CANCELLED", StringComparison.OrdinalIgnoreCase))
                conditions.Add("po.COMPLETED = 'C'");
        }
        if (!string.IsNullOrWhiteSpace(supplierCode))
        {
            conditions.Add("po.ACCOUNTCODE = @SupplierCode");
            parameters.Add("SupplierCode", supplierCode.Trim());
        }
        // A zero or negative site code counts as "all sites".
        if (siteCode.HasValue && siteCode.Value > 0)
        {
            conditions.Add("po.SITECODE = @SiteCode");
            parameters.Add("SiteCode", siteCode.Value);
        }
        // Both bounds are cut to midnight. If ORDERDATE holds a time of day, orders placed later
        // on toDate fall outside "<= @ToDate".
        if (fromDate.HasValue)
        {
            conditions.Add("po.ORDERDATE >= @FromDate");
            parameters.Add("FromDate", fromDate.Value.Date);
        }
        if (toDate.HasValue)
        {
            conditions.Add("po.ORDERDATE <= @ToDate");
            parameters.Add("ToDate", toDate.Value.Date);
        }

        // Only fixed SQL fragments go into the clause; user values reach the query only as
        // parameters. The same clause feeds both queries, so Total agrees with the filtered list.
        var whereClause = conditions.Count > 0 ? "WHERE " + string.Join(" AND ", conditions) : "";

        // The supplier join is kept in the count because the search condition can refer to
        // s.CRNAME.
        var countSql = $@"
                SELECT COUNT(*) 
                FROM purchorder po
                LEFT JOIN subgeneralinfo s ON po.ACCOUNTCODE = s.CRNUMBER
                {whereClause};";
        var total = await connection.ExecuteScalarAsync<int>(countSql, parameters);

        // A blank or missing supplier name falls back to the account code, and a missing site
        // description falls back to "Site #" plus the code. LineCount comes from a correlated
        // subquery. Orders appear by descending order number.
        var listSql = $@"
                SELECT 
                    po.ORDERNO AS OrderNo,
                    po.ACCOUNTCODE AS AccountCode,
                    COALESCE(NULLIF(TRIM(s.CRNAME), ''), po.ACCOUNTCODE) AS SupplierName,
                    po.ORDERDATE AS OrderDate,
                    po.TOTALCOSTEXCL AS TotalCostExcl,
                    po.TOTALCOSTVAT AS TotalCostVat,
                    po.TOTALCOSTINCL AS TotalCostIncl,
                    po.SITECODE AS SiteCode,
                    COALESCE(NULLIF(TRIM(st.DESCRIPTION), ''), CONCAT('Site #', po.SITECODE)) AS SiteName,
                    po.docketno AS DocketNo,
                    po.REFNO AS RefNo,
                    po.approved AS Approved,
                    po.approvedby AS ApprovedBy,
                    po.approveddate AS ApprovedDate,
                    po.COMPLETED AS Completed,
                    po.INVOICENO AS InvoiceNo,
                    (SELECT COUNT(*) FROM purchorderdetail pod WHERE pod.ORDERNO = po.ORDERNO) AS LineCount
                FROM purchorder po
                LEFT JOIN subgeneralinfo s ON po.ACCOUNTCODE = s.CRNUMBER
                LEFT JOIN sites st ON po.SITECODE = st.CODE
                {whereClause}
                ORDER BY po.ORDERNO DESC
                LIMIT @Limit OFFSET @Offset;";

        // Paging values join the shared parameter bag only after the count query has run, and only
        // the list query uses them.
        parameters.Add("Limit", pageSize);
        parameters.Add("Offset", offset);

        var items = await connection.QueryAsync<PurchaseOrderSummaryDto>(listSql, parameters);

        return new PagedProcurementResult<PurchaseOrderSummaryDto>
        {
            Total = total,
            Page = page,
            PageSize = pageSize,
            TotalPages = (int)Math.Ceiling(total / (double)pageSize),
            Data = items
        };
    }

    /// <summary>
    /// Returns null when no header matches, and in that case the lines are never queried. Otherwise
    /// it attaches the lines in AUTONO order and sets LineCount from the loaded lines.
    /// </summary>
    public async Task<PurchaseOrderDetailDto?> GetOrderByIdAsync(int orderNo)
    {
        using var connection = _dbConnectionFactory.CreateConnection();
        
        var headerSql = @"
                SELECT 
                    po.ORDERNO AS OrderNo,
                    po.ACCOUNTCODE AS AccountCode,
                    COALESCE(NULLIF(TRIM(s.CRNAME), ''), po.ACCOUNTCODE) AS SupplierName,
                    po.ORDERDATE AS OrderDate,
                    po.TOTALCOSTEXCL AS TotalCostExcl,
                    po.TOTALCOSTVAT AS TotalCostVat,
                    po.TOTALCOSTINCL AS TotalCostIncl,
                    po.SITECODE AS SiteCode,
                    COALESCE(NULLIF(TRIM(st.DESCRIPTION), ''), CONCAT('Site #', po.SITECODE)) AS SiteName,
                    po.docketno AS DocketNo,
                    po.REFNO AS RefNo,
                    po.approved AS Approved,
                    po.approvedby AS ApprovedBy,
                    po.approveddate AS ApprovedDate,
                    po.COMPLETED AS Completed,
                    po.INVOICENO AS InvoiceNo,
                    po.REMARKS AS Remarks
                FROM purchorder po
                LEFT JOIN subgeneralinfo s ON po.ACCOUNTCODE = s.CRNUMBER
                LEFT JOIN sites st ON po.SITECODE = st.CODE
                WHERE po.ORDERNO = @OrderNo;";

        var header = await connection.QueryFirstOrDefaultAsync<PurchaseOrderDetailDto>(headerSql, new { OrderNo = orderNo });
        if (header == null) return null;

        // Serialized is 1 only when the stock item in stockmain has SERIALIZED = 'Y'. Lines whose
        // stock code has no stockmain row get 0 from the LEFT JOIN.
        var linesSql = @"
                SELECT 
                    pod.AUTONO AS AutoNo,
                    pod.ORDERNO AS OrderNo,
                    pod.STOCKITEM AS StockItem,
                    pod.STOCKCODE AS StockCode,
                    pod.STOCKDESCRIPTION AS StockDescription,
                    pod.STOCKQTY AS StockQty,
                    pod.STOCKUNITPRICE AS StockUnitPrice,
                    pod.VATITEM AS VatItem,
                    pod.VATPERC AS VatPerc,
                    pod.TOTALEXCL AS TotalExcl,
                    pod.TOTALVAT AS TotalVat,
                    pod.TOTALINCL AS TotalIncl,
                    pod.WAREHOUSENO AS WarehouseNo,
                    pod.DELQTY AS DelQty,
                    pod.COMPLETED AS Completed,
                    pod.category AS Category,
                    pod.reason AS Reason,
                    pod.costdescription AS CostDescription,
                    (CASE WHEN sm.SERIALIZED = 'Y' THEN 1 ELSE 0 END) AS Serialized
                FROM purchorderdetail pod
                LEFT JOIN stockmain sm ON pod.STOCKCODE = sm.STOCKCODE
                WHERE pod.ORDERNO = @OrderNo
                ORDER BY pod.AUTONO ASC;";

        var lines = await connection.QueryAsync<PurchaseOrderLineDto>(linesSql, new { OrderNo = orderNo });
        header.Lines = lines.ToList();
        header.LineCount = header.Lines.Count;
        return header;
    }

    public async Task<ProcurementActionResult<int>> CreateOrderAsync(SavePurchaseOrderRequest request, HttpContext? httpContext = null)
    {
        // Rejected before any connection or transaction opens. Blank account codes, a null line
        // list and an empty line list all fail here.
        if (string.IsNullOrWhiteSpace(request.AccountCode) || request.Lines == null || request.Lines.Count == 0)
        {
            return new ProcurementActionResult<int> { Success = false, Message = "Supplier account code and at least one order line item are required." };
        }

        using var connection = _dbConnectionFactory.CreateConnection();
        // The connection must be open before BeginTransaction is called.
        if (connection.State != ConnectionState.Open)
            connection.Open();

        using var transaction = connection.BeginTransaction();
        try
        {
            // Recalculate aggregate totals from the order lines
            decimal totalExcl = 0;
            decimal totalVat = 0;
            decimal totalIncl = 0;

            foreach (var line in request.Lines)
            {
                // Line amounts are rounded to 2 places with Math.Round's default midpoint-to-even
                // rule. For example, quantity 3 at 12.345 gives 37.035, which becomes 37.04. VAT
                // at 15% is then 5.556, which becomes 5.56, so the line total including VAT is
                // 42.60. VAT applies only when VatItem is exactly "Y".
                decimal lineExcl = Math.Round(line.StockQty * line.StockUnitPrice, 2);
                decimal lineVat = line.VatItem == "Y" ? Math.Round(lineExcl * (line.VatPerc / 100m), 2) : 0;
                decimal lineIncl = lineExcl + lineVat;

                // Header totals are sums of the already rounded line values, so they match the
                // stored lines exactly.
                totalExcl += lineExcl;
                totalVat += lineVat;
                totalIncl += lineIncl;
            }

            // New orders start unapproved and not completed. LAST_INSERT_ID() in the same command
            // returns the generated ORDERNO for the detail rows.
            var insertHeaderSql = @"
                    INSERT INTO purchorder (
                        ACCOUNTCODE, ORDERDATE, TOTALCOSTEXCL, TOTALCOSTVAT, TOTALCOSTINCL,
                        SITECODE, REMARKS, docketno, REFNO, approved, COMPLETED
                    ) VALUES (
                        @AccountCode, @OrderDate, @TotalCostExcl, @TotalCostVat, @TotalCostIncl,
                        @SiteCode, @Remarks, @DocketNo, @RefNo, 'N', 'N'
                    );
                    SELECT LAST_INSERT_ID();";

            int orderNo = await connection.ExecuteScalarAsync<int>(insertHeaderSql, new
            {
                AccountCode = request.AccountCode.Trim(),
                OrderDate = request.OrderDate,
                TotalCostExcl = totalExcl,
                TotalCostVat = totalVat,
                TotalCostIncl = totalIncl,
                SiteCode = request.SiteCode > 0 ? request.SiteCode : 1,
                Remarks = request.Remarks,
                DocketNo = request.DocketNo,
                RefNo = request.RefNo
            }, transaction);

            // Each detail row starts with zero delivered quantity and COMPLETED 'N'.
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

            // This repeats the first loop's arithmetic so that stored line totals equal what went
            // into the header. Any change to the rounding has to be made in both loops.
            foreach (var line in request.Lines)
            {
                decimal lineExcl = Math.Round(line.StockQty * line.StockUnitPrice, 2);
                decimal lineVat = line.VatItem == "Y" ? Math.Round(lineExcl * (line.VatPerc / 100m), 2) : 0;
                decimal lineIncl = lineExcl + lineVat;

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
                    TotalExcl = lineExcl,
                    TotalVat = lineVat,
                    TotalIncl = lineIncl,
                    WarehouseNo = line.WarehouseNo > 0 ? line.WarehouseNo : 1,
                    Category = line.Category,
                    Reason = line.Reason,
                    CostDescription = line.CostDescription
                }, transaction);
            }

            // The audit entry is written after the commit, with the full request as the
            // post-change values and the total formatted to 2 decimals after "R".
            transaction.Commit();

            await _auditService.LogAsync(
                entityName: "purchorder",
                entityId: orderNo.ToString(),
                action: "CREATE_PURCHASE_ORDER",
                httpContext: httpContext,
                preChangeValues: null,
                postChangeValues: request,
                details: $"Created Purchase Order #{orderNo} for supplier {request.AccountCode} totaling R {totalIncl:F2}");

            return new ProcurementActionResult<int> { Success = true, Message = $"Purchase Order #{orderNo} created successfully.", Data = orderNo };
        }
        catch (Exception ex)
        {
            transaction.Rollback();
            return new ProcurementActionResult<int> { Success = false, Message = "Failed to create purchase order: " + ex.Message };
        }
    }
}
