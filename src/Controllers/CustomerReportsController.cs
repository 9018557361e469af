/*
 * Holds the helpers behind the customer report routes: formatting YYYYMM periods, stepping them
 * back by months, naming document type codes, and resolving a customer code into a
 * CustomerAccountScope. The resolver first looks the code up in clients and clients_info, and
 * falls back to subgeneralinfo by CRNUMBER. It then collects every account code to match and
 * builds SYSTEMTYPE filter fragments with "a." and "u." table prefixes. Callers splice those
 * fragments into their own SQL and bind @SystemType from EffectiveSystemType when a fragment uses
 * it.
 */
using System.Data;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Controllers
{
    [ApiController]
    [Route("api/reports/customers")]
    [Route("api/customer-reports")]
    public partial class CustomerReportsController : ControllerBase
    {
        private readonly DbConnectionFactory _dbConnectionFactory;
        private readonly Services.CustomerComplaintReportService _reportService;

        public CustomerReportsController(DbConnectionFactory dbConnectionFactory, Services.CustomerComplaintReportService reportService)
        {
            _dbConnectionFactory = dbConnectionFactory;
            _reportService = reportService;
        }

        private static string FormatPeriodLabel(int period)
        {
            // Values outside 190000–210000 are not treated as YYYYMM and come back as plain
            // digits.
            if (period < 190000 || period > 210000)
            {
                return period.ToString();
            }

            // Integer division splits the period, so 202403 gives year 2024 and month 3 and yields
            // "2024/03 - March 2024 (202403)". The month name follows the current culture.
            var year = period / 100;
            var month = period % 100;
            if (month >= 1 && month <= 12)
            {
                var monthDisplay = new DateTime(year, month, 1).ToString("MMMM");
                return $"{year}/{month:D2} - {monthDisplay} {year} ({period})";
            }

            // A month part outside 1–12, as in 202413, falls back to the raw number.
            return period.ToString();
        }

        private static string GetDocTypeName(string code)
        {
            // Null becomes empty, then the code is trimmed and upper-cased, so " di" matches "DI".
            // An unknown code starting with D, such as "DX", gives "Customer Tran (DX)", while
            // "XY" gives "Transaction (XY)".
            var normalizedCode = (code ?? string.Empty).Trim().ToUpperInvariant();
            return normalizedCode switch
            {
                "DI" => "Customer Invoice",
                "DC" => "Credit Note",
                "DD" => "Debit Note",
                "DE" => "Customer Payment / Receipt",
                "DP" => "Customer Payment",
                "DR" => "Customer Receipt",
                "DJ" => "Debtors Journal",
                "DZ" => "Customer Settlement Discount",
                "DB" => "Customer Bad Debt Write-Off",
                "CB" => "Bad Debt / Write-Off",
                "CZ" => "Settlement Discount",
                _ => normalizedCode.StartsWith("D") ? "Customer Tran (" + normalizedCode + ")" : "Transaction (" + normalizedCode + ")"
            };
        }

        private static int GetPriorPeriod(int currentPeriod, int monthsBack)
        {
            // Valid YYYYMM periods step back through DateTime so year boundaries roll over: 202401
            // with monthsBack 2 becomes November 2023, returned as 202311.
            if (currentPeriod >= 190000 && currentPeriod <= 210000)
            {
                var year = currentPeriod / 100;
                var month = currentPeriod % 100;
                if (month >= 1 && month <= 12)
                {
                    var prior = new DateTime(year, month, 1).AddMonths(-monthsBack);
                    return (prior.Year * 100) + prior.Month;
                }
            }

            // For anything that is not YYYYMM, this is plain integer subtraction with no calendar
            // logic.
            return currentPeriod - monthsBack;
        }

        /// <summary>
        /// Returns an empty list for blank input, otherwise a list holding only the trimmed code,
        /// which the resolver merges into Accounts.
        /// </summary>
        private static List<string> GetAccountAliases(string accountCode)
        {
            var aliases = new List<string>();
            if (string.IsNullOrWhiteSpace(accountCode))
            {
                return aliases;
            }

            var trimmed = accountCode.Trim();
            aliases.Add(trimmed);
            return aliases;
        }

        /// <summary>
        /// Shared resolver for customer, linked customer, and linked supplier account identity.
        ///
        /// SYSTEMTYPE semantics: SYSTEMTYPE= 0, not much is known (bank, capital, stock, etc). 
        /// SYSTEMTYPE = 1/2 is the diesel customer distribution range currently in live data. 
        /// SYSTEMTYPE = 3/4 is the petrol/LPG customer module range. 
        /// If either range is requested, we need this helper to explicitly translate the linkage instead of assuming the requested type is correct.
        /// </summary>
        private async Task<CustomerAccountScope> ResolveCustomerAccountScopeAsync(IDbConnection conn, string debCode, int? requestedSystemType, int? requestedCustomerType = null)
        {
            // The code is trimmed once here, and every later query uses this trimmed value as
            // @DebCode.
            var scope = new CustomerAccountScope
            {
                OriginalDebCode = (debCode ?? string.Empty).Trim()
            };

            // For a blank code the scope returns before any query, with only OriginalDebCode set
            // by this method.
            if (string.IsNullOrWhiteSpace(scope.OriginalDebCode))
            {
                return scope;
            }

            // TRIM on the column lets padded stored codes match the trimmed parameter, and LIMIT 1
            // keeps a single row when several match.
            const string infoSql = @"
                SELECT 
                    c.DEB_CODE AS DebCode,
                    COALESCE(c.DEB_NAME, '') AS DebName,
                    COALESCE(ci.DEB_TYPE, 0) AS DebType
                FROM clients c
                LEFT JOIN clients_info ci ON c.DEB_CODE = ci.DEB_CODE
                WHERE TRIM(c.DEB_CODE) = @DebCode
                LIMIT 1;";

            var info = await conn.QueryFirstOrDefaultAsync(infoSql, new { DebCode = scope.OriginalDebCode });

            if (info != null)
            {
                scope.DebName = Convert.ToString(info.DebName ?? string.Empty);
                // An explicit requestedCustomerType overrides the stored DEB_TYPE. A client with
                // no clients_info row reads as 0 through COALESCE.
                scope.DebType = requestedCustomerType ?? Convert.ToInt32(info.DebType ?? 0);
            }
            else
            {
                // Reached only when the code is not in clients, in which case it is looked up as a
                // supplier CRNUMBER in subgeneralinfo.
                const string linkedSql = @"
                    SELECT s.CRNUMBER AS CrNumber, COALESCE(s.CRNAME, '') AS CrName,
                           s.DieselLinkAccount, s.MaintenanceLinkAccount
                    FROM subgeneralinfo s
                    WHERE TRIM(s.CRNUMBER) = @DebCode
                    LIMIT 1;";

                var linked = await conn.QueryFirstOrDefaultAsync(linkedSql, new { DebCode = scope.OriginalDebCode });
                if (linked != null)
                {
                    scope.DebName = Convert.ToString(linked.CrName ?? string.Empty);
                    scope.LinkedCrNumber = Convert.ToString(linked.CrNumber ?? string.Empty);
                    // DebType priority runs as follows: the requested customer type first, then
                    // SYSTEMTYPE 2 maps to 1, and 3 or higher maps to 2. Any other value leaves
                    // DebType as the scope already holds it.
                    if (requestedCustomerType.HasValue)
                    {
                        scope.DebType = requestedCustomerType.Value;
                    }
                    else if (requestedSystemType == 2)
                    {
                        // SYSTEMTYPE=2 posting is only valid for a diesel direct customer account.
                        scope.DebType = 1;
                    }
                    else if (requestedSystemType >= 3)
                    {
                        scope.DebType = 2;
                    }

                    // DebType 1 selects DieselLinkAccount and DebType 2 selects
                    // MaintenanceLinkAccount. Any other DebType adds no link account.
                    string linkAccount = scope.DebType == 1 ? Convert.ToString(linked.DieselLinkAccount ?? string.Empty)
                        : scope.DebType == 2 ? Convert.ToString(linked.MaintenanceLinkAccount ?? string.Empty) : string.Empty;
                    if (!string.IsNullOrWhiteSpace(linkAccount))
                    {
                        scope.Accounts.Add(linkAccount.Trim());
                    }
                }
            }

            // The original code is added after any link account, and the case-insensitive check
            // stops a duplicate when the two are equal.
            var aliases = GetAccountAliases(scope.OriginalDebCode);
            foreach (var alias in aliases)
            {
                if (!scope.Accounts.Contains(alias, StringComparer.OrdinalIgnoreCase))
                {
                    scope.Accounts.Add(alias);
                }
            }

            // For DebType 1, a supplier whose DieselLinkAccount equals this code becomes
            // LinkedCrNumber and is also matched as an account. This can replace a CRNUMBER set by
            // the fallback lookup.
            if (scope.DebType == 1)
            {
                const string reverseLookupSql = @"
                    SELECT TRIM(s.CRNUMBER) AS CrNumber
                    FROM subgeneralinfo s
                    WHERE TRIM(s.DieselLinkAccount) = @DebCode
                    LIMIT 1;";

                var linkedCr = await conn.ExecuteScalarAsync<string?>(reverseLookupSql, new { DebCode = scope.OriginalDebCode });
                if (!string.IsNullOrWhiteSpace(linkedCr))
                {
                    scope.LinkedCrNumber = linkedCr.Trim();
                    if (!scope.Accounts.Contains(scope.LinkedCrNumber, StringComparer.OrdinalIgnoreCase))
                    {
                        scope.Accounts.Add(scope.LinkedCrNumber);
                    }
                }

                // A positive requested SYSTEMTYPE gives a parameterised filter, so the caller must
                // bind @SystemType from EffectiveSystemType. Zero or null falls through to the
                // fixed filter below.
                if (requestedSystemType.HasValue && requestedSystemType.Value > 0)
                {
                    scope.EffectiveSystemType = requestedSystemType.Value;
                    scope.SystemFilterAudit = "a.SYSTEMTYPE = @SystemType";
                    scope.SystemFilterUnall = "u.SYSTEMTYPE = @SystemType";
                }
                else
                {
                    // Diesel linked account: force SYSTEMTYPE=2, bypass DEB_TYPE mismatch on clients_info
                    scope.EffectiveSystemType = 2;
                    scope.SystemFilterAudit = "a.SYSTEMTYPE = 2";
                    scope.SystemFilterUnall = "u.SYSTEMTYPE = 2";
                }
            }
            else if (scope.DebType == 2)
            {
                // This mirrors the diesel branch but matches on MaintenanceLinkAccount.
                const string reverseLookupSql = @"
                    SELECT TRIM(s.CRNUMBER) AS CrNumber
                    FROM subgeneralinfo s
                    WHERE TRIM(s.MaintenanceLinkAccount) = @DebCode
                    LIMIT 1;";

                var linkedCr = await conn.ExecuteScalarAsync<string?>(reverseLookupSql, new { DebCode = scope.OriginalDebCode });
                if (!string.IsNullOrWhiteSpace(linkedCr))
                {
                    scope.LinkedCrNumber = linkedCr.Trim();
                    if (!scope.Accounts.Contains(scope.LinkedCrNumber, StringComparer.OrdinalIgnoreCase))
                    {
                        scope.Accounts.Add(scope.LinkedCrNumber);
                    }
                }

                // The same requested-SYSTEMTYPE rule applies here as in the diesel branch.
                if (requestedSystemType.HasValue && requestedSystemType.Value > 0)
                {
                    scope.EffectiveSystemType = requestedSystemType.Value;
                    scope.SystemFilterAudit = "a.SYSTEMTYPE = @SystemType";
                    scope.SystemFilterUnall = "u.SYSTEMTYPE = @SystemType";
                }
                else
                {
                    // Petrol maintenance linked account: any petrol SYSTEMTYPE (3, 4+), bypass strict DEB_TYPE matching
                    scope.EffectiveSystemType = null;
                    scope.SystemFilterAudit = "a.SYSTEMTYPE >= 3";
                    scope.SystemFilterUnall = "u.SYSTEMTYPE >= 3";
                }
            }
            else
            {
                // For any other DebType, including 0, the only filter comes from a positive
                // requested SYSTEMTYPE.
                if (requestedSystemType.HasValue && requestedSystemType.Value > 0)
                {
                    scope.EffectiveSystemType = requestedSystemType.Value;
                    scope.SystemFilterAudit = "a.SYSTEMTYPE = @SystemType";
                    scope.SystemFilterUnall = "u.SYSTEMTYPE = @SystemType";
                }
                else
                {
                    scope.EffectiveSystemType = null;
                    // Empty fragments mean no SYSTEMTYPE restriction, so callers must skip the
                    // clause rather than append an empty condition.
                    scope.SystemFilterAudit = "";
                    scope.SystemFilterUnall = "";
                }
            }

            // Accounts holds at least the trimmed original code here, since only a blank code
            // returns earlier.
            return scope;
        }
    }
}
