/*
 * Runs two order-management queries over dieseltrans, joined to diesel_depots and subgeneralinfo.
 * One query returns status counts and the other returns a filtered, sorted and capped list of
 * orders. Both take their WHERE text and two bound values from BuildOrderManagementFilterSql with
 * the same supplier, subcontractor and search inputs, so counts and list share one filter. An
 * order counts as invoiced only when both INVOICED and SINVOICED trim and uppercase to 'Y', and a
 * null flag is read as 'N'. The list appends status conditions, ordering and LIMIT after the
 * shared clause, in that order.
 */
using Talnomex.Dashboard.Backend.Database;
using Dapper;

namespace Talnomex.Dashboard.Backend.Services;

/// <summary>
/// Service for diesel invoicing operations. Delegates to the DB layer via DbConnectionFactory.
/// </summary>
public partial class DieselInvoicingService : IDieselInvoicingService
{
    /// <summary>
    /// Returns five counts from one aggregate row. Invoiced and Pending are exact opposites, so
    /// they always add up to All. PendingSupplier and PendingSubcontractor can overlap, so their
    /// sum can exceed Pending. For example, an order with INVOICED 'y ' and SINVOICED null adds one
    /// to Pending and one to PendingSupplier only.
    /// </summary>
    public async Task<OrderManagementCountsDto> GetOrderManagementCountsAsync(string? supplierCode = null, string? subCode = null, string? search = null)
    {
        using var connection = _dbConnectionFactory.CreateConnection();

        var whereClause = BuildOrderManagementFilterSql(supplierCode, subCode, search, out var supplierParam, out var subCodeParam);
        // SUM over zero matching rows yields NULL, so each COALESCE turns an empty result into 0.
        // COUNT(*) already gives 0.
        var sql = $@"
                SELECT
                    COUNT(*) AS AllCount,
                    COALESCE(SUM(CASE
                        WHEN UPPER(TRIM(COALESCE(dt.INVOICED, 'N'))) = 'Y'
                         AND UPPER(TRIM(COALESCE(dt.SINVOICED, 'N'))) = 'Y'
                        THEN 1 ELSE 0 END), 0) AS InvoicedCount,
                    COALESCE(SUM(CASE
                        WHEN UPPER(TRIM(COALESCE(dt.INVOICED, 'N'))) != 'Y'
                          OR UPPER(TRIM(COALESCE(dt.SINVOICED, 'N'))) != 'Y'
                        THEN 1 ELSE 0 END), 0) AS PendingCount,
                    COALESCE(SUM(CASE
                        WHEN UPPER(TRIM(COALESCE(dt.SINVOICED, 'N'))) != 'Y'
                        THEN 1 ELSE 0 END), 0) AS PendingSupplierCount,
                    COALESCE(SUM(CASE
                        WHEN UPPER(TRIM(COALESCE(dt.INVOICED, 'N'))) != 'Y'
                        THEN 1 ELSE 0 END), 0) AS PendingSubcontractorCount
                FROM dieseltrans dt
                LEFT OUTER JOIN diesel_depots dd ON dt.DEPOTCODE = dd.DEPOTCODE
                LEFT OUTER JOIN subgeneralinfo s ON dt.SUBCODE = s.CRNUMBER
                {whereClause};";

        // Dapper binds by property name, so searchParam and subCodeParam must match the
        // placeholders written by the filter builder.
        dynamic row = await connection.QueryFirstOrDefaultAsync(sql, new {
            supplierCode,
            subCode,
            searchParam = supplierParam,
            subCodeParam = subCodeParam
        });

        // A missing row returns a fresh DTO instead of failing on dynamic member access below.
        if (row == null) return new OrderManagementCountsDto();

        // The driver may return COUNT and SUM as long or decimal, so Convert.ToInt32 normalises
        // them and ?? 0 covers a null.
        return new OrderManagementCountsDto
        {
            All = Convert.ToInt32(row.AllCount ?? 0),
            Invoiced = Convert.ToInt32(row.InvoicedCount ?? 0),
            Pending = Convert.ToInt32(row.PendingCount ?? 0),
            PendingSupplier = Convert.ToInt32(row.PendingSupplierCount ?? 0),
            PendingSubcontractor = Convert.ToInt32(row.PendingSubcontractorCount ?? 0)
        };
    }

