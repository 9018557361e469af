using System.Data;
using System.Linq;
using System.Text.Json;
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Authorization;

namespace Talnomex.Dashboard.Backend.Controllers;

[ApiController]
[Route("api/[controller]")]
public partial class ClientsController : ControllerBase
{
    /// <summary>
    /// Request body for Update. Every property is written to the stored record, so fields left out
    /// are reset to their defaults, not kept.
    /// </summary>
    public class SaveClientRequest
    {
        public string DebCode { get; set; } = string.Empty;
        public string DebName { get; set; } = string.Empty;
        public string? DebVatNo { get; set; }
        public string? DebRegNo { get; set; }
        public int DebType { get; set; }
        public string Suspended { get; set; } = "N";
        public DateTime? OpenedDate { get; set; }
        public string? VendorNo { get; set; }

        public string? Address1 { get; set; }
        public string? Address2 { get; set; }
        public string? Address3 { get; set; }
        public string? Address4 { get; set; }
        public string? AddressCode { get; set; }
        public string? Postal1 { get; set; }
        public string? Postal2 { get; set; }
        public string? Postal3 { get; set; }
        public string? Postal4 { get; set; }
        public string? PostalCode { get; set; }

        public string Agreement { get; set; } = "N";
        public DateTime? AgreementDate { get; set; }
        public DateTime? AgreementDateExp { get; set; }
        public string CreditApp { get; set; } = "N";
        public DateTime? CreditAppDate { get; set; }
        public DateTime? CreditAppDateExp { get; set; }

        public string? ContactPerson1 { get; set; }
        public string? ContactPerson2 { get; set; }
        public string? ContactPerson3 { get; set; }
        public string? TelNo1 { get; set; }
        public string? TelNo2 { get; set; }
        public string? TelNo3 { get; set; }
        public string? FaxNo { get; set; }
        public string? StatementEmail { get; set; }
        public string? InvoiceEmail { get; set; }
        public string? GeneralEmail { get; set; }
        public string QuoteSystem { get; set; } = "N";
        public string? QuoteType { get; set; }
        public string SecureBook { get; set; } = "N";
        public string ShowRecLoads { get; set; } = "N";
        public string MultiLoadInv { get; set; } = "N";
        public string MultiContract { get; set; } = "N";
        public string? InvoiceType { get; set; }
        public string? InvoiceTypeNonCon { get; set; }
        public string? SingleNonCon { get; set; }
        public string ClientLinked { get; set; } = "N";
        public string ClientEmail { get; set; } = "N";
        public string? LinkedInvType { get; set; }
        public string? StatementType { get; set; }
        public string ExportList { get; set; } = "N";
        public string EmailLoadDocs { get; set; } = "N";
        public string ExportLoads { get; set; } = "N";
        public string SageOnlineImport { get; set; } = "N";

        public decimal CreditLimit { get; set; }
        public decimal? PrevCl { get; set; }
        public string? RenameField { get; set; }
        public string? AccountNumber { get; set; }
        public string? ExportPath { get; set; }
        public string? ServerIp { get; set; }
        public int ServerPort { get; set; }
        public string? ServerUser { get; set; }
        public string? ServerPassword { get; set; }
        public string? AltServerIp { get; set; }
        public int AltServerPort { get; set; }
        public string? AltServerUser { get; set; }
        public string? AltServerPassword { get; set; }
        public string? ServerAccount { get; set; }
        public string? ServerSystem { get; set; }
        public string? AccountingCode { get; set; }
        public string? AccountingCode2 { get; set; }
        public string? TradeDisc { get; set; }
        public string? Interest { get; set; }
        public string? Term { get; set; }
        public string? FuelCategory { get; set; }
        public int? DefaultAgeGroupId { get; set; }
        public List<int> LinkedAgeGroupIds { get; set; } = new();
        public List<ClientAgeGroupLinkDto>? LinkedAgeGroups { get; set; }
        public List<ClientEmailContactDto>? EmailContacts { get; set; }
    }

