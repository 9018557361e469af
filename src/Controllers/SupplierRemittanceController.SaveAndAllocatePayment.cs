/*
 * Two POST endpoints manage a supplier remittance: one saves a draft header with its allocated
 * invoice and credit-note lines, and the other marks a saved draft as allocated for payment. Each
 * reads the user from the X-User-Code header, falling back to SUPPORT, and does all its work in
 * one database transaction. Each locks the header row with FOR UPDATE before checking COMPLETED,
 * and rolls back with an error response when a rule fails. Saving rewrites subsremittance,
 * reassigns audittrans rows and rebuilds subremittancedetail, while allocation only flags the
 * header. An audit entry is written only after the commit.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class SupplierRemittanceController : ControllerBase
    {
        /// <summary>
        /// A RemittanceNo of zero or less inserts a new header; a positive number updates that
        /// header unless its COMPLETED flag is already 'Y'.
        /// </summary>
        [HttpPost("save")]
        public async Task<IActionResult> SaveRemittance([FromBody] SaveSupplierRemittanceRequest request)
        {
            // A missing body or blank SubCode is rejected before any connection is opened.
            if (request == null || string.IsNullOrWhiteSpace(request.SubCode))
            {
                return BadRequest(new { Error = "Invalid supplier remittance data." });
            }

            // A blank or whitespace header value ends up as SUPPORT, just like a missing one.
            string user = Request.Headers.TryGetValue("X-User-Code", out var uHeader) ? uHeader.ToString().Trim() : "SUPPORT";
            if (string.IsNullOrWhiteSpace(user)) user = "SUPPORT";

            using var conn = _dbConnectionFactory.CreateConnection();
            conn.Open();
            // The header, the audittrans assignments and the detail lines change together or not
            // at all, because every later statement passes this transaction.
            using var tx = conn.BeginTransaction();

            try
            {
                int remitNo = request.RemittanceNo;
                string cleanSubCode = request.SubCode.Trim();

                // 1. Determine supplier type dynamically from database
                var suppSubType = await conn.ExecuteScalarAsync<int?>(
                    "SELECT COALESCE(SUBTYPES, 0) FROM subgeneralinfo WHERE TRIM(CRNUMBER) = @SubCode LIMIT 1;",
                    new { SubCode = cleanSubCode }, tx);

                // A missing supplier row gives null and a null SUBTYPES becomes 0, so both are
                // rejected; only subtypes 1 and 2 go on. Subtype 1 also decides the diesel total
                // and the default detail system type below.
                if (!suppSubType.HasValue || (suppSubType.Value != 1 && suppSubType.Value != 2))
                {
                    tx.Rollback();
                    return BadRequest(new { Error = $"Account '{cleanSubCode}' is not registered as a Diesel or Maintenance supplier." });
                }

                // 2. If modifying existing remittance, verify that it is NOT already allocated/locked
                if (remitNo > 0)
                {
                    // FOR UPDATE holds the header row, so a concurrent allocate-payment cannot set
                    // COMPLETED between this check and the update below.
                    var currentStatus = await conn.ExecuteScalarAsync<string>(
                        "SELECT COALESCE(COMPLETED, 'N') FROM subsremittance WHERE AUTONO = @RemitNo FOR UPDATE;",
                        new { RemitNo = remitNo }, tx);

                    // When no row matches the number, the result is null and is treated as not
                    // completed.
                    if (currentStatus == null) currentStatus = "N";
                    if (currentStatus.Equals("Y", StringComparison.OrdinalIgnoreCase))
                    {
                        tx.Rollback();
                        return BadRequest(new { Error = $"Remittance #{remitNo} has already been Allocated for Payment and cannot be modified." });
                    }
                }

                // 3. Build JSON lists of allocated invoices and credit notes
                var allocatedInvoices = (request.Invoices ?? new List<SupplierAuditAllocationItemDto>()).Where(i => i.IsAllocated && i.PaymentAmount > 0).ToList();
                // Only lines flagged as allocated with a positive payment are kept, and a null
                // list counts as empty.
                var allocatedCreditNotes = (request.CreditNotes ?? new List<SupplierAuditAllocationItemDto>()).Where(c => c.IsAllocated && c.PaymentAmount > 0).ToList();

                // The invoice JSON is written to both LoadsInfo and DieselInfo, and the
                // credit-note JSON goes to MaintenanceInfo.
                string invoicesJson = System.Text.Json.JsonSerializer.Serialize(allocatedInvoices);
                string creditNotesJson = System.Text.Json.JsonSerializer.Serialize(allocatedCreditNotes);

                // Safe fuel allocation
                decimal allocatedFuel = suppSubType.Value == 1 ? request.InvoicesTotal : 0m;

                // 4. Insert or Update Header in subsremittance
                if (remitNo <= 0)
                {
                    // New headers start with COMPLETED, PAYMENT and TRANSFERPAY set to 'N'.
                    // LAST_INSERT_ID in the same batch returns the generated AUTONO, which
                    // replaces remitNo for all later steps.
                    string insertSql = @"
                        INSERT INTO subsremittance 
                        (
                            SUBCODE, CREATEDATE, CREATEUSER, COMPLETED, 
                            LOADSTOTAL, DIESELTOTAL, MAINTENANCETOTAL, PAYTOTAL, 
                            SETTLEMENTTOTAL, LoadsInfo, DieselInfo, MaintenanceInfo, 
                            PAYMENT, TRANSFERPAY
                        )
                        VALUES 
                        (
                            @SubCode, @CreateDate, @CreateUser, 'N', 
                            @InvoicesTotal, @DieselTotal, @CreditNotesTotal, @PayTotal, 
                            @SettlementTotal, @InvoicesJson, @InvoicesJson, @CreditNotesJson, 
                            'N', 'N'
                        );
                        SELECT LAST_INSERT_ID();";

                    // An unset RemittanceDate stores today, and any time part of a supplied date
                    // is dropped.
                    remitNo = await conn.ExecuteScalarAsync<int>(insertSql, new
                    {
                        SubCode = cleanSubCode,
                        CreateDate = request.RemittanceDate == default ? DateTime.Today : request.RemittanceDate.Date,
                        CreateUser = user,
                        InvoicesTotal = request.InvoicesTotal,
                        DieselTotal = allocatedFuel,
                        CreditNotesTotal = request.CreditNotesTotal,
                        PayTotal = request.PayTotal,
                        SettlementTotal = request.SettlementTotal,
                        InvoicesJson = invoicesJson,
                        CreditNotesJson = creditNotesJson
                    }, tx);
                }
                else
                {
                    // The update leaves CREATEDATE, CREATEUSER and COMPLETED as they were.
                    string updateSql = @"
                        UPDATE subsremittance 
                        SET 
                            SUBCODE = @SubCode,
                            LOADSTOTAL = @InvoicesTotal,
                            DIESELTOTAL = @DieselTotal,
                            MAINTENANCETOTAL = @CreditNotesTotal,
                            PAYTOTAL = @PayTotal,
                            SETTLEMENTTOTAL = @SettlementTotal,
                            LoadsInfo = @InvoicesJson,
                            DieselInfo = @InvoicesJson,
                            MaintenanceInfo = @CreditNotesJson
                        WHERE AUTONO = @RemitNo;";

                    await conn.ExecuteAsync(updateSql, new
                    {
                        RemitNo = remitNo,
                        SubCode = cleanSubCode,
                        InvoicesTotal = request.InvoicesTotal,
                        DieselTotal = allocatedFuel,
                        CreditNotesTotal = request.CreditNotesTotal,
                        PayTotal = request.PayTotal,
                        SettlementTotal = request.SettlementTotal,
                        InvoicesJson = invoicesJson,
                        CreditNotesJson = creditNotesJson
                    }, tx);
                }

                // The ids from both lists, without duplicates, drive the ownership check and
                // decide which previously linked rows are released.
                var selectedIds = (allocatedInvoices.Select(i => i.AutoNo).Concat(allocatedCreditNotes.Select(c => c.AutoNo))).Distinct().ToList();

                if (selectedIds.Count > 0)
                {
                    // This counts selected rows that belong to some other remittance, where a null
                    // REMITTANCENO counts as 0, meaning free. For example, a row holding 57 while
                    // saving #60 is counted and the whole save rolls back.
                    var takenCount = await conn.ExecuteScalarAsync<int>(@"
                        SELECT COUNT(*) FROM audittrans 
                        WHERE AUTONO IN @SelectedIds AND COALESCE(REMITTANCENO, 0) NOT IN (0, @RemitNo) FOR UPDATE;",
                        new { RemitNo = remitNo, SelectedIds = selectedIds }, tx);

                    if (takenCount > 0)
                    {
                        tx.Rollback();
                        return BadRequest(new { Error = "One or more selected lines already belong to another remittance." });
                    }

                    // Rows that were on this remittance but are no longer selected are released,
                    // and their pay amount is cleared.
                    await conn.ExecuteAsync(@"
                        UPDATE audittrans 
                        SET REMITTANCENO = 0, TPAYAMOUNT = 0 
                        WHERE REMITTANCENO = @RemitNo AND AUTONO NOT IN @SelectedIds;",
                        new { RemitNo = remitNo, SelectedIds = selectedIds }, tx);
                }
                else
                {
                    // With nothing selected, every row linked to this remittance is released.
                    await conn.ExecuteAsync(@"
                        UPDATE audittrans 
                        SET REMITTANCENO = 0, TPAYAMOUNT = 0 
                        WHERE REMITTANCENO = @RemitNo;",
                        new { RemitNo = remitNo }, tx);
                }

                // Each kept line is stamped with this remittance and its payment amount. If an
                // AutoNo appears in both lists, the credit-note loop runs later and its amount is
                // the one that stays.
                foreach (var inv in allocatedInvoices)
                {
                    await conn.ExecuteAsync(@"
                        UPDATE audittrans 
                        SET REMITTANCENO = @RemitNo, TPAYAMOUNT = @PaymentAmt 
                        WHERE AUTONO = @AutoNo;",
                        new { RemitNo = remitNo, PaymentAmt = inv.PaymentAmount, AutoNo = inv.AutoNo }, tx);
                }
                foreach (var cn in allocatedCreditNotes)
                {
                    await conn.ExecuteAsync(@"
                        UPDATE audittrans 
                        SET REMITTANCENO = @RemitNo, TPAYAMOUNT = @PaymentAmt 
                        WHERE AUTONO = @AutoNo;",
                        new { RemitNo = remitNo, PaymentAmt = cn.PaymentAmount, AutoNo = cn.AutoNo }, tx);
                }

                // 7. Rebuild detail lines in subremittancedetail (cleanup old lines first)
                await conn.ExecuteAsync("DELETE FROM subremittancedetail WHERE REMITTANCENO = @RemitNo;", new { RemitNo = remitNo }, tx);

                // Dapper runs the insert below once for each element of this list.
                var detailList = new List<object>();
                foreach (var inv in allocatedInvoices)
                {
                    // Fall back to a default system type when the line carries none
                    int safeSystemType = inv.SystemType > 0 ? inv.SystemType : (suppSubType.Value == 1 ? 2 : 4);
                    // A line with SystemType 0 gets 2 when the supplier subtype is 1, and 4
                    // otherwise (subtype 2).
                    detailList.Add(new { RemitNo = remitNo, SystemType = safeSystemType, TranNo = inv.TranNo, Amount = inv.PaymentAmount });
                }
                foreach (var cn in allocatedCreditNotes)
                {
                    // Fall back to a default system type when the line carries none
                    int safeSystemType = cn.SystemType > 0 ? cn.SystemType : (suppSubType.Value == 1 ? 2 : 4);
                    // Credit-note amounts are stored negated, so a 150.00 credit becomes -150.00
                    // and the detail amounts add up to invoices minus credits.
                    detailList.Add(new { RemitNo = remitNo, SystemType = safeSystemType, TranNo = cn.TranNo, Amount = -cn.PaymentAmount });
                }

                // Safety: Include upfront payment line if any
                if (request.UpfrontPayments > 0)
                {
                    // Upfront payments become one extra line with SystemType 6 and TranNo UPFRONT,
                    // added only when the amount is positive.
                    detailList.Add(new { RemitNo = remitNo, SystemType = 6, TranNo = "UPFRONT", Amount = request.UpfrontPayments });
                }

                // With nothing to insert, the remittance is left without detail lines because of
                // the delete above.
                if (detailList.Count > 0)
                {
                    await conn.ExecuteAsync(@"
                        INSERT INTO subremittancedetail (REMITTANCENO, SYSTEMTYPE, TRANNO, AMOUNT) 
                        VALUES (@RemitNo, @SystemType, @TranNo, @Amount);",
                        detailList, tx);
                }

                // The commit comes before the audit call, so the saved data does not depend on
                // audit logging.
                tx.Commit();

                // 8. Log to AuditLogs
                await _auditService.LogAsync(
                    "subsremittance",
                    remitNo.ToString(),
                    request.RemittanceNo > 0 ? "UPDATE_SUPPLIER_REMITTANCE_DRAFT" : "CREATE_SUPPLIER_REMITTANCE_DRAFT",
                    HttpContext,
                    null,
                    new { RemitNo = remitNo, SubCode = cleanSubCode, Pay = request.PayTotal },
                    $"Saved draft Supplier Remittance #{remitNo} (In Progress) for {cleanSubCode}. Net Pay: R {request.PayTotal:N2}",
                    user, user
                );

                // The returned number is the one to send on later saves and to allocate-payment.
                return Ok(new { success = true, remittanceNo = remitNo, message = $"Supplier Remittance #{remitNo} saved successfully with status 'In Progress'." });
            }
            catch (Exception ex)
            {
                // The rollback discards every header, audittrans and detail change made so far,
                // and the exception text is returned in the 500 body.
                tx.Rollback();
                _logger.LogError(ex, "Failed to save supplier remittance for {SubCode}", request.SubCode);
                return StatusCode(500, new { Error = "Failed to save supplier remittance: " + ex.Message });
            }
        }

        /// <summary>
        /// Locks the header, returns 404 when it is missing or 400 when it is already completed,
        /// and otherwise sets COMPLETED and TRANSFERPAY to 'Y' with the payment date.
        /// </summary>
        [HttpPost("allocate-payment")]
        public async Task<IActionResult> AllocateForPayment([FromBody] AllocateSupplierPaymentRequest request)
        {
            // Only positive remittance numbers are accepted, since unsaved drafts have none.
            if (request == null || request.RemittanceNo <= 0)
            {
                return BadRequest(new { Error = "Invalid remittance number." });
            }

            string user = Request.Headers.TryGetValue("X-User-Code", out var uHeader) ? uHeader.ToString().Trim() : "SUPPORT";
            if (string.IsNullOrWhiteSpace(user)) user = "SUPPORT";

            using var conn = _dbConnectionFactory.CreateConnection();
            conn.Open();
            using var tx = conn.BeginTransaction();

            try
            {
                // FOR UPDATE makes this run one at a time with a concurrent save or allocation of
                // the same remittance, so only one of them can see COMPLETED as not 'Y'.
                var remittance = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT AUTONO, SUBCODE, COMPLETED, PAYTOTAL, PAYMENT 
                    FROM subsremittance 
                    WHERE AUTONO = @RemitNo FOR UPDATE;",
                    new { RemitNo = request.RemittanceNo }, tx);

                if (remittance == null)
                {
                    tx.Rollback();
                    return NotFound(new { Error = $"Remittance #{request.RemittanceNo} not found." });
                }

                // A null COMPLETED is read as 'N', so such a header can still be allocated.
                string currentStatus = Convert.ToString(remittance.COMPLETED ?? "N");
                if (currentStatus.Equals("Y", StringComparison.OrdinalIgnoreCase))
                {
                    tx.Rollback();
                    return BadRequest(new { Error = $"Remittance #{request.RemittanceNo} is already Allocated for Payment." });
                }

                // An unset PaymentDate is replaced by today, and the same date fills both
                // COMPLETEDDATE and TRANSFERDAY.
                DateTime payDate = request.PaymentDate.Date == default ? DateTime.Today : request.PaymentDate.Date;

                // Once COMPLETED is 'Y', both this method and SaveRemittance refuse any further
                // change to the remittance.
                string updateSql = @"
                    UPDATE subsremittance 
                    SET 
                        COMPLETED = 'Y', 
                        COMPLETEDDATE = @PayDate,
                        TRANSFERPAY = 'Y',
                        TRANSFERDAY = @PayDate
                    WHERE AUTONO = @RemitNo;";

                await conn.ExecuteAsync(updateSql, new { RemitNo = request.RemittanceNo, PayDate = payDate }, tx);
                tx.Commit();

                // The entry is logged after the commit, using the date that was actually stored.
                await _auditService.LogAsync(
                    "subsremittance",
                    request.RemittanceNo.ToString(),
                    "ALLOCATE_SUPPLIER_REMITTANCE_PAYMENT",
                    HttpContext,
                    null,
                    new { RemitNo = request.RemittanceNo, PayDate = payDate },
                    $"Allocated Supplier Remittance #{request.RemittanceNo} for payment on {payDate:yyyy-MM-dd}. Remittance is now permanently locked.",
                    user, user
                );

                return Ok(new { success = true, remittanceNo = request.RemittanceNo, message = $"Supplier Remittance #{request.RemittanceNo} successfully allocated for payment. It is now locked and read-only." });
            }
            catch (Exception ex)
            {
                // The rollback leaves COMPLETED unchanged, so the allocation can be tried again.
                tx.Rollback();
                _logger.LogError(ex, "Failed to allocate supplier remittance #{RemitNo} for payment", request.RemittanceNo);
                return StatusCode(500, new { Error = "Failed to allocate for payment: " + ex.Message });
            }
        }
    }
}
