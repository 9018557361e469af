/*
 * Connects the dashboard to the FuelU 2.0 API. It logs in, caches the session for 20 minutes, and
 * sends authorised requests that log in again once after a 401. It pulls the depot and product
 * catalogues into the local fuelu2_depots and fuelu2_products tables. It also creates drivers and
 * vehicles on the server and writes the returned ids back to workemail and truckinfo. Every public
 * method opens its own connection and runs EnsureTablesExistAsync before doing any work. Failed
 * API calls are turned into one readable line by ExtractReadableApiError and recorded through
 * LogApiErrorSafeAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Extensions.Logging;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class FuelU2Service : IFuelU2Service
    {
        /// <summary>
        /// Returns the cached session for this credential set, or logs in with a form POST to
        /// /Users/login and caches the result. When forceRefresh is true the cache lookup is
        /// skipped, but the new session still overwrites the cached entry.
        /// </summary>
        private async Task<CachedTokenSession> GetLoginSessionAsync(System.Data.IDbConnection connection, FuelU2Credentials creds, bool forceRefresh = false)
        {
            // All three values are required, so a blank one throws before any cache lookup or HTTP
            // call is made.
            if (string.IsNullOrWhiteSpace(creds.BaseUrl) || 
                string.IsNullOrWhiteSpace(creds.Email) || 
                string.IsNullOrWhiteSpace(creds.Password))
            {
                throw new InvalidOperationException("Fuel U 2 API credentials (Login Email and Password) are not configured in API Servers (apino = 11) or Supplier API Access.");
            }

            string cacheKey = $"{creds.BaseUrl.ToLowerInvariant()}|{creds.Email.ToLowerInvariant()}|{creds.Password}";

            // A cached session is reused only when no refresh is forced, it has not passed its
            // local expiry, and its token is non-blank.
            if (!forceRefresh && 
                _tokenCache.TryGetValue(cacheKey, out var cached) && 
                cached.ExpiresAtUtc > DateTime.UtcNow && 
                !string.IsNullOrWhiteSpace(cached.Token))
            {
                return cached;
            }

            string loginUrl = $"{creds.BaseUrl}/Users/login";
            
            // The token argument is null because this is the call that obtains a token.
            using var request = CreateHttpRequest(HttpMethod.Post, loginUrl, null);
            request.Content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                { "Email", creds.Email },
                { "Password", creds.Password },
                { "Method", "API Call" },
                { "UserAgent", "web" }
            });

            using var response = await _httpClient.SendAsync(request);
            var content = await response.Content.ReadAsStringAsync();

            // On a failed status the body is reduced to readable text and logged with the email
            // but not the password, then thrown; nothing is cached in this case.
            if (!response.IsSuccessStatusCode)
            {
                string cleanErr = ExtractReadableApiError(content, (int)response.StatusCode);
                await LogApiErrorSafeAsync(connection, loginUrl, "POST", (int)response.StatusCode, response.StatusCode.ToString(), $"FuelU2 Login failed: {cleanErr}", $"Email={creds.Email}", content, "SYSTEM");
                throw new HttpRequestException($"FuelU 2.0 login failed ({(int)response.StatusCode} {response.StatusCode}): {cleanErr}");
            }

            // A success body that is not valid JSON makes Parse throw, and the exception goes to
            // the caller.
            using var doc = JsonDocument.Parse(content);
            var root = doc.RootElement;
            
            // TryGetStringProperty falls back to a case-insensitive match, so a "Token" property
            // is also accepted.
            string token = TryGetStringProperty(root, "token") ?? "";
            if (string.IsNullOrWhiteSpace(token))
            {
                throw new InvalidOperationException("FuelU 2.0 login response did not contain a 'token' property.");
            }
            
            string? customerId = TryGetStringProperty(root, "customerId");
            string? customerName = TryGetStringProperty(root, "customerName");
            
            // The nested customer object is read only when the top level has no usable
            // customerName. Its "name" is tried before "companyName", and its "id" is used only if
            // the top-level customerId was blank.
            if (string.IsNullOrWhiteSpace(customerName) && root.TryGetProperty("customer", out var customerElement) && customerElement.ValueKind == JsonValueKind.Object)
            {
                customerName = TryGetStringProperty(customerElement, "name") ?? TryGetStringProperty(customerElement, "companyName");
                if (string.IsNullOrWhiteSpace(customerId))
                {
                    customerId = TryGetStringProperty(customerElement, "id");
                }
            }

            var session = new CachedTokenSession
            {
                Token = token,
                CustomerId = customerId,
                CustomerName = customerName,
                ExpiresAtUtc = DateTime.UtcNow.AddMinutes(20)
            };
            _tokenCache[cacheKey] = session;

            return session;
        }

        /// <summary>
        /// Helper that performs a request and, on 401 Unauthorized, automatically invalidates 
        /// the cached token, re-authenticates once and retries the original request.
        /// </summary>
        private async Task<(HttpResponseMessage Response, string Content, CachedTokenSession ActiveSession)> SendAuthorizedAsync(
            System.Data.IDbConnection connection, 
            FuelU2Credentials creds, 
            Func<string, HttpRequestMessage> requestFactory)
        {
            // requestFactory builds a fresh request for each attempt with the current token,
            // because HttpClient will not send the same HttpRequestMessage twice.
            var session = await GetLoginSessionAsync(connection, creds, forceRefresh: false);

            using var req1 = requestFactory(session.Token);
            var resp1 = await _httpClient.SendAsync(req1);

            // Only 401 triggers a retry, and only once. A second 401, a 403 or any other status is
            // returned to the caller as it is.
            if (resp1.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                resp1.Dispose();
                // Token expired or invalid, force refresh and retry once
                session = await GetLoginSessionAsync(connection, creds, forceRefresh: true);
                using var req2 = requestFactory(session.Token);
                var resp2 = await _httpClient.SendAsync(req2);
                var cont2 = await resp2.Content.ReadAsStringAsync();
                // The caller owns the returned response and must dispose it; its body has already
                // been read into the string.
                return (resp2, cont2, session);
            }

            var content = await resp1.Content.ReadAsStringAsync();
            return (resp1, content, session);
        }

        /// <summary>
        /// Tries an exact property name first, then a case-insensitive scan. Non-string values come
        /// back as their JSON text, so a number 42 gives "42". The result is null when the element
        /// is not an object or has no such property.
        /// </summary>
        private static string? TryGetStringProperty(JsonElement element, string propName)
        {
            if (element.ValueKind != JsonValueKind.Object) return null;

            if (element.TryGetProperty(propName, out var val))
            {
                return val.ValueKind == JsonValueKind.String ? val.GetString() : val.ToString();
            }
            
            foreach (var prop in element.EnumerateObject())
            {
                if (string.Equals(prop.Name, propName, StringComparison.OrdinalIgnoreCase))
                {
                    return prop.Value.ValueKind == JsonValueKind.String ? prop.Value.GetString() : prop.Value.ToString();
                }
            }
            return null;
        }

        /// <summary>
        /// Reduces an error body to one line. An empty body gives a generic message, HTML gives a
        /// fixed text, and a JSON string is returned as it is. A JSON object gives its message and
        /// field errors joined by " | ". Anything else is returned raw, cut to 400 characters.
        /// </summary>
        private static string ExtractReadableApiError(string responseBody, int? statusCode = null)
        {
            if (string.IsNullOrWhiteSpace(responseBody))
            {
                return statusCode is null 
                    ? "Empty error response from FuelU 2.0 API." 
                    : $"HTTP {statusCode} from FuelU 2.0 API.";
            }

            var trimmed = responseBody.Trim();

            // Cloudflare or HTML response
            if (trimmed.StartsWith("<", StringComparison.Ordinal))
            {
                // An HTML body with status 403, or one that mentions cloudflare, is reported as a
                // WAF block. Other HTML is reported by status only, so page markup never reaches
                // the message.
                if (statusCode == 403 || trimmed.Contains("cloudflare", StringComparison.OrdinalIgnoreCase))
                {
                    return "HTTP 403 Forbidden (Cloudflare WAF / rate-limit protection on FuelU 2.0 API).";
                }
                return statusCode.HasValue ? $"HTTP {statusCode.Value} error returned by FuelU 2.0 server." : "HTML error page returned by FuelU 2.0 server.";
            }

            try
            {
                using var doc = JsonDocument.Parse(trimmed);
                var root = doc.RootElement;

                if (root.ValueKind == JsonValueKind.String)
                {
                    return root.GetString() ?? trimmed;
                }

                if (root.ValueKind == JsonValueKind.Object)
                {
                    var details = new List<string>();

                    // Takes the first of message, detail, error and title that is present. A
                    // present but empty "message" still ends the chain here, because
                    // TryGetStringProperty returns "" rather than null, and the whitespace check
                    // below then drops it.
                    var mainMsg = TryGetStringProperty(root, "message") ?? 
                                  TryGetStringProperty(root, "detail") ?? 
                                  TryGetStringProperty(root, "error") ?? 
                                  TryGetStringProperty(root, "title");

                    // The stock validation title is skipped because the errors object carries the
                    // detail. For example, {"title":"One or more validation errors
                    // occurred.","errors":{"Email":["Required"]}} gives "Email: Required".
                    if (!string.IsNullOrWhiteSpace(mainMsg) && !string.Equals(mainMsg, "One or more validation errors occurred.", StringComparison.OrdinalIgnoreCase))
                    {
                        details.Add(mainMsg.Trim());
                    }

                    if (root.TryGetProperty("errors", out var errorsElement) && errorsElement.ValueKind == JsonValueKind.Object)
                    {
                        foreach (var err in errorsElement.EnumerateObject())
                        {
                            if (err.Value.ValueKind == JsonValueKind.Array)
                            {
                                // Entries in each field's array are converted to text, blanks are
                                // removed, and the rest are joined with "; " after the field name.
                                var items = err.Value.EnumerateArray()
                                    .Select(x => x.ValueKind == JsonValueKind.String ? x.GetString() : x.ToString())
                                    .Where(x => !string.IsNullOrWhiteSpace(x));
                                details.Add($"{err.Name}: {string.Join("; ", items)}");
                            }
                            else
                            {
                                // A non-array field value is written as its JSON text.
                                details.Add($"{err.Name}: {err.Value}");
                            }
                        }
                    }

                    if (details.Count > 0)
                    {
                        return string.Join(" | ", details);
                    }
                }
            }
            catch
            {
                // Not JSON
            }

            // Also reached for JSON arrays, numbers, objects with no recognised fields, and bodies
            // that failed to parse. For example, a 1000-character body returns its first 400
            // characters followed by "...".
            return trimmed.Length > 400 ? trimmed.Substring(0, 400) + "..." : trimmed;
        }

        /// <summary>
        /// Normalises South African mobile numbers into a clean numeric format: 27 + 9-digit cell number.
        /// </summary>
        private static string NormalizeZaMobile(string? rawCell)
        {
            // Keeps only the digits and takes the last nine with "27" in front. Both "082 123
            // 4567" and "+27 82 123 4567" become "27821234567". Fewer than nine digits falls back
            // to GenericDriverMobile.
            string digits = new string((rawCell ?? "").Where(char.IsDigit).ToArray());
            if (digits.Length >= 9)
            {
                return "27" + digits.Substring(digits.Length - 9);
            }
            return GenericDriverMobile;
        }

        private static bool IsValidNonEmptyGuid(string? val)
        {
            // The value is trimmed before parsing, and the all-zero GUID is rejected.
            return !string.IsNullOrWhiteSpace(val) 
                && Guid.TryParse(val.Trim(), out Guid g) 
                && g != Guid.Empty;
        }

        /// <summary>
        /// Fetches the depots, then the products, optionally replaces the local tables, and returns
        /// both lists sorted with their counts. The first failing HTTP call returns a failure
        /// result. Any exception inside the try becomes Status false with the exception message.
        /// </summary>
        public async Task<FuelU2SyncResult> SyncAllAsync(string? supplierCode = null, string? overrideUrl = null, string? overrideEmail = null, string? overridePassword = null, bool persistToDb = true)
        {
            using var connection = OpenConnection();
            await EnsureTablesExistAsync(connection);

            try
            {
                var creds = await ResolveCredentialsAsync(connection, supplierCode, overrideUrl, overrideEmail, overridePassword);
                
                // An override password forces a fresh login, so that password is checked against
                // the server instead of relying on a cached session.
                var initialSession = await GetLoginSessionAsync(connection, creds, forceRefresh: !string.IsNullOrWhiteSpace(overridePassword));

                // 1. GET /SupplierDepots/maps
                string depotsUrl = $"{creds.BaseUrl}/SupplierDepots/maps";
                // activeSession is the session after any 401 re-login, and its customer name is
                // used in the final message.
                var (depResp, depContent, activeSession) = await SendAuthorizedAsync(connection, creds, token => CreateHttpRequest(HttpMethod.Get, depotsUrl, token));

                // The response is disposed once its status has been checked, since the body is
                // already held as a string.
                using (depResp)
                {
                    if (!depResp.IsSuccessStatusCode)
                    {
                        string err = ExtractReadableApiError(depContent, (int)depResp.StatusCode);
                        await LogApiErrorSafeAsync(connection, depotsUrl, "GET", (int)depResp.StatusCode, depResp.StatusCode.ToString(), err, null, depContent, "SYSTEM");
                        return new FuelU2SyncResult
                        {
                            Status = false,
                            BaseUrl = creds.BaseUrl,
                            LoginEmail = creds.Email,
                            Msg = $"Depots API error ({(int)depResp.StatusCode}): {err}"
                        };
                    }
                }

                // Parse depots
                var depotsList = new List<FuelU2DepotDto>();
                using (var doc = JsonDocument.Parse(depContent))
                {
                    // A depot body that is not a JSON array fails the whole sync. The products
                    // body below is treated differently.
                    if (doc.RootElement.ValueKind != JsonValueKind.Array)
                    {
                        return new FuelU2SyncResult { Status = false, BaseUrl = creds.BaseUrl, LoginEmail = creds.Email, Msg = "Invalid JSON format returned for FuelU 2.0 depots." };
                    }

                    foreach (var el in doc.RootElement.EnumerateArray())
                    {
                        string? id = (TryGetStringProperty(el, "id") ?? "").Trim();
                        string? name = (TryGetStringProperty(el, "name") ?? "").Trim();

                        // Entries with a blank id are skipped, and names are cut to 250
                        // characters.
                        if (!string.IsNullOrWhiteSpace(id))
                        {
                            if (name.Length > 250) name = name.Substring(0, 250);
                            depotsList.Add(new FuelU2DepotDto { Id = id, Name = name });
                        }
                    }
                }

                // 2. GET /Products
                string productsUrl = $"{creds.BaseUrl}/Products";
                var (prodResp, prodContent, _) = await SendAuthorizedAsync(connection, creds, token => CreateHttpRequest(HttpMethod.Get, productsUrl, token));

                using (prodResp)
                {
                    if (!prodResp.IsSuccessStatusCode)
                    {
                        string err = ExtractReadableApiError(prodContent, (int)prodResp.StatusCode);
                        await LogApiErrorSafeAsync(connection, productsUrl, "GET", (int)prodResp.StatusCode, prodResp.StatusCode.ToString(), err, null, prodContent, "SYSTEM");
                        return new FuelU2SyncResult
                        {
                            Status = false,
                            BaseUrl = creds.BaseUrl,
                            LoginEmail = creds.Email,
                            Msg = $"Products API error ({(int)prodResp.StatusCode}): {err}"
                        };
                    }
                }

                var productsList = new List<FuelU2ProductDto>();
                using (var doc = JsonDocument.Parse(prodContent))
                {
                    // A product body that is not an array gives zero products and the sync still
                    // succeeds.
                    if (doc.RootElement.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var el in doc.RootElement.EnumerateArray())
                        {
                            string? id = (TryGetStringProperty(el, "id") ?? "").Trim();
                            string? number = (TryGetStringProperty(el, "number") ?? "").Trim();
                            string? name = (TryGetStringProperty(el, "name") ?? "").Trim();

                            if (!string.IsNullOrWhiteSpace(id))
                            {
                                // Product numbers are cut to 45 characters and names to 250.
                                if (number.Length > 45) number = number.Substring(0, 45);
                                if (name.Length > 250) name = name.Substring(0, 250);

                                productsList.Add(new FuelU2ProductDto { Id = id, Number = number, Name = name });
                            }
                        }
                    }
                }

                // Each table is emptied and then refilled with one INSERT per row, and products
                // are only touched after all depots are in. When persistToDb is false, the fetched
                // lists are still returned but the tables are left alone.
                if (persistToDb)
                {
                    // Replace local DB caches
                    await connection.ExecuteAsync("DELETE FROM fuelu2_depots", null);
                    foreach (var d in depotsList)
                    {
                        await connection.ExecuteAsync("INSERT INTO fuelu2_depots (id, name) VALUES (@Id, @Name)", new { d.Id, d.Name });
                    }

                    await connection.ExecuteAsync("DELETE FROM fuelu2_products", null);
                    foreach (var p in productsList)
                    {
                        await connection.ExecuteAsync("INSERT INTO fuelu2_products (id, number, name) VALUES (@Id, @Number, @Name)", 
                            new { p.Id, p.Number, p.Name });
                    }
                }

                // The message names the customer when the login returned one, and falls back to
                // the login email otherwise.
                string custInfo = !string.IsNullOrWhiteSpace(activeSession.CustomerName) 
                    ? $" for '{activeSession.CustomerName}'" 
                    : $" as '{creds.Email}'";

                return new FuelU2SyncResult
                {
                    Status = true,
                    BaseUrl = creds.BaseUrl,
                    LoginEmail = creds.Email,
                    CustomerName = activeSession.CustomerName,
                    CustomerId = activeSession.CustomerId,
                    DepotsCount = depotsList.Count,
                    ProductsCount = productsList.Count,
                    Depots = depotsList.OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase).ToList(),
                    Products = productsList.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList(),
                    Msg = $"Synchronised {depotsList.Count} FuelU 2.0 depots and {productsList.Count} products{custInfo}."
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error synchronising FuelU 2.0 depots & products");
                // A result built in this catch carries no BaseUrl or LoginEmail.
                return new FuelU2SyncResult { Status = false, Msg = ex.Message };
            }
        }

        public async Task<FuelU2SyncResult> TestConnectionAsync(
            string? supplierCode = null, 
            string? overrideUrl = null, 
            string? overrideEmail = null, 
            string? overridePassword = null, 
            bool syncCatalog = true)
        {
            // A connection test is a full catalogue fetch; syncCatalog only decides whether the
            // local tables are rewritten.
            return await SyncAllAsync(supplierCode, overrideUrl, overrideEmail, overridePassword, persistToDb: syncCatalog);
        }

        public async Task<FuelU2Response> SyncProductsAsync(string? supplierCode = null)
        {
            // Both depots and products are synced and stored, but only the product count is
            // reported.
            var cat = await SyncAllAsync(supplierCode, persistToDb: true);
            return new FuelU2Response
            {
                Status = cat.Status,
                Msg = cat.Status ? $"{cat.ProductsCount} FuelU 2.0 products synchronised successfully." : cat.Msg
            };
        }

        public async Task<FuelU2Response> SyncDepotsAsync(string? supplierCode = null)
        {
            // Both depots and products are synced and stored, but only the depot count is
            // reported.
            var cat = await SyncAllAsync(supplierCode, persistToDb: true);
            return new FuelU2Response
            {
                Status = cat.Status,
                Msg = cat.Status ? $"{cat.DepotsCount} FuelU 2.0 depots synchronised successfully." : cat.Msg
            };
        }

        public async Task<IEnumerable<FuelU2ProductDto>> GetProductsAsync()
        {
            using var connection = OpenConnection();
            await EnsureTablesExistAsync(connection);

            // Reads only the local table with no API call, so it stays empty until a sync has run
            // with persistToDb true.
            return await connection.QueryAsync<FuelU2ProductDto>(
                "SELECT id, number, name FROM fuelu2_products ORDER BY name");
        }

        public async Task<IEnumerable<FuelU2DepotDto>> GetDepotsAsync()
        {
            using var connection = OpenConnection();
            await EnsureTablesExistAsync(connection);

            return await connection.QueryAsync<FuelU2DepotDto>(
                "SELECT id, name FROM fuelu2_depots ORDER BY name");
        }

        /// <summary>
        /// Creates a driver with a POST that carries its values in the query string, then stores
        /// the returned id on matching workemail rows. Failures are returned as (false, "",
        /// message) rather than thrown.
        /// </summary>
        private async Task<(bool Success, string DriverId, string ErrorMsg)> ProvisionDriverInternalAsync(
            System.Data.IDbConnection connection, FuelU2Credentials creds, string slnCode, string driverName, string cellNumber)
        {
            // A blank driver name is replaced by GenericDriverCode, which is also used for
            // matching below.
            string effectiveName = !string.IsNullOrWhiteSpace(driverName) ? driverName.Trim() : GenericDriverCode;
            string cleanCell = NormalizeZaMobile(cellNumber);
            
            // Both values are escaped, so "Jan Smit" is sent as "Jan%20Smit".
            string url = $"{creds.BaseUrl}/Drivers?FirstName={Uri.EscapeDataString(effectiveName)}&MobileNumber={Uri.EscapeDataString(cleanCell)}";

            try
            {
                var (resp, content, _) = await SendAuthorizedAsync(connection, creds, token => CreateHttpRequest(HttpMethod.Post, url, token));
                using (resp)
                {
                    if (resp.IsSuccessStatusCode)
                    {
                        using var doc = JsonDocument.Parse(content);
                        string driverId = (TryGetStringProperty(doc.RootElement, "id") ?? "").Trim();
                        
                        // A success status whose id is missing or not a non-empty GUID falls
                        // through to the error path and is logged as a failed provision.
                        if (IsValidNonEmptyGuid(driverId))
                        {
                            // Matches rows whose trimmed SLNCODE equals slnCode or whose trimmed
                            // SLNNAME equals the effective name, so several rows can be updated.
                            int rows = await connection.ExecuteAsync(@"
                                UPDATE workemail
                                SET fuelu2driverid = @DriverId
                                WHERE TRIM(SLNCODE) = @SlnCode OR TRIM(COALESCE(SLNNAME, '')) = @DriverName",
                                new { DriverId = driverId, SlnCode = slnCode.Trim(), DriverName = effectiveName });

                            // Only for the generic driver code, and only when no row matched: an
                            // SMS-only workemail row is inserted with the generic mobile. Any
                            // insert error is ignored and the call still reports success.
                            if (rows == 0 && string.Equals(slnCode.Trim(), GenericDriverCode, StringComparison.OrdinalIgnoreCase))
                            {
                                try
                                {
                                    await connection.ExecuteAsync(@"
                                        INSERT INTO workemail (SLNCODE, EMAIL, SLNNAME, cellnumber, smsonly, fuelu2driverid)
                                        VALUES (@SlnCode, '', @DriverName, @Cell, 'Y', @DriverId)",
                                        new { SlnCode = GenericDriverCode, DriverName = GenericDriverCode, Cell = GenericDriverMobile, DriverId = driverId });
                                }
                                catch {}
                            }

                            return (true, driverId, string.Empty);
                        }
                    }

                    // Reached both for a failed status and for a success status without a usable
                    // id.
                    string err = ExtractReadableApiError(content, (int)resp.StatusCode);
                    await LogApiErrorSafeAsync(connection, url, "POST", (int)resp.StatusCode, resp.StatusCode.ToString(), $"Driver provision failed: {err}", $"Driver={effectiveName}, Mobile={cleanCell}", content, "SYSTEM");
                    return (false, string.Empty, err);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error provisioning FuelU2 driver {DriverName}", effectiveName);
                return (false, string.Empty, ex.Message);
            }
        }

        private async Task<(bool Success, string TruckId, string ErrorMsg)> ProvisionVehicleInternalAsync(
            System.Data.IDbConnection connection, FuelU2Credentials creds, string regNo, int capacity)
        {
            // The registration is upper-cased and stripped of non-alphanumerics, so "ca 123-456"
            // becomes "CA123456". If nothing is left, for example from "---", the trimmed
            // upper-cased raw value is sent instead.
            string cleanReg = Regex.Replace((regNo ?? "").ToUpperInvariant(), "[^A-Z0-9]", "");
            if (string.IsNullOrWhiteSpace(cleanReg))
            {
                cleanReg = (regNo ?? "").Trim().ToUpperInvariant();
            }

            // A capacity of zero or less becomes 800, and anything under 100 is raised to 100. So
            // 0 gives 800, 50 gives 100 and 1200 stays 1200.
            int safeCapacity = Math.Max(capacity > 0 ? capacity : 800, 100);
            string url = $"{creds.BaseUrl}/Vehicles?Capacity={safeCapacity}&RegistrationNumber={Uri.EscapeDataString(cleanReg)}";

            try
            {
                var (resp, content, _) = await SendAuthorizedAsync(connection, creds, token => CreateHttpRequest(HttpMethod.Post, url, token));
                using (resp)
                {
                    if (resp.IsSuccessStatusCode)
                    {
                        using var doc = JsonDocument.Parse(content);
                        string truckId = (TryGetStringProperty(doc.RootElement, "id") ?? "").Trim();

                        if (IsValidNonEmptyGuid(truckId))
                        {
                            // The first clause removes only spaces and hyphens from the stored
                            // REGISTRATIONO before comparing it with cleanReg. The second compares
                            // the trimmed, upper-cased raw input. Unlike the driver path, updating
                            // zero rows still counts as success.
                            await connection.ExecuteAsync(@"
                                UPDATE truckinfo
                                SET fuelu2truckid = @TruckId
                                WHERE UPPER(REPLACE(REPLACE(COALESCE(REGISTRATIONO, ''), ' ', ''), '-', '')) = @CleanReg
                                   OR UPPER(TRIM(COALESCE(REGISTRATIONO, ''))) = @RawReg",
                                new { TruckId = truckId, CleanReg = cleanReg, RawReg = (regNo ?? "").Trim().ToUpperInvariant() });

                            return (true, truckId, string.Empty);
                        }
                    }

                    string err = ExtractReadableApiError(content, (int)resp.StatusCode);
                    await LogApiErrorSafeAsync(connection, url, "POST", (int)resp.StatusCode, resp.StatusCode.ToString(), $"Vehicle provision failed: {err}", $"RegNo={cleanReg}, Capacity={safeCapacity}", content, "SYSTEM");
                    return (false, string.Empty, err);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error provisioning FuelU2 vehicle {RegNo}", cleanReg);
                return (false, string.Empty, ex.Message);
            }
        }

        public async Task<bool> ProvisionDriverAsync(string driverName, string cellNumber)
        {
            using var connection = OpenConnection();
            await EnsureTablesExistAsync(connection);

            var creds = await ResolveCredentialsAsync(connection);
            // The driver name is passed as both the code and the name, so rows match on either
            // SLNCODE or SLNNAME equal to it.
            var (success, _, _) = await ProvisionDriverInternalAsync(connection, creds, driverName, driverName, cellNumber);
            return success;
        }

        public async Task<bool> ProvisionVehicleAsync(string regNo, int capacity)
        {
            using var connection = OpenConnection();
            await EnsureTablesExistAsync(connection);

            var creds = await ResolveCredentialsAsync(connection);
            // Only the success flag is returned; the error text goes to the log and the API error
            // record.
            var (success, _, _) = await ProvisionVehicleInternalAsync(connection, creds, regNo, capacity);
            return success;
        }
    }
}
