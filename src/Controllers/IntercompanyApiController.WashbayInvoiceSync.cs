/*
 * Adds a POST endpoint to the partial controller that settles an intercompany washbay invoice for
 * one order through the washbay invoicing service. It also adds static helpers that turn raw
 * database values into API-friendly strings and numbers, returning null or a fallback instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Polly;
using Talnomex.Dashboard.Backend.Services;
using Talnomex.Dashboard.Backend.Util;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class IntercompanyApiController : ControllerBase
    {
        /// <summary>
        /// Returns yyyy-MM-dd only for years 2000 to 8999; null, DBNull, unconvertible input or a
        /// year outside that range (e.g. 9999-12-31) all give null.
        /// </summary>
        private static string FormatApiValidDate(object raw)
        {
            if (raw == null || raw is DBNull) return null;
            try
            {
                var dt = Convert.ToDateTime(raw);
                if (dt.Year >= 2000 && dt.Year < 9000) return dt.ToString("yyyy-MM-dd");
            }
            catch { /* ignore */ }
            return null;
        }

        /// <summary>
        /// Same year rule, formatted to the second with a literal T separator and no offset.
        /// </summary>
        private static string FormatApiValidDateTime(object raw)
        {
            if (raw == null || raw is DBNull) return null;
            try
            {
                var dt = Convert.ToDateTime(raw);
                if (dt.Year >= 2000 && dt.Year < 9000) return dt.ToString("yyyy-MM-ddTHH:mm:ss");
            }
            catch { /* ignore */ }
            return null;
        }

        private static string FormatApiSafeTime(object raw, string fallback = "00:00:00")
        {
            if (raw == null || raw is DBNull) return fallback;
            // Hours come from truncated TotalHours, so 26h05m gives "26:05:00" and -1h30m gives
            // "-01:30:00".
            if (raw is TimeSpan ts) return $"{(int)ts.TotalHours:D2}:{Math.Abs(ts.Minutes):D2}:{Math.Abs(ts.Seconds):D2}";
            if (raw is DateTime dt) return dt.ToString("HH:mm:ss");
            var s = Convert.ToString(raw)?.Trim() ?? string.Empty;
            // Any other non-blank value is passed through as text, cut to its first 10 characters.
            if (!string.IsNullOrWhiteSpace(s)) return s.Length > 10 ? s.Substring(0, 10) : s;
            return fallback;
        }

        private static decimal ParseApiSafeDecimal(object raw, decimal fallback = 0m)
        {
            if (raw == null || raw is DBNull) return fallback;
            // A conversion failure yields the fallback rather than an exception.
            try { return Convert.ToDecimal(raw); }
            catch { return fallback; }
        }

        private static int ParseApiSafeInt(object raw, int fallback = 0)
        {
            if (raw == null || raw is DBNull) return fallback;
            // Rounds via Math.Round's default banker's rounding, so 2.5 gives 2 and 3.5 gives 4;
            // overflow falls back.
            try { return Convert.ToInt32(Math.Round(Convert.ToDecimal(raw))); }
            catch { return fallback; }
        }

        [HttpPost("washbays/invoices/sync")]
        public async Task<IActionResult> SyncWashbayInvoice([FromBody] SyncIntercompanyWashbayInvoiceRequestDto? body)
        {
            // Authentication runs before the body check, so a caller without a valid token gets
            // 401 even when the payload is empty.
            var (authenticated, authMessage, _) = await AuthenticateTokenAsync("washbays");
            if (!authenticated) return Unauthorized(new { Success = false, Message = authMessage });
            if (body == null) return BadRequest(new { Success = false, Message = "Invalid request payload." });
            if (_washbayInvoicingService == null) return StatusCode(500, new { Success = false, Message = "Washbay Invoicing Service is not available." });

            try
            {
                var orderNo = body.OrderNo;
                var remoteOrderNo = (body.RemoteOrderNo ?? "").Trim();
                var amount = body.Amount;
                var invoiceNo = (body.InvoiceNo ?? "").Trim();
                var supplierCode = (body.SupplierCode ?? "").Trim();

                // Fall back to RemoteOrderNo when no OrderNo was provided
                if (orderNo <= 0 && !string.IsNullOrWhiteSpace(remoteOrderNo))
                {
                    // If parsing fails, orderNo becomes 0 (e.g. "ABC"), which leads to the
                    // BadRequest below.
                    int.TryParse(remoteOrderNo, out orderNo);
                }

                if (orderNo > 0)
                {
                    // Invoice number and supplier code are passed trimmed and may be empty; the
                    // amount is passed unchanged.
                    var result = await _washbayInvoicingService.CompleteIntercompanySettlementAndEmailAsync(
                        orderNo, invoiceNo, amount, supplierCode);
                    // Returns 200 even when the service reports failure; callers must read Success
                    // in the body.
                    return Ok(new { Success = result.Success, OrderNo = orderNo, RemoteOrderNo = remoteOrderNo, Message = result.Message });
                }

                return BadRequest(new { Success = false, Message = "No valid order number provided." });
            }
            catch (Exception ex)
            {
                // The exception message is sent back to the caller in the 500 response.
                _logger.LogError(ex, "Error syncing intercompany washbay invoice");
                return StatusCode(500, new { Success = false, Message = ex.Message });
            }
        }
    }
}
