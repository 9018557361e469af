/*
 * Declares the JSON request and response shapes that client endpoints bind to, and serves a GET
 * endpoint that returns a client's email contacts. The endpoint trims the account code and reads
 * the single-column email fields and first contact person from clients_info by trimmed code. It
 * then passes these, with the same open connection, to GetClientEmailContactsWithFallbackAsync,
 * which builds the contact list that is returned.
 */
using System.Data;
using System.Linq;
using System.Text.Json;
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Authorization;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class ClientsController : ControllerBase
{
    /// <summary>
    /// The string flag properties default to "N", so a request body that leaves them out binds as
    /// "N" rather than null.
    /// </summary>
    public class SaveClientRequest
    {
        public string DebCode { get; set; } = string.Empty;
        public string DebName { get; set; } = string.Empty;
        public string? DebVatNo { get; set; }
        public string? DebRegNo { get; set; }
        /// <summary>
        /// DebType is a non-nullable int, so it becomes 0 when the body leaves it out.
        /// </summary>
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

        /// <summary>
        /// CreditLimit becomes 0 when omitted, while the nullable PrevCl stays null, which keeps
        /// "not sent" apart from zero.
        /// </summary>
        public decimal CreditLimit { get; set; }
        public decimal? PrevCl { get; set; }
        public string? RenameField { get; set; }
        public string? AccountNumber { get; set; }
        public string? ExportPath { get; set; }
        public string? ServerIp { get; set; }
        /// <summary>
        /// Both port fields bind to 0 when absent, not null.
        /// </summary>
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
        /// <summary>
        /// LinkedAgeGroupIds starts as an empty list, so an absent property binds as an empty list.
        /// LinkedAgeGroups and EmailContacts stay null in that case, which lets callers tell "not
        /// sent" from "sent empty".
        /// </summary>
        public List<int> LinkedAgeGroupIds { get; set; } = new();
        public List<ClientAgeGroupLinkDto>? LinkedAgeGroups { get; set; }
        public List<ClientEmailContactDto>? EmailContacts { get; set; }
    }

    public class ReplaceClientCodeRequest
    {
        public string NewCode { get; set; } = string.Empty;
    }

    /// <summary>
    /// The string fields default to empty, so an item built without them serializes "" instead of
    /// null.
    /// </summary>
    public class AuditLogItemDto
    {
        public int Id { get; set; }
        public DateTime CreatedAt { get; set; }
        public string Action { get; set; } = string.Empty;
        public string ChangedByUserName { get; set; } = string.Empty;
        public string Details { get; set; } = string.Empty;
    }

    [HttpGet("{code}/emails")]
    public async Task<IActionResult> GetClientEmails(string code)
    {
        // Null, empty or whitespace-only codes are rejected with 400 before any connection is
        // opened.
        if (string.IsNullOrWhiteSpace(code))
        {
            return BadRequest(new { message = "Account Code is required." });
        }

        // Both sides are trimmed for the match, because the query also wraps DEB_CODE in TRIM. For
        // example, a request for "ABC " becomes "ABC" and matches a row whose stored code is "ABC
        // ".
        var safeCode = code.Trim();

        try
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            // The row comes back as dynamic and is null when no client matches. LIMIT 1 keeps only
            // the first row when several codes are equal after trimming.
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

            // The null-conditional access lets a code with no client row still reach the helper
            // instead of throwing on the missing row.
            var contacts = await GetClientEmailContactsWithFallbackAsync(
                connection,
                safeCode,
                Convert.ToString(clientRow?.InvoiceEmail),
                Convert.ToString(clientRow?.StatementEmail),
                Convert.ToString(clientRow?.GeneralEmail),
                Convert.ToString(clientRow?.ContactPerson1));
            // The response echoes the trimmed code, not the raw route value.
            return Ok(new { code = safeCode, contacts });
        }
        catch (Exception ex)
        {
            // Any failure, from opening the connection to running the helper, becomes a 500 that
            // carries the exception message.
            return StatusCode(500, new { message = $"Failed to fetch client email contacts: {ex.Message}" });
        }
    }
}
