/*
 * Helpers for choosing how an intercompany partner is reached: one derives a lowercase database
 * name ending in "_db" from a server string or system name, the other decides whether a partner is
 * contacted through an HTTP API instead of a direct database connection. Both are static and share
 * no state.
 */
using MySqlConnector;
using System;
using System.Net.Http.Json;
using System.Text.Json;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class IntercompanyLoadService : IIntercompanyLoadService
    {
        private static string ResolveLegacyTargetDatabase(string webDbServer, string serverSystem)
        {
            var serverText = (webDbServer ?? "").Trim();
            if (!string.IsNullOrWhiteSpace(serverText))
            {
                // Takes the text after the last slash, so "host/Sales_DB" yields "Sales_DB"; a
                // trailing slash keeps the whole text, which then fails the "_db" check below.
                var slashIndex = serverText.LastIndexOf('/');
                var dbName = (slashIndex >= 0 && slashIndex < serverText.Length - 1)
                    ? serverText.Substring(slashIndex + 1).Trim()
                    : serverText;

                // A server-derived name is used only when it already ends in "_db"; otherwise the
                // system name is tried.
                if (dbName.EndsWith("_db", StringComparison.OrdinalIgnoreCase))
                {
                    return dbName.ToLowerInvariant();
                }
            }

            var system = (serverSystem ?? "").Trim();
            if (!string.IsNullOrWhiteSpace(system))
            {
                var lower = system.ToLowerInvariant();
                // Example: "Sales" becomes "sales_db".
                if (!lower.EndsWith("_db")) return lower + "_db";
                return lower;
            }

            // Empty when neither input gives a usable name.
            return string.Empty;
        }

        private static bool IsTokenApiMode(IntercompanyPartnerRecord partner)
        {
            // An explicit DIRECT_DB mode wins even when ApiUrl holds an HTTP address.
            if (string.Equals(partner.ConnectionMode, "DIRECT_DB", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (string.Equals(partner.ConnectionMode, "TOKEN_API", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(partner.ConnectionMode, "REST_API", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // With no recognized mode, an http or https ApiUrl implies API mode; a blank ApiUrl
            // means direct.
            return !string.IsNullOrWhiteSpace(partner.ApiUrl)
                && (partner.ApiUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                    || partner.ApiUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase));
        }
    }
}
