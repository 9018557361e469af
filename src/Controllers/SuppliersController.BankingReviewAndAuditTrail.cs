/*
 * Applies or declines queued supplier banking-detail changes and lists a supplier's recent audit
 * history. Approve and reject each check the caller's approval permission, then lock the pending
 * row in a transaction, update it and commit, and only then write an audit entry. Approve also
 * copies the queued bank fields onto the supplier's subgeneralinfo row in the same transaction.
 * The audit-trail read lists entries logged under the same code for supplier, subcontractor and
 * bank-detail entities, so decisions made here appear there.
 */
using System;
using System.Data;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models.Common;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class SuppliersController : ControllerBase
    {
        [HttpPost("banking-approvals/{id}/approve")]
        public async Task<IActionResult> ApproveBanking(int id, [FromBody] ReviewBankingRequest request)
        {
            // Read before the try block, so a failure here is not turned into the 500 response
            // below.
            string currentUserCode = GetCurrentUserCode();
            try
            {
                using (IDbConnection connection = _dbConnectionFactory.CreateConnection())
                {
                    // Permission is checked before any row is locked, so a caller without
                    // permission returns 403 without opening a transaction.
                    bool hasApprovalPermission = await CheckUserHasBankingApprovalAsync(connection, currentUserCode);
                    if (!hasApprovalPermission)
                    {
                        return StatusCode(403, new ApiResponse<string>("You do not have permission to approve banking details changes. Please contact your system administrator."));
                    }

                    // Dapper opens a closed connection only for the length of a single call, but
                    // BeginTransaction needs it open and kept open for every statement that
                    // follows.
                    if (connection.State != ConnectionState.Open) connection.Open();
                    using var transaction = connection.BeginTransaction();

                    // Retrieve pending request
                    var checkSql = "SELECT * FROM supplier_bank_approvals WHERE id = @Id AND status = 'PENDING' LIMIT 1 FOR UPDATE";
                    // Only a row still in PENDING qualifies. An id that was already approved or
                    // rejected returns 404, the same as a missing id. The row stays locked until
                    // the commit, so a second reviewer waits here and then finds it decided.
                    var approval = await connection.QueryFirstOrDefaultAsync<dynamic>(checkSql, new { Id = id }, transaction);
                    // Returning here leaves the transaction uncommitted; disposing it then rolls
                    // back and releases the row lock.
                    if (approval == null)
                    {
                        return NotFound(new ApiResponse<string>("Pending banking approval request not found or already processed."));
                    }

                    // The dynamic row exposes lower-case column names. Only branch name and branch
                    // code fall back to empty strings when null; bank name and account number are
                    // written as stored.
                    string crNumber = (string)approval.crnumber;
                    string newBankName = (string)approval.new_bankname;
                    string newBranchName = (string)approval.new_branchname ?? string.Empty;
                    string newBranchCode = (string)approval.new_branchcode ?? string.Empty;
                    string newAccountNo = (string)approval.new_accountno;

                    // 1. Update official subgeneralinfo banking values
                    var updateInfoSql = @"
                    UPDATE subgeneralinfo 
                    SET BANKNAME = @BankName,
                        BRANCHNAME = @BranchName,
                        BRANCHCODE = @BranchCode,
                        ACCOUNTNO = @AccountNo
                    WHERE TRIM(CRNUMBER) = @Code;";
                    // Both sides are trimmed, so a stored CRNUMBER of "AB12 " matches a request
                    // code of " AB12". Every matching supplier row receives the new values.
                    await connection.ExecuteAsync(updateInfoSql, new
                    {
                        BankName = newBankName,
                        BranchName = newBranchName,
                        BranchCode = newBranchCode,
                        AccountNo = newAccountNo,
                        Code = crNumber.Trim()
                    }, transaction);

                    // 2. Update workflow approval status
                    var updateApprovalSql = @"
                    UPDATE supplier_bank_approvals 
                    SET status = 'APPROVED',
                        reviewed_by = @User,
                        reviewed_at = @Now,
                        review_notes = @Notes
                    WHERE id = @Id;";
                    // The request is re-marked by id alone; the row locked above can't be decided
                    // by another reviewer before the commit. The supplier update and this update
                    // commit together; the audit write follows on its own.
                    await connection.ExecuteAsync(updateApprovalSql, new
                    {
                        User = currentUserCode,
                        Now = DateTime.UtcNow,
                        Notes = request?.Notes ?? "Approved by manager",
                        Id = id
                    }, transaction);
                    // Commit covers the supplier update and the status change together. An
                    // exception before this line leaves both uncommitted, and they roll back when
                    // the transaction is disposed.
                    transaction.Commit();

                    // 3. Log Audit Trail
                    await _auditService.LogAsync(
                        "SupplierBankDetails",
                        crNumber,
                        "BANKING_APPROVED",
                        HttpContext,
                        new { BankName = approval.old_bankname, AccountNo = approval.old_accountno, BranchCode = approval.old_branchcode },
                        new { BankName = newBankName, AccountNo = newAccountNo, BranchCode = newBranchCode },
                        details: $"Approved banking details for account '{crNumber}'. Bank: {newBankName}, Account: {newAccountNo}."
                    );

                    // The supplier code is returned as the response data so the caller can refresh
                    // that supplier.
                    return Ok(ApiResponse<string>.Success(crNumber, $"Banking details for account '{crNumber}' approved and activated successfully."));
                }
            }
            catch (Exception ex)
            {
                // Any exception lands here, including one thrown by the audit write after the
                // commit. In that case the caller gets a 500 even though the approval is already
                // saved.
                return StatusCode(500, new ApiResponse<string>("Error approving banking details: " + ex.Message));
            }
        }

        [HttpPost("banking-approvals/{id}/reject")]
        public async Task<IActionResult> RejectBanking(int id, [FromBody] ReviewBankingRequest request)
        {
            // As in approve, read outside the try block.
            string currentUserCode = GetCurrentUserCode();
            try
            {
                using (IDbConnection connection = _dbConnectionFactory.CreateConnection())
                {
                    // Uses the same permission check as approve, so one permission governs both
                    // decisions.
                    bool hasApprovalPermission = await CheckUserHasBankingApprovalAsync(connection, currentUserCode);
                    if (!hasApprovalPermission)
                    {
                        return StatusCode(403, new ApiResponse<string>("You do not have permission to review banking details. Please contact your system administrator."));
                    }

                    // Opened explicitly for the same reason as in approve: the transaction must
                    // span the lock and the update.
                    if (connection.State != ConnectionState.Open) connection.Open();
                    using var transaction = connection.BeginTransaction();

                    // Retrieve pending request
                    var checkSql = "SELECT * FROM supplier_bank_approvals WHERE id = @Id AND status = 'PENDING' LIMIT 1 FOR UPDATE";
                    // The same locked pending-only lookup as approve, so a request can be decided
                    // once at most by either endpoint.
                    var approval = await connection.QueryFirstOrDefaultAsync<dynamic>(checkSql, new { Id = id }, transaction);
                    if (approval == null)
                    {
                        return NotFound(new ApiResponse<string>("Pending banking approval request not found or already processed."));
                    }

                    // Only the supplier code is needed here. A rejection leaves subgeneralinfo
                    // untouched, so the old bank details stay in force.
                    string crNumber = (string)approval.crnumber;

                    // Update workflow approval status to REJECTED
                    var updateApprovalSql = @"
                    UPDATE supplier_bank_approvals 
                    SET status = 'REJECTED',
                        reviewed_by = @User,
                        reviewed_at = @Now,
                        review_notes = @Notes
                    WHERE id = @Id;";
                    // The status change is the only write in this transaction. Once it commits,
                    // the request no longer matches the PENDING filter and cannot be approved
                    // later.
                    await connection.ExecuteAsync(updateApprovalSql, new
                    {
                        User = currentUserCode,
                        Now = DateTime.UtcNow,
                        Notes = request.Notes ?? "Rejected by manager",
                        Id = id
                    }, transaction);
                    // Releases the row lock. A reviewer waiting on the same id then sees it as
                    // decided and gets 404.
                    transaction.Commit();

                    // Log Audit Trail
                    await _auditService.LogAsync(
                        "SupplierBankDetails",
                        crNumber,
                        "BANKING_REJECTED",
                        HttpContext,
                        details: $"Rejected banking details change for account '{crNumber}'. Reason: {request.Notes}"
                    );

                    // Mirrors the approve response, returning the supplier code as data.
                    return Ok(ApiResponse<string>.Success(crNumber, $"Banking details change for account '{crNumber}' rejected."));
                }
            }
            catch (Exception ex)
            {
                // Catches failures from the lookup, the update, the commit and the audit write
                // alike.
                return StatusCode(500, new ApiResponse<string>("Error rejecting banking details: " + ex.Message));
            }
        }

        [HttpGet("{code}/audit-trail")]
        public async Task<IActionResult> GetAuditTrail(string code)
        {
            // A blank or whitespace-only code is rejected before any connection is made.
            if (string.IsNullOrWhiteSpace(code))
            {
                return BadRequest(new ApiResponse<string>("Account Code is required"));
            }

            try
            {
                using (IDbConnection connection = _dbConnectionFactory.CreateConnection())
                {
                    // Column aliases match the property names of AuditLogItemDto so Dapper can map
                    // each row by name. The IN list merges supplier, subcontractor and bank-detail
                    // history into one timeline. Rows come newest first and are capped at 50, so
                    // older entries are not returned.
                    var sql = @"
                    SELECT 
                        id AS Id,
                        action AS Action,
                        changed_by_user_code AS ChangedByUserCode,
                        changed_by_user_name AS ChangedByUserName,
                        pre_change_values AS PreChangeValues,
                        post_change_values AS PostChangeValues,
                        details AS Details,
                        created_at AS CreatedAt
                    FROM audit_logs
                    WHERE entity_name IN ('Supplier', 'Subcontractor', 'SupplierBankDetails')
                      AND TRIM(entity_id) = @Code
                    ORDER BY created_at DESC
                    LIMIT 50;";

                    // The code is trimmed to match TRIM(entity_id), so " AB12" finds entries
                    // stored as "AB12". An unknown code yields an empty list with 200, not 404.
                    var results = await connection.QueryAsync<AuditLogItemDto>(sql, new { Code = code.Trim() });
                    return Ok(results);
                }
            }
            catch (Exception ex)
            {
                // Unlike the review endpoints, this read opens no transaction, so a failure here
                // has nothing to roll back.
                return StatusCode(500, new ApiResponse<string>("Error retrieving audit trail: " + ex.Message));
            }
        }
    }
}
