/*
 * Records a subcontractor's supplier invoice against a load confirmation, all inside one database
 * transaction. The load row is locked and checked: it must exist, have a subcontractor code and
 * not already be supplier-invoiced. The supplier invoice number is then checked for uniqueness.
 * Subtotal, VAT and total are worked out, written onto the load, posted as a financial audit
 * entry, and the load is archived to history before commit. A duplicate invoice number gives 409
 * and any other exception gives 500, both after a rollback.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;
using System.Data;
using System.Data.Common;
using System.Dynamic;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class TransportInvoicingController : ControllerBase
    {
        // ─────────────────────────── SUBCONTRACTOR INVOICE ───────────────────────────
        /// <summary>Record a supplier (subcontractor) invoice for a load.</summary>
        [HttpPost("invoice-subcontractor")]
        public async Task<IActionResult> InvoiceSubcontractor([FromBody] SubcontractorInvoiceRequest request)
        {
            if (request == null || request.LoadconNo <= 0)
                return BadRequest(new { error = "Invalid load confirmation number." });

            if (string.IsNullOrWhiteSpace(request.SupplierInvoiceNo))
                return BadRequest(new { error = "Supplier invoice number is required." });

            using var conn = _dbConnectionFactory.CreateConnection();
            // The factory may hand back a connection that is already open, so it is opened only
            // when needed.
            if (conn.State != ConnectionState.Open)
            {
                conn.Open();
            }
            using var tran = conn.BeginTransaction();

            try
            {
                // FOR UPDATE locks this load row until commit or rollback, so two requests for the
                // same load cannot both pass the SINVOICED check below and both write an invoice.
                var load = await conn.QueryFirstOrDefaultAsync(
                    "SELECT * FROM loadcons WHERE LOADCONNO = @LoadconNo FOR UPDATE;",
                    new { LoadconNo = request.LoadconNo }, tran);

                if (load == null)
                    return NotFound(new { error = $"Load #{request.LoadconNo} not found." });

                string subCode = (string)(load.SUBCODE ?? string.Empty);
                // An empty code, "0" and "999999" are all treated as own-fleet loads and rejected.
                if (string.IsNullOrWhiteSpace(subCode) || subCode == "0" || subCode == "999999")
                {
                    return BadRequest(new { error = $"Load #{request.LoadconNo} is an Own Fleet load and does not have subcontractor invoices." });
                }

                // Guard: prevent editing after SINVOICED = 'Y'
                string sDone = (string)(load.SINVOICED ?? "N");
                if (sDone.Equals("Y", StringComparison.OrdinalIgnoreCase))
                    return BadRequest(new
                    {
                        error = $"Subcontractor has already been invoiced for load #{request.LoadconNo} (SINVOICED = 'Y'). Invoice tons cannot be changed."
                    });

                // Shares the open connection and transaction so the check runs inside the same
                // unit of work, and passes this load as the one to exclude. If it throws
                // DuplicateSupplierInvoiceException, the catch below turns that into a 409.
                await _supplierInvoiceValidator.EnforceUniqueSupplierInvoiceAsync(
                    subCode,
                    request.SupplierInvoiceNo.Trim(),
                    excludeLoadconNo: request.LoadconNo,
                    existingConn: conn,
                    existingTran: tran);

                DateTime suppInvDate = request.SupplierInvoiceDate ?? DateTime.Today;
                // WithoutVat forces a zero percentage, whatever percentage the client sent.
                decimal vatPerc = request.WithoutVat ? 0m : request.SupplierVatPerc;
                // A positive supplied subtotal wins; otherwise it is tons times rate, e.g. 30 ×
                // 150.50 = 4515.00.
                decimal suppSubtotal = request.SupplierSubtotal > 0
                    ? request.SupplierSubtotal
                    : Math.Round(request.SupplierTons * request.SupplierRate, 2);
                // Unless VAT is waived, a positive supplied VAT wins; otherwise it is derived from
                // the subtotal, e.g. 4515.00 × 15% = 677.25, giving a total of 5192.25.
                decimal suppVat = request.WithoutVat ? 0m
                    : request.SupplierVat > 0 ? request.SupplierVat
                    : Math.Round(suppSubtotal * (vatPerc / 100m), 2);
                decimal suppTotal = suppSubtotal + suppVat;

                string sql = @"
                    UPDATE loadcons SET
                        SINVOICED = 'Y',
                        SINVOICENO = @SuppInvNo,
                        SINVOICEDDATE = @SuppInvDate,
                        SINVRATE = @Rate,
                        SINVTONS = @Tons,
                        SINVSUBT = @Subtotal,
                        SINVVATPERC = @VatPerc,
                        SINVVAT = @Vat,
                        SINVTOTAL = @Total,
                        SINVNVAT = @NonVat
                    WHERE LOADCONNO = @LoadconNo;";

                await conn.ExecuteAsync(sql, new
                {
                    SuppInvNo = request.SupplierInvoiceNo.Trim(),
                    SuppInvDate = suppInvDate,
                    Rate = request.SupplierRate,
                    Tons = request.SupplierTons,
                    Subtotal = suppSubtotal,
                    VatPerc = vatPerc,
                    Vat = suppVat,
                    Total = suppTotal,
                    NonVat = request.WithoutVat ? "Y" : "N",
                    LoadconNo = request.LoadconNo
                }, tran);

                // Posts a CI entry crediting the subcontractor's account with the total. It is
                // linked to the load's client invoice number (empty if none) and falls due 30 days
                // after the supplier invoice date.
                await RecordFinancialAuditAsync(conn, tran,
                    tranType: "CI", tranNo: request.SupplierInvoiceNo.Trim(), account: subCode,
                    tranDate: suppInvDate, debitAmount: 0m,
                    creditAmount: suppTotal, subtotal: suppSubtotal, vatAmount: suppVat,
                    qty: request.SupplierTons, unitPrice: request.SupplierRate,
                    linkedInvNo: (string)(load.CINVOICENO ?? ""), loadconNo: request.LoadconNo,
                    reason: $"Subcontractor Supplier Invoice for Load #{request.LoadconNo}",
                    dueDate: suppInvDate.AddDays(30), fincode: "EXPCNTRL");

                await ArchiveLoadToHistAsync(conn, tran, request.LoadconNo, true);

                // Nothing is committed until the update, audit entry and history archive have all
                // succeeded.
                tran.Commit();

                return Ok(new
                {
                    success = true,
                    message = $"Subcontractor invoice {request.SupplierInvoiceNo} recorded successfully for Load #{request.LoadconNo}."
                });
            }
            catch (DuplicateSupplierInvoiceException dse)
            {
                // Rolls back the load update and any earlier writes so a rejected duplicate leaves
                // no trace.
                tran.Rollback();
                return Conflict(new
                {
                    error = dse.Message,
                    isDuplicate = true,
                    details = dse.Result
                });
            }
            catch (Exception ex)
            {
                tran.Rollback();
                // The exception message goes back to the caller in details.
                return StatusCode(500, new { error = "Failed to record subcontractor invoice", details = ex.Message });
            }
        }
    }
}
