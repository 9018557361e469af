/*
 * Imports washbay wash orders in three steps: lookup lists for the import screen, a per-row
 * resolution of vehicles and prices, and a batch commit. The client first calls the lookups
 * endpoint, then sends parsed rows to resolve-trucks, then posts the resolved rows to
 * process-batch. Resolution only reads; it reports vehicle links, applicable prices and likely
 * duplicates. The batch step writes inside one transaction: it inserts or updates washbaytrans
 * rows and can mark supplier and customer invoices. It also syncs audit rows, archives each order
 * through WashbaysController helpers, and writes an audit log entry only after the commit.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers;

[ApiController]
[Route("api/washbay-import-orders")]
public class WashbayImportOrdersController : ControllerBase
{
    private readonly DbConnectionFactory _dbConnectionFactory;
    private readonly IAuditService _auditService;
    /// <summary>
    /// The constructor parameter for this field is optional, so the field can hold null;
    /// ProcessBatch checks for null before numbering customer invoices.
    /// </summary>
    private readonly IDocumentSequenceService _documentSequenceService;

    public WashbayImportOrdersController(
        DbConnectionFactory dbConnectionFactory,
        IAuditService auditService,
        IDocumentSequenceService? documentSequenceService = null)
    {
        _dbConnectionFactory = dbConnectionFactory;
        _auditService = auditService;
        _documentSequenceService = documentSequenceService!;
    }

    /// <summary>
    /// Builds the acting user from request headers. X-User-Code wins over X-User-Email, and
    /// whitespace-only headers are ignored. The code is trimmed and upper-cased, the name only
    /// trimmed, and both fall back to SYSTEM/System when absent.
    /// </summary>
    private (string UserCode, string UserName) GetCurrentUserInfo()
    {
        string userCode = "SYSTEM";
        string userName = "System";

        if (Request.Headers.TryGetValue("X-User-Code", out var headerUserCode) && !string.IsNullOrWhiteSpace(headerUserCode))
        {
            userCode = headerUserCode.ToString().Trim().ToUpper();
        }
        else if (Request.Headers.TryGetValue("X-User-Email", out var headerUserEmail) && !string.IsNullOrWhiteSpace(headerUserEmail))
        {
            userCode = headerUserEmail.ToString().Trim().ToUpper();
        }

        if (Request.Headers.TryGetValue("X-User-Name", out var headerUserName) && !string.IsNullOrWhiteSpace(headerUserName))
        {
            userName = headerUserName.ToString().Trim();
        }

        return (userCode, userName);
    }

    /// <summary>
    /// Returns depots, wash types, suppliers, selectable periods, the current period and the
    /// company VAT number in one response. The depotCode query value is accepted but not used by
    /// any query here.
    /// </summary>
    [HttpGet("lookups")]
    public async Task<IActionResult> GetLookups([FromQuery] int? depotCode)
    {
        try
        {
            using var connection = _dbConnectionFactory.CreateConnection();

            // 1. Fetch Washbay Depots
            var depotCols = await WashbaysController.GetWashbayDepotsColumnsAsync(connection);
            // The tfn_supplier column is selected only when the column list says it exists;
            // otherwise an empty string is returned under the same alias, so the response shape
            // stays fixed.
            var depots = await connection.QueryAsync<dynamic>(@"
                    SELECT 
                        DEPOTCODE AS DepotCode, 
                        DEPOTNAME AS DepotName,
                        COALESCE(SUSPENDED, 'N') AS Suspended,
                        COALESCE(st_supplier, '') AS StSupplier,
                        " + (depotCols.Contains("tfn_supplier") ? "COALESCE(tfn_supplier, '')" : "''") + @" AS TfnSupplier,
                        INVENTORYGL AS InventoryGl
                    FROM washbay_depots
                    ORDER BY DEPOTNAME ASC;");

            // 2. Fetch Wash Types
            var washTypes = await connection.QueryAsync<dynamic>(@"
                    SELECT `NO` AS No, NAME AS Name 
                    FROM washtypes 
                    WHERE NAME IS NOT NULL AND TRIM(NAME) != ''
                    ORDER BY NAME ASC;");

            // 3. Fetch Suppliers
            var suppliers = await connection.QueryAsync<dynamic>(@"
                    SELECT 
                        s.crnumber AS CrNumber, 
                        s.crname AS CrName,
                        COALESCE(s.cre_vat_no, '') AS CreVatNo
                    FROM subgeneralinfo s
                    WHERE s.subtypes = 2
                    ORDER BY s.crname ASC, s.crnumber ASC;");

            // 4. Fetch System Periods
            var currentMonthEnd = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT closeperiod AS ClosePeriod, openperiod AS OpenPeriod 
                    FROM system_monthend 
                    WHERE systemtype = 'W' OR systemtype = 'L' 
                    ORDER BY (CASE WHEN systemtype = 'W' THEN 1 ELSE 2 END) 
                    LIMIT 1;");

            // Periods are yyyymm integers. The list runs from the month after the closed period up
            // to and including the open period.
            var periods = new List<int>();
            int currentPeriod = 0;

            // The row with systemtype 'W' is preferred over 'L' by the ORDER BY. Both period
            // columns must be non-null before any range is built.
            if (currentMonthEnd != null && currentMonthEnd.ClosePeriod != null && currentMonthEnd.OpenPeriod != null)
            {
                int mp = Convert.ToInt32(currentMonthEnd.ClosePeriod);
                int np = Convert.ToInt32(currentMonthEnd.OpenPeriod);
                currentPeriod = np;

                // Splits yyyymm into year and month and steps one month forward, rolling December
                // into January of the next year. For example, 202412 becomes 202501.
                int y = mp / 100;
                int m = mp % 100;
                if (m == 12) { y++; m = 1; } else { m++; }
                int nextP = y * 100 + m;

                // Worked case: close 202402 and open 202405 give 202403, 202404 and 202405, with
                // currentPeriod 202405. If the open period is not after the closed one, the loop
                // adds nothing.
                while (nextP <= np)
                {
                    periods.Add(nextP);
                    int ny = nextP / 100;
                    int nm = nextP % 100;
                    if (nm == 12) { ny++; nm = 1; } else { nm++; }
                    nextP = ny * 100 + nm;
                }
            }

            // With no month-end row, or an empty range, all twelve months of the current calendar
            // year are offered. currentPeriod is then overwritten with today's yyyymm, even if a
            // month-end row set it earlier.
            if (!periods.Any())
            {
                int currentYear = DateTime.Today.Year;
                for (int m = 1; m <= 12; m++)
                {
                    periods.Add(currentYear * 100 + m);
                }
                currentPeriod = (currentYear * 100) + DateTime.Today.Month;
            }

            // 5. Fetch Company Info
            var companyVat = await connection.ExecuteScalarAsync<string>(
                @"SELECT COALESCE(companyvat, '') AS CompanyVat FROM companyinfo LIMIT 1;");

            // companyVat becomes an empty string when companyinfo has no row and the scalar comes
            // back null.
            return Ok(new
            {
                depots,
                washTypes,
                suppliers,
                periods,
                currentPeriod,
                companyVat = companyVat ?? ""
            });
        }
        catch (Exception ex)
        {
            // Any failure in any of the five queries turns into a single 500 with the exception
            // message. No partial lookup data is returned.
            return StatusCode(500, new { message = "Failed to load lookups: " + ex.Message });
        }
    }

    /// <summary>
    /// One parsed import row sent for resolution. Index is echoed back unchanged so the client can
    /// match each response item to its source row.
    /// </summary>
    public class ResolveTruckRequestItem
    {
        public int Index { get; set; }
        public string HorseRegNo { get; set; } = string.Empty;
        public DateTime? OrderDate { get; set; }
        public int DepotCode { get; set; }
        public int WashType { get; set; }
        public string? Docket { get; set; }
        public decimal? ParsedPrice { get; set; }
        public string? SInvNo { get; set; }
    }

    /// <summary>
    /// Resolution result per row. DepotCostPrice is the raw price-list cost, while StdPrice carries
    /// the price chosen by the customer's price type, not necessarily the list's standard price.
    /// </summary>
    public class ResolveTruckResponseItem
    {
        public int Index { get; set; }
        public string HorseRegNo { get; set; } = string.Empty;
        public string? FleetNo { get; set; }
        public string? SubCode { get; set; }
        public string? SubName { get; set; }
        public int? MainPriceType { get; set; }
        public int? SiteCode { get; set; }
        public int? VehTypes { get; set; }
        public int? CostGroup { get; set; }
        public int? VehGroup { get; set; }
        public decimal DepotCostPrice { get; set; }
        public decimal StdPrice { get; set; }
        public bool IsDuplicate { get; set; }
        public bool IsUnlinked { get; set; }
        public bool IsPriceMismatch { get; set; }
        public string? Docket { get; set; }
        public string? SInvNo { get; set; }
        public DateTime? OrderDate { get; set; }
    }

    /// <summary>
    /// Resolves each row on its own with three queries (truck, price list, duplicate count). Query
    /// count grows linearly with the batch size, and the results keep the input order.
    /// </summary>
    [HttpPost("resolve-trucks")]
    public async Task<IActionResult> ResolveTrucks([FromBody] List<ResolveTruckRequestItem> items)
    {
        // An empty or missing list is not an error; it yields an empty array.
        if (items == null || !items.Any())
        {
            return Ok(new List<ResolveTruckResponseItem>());
        }

        try
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            var results = new List<ResolveTruckResponseItem>();

            foreach (var item in items)
            {
                // Spaces are stripped before lookup, and the SQL strips spaces and upper-cases
                // both sides. So "ab 12 cd" matches a stored "AB12CD".
                string cleanReg = (item.HorseRegNo ?? "").Replace(" ", "").Trim();
                // A missing order date falls back to today. That date drives the price-list
                // effective-date filter, the duplicate check and the echoed OrderDate.
                DateTime oDate = item.OrderDate ?? DateTime.Today;

                // 1. Lookup Truck Info
                var truck = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT 
                        sgi.crnumber AS SubCode, 
                        sgi.crname AS SubName, 
                        COALESCE(sgi.mainpricetype, 0) AS MainPriceType,
                        ti.CATEGORY AS VehTypes, 
                        ti.SITECODE AS SiteCode, 
                        ti.COSTGROUP AS CostGroup, 
                        ti.VEHGROUP AS VehGroup, 
                        COALESCE(ti.FLEETNO, ti.REGISTRATIONO) AS FleetNo
                    FROM truckinfo ti
                    LEFT JOIN subgeneralinfo sgi ON sgi.crnumber = ti.crnumber
                    WHERE UPPER(REPLACE(ti.registrationo, ' ', '')) = UPPER(REPLACE(@RegNo, ' ', ''))
                    LIMIT 1;",
                    new { RegNo = cleanReg });

                // 2. Lookup Depot Price
                var depotPrice = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT 
                        COALESCE(COSTPRICE, 0) AS CostPrice, 
                        COALESCE(STDPRICE, 0) AS StdPrice, 
                        COALESCE(DEBSUBPRICE, 0) AS DedPrice, 
                        COALESCE(SPECIALPRICE, 0) AS SpePrice
                    FROM washbay_pricelist
                    WHERE DEPOTCODE = @DepotCode 
                      AND WASHTYPE = @WashType 
                      AND FROMDATE <= @OrderDate 
                      AND (TODATE >= @OrderDate OR TODATE >= '9999-01-01' OR TODATE IS NULL)
                    ORDER BY FROMDATE DESC 
                    LIMIT 1;",
                    new { DepotCode = item.DepotCode, WashType = item.WashType, OrderDate = oDate.ToString("yyyy-MM-dd") });

                // When no price-list row covers the depot, wash type and date, all four prices are
                // zero. An unlinked or unpriced row therefore resolves to 0 instead of failing.
                decimal costPrice = depotPrice != null ? Convert.ToDecimal(depotPrice.CostPrice) : 0m;
                decimal stdPrice = depotPrice != null ? Convert.ToDecimal(depotPrice.StdPrice) : 0m;
                decimal dedPrice = depotPrice != null ? Convert.ToDecimal(depotPrice.DedPrice) : 0m;
                decimal spePrice = depotPrice != null ? Convert.ToDecimal(depotPrice.SpePrice) : 0m;

                // 3. Main Price Type Logic
                int mainPriceType = truck != null && truck.MainPriceType != null ? Convert.ToInt32(truck.MainPriceType) : 1;
                // Picks the price by the customer's main price type. An unknown truck defaults to
                // type 1. A truck found without a matching subgeneralinfo row yields type 0
                // through the COALESCE, so it gets the cost price. Example: type 2 with deduction
                // price 0 and standard 150 gives 150. Type 3 with special 120 gives 120.
                decimal applicablePrice = costPrice;

                switch (mainPriceType)
                {
                    case 0: applicablePrice = costPrice; break;
                    case 1: applicablePrice = stdPrice > 0 ? stdPrice : costPrice; break;
                    case 2: applicablePrice = dedPrice > 0 ? dedPrice : stdPrice; break;
                    case 3: applicablePrice = spePrice > 0 ? spePrice : stdPrice; break;
                    default: applicablePrice = stdPrice > 0 ? stdPrice : costPrice; break;
                }

                // 4. Duplicate Detection (Same Depot + Horse + Date + Docket)
                int duplicateCount = await connection.ExecuteScalarAsync<int>(@"
                    SELECT COUNT(*) 
                    FROM washbaytrans
                    WHERE CANCELORDER = 'N' 
                      AND DEPOTCODE = @DepotCode 
                      AND UPPER(REPLACE(HORSEREGNO, ' ', '')) = UPPER(REPLACE(@RegNo, ' ', ''))
                      AND ORDERDATE = @OrderDate
                      AND (COALESCE(DOCKET, '') = COALESCE(@Docket, '') OR @Docket IS NULL OR @Docket = '');",
                    new { DepotCode = item.DepotCode, RegNo = cleanReg, OrderDate = oDate.ToString("yyyy-MM-dd"), Docket = item.Docket?.Trim() });

                // 5. Mismatch & Unlinked Checks
                bool isUnlinked = truck == null || truck.SubCode == null || string.IsNullOrWhiteSpace(Convert.ToString(truck.SubCode));
                // The mismatch compares the invoice price parsed from the file against the depot
                // cost price, not the applicable price. A tolerance of one cent applies. Null or
                // zero parsed prices never flag: parsed 100.00 against cost 100.005 differs by
                // 0.005 and is not flagged.
                bool isPriceMismatch = item.ParsedPrice.HasValue && item.ParsedPrice.Value > 0 && Math.Abs(item.ParsedPrice.Value - costPrice) > 0.01m;

                // A missing truck leaves FleetNo, SubCode and SubName as empty strings and the
                // numeric vehicle fields as null. IsDuplicate reflects any non-cancelled order
                // with the same depot, registration and date, where a blank docket matches every
                // docket.
                results.Add(new ResolveTruckResponseItem
                {
                    Index = item.Index,
                    HorseRegNo = item.HorseRegNo,
                    FleetNo = truck?.FleetNo?.ToString() ?? "",
                    SubCode = truck?.SubCode?.ToString() ?? "",
                    SubName = truck?.SubName?.ToString() ?? "",
                    MainPriceType = mainPriceType,
                    SiteCode = truck?.SiteCode != null ? Convert.ToInt32(truck.SiteCode) : null,
                    VehTypes = truck?.VehTypes != null ? Convert.ToInt32(truck.VehTypes) : null,
                    CostGroup = truck?.CostGroup != null ? Convert.ToInt32(truck.CostGroup) : null,
                    VehGroup = truck?.VehGroup != null ? Convert.ToInt32(truck.VehGroup) : null,
                    DepotCostPrice = costPrice,
                    StdPrice = applicablePrice,
                    IsDuplicate = duplicateCount > 0,
                    IsUnlinked = isUnlinked,
                    IsPriceMismatch = isPriceMismatch,
                    Docket = item.Docket,
                    SInvNo = item.SInvNo,
                    OrderDate = oDate
                });
            }

            return Ok(results);
        }
        catch (Exception ex)
        {
            // Any query failure aborts the whole resolution with a 500; rows already resolved are
            // discarded.
            return StatusCode(500, new { message = "Failed to resolve vehicle links: " + ex.Message });
        }
    }

    /// <summary>
    /// One resolved row to commit. The nullable price fields fall back to StdPrice in ProcessBatch,
    /// and a null SubCode becomes the placeholder 999999.
    /// </summary>
    public class ProcessImportBatchItem
    {
        public string HorseRegNo { get; set; } = string.Empty;
        public string? FleetNo { get; set; }
        public string? SubCode { get; set; }
        public string? SubName { get; set; }
        public DateTime OrderDate { get; set; }
        public string? Docket { get; set; }
        public decimal DepotPrice { get; set; }
        public decimal StdPrice { get; set; }
        public decimal? InvoiceCostPrice { get; set; }
        public decimal? Amount { get; set; }
        public int? SiteCode { get; set; }
        public int? VehTypes { get; set; }
        public int? CostGroup { get; set; }
        public int? VehGroup { get; set; }
        public string? SInvNo { get; set; }
        public string? DriverName { get; set; }
        public string? Remarks { get; set; }
    }

    /// <summary>
    /// Batch-wide settings. One depot and one wash type apply to every item. The invoice flags
    /// choose whether supplier and customer invoicing run for each order, and NoSupplierCost only
    /// matters when DoSupplierInvoice is false.
    /// </summary>
    public class ProcessImportBatchRequest
    {
        public int DepotCode { get; set; }
        public int WashType { get; set; }
        public bool DoSupplierInvoice { get; set; }
        public DateTime? SupplierInvoiceDate { get; set; }
        public int? SupplierInvoicePeriod { get; set; }
        public string? SupplierCode { get; set; }
        public bool DoCustomerInvoice { get; set; }
        public DateTime? CustomerInvoiceDate { get; set; }
        public int? CustomerInvoicePeriod { get; set; }
        public bool NoSupplierCost { get; set; }
        public List<ProcessImportBatchItem> Items { get; set; } = new();
    }

    [HttpPost("process-batch")]
    public async Task<IActionResult> ProcessBatch([FromBody] ProcessImportBatchRequest request)
    {
        // These checks run before any connection is opened, so a bad request touches no data.
        if (request == null || request.Items == null || !request.Items.Any())
        {
            return BadRequest(new { message = "No valid wash order records to process." });
        }

        if (request.DepotCode <= 0)
        {
            return BadRequest(new { message = "Please select a valid Washbay Depot." });
        }

        if (request.WashType <= 0)
        {
            return BadRequest(new { message = "Please select a Wash Type." });
        }

        // The user is read once, and the same code stamps CAPTUREBY and the invoiced-by columns on
        // every row in the batch.
        var (userCode, userName) = GetCurrentUserInfo();

        try
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            // The connection is opened explicitly because the transaction begun later needs an
            // open connection.
            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
            }

            // Fetch Supplier VAT Number & verify Supplier Invoice No uniqueness
            string supVatNo = "";
            // Supplier checks happen before the transaction starts. A missing supplier, a missing
            // invoice number or an invoice number already recorded as type 'CI' for that supplier
            // rejects the whole batch with nothing written.
            if (request.DoSupplierInvoice)
            {
                if (string.IsNullOrWhiteSpace(request.SupplierCode))
                {
                    return BadRequest(new { message = "Please select a Supplier for the Supplier Invoice generation." });
                }

                // An empty VAT number later sets the supplier VAT rate to zero.
                supVatNo = await connection.ExecuteScalarAsync<string>(
                    @"SELECT COALESCE(cre_vat_no, '') FROM subgeneralinfo WHERE crnumber = @Code AND subtypes = 2 LIMIT 1;",
                    new { Code = request.SupplierCode.Trim() }) ?? "";

                // Pre-validate duplicate Supplier Invoice Nos
                foreach (var item in request.Items)
                {
                    // Every item needs its own supplier invoice number when supplier invoicing is
                    // requested. The first item without one stops validation and names its
                    // registration and docket.
                    if (string.IsNullOrWhiteSpace(item.SInvNo))
                    {
                        string docketDesc = item.Docket ?? "N/A";
                        return BadRequest(new { message = $"Missing Supplier Invoice No for Registration {item.HorseRegNo} (Docket: {docketDesc})." });
                    }

                    // Invoice numbers are checked only against existing audit records, one query
                    // per item. Two items in the same batch that share a number are not compared
                    // with each other here.
                    int audCount = await connection.ExecuteScalarAsync<int>(
                        @"SELECT COUNT(*) FROM audittrans WHERE account = @Account AND tranno = @TranNo AND trantype = 'CI';",
                        new { Account = request.SupplierCode.Trim(), TranNo = item.SInvNo.Trim() });

                    if (audCount > 0)
                    {
                        return BadRequest(new { message = $"Supplier Invoice No '{item.SInvNo}' already exists in audit records for Supplier '{request.SupplierCode}'." });
                    }
                }
            }

            // The company VAT number decides whether customer invoices carry VAT, using the same
            // empty-means-zero rule as the supplier side.
            string? companyVat = await connection.ExecuteScalarAsync<string>(
                @"SELECT COALESCE(companyvat, '') FROM companyinfo LIMIT 1;");

            // All order writes, invoicing updates, audit syncing and archiving share this
            // transaction, so a failure on any item undoes the whole batch.
            using var transaction = connection.BeginTransaction();
            try
            {
                // Fetch current maximum order number inside the transaction
                int maxOrderNo = await connection.ExecuteScalarAsync<int>(
                    @"SELECT COALESCE(MAX(ORDERNO), 0) FROM washbaytrans;", null, transaction);

                // The maximum order number above is read once; new numbers are then assigned by
                // counting up locally. For example, a max of 500 and three new items give 501, 502
                // and 503. existingUpdatedCount covers both skipped invoiced orders and updated
                // uninvoiced ones.
                int importedCount = 0;
                int existingUpdatedCount = 0;
                var createdOrderNos = new List<int>();

                foreach (var item in request.Items)
                {
                    DateTime orderDate = item.OrderDate;
                    // Unlike resolve-trucks, only outer whitespace is trimmed before storing. The
                    // duplicate query still compares with spaces removed and case ignored.
                    string cleanReg = item.HorseRegNo.Trim();
                    // A null SubCode becomes 999999, which later excludes the row from customer
                    // invoicing. A whitespace-only SubCode becomes an empty string and is excluded
                    // as well.
                    string subCode = item.SubCode?.Trim() ?? "999999";
                    string docket = item.Docket?.Trim() ?? "";
                    decimal depotPrice = item.DepotPrice;
                    // Both the invoice cost and the amount default to StdPrice, which after
                    // resolution holds the price chosen by the customer's price type.
                    decimal invoiceCostPrice = item.InvoiceCostPrice ?? item.StdPrice;
                    decimal amount = item.Amount ?? item.StdPrice;

                    // 1. DUPLICATE DETECTION (Registration + Date + Docket + Depot)
                    var existingOrders = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                            SELECT ORDERNO, CINVOICED, SINVOICED 
                            FROM washbaytrans 
                            WHERE DEPOTCODE = @DepotCode 
                              AND UPPER(REPLACE(HORSEREGNO, ' ', '')) = UPPER(REPLACE(@RegNo, ' ', '')) 
                              AND ORDERDATE = @OrderDate 
                              AND (COALESCE(DOCKET, '') = COALESCE(@Docket, '') OR @Docket = '')
                              AND CANCELORDER = 'N'
                            LIMIT 1;",
                        new { DepotCode = request.DepotCode, RegNo = cleanReg, OrderDate = orderDate.ToString("yyyy-MM-dd"), Docket = docket }, transaction);

                    // An existing non-cancelled order that is already customer- or
                    // supplier-invoiced is left alone. It is counted as existing and skips the
                    // invoicing, audit sync and archive steps. The docket is never null here, so
                    // an empty docket matches any stored docket.
                    if (existingOrders != null && (existingOrders.CINVOICED?.ToString() == "Y" || existingOrders.SINVOICED?.ToString() == "Y"))
                    {
                        // Already invoiced order exists for this wash; leave it untouched
                        existingUpdatedCount++;
                        continue;
                    }

                    int activeOrderNo;

                    // An uninvoiced match is updated in place instead of inserted. Rows inserted
                    // earlier in this same transaction are visible to this lookup, so a repeated
                    // item in the batch updates the order created for its first occurrence.
                    if (existingOrders != null && existingOrders.CINVOICED?.ToString() != "Y" && existingOrders.SINVOICED?.ToString() != "Y")
                    {
                        activeOrderNo = Convert.ToInt32(existingOrders.ORDERNO);

                        // Only prices, customer code and capture fields are refreshed. Fleet,
                        // docket, driver, vehicle fields and the wash-type link stay as they were
                        // first captured.
                        existingUpdatedCount++;

                        // Update existing active order (non-invoiced)
                        await connection.ExecuteAsync(@"
                                UPDATE washbaytrans SET 
                                    SUBCODE = @SubCode,
                                    DEPOTPRICE = @DepotPrice,
                                    AMOUNT = @Amount,
                                    INVOICECOSTPRICE = @InvoiceCostPrice,
                                    ORDERCOSTPRICE = @DepotPrice,
                                    BATCHIMPORT = 'Y',
                                    CAPTUREBY = @UserCode
                                WHERE ORDERNO = @OrderNo;",
                            new
                            {
                                SubCode = subCode,
                                DepotPrice = depotPrice,
                                Amount = amount,
                                InvoiceCostPrice = invoiceCostPrice,
                                UserCode = userCode,
                                OrderNo = activeOrderNo
                            }, transaction);
                    }
                    else
                    {
                        // Generate next order number
                        maxOrderNo += 1;
                        // The new order number is recorded before the insert, and each new order
                        // also gets a washordertypes row linking it to the batch wash type and
                        // depot.
                        activeOrderNo = maxOrderNo;
                        importedCount++;
                        createdOrderNos.Add(activeOrderNo);

                        // Insert into washbaytrans
                        await connection.ExecuteAsync(@"
                                INSERT INTO washbaytrans (
                                    ORDERNO, HORSEREGNO, FLEETNO, ORDERDATE, MANUALTRAN,
                                    DEPOTCODE, DEPOTPRICE, AMOUNT, SUBCODE, CAPTUREDATETIME,
                                    DOCKET, INVOICECOSTPRICE, ORDERCOSTPRICE, DRVNAME,
                                    VEHTYPES, SITECODE, COSTGROUP, VEHGROUP,
                                    BATCHIMPORT, CINVOICED, SINVOICED, CANCELORDER,
                                    CAPTUREBY, SUPPLIERCODE, SINVNO, REASON
                                ) VALUES (
                                    @OrderNo, @HorseRegNo, @FleetNo, @OrderDate, 'N',
                                    @DepotCode, @DepotPrice, @Amount, @SubCode, NOW(),
                                    @Docket, @InvoiceCostPrice, @DepotPrice, @DrvName,
                                    @VehTypes, @SiteCode, @CostGroup, @VehGroup,
                                    'Y', 'N', 'N', 'N',
                                    @UserCode, @SupplierCode, @SInvNo, @Remarks
                                );",
                            new
                            {
                                OrderNo = activeOrderNo,
                                HorseRegNo = cleanReg,
                                FleetNo = item.FleetNo?.Trim() ?? cleanReg,
                                OrderDate = orderDate.ToString("yyyy-MM-dd"),
                                DepotCode = request.DepotCode,
                                DepotPrice = depotPrice,
                                Amount = amount,
                                SubCode = subCode,
                                Docket = docket,
                                InvoiceCostPrice = invoiceCostPrice,
                                DrvName = item.DriverName?.Trim() ?? "",
                                VehTypes = item.VehTypes ?? 0,
                                SiteCode = item.SiteCode ?? 0,
                                CostGroup = item.CostGroup ?? 0,
                                VehGroup = item.VehGroup ?? 0,
                                UserCode = userCode,
                                SupplierCode = request.SupplierCode?.Trim() ?? "",
                                SInvNo = item.SInvNo?.Trim() ?? "",
                                Remarks = item.Remarks?.Trim() ?? "BATCH_IMPORT"
                            }, transaction);

                        // Insert into washordertypes (Map order to selected Wash Type)
                        await connection.ExecuteAsync(@"
                                INSERT INTO washordertypes (orderno, washtype, depotcode) 
                                VALUES (@OrderNo, @WashType, @DepotCode);",
                            new { OrderNo = activeOrderNo, WashType = request.WashType, DepotCode = request.DepotCode }, transaction);
                    }

                    // 2. HANDLE SUPPLIER INVOICED (Full Workflow)
                    if (request.DoSupplierInvoice)
                    {
                        // Supplier invoicing runs for both new and updated orders. Date and period
                        // default to today and today's yyyymm when the request leaves them empty.
                        DateTime sDate = request.SupplierInvoiceDate ?? DateTime.Today;
                        int sPeriod = request.SupplierInvoicePeriod ?? (sDate.Year * 100 + sDate.Month);
                        string sinvNo = item.SInvNo?.Trim() ?? "";

                        // VAT is 15 percent when the supplier has a VAT number, else zero, and it
                        // is charged on the depot price. Example: 200.00 gives VAT 30.00 and an
                        // inclusive total of 230.00, with VAT rounded to cents.
                        decimal supVatPerc = !string.IsNullOrWhiteSpace(supVatNo) ? 15.00m : 0.00m;
                        decimal suppCost = depotPrice;
                        decimal suppVatAmt = Math.Round(suppCost * (supVatPerc / 100m), 2);
                        decimal suppTotal = suppCost + suppVatAmt;

                        await connection.ExecuteAsync(@"
                                UPDATE washbaytrans SET 
                                    ORDERCOMP = 'Y',
                                    SINVOICED = 'Y',
                                    SINVDATE = @SInvDate,
                                    SINVPERIOD = @SInvPeriod,
                                    SINVOICEDBY = @UserCode,
                                    SUPPLIERCODE = @SupplierCode,
                                    SINVNO = @SInvNo,
                                    SINVEXCL = @SInvExcl,
                                    SINVVAT = @SInvVat,
                                    SINVINCL = @SInvIncl,
                                    SVATPERC = @SVatPerc
                                WHERE ORDERNO = @OrderNo;",
                            new
                            {
                                SInvDate = sDate.ToString("yyyy-MM-dd"),
                                SInvPeriod = sPeriod,
                                UserCode = userCode,
                                SupplierCode = request.SupplierCode?.Trim(),
                                SInvNo = sinvNo,
                                SInvExcl = suppCost,
                                SInvVat = suppVatAmt,
                                SInvIncl = suppTotal,
                                SVatPerc = supVatPerc,
                                OrderNo = activeOrderNo
                            }, transaction);
                    }
                    else if (request.NoSupplierCost)
                    {
                        // Capture Only mode -> Mark as Supplier Invoiced
                        await connection.ExecuteAsync(
                            @"UPDATE washbaytrans SET SINVOICED = 'Y', SINVOICEDBY = @UserCode WHERE ORDERNO = @OrderNo;",
                            new { UserCode = userCode, OrderNo = activeOrderNo }, transaction);
                    }

                    // 3. HANDLE CUSTOMER INVOICED (Full Workflow)
                    if (request.DoCustomerInvoice && subCode != "999999" && subCode != "0" && !string.IsNullOrWhiteSpace(subCode))
                    {
                        // Customer invoicing applies only to orders with a real customer code, and
                        // it also sets the customer date and period defaults.
                        DateTime cDate = request.CustomerInvoiceDate ?? DateTime.Today;
                        int cPeriod = request.CustomerInvoicePeriod ?? (cDate.Year * 100 + cDate.Month);

                        // Each customer-invoiced order gets its own invoice number.
                        string cinvNo = string.Empty;
                        string wbPrefix = "WBI";

                        // The sequence service supplies the invoice number when it is present. If
                        // it is absent or throws, the number is WBI plus the order number padded
                        // to six digits, so order 1234 gives WBI001234.
                        if (_documentSequenceService != null)
                        {
                            try
                            {
                                cinvNo = await _documentSequenceService.GetNextDocumentNumberAsync(
                                    "DI", wbPrefix, 1, 6, "Depot & Toll");
                            }
                            catch
                            {
                                // Fallback to direct sequence string if autonumbering service fails
                                cinvNo = $"{wbPrefix}{activeOrderNo:D6}";
                            }
                        }
                        else
                        {
                            // Direct sequence string fallback
                            cinvNo = $"{wbPrefix}{activeOrderNo:D6}";
                        }

                        // Customer VAT applies to the invoice cost price, not the depot price.
                        // Example: 180.00 with a company VAT number gives 27.00 VAT and 207.00
                        // inclusive.
                        decimal custVatPerc = !string.IsNullOrWhiteSpace(companyVat) ? 15.00m : 0.00m;
                        decimal custCost = invoiceCostPrice;
                        decimal custVatAmt = Math.Round(custCost * (custVatPerc / 100m), 2);
                        decimal custTotal = custCost + custVatAmt;

                        await connection.ExecuteAsync(@"
                                UPDATE washbaytrans SET 
                                    CINVOICED = 'Y',
                                    CINVNO = @CInvNo,
                                    CINVDATE = @CInvDate,
                                    CINVPERIOD = @CInvPeriod,
                                    CINVOICEDBY = @UserCode,
                                    CINVEXCL = @CInvExcl,
                                    CINVVAT = @CInvVat,
                                    CINVINCL = @CInvIncl,
                                    CVATPERC = @CVatPerc
                                WHERE ORDERNO = @OrderNo;",
                            new
                            {
                                CInvNo = cinvNo,
                                CInvDate = cDate.ToString("yyyy-MM-dd"),
                                CInvPeriod = cPeriod,
                                UserCode = userCode,
                                CInvExcl = custCost,
                                CInvVat = custVatAmt,
                                CInvIncl = custTotal,
                                CVatPerc = custVatPerc,
                                OrderNo = activeOrderNo
                            }, transaction);

                        // Queue Wash Bay invoice for auto email
                        await connection.ExecuteAsync(@"
                                INSERT INTO autoemailwashbay (InvoiceNo, OrderNo, Subcode) 
                                VALUES (@InvoiceNo, @OrderNo, @Subcode);",
                            new { InvoiceNo = cinvNo, OrderNo = activeOrderNo, Subcode = subCode }, transaction);
                    }

                    // 4. SYNC AUDIT TRANSACTION
                    if (request.DoSupplierInvoice || request.DoCustomerInvoice)
                    {
                        await WashbaysController.SyncWashbayAuditTransAsync(connection, activeOrderNo, userCode, transaction);
                    }

                    // 5. ARCHIVE ORDER TRANSACTION COPY
                    await WashbaysController.ArchiveWashbayOrderToHistAsync(connection, transaction, activeOrderNo);
                }

                // The commit runs only after every item succeeds; the audit log below is written
                // after it, outside the transaction.
                transaction.Commit();

                // Logs one summary entry per batch, keyed by depot code, with counts of new and
                // existing orders rather than per-order detail.
                await _auditService.LogAsync(
                    "washbaytrans",
                    request.DepotCode.ToString(),
                    "IMPORT_WASHBAY_ORDERS",
                    HttpContext,
                    null,
                    new { request.DepotCode, request.WashType, ImportedNew = importedCount, UpdatedExisting = existingUpdatedCount },
                    $"Imported {importedCount} new washbay order(s) and updated {existingUpdatedCount} existing record(s) for Depot #{request.DepotCode}",
                    userCode,
                    userName);

                // totalProcessed counts invoiced orders that were skipped as well as those
                // actually updated, because both increment existingUpdatedCount.
                return Ok(new
                {
                    success = true,
                    importedNew = importedCount,
                    updatedExisting = existingUpdatedCount,
                    totalProcessed = importedCount + existingUpdatedCount,
                    message = $"Import Completed for {importedCount} Wash Orders. {existingUpdatedCount} Wash Orders Already Existed / Updated."
                });
            }
            catch
            {
                // Rolls back all writes for the batch, then rethrows so the outer handler returns
                // a 500 with the error message.
                transaction.Rollback();
                throw;
            }
        }
        catch (Exception ex)
        {
            // Errors before the transaction, such as a failed supplier VAT lookup, also end here,
            // and nothing has been written in that case.
            return StatusCode(500, new { message = "Error processing wash order import: " + ex.Message });
        }
    }
}
