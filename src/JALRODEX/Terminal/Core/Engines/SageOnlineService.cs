/*
 * Reads a customer's balance stored in subgeneralinfo and, when remote calls are allowed and the
 * company has linked settings, fetches a live figure over HTTP and writes it back.
 * GetSageConfigAsync turns the companyinfo setup text into a SageConfig,
 * RefreshAndGetSageOnlineBalanceAsync reads the stored balance and accounting code and posts to a
 * CustomerAgeing summary endpoint, and TryExtractBalanceFromJson pulls the figure from the reply.
 * Failures in the lookup, the configuration or the HTTP call are caught, and the stored value is
 * returned instead of an exception. One HttpClient is shared by every call.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Dapper;
using System.Data;

namespace JALRODEX.Terminal.Core.Engines
{
    public static class SageOnlineService
    {
        /// <summary>
        /// Being static, one client serves every request. After 8 seconds the call throws, the
        /// surrounding catch takes it, and the stored balance is returned.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };

        /// <summary>Setting "ExternalApis:SageOnline": when set, it replaces the company's [LINKURL] base.</summary>
        public static string BaseUrl { get; set; } = string.Empty;

        /// <summary>
        /// Every string starts empty, so a tag missing from the setup text leaves an empty value
        /// rather than null.
        /// </summary>
        public class SageConfig
        {
            public bool Enabled { get; set; }
            public string Url { get; set; } = string.Empty;
            public string CompanyId { get; set; } = string.Empty;
            public string Username { get; set; } = string.Empty;
            public string Password { get; set; } = string.Empty;
            public string ApiKey { get; set; } = string.Empty;
        }

        /// <summary>
        /// Enabled is true when either trimmed flag equals "Y", ignoring case. Any exception is
        /// swallowed and the partly filled config is returned, so a failed query looks the same as
        /// a disabled link.
        /// </summary>
        public static async Task<SageConfig> GetSageConfigAsync(IDbConnection conn)
        {
            var config = new SageConfig();
            try
            {
                var row = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                SELECT 
                    COALESCE(FINDBSETUP, '') AS FinDbSetup,
                    COALESCE(getsageonlinebalance, 'N') AS GetSageOnlineBalance,
                    COALESCE(usesageonlinebalancefordiesel, 'N') AS UseSageOnlineForDiesel
                FROM companyinfo
                LIMIT 1;");

                if (row == null) return config;

                string getSageBal = Convert.ToString(row.GetSageOnlineBalance ?? "N").Trim();
                string useSageDie = Convert.ToString(row.UseSageOnlineForDiesel ?? "N").Trim();
                string setup = Convert.ToString(row.FinDbSetup ?? string.Empty);

                config.Enabled = string.Equals(getSageBal, "Y", StringComparison.OrdinalIgnoreCase) ||
                                 string.Equals(useSageDie, "Y", StringComparison.OrdinalIgnoreCase);

                if (string.IsNullOrWhiteSpace(setup)) return config;

                // Tags are tested in a fixed order and only the first one a line contains is used.
                // The tag and every semicolon on the line are removed, so "[LINKCOMPANY] 42;"
                // gives "42", and a semicolon inside a password is lost too. Untagged lines are
                // ignored, and a later line with the same tag overwrites an earlier one.
                var lines = setup.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var line in lines)
                {
                    var l = line.Trim();
                    if (l.Contains("[LINKURL]", StringComparison.OrdinalIgnoreCase))
                        config.Url = l.Replace("[LINKURL]", "", StringComparison.OrdinalIgnoreCase).Replace(";", "").Trim();
                    else if (l.Contains("[LINKCOMPANY]", StringComparison.OrdinalIgnoreCase))
                        config.CompanyId = l.Replace("[LINKCOMPANY]", "", StringComparison.OrdinalIgnoreCase).Replace(";", "").Trim();
                    else if (l.Contains("[LINKUSER]", StringComparison.OrdinalIgnoreCase))
                        config.Username = l.Replace("[LINKUSER]", "", StringComparison.OrdinalIgnoreCase).Replace(";", "").Trim();
                    else if (l.Contains("[LINKPASSWORD]", StringComparison.OrdinalIgnoreCase))
                        config.Password = l.Replace("[LINKPASSWORD]", "", StringComparison.OrdinalIgnoreCase).Replace(";", "").Trim();
                    else if (l.Contains("[LINKAPIKEY]", StringComparison.OrdinalIgnoreCase))
                        config.ApiKey = l.Replace("[LINKAPIKEY]", "", StringComparison.OrdinalIgnoreCase).Replace(";", "").Trim();
                }
            }
            catch { }
            return config;
        }

        /// <summary>
        /// A blank or "999999" subCode returns 0 without touching the database. In every other case
        /// the stored balance is the result, unless a remote refresh succeeds and replaces it.
        /// </summary>
        public static async Task<decimal> RefreshAndGetSageOnlineBalanceAsync(IDbConnection conn, string subCode, bool allowRemoteHttpCall = true)
        {
            string cleanSub = (subCode ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(cleanSub) || cleanSub == "999999") return 0m;

            decimal storedSageBalance = 0m;
            int accountingCode = 0;

            try
            {
                // The left join matches the client whose trimmed debtor code equals the
                // sub-account's trimmed linked account. With no match the accounting code is 0,
                // and the remote call is skipped later.
                var row = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                SELECT 
                    COALESCE(s.sageonlinebalance, 0) AS SageBalance,
                    COALESCE(c.accounting_code, 0) AS AccountingCode
                FROM subgeneralinfo s
                LEFT OUTER JOIN clients_info c ON TRIM(c.deb_code) = TRIM(s.diesellinkaccount)
                WHERE TRIM(s.crnumber) = @SubCode
                LIMIT 1;", new { SubCode = cleanSub });

                if (row != null)
                {
                    storedSageBalance = Convert.ToDecimal(row.SageBalance ?? (decimal)0);
                    accountingCode = Convert.ToInt32(row.AccountingCode ?? 0);
                }
            }
            catch
            {
                // If the joined query fails, only the balance is read again and accountingCode
                // stays 0, so no remote call follows. If this also fails, the balance is 0.
                try
                {
                    storedSageBalance = await conn.ExecuteScalarAsync<decimal>(
                        "SELECT COALESCE(sageonlinebalance, 0) FROM subgeneralinfo WHERE TRIM(crnumber) = @SubCode LIMIT 1;",
                        new { SubCode = cleanSub });
                }
                catch { }
            }

            if (!allowRemoteHttpCall || accountingCode <= 0) return storedSageBalance;

            try
            {
                var config = await GetSageConfigAsync(conn);
                // Password is not checked, so an empty password still sends a Basic header built
                // from "username:".
                if (!config.Enabled || string.IsNullOrWhiteSpace(config.Url) || string.IsNullOrWhiteSpace(config.CompanyId) || string.IsNullOrWhiteSpace(config.Username) || string.IsNullOrWhiteSpace(config.ApiKey))
                {
                    return storedSageBalance;
                }

                // Trailing slashes are trimmed so that appending "/CustomerAgeing" yields exactly
                // one slash.
                string base_url = (string.IsNullOrWhiteSpace(BaseUrl) ? config.Url : BaseUrl).TrimEnd('/');
                string endpoint = $"{base_url}/CustomerAgeing/GetSummary?apikey={Uri.EscapeDataString(config.ApiKey)}&CompanyId={Uri.EscapeDataString(config.CompanyId)}";

                // The body searches by accounting code up to today's local date, such as
                // "2024-03-05" in yyyy-MM-dd form, with flags set for customer, supplier, current
                // and 60, 90 and 120-day figures.
                var bodyObj = new
                {
                    search = accountingCode,
                    to_date = DateTime.Today.ToString("yyyy-MM-dd"),
                    customer = true,
                    supplier = true,
                    current = true,
                    last120days = true,
                    last90days = true,
                    last60days = true
                };

                using (var req = new HttpRequestMessage(HttpMethod.Post, endpoint))
                {
                    // The value is the UTF-8 text "username:password" encoded as Base64, as Basic
                    // authentication expects.
                    string auth = Convert.ToBase64String(Encoding.UTF8.GetBytes(config.Username + ":" + config.Password));
                    req.Headers.Authorization = new AuthenticationHeaderValue("Basic", auth);
                    req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    req.Content = new StringContent(JsonSerializer.Serialize(bodyObj), Encoding.UTF8, "application/json");

                    using (var resp = await _httpClient.SendAsync(req))
                    {
                        // A non-success status, or a reply without a parseable Balance, leaves
                        // both the returned value and the database unchanged.
                        if (resp.IsSuccessStatusCode)
                        {
                            var json = await resp.Content.ReadAsStringAsync();
                            if (TryExtractBalanceFromJson(json, out decimal liveBalance))
                            {
                                storedSageBalance = liveBalance;
                                // Writes to every row whose trimmed crnumber matches, so a later
                                // call with allowRemoteHttpCall false returns this figure.
                                await conn.ExecuteAsync("UPDATE subgeneralinfo SET sageonlinebalance = @Bal WHERE TRIM(crnumber) = @SubCode;",
                                    new { Bal = liveBalance, SubCode = cleanSub });
                            }
                        }
                    }
                }
            }
            catch { }

            return storedSageBalance;
        }

        private static bool TryExtractBalanceFromJson(string json, out decimal balance)
        {
            balance = 0m;
            if (string.IsNullOrWhiteSpace(json)) return false;

            try
            {
                // The first "Balance": key anywhere in the response wins, matched
                // case-insensitively, so a nested or earlier field with that name is taken
                // instead. A quoted value runs to its closing quote; otherwise the value runs to
                // the next comma, brace, bracket or line break. Surrounding quotes are stripped.
                // For example, {"Balance": "1234.50"} gives 1234.50.
                int idx = json.IndexOf("\"Balance\":", StringComparison.OrdinalIgnoreCase);
                if (idx < 0) return false;

                string sub = json.Substring(idx + "\"Balance\":".Length).Trim();
                // A value that opens with a quote ends at its closing quote. Otherwise it ends at
                // the first delimiter, and the rest of the string is used when no delimiter is
                // found.
                int endIdx = sub.StartsWith("\"") && sub.IndexOf('"', 1) > 0
                    ? sub.IndexOf('"', 1)
                    : sub.IndexOfAny(new char[] { ',', '}', ']', '\r', '\n' });
                string val = (endIdx >= 0 ? sub.Substring(0, endIdx) : sub).Trim().Trim('"');
                // NumberStyles.Any with the invariant culture accepts thousands separators, so a
                // quoted "1,234.50" gives 1234.50. An unquoted 1,234 is cut at the comma and gives
                // 1.
                return decimal.TryParse(val, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out balance);
            }
            catch
            {
                return false;
            }
        }
    }
}
