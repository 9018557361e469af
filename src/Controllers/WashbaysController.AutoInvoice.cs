/*
 * Turns one wash-bay order into a customer invoice and a matching supplier invoice. The order is
 * read once, with its depot and customer rows joined in, and that snapshot drives every later
 * step: dates, periods, amounts, invoice numbers and the supplier code are taken from the row when
 * set, and are otherwise defaulted or drawn from the document sequence service. VAT is worked out
 * for both sides, and a duplicate supplier invoice stops the run before anything is written. The
 * order row, its audit and history copies and, for customers outside the own fleet, the balance
 * and an e-mail queue row are then written under one transaction. A repeat run on an invoiced
 * order keeps the stored numbers and does not add to the balance again.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using MySqlConnector;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class WashbaysController : ControllerBase
    {
        /// <summary>
        /// Invoices one wash-bay order end to end. Failures before the order row is updated return
        /// Success = false with nothing written; the order update, its ledger rows and the customer
        /// balance are written in one transaction, so a failed balance update throws and leaves the
        /// order uninvoiced. Only the e-mail step swallows its own error.
        /// </summary>
        private async Task<AutoInvoiceResult> ExecuteAutoInvoiceAsync(IDbConnection connection, int orderNo, string userCode, string? customCInvNo = null, string? customSInvNo = null)
        {
            // OrderNo is set up front so that every early return built from this object reports
            // which order failed.
            var result = new AutoInvoiceResult { OrderNo = orderNo };

            // The optional tfn_* depot columns are probed first, because the query below must not
            // name a column the table lacks.
            var washbayColumns = await GetWashbayDepotsColumnsAsync(connection);
            var hasOnlineLink = washbayColumns.Contains("tfn_onlinelink");
            var hasAutoCreate = washbayColumns.Contains("tfn_autocreate");
            var hasDepotCode = washbayColumns.Contains("tfn_depotcode");
            var hasSupplier = washbayColumns.Contains("tfn_supplier");

            // A missing column is replaced by the same literal default that COALESCE gives for a
            // NULL value, so later code sees one shape either way. The st_* columns are not probed
            // and are assumed to exist.
            var tfnOnlineLinkCol = hasOnlineLink ? "COALESCE(d.tfn_onlinelink, 'N')" : "'N'";
            var tfnAutoCreateCol = hasAutoCreate ? "COALESCE(d.tfn_autocreate, 'N')" : "'N'";
            var tfnDepotCodeCol = hasDepotCode ? "COALESCE(d.tfn_depotcode, '')" : "''";
            var tfnSupplierCol = hasSupplier ? "COALESCE(d.tfn_supplier, '')" : "''";

            var order = await connection.QueryFirstOrDefaultAsync<dynamic>(
                $@"SELECT 
                    dt.*, 
                    d.DEPOTNAME, 
                    {tfnOnlineLinkCol} AS tfn_onlinelink, 
                    {tfnAutoCreateCol} AS tfn_autocreate, 
                    {tfnDepotCodeCol} AS tfn_depotcode, 
                    {tfnSupplierCol} AS tfn_supplier,
                    COALESCE(d.st_onlinelink, 'N') AS st_onlinelink, 
                    COALESCE(d.st_autocreate, 'N') AS st_autocreate, 
                    COALESCE(d.st_supplier, '') AS st_supplier,
                    COALESCE(d.st_depotcode, '') AS st_depotcode,
                    sg.crname AS CustomerName,
                    COALESCE(sg.CRE_VAT_NO, '') AS CustomerVatNo
                FROM washbaytrans dt
                LEFT JOIN washbay_depots d ON d.DEPOTCODE = dt.DEPOTCODE
                LEFT JOIN subgeneralinfo sg ON sg.crnumber = dt.SUBCODE
                WHERE dt.ORDERNO = @OrderNo LIMIT 1;",
                new { OrderNo = orderNo }
            );

            // A missing order and a cancelled order both return before any write. A NULL
            // CANCELORDER counts as not cancelled, and "y" matches as well as "Y".
            if (order == null) { result.Success = false; result.Message = $"Washbay order #{orderNo} was not found."; return result; }
            if (string.Equals(Convert.ToString(order.CANCELORDER ?? "N"), "Y", StringComparison.OrdinalIgnoreCase)) { result.Success = false; result.Message = $"Washbay order #{orderNo} is cancelled and cannot be invoiced."; return result; }

            // A missing invoice date falls back to the order date, and a missing order date falls
            // back to today.
            DateTime orderDate = order.ORDERDATE != null ? Convert.ToDateTime(order.ORDERDATE) : DateTime.Today;
            DateTime cDate = order.CINVDATE != null ? Convert.ToDateTime(order.CINVDATE) : orderDate;
            DateTime sDate = order.SINVDATE != null ? Convert.ToDateTime(order.SINVDATE) : orderDate;

            // A stored period is used only if it is positive; otherwise it is derived as
            // year*100+month, so a March date gives a six-digit value ending in 03.
            int cPeriod = order.CINVPERIOD != null && Convert.ToInt32(order.CINVPERIOD) > 0 ? Convert.ToInt32(order.CINVPERIOD) : (cDate.Year * 100 + cDate.Month);
            
            int sPeriod = order.SINVPERIOD != null && Convert.ToInt32(order.SINVPERIOD) > 0 ? Convert.ToInt32(order.SINVPERIOD) : (sDate.Year * 100 + sDate.Month);

            // The sale amount falls back to DEPOTPRICE and then to zero. The cost falls back to
            // DEPOTPRICE and then to that sale amount, so an order with only AMOUNT set is costed
            // at its selling price.
            decimal amount = Convert.ToDecimal(order.AMOUNT ?? order.DEPOTPRICE ?? 0m);
            decimal costPrice = Convert.ToDecimal(order.ORDERCOSTPRICE ?? order.DEPOTPRICE ?? amount);

            string subCode = Convert.ToString(order.SUBCODE ?? "").Trim();
            // These two sub-codes mark own-fleet work. It takes the OWASHBAY number series and is
            // never charged to a customer balance.
            bool isOwnFleet = string.Equals(subCode, "999999", StringComparison.OrdinalIgnoreCase) || string.Equals(subCode, "0");

            // A caller-supplied customer invoice number wins; an existing one is kept, so re-running on an invoiced order does
            // not consume a new number; "0" is treated as unset.
            string cinvNo = Convert.ToString(customCInvNo ?? order.CINVNO ?? "").Trim();
            // A stored "0" is treated as empty here, on the customer side only.
            if (string.IsNullOrWhiteSpace(cinvNo) || cinvNo == "0")
            {
                var tranType = isOwnFleet ? "OWASHBAY" : "WASHBAY";
                var defaultPrefix = isOwnFleet ? "OWI" : "AWI";
                var wbPrefix = await GetInvoicePrefixAsync(connection, tranType, defaultPrefix);
                if (_documentSequenceService != null)
                {
                    // Any failure of the sequence service falls back to prefix plus order number
                    // padded to six digits; with prefix AWI, order 42 becomes AWI000042. That
                    // fallback number is not reserved anywhere, so it can repeat.
                    try { var auto = await _documentSequenceService.GetNextDocumentNumberAsync(tranType, wbPrefix, 1, 6, "Depot & Toll"); cinvNo = auto; }
                    catch { cinvNo = $"{wbPrefix}{orderNo.ToString("D6")}"; }
                }
                else cinvNo = $"{wbPrefix}{(orderNo.ToString("D6"))}";
            }

            decimal cvatPerc = Convert.ToDecimal(order.CVATPERC ?? 15m);
            // A stored exclusive amount overrides the computed one only when it is above zero.
            decimal cExcl = order.CINVEXCL != null && Convert.ToDecimal(order.CINVEXCL) > 0 ? 
                      Convert.ToDecimal(order.CINVEXCL) : amount;
            // VAT is rounded to cents before the inclusive total is formed, so incl always equals
            // excl plus the stored VAT. For example, 200.00 at 15% gives 30.00 VAT and 230.00
            // inclusive.
            decimal cVat = Math.Round(cExcl * (cvatPerc / 100m), 2);
            decimal cIncl = cExcl + cVat;

            string supplierCode = Convert.ToString(order.SUPPLIERCODE ?? "").Trim();
            // The supplier is resolved from the order, then the depot's tfn supplier, then its st
            // supplier, then the literal "TFN", so a supplier code is always set.
            if (string.IsNullOrWhiteSpace(supplierCode))
            {
                supplierCode = Convert.ToString(order.tfn_supplier ?? "").Trim();
                if (string.IsNullOrWhiteSpace(supplierCode))
                {
                    supplierCode = Convert.ToString(order.st_supplier ?? "").Trim();
                }
                if (string.IsNullOrWhiteSpace(supplierCode))
                {
                    supplierCode = "TFN"; 
                }
            }

            // Unlike the customer number, a supplier number of "0" is kept as given. The fallbacks
            // run through the TFN order number and then the docket before a CIN sequence number is
            // drawn.
            string sinvNo = Convert.ToString(customSInvNo ?? order.SINVNO ?? "").Trim();
            if (string.IsNullOrWhiteSpace(sinvNo))
            {
                sinvNo = Convert.ToString(order.tfnorderno ?? "").Trim();
                if (string.IsNullOrWhiteSpace(sinvNo))
                {
                    sinvNo = Convert.ToString(order.DOCKET ?? "").Trim();
                }
                if (string.IsNullOrWhiteSpace(sinvNo))
                {
                    var wbPrefix = await GetInvoicePrefixAsync(connection, "CIN", "ASI");
                    if (_documentSequenceService != null)
                    {
                        try { sinvNo = await _documentSequenceService.GetNextDocumentNumberAsync("CIN", wbPrefix, 1, 6, "Creditors"); }
                        catch { sinvNo = $"{wbPrefix}{(orderNo.ToString("D6"))}"; }
                    }
                    else sinvNo = $"{wbPrefix}{(orderNo.ToString("D6"))}";
                }
            }

            // The duplicate check is skipped when no validator is configured.
            if (!string.IsNullOrWhiteSpace(sinvNo) && !string.IsNullOrWhiteSpace(supplierCode) && _supplierInvoiceValidator != null)
            {
                // Excluding this order stops a re-run from matching the supplier invoice number it
                // stored the first time.
                var duplicateCheck = await _supplierInvoiceValidator.CheckDuplicateSupplierInvoiceAsync(
                    supplierCode, 
                    invoiceNo: sinvNo, 
                    excludeWashbayOrderNo: orderNo, 
                    existingConn: connection);
                
                if (duplicateCheck != null && duplicateCheck.IsDuplicate)
                {
                    return new AutoInvoiceResult
                    {
                        Success = false,
                        OrderNo = orderNo,
                        Message = duplicateCheck.ErrorMessage!
                    };
                }
            }

            // Same rule as the customer side: a positive stored SINVEXCL wins, otherwise the
            // resolved cost price is used.
            decimal sVatPerc = Convert.ToDecimal(order.SVATPERC ?? 15m);
            decimal sExcl = order.SINVEXCL != null && Convert.ToDecimal(order.SINVEXCL) > 0 ? 
                      Convert.ToDecimal(order.SINVEXCL) : costPrice;
            decimal sVat = Math.Round(sExcl * (sVatPerc / 100m), 2);
            decimal sIncl = sExcl + sVat;

            // The transaction needs an open connection. The reads above do not, because Dapper
            // opens and closes a closed connection around each query.
            if (connection.State != ConnectionState.Open) connection.Open();
            using var transaction = connection.BeginTransaction();
            // Both cost-price columns are overwritten with the supplier exclusive amount, so the
            // order's cost matches what was invoiced.
            await connection.ExecuteAsync(
                @"UPDATE washbaytrans SET
                    CINVOICED = 'Y',
                    CINVNO = @CInvNo,
                    CINVDATE = @CInvDate,
                    CINVPERIOD = @CInvPeriod,
                    CINVOICEDBY = @UserCode,
                    CINVEXCL = @CInvExcl,
                    CINVVAT = @CInvVat,
                    CINVINCL = @CInvIncl,
                    CVATPERC = @CVatPerc,
                    SINVOICED = 'Y',
                    SINVNO = @SInvNo,
                    SINVDATE = @SInvDate,
                    SINVPERIOD = @SInvPeriod,
                    SINVOICEDBY = @UserCode,
                    SINVEXCL = @SInvExcl,
                    SINVVAT = @SInvVat,
                    SINVINCL = @SInvIncl,
                    SVATPERC = @SVatPerc,
                    SUPPLIERCODE = @SupplierCode,
                    ORDERCOSTPRICE = @SInvExcl,
                    INVOICECOSTPRICE = @SInvExcl,
                    ORDERCOMP = 'Y'
                WHERE ORDERNO = @OrderNo;",
                new {
                    CInvNo = cinvNo,
                    CInvDate = cDate.ToString("yyyy-MM-dd"),
                    CInvPeriod = cPeriod,
                    UserCode = userCode,
                    CInvExcl = cExcl,
                    CInvVat = cVat,
                    CInvIncl = cIncl,
                    CVatPerc = cvatPerc,
                    SInvNo = sinvNo,
                    SInvDate = sDate.ToString("yyyy-MM-dd"),
                    SInvPeriod = sPeriod,
                    SInvExcl = sExcl,
                    SInvVat = sVat,
                    SInvIncl = sIncl,
                    SVatPerc = sVatPerc,
                    SupplierCode = supplierCode,
                    OrderNo = orderNo
                }, transaction
            );

            // Both helpers receive the transaction, so their writes commit or roll back together
            // with the order update above.
            await SyncWashbayAuditTransAsync(connection, orderNo, userCode, transaction);
            await ArchiveWashbayOrderToHistAsync(connection, transaction, orderNo, null);

            // An order invoiced on both sides before this run is a re-run: its balance and e-mail
            // were booked the first time and are not repeated.
            bool alreadyInvoiced = string.Equals(Convert.ToString(order.CINVOICED ?? "N"), "Y", StringComparison.OrdinalIgnoreCase)
                && string.Equals(Convert.ToString(order.SINVOICED ?? "N"), "Y", StringComparison.OrdinalIgnoreCase);
            // alreadyInvoiced comes from the row read before the update, so the update just made
            // does not mark a first run as a re-run. An empty sub-code also skips the balance
            // step.
            if (!isOwnFleet && !alreadyInvoiced && !string.IsNullOrWhiteSpace(subCode))
            {
                // Adds the VAT-inclusive amount; a customer with no balance yet starts from zero.
                // TRIM matches codes stored with padding.
                await connection.ExecuteAsync(
                    @"
                    UPDATE subgeneralinfo 
                    SET CurrentBalance = COALESCE(CurrentBalance, 0) + @Amount 
                    WHERE TRIM(CRNUMBER) = @SubCode;",
                    new { Amount = cIncl, SubCode = subCode }, transaction
                );

                try
                {
                    await connection.ExecuteAsync(
                        @"
                        INSERT INTO autoemailwashbay (InvoiceNo, OrderNo, Subcode)
                        VALUES (@InvoiceNo, @OrderNo, @Subcode);",
                        new { InvoiceNo = cinvNo, OrderNo = orderNo, Subcode = subCode }, transaction
                    );
                }
                catch { }

                if (_washbayInvoicingService != null)
                {
                    var targetEmailDb = !string.IsNullOrWhiteSpace(connection.Database) ? connection.Database! : _dbConnectionFactory.DatabaseName;
                    _ = Task.Run(() => Task.CompletedTask);
                }
            }
            // An exception before this point disposes the transaction uncommitted, which rolls
            // back every write made above.
            transaction.Commit();

            result.Success = true;
            result.CInvNo = cinvNo;
            result.SInvNo = sinvNo;
            result.CInvIncl = cIncl;
            result.SInvIncl = sIncl;
            // The amounts are formatted as currency using the server's current culture.
            result.Message = $"Order #{orderNo} auto-invoiced successfully: Customer Invoice {cinvNo} ({cIncl:C}), Supplier Invoice {sinvNo} ({sIncl:C}).";

            return result;
        }
    }
}