    /// <summary>
    /// Status is matched case-insensitively after trimming, and a null status means "unposted". A
    /// null limit picks a default cap, while a limit of zero or less removes the cap.
    /// </summary>
    public async Task<IEnumerable<UnpostedSupplierOrderDto>> GetUnpostedSupplierOrdersAsync(
        string? supplierCode = null,
        string? subCode = null,
        string? status = null,
        string? search = null,
        int? limit = null)
    {
        using var connection = _dbConnectionFactory.CreateConnection();

        var whereClause = BuildOrderManagementFilterSql(supplierCode, subCode, search, out var supplierParam, out var subCodeParam);

        // SupplierCode takes the first non-blank value of the order's CRE_CODE, then the depot's
        // supplier fields. Dates in or before 1900 become null. Amount is invoice litres times the
        // effective price (invoice price, else depot price), rounded to 2 places, plus oil and
        // handling. For example, 100 L at 21.5 with 50 oil gives 2150.00 + 50 = 2200.00. If the
        // litres or price are not positive, Amount falls back to balance, then invoice amount,
        // then order amount.
        var sql = $@"
                SELECT 
                    dt.ODERNO AS OrderNo,
                    COALESCE(NULLIF(TRIM(dt.CRE_CODE), ''), NULLIF(TRIM(dd.CRECODE), ''), NULLIF(TRIM(dd.stsupplier), ''), NULLIF(TRIM(dd.tfnsuppliercode), ''), NULLIF(TRIM(dd.fmssupplier), ''), NULLIF(TRIM(dd.fuelu2Supplier), ''), '') AS SupplierCode,
                    COALESCE(dd.depotname, 'Unknown Depot') AS DepotName,
                    COALESCE(dt.DEPOTCODE, 0) AS DepotCode,
                    COALESCE(dt.ORDERDATE, CURDATE()) AS OrderDate,
                    CASE WHEN dt.INVOICEDATE IS NOT NULL AND YEAR(dt.INVOICEDATE) > 1900 THEN dt.INVOICEDATE ELSE NULL END AS InvoiceDate,
                    CASE WHEN dt.CRE_DATE IS NOT NULL AND YEAR(dt.CRE_DATE) > 1900 THEN dt.CRE_DATE ELSE NULL END AS SupplierInvoiceDate,
                    COALESCE(NULLIF(dt.INVOICELITERS, 0), dt.ORDERLITER, 0) AS Liters,
                    CASE
                        WHEN COALESCE(dt.INVOICELITERS, 0) > 0 AND COALESCE(NULLIF(dt.INVOICEPRICE, 0), dt.DEPOTPRICE, 0) > 0
                            THEN ROUND(dt.INVOICELITERS * COALESCE(NULLIF(dt.INVOICEPRICE, 0), dt.DEPOTPRICE, 0), 2) + COALESCE(dt.OILAMOUNT, 0) + COALESCE(dt.HANDELINGFEETOTAL, 0)
                        ELSE COALESCE(NULLIF(dt.INVOICEBALANCE, 0), NULLIF(dt.INVOICEAMOUNT, 0), dt.ORDERAMOUNT, 0)
                    END AS Amount,
                    COALESCE(NULLIF(dt.INVOICEPRICE, 0), dt.DEPOTPRICE, 0) AS DepotPrice,
                    COALESCE(dt.fueltype, 0) AS FuelType,
                    COALESCE(dt.fuelfulltype, 0) AS FuelFullType,
                    COALESCE(dt.HORSEREGNO, '') AS RegNo,
                    COALESCE(dt.FLEETNO, '') AS FleetNo,
                    COALESCE(dt.DRIVERNUMBER, '') AS DriverNumber,
                    TRIM(CONCAT(COALESCE(dr.DRIVERNAMES, ''), ' ', COALESCE(dr.DRIVERSURENAME, ''))) AS DriverName,
                    COALESCE(dt.ODOREADING, 0) AS OdoReading,
                    COALESCE(dt.KWSORDER, '') AS KwsOrder,
                    COALESCE(dt.tfnorderno, '') AS TfnOrderNo,
                    COALESCE(dt.SUBCODE, '') AS SubCode,
                    COALESCE(s.CRNAME, '') AS SubName,
                    CASE WHEN UPPER(TRIM(COALESCE(dt.INVOICED, 'N'))) = 'Y' THEN 'Y' ELSE 'N' END AS Invoiced,
                    CASE WHEN UPPER(TRIM(COALESCE(dt.SINVOICED, 'N'))) = 'Y' THEN 'Y' ELSE 'N' END AS SInvoiced,
                    COALESCE(dt.CRE_INVNO, '') AS CreInvNo,
                    COALESCE(dt.invoicenumber, '') AS SubInvNo,
                    COALESCE(dt.stsuborderno, 0) AS StSubOrderNo,
                    COALESCE(dt.PASTELREF, '') AS PastelRef,
                    COALESCE(dt.externalorderno, '') AS ExternalOrderNo,
                    COALESCE(dd.stonlinelink, 'N') AS StOnlineLink,
                    CASE WHEN COALESCE(dd.CONTROLSTOCK, 'N') = 'Y' THEN 1 ELSE 0 END AS StockControl,
                    COALESCE(TRIM(dt.tfnvirtualcardnumber), '') AS TfnVirtualCardNumber,
                    COALESCE(TRIM(dt.tfnpushed), 'N') AS TfnPushed,
                    COALESCE(TRIM(dt.tfnerrormsg), '') AS TfnErrorMsg,
                    COALESCE(TRIM(dt.fuelu2pushed), 'N') AS FuelU2Pushed,
                    COALESCE(TRIM(dt.fuelu2errormsg), '') AS FuelU2ErrorMsg,
                    COALESCE(TRIM(dd.tfnonlinelink), 'N') AS TfnOnlineLink,
                    COALESCE(TRIM(dd.tfnsuppliercode), '') AS TfnSupplierCode,
                    COALESCE(dd.tfndepotcode, 0) AS TfnDepotCode,
                    COALESCE(TRIM(dd.fuelu2Link), 'N') AS FuelU2Link,
                    COALESCE(TRIM(dd.tfflonlinelink), 'N') AS TfflOnlineLink
                FROM dieseltrans dt
                LEFT OUTER JOIN diesel_depots dd ON dt.DEPOTCODE = dd.DEPOTCODE
                LEFT OUTER JOIN subgeneralinfo s ON dt.SUBCODE = s.CRNUMBER
                LEFT OUTER JOIN drivers dr ON dt.DRIVERNUMBER = dr.DRIVERNO{whereClause}";

        // Apply status filter
        var normalizedStatus = (status ?? "unposted").Trim().ToLowerInvariant();
        // "invoiced" keeps only orders where both sides are marked 'Y', matching InvoicedCount.
        if (normalizedStatus == "invoiced")
        {
            sql += @" AND (
                    UPPER(TRIM(COALESCE(dt.INVOICED, 'N'))) = 'Y'
                    AND UPPER(TRIM(COALESCE(dt.SINVOICED, 'N'))) = 'Y'
                )";
        }
        else if (normalizedStatus != "all")
        {
            // "all" skips this block, so it adds no status condition. Any other value not named
            // here, including "unposted" and "pending", gets the either-side-pending filter.
            if (normalizedStatus == "pending_supplier")
            {
                sql += @" AND UPPER(TRIM(COALESCE(dt.SINVOICED, 'N'))) != 'Y'";
            }
            else if (normalizedStatus == "pending_subcontractor")
            {
                sql += @" AND UPPER(TRIM(COALESCE(dt.INVOICED, 'N'))) != 'Y'";
            }
            else
            {
                // Default to pending: either inv or supplier not invoiced
                sql += @" AND (
                    UPPER(TRIM(COALESCE(dt.INVOICED, 'N'))) != 'Y'
                    OR UPPER(TRIM(COALESCE(dt.SINVOICED, 'N'))) != 'Y'
                )";
            }
        }

        // Ordering by date and then order number gives a deterministic newest-first order before
        // LIMIT cuts the list.
        sql += @" ORDER BY dt.ORDERDATE DESC, dt.ODERNO DESC";

        if (limit.HasValue)
        {
            // The limit is an int, so only digits are interpolated into the SQL text.
            if (limit.Value > 0) sql += $" LIMIT {limit.Value}";
        }
        else
        {
            // A status outside this list is still filtered as pending above but is not treated as
            // pending-like here. So "invoiced", "all" or an unknown value gets 500 rows without a
            // search and 1000 rows with one.
            var isPendingLike = normalizedStatus == "unposted" || normalizedStatus == "pending" || normalizedStatus == "pending_supplier" || normalizedStatus == "pending_subcontractor";
            var defaultLimit = isPendingLike ? 1000 : (!string.IsNullOrWhiteSpace(search) ? 1000 : 500);
            sql += $" LIMIT {defaultLimit}";
        }

        // Column aliases in the SELECT map directly onto UnpostedSupplierOrderDto properties, so
        // renaming an alias changes which property is filled.
        var rows = await connection.QueryAsync<UnpostedSupplierOrderDto>(sql, new
        { 
            supplierCode, 
            subCode,
            searchParam = supplierParam,
            subCodeParam = subCodeParam
        });
        return rows;
    }
}
