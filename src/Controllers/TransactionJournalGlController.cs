/*
 * Serves a general-ledger transaction journal report over HTTP. It reads customer loads,
 * subcontractor loads, diesel orders and both sides of wash-bay orders from the operational
 * database. Each transaction gets a GL code from a tiered rule chain (A to E), and the result
 * comes back either as filtered, sorted, paged rows with a summary or as a CSV. The data and
 * export actions both call LoadAndProcessJournalRowsAsync and then apply the same in-memory
 * filters. The data action also fetches per-account trial-balance totals for the period from an
 * external SQL Server ledger, or from an HTTP bridge if that fails, so ComputeSummary can show
 * both sets of figures side by side per GL code. GL codes use the '>' separator from
 * NormalizeGlCode everywhere, so journal rows, dropdown codes and trial-balance rows all key on
 * the same text.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;
using Microsoft.Data.SqlClient;
using System.Net.Http;
using System.Text.Json;

namespace Talnomex.Dashboard.Backend.Controllers
{
    /// <summary>
    /// The two Route attributes expose the same three actions (lookups, data, export) under both
    /// prefixes, so a change to an action's template changes both URLs.
    /// </summary>
    [ApiController]
    [Route("api/reports/transaction-journal-gl")]
    [Route("api/management-reports/transaction-journal-gl")]
    public class TransactionJournalGlController : ControllerBase
    {
        /// <summary>
        /// Creates connections to the operational database. Each action opens its own connection
        /// and disposes it with a using declaration.
        /// </summary>
        private readonly DbConnectionFactory _dbConnectionFactory;
        /// <summary>
        /// Used only by the trial-balance fallback to build a short-timeout client for the bridge
        /// endpoint.
        /// </summary>
        private readonly IHttpClientFactory _httpClientFactory;
        /// <summary>
        /// Supplies the EvolutionSettings connection values and the ExternalApis:EvolutionBridge
        /// base address. GetData also reads it to label the summary.
        /// </summary>
        private readonly IConfiguration _configuration;

        /// <summary>
        /// Only stores the injected services. No work or validation happens at construction.
        /// </summary>
        public TransactionJournalGlController(DbConnectionFactory dbConnectionFactory, IHttpClientFactory httpClientFactory, IConfiguration configuration)
        {
            _dbConnectionFactory = dbConnectionFactory;
            _httpClientFactory = httpClientFactory;
            _configuration = configuration;
        }

        // Translation helper for slash separators to Sage >
        private static string NormalizeGlCode(string? glCode)
        {
            // Blank or null input becomes "" rather than null, so callers can chain string calls
            // on the result. Only '/' is translated, e.g. " 2000/100 " becomes "2000>100"; any
            // other separator passes through unchanged.
            if (string.IsNullOrWhiteSpace(glCode)) return "";
            return glCode.Trim().Replace('/', '>');
        }

        // Standard Sage Evolution Chart of Accounts descriptions mapping
        private static readonly Dictionary<string, string> SageChartOfAccounts = new(StringComparer.OrdinalIgnoreCase)
        {
            // 1000 Series - Loads - Customers
            { "1000>100", "Customers - External" }, { "1000/100", "Customers - External" }, { "1000>150", "Subcontractor - External" }, { "1000/150", "Subcontractor - External" }, { "1000>200", "Subcontractor - I/Co  - ALLEVIO - Carriers CC" }, { "1000>250", "Subcontractor - I/Co  - ALLEVIO - Core" }, { "1000>300", "Subcontractor - I/Co  -  ALLEVIO - Cargo" }, { "1000>350", "Subcontractor - I/Co  - ALLEVIO - Max" }, { "1000>400", "Subcontractor - I/Co  - ALLEVIO - Energy (Tank 360)" }, { "1000>450", "Subcontractor - I/Co  - ALLEVIO Yellow" }, { "1000>500", "Subcontractor - I/Co  - BJN" }, { "1000>550", "Subcontractor - I/Co  - ALLEVIO Connect" }, { "1000>600", "Subcontractor - I/Co  -  ALLEVIO  Africa" }, { "1000>650", "Subcontractor - I/Co  - ALLEVIO Carriers (Pty)Ltd" }, { "1000>700", "Subcontractor - I/Co  - ALLEVIO - I/co -Other1" },
            
            // 1100 Series - Loads - Income
            { "1100>100", "Customers - External" }, { "1100>150", "Subcontractor - External" }, { "1100>200", "I/Co -ALLEVIO - Carriers CC" }, { "1100>250", "I/Co -ALLEVIO - Core" }, { "1100>300", "I/Co -ALLEVIO - Cargo" }, { "1100>350", "I/Co -ALLEVIO - Max" }, { "1100>400", "I/Co - ALLEVIO Energy (Tank 360)" }, { "1100>450", "I/Co  -ALLEVIO Yellow" }, { "1100>500", "I/Co  - BJN" }, { "1100>550", "I/Co -ALLEVIO - Connect" }, { "1100>600", "I/Co -ALLEVIO  - Africa" }, { "1100>650", "I/Co -ALLEVIO Carriers (Pty)Ltd" }, { "1100>700", "I/Co -ALLEVIO - I/co -Other1" }, { "1100>750", "I/Co -ALLEVIO - I/co -Fuel Base" }, { "1100>800", "I/Co -ALLEVIO - I/co -ALLEVIO - Technical" }, { "1100>850", "I/Co -ALLEVIO - I/co -Solbevex Investments" }, { "1100>900", "I/Co -Solbevex Truck & Trailer" }, { "1100>950", "I/Co -Eldator" },

            // 1400 Series - Diesel - Subs
            { "1400>150", "Subcontractor - External" }, { "1400>350", "I/Co -ALLEVIO - Max" }, { "1400>500", "I/Co  - BJN" }, { "1400>550", "I/Co -ALLEVIO - Connect" },

            // 1500 Series - Wash bays - Subs
            { "1500>150", "Subcontractor - External" },

            // 1600 Series - Wash bays - Income
            { "1600>100", "Revenue - Wash bay" }, { "1600/100", "Revenue - Wash bay" }, { "1600>200", "Revenue - Sleep over" }, { "1600>300", "Revenue - Claims" }, { "1600>400", "Revenue - Parking" }, { "1600>500", "Revenue - Other income" }, { "1600>600", "Revenue - Other 1" }, { "1600>700", "Revenue - Other 2" },

            // 2000 Series - Own Fleet Expense
            { "2000>100", "Own fleet -Diesel" }, { "2000/100", "Own fleet -Diesel" }, { "2000>105", "Own fleet -Repairs and maintenance" }, { "2000/105", "Own fleet -Repairs and maintenance" }, { "2000>110", "Own fleet -Tyres" }, { "2000/110", "Own fleet -Tyres" }, { "2000>115", "Own fleet -Toll fees" }, { "2000/115", "Own fleet -Toll fees" }, { "2000>120", "Own fleet -Breakdowns" }, { "2000/120", "Own fleet -Breakdowns" }, { "2000>125", "Own fleet -Fines" }, { "2000/125", "Own fleet -Fines" }, { "2000>130", "Own fleet -Tracking" }, { "2000/130", "Own fleet -Tracking" }, { "2000>135", "Own fleet -Wash bays" }, { "2000/135", "Own fleet -Wash bays" }, { "2000>140", "Own fleet -Other variable cost 1" }, { "2000>145", "Own fleet -Other variable cost 2" },
            
            // 2000 Series - Subcontractor Fleet Cost
            { "2000>150", "Subcontractor - External" }, { "2000/150", "Subcontractor - External" }, { "2000>200", "Subcontractor - I/Co  - ALLEVIO - Carriers CC" }, { "2000>250", "Subcontractor - I/Co  - ALLEVIO - Core" }, { "2000>300", "Subcontractor - I/Co  -  ALLEVIO - Cargo" }, { "2000>350", "Subcontractor - I/Co  - ALLEVIO - Max" }, { "2000>400", "Subcontractor - I/Co  - ALLEVIO - Energy (Tank 360)" }, { "2000>450", "Subcontractor - I/Co  - ALLEVIO Yellow" }, { "2000>500", "Subcontractor - I/Co  - BJN" }, { "2000>550", "Subcontractor - I/Co  - ALLEVIO Connect" }, { "2000>600", "Subcontractor - I/Co  -  ALLEVIO  Africa" }, { "2000>650", "Subcontractor - I/Co  - ALLEVIO Carriers (Pty)Ltd" }, { "2000>700", "Subcontractor - I/Co  - ALLEVIO - I/co -Other1" },
            
            // 2000 Series - Claims Cost
            { "2000>800", "Cost - Claims  (Connect)" }, { "2000>820", "Cost - Diesel   (Connect)" }, { "2000>840", "Cost -Loads  (Connect)" }, { "2000>860", "Cost - Maintenance Cost  (Connect)" }, { "2000>880", "Cost -Parking Cost  (Connect)" }, { "2000>900", "Cost -Washbay Cost  (Connect)" },
            
            // 3000 Series - Staff and Admin Expenses
            { "3000>340", "Rental - Trailers - External" }, { "3000>700", "Driver-  salaries" }, { "3000>800", "Insurance - Fleet" }, { "3000>840", "Licences &  permits" },
            
            // 4000+ Series - Admin/Overheads
            { "4000", "Accounting Fees" }, { "4010", "Accommodation" }, { "4030", "Audit fees - Other" }, { "4080", "Branding vehicles" }, { "4090", "Claims" }, { "4130", "Computer expenses" }, { "4140", "Courier cost" }, { "4270", "Entertainment" }, { "4300", "Gas expenses" }, { "4310", "General Expenses" }, { "4350", "Insurance - Excess" }, { "4380", "Interest  -Bank Overdraft" }, { "4440", "Internet cost" }, { "4510", "Office expenses" }, { "4530", "Printing and Stationary" }, { "4550", "Protective clothing" }, { "4580", "Rental - Houses" }, { "4600", "Repairs & Maint." }, { "4620", "Safety" }, { "4630", "Salaries - Admin" }, { "4780", "Security" }, { "4790", "Staff welfare" }, { "4820", "Stationary" }, { "4830", "Statutory expenses" }, { "4840", "Workshop expenses" }, { "4850", "Telephone" }, { "4930", "Water expenses" },
            
            // 6000 Series - Stock Accounts
            { "6530", "Stock - Diesel - ALLEVIO Yard" }, { "6550", "Stock - Diesel - Depot 6" },
            
            // 7000/8000 Series - Balance Accounts
            { "7000", "Trade Receivables - External  (Control acc)" }, { "7400", "Revenue Accrual - Sub-Contractor  (Connect)" }, { "7420", "Staff Loans" }, { "7600", "Petty cash - 1" }, { "8000", "Trade Payables - External  (Control acc)" }, { "8820", "Clearing acc - Insurance" }, { "8940", "VAT - Output" }, { "8960", "VAT - Input" }
        };

        /// <summary>
        /// Resolves a display name in a fixed order: a usable database description first, then the
        /// chart dictionary (normalized code, then raw trimmed code), then a prefix guess, then a
        /// generic label. The dictionary above is built with collection-initializer Add calls, so
        /// adding a duplicate key to it would throw when the class is first used. Example:
        /// ("2000/137", null) normalizes to "2000&gt;137", which is not in the chart under either
        /// form, so the "2000" prefix gives "Direct Expense / Cost".
        /// </summary>
        private static string GetGlDescription(string glCode, string? dbDesc = null)
        {
            // These three texts are placeholders rather than real descriptions. "General Ledger
            // Account" is this method's own last fallback and "Unmapped" is the journal's unmapped
            // label. Rejecting them means a code described once can be described again from the
            // chart instead of keeping the placeholder.
            if (!string.IsNullOrWhiteSpace(dbDesc) && 
                !dbDesc.Equals("Loads Revenue OwnFleet", StringComparison.OrdinalIgnoreCase) && 
                !dbDesc.Equals("General Ledger Account", StringComparison.OrdinalIgnoreCase) &&
                !dbDesc.Equals("Unmapped", StringComparison.OrdinalIgnoreCase))
            {
                // Only surrounding whitespace is removed. A real database description otherwise
                // wins over the chart even when the chart has an entry for the code.
                return dbDesc.Trim();
            }

            // The chart lists many codes in both '>' and '/' form. Looking up first by the
            // normalized code and then by the raw trimmed code lets either form match.
            string normalized = NormalizeGlCode(glCode);
            if (SageChartOfAccounts.TryGetValue(normalized, out var name)) return name;
            if (SageChartOfAccounts.TryGetValue(glCode.Trim(), out var name2)) return name2;

            // The prefix checks run in order and the first match wins. They only apply when the
            // exact code is absent from the chart, e.g. "1000>999" gives "Revenue - Loads" and
            // "6599" gives "Stock - Diesel Depot".
            if (normalized.StartsWith("1000")) return "Revenue - Loads";
            if (normalized.StartsWith("1100")) return "Revenue - Maintenance";
            if (normalized.StartsWith("1400")) return "Subcontractor - Diesel";
            if (normalized.StartsWith("1600")) return "Revenue - Wash bay";
            if (normalized.StartsWith("2000")) return "Direct Expense / Cost";
            if (normalized.StartsWith("65")) return "Stock - Diesel Depot";

            // Any code that matches nothing ends here, including "" and "(Unmapped)". This is also
            // one of the texts rejected at the top, so it is never kept as a database description.
            return "General Ledger Account";
        }

        /// <summary>
        /// One trial-balance line per GL account. Dapper fills it from the SQL column aliases,
        /// which match these property names, or the bridge loop builds it by hand. In both paths
        /// NetBalance is debit minus credit.
        /// </summary>
        public class SageEvoBalanceRecord
        {
            public string GlCode { get; set; } = string.Empty;
            public string GlDescription { get; set; } = string.Empty;
            /// <summary>
            /// Number of posting rows aggregated for the account in the period. From the bridge
            /// this is taken from evolutionCount.
            /// </summary>
            public int TxnCount { get; set; }
            public decimal TotalDebit { get; set; }
            public decimal TotalCredit { get; set; }
            /// <summary>
            /// Debit minus credit, the opposite sign to the journal side's NetAllocation (credit
            /// minus debit) in ComputeSummary, so a revenue account shows a negative value here and
            /// a positive one there.
            /// </summary>
            public decimal NetBalance { get; set; }
        }

        // Helper to query Sage Evolution Trial Balance data with silent mock fallback
        private async Task<List<SageEvoBalanceRecord>> QuerySageEvolutionTrialBalanceAsync(int period)
        {
            // Tries the external SQL Server ledger first and the HTTP bridge second, swallowing
            // every error in both. The caller gets either the database rows, whatever the bridge
            // produced, or an empty list, and can tell the sources apart only by content.
            var results = new List<SageEvoBalanceRecord>();
            // Accepts only yyyymm values in the 2000–2099 range and returns empty without
            // contacting either source otherwise. The month is not checked: 202513 passes, the SQL
            // match (YEAR*100+MONTH can only end in 01–12) finds nothing, and the bridge is then
            // asked for tranPeriod=202513.
            if (period < 200001 || period > 209912) return results;

            // Any failure in this block (missing section, refused connection, query error) is
            // caught below and control continues to the bridge.
            try
            {
                // All four settings must be non-blank. If any one is missing the database step is
                // skipped without an attempt and the bridge is used.
                var evolutionSection = _configuration.GetSection("EvolutionSettings");
                var server = evolutionSection["Server"];
                var companyDb = evolutionSection["CompanyDatabase"];
                var username = evolutionSection["Username"];
                var password = evolutionSection["Password"];

                if (!string.IsNullOrWhiteSpace(server) && !string.IsNullOrWhiteSpace(companyDb) && 
                    !string.IsNullOrWhiteSpace(username) && !string.IsNullOrWhiteSpace(password))
                {
                    // ConnectTimeout is 3 seconds, which bounds only the connection attempt. The
                    // query itself runs with the default command timeout because none is passed to
                    // QueryAsync.
                    var sqlConnBuilder = new SqlConnectionStringBuilder
                    {
                        DataSource = server,
                        InitialCatalog = companyDb,
                        UserID = username,
                        Password = password,
                        TrustServerCertificate = true,
                        ConnectTimeout = 3
                    };

                    // The using declaration keeps the connection open until the method exits,
                    // including through the early return below.
                    using var sqlConn = new SqlConnection(sqlConnBuilder.ConnectionString);
                    await sqlConn.OpenAsync();

                    // Perform trial balance aggregation from PostGL
                    string tbSql = @"
                        SELECT 
                            LTRIM(RTRIM(a.Master_Sub_Account)) AS GlCode, 
                            LTRIM(RTRIM(COALESCE(a.Description, ''))) AS GlDescription, 
                            COUNT(p.AutoIdx) AS TxnCount,
                            SUM(COALESCE(p.Debit, 0)) AS TotalDebit, 
                            SUM(COALESCE(p.Credit, 0)) AS TotalCredit, 
                            SUM(COALESCE(p.Debit, 0) - COALESCE(p.Credit, 0)) AS NetBalance
                        FROM PostGL p
                        JOIN Accounts a ON p.AccountLink = a.AccountLink
                        WHERE (YEAR(p.TxDate) * 100 + MONTH(p.TxDate)) = @Period
                        GROUP BY a.Master_Sub_Account, a.Description
                        ORDER BY a.Master_Sub_Account";

                    // The query groups postings by account code and description for the requested
                    // month, with the month taken as YEAR*100+MONTH of TxDate (e.g. 2024-03-15
                    // gives 202403). Dapper maps the aliased columns straight onto
                    // SageEvoBalanceRecord.
                    var evoRows = await sqlConn.QueryAsync<SageEvoBalanceRecord>(tbSql, new { Period = period });
                    var list = evoRows.ToList();
                    // Only a non-empty result is returned. A successful query with no postings for
                    // the month still falls through to the bridge.
                    if (list.Count > 0)
                    {
                        return list;
                    }
                }
            }
            catch
            {
                // Silent fallback to mock API bridge
            }

            // Execute silent fallback mock API bridge
            try
            {
                // The timeout is set on a new client before its first request, which HttpClient
                // requires. Any timeout or transport error then ends up in the catch below.
                var client = _httpClientFactory.CreateClient();
                client.Timeout = TimeSpan.FromSeconds(3);
                // The bridge base address comes from ExternalApis:EvolutionBridge, and the period
                // is appended as the tranPeriod query value.
                var mockResp = await client.GetAsync($"{_configuration["ExternalApis:EvolutionBridge"]}/api/gl-accounts?tranPeriod={period}");
                // A non-success status code is not treated as an error. It just leaves the list
                // empty.
                if (mockResp.IsSuccessStatusCode)
                {
                    var mockJson = await mockResp.Content.ReadAsStringAsync();
                    using var doc = JsonDocument.Parse(mockJson);
                    // Only a JSON array root is read. Any other shape yields an empty list without
                    // an exception.
                    if (doc.RootElement.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var item in doc.RootElement.EnumerateArray())
                        {
                            // Each missing property falls back to "" or 0. A property that is
                            // present but has the wrong JSON type makes GetString, GetInt32 or
                            // GetDecimal throw, which ends the loop in the catch. Rows added
                            // before that point stay in the list and are returned.
                            var glCode = item.TryGetProperty("glCode", out var g1) ? g1.GetString() ?? "" : "";
                            var glDesc = item.TryGetProperty("glDescription", out var g2) ? g2.GetString() ?? "" : "";
                            var txnCount = item.TryGetProperty("evolutionCount", out var g3) ? g3.GetInt32() : 0;
                            var evolIncl = item.TryGetProperty("evolutionIncl", out var g4) ? g4.GetDecimal() : 0m;

                            // Map mock sign behavior to debit/credit balance buckets
                            decimal debit = 0m;
                            decimal credit = 0m;
                            // The bridge gives one signed amount per account, so the side is
                            // chosen from the code: codes starting with "1" are treated as income
                            // credits and everything else, including an empty code, as debits.
                            // Example: "1100>100" with 5000 becomes credit 5000 and NetBalance
                            // -5000. "2000>100" with 1200 becomes debit 1200 and NetBalance 1200.
                            // The amount's sign is kept as given.
                            if (glCode.StartsWith("1")) // Revenue (Income credits)
                            {
                                credit = evolIncl;
                            }
                            else // Expense / Asset / Liability / Balance
                            {
                                debit = evolIncl;
                            }

                            results.Add(new SageEvoBalanceRecord
                            {
                                GlCode = glCode,
                                GlDescription = glDesc,
                                TxnCount = txnCount,
                                TotalDebit = debit,
                                TotalCredit = credit,
                                NetBalance = debit - credit
                            });
                        }
                    }
                }
            }
            catch
            {
                // Silent fallback result is empty if both fail
            }

            // The list is empty when both sources fail, and may be partial when the bridge loop
            // was cut short by a bad item.
            return results;
        }

        // Lookups for filter sets
        [HttpGet("lookups")]
        public async Task<IActionResult> GetLookups()
        {
            // Builds the three dropdown sets for the report's filters: periods, GL accounts and
            // cost groups. Any failure becomes a 500 carrying the exception message.
            try
            {
                // The catalog queries below use DATABASE() and LIMIT, so this connection is
                // expected to be a MySQL-dialect server, unlike the SQL Server ledger used for the
                // trial balance.
                using var connection = _dbConnectionFactory.CreateConnection();
                
                // Determine actual period column and table
                string periodTable = "tranperiods";
                // Defaults to a column with the same name as the table. This stays in effect if
                // column discovery below finds nothing.
                string periodCol = "tranperiods";
                
                // Checks for the period table only within the current schema.
                var existsTperiods = await connection.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM information_schema.TABLES WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'tranperiods'");
                // Falls back to the singular table name only when the plural one is absent. If
                // neither exists, periodTable stays "tranperiods" and the period query later
                // fails, ending in the 500 response.
                if (existsTperiods == 0)
                {
                    var existsTperiod = await connection.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM information_schema.TABLES WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'tranperiod'");
                    if (existsTperiod > 0)
                    {
                        periodTable = "tranperiod";
                    }
                }

                // Picks one column that either has "period" in its name or is an integer type,
                // preferring the exact names tranperiods, tranperiod or period, and otherwise
                // taking the earliest by position. Example: columns (id int, tranperiod int) rank
                // tranperiod first. Columns (id int, period_label text) give id, because neither
                // is an exact name and id comes first.
                var colCheckSql = $@"
                    SELECT COLUMN_NAME 
                    FROM information_schema.COLUMNS 
                    WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = '{periodTable}' 
                      AND (COLUMN_NAME LIKE '%period%' OR DATA_TYPE IN ('int', 'bigint', 'mediumint', 'smallint'))
                    ORDER BY CASE WHEN COLUMN_NAME IN ('tranperiods', 'tranperiod', 'period') THEN 0 ELSE 1 END, ORDINAL_POSITION
                    LIMIT 1";
                
                // A null or empty result keeps the default column name set above.
                var discoveredCol = await connection.ExecuteScalarAsync<string>(colCheckSql);
                if (!string.IsNullOrEmpty(discoveredCol))
                {
                    periodCol = discoveredCol;
                }

                // 1. Availability Periods
                var periodsSql = $@"
                    SELECT DISTINCT {periodCol} AS Period
                    FROM {periodTable}
                    WHERE {periodCol} IS NOT NULL AND {periodCol} >= 200001 AND {periodCol} <= 209912
                    ORDER BY {periodCol} DESC";
                
                // Values outside 200001–209912 and nulls are already excluded by the SQL. The rows
                // are distinct and ordered newest first, and each value must convert to int.
                var distinctPeriods = await connection.QueryAsync<int>(periodsSql);

                var periods = new List<TransactionJournalPeriodOptionDto>();
                // The current period comes from the server's local date, e.g. 2024-03-18 gives
                // 202403, which is the one option flagged as current.
                var currentPeriodVal = DateTime.Today.Year * 100 + DateTime.Today.Month;
                foreach (var p in distinctPeriods)
                {
                    var year = p / 100;
                    var month = p % 100;
                    // A value whose last two digits are not 1–12 (e.g. 202413) passes the SQL
                    // range but is dropped here, because building the DateTime for the label would
                    // otherwise throw.
                    if (month >= 1 && month <= 12)
                    {
                        // baseDate is only used to format the label, so 202403 becomes "March 2024
                        // (202403)". The month name follows the server's current culture, and
                        // TransactionCount is not computed here.
                        var baseDate = new DateTime(year, month, 1);
                        bool isCurrentSystemPeriod = (p == currentPeriodVal);
                        periods.Add(new TransactionJournalPeriodOptionDto
                        {
                            Period = p,
                            Year = year,
                            Month = month,
                            TransactionCount = 0,
                            Label = isCurrentSystemPeriod 
                                ? $"{baseDate:MMMM yyyy} ({p}) (Current)" 
                                : $"{baseDate:MMMM yyyy} ({p})",
                            IsCurrent = isCurrentSystemPeriod
                        });
                    }
                }

                // 2. Load GL Accounts for dropdown
                var glSql = @"SELECT GLCODE as GlCode, COALESCE(GLDESCRIPTION, '') as GlDescription, COALESCE(SUSPENDED, 'N') as Suspended FROM glaccounts ORDER BY GLCODE ASC";
                // The GL account list is materialized so each item can be edited in place before
                // it is serialized.
                var glAccounts = (await connection.QueryAsync<GlAccountLookupDto>(glSql)).ToList();
                foreach (var acc in glAccounts)
                {
                    // Normalizing here gives the dropdown the same '>' form that journal rows
                    // carry, because GetData's GL filter is a plain case-insensitive equality
                    // against the row codes.
                    acc.GlCode = NormalizeGlCode(acc.GlCode);
                    // The stored description is kept unless it is blank or a placeholder.
                    // Otherwise the chart or prefix rules supply one for the normalized code.
                    acc.GlDescription = GetGlDescription(acc.GlCode, acc.GlDescription);
                }

                // 3. Load Cost Groups for dropdown
                var cgSql = @"SELECT CODE as Code, DESCRIPTION as Description FROM costgroups ORDER BY DESCRIPTION ASC";
                // Cost groups are returned as dynamic rows, so the JSON field names follow the
                // Code and Description aliases in the SQL.
                var costGroups = (await connection.QueryAsync<dynamic>(cgSql)).ToList();

                return Ok(new TransactionJournalLookupsDto
                {
                    Periods = periods,
                    GlAccounts = glAccounts,
                    CostGroups = costGroups
                });
            }
            catch (Exception ex)
            {
                // Every failure, including a missing period table or column, produces this
                // response, with the raw exception message in the error field.
                return StatusCode(500, new { error = "Failed to load lookups: " + ex.Message });
            }
        }

        // Main data query processor
        [HttpGet("data")]
        public async Task<IActionResult> GetData(
            [FromQuery] int? period,
            [FromQuery] DateTime? fromDate,
            [FromQuery] DateTime? toDate,
            [FromQuery] int? systemType,
            [FromQuery] int? fleetType,
            [FromQuery] string? glCode,
            [FromQuery] string? mappingStatus,
            [FromQuery] string? search,
            [FromQuery] int page = 1,
            [FromQuery] int pageSize = 50,
            [FromQuery] string? sortBy = "date",
            [FromQuery] string? sortDir = "desc")
        {
            // Pipeline order: load every processed row for the date window, filter in memory,
            // compute the summary over the filtered set, then sort and page. Totals and GL
            // summaries therefore follow the filters but are not limited to the returned page.
            try
            {
                // Query all mapped journal rows from database
                var allRows = await LoadAndProcessJournalRowsAsync(period, fromDate, toDate);

                // Apply dynamic in-memory filters
                var filteredQuery = allRows.AsEnumerable();

                // A missing or non-positive systemType applies no filter. The journal queries emit
                // 1 (loads), 2 (diesel) and 7 (wash bays).
                if (systemType.HasValue && systemType.Value > 0)
                {
                    filteredQuery = filteredQuery.Where(r => r.SystemType == systemType.Value);
                }

                // FleetType is 1 for own fleet and 2 for subcontractors as set in the SQL. Zero or
                // less means no filter.
                if (fleetType.HasValue && fleetType.Value > 0)
                {
                    filteredQuery = filteredQuery.Where(r => r.FleetType == fleetType.Value);
                }

                // GL filtering is an exact, case-insensitive match on the trimmed input against
                // each row's normalized code, not a prefix or substring match.
                if (!string.IsNullOrWhiteSpace(glCode))
                {
                    string cleanGl = glCode.Trim().ToUpperInvariant();
                    filteredQuery = filteredQuery.Where(r => r.GlCode.ToUpperInvariant() == cleanGl);
                }

                // The status is compared case-insensitively. Any value other than all, mapped or
                // unmapped applies no filter.
                if (!string.IsNullOrWhiteSpace(mappingStatus) && mappingStatus.ToLowerInvariant() != "all")
                {
                    if (mappingStatus.ToLowerInvariant() == "mapped")
                    {
                        filteredQuery = filteredQuery.Where(r => r.IsMapped);
                    }
                    else if (mappingStatus.ToLowerInvariant() == "unmapped")
                    {
                        filteredQuery = filteredQuery.Where(r => !r.IsMapped);
                    }
                }

                // Search matches a lowercased substring across nine text fields and skips null
                // fields. A row qualifies if any one field contains the text.
                if (!string.IsNullOrWhiteSpace(search))
                {
                    string s = search.Trim().ToLowerInvariant();
                    filteredQuery = filteredQuery.Where(r =>
                        (r.DocNo != null && r.DocNo.ToLowerInvariant().Contains(s)) ||
                        (r.OrderNo != null && r.OrderNo.ToLowerInvariant().Contains(s)) ||
                        (r.AccountNo != null && r.AccountNo.ToLowerInvariant().Contains(s)) ||
                        (r.AccountName != null && r.AccountName.ToLowerInvariant().Contains(s)) ||
                        (r.RegNo != null && r.RegNo.ToLowerInvariant().Contains(s)) ||
                        (r.FleetNo != null && r.FleetNo.ToLowerInvariant().Contains(s)) ||
                        (r.GlCode != null && r.GlCode.ToLowerInvariant().Contains(s)) ||
                        (r.GlDescription != null && r.GlDescription.ToLowerInvariant().Contains(s)) ||
                        (r.GlSource != null && r.GlSource.ToLowerInvariant().Contains(s))
                    );
                }

                // The filter chain is materialized once here because it is enumerated several
                // times afterwards: for the summary, for sorting and for the count.
                var finalRows = filteredQuery.ToList();

                // Load Sage Evolution TB balances mapped by GL code
                var sageEvo = new List<SageEvoBalanceRecord>();
                // Trial-balance data is fetched only for a positive period. Date-range and
                // default-window requests get an empty list, so the summary reports no external
                // ledger data.
                if (period.HasValue && period.Value > 0)
                {
                    sageEvo = await QuerySageEvolutionTrialBalanceAsync(period.Value);
                }

                // Resolve the Sage company name for the summary label
                var evolutionSection = _configuration.GetSection("EvolutionSettings");
                // The label prefers the configured CompanyDatabase name. A second
                // operational-database connection is opened only when that setting is blank, to
                // read the first companyinfo row's name.
                var evoDbName = evolutionSection["CompanyDatabase"];
                if (string.IsNullOrWhiteSpace(evoDbName))
                {
                    using var evoConn = _dbConnectionFactory.CreateConnection();
                    evoDbName = await evoConn.QueryFirstOrDefaultAsync<string>("SELECT COMPANYNAME FROM companyinfo LIMIT 1");
                }
                // When neither source yields a name, the summary label is "General Ledger", which
                // is also ComputeSummary's default.
                string evoCompanyLabel = !string.IsNullOrWhiteSpace(evoDbName) ? $"Sage Evolution ({evoDbName.Trim()})" : "General Ledger";

                // Compute aggregated summaries and GL account allocations
                var summary = ComputeSummary(finalRows, sageEvo, evoCompanyLabel);

                // Sorting on final rows
                var orderedRows = (sortBy?.ToLowerInvariant()) switch
                {
                    "date" => sortDir?.ToLowerInvariant() == "asc" ? finalRows.OrderBy(r => r.Date) : finalRows.OrderByDescending(r => r.Date),
                    "docno" => sortDir?.ToLowerInvariant() == "asc" ? finalRows.OrderBy(r => r.DocNo) : finalRows.OrderByDescending(r => r.DocNo),
                    "system" => sortDir?.ToLowerInvariant() == "asc" ? finalRows.OrderBy(r => r.SystemName) : finalRows.OrderByDescending(r => r.SystemName),
                    "amountexcl" => sortDir?.ToLowerInvariant() == "asc" ? finalRows.OrderBy(r => r.AmountExcl) : finalRows.OrderByDescending(r => r.AmountExcl),
                    "amountincl" => sortDir?.ToLowerInvariant() == "asc" ? finalRows.OrderBy(r => r.AmountIncl) : finalRows.OrderByDescending(r => r.AmountIncl),
                    "glcode" => sortDir?.ToLowerInvariant() == "asc" ? finalRows.OrderBy(r => r.GlCode) : finalRows.OrderByDescending(r => r.GlCode),
                    _ => finalRows.OrderByDescending(r => r.Date).ThenByDescending(r => r.DocNo)
                };

                // Pagination
                int totalRows = finalRows.Count;
                // Sorting in the switch above is deferred and runs during the Skip/Take below. An
                // unknown or null sortBy uses date then DocNo, both descending, and any sortDir
                // other than "asc" sorts descending. Page size defaults to 50 when zero or
                // negative and is capped at 500.
                int pSize = pageSize <= 0 ? 50 : Math.Min(pageSize, 500);
                // Pages are 1-based, and a page below 1 is treated as page 1.
                int currPage = Math.Max(1, page);
                // Example: 101 rows at 50 per page gives Ceiling(2.02) = 3 pages. Zero rows gives
                // 0 pages.
                int totalPages = (int)Math.Ceiling((double)totalRows / pSize);

                // A page past the last one yields an empty list rather than an error, while
                // TotalRows and TotalPages still describe the full filtered set.
                var pagedRows = orderedRows.Skip((currPage - 1) * pSize).Take(pSize).ToList();

                // Page and PageSize echo the clamped values, not the raw query inputs.
                return Ok(new TransactionJournalResponseDto
                {
                    Summary = summary,
                    Rows = pagedRows,
                    TotalRows = totalRows,
                    Page = currPage,
                    PageSize = pSize,
                    TotalPages = totalPages
                });
            }
            catch (Exception ex)
            {
                // Any exception from loading, the trial-balance label lookup or sorting ends here
                // with the message in the error field.
                return StatusCode(500, new { error = "Failed to load transaction journal: " + ex.Message });
            }
        }

        // Export results to CSV
        [HttpGet("export")]
        public async Task<IActionResult> Export(
            [FromQuery] int? period,
            [FromQuery] DateTime? fromDate,
            [FromQuery] DateTime? toDate,
            [FromQuery] int? systemType,
            [FromQuery] int? fleetType,
            [FromQuery] string? glCode,
            [FromQuery] string? mappingStatus,
            [FromQuery] string? search)
        {
            // Uses the same loading and filter rules as GetData, repeated inline, so a change to
            // one filter has to be made in both places to keep the CSV matching the screen. There
            // is no paging and no trial-balance lookup here.
            try
            {
                // The date-window rules (period, full date range, or the default six months) are
                // the same as for the data view.
                var allRows = await LoadAndProcessJournalRowsAsync(period, fromDate, toDate);

                var filteredQuery = allRows.AsEnumerable();

                if (systemType.HasValue && systemType.Value > 0)
                    filteredQuery = filteredQuery.Where(r => r.SystemType == systemType.Value);

                if (fleetType.HasValue && fleetType.Value > 0)
                    filteredQuery = filteredQuery.Where(r => r.FleetType == fleetType.Value);

                if (!string.IsNullOrWhiteSpace(glCode))
                {
                    string cleanGl = glCode.Trim().ToUpperInvariant();
                    filteredQuery = filteredQuery.Where(r => r.GlCode.ToUpperInvariant() == cleanGl);
                }

                if (!string.IsNullOrWhiteSpace(mappingStatus) && mappingStatus.ToLowerInvariant() != "all")
                {
                    if (mappingStatus.ToLowerInvariant() == "mapped")
                        filteredQuery = filteredQuery.Where(r => r.IsMapped);
                    else if (mappingStatus.ToLowerInvariant() == "unmapped")
                        filteredQuery = filteredQuery.Where(r => !r.IsMapped);
                }

                if (!string.IsNullOrWhiteSpace(search))
                {
                    string s = search.Trim().ToLowerInvariant();
                    filteredQuery = filteredQuery.Where(r =>
                        (r.DocNo != null && r.DocNo.ToLowerInvariant().Contains(s)) ||
                        (r.OrderNo != null && r.OrderNo.ToLowerInvariant().Contains(s)) ||
                        (r.AccountNo != null && r.AccountNo.ToLowerInvariant().Contains(s)) ||
                        (r.AccountName != null && r.AccountName.ToLowerInvariant().Contains(s)) ||
                        (r.RegNo != null && r.RegNo.ToLowerInvariant().Contains(s)) ||
                        (r.FleetNo != null && r.FleetNo.ToLowerInvariant().Contains(s)) ||
                        (r.GlCode != null && r.GlCode.ToLowerInvariant().Contains(s)) ||
                        (r.GlDescription != null && r.GlDescription.ToLowerInvariant().Contains(s)) ||
                        (r.GlSource != null && r.GlSource.ToLowerInvariant().Contains(s))
                    );
                }

                // Export order is fixed as oldest date first, then DocNo ascending, whatever sort
                // the screen uses.
                var finalRows = filteredQuery.OrderBy(r => r.Date).ThenBy(r => r.DocNo).ToList();

                // The whole file is built in memory before it is returned.
                var sb = new System.Text.StringBuilder();
                // The 25 header names must stay in the same order as the values written for each
                // row below.
                sb.AppendLine("ID,Date,Period,DocNo,OrderNo,System,TranType,Category,FleetType,AccountNo,AccountName,RegNo,FleetNo,CostGroup,CostGroupName,DepotCode,AmountExcl,VatAmount,AmountIncl,Debit,Credit,GlCode,GlDescription,GlSource,IsMapped");

                foreach (var r in finalRows)
                {
                    // A row with no date gets an empty field. Otherwise the date is written as
                    // yyyy-MM-dd.
                    string dateStr = r.Date?.ToString("yyyy-MM-dd") ?? "";
                    // Only the free-text fields pass through EscapeCsv. The other fields are
                    // written as they are.
                    string docNo = EscapeCsv(r.DocNo);
                    string orderNo = EscapeCsv(r.OrderNo);
                    string acctNo = EscapeCsv(r.AccountNo);
                    string acctName = EscapeCsv(r.AccountName);
                    string regNo = EscapeCsv(r.RegNo);
                    string fleetNo = EscapeCsv(r.FleetNo);
                    string cgName = EscapeCsv(r.CostGroupName);
                    string depotCode = EscapeCsv(r.DepotCode);
                    string glC = EscapeCsv(r.GlCode);
                    string glD = EscapeCsv(r.GlDescription);
                    string glS = EscapeCsv(r.GlSource);

                    // Amounts are written with two decimals, and IsMapped is written as YES or NO.
                    sb.AppendLine($"{r.Id},{dateStr},{r.Period},{docNo},{orderNo},{r.SystemName},{r.TranType},{r.Category},{r.FleetTypeName},{acctNo},{acctName},{regNo},{fleetNo},{r.CostGroup},{cgName},{depotCode},{r.AmountExcl:F2},{r.VatAmount:F2},{r.AmountIncl:F2},{r.DebitAmount:F2},{r.CreditAmount:F2},{glC},{glD},{glS},{(r.IsMapped ? "YES" : "NO")}");
                }

                // Encoding.UTF8.GetBytes produces the bytes without a byte-order mark. The charset
                // is declared in the content type instead.
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(sb.ToString());
                // The file name uses the period or "All", so a date-range export is also named
                // "All". The timestamp uses server local time.
                string fileName = $"Transaction_Journal_GL_{(period.HasValue ? period.Value.ToString() : "All")}_{DateTime.Now:yyyyMMdd_HHmmss}.csv";

                // Returning a FileContentResult with a download name lets the browser save the CSV
                // as an attachment.
                return File(bytes, "text/csv; charset=utf-8", fileName);
            }
            catch (Exception ex)
            {
                // Failures return JSON with a 500 status instead of a file, so a client must check
                // the status before saving the body.
                return StatusCode(500, new { error = "Failed to export transaction journal: " + ex.Message });
            }
        }

        /// <summary>
        /// Quotes a field only when it contains a comma, a double quote or a line break, doubling
        /// any embedded quotes. Example: He said "hi", ok becomes "He said ""hi"", ok" with the
        /// outer quotes added. Null or empty input gives an empty field.
        /// </summary>
        private static string EscapeCsv(string? value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            if (value.Contains(",") || value.Contains("\"") || value.Contains("\n") || value.Contains("\r"))
            {
                return "\"" + value.Replace("\"", "\"\"") + "\"";
            }
            return value;
        }

        /// <summary>
        /// Loads the mapping tables, builds per-source date filters, runs five journal queries on
        /// one connection, then maps each raw row to a GL code and a debit/credit side. The list is
        /// returned unfiltered and in query order. Every call rereads all lookup tables, so rule
        /// changes in the database show up on the next request.
        /// </summary>
        private async Task<List<TransactionJournalRowDto>> LoadAndProcessJournalRowsAsync(int? period, DateTime? fromDate, DateTime? toDate)
        {
            // A single connection serves all the lookup and journal queries in sequence and is
            // disposed when the method returns.
            using var connection = _dbConnectionFactory.CreateConnection();

            // 1. Pre-Load Mapping Tables for in-memory mapping
            int defaultOwnFleetCg = 0;

            // Company-level rules for tier C, keyed by system, fleet and value type. They are
            // loaded once and searched in memory for every row.
            var companyGlDetails = (await connection.QueryAsync<CompanyGlDetailLookup>("SELECT fleettype, valuetype, systemtype, glcode FROM companygldetail")).ToList();

            // Cost-group rules for tier A. They are searched with FirstOrDefault in the order the
            // database returns them.
            var costGroupDetails = (await connection.QueryAsync<CostGroupDetailLookup>("SELECT costgroupmo, fleettype, valuetype, systemtype, glcode FROM costgroupsdetail")).ToList();

            // COALESCE turns null truck columns into blanks, and a missing cost group into 0, so
            // the blank checks in the mapping tiers also cover database nulls.
            const string truckInfoSql = @"
                SELECT 
                    REGISTRATIONO as RegNo, 
                    COALESCE(FLEETNO, '') as FleetNo, 
                    COALESCE(CRNUMBER, '999999') as CrNumber, 
                    COALESCE(COSTGROUP, 0) as CostGroup, 
                    COALESCE(SAGESALESACC, '') as SageSalesAcc, 
                    COALESCE(SAGEDIESELACC, '') as SageDieselAcc, 
                    COALESCE(SAGEWASHBACC, '') as SageWashbAcc 
                FROM truckinfo";
            // Every truck is loaded, and the two dictionaries below give constant-time matches by
            // registration and by fleet number.
            var trucks = (await connection.QueryAsync<TruckLookup>(truckInfoSql)).ToList();
            
            // Keys are trimmed and compared case-insensitively. When two trucks share a
            // registration or fleet number, the later one in the result replaces the earlier.
            var truckByReg = new Dictionary<string, TruckLookup>(StringComparer.OrdinalIgnoreCase);
            var truckByFleet = new Dictionary<string, TruckLookup>(StringComparer.OrdinalIgnoreCase);
            foreach (var t in trucks)
            {
                if (!string.IsNullOrWhiteSpace(t.RegNo))
                {
                    truckByReg[t.RegNo.Trim()] = t;
                }
                if (!string.IsNullOrWhiteSpace(t.FleetNo))
                {
                    truckByFleet[t.FleetNo.Trim()] = t;
                }
            }

            // Stored GL descriptions, used when describing each row's final code.
            const string glAccountsSql = "SELECT GLCODE as GlCode, COALESCE(GLDESCRIPTION, '') as GlDescription FROM glaccounts";
            var glAccounts = (await connection.QueryAsync<GlAccountLookupDto>(glAccountsSql)).ToList();
            var glDescMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var g in glAccounts)
            {
                if (!string.IsNullOrWhiteSpace(g.GlCode))
                {
                    // Keys are the trimmed codes as stored, not normalized. The later lookup uses
                    // the normalized final code, so a code stored with '/' is only found if the
                    // glaccounts row already uses '>'.
                    glDescMap[g.GlCode.Trim()] = g.GlDescription.Trim();
                }
            }

            // Cost-group names for display, plus detection of the own-fleet group used when
            // choosing between truck matches.
            var costGroupsRows = (await connection.QueryAsync<dynamic>("SELECT CODE, DESCRIPTION FROM costgroups")).ToList();
            var cgDescMap = new Dictionary<int, string>();
            foreach (var c in costGroupsRows)
            {
                // Convert.ToInt32 requires a numeric CODE. A null or non-numeric code throws and
                // fails the whole load.
                int code = Convert.ToInt32(c.CODE);
                string desc = ((string)c.DESCRIPTION ?? $"Cost Group {code}").Trim();
                cgDescMap[code] = desc;
                
                string upDesc = desc.ToUpperInvariant();
                // An exact "OWN FLEET" name always takes over, while a name that only contains the
                // phrase is used only if nothing was chosen yet. Example: "Own Fleet North" (5)
                // then "OWN FLEET" (2) ends with 2. Two exact matches leave the later one, and
                // with no match the value stays 0.
                if (upDesc == "OWN FLEET" || (defaultOwnFleetCg == 0 && upDesc.Contains("OWN FLEET")))
                {
                    defaultOwnFleetCg = code;
                }
            }

            // 2. Assemble Period, GL, and CostGroup filters
            string glFilterClause = "";
            // Each source gets its own clause because it filters on different period and date
            // columns. All clauses start with AND so they can be appended after each query's WHERE
            // conditions.
            string glFilterClauseDiesel = "";
            string glFilterClauseWashClient = "";
            string glFilterClauseWashSub = "";
            string glFilterClauseSubLoads = "";
            // One parameter set is shared by all five queries. The branch taken below decides
            // which named parameters exist.
            var param = new DynamicParameters();

            // A positive period takes precedence over any fromDate/toDate that is also supplied.
            if (period.HasValue && period.Value > 0)
            {
                int pVal = period.Value;
                int year = pVal / 100;
                int month = pVal % 100;
                
                DateTime pStart;
                DateTime pEnd;
                // An out-of-range period such as 202415 widens the date window to all of
                // 2000–2099. The stored-period comparison still uses the exact value 202415.
                if (year >= 1900 && year <= 2100 && month >= 1 && month <= 12)
                {
                    pStart = new DateTime(year, month, 1);
                    var nextMonth = pStart.AddMonths(1);
                    // The end is the last second of the month. Example: 202402 gives 2024-02-01
                    // 00:00:00 to 2024-02-29 23:59:59.
                    pEnd = nextMonth.AddSeconds(-1);
                }
                else
                {
                    pStart = new DateTime(2000, 1, 1);
                    pEnd = new DateTime(2099, 12, 31, 23, 59, 59);
                }

                param.Add("Period", pVal);
                param.Add("PeriodStart", pStart);
                param.Add("PeriodEnd", pEnd);
                
                // A row qualifies if its stored invoice period equals the requested one. A row
                // with no stored period (null or 0) qualifies if its invoice date, or failing that
                // its loaded date, falls in the month. A row stamped with a different period is
                // excluded even when its date is in the month.
                glFilterClause = "AND (l.INVOICEPERIOD = @Period OR (COALESCE(l.INVOICEPERIOD, 0) = 0 AND COALESCE(l.CINVOICEDDATE, l.LOADEDDATE) >= @PeriodStart AND COALESCE(l.CINVOICEDDATE, l.LOADEDDATE) <= @PeriodEnd))";
                glFilterClauseSubLoads = "AND (l.sinvoiceperiod = @Period OR (COALESCE(l.sinvoiceperiod, 0) = 0 AND COALESCE(l.SINVOICEDDATE, l.LOADEDDATE) >= @PeriodStart AND COALESCE(l.SINVOICEDDATE, l.LOADEDDATE) <= @PeriodEnd))";
                glFilterClauseDiesel = "AND (d.INVOICEPERIOD = @Period OR (COALESCE(d.INVOICEPERIOD, 0) = 0 AND COALESCE(d.INVOICEDATE, d.ORDERDATE) >= @PeriodStart AND COALESCE(d.INVOICEDATE, d.ORDERDATE) <= @PeriodEnd))";
                glFilterClauseWashClient = "AND (w.CINVPERIOD = @Period OR (COALESCE(w.CINVPERIOD, 0) = 0 AND COALESCE(w.CINVDATE, w.ORDERDATE) >= @PeriodStart AND COALESCE(w.CINVDATE, w.ORDERDATE) <= @PeriodEnd))";
                glFilterClauseWashSub = "AND (w.SINVPERIOD = @Period OR (COALESCE(w.SINVPERIOD, 0) = 0 AND COALESCE(w.SINVDATE, w.ORDERDATE) >= @PeriodStart AND COALESCE(w.SINVDATE, w.ORDERDATE) <= @PeriodEnd))";
            }
            else if (fromDate.HasValue && toDate.HasValue)
            {
                // A date range applies only when both ends are given. toDate is widened to its
                // last second, so a single-day range covers that whole day.
                param.Add("FromDate", fromDate.Value.Date);
                param.Add("ToDate", toDate.Value.Date.AddDays(1).AddSeconds(-1));
                
                glFilterClause = "AND COALESCE(l.CINVOICEDDATE, l.LOADEDDATE) >= @FromDate AND COALESCE(l.CINVOICEDDATE, l.LOADEDDATE) <= @ToDate";
                glFilterClauseSubLoads = "AND COALESCE(l.SINVOICEDDATE, l.LOADEDDATE) >= @FromDate AND COALESCE(l.SINVOICEDDATE, l.LOADEDDATE) <= @ToDate";
                glFilterClauseDiesel = "AND COALESCE(d.INVOICEDATE, d.ORDERDATE) >= @FromDate AND COALESCE(d.INVOICEDATE, d.ORDERDATE) <= @ToDate";
                glFilterClauseWashClient = "AND COALESCE(w.CINVDATE, w.ORDERDATE) >= @FromDate AND COALESCE(w.CINVDATE, w.ORDERDATE) <= @ToDate";
                glFilterClauseWashSub = "AND COALESCE(w.SINVDATE, w.ORDERDATE) >= @FromDate AND COALESCE(w.SINVDATE, w.ORDERDATE) <= @ToDate";
            }
            else
            {
                // With neither a period nor a complete range, the window is the last six months
                // from today with no upper bound. Supplying only one of fromDate or toDate also
                // lands here.
                var truncatedLimit = DateTime.Today.AddMonths(-6);
                param.Add("DefaultFrom", truncatedLimit);
                glFilterClause = "AND COALESCE(l.CINVOICEDDATE, l.LOADEDDATE) >= @DefaultFrom";
                glFilterClauseSubLoads = "AND COALESCE(l.SINVOICEDDATE, l.LOADEDDATE) >= @DefaultFrom";
                glFilterClauseDiesel = "AND COALESCE(d.INVOICEDATE, d.ORDERDATE) >= @DefaultFrom";
                glFilterClauseWashClient = "AND COALESCE(w.CINVDATE, w.ORDERDATE) >= @DefaultFrom";
                glFilterClauseWashSub = "AND COALESCE(w.SINVDATE, w.ORDERDATE) >= @DefaultFrom";
            }


            // 3. Core Journal SQLs (Loads, Diesel, Wash bays)
            
            // LOADS CUSTOMER INVOICES (revenue)
            string loadsSqlTemplate = @"
                SELECT 
                    CAST(l.LOADCONNO AS CHAR) AS OrderNo,
                    COALESCE(NULLIF(TRIM(l.CINVOICENO), ''), CONCAT('LC-', l.LOADCONNO)) AS DocNo,
                    COALESCE(l.CINVOICEDDATE, l.LOADEDDATE) AS TranDate,
                    COALESCE(NULLIF(l.INVOICEPERIOD, 0), YEAR(COALESCE(l.CINVOICEDDATE, l.LOADEDDATE))*100 + MONTH(COALESCE(l.CINVOICEDDATE, l.LOADEDDATE))) AS Period,
                    1 AS SystemType,
                    CASE 
                        WHEN l.CINVOICENO LIKE '%CR%' OR l.CINVOICENO LIKE '%CN%' THEN 'DC'
                        ELSE 'DI'
                    END AS TranType,
                    2 AS ValueType,
                    CASE 
                        WHEN l.SUBCODE = '999999' OR l.SUBCODE IS NULL OR TRIM(l.SUBCODE) = '' OR t.CRNUMBER = '999999' THEN 1
                        ELSE 2
                    END AS FleetType,
                    COALESCE(TRIM(l.DEBCODE), '') AS AccountNo,
                    COALESCE(cl.DEB_NAME, l.DEBCODE, '') AS AccountName,
                    COALESCE(TRIM(l.REGNO), '') AS RegNo,
                    COALESCE(TRIM(l.FLEETNO), '') AS FleetNo,
                    COALESCE(TRIM(l.SUBCODE), '') AS SubCode,
                    COALESCE(l.COSTGROUP, t.COSTGROUP, 0) AS CostGroup,
                    COALESCE(l.CINVTONS, 0) AS Quantity,
                    COALESCE(l.CINVSUBT, 0) AS AmountExcl,
                    COALESCE(l.CINVVAT, 0) AS VatAmount,
                    COALESCE(l.CINVTOTAL, 0) AS AmountIncl,
                    '' AS DepotCode,
                    '' AS DepotGl,
                    COALESCE(a.FINCODE, '') AS FinCode
                FROM loadcons l
                LEFT JOIN truckinfo t ON t.REGISTRATIONO = l.REGNO
                LEFT JOIN clients cl ON cl.DEB_CODE = l.DEBCODE
                LEFT JOIN audittrans a ON (a.SYSTEMTYPE = 1 AND a.LOADDIESELORDER = l.LOADCONNO AND a.LOADDIESELORDER > 0 AND a.TRANNO = l.CINVOICENO)
                WHERE l.CANCEL != 'Y'
                  AND (l.CINVSUBT != 0 OR l.CINVTOTAL != 0 OR (l.CINVOICENO IS NOT NULL AND l.CINVOICENO != ''))
                  " + glFilterClause;

            // LOADS SUBCONTRACTOR INVOICES (expense costs to subcontractors)
            string subLoadsSql = @"
                SELECT 
                    CAST(l.LOADCONNO AS CHAR) AS OrderNo,
                    COALESCE(NULLIF(TRIM(l.SINVOICENO), ''), CONCAT('SUB-', l.LOADCONNO)) AS DocNo,
                    COALESCE(l.SINVOICEDDATE, l.LOADEDDATE) AS TranDate,
                    COALESCE(NULLIF(l.sinvoiceperiod, 0), YEAR(COALESCE(l.SINVOICEDDATE, l.LOADEDDATE))*100 + MONTH(COALESCE(l.SINVOICEDDATE, l.LOADEDDATE))) AS Period,
                    1 AS SystemType,
                    'CI' AS TranType,
                    3 AS ValueType,
                    2 AS FleetType,
                    COALESCE(TRIM(l.SUBCODE), '') AS AccountNo,
                    COALESCE(sg.CRNAME, l.SUBCODE, '') AS AccountName,
                    COALESCE(TRIM(l.REGNO), '') AS RegNo,
                    COALESCE(TRIM(l.FLEETNO), '') AS FleetNo,
                    COALESCE(TRIM(l.SUBCODE), '') AS SubCode,
                    COALESCE(l.COSTGROUP, t.COSTGROUP, 0) AS CostGroup,
                    COALESCE(l.SINVTONS, l.CINVTONS, 0) AS Quantity,
                    COALESCE(l.SINVSUBT, 0) AS AmountExcl,
                    COALESCE(l.SINVVAT, 0) AS VatAmount,
                    COALESCE(l.SINVTOTAL, 0) AS AmountIncl,
                    '' AS DepotCode,
                    '' AS DepotGl,
                    '' AS FinCode
                FROM loadcons l
                LEFT JOIN truckinfo t ON t.REGISTRATIONO = l.REGNO
                LEFT JOIN subgeneralinfo sg ON sg.CRNUMBER = l.SUBCODE
                WHERE l.CANCEL != 'Y'
                  AND l.SUBCODE != '999999' AND l.SUBCODE IS NOT NULL AND TRIM(l.SUBCODE) != ''
                  AND (l.SINVSUBT != 0 OR l.SINVTOTAL != 0 OR (l.SINVOICENO IS NOT NULL AND l.SINVOICENO != ''))
                  " + glFilterClauseSubLoads;

            // DIESEL JOURNAL
            string dieselSql = @"
                SELECT 
                    CAST(d.ODERNO AS CHAR) AS OrderNo,
                    COALESCE(NULLIF(TRIM(d.INVOICENUMBER), ''), CONCAT('DSL-', d.ODERNO)) AS DocNo,
                    COALESCE(d.INVOICEDATE, d.ORDERDATE) AS TranDate,
                    COALESCE(NULLIF(d.INVOICEPERIOD, 0), YEAR(COALESCE(d.INVOICEDATE, d.ORDERDATE))*100 + MONTH(COALESCE(d.INVOICEDATE, d.ORDERDATE))) AS Period,
                    2 AS SystemType,
                    'CI' AS TranType,
                    3 AS ValueType,
                    CASE 
                        WHEN d.SUBCODE = '999999' OR d.SUBCODE IS NULL OR TRIM(d.SUBCODE) = '' OR t.CRNUMBER = '999999' THEN 1
                        ELSE 2
                    END AS FleetType,
                    COALESCE(NULLIF(TRIM(d.CRE_CODE), ''), NULLIF(TRIM(d.DEPOTCODE), ''), d.SUBCODE, '') AS AccountNo,
                    COALESCE(dp.DEPOTNAME, d.CRE_CODE, d.DEPOTCODE, 'Diesel Supplier') AS AccountName,
                    COALESCE(TRIM(d.HORSEREGNO), '') AS RegNo,
                    COALESCE(TRIM(d.FLEETNO), '') AS FleetNo,
                    COALESCE(TRIM(d.SUBCODE), '') AS SubCode,
                    COALESCE(d.COSTGROUP, t.COSTGROUP, 0) AS CostGroup,
                    COALESCE(NULLIF(d.INVOICELITERS, 0), d.ORDERLITER, 0) AS Quantity,
                    COALESCE(NULLIF(d.SUBTOTAL, 0), d.ORDERAMOUNT, 0) AS AmountExcl,
                    COALESCE(d.VATAMOUNT, 0) AS VatAmount,
                    COALESCE(NULLIF(d.TOTAL, 0), d.INVOICEAMOUNT, 0) AS AmountIncl,
                    COALESCE(d.DEPOTCODE, '') AS DepotCode,
                    COALESCE(dp.COSTGL, dp.SALESGL, '') AS DepotGl,
                    COALESCE(a.FINCODE, '') AS FinCode
                FROM dieseltrans d
                LEFT JOIN truckinfo t ON t.REGISTRATIONO = d.HORSEREGNO
                LEFT JOIN diesel_depots dp ON dp.DEPOTCODE = d.DEPOTCODE
                LEFT JOIN audittrans a ON (a.SYSTEMTYPE = 2 AND a.LOADDIESELORDER = d.ODERNO AND a.TRANTYPE = 'CI')
                WHERE d.CANCELORDER != 'Y'
                  AND (d.SUBTOTAL != 0 OR d.TOTAL != 0 OR d.ORDERAMOUNT != 0 OR (d.INVOICENUMBER IS NOT NULL AND d.INVOICENUMBER != ''))
                  " + glFilterClauseDiesel;

            // WASH BAY JOURNAL
            string washClientSql = @"
                SELECT 
                    CAST(w.ORDERNO AS CHAR) AS OrderNo,
                    COALESCE(NULLIF(TRIM(w.CINVNO), ''), CONCAT('WB-', w.ORDERNO)) AS DocNo,
                    COALESCE(w.CINVDATE, w.ORDERDATE) AS TranDate,
                    COALESCE(NULLIF(w.CINVPERIOD, 0), YEAR(COALESCE(w.CINVDATE, w.ORDERDATE))*100 + MONTH(COALESCE(w.CINVDATE, w.ORDERDATE))) AS Period,
                    7 AS SystemType,
                    'DI' AS TranType,
                    2 AS ValueType,
                    2 AS FleetType,
                    COALESCE(TRIM(w.SUBCODE), '') AS AccountNo,
                    COALESCE(sg.CRNAME, dp.DEPOTNAME, w.SUBCODE, 'Subcontractor') AS AccountName,
                    COALESCE(TRIM(w.HORSEREGNO), '') AS RegNo,
                    COALESCE(TRIM(w.FLEETNO), '') AS FleetNo,
                    COALESCE(TRIM(w.SUBCODE), '') AS SubCode,
                    COALESCE(w.COSTGROUP, t.COSTGROUP, 0) AS CostGroup,
                    1 AS Quantity,
                    COALESCE(NULLIF(w.CINVEXCL, 0), w.AMOUNT, 0) AS AmountExcl,
                    COALESCE(w.CINVVAT, 0) AS VatAmount,
                    COALESCE(NULLIF(w.CINVINCL, 0), w.AMOUNT, 0) AS AmountIncl,
                    COALESCE(w.DEPOTCODE, '') AS DepotCode,
                    COALESCE(dp.INVENTORYGL, '') AS DepotGl,
                    COALESCE(a.FINCODE, '') AS FinCode
                FROM washbaytrans w
                LEFT JOIN truckinfo t ON t.REGISTRATIONO = w.HORSEREGNO
                LEFT JOIN subgeneralinfo sg ON sg.CRNUMBER = w.SUBCODE
                LEFT JOIN washbay_depots dp ON dp.DEPOTCODE = w.DEPOTCODE
                LEFT JOIN audittrans a ON (a.SYSTEMTYPE = 7 AND a.LOADDIESELORDER = w.ORDERNO)
                WHERE w.CANCELORDER != 'Y'
                  AND w.SUBCODE != '999999' AND w.SUBCODE IS NOT NULL AND TRIM(w.SUBCODE) != ''
                  AND (t.CRNUMBER IS NULL OR t.CRNUMBER != '999999')
                  AND ((w.CINVNO IS NOT NULL AND TRIM(w.CINVNO) != '') OR w.CINVEXCL > 0)
                  " + glFilterClauseWashClient;

            // Creditor side of wash-bay orders. Unlike the client query, it keeps own-fleet rows
            // and derives FleetType from SUBCODE and the truck. Excl and incl amounts fall back to
            // two different cost-price columns when the invoice values are zero or null.
            string washSubSql = @"
                SELECT 
                    CAST(w.ORDERNO AS CHAR) AS OrderNo,
                    COALESCE(NULLIF(TRIM(w.SINVNO), ''), CONCAT('WBS-', w.ORDERNO)) AS DocNo,
                    COALESCE(w.SINVDATE, w.ORDERDATE) AS TranDate,
                    COALESCE(NULLIF(w.SINVPERIOD, 0), YEAR(COALESCE(w.SINVDATE, w.ORDERDATE))*100 + MONTH(COALESCE(w.SINVDATE, w.ORDERDATE))) AS Period,
                    7 AS SystemType,
                    'CI' AS TranType,
                    3 AS ValueType,
                    CASE 
                        WHEN w.SUBCODE = '999999' OR w.SUBCODE IS NULL OR TRIM(w.SUBCODE) = '' OR t.CRNUMBER = '999999' THEN 1
                        ELSE 2
                    END AS FleetType,
                    COALESCE(NULLIF(TRIM(w.SUPPLIERCODE), ''), w.SUBCODE, '') AS AccountNo,
                    COALESCE(dp.DEPOTNAME, w.SUPPLIERCODE, 'Washbay Depot') AS AccountName,
                    COALESCE(TRIM(w.HORSEREGNO), '') AS RegNo,
                    COALESCE(TRIM(w.FLEETNO), '') AS FleetNo,
                    COALESCE(TRIM(w.SUBCODE), '') AS SubCode,
                    COALESCE(w.COSTGROUP, t.COSTGROUP, 0) AS CostGroup,
                    1 AS Quantity,
                    COALESCE(NULLIF(w.SINVEXCL, 0), w.ORDERCOSTPRICE, 0) AS AmountExcl,
                    COALESCE(w.SINVVAT, 0) AS VatAmount,
                    COALESCE(NULLIF(w.SINVINCL, 0), w.INVOICECOSTPRICE, 0) AS AmountIncl,
                    COALESCE(w.DEPOTCODE, '') AS DepotCode,
                    COALESCE(dp.INVENTORYGL, '') AS DepotGl,
                    COALESCE(a.FINCODE, '') AS FinCode
                FROM washbaytrans w
                LEFT JOIN truckinfo t ON t.REGISTRATIONO = w.HORSEREGNO
                LEFT JOIN washbay_depots dp ON dp.DEPOTCODE = w.DEPOTCODE
                LEFT JOIN audittrans a ON (a.SYSTEMTYPE = 7 AND a.LOADDIESELORDER = w.ORDERNO)
                WHERE w.CANCELORDER != 'Y'
                  AND (w.SINVEXCL > 0 OR w.ORDERCOSTPRICE > 0 OR (w.SINVNO IS NOT NULL AND w.SINVNO != ''))
                  " + glFilterClauseWashSub;

            // Fetch all raw transactions
            var rawRows = new List<RawTransactionRecord>();
            // All five queries return the same column aliases, which map by name onto
            // RawTransactionRecord, and each may run up to 180 seconds. This first query gives
            // customer load invoices: value type 2 (revenue), TranType DC when the invoice number
            // contains CR or CN, otherwise DI, and own fleet when SUBCODE is blank or 999999 or
            // the truck's CRNUMBER is 999999.
            rawRows.AddRange(await connection.QueryAsync<RawTransactionRecord>(loadsSqlTemplate, param, commandTimeout: 180));
            // Subcontractor invoices on the same loads, fixed as value type 3 (cost), fleet type 2
            // and TranType CI. A load can therefore yield both a revenue row and a cost row.
            rawRows.AddRange(await connection.QueryAsync<RawTransactionRecord>(subLoadsSql, param, commandTimeout: 180));
            // Diesel orders as creditor invoices (system 2, value type 3), carrying the depot's
            // cost or sales GL as DepotGl for tier B.
            rawRows.AddRange(await connection.QueryAsync<RawTransactionRecord>(dieselSql, param, commandTimeout: 180));
            // Wash-bay client invoices (system 7, value type 2, TranType DI), limited to
            // subcontractor trucks, with the depot inventory GL as DepotGl.
            rawRows.AddRange(await connection.QueryAsync<RawTransactionRecord>(washClientSql, param, commandTimeout: 180));
            // Results are appended in a fixed order: customer loads, subcontractor loads, diesel,
            // wash client, wash subcontractor. The per-row index used in the Ids follows this
            // order.
            rawRows.AddRange(await connection.QueryAsync<RawTransactionRecord>(washSubSql, param, commandTimeout: 180));

            // 4. Process transactions rule mappings
            var resultRows = new List<TransactionJournalRowDto>(rawRows.Count);
            // A running counter across all sources, so the Id suffix is unique within one call
            // even when two rows share system, order number and value type.
            int rowIdx = 0;

            foreach (var raw in rawRows)
            {
                rowIdx++;
                // Only 1, 2 and 7 have names. Any other value is shown as "System n".
                string sysName = raw.SystemType switch
                {
                    1 => "Loads",
                    2 => "Diesel",
                    7 => "Washbays",
                    _ => $"System {raw.SystemType}"
                };

                // Only value type 2 counts as income. Every other value, including the 3 used for
                // costs, is labelled as expense.
                string category = raw.ValueType == 2 ? "Income / Revenue" : "Expense / Cost";
                string fleetTypeName = raw.FleetType == 1 ? "Own Fleet" : "Subs Fleet";
                
                // Unknown codes pass through unchanged as their own display name.
                string tranTypeName = raw.TranType switch
                {
                    "DI" => "Debtors Invoice",
                    "CI" => "Creditors Invoice",
                    "DC" => "Credit Note",
                    "DD" => "Debit Note",
                    _ => raw.TranType
                };

                // Resolve truck mapping contexts
                string rTrim = raw.RegNo.Trim();
                // Starts from the cost group chosen in SQL (the row's own value, else the truck
                // join's, else 0). It is only overridden below when that value is not positive.
                int cg = raw.CostGroup;
                
                // A registration match is taken first. A fleet-number match replaces it when there
                // was no registration match, or when an own-fleet row's registration truck lies
                // outside the default own-fleet group but the fleet-number truck lies inside it.
                // Example: own-fleet row, registration truck in group 9, fleet-number truck in the
                // own-fleet group, so the fleet-number truck is used.
                TruckLookup? truckLk = null;
                if (!string.IsNullOrWhiteSpace(rTrim) && truckByReg.TryGetValue(rTrim, out var tLk))
                {
                    truckLk = tLk;
                }
                if (!string.IsNullOrWhiteSpace(raw.FleetNo) && truckByFleet.TryGetValue(raw.FleetNo.Trim(), out var fLk))
                {
                    if (truckLk == null || (raw.FleetType == 1 && truckLk.CostGroup != defaultOwnFleetCg && fLk.CostGroup == defaultOwnFleetCg))
                    {
                        truckLk = fLk;
                    }
                }

                // The truck's cost group fills in only for rows with no positive cost group, and
                // it changes the CostGroup and CostGroupName shown on the row as well as tier A.
                if (cg <= 0 && truckLk != null && truckLk.CostGroup > 0)
                {
                    cg = truckLk.CostGroup;
                }

                // Priority GL Mapping (tiers A to E)
                string finalGlCode = "";
                // The source label records which tier produced the code. It stays "Unmapped" only
                // if every tier leaves the code blank.
                string finalSource = "Unmapped";

                // Tier A: Cost Groups Details
                if (cg > 0)
                {
                    // The first matching rule in database order wins. A rule with ValueType 1
                    // matches both revenue and cost rows, so a type-1 rule returned before a more
                    // specific one is the one used, unlike tier C which tries the exact type
                    // first.
                    var cgRule = costGroupDetails.FirstOrDefault(c => 
                        c.CostGroupMo == cg && c.SystemType == raw.SystemType && c.FleetType == raw.FleetType && 
                        (c.ValueType == raw.ValueType || c.ValueType == 1));
                    
                    // A matching rule with a blank GL code is ignored, and the row falls through
                    // to the later tiers.
                    if (cgRule != null && !string.IsNullOrWhiteSpace(cgRule.GlCode))
                    {
                        finalGlCode = cgRule.GlCode.Trim();
                        finalSource = "Cost Group";
                    }
                }

                // Tier B: Sage truck overrides
                if (string.IsNullOrWhiteSpace(finalGlCode))
                {
                    if (truckLk != null)
                    {
                        // The truck sales account applies only to load revenue rows. The diesel
                        // and wash-bay accounts apply to every diesel or wash row regardless of
                        // value type, and a load cost row gets nothing from this block.
                        if (raw.SystemType == 1 && raw.ValueType == 2 && !string.IsNullOrWhiteSpace(truckLk.SageSalesAcc))
                        {
                            finalGlCode = truckLk.SageSalesAcc.Trim();
                            finalSource = "Sage Setup (Truck)";
                        }
                        else if (raw.SystemType == 2 && !string.IsNullOrWhiteSpace(truckLk.SageDieselAcc))
                        {
                            finalGlCode = truckLk.SageDieselAcc.Trim();
                            finalSource = "Sage Setup (Truck)";
                        }
                        else if (raw.SystemType == 7 && !string.IsNullOrWhiteSpace(truckLk.SageWashbAcc))
                        {
                            finalGlCode = truckLk.SageWashbAcc.Trim();
                            finalSource = "Sage Setup (Truck)";
                        }
                    }

                    // The depot GL comes from the query: diesel cost or sales GL, or the wash-bay
                    // inventory GL. The load queries always return '' here, so this step never
                    // maps load rows.
                    if (string.IsNullOrWhiteSpace(finalGlCode) && !string.IsNullOrWhiteSpace(raw.DepotGl))
                    {
                        finalGlCode = raw.DepotGl.Trim();
                        finalSource = "Sage Setup (Depot)";
                    }
                }

                // Tier C: CompanyGlDetails
                if (string.IsNullOrWhiteSpace(finalGlCode))
                {
                    // The exact value-type rule is tried first, and only if none exists is a
                    // ValueType 1 rule for the same system and fleet tried.
                    var compRule = companyGlDetails.FirstOrDefault(c => 
                        c.SystemType == raw.SystemType && c.FleetType == raw.FleetType && c.ValueType == raw.ValueType)
                        ?? companyGlDetails.FirstOrDefault(c => 
                        c.SystemType == raw.SystemType && c.FleetType == raw.FleetType && c.ValueType == 1);
                    
                    // As in tier A, a rule with an empty code leaves the row for the next tier.
                    if (compRule != null && !string.IsNullOrWhiteSpace(compRule.GlCode))
                    {
                        finalGlCode = compRule.GlCode.Trim();
                        finalSource = "System Ledger";
                    }
                }

                // Tier D: Audit TRANS column FINCODE
                if (string.IsNullOrWhiteSpace(finalGlCode) && !string.IsNullOrWhiteSpace(raw.FinCode))
                {
                    // FINCODE comes from the audittrans LEFT JOIN, so it is '' when no audit row
                    // matched.
                    finalGlCode = raw.FinCode.Trim();
                    finalSource = "Audit Trans";
                }

                // Tier E: Fallbacks if still unmapped
                if (string.IsNullOrWhiteSpace(finalGlCode))
                {
                    // Hard-coded fallbacks assign a code to every row of systems 1, 2 and 7 that
                    // reaches this point, except load rows whose value type is neither 2 nor 3.
                    if (raw.SystemType == 1) // Loads
                    {
                        if (raw.ValueType == 2) // Revenue
                        {
                            // Own-fleet revenue, or revenue with a blank or 999999 subcontractor
                            // code, goes to customers-external (1000>100).
                            if (raw.FleetType == 1 || string.IsNullOrWhiteSpace(raw.SubCode) || raw.SubCode == "999999")
                            {
                                finalGlCode = "1000>100";
                                finalSource = "Fallback (Customers - External)";
                            }
                            else
                            {
                                // Keyword checks run in order, and the first hit decides the code.
                                // Example: a subcode containing both keywords of the first and
                                // second tests gets 1000>350 because the first test is checked
                                // first. No hit gives 1000>150.
                                string subUp = (raw.SubCode ?? "").ToUpperInvariant();
                                string nameUp = (raw.AccountName ?? "").ToUpperInvariant();
                                if (subUp.Contains("MAX") || subUp.Contains("LOXI") || nameUp.Contains("MAX") || nameUp.Contains("LOXI")) finalGlCode = "1000>350";
                                else if (subUp.Contains("BJN") || nameUp.Contains("BJN")) finalGlCode = "1000>500";
                                else finalGlCode = "1000>150";
                                finalSource = "Fallback (Subcontractor Revenue)";
                            }
                        }
                        else if (raw.ValueType == 3) // Expense Costs
                        {
                            // Same keyword scheme as revenue but with five outcomes in the 2000
                            // range. The order matters: the energy test also accepts "360" in the
                            // subcode, and anything unmatched falls to 2000>150.
                            string subUp = (raw.SubCode ?? "").ToUpperInvariant();
                            string nameUp = (raw.AccountName ?? "").ToUpperInvariant();
                            if (subUp.Contains("MAX") || subUp.Contains("LOXI") || nameUp.Contains("MAX") || nameUp.Contains("LOXI")) finalGlCode = "2000>350";
                            else if (subUp.Contains("BJN") || nameUp.Contains("BJN")) finalGlCode = "2000>500";
                            else if (subUp.Contains("ENERGY") || subUp.Contains("360") || nameUp.Contains("ENERGY") || nameUp.Contains("TANK 360")) finalGlCode = "2000>400";
                            else if (subUp.Contains("CARRIER") || nameUp.Contains("CARRIER")) finalGlCode = "2000>200";
                            else finalGlCode = "2000>150";
                            finalSource = "Fallback (Subcontractor Cost)";
                        }
                    }
                    else if (raw.SystemType == 7) // Wash bays
                    {
                        // Value type 2 maps to wash-bay revenue. Every other wash row is treated
                        // as an own-fleet wash-bay cost (2000>135), including subcontractor cost
                        // rows.
                        if (raw.ValueType == 2) // Revenue
                        {
                            finalGlCode = "1600>100";
                            finalSource = "Fallback (Revenue - Wash bay)";
                        }
                        else // Expense cost
                        {
                            finalGlCode = "2000>135";
                            finalSource = "Fallback (Own fleet - Wash bays)";
                        }
                    }
                    else if (raw.SystemType == 2) // Diesel
                    {
                        // Own-fleet diesel goes to 2000>100, while subcontractor diesel uses the
                        // 1400 series with the same keyword order as loads.
                        if (raw.FleetType == 1) // Own Fleet
                        {
                            finalGlCode = "2000>100";
                            finalSource = "Fallback (Own fleet - Diesel)";
                        }
                        else // Subcontractor
                        {
                            string subUp = (raw.SubCode ?? "").ToUpperInvariant();
                            string nameUp = (raw.AccountName ?? "").ToUpperInvariant();
                            if (subUp.Contains("MAX") || subUp.Contains("LOXI") || nameUp.Contains("MAX") || nameUp.Contains("LOXI")) finalGlCode = "1400>350";
                            else if (subUp.Contains("BJN") || nameUp.Contains("BJN")) finalGlCode = "1400>500";
                            else finalGlCode = "1400>150";
                            finalSource = "Fallback (Diesel - Subcontractor)";
                        }
                    }
                }

                // Translate slashes to Sage compliant >
                finalGlCode = NormalizeGlCode(finalGlCode);

                // Final database sanity corrector
                if (finalGlCode.Equals("O-WASHBAYS", StringComparison.OrdinalIgnoreCase) || finalGlCode.Contains("WASHBAY", StringComparison.OrdinalIgnoreCase))
                {
                    // Runs after every tier, so a code containing WASHBAY from any source is
                    // replaced by the standard code. Example: a tier A rule giving "O-WASHBAYS" on
                    // a cost row becomes "2000>135", while the source label keeps naming tier A.
                    finalGlCode = raw.ValueType == 2 ? "1600>100" : "2000>135";
                }

                // A code left blank after the fallbacks marks the row unmapped. Only system types
                // other than 1, 2 and 7, or load rows with an unexpected value type, get here.
                bool isMapped = !string.IsNullOrWhiteSpace(finalGlCode);

                // Get description from database dictionary or standard Sage Chart of Accounts
                string finalGlDesc = isMapped ? GetGlDescription(finalGlCode, glDescMap.TryGetValue(finalGlCode, out var d) ? d : null) : "Unmapped";

                // Cost Group name
                cgDescMap.TryGetValue(cg, out string? cgDesc);

                // Debit/Credit split
                decimal dbt = 0m;
                // The side is chosen by value type and TranType alone, and the amount is the
                // absolute excl amount, so the source sign is discarded. Example: a load credit
                // note (DC) with AmountExcl -1500 gets debit 1500, and an ordinary cost row with
                // 800 gets debit 800.
                decimal cdt = 0m;

                if (raw.ValueType == 2) // Income / Revenue
                {
                    if (raw.TranType == "DC") // Credit Note: Debit side
                    {
                        dbt = Math.Abs(raw.AmountExcl);
                    }
                    else // Credit side revenue allocation
                    {
                        cdt = Math.Abs(raw.AmountExcl);
                    }
                }
                else // Expense / Cost
                {
                    // For cost rows, DC or CC moves the amount to the credit side. The journal
                    // queries above emit CI for every cost row, so these rows land on the debit
                    // side.
                    if (raw.TranType == "DC" || raw.TranType == "CC") // Credit Note: Credit side expense reversal
                    {
                        cdt = Math.Abs(raw.AmountExcl);
                    }
                    else // Debit side expense allocation
                    {
                        dbt = Math.Abs(raw.AmountExcl);
                    }
                }

                // Example Id: "LOADS-12345-2-17". It depends on the row's position in this call's
                // results, so the same transaction can get a different Id when the date window
                // changes.
                string uniqueId = $"{sysName.ToUpperInvariant()}-{raw.OrderNo}-{raw.ValueType}-{rowIdx}";

                // The row keeps the original signed amounts next to the unsigned debit/credit
                // split. AccountName falls back to AccountNo, and CostGroupName falls back to a
                // generated name or "Unassigned".
                resultRows.Add(new TransactionJournalRowDto
                {
                    Id = uniqueId,
                    Date = raw.TranDate,
                    Period = raw.Period,
                    DocNo = raw.DocNo,
                    OrderNo = raw.OrderNo,
                    SystemType = raw.SystemType,
                    SystemName = sysName,
                    TranType = raw.TranType,
                    TranTypeName = tranTypeName,
                    Category = category,
                    ValueType = raw.ValueType,
                    FleetType = raw.FleetType,
                    FleetTypeName = fleetTypeName,
                    AccountNo = raw.AccountNo,
                    AccountName = string.IsNullOrWhiteSpace(raw.AccountName) ? raw.AccountNo : raw.AccountName,
                    RegNo = raw.RegNo,
                    FleetNo = raw.FleetNo,
                    SubCode = raw.SubCode,
                    CostGroup = cg,
                    CostGroupName = cgDesc ?? (cg > 0 ? $"Cost Group {cg}" : "Unassigned"),
                    DepotCode = raw.DepotCode,
                    Quantity = raw.Quantity,
                    AmountExcl = raw.AmountExcl,
                    VatAmount = raw.VatAmount,
                    AmountIncl = raw.AmountIncl,
                    DebitAmount = dbt,
                    CreditAmount = cdt,
                    GlCode = finalGlCode,
                    GlDescription = finalGlDesc,
                    GlSource = finalSource,
                    IsMapped = isMapped
                });
            }

            // No filters from the request are applied here. Both callers filter the returned list
            // in memory.
            return resultRows;
        }

        /// <summary>
        /// Builds totals, per-system summaries and per-GL summaries from the rows it is given. When
        /// trial-balance data is present, it also attaches the ledger figures by normalized code
        /// and adds ledger-only accounts as zero-allocation lines.
        /// </summary>
        private static TransactionJournalSummaryDto ComputeSummary(List<TransactionJournalRowDto> rows, List<SageEvoBalanceRecord>? sageEvo = null, string evoCompanyLabel = "General Ledger")
        {
            // Totals use the signed excl/VAT/incl amounts but the unsigned debit and credit
            // columns, so TotalAmountExcl and TotalDebits - TotalCredits can differ for credit
            // notes.
            var summary = new TransactionJournalSummaryDto
            {
                TotalTransactions = rows.Count,
                TotalAmountExcl = rows.Sum(r => r.AmountExcl),
                TotalVatAmount = rows.Sum(r => r.VatAmount),
                TotalAmountIncl = rows.Sum(r => r.AmountIncl),
                TotalDebits = rows.Sum(r => r.DebitAmount),
                TotalCredits = rows.Sum(r => r.CreditAmount),
                MappedCount = rows.Count(r => r.IsMapped),
                UnmappedCount = rows.Count(r => !r.IsMapped)
            };

            // Net movement is credits minus debits, so a revenue-heavy set is positive. Example:
            // credits 10000 and debits 4000 give 6000.
            summary.NetMovement = summary.TotalCredits - summary.TotalDebits;
            // Rounded to one decimal with Math.Round's default midpoint-to-even rule. Example: 37
            // mapped of 40 gives 92.5. An empty set gives 0 instead of dividing by zero.
            summary.MappedPercentage = summary.TotalTransactions > 0 ? Math.Round(((decimal)summary.MappedCount / summary.TotalTransactions) * 100, 1) : 0;

            // System Summaries
            var systemGroups = rows.GroupBy(r => new { r.SystemType, r.SystemName }).OrderBy(g => g.Key.SystemType);
            // Grouping by both system type and name gives one summary per system, listed in
            // system-type order.
            foreach (var g in systemGroups)
            {
                summary.SystemSummaries.Add(new TransactionJournalSystemSummaryDto
                {
                    SystemType = g.Key.SystemType,
                    SystemName = g.Key.SystemName,
                    TxnCount = g.Count(),
                    AmountExcl = g.Sum(r => r.AmountExcl),
                    VatAmount = g.Sum(r => r.VatAmount),
                    AmountIncl = g.Sum(r => r.AmountIncl),
                    DebitTotal = g.Sum(r => r.DebitAmount),
                    CreditTotal = g.Sum(r => r.CreditAmount),
                    MappedCount = g.Count(r => r.IsMapped),
                    UnmappedCount = g.Count(r => !r.IsMapped)
                });
            }

            // Prepare Sage Evolution TB mapping
            var evoLookup = new Dictionary<string, SageEvoBalanceRecord>(StringComparer.OrdinalIgnoreCase);
            // A null or empty list leaves HasEvolutionData false and the label unset, and no
            // ledger-only lines are added later.
            if (sageEvo != null && sageEvo.Count > 0)
            {
                summary.HasEvolutionData = true;
                summary.EvolutionCompanyName = evoCompanyLabel;
                // These totals sum every trial-balance line, including lines whose normalized
                // codes collide in the lookup below.
                summary.TotalEvolutionDebits = sageEvo.Sum(s => s.TotalDebit);
                summary.TotalEvolutionCredits = sageEvo.Sum(s => s.TotalCredit);
                summary.TotalEvolutionNet = sageEvo.Sum(s => s.NetBalance);

                foreach (var item in sageEvo)
                {
                    // Keys are normalized, so "2000/100" and "2000>100" from the ledger collide
                    // and the later line wins the per-account match.
                    string sageGl = NormalizeGlCode(item.GlCode);
                    evoLookup[sageGl] = item;
                }
            }

            // GL Summaries
            var glGroups = rows.GroupBy(r => new { 
                    GlCode = string.IsNullOrWhiteSpace(r.GlCode) ? "(Unmapped)" : NormalizeGlCode(r.GlCode), 
                    GlDescription = string.IsNullOrWhiteSpace(r.GlDescription) ? "Unmapped / Unallocated" : r.GlDescription 
                })
                .OrderBy(g => g.Key.GlCode == "(Unmapped)" ? 1 : 0)
                .ThenBy(g => g.Key.GlCode);

            // Percentages use the sum of absolute excl amounts, so credit notes add to the base
            // instead of cancelling. A zero base is replaced by 1, which makes every percentage 0
            // rather than failing.
            decimal totalExclMagnitude = rows.Sum(r => Math.Abs(r.AmountExcl));
            if (totalExclMagnitude == 0) totalExclMagnitude = 1;

            // Codes already written from journal rows, so ledger-only accounts can be found
            // afterwards. "(Unmapped)" is recorded too but never matches a ledger key.
            var processedGlCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var g in glGroups)
            {
                processedGlCodes.Add(g.Key.GlCode);

                // Lists each distinct system that contributed rows to this GL code.
                var systemsInvolved = g.Select(r => r.SystemName).Distinct().ToList();
                decimal dbtSum = g.Sum(r => r.DebitAmount);
                decimal cdtSum = g.Sum(r => r.CreditAmount);

                // NetAllocation is credits minus debits, the opposite sign to the ledger's
                // NetBalance. Example: a group whose absolute excl amounts total 2500 out of 10000
                // shows 25.0 percent. Rows sourced from trucks or depots are counted together
                // through the "Sage Setup" prefix.
                var glSummary = new GlAccountSummaryDto
                {
                    GlCode = g.Key.GlCode,
                    GlDescription = GetGlDescription(g.Key.GlCode, g.Key.GlDescription),
                    SystemNames = systemsInvolved,
                    TxnCount = g.Count(),
                    DebitTotal = dbtSum,
                    CreditTotal = cdtSum,
                    NetAllocation = cdtSum - dbtSum,
                    PercentageOfTotal = Math.Round((g.Sum(r => Math.Abs(r.AmountExcl)) / totalExclMagnitude) * 100, 1),
                    FromCostGroupCount = g.Count(r => r.GlSource == "Cost Group"),
                    FromSageSetupCount = g.Count(r => r.GlSource != null && r.GlSource.StartsWith("Sage Setup")),
                    FromSystemLedgerCount = g.Count(r => r.GlSource == "System Ledger"),
                    FromAuditTransCount = g.Count(r => r.GlSource == "Audit Trans"),
                    UnmappedCount = g.Count(r => !r.IsMapped)
                };

                // A match needs the row code and ledger code to be equal after normalization,
                // compared case-insensitively.
                if (evoLookup.TryGetValue(g.Key.GlCode, out var evoItem))
                {
                    glSummary.HasEvolutionData = true;
                    glSummary.EvolutionCount = evoItem.TxnCount;
                    glSummary.EvolutionDebit = evoItem.TotalDebit;
                    glSummary.EvolutionCredit = evoItem.TotalCredit;
                    glSummary.EvolutionNet = evoItem.NetBalance;
                }

                // Without ledger data, the order here is final: mapped codes ascending, then the
                // "(Unmapped)" group last.
                summary.GlAccountSummaries.Add(glSummary);
            }

            // Append Sage Evolution GL accounts with zero core allocations (if applicable)
            if (summary.HasEvolutionData)
            {
                // Ledger accounts with no journal rows are added with zero journal figures so the
                // comparison still shows them.
                foreach (var item in evoLookup)
                {
                    if (!processedGlCodes.Contains(item.Key))
                    {
                        var evoRec = item.Value;
                        // These lines carry only ledger figures, and their system list names the
                        // trial balance as the sole source.
                        summary.GlAccountSummaries.Add(new GlAccountSummaryDto
                        {
                            GlCode = item.Key,
                            GlDescription = GetGlDescription(item.Key, evoRec.GlDescription),
                            SystemNames = new List<string> { "Sage Evolution TB" },
                            TxnCount = 0,
                            DebitTotal = 0m,
                            CreditTotal = 0m,
                            NetAllocation = 0m,
                            PercentageOfTotal = 0m,
                            HasEvolutionData = true,
                            EvolutionCount = evoRec.TxnCount,
                            EvolutionDebit = evoRec.TotalDebit,
                            EvolutionCredit = evoRec.TotalCredit,
                            EvolutionNet = evoRec.NetBalance
                        });
                    }
                }

                // The list is re-sorted after the ledger-only lines are appended, with the same
                // rule as the grouping so "(Unmapped)" stays last.
                summary.GlAccountSummaries = summary.GlAccountSummaries
                    .OrderBy(g => g.GlCode == "(Unmapped)" ? 1 : 0)
                    .ThenBy(g => g.GlCode)
                    .ToList();
            }

            // The summary is returned with both its system and GL summary lists filled in.
            return summary;
        }

        /// <summary>
        /// Row shape shared by all five journal queries. Dapper fills it by matching the SQL column
        /// aliases to these property names, so renaming a property means renaming the alias in
        /// every query.
        /// </summary>
        private class RawTransactionRecord
        {
            public string OrderNo { get; set; } = string.Empty;
            public string DocNo { get; set; } = string.Empty;
            public DateTime? TranDate { get; set; }
            /// <summary>
            /// The stored period, or yyyymm derived in SQL from the fallback date.
            /// </summary>
            public int Period { get; set; }
            public int SystemType { get; set; }
            public string TranType { get; set; } = string.Empty;
            /// <summary>
            /// 2 marks revenue and 3 marks cost in the journal queries. The mapping rules use 1 as
            /// a match-either value.
            /// </summary>
            public int ValueType { get; set; }
            /// <summary>
            /// 1 is own fleet and 2 is subcontractor, as computed in SQL.
            /// </summary>
            public int FleetType { get; set; }
            public string AccountNo { get; set; } = string.Empty;
            public string AccountName { get; set; } = string.Empty;
            public string RegNo { get; set; } = string.Empty;
            public string FleetNo { get; set; } = string.Empty;
            public string SubCode { get; set; } = string.Empty;
            public int CostGroup { get; set; }
            public decimal Quantity { get; set; }
            public decimal AmountExcl { get; set; }
            public decimal VatAmount { get; set; }
            public decimal AmountIncl { get; set; }
            public string DepotCode { get; set; } = string.Empty;
            /// <summary>
            /// Depot GL code from the diesel or wash-bay depot join. It is used as the second half
            /// of tier B.
            /// </summary>
            public string DepotGl { get; set; } = string.Empty;
            /// <summary>
            /// FINCODE from the audit-trail join, used by tier D.
            /// </summary>
            public string FinCode { get; set; } = string.Empty;
        }

        /// <summary>
        /// One truckinfo row with blanks in place of nulls. Only the cost group and the three
        /// account fields take part in GL mapping here.
        /// </summary>
        private class TruckLookup
        {
            public string RegNo { get; set; } = string.Empty;
            public string FleetNo { get; set; } = string.Empty;
            public string CrNumber { get; set; } = string.Empty;
            /// <summary>
            /// 0 when the truck has no cost group. Such a truck never fills a row's cost group.
            /// </summary>
            public int CostGroup { get; set; }
            public string SageSalesAcc { get; set; } = string.Empty;
            public string SageDieselAcc { get; set; } = string.Empty;
            public string SageWashbAcc { get; set; } = string.Empty;
        }

        /// <summary>
        /// Tier A rule: applies when CostGroupMo equals the row's resolved cost group and the
        /// system and fleet types match exactly.
        /// </summary>
        private class CostGroupDetailLookup
        {
            public int CostGroupMo { get; set; }
            public int FleetType { get; set; }
            /// <summary>
            /// A value of 1 matches both revenue and cost rows, while other values must equal the
            /// row's value type.
            /// </summary>
            public int ValueType { get; set; }
            public int SystemType { get; set; }
            public string GlCode { get; set; } = string.Empty;
        }

        /// <summary>
        /// Tier C rule keyed only by system, fleet and value type. An exact value-type rule is
        /// preferred over one with ValueType 1.
        /// </summary>
        private class CompanyGlDetailLookup
        {
            public int FleetType { get; set; }
            public int ValueType { get; set; }
            public int SystemType { get; set; }
            public string GlCode { get; set; } = string.Empty;
        }
    }
}
