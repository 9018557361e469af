using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Talnomex.Dashboard.Backend.Services;
using Dapper;
using System.Security.Cryptography;
using System.Net.Mail;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Security;
using System.Text.Json;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class TfnController : ControllerBase
    {
        /// <summary>
        /// Decides whether a TFN endpoint URL may be used; accepts a blank value or the keywords
        /// LIVE, TEST or QA (any case), otherwise requires an absolute URL whose host passes the
        /// domain or configuration checks below.
        /// </summary>
        private static bool IsTrustedTfnHost(string candidateUrl, string configuredUrl)
        {
            if (string.IsNullOrWhiteSpace(candidateUrl))
                return true;
            if (string.Equals(candidateUrl, "LIVE", StringComparison.OrdinalIgnoreCase)
                || string.Equals(candidateUrl, "TEST", StringComparison.OrdinalIgnoreCase)
                || string.Equals(candidateUrl, "QA", StringComparison.OrdinalIgnoreCase))
                return true;
            if (!Uri.TryCreate(candidateUrl.Trim(), UriKind.Absolute, out var uri))
                return false;
            // Runs before the domain checks, so a host flagged by this call is refused even if it
            // ends in tfn.co.za.
            if (TfnService.IsDisallowedInternalHost(uri.Host))
                return false;
            // The leading dot stops lookalikes: "api.tfn.co.za" passes, "eviltfn.co.za" fails; the
            // bare domain is matched separately.
            if (uri.Host.EndsWith(".tfn.co.za", StringComparison.OrdinalIgnoreCase)
                || string.Equals(uri.Host, "tfn.co.za", StringComparison.OrdinalIgnoreCase))
                return true;
            // Only the host is compared, so scheme, port and path of either URL do not matter.
            if (!string.IsNullOrWhiteSpace(configuredUrl)
                && Uri.TryCreate(configuredUrl.Trim(), UriKind.Absolute, out var cfg)
                && string.Equals(uri.Host, cfg.Host, StringComparison.OrdinalIgnoreCase))
                return true;
            return false;
        }

        /// <summary>
        /// The TFN value is carried through for display but plays no part in deciding the change.
        /// </summary>
        private static TfnDatabaseFieldDiff CreateDiff(string column, string desc, object? current, object? tfn, object? proposed, bool isCritical)
        {
            var currentStr = current?.ToString()?.Trim() ?? "";
            var proposedStr = proposed?.ToString()?.Trim() ?? "";
            // Comparison is trimmed and case-insensitive, with null treated as empty: current "
            // abc" against proposed "ABC" counts as unchanged.
            var willChange = !string.Equals(currentStr, proposedStr, StringComparison.OrdinalIgnoreCase);
            
            string type = "Unchanged";
            if (willChange)
            {
                // Filling a blank field wins over Critical; clearing a filled field still yields
                // Critical or Update.
                if (string.IsNullOrWhiteSpace(currentStr) && !string.IsNullOrWhiteSpace(proposedStr)) type = "Populate";
                else if (isCritical) type = "Critical";
                else type = "Update";
            }

            return new TfnDatabaseFieldDiff
            {
                Column = column,
                Description = desc,
                CurrentValue = current,
                TfnValue = tfn,
                ProposedValue = proposed,
                WillChange = willChange,
                ChangeType = type
            };
        }
    }
}
