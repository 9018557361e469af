/*
 * Reads stock assembly orders with optional filters and attaches each order's component lines.
 * GetAssemblyOrdersAsync builds a WHERE clause from whichever filters are supplied. It runs one
 * query for order headers, with site, stock and BOM names joined in, then a second query that
 * fetches the lines of every returned order at once and groups them by assembly id. Both queries
 * share one connection from the factory. GetAssemblyOrderByIdAsync reuses the unfiltered list and
 * picks the match in memory.
 */
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using System.Data;

namespace Talnomex.Dashboard.Backend.Services;

public partial class StockAssemblyService : IStockAssemblyService
{
    public async Task<IEnumerable<AssemblyOrderDto>> GetAssemblyOrdersAsync(
        int? siteCode = null,
        string? status = null,
        string? search = null,
        DateTime? fromDate = null,
        DateTime? toDate = null)
    {
        using var connection = _dbConnectionFactory.CreateConnection();

        var filters = new List<string>();
        var parameters = new DynamicParameters();

        // A site code of zero or below is treated the same as no site filter.
        if (siteCode.HasValue && siteCode.Value > 0)
        {
            filters.Add("o.SITECODE = @SiteCode");
            parameters.Add("SiteCode", siteCode.Value);
        }

        if (!string.IsNullOrWhiteSpace(status))
        {
            filters.Add("o.STATUS = @Status");
            // The status is compared as trimmed upper-case text, so " approved" is sent as
            // "APPROVED".
            parameters.Add("Status", status.Trim().ToUpperInvariant());
        }

        if (!string.IsNullOrWhiteSpace(search))
        {
            filters.Add("(o.ASSEMBLY_NO LIKE @Search OR o.FINISHED_STOCKCODE LIKE @Search OR o.BATCH_NUMBER LIKE @Search OR o.REQUESTED_BY LIKE @Search)");
            // The value is wrapped in wildcards so it matches anywhere inside any of the four
            // columns, all sharing the one parameter.
            parameters.Add("Search", "%" + search.Trim() + "%");
        }

        if (fromDate.HasValue)
        {
            filters.Add("o.REQUESTED_DATE >= @FromDate");
            // The time part is dropped, so the range starts at midnight of the given day.
            parameters.Add("FromDate", fromDate.Value.Date);
        }

        if (toDate.HasValue)
        {
            filters.Add("o.REQUESTED_DATE <= @ToDate");
            // Any time on the end day becomes one tick before the next midnight, so orders
            // requested late that day are still included.
            parameters.Add("ToDate", toDate.Value.Date.AddDays(1).AddTicks(-1));
        }

        // Filters are combined with AND; with none, every order is returned.
        string whereClause = filters.Count > 0 ? "WHERE " + string.Join(" AND ", filters) : "";

        string sql = $@"
                SELECT 
                    o.ASSEMBLY_ID AS AssemblyId,
                    o.ASSEMBLY_NO AS AssemblyNo,
                    o.SITECODE AS SiteCode,
                    COALESCE(st.DESCRIPTION, CONCAT('Site ', o.SITECODE)) AS SiteName,
                    o.WAREHOUSE AS Warehouse,
                    o.LOCATION AS Location,
                    o.FINISHED_STOCKCODE AS FinishedStockCode,
                    COALESCE(o.FINISHED_STOCKDESC, sm.STOCKDESC, o.FINISHED_STOCKCODE) AS FinishedStockDesc,
                    o.QTY_PRODUCED AS QtyProduced,
                    o.UOM AS Uom,
                    o.BATCH_NUMBER AS BatchNumber,
                    o.EXPIRY_DATE AS ExpiryDate,
                    o.ASSEMBLY_TYPE AS AssemblyType,
                    o.BOM_ID AS BomId,
                    b.BOM_NAME AS BomName,
                    o.TOTAL_RAW_COST AS TotalRawCost,
                    o.UNIT_COST AS UnitCost,
                    o.STATUS AS Status,
                    o.REQUESTED_BY AS RequestedBy,
                    o.REQUESTED_DATE AS RequestedDate,
                    o.APPROVED_BY AS ApprovedBy,
                    o.APPROVED_DATE AS ApprovedDate,
                    o.REJECTION_REASON AS RejectionReason,
                    o.NOTES AS Notes
                FROM stock_assembly_orders o
                LEFT JOIN sites st ON o.SITECODE = st.CODE
                LEFT JOIN stockmain sm ON o.FINISHED_STOCKCODE = sm.STOCKCODE
                LEFT JOIN stock_bom_header b ON o.BOM_ID = b.BOM_ID
                {whereClause}
                ORDER BY o.ASSEMBLY_ID DESC;";

        var orders = (await connection.QueryAsync<AssemblyOrderDto>(sql, parameters)).ToList();

        // Returning here also keeps the line query from running with an empty id list.
        if (orders.Count == 0) return orders;

        var orderIds = orders.Select(o => o.AssemblyId).ToList();
        var lineSql = @"
                SELECT 
                    l.LINE_ID AS LineId,
                    l.ASSEMBLY_ID AS AssemblyId,
                    l.COMPONENT_STOCKCODE AS ComponentStockCode,
                    COALESCE(l.COMPONENT_STOCKDESC, sm.STOCKDESC, l.COMPONENT_STOCKCODE) AS ComponentStockDesc,
                    l.QTY_USED AS QtyUsed,
                    l.UOM AS Uom,
                    l.SITE_STOCK_AT_TIME AS SiteStockAtTime,
                    l.UNIT_COST AS UnitCost,
                    l.TOTAL_COST AS TotalCost,
                    l.REMARKS AS Remarks
                FROM stock_assembly_lines l
                LEFT JOIN stockmain sm ON l.COMPONENT_STOCKCODE = sm.STOCKCODE
                WHERE l.ASSEMBLY_ID IN @OrderIds
                ORDER BY l.ASSEMBLY_ID, l.LINE_ID;";

        // Dapper expands the id list into one IN parameter list, so all lines come back in a
        // single round trip.
        var allLines = await connection.QueryAsync<AssemblyLineDto>(lineSql, new { OrderIds = orderIds });
        // Looking up an id that has no lines yields an empty sequence, so such orders get an empty
        // list rather than null.
        var linesLookup = allLines.ToLookup(l => l.AssemblyId);

        foreach (var order in orders)
        {
            order.Lines = linesLookup[order.AssemblyId].ToList();
        }

        return orders;
    }

    public async Task<AssemblyOrderDto?> GetAssemblyOrderByIdAsync(int assemblyId)
    {
        // Every order and all its lines are loaded before filtering; null is returned when no id
        // matches.
        var all = await GetAssemblyOrdersAsync();
        return all.FirstOrDefault(o => o.AssemblyId == assemblyId);
    }
}
