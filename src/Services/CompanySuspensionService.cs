using System;
using Thread_Tasks = System.Threading.Tasks;
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using Microsoft.Extensions.Logging;

namespace Talnomex.Dashboard.Backend.Services
{
    /// <summary>
    /// Decides whether a company database is suspended by looking it up in the shared
    /// dbserverconfig table on the "stdbserver" connection.
    /// </summary>
    public class CompanySuspensionService : ICompanySuspensionService
    {
        private readonly DbConnectionFactory _dbConnectionFactory;
        private readonly ILogger<CompanySuspensionService> _logger;

        /// <summary>
        /// Returned as the error text whenever a suspension is detected; an empty string is
        /// returned otherwise.
        /// </summary>
        public const string SuspensionErrorMessage = "Please contact Talnomex Support for Assistance. The account was suspended.";

        public CompanySuspensionService(DbConnectionFactory dbConnectionFactory, ILogger<CompanySuspensionService> logger)
        {
            _dbConnectionFactory = dbConnectionFactory;
            _logger = logger;
        }

        public async Thread_Tasks.Task<bool> IsCompanySuspendedAsync(string? companyDb = null)
        {
            var (isSuspended, _, _) = await CheckSuspensionAsync(companyDb);
            return isSuspended;
        }

        public async Thread_Tasks.Task<(bool IsSuspended, string? AccountName, string ErrorMessage)> CheckSuspensionAsync(string? companyDb = null)
        {
            try
            {
                // A blank or whitespace argument falls back to the factory's current database
                // name.
                var targetDb = !string.IsNullOrWhiteSpace(companyDb) ? companyDb.Trim() : _dbConnectionFactory.DatabaseName;

                // Removes every "demo", in any case, so a demo database matches its live entry,
                // e.g. "AcmeDemo_db" becomes "Acme_db".
                var cleanDb = targetDb.Replace("demo", "", StringComparison.OrdinalIgnoreCase);

                using var conn = _dbConnectionFactory.CreateConnectionForDatabase("stdbserver");
                // The ORDER BY prefers an exact match on the given name, then on the cleaned name,
                // then the looser LIKE match, and LIMIT 1 keeps only the first. The LEFT JOIN
                // keeps config rows that have no customer.
                var authRecord = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT 
                        d.suspended AS Suspended, 
                        c.accountname AS AccountName, 
                        d.`database` AS DatabaseName, 
                        d.databasename AS DbConfigName
                    FROM dbserverconfig d
                    LEFT JOIN customers c ON d.customeraccount = c.accountno
                    WHERE d.`database` = @TargetDb 
                       OR d.databasename = @TargetDb
                       OR d.`database` = @CleanDb
                       OR d.databasename = @CleanDb
                       OR @TargetDb LIKE CONCAT('%', REPLACE(d.`database`, '_db', ''), '%')
                    ORDER BY (d.`database` = @TargetDb OR d.databasename = @TargetDb) DESC,
                             (d.`database` = @CleanDb OR d.databasename = @CleanDb) DESC
                    LIMIT 1;",
                    new { TargetDb = targetDb, CleanDb = cleanDb });

                // An unregistered database is reported as not suspended.
                if (authRecord == null)
                {
                    _logger.LogInformation("Company DB '{TargetDb}' not explicitly registered in stdbserver.dbserverconfig. Permitting access.", targetDb);
                    return (false, null, string.Empty);
                }

                // A NULL suspended column counts as "N".
                string suspendedFlag = (string)(authRecord.Suspended?.ToString()) ?? "N";
                string accountName = (string)(authRecord.AccountName?.ToString()) ?? string.Empty;

                // Either the flag "Y" (trimmed, any case) or an account name containing
                // "SUSPENDED" marks the company suspended.
                var isSuspended = string.Equals(suspendedFlag.Trim(), "Y", StringComparison.OrdinalIgnoreCase)
                                  || accountName.IndexOf("SUSPENDED", StringComparison.OrdinalIgnoreCase) >= 0;

                if (isSuspended)
                {
                    _logger.LogWarning("Login rejected: Company DB '{TargetDb}' (Account: '{AccountName}') is suspended in stdbserver (flag: '{SuspendedFlag}').",
                        targetDb, accountName, suspendedFlag);
                    
                    return (true, accountName, SuspensionErrorMessage);
                }

                return (false, accountName, string.Empty);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to check company suspension in stdbserver for {CompanyDb}. Defaulting to not suspended.", companyDb);
                return (false, null, string.Empty);
            }
        }
    }
}
