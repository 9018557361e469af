/*
 * Posts a supplier invoice against one washbay order. It loads the order joined to its depot and
 * rejects missing or cancelled orders. It then resolves the supplier code, invoice number, date,
 * period and amounts, each by preferring the request value, then the stored order value, then a
 * derived default. The results are written back to washbaytrans, the order is synced and archived
 * on the same connection, and an audit entry is logged. Any exception inside the try becomes a 500
 * response carrying the exception message.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Dapper;
using FluentValidation;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Data;
using Talnomex.Dashboard.Backend.Filters;
using Talnomex.Dashboard.Backend.Ftp;
using Talnomex.Dashboard.Backend.Repositories;
using Talnomex.Dashboard.Backend.Services;
using Microsoft.Data.SqlClient;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class WashbaysController : ControllerBase
{
    // -------------------------------------------------------------------
    // POST /api/washbays/{orderNo}/invoice-supplier
    // -------------------------------------------------------------------
    [HttpPost("{orderNo}/invoice-supplier")]
    public async Task<IActionResult> InvoiceSupplier(
        int orderNo,
        [FromBody] InvoiceSupplierRequest? request,
        CancellationToken cancellationToken)
    {
        try
        {
        using IDbConnection conn = _dbConnectionFactory.CreateConnection();
        var (sessionUser, sessionDisplayName) = GetCurrentUserInfo();
        // tfn_supplier is selected only when this column set contains it; otherwise an empty
        // string literal is aliased to the same name, so reading orderObj.tfn_supplier below works
        // either way.
        HashSet<string> washbaysCols = await GetWashbayDepotsColumnsAsync(conn);

        // 1. Fetch local order details
        string orderSql = @"
            SELECT dt.*, d.DEPOTNAME, " + (washbaysCols.Contains("tfn_supplier") ? "d.tfn_supplier" : "''") + @" AS tfn_supplier, d.st_supplier
            FROM washbaytrans dt
            LEFT JOIN washbay_depots d ON d.DEPOTCODE = dt.DEPOTCODE
            WHERE dt.ORDERNO = @OrderNo LIMIT 1;";
        // The row is dynamic, and a null result means no order matched.
        var orderObj = await conn.QueryFirstOrDefaultAsync(orderSql, new { OrderNo = orderNo });
        if (orderObj == null)
            return NotFound(new { message = $"Washbay order #{orderNo} was not found." });

        // A null CANCELORDER counts as "N", so only a "Y" in any letter case blocks invoicing.
        if (string.Equals(Convert.ToString(orderObj.CANCELORDER ?? "N"), "Y", StringComparison.OrdinalIgnoreCase))
            return BadRequest(new { message = $"Washbay order #{orderNo} is cancelled and cannot be invoiced." });

        // 2. Resolve supplier code
        string resolvedSupplierCode = Convert.ToString(request?.SupplierCode ?? orderObj.SUPPLIERCODE ?? "").Trim();
        // An empty request code is not null, so it skips the order's SUPPLIERCODE. It then lands
        // here and falls through to the depot's tfn_supplier, then st_supplier, and finally the
        // literal "SUPPLIER".
        if (string.IsNullOrWhiteSpace(resolvedSupplierCode))
        {
            resolvedSupplierCode = Convert.ToString(orderObj.tfn_supplier ?? "").Trim();
            if (string.IsNullOrWhiteSpace(resolvedSupplierCode))
                resolvedSupplierCode = Convert.ToString(orderObj.st_supplier ?? "").Trim();
            if (string.IsNullOrWhiteSpace(resolvedSupplierCode))
                resolvedSupplierCode = "SUPPLIER";
        }

        // 3. Resolve next Supplier invoice number
        string resolvedInvoiceNo = Convert.ToString(request?.SInvNo ?? orderObj.SINVNO ?? "").Trim();
        if (string.IsNullOrWhiteSpace(resolvedInvoiceNo))
        {
            // When no invoice number was given or stored, an external order reference becomes the
            // invoice number as is, and no sequence number is consumed.
            string externalRef = Convert.ToString(orderObj.tfnorderno ?? orderObj.externalorderno ?? "").Trim();
            if (!string.IsNullOrWhiteSpace(externalRef))
            {
                resolvedInvoiceNo = externalRef;
            }
            else
            {
                string prefix = await GetInvoicePrefixAsync(conn, "SUPPLIER", "ASI");
                if (_documentSequenceService != null)
                {
                    try
                    {
                        // If the sequence service throws or is absent, the number is the prefix
                        // plus the order number zero-padded to five digits, so prefix ASI with
                        // order 42 gives ASI00042.
                        resolvedInvoiceNo = await _documentSequenceService.GetNextDocumentNumberAsync("SUPPLIER", prefix, 1, 5, "Depot & Toll");
                    }
                    catch
                    {
                        resolvedInvoiceNo = $"{prefix}{orderNo:D5}";
                    }
                }
                else
                {
                    resolvedInvoiceNo = $"{prefix}{orderNo:D5}";
                }
            }
        }

        // 4. Calculate financial totals
        DateTime orderDate = orderObj.ORDERDATE != null ? Convert.ToDateTime(orderObj.ORDERDATE) : DateTime.Today;
        DateTime invDate = request?.SInvDate ?? (orderObj.SINVDATE != null ? Convert.ToDateTime(orderObj.SINVDATE) : orderDate);
        // A null or non-positive request period falls through, because a lifted comparison with
        // null is false. The default is year times 100 plus month, so month 3 yields a period
        // ending in 03.
        int period = request?.SInvPeriod > 0
            ? request!.SInvPeriod!.Value
            : (orderObj.SINVPERIOD != null && Convert.ToInt32(orderObj.SINVPERIOD) > 0 ? Convert.ToInt32(orderObj.SINVPERIOD) : invDate.Year * 100 + invDate.Month);
        // This takes the first non-null of ORDERCOSTPRICE, DEPOTPRICE and AMOUNT, or 0 if all are
        // null.
        decimal supplierCost = Convert.ToDecimal(orderObj.ORDERCOSTPRICE ?? orderObj.DEPOTPRICE ?? orderObj.AMOUNT ?? 0m);
        decimal exclTotal = request?.SInvExcl > 0
            ? request!.SInvExcl!.Value
            : (orderObj.SINVEXCL != null && Convert.ToDecimal(orderObj.SINVEXCL) > 0 ? Convert.ToDecimal(orderObj.SINVEXCL) : supplierCost);

        // Unlike the other amounts, an explicit 0 is accepted here to mean no VAT. A null falls
        // back to the stored SVATPERC, then to 15.
        decimal vatPerc = request?.SVatPerc >= 0 ? request!.SVatPerc!.Value : Convert.ToDecimal(orderObj.SVATPERC ?? 15.00m);
        // VAT is rounded to two places, so an excl of 200 at 15 gives 30.00. It stays 0 when
        // either the rate or the excl total is 0.
        decimal vatTotal = request?.SInvVat > 0 ? request!.SInvVat!.Value : (vatPerc > 0 && exclTotal > 0 ? Math.Round(exclTotal * (vatPerc / 100m), 2) : 0m);
        // A positive request total is used as given and is not checked against excl plus VAT.
        decimal inclTotal = request?.SInvIncl > 0 ? request!.SInvIncl!.Value : (exclTotal + vatTotal);

        // 5. Update local database
        const string updateSql = @"
            UPDATE washbaytrans SET
                SINVOICED = 'Y',
                SINVNO = @SInvNo,
                SINVDATE = @SInvDate,
                SINVPERIOD = @SInvPeriod,
                SINVEXCL = @SInvExcl,
                SINVVAT = @SInvVat,
                SINVINCL = @SInvIncl,
                SVATPERC = @SVatPerc,
                SUPPLIERCODE = @SupplierCode,
                SINVOICEDBY = @UserCode,
                ORDERCOMP = CASE WHEN CINVOICED = 'Y' THEN 'Y' ELSE ORDERCOMP END
            WHERE ORDERNO = @OrderNo;";
        // ORDERCOMP turns to Y only when the customer side is already invoiced (CINVOICED = 'Y').
        // The date is passed as a yyyy-MM-dd string.
        await conn.ExecuteAsync(updateSql, new
        {
            SInvNo = resolvedInvoiceNo,
            SInvDate = invDate.ToString("yyyy-MM-dd"),
            SInvPeriod = period,
            SInvExcl = exclTotal,
            SInvVat = vatTotal,
            SInvIncl = inclTotal,
            SVatPerc = vatPerc,
            SupplierCode = resolvedSupplierCode,
            UserCode = sessionUser,
            OrderNo = orderNo
        });

        // 6. Sync, archive and log
        await SyncWashbayAuditTransAsync(conn, orderNo, sessionUser);
        // Both calls run after the UPDATE on the same connection, and no transaction wraps these
        // steps.
        await ArchiveWashbayOrderToHistAsync(conn, null, orderNo);

        // The audit entry is written only after the database steps succeed. The :C format uses the
        // current culture's currency.
        await _auditService.LogAsync("washbaytrans", orderNo.ToString(), "INVOICE_SUPPLIER", HttpContext, null, new { orderNo, invoiceNo = resolvedInvoiceNo, supplierCode = resolvedSupplierCode, invoiceDate = invDate, invoicePeriod = period, total = inclTotal }, $"Posted Supplier Invoice {resolvedInvoiceNo} ({inclTotal:C}) for washbay order #{orderNo}", sessionUser, sessionDisplayName);

        return Ok(new
        {
            success = true,
            orderNo,
            invoiceNo = resolvedInvoiceNo,
            supplierCode = resolvedSupplierCode,
            invoiceDate = invDate.ToString("yyyy-MM-dd"),
            invoicePeriod = period,
            exclTotal,
            vatTotal,
            inclTotal,
            vatPerc,
            message = $"Supplier Invoice #{resolvedInvoiceNo} ({inclTotal:C}) posted successfully for order #{orderNo}."
        });
        }
        catch (Exception ex)
        {
            // Steps that completed before the exception stay written, since nothing here undoes
            // them.
            return StatusCode(500, new { message = "Failed to post supplier invoice", detail = ex.Message });
        }
    }
}
