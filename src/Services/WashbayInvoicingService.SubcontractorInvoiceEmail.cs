/*
 * Emails a washbay tax invoice to a subcontractor and records the outcome in the autoemailwashbay
 * row matching the order and invoice numbers. Recipients come from subsemail rows of mail type 1
 * or 3 first, then from any subsemail row, then from the corporate invoice address linked through
 * subgeneralinfo and clients_info. SMTP settings come from the first companyinfo row.
 * GenerateWashbayInvoicePdfAsync builds the PDF on the same connection, the body is filled from
 * washbaytrans and its joins, and SmtpEmailHelper sends the message. Each exit after the sub code
 * check writes a status of NO_EMAIL, NO_SMTP, SENT or FAILED, and true is returned only once the
 * send call finishes without throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Net;
using System.Data;
using Dapper;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class WashbayInvoicingService : IWashbayInvoicingService
    {
        /// <summary>
        /// Callers may pass a connection to share. When externalConn is null, a connection is
        /// created here and disposed on exit; otherwise the caller keeps ownership and the
        /// connection is never disposed here.
        /// </summary>
        public async Task<bool> SendWashbaySubcontractorInvoiceEmailAsync(int orderNo, string invoiceNo, string subCode, IDbConnection? externalConn = null)
        {
            // Blank sub codes and the two listed values return false at once, before any database
            // access, so no status is written for them.
            if (string.IsNullOrWhiteSpace(subCode) || subCode == "999999" || subCode == "0")
            {
                return false;
            }

            try
            {
                // A supplied connection that is closed gets opened here and is still open after
                // return, because the finally block disposes only a connection created here.
                IDbConnection conn = externalConn ?? _dbConnectionFactory.CreateConnection();
                if (conn.State != System.Data.ConnectionState.Open)
                {
                    conn.Open();
                }

                try
                {
                    // 1. Look up subcontractor emails in subsemail table (trimmed sub code)
                    List<string> emailList = new List<string>();
                    try
                    {
                        // Both the SUBCODE column and the parameter are trimmed, so a padded
                        // stored code such as ' 1234 ' still matches '1234'.
                        var subsEmails = await conn.QueryAsync<string>(@"
                        SELECT DISTINCT MAILADDRESS 
                        FROM subsemail 
                        WHERE TRIM(SUBCODE) = @SubCode 
                          AND MAILTYPE IN (1, 3) 
                          AND COALESCE(TRIM(MAILADDRESS), '') != '';", new { SubCode = subCode.Trim() });

                        emailList.AddRange(subsEmails.Where(e => !string.IsNullOrWhiteSpace(e)));

                        // If no emails found with type 1 or 3, look for any email in subsemail
                        if (emailList.Count == 0)
                        {
                            // The second pass drops the mail type filter and runs only when the
                            // first pass found no usable address, so typed addresses always take
                            // priority.
                            var anyEmails = await conn.QueryAsync<string>(@"
                            SELECT DISTINCT MAILADDRESS 
                            FROM subsemail 
                            WHERE TRIM(SUBCODE) = @SubCode 
                              AND COALESCE(TRIM(MAILADDRESS), '') != '';", new { SubCode = subCode.Trim() });
                            emailList.AddRange(anyEmails.Where(e => !string.IsNullOrWhiteSpace(e)));
                        }
                    }
                    catch (Exception subEmailEx)
                    {
                        // The list is still empty whenever this catch runs, so a query error is
                        // only logged and the lookup moves on to the corporate address.
                        _logger.LogWarning(subEmailEx, "Could not query subsemail for sub {SubCode}: {Message}", subCode, subEmailEx.Message);
                    }

                    // 2. Look up corporate account registered email (deb_invoice_email using DieselLinkAccount where clients_info exists)
                    if (emailList.Count == 0)
                    {
                        try
                        {
                            // The sub code is matched to subgeneralinfo.CRNUMBER, and its
                            // DieselLinkAccount is matched to clients_info.DEB_CODE. The WHERE
                            // test on DEB_INVOICE_EMAIL discards rows without a linked client, so
                            // a sub with no linked client yields null. Errors in this lookup are
                            // swallowed without logging.
                            var corpEmail = await conn.QueryFirstOrDefaultAsync<string>(@"
                            SELECT ci.DEB_INVOICE_EMAIL 
                            FROM subgeneralinfo s
                            LEFT JOIN clients_info ci ON TRIM(s.DieselLinkAccount) = TRIM(ci.DEB_CODE)
                            WHERE TRIM(s.CRNUMBER) = @SubCode AND COALESCE(TRIM(ci.DEB_INVOICE_EMAIL), '') != ''
                            LIMIT 1;", new { SubCode = subCode.Trim() });
                            if (!string.IsNullOrWhiteSpace(corpEmail))
                            {
                                emailList.Add(corpEmail.Trim());
                            }
                        }
                        catch { }
                    }

                    // Filter to valid email addresses containing '@' (a single record may also store a
                    // semicolon/comma separated list, so split out individual valid addresses)
                    List<string> distinctEmails = emailList
                        .SelectMany(e => e.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
                        .Select(e => e.Trim())
                        .Where(e => e.Contains('@'))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();

                    if (distinctEmails.Count == 0)
                    {
                        _logger.LogWarning("No recipient email address registered for subcontractor {SubCode} on washbay order #{OrderNo} invoice #{InvoiceNo}", subCode, orderNo, invoiceNo);
                        // Mark as failed due to missing address
                        try
                        {
                            // The status write is best-effort. Any error is swallowed, and false
                            // is returned either way.
                            await conn.ExecuteAsync(@"
                            UPDATE autoemailwashbay 
                            SET SentStatus = 'NO_EMAIL', SentAt = NOW() 
                            WHERE OrderNo = @OrderNo AND InvoiceNo = @InvoiceNo",
                                new { OrderNo = orderNo, InvoiceNo = invoiceNo });
                        }
                        catch { }
                        return false;
                    }

                    // 3. Load SMTP configuration from companyinfo
                    var comp = await conn.QueryFirstOrDefaultAsync<dynamic>("SELECT * FROM companyinfo LIMIT 1;");
                    // Dapper's dynamic rows can be read as IDictionary<string, object>. An empty
                    // dictionary stands in when companyinfo has no row, so the GetValue calls
                    // below always have a dictionary to read.
                    var cDict = comp as IDictionary<string, object> ?? new Dictionary<string, object>();

                    // Only the mail server host is required. Port, SSL, credentials and sender all
                    // take fallbacks further down.
                    if (comp == null || String.IsNullOrWhiteSpace(GetValue(cDict, "MAILSERVER", "")))
                    {
                        _logger.LogWarning("SMTP Mail Server is not configured in companyinfo. Washbay invoice #{InvoiceNo} marked as NO_SMTP.", invoiceNo);
                        try
                        {
                            await conn.ExecuteAsync(@"
                            UPDATE autoemailwashbay 
                            SET SentStatus = 'NO_SMTP', SentAt = NOW() 
                            WHERE OrderNo = @OrderNo AND InvoiceNo = @InvoiceNo",
                                new { OrderNo = orderNo, InvoiceNo = invoiceNo });
                        }
                        catch { }
                        return false;
                    }

                    // 4. Generate PDF for the Washbay Invoice
                    byte[] pdfBytes;
                    try
                    {
                        // Runs on the same connection, which is still open here even when it was
                        // created by this method.
                        pdfBytes = await GenerateWashbayInvoicePdfAsync(orderNo, invoiceNo, conn);
                    }
                    catch (Exception pdfEx)
                    {
                        _logger.LogError(pdfEx, "Failed to generate PDF for washbay invoice #{InvoiceNo}: {Message}", invoiceNo, pdfEx.Message);
                        // A PDF failure does not stop the email. The empty array is passed to the
                        // send call, and the row is still marked SENT if sending succeeds.
                        pdfBytes = Array.Empty<byte>(); // Fallback to empty, can still email notice
                    }

                    // 5. Assemble Email HTML and Subject
                    var invInfo = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT dt.ORDERNO, dt.ORDERDATE, dt.AMOUNT, dt.HORSEREGNO, dt.FLEETNO, dt.DRIVER,
                           d.DEPOTNAME, s.CRNAME AS SubName
                    FROM washbaytrans dt
                    LEFT JOIN subgeneralinfo s ON TRIM(dt.SUBCODE) = TRIM(s.CRNUMBER)
                    LEFT JOIN washbay_depots d ON dt.DEPOTCODE = d.DEPOTCODE
                    WHERE dt.ORDERNO = @OrderNo
                    LIMIT 1;", new { OrderNo = orderNo });

                    // invInfo is null when washbaytrans has no row for the order. The
                    // null-conditional chain then falls back to the sub code for the name, '-' for
                    // registration and for driver (which holds DEPOTNAME and fills the Washbay
                    // Depot row), and 0 for the amount.
                    string subName = invInfo?.SubName?.ToString() ?? subCode;
                    string regNo = invInfo?.HORSEREGNO?.ToString() ?? "-";
                    string driver = invInfo?.DEPOTNAME?.ToString() ?? "-";
                    decimal amt = Convert.ToDecimal(invInfo?.AMOUNT ?? 0);

                    string companyName = GetValue(cDict, "COMPANYNAME", "Transport Operations");
                    string host = GetValue(cDict, "MAILSERVER", "");
                    // The port is 587 unless MAILSERVERPORT parses to a positive integer. For
                    // example, '2525' gives 2525, while '0', '-1' or 'abc' all give 587.
                    int port = int.TryParse(GetValue(cDict, "MAILSERVERPORT", "587"), out var p) && p > 0 ? p : 587;
                    // SSL is on only when the value is 'Y' in either case. Any other value,
                    // including 'Yes', leaves it off.
                    bool useSsl = string.Equals(GetValue(cDict, "MAILSERVERSSL", ""), "Y", StringComparison.OrdinalIgnoreCase);
                    string userAuth = GetValue(cDict, "MAILSERVERUSER", "");
                    string passAuth = GetValue(cDict, "MAILSERVERPASS", "");
                    string fromAddr = SmtpEmailHelper.ResolveFromAddress(GetValue(cDict, "emailaddress", ""), GetValue(cDict, "compemail", ""), userAuth, "no-reply@invoices.example");

                    // The registration in the subject reads '-' when the order row is missing.
                    string subject = $"{companyName} - Tax Invoice #{invoiceNo} - Washbay - Truck Stop ({regNo})";

                    // The shown total is the stored AMOUNT multiplied by 1.15 and formatted with
                    // N2 in the current culture. For example, 1000 displays as R 1,150.00 under an
                    // English culture, and a missing order shows R 0.00.
                    string htmlBody = $@"
                    <div style='font-family: Arial, sans-serif; color: #1e293b; max-width: 650px; margin: auto; padding: 20px; border: 1px solid #e2e8f0; border-radius: 12px; background: #ffffff;'>
                        <div style='background: linear-gradient(135deg, #0f172a, #0284c7); padding: 18px 24px; border-radius: 8px; color: white;'>
                            <h2 style='margin: 0; font-size: 20px;'>{WebUtility.HtmlEncode(companyName)}</h2>
                            <p style='margin: 4px 0 0 0; font-size: 13px; opacity: 0.9;'>Washbay - Truck Stop Subcontractor Tax Invoice - Auto Dispatch</p>
                        </div>
                        <div style='padding: 20px 0;'>
                            <p style='font-size: 14px;'>Dear <strong>{subName}</strong>,</p>
                            <p style='font-size: 13px; color: #475569;'>
                                Please find attached your official Tax Invoice <strong>#{invoiceNo}</strong> for washbay services rendered against Washbay Order <strong>#{orderNo}</strong>.
                            </p>
                            <table style='width: 100%; border-collapse: collapse; margin: 18px 0; font-size: 13px;'>
                                <tr style='background: #f8fafc; border-bottom: 2px solid #e2e8f0;'>
                                    <th style='padding: 8px 12px; text-align: left;'>Detail</th>
                                    <th style='padding: 8px 12px; text-align: right;'>Information</th>
                                </tr>
                                <tr style='border-bottom: 1px solid #f1f5f9;'>
                                    <td style='padding: 8px 12px; color: #64748b;'>Invoice Number</td>
                                    <td style='padding: 8px 12px; text-align: right; font-weight: bold;'>{invoiceNo}</td>
                                </tr>
                                <tr style='border-bottom: 1px solid #f1f5f9;'>
                                    <td style='padding: 8px 12px; color: #64748b;'>Washbay Order Number</td>
                                    <td style='padding: 8px 12px; text-align: right; font-weight: bold;'>#{orderNo}</td>
                                </tr>
                                <tr style='border-bottom: 1px solid #f1f5f9;'>
                                    <td style='padding: 8px 12px; color: #64748b;'>Vehicle Registration</td>
                                    <td style='padding: 8px 12px; text-align: right;'>{regNo}</td>
                                </tr>
                                <tr style='border-bottom: 1px solid #f1f5f9;'>
                                    <td style='padding: 8px 12px; color: #64748b;'>Washbay Depot</td>
                                    <td style='padding: 8px 12px; text-align: right;'>{driver}</td>
                                </tr>
                                <tr style='background: #f8fafc; font-weight: bold;'>
                                    <td style='padding: 8px 12px;'>Total Invoice Amount (Incl)</td>
                                    <td style='padding: 8px 12px; text-align: right; color: #0284c7;'>R {amt * 1.15m:N2}</td>
                                </tr>
                            </table>
                            <p style='font-size: 12px; color: #64748b;'>
                                An electronic PDF copy of your Tax Invoice is attached to this email. For any account queries, please reply directly to this email.
                            </p>
                        </div>
                        <div style='border-top: 1px solid #e2e8f0; padding-top: 14px; font-size: 11px; color: #94a3b8; text-align: center;'>
                            This is an automated operational notification dispatched by {System.Net.WebUtility.HtmlEncode(companyName)}.
                        </div>
                    </div>";

                    // The file name repeats the invoice number, so invoice 5012 gives
                    // Tax_Invoice_5012.pdf.
                    string attachmentName = $"Tax_Invoice_{invoiceNo}.pdf";

                    // If this call throws, the SENT update is skipped and control reaches the
                    // outer catch, which marks the row FAILED.
                    await SmtpEmailHelper.SendEmailAsync(
                        host, port, useSsl, userAuth, passAuth,
                        fromAddr, companyName,
                        distinctEmails,
                        subject,
                        htmlBody,
                        pdfBytes,
                        attachmentName,
                        _logger,
                        25000);

                    // 6. Mark as SENT in DB
                    try
                    {
                        // Best-effort as well. A failed status write is swallowed and true is
                        // still returned, because the email has already gone out.
                        await conn.ExecuteAsync(@"
                        UPDATE autoemailwashbay 
                        SET SentStatus = 'SENT', SentAt = NOW() 
                        WHERE OrderNo = @OrderNo AND InvoiceNo = @InvoiceNo",
                            new { OrderNo = orderNo, InvoiceNo = invoiceNo });
                    }
                    catch { }

                    _logger.LogInformation("Successfully emailed washbay invoice #{InvoiceNo} to {Recipients}", invoiceNo, string.Join(", ", distinctEmails));
                    return true;
                }
                finally
                {
                    // This runs before the outer catch. On any error, a connection created here is
                    // already disposed by the time the FAILED status is written.
                    if (externalConn == null) conn.Dispose();
                }
            }
            catch (Exception ex)
            {
                // Reached from connection opening, the companyinfo and washbaytrans queries, or
                // the send itself. The subsemail, corporate and PDF steps handle their own errors.
                _logger.LogError(ex, "Failed to email washbay invoice #{InvoiceNo} for order #{OrderNo}: {Message}", invoiceNo, orderNo, ex.Message);
                // Mark as failed in database
                try
                {
                    using IDbConnection? ownConn = externalConn == null ? _dbConnectionFactory.CreateConnection() : null;
                    // Without an external connection, a fresh one is created because the first was
                    // disposed in the finally block. Dapper opens a closed connection for the
                    // duration of the call. Unlike the other status writes, this one leaves SentAt
                    // unchanged.
                    IDbConnection failConn = externalConn ?? ownConn!;
                    await failConn.ExecuteAsync(@"
                        UPDATE autoemailwashbay 
                        SET SentStatus = 'FAILED' 
                        WHERE OrderNo = @OrderNo AND InvoiceNo = @InvoiceNo",
                        new { OrderNo = orderNo, InvoiceNo = invoiceNo });
                }
                catch { }
                // Every failure path returns false, whether or not the FAILED status could be
                // stored.
                return false;
            }
        }
    }
}
