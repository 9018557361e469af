/*
 * Cancels a supplier remittance that has not yet been allocated for payment or paid, and declares
 * the request and response shapes used for supplier remittance work. The cancel runs in one
 * database transaction. It locks the header row, refuses the request when the COMPLETED or PAYMENT
 * flag is Y, resets the linked audittrans rows, deletes the detail rows and then the header row,
 * and commits. Only after the commit does it write an audit entry through the controller's audit
 * service. It uses the controller's connection factory, logger and audit service fields.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System.Data.Common;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class SupplierRemittanceController : ControllerBase
    {
        /// <summary>
        /// Possible responses are: 400 for a missing body or a non-positive number, 404 when no
        /// header row exists, 400 when the remittance is already allocated or paid, 500 with the
        /// exception message on any failure, and 200 with a success payload otherwise.
        /// </summary>
        [HttpPost("cancel-remittance")]
        public async Task<IActionResult> CancelRemittance([FromBody] CancelSupplierRemittanceRequest request)
        {
            // Zero must be rejected here because step 2 matches audittrans rows by REMITTANCENO.
            // Cancelling number 0 would run against every row that already holds 0 and set its
            // TPAYAMOUNT to 0.
            if (request == null || request.RemittanceNo <= 0)
            {
                return BadRequest(new { error = "Invalid remittance number." });
            }

            // Extract the logged-in user identity from headers
            string user = Request.Headers.TryGetValue("X-User-Code", out var headerUser) ? headerUser.ToString().Trim() : "SUPPORT";
            // A header that is present but blank is treated the same as a missing one. For
            // example, "   " trims to an empty string and becomes SUPPORT. This value is used only
            // as the user recorded in the audit entry.
            if (string.IsNullOrWhiteSpace(user)) user = "SUPPORT";

            // The connection is disposed when the method returns. It has to be open before
            // BeginTransaction can be called on it.
            using var conn = _dbConnectionFactory.CreateConnection();
            conn.Open();

            // Remittances operation involves removing allocations links from audittrans.
            using var tx = conn.BeginTransaction();
            // The header SELECT uses FOR UPDATE, which holds a lock on the row until commit or
            // rollback. This stops another request from changing COMPLETED or PAYMENT between the
            // check and the deletes.
            try
            {
                // Step 1: Read targeted remittance and verify it can be safely deleted
                var remitRow = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT AUTONO, SUBCODE, COMPLETED, PAYMENT 
                    FROM subsremittance 
                    WHERE AUTONO = @RemitNo FOR UPDATE;", new { RemitNo = request.RemittanceNo }, tx);

                // QueryFirstOrDefaultAsync yields null when no header row matches. The transaction
                // is rolled back explicitly before each early return.
                if (remitRow == null)
                {
                    tx.Rollback();
                    return NotFound(new { error = $"Remittance #{request.RemittanceNo} not found." });
                }

                // A NULL flag counts as N. The comparison below ignores case, so a stored 'y'
                // blocks the cancel just as 'Y' does. For example, COMPLETED NULL with PAYMENT 'y'
                // returns 400.
                string completed = Convert.ToString(remitRow.COMPLETED ?? "N");
                string payment = Convert.ToString(remitRow.PAYMENT ?? "N");

                // A remittance with either flag set is refused. Only drafts that are still in
                // progress can be removed.
                if (completed.Equals("Y", StringComparison.OrdinalIgnoreCase) ||
                    payment.Equals("Y", StringComparison.OrdinalIgnoreCase))
                {
                    tx.Rollback();
                    return BadRequest(new { error = $"Cannot cancel Remittance #{request.RemittanceNo} because it has already been Allocated for Payment or marked as Paid." });
                }

                // Step 2: Bulk clear audittrans links matching the parent
                string auditUpdateSql = @"
                    UPDATE audittrans 
                    SET REMITTANCENO = 0, TPAYAMOUNT = 0 
                    WHERE REMITTANCENO = @RemitNo;";
                // Resetting REMITTANCENO and TPAYAMOUNT to 0 releases every invoice and credit
                // note that was linked to this remittance. All three statements share tx, so a
                // failure in any of them undoes the reset as well.
                await conn.ExecuteAsync(auditUpdateSql, new { RemitNo = request.RemittanceNo }, tx);

                // Step 3: Clear Allocation Details
                await conn.ExecuteAsync(
                    @"DELETE FROM subremittancedetail WHERE REMITTANCENO = @RemitNo;",
                    new { RemitNo = request.RemittanceNo },
                    tx
                );

                // Step 4: Remove parent Remittance record
                await conn.ExecuteAsync(
                    @"DELETE FROM subsremittance WHERE AUTONO = @RemitNo;",
                    new { RemitNo = request.RemittanceNo },
                    tx
                );

                // The audit entry is written only after the commit succeeds. A cancel that fails
                // before this point is never logged as CANCEL_SUPPLIER_REMITTANCE.
                tx.Commit();

                // Log audit trail with the requesting user
                await _auditService.LogAsync(
                    "subsremittance",
                    request.RemittanceNo.ToString(),
                    "CANCEL_SUPPLIER_REMITTANCE",
                    HttpContext,
                    preChangeValues: null,
                    postChangeValues: null,
                    details: $"Cancelled in-progress Supplier Remittance #{request.RemittanceNo} and released all invoice and credit note allocations.",
                    overrideUserCode: user,
                    overrideUserName: user
                );

                return Ok(new
                {
                    success = true,
                    remittanceNo = request.RemittanceNo,
                    message = $"Draft Supplier Remittance #{request.RemittanceNo} was cancelled and all allocations were released."
                });
            }
            catch (Exception ex)
            {
                // The catch covers both the database steps and the audit call. It logs the
                // remittance number and returns the exception text to the caller.
                tx.Rollback();
                _logger.LogError(ex, "Failed to cancel supplier remittance #{RemitNo}", request.RemittanceNo);
                return StatusCode(500, new { error = "Failed to cancel remittance: " + ex.Message });
            }
        }

        // ── DTOs ──────────────────────────────────────────────────────────────────

        public class SupplierSummaryDto
        {
            public int SubTypes { get; set; }
            public string CrNumber { get; set; } = string.Empty;
            public string CrName { get; set; } = string.Empty;
            public string SubTypeName { get; set; } = string.Empty;
            /// <summary>
            /// Flags in these DTOs are Y/N strings. Suspended defaults to N when it is not set.
            /// </summary>
            public string Suspended { get; set; } = "N";
            public string? BankName { get; set; }
            public string? BranchName { get; set; }
            public string? BranchCode { get; set; }
            public string? AccountNo { get; set; }
            public string? AccountingCode { get; set; }
            public int PaymentTerms { get; set; }
            public decimal CreditLimit { get; set; }
        }

        /// <summary>
        /// One grid row per remittance. Completed and Payment mirror the COMPLETED and PAYMENT
        /// flags that decide whether the remittance can be cancelled.
        /// </summary>
        public class SupplierRemittanceLookupItemDto
        {
            public int AutoNo { get; set; }
            public string SubCode { get; set; } = string.Empty;
            public string SubName { get; set; } = string.Empty;
            public int SubTypes { get; set; }
            public string SubTypeName { get; set; } = string.Empty;
            public DateTime? CreateDate { get; set; }
            public DateTime? CompletedDate { get; set; }
            public decimal InvoicesTotal { get; set; }
            public decimal CreditNotesTotal { get; set; }
            public decimal SettlementTotal { get; set; }
            public decimal PayTotal { get; set; }
            public DateTime? PaymentDate { get; set; }
            public DateTime? TransferDay { get; set; }
            /// <summary>
            /// Status defaults to "In Progress", and the three flags default to N. A row built
            /// without them therefore reads as an in-progress draft.
            /// </summary>
            public string Status { get; set; } = "In Progress";
            public string Completed { get; set; } = "N";
            public string Payment { get; set; } = "N";
            public string TransferPay { get; set; } = "N";
            public string? CreateUser { get; set; }
            public bool IsLocked { get; set; }
        }

        /// <summary>
        /// Count and amount pairs for each status bucket, along with grid-wide totals.
        /// </summary>
        public class SupplierRemittanceGridStatsDto
        {
            public int TotalCount { get; set; }
            public decimal TotalAmount { get; set; }
            public int InProgressCount { get; set; }
            public decimal InProgressTotal { get; set; }
            public int ReadyForPaymentCount { get; set; }
            public decimal ReadyForPaymentTotal { get; set; }
            public int PaidCount { get; set; }
            public decimal PaidTotal { get; set; }
            public int CompletedCount { get; set; }
            public decimal CompletedTotal { get; set; }
        }

        /// <summary>
        /// Stats and Items start as empty objects, so a response built without them serializes
        /// empty values rather than null.
        /// </summary>
        public class SupplierRemittanceGridResponseDto
        {
            public SupplierRemittanceGridStatsDto Stats { get; set; } = new SupplierRemittanceGridStatsDto();
            public List<SupplierRemittanceLookupItemDto> Items { get; set; } = new List<SupplierRemittanceLookupItemDto>();
            /// <summary>
            /// FilteredCount is set independently of Items, so it can differ from the length of
            /// Items.
            /// </summary>
            public int FilteredCount { get; set; }
        }

        /// <summary>
        /// One open invoice or credit note line that can be allocated to a remittance.
        /// </summary>
        public class SupplierAuditAllocationItemDto
        {
            public int AutoNo { get; set; }
            public int SystemType { get; set; }
            public string SystemName { get; set; } = string.Empty;
            public string TranType { get; set; } = string.Empty;
            public string TranNo { get; set; } = string.Empty;
            public DateTime? TranDate { get; set; }
            public DateTime? DueDate { get; set; }
            public string Account { get; set; } = string.Empty;
            public string OrderRef { get; set; } = string.Empty;
            public string Description { get; set; } = string.Empty;
            public decimal TotalAmount { get; set; }
            /// <summary>
            /// TPayAmount matches the audittrans TPAYAMOUNT column, which a cancel resets to 0.
            /// </summary>
            public decimal TPayAmount { get; set; }
            public decimal BalanceDue { get; set; }
            public decimal TBalanceDue { get; set; }
            public decimal PaymentAmount { get; set; }
            /// <summary>
            /// Zero means the line is not linked to any remittance. This is the value a cancel
            /// writes back.
            /// </summary>
            public int RemittanceNo { get; set; }
            public bool IsAllocated { get; set; }
            public bool IsFullPayment { get; set; }
            public string FullPaid { get; set; } = "N";
        }

        /// <summary>
        /// The allocation screen's model. It holds separate lists of invoices and credit notes,
        /// plus the totals used to work out the settlement.
        /// </summary>
        public class SupplierRemittanceAllocationsResultDto
        {
            public int SubTypes { get; set; }
            public DateTime DueDate { get; set; }
            /// <summary>
            /// Nullable so that a remittance not yet saved can carry no number. Status then keeps
            /// its default of "New".
            /// </summary>
            public int? RemittanceNo { get; set; }
            public bool IsLocked { get; set; }
            public string SubCode { get; set; } = string.Empty;
            public string SubName { get; set; } = string.Empty;
            public string SubTypeName { get; set; } = string.Empty;
            public string Status { get; set; } = "New";
            
            public List<SupplierAuditAllocationItemDto> Invoices { get; set; } = new List<SupplierAuditAllocationItemDto>();
            public List<SupplierAuditAllocationItemDto> CreditNotes { get; set; } = new List<SupplierAuditAllocationItemDto>();
            
            public decimal TotalOpenInvoices { get; set; }
            public decimal TotalInvoicedOverall { get; set; }
            public decimal UpfrontPayments { get; set; }
            public decimal Settlement { get; set; }

            /// <summary>
            /// SystemGroups starts empty and is filled separately from the invoice and credit note
            /// lists.
            /// </summary>
            public List<string> SystemGroups { get; set; } = new List<string>();

            public DateTime? AllocateForPaymentDate { get; set; }
        }

        /// <summary>
        /// Save payload carrying header totals alongside the allocated invoice and credit note
        /// lines.
        /// </summary>
        public class SaveSupplierRemittanceRequest
        {
            /// <summary>
            /// RemittanceNo identifies the remittance the payload is saved against.
            /// </summary>
            public int RemittanceNo { get; set; }
            public string SubCode { get; set; } = string.Empty;
            public DateTime DueDate { get; set; }
            public DateTime RemittanceDate { get; set; }
            
            public decimal InvoicesTotal { get; set; }
            public decimal CreditNotesTotal { get; set; }
            public decimal UpfrontPayments { get; set; }
            public decimal SettlementTotal { get; set; }
            public decimal PayTotal { get; set; }
            public DateTime? AllocateForPaymentDate { get; set; }

            public List<SupplierAuditAllocationItemDto> Invoices { get; set; } = new List<SupplierAuditAllocationItemDto>();
            public List<SupplierAuditAllocationItemDto> CreditNotes { get; set; } = new List<SupplierAuditAllocationItemDto>();
        }

        /// <summary>
        /// Identifies the remittance to allocate for payment and the payment date to apply.
        /// </summary>
        public class AllocateSupplierPaymentRequest
        {
            public int RemittanceNo { get; set; }
            public DateTime PaymentDate { get; set; }
        }

        /// <summary>
        /// The cancel endpoint accepts only a positive RemittanceNo. Zero, the default when the
        /// field is omitted, is rejected with 400.
        /// </summary>
        public class CancelSupplierRemittanceRequest
        {
            public int RemittanceNo { get; set; }
        }
    }
}
