/*
 * Saves subcontractor remittance drafts and then locks them for payment, each request running in
 * its own database transaction. SaveRemittance creates or updates the subsremittance header. It
 * then points the chosen loadcons and audittrans rows at that remittance and rebuilds its
 * subremittancedetail lines from the same selection. AllocateForPayment sets the header's
 * COMPLETED flag to 'Y', and from then on SaveRemittance refuses to change that remittance. Both
 * endpoints lock the header row with FOR UPDATE, take the acting user from the X-User-Code header,
 * and write an audit entry only after the commit succeeds.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;
using System.Data;
using System.Text.Json;
using Microsoft.Extensions.Primitives;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class SubcontractorRemittanceController : ControllerBase
    {
        /// <summary>
        /// Saves a draft. A RemittanceNo of zero or less inserts a new header, and a positive
        /// number updates the existing one; the number used is returned to the client.
        /// </summary>
        [HttpPost("save")]
        public async Task<IActionResult> SaveRemittance([FromBody] SaveRemittanceRequest request)
        {
            // Only the request itself and SubCode are checked here; totals and entry lists are
            // taken as sent.
            if (request == null || string.IsNullOrWhiteSpace(request.SubCode))
                return BadRequest("Invalid remittance data.");

            // A missing header falls back to SUPPORT; the value is trimmed so it can be checked
            // for blankness next.
            string user = Request.Headers.TryGetValue("X-User-Code", out StringValues headerUser) 
                ? headerUser.ToString().Trim() 
                : "SUPPORT";
            // A header that is present but empty or whitespace also falls back to SUPPORT.
            if (string.IsNullOrWhiteSpace(user)) user = "SUPPORT";

            using IDbConnection conn = _dbConnectionFactory.CreateConnection();
            // The connection must be open before BeginTransaction can be called on it.
            conn.Open();
            using IDbTransaction tx = conn.BeginTransaction();

            try
            {
                // remitNo is replaced with the new AUTONO after an insert. request.RemittanceNo
                // keeps the value the client sent and later decides between the create and update
                // audit actions.
                int remitNo = request.RemittanceNo;

                // 1. Check if this is an existing draft and that it is NOT Allocated for Payment (COMPLETED == 'Y')
                if (remitNo > 0)
                {
                    // FOR UPDATE holds the header row until commit or rollback, so a concurrent
                    // allocation cannot complete it partway through this save. A missing row
                    // returns null, which is read as not completed.
                    string? status = await conn.ExecuteScalarAsync<string>(
                        "SELECT COALESCE(COMPLETED, 'N') FROM subsremittance WHERE AUTONO = @RemitNo FOR UPDATE;",
                        new { RemitNo = remitNo }, transaction: tx);

                    // The comparison ignores case, so 'y' also counts as allocated.
                    if ((status ?? "N").Equals("Y", StringComparison.OrdinalIgnoreCase))
                    {
                        // Rolling back releases the row lock before the early return.
                        tx.Rollback();
                        return BadRequest(new { error = $"Remittance #{remitNo} has already been Allocated for Payment and cannot be changed." });
                    }
                }

                // 2. Filter selected entries from client payload
                var allocatedLoads = request.Loads.Where(l => l.IsAllocated && l.PaymentAmount > 0).ToList();
                // Ticked entries with a zero or negative PaymentAmount are dropped. For example, a
                // load ticked with amount 0 is neither stored nor assigned.
                var allocatedDiesel = request.DieselInvoices.Where(d => d.IsAllocated && d.PaymentAmount > 0).ToList();
                var allocatedMaint = request.MaintenanceInvoices.Where(m => m.IsAllocated && m.PaymentAmount > 0).ToList();

                // 3. Serialize the allocated lists
                string loadsJson = JsonSerializer.Serialize(allocatedLoads);
                // The header keeps a JSON snapshot of only the filtered entries, so the stored
                // info matches the rows assigned below.
                string dieselJson = JsonSerializer.Serialize(allocatedDiesel);
                string maintJson = JsonSerializer.Serialize(allocatedMaint);

                // 4. Upsert the header in subsremittance
                if (remitNo <= 0)
                {
                    // COMPLETED, PAYMENT and TRANSFERPAY start as 'N'. LAST_INSERT_ID runs in the
                    // same batch on the same connection and returns the new AUTONO. Only the date
                    // part of RemittanceDate is stored.
                    remitNo = await conn.ExecuteScalarAsync<int>(@"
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
                            @LoadsTotal, @DieselTotal, @MaintTotal, @PayTotal, 
                            @SettlementTotal, @LoadsJson, @DieselJson, @MaintJson, 
                            'N', 'N'
                        );
                        SELECT LAST_INSERT_ID();",
                        new
                        {
                            request.SubCode,
                            CreateDate = request.RemittanceDate.Date,
                            CreateUser = user,
                            request.LoadsTotal,
                            request.DieselTotal,
                            MaintTotal = request.MaintenanceTotal,
                            request.PayTotal,
                            request.SettlementTotal,
                            LoadsJson = loadsJson,
                            DieselJson = dieselJson,
                            MaintJson = maintJson
                        }, transaction: tx);
                }
                else
                {
                    // The update leaves CREATEDATE, CREATEUSER and the status flags as they were,
                    // so a draft keeps its creator and stays open.
                    await conn.ExecuteAsync(@"
                        UPDATE subsremittance 
                        SET 
                            SUBCODE = @SubCode,
                            LOADSTOTAL = @LoadsTotal,
                            DIESELTOTAL = @DieselTotal,
                            MAINTENANCETOTAL = @MaintTotal,
                            PAYTOTAL = @PayTotal,
                            SETTLEMENTTOTAL = @SettlementTotal,
                            LoadsInfo = @LoadsJson,
                            DieselInfo = @DieselJson,
                            MaintenanceInfo = @MaintJson
                        WHERE AUTONO = @RemitNo;",
                        new
                        {
                            RemitNo = remitNo,
                            request.SubCode,
                            request.LoadsTotal,
                            request.DieselTotal,
                            MaintTotal = request.MaintenanceTotal,
                            request.PayTotal,
                            request.SettlementTotal,
                            LoadsJson = loadsJson,
                            DieselJson = dieselJson,
                            MaintJson = maintJson
                        }, transaction: tx);
                }

                // 5. Clear old selections tied to this draft that are no longer selected in current payload
                var selectedLoadIds = allocatedLoads.Select(l => l.LoadConNo).ToList();
                // Selected loads are checked for conflicts before any loadcons row for them is
                // changed.
                if (selectedLoadIds.Any())
                {
                    // Only loads of this subcontractor that are unassigned or already on this remittance may be taken
                    var takenLoads = await conn.ExecuteScalarAsync<int>(@"
                        SELECT COUNT(*) FROM loadcons 
                        WHERE LOADCONNO IN @SelectedIds AND (COALESCE(REMITTANCE, 0) NOT IN (0, @RemitNo) OR COALESCE(SUBCODE, '') <> @SubCode) FOR UPDATE;",
                        new { RemitNo = remitNo, SelectedIds = selectedLoadIds, request.SubCode }, transaction: tx);

                    // One conflicting load fails the whole save, including a header insert made
                    // just before. For example, load 500 already on remittance 12, selected while
                    // saving remittance 15, gives a count of 1 and a 400 response. Selected IDs
                    // that do not exist in loadcons are not counted.
                    if (takenLoads > 0)
                    {
                        tx.Rollback();
                        return BadRequest(new { error = "One or more selected loads belong to another remittance or sub-contractor." });
                    }

                    // Loads that were on this remittance but are no longer selected are released,
                    // and their payment amount is reset to 0.
                    await conn.ExecuteAsync(@"
                        UPDATE loadcons 
                        SET REMITTANCE = 0, STPAYMENT = 0 
                        WHERE REMITTANCE = @RemitNo AND LOADCONNO NOT IN @SelectedIds;",
                        new { RemitNo = remitNo, SelectedIds = selectedLoadIds }, transaction: tx);
                }
                else
                {
                    // With no loads selected, every load tied to this remittance is released.
                    await conn.ExecuteAsync(@"
                        UPDATE loadcons 
                        SET REMITTANCE = 0, STPAYMENT = 0 
                        WHERE REMITTANCE = @RemitNo;",
                        new { RemitNo = remitNo }, transaction: tx);
                }

                // Set allocated loads in loadcons
                foreach (var ld in allocatedLoads)
                {
                    // Each selected load gets this remittance number and its own payment amount,
                    // one UPDATE per load.
                    await conn.ExecuteAsync(@"
                        UPDATE loadcons 
                        SET REMITTANCE = @RemitNo, STPAYMENT = @PaymentAmt 
                        WHERE LOADCONNO = @LoadNo;",
                        new { RemitNo = remitNo, PaymentAmt = ld.PaymentAmount, LoadNo = ld.LoadConNo }, transaction: tx);
                }

                // Clear old audit selections tied to this draft
                var selectedAuditTrIds = allocatedDiesel.Select(d => d.AutoNo)
                    .Concat(allocatedMaint.Select(m => m.AutoNo)).ToList();
                // Diesel and maintenance invoices both live in audittrans, so their AUTONO values
                // are checked and released together.
                if (selectedAuditTrIds.Any())
                {
                    // This check looks only at REMITTANCENO: an entry counts as taken when it is
                    // tied to a remittance other than 0 or this one.
                    var takenEntries = await conn.ExecuteScalarAsync<int>(@"
                        SELECT COUNT(*) FROM audittrans 
                        WHERE AUTONO IN @SelectedIds AND COALESCE(REMITTANCENO, 0) NOT IN (0, @RemitNo) FOR UPDATE;",
                        new { RemitNo = remitNo, SelectedIds = selectedAuditTrIds }, transaction: tx);

                    // Any conflict rolls back everything written so far in this save, including
                    // the load assignments above.
                    if (takenEntries > 0)
                    {
                        tx.Rollback();
                        return BadRequest(new { error = "One or more selected diesel or maintenance invoices already belong to another remittance." });
                    }

                    // Invoices dropped from the selection are released and their TPAYAMOUNT is
                    // reset to 0.
                    await conn.ExecuteAsync(@"
                        UPDATE audittrans 
                        SET REMITTANCENO = 0, TPAYAMOUNT = 0 
                        WHERE REMITTANCENO = @RemitNo AND AUTONO NOT IN @SelectedIds;",
                        new { RemitNo = remitNo, SelectedIds = selectedAuditTrIds }, transaction: tx);
                }
                else
                {
                    // With no invoices selected, every audittrans entry tied to this remittance is
                    // released.
                    await conn.ExecuteAsync(@"
                        UPDATE audittrans 
                        SET REMITTANCENO = 0, TPAYAMOUNT = 0 
                        WHERE REMITTANCENO = @RemitNo;",
                        new { RemitNo = remitNo }, transaction: tx);
                }

                // Set allocated audit trans entries
                foreach (var dl in allocatedDiesel)
                {
                    // Diesel entries are matched by AUTONO, not by TranNo.
                    await conn.ExecuteAsync(@"
                        UPDATE audittrans 
                        SET REMITTANCENO = @RemitNo, TPAYAMOUNT = @PaymentAmt 
                        WHERE AUTONO = @AutoNo;",
                        new { RemitNo = remitNo, PaymentAmt = dl.PaymentAmount, AutoNo = dl.AutoNo }, transaction: tx);
                }
                // Maintenance entries are assigned the same way as diesel, in a separate pass.
                foreach (var ml in allocatedMaint)
                {
                    // Each maintenance entry receives its own PaymentAmount as TPAYAMOUNT.
                    await conn.ExecuteAsync(@"
                        UPDATE audittrans 
                        SET REMITTANCENO = @RemitNo, TPAYAMOUNT = @PaymentAmt 
                        WHERE AUTONO = @AutoNo;",
                        new { RemitNo = remitNo, PaymentAmt = ml.PaymentAmount, AutoNo = ml.AutoNo }, transaction: tx);
                }

                // 6. Populate line items in subremittancedetail
                await conn.ExecuteAsync("DELETE FROM subremittancedetail WHERE REMITTANCENO = @RemitNo;",
                    new { RemitNo = remitNo }, transaction: tx);

                // The detail lines were deleted just above, so after every save they match the
                // current selection exactly.
                var detailItems = new List<object>();

                foreach (var ld in allocatedLoads)
                {
                    // For loads, TRANNO holds LoadConNo as text, while diesel and maintenance
                    // lines use the client's TranNo.
                    detailItems.Add(new
                    {
                        RemitNo = remitNo,
                        SystemType = 1, // Loads
                        TranNo = ld.LoadConNo.ToString(),
                        Amount = ld.PaymentAmount
                    });
                }
                // Diesel lines are added after all load lines, in the order the client sent them.
                foreach (var dl in allocatedDiesel)
                {
                    detailItems.Add(new
                    {
                        RemitNo = remitNo,
                        SystemType = 2, // Diesel
                        TranNo = dl.TranNo,
                        Amount = dl.PaymentAmount
                    });
                }
                // Maintenance lines come after the diesel lines.
                foreach (var ml in allocatedMaint)
                {
                    detailItems.Add(new
                    {
                        RemitNo = remitNo,
                        SystemType = 4, // Maintenance
                        TranNo = ml.TranNo,
                        Amount = ml.PaymentAmount
                    });
                }
                // The upfront line is added only when the amount is above zero; it has no matching
                // loadcons or audittrans row.
                if (request.UpfrontPayments > 0)
                {
                    detailItems.Add(new
                    {
                        RemitNo = remitNo,
                        SystemType = 6, // Upfront
                        TranNo = "UPFRONT",
                        Amount = request.UpfrontPayments
                    });
                }

                // Dapper runs the INSERT once for each object in the list. The call is skipped
                // when nothing was selected and there is no upfront amount.
                if (detailItems.Any())
                {
                    await conn.ExecuteAsync(@"
                        INSERT INTO subremittancedetail (REMITTANCENO, SYSTEMTYPE, TRANNO, AMOUNT) 
                        VALUES (@RemitNo, @SystemType, @TranNo, @Amount);",
                        detailItems, transaction: tx);
                }

                // Committing releases the row locks and makes the header, row assignments and
                // detail lines visible together.
                tx.Commit();

                // The audit entry is written only after the commit, so it records saves that were
                // persisted.
                await _auditService.LogAsync(
                    "subsremittance",
                    remitNo.ToString(),
                    (request.RemittanceNo > 0 ? "UPDATE_REMITTANCE_DRAFT" : "CREATE_REMITTANCE_DRAFT"),
                    HttpContext,
                    null,
                    new { RemitNo = remitNo, SubCode = request.SubCode, PayTotal = request.PayTotal },
                    $"Saved draft Sub-Contractor Remittance #{remitNo} (In Progress) for {request.SubCode}. Net Pay: R {request.PayTotal:N2}",
                    user,
                    user);

                // The status message reports 'In Progress', which matches COMPLETED still being
                // 'N'.
                return Ok(new { success = true, remitNumber = remitNo, message = $"Remittance #{remitNo} saved successfully with status 'In Progress'." });
            }
            catch (Exception ex)
            {
                // Rolling back undoes the header insert or update and every row assignment made in
                // this request.
                tx.Rollback();
                _logger.LogError(ex, "Failed to save subcontractor remittance for {SubCode}", request.SubCode);
                // The exception message is passed back to the client inside the 500 response.
                return StatusCode(500, new { error = "Failed to save remittance: " + ex.Message });
            }
        }

        /// <summary>
        /// Marks a saved remittance as allocated for payment. After this, SaveRemittance rejects
        /// any change to it.
        /// </summary>
        [HttpPost("allocate-payment")]
        public async Task<IActionResult> AllocateForPayment([FromBody] AllocatePaymentRequest request)
        {
            // Only positive numbers are accepted, because a new draft must first be saved to get
            // an AUTONO.
            if (request == null || request.RemittanceNo <= 0)
                return BadRequest("Invalid remittance number.");

            // The user comes from the request header in the same way as in SaveRemittance.
            string user = Request.Headers.TryGetValue("X-User-Code", out StringValues headerUser) 
                ? headerUser.ToString().Trim() 
                : "SUPPORT";
            if (string.IsNullOrWhiteSpace(user)) user = "SUPPORT";

            using IDbConnection conn = _dbConnectionFactory.CreateConnection();
            // The connection is opened before the transaction so that the locking read can run
            // inside it.
            conn.Open();
            using IDbTransaction tx = conn.BeginTransaction();

            try
            {
                // 1. Check existing remittance and lock it. Also make sure it is not already Allocated for Payment
                var rem = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT AUTONO, SUBCODE, COMPLETED, PAYTOTAL, PAYMENT 
                    FROM subsremittance 
                    WHERE AUTONO = @RemitNo FOR UPDATE;",
                    new { RemitNo = request.RemittanceNo }, transaction: tx);

                // Without a header row there is nothing to lock, so the call returns 404 after
                // rolling back.
                if (rem == null)
                {
                    tx.Rollback();
                    return NotFound($"Remittance #{request.RemittanceNo} not found.");
                }

                // COMPLETED is read through a dynamic row; a database null becomes "N" before the
                // comparison.
                string status = Convert.ToString(rem.COMPLETED ?? "N");
                // Allocating a second time is refused, so COMPLETEDDATE and TRANSFERDAY are never
                // overwritten.
                if (status.Equals("Y", StringComparison.OrdinalIgnoreCase))
                {
                    tx.Rollback();
                    return BadRequest(new { error = $"Remittance #{request.RemittanceNo} is already Allocated for Payment." });
                }

                // 2. Update header payment date and status flags
                DateTime payDate = (request.PaymentDate != default && request.PaymentDate.Date != DateTime.MinValue) ? request.PaymentDate.Date : DateTime.Today;
                
                // payDate falls back to today's date when the client sends no date, because an
                // omitted date binds as DateTime.MinValue. COMPLETEDDATE and TRANSFERDAY get the
                // same date here.
                await conn.ExecuteAsync(@"
                    UPDATE subsremittance 
                    SET 
                        COMPLETED = 'Y', 
                        COMPLETEDDATE = @PayDate,
                        TRANSFERPAY = 'Y',
                        TRANSFERDAY = @PayDate
                    WHERE AUTONO = @RemitNo;",
                    new { RemitNo = request.RemittanceNo, PayDate = payDate }, transaction: tx);

                // Only COMPLETED and the transfer fields change. Load and invoice assignments stay
                // as the last save left them.
                tx.Commit();

                // As in SaveRemittance, the audit entry is written only after a successful commit.
                await _auditService.LogAsync(
                    "subsremittance",
                    request.RemittanceNo.ToString(),
                    "ALLOCATE_FOR_PAYMENT",
                    HttpContext,
                    null,
                    new { RemitNo = request.RemittanceNo, PayDate = payDate },
                    $"Allocated Sub-Contractor Remittance #{request.RemittanceNo} for payment on {payDate:yyyy-MM-dd}. Screen is now permanently locked against modifications.",
                    user,
                    user);

                // The response uses the client's number, which the locking read has confirmed
                // exists.
                return Ok(new { success = true, remitNumber = request.RemittanceNo, message = $"Remittance #{request.RemittanceNo} successfully allocated for payment. It is now locked and read-only." });
            }
            catch (Exception ex)
            {
                // Rolling back releases the header lock when the update or commit throws.
                tx.Rollback();
                _logger.LogError(ex, "Failed to allocate remittance #{RemitNo} for payment", request.RemittanceNo);
                // The exception text is included in the 500 response, as in SaveRemittance.
                return StatusCode(500, new { error = "Failed to allocate for payment: " + ex.Message });
            }
        }
    }
}
