/*
 * Holds the payload shapes for requesting supplier quotations, approving or rejecting quotes, and
 * generating orders from chosen quotes. It also holds a case-insensitive whitelist of quote file
 * extensions and a helper that reads two approval flags from companyinfo inside the caller's
 * transaction.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Models;
using System.Text.Json;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class JobCardQuotationsController : ControllerBase
{
    /// <summary>
    /// Entries include the leading dot, and the comparer lets ".PDF" match ".pdf".
    /// </summary>
    private static readonly HashSet<string> AllowedQuoteExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".pdf", ".jpg", ".jpeg", ".png", ".webp"
    };

    public class RequestQuotationsPayload
    {
        public int JobCardNo { get; set; }
        public string? Notes { get; set; }
        public List<string> SupplierCodes { get; set; } = new();
        public List<QuotationLineDto> Lines { get; set; } = new();
        public string? UserCode { get; set; }
    }

    public class QuotationLineDto
    {
        public string StockCode { get; set; } = string.Empty;
        public string StockItem { get; set; } = "N";
        public string Description { get; set; } = string.Empty;
        /// <summary>
        /// A line sent without these fields defaults to quantity 1, VAT flag "Y" and 15 percent
        /// VAT.
        /// </summary>
        public decimal Qty { get; set; } = 1;
        public string VatItem { get; set; } = "Y";
        public decimal VatPerc { get; set; } = 15;
        public decimal UnitPrice { get; set; }
        public string? CostDescription { get; set; }
    }

    public class QuoteApprovalActionRequest
    {
        public string? UserCode { get; set; }
        public string? Reason { get; set; }
    }

    public class GenerateOrdersFromQuotesRequest
    {
        public int JobCardNo { get; set; }
        public int SiteCode { get; set; } = 1;
        public string? Remarks { get; set; }
        public string? UserCode { get; set; }
        public List<int> QuotationIds { get; set; } = new();
    }

    private static async Task<(bool OrderApprovalEnabled, bool QuoteApprovalEnabled)> GetApprovalSettingsAsync(
      System.Data.IDbConnection conn,
      System.Data.IDbTransaction tx)
    {
        // LIMIT 1 without ORDER BY reads whichever row comes first. With no row, settings is null,
        // and the fallbacks below take over.
        var settings = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                SELECT
                    COALESCE(orderapproval, 'N') AS OrderApproval,
                    COALESCE(maint_quote_approval_enabled, 'Y') AS QuoteApproval
                FROM companyinfo LIMIT 1;", transaction: tx);

        // Only a trimmed, case-insensitive "Y" enables a flag. With no row, order approval is off
        // and quote approval is on, so the result is (false, true).
        var orderEnabled = ((string?)settings?.OrderApproval ?? "N").Trim().Equals("Y", StringComparison.OrdinalIgnoreCase);
        var quoteEnabled = ((string?)settings?.QuoteApproval ?? "Y").Trim().Equals("Y", StringComparison.OrdinalIgnoreCase);
        return (orderEnabled, quoteEnabled);
    }
}