    /// <summary>
    /// Request body for ReplaceCode. NewCode is trimmed before use and must not be blank.
    /// </summary>
    public class ReplaceClientCodeRequest
    {
        public string NewCode { get; set; } = string.Empty;
    }

    public class AuditLogItemDto
    {
        public int Id { get; set; }
        public DateTime CreatedAt { get; set; }
        public string Action { get; set; } = string.Empty;
        public string ChangedByUserName { get; set; } = string.Empty;
        public string Details { get; set; } = string.Empty;
    }

    /// <summary>
    /// Saves the whole record and rebuilds its age-group links and e-mail contacts. The steps are
    /// separate statements with no transaction.
    /// </summary>
    [HttpPut("{code}")]
    public async Task<IActionResult> Update(string code, [FromBody] SaveClientRequest request)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return BadRequest(new { message = "Account Code is required." });
        }

        // Lookups compare against TRIM(DEB_CODE), so stored codes with padding still match the
        // trimmed route value.
        var safeCode = code.Trim();

        using var connection = _dbConnectionFactory.CreateConnection();
        // This reads the current values before the update. They serve both as the existence check
        // and as the old values for the audit trail.
        var existing = await connection.QueryFirstOrDefaultAsync<ClientListItemDto>(
            @"
                    SELECT
                        TRIM(DEB_CODE) AS Code,
                        IFNULL(TRIM(DEB_NAME), '') AS Name,
                        IFNULL(TRIM(DEB_CONTACT_PERSON1), '') AS ContactPerson,
                        IFNULL(TRIM(DEB_TEL_NO1), '') AS Phone,
                        IFNULL(TRIM(DEB_INVOICE_EMAIL), '') AS InvoiceEmail,
                        CASE WHEN IFNULL(TRIM(DEB_SUSPENDED), 'N') IN ('Y','y','1','true','TRUE','t','T') THEN 1 ELSE 0 END AS Suspended
                    FROM clients_info
                    WHERE TRIM(DEB_CODE) = @Code
                    LIMIT 1;",
            new { Code = safeCode });

        if (existing is null)
        {
            return NotFound();
        }

        // A blank name falls back to the account code, so DEB_NAME is never written as empty.
        var debName = string.IsNullOrWhiteSpace(request.DebName) ? safeCode : request.DebName.Trim();
        // Blank accounting codes are stored as NULL. Other values go through
        // StripPrefixedAccountingCode before they are stored.
        var cleanAccountCode = string.IsNullOrWhiteSpace(request.AccountingCode)
            ? null
            : Repositories.MySqlClientRepository.StripPrefixedAccountingCode(request.AccountingCode);
        var cleanSageCode2 = string.IsNullOrWhiteSpace(request.AccountingCode2)
            ? null
            : Repositories.MySqlClientRepository.StripPrefixedAccountingCode(request.AccountingCode2);

        var auditAction = "Record Modified";

        // Every column is overwritten from the request. Fields left out of the body are written as
        // their defaults, such as NULL, "N" or 0, not kept. A null OpenedDate resets DEB_DATE to
        // today.
        await connection.ExecuteAsync(
            @"
                    UPDATE clients_info
                    SET
                        DEB_NAME = @DebName,
                        DEB_VAT_NO = @DebVatNo,
                        DEB_REG_NO = @DebRegNo,
                        DEB_TYPE = @DebType,
                        DEB_SUSPENDED = @Suspended,
                        DEB_DATE = IFNULL(@OpenedDate, CURDATE()),
                        VENDOR_NO = @VendorNo,

                        DEB_DELADD1 = @Address1,
                        DEB_DELADD2 = @Address2,
                        DEB_DELADD3 = @Address3,
                        DEB_DELADD4 = @Address4,
                        DEB_ADD_CODE_STATUS = @AddressCode,
                        DEB_POSTAL1 = @Postal1,
                        DEB_POSTAL2 = @Postal2,
                        DEB_POSTAL3 = @Postal3,
                        DEB_POSTAL4 = @Postal4,
                        DEB_POST_CODE = @PostalCode,

                        AGREEMENT = @Agreement,
                        AGREEMENT_DATE = @AgreementDate,
                        AGREEMENT_DATE_EXP = @AgreementDateExp,
                        CREDIT_APP = @CreditApp,
                        CREDIT_APP_DATE = @CreditAppDate,
                        CREDIT_APP_DATE_EXP = @CreditAppDateExp,

                        DEB_CONTACT_PERSON1 = @ContactPerson1,
                        DEB_CONTACT_PERSON2 = @ContactPerson2,
                        DEB_CONTACT_PERSON3 = @ContactPerson3,
                        DEB_TEL_NO1 = @TelNo1,
                        DEB_TEL_NO2 = @TelNo2,
                        DEB_TEL_NO3 = @TelNo3,
                        DEB_FAX_NO = @FaxNo,
                        DEB_STATEMENT_EMAIL = @StatementEmail,
                        DEB_INVOICE_EMAIL = @InvoiceEmail,
                        DEB_GENERAL_EMAIL = @GeneralEmail,

                        QUOTE_SYSTEM = @QuoteSystem,
                        QUOTE_TYPE = @QuoteType,
                        SECURE_BOOK = @SecureBook,
                        SHOW_REC_LOADS = @ShowRecLoads,
                        MULTI_LOAD_INV = @MultiLoadInv,
                        MULTI_CONTRACT = @MultiContract,
                        INV_TYPE = @InvoiceType,
                        INV_TYPE_NON_CON = @InvoiceTypeNonCon,
                        SINGLE_NON_CON = @SingleNonCon,
                        CLIENT_LINKED = @ClientLinked,
                        CLIENT_EMAIL = @ClientEmail,
                        LINKED_INV_TYPE = @LinkedInvType,
                        STATEMENT_TYPE = @StatementType,
                        EXPORT_LIST = @ExportList,
                        EMAIL_LOAD_DOCS = @EmailLoadDocs,
                        EXPORT_LOADS = @ExportLoads,
                        SAGE_ONLINE_IMPORT = @SageOnlineImport,

                        DEB_CRED_LIMIT = @CreditLimit,
                        PREV_CL = @PrevCl,
                        RENAME_FIELD = @RenameField,
                        ACCOUNT_NUMBER = @AccountNumber,
                        EXPORT_PATH = @ExportPath,
                        SERVER_IP = @ServerIp,
                        SERVER_PORT = @ServerPort,
                        SERVER_USER = @ServerUser,
                        SERVER_PASSWORD = @ServerPassword,
                        ALT_SERVER_IP = @AltServerIp,
                        ALT_SERVER_PORT = @AltServerPort,
                        ALT_SERVER_USER = @AltServerUser,
                        ALT_SERVER_PASSWORD = @AltServerPassword,
                        SERVER_ACCOUNT = @ServerAccount,
                        SERVER_SYSTEM = @ServerSystem,
                        ACCOUNTING_CODE = @AccountingCode,
                        ACCOUNTING_CODE_2 = @AccountingCode2,
                        TRADE_DISC = @TradeDisc,
                        INTEREST = @Interest,
                        TERM = @Term,
                        FUEL_CATEGORY = @FuelCategory,
                        DEFAULT_AGE_GROUP_ID = @DefaultAgeGroupId
                    WHERE TRIM(DEB_CODE) = @Code;",
            new
            {
                Code = safeCode,
                DebName = debName,
                DebVatNo = request.DebVatNo,
                DebRegNo = request.DebRegNo,
                DebType = request.DebType,
                Suspended = request.Suspended,
                OpenedDate = request.OpenedDate,
                VendorNo = request.VendorNo,
                Address1 = request.Address1,
                Address2 = request.Address2,
                Address3 = request.Address3,
                Address4 = request.Address4,
                AddressCode = request.AddressCode,
                Postal1 = request.Postal1,
                Postal2 = request.Postal2,
                Postal3 = request.Postal3,
                Postal4 = request.Postal4,
                PostalCode = request.PostalCode,
                Agreement = request.Agreement,
                AgreementDate = request.AgreementDate,
                AgreementDateExp = request.AgreementDateExp,
                CreditApp = request.CreditApp,
                CreditAppDate = request.CreditAppDate,
                CreditAppDateExp = request.CreditAppDateExp,
                ContactPerson1 = request.ContactPerson1,
                ContactPerson2 = request.ContactPerson2,
                ContactPerson3 = request.ContactPerson3,
                TelNo1 = request.TelNo1,
                TelNo2 = request.TelNo2,
                TelNo3 = request.TelNo3,
                FaxNo = request.FaxNo,
                StatementEmail = request.StatementEmail,
                InvoiceEmail = request.InvoiceEmail,
                GeneralEmail = request.GeneralEmail,
                QuoteSystem = request.QuoteSystem,
                QuoteType = request.QuoteType,
                SecureBook = request.SecureBook,
                ShowRecLoads = request.ShowRecLoads,
                MultiLoadInv = request.MultiLoadInv,
                MultiContract = request.MultiContract,
                InvoiceType = request.InvoiceType,
                InvoiceTypeNonCon = request.InvoiceTypeNonCon,
                SingleNonCon = request.SingleNonCon,
                ClientLinked = request.ClientLinked,
                ClientEmail = request.ClientEmail,
                LinkedInvType = request.LinkedInvType,
                StatementType = request.StatementType,
                ExportList = request.ExportList,
                EmailLoadDocs = request.EmailLoadDocs,
                ExportLoads = request.ExportLoads,
                SageOnlineImport = request.SageOnlineImport,
                CreditLimit = request.CreditLimit,
                PrevCl = request.PrevCl,
                RenameField = request.RenameField,
                AccountNumber = request.AccountNumber,
                ExportPath = request.ExportPath,
                ServerIp = request.ServerIp,
                ServerPort = request.ServerPort,
                ServerUser = request.ServerUser,
                ServerPassword = request.ServerPassword,
                AltServerIp = request.AltServerIp,
                AltServerPort = request.AltServerPort,
                AltServerUser = request.AltServerUser,
                AltServerPassword = request.AltServerPassword,
                ServerAccount = request.ServerAccount,
                ServerSystem = request.ServerSystem,
                AccountingCode = cleanAccountCode,
                AccountingCode2 = cleanSageCode2,
                TradeDisc = request.TradeDisc,
                Interest = request.Interest,
                Term = request.Term,
                FuelCategory = request.FuelCategory,
                DefaultAgeGroupId = request.DefaultAgeGroupId
            });

        // All age-group links for the client are deleted and rebuilt from the request on every
        // save. A request with no groups and no default therefore leaves the client with no links.
        // Nothing here runs in a transaction, so a failure part-way leaves the earlier writes in
        // place.
        await connection.ExecuteAsync(
            @"
                    DELETE FROM client_age_group_links
                    WHERE ClientCode = @ClientCode;",
            new { ClientCode = safeCode });

        // Ids of zero or less are dropped and duplicates are merged. A merged group is the default
        // if any of its copies was marked as default. Example: [{5,false},{5,true},{0,true}]
        // becomes [{5,true}].
        var normalizedLinkedGroups = (request.LinkedAgeGroups ?? new List<ClientAgeGroupLinkDto>())
            .Where(x => x.GroupId > 0)
            .GroupBy(x => x.GroupId)
            .Select(g => new ClientAgeGroupLinkDto
            {
                GroupId = g.Key,
                IsDefault = g.Any(x => x.IsDefault)
            })
            .ToList();

        // LinkedAgeGroupIds is used only when LinkedAgeGroups gives no valid group. The two lists
        // are never combined.
        if (normalizedLinkedGroups.Count == 0 && (request.LinkedAgeGroupIds ?? new List<int>()).Count > 0)
        {
            normalizedLinkedGroups = (request.LinkedAgeGroupIds ?? new List<int>())
                .Where(id => id > 0)
                .Distinct()
                .Select(id => new ClientAgeGroupLinkDto { GroupId = id })
                .ToList();
        }

        if (normalizedLinkedGroups.Count > 0)
        {
            // Exactly one default is not enforced. Several groups marked as default are all stored
            // with IsDefault = 1. When none is marked, the first in request order becomes the
            // default.
            if (!normalizedLinkedGroups.Any(x => x.IsDefault))
            {
                normalizedLinkedGroups[0].IsDefault = true;
            }

            foreach (var linkedGroup in normalizedLinkedGroups)
            {
                await connection.ExecuteAsync(
                    @"
                            INSERT INTO client_age_group_links (ClientCode, GroupId, IsDefault)
                            VALUES (@ClientCode, @GroupId, @IsDefault);",
                    new
                    {
                        ClientCode = safeCode,
                        GroupId = linkedGroup.GroupId,
                        IsDefault = linkedGroup.IsDefault ? 1 : 0
                    });
            }
        }
        else if (request.DefaultAgeGroupId.GetValueOrDefault() > 0)
        {
            await connection.ExecuteAsync(
                @"
                        INSERT INTO client_age_group_links (ClientCode, GroupId, IsDefault)
                        VALUES (@ClientCode, @GroupId, 1);",
                new
                {
                    ClientCode = safeCode,
                    GroupId = request.DefaultAgeGroupId!.Value
                });
        }

        // E-mail contacts are also replaced wholesale. Sending an empty or missing list clears the
        // stored ones, and the invoice and statement fields then re-seed them below.
        await connection.ExecuteAsync(
            @"
                    DELETE FROM client_email_contacts
                    WHERE ClientCode = @ClientCode;",
            new { ClientCode = safeCode });

        // An empty list takes the seed path, the same as a missing list.
        if ((request.EmailContacts?.Count ?? 0) > 0)
        {
            foreach (var emailContact in request.EmailContacts!)
            {
                var normalizedEmail = (emailContact.Email ?? string.Empty).Trim();
                // Blank e-mails are skipped, not stored. Duplicate addresses and multiple primary
                // contacts are stored as sent.
                if (string.IsNullOrWhiteSpace(normalizedEmail))
                {
                    continue;
                }

                await connection.ExecuteAsync(
                    @"
                            INSERT INTO client_email_contacts
                                (ClientCode, FullName, Email, IsPrimary, ReceivesStatement, ReceivesInvoice, CreatedAt, UpdatedAt)
                            VALUES
                                (@ClientCode, @FullName, @Email, @IsPrimary, @ReceivesStatement, @ReceivesInvoice, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP);",
                    new
                    {
                        ClientCode = safeCode,
                        FullName = string.IsNullOrWhiteSpace(emailContact.FullName) ? null : emailContact.FullName!.Trim(),
                        Email = normalizedEmail,
                        IsPrimary = emailContact.IsPrimary ? 1 : 0,
                        ReceivesStatement = emailContact.ReceivesStatement ? 1 : 0,
                        ReceivesInvoice = emailContact.ReceivesInvoice ? 1 : 0
                    });
            }
        }
        else
        {
            // Backward-compatible seed path for callers that don't submit EmailContacts yet.
            if (!string.IsNullOrWhiteSpace(request.InvoiceEmail))
            {
                await connection.ExecuteAsync(
                    @"
                            INSERT INTO client_email_contacts
                                (ClientCode, FullName, Email, IsPrimary, ReceivesStatement, ReceivesInvoice, CreatedAt, UpdatedAt)
                            VALUES
                                (@ClientCode, @FullName, @Email, 1, 0, 1, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP);",
                    new
                    {
                        ClientCode = safeCode,
                        FullName = string.IsNullOrWhiteSpace(request.ContactPerson1) ? "Primary Contact" : request.ContactPerson1!.Trim(),
                        Email = request.InvoiceEmail.Trim()
                    });
            }

            if (!string.IsNullOrWhiteSpace(request.StatementEmail))
            {
                await connection.ExecuteAsync(
                    @"
                            INSERT INTO client_email_contacts
                                (ClientCode, FullName, Email, IsPrimary, ReceivesStatement, ReceivesInvoice, CreatedAt, UpdatedAt)
                            VALUES
                                (@ClientCode, @FullName, @Email, 0, 1, 0, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP);",
                    new
                    {
                        ClientCode = safeCode,
                        FullName = string.IsNullOrWhiteSpace(request.ContactPerson2) ? "Statement Contact" : request.ContactPerson2!.Trim(),
                        Email = request.StatementEmail.Trim()
                    });
            }
        }

        // Only these five fields are audited. The old values come from the trimmed, null-to-empty
        // projection of the SELECT above, so the new values are trimmed the same way to avoid
        // false changes.
        var trackedFields = new[]
        {
            new { Field = "DEB_NAME", OldValue = existing.Name ?? string.Empty, NewValue = debName },
            new { Field = "DEB_CONTACT_PERSON1", OldValue = existing.ContactPerson ?? string.Empty, NewValue = request.ContactPerson1?.Trim() ?? string.Empty },
            new { Field = "DEB_TEL_NO1", OldValue = existing.Phone ?? string.Empty, NewValue = request.TelNo1?.Trim() ?? string.Empty },
            new { Field = "DEB_INVOICE_EMAIL", OldValue = existing.InvoiceEmail ?? string.Empty, NewValue = request.InvoiceEmail?.Trim() ?? string.Empty },
            new { Field = "DEB_SUSPENDED", OldValue = existing.Suspended ? "Y" : "N", NewValue = request.Suspended?.Trim().ToUpperInvariant() ?? "N" }
        };

        // Only the first linked group, in request order, is named in the audit action. It is empty
        // when the links came from DefaultAgeGroupId alone.
        var firstLinkedGroupId = normalizedLinkedGroups.FirstOrDefault()?.GroupId;

        // Ordinal comparison, so a change of letter case alone is audited.
        foreach (var change in trackedFields.Where(x => !string.Equals(x.OldValue, x.NewValue, StringComparison.Ordinal)))
        {
            await connection.ExecuteAsync(
                @"
                        INSERT INTO clients_audit_log (ClientCode, ChangedByUserId, Action, FieldName, OldValue, NewValue)
                        VALUES (@ClientCode, @ChangedByUserId, @Action, @FieldName, @OldValue, @NewValue);",
                new
                {
                    ClientCode = safeCode,
                    ChangedByUserId = GetCurrentUserId(),
                    Action = firstLinkedGroupId.HasValue ? $"{auditAction} - AgeGroup {firstLinkedGroupId.Value}" : auditAction,
                    FieldName = change.Field,
                    OldValue = change.OldValue,
                    NewValue = change.NewValue
                });
        }

        return Ok(new { message = "Client updated successfully." });
    }

    /// <summary>
    /// Renames an account code in clients_info and in every column with a foreign key to it, all
    /// within one transaction.
    /// </summary>
    [HttpPost("{code}/replace-code")]
    [RequireRoles("Owner")]
    public async Task<IActionResult> ReplaceCode(string code, [FromBody] ReplaceClientCodeRequest request)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return BadRequest(new { message = "Old Account Code is required." });
        }

        if (string.IsNullOrWhiteSpace(request.NewCode))
        {
            return BadRequest(new { message = "New Account Code is required." });
        }

        var oldCode = code.Trim();
        var newCode = request.NewCode.Trim();

        using var connection = _dbConnectionFactory.CreateConnection();

        try
        {
            // This runs before the transaction starts, so the client can change between this check
            // and the update. The zero-row check after the update covers the case where it has
            // gone.
            var old = await connection.QueryFirstOrDefaultAsync<string>(
                "SELECT DEB_CODE FROM clients_info WHERE TRIM(DEB_CODE) = @Code LIMIT 1;",
                new { Code = oldCode });

            if (old is null)
            {
                return NotFound(new { message = "Client not found." });
            }

            // The transaction is opened with a plain statement on the same connection, so every
            // later statement on this connection belongs to it until COMMIT or ROLLBACK. Returning
            // early without a ROLLBACK would leave it open on the connection.
            await connection.ExecuteAsync(
                "START TRANSACTION;");

            // 1) Preflight parent duplicate check for the new code.
            var newCodeExists = await connection.QueryFirstOrDefaultAsync<string>(
                "SELECT DEB_CODE FROM clients_info WHERE DEB_CODE = @NewCode;",
                new { NewCode = newCode });

            if (newCodeExists != null)
            {
                await connection.ExecuteAsync("ROLLBACK;");
                return Conflict(new { message = "New Account Code already exists." });
            }

            // 2) Update parent table first.
            var rows = await connection.ExecuteAsync(
                "UPDATE clients_info SET DEB_CODE = @NewCode WHERE DEB_CODE = @OldCode;",
                new { NewCode = newCode, OldCode = oldCode });

            if (rows == 0)
            {
                await connection.ExecuteAsync("ROLLBACK;");
                return NotFound(new { message = "Client not found." });
            }

            // 3) Update the tables that reference the client code.
            const string childrenQuery =
@"
SELECT
    TABLE_NAME,
    COLUMN_NAME,
    REFERENCED_COLUMN_NAME
FROM information_schema.KEY_COLUMN_USAGE
WHERE REFERENCED_TABLE_NAME = 'clients_info'
  AND TABLE_SCHEMA = DATABASE()
  AND REFERENCED_COLUMN_NAME = 'DEB_CODE'
ORDER BY TABLE_NAME, COLUMN_NAME;";

            var children = await connection.QueryAsync<dynamic>(childrenQuery);
            var childList = children.ToList();

            foreach (var child in childList)
            {
                // Backticks are doubled so the name can sit inside a backtick-quoted identifier.
                // The table and column names come from information_schema, not from the request,
                // and are joined into the SQL text.
                var tableName = ((string)child.TABLE_NAME).Replace("`", "``");
                var columnName = ((string)child.COLUMN_NAME).Replace("`", "``");

                // Children are matched on the trimmed column, as the parent lookup is. A child
                // value with padding around the old code is still renamed.
                var sql = $"UPDATE `{tableName}` SET `{columnName}` = @NewCode WHERE TRIM(`{columnName}`) = @OldCode;";

                await connection.ExecuteAsync(sql, new { NewCode = newCode, OldCode = oldCode });
            }

            await connection.ExecuteAsync("COMMIT;");

            return Ok(new { message = "Client Account Code updated successfully across all linked records." });
        }
        catch (Exception ex)
        {
            try
            {
                await connection.ExecuteAsync("ROLLBACK;");
            }
            catch { /* ignore rollback failure */ }

            return StatusCode(500, new { message = $"Code update failed: {ex.Message}" });
        }
    }

    /// <summary>
    /// Lists a client's e-mail contacts, passing the record's own e-mail fields to the helper as a
    /// fallback.
    /// </summary>
    [HttpGet("{code}/emails")]
    public async Task<IActionResult> GetClientEmails(string code)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return BadRequest(new { message = "Account Code is required." });
        }

        var safeCode = code.Trim();

        try
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            // A missing client gives a null row. All four fallback values are then null, and the
            // helper is still called with no 404.
            var clientRow = await connection.QueryFirstOrDefaultAsync<dynamic>(
                @"
                    SELECT DEB_INVOICE_EMAIL AS InvoiceEmail,
                           DEB_STATEMENT_EMAIL AS StatementEmail,
                           DEB_GENERAL_EMAIL AS GeneralEmail,
                           DEB_CONTACT_PERSON1 AS ContactPerson1
                    FROM clients_info
                    WHERE TRIM(DEB_CODE) = @Code
                    LIMIT 1;",
                new { Code = safeCode });

            var contacts = await GetClientEmailContactsWithFallbackAsync(
                connection,
                safeCode,
                Convert.ToString(clientRow?.InvoiceEmail),
                Convert.ToString(clientRow?.StatementEmail),
                Convert.ToString(clientRow?.GeneralEmail),
                Convert.ToString(clientRow?.ContactPerson1));
            // Code echoes the trimmed code as requested, not the stored DEB_CODE.
            return Ok(new { code = safeCode, contacts });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { message = $"Failed to fetch client email contacts: {ex.Message}" });
        }
    }
}
