/*
 * Issues a customer invoice for one washbay order through a POST endpoint. It loads the order with
 * its depot name and customer VAT details, and rejects orders that are missing or cancelled. It
 * then reuses or allocates an invoice number and works out the date, period and amounts, taking
 * each from the request when given, otherwise from the stored order. These values are written back
 * to the order row, after which audit trans are synced, the order is archived to history, an email
 * is queued and the action is logged.
 */
using Dapper;
using FluentValidation;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Services;
using Microsoft.Extensions.Configuration;
using System.IO.Compression;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class WashbaysController : ControllerBase
    {
        /// <summary>
        /// The body may be null, in which case every value comes from the stored order or its
        /// defaults.
        /// </summary>
        [HttpPost("{orderNo}/invoice")]
        public async Task<IActionResult> InvoiceCustomer(int orderNo, [FromBody] InvoiceCustomerRequest? request)
        {
            try
            {
                using var conn = _dbConnectionFactory.CreateConnection();
                var (userCode, userName) = GetCurrentUserInfo();

                // LEFT JOINs keep the order row even when no depot or customer matches; the joined
                // columns are then null and the VAT number becomes an empty string.
                var order = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT dt.*, d.DEPOTNAME, sg.crname AS CustomerName, COALESCE(sg.CRE_VAT_NO, '') AS CustomerVatNo
                    FROM washbaytrans dt
                    LEFT JOIN washbay_depots d ON d.DEPOTCODE = dt.DEPOTCODE
                    LEFT JOIN subgeneralinfo sg ON sg.crnumber = dt.SUBCODE
                    WHERE dt.ORDERNO = @OrderNo LIMIT 1;", new { OrderNo = orderNo });

                if (order == null)
                {
                    return NotFound(new { message = $"Washbay order #{orderNo} was not found." });
                }
                // A null CANCELORDER counts as "N", so only an explicit "Y", in any letter case,
                // blocks invoicing.
                if (string.Equals(Convert.ToString(order.CANCELORDER ?? "N"), "Y", StringComparison.OrdinalIgnoreCase))
                {
                    return BadRequest(new { message = $"Washbay order #{orderNo} is cancelled and cannot be invoiced." });
                }

                string subcode = Convert.ToString(order.SUBCODE ?? "").Trim();
                // A subcode of "999999" or "0" marks the order as own-fleet work, which switches the
                // invoice to the OWASHBAY series and the "OWI" fallback prefix instead of
                // WASHBAY/"AWI".
                bool isOwnFleet = string.Equals(subcode, "999999", StringComparison.OrdinalIgnoreCase) || string.Equals(subcode, "0");

                string invoiceNo = Convert.ToString(order.CINVNO ?? "").Trim();
                // A stored invoice number is reused, so invoicing the same order again keeps its
                // number and only refreshes the amounts and dates.
                if (string.IsNullOrWhiteSpace(invoiceNo) || invoiceNo == "0")
                {
                    var seriesId = isOwnFleet ? "OWASHBAY" : "WASHBAY";
                    var fallbackPrefix = isOwnFleet ? "OWI" : "AWI";
                    var prefix = await GetInvoicePrefixAsync(conn, seriesId, fallbackPrefix);
                    try
                    {
                        if (_documentSequenceService != null)
                        {
                            // When the sequence service is available it hands out the number; any
                            // exception it throws falls through to the order-number form below.
                            invoiceNo = await _documentSequenceService.GetNextDocumentNumberAsync(seriesId, prefix, 1, 6, "Depot & Toll");
                        }
                        else
                        {
                            // With prefix "AWI" and order 42 this gives "AWI000042".
                            invoiceNo = $"{prefix}{orderNo:D6}";
                        }
                    }
                    catch
                    {
                        invoiceNo = $"{prefix}{orderNo:D6}";
                    }
                }

                DateTime orderDate = order.ORDERDATE != null ? Convert.ToDateTime(order.ORDERDATE) : DateTime.Today;

                // The date comes from the request first, then the stored CINVDATE, then the order
                // date, and finally today when ORDERDATE is null.
                DateTime cinvDate = request?.CInvDate
                    ?? (order.CINVDATE != null ? Convert.ToDateTime(order.CINVDATE) : orderDate);

                // The period is the request's value if positive, then a positive stored
                // CINVPERIOD, else year*100+month of the invoice date, so any December date gives
                // the year times 100 plus 12.
                int period = (request?.CInvPeriod != null && request.CInvPeriod > 0)
                    ? request.CInvPeriod.Value
                    : (order.CINVPERIOD != null ? Convert.ToInt32(order.CINVPERIOD) > 0 ? Convert.ToInt32(order.CINVPERIOD) : (cinvDate.Year * 100 + cinvDate.Month) : (cinvDate.Year * 100 + cinvDate.Month));

                // The base amount falls back from AMOUNT to DEPOTPRICE to zero.
                decimal baseAmount = Convert.ToDecimal(order.AMOUNT ?? order.DEPOTPRICE ?? 0m);

                // Only positive overrides count, so a zero or negative request value falls through
                // to the stored or base amount.
                decimal cinvExcl = (request?.CInvExcl != null && request.CInvExcl > 0)
                    ? request.CInvExcl.Value
                    : (order.CINVEXCL != null && Convert.ToDecimal(order.CINVEXCL) > 0 ? Convert.ToDecimal(order.CINVEXCL) : baseAmount);
                
                // Unlike the amounts, a request rate of zero is accepted, which lets a caller
                // invoice without VAT; a null stored rate defaults to 15.
                decimal vatRate = (request?.CVatPerc != null && request.CVatPerc >= 0)
                    ? request.CVatPerc.Value
                    : Convert.ToDecimal(order.CVATPERC ?? 15.00m);
                
                decimal cinvVat = 0m;
                if (request?.CInvVat != null && request.CInvVat > 0)
                {
                    cinvVat = request.CInvVat.Value;
                }
                else if (vatRate > 0 && cinvExcl > 0)
                {
                    // For example, 200.00 excl at 15 gives 30.00. Math.Round on decimal uses
                    // banker's rounding at the midpoint.
                    cinvVat = Math.Round(cinvExcl * (vatRate / 100m), 2);
                }

                // An incl override is taken as given and is not checked against excl plus VAT.
                var cinvIncl = request?.CInvIncl != null && request.CInvIncl > 0
                    ? request.CInvIncl.Value
                    : cinvExcl + cinvVat;

                // ORDERCOMP becomes "Y" only when the supplier side is already invoiced, otherwise
                // it keeps its value.
                await conn.ExecuteAsync(@"
                    UPDATE washbaytrans SET
                        CINVOICED = 'Y',
                        CINVNO = @CInvNo,
                        CINVDATE = @CInvDate,
                        CINVPERIOD = @CInvPeriod,
                        CINVEXCL = @CInvExcl,
                        CINVVAT = @CInvVat,
                        CINVINCL = @CInvIncl,
                        CVATPERC = @CVatPerc,
                        CINVOICEDBY = @UserCode,
                        ORDERCOMP = CASE WHEN SINVOICED = 'Y' THEN 'Y' ELSE ORDERCOMP END
                    WHERE ORDERNO = @OrderNo;",
                    new
                    {
                        CInvNo = invoiceNo,
                        CInvDate = cinvDate.ToString("yyyy-MM-dd"),
                        CInvPeriod = period,
                        CInvExcl = cinvExcl,
                        CInvVat = cinvVat,
                        CInvIncl = cinvIncl,
                        CVatPerc = vatRate,
                        UserCode = userCode,
                        OrderNo = orderNo
                    });

                // Sync washbay audit trans
                await SyncWashbayAuditTransAsync(conn, orderNo, userCode, null);

                // Clone to history (washbaytransHist)
                await ArchiveWashbayOrderToHistAsync(conn, null, orderNo, null);

                // Auto email queue trigger
                if (!string.IsNullOrWhiteSpace(subcode))
                {
                    // An email is queued only for orders with a subcode, and a failed insert is
                    // ignored so the invoice still reports success.
                    try
                    {
                        await conn.ExecuteAsync(@"
                            INSERT INTO autoemailwashbay (InvoiceNo, OrderNo, Subcode)
                            VALUES (@InvoiceNo, @OrderNo, @Subcode);",
                            new { InvoiceNo = invoiceNo, OrderNo = orderNo, Subcode = subcode });
                    }
                    catch { }
                }

                // The old value passed is null, so the log records only the new invoice fields.
                await _auditService.LogAsync(
                    "washbaytrans",
                    orderNo.ToString(),
                    "INVOICE_CUSTOMER",
                    HttpContext,
                    null,
                    new { OrderNo = orderNo, CInvNo = invoiceNo, CInvDate = cinvDate, CInvPeriod = period, CInvIncl = cinvIncl },
                    $"Issued Customer Invoice {invoiceNo} ({cinvIncl:C}) for washbay order #{orderNo}",
                    userCode,
                    userName);

                // The :C format uses the server's current culture for the currency symbol.
                return Ok(new
                {
                    success = true,
                    orderNo = orderNo,
                    cInvNo = invoiceNo,
                    cInvDate = cinvDate.ToString("yyyy-MM-dd"),
                    cInvPeriod = period,
                    cInvExcl = cinvExcl,
                    cInvVat = cinvVat,
                    cInvIncl = cinvIncl,
                    cVatPerc = vatRate,
                    message = $"Customer Invoice #{invoiceNo} ({cinvIncl:C}) issued successfully for order #{orderNo}."
                });
            }
            catch (Exception ex)
            {
                // Any failure, including in the update or archive steps, returns 500 with the
                // exception message; steps that already ran are not undone here.
                return StatusCode(500, new { message = "Failed to issue customer invoice", detail = ex.Message });
            }
        }
    }
}
