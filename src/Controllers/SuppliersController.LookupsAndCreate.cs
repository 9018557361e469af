/*
 * Serves three supplier-account endpoints: a check of whether an account code is free, a bundle of
 * lookup lists for the capture form, and creation of a new account. Each action opens its own
 * connection from _dbConnectionFactory, runs Dapper statements one after another, and turns any
 * exception into a 500 response that carries the exception message. Creation rejects a code that
 * is already taken, inserts the main subgeneralinfo row, and then writes the dependent rows, all
 * keyed by the same cleaned code. Those rows are a bank approval request, age-group links, e-mail
 * contacts and portal access. It finishes by recording an audit entry through _auditService.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class SuppliersController : ControllerBase
{
    /// <summary>
    /// Reports whether an account code is already used in subgeneralinfo. It returns both taken and
    /// available so a caller can read either flag, and echoes the code trimmed and upper-cased, as
    /// CreateSupplier will store it.
    /// </summary>
    [HttpGet("check-code")]
    public async Task<IActionResult> CheckCode([FromQuery] string code)
    {
        // A null, empty or whitespace-only code is rejected before any database work, so the query
        // never runs with a blank parameter.
        if (string.IsNullOrWhiteSpace(code))
            return BadRequest(new { success = false, message = "Code cannot be empty" });

        try
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            // TRIM on the column lets stored codes with stray spaces still match. The parameter is
            // trimmed but not upper-cased here, while CreateSupplier upper-cases before its own
            // check, so any case match depends on the column collation.
            const string sql = "SELECT COUNT(*) FROM subgeneralinfo WHERE TRIM(CRNUMBER) = @Code";
            var exists = await connection.ExecuteScalarAsync<int>(sql, new { Code = code.Trim() });

            // Example: input " ab12 " with one matching row gives code "AB12", taken true,
            // available false, and the "already in use" message.
            return Ok(new
            {
                code = code.Trim().ToUpper(),
                taken = exists > 0,
                available = exists == 0,
                message = exists > 0
                    ? $"Account Code '{code.Trim().ToUpper()}' is already in use by an existing account."
                    : $"Account Code '{code.Trim().ToUpper()}' is available."
            });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { message = $"Error checking code: {ex.Message}" });
        }
    }

    /// <summary>
    /// Gathers every dropdown source the supplier form needs into one response: groups, age groups,
    /// subtypes, banks, link accounts and mail divisions. The queries run in sequence on a single
    /// connection, and a failure in any of them sends the whole call to the 500 branch.
    /// </summary>
    [HttpGet("lookups")]
    public async Task<IActionResult> GetLookups()
    {
        try
        {
            using var connection = _dbConnectionFactory.CreateConnection();

            var groupsSql = "SELECT AUTONO AS Id, DESCRIPTION AS Name FROM subgroup ORDER BY DESCRIPTION ASC";
            var groups = await connection.QueryAsync<dynamic>(groupsSql);

            var subtypesSql = "SELECT NUMBER AS Id, DESCRIPTION AS Name FROM subtypes ORDER BY NUMBER ASC";
            var subtypesRaw = await connection.QueryAsync<dynamic>(subtypesSql);
            // When the subtypes table returns no rows, a fixed list is used instead. It is kept in
            // the order written, not sorted by Id the way the query sorts. Its Id 0 entry matches
            // the SubTypes == 0 test that CreateSupplier uses to label an account a subcontractor.
            var subtypesList = subtypesRaw.Any()
                ? subtypesRaw.ToList()
                : new List<dynamic>
                {
                    new { Id = 0, Name = "SUB-CONTRACTOR" },
                    new { Id = 2, Name = "SUPPLIER" },
                    new { Id = 1, Name = "DIESEL SUPPLIER" },
                    new { Id = 3, Name = "AI - ASSESSORS" },
                    new { Id = 4, Name = "COMMODITY SUPPLIER" }
                };

            // The bank list is built in code rather than read from the database, so changing it
            // means changing this array. Each entry pairs a display name with the code string the
            // client receives.
            var banks = new[]
            {
                new { Name = "Standard Bank", Code = "051001" },
                new { Name = "First National Bank (FNB)", Code = "250655" },
                new { Name = "ABSA Bank", Code = "632005" },
                new { Name = "Nedbank", Code = "198765" },
                new { Name = "Capitec Bank", Code = "470010" },
                new { Name = "Investec Bank", Code = "580105" },
                new { Name = "Discovery Bank", Code = "679000" },
                new { Name = "African Bank", Code = "430000" },
                new { Name = "Bidvest Bank", Code = "462005" },
                new { Name = "Mercantile Bank", Code = "450105" },
                new { Name = "TymeBank", Code = "678910" },
                new { Name = "Sasfin Bank", Code = "683000" }
            };

            // Only accounts that are not suspended (NULL or 'N') are offered as link accounts.
            // DISTINCT removes repeated code/name pairs, and the list is capped at the first 300
            // by name, so accounts beyond that never appear in this list.
            var linkAccountsSql = @"
                    SELECT DISTINCT CRNUMBER AS Code, CRNAME AS Name 
                    FROM subgeneralinfo 
                    WHERE (SUSPENDED IS NULL OR SUSPENDED = 'N') 
                    ORDER BY CRNAME ASC LIMIT 300;";
            var linkAccounts = await connection.QueryAsync<dynamic>(linkAccountsSql);

            // Only active age-analysis groups are returned. A NULL description is turned into an
            // empty string so the client always gets a string.
            var ageGroupsSql = @"
                    SELECT id AS Id, group_code AS Code, group_name AS Name, COALESCE(description, '') AS Description 
                    FROM supplier_age_analysis_groups 
                    WHERE is_active = 1 
                    ORDER BY group_name ASC;";
            var ageGroups = await connection.QueryAsync<dynamic>(ageGroupsSql);

            var mailDivisionsSql = @"
                    SELECT AUTONO AS Id, DESCRIPTION AS Name 
                    FROM mailtypes 
                    ORDER BY AUTONO ASC;";
            var mailDivisionsRaw = await connection.QueryAsync<dynamic>(mailDivisionsSql);

            // Each mail type row is reshaped so the stored description becomes Label, and Division
            // comes from ResolveMailDivisionName using the row's Id alone, not its name.
            var mailDivisions = mailDivisionsRaw.Select(m =>
            {
                // The explicit casts turn Dapper's dynamic values into typed ones, so the
                // anonymous projection has int and string members. A NULL description becomes an
                // empty label.
                int mailId = (int)m.Id;
                string rawName = (string)m.Name ?? "";
                string division = ResolveMailDivisionName(mailId);

                return new
                {
                    Id = mailId,
                    Division = division,
                    Label = rawName
                };
            }).ToList();

            // Property names in this anonymous object become the JSON keys the client reads. The
            // fallback or database subtypes list is exposed under the key subtypes.
            return Ok(new
            {
                groups,
                ageGroups,
                subtypes = subtypesList,
                banks,
                linkAccounts,
                mailDivisions
            });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { message = $"Error retrieving lookups: {ex.Message}" });
        }
    }

    /// <summary>
    /// Creates a supplier or subcontractor account from the posted form, then adds its linked
    /// records. Validation failures and a duplicate code return 400, and success returns 200 with
    /// the cleaned code and whether the banking details were held back for approval.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> CreateSupplier([FromBody] SaveSupplierRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.CrNumber))
            return BadRequest(new { message = "Account Code (CRNUMBER) is required and cannot be empty." });

        if (string.IsNullOrWhiteSpace(request.CrName))
            return BadRequest(new { message = "Account Name (CRNAME) is required." });

        // Trimmed and upper-cased once, so the duplicate check, every insert and the audit entry
        // all use the same key. For example, " sup01 " becomes "SUP01".
        var cleanCode = request.CrNumber.Trim().ToUpper();

        // The user code and name are read before the try block. The code is stored later as
        // requester, linker and audit context.
        var currentUserCode = GetCurrentUserCode();
        var currentUserName = GetCurrentUserName();

        try
        {
            using var connection = _dbConnectionFactory.CreateConnection();

            var checkSql = "SELECT COUNT(*) FROM subgeneralinfo WHERE TRIM(CRNUMBER) = @Code";
            var exists = await connection.ExecuteScalarAsync<int>(checkSql, new { Code = cleanCode });
            if (exists > 0)
                return BadRequest(new { message = $"Account Code '{cleanCode}' already exists. Please choose a unique account number." });

            // The answer to whether the current user may approve banking changes decides whether
            // bank fields go straight into the account row or into a pending approval request.
            bool userHasBankingApproval = await CheckUserHasBankingApprovalAsync(connection, currentUserCode);

            // Only a bank name or an account number counts as bank data. Branch name or code
            // supplied on their own do not trigger either path, and are then dropped.
            bool inputHasBankData = !string.IsNullOrWhiteSpace(request.BankName) || !string.IsNullOrWhiteSpace(request.AccountNo);
            string insertBankName = string.Empty;
            string insertBranchName = string.Empty;
            string insertBranchCode = string.Empty;
            string insertAccountNo = string.Empty;
            bool bankStagedForApproval = false;

            // Without approval rights, the four bank variables stay empty strings. The account row
            // is therefore created with blank banking, and the submitted values go only to
            // supplier_bank_approvals further down.
            if (inputHasBankData)
            {
                if (userHasBankingApproval)
                {
                    insertBankName = request.BankName?.Trim() ?? string.Empty;
                    insertBranchName = request.BranchName?.Trim() ?? string.Empty;
                    insertBranchCode = request.BranchCode?.Trim() ?? string.Empty;
                    insertAccountNo = request.AccountNo?.Trim() ?? string.Empty;
                }
                else
                {
                    // Stage bank details for approval
                    bankStagedForApproval = true;
                }
            }

            var insertSql = @"
                    INSERT INTO subgeneralinfo (
                        CRNUMBER, CRNAME, SUBTYPES, SUSPENDED, GROUPNO,
                        CRE_CONTACT, CRE_REG_NO, CRE_VAT_NO, ACCOUNTING_CODE, ACCOUNTING_CODE2,
                        CRE_TEL_NO1, CRE_TEL_NO2, CRE_FAX_NO,
                        CRE_ADDRESS_NO1, CRE_ADDRESS_NO2, CRE_ADDRESS_NO3, CRE_ADDRESS_NO4, CRE_ADDRESS_CODE,
                        CRE_POSTAL_NO1, CRE_POSTAL_NO2, CRE_POSTAL_NO3, CRE_POSTAL_NO4, CRE_POSTAL_CODE,
                        MONTHLYCL, TOTALCL, SUPTERMS,
                        BANKNAME, BRANCHNAME, BRANCHCODE, ACCOUNTNO,
                        DIESELPRICETYPE, LOADPRICETYPE, MAINPRICETYPE, dieselcustomprice,
                        DIESELALLOW, ALLOWMAINTENANCE, automaildieselstatement,
                        DIESELLINKACCOUNT, MAINTENANCELINKACCOUNT, UPFRONTCL,
                        DCLARRANGEMENT, DCLPERC, ownfleetpricing,
                        FINDONOTIMPORT, DIESELRTSFINIMPORT, MAINTENANCERTSFINIMPORT,
                        fuelmanprocess, fuelmanprintslipprice, extralimit
                    )
                    VALUES (
                        @CrNumber, @CrName, @SubTypes, @Suspended, @GroupNo,
                        @ContactPerson, @RegNo, @VatNo, @AccountingCode, @AccountingCode2,
                        @TelNo1, @TelNo2, @FaxNo,
                        @Address1, @Address2, @Address3, @Address4, @AddressCode,
                        @Postal1, @Postal2, @Postal3, @Postal4, @PostalCode,
                        @MonthlyCreditLimit, @TotalCreditLimit, @PaymentTerms,
                        @BankName, @BranchName, @BranchCode, @AccountNo,
                        @DieselPriceType, @LoadPriceType, @MainPriceType, @DieselCustomPrice,
                        @DieselAllow, @AllowMaintenance, @AutoMailDieselStatement,
                        @DieselLinkAccount, @MaintenanceLinkAccount, @UpfrontCreditLimit,
                        @DclArrangement, @DclPerc, @InterCompanyOwnFleet,
                        @FinDoNotImport, @DieselRtsFinImport, @MaintenanceRtsFinImport,
                        @FuelmanProcess, @FuelmanPrintSlipPrice, @ExtraLimit
                    );";

            // Each Y/N flag becomes "Y" only for a case-insensitive "Y", and null or any other
            // value becomes "N". Missing numbers default to 0, except the price types and
            // FuelmanProcess, which default to 1. This same object is also passed to the audit log
            // as the post-change values, so a staged bank request shows there with blank bank
            // fields.
            var insertParams = new
            {
                CrNumber = cleanCode,
                CrName = request.CrName.Trim().ToUpper(),
                SubTypes = request.SubTypes,
                Suspended = string.Equals(request.Suspended, "Y", StringComparison.OrdinalIgnoreCase) ? "Y" : "N",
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
                BankName = insertBankName,
                BranchName = insertBranchName,
                BranchCode = insertBranchCode,
                AccountNo = insertAccountNo,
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

            await connection.ExecuteAsync(insertSql, insertParams);

            // If banking details were captured but staged for approval, create approval record instead of updating subgeneralinfo
            if (bankStagedForApproval)
            {
                // The old bank values are inserted as empty strings because a new account has no
                // earlier banking. The request starts in PENDING status with a UTC timestamp.
                const string stageInsSql = @"
                        INSERT INTO supplier_bank_approvals (
                            crnumber, old_bankname, old_branchname, old_branchcode, old_accountno,
                            new_bankname, new_branchname, new_branchcode, new_accountno,
                            status, requested_by, requested_at, request_reason
                        )
                        VALUES (
                            @CrNumber, '', '', '', '',
                            @NewBankName, @NewBranchName, @NewBranchCode, @NewAccountNo,
                            'PENDING', @RequestedBy, @RequestedAt, @RequestReason
                        );";
                // Values are taken again from the request, not from the insert variables, because
                // those were left empty on this path. The reason falls back to a fixed message
                // when the client sends none.
                await connection.ExecuteAsync(stageInsSql, new
                {
                    CrNumber = cleanCode,
                    NewBankName = request.BankName?.Trim() ?? string.Empty,
                    NewBranchName = request.BranchName?.Trim() ?? string.Empty,
                    NewBranchCode = request.BranchCode?.Trim() ?? string.Empty,
                    NewAccountNo = request.AccountNo?.Trim() ?? string.Empty,
                    RequestedBy = currentUserCode,
                    RequestedAt = DateTime.UtcNow,
                    RequestReason = request.BankChangeReason ?? "Initial banking details captured on creation (pending manager approval)"
                });
            }

            if (request.LinkedAgeGroupIds != null && request.LinkedAgeGroupIds.Any())
            {
                // Distinct stops a repeated id from producing two passes. Example: ids [3, 5, 3]
                // with default 5 writes group 3 with is_default 0 and group 5 with is_default 1.
                foreach (var groupId in request.LinkedAgeGroupIds.Distinct())
                {
                    // At most one group is marked default, and only if DefaultAgeGroupId is one of
                    // the linked ids. Otherwise every link is written with is_default 0.
                    bool isDefault = request.DefaultAgeGroupId.HasValue && request.DefaultAgeGroupId.Value == groupId;
                    // ON DUPLICATE KEY UPDATE turns a repeat of an existing key into a refresh of
                    // is_default, instead of a failure.
                    const string linkInsSql = @"
                            INSERT INTO supplier_age_analysis_links (crnumber, group_id, is_default, linked_at, linked_by)
                            VALUES (@CrNumber, @GroupId, @IsDefault, NOW(), @LinkedBy)
                            ON DUPLICATE KEY UPDATE is_default = @IsDefault;";
                    await connection.ExecuteAsync(linkInsSql, new
                    {
                        CrNumber = cleanCode,
                        GroupId = groupId,
                        IsDefault = isDefault ? 1 : 0,
                        LinkedBy = currentUserCode
                    });

                    // The same age-group id is also written to sublinkgroup as groupno. INSERT
                    // IGNORE means an existing pair leaves the row unchanged without raising an
                    // error.
                    const string physLinkSql = @"
                            INSERT IGNORE INTO sublinkgroup (crnumber, groupno)
                            VALUES (@CrNumber, @GroupNo);";
                    await connection.ExecuteAsync(physLinkSql, new
                    {
                        CrNumber = cleanCode,
                        GroupNo = groupId
                    });
                }
            }

            if (request.Emails != null && request.Emails.Any())
            {
                // Entries whose address is blank are skipped, so no contact row is stored without
                // an address.
                foreach (var email in request.Emails.Where(e => !string.IsNullOrWhiteSpace(e.MailAddress)))
                {
                    // A MailType of 0 or below is replaced by 1. For example, an entry sent with
                    // MailType 0 is stored as type 1.
                    int mailTypeId = email.MailType > 0 ? email.MailType : 1;

                    const string emailInsSql = @"
                            INSERT INTO subsemail (SUBCODE, MAILTYPE, MAILNAME, MAILADDRESS)
                            VALUES (@SubCode, @MailType, @MailName, @MailAddress);";
                    await connection.ExecuteAsync(emailInsSql, new
                    {
                        SubCode = cleanCode,
                        MailType = mailTypeId,
                        MailName = email.MailName?.Trim() ?? string.Empty,
                        MailAddress = email.MailAddress.Trim()
                    });
                }
            }

            if (request.PortalUsers != null && request.PortalUsers.Any())
            {
                foreach (var user in request.PortalUsers)
                {
                    // A positive SubsAccessNo links an existing portal user directly. A missing or
                    // non-positive one falls through to the e-mail path.
                    int resolvedUserId = user.SubsAccessNo ?? 0;

                    // A user with no positive id and no e-mail is neither created nor linked,
                    // because resolvedUserId stays 0.
                    if (resolvedUserId <= 0 && !string.IsNullOrWhiteSpace(user.Email))
                    {
                        // The e-mail is lower-cased and trimmed on insert, and the trailing SELECT
                        // compares the same way. This lets it find the row whether it was just
                        // inserted or updated on a duplicate key. On that update, the COALESCE
                        // keeps the stored contact name and cell number when the new value is
                        // NULL, while is_active is always overwritten.
                        const string upsertUserSql = @"
                                INSERT INTO subsaccess (emailaddress, contact_name, cellno, password, resetpassword, is_active, created_at)
                                VALUES (@Email, @ContactName, @CellNo, @Password, @ResetPassword, @IsActive, NOW())
                                ON DUPLICATE KEY UPDATE
                                    contact_name = COALESCE(VALUES(contact_name), contact_name),
                                    cellno = COALESCE(VALUES(cellno), cellno),
                                    is_active = VALUES(is_active);
                                SELECT autono FROM subsaccess WHERE LOWER(TRIM(emailaddress)) = LOWER(TRIM(@Email)) LIMIT 1;";
                        // The scalar result is the autono returned by the trailing SELECT. If no
                        // row comes back, the value is 0 and the linking step below is skipped.
                        int newId = await connection.ExecuteScalarAsync<int>(upsertUserSql, new
                        {
                            Email = user.Email.Trim().ToLower(),
                            ContactName = user.ContactName?.Trim(),
                            CellNo = user.CellNo?.Trim(),
                            Password = !string.IsNullOrWhiteSpace(user.Password) ? user.Password : "<DEFAULT_PORTAL_PASSWORD>",
                            ResetPassword = user.ResetPassword ? "Y" : "N",
                            IsActive = user.IsActive ? "Y" : "N"
                        });
                        resolvedUserId = newId;
                    }

                    // Linking runs only when a positive user id was supplied or found.
                    if (resolvedUserId > 0)
                    {
                        // INSERT IGNORE keeps one subscompany row per user-account pair, even if
                        // the same user appears twice in the list.
                        const string accessInsSql = @"
                                INSERT IGNORE INTO subscompany (subsaccessno, subscode)
                                VALUES (@UserId, @SubCode);";
                        await connection.ExecuteAsync(accessInsSql, new
                        {
                            UserId = resolvedUserId,
                            SubCode = cleanCode
                        });

                        // Every linked user sets subwebaccess to 'Y' on the account. Repeating
                        // this for several users has the same effect as doing it once.
                        const string updateWebSql = @"
                                UPDATE subgeneralinfo SET subwebaccess = 'Y' WHERE TRIM(CRNUMBER) = @SubCode;";
                        await connection.ExecuteAsync(updateWebSql, new { SubCode = cleanCode });
                    }
                }
            }

            // SubTypes 0 is labelled a subcontractor and every other value a supplier. For
            // example, 2 gives "Supplier". The label is reused in the audit entry and the response
            // message.
            var entityType = request.SubTypes == 0 ? "Subcontractor" : "Supplier";
            // The audit entry is written only after all the inserts have succeeded. Its details
            // note when banking details are pending approval.
            await _auditService.LogAsync(
                entityName: entityType,
                entityId: cleanCode,
                action: "CREATE",
                httpContext: HttpContext,
                preChangeValues: null,
                postChangeValues: insertParams,
                details: $"Created new {entityType}: {request.CrName.Trim().ToUpper()} ({cleanCode})" + (bankStagedForApproval ? " with banking details pending approval." : ".")
            );

            // bankStagedForApproval is returned so the client can tell whether the entered banking
            // details are in effect yet or still waiting for approval.
            return Ok(new
            {
                message = $"Successfully created {entityType} '{cleanCode}'." + (bankStagedForApproval ? " Note: Banking details are pending manager approval." : ""),
                cleanCode,
                bankStagedForApproval
            });
        }
        catch (Exception ex)
        {
            // An exception here means some earlier statements may already have run, such as the
            // account row insert.
            return StatusCode(500, new { message = $"Failed to create supplier: {ex.Message}" });
        }
    }
}
