using System.Data;
using Dapper;

namespace Talnomex.Dashboard.Backend.Services;

/// <summary>
/// The lookups of the order form and the single-order read that the other pieces call
/// (GetLookupsAsync, GetOrderByIdInternalAsync).
/// </summary>
public partial class BulkFuelService
{
    public async Task<BulkFuelLookupsResponse> GetLookupsAsync()
    {
        using var conn = _dbConnectionFactory.CreateConnection();
        var response = new BulkFuelLookupsResponse
        {
            DefaultPeriod = await _dieselInvoicingService.GetValidDieselPeriodAsync(conn, null!, DateTime.Today),
            Depots = await GetDepotLookupsAsync(conn, null, null),
            Suppliers = await GetSupplierLookupsAsync(conn, null, null),
            Company = await GetCompanyProfileAsync(conn, null)
        };

        // The open periods follow the diesel month end: every period after the closed one up to
        // the open one.
        var monthEnd = await conn.QueryFirstOrDefaultAsync("SELECT closeperiod, openperiod FROM system_monthend WHERE systemtype = 'D' LIMIT 1");
        if (monthEnd?.closeperiod != null && monthEnd?.openperiod != null)
        {
            int openPeriod = Convert.ToInt32(monthEnd.openperiod);
            for (int p = IncrementPeriod(Convert.ToInt32(monthEnd.closeperiod)); p <= openPeriod; p = IncrementPeriod(p))
                response.OpenPeriods.Add(p);
        }
        if (response.OpenPeriods.Count == 0) response.OpenPeriods.Add(response.DefaultPeriod);
        return response;
    }

