/*
 * Pushes a stored fuel order from the dieseltrans table to one of two external ordering APIs, and
 * proxies depot, product and invoice-PDF lookups to the service behind IMelnezoService.
 * PushOrderToMelnezo loads the order and its depot row, then picks a branch from the request path
 * and the depot's online-link flags. Each branch resolves an API key through its own
 * Resolve*CredentialsAsync method and sends the order. On success it writes the returned
 * references back onto the same dieseltrans row and sets fuelonlinesystem to 'Y'. Credentials come
 * from depot columns, supplier-specific tables and the apiservers master row, decrypted where
 * possible by DecryptIfNeeded.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    /// <summary>
    /// Both routes reach this one controller, so /api/melnezo/push/42 and /api/tffl/push/42 call
    /// the same action; PushOrderToMelnezo inspects the path to tell them apart.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    [Route("api/tffl")]
    public class MelnezoController : ControllerBase
    {
        private readonly DbConnectionFactory _dbConnectionFactory;
        private readonly IMelnezoService _melnezoService;
        private readonly IHttpClientFactory _httpClientFactory;
        /// <summary>
        /// Shared by every controller instance and used only when no IHttpClientFactory was
        /// injected.
        /// </summary>
        private static readonly HttpClient _fallbackHttpClient = new HttpClient();
        private readonly IConfiguration _configuration;

        /// <summary>
        /// The HTTP factory and configuration are optional; with no configuration the apino 6 base
        /// URL starts empty and relies on the apiservers row.
        /// </summary>
        public MelnezoController(
            DbConnectionFactory dbConnectionFactory,
            IMelnezoService melnezoService,
            IHttpClientFactory httpClientFactory = null,
            IConfiguration configuration = null)
        {
            _dbConnectionFactory = dbConnectionFactory;
            _melnezoService = melnezoService;
            _httpClientFactory = httpClientFactory;
            _configuration = configuration;
        }

        /// <summary>
        /// Accepts values stored either encrypted or in plain text: if decryption throws or yields
        /// blank, the trimmed input is returned unchanged, so " abc " that fails to decrypt comes
        /// back as "abc". Null or whitespace gives an empty string.
        /// </summary>
        private static string DecryptIfNeeded(string raw)
        {
            var value = (raw ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;

            try
            {
                var d = CryptoHelper.Decrypt(value);
                return !string.IsNullOrWhiteSpace(d) ? d.Trim() : value;
            }
            catch
            {
                return value;
            }
        }

        /// <summary>
        /// Returns the first candidate with visible content, trimmed, so (" ", " x ") gives "x";
        /// when all are blank it returns an empty string.
        /// </summary>
        private static string FirstNonEmpty(params string[] candidates)
        {
            foreach (var c in candidates)
            {
                if (!string.IsNullOrWhiteSpace(c)) return c.Trim();
            }
            return string.Empty;
        }

        /// <summary>
        /// Trims, then cuts to at most maxLen characters, so a 25-character reference with maxLen
        /// 20 keeps its first 20; null becomes empty.
        /// </summary>
        private static string Truncate(string value, int maxLen)
        {
            var v = (value ?? string.Empty).Trim();
            return v.Length <= maxLen ? v : v.Substring(0, maxLen);
        }

        /// <summary>
        /// Precedence for the apino 5 key is depot token, then supplier rows, then the apiservers
        /// master row, each later source consulted only while the key is still blank. The
        /// environment defaults to LIVE, is upper-cased from the depot setting, and can be forced
        /// to TEST by the master URL, so the returned environment is never blank.
        /// </summary>
        private async Task<(string apiKey, string apiEnv)> ResolveMelnezoCredentialsAsync(IDbConnection connection, string depotToken = null, string depotEnv = null, string supplierCode = null)
        {
            var token = DecryptIfNeeded(depotToken);
            var env = string.IsNullOrWhiteSpace(depotEnv) ? "LIVE" : depotEnv.Trim().ToUpperInvariant();

            // 1. Try resolving by supplier
            if (string.IsNullOrWhiteSpace(token) && !string.IsNullOrWhiteSpace(supplierCode))
            {
                try
                {
                    // Dapper dynamic rows can be read as IDictionary<string, object>, which lets
                    // the loop probe several possible column names without knowing the table's
                    // shape.
                    dynamic childSup = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT * FROM apiserverschild
                        WHERE apiserverno = 5 AND TRIM(subcontractorno) = @SubCode
                        LIMIT 1;", new { SubCode = supplierCode.Trim() });
                    if (childSup is System.Collections.Generic.IDictionary<string, object> dSup)
                    {
                        // Keys are tried in this order and the first that decrypts to a non-blank
                        // value wins.
                        foreach (var key in new[] { "apikey", "apipassword", "apiaccountno", "token" })
                        {
                            if (dSup.TryGetValue(key, out var v) && v != null && !string.IsNullOrWhiteSpace(v.ToString()))
                            {
                                token = DecryptIfNeeded(v.ToString());
                                if (!string.IsNullOrWhiteSpace(token)) break;
                            }
                        }
                    }
                }
                catch { }

                // The second supplier table is only queried when the child-server row gave no
                // usable key.
                if (string.IsNullOrWhiteSpace(token))
                {
                    try
                    {
                        dynamic sApi = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                            SELECT * FROM supplierapiaccessinfo
                            WHERE apitype = 5 AND TRIM(crnumber) = @SubCode
                            LIMIT 1;", new { SubCode = supplierCode.Trim() });
                        if (sApi is System.Collections.Generic.IDictionary<string, object> dSup)
                        {
                            foreach (var key in new[] { "apikey", "ApiKey", "token", "password" })
                            {
                                if (dSup.TryGetValue(key, out var v) && v != null && !string.IsNullOrWhiteSpace(v.ToString()))
                                {
                                    token = DecryptIfNeeded(v.ToString());
                                    if (!string.IsNullOrWhiteSpace(token)) break;
                                }
                            }
                        }
                    }
                    catch { }
                }
            }

            // 2. Master Server Credentials (apiservers row where apino = 5)
            try
            {
                // This query runs even when a key is already known, because the URL still decides
                // the environment.
                dynamic srv = await connection.QueryFirstOrDefaultAsync<dynamic>("SELECT apikey, apipassword, apiurl FROM apiservers WHERE apino = 5 LIMIT 1;");
                if (srv != null)
                {
                    if (string.IsNullOrWhiteSpace(token))
                    {
                        token = FirstNonEmpty(
                            DecryptIfNeeded(srv.apikey?.ToString() ?? ""),
                            DecryptIfNeeded(srv.apipassword?.ToString() ?? "")
                        );
                    }
                    string url = Convert.ToString(srv.apiurl ?? "").Trim();
                    // Any of these substrings in the master URL overrides the depot's environment
                    // setting with TEST, even when the depot says LIVE.
                    if (url.Contains("otrsup", StringComparison.OrdinalIgnoreCase) ||
                        url.Contains("test", StringComparison.OrdinalIgnoreCase) ||
                        url.Contains("qa", StringComparison.OrdinalIgnoreCase))
                    {
                        env = "TEST";
                    }
                }
            }
            catch { }

            return (token, env);
        }

        /// <summary>
        /// Unlike the apino 5 resolver, the master row is read first and supplier rows then
        /// override it: a key from supplierapiaccessinfo replaces one from apiserverschild, which
        /// replaces the master key.
        /// </summary>
        private async Task<(string apiUrl, string apiKey)> ResolveTfflCredentialsAsync(IDbConnection connection, string supplierCode = null)
        {
            // The configured URL is the default; a non-blank, non-local URL from the apiservers
            // row replaces it.
            var apiUrl = _configuration?["ExternalApis:Tffl"] ?? "";
            var apiKey = string.Empty;

            // 1. Master Server Credentials (apiservers row where apino = 6)
            try
            {
                dynamic srv = await connection.QueryFirstOrDefaultAsync<dynamic>("SELECT * FROM apiservers WHERE apino = 6 LIMIT 1;");
                if (srv != null)
                {
                    string url = Convert.ToString(srv.apiurl ?? "").Trim();
                    // Blank URLs and loopback hosts are ignored so the configured URL stays in
                    // effect.
                    if (!string.IsNullOrWhiteSpace(url) &&
                        !url.Contains("127.0.0.1", StringComparison.OrdinalIgnoreCase) &&
                        !url.Contains("localhost", StringComparison.OrdinalIgnoreCase))
                    {
                        apiUrl = url.TrimEnd('/');
                    }
                    apiKey = FirstNonEmpty(
                        DecryptIfNeeded(srv.apikey?.ToString() ?? ""),
                        DecryptIfNeeded(srv.apipassword?.ToString() ?? "")
                    );
                }
            }
            catch { }

            // 2. Supplier-Specific Credentials
            if (!string.IsNullOrWhiteSpace(supplierCode))
            {
                try
                {
                    dynamic childSup = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT * FROM apiserverschild
                        WHERE apiserverno = 6 AND TRIM(subcontractorno) = @SubCode
                        LIMIT 1;", new { SubCode = supplierCode.Trim() });
                    if (childSup is System.Collections.Generic.IDictionary<string, object> dSup)
                    {
                        foreach (var key in new[] { "apikey", "apipassword", "apiaccountno", "token" })
                        {
                            if (dSup.TryGetValue(key, out var v) && v != null && !string.IsNullOrWhiteSpace(v.ToString()))
                            {
                                var resolved = DecryptIfNeeded(v.ToString());
                                if (!string.IsNullOrWhiteSpace(resolved))
                                {
                                    apiKey = resolved;
                                    break;
                                }
                            }
                        }
                    }
                }
                catch { }

                // Runs whether or not the child-server lookup succeeded, so this table has the
                // final say for a supplier.
                try
                {
                    dynamic sApi = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT * FROM supplierapiaccessinfo
                        WHERE apitype = 6 AND TRIM(crnumber) = @SubCode
                        LIMIT 1;", new { SubCode = supplierCode.Trim() });
                    if (sApi is System.Collections.Generic.IDictionary<string, object> dSup)
                    {
                        foreach (var key in new[] { "apikey", "ApiKey", "token", "password" })
                        {
                            if (dSup.TryGetValue(key, out var v) && v != null && !string.IsNullOrWhiteSpace(v.ToString()))
                            {
                                var resolved = DecryptIfNeeded(v.ToString());
                                if (!string.IsNullOrWhiteSpace(resolved))
                                {
                                    apiKey = resolved;
                                    break;
                                }
                            }
                        }
                    }
                }
                catch { }
            }

            return (apiUrl.TrimEnd('/'), apiKey);
        }

        [HttpPost("push/{orderNo}")]
        public async Task<IActionResult> PushOrderToMelnezo(int orderNo)
        {
            using IDbConnection connection = _dbConnectionFactory.CreateConnection();
            
            // The order row is read dynamically; its upper-case columns (DEPOTCODE, HORSEREGNO,
            // ORDERLITER and so on) are accessed by name below.
            var order = await connection.QueryFirstOrDefaultAsync<dynamic>(
                "SELECT * FROM dieseltrans WHERE ODERNO = @OrderNo",
                new { OrderNo = orderNo });

            if (order == null) return NotFound(new { success = false, message = $"Order #{orderNo} not found." });

            // 1. Resolve Depot & Melnezo Token
            int depotCode = Convert.ToInt32(order.DEPOTCODE ?? 0);
            // A missing DEPOTCODE becomes 0, which only finds a depot if one is stored under code
            // 0.
            var depot = await connection.QueryFirstOrDefaultAsync<dynamic>(
                "SELECT * FROM diesel_depots WHERE DEPOTCODE = @DepotCode",
                new { DepotCode = depotCode });

            if (depot == null) return BadRequest(new { success = false, message = $"Depot #{depotCode} not found." });

            // The depot row is kept as a dictionary so settings can be looked up by column name
            // without regard to case.
            var depotJson = depot as IDictionary<string, object>;
            // Returns the trimmed value of the first column whose name matches case-insensitively,
            // or an empty string when the column is absent or null.
            string ReadDepotSetting(string name)
            {
                if (depotJson != null)
                {
                    foreach (var kv in depotJson)
                    {
                        if (string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase) && kv.Value != null)
                        {
                            return kv.Value.ToString().Trim();
                        }
                    }
                }
                return string.Empty;
            }

            var reqPath = Request.Path;
            // Requests arriving through the api/tffl route always take branch A, whatever the
            // depot flags say.
            bool isTfflEndpoint = reqPath.Value?.Contains("/api/tffl", StringComparison.OrdinalIgnoreCase) ?? false;
            bool tfflOnlineLink = string.Equals(ReadDepotSetting("tfflonlinelink"), "Y", StringComparison.OrdinalIgnoreCase);
            // Either of two flag columns set to "Y" marks the depot as linked to the apino 5
            // service.
            bool melnezoOnlineLink = string.Equals(ReadDepotSetting("melnezoonlinelink"), "Y", StringComparison.OrdinalIgnoreCase) ||
                                       string.Equals(ReadDepotSetting("xfuelsonlinelink"), "Y", StringComparison.OrdinalIgnoreCase);

            // ==========================================================
            // BRANCH A: TFFL External API (/api/external)
            // ==========================================================
            if (isTfflEndpoint || (tfflOnlineLink && !melnezoOnlineLink))
            {
                // The depot's supplier setting takes priority over the order's CRE_CODE when
                // choosing supplier-specific credentials.
                string supplierRaw = ReadDepotSetting("tfflsupplier");
                string supplierCode = FirstNonEmpty(supplierRaw, order.CRE_CODE?.ToString() ?? "");

                var resolvedTffl = await ResolveTfflCredentialsAsync(connection, supplierCode);
                string apiUrl = resolvedTffl.apiUrl;
                string apiKey = resolvedTffl.apiKey;

                // A blank key stops the push with 400 before any HTTP call is made.
                if (string.IsNullOrWhiteSpace(apiKey))
                {
                    return BadRequest(new { success = false, message = string.Format("TFFL API Key is not configured for depot '{0}' or in API Servers (apino = 6).", depot.DEPOTNAME) });
                }

                string tfflDepotRaw = ReadDepotSetting("tffldepotcode");
                string tfflDepotName = string.Empty;
                // Only a positive numeric tffldepotcode triggers the name lookup; a failed lookup
                // leaves the name empty and the fallbacks below apply.
                if (int.TryParse(tfflDepotRaw, out int tfflId) && tfflId > 0)
                {
                    try
                    {
                        string lookupName = await connection.QueryFirstOrDefaultAsync<string>("SELECT tffl_depot_name FROM tffl_depots WHERE tffl_depot_id = @Id LIMIT 1;", new { Id = tfflId });
                        tfflDepotName = lookupName?.Trim() ?? string.Empty;
                    }
                    catch { }
                }

                // Branch reference fallback: looked-up name, then tffldepot, then tffldepotcode
                // itself only if it is not numeric, then the depot name, then the internal code.
                // With tffldepotcode "12" whose lookup fails, "12" is skipped and the next
                // non-blank setting is used.
                string tfflDepotRef = FirstNonEmpty(
                    tfflDepotName,
                    ReadDepotSetting("tffldepot"),
                    !int.TryParse(tfflDepotRaw, out _) ? tfflDepotRaw : string.Empty,
                    depot.DEPOTNAME?.ToString() ?? "",
                    depotCode.ToString()
                );
                double litres = Convert.ToDouble(order.ORDERLITER ?? 0);

                var tfflPayload = new
                {
                    custOrderRef = orderNo.ToString(),
                    branch = tfflDepotRef,
                    vehicleRegNo = order.HORSEREGNO?.ToString()?.Trim() ?? "",
                    driver = FirstNonEmpty(order.DRIVERNUMBER?.ToString() ?? "", "DRIVER"),
                    type = 1,
                    litres = litres
                };

                // The API expects the x-api-key header rather than a bearer token.
                string tfflEndpoint = apiUrl + "/orders";

                try
                {
                    var httpClient = _httpClientFactory?.CreateClient() ?? _fallbackHttpClient;
                    using var request = new HttpRequestMessage(HttpMethod.Post, tfflEndpoint);
                    request.Headers.TryAddWithoutValidation("x-api-key", apiKey);
                    request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    request.Content = new StringContent(JsonSerializer.Serialize(tfflPayload), Encoding.UTF8, "application/json");

                    // The caller's abort token cancels the outbound call and the body read if the
                    // client disconnects.
                    using var resp = await httpClient.SendAsync(request, HttpContext.RequestAborted);
                    string responseText = await resp.Content.ReadAsStringAsync(HttpContext.RequestAborted);

                    // The upstream status code and raw body are passed straight back to the
                    // caller.
                    if (!resp.IsSuccessStatusCode)
                    {
                        return StatusCode((int)resp.StatusCode, new { success = false, message = $"TFFL Order Push Failed (HTTP {(int)resp.StatusCode}): {responseText}" });
                    }

                    string derivedAccountNo = string.Empty;
                    string derivedOrderNumber = string.Empty;
                    try
                    {
                        using var doc = JsonDocument.Parse(responseText);
                        var root = doc.RootElement;
                        // Identifiers may sit either at the top level or inside a "data" object;
                        // only one of these levels is searched.
                        if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("data", out var dataProp) && dataProp.ValueKind == JsonValueKind.Object)
                        {
                            root = dataProp;
                        }
                        if (root.ValueKind == JsonValueKind.Object)
                        {
                            foreach (var prop in root.EnumerateObject())
                            {
                                // If several matching properties appear, the last one read wins.
                                if (string.Equals(prop.Name, "id", StringComparison.OrdinalIgnoreCase) || string.Equals(prop.Name, "orderId", StringComparison.OrdinalIgnoreCase))
                                {
                                    var val = prop.Value;
                                    derivedAccountNo = val.ToString();
                                }
                                else if (string.Equals(prop.Name, "orderNumber", StringComparison.OrdinalIgnoreCase) || string.Equals(prop.Name, "order_number", StringComparison.OrdinalIgnoreCase))
                                {
                                    var val = prop.Value;
                                    derivedOrderNumber = val.ToString();
                                }
                            }
                        }
                    }
                    catch { }

                    // PASTELREF prefers the API's id while CRE_INVNO prefers its order number;
                    // each falls back to the other and then to the local order number, limited to
                    // 100 and 20 characters.
                    string pastelRef = Truncate(FirstNonEmpty(derivedAccountNo, derivedOrderNumber, orderNo.ToString()), 100);
                    string creInvNo = Truncate(FirstNonEmpty(derivedOrderNumber, derivedAccountNo, orderNo.ToString()), 20);

                    // This branch overwrites CRE_INVNO unconditionally, unlike branch B.
                    await connection.ExecuteAsync(@"
                        UPDATE dieseltrans
                        SET PASTELREF = @PastelRef,
                            CRE_INVNO = @CreInvNo,
                            fuelonlinesystem = 'Y'
                        WHERE ODERNO = @OrderNo;",
                        new { PastelRef = pastelRef, CreInvNo = creInvNo, OrderNo = orderNo });

                    // Any exception here, including network errors and timeouts, is returned as
                    // 400 with its message.
                    return Ok(new { success = true, message = $"Order #{orderNo} pushed successfully to TFFL.", pastelRef = pastelRef, creInvNo = creInvNo });
                }
                catch (Exception ex)
                {
                    return BadRequest(new { success = false, message = "TFFL Order Push Error: " + ex.Message });
                }
            }

            // ==========================================================
            // BRANCH B: Melnezo / X-Fuels API (/api/melnezo)
            // ==========================================================
            string supplierRawCode = ReadDepotSetting("xfuelssuppliers");
            // Branch B reads its supplier from the xfuelssuppliers column, again falling back to
            // CRE_CODE.
            string supplierCodeB = FirstNonEmpty(supplierRawCode, order.CRE_CODE?.ToString() ?? "");

            // The melnezotoken depot column is passed as the depot token, so a token stored on the
            // depot outranks every other source.
            string pastelDepotCode = ReadDepotSetting("melnezotoken");

            var resolvedCreds = await ResolveMelnezoCredentialsAsync(connection, pastelDepotCode, ReadDepotSetting("melnezoenvironment"), supplierCodeB);
            string apiKeyB = resolvedCreds.apiKey;
            string apiEnv = string.IsNullOrWhiteSpace(resolvedCreds.apiEnv) ? "LIVE" : resolvedCreds.apiEnv;

            // The depot sent to the API is the first non-blank of two depot-code columns, then the
            // internal depot code.
            var pastelDepot = FirstNonEmpty(
                ReadDepotSetting("xfuelsdepotcode"),
                ReadDepotSetting("melnezodepotcode"),
                depotCode.ToString()
            );
            if (string.IsNullOrWhiteSpace(apiKeyB))
            {
                return BadRequest(new { success = false, message = string.Format("Melnezo / X-Fuels API Token is not configured for depot '{0}' or in System Parameters -> API Servers (apino = 5).", depot.DEPOTNAME) });
            }

            // A null order date falls back to today; the date is sent as eight digits in
            // year-month-day order.
            DateTime orderDate = order.ORDERDATE != null ? Convert.ToDateTime(order.ORDERDATE) : DateTime.Today;

            // Litres is sent as the raw ORDERLITER text, or "0" when null; FuelGrade and OrderType
            // are fixed.
            var orderReq = new MelnezoOrderRequestDto
            {
                OrderType = "FUEL",
                Action = "CREATE",
                Depot = pastelDepot,
                VehicleRegNo = order.HORSEREGNO?.ToString() ?? "",
                DriverName = FirstNonEmpty(order.DRIVERNUMBER?.ToString() ?? "", "Driver"),
                Litres = order.ORDERLITER?.ToString() ?? "0",
                FuelGrade = "1",
                CustOrderRef = orderNo.ToString(),
                OrderDate = orderDate.ToString("yyyyMMdd")
            };

            try
            {
                // The token travels inside the request object, while the environment is passed
                // separately to the service.
                orderReq.Token = apiKeyB;
                var result = await _melnezoService.CreateOrderAsync(orderReq, apiEnv);

                // A non-empty order number counts as success even if Status is not "S".
                if (result.Status == "S" || !string.IsNullOrEmpty(result.OrderNumber))
                {
                    string pastelRef = Truncate(FirstNonEmpty(result.OrderNumber, orderNo.ToString()), 100);
                    string creInvNo = Truncate(FirstNonEmpty(result.OrderNumber, orderNo.ToString()), 20);

                    // CRE_INVNO is only filled when it is currently blank, so an existing invoice
                    // number is kept; tdnotp stores the returned PIN.
                    await connection.ExecuteAsync(@"
                        UPDATE dieseltrans 
                        SET PASTELREF = @PastelRef,
                            CRE_INVNO = CASE WHEN COALESCE(TRIM(CRE_INVNO), '') = '' THEN @CreRef ELSE CRE_INVNO END,
                            tdnotp = @Pin,
                            fuelonlinesystem = 'Y'
                        WHERE ODERNO = @OrderNo",
                        new
                        {
                            PastelRef = pastelRef,
                            CreRef = creInvNo,
                            Pin = result.Pin,
                            OrderNo = orderNo
                        });

                    return Ok(new { success = true, message = $"Order #{orderNo} pushed successfully to Melnezo.", orderNumber = result.OrderNumber, pin = result.Pin, status = result.Status });
                }
                else
                {
                    // Service-level rejections are reported as 400 carrying the service's own
                    // error code and message.
                    return BadRequest(new { 
                        success = false, 
                        message = $"Melnezo Order Push Failed. Error {result.ErrorCode}: {result.ErrorMessage}",
                        errorCode = result.ErrorCode,
                        errorMessage = result.ErrorMessage
                    });
                }
            }
            catch (Exception ex)
            {
                return BadRequest(new { success = false, message = "Melnezo Order Push Error: " + ex.Message });
            }
        }

        /// <summary>
        /// When no token is supplied, only the apiservers master row is used, since no depot or
        /// supplier is given.
        /// </summary>
        [HttpGet("depots")]
        public async Task<IActionResult> GetDepots([FromQuery] string token = null, [FromQuery] string env = "LIVE")
        {
            using IDbConnection connection = _dbConnectionFactory.CreateConnection();
            if (string.IsNullOrWhiteSpace(token))
            {
                var creds = await ResolveMelnezoCredentialsAsync(connection);
                token = creds.apiKey;
                // The resolver always returns a non-blank environment, so a query-string env is
                // ignored whenever the token comes from the database.
                if (!string.IsNullOrWhiteSpace(creds.apiEnv)) env = creds.apiEnv;
            }
            if (string.IsNullOrWhiteSpace(token)) return BadRequest(new { success = false, message = "Melnezo / X-Fuels API Token is required (configure in System Parameters -> API Servers apino 5, or pass token parameter)." });
            return Ok(await _melnezoService.GetDepotsAsync(token, env));
        }

        /// <summary>
        /// Same token and environment resolution as GetDepots, then the service's product list is
        /// returned as-is.
        /// </summary>
        [HttpGet("products")]
        public async Task<IActionResult> GetProducts([FromQuery] string token = null, [FromQuery] string env = "LIVE")
        {
            using IDbConnection connection = _dbConnectionFactory.CreateConnection();
            if (string.IsNullOrWhiteSpace(token))
            {
                var creds = await ResolveMelnezoCredentialsAsync(connection);
                token = creds.apiKey;
                if (!string.IsNullOrWhiteSpace(creds.apiEnv)) env = creds.apiEnv;
            }
            if (string.IsNullOrWhiteSpace(token)) return BadRequest(new { success = false, message = "Melnezo / X-Fuels API Token is required (configure in System Parameters -> API Servers apino 5, or pass token parameter)." });
            return Ok(await _melnezoService.GetProductsAsync(token, env));
        }

        /// <summary>
        /// Unlike the list endpoints, this one has no database fallback: the token must be
        /// supplied.
        /// </summary>
        [HttpGet("invoice/{invoiceRef}")]
        public async Task<IActionResult> DownloadInvoicePdf(string invoiceRef, [FromQuery] string token, [FromQuery] string env = "LIVE")
        {
            if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(invoiceRef))
                return BadRequest(new { success = false, message = "Token and invoiceRef are required." });

            var pdfBytes = await _melnezoService.DownloadInvoicePdfAsync(token, invoiceRef, env);
            // Null and zero-length results are both reported as 404.
            if (pdfBytes == null || pdfBytes.Length == 0)
                return NotFound(new { success = false, message = "Invoice PDF not found or error retrieving PDF." });

            // The download name embeds the reference, for example Melnezo_Invoice_INV1.pdf for
            // invoiceRef INV1.
            return File(pdfBytes, "application/pdf", $"Melnezo_Invoice_{invoiceRef}.pdf");
        }
    }
}
