/*
 * Sets up an authorized API controller under the account-allocations route, with injected
 * database, audit and logging services kept in read-only fields. It also provides static helpers
 * that turn raw ledger, document-type and system codes into display labels. One instance helper
 * reads the caller's identity from the request's claims.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    [ApiController]
    [Route("api/account-allocations")]
    [Authorize]
    public partial class AccountAllocationController : ControllerBase
    {
        private readonly DbConnectionFactory _dbConnectionFactory;
        private readonly IAuditService _auditService;
        private readonly ILogger<AccountAllocationController> _logger;

        public AccountAllocationController(
            DbConnectionFactory dbConnectionFactory,
            IAuditService auditService,
            ILogger<AccountAllocationController> logger)
        {
            _dbConnectionFactory = dbConnectionFactory;
            _auditService = auditService;
            _logger = logger;
        }

        /// <summary>
        /// Takes the first non-null of the user_code claim, the standard name-identifier claim,
        /// then the identity name, and falls back to "SUPPORT" when all are absent; results longer
        /// than 25 characters are cut, so a 30-character name keeps only its first 25.
        /// </summary>
        private string GetCurrentUserCode()
        {
            var value =
                User?.FindFirst("user_code")?.Value
                ?? User?.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier")?.Value
                ?? User?.Identity?.Name
                ?? "SUPPORT";

            return value.Length <= 25 ? value : value.Substring(0, 25);
        }

        private static bool IsCustomerLedger(string ledgerType)
        {
            // Only a value equal to "supplier" after trimming, ignoring case, counts as
            // non-customer, so " Supplier " gives false while null, empty or any other text gives
            // true.
            return !string.Equals(ledgerType?.Trim(), "supplier", StringComparison.OrdinalIgnoreCase);
        }

        private static string GetDocTypeName(string code, bool isCustomer)
        {
            // A null code becomes empty, and trimming plus upper-casing lets " di" match "DI".
            var normalized = (code ?? "").Trim().ToUpperInvariant();

            if (isCustomer)
            {
                return normalized switch
                {
                    "DI" => "Customer Invoice",
                    "DC" => "Customer Credit Note",
                    "DD" => "Customer Debit Note",
                    "DE" => "Customer Receipt",
                    "DP" => "Customer Payment / Receipt",
                    "DR" => "Customer Receipt",
                    "DJ" => "Debtors Journal",
                    "DZ" => "Settlement Discount",
                    "DB" => "Bad Debt Write-Off",
                    _ => $"Customer Transaction ({normalized})"
                };
            }

            // Unmatched supplier codes fall through to a label that embeds the normalized code.
            return normalized switch
            {
                "CI" => "Supplier Invoice",
                "CC" => "Supplier Credit Note",
                "CD" => "Supplier Debit Note",
                "CE" => "Supplier Payment",
                "CP" => "Supplier Payment",
                "CR" => "Supplier Remittance",
                "CJ" => "Creditors Journal",
                "CZ" => "Settlement Discount",
                "CB" => "Bad Debt / Write-Off",
                _ => $"Supplier Transaction ({normalized})"
            };
        }

        private static string GetSystemName(int systemType, string dbName)
        {
            // A non-blank database name takes precedence over the numeric type; unlisted numbers
            // such as 4 map to "General".
            if (!string.IsNullOrWhiteSpace(dbName))
                return dbName.Trim();

            return systemType switch
            {
                1 => "Transport / Loads",
                2 => "Diesel",
                3 => "Maintenance / Stock",
                6 => "Miscellaneous",
                7 => "Washbay",
                _ => "General"
            };
        }
    }
}