    private async Task<List<BulkFuelDepotLookupDto>> GetDepotLookupsAsync(IDbConnection conn, IDbTransaction? tran, int? depotCode)
    {
        var depots = (await conn.QueryAsync(@"
            SELECT d.DEPOTCODE, d.DEPOTNAME, COALESCE(d.CONTROLSTOCK, 'Y') AS CONTROLSTOCK, COALESCE(TRIM(d.CRECODE), '') AS CRECODE,
                   COALESCE(s.CRNAME, '') AS CRNAME, COALESCE(NULLIF(TRIM(d.BULKORDERPREFIX), ''), 'B') AS BULKORDERPREFIX,
                   d.DELVADDRESS1, d.DELVADDRESS2, d.DELVADDRESS3, d.DELVADDRESS4, d.DELVADDRESSCODE,
                   d.DEPOTCONTACTPERSONE, d.DEPOTTEL, d.wholesalelic, d.INVENTORYGL, d.COSTGL
            FROM diesel_depots d
            LEFT JOIN subgeneralinfo s ON TRIM(s.CRNUMBER) = TRIM(d.CRECODE)
            WHERE (@DepotCode IS NULL OR d.DEPOTCODE = @DepotCode)
            ORDER BY d.DEPOTNAME", new { DepotCode = depotCode }, tran)).ToList();

        var tanks = (await conn.QueryAsync<BulkFuelDepotTankDto>(@"
            SELECT TANKNO AS TankNo, COALESCE(TANKNAME, '') AS TankName, DEPOTCODE AS DepotCode, COALESCE(TANKSIZE, 0) AS TankSize,
                   COALESCE(OPENINGSTOCK, 0) AS OpeningStock, COALESCE(DELIVEREDSTOCK, 0) AS DeliveredStock, COALESCE(ORDEREDSTOCK, 0) AS OrderedStock,
                   COALESCE(OPENINGSTOCK, 0) + COALESCE(DELIVEREDSTOCK, 0) - COALESCE(ORDEREDSTOCK, 0) AS CurrentStock,
                   COALESCE(PURCHASESTOCK, 0) AS PurchaseStock, COALESCE(PURCHASESTOCK, 0) - COALESCE(DELIVEREDSTOCK, 0) AS PurchaseDiff,
                   COALESCE(SALESTOCK, 0) AS SaleStock, COALESCE(OWNSTOCK, 0) AS OwnStock,
                   COALESCE(PURCHASESTOCK, 0) - COALESCE(SALESTOCK, 0) - COALESCE(OWNSTOCK, 0) AS StockBalance,
                   COALESCE(SUSPENDED, 'N') AS Suspended
            FROM dieselstock
            WHERE (@DepotCode IS NULL OR DEPOTCODE = @DepotCode)
            ORDER BY DEPOTCODE, TANKNO", new { DepotCode = depotCode }, tran)).ToList();

        var result = new List<BulkFuelDepotLookupDto>();
        foreach (var d in depots)
        {
            int code = Convert.ToInt32(d.DEPOTCODE);
            var dto = new BulkFuelDepotLookupDto
            {
                DepotCode = code,
                DepotName = Convert.ToString(d.DEPOTNAME ?? "")?.Trim() ?? "",
                StockControl = Convert.ToString(d.CONTROLSTOCK)?.Trim() ?? "Y",
                DefaultSupplierCode = Convert.ToString(d.CRECODE) ?? "",
                DefaultSupplierName = Convert.ToString(d.CRNAME)?.Trim() ?? "",
                CurrentCostPrice = (await GetDepotCostPriceInternalAsync(conn, tran!, code, DateTime.Today)).CostPrice,
                BulkPrefix = Convert.ToString(d.BULKORDERPREFIX)?.Trim() ?? "B",
                DelvAddress1 = Convert.ToString(d.DELVADDRESS1 ?? "")?.Trim() ?? "",
                DelvAddress2 = Convert.ToString(d.DELVADDRESS2 ?? "")?.Trim() ?? "",
                DelvAddress3 = Convert.ToString(d.DELVADDRESS3 ?? "")?.Trim() ?? "",
                DelvAddress4 = Convert.ToString(d.DELVADDRESS4 ?? "")?.Trim() ?? "",
                DelvAddressCode = Convert.ToString(d.DELVADDRESSCODE ?? "")?.Trim() ?? "",
                ContactPerson = Convert.ToString(d.DEPOTCONTACTPERSONE ?? "")?.Trim() ?? "",
                ContactTel = Convert.ToString(d.DEPOTTEL ?? "")?.Trim() ?? "",
                WholesaleLicense = Convert.ToString(d.wholesalelic ?? "")?.Trim() ?? "",
                InventoryGl = Convert.ToString(d.INVENTORYGL ?? "")?.Trim() ?? "",
                CostGl = Convert.ToString(d.COSTGL ?? "")?.Trim() ?? "",
                Tanks = tanks.Where(t => t.DepotCode == code).ToList()
            };
            dto.FormattedDeliveryAddress = string.Join(", ", new[] { dto.DelvAddress1, dto.DelvAddress2, dto.DelvAddress3, dto.DelvAddress4, dto.DelvAddressCode }.Where(p => !string.IsNullOrWhiteSpace(p)));
            result.Add(dto);
        }
        return result;
    }

    /// <summary>
    /// The fuel suppliers (SUBTYPES 1, as the depots' master accounts), or the one supplier asked
    /// for whatever its type.
    /// </summary>
    private async Task<List<BulkFuelSupplierLookupDto>> GetSupplierLookupsAsync(IDbConnection conn, IDbTransaction? tran, string? supplierCode)
    {
        var suppliers = (await conn.QueryAsync<BulkFuelSupplierLookupDto>(@"
            SELECT TRIM(s.CRNUMBER) AS CrNumber, COALESCE(TRIM(s.CRNAME), '') AS CrName, COALESCE(s.SUBTYPES, 0) AS SubTypes,
                   COALESCE(t.DESCRIPTION, '') AS SubTypeName, COALESCE(s.CRE_CONTACT, '') AS ContactPerson,
                   COALESCE(s.CRE_REG_NO, '') AS RegNo, COALESCE(s.CRE_VAT_NO, '') AS VatNo,
                   COALESCE(s.CRE_TEL_NO1, '') AS TelNo1, COALESCE(s.CRE_TEL_NO2, '') AS TelNo2, COALESCE(s.CRE_FAX_NO, '') AS FaxNo,
                   COALESCE(s.CRE_ADDRESS_NO1, '') AS Address1, COALESCE(s.CRE_ADDRESS_NO2, '') AS Address2,
                   COALESCE(s.CRE_ADDRESS_NO3, '') AS Address3, COALESCE(s.CRE_ADDRESS_NO4, '') AS Address4,
                   COALESCE(s.CRE_ADDRESS_CODE, '') AS AddressCode,
                   COALESCE(s.CRE_POSTAL_NO1, '') AS Postal1, COALESCE(s.CRE_POSTAL_NO2, '') AS Postal2,
                   COALESCE(s.CRE_POSTAL_NO3, '') AS Postal3, COALESCE(s.CRE_POSTAL_NO4, '') AS Postal4,
                   COALESCE(s.CRE_POSTAL_CODE, '') AS PostalCode, COALESCE(s.ACCOUNTING_CODE, '') AS AccountingCode
            FROM subgeneralinfo s
            LEFT JOIN subtypes t ON t.NUMBER = s.SUBTYPES
            WHERE (@SupplierCode IS NULL AND COALESCE(s.SUSPENDED, 'N') != 'Y' AND s.SUBTYPES = 1)
               OR TRIM(s.CRNUMBER) = @SupplierCode
            ORDER BY s.CRNAME", new { SupplierCode = supplierCode?.Trim() }, tran)).ToList();

        foreach (var s in suppliers)
            s.FormattedAddress = string.Join(", ", new[] { s.Address1, s.Address2, s.Address3, s.Address4, s.AddressCode }.Where(p => !string.IsNullOrWhiteSpace(p)));
        return suppliers;
    }

    /// <summary>
    /// One order with its depot, supplier and company details, its tank allocations and its
    /// supplier invoice entry; null when the order does not exist.
    /// </summary>
    private async Task<BulkFuelOrderDto?> GetOrderByIdInternalAsync(IDbConnection conn, IDbTransaction? tran, int bulkOrderNo)
    {
        var row = await conn.QueryFirstOrDefaultAsync(@"
            SELECT 
                b.BULKORDERNO AS BulkOrderNo,
                COALESCE(NULLIF(TRIM(b.BULKPREFIX), ''), COALESCE(NULLIF(TRIM(d.BULKORDERPREFIX), ''), 'B')) AS BulkPrefix,
                COALESCE(b.DIESELDEPOT, 0) AS DepotCode,
                COALESCE(d.DEPOTNAME, CONCAT('Depot #', COALESCE(b.DIESELDEPOT, 0))) AS DepotName,
                COALESCE(TRIM(b.CRNUMBER), '') AS SupplierCode,
                COALESCE(s.CRNAME, COALESCE(TRIM(b.CRNUMBER), '')) AS SupplierName,
                b.ORDERDATE AS OrderDate, b.ORDERTIME AS OrderTime, COALESCE(b.ORDERUSER, '') AS OrderUser,
                COALESCE(b.REQUESTEDDELIVERYDATE, b.DELIVEREDDATE) AS RequestedDeliveryDate,
                COALESCE(b.ORDERLITERS, 0) AS OrderLiters, COALESCE(b.ORDERPRICE, 0) AS OrderPrice,
                ROUND(COALESCE(b.ORDERLITERS, 0) * COALESCE(b.ORDERPRICE, 0), 2) AS OrderAmount,
                COALESCE(b.DELIVERED, 'N') AS DeliveredFlag, b.DELIVEREDDATE AS DeliveredDate,
                COALESCE(b.DELIVEREDUSER, '') AS DeliveredUser, COALESCE(b.DELIVERYNUMBER, '') AS DeliveryNumber,
                COALESCE(b.TOTALLITERSDELV, 0) AS TotalLitersDelivered, COALESCE(b.DELIVEREDPRICE, 0) AS DeliveredPrice,
                ROUND(COALESCE(b.TOTALLITERSDELV, 0) * COALESCE(b.DELIVEREDPRICE, 0), 2) AS DeliveredAmount,
                COALESCE(b.INVOICED, 'N') AS InvoicedFlag, b.INVOICEDATE AS InvoiceDate,
                COALESCE(b.INVOICENUMBER, '') AS InvoiceNumber, COALESCE(b.INVOICEUSER, '') AS InvoiceUser,
                COALESCE(b.TOTALLITERSINVOICED, 0) AS TotalLitersInvoiced, COALESCE(b.INVOICEPRICE, 0) AS InvoicePrice,
                ROUND(COALESCE(b.TOTALLITERSINVOICED, 0) * COALESCE(b.INVOICEPRICE, 0), 2) AS InvoiceAmount,
                COALESCE(b.CANCELED, 'N') AS CanceledFlag, b.CANCELDATE AS CancelDate,
                COALESCE(b.CANCELUSER, '') AS CancelUser, COALESCE(b.CANCELREASON, '') AS CancelReason,
                COALESCE(b.REMARKS, '') AS Remarks
            FROM dieselbulkorders b
            LEFT JOIN diesel_depots d ON b.DIESELDEPOT = d.DEPOTCODE
            LEFT JOIN subgeneralinfo s ON TRIM(b.CRNUMBER) = TRIM(s.CRNUMBER)
            WHERE b.BULKORDERNO = @BulkOrderNo", new { BulkOrderNo = bulkOrderNo }, tran);
        if (row == null) return null;

        BulkFuelOrderDto order = MapOrderRow(row);
        order.DepotDetails = (await GetDepotLookupsAsync(conn, tran, order.DepotCode)).FirstOrDefault();
        order.SupplierDetails = (await GetSupplierLookupsAsync(conn, tran, order.SupplierCode)).FirstOrDefault();
        order.CompanyDetails = await GetCompanyProfileAsync(conn, tran);

        order.TankAllocations = (await conn.QueryAsync<BulkFuelTankAllocationDto>(@"
            SELECT t.TANKNO AS TankNo, COALESCE(s.TANKNAME, '') AS TankName, COALESCE(s.TANKSIZE, 0) AS TankSize,
                   COALESCE(s.OPENINGSTOCK, 0) + COALESCE(s.DELIVEREDSTOCK, 0) - COALESCE(s.ORDEREDSTOCK, 0) AS CurrentStock,
                   COALESCE(t.DELIVEREDLITERS, 0) AS DeliveredLiters, COALESCE(t.INVOICEDLITERS, 0) AS InvoicedLiters
            FROM dieselbulkorderstanks t
            LEFT JOIN dieselstock s ON s.DEPOTCODE = @DepotCode AND s.TANKNO = t.TANKNO
            WHERE t.BULKDIESELORDER = @BulkOrderNo
            ORDER BY t.TANKNO", new { BulkOrderNo = bulkOrderNo, order.DepotCode }, tran)).ToList();

        var audit = await conn.QueryFirstOrDefaultAsync(@"
            SELECT AUTONO, TRANTYPE, TRANDATE, TRANNO, ACCOUNT, DEBITAMOUNT, CREDITAMOUNT, SUBTOTAL, VATAMOUNT, QTY, UNITPRICE,
                   TRANUSER, LINKEDINVNO, TRANPERIOD, SYSTEMDATETIME, FINCODE, REASON
            FROM audittrans
            WHERE LOADDIESELORDER = @BulkOrderNo AND bulkdiesel = 'Y' AND TRANTYPE = 'CI'
            ORDER BY AUTONO DESC LIMIT 1", new { BulkOrderNo = bulkOrderNo }, tran);
        if (audit != null)
        {
            order.AuditTransaction = new BulkFuelAuditTransDto
            {
                AutoNo = Convert.ToInt32(audit.AUTONO),
                TranType = Convert.ToString(audit.TRANTYPE ?? "") ?? "",
                TranDate = FormatDateDynamic(audit.TRANDATE),
                TranNo = Convert.ToString(audit.TRANNO ?? "") ?? "",
                Account = Convert.ToString(audit.ACCOUNT ?? "") ?? "",
                DebitAmount = Convert.ToDecimal(audit.DEBITAMOUNT ?? 0m),
                CreditAmount = Convert.ToDecimal(audit.CREDITAMOUNT ?? 0m),
                SubTotal = Convert.ToDecimal(audit.SUBTOTAL ?? 0m),
                VatAmount = Convert.ToDecimal(audit.VATAMOUNT ?? 0m),
                Qty = Convert.ToDecimal(audit.QTY ?? 0m),
                UnitPrice = Convert.ToDecimal(audit.UNITPRICE ?? 0m),
                TranUser = Convert.ToString(audit.TRANUSER ?? "") ?? "",
                LinkedInvNo = Convert.ToString(audit.LINKEDINVNO ?? "") ?? "",
                TranPeriod = Convert.ToInt32(audit.TRANPERIOD ?? 0),
                SystemDateTime = audit.SYSTEMDATETIME == null ? null : Convert.ToDateTime(audit.SYSTEMDATETIME).ToString("yyyy-MM-dd HH:mm:ss"),
                FinCode = Convert.ToString(audit.FINCODE ?? "") ?? "",
                Reason = Convert.ToString(audit.REASON ?? "") ?? ""
            };
        }
        return order;
    }
}
