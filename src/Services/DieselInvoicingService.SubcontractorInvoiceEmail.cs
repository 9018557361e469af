/*
 * Emails a diesel subcontractor their tax invoice for one fuel order and records the outcome in
 * the autoemaildiesel row keyed by order and invoice number.
 * SendDieselSubcontractorInvoiceEmailAsync gathers recipient addresses, reads SMTP settings from
 * companyinfo, renders the invoice PDF, and reconciles the amounts from the dieseltrans row. It
 * then builds an HTML body and sends it with the PDF attached. Each exit sets SentStatus to
 * NO_EMAIL, NO_SMTP, SENT or FAILED, except the early subcode rejection, which touches nothing.
 * The two dictionary helpers read loosely typed Dapper rows by case-insensitive column name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;
using Microsoft.Extensions.Logging;
using System.Net;
using System.Net.Mail;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class DieselInvoicingService : IDieselInvoicingService
    {
        /// <summary>
        /// Returns the first usable decimal for a column name matched without regard to case. Null
        /// and DBNull values are skipped. Convert.ToDecimal is tried first, then decimal.TryParse
        /// on the value's string form. If both fail, the scan moves on to any other key that
        /// matches under a different casing, and it falls back only when none succeeds.
        /// </summary>
        private static decimal GetDecimalFromDict(IDictionary<string, object> dict, string key, decimal fallback)
        {
            // A null row, as when a query found nothing, gives the fallback instead of throwing.
            if (dict == null) return fallback;
            foreach (var kvp in dict)
            {
                if (string.Equals(kvp.Key, key, StringComparison.OrdinalIgnoreCase) && kvp.Value != null && kvp.Value != DBNull.Value)
                {
                    // The empty catch is deliberate: a value Convert cannot handle, such as a
                    // non-numeric string, drops through to the string parse below instead of
                    // aborting the lookup.
                    try { return Convert.ToDecimal(kvp.Value); } catch { }
                    if (decimal.TryParse(kvp.Value.ToString(), out var parsed)) return parsed;
                }
            }
            return fallback;
        }

        /// <summary>
        /// Date counterpart of GetDecimalFromDict. A stored DateTime is returned unchanged, and any
        /// other value is parsed from its string form. Null means no matching key held a usable
        /// value.
        /// </summary>
        private static DateTime? GetDateFromDict(IDictionary<string, object> dict, string key)
        {
            if (dict == null) return null;
            foreach (var kvp in dict)
            {
                if (string.Equals(kvp.Key, key, StringComparison.OrdinalIgnoreCase) && kvp.Value != null && kvp.Value != DBNull.Value)
                {
                    if (kvp.Value is DateTime dt) return dt;
                    if (DateTime.TryParse(kvp.Value.ToString(), out var parsed)) return parsed;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns true only when the mail was handed to the SMTP helper and the row was marked
        /// SENT. Every other outcome returns false, and exceptions are logged rather than thrown.
        /// Pass externalConn to run every query on the caller's connection. The method does not
        /// dispose that connection.
        /// </summary>
        public async Task<bool> SendDieselSubcontractorInvoiceEmailAsync(int orderNo, string invoiceNo, string subCode, IDbConnection? externalConn = null)
        {
            // Blank, "999999" and "0" subcodes are rejected before any query runs, so the status
            // row for such orders stays as it was.
            if (string.IsNullOrWhiteSpace(subCode) || subCode == "999999" || subCode == "0")
            {
                return false;
            }

            try
            {
                // A connection is created only when the caller supplied none. The using
                // declaration disposes only that owned one, when the try block is left.
                using var conn = externalConn == null ? _dbConnectionFactory.CreateConnection() : null;
                var effectiveConn = externalConn ?? conn;

                // 1. Fetch subcontractor emails from multiple potential tables/columns
                var emailList = new List<string>();

                // A. Try subsemail where MAILTYPE IN (1, 3)
                try
                {
                    // Mail types 1 and 3 are preferred. Rows with a blank or whitespace-only
                    // address are excluded in SQL, and any null that slips through is filtered
                    // below.
                    var subsEmails = await effectiveConn!.QueryAsync<string>(
                        @"
                        SELECT DISTINCT MAILADDRESS 
                        FROM subsemail 
                        WHERE TRIM(SUBCODE) = @SubCode 
                          AND MAILTYPE IN (1, 3) 
                          AND COALESCE(TRIM(MAILADDRESS), '') != '';",
                        new { SubCode = subCode.Trim() });
                    emailList.AddRange(subsEmails.Where(e => !string.IsNullOrWhiteSpace(e)));

                    // Only if the preferred types produced nothing are all mail types for the
                    // subcontractor accepted.
                    if (emailList.Count == 0)
                    {
                        // If no type 1 or 3, try any registered email for this subcontractor
                        var fallbackSubEmails = await effectiveConn!.QueryAsync<string>(
                            @"
                            SELECT DISTINCT MAILADDRESS 
                            FROM subsemail 
                            WHERE TRIM(SUBCODE) = @SubCode 
                              AND COALESCE(TRIM(MAILADDRESS), '') != '';",
                            new { SubCode = subCode.Trim() });
                        emailList.AddRange(fallbackSubEmails.Where(e => !string.IsNullOrWhiteSpace(e)));
                    }
                }
                catch (Exception ex)
                {
                    // A failed subsemail query is logged but not fatal, so the clients_info
                    // fallback still gets a chance.
                    _logger.LogWarning(ex, "Could not query subsemail for sub {SubCode}: {Message}", subCode, ex.Message);
                }

                // B. Fallback: clients_info where DEB_CODE matches the diesel account
                if (emailList.Count == 0)
                {
                    // Last resort: the invoice email of the debtor account linked through
                    // subgeneralinfo.DieselLinkAccount. Errors here are swallowed silently, and
                    // the outcome is then decided by the NO_EMAIL check below.
                    try
                    {
                        var debInvoiceEmail = await effectiveConn!.QueryFirstOrDefaultAsync<string>(
                            @"
                            SELECT ci.DEB_INVOICE_EMAIL 
                            FROM subgeneralinfo s
                            LEFT JOIN clients_info ci ON TRIM(s.DieselLinkAccount) = TRIM(ci.DEB_CODE)
                            WHERE TRIM(s.CRNUMBER) = @SubCode AND COALESCE(TRIM(ci.DEB_INVOICE_EMAIL), '') != ''
                            LIMIT 1;",
                            new { SubCode = subCode.Trim() });
                        if (!string.IsNullOrWhiteSpace(debInvoiceEmail))
                        {
                            emailList.Add(debInvoiceEmail.Trim());
                        }
                    }
                    catch { }
                }

                // Deduplicate emails
                var distinctEmails = emailList
                    .SelectMany(e => e.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
                    .Select(e => e.Trim())
                    .Where(e => e.Contains('@'))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                if (distinctEmails.Count == 0)
                {
                    // This status update is not separately guarded. If it throws, the outer catch
                    // overwrites the status with FAILED.
                    _logger.LogWarning("No recipient email address registered for subcontractor {SubCode} on diesel order #{OrderNo} invoice #{InvoiceNo}", subCode, orderNo, invoiceNo);
                    
                    // Mark as NO_EMAIL in autoemaildiesel
                    await effectiveConn!.ExecuteAsync(@"
                        UPDATE autoemaildiesel 
                        SET SentStatus = 'NO_EMAIL', SentAt = NOW() 
                        WHERE OrderNo = @OrderNo AND InvoiceNo = @InvoiceNo",
                        new { OrderNo = orderNo, InvoiceNo = invoiceNo });
                    
                    return false;
                }

                // 2. Fetch SMTP configuration from companyinfo
                var comp = await effectiveConn!.QueryFirstOrDefaultAsync<dynamic>(
                    "SELECT * FROM companyinfo LIMIT 1;");

                var compDict = comp as IDictionary<string, object> ?? new Dictionary<string, object>();
                // Only MAILSERVER is required. Port, SSL, credentials and sender all have defaults
                // further down.
                if (comp == null || string.IsNullOrWhiteSpace(GetValue(compDict, "MAILSERVER", "")))
                {
                    _logger.LogWarning("SMTP Mail Server is not configured in companyinfo. Diesel invoice #{InvoiceNo} marked as NO_SMTP.", invoiceNo);
                    
                    await effectiveConn!.ExecuteAsync(@"
                        UPDATE autoemaildiesel 
                        SET SentStatus = 'NO_SMTP', SentAt = NOW() 
                        WHERE OrderNo = @OrderNo AND InvoiceNo = @InvoiceNo",
                        new { OrderNo = orderNo, InvoiceNo = invoiceNo });
                    return false;
                }

                // 3. Generate the Diesel Tax Invoice PDF bytes
                byte[] pdfBytes;
                try
                {
                    // PDF failure stops the send: the error is rethrown so the outer catch marks
                    // the row FAILED and no mail goes out without its attachment.
                    pdfBytes = await GenerateDieselInvoicePdfAsync(orderNo, invoiceNo, effectiveConn!);
                }
                catch (Exception ex)
                {
                    // The error is logged here with the invoice context, then rethrown so the
                    // outer catch logs it again and marks the row FAILED.
                    _logger.LogError(ex, "Failed to generate PDF for diesel invoice #{InvoiceNo}: {Message}", invoiceNo, ex.Message);
                    throw;
                }

                // 4. Fetch detailed diesel transaction parameters for email body
                var dt = await effectiveConn!.QueryFirstOrDefaultAsync<dynamic>(
                    @"
                    SELECT dt.ODERNO, dt.ORDERDATE, dt.ORDERTIME, dt.ORDERLITER, dt.ORDERAMOUNT, dt.DEPOTPRICE,
                           dt.INVOICELITERS, dt.INVOICEPRICE, dt.INVOICEAMOUNT, dt.INVOICEBALANCE,
                           dt.OILAMOUNT, dt.HANDELINGFEETOTAL,
                           dt.HORSEREGNO, dt.ODOREADING, dt.KWSORDER, dt.externaldocket, dt.externalorderno,
                           COALESCE(dr.FULLNAMES, CONCAT(COALESCE(dr.DRIVERNAMES, ''), ' ', COALESCE(dr.DRIVERSURENAME, '')), dt.DRIVERNUMBER, '-') AS DRIVERNAME,
                           dd.DEPOTNAME, s.CRNAME AS SubName
                    FROM dieseltrans dt
                    LEFT JOIN subgeneralinfo s ON TRIM(dt.SUBCODE) = TRIM(s.CRNUMBER)
                    LEFT JOIN diesel_depots dd ON dt.DEPOTCODE = dd.DEPOTCODE
                    LEFT JOIN drivers dr ON TRIM(dt.DRIVERNUMBER) = TRIM(dr.DRIVERNO)
                    WHERE dt.ODERNO = @OrderNo
                    LIMIT 1;",
                    new { OrderNo = orderNo });

                // When no dieseltrans row matches, the empty dictionary makes every field below
                // take its default, and the amounts fall through to zero.
                var dtDict = dt as IDictionary<string, object> ?? new Dictionary<string, object>();
                var subName = GetValue(dtDict, "SubName", subCode);
                var horseReg = GetValue(dtDict, "HORSEREGNO", "-");
                var depotName = GetValue(dtDict, "DEPOTNAME", "-");
                var odometer = GetValue(dtDict, "ODOREADING", "0");
                var kwsOrder = GetValue(dtDict, "KWSORDER", "");
                var externalDocket = GetValue(dtDict, "externaldocket", "");
                var externalOrderNo = GetValue(dtDict, "externalorderno", "");

                // 5. Calculate invoice amounts with dual source of truth protection
                decimal invLiters = GetDecimalFromDict(dtDict, "INVOICELITERS", 0m);
                // INVOICELITERS wins when positive. A zero, negative or missing value falls back
                // to the ordered liters.
                if (invLiters <= 0) invLiters = GetDecimalFromDict(dtDict, "ORDERLITER", 0m);

                decimal invPrice = GetDecimalFromDict(dtDict, "INVOICEPRICE", 0m);
                // The same rule applies to price: a non-positive invoice price falls back to the
                // depot price.
                if (invPrice <= 0) invPrice = GetDecimalFromDict(dtDict, "DEPOTPRICE", 0m);

                decimal invAmountExcl = GetDecimalFromDict(dtDict, "INVOICEAMOUNT", 0m);
                
                // Verify against liters * price
                decimal calculatedExcl = (invLiters > 0 && invPrice > 0) ? Math.Round(invLiters * invPrice, 2) : 0m;
                
                // The stored INVOICEAMOUNT is trusted only if it is within 0.05 of liters times
                // price, which absorbs rounding differences. For example, 200 L at 21.3456 gives
                // 4269.12. A stored 4269.10 (difference 0.02) is kept, but a stored 4300.00 is
                // replaced by 4269.12.
                decimal subTotal;
                if (calculatedExcl > 0)
                {
                    if (invAmountExcl > 0 && Math.Abs(invAmountExcl - calculatedExcl) <= 0.05m)
                    {
                        subTotal = invAmountExcl;
                    }
                    else
                    {
                        subTotal = calculatedExcl;
                    }
                }
                else if (invAmountExcl > 0)
                {
                    subTotal = invAmountExcl;
                }
                else
                {
                    // Last resort is the order amount, which may itself be zero.
                    subTotal = GetDecimalFromDict(dtDict, "ORDERAMOUNT", 0m);
                }

                // When no positive price exists, it is derived from the subtotal. For example,
                // 4269.12 over 200 L gives 21.3456, rounded to four places. With no liters either,
                // the price shows as 0.
                decimal finalUnitPrice = (invPrice > 0) ? invPrice : (invLiters > 0 ? Math.Round(subTotal / invLiters, 4) : 0m);
                decimal oilAmount = GetDecimalFromDict(dtDict, "OILAMOUNT", 0m);
                decimal handlingFees = GetDecimalFromDict(dtDict, "HANDELINGFEETOTAL", 0m);
                // Oil and handling fees are added on top of the fuel subtotal, and only the final
                // sum is rounded to cents.
                decimal totalAmountDue = Math.Round(subTotal + oilAmount + handlingFees, 2);

                // 6. Build Email Content
                var compDictForEmail = comp as IDictionary<string, object> ?? new Dictionary<string, object>();
                var companyName = GetValue(compDictForEmail, "COMPANYNAME", "Transport Operations");
                var smtpHost = GetValue(compDictForEmail, "MAILSERVER", "");
                // A missing, non-numeric or non-positive port falls back to 587. For example, "0"
                // and "abc" both give 587.
                var smtpPort = int.TryParse(GetValue(compDictForEmail, "MAILSERVERPORT", "587"), out var p) && p > 0 ? p : 587;
                // SSL is enabled only by the exact letter "Y" in any case. Values such as "yes" or
                // "1" leave it off.
                var smtpSsl = string.Equals(GetValue(compDictForEmail, "MAILSERVERSSL", ""), "Y", StringComparison.OrdinalIgnoreCase);
                var smtpUser = GetValue(compDictForEmail, "MAILSERVERUSER", "");
                var smtpPass = GetValue(compDictForEmail, "MAILSERVERPASS", "");
                // The two company address columns, the SMTP user and a fixed default are passed in
                // that order to the helper that chooses the sender.
                var fromAddress = SmtpEmailHelper.ResolveFromAddress(GetValue(compDictForEmail, "emailaddress", ""), GetValue(compDictForEmail, "compemail", ""), smtpUser, "no-reply@invoicing.example");

                // Every text value from the database or caller is HTML-encoded before
                // interpolation. The order number is an int and is inserted directly.
                var htmlBody = $@"
                    <div style='font-family: Arial, sans-serif; color: #1e293b; max-width: 650px; margin: auto; padding: 20px; border: 1px solid #e2e8f0; border-radius: 12px; background: #ffffff;'>
                        <div style='background: linear-gradient(135deg, #0f172a, #0284c7); padding: 18px 24px; border-radius: 8px; color: white;'>
                            <h2 style='margin: 0; font-size: 20px;'>{WebUtility.HtmlEncode(companyName)}</h2>
                            <p style='margin: 4px 0 0 0; font-size: 13px; opacity: 0.9;'>Diesel Subcontractor Tax Invoice - Auto Dispatch</p>
                        </div>
                        <div style='padding: 20px 0;'>
                            <p style='font-size: 14px;'>Dear <strong>{WebUtility.HtmlEncode(subName)}</strong>,</p>
                            <p style='font-size: 13px; color: #475569;'>
                                Please find attached your official Tax Invoice <strong>#{WebUtility.HtmlEncode(invoiceNo)}</strong> for diesel dispensed against Fuel Order <strong>#{orderNo}</strong>.
                            </p>
                            <table style='width: 100%; border-collapse: collapse; margin: 18px 0; font-size: 13px;'>
                                <tr style='background: #f8fafc; border-bottom: 2px solid #e2e8f0;'>
                                    <th style='padding: 8px 12px; text-align: left;'>Detail</th>
                                    <th style='padding: 8px 12px; text-align: right;'>Information</th>
                                </tr>
                                <tr style='border-bottom: 1px solid #f1f5f9;'>
                                    <td style='padding: 8px 12px; color: #64748b;'>Invoice Number</td>
                                    <td style='padding: 8px 12px; text-align: right; font-weight: bold;'>{WebUtility.HtmlEncode(invoiceNo)}</td>
                                </tr>
                                <tr style='border-bottom: 1px solid #f1f5f9;'>
                                    <td style='padding: 8px 12px; color: #64748b;'>Fuel Order Number</td>
                                    <td style='padding: 8px 12px; text-align: right; font-weight: bold;'>#{orderNo}</td>
                                </tr>
                                <tr style='border-bottom: 1px solid #f1f5f9;'>
                                    <td style='padding: 8px 12px; color: #64748b;'>Vehicle Registration</td>
                                    <td style='padding: 8px 12px; text-align: right;'>{WebUtility.HtmlEncode(horseReg)}</td>
                                </tr>
                                {(string.IsNullOrWhiteSpace(odometer) || odometer == "0" ? "" : "<tr style='border-bottom: 1px solid #f1f5f9;'><td style='padding: 8px 12px; color: #64748b;'>KM Reading</td><td style='padding: 8px 12px; text-align: right;'>" + WebUtility.HtmlEncode(odometer) + " km</td></tr>")}
                                {(string.IsNullOrWhiteSpace(kwsOrder) ? "" : "<tr style='border-bottom: 1px solid #f1f5f9;'><td style='padding: 8px 12px; color: #64748b;'>Docket Number</td><td style='padding: 8px 12px; text-align: right;'>" + WebUtility.HtmlEncode(kwsOrder) + "</td></tr>")}
                                {(string.IsNullOrWhiteSpace(externalDocket) ? "" : "<tr style='border-bottom: 1px solid #f1f5f9;'><td style='padding: 8px 12px; color: #64748b;'>External Docket</td><td style='padding: 8px 12px; text-align: right;'>" + WebUtility.HtmlEncode(externalDocket) + "</td></tr>")}
                                {(string.IsNullOrWhiteSpace(externalOrderNo) ? "" : "<tr style='border-bottom: 1px solid #f1f5f9;'><td style='padding: 8px 12px; color: #64748b;'>External Order #</td><td style='padding: 8px 12px; text-align: right;'>" + WebUtility.HtmlEncode(externalOrderNo) + "</td></tr>")}
                                <tr style='border-bottom: 1px solid #f1f5f9;'>
                                    <td style='padding: 8px 12px; color: #64748b;'>Depot Dispensed</td>
                                    <td style='padding: 8px 12px; text-align: right;'>{WebUtility.HtmlEncode(depotName)}</td>
                                </tr>
                                <tr style='border-bottom: 1px solid #f1f5f9;'>
                                    <td style='padding: 8px 12px; color: #64748b;'>Quantity Dispensed</td>
                                    <td style='padding: 8px 12px; text-align: right; font-weight: bold;'>{FormatDieselDecimal(invLiters)} L</td>
                                </tr>
                                <tr style='border-bottom: 1px solid #f1f5f9;'>
                                    <td style='padding: 8px 12px; color: #64748b;'>Unit Price</td>
                                    <td style='padding: 8px 12px; text-align: right;'>R {FormatDieselDecimal(finalUnitPrice)} / L</td>
                                </tr>
                                <tr style='background: #f0fdf4; border-top: 2px solid #22c55e;'>
                                    <td style='padding: 10px 12px; font-weight: bold; color: #166534;'>Total Amount Due</td>
                                    <td style='padding: 10px 12px; text-align: right; font-size: 16px; font-weight: bold; color: #166534;'>R {totalAmountDue:N2}</td>
                                </tr>
                            </table>
                            <p style='font-size: 12px; color: #64748b;'>
                                The complete Tax Invoice PDF is attached to this email. For any account queries, please contact our accounts department.
                            </p>
                        </div>
                        <div style='border-top: 1px solid #e2e8f0; padding-top: 12px; font-size: 11px; color: #94a3b8; text-align: center;'>
                            &copy; {DateTime.Today.Year} {WebUtility.HtmlEncode(companyName)}. Automated settlement system.
                        </div>
                    </div>";

                // The subject is plain text, so its values are interpolated without HTML encoding.
                var subject = $"{companyName} - Tax Invoice #{invoiceNo} - Diesel Dispensed ({horseReg})";

                // Recipients share a single message. The 25-second timeout bounds how long one
                // invoice can block the caller, and if the send throws, the outer catch marks the
                // row FAILED.
                await SmtpEmailHelper.SendEmailAsync(
                    smtpHost, smtpPort, smtpSsl, smtpUser, smtpPass,
                    fromAddress, companyName, distinctEmails,
                    subject, htmlBody, pdfBytes, "Tax_Invoice_" + invoiceNo + ".pdf",
                    _logger, timeoutMs: 25000);

                // 7. Update status to SENT
                await effectiveConn!.ExecuteAsync(@"
                    UPDATE autoemaildiesel 
                    SET SentStatus = 'SENT', SentAt = NOW() 
                    WHERE OrderNo = @OrderNo AND InvoiceNo = @InvoiceNo",
                    new { OrderNo = orderNo, InvoiceNo = invoiceNo });

                // The joined list of actual recipients is logged, so a later query about delivery
                // can be traced to the exact addresses used.
                _logger.LogInformation("Successfully emailed diesel invoice #{InvoiceNo} to {Recipients}", invoiceNo, string.Join(", ", distinctEmails));
                return true;
            }
            catch (Exception ex)
            {
                // Any failure after the subcode check ends here, including failed status updates
                // in the NO_EMAIL and NO_SMTP paths.
                _logger.LogError(ex, "Failed to email diesel invoice #{InvoiceNo} for order #{OrderNo}: {Message}", invoiceNo, orderNo, ex.Message);
                
                // The connection opened in the try block has already been disposed by its using
                // declaration, so a fresh one is opened unless the caller supplied its own. Unlike
                // the other statuses, FAILED leaves SentAt untouched.
                try
                {
                    // Update status to FAILED
                    using var failConn = externalConn == null ? _dbConnectionFactory.CreateConnection() : null;
                    var failEffectiveConn = externalConn ?? failConn;
                    await failEffectiveConn!.ExecuteAsync(@"
                        UPDATE autoemaildiesel 
                        SET SentStatus = 'FAILED' 
                        WHERE OrderNo = @OrderNo AND InvoiceNo = @InvoiceNo",
                        new { OrderNo = orderNo, InvoiceNo = invoiceNo });
                }
                catch { }
                
                // Errors from the status write itself are swallowed, so the caller always gets
                // false instead of an exception.
                return false;
            }
        }
    }
}
