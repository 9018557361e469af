/*
 * Emails a transport document to clients over SMTP with its generated PDF attached. Mail settings
 * come from the company row, with the app configuration used when that row has no host, and an
 * optional proof copy goes to the logged-in staff user. The same partial class holds helpers to
 * build an unsent .eml draft in nested MIME parts and to brand email subjects. It also has helpers
 * that collect SQL SET clauses and gather debtor contacts through ref-passed context structs, plus
 * the request and row DTOs used by the transport invoicing endpoints.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using System.ComponentModel;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Dapper;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Services;
using Microsoft.Extensions.Configuration;
using System.Net;
using System.Net.Mail;
using MySqlConnector;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class TransportInvoicingController : ControllerBase
    {
        /// <summary>
        /// Runs in a fixed order: check input, resolve SMTP settings, generate the PDF, send to the
        /// client, optionally send a proof copy, then write the audit log. Once the client send
        /// succeeds, a failed proof or audit step never changes the success response.
        /// </summary>
        [HttpPost("document/{docType}/{docNo}/email")]
        public async Task<IActionResult> EmailTransportDocument(string docType, string docNo, [FromBody] EmailTransportDocumentRequest request)
        {
            // The document number is checked before recipients, so a missing number gets its own
            // message even when To is also empty.
            if (string.IsNullOrWhiteSpace(docNo))
            {
                return BadRequest(new { message = "Document number is required." });
            }

            // A null request gives a null To value. The helper returns only usable addresses, so
            // an empty list means nothing valid was typed.
            var toRecipients = SmtpEmailHelper.ParseRecipientEmails(request?.To);
            if (toRecipients.Count == 0)
            {
                return BadRequest(new { message = "Please enter at least one valid recipient email address in the To field." });
            }

            // Any exception from the database, PDF generation, building the message or the client
            // send becomes a 500. Proof-copy and audit failures are caught inside and never reach
            // this handler.
            try
            {
                // This one connection serves both the company settings read and the later lookup
                // of the logged-in staff user.
                using (var conn = _dbConnectionFactory.CreateConnection())
                {
                    // 1. Read Company Setup
                    var company = await conn.QueryFirstOrDefaultAsync<CompanyInfo>("SELECT * FROM companyinfo LIMIT 1;");

                    // With no company row, every value read here is null. A null host then
                    // triggers the configuration fallback below.
                    var host = company?.MAILSERVER;
                    // The port is 587 whenever the lookup yields null, for example when there is
                    // no company row.
                    var port = company?.MAILSERVERPORT ?? 587;
                    // SSL is turned on by a "Y" flag in any case, or by port 465 or 587 alone. For
                    // example, port 25 with flag "N" gives no SSL. The configuration fallback only
                    // overrides this when its EnableSsl value parses as a bool.
                    var enableSsl = string.Equals(company?.MAILSERVERSSL, "Y", StringComparison.OrdinalIgnoreCase) || port == 465 || port == 587;
                    var userAuth = company?.MAILSERVERUSER;
                    var passAuth = company?.MAILSERVERPASS;
                    // The sender display name is also the brand used in subjects, headings and the
                    // default body.
                    var fromName = !string.IsNullOrWhiteSpace(company?.COMPANYNAME)
                        ? company.COMPANYNAME.Trim()
                        : "Transport Accounts";
                    // The helper picks the From address from the two company emails and the SMTP
                    // user, with a fixed no-reply address as the last candidate.
                    var fromEmail = SmtpEmailHelper.ResolveFromAddress(
                        company?.emailaddress,
                        company?.compemail,
                        userAuth,
                        "no-reply@talnomex.co.za");

                    // If Company Setup SMTP is not configured, fallback to appsettings.json SMTP settings
                    if (string.IsNullOrWhiteSpace(host))
                    {
                        // The fallback applies only when the company host is blank. The port
                        // changes only when the configured value parses to a positive number;
                        // otherwise the company port or 587 stays.
                        host = _configuration["SmtpSettings:Host"];
                        if (int.TryParse(_configuration["SmtpSettings:Port"], out int cfgPort) && cfgPort > 0) port = cfgPort;
                        if (bool.TryParse(_configuration["SmtpSettings:EnableSsl"], out bool cfgSsl)) enableSsl = cfgSsl;
                        // The username and password are replaced even when the configuration has
                        // none, so company credentials are never mixed with a configured host.
                        userAuth = _configuration["SmtpSettings:Username"];
                        passAuth = _configuration["SmtpSettings:Password"];

                        // The configured From address wins only when it is set; otherwise the
                        // address resolved from the company row stays.
                        var appSettingsFromEmail = _configuration["SmtpSettings:FromEmail"];
                        if (!string.IsNullOrWhiteSpace(appSettingsFromEmail))
                        {
                            fromEmail = appSettingsFromEmail;
                        }
                    }

                    // Reached when neither the company row nor the configuration gives a host.
                    if (string.IsNullOrWhiteSpace(host))
                    {
                        return BadRequest(new { message = "Mail server (SMTP) is not configured in Company Setup. Use 'Open Mail Draft with PDF Attached (.eml)' or 'Open Default Mail App' instead." });
                    }

                    // The prefix names the PDF file and the friendly title labels the document in
                    // the subject, bodies and audit text.
                    var (filePrefix, friendlyTitle) = GetTransportDocNaming(docType);
                    // Every character that is not a letter, digit, '-' or '_' becomes '_'. For
                    // example, " INV 12/3 " trims to "INV 12/3" and becomes "INV_12_3", giving a
                    // file name of "<prefix>_INV_12_3.pdf".
                    var safeNo = string.Concat(docNo.Trim().Select(ch => char.IsLetterOrDigit(ch) || ch == '-' || ch == '_' ? ch : '_'));
                    var pdfFileName = $"{filePrefix}_{safeNo}.pdf";

                    // 2. Generate PDF with template support
                    var pdfBytes = await _documentPdfService.GenerateTransportDocumentPdfAsync(docType, docNo.Trim(), request?.TemplateId);

                    // 3. Construct Subject & Body
                    var subject = FormatTransportEmailSubject(request?.Subject, fromName, $"{friendlyTitle} {docNo.Trim()}");

                    // A blank or missing body gets a default greeting that names the document and
                    // the company. A supplied body is used trimmed.
                    var body = string.IsNullOrWhiteSpace(request?.Body)
                        ? $"Dear Valued Client,\n\nPlease find attached {friendlyTitle} {docNo.Trim()} from {fromName}.\n\nKind regards,\n{fromName}"
                        : request.Body.Trim();

                    // The text is HTML-encoded first, so characters such as '<' show as text while
                    // the <br/> tags added afterwards stay markup. CRLF is replaced before LF so
                    // that "a\r\nb" gives one break, "a<br/>b", not two.
                    var encodedBody = WebUtility.HtmlEncode(body).Replace("\r\n", "<br/>").Replace("\n", "<br/>");
                    // Every inserted value is HTML-encoded here except encodedBody, which was
                    // already encoded above.
                    var htmlBody = $@"
                <div style='font-family: Arial, sans-serif; max-width: 640px; color: #1e293b; line-height: 1.6;'>
                    <div style='background-color: #1f4e5f; padding: 16px 22px; border-radius: 8px 8px 0 0;'>
                        <h2 style='color: #ffffff; margin: 0; font-size: 17px;'>{WebUtility.HtmlEncode(fromName)}</h2>
                        <p style='color: #cbd5e1; margin: 3px 0 0 0; font-size: 12px;'>{WebUtility.HtmlEncode(friendlyTitle)} #{WebUtility.HtmlEncode(docNo.Trim())}</p>
                    </div>
                    <div style='padding: 22px; border: 1px solid #e2e8f0; border-top: none; border-radius: 0 0 8px 8px; background-color: #ffffff;'>
                        <div style='font-size: 14px; color: #334155;'>{encodedBody}</div>
                        <hr style='border: none; border-top: 1px solid #e2e8f0; margin: 20px 0;' />
                        <p style='font-size: 11px; color: #64748b; margin: 0;'>Attached: <strong>{WebUtility.HtmlEncode(pdfFileName)}</strong></p>
                    </div>
                </div>";

                    // 4. Build Primary Message to CLIENT
                    using var mailMsg = new MailMessage
                    {
                        From = new MailAddress(fromEmail, fromName),
                        Subject = subject,
                        Body = htmlBody,
                        IsBodyHtml = true
                    };

                    // Each parsed To address is added as its own recipient.
                    foreach (var to in toRecipients)
                    {
                        mailMsg.To.Add(to);
                    }

                    // Cc is optional and is parsed the same way as To. An empty result adds no Cc
                    // and shows as "None" in the proof copy.
                    var ccRecipients = SmtpEmailHelper.ParseRecipientEmails(request?.Cc);
                    foreach (var cc in ccRecipients)
                    {
                        mailMsg.CC.Add(cc);
                    }

                    // Reply-To the sender so client replies land in their inbox (not the no-reply host)
                    var replyToEmail = SmtpEmailHelper.ExtractFirstValidEmail(company?.emailaddress)
                        ?? SmtpEmailHelper.ExtractFirstValidEmail(company?.compemail);
                    // Reply-To is taken only from the two company email fields, never from the
                    // configuration or the SMTP user. When neither holds a valid address, no
                    // Reply-To is set.
                    if (!string.IsNullOrWhiteSpace(replyToEmail))
                    {
                        mailMsg.ReplyToList.Add(new MailAddress(replyToEmail, fromName));
                    }

                    // Add PDF Attachment
                    using var pdfStream = new MemoryStream(pdfBytes);
                    // The stream behind the attachment must stay open until the send completes.
                    // The using declaration keeps it alive to the end of the enclosing block.
                    mailMsg.Attachments.Add(new Attachment(pdfStream, pdfFileName, "application/pdf"));

                    // 5. Send SMTP Email to CLIENT
                    await SmtpEmailHelper.SendEmailAsync(host, port, enableSsl, userAuth, passAuth, mailMsg, 25000);

                    // 6. Build Proof email to SENDER
                    var proofNote = string.Empty;
                    // A missing request or a missing flag counts as true, so a proof copy is sent
                    // unless it is turned off explicitly.
                    if (request?.SendCopyToSender ?? true)
                    {
                        // When no email is found for the logged-in user, the proof step is skipped
                        // and proofNote stays empty.
                        var (senderEmail, senderDisplayName) = await ResolveLoggedInStaffUserAsync(conn);
                        if (!string.IsNullOrWhiteSpace(senderEmail))
                        {
                            // This is isolated because the client email has already gone out. A
                            // failure here only changes the note shown to the user and written to
                            // the audit log.
                            try
                            {
                                // The stamp is local server time in a sortable 24-hour format.
                                var sentStamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                                // The Cc list is joined as plain text here and encoded when it is
                                // placed in the proof body.
                                var ccListHtml = ccRecipients.Count > 0
                                    ? string.Join(", ", ccRecipients)
                                    : "None";

                                // The proof body repeats the delivery details and reuses the
                                // already-encoded client body as the copy of what was sent.
                                var proofBody = $@"
                            <div style='font-family: Arial, sans-serif; max-width: 640px; color: #1e293b; line-height: 1.6;'>
                                <div style='background-color: #065f46; padding: 14px 20px; border-radius: 8px 8px 0 0;'>
                                    <h2 style='color: #ffffff; margin: 0; font-size: 16px;'>Proof of Dispatch — {WebUtility.HtmlEncode(friendlyTitle)} #{WebUtility.HtmlEncode(docNo.Trim())}</h2>
                                    <p style='color: #d1fae5; margin: 3px 0 0 0; font-size: 12px;'>{WebUtility.HtmlEncode(fromName)}</p>
                                </div>
                                <div style='padding: 16px 20px; background-color: #ecfdf5; border-left: 1px solid #a7f3d0; border-right: 1px solid #a7f3d0; border-bottom: 1px solid #a7f3d0; font-size: 12px; color: #064e3b;'>
                                    <div><strong>Dispatched At:</strong> {WebUtility.HtmlEncode(sentStamp)}</div>
                                    <div><strong>Sent By:</strong> {WebUtility.HtmlEncode(senderDisplayName)} ({WebUtility.HtmlEncode(senderEmail)})</div>
                                    <div><strong>Sent To:</strong> {WebUtility.HtmlEncode(string.Join(", ", toRecipients))}</div>
                                    <div><strong>CC:</strong> {WebUtility.HtmlEncode(ccListHtml)}</div>
                                    <div><strong>Attached File:</strong> {WebUtility.HtmlEncode(pdfFileName)}</div>
                                </div>
                                <div style='padding: 20px; border: 1px solid #e2e8f0; border-top: none; border-radius: 0 0 8px 8px; background-color: #ffffff;'>
                                    <p style='font-size: 11px; text-transform: uppercase; letter-spacing: 0.05em; color: #64748b; margin: 0 0 8px 0;'><strong>Copy of Message Sent to Client:</strong></p>
                                    <div style='font-size: 13px; color: #334155;'>{encodedBody}</div>
                                </div>
                            </div>";

                                // The proof is sent from the same address as the client email, so
                                // it shows what the client saw as the sender.
                                using var proofMsg = new MailMessage
                                {
                                    From = new MailAddress(fromEmail, fromName),
                                    Subject = BuildTransportSentCopySubject(subject, fromName),
                                    Body = proofBody,
                                    IsBodyHtml = true
                                };

                                // Only the staff user receives the proof; the client To and Cc
                                // addresses are not copied onto it.
                                proofMsg.To.Add(senderEmail);

                                // Add separate attachment stream for the proof
                                using var proofPdfStream = new MemoryStream(pdfBytes);
                                // The proof gets its own MemoryStream over the same bytes, so it
                                // does not depend on the state the client message's stream was
                                // left in.
                                proofMsg.Attachments.Add(new Attachment(proofPdfStream, pdfFileName, "application/pdf"));

                                // The proof goes through the same SMTP settings and timeout value
                                // as the client email.
                                await SmtpEmailHelper.SendEmailAsync(host, port, enableSsl, userAuth, passAuth, proofMsg, 25000);
                                // The leading space lets the note be appended straight after the
                                // sentence ending in "." in both the audit text and the response.
                                proofNote = $" Proof copy sent to {senderEmail}.";
                            }
                            catch (Exception proofEx)
                            {
                                // The client email was already delivered, so the error is only
                                // reported in the note and still ends in a success response.
                                proofNote = $" (Note: client email was sent, but proof copy to {senderEmail} could not be delivered: {proofEx.Message})";
                            }
                        }
                    }

                    // 7. Log Audit & Return success
                    try
                    {
                        await _auditService.LogAsync(
                            entityName: "TransportInvoicing",
                            entityId: docNo.Trim(),
                            action: "EMAIL_DOCUMENT",
                            httpContext: HttpContext,
                            details: $"Emailed {friendlyTitle} {docNo.Trim()} to {string.Join(", ", toRecipients)}{(ccRecipients.Count > 0 ? " (CC: " + string.Join(", ", ccRecipients) + ")" : "")}.{proofNote}");
                    }
                    catch
                    {
                        // Safe fallback on audit logging failures
                    }

                    // The response reports success because the client send has completed; the
                    // proof note says whether the copy also went through.
                    return Ok(new
                    {
                        success = true,
                        message = $"{friendlyTitle} {docNo.Trim()} emailed successfully to {string.Join(", ", toRecipients)}.{proofNote}"
                    });
                }
            }
            catch (Exception ex)
            {
                // The exception message is returned to the caller as part of the error text.
                return StatusCode(500, new { message = "Failed to send email: " + ex.Message });
            }
        }

        /// <summary>
        /// Builds an unsent (draft) .eml file with proper MIME nesting so the recipient opens it as an
        /// editable draft with the PDF attached. The X-Unsent: 1 header tells Outlook/Windows Mail to
        /// treat the .eml as a draft.
        ///
        /// Layout:
        ///   multipart/mixed                 &lt;- top-level (PDF attachment)
        ///     multipart/alternative         &lt;- nested
        ///       text/plain  (plain text)
        ///       text/html   (rich HTML)
        ///     application/pdf (base64)      &lt;- separate child of mixed
        /// </summary>
        private static byte[] BuildUnsentEmlDraftBytes(
            List<string> toRecipients,
            List<string> ccRecipients,
            List<string> bccRecipients,
            string subject,
            string plainBody,
            string companyName,
            string pdfFileName,
            byte[] pdfBytes)
        {
            // Boundaries — deliberately distinctive so real content never collides with them.
            var mixedBoundary = $"----=_NextPart_Mixed_{Guid.NewGuid():N}";
            // Each boundary uses its own Guid, so the nested alternative boundary can never equal
            // the outer mixed boundary that encloses it.
            var altBoundary   = $"----=_NextPart_Alt_{Guid.NewGuid():N}";

            // ---- Subject: RFC 2047 encoded-word for non-ASCII ----------------------
            var rawSubject = (subject ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
            // CR and LF were turned into spaces above so the subject stays on one header line. A
            // non-ASCII subject is sent whole as one UTF-8 Base64 encoded-word instead of raw
            // bytes.
            var subjectIsAscii = rawSubject.All(c => c <= 0x7F);
            var subjectHeader = subjectIsAscii
                ? rawSubject
                : "=?UTF-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes(rawSubject)) + "?=";

            // ---- Body parts -------------------------------------------------------
            var normalizedPlain = (plainBody ?? string.Empty)
                .Replace("\r\n", "\n")
                .Replace("\r",   "\n")
                .Replace("\n",   "\r\n");
            // The plain text was first normalised so every line ending is CRLF: CRLF→LF, lone
            // CR→LF, then LF→CRLF, so "a\rb\nc" becomes "a\r\nb\r\nc". The HTML version is encoded
            // from that text, and each CRLF gains a <br/> so breaks show both in the browser and
            // in the source.
            var htmlBodyText = "<!DOCTYPE html>\n" +
                "<html>\n" +
                "<body style=\"font-family: Calibri, Arial, sans-serif; font-size: 11pt; color: #1e293b; line-height: 1.5;\">\n" +
                "<div>" + WebUtility.HtmlEncode(normalizedPlain).Replace("\r\n", "<br/>\r\n") + "</div>\n" +
                "</body>\n" +
                "</html>";

            // InsertLineBreaks wraps the Base64 output every 76 characters with CRLF, keeping each
            // body line inside MIME line-length limits.
            var textB64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(normalizedPlain),    Base64FormattingOptions.InsertLineBreaks);
            var htmlB64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(htmlBodyText),      Base64FormattingOptions.InsertLineBreaks);
            // The PDF is wrapped the same way and is the largest part, which is why the builder's
            // capacity is sized from it.
            var pdfB64  = Convert.ToBase64String(pdfBytes,                                   Base64FormattingOptions.InsertLineBreaks);

            // ---- Compose the message -----------------------------------------------
            var sb = new StringBuilder(pdfB64.Length + 4096);

            // Top-level headers
            sb.Append("X-Unsent: 1\r\n");                       // <-- THE signal Outlook needs
            // These headers describe the whole message; the part headers below describe each child
            // part.
            sb.Append("MIME-Version: 1.0\r\n");
            // The "R" format writes the date in the RFC 1123 form that mail headers use.
            sb.Append($"Date: {DateTimeOffset.Now:R}\r\n");
            // Each address header is written only for a non-null, non-empty list, so a draft can
            // open with no recipients. Bcc is kept as a header because the draft is edited before
            // it is sent.
            if (toRecipients is { Count: > 0 })  sb.Append($"To: {string.Join(", ", toRecipients)}\r\n");
            if (ccRecipients is { Count: > 0 })  sb.Append($"Cc: {string.Join(", ", ccRecipients)}\r\n");
            if (bccRecipients is { Count: > 0 }) sb.Append($"Bcc: {string.Join(", ", bccRecipients)}\r\n");
            sb.Append($"Subject: {subjectHeader}\r\n");
            // The outer container holds two children: the text/HTML alternative and the PDF.
            sb.Append($"Content-Type: multipart/mixed; boundary=\"{mixedBoundary}\"\r\n");
            // This blank line ends the top-level headers; everything after it is the multipart
            // body.
            sb.Append("\r\n");

            // -- Nested alternative part (text + HTML)
            sb.Append($"--{mixedBoundary}\r\n");
            // A nested multipart needs its own headers and blank line before its first boundary.
            sb.Append($"Content-Type: multipart/alternative; boundary=\"{altBoundary}\"\r\n");
            sb.Append("\r\n");

            // Plain text comes first, because mail clients show the last alternative they can
            // render and should prefer the HTML.
            sb.Append($"--{altBoundary}\r\n");
            sb.Append("Content-Type: text/plain; charset=\"utf-8\"\r\n");
            sb.Append("Content-Transfer-Encoding: base64\r\n");
            sb.Append("\r\n");
            sb.Append(textB64).Append("\r\n\r\n");

            // The HTML alternative follows; a client that can render it shows this part instead of
            // the plain text.
            sb.Append($"--{altBoundary}\r\n");
            sb.Append("Content-Type: text/html; charset=\"utf-8\"\r\n");
            sb.Append("Content-Transfer-Encoding: base64\r\n");
            sb.Append("\r\n");
            sb.Append(htmlB64).Append("\r\n\r\n");

            // The trailing "--" closes the alternative part before the next outer boundary starts.
            sb.Append($"--{altBoundary}--\r\n");

            // -- PDF attachment (separate child of mixed)
            sb.Append($"--{mixedBoundary}\r\n");
            // The file name is given both as the content-type name and as the disposition
            // filename, so clients that read either one show it.
            sb.Append($"Content-Type: application/pdf; name=\"{pdfFileName}\"\r\n");
            sb.Append("Content-Transfer-Encoding: base64\r\n");
            sb.Append($"Content-Disposition: attachment; filename=\"{pdfFileName}\"\r\n");
            sb.Append("\r\n");
            sb.Append(pdfB64).Append("\r\n\r\n");

            // The closing outer boundary ends the message; nothing after it is part of any MIME
            // part.
            sb.Append($"--{mixedBoundary}--\r\n");

            // The subject and all bodies are ASCII by this point, as encoded-words or Base64.
            // Encoding.ASCII turns any other character left in recipients or the file name into
            // '?'.
            return Encoding.ASCII.GetBytes(sb.ToString());
        }
        /// <summary>
        /// Gives the subject one brand prefix. For brand "Acme", a blank subject becomes "Acme -
        /// &lt;label&gt;". A leading fixed word in the pattern, plus up to four words and a
        /// separator, is stripped, as is a trailing " - Acme". So "Invoice 12 - Acme" becomes "Acme
        /// - Invoice 12", while "Acme Invoice 12" is returned unchanged.
        /// </summary>
        private static string FormatTransportEmailSubject(string? rawSubject, string companyName, string defaultDocumentLabel)
        {
            // A blank company name falls back to a generic brand, so the subject never starts with
            // " - ".
            var brand = string.IsNullOrWhiteSpace(companyName) ? "Transport Operations" : companyName.Trim();
            // A null subject is treated as empty.
            var subject = (rawSubject ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(subject))
            {
                return $"{brand} - {defaultDocumentLabel}";
            }

            // Auto-strip literal host or placeholder brand tags at the beginning
            subject = System.Text.RegularExpressions.Regex.Replace(
                subject,
                @"^(talnomex(?:\s+[a-z0-9&().'-]+){0,4})\s*[-:|—–]\s*",
                "",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase).Trim();
            
            // Auto-strip trailing brand
            var trailingBrand = " - " + brand;
            // The length check keeps a subject that is exactly " - <brand>" rather than reducing
            // it to an empty string.
            if (subject.EndsWith(trailingBrand, StringComparison.OrdinalIgnoreCase) && subject.Length > trailingBrand.Length)
            {
                subject = subject.Substring(0, subject.Length - trailingBrand.Length).Trim();
            }

            // If the remaining starts with our brand name, return as is
            if (subject.StartsWith(brand, StringComparison.OrdinalIgnoreCase))
            {
                // A subject that already starts with the brand, in any case, gets no second
                // prefix.
                return subject;
            }

            // Any other subject is prefixed with the brand, e.g. "Invoice 12" becomes "Acme -
            // Invoice 12".
            return $"{brand} - {subject}";
        }

        /// <summary>
        /// Marks the proof subject. The brand prefix and any separators after it are removed, then
        /// the subject is rebuilt as "&lt;brand&gt; - [SENT COPY] &lt;rest&gt;". For example, "Acme
        /// - Invoice 12" becomes "Acme - [SENT COPY] Invoice 12", and a subject of only "Acme"
        /// becomes "Acme - [SENT COPY]".
        /// </summary>
        private static string BuildTransportSentCopySubject(string? subject, string companyName)
        {
            var brand = string.IsNullOrWhiteSpace(companyName) ? "Transport Operations" : companyName.Trim();
            var safeSubject = (subject ?? string.Empty).Trim();
            if (safeSubject.StartsWith(brand, StringComparison.OrdinalIgnoreCase))
            {
                // Spaces, hyphens, colons, pipes and both dash types are trimmed, so "Acme: x" and
                // "Acme — x" both leave "x".
                safeSubject = safeSubject.Substring(brand.Length).TrimStart(' ', '-', ':', '|', '—', '–');
            }
            return string.IsNullOrWhiteSpace(safeSubject)
                ? $"{brand} - [SENT COPY]"
                : $"{brand} - [SENT COPY] {safeSubject}";
        }

        private static void AddValueIfColumnExists(string colName, object? val, ref SaveDocumentFilterContext filterCtx)
        {
            // Both checks use the sets' own comparers, so whether case matters depends on how the
            // caller built them.
            if (filterCtx.existingCols.Contains(colName) && !filterCtx.generatedCols.Contains(colName))
            {
                // The column name is quoted with backticks for MySQL and reused as the parameter
                // name.
                filterCtx.setClauses.Add($"`{colName}` = @{colName}");
                filterCtx.parameters.Add(colName, val);
            }
        }

        /// <summary>
        /// Adds one TO contact per new address in a separated email field. ref is needed because
        /// usedName and syntheticId are value fields of a struct; without it, their updates would
        /// be lost between calls for the same debtor. Only the first new address across all calls
        /// gets the primary name.
        /// </summary>
        private static void AddContactsIfDirectory(string? raw, string roleLabel, string isDefault, ref InvoiceHeaderGenerationContext headerCtx, ref InvoiceHeaderEmailSeenContext seenCtx)
        {
            if (string.IsNullOrWhiteSpace(raw)) return;

            // The separators come from the shared context, so every field of one debtor is split
            // the same way; empty pieces are dropped.
            var emails = raw.Split(seenCtx.sep, StringSplitOptions.RemoveEmptyEntries);
            foreach (var eRaw in emails)
            {
                var email = eRaw.Trim();
                // Only a basic '@' check is made; anything without one is skipped.
                if (string.IsNullOrWhiteSpace(email) || !email.Contains('@')) continue;

                // HashSet.Add returns false for an address already taken from an earlier field or
                // piece, so each address appears once.
                if (!seenCtx.seen.Add(email)) continue;

                string? resolvedName = null;
                // The name is used once and then flagged as used, so later contacts get a null
                // name.
                if (!seenCtx.usedName && seenCtx.primaryName != null)
                {
                    resolvedName = seenCtx.primaryName;
                    seenCtx.usedName = true;
                }

                // Ids count down from the context's current value, e.g. a start of -1 gives -1
                // then -2, so synthetic contacts get distinct ids.
                headerCtx.contacts.Add(new DocEmailContactItem
                {
                    Id = seenCtx.syntheticId--,
                    DebCode = headerCtx.cleanCode,
                    ContactName = resolvedName,
                    Email = email,
                    RoleLabel = roleLabel,
                    RecipientType = "TO",
                    IsDefaultInvoice = isDefault
                });
            }
        }

        /// <summary>
        /// The columns a document save may write, and the SET clauses and parameters built for them.
        /// </summary>
        private struct SaveDocumentFilterContext
        {
            /// <summary>
            /// Columns actually present in the target table.
            /// </summary>
            public HashSet<string> existingCols;
            /// <summary>
            /// Columns that are never written even if present.
            /// </summary>
            public HashSet<string> generatedCols;
            public List<string> setClauses;
            /// <summary>
            /// The values for those clauses, each named after its column.
            /// </summary>
            public DynamicParameters parameters;
        }

        /// <summary>
        /// The debtor whose invoice contacts are being gathered, and the contacts so far.
        /// </summary>
        private struct InvoiceHeaderGenerationContext
        {
            /// <summary>
            /// The list every gathered contact is appended to.
            /// </summary>
            public List<DocEmailContactItem> contacts;
            /// <summary>
            /// Stored as the DebCode of each contact added.
            /// </summary>
            public string cleanCode;
        }

        /// <summary>
        /// State shared across the email fields of one debtor: separators, addresses already taken,
        /// the primary contact name (given once) and the next synthetic contact id.
        /// </summary>
        private struct InvoiceHeaderEmailSeenContext
        {
            /// <summary>
            /// Characters the raw email fields are split on.
            /// </summary>
            public char[] sep;
            /// <summary>
            /// Addresses already added, used to drop duplicates.
            /// </summary>
            public HashSet<string> seen;
            /// <summary>
            /// Set once the primary name has been given to a contact.
            /// </summary>
            public bool usedName;
            /// <summary>
            /// A null value means no contact gets a name.
            /// </summary>
            public string? primaryName;
            /// <summary>
            /// The next id to assign; it is decreased after each use.
            /// </summary>
            public int syntheticId;
        }

        /// <summary>
        /// One load row for listing uninvoiced work, with client, contract, vehicle, mass, pricing,
        /// subcontractor and invoice state side by side.
        /// </summary>
        public class UninvoicedLoadDto
        {
            public string DebCode { get; set; } = string.Empty;
            public int LoadconNo { get; set; }
            public string ClientName { get; set; } = string.Empty;
            public string? ClientLinked { get; set; }
            public string? SendDocAuto { get; set; }
            public string? CorderNo { get; set; }
            public int ContractNo { get; set; }
            public string ContractName { get; set; } = string.Empty;
            public DateTime? LoadedDate { get; set; }
            public DateTime? OffloadedDate { get; set; }
            public string? RegNo { get; set; }
            public string? FleetNo { get; set; }
            public string? Driver { get; set; }
            public string? CommodityName { get; set; }
            public decimal LoadMass { get; set; }
            public decimal OffMass { get; set; }
            public decimal EffectiveTons { get; set; }
            public decimal Rate { get; set; }
            public decimal Subtotal { get; set; }
            public decimal Vat { get; set; }
            public decimal Total { get; set; }
            public string? DocketNo { get; set; }
            public string? LoadWaybill { get; set; }
            public string? OffloadWaybill { get; set; }
            public string? SubCode { get; set; }
            public string? SubName { get; set; }
            public bool IsSubcontractor { get; set; }
            /// <summary>
            /// These defaults apply when the source does not set the values.
            /// </summary>
            public string InvLoading { get; set; } = "N";
            public string InvOffloading { get; set; } = "Y";
            public string? Status { get; set; }
            public bool CustomerInvoiced { get; set; }
            public string? CustomerInvoiceNo { get; set; }
            public DateTime? CustomerInvoiceDate { get; set; }
            public bool SupplierInvoiced { get; set; }
            public string? SupplierInvoiceNo { get; set; }
            public DateTime? SupplierInvoiceDate { get; set; }
            public decimal SupplierRate { get; set; }
            public decimal SupplierTons { get; set; }
            public decimal SupplierTotal { get; set; }
            /// <summary>
            /// The VAT percentage is 15.00 unless the source supplies another value.
            /// </summary>
            public decimal VatPerc { get; set; } = 15.00m;
            public string? MlReady { get; set; }
            public string? ClientMultiLoadInv { get; set; }
            public string? ClientMultiContract { get; set; }
            public string? ContractMultiLoadInv { get; set; }
            public string? ContractPostListedMl { get; set; }
            public string? ContractLinkZeroMl { get; set; }
        }

        /// <summary>
        /// Request body for invoicing one or more loads. LoadconNos starts as an empty list, so a
        /// body without the property gives an empty list rather than null.
        /// </summary>
        public class SingleLoadInvoiceRequest
        {
            public List<int> LoadconNos { get; set; } = new List<int>();
            public DateTime? InvoiceDate { get; set; }
            public string? OrderNo { get; set; }
            public string? Description { get; set; }
            /// <summary>
            /// The nullable Custom and Supplier values can be told apart from an explicit zero when
            /// they are left out.
            /// </summary>
            public decimal? CustomRate { get; set; }
            public decimal? CustomTons { get; set; }
            public bool WithoutVat { get; set; }
            public int? TemplateId { get; set; }
            public bool IsProForma { get; set; }
            public string? CustomInvoiceNo { get; set; }
            
            public string? SupplierInvoiceNo { get; set; }
            public DateTime? SupplierInvoiceDate { get; set; }
            public decimal? SupplierRate { get; set; }
            public decimal? SupplierTons { get; set; }
            public decimal? SupplierSubtotal { get; set; }
            public decimal? SupplierVatPerc { get; set; }
            public decimal? SupplierVat { get; set; }
            public decimal? SupplierTotal { get; set; }
        }

        /// <summary>
        /// Save body for a load confirmation. Every field except LoadconNo is nullable, so an
        /// omitted value can be told apart from zero or an empty string.
        /// </summary>
        public class SaveLoadConfirmationRequest
        {
            public int LoadconNo { get; set; }
            public decimal? LoadTare { get; set; }
            public decimal? LoadGross { get; set; }
            public decimal? LoadMass { get; set; }
            public decimal? OffTare { get; set; }
            public decimal? OffGross { get; set; }
            public decimal? OffMass { get; set; }
            public string? InvLoading { get; set; }
            public string? InvOffloading { get; set; }
            public string? LoadWaybill { get; set; }
            public string? OffloadWaybill { get; set; }
            public string? DocketNo { get; set; }
            public string? OrderNo { get; set; }
            public DateTime? LoadedDate { get; set; }
            public DateTime? OffloadedDate { get; set; }
            public DateTime? AllocatedDate { get; set; }
            public DateTime? ReceivedDate { get; set; }
            public DateTime? SendDate { get; set; }
            public DateTime? LoadingSt { get; set; }
            public DateTime? LoadingEt { get; set; }
            public DateTime? OffloadingSt { get; set; }
            public DateTime? OffloadingEt { get; set; }
            public string? RegNo { get; set; }
            public string? Driver { get; set; }
            public string? Driver2 { get; set; }
            public string? TrailerA { get; set; }
            public string? TrailerB { get; set; }
            public decimal? ClientRate { get; set; }
            public decimal? ClientTons { get; set; }
            public decimal? ClientSubtotal { get; set; }
            public decimal? ClientVatPerc { get; set; }
            public decimal? ClientVat { get; set; }
            public decimal? ClientTotal { get; set; }
            public string? ClientNonVat { get; set; }
            public decimal? SubRate { get; set; }
            public decimal? SubTons { get; set; }
            public decimal? SubSubtotal { get; set; }
            public decimal? SubVatPerc { get; set; }
            public decimal? SubVat { get; set; }
            public decimal? SubTotal { get; set; }
            public string? SubInvoiceNo { get; set; }
            public DateTime? SubInvoiceDate { get; set; }
            public string? SubNonVat { get; set; }
            public string? Memo { get; set; }
            public DateTime? LoadingArrTime { get; set; }
            public DateTime? LoadingDepTime { get; set; }
            public DateTime? OffloadingArrTime { get; set; }
            public DateTime? OffloadingDepTime { get; set; }
            public decimal? KiloReading { get; set; }
            public decimal? KiloOffload { get; set; }
            public decimal? TotalKilo { get; set; }
            public string? Status { get; set; }
            public string? VehGroup { get; set; }
            public string? MlReady { get; set; }
        }

        public partial class SubcontractorInvoiceRequest
        {
            /// <summary>
            /// Unlike the other requests, the amounts here are non-nullable, so an omitted amount
            /// arrives as 0.
            /// </summary>
            public int LoadconNo { get; set; }
            public DateTime? SupplierInvoiceDate { get; set; }
            public decimal SupplierRate { get; set; }
            public decimal SupplierTons { get; set; }
            public decimal SupplierSubtotal { get; set; }
            public decimal SupplierVat { get; set; }
            public decimal SupplierTotal { get; set; }
            public bool WithoutVat { get; set; }
        }
    }
}
