/*
 * Provides HTTP endpoints on the suppliers controller for supplier account records. They read and
 * replace a supplier's linked age analysis groups, toggle its suspended flag, set its
 * preferred-vendor fields and list pending banking-detail approvals. Each action opens its own
 * connection from the shared connection factory and runs parameterised SQL through Dapper. The
 * three write actions then log the change through the audit service. Any exception becomes a 500
 * response whose message carries the exception text.
 */
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class SuppliersController : ControllerBase
{
    // GET: Get linked age analysis groups for a supplier
    [HttpGet("{code}/age-groups")]
    public async Task<IActionResult> GetSupplierAgeGroups(string code)
    {
        // A blank or whitespace-only code is rejected before any connection is opened.
        if (string.IsNullOrWhiteSpace(code))
        {
            return BadRequest(new { message = "Account code is required." });
        }

        try
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            
            // The stored crnumber is trimmed in SQL and the route code is trimmed in C#, so padded
            // values on either side still match. Sorting is_default descending puts the default
            // group, if any, first, with the rest ordered by name.
            const string sql = @"
                    SELECT 
                        l.group_id AS GroupId,
                        g.group_code AS GroupCode,
                        g.group_name AS GroupName,
                        (l.is_default = 1) AS IsDefault
                    FROM supplier_age_analysis_links l
                    INNER JOIN supplier_age_analysis_groups g ON l.group_id = g.id
                    WHERE TRIM(l.crnumber) = @Code
                    ORDER BY l.is_default DESC, g.group_name ASC;";

            // Materialising with ToList runs the whole read before the connection is disposed at
            // the end of the block.
            var groups = await connection.QueryAsync<SupplierLinkedAgeGroupDto>(sql, new { Code = code.Trim() });
            return Ok(groups.ToList());
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { message = "Failed to get linked age groups: " + ex.Message });
        }
    }

    // PUT: Update linked age analysis groups for a supplier
    [HttpPut("{code}/age-groups")]
    public async Task<IActionResult> UpdateSupplierAgeGroups(string code, [FromBody] UpdateSupplierAgeGroupsRequest request)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return BadRequest(new { message = "Account code is required." });
        }

        // Codes are trimmed and upper-cased, so "  ab12 " and "AB12" address the same rows when
        // written.
        string cleanCode = code.Trim().ToUpper();
        string currentUserCode = GetCurrentUserCode();

        try
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            // BeginTransaction needs an open connection, so a factory connection that is not yet
            // open is opened here.
            if (connection.State != System.Data.ConnectionState.Open) connection.Open();
            // Disposing this transaction without reaching Commit rolls it back. An exception
            // anywhere below therefore leaves both link tables as they were.
            using var transaction = connection.BeginTransaction();

            // Remove existing linked age analysis groups and legacy age analysis group links
            await connection.ExecuteAsync("DELETE FROM supplier_age_analysis_links WHERE crnumber = @Code", new { Code = cleanCode }, transaction);
            // Both tables are cleared first, so the request replaces the full set of links rather
            // than adding to it.
            await connection.ExecuteAsync("DELETE FROM sublinkgroup WHERE crnumber = @Code", new { Code = cleanCode }, transaction);

            // A null request body or no ids gives an empty list, which leaves the supplier with no
            // linked groups after the deletes above.
            var normalizedGroupIds = request?.GetNormalizedGroupIds() ?? new List<int>();
            var normalizedDefaultId = request?.GetNormalizedDefaultGroupId();

            if (normalizedGroupIds.Any())
            {
                // Distinct writes each group once; for ids [3,5,3] with default 5 the rows are (3,
                // not default) and (5, default). A default id that is not in the list marks no row
                // as default.
                foreach (var groupId in normalizedGroupIds.Distinct())
                {
                    bool isDefault = normalizedDefaultId.HasValue && normalizedDefaultId.Value == groupId;

                    // Link to supplier_age_analysis_links
                    const string linkSql = @"
                            INSERT INTO supplier_age_analysis_links (crnumber, group_id, is_default, linked_at, linked_by)
                            VALUES (@CrNumber, @GroupId, @IsDefault, NOW(), @LinkedBy);";
                    
                    await connection.ExecuteAsync(linkSql, new
                    {
                        CrNumber = cleanCode,
                        GroupId = groupId,
                        IsDefault = isDefault ? 1 : 0,
                        LinkedBy = currentUserCode
                    }, transaction);

                    // Link to legacy sublinkgroup (groupno = integer group id)
                    const string legacyLinkSql = @"
                            INSERT IGNORE INTO sublinkgroup (crnumber, groupno)
                            VALUES (@CrNumber, @GroupNo);";
                    
                    // INSERT IGNORE makes MySQL skip a row that would break a unique key rather
                    // than fail the transaction.
                    await connection.ExecuteAsync(legacyLinkSql, new
                    {
                        CrNumber = cleanCode,
                        GroupNo = groupId
                    }, transaction);
                }
            }

            // Commit happens before the audit call, so the links are saved even if the audit write
            // then fails.
            transaction.Commit();

            // The logged count is taken before Distinct, so ids [3,5,3] are reported as 3.
            await _auditService.LogAsync(
                "SupplierAgeGroups",
                cleanCode,
                "UPDATE_LINKS",
                HttpContext,
                details: $"Updated linked Age Analysis Groups for supplier '{cleanCode}' (Linked count: {normalizedGroupIds.Count})"
            );

            return Ok(new { message = "Age analysis group associations updated successfully." });
        }
        catch (Exception ex)
        {
            // The exception text is returned to the caller as part of the message.
            return StatusCode(500, new { message = "Failed to update age group links: " + ex.Message });
        }
    }

    // PUT: Suspend/unsuspend a supplier or subcontractor account
    [HttpPut("{code}/toggle-suspend")]
    public async Task<IActionResult> ToggleSuspend(string code)
    {
        if (string.IsNullOrWhiteSpace(code)) return BadRequest(new { message = "Account Code is required" });

        var cleanCode = code.Trim().ToUpper();

        try
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            // LIMIT 1 picks a single row even if several padded codes trim to the same value. The
            // name and type are read only for the audit entry.
            const string selectSql = "SELECT CRNUMBER, CRNAME, SUBTYPES, SUSPENDED FROM subgeneralinfo WHERE TRIM(CRNUMBER) = @Code LIMIT 1";
            var current = await connection.QueryFirstOrDefaultAsync<dynamic>(selectSql, new { Code = cleanCode });

            if (current == null) return NotFound(new { message = "Account not found" });

            // A NULL SUSPENDED column is treated as "N", meaning active.
            string currentStatus = (string)(current.SUSPENDED ?? "N");
            // Only "Y", in any case, counts as suspended; any other value, such as "N", NULL or an
            // unexpected letter, flips to "Y".
            string newSuspended = string.Equals(currentStatus, "Y", StringComparison.OrdinalIgnoreCase) ? "N" : "Y";

            const string updateSql = "UPDATE subgeneralinfo SET SUSPENDED = @Suspended WHERE TRIM(CRNUMBER) = @Code";
            // The update uses the same trimmed match as the read, so every row that trims to the
            // code gets the new value.
            await connection.ExecuteAsync(updateSql, new { Suspended = newSuspended, Code = cleanCode });

            string action = newSuspended == "Y" ? "SUSPEND" : "ACTIVATE";
            // A SUBTYPES of 0 or NULL is audited as a Subcontractor and any other value as a
            // Supplier.
            string entityType = ((int)(current.SUBTYPES ?? 0)) == 0 ? "Subcontractor" : "Supplier";

            await _auditService.LogAsync(
                entityType,
                cleanCode,
                action,
                HttpContext,
                details: $"{(newSuspended == "Y" ? "Suspended" : "Activated")} {entityType} '{cleanCode}' ({current.CRNAME})"
            );

            // The new flag is returned, so the client can show the state without another read.
            return Ok(new { message = $"Account '{cleanCode}' {(newSuspended == "Y" ? "suspended" : "activated")} successfully.", suspended = newSuspended });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { message = "Error updating status: " + ex.Message });
        }
    }
    // PUT: Mark/unmark a supplier as Preferred & Approved vendor
    [HttpPut("{code}/preferred")]
    public async Task<IActionResult> UpdatePreferredSupplier(string code, [FromBody] UpdatePreferredSupplierRequest request)
    {
        if (string.IsNullOrWhiteSpace(code)) return BadRequest(new { message = "Account Code is required" });

        var cleanCode = code.Trim().ToUpper();

        try
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            
            // 1. Check if supplier exists
            const string checkSql = "SELECT CRNUMBER, CRNAME FROM subgeneralinfo WHERE TRIM(CRNUMBER) = @Code LIMIT 1";
            // The existence check lets a missing supplier return 404 instead of an update that
            // silently touches no rows.
            var current = await connection.QueryFirstOrDefaultAsync<dynamic>(checkSql, new { Code = cleanCode });
            if (current == null) return NotFound(new { message = "Supplier not found" });

            // 2. Perform update
            const string updateSql = @"
                    UPDATE subgeneralinfo
                    SET is_preferred = @IsPreferred,
                        preferred_notes = @PreferredNotes,
                        preferred_categories = @PreferredCategories
                    WHERE TRIM(CRNUMBER) = @Code";
                    
            // Blank notes or categories are stored as NULL and others are trimmed; the boolean is
            // stored as 1 or 0.
            await connection.ExecuteAsync(updateSql, new
            {
                IsPreferred = request.IsPreferred ? 1 : 0,
                PreferredNotes = string.IsNullOrWhiteSpace(request.PreferredNotes) ? null : request.PreferredNotes.Trim(),
                PreferredCategories = string.IsNullOrWhiteSpace(request.PreferredCategories) ? null : request.PreferredCategories.Trim(),
                Code = cleanCode
            });

            // 3. Log Audit
            await _auditService.LogAsync(
                "Supplier",
                cleanCode,
                request.IsPreferred ? "SET_PREFERRED" : "UNSET_PREFERRED",
                HttpContext,
                details: $"{(request.IsPreferred ? "Marked" : "Unmarked")} supplier '{cleanCode}' ({current.CRNAME}) as Preferred"
            );

            // The response echoes the request values as sent, untrimmed and without blank-to-NULL
            // conversion, so they may differ from what was stored.
            return Ok(new { 
                message = $"Supplier '{cleanCode}' {(request.IsPreferred ? "marked as Preferred" : "removed from Preferred")}.",
                isPreferred = request.IsPreferred,
                preferredNotes = request.PreferredNotes,
                preferredCategories = request.PreferredCategories
            });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { message = "Error updating preferred supplier: " + ex.Message });
        }
    }

    // GET: List all pending banking approvals
    [HttpGet("banking-approvals")]
    public async Task<IActionResult> GetPendingBankingApprovals()
    {
        try
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            // The LEFT JOIN keeps approval rows that have no matching supplier, with the name
            // shown as "Unknown" and SubTypes as 0. Only PENDING requests are returned, newest
            // first.
            const string sql = @"
                    SELECT 
                        ba.id AS Id,
                        ba.crnumber AS CrNumber,
                        COALESCE(s.CRNAME, 'Unknown') AS SupplierName,
                        COALESCE(s.SUBTYPES, 0) AS SubTypes,
                        ba.old_bankname AS OldBankName,
                        ba.old_branchname AS OldBranchName,
                        ba.old_branchcode AS OldBranchCode,
                        ba.old_accountno AS OldAccountNo,
                        ba.new_bankname AS NewBankName,
                        ba.new_branchname AS NewBranchName,
                        ba.new_branchcode AS NewBranchCode,
                        ba.new_accountno AS NewAccountNo,
                        ba.status AS Status,
                        ba.requested_by AS RequestedBy,
                        ba.requested_at AS RequestedAt,
                        ba.request_reason AS RequestReason,
                        ba.reviewed_by AS ReviewedBy,
                        ba.reviewed_at AS ReviewedAt,
                        ba.review_notes AS ReviewNotes
                    FROM supplier_bank_approvals ba
                    LEFT JOIN subgeneralinfo s ON TRIM(ba.crnumber) = TRIM(s.CRNUMBER)
                    WHERE ba.status = 'PENDING'
                    ORDER BY ba.requested_at DESC;";
            // The lazy Dapper result is handed to Ok. The old and new bank fields are listed side
            // by side so a reviewer can compare them.
            var approvals = await connection.QueryAsync<BankApprovalDto>(sql);
            return Ok(approvals);
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { message = "Error retrieving pending banking approvals: " + ex.Message });
        }
    }
}
