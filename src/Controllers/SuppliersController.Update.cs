/*
 * Updates a supplier or sub-contractor row, looked up by its trimmed, upper-cased account code,
 * from a PUT request, and returns 404 if no row matches. Banking details take one of two paths. If
 * the current user has banking approval, the new values are written straight to the row. Otherwise
 * the row keeps its old banking values and a PENDING request is logged in supplier_bank_approvals.
 * The approval-table writes run first, outside the transaction. The transaction then covers the
 * main row update, the age-group links, the e-mail list and the web-access flag, and only after it
 * commits is an audit entry written from the old row and the saved parameters.
 */
using System.Data;
using Dapper;
using MySqlConnector;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Data;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class SuppliersController : ControllerBase
    {
        /// <summary>
        /// The code comes from the route. The body carries the full set of values, because every
        /// column in the main update is overwritten.
        /// </summary>
        [HttpPut("{code}")]
        public async Task<IActionResult> UpdateSupplier(string code, [FromBody] SaveSupplierRequest request)
        {
            // A blank code is rejected before any connection is created.
            if (string.IsNullOrWhiteSpace(code)) return BadRequest(new { message = "Account Code is required" });
            // The same normalized code is used for every lookup, insert, audit entry and message
            // below. The queries compare it against TRIM(CRNUMBER), so padded stored codes still
            // match.
            code = code.Trim().ToUpper();
            // The actor is recorded as reviewer, requester and link creator in the writes below.
            var actor = GetCurrentUserCode();
            try
            {
                // The connection is disposed when the method exits. It is opened explicitly only
                // before the transaction, because Dapper opens and closes a closed connection
                // around each earlier call.
                using var conn = _dbConnectionFactory.CreateConnection();
                // The dynamic row is kept whole, because it is passed to the audit log as the
                // pre-change values. LIMIT 1 means that if several rows trim to the same code,
                // only the first is considered.
                var oldSupplier = await conn.QueryFirstOrDefaultAsync("SELECT * FROM subgeneralinfo WHERE TRIM(CRNUMBER) = @Code LIMIT 1", new { Code = code });
                if (oldSupplier == null)
                    return NotFound(new { message = $"Supplier / Sub-Contractor with code '{code}' not found." });

                // This flag alone decides whether a banking change is applied directly or queued
                // for approval.
                bool hasBankingApproval = await CheckUserHasBankingApprovalAsync(conn, actor);

                // Load old banking values
                string oldBankName = (string)(oldSupplier?.BANKNAME ?? string.Empty);
                // Database values that come back null become empty strings, so the
                // case-insensitive comparisons below treat null and empty alike.
                string oldBranchName = (string)(oldSupplier?.BRANCHNAME ?? string.Empty);
                string oldBranchCode = (string)(oldSupplier?.BRANCHCODE ?? string.Empty);
                string oldAccountNo = (string)(oldSupplier?.ACCOUNTNO ?? string.Empty);

                // Request values are trimmed and null becomes empty, so " FNB " compared with a
                // stored "FNB" counts as no change.
                string newBankName = request.BankName?.Trim() ?? string.Empty;
                string newBranchName = request.BranchName?.Trim() ?? string.Empty;
                string newBranchCode = request.BranchCode?.Trim() ?? string.Empty;
                string newAccountNo = request.AccountNo?.Trim() ?? string.Empty;

                // Only bank name, account number and branch code count as a change, compared
                // case-insensitively. For example, old "FNB"/"123" against new "fnb"/"123" is
                // unchanged. A change to branch name alone leaves bankingChanged false, so the old
                // branch name is saved.
                bool bankingChanged = !string.Equals(oldBankName, newBankName, StringComparison.OrdinalIgnoreCase) ||
                                      !string.Equals(oldAccountNo, newAccountNo, StringComparison.OrdinalIgnoreCase) ||
                                      !string.Equals(oldBranchCode, newBranchCode, StringComparison.OrdinalIgnoreCase);

                // This flag drives the audit detail text, the response message and the
                // isPendingApproval field.
                bool pendingApprovalSubmitted = false;

                // Prepare banking columns for subgeneralinfo (saved as old until approved, unless user has approval rights)
                string bankNameToSave = oldBankName;
                // By default the banking columns are rewritten with their current values, so a
                // non-approver's update leaves banking untouched in subgeneralinfo.
                string branchNameToSave = oldBranchName;
                string branchCodeToSave = oldBranchCode;
                string accountNoToSave = oldAccountNo;

                // A change that leaves bank name or account number blank is neither applied nor
                // queued. For example, clearing the account number makes bankingChanged true but
                // skips this block, and the old values remain.
                if (bankingChanged && !string.IsNullOrWhiteSpace(newBankName) && !string.IsNullOrWhiteSpace(newAccountNo))
                {
                    // An approver's direct edit also closes any outstanding PENDING requests for
                    // this code as APPROVED, so none is left waiting after the values are already
                    // live.
                    if (hasBankingApproval)
                    {
                        // User has authority to update banking directly
                        bankNameToSave = newBankName;
                        // Branch name is taken from the request here even though it played no part
                        // in detecting the change.
                        branchNameToSave = newBranchName;
                        branchCodeToSave = newBranchCode;
                        accountNoToSave = newAccountNo;

                        // Mark existing pending requests as APPROVED automatically (authorized by manager)
                        await conn.ExecuteAsync(@"
                            UPDATE supplier_bank_approvals 
                            SET status = 'APPROVED', reviewed_by = @User, reviewed_at = @Now, review_notes = 'Directly updated by authorized approver'
                            WHERE TRIM(crnumber) = @Code AND status = 'PENDING';",
                            new { User = actor, Now = DateTime.UtcNow, Code = code });
                    }
                    else
                    {
                        // For a non-approver, any earlier PENDING requests for this code are first
                        // marked SUPERSEDED, then a new one is inserted. This leaves at most one
                        // PENDING row per code from this path.
                        pendingApprovalSubmitted = true;

                        // Mark existing pending requests as SUPERSEDED and log the new pending request
                        await conn.ExecuteAsync(@"
                            UPDATE supplier_bank_approvals 
                            SET status = 'SUPERSEDED', reviewed_by = @User, reviewed_at = @Now, review_notes = 'Superseded by newer update'
                            WHERE TRIM(crnumber) = @Code AND status = 'PENDING';",
                            new { User = actor, Now = DateTime.UtcNow, Code = code });

                        // Insert new pending record
                        string insertApprovalSql = @"
                            INSERT INTO supplier_bank_approvals (
                                crnumber, old_bankname, old_branchname, old_branchcode, old_accountno,
                                new_bankname, new_branchname, new_branchcode, new_accountno,
                                status, requested_by, requested_at, request_reason
                            )
                            VALUES (
                                @CrNumber, @OldBankName, @OldBranchName, @OldBranchCode, @OldAccountNo,
                                @NewBankName, @NewBranchName, @NewBranchCode, @NewAccountNo,
                                'PENDING', @RequestedBy, @RequestedAt, @RequestReason
                            );";
                        // Old and new values are both stored, so the request records exactly what
                        // would change. When the caller gives no reason, a fixed text is used.
                        await conn.ExecuteAsync(insertApprovalSql, new {
                            CrNumber = code,
                            OldBankName = oldBankName,
                            OldBranchName = oldBranchName,
                            OldBranchCode = oldBranchCode,
                            OldAccountNo = oldAccountNo,
                            NewBankName = newBankName,
                            NewBranchName = newBranchName,
                            NewBranchCode = newBranchCode,
                            NewAccountNo = newAccountNo,
                            RequestedBy = actor,
                            RequestedAt = DateTime.UtcNow,
                            RequestReason = request.BankChangeReason ?? "User updated banking details (requires authorization)"
                        });
                    }
                }

                // Every listed column is overwritten from the parameters below. The banking
                // columns receive the ToSave values, not the raw request values.
                string updateSql = @"
                    UPDATE subgeneralinfo SET
                        CRNAME = @CrName,
                        SUBTYPES = @SubTypes,
                        SUSPENDED = @Suspended,
                        GROUPNO = @GroupNo,
                        CRE_CONTACT = @ContactPerson,
                        CRE_REG_NO = @RegNo,
                        CRE_VAT_NO = @VatNo,
                        ACCOUNTING_CODE = @AccountingCode,
                        ACCOUNTING_CODE2 = @AccountingCode2,
                        CRE_TEL_NO1 = @TelNo1,
                        CRE_TEL_NO2 = @TelNo2,
                        CRE_FAX_NO = @FaxNo,
                        CRE_ADDRESS_NO1 = @Address1,
                        CRE_ADDRESS_NO2 = @Address2,
                        CRE_ADDRESS_NO3 = @Address3,
                        CRE_ADDRESS_NO4 = @Address4,
                        CRE_ADDRESS_CODE = @AddressCode,
                        CRE_POSTAL_NO1 = @Postal1,
                        CRE_POSTAL_NO2 = @Postal2,
                        CRE_POSTAL_NO3 = @Postal3,
                        CRE_POSTAL_NO4 = @Postal4,
                        CRE_POSTAL_CODE = @PostalCode,
                        MONTHLYCL = @MonthlyCreditLimit,
                        TOTALCL = @TotalCreditLimit,
                        SUPTERMS = @PaymentTerms,
                        BANKNAME = @BankName,
                        BRANCHNAME = @BranchName,
                        BRANCHCODE = @BranchCode,
                        ACCOUNTNO = @AccountNo,
                        DIESELPRICETYPE = @DieselPriceType,
                        dieselcustomprice = @DieselCustomPrice,
                        LOADPRICETYPE = @LoadPriceType,
                        MAINPRICETYPE = @MainPriceType,
                        DIESELALLOW = @DieselAllow,
                        ALLOWMAINTENANCE = @AllowMaintenance,
                        automaildieselstatement = @AutoMailDieselStatement,
                        DIESELLINKACCOUNT = @DieselLinkAccount,
                        MAINTENANCELINKACCOUNT = @MaintenanceLinkAccount,
                        UPFRONTCL = @UpfrontCreditLimit,
                        DCLARRANGEMENT = @DclArrangement,
                        DCLPERC = @DclPerc,
                        ownfleetpricing = @InterCompanyOwnFleet,
                        FINDONOTIMPORT = @FinDoNotImport,
                        DIESELRTSFINIMPORT = @DieselRtsFinImport,
                        MAINTENANCERTSFINIMPORT = @MaintenanceRtsFinImport,
                        fuelmanprocess = @FuelmanProcess,
                        fuelmanprintslipprice = @FuelmanPrintSlipPrice,
                        extralimit = @ExtraLimit
                    WHERE TRIM(CRNUMBER) = @CrNumber;";

                // Only "Y" in any case suspends. Null, empty or any other value becomes "N".
                string suspendedValue = string.Equals(request.Suspended, "Y", StringComparison.OrdinalIgnoreCase) ? "Y" : "N";
                // The expired-document check runs only when SubTypes is 0 (labelled Subcontractor
                // in the audit) and the request leaves the record active. A request that already
                // suspends skips it.
                if (request.SubTypes == 0 && suspendedValue == "N")
                {
                    // This counts expired document rows in groups that are both compulsory and
                    // expiry-required, ignoring a group when another row for the same code and
                    // group is still current. For example, group 5 with one row expired yesterday
                    // and one expiring next year is not counted. Only whether the count is above
                    // zero matters.
                    string expiredDocSql = @"
                        SELECT COUNT(*)
                        FROM subslelgalgroups g
                        JOIN subslegalinformation i ON g.SLGNUMBER = i.SLGNUMBER AND TRIM(i.SUBCODE) = @Code
                        WHERE g.COMPULSARY = 'Y' AND g.EXPREQUIRED = 'Y' AND i.EXPIRYDATE < CURDATE()
                        AND NOT EXISTS (
                            SELECT 1 FROM subslegalinformation i2
                            WHERE TRIM(i2.SUBCODE) = @Code AND i2.SLGNUMBER = g.SLGNUMBER AND i2.EXPIRYDATE >= CURDATE()
                        );";
                    // ExecuteScalarAsync<int> reads the COUNT(*) result. A code with no legal rows
                    // gives 0 and keeps the requested status.
                    int expiredCount = await conn.ExecuteScalarAsync<int>(expiredDocSql, new { Code = code });
                    if (expiredCount > 0)
                    {
                        // The requested "N" is overridden, so the record is saved suspended even
                        // though the caller asked for active.
                        suspendedValue = "Y";
                    }
                }

                // This object is both the SQL parameter set and the post-change values in the
                // audit log, so what is logged matches what was written. Missing price types
                // default to 1 and missing amounts to 0.
                var parameters = new
                {
                    CrNumber = code,
                    CrName = request.CrName.Trim().ToUpper(),
                    SubTypes = request.SubTypes,
                    Suspended = suspendedValue,
                    GroupNo = request.GroupNo,
                    ContactPerson = request.ContactPerson?.Trim() ?? string.Empty,
                    RegNo = request.RegNo?.Trim() ?? string.Empty,
                    VatNo = request.VatNo?.Trim() ?? string.Empty,
                    AccountingCode = request.AccountingCode?.Trim() ?? string.Empty,
                    AccountingCode2 = request.AccountingCode2?.Trim() ?? string.Empty,
                    TelNo1 = request.TelNo1?.Trim() ?? string.Empty,
                    TelNo2 = request.TelNo2?.Trim() ?? string.Empty,
                    FaxNo = request.FaxNo?.Trim() ?? string.Empty,
                    Address1 = request.Address1?.Trim() ?? string.Empty,
                    Address2 = request.Address2?.Trim() ?? string.Empty,
                    Address3 = request.Address3?.Trim() ?? string.Empty,
                    Address4 = request.Address4?.Trim() ?? string.Empty,
                    AddressCode = request.AddressCode?.Trim() ?? string.Empty,
                    Postal1 = request.Postal1?.Trim() ?? string.Empty,
                    Postal2 = request.Postal2?.Trim() ?? string.Empty,
                    Postal3 = request.Postal3?.Trim() ?? string.Empty,
                    Postal4 = request.Postal4?.Trim() ?? string.Empty,
                    PostalCode = request.PostalCode?.Trim() ?? string.Empty,
                    MonthlyCreditLimit = request.MonthlyCreditLimit ?? 0m,
                    TotalCreditLimit = request.TotalCreditLimit ?? 0m,
                    PaymentTerms = request.PaymentTerms ?? 0,
                    BankName = bankNameToSave,
                    BranchName = branchNameToSave,
                    BranchCode = branchCodeToSave,
                    AccountNo = accountNoToSave,
                    DieselPriceType = request.DieselPriceType ?? 1,
                    DieselCustomPrice = request.DieselCustomPrice ?? 0m,
                    LoadPriceType = request.LoadPriceType ?? 1,
                    MainPriceType = request.MainPriceType ?? 1,
                    DieselAllow = string.Equals(request.DieselAllow, "Y", StringComparison.OrdinalIgnoreCase) ? "Y" : "N",
                    AllowMaintenance = string.Equals(request.AllowMaintenance, "Y", StringComparison.OrdinalIgnoreCase) ? "Y" : "N",
                    AutoMailDieselStatement = string.Equals(request.AutoMailDieselStatement, "Y", StringComparison.OrdinalIgnoreCase) ? "Y" : "N",
                    DieselLinkAccount = request.DieselLinkAccount?.Trim() ?? string.Empty,
                    MaintenanceLinkAccount = request.MaintenanceLinkAccount?.Trim() ?? string.Empty,
                    UpfrontCreditLimit = request.UpfrontCreditLimit ?? 0m,
                    DclArrangement = string.Equals(request.DclArrangement, "Y", StringComparison.OrdinalIgnoreCase) ? "Y" : "N",
                    DclPerc = request.DclPerc ?? 0m,
                    InterCompanyOwnFleet = string.Equals(request.InterCompanyOwnFleet, "Y", StringComparison.OrdinalIgnoreCase) ? "Y" : "N",
                    FinDoNotImport = string.Equals(request.FinDoNotImport, "Y", StringComparison.OrdinalIgnoreCase) ? "Y" : "N",
                    DieselRtsFinImport = string.Equals(request.DieselRtsFinImport, "Y", StringComparison.OrdinalIgnoreCase) ? "Y" : "N",
                    MaintenanceRtsFinImport = string.Equals(request.MaintenanceRtsFinImport, "Y", StringComparison.OrdinalIgnoreCase) ? "Y" : "N",
                    FuelmanProcess = request.FuelmanProcess ?? 1,
                    FuelmanPrintSlipPrice = string.Equals(request.FuelmanPrintSlipPrice, "Y", StringComparison.OrdinalIgnoreCase) ? "Y" : "N",
                    ExtraLimit = request.ExtraLimit ?? 0m
                };

                // BeginTransaction needs an open connection. The earlier Dapper calls may have
                // left it closed.
                if (conn.State != ConnectionState.Open) conn.Open();
                // Everything from here to Commit either persists together or not at all. If an
                // exception escapes, the using disposes the uncommitted transaction and its writes
                // are rolled back.
                using var tx = conn.BeginTransaction();
                // The transaction is passed to each call. Commands on this connection must run
                // inside the transaction once it has been started.
                await conn.ExecuteAsync(updateSql, parameters, tx);

                // Update Linked Age Groups
                if (request.LinkedAgeGroupIds != null)
                {
                    // A null list leaves existing links untouched, while an empty list deletes
                    // them all. Both link tables are cleared and then rebuilt from the same ids,
                    // so they stay in step.
                    await conn.ExecuteAsync("DELETE FROM supplier_age_analysis_links WHERE crnumber = @Code", new { Code = code }, tx);
                    await conn.ExecuteAsync("DELETE FROM sublinkgroup WHERE crnumber = @Code", new { Code = code }, tx);
                    // Distinct prevents duplicate link rows when the same id is sent twice.
                    foreach (var grpId in request.LinkedAgeGroupIds.Distinct())
                    {
                        // Only the id equal to DefaultAgeGroupId is flagged default. If that id is
                        // not in the list, no link is marked default.
                        bool isDefault = request.DefaultAgeGroupId.HasValue && request.DefaultAgeGroupId.Value == grpId;
                        string linkSql = @"
                            INSERT INTO supplier_age_analysis_links (crnumber, group_id, is_default, linked_at, linked_by)
                            VALUES (@CrNumber, @GroupId, @IsDefault, NOW(), @LinkedBy);";
                        await conn.ExecuteAsync(linkSql, new { CrNumber = code, GroupId = grpId, IsDefault = isDefault ? 1 : 0, LinkedBy = actor }, tx);

                        // INSERT IGNORE makes MySQL skip a row that would break a unique key
                        // instead of failing the transaction.
                        string supLinkSql = @"
                            INSERT IGNORE INTO sublinkgroup (crnumber, groupno)
                            VALUES (@CrNumber, @GroupNo);";
                        await conn.ExecuteAsync(supLinkSql, new { CrNumber = code, GroupNo = grpId }, tx);
                    }
                }

                // Update Emails
                if (request.Emails != null)
                {
                    // Null keeps the current e-mails and an empty list removes them. Entries with
                    // a blank address are dropped rather than stored.
                    await conn.ExecuteAsync("DELETE FROM subsemail WHERE TRIM(SUBCODE) = @Code", new { Code = code }, tx);
                    foreach (var mail in request.Emails.Where(e => !string.IsNullOrWhiteSpace(e.MailAddress)))
                    {
                        // A missing, zero or negative mail type is stored as 1.
                        int mailTypeVal = mail.MailType > 0 ? mail.MailType : 1;
                        string emailInsertSql = @"
                            INSERT INTO subsemail (SUBCODE, MAILTYPE, MAILNAME, MAILADDRESS)
                            VALUES (@SubCode, @MailType, @MailName, @MailAddress);";
                        await conn.ExecuteAsync(emailInsertSql, new
                        {
                            SubCode = code,
                            MailType = mailTypeVal,
                            MailName = mail.MailName?.Trim() ?? string.Empty,
                            MailAddress = mail.MailAddress.Trim()
                        }, tx);
                    }
                }

                // Update SubWebAccess if provided
                if (!string.IsNullOrWhiteSpace(request.SubWebAccess))
                {
                    // A blank value leaves subwebaccess as it is. Any non-blank value other than
                    // "Y" sets it to "N".
                    string webAccessVal = string.Equals(request.SubWebAccess, "Y", StringComparison.OrdinalIgnoreCase) ? "Y" : "N";
                    string webAccessSql = @"
                        UPDATE subgeneralinfo SET subwebaccess = @SubWebAccess 
                        WHERE TRIM(CRNUMBER) = @Code;";
                    await conn.ExecuteAsync(webAccessSql, new { SubWebAccess = webAccessVal, Code = code }, tx);
                }
                // Commit happens before the audit, so an audit failure still returns 500 even
                // though the update has been saved.
                tx.Commit();

                // The label follows the SubTypes value in the request, not the stored row.
                string entityName = request.SubTypes == 0 ? "Subcontractor" : "Supplier";
                // The audit detail notes when banking was queued rather than applied.
                await _auditService.LogAsync(entityName: entityName, entityId: code, action: "UPDATE", httpContext: HttpContext, preChangeValues: oldSupplier, postChangeValues: parameters, details: $"Updated {entityName} '{code}' ({request.CrName})" + (pendingApprovalSubmitted ? " (banking details submitted for manager approval)." : "."));
                // isPendingApproval lets the client tell a direct banking save apart from one
                // awaiting approval.
                return Ok(new { message = $"Supplier '{code}' updated successfully." + (pendingApprovalSubmitted ? " Note: New banking details are pending manager approval." : ""), isPendingApproval = pendingApprovalSubmitted });
            }
            catch (Exception ex)
            {
                // The exception message is returned to the caller. Approval-table writes made
                // before the failure are not undone.
                return StatusCode(500, new { message = "Failed to update supplier: " + ex.Message });
            }
        }
    }
}
