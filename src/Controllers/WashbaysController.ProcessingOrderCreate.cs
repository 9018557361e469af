/*
 * Turns a batch of washbay orders from the request into local washbay transaction rows. Each
 * selected order has its customer and supplier amounts worked out with a VAT rate for its date.
 * Then either a new row is inserted, with its wash types, or an existing row is overwritten, all
 * inside one database transaction. Only after commit does each touched order number go through the
 * audit sync and the history archive. The private helpers look up date-bound tariff prices and VAT
 * rates with fallbacks, read an invoice prefix, and unwrap an external JSON order payload, and the
 * nested classes are the request and response shapes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class WashbaysController : ControllerBase
{
    /// <summary>
    /// Handles a batch POST of washbay orders and returns 400 when nothing usable was sent. It
    /// returns 500 with a generic message when any database step fails, and otherwise returns 200
    /// with counts and the order numbers it created or updated. A created order gets its number
    /// from the database, while an updated order keeps the LocalOrder it came with.
    /// </summary>
    [HttpPost("processing/create-orders")]
    public async Task<IActionResult> CreateProcessingOrders([FromBody] ProcessWashbayOrdersBatchRequest request)
    {
        // A null body, a null list and an empty list are all rejected the same way, before any
        // connection is opened.
        if (request == null || request.Orders == null || request.Orders.Count == 0)
            return BadRequest(new { message = "No orders were provided for processing." });

        // Only orders whose Iu flag is true are processed, and the rest are dropped silently. For
        // example, 3 orders with Iu set on 2 gives 2 orders to process.
        var selectedOrders = request.Orders.Where(o => o.Iu).ToList();
        if (selectedOrders.Count == 0)
            return BadRequest(new { message = "No valid orders were selected (IU is unchecked)." });

        // The batch-level supplier code is trimmed once here and then applies to every order. A
        // null code becomes "", which later makes each order fall back to its own SubCode.
        var supplierCode = (request.SupplierCode ?? "").Trim();

        // Get current user identity
        var (userCode, _) = GetCurrentUserInfo();

        // userCode from the current identity is stamped as CAPTUREBY on inserts and handed to the
        // audit sync after commit.
        try
        {
            // The connection is disposed when the outer try block exits, so the post-commit syncs
            // below must finish before the method returns.
            using var connection = _dbConnectionFactory.CreateConnection();
            // BeginTransaction needs an open connection, so a factory that hands back a closed
            // connection is opened here.
            if (connection.State != ConnectionState.Open)
                connection.Open();

            // These two lists are built up during the loop, but nothing is done with them until
            // after commit. That way the audit and history steps only see orders that were
            // actually written.
            var createdOrders = new List<int>();
            var updatedOrders = new List<int>();

            // One transaction covers every insert and update in the batch. A failure on any order
            // rolls back all of them, including orders that were already handled earlier in the
            // loop.
            using var transaction = connection.BeginTransaction();
            try
            {
                // Orders are handled one after another, and each one makes its own VAT and truck
                // lookups.
                foreach (var ord in selectedOrders)
                {
                    // Read VAT Percentage from the database dynamically based on the order's date
                    var orderDate = ord.OrderDate ?? DateTime.Today;
                    // The VAT rate comes from the order's own date, so orders in the same batch
                    // that fall in different VAT periods can get different rates. When OrderDate
                    // is null, today's date is used.
                    decimal vatPerc = await GetVatPercAsync(connection, orderDate);

                    // Resolve truck details
                    var truckDetails = await GetTruckInfoDetailsAsync(connection, ord.RegNo ?? "");

                    // Customer Invoice Math
                    decimal cInvExcl = ord.AmountExcl;
                    // A positive AmountVat from the caller is kept as is. Otherwise VAT is worked
                    // out from the excl amount and rounded to 2 places. For example, excl 100 at
                    // 15% gives 15.00, and excl 10.75 gives 1.6125, which rounds to 1.61.
                    decimal cInvVat = ord.AmountVat > 0 ? ord.AmountVat : Math.Round(cInvExcl * (vatPerc / 100m), 2);
                    // The caller's incl amount is likewise kept when it is positive. Otherwise it
                    // is excl plus VAT, so 100 + 15.00 gives 115.00. A caller can send an incl
                    // that does not equal excl plus VAT, and it is stored as given.
                    decimal cInvIncl = ord.AmountIncl > 0 ? ord.AmountIncl : (cInvExcl + cInvVat);

                    // Supplier Invoice Math
                    decimal sInvExcl = ord.SubPrice;
                    // The supplier side always works out its VAT from SubPrice and the looked-up
                    // rate, and ignores any VAT the caller sent. Math.Round's default banker's
                    // rounding applies, so a VAT of exactly 0.075 becomes 0.08.
                    decimal sInvVat = Math.Round(sInvExcl * (vatPerc / 100m), 2);
                    // For example, a SubPrice of 80 at 15% gives a VAT of 12.00 and an incl of
                    // 92.00.
                    decimal sInvIncl = sInvExcl + sInvVat;

                    // Resolve supplier documents dynamically
                    string sInvNo = ord.SupplierOrder > 0 ? ord.SupplierOrder.ToString() : (ord.InvoiceNo ?? "");

                    // A LocalOrder of zero or less means the order has no local row yet, so a row
                    // is inserted. A positive value is treated as an existing order number to
                    // overwrite.
                    if (ord.LocalOrder <= 0)
                    {
                        // --- INSERT NEW LOCAL ORDER ---
                        var insertSql = @"
                                INSERT INTO washbaytrans
                                (
                                    HORSEREGNO, FLEETNO, ORDERDATE, MANUALTRAN, DEPOTCODE,
                                    DEPOTPRICE, AMOUNT, SUBCODE, CAPTUREDATETIME, CAPTUREBY, CANCELORDER,
                                    PASTELREF, CINVOICED, CINVEXCL, CINVVAT, CINVINCL,
                                    CVATPERC, SINVOICED, SINVEXCL, SINVVAT,
                                    SINVINCL, SVATPERC, ORDERCOMP, SUPPLIERCODE, ORDERCOSTPRICE, INVOICECOSTPRICE,
                                    VEHTYPES, COSTGROUP, VEHGROUP
                                )
                                VALUES
                                (
                                    @HorseRegNo, @FleetNo, @OrderDate, 'N', @DepotCode,
                                    @DepotPrice, @Amount, @SubCode, @CaptureDateTime, @CaptureBy, 'N',
                                    @PastelRef, 'N', @CInvExcl, @CInvVat, @CInvIncl,
                                    @CVatPerc, 'N', @SInvExcl, @SInvVat,
                                    @SInvIncl, @SVatPerc, 'N', @SupplierCode, @OrderCostPrice, @InvoiceCostPrice,
                                    @VehTypes, @CostGroup, @VehGroup
                                );
                                SELECT LAST_INSERT_ID();";

                        int newOrderNo = await connection.ExecuteScalarAsync<int>(insertSql, new
                        {
                            HorseRegNo = ord.RegNo ?? "",
                            FleetNo = truckDetails.FleetNo,
                            OrderDate = orderDate,
                            DepotCode = ord.LocalDepot,
                            DepotPrice = ord.SubPrice,
                            Amount = ord.SubPrice,
                            SubCode = ord.SubCode ?? "",
                            CaptureDateTime = DateTime.Now,
                            CaptureBy = userCode,
                            PastelRef = sInvNo,
                            ControllerNotification = (string?)null,
                            AControllerNotification = (string?)null,
                            ControllerTelegramId = (long?)null,
                            AControllerTelegramId = (long?)null,
                            CInvExcl = cInvExcl,
                            CInvVat = cInvVat,
                            CInvIncl = cInvIncl,
                            CVatPerc = vatPerc,
                            SInvExcl = sInvExcl,
                            SInvVat = sInvVat,
                            SInvIncl = sInvIncl,
                            SVatPerc = vatPerc,
                            SupplierCode = !string.IsNullOrWhiteSpace(supplierCode) ? supplierCode : (ord.SubCode ?? "SUPPLIER"),
                            OrderCostPrice = ord.AmountExcl,
                            InvoiceCostPrice = ord.AmountExcl,
                            VehTypes = truckDetails.VehType,
                            CostGroup = truckDetails.CostGroup,
                            VehGroup = truckDetails.VehGroup
                        }, transaction: transaction);

                        // Insert order types into WASHORDERTYPES
                        if (ord.Types != null && ord.Types.Count > 0)
                        {
                            // One washordertypes row is written per entry, all under the new order
                            // number and the order's depot. An empty or null Types list leaves the
                            // order with no type rows. Duplicate entries are written as duplicate
                            // rows.
                            foreach (var t in ord.Types)
                            {
                                // This runs inside the batch transaction, so the type rows are
                                // rolled back together with their order if a later order fails.
                                await connection.ExecuteAsync(@"
                                    INSERT INTO washordertypes (ORDERNO, WASHTYPE, DEPOTCODE)
                                    VALUES (@OrderNo, @WashType, @DepotCode);",
                                    new { OrderNo = newOrderNo, WashType = t.LocalWashType, DepotCode = ord.LocalDepot },
                                    transaction: transaction);
                            }
                        }

                        // The new number is recorded here for the audit and history steps after
                        // commit.
                        createdOrders.Add(newOrderNo);
                    }
                    else
                    {
                        // --- UPDATE EXISTING LOCAL ORDER BY ORDERNO MATCH ---
                        var updateSql = @"
                                    UPDATE washbaytrans SET
                                        ORDERDATE = @OrderDate,
                                        DEPOTPRICE = @DepotPrice,
                                        AMOUNT = @Amount,
                                        SUBCODE = @SubCode,
                                        CAPTUREDATETIME = @CaptureDateTime,
                                        CANCELORDER = 'N',
                                        CINVOICED = 'N',
                                        CINVEXCL = @CInvExcl,
                                        CINVVAT = @CInvVat,
                                        CINVINCL = @CInvIncl,
                                        CVATPERC = @CVatPerc,
                                        SINVOICED = 'N',
                                        SINVEXCL = @SInvExcl,
                                        SINVVAT = @SInvVat,
                                        SINVINCL = @SInvIncl,
                                        SVATPERC = @SVatPerc,
                                        ORDERCOMP = 'N',
                                        SUPPLIERCODE = @SupplierCode,
                                        ORDERCOSTPRICE = @OrderCostPrice,
                                        INVOICECOSTPRICE = @InvoiceCostPrice,
                                        controllernotification = @ControllerNotification,
                                        acontrollernotification = @AControllerNotification,
                                        controller_telegram_id = @ControllerTelegramId,
                                        acontroller_telegram_id = @AControllerTelegramId,
                                        VEHTYPES = @VehTypes,
                                        COSTGROUP = @CostGroup,
                                        VEHGROUP = @VehGroup,
                                        pastelref = @PastelRef
                                    WHERE orderno = @OrderNo;";

                        // The update matches on the given order number. It resets the cancel,
                        // invoiced and completed flags to 'N', recomputes all amounts, and clears
                        // the four controller notification columns. It does not touch the horse
                        // registration, fleet number, depot or capture user, and it leaves the
                        // washordertypes rows for that order unchanged.
                        await connection.ExecuteAsync(updateSql, new
                        {
                            OrderDate = orderDate,
                            DepotPrice = ord.SubPrice,
                            Amount = ord.SubPrice,
                            SubCode = ord.SubCode ?? "",
                            CaptureDateTime = DateTime.Now,
                            CInvExcl = cInvExcl,
                            CInvVat = cInvVat,
                            CInvIncl = cInvIncl,
                            CVatPerc = vatPerc,
                            SInvExcl = sInvExcl,
                            SInvVat = sInvVat,
                            SInvIncl = sInvIncl,
                            SVatPerc = vatPerc,
                            SupplierCode = !string.IsNullOrWhiteSpace(supplierCode) ? supplierCode : (ord.SubCode ?? "SUPPLIER"),
                            OrderCostPrice = ord.AmountExcl,
                            InvoiceCostPrice = ord.AmountExcl,
                            ControllerNotification = (string?)null,
                            AControllerNotification = (string?)null,
                            ControllerTelegramId = (long?)null,
                            AControllerTelegramId = (long?)null,
                            VehTypes = truckDetails.VehType,
                            CostGroup = truckDetails.CostGroup,
                            VehGroup = truckDetails.VehGroup,
                            PastelRef = sInvNo,
                            OrderNo = ord.LocalOrder
                        }, transaction: transaction);

                        // The caller's LocalOrder is recorded as updated whatever number of rows
                        // the UPDATE matched.
                        updatedOrders.Add(ord.LocalOrder);
                    }
                }

                // The commit comes before the syncs, so the audit and history rows are built from
                // data that is already committed.
                transaction.Commit();

                // Handle independent post-transaction syncs outside the open transaction
                foreach (var newOrderNo in createdOrders)
                {
                    // These calls pass null for the transaction, so each runs on its own after
                    // commit. A failure here is not undone by the rollback below.
                    await SyncWashbayAuditTransAsync(connection, newOrderNo, userCode, null);
                    // Each created order is archived to history right after its audit sync, which
                    // keeps audit before archive for every order.
                    await ArchiveWashbayOrderToHistAsync(connection, null, newOrderNo, null);
                }
                // Updated orders take the same audit-then-archive path as created orders, after
                // all the created ones.
                foreach (var updatedOrderNo in updatedOrders)
                {
                    await SyncWashbayAuditTransAsync(connection, updatedOrderNo, userCode, null);
                    await ArchiveWashbayOrderToHistAsync(connection, null, updatedOrderNo, null);
                }

                // The message total is created plus updated. For example, 2 created and 3 updated
                // gives "5 washbay order(s) (2 created, 3 updated)".
                return Ok(new
                {
                    success = true,
                    message = $"Successfully processed {createdOrders.Count + updatedOrders.Count} washbay order(s) ({createdOrders.Count} created, {updatedOrders.Count} updated).",
                    created = createdOrders.Count,
                    updated = updatedOrders.Count,
                    createdOrders,
                    updatedOrders
                });
            }
            catch
            {
                // This undoes every insert and update in the batch when any statement in the loop
                // throws.
                transaction.Rollback();
                // Rethrowing sends the error to the outer handler, which turns it into the 500
                // response.
                throw;
            }
        }
        catch (Exception ex)
        {
            // Every failure, whether in connecting, in the batch or in the syncs, gets the same
            // fixed message, and the exception details are not returned.
            return StatusCode(500, new { message = "Failed to create washbay orders." });
        }
    }

    /// <summary>
    /// Looks up the price of a wash type at a depot for a date. With isCostPrice it reads COSTPRICE
    /// from the main price list. Otherwise it tries the subcontractor price list for subCode and
    /// then the main list's first non-null of DEBSUBPRICE, STDPRICE and COSTPRICE. Each list is
    /// searched first for a row whose date range covers orderDate, then for any row at all. The
    /// result is 0 when nothing matches.
    /// </summary>
    private async Task<decimal> GetWashbayTariffPriceAsync(IDbConnection connection, string? subCode, int depotCode, int washType, DateTime orderDate, bool isCostPrice)
    {
        // A depot or wash type of zero or less never hits the database and prices at 0.
        if (depotCode <= 0 || washType <= 0) return 0m;

        // None of the queries here pass a transaction.
        if (isCostPrice)
        {
            // A NULL TODATE counts as open-ended, so such a row covers any date on or after its
            // FROMDATE. When several rows match, MySQL sorts NULLs last under DESC, so a row with
            // a set TODATE ranks ahead of an open-ended one.
            var costRow = await connection.QueryFirstOrDefaultAsync<decimal?>(@"
                    SELECT COSTPRICE 
                    FROM washbay_pricelist 
                    WHERE DEPOTCODE = @DepotCode 
                      AND WASHTYPE = @WashType 
                      AND @OrderDate >= FROMDATE 
                      AND (@OrderDate <= TODATE OR TODATE IS NULL)
                    ORDER BY TODATE DESC, FROMDATE DESC 
                    LIMIT 1;",
                new { DepotCode = depotCode, WashType = washType, OrderDate = orderDate });
            // A matching row with a NULL COSTPRICE reads as no value and falls through to the
            // undated search.
            if (costRow.HasValue) return costRow.Value;

            // The fallback drops the date filter entirely. An order dated outside every range
            // still gets a price, namely the row with the latest TODATE.
            var costRowFallback = await connection.QueryFirstOrDefaultAsync<decimal?>(@"
                    SELECT COSTPRICE 
                    FROM washbay_pricelist 
                    WHERE DEPOTCODE = @DepotCode 
                      AND WASHTYPE = @WashType 
                    ORDER BY TODATE DESC, FROMDATE DESC 
                    LIMIT 1;",
                new { DepotCode = depotCode, WashType = washType });
            // With no row at all for this depot and wash type, the cost price is 0.
            return costRowFallback ?? 0m;
        }
        else
        {
            // A blank or null subCode skips the subcontractor list and goes straight to the
            // standard list.
            if (!string.IsNullOrWhiteSpace(subCode))
            {
                // Any error reading the subcontractor list is swallowed, so the lookup falls back
                // to the standard price instead of failing.
                try
                {
                    // The date range rules here are the same as in the cost lookup, with SUBCODE
                    // added to the match.
                    var subRow = await connection.QueryFirstOrDefaultAsync<decimal?>(@"
                            SELECT SUBPRICE 
                            FROM washbay_subpricelist 
                            WHERE SUBCODE = @SubCode 
                              AND DEPOTCODE = @DepotCode 
                              AND WASHTYPE = @WashType 
                              AND @OrderDate >= FROMDATE 
                              AND (@OrderDate <= TODATE OR TODATE IS NULL)
                            ORDER BY TODATE DESC, FROMDATE DESC 
                            LIMIT 1;",
                        new { SubCode = subCode, DepotCode = depotCode, WashType = washType, OrderDate = orderDate });
                    // The subcontractor path has no undated fallback. Outside every subcontractor
                    // date range, the standard list is used.
                    if (subRow.HasValue) return subRow.Value;
                }
                catch { }
            }

            // COALESCE takes the first non-null column. For example, a row with DEBSUBPRICE NULL
            // and STDPRICE 250 gives 250. Because COALESCE ends in 0, a matching row never returns
            // null.
            var stdRow = await connection.QueryFirstOrDefaultAsync<decimal?>(@"
                    SELECT COALESCE(DEBSUBPRICE, STDPRICE, COSTPRICE, 0) 
                    FROM washbay_pricelist 
                    WHERE DEPOTCODE = @DepotCode 
                      AND WASHTYPE = @WashType 
                      AND @OrderDate >= FROMDATE 
                      AND (@OrderDate <= TODATE OR TODATE IS NULL)
                    ORDER BY TODATE DESC, FROMDATE DESC 
                    LIMIT 1;",
                new { DepotCode = depotCode, WashType = washType, OrderDate = orderDate });
            // A value is missing here only when no dated row matched. A row whose price columns
            // are all NULL returns 0 and stops the search.
            if (stdRow.HasValue) return stdRow.Value;

            // The same undated fallback as the cost path, ordered the same way.
            var stdRowFallback = await connection.QueryFirstOrDefaultAsync<decimal?>(@"
                    SELECT COALESCE(DEBSUBPRICE, STDPRICE, COSTPRICE, 0) 
                    FROM washbay_pricelist 
                    WHERE DEPOTCODE = @DepotCode 
                      AND WASHTYPE = @WashType 
                    ORDER BY TODATE DESC, FROMDATE DESC 
                    LIMIT 1;",
                new { DepotCode = depotCode, WashType = washType });
            // With no price row at all for the depot and wash type, the result is 0.
            return stdRowFallback ?? 0m;
        }
    }

    /// <summary>
    /// Returns the VAT percentage whose range covers orderDate. The latest FROMDATE wins when
    /// ranges overlap, and a NULL todate means open-ended.
    /// </summary>
    private async Task<decimal> GetVatPercAsync(IDbConnection connection, DateTime orderDate)
    {
        // Any query error is swallowed, so a missing table or a broken query gives the default
        // rate instead of an exception.
        try
        {
            // This query runs without a transaction argument.
            var vat = await connection.QueryFirstOrDefaultAsync<decimal?>(@"
                    SELECT vatpercentage 
                    FROM vattable 
                    WHERE @OrderDate >= fromdate 
                      AND (@OrderDate <= todate OR todate IS NULL)
                    ORDER BY fromdate DESC 
                    LIMIT 1;", new { OrderDate = orderDate });
            // A stored rate of zero or less is ignored, so a 0% row still gives 15.00.
            if (vat.HasValue && vat.Value > 0) return vat.Value;
        }
        catch { }
        // The fixed rate used when there is no row, no positive rate, or an error. The request
        // defaults below use the same 15.00 value.
        return 15.00m;
    }

    /// <summary>
    /// Reads the invoice prefix for a transaction type from the invoicenumber table and falls back
    /// to defaultPrefix.
    /// </summary>
    private static async Task<string> GetInvoicePrefixAsync(IDbConnection connection, string tranType, string defaultPrefix)
    {
        try
        {
            // With more than one row for the type, the database decides which one LIMIT 1 returns.
            var prefix = await connection.QueryFirstOrDefaultAsync<string>("SELECT PREFIX FROM invoicenumber WHERE TRANTYPE = @TranType LIMIT 1;", new { TranType = tranType });
            // Whitespace-only prefixes count as missing, and a prefix that is found is trimmed.
            // For example, " INV " becomes "INV".
            if (!string.IsNullOrWhiteSpace(prefix))
                return prefix.Trim();
        }
        catch { }
        // Reached on no row, a blank prefix or any error.
        return defaultPrefix;
    }


    /// <summary>
    /// Accepts three shapes of external washbay JSON. The first is an object whose "result" array
    /// starts with a JSON string, which is parsed again. The second is such an array starting with
    /// an object. The third is a plain response object. It returns null on blank input or any parse
    /// failure.
    /// </summary>
    private static ExternalWashbayApiResponse? ParseDataSnapWashbayOrders(string jsonString)
    {
        // Blank input is rejected before parsing, so JsonDocument never sees an empty string.
        if (string.IsNullOrWhiteSpace(jsonString)) return null;
        try
        {
            // The JsonDocument is disposed at the end of the try block. Every value taken from it
            // is either copied into a string or deserialized before then.
            using var document = JsonDocument.Parse(jsonString);
            var root = document.RootElement;
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("result", out var resultProp) && resultProp.ValueKind == JsonValueKind.Array)
            {
                // An empty result array yields a default element whose ValueKind is Undefined.
                // Neither branch matches, so the whole document is then deserialized as a plain
                // response.
                var firstResult = resultProp.EnumerateArray().FirstOrDefault();
                // For example, {"result":["{\"x\":1}"]} holds the payload as an escaped string,
                // which is unwrapped and deserialized here.
                if (firstResult.ValueKind == JsonValueKind.String)
                {
                    // A JSON null in the first slot becomes "{}", which gives an empty response
                    // object instead of null.
                    var nested = firstResult.GetString() ?? "{}";
                    return System.Text.Json.JsonSerializer.Deserialize<ExternalWashbayApiResponse>(nested, new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                }
                else if (firstResult.ValueKind == JsonValueKind.Object)
                {
                    // GetRawText copies the element's JSON, so this works even though the document
                    // is disposed afterwards.
                    return System.Text.Json.JsonSerializer.Deserialize<ExternalWashbayApiResponse>(firstResult.GetRawText(), new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                }
            }
            // Also reached when "result" is missing or is not an array. Every path uses
            // case-insensitive property names.
            return System.Text.Json.JsonSerializer.Deserialize<ExternalWashbayApiResponse>(jsonString, new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch
        {
            // Malformed JSON and type mismatches both end here as null, so callers cannot tell
            // those failures apart from blank input.
            return null;
        }
    }

    /// <summary>
    /// A fixed list of six washbay depot column names, held in one static array shared by every
    /// controller instance.
    /// </summary>
    private static readonly string[] ExpectedWashbayDepotCols =
        { "owndepot", "tfn_onlinelink", "tfn_autocreate", "tfn_depotcode", "tfn_supplier", "no_send_message" };

    /// <summary>
    /// The request body for saving a washbay depot, with every text field optional.
    /// </summary>
    public class SaveWashbayDepotRequest
    {
        public string? DepotName { get; set; }
        public string? PastelInvItem { get; set; }
        public string? ContactPerson { get; set; }
        public string? Tel { get; set; }
        public string? Fax { get; set; }
        public string? Email { get; set; }
        public string? InventoryGl { get; set; }
        public string? StOnlineLink { get; set; }
        public string? StAutoCreate { get; set; }
        public string? StSupplier { get; set; }
        public string? StDepotCode { get; set; }
        public string? TfnLink { get; set; }
        public string? TfnOnlineLink { get; set; }
        public string? TfnAutoCreate { get; set; }
        public string? TfnDepotCode { get; set; }
        public string? TfnSupplier { get; set; }
        /// <summary>
        /// TfnAccount is an alias that reads and writes TfnSupplier. If a body sends both keys,
        /// whichever the deserializer sets last wins.
        /// </summary>
        public string? TfnAccount { get => TfnSupplier; set => TfnSupplier = value; }
        /// <summary>
        /// Suspended and NoSendMessage default to "N" when the body leaves them out.
        /// </summary>
        public string Suspended { get; set; } = "N";
        public string NoSendMessage { get; set; } = "N";
        public string? OwnDepot { get; set; }
    }

    /// <summary>
    /// The request body for saving one price-list row for a wash type.
    /// </summary>
    public class SaveWashbayPriceRequest
    {
        public int WashType { get; set; }
        public DateTime FromDate { get; set; }
        public DateTime? ToDate { get; set; }
        /// <summary>
        /// CostPrice is not nullable, so a body that leaves it out deserializes it as 0.
        /// </summary>
        public decimal CostPrice { get; set; }
        public decimal? StdPrice { get; set; }
        public decimal? DebSubPrice { get; set; }
        public decimal? SpecialPrice { get; set; }
        public string? LoadedBy { get; set; }
    }

    public class ImportTfnProductsRequest
    {
        public string? TfnDepotCode { get; set; }
    }

    /// <summary>
    /// The full request body for saving a washbay transaction. Most fields are nullable, so the
    /// caller can leave them out.
    /// </summary>
    public class SaveWashbayTransactionRequest
    {
        public int? OrderNo { get; set; }
        public string? HorseRegNo { get; set; }
        public string? FleetNo { get; set; }
        public DateTime? OrderDate { get; set; }
        /// <summary>
        /// A saved transaction defaults to manual "Y". The batch insert above writes 'N' instead.
        /// </summary>
        public string ManualTran { get; set; } = "Y";
        public int? DepotCode { get; set; }
        public decimal? DepotPrice { get; set; }
        public decimal? Amount { get; set; }
        public string? SubCode { get; set; }
        public string Exported { get; set; } = "N";
        public string? PastelRef { get; set; }
        public string? Docket { get; set; }
        public string CInvoiced { get; set; } = "N";
        public string? CInvNo { get; set; }
        public DateTime? CInvDate { get; set; }
        public int? CInvPeriod { get; set; }
        public decimal? CInvExcl { get; set; }
        public decimal? CInvVat { get; set; }
        public decimal? CInvIncl { get; set; }
        /// <summary>
        /// Both VAT percentages default to 15.00, the same value as the VAT lookup fallback, unless
        /// the body sends its own.
        /// </summary>
        public decimal? CVatPerc { get; set; } = 15.00m;
        public string SInvoiced { get; set; } = "N";
        public string? SInvNo { get; set; }
        public DateTime? SInvDate { get; set; }
        public int? SInvPeriod { get; set; }
        public decimal? SInvExcl { get; set; }
        public decimal? SInvVat { get; set; }
        public decimal? SInvIncl { get; set; }
        public decimal? SVatPerc { get; set; } = 15.00m;
        public string OrderComp { get; set; } = "N";
        public string? SupplierCode { get; set; }
        public decimal? OrderCostPrice { get; set; }
        public decimal? InvoiceCostPrice { get; set; }
        public int? LoadCon { get; set; }
        public string? Driver { get; set; }
        public string? TimeIn { get; set; }
        public string? TimeOut { get; set; }
        public string? Memo { get; set; }
        public int? PrevCommodity { get; set; }
        public string? PrevCommDesc { get; set; }
        public int? NextCommodity { get; set; }
        public string? NextCommDesc { get; set; }
        public string? ControllerNotification { get; set; }
        public string? AControllerNotification { get; set; }
        public long? ControllerTelegramId { get; set; }
        public long? AControllerTelegramId { get; set; }
        public int? VehGroup { get; set; }
        public int? VehTypes { get; set; }
        public int? CostGroup { get; set; }
        public string? ExternalOrderNo { get; set; }
        /// <summary>
        /// Wash types can come as bare numbers or as priced items, and trailers as registration
        /// strings or as items with a position.
        /// </summary>
        public List<int>? WashTypes { get; set; }
        public List<WashTypeOrderItemDto>? WashTypesList { get; set; }
        public List<string>? Trailers { get; set; }
        public List<WashbayTrailerItemDto>? TrailersList { get; set; }
    }

    /// <summary>
    /// One wash type on an order, with its optional prices. Dedicated defaults to "N".
    /// </summary>
    public class WashTypeOrderItemDto
    {
        public int WashType { get; set; }
        public string? WashTypeName { get; set; }
        public decimal? CostPrice { get; set; }
        public decimal? SubPrice { get; set; }
        public decimal? DedicatedPrice { get; set; }
        public decimal? SpecialPrice { get; set; }
        public string Dedicated { get; set; } = "N";
    }

    public class WashbayTrailerItemDto
    {
        public string? TrailerRegNo { get; set; }
        public int? TrailerPos { get; set; }
    }

    public class CancelWashbayOrderRequest
    {
        public string? Reason { get; set; }
    }

    public class AutoInvoiceRequest
    {
        public string? CInvNo { get; set; }
        public string? SInvNo { get; set; }
    }

    public class InvoiceSupplierRequest
    {
        public string? SupplierCode { get; set; }
        public string? SInvNo { get; set; }
        public DateTime? SInvDate { get; set; }
        public int? SInvPeriod { get; set; }
        public decimal? SInvExcl { get; set; }
        public decimal? SVatPerc { get; set; }
        public decimal? SInvVat { get; set; }
        public decimal? SInvIncl { get; set; }
    }

    public class BulkAutoInvoiceRequest
    {
        public List<int>? OrderNos { get; set; }
        public bool OnlyExternalOrTfn { get; set; }
    }

    public class AutoInvoiceResult
    {
        public bool Success { get; set; }
        public int OrderNo { get; set; }
        public string? CInvNo { get; set; }
        public string? SInvNo { get; set; }
        public decimal CInvIncl { get; set; }
        public decimal SInvIncl { get; set; }
        public string? Message { get; set; }
    }

    public class SaveWashTypeDto
    {
        public int? No { get; set; }
        public string? Name { get; set; }
    }

    public class SaveWashTypeLinkRequest
    {
        public int WashType { get; set; }
        public int? OriginalWashType { get; set; }
        public string? SupplierCode { get; set; }
        public int SupplierWashType { get; set; }
        public int SupplierDepotCode { get; set; }
        public string? SupplierWashTypeName { get; set; }
        public decimal? SupplierPrice { get; set; }
    }

    public class RefreshSupplierDepotsRequest
    {
        public string? SupplierCode { get; set; }
    }

    /// <summary>
    /// A depot and wash type pair as named in external JSON.
    /// </summary>
    public class TWashbayDepotItem
    {
        /// <summary>
        /// JsonPropertyName fixes the exact key names, including the lowercase "t" in "Washtype"
        /// and the lowercase "n" in "Washname", for serialization and for case-sensitive reads.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("DepotCode")]
        public int DepotCode { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("DepotName")]
        public string? DepotName { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("Washtype")]
        public int Washtype { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("Washname")]
        public string? Washname { get; set; }
    }
}
