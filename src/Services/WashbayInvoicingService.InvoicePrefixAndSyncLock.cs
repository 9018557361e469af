/*
 * Resolves an invoice number prefix for a transaction type from the invoicenumber table, falling
 * back to a caller-supplied default on any failure, and reads dictionary values by
 * case-insensitive key. It also holds a static one-slot semaphore and a small counter-and-error
 * holder for sync runs.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Http;
using Polly;
using Polly.Extensions.Http;
using Talnomex.Dashboard.Backend.Dtos;
using Talnomex.Dashboard.Backend.Helpers;
using Talnomex.Dashboard.Backend.Utilities;

namespace Talnomex.Dashboard.Backend.Services;

public partial class WashbayInvoicingService : IWashbayInvoicingService
{
    /// <summary>
    /// Read TRANTYPE-based prefix (SIN, INV, ORD, RCV...) from invoicenumber table.
    /// Falls back to defaultPrefix if not found or query fails.
    /// </summary>
    private static async Task<string> GetInvoicePrefixAsync(
        System.Data.IDbConnection connection,
        string tranType,
        string defaultPrefix,
        System.Data.IDbTransaction? tran = null)
    {
        try
        {
            var prefix = await connection.QueryFirstOrDefaultAsync<string>(
                "SELECT PREFIX FROM invoicenumber WHERE TRANTYPE = @TranType LIMIT 1;",
                new { TranType = tranType }, tran);
            // A null, empty or whitespace-only PREFIX counts as missing, so the default is
            // returned.
            if (!string.IsNullOrWhiteSpace(prefix)) return prefix.Trim();
        }
        catch { /* table may not exist in some envs — fall back silently */ }
        return defaultPrefix;
    }
    private static string GetValue(System.Collections.Generic.IDictionary<string, object> dict, string key, string fallback)
    {
        if (dict == null) return fallback;
        foreach (var kv in dict)
        {
            // The first key that matches ignoring case wins, so if "Code" and "CODE" both exist,
            // enumeration order decides.
            if (string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase))
            {
                var val = kv.Value?.ToString()?.Trim();
                // Trimming first means a whitespace-only value like "  " becomes empty and yields
                // the fallback.
                return !string.IsNullOrEmpty(val) ? val! : fallback;
            }
        }
        return fallback;
    }

    /// <summary>
    /// The initial and maximum counts are both 1, and the field is static, so one holder at a time
    /// is shared across every instance.
    /// </summary>
    private static readonly SemaphoreSlim _intercompanySyncLock = new(1, 1);

    // ---------------------------------------------------------
    // SYNC HELPERS
    // ---------------------------------------------------------

    private sealed class SyncRunDiagnostics
    {
        public int PendingCount { get; set; }
        public string? PartnerLabel { get; set; }
        public List<string> Errors { get; } = new List<string>();
    }
}
