/*
 * Exposes two read-only TFN API query endpoints on the controller: one fetches a single order, the
 * other lists transactions since a given date. Each endpoint opens a database connection and loads
 * stored API settings. It then merges those settings with optional caller overrides for address,
 * username, password and customer number before calling the TFN service. Stored credentials are
 * used only when IsTrustedTfnHost accepts the resolved address. The service's raw JSON is passed
 * back inside an anonymous result object, with a plain-text fallback when it cannot be parsed.
 */
using System;
using System.Diagnostics;
using System.Text.Json;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class TfnController : ControllerBase
    {
        /// <summary>
        /// Accepts the order number either as a catch-all route segment, which may itself contain
        /// slashes, or as a query parameter. The route value wins when both are given.
        /// </summary>
        [HttpGet("order")]
        [HttpGet("order/{*orderNumber}")]
        public async Task<IActionResult> GetDirectOrder(
            string? orderNumber = null,
            [FromQuery(Name = "orderNumber")] string? queryOrderNumber = null,
            [FromQuery] string? customerNumber = null,
            [FromQuery] string apiVersion = "3",
            [FromQuery] string? environment = null,
            [FromQuery] string? username = null,
            [FromQuery] string? password = null)
        {
            var rawInput = string.IsNullOrWhiteSpace(orderNumber) ? (queryOrderNumber ?? "") : orderNumber;
            // Unescaping first means an encoded slash such as %2F is treated like a literal slash
            // by the splitting below.
            rawInput = Uri.UnescapeDataString(rawInput).Trim();
            if (string.IsNullOrWhiteSpace(rawInput))
                return BadRequest(new { message = "orderNumber is required." });

            var cleanOrder = rawInput;
            string? derivedCustomer = null;

            if (cleanOrder.Contains('/'))
            {
                // Only the last segment is kept as the order number. For "ORD/ABC/12/345" the
                // parts are ORD, ABC, 12 and 345, so cleanOrder is "345" and derivedCustomer is
                // "ABC/12". For "ORD/345" or "X/345" only cleanOrder becomes "345" and no customer
                // is derived.
                var parts = cleanOrder.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                if (parts.Length > 0)
                {
                    cleanOrder = parts[^1];
                    if (parts.Length >= 3 && string.Equals(parts[0], "ORD", StringComparison.OrdinalIgnoreCase))
                    {
                        derivedCustomer = string.Join("/", parts[1..^1]);
                    }
                    else if (parts.Length >= 2 && string.Equals(parts[0], "ORD", StringComparison.OrdinalIgnoreCase))
                    {
                        cleanOrder = parts[^1];
                    }
                }
            }

            using var connection = _dbConnectionFactory.CreateConnection();
            
            // Only the apiservers row with apino 1 supplies defaults. When it is missing, every
            // default below becomes an empty string.
            var servers = await connection.QueryFirstOrDefaultAsync("SELECT apiuser, apipassword, apiaccount, apiurl FROM apiservers WHERE apino = 1 LIMIT 1");
            var dbUser = servers?.apiuser?.ToString()?.Trim() ?? "";
            var dbPass = servers?.apipassword?.ToString()?.Trim() ?? "";
            var dbAccount = servers?.apiaccount?.ToString()?.Trim() ?? "";
            var rawEnvironment = servers?.apiurl?.ToString()?.Trim() ?? "";
            // A blank stored address, or one containing ".asmx", is replaced by the built-in
            // default base address. Any trailing slash is removed so that "/api/..." paths can be
            // appended.
            var dbEnvironment = !string.IsNullOrWhiteSpace(rawEnvironment) && !rawEnvironment.Contains(".asmx", StringComparison.OrdinalIgnoreCase) ? rawEnvironment.TrimEnd('/') : "https://api.tfn.co.za";

            // A blank or "LIVE" environment means the stored address. Any other value is used as
            // the base address as given.
            string resolvedWebAddress = !string.IsNullOrWhiteSpace(environment) && !string.Equals(environment, "LIVE", StringComparison.OrdinalIgnoreCase) ? environment.Trim() : dbEnvironment;
            
            bool isTrustedHost = IsTrustedTfnHost(resolvedWebAddress, dbEnvironment);
            // Stored username and password are never released to an address that fails the
            // trusted-host check. A value of "********" counts as no password.
            string resolvedUser = !string.IsNullOrWhiteSpace(username) ? username.Trim() : (isTrustedHost ? dbUser : string.Empty);
            string resolvedPass = !string.IsNullOrWhiteSpace(password) && password.Trim() != "********" ? password.Trim() : (isTrustedHost ? dbPass : string.Empty);
            
            // The customer is chosen in this order: the query value, then the customer derived
            // from an ORD/.../number input, then the stored account.
            string resolvedCustomer = !string.IsNullOrWhiteSpace(customerNumber) ? customerNumber.Trim() :
                                      !string.IsNullOrWhiteSpace(derivedCustomer) ? derivedCustomer :
                                      dbAccount;
            string resolvedApiVersion = !string.IsNullOrWhiteSpace(apiVersion) ? apiVersion.Trim() : "3";

            // The request is rejected when the host is untrusted, even if the caller supplied its
            // own credentials.
            if (!isTrustedHost || string.IsNullOrWhiteSpace(resolvedUser) || string.IsNullOrWhiteSpace(resolvedPass))
            {
                return BadRequest(new { message = "TFN API credentials are not configured or an untrusted target host was specified." });
            }

            // The timing covers only the service call, not the database lookup above.
            var sw = Stopwatch.StartNew();
            var result = await _tfnService.GetOrderDetailsAsync(resolvedWebAddress, resolvedUser, resolvedPass, resolvedCustomer, cleanOrder, resolvedApiVersion);
            sw.Stop();

            // The url field is rebuilt here from the resolved values for display. templateUrl is a
            // fixed pattern string.
            return Ok(new
            {
                success = result.Success,
                statusCode = result.StatusCode,
                responseTimeMs = sw.ElapsedMilliseconds,
                url = $"{resolvedWebAddress}/api/Orders/{Uri.EscapeDataString(cleanOrder)}?customerNumber={Uri.EscapeDataString(resolvedCustomer)}&api-version={Uri.EscapeDataString(resolvedApiVersion)}",
                templateUrl = "{{baseUrl}}/api/Orders/:orderNumber?customerNumber=string&api-version=string",
                orderNumberUsed = cleanOrder,
                originalInput = rawInput,
                customerNumberUsed = resolvedCustomer,
                apiVersionUsed = resolvedApiVersion,
                message = result.Message,
                order = result.Order,
                rawJson = FormatJsonPretty(result.RawJson)
            });
        }

        /// <summary>
        /// Returns indented JSON when the input parses. Null or whitespace input comes back as-is,
        /// with null turned into an empty string. Unparseable input is returned unchanged.
        /// </summary>
        private static string FormatJsonPretty(string? rawJson)
        {
            if (string.IsNullOrWhiteSpace(rawJson)) return rawJson ?? string.Empty;
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(rawJson);
                return System.Text.Json.JsonSerializer.Serialize(doc.RootElement, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            }
            catch
            {
                return rawJson;
            }
        }

        [HttpGet("transactions")]
        public async Task<IActionResult> GetTransactions(
            [FromQuery] string? depotCode = null,
            [FromQuery] DateTime? capturedDateAfter = null,
            [FromQuery] string environment = "LIVE",
            [FromQuery] string? username = null,
            [FromQuery] string? password = null,
            [FromQuery] string? customerNumber = null)
        {
            using var connection = _dbConnectionFactory.CreateConnection();

            // A system-wide switch stops all pulls before any credentials are read.
            var disableAllApiPull = await Talnomex.Dashboard.Backend.Services.ApiPullGuard.IsAllApiPullDisabledAsync(connection);
            if (disableAllApiPull)
            {
                return BadRequest(new { success = false, message = "Pulling of all API transactions and invoices is currently disabled in System Parameters -> API Connection." });
            }

            
            // Infer supplier code from DATABASE (DIESEL_DEPOTS.DEPOTCODE -> TFNSUPPLIERCODE)
            string? derivedSupplierCode = null;
            if (!string.IsNullOrWhiteSpace(depotCode))
            {
                // The depot code maps to a TFN supplier code. An unknown depot leaves it null, and
                // that null is passed on to the credential lookup.
                var depotRow = await connection.QueryFirstOrDefaultAsync(
                    "SELECT tfnsuppliercode FROM diesel_depots WHERE DEPOTCODE = @DepotCode",
                    new { DepotCode = depotCode });
                
                derivedSupplierCode = depotRow?.tfnsuppliercode?.ToString();
            }

            var credentials = await ResolveTfnApiCredentialsAsync(connection, derivedSupplierCode);
            // The stored environment replaces the parameter only when the parameter is blank or
            // "LIVE". An explicit address is kept, and the trust check below then decides whether
            // stored credentials apply.
            if (string.IsNullOrWhiteSpace(environment) || string.Equals(environment, "LIVE", StringComparison.OrdinalIgnoreCase))
            {
                if (!string.IsNullOrWhiteSpace(credentials.Environment))
                {
                    environment = credentials.Environment;
                }
            }

            bool isTrustedHost = IsTrustedTfnHost(environment, credentials.Environment);
            if (string.IsNullOrWhiteSpace(username) && isTrustedHost)
            {
                username = credentials.Username;
            }
            if ((string.IsNullOrWhiteSpace(password) || password == "********"))
            {
                // The "********" placeholder is treated as a missing password, but it is only
                // replaced when the host is trusted.
                if (isTrustedHost) password = credentials.Password;
            }
            // Unlike the username and password, the customer number falls back to the stored value
            // whatever the trust result.
            if (string.IsNullOrWhiteSpace(customerNumber))
            {
                customerNumber = credentials.CustomerNumber;
            }

            // The call proceeds once all three values are non-blank, whether they came from the
            // caller or from stored credentials.
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password) || string.IsNullOrWhiteSpace(customerNumber))
            {
                return BadRequest(new { message = "TFN API credentials (Username, Password, Customer Number) are not configured in Supplier API Access or API Servers." });
            }

            // Without a date, the query covers the last 30 days counted from local midnight today.
            var queryDate = capturedDateAfter ?? DateTime.Today.AddDays(-30);
            var jsonString = await _tfnService.GetTransactionsAsync(
                environment, username, password, customerNumber, queryDate);

            // An empty service response is reported as a success with zero transactions, not as an
            // error.
            if (string.IsNullOrWhiteSpace(jsonString))
            {
                return Ok(new { success = true, count = 0, transactions = Array.Empty<object>() });
            }

            try
            {
                // Deserializing to JsonElement passes the service's JSON through unchanged in
                // shape. Any parse failure drops to the rawResponse variant, which still reports
                // success.
                var element = JsonSerializer.Deserialize<JsonElement>(jsonString);
                return Ok(new
                {
                    success = true,
                    environment,
                    customerNumber,
                    queryDate,
                    transactions = element
                });
            }
            catch
            {
                // If it's not valid JSON, return as text
                return Ok(new
                {
                    success = true,
                    environment,
                    customerNumber,
                    queryDate,
                    rawResponse = jsonString
                });
            }
        }

    }
}
