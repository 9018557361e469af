/*
 * Saves a client's contact grid into client_email_contacts and rebuilds the three semicolon-joined
 * email columns in clients_info from those stored rows. It also relinks a client's age analysis
 * groups in two tables, and it defines the DTO shapes these endpoints exchange.
 * SyncClientEmailContactsAsync cleans the grid, replaces the client's rows, then hands off to
 * SyncLegacyClientEmailColumnsFromAddressBookAsync. That method reads the rows back, builds the
 * three lists, caps each with GetColumnMaxLenAsync and TruncateAtDelimiter, and updates
 * clients_info. Every database call passes the same optional transaction, so the delete, inserts
 * and update can commit or roll back together.
 */
using System.Data;
using System.Text.Json;
using System.Security.Claims;
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class ClientsController : ControllerBase
{
    /// <summary>Saves the Contacts tab grid to client_email_contacts and syncs primary statement/invoice/general emails.</summary>
    private static async Task<(string invoiceEmail, string statementEmail, string generalEmail)> SyncClientEmailContactsAsync(
        IDbConnection connection,
        string debCode,
        List<ClientEmailContactDto> contacts,
        string? fallbackStatementEmail,
        string? fallbackInvoiceEmail,
        string? fallbackGeneralEmail,
        IDbTransaction? tx = null)
    {
        var normalized = new List<ClientEmailContactDto>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (contacts != null)
        {
            foreach (var row in contacts)
            {
                // A null row gives an empty email and is skipped by the next check, so row is
                // known to be non-null by the time row! is used below.
                var email = (row?.Email ?? string.Empty).Trim();
                // Because of short-circuiting, seen.Add runs only for non-blank values containing
                // '@', so an invalid entry never blocks a later valid one with the same text.
                if (string.IsNullOrWhiteSpace(email) || !email.Contains('@') || !seen.Add(email))
                {
                    continue;
                }

                // DebCode is always taken from the parameter, never from the row. A blank role
                // becomes "Invoices", and any recipient type other than "CC" (for example "BCC")
                // becomes "TO". Any default flag other than "N" becomes "Y", so " cc " gives "CC"
                // and a missing flag gives "Y".
                normalized.Add(new ClientEmailContactDto
                {
                    DebCode = debCode,
                    ContactName = string.IsNullOrWhiteSpace(row!.ContactName) ? null : row.ContactName!.Trim(),
                    Email = email,
                    RoleLabel = string.IsNullOrWhiteSpace(row.RoleLabel) ? "Invoices" : row.RoleLabel!.Trim(),
                    RecipientType = string.Equals(row.RecipientType?.Trim(), "CC", StringComparison.OrdinalIgnoreCase) ? "CC" : "TO",
                    IsDefaultInvoice = string.Equals(row.IsDefaultInvoice?.Trim(), "N", StringComparison.OrdinalIgnoreCase) ? "N" : "Y"
                });
            }
        }

        // When this check fails, nothing is written and the caller's fallback values come back
        // instead, with nulls turned into empty strings.
        if (await HasClientEmailContactsTableAsync(connection, tx))
        {
            // Replace-all strategy: delete existing rows for that client and insert the current UI payload.
            await connection.ExecuteAsync(@"DELETE FROM client_email_contacts WHERE TRIM(deb_code) = @Code;", new { Code = debCode }, tx);
            // Dapper binds each DTO property to the @ parameter of the same name. Id is not in the
            // column list, so the database supplies it, and the later ORDER BY id follows that
            // value.
            foreach (var row in normalized)
            {
                await connection.ExecuteAsync(@"
                        INSERT INTO client_email_contacts
                            (deb_code, contact_name, email, role_label, recipient_type, is_default_invoice)
                        VALUES
                            (@DebCode, @ContactName, @Email, @RoleLabel, @RecipientType, @IsDefaultInvoice);", row, tx);
            }

            // The returned emails come from what was stored, not from the fallbacks, which this
            // path ignores.
            return await SyncLegacyClientEmailColumnsFromAddressBookAsync(connection, debCode, tx);
        }

        return (fallbackInvoiceEmail ?? string.Empty, fallbackStatementEmail ?? string.Empty, fallbackGeneralEmail ?? string.Empty);
    }

    /// <summary>Rebuilds legacy clients_info email columns from the normalized contact book.</summary>
    private static async Task<(string invoiceEmail, string statementEmail, string generalEmail)> SyncLegacyClientEmailColumnsFromAddressBookAsync(
        IDbConnection connection,
        string debCode,
        IDbTransaction? tx = null)
    {
        // The SELECT applies the same defaults as the C# normalizer (role "Invoices", type "TO",
        // flag "Y") and upper-cases type and flag, so the string comparisons below match rows
        // inserted by other code paths too.
        var rows = (await connection.QueryAsync<ClientEmailContactDto>(@"
                SELECT
                    TRIM(email) AS Email,
                    COALESCE(NULLIF(TRIM(role_label), ''), 'Invoices') AS RoleLabel,
                    UPPER(COALESCE(NULLIF(TRIM(recipient_type), ''), 'TO')) AS RecipientType,
                    UPPER(COALESCE(NULLIF(TRIM(is_default_invoice), ''), 'Y')) AS IsDefaultInvoice
                FROM client_email_contacts
                WHERE TRIM(deb_code) = @Code
                ORDER BY id ASC;", new { Code = debCode }, tx)).ToList();

        // CC rows are never invoice recipients. Because new rows default to "Y", a Statements-role
        // TO row lands in this list as well unless its flag is "N".
        var invoiceEmails = rows.Where(c => c.IsDefaultInvoice == "Y" && c.RecipientType == "TO").Select(c => c.Email).ToList();
        if (invoiceEmails.Count == 0)
        {
            // Used only when no TO row is flagged. For rows {a: Invoices, TO, N} and {b:
            // Statements, TO, N}, the first pass is empty and this pass gives "a".
            invoiceEmails = rows.Where(c => string.Equals(c.RoleLabel, "Invoices", StringComparison.OrdinalIgnoreCase) && c.RecipientType == "TO").Select(c => c.Email).ToList();
        }
        // Statement and general lists ignore recipient type and flag. Roles other than Invoices,
        // Statements and General reach no column.
        var statementEmails = rows.Where(c => string.Equals(c.RoleLabel, "Statements", StringComparison.OrdinalIgnoreCase)).Select(c => c.Email).ToList();
        var generalEmails = rows.Where(c => string.Equals(c.RoleLabel, "General", StringComparison.OrdinalIgnoreCase)).Select(c => c.Email).ToList();

        // The existing statement and general values are kept when no contact carries those roles.
        // The invoice column has no such fallback and becomes empty when neither invoice pass
        // finds a row.
        var current = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                SELECT DEB_STATEMENT_EMAIL AS StatementEmail, DEB_GENERAL_EMAIL AS GeneralEmail
                FROM clients_info
                WHERE TRIM(DEB_CODE) = @Code
                LIMIT 1;", new { Code = debCode }, tx);

        var joinedInvoice = string.Join(";", invoiceEmails);
        // A missing clients_info row or a null column leaves an empty string here.
        string joinedStatement = statementEmails.Count > 0
            ? string.Join(";", statementEmails)
            : (Convert.ToString(current?.StatementEmail) ?? string.Empty).Trim();
        string joinedGeneral = generalEmails.Count > 0
            ? string.Join(";", generalEmails)
            : (Convert.ToString(current?.GeneralEmail) ?? string.Empty).Trim();

        // Truncate at the last ';' before the column cap so over-long joined
        // values don't make the UPDATE below fail.
        var maxInvoiceLen = await GetColumnMaxLenAsync(connection, "clients_info", "DEB_INVOICE_EMAIL", 500, tx);
        // Each column's cap is read separately, and 500 is used when it can't be determined.
        var maxStatementLen = await GetColumnMaxLenAsync(connection, "clients_info", "DEB_STATEMENT_EMAIL", 500, tx);
        var maxGeneralLen = await GetColumnMaxLenAsync(connection, "clients_info", "DEB_GENERAL_EMAIL", 500, tx);

        var safeInvoice = TruncateAtDelimiter(joinedInvoice, maxInvoiceLen);
        var safeStatement = TruncateAtDelimiter(joinedStatement, maxStatementLen);
        var safeGeneral = TruncateAtDelimiter(joinedGeneral, maxGeneralLen);

        // If no clients_info row matches the trimmed code, no row changes, but the computed values
        // are still returned.
        await connection.ExecuteAsync(@"
                UPDATE clients_info
                SET DEB_INVOICE_EMAIL = @Inv,
                    DEB_STATEMENT_EMAIL = @Stmt,
                    DEB_GENERAL_EMAIL = @Gen
                WHERE TRIM(DEB_CODE) = @Code;",
            new { Code = debCode, Inv = safeInvoice, Stmt = safeStatement, Gen = safeGeneral }, tx);

        // The tuple order is invoice, statement, general, which differs from the order of the
        // fallback parameters in SyncClientEmailContactsAsync.
        return (safeInvoice, safeStatement, safeGeneral);
    }

    /// <summary>
    /// Returns the current max length of a varchar column read from
    /// <c>information_schema</c>. Falls back to <paramref name="fallback"/> when the
    /// column metadata cannot be read (e.g. the account lacks SELECT on information_schema)
    /// so the truncation still defaults to a safe cap.
    /// </summary>
    private static async Task<int> GetColumnMaxLenAsync(IDbConnection connection, string tableName, string columnName, int fallback, IDbTransaction? tx = null)
    {
        // DATABASE() limits the lookup to the current MySQL schema. Table and column names are
        // compared with case folded, so a differently cased name still matches.
        try
        {
            var maxLen = await connection.ExecuteScalarAsync<long?>(@"
                    SELECT CHARACTER_MAXIMUM_LENGTH
                    FROM INFORMATION_SCHEMA.COLUMNS
                    WHERE TABLE_SCHEMA = DATABASE()
                      AND LOWER(TABLE_NAME) = LOWER(@Tbl)
                      AND UPPER(COLUMN_NAME) = UPPER(@Col)
                    LIMIT 1;", new { Tbl = tableName, Col = columnName }, tx);
            // A null or non-positive length yields the fallback, and lengths above 2000 are
            // capped. For example, 65535 gives 2000, which also keeps the cast to int in range.
            return maxLen.HasValue && maxLen.Value > 0 ? (int)Math.Min(maxLen.Value, 2000L) : fallback;
        }
        catch
        {
            // Any failure of the metadata query, not only a permissions error, yields the
            // fallback.
            return fallback;
        }
    }

    /// <summary>
    /// Truncates a semicolon-delimited string so its total length does not exceed
    /// <paramref name="maxLen"/>. Unlike a flat <c>Substring</c>, the truncation is
    /// pinned at the last complete <c>;</c> boundary so no recipient entry is split
    /// in half, which would otherwise be saved as an unopenable address.
    /// </summary>
    private static string TruncateAtDelimiter(string? value, int maxLen)
    {
        // Null or empty input is returned unchanged, so a null stays null.
        if (string.IsNullOrEmpty(value) || value.Length <= maxLen)
            return value!;

        var head = value.Substring(0, maxLen);
        var lastSep = head.LastIndexOf(';');
        // With no ';' in the kept head, or only one at index 0, the hard cut is returned. For a
        // cap of 5, "abcdefg;h" gives "abcde".
        return lastSep <= 0 ? head : head.Substring(0, lastSep);
    }

    /// <summary>Syncs clientlinkgroup (legacy) and client_age_analysis_links (modern) for the client.</summary>
    private async Task SyncClientAgeGroups(IDbConnection connection, string debCode, List<int>? linkedGroupIds, int? defaultGroupId, IDbTransaction? tx = null)
    {
        // 1. Clear existing links in both tables
        await connection.ExecuteAsync("DELETE FROM client_age_analysis_links WHERE TRIM(deb_code) = @Code;", new { Code = debCode }, tx);
        // Both tables are cleared before the empty-list check, so a null or empty list removes all
        // of the client's links.
        await connection.ExecuteAsync("DELETE FROM clientlinkgroup WHERE TRIM(DEB_CODE) = @Code;", new { Code = debCode }, tx);

        if (linkedGroupIds == null || !linkedGroupIds.Any()) return;

        // Duplicates are dropped, and a default that isn't in the list falls back to the first id.
        // For ids [4, 7, 4] and default 9, the result is [4, 7] with 4 as the default.
        var groupNos = linkedGroupIds.Distinct().ToList();
        int defId = (defaultGroupId.HasValue && groupNos.Contains(defaultGroupId.Value))
            ? defaultGroupId.Value
            : groupNos.First();

        foreach (var gId in groupNos)
        {
            // Exactly one group gets the default flag, because defId always comes from groupNos.
            bool isDef = (gId == defId);
            
            // The modern table stores the flag as 1/0 and the legacy table as "Y"/"N". An error in
            // this insert propagates to the caller.
            await connection.ExecuteAsync(@"
                    INSERT INTO client_age_analysis_links (deb_code, group_id, is_default, linked_by)
                    VALUES (@DebCode, @GroupId, @IsDefault, 'SYSTEM');",
                new { DebCode = debCode, GroupId = gId, IsDefault = isDef ? 1 : 0 }, tx);

            // Errors from the legacy insert are caught and discarded, so the loop goes on to link
            // the remaining groups in the modern table.
            try
            {
                await connection.ExecuteAsync(@"
                        INSERT INTO clientlinkgroup (DEB_CODE, GROUPNO, DEFAGE)
                        VALUES (@DebCode, @GroupId, @DefAge);",
                    new { DebCode = debCode, GroupId = gId, DefAge = isDef ? "Y" : "N" }, tx);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// One row of the client list. Flags such as Suspended are "Y"/"N" strings defaulting to "N",
    /// and the email fields hold the joined legacy column values.
    /// </summary>
    public class ClientListItemDto
    {
        public string DebCode { get; set; } = string.Empty;
        public string DebName { get; set; } = string.Empty;
        public string TypeName { get; set; } = "CLIENTS";
        public int DebType { get; set; }
        public string Suspended { get; set; } = "N";
        public string VatNo { get; set; } = string.Empty;
        public string RegNo { get; set; } = string.Empty;
        public string ContactPerson { get; set; } = string.Empty;
        public string TelNo1 { get; set; } = string.Empty;
        public string? StatementEmail { get; set; }
        public string? InvoiceEmail { get; set; }
        public string? GeneralEmail { get; set; }
        public decimal CreditLimit { get; set; }
        public decimal OrderBalance { get; set; }
        public decimal InvoiceBalance { get; set; }
        public decimal AvailableCl { get; set; }
        public decimal MainBalance { get; set; }
        public DateTime? OpenedDate { get; set; }
        public string? VendorNo { get; set; }
        /// <summary>
        /// Holds group codes rather than ids, unlike LinkedAgeGroups on the detail DTO.
        /// </summary>
        public List<string> LinkedAgeGroupCodes { get; set; } = new List<string>();
    }

    /// <summary>
    /// One linked age group. IsDefault is a bool here, while the tables store 1/0 and "Y"/"N".
    /// </summary>
    public class ClientAgeGroupLinkDto
    {
        public int GroupId { get; set; }
        public string GroupCode { get; set; } = string.Empty;
        public string GroupName { get; set; } = string.Empty;
        public bool IsDefault { get; set; }
    }

    /// <summary>
    /// Used both for incoming grid rows and for rows read from client_email_contacts. Its property
    /// defaults match the normalizer's fallbacks, and Id is not written by the insert above.
    /// </summary>
    public class ClientEmailContactDto
    {
        public int Id { get; set; }
        public string DebCode { get; set; } = string.Empty;
        public string? ContactName { get; set; }
        public string Email { get; set; } = string.Empty;
        public string RoleLabel { get; set; } = "Invoices";
        public string RecipientType { get; set; } = "TO";
        public string IsDefaultInvoice { get; set; } = "Y";
    }

    /// <summary>
    /// Every field except Email is optional. Id is nullable, so the same shape can describe a
    /// contact with no Id yet.
    /// </summary>
    public class UpsertClientEmailContactRequest
    {
        public int? Id { get; set; }
        public string? ContactName { get; set; }
        public string Email { get; set; } = string.Empty;
        public string? RoleLabel { get; set; }
        public string? RecipientType { get; set; }
        public string? IsDefaultInvoice { get; set; }
    }

    /// <summary>
    /// Full client record for the detail view. Yes/no options are "Y"/"N" strings defaulting to
    /// "N", and the three email strings sit alongside the EmailContacts grid that
    /// SyncClientEmailContactsAsync stores.
    /// </summary>
    public class ClientDetailDto
    {
        public string DebCode { get; set; } = string.Empty;
        public string DebName { get; set; } = string.Empty;
        public string TypeName { get; set; } = "CLIENTS";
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
        public DateTime? AgreementDate { get; set; }
        public DateTime? AgreementDateExp { get; set; }
        public string Agreement { get; set; } = "N";
        public DateTime? CreditAppDate { get; set; }
        public DateTime? CreditAppDateExp { get; set; }
        public string CreditApp { get; set; } = "N";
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
        /// <summary>
        /// Initialized to an empty list, so a request that omits the grid yields no contacts rather
        /// than null.
        /// </summary>
        public List<ClientEmailContactDto> EmailContacts { get; set; } = new();
        public string? QuoteType { get; set; }
        public string? InvoiceType { get; set; }
        public string? InvoiceTypeNonCon { get; set; }
        public string? SingleNonCon { get; set; }
        public string? LinkedInvType { get; set; }
        public string? StatementType { get; set; }
        public string QuoteSystem { get; set; } = "N";
        public string SecureBook { get; set; } = "N";
        public string ShowRecLoads { get; set; } = "N";
        public string MultiLoadInv { get; set; } = "N";
        public string MultiContract { get; set; } = "N";
        public decimal CreditLimit { get; set; }
        public decimal? PrevCl { get; set; }
        public string? RenameField { get; set; }
        public string ClientLinked { get; set; } = "N";
        public string ClientEmail { get; set; } = "N";
        public string ExportList { get; set; } = "N";
        public string EmailLoadDocs { get; set; } = "N";
        public string ExportLoads { get; set; } = "N";
        public string? ExportPath { get; set; }
        public string SageOnlineImport { get; set; } = "N";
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
        public string? AccountNumber { get; set; }
        public string? FuelCategory { get; set; }
        public decimal OrderBalance { get; set; }
        public decimal InvoiceBalance { get; set; }
        public decimal AvailableCl { get; set; }
        public decimal MainBalance { get; set; }
        /// <summary>
        /// Carries group ids and the default flag, the same data SyncClientAgeGroups writes as a
        /// list of ids plus one default id.
        /// </summary>
        public List<ClientAgeGroupLinkDto> LinkedAgeGroups { get; set; } = new List<ClientAgeGroupLinkDto>();
        public List<AuditLogItemDto> RecentAudits { get; set; } = new List<AuditLogItemDto>();
    }
}
