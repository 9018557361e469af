/*
 * Emails a single load confirmation as a PDF attachment over SMTP, using the mail settings read
 * from a companyinfo row. The action loads the document data and resolves the email template id.
 * If no mail server is set, it returns a mailto link and sends nothing. Otherwise it chooses a PDF
 * generator, merges To and Cc into one recipient list, builds an HTML body and sends it. It can
 * then send a proof copy to the logged-in staff user, and it writes an audit entry after the
 * primary send. Any exception thrown in the main flow becomes a 500 response.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Dapper;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class LoadConfirmationsController : ControllerBase
    {
        /// <summary>
        /// The route accepts only an integer id. The body supplies the recipients, subject,
        /// message, template override and the flag that asks for a staff copy.
        /// </summary>
        [HttpPost("{id:int}/email")]
        public async Task<IActionResult> EmailLoadConfirmation(int id, [FromBody] EmailLoadconRequest request)
        {
            // Only To is validated up front, and a whitespace-only value counts as missing. This
            // returns 400 before any connection is opened.
            if (string.IsNullOrWhiteSpace(request.To))
            {
                return BadRequest(new { message = "Recipient email address is required." });
            }

            try
            {
                // One connection serves the data fetch, template resolution, company query and
                // staff lookup, and it is disposed when the method returns.
                using var conn = _dbConnectionFactory.CreateConnection();
                var data = await FetchLoadconFullDataAsync(conn, id);
                if (data == null)
                {
                    return NotFound(new { message = $"Load confirmation #{id} was not found." });
                }

                // Of the five values returned, only the last one, the email template id, is used
                // here. It is nullable and is passed on to the layout check and the layout-based
                // generator.
                var (_, _, _, _, resolvedEmailTplId) = await ResolveLoadconTemplateAsync(conn, request.TemplateOverride, data.CompanyLoadconType);
                // Without ORDER BY, whichever row MySQL returns first is used. comp is null when
                // the table is empty.
                var comp = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT MAILSERVER, MAILSERVERPORT, MAILSERVERAUTH, MAILSERVERUSER, MAILSERVERPASS, MAILSERVERSSL,
                           emailaddress AS EmailAddress, compemail AS CompEmail, COMPANYNAME AS CompanyName
                    FROM companyinfo LIMIT 1");

                // The company name is chosen in this order: companyinfo COMPANYNAME, then the
                // document's CompanyName, then the literal "Transport Operations". The first
                // non-blank value is trimmed and used.
                string resolvedCompanyName = !string.IsNullOrWhiteSpace(comp?.CompanyName?.ToString())
                    ? comp.CompanyName.ToString().Trim()
                    : (string.IsNullOrWhiteSpace(data.CompanyName) ? "Transport Operations" : data.CompanyName.Trim());
                // This passes the caller's subject, the resolved company name and a default
                // subject built from the document number and vehicle registration.
                string effectiveSubject = EnsureCompanySubjectPrefix(request.Subject, resolvedCompanyName, $"Load Confirmation #{data.FormattedDocNo} ({data.VehicleReg})");
                string mailServer = comp?.MAILSERVER?.ToString()?.Trim() ?? "";

                // An empty mail server, which also covers comp being null, ends the request here
                // with HTTP 200 but success=false. No PDF is generated and no audit entry is
                // written. Because of this early return, comp is known to be non-null in every
                // line below.
                if (string.IsNullOrWhiteSpace(mailServer))
                {
                    // Fallback: build a mailto: link for the default email client
                    string escapedSubject = Uri.EscapeDataString(effectiveSubject);
                    // The `??` operator replaces only null, so an empty Message is used as is.
                    // Only a missing one gets the plain-text default. The subject and body are
                    // percent-encoded for the URL, so a space becomes %20 and a newline %0A.
                    // request.To goes into the URL unencoded.
                    string baseBody = request.Message ?? $@"Good day,

Please find attached Load Confirmation #{data.FormattedDocNo} for transport consignment from {data.LoadingPoint} to {data.OffloadingPoint}.

Vehicle: {data.VehicleReg}
Tonnage: {data.Tons}t

Kind regards,
{resolvedCompanyName}";
                    string escapedBody = Uri.EscapeDataString(baseBody);
                    string mailtoUrl = $"mailto:{request.To}?subject={escapedSubject}&body={escapedBody}";
                    return Ok(new { success = false, smtpConfigured = false, message = "SMTP mail server is not configured in Company Setup. You can open your default email client to send this message.", mailtoUrl = mailtoUrl });
                }

                // Generate PDF attachment
                int? templateId = resolvedEmailTplId;
                // If a saved "LOADCON" layout exists for this template id and override, the
                // layout-driven service renders the PDF. Otherwise the dedicated load confirmation
                // service renders it.
                bool hasLayout = await _documentPdfService.HasSavedLayoutConfigAsync("LOADCON", templateId, request.TemplateOverride);
                byte[] pdfBytes;
                if (hasLayout)
                {
                    pdfBytes = await _documentPdfService.GenerateLoadconPdfAsync(id, null, templateId);
                }
                else
                {
                    pdfBytes = await _loadconPdfService.GenerateLoadconPdfAsync(id);
                }

                // SSL is on only when the column equals "Y" in any letter case. Null or any other
                // value turns it off.
                bool useSsl = string.Equals(comp.MAILSERVERSSL?.ToString(), "Y", StringComparison.OrdinalIgnoreCase);
                // The port falls back to 587 only when the column is null.
                int port = comp?.MAILSERVERPORT != null ? (int)comp.MAILSERVERPORT : 587;
                string userAuth = comp.MAILSERVERUSER?.ToString() ?? "";
                string passAuth = comp.MAILSERVERPASS?.ToString() ?? "";

                // The sender address is resolved from the company email columns and the SMTP user
                // name. The display name is always the resolved company name.
                string fromAddr = SmtpEmailHelper.ResolveFromAddress(comp.EmailAddress?.ToString(), comp.CompEmail?.ToString(), userAuth);
                string fromName = resolvedCompanyName;

                // Build the initial primary recipients list
                var toRecipients = SmtpEmailHelper.ParseRecipients(request.To);
                if (!string.IsNullOrWhiteSpace(request.Cc))
                {
                    foreach (var c in SmtpEmailHelper.ParseRecipients(request.Cc))
                    {
                        if (!toRecipients.Contains(c, StringComparer.OrdinalIgnoreCase))
                        {
                            toRecipients.Add(c);
                        }
                    }
                }

                // The caller's text is HTML-encoded before newlines become <br/>. Doing it in this
                // order keeps the inserted tags from being encoded too.
                string htmlContent = !string.IsNullOrWhiteSpace(request.Message)
                    ? WebUtility.HtmlEncode(request.Message).Replace("\n", "<br/>")
                    : "Good day,<br/><br/>Please find attached the official <strong>Load Confirmation #" + WebUtility.HtmlEncode(data.FormattedDocNo) + "</strong> for transport consignment.<br/>";

                // Every data value placed in the template is HTML-encoded. The finished body is
                // reused unchanged as the tail of the staff copy.
                string htmlBody = $@"
                    <div style='font-family: Arial, sans-serif; color: #1e293b; max-width: 650px; margin: auto; padding: 20px; border: 1px solid #e2e8f0; border-radius: 12px; background: #ffffff;'>
                        <div style='background: linear-gradient(135deg, #0284c7, #0f172a); padding: 18px 24px; border-radius: 8px; color: white;'>
                            <h2 style='margin: 0; font-size: 18px;'>{WebUtility.HtmlEncode(fromName)}</h2>
                            <p style='margin: 4px 0 0 0; font-size: 12px; opacity: 0.9;'>Transport Consignment & Logistics Dispatch</p>
                        </div>
                        <div style='padding: 24px 8px; font-size: 14px; line-height: 1.6;'>
                            {htmlContent}
                            <hr style='border: none; border-top: 1px solid #e2e8f0; margin: 20px 0;' />
                            <table style='width: 100%; font-size: 13px; color: #334155; border-collapse: collapse;'>
                                <tr><td style='padding: 4px 0; width: 140px; font-weight: bold;'>Consignment No:</td><td>{WebUtility.HtmlEncode(data.FormattedDocNo)}</td></tr>
                                <tr><td style='padding: 4px 0; font-weight: bold;'>Vehicle Reg:</td><td>{WebUtility.HtmlEncode(data.VehicleReg)} {(string.IsNullOrWhiteSpace(data.FleetNo) ? "" : "(" + WebUtility.HtmlEncode(data.FleetNo) + ")")}</td></tr>
                                <tr><td style='padding: 4px 0; font-weight: bold;'>Loading Point:</td><td>{WebUtility.HtmlEncode(data.LoadingPoint)}</td></tr>
                                <tr><td style='padding: 4px 0; font-weight: bold;'>Offloading Point:</td><td>{WebUtility.HtmlEncode(data.OffloadingPoint)}</td></tr>
                                <tr><td style='padding: 4px 0; font-weight: bold;'>Commodity & Tonnage:</td><td>{WebUtility.HtmlEncode(data.Commodity)} ({WebUtility.HtmlEncode(Convert.ToString(data.Tons))} t)</td></tr>
                                <tr><td style='padding: 4px 0; font-weight: bold;'>Driver:</td><td>{WebUtility.HtmlEncode(data.DriverName)}</td></tr>
                            </table>
                        </div>
                        <div style='font-size: 11px; color: #94a3b8; border-top: 1px solid #e2e8f0; padding-top: 12px;'>
                            Please find the full signed PDF document attached. Dispatched by {WebUtility.HtmlEncode(fromName)}.
                        </div>
                    </div>";

                // The attachment name embeds FormattedDocNo as it is, for example
                // LoadConfirmation_LC0012.pdf.
                string pdfFilename = $"LoadConfirmation_{data.FormattedDocNo}.pdf";

                // Execute primary email dispatch [25,000ms timeout]
                await SmtpEmailHelper.SendEmailAsync(
                    mailServer, port, useSsl, userAuth, passAuth, fromAddr, fromName,
                    toRecipients, effectiveSubject, htmlBody, pdfBytes, pdfFilename, _logger, 25000);

                // ----------------------------------------------------
                // LOGGED-IN STAFF COPY (PROOF OF RECEIPT)
                // ----------------------------------------------------
                string? senderCopySentTo = null;
                // The staff copy is skipped when the flag is off, when the lookup gives a blank
                // address or one without '@', or when the address is already a recipient (ignoring
                // case). That last check keeps the staff member from getting the email twice.
                if (request.SendCopyToSender)
                {
                    var (staffEmail, staffName) = await ResolveLoggedInStaffUserForLoadconAsync(conn);
                    if (!string.IsNullOrWhiteSpace(staffEmail) && staffEmail.Contains('@') && !toRecipients.Contains(staffEmail, StringComparer.OrdinalIgnoreCase))
                    {
                        // The primary email has already gone out at this point. A failure here is
                        // logged as a warning and swallowed, and senderCopySentTo stays null.
                        try
                        {
                            // A banner is placed in front of the shared body. It lists every
                            // recipient and the server's local send time.
                            string staffBodyHtml = $@"
                                <div style='font-family: Arial, sans-serif; max-width: 650px; margin: 0 auto 14px auto; padding: 12px 16px; border-radius: 10px; background: #ecfdf5; border: 1px solid #6ee7b7; color: #065f46; font-size: 12px; line-height: 1.5;'>
                                    <strong>Proof of Dispatch Receipt ({WebUtility.HtmlEncode(staffName)}):</strong><br/>
                                    Load Confirmation <strong>#{WebUtility.HtmlEncode(data.FormattedDocNo)}</strong> was emailed to: <strong>{WebUtility.HtmlEncode(string.Join("; ", toRecipients))}</strong><br/>
                                    Sent at: {DateTime.Now:yyyy-MM-dd HH:mm:ss}
                                </div>" + htmlBody;

                            // The copy goes only to the staff address, under the subject that
                            // BuildSentCopySubject derives from the effective subject and the
                            // company name.
                            await SmtpEmailHelper.SendEmailAsync(
                                mailServer, port, useSsl, userAuth, passAuth, fromAddr, fromName,
                                new List<string> { staffEmail }, BuildSentCopySubject(effectiveSubject, fromName), staffBodyHtml, pdfBytes, pdfFilename, _logger, 25000);
                            // This is set only after the send completes, so the audit entry and
                            // the response report a copy only if it was actually sent.
                            senderCopySentTo = staffEmail;
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning(ex, "Primary loadcon email sent, but proof copy to {StaffEmail} failed", staffEmail);
                        }
                    }
                }

                // Log audit trail
                await _auditService.LogAsync("LoadConfirmation", id.ToString(), "EMAIL_LOADCON", HttpContext, null, new { To = request.To, Cc = request.Cc, CopyTo = senderCopySentTo, DocNo = data.FormattedDocNo });

                // The audit entry written just before this holds the raw To and Cc strings. The
                // response message mentions the proof copy only when one was sent.
                return Ok(new { success = true, sent = true, senderCopySentTo = senderCopySentTo, message = senderCopySentTo != null
                    ? $"Load Confirmation #{data.FormattedDocNo} emailed to {request.To} (proof copy sent to {senderCopySentTo})."
                    : $"Load Confirmation #{data.FormattedDocNo} emailed successfully to {request.To}." });
            }
            catch (Exception ex)
            {
                // This also catches failures that happen after the primary send, such as the audit
                // write. In that case the caller gets 500 even though the email was delivered.
                _logger.LogError(ex, "Failed to email load confirmation #{Id}", id);
                // The exception's own message is appended to the text returned to the client.
                return StatusCode(500, new { message = "Failed to email Load Confirmation: " + ex.Message });
            }
        }
    }
}
