/*
 * Serves transport billing documents as downloadable PDFs and as unsent .eml mail drafts with the
 * PDF attached. Both endpoints map the document type through GetTransportDocNaming and clean the
 * document number the same way, so the PDF and draft file names match. The draft endpoint opens
 * one connection, reads company details, asks the PDF service for bytes, merges the requested
 * recipients with the signed-in staff member's address as a blind copy, and passes it all to the
 * draft builder. A separate helper builds a client's email address book and its default To and Cc
 * lists, from a contacts table when one exists and from legacy address fields otherwise.
 */
using Microsoft.AspNetCore.Mvc;
using Dapper;
using Microsoft.Data.SqlClient;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Services;
using System.Data;
using System.Net.Mail;
using System.Net.Sockets;
using System.Text.Json;
using FluentFTP;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class TransportInvoicingController : ControllerBase
    {
        /// <summary>
        /// Resolves the signed-in staff member's email and display name from the verified session
        /// claims, refined by a workemail lookup. Any failure in the lookup is swallowed, so the
        /// claims values then stand as they are. The returned email is either empty or contains
        /// '@'. The name falls back to the code and then to the email.
        /// </summary>
        private async Task<(string UserEmail, string UserName)> ResolveLoggedInStaffUserAsync(IDbConnection conn)
        {
            string userCode = string.Empty;
            string userEmail = string.Empty;
            string userName = string.Empty;

            try
            {
                // Claims are read only when a SessionClaims object is stored under this key.
                // Otherwise code and email stay empty and no query runs.
                if (HttpContext?.Items != null &&
                    HttpContext.Items.TryGetValue("VerifiedSessionClaims", out object claimsObj) &&
                    claimsObj is SessionClaims claims)
                {
                    userCode = (claims.UserCode ?? string.Empty).Trim();
                    userEmail = (claims.Email ?? string.Empty).Trim();
                }

                if (!string.IsNullOrWhiteSpace(userCode) || !string.IsNullOrWhiteSpace(userEmail))
                {
                    // The claims code is matched against both SLNCODE and EMAIL. The "<> ''"
                    // guards stop an empty code or email from matching rows with blank columns.
                    // LIMIT 1 is MySQL syntax, so this connection must be MySQL.
                    var staffRecord = await conn.QueryFirstOrDefaultAsync<dynamic>(
                        "SELECT SLNCODE, SLNNAME, EMAIL FROM workemail WHERE (@Code <> '' AND (SLNCODE = @Code OR EMAIL = @Code)) OR (@Email <> '' AND EMAIL = @Email) LIMIT 1;",
                        new { Code = userCode, Email = userEmail });

                    if (staffRecord != null)
                    {
                        string resolvedEmail = ((string)Convert.ToString(staffRecord.EMAIL) ?? string.Empty).Trim();
                        string resolvedName = ((string)Convert.ToString(staffRecord.SLNNAME) ?? string.Empty).Trim();
                        string resolvedCode = ((string)Convert.ToString(staffRecord.SLNCODE) ?? string.Empty).Trim();

                        // An email from the table without '@' is ignored, and the claims email is
                        // kept.
                        if (resolvedEmail.Contains('@'))
                        {
                            userEmail = resolvedEmail;
                        }
                        userName = !string.IsNullOrWhiteSpace(resolvedName)
                            ? resolvedName
                            : !string.IsNullOrWhiteSpace(resolvedCode)
                                ? resolvedCode
                                : userCode;
                    }
                }
            }
            catch
            {
            }

            // This applies whether or not the lookup ran. For example, a claims email of "jsmith"
            // becomes empty, so callers only need an IsNullOrWhiteSpace check.
            if (!userEmail.Contains('@'))
            {
                userEmail = string.Empty;
            }

            if (string.IsNullOrWhiteSpace(userName))
            {
                userName = !string.IsNullOrWhiteSpace(userCode) ? userCode : userEmail;
            }

            return (userEmail, userName);
        }

        /// <summary>
        /// Returns every contact for the trimmed debtor code plus comma-joined To and Cc strings
        /// built from the default invoice contacts. Table rows win. The legacy fields are used only
        /// when no table rows were loaded.
        /// </summary>
        private static async Task<(
            List<DocEmailContactItem> Contacts,
            string To,
            string Cc
        )> LoadClientEmailAddressBookForDocAsync(
            IDbConnection conn,
            string debCode,
            string? invoiceEmail,
            string? statementEmail,
            string? generalEmail,
            string? contactPerson)
        {
            var contacts = new List<DocEmailContactItem>();
            var cleanCode = (debCode ?? string.Empty).Trim();

            if (!string.IsNullOrWhiteSpace(cleanCode))
            {
                bool tableExists = false;
                try
                {
                    // Checks, case-insensitively, that the table exists in the current schema
                    // before querying it. Any error here is treated as the table being absent.
                    var tableCount = await conn.ExecuteScalarAsync<int>(
                        @"
                        SELECT COUNT(*)
                        FROM INFORMATION_SCHEMA.TABLES
                        WHERE TABLE_SCHEMA = DATABASE()
                          AND LOWER(TABLE_NAME) = 'client_email_contacts';");
                    tableExists = tableCount > 0;
                }
                catch
                {
                }

                if (tableExists)
                {
                    try
                    {
                        // Blank values get defaults: role becomes Invoices, recipient type becomes
                        // TO, and the default flag becomes Y. Rows are ordered with default
                        // invoice contacts first, then TO before CC, then by id.
                        var rows = await conn.QueryAsync<DocEmailContactItem>(
                            @"
                            SELECT
                                id AS Id,
                                TRIM(deb_code) AS DebCode,
                                contact_name AS ContactName,
                                TRIM(email) AS Email,
                                COALESCE(NULLIF(TRIM(role_label), ''), 'Invoices') AS RoleLabel,
                                UPPER(COALESCE(NULLIF(TRIM(recipient_type), ''), 'TO')) AS RecipientType,
                                UPPER(COALESCE(NULLIF(TRIM(is_default_invoice), ''), 'Y')) AS IsDefaultInvoice
                            FROM client_email_contacts
                            WHERE TRIM(deb_code) = @Code
                            ORDER BY (UPPER(COALESCE(is_default_invoice, 'N')) = 'Y') DESC,
                                     (UPPER(COALESCE(recipient_type, 'TO')) = 'TO') DESC,
                                     id ASC;",
                            new { Code = cleanCode });
                        contacts = rows.ToList();
                    }
                    catch
                    {
                    }
                }
            }

            // This fallback also runs when the debtor code is blank, when the table has no
            // matching rows, or when the query failed.
            if (contacts.Count == 0)
            {
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                string[] sep = new[] { ";", "," };
                var primaryName = string.IsNullOrWhiteSpace(contactPerson) ? null : contactPerson.Trim();
                bool usedName = false;
                // Synthetic ids count down from -1, so legacy entries get -1, -2, -3 and so on in
                // the order they are added.
                int syntheticId = -1;

                void AddLegacy(string? raw, string roleLabel, string isDefault)
                {
                    if (string.IsNullOrWhiteSpace(raw))
                    {
                        return;
                    }

                    foreach (var part in raw.Split(sep, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    {
                        if (!part.Contains('@') || !seen.Add(part))
                        {
                            continue;
                        }

                        // The contact person's name is attached only to the first address accepted
                        // across all three fields.
                        contacts.Add(new DocEmailContactItem
                        {
                            Id = syntheticId--,
                            DebCode = cleanCode,
                            ContactName = !usedName && primaryName != null ? primaryName : null,
                            Email = part,
                            RoleLabel = roleLabel,
                            RecipientType = "TO",
                            IsDefaultInvoice = isDefault
                        });
                        usedName = true;
                    }
                }

                // Only invoice addresses are flagged as defaults, so only they can be prefilled
                // into To. Statement and general addresses appear in the list but are not
                // prefilled.
                AddLegacy(invoiceEmail, "Invoices", "Y");
                AddLegacy(statementEmail, "Statements", "N");
                AddLegacy(generalEmail, "General", "N");
            }

            // To takes default contacts whose type is anything other than CC, and Cc takes default
            // CC contacts. Each list is de-duplicated case-insensitively and joined with ", ".
            var to = string.Join(", ", contacts
                .Where(c => string.Equals(c.IsDefaultInvoice, "Y", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(c.RecipientType, "CC", StringComparison.OrdinalIgnoreCase))
                .Select(c => c.Email)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList());
            var cc = string.Join(", ", contacts
                .Where(c => string.Equals(c.IsDefaultInvoice, "Y", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(c.RecipientType, "CC", StringComparison.OrdinalIgnoreCase))
                .Select(c => c.Email)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList());

            return (contacts, to, cc);
        }

        /// <summary>
        /// Maps type codes case-insensitively to a file-safe prefix and a display title. Null or
        /// unknown codes give Tax Invoice. For example, " dcn " gives Credit_Note.
        /// </summary>
        private static (string SafePrefix, string FriendlyTitle) GetTransportDocNaming(string? docType)
        {
            var normalized = (docType ?? "INVOICE").Trim().ToUpperInvariant();
            if (normalized == "CREDIT_NOTE" || normalized == "DCN")
            {
                return ("Credit_Note", "Credit Note");
            }

            if (normalized == "DEBIT_NOTE" || normalized == "DDN")
            {
                return ("Debit_Note", "Debit Note");
            }

            return ("Tax_Invoice", "Tax Invoice");
        }

        [HttpGet("document/{docType}/{docNo}/pdf")]
        public async Task<IActionResult> DownloadTransportDocumentPdf(string docType, string docNo, [FromQuery] int? templateId = null)
        {
            if (string.IsNullOrWhiteSpace(docNo))
            {
                return BadRequest(new { message = "Document number is required." });
            }

            try
            {
                var (prefix, _) = GetTransportDocNaming(docType);
                // Every character other than a letter, digit, '-' or '_' becomes '_', so "INV
                // 12/3" becomes "INV_12_3". The PDF service still receives the trimmed original
                // number.
                var safeNo = new string(docNo.Trim().Select(ch => char.IsLetterOrDigit(ch) || ch == '-' || ch == '_' ? ch : '_').ToArray());

                var pdfBytes = await _documentPdfService.GenerateTransportDocumentPdfAsync(docType, docNo.Trim(), templateId);
                return File(pdfBytes, "application/pdf", $"{prefix}_{safeNo}.pdf");
            }
            catch (Exception ex)
            {
                // The exception text is passed back to the caller in the 500 response body.
                return StatusCode(500, new { message = "Failed to generate PDF for " + docNo + ": " + ex.Message });
            }
        }

        [HttpPost("document/{docType}/{docNo}/eml-draft")]
        public async Task<IActionResult> DownloadTransportDocumentEmlDraft(string docType, string docNo, [FromBody] EmailTransportDocumentRequest request)
        {
            if (string.IsNullOrWhiteSpace(docNo))
            {
                return BadRequest(new { message = "Document number is required." });
            }

            try
            {
                using (var conn = _dbConnectionFactory.CreateConnection())
                {
                    // Falls back to "Transport Operations" when there is no company row or the
                    // name is blank.
                    var company = await conn.QueryFirstOrDefaultAsync<CompanyInfo>("SELECT * FROM companyinfo LIMIT 1;");
                    var companyName = !string.IsNullOrWhiteSpace(company?.COMPANYNAME) ? company.COMPANYNAME.Trim() : "Transport Operations";
                    var (prefix, friendlyTitle) = GetTransportDocNaming(docType);
                    // Uses the same cleaning as the PDF endpoint, so the attachment and the draft
                    // share a base name.
                    var safeNo = new string(docNo.Trim().Select(ch => char.IsLetterOrDigit(ch) || ch == '-' || ch == '_' ? ch : '_').ToArray());
                    string pdfFileName = $"{prefix}_{safeNo}.pdf";
                    string emlFileName = $"{prefix}_{safeNo}.eml";

                    var pdfBytes = await _documentPdfService.GenerateTransportDocumentPdfAsync(
                        docType,
                        docNo.Trim(),
                        request?.TemplateId);

                    var toRecipients = SmtpEmailHelper.ParseRecipientEmails(request?.To);
                    var ccRecipients = SmtpEmailHelper.ParseRecipientEmails(request?.Cc);
                    var bccRecipients = new List<string>();

                    if (request == null || request.SendCopyToSender)
                    {
                        var staff = await ResolveLoggedInStaffUserAsync(conn);
                        if (!string.IsNullOrWhiteSpace(staff.UserEmail) &&
                            !toRecipients.Contains(staff.UserEmail, StringComparer.OrdinalIgnoreCase) &&
                            !ccRecipients.Contains(staff.UserEmail, StringComparer.OrdinalIgnoreCase))
                        {
                            bccRecipients.Add(staff.UserEmail);
                        }
                    }

                    // The default subject text is the title plus the number, for example "Tax
                    // Invoice INV1", combined with the company name by the formatter.
                    var subject = FormatTransportEmailSubject(request?.Subject, companyName, $"{friendlyTitle} {docNo.Trim()}");
                    // The default body uses CRLF line breaks, matching mail line endings.
                    var body = !string.IsNullOrWhiteSpace(request?.Body)
                        ? request.Body.Trim()
                        : $"Dear Valued Client,\r\n\r\nPlease find attached {friendlyTitle} {docNo.Trim()} from {companyName}.\r\n\r\nKind regards,\r\n{companyName}";

                    var emlBytes = BuildUnsentEmlDraftBytes(
                        toRecipients,
                        ccRecipients,
                        bccRecipients,
                        subject,
                        body,
                        companyName,
                        pdfFileName,
                        pdfBytes);

                    // The message/rfc822 type with an .eml name lets mail clients open the
                    // download as an unsent message.
                    return File(emlBytes, "message/rfc822", emlFileName);
                }
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Failed to create mail draft for " + docNo + ": " + ex.Message });
            }
        }
    }
}
