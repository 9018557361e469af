/*
 * Looks up fmsquery rows for one order sheet on a depot database and passes them to the write and
 * check steps. It also pushes one order to a depot's PlaceOrder HTTP endpoint as a form post. The
 * push first needs an endpoint, merchant credentials and a token. It then reads the order row and
 * tries up to seven registration numbers, stopping at the first success or JSON error. Each
 * attempt is logged through LogFmsStatusMessageAsync, and each response body goes to the depot's
 * fmslog table; a success records the returned FMS order number in OrderLinMapping.
 */
using Dapper;
using Microsoft.AspNetCore.Http;
using MySqlConnector;
using System.Data;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class TalnoMexFmsService : ITalnoMexFmsService
    {
        /// <summary>
        /// Maps depot ApiErrorCode values to readable wording, matching keys case-insensitively; it
        /// is only used for the warning written when a JSON push response reports failure.
        /// </summary>
        private static readonly Dictionary<string, string> MelnezoErrorCodeMessages = new(StringComparer.OrdinalIgnoreCase)
        {
            ["01"] = "Invalid Token",
            ["02"] = "Customer not linked to Depot with discount",
            ["03"] = "Update order: order does not exist",
            ["04"] = "Duplicate order create",
            ["05"] = "Unable to cancel order. Order not in correct state",
            ["06"] = "Product not active for customer at the depot",
            ["07"] = "Update of order failed. Order not in correct state",
            ["99"] = "Unknown Action"
        };

        /// <summary>
        /// Iterates the source database's fmsquery for a site. Returns true if at least one depot returned data.
        /// </summary>
        public async Task<bool> BackfillFmsQueryAsync(TalnoMexConnInfo depot, string sourceDatabase, string remoteOrderNo, int localOrderNo, int hopDepth)
        {
            // A depth above 10 returns false before any database work; a depth of exactly 10 still
            // runs.
            if (hopDepth > 10)
            {
                _log.LogWarning("BackfillFmsQuery hop depth exceeded (10) for order {LocalOrderNo}", localOrderNo);
                return false;
            }

            // A remote order number of "0" means there is none, so the local number is used as the
            // sheet (remote "0", local 512 gives sheet "512").
            string sheet = remoteOrderNo != "0" ? remoteOrderNo : localOrderNo.ToString();

            DataTable writeDt;
            DataTable checkDt;
            // Both queries share one connection that is closed before the results are passed on,
            // so the helpers work from the loaded DataTables, not live readers.
            await using (var conn = new MySqlConnection(depot.BuildConnectionString()))
            {
                await conn.OpenAsync();
                // Selects only the four columns the write step reads, filtered by sheet and source
                // database and ordered by id so rows are handled in insertion order.
                const string writeSql = "SELECT md5query, apiendpoint, databasename, ordernumber FROM fmsquery WHERE sheetnumber = @Sheet AND databasename = @Db ORDER BY id ASC";
                using (var cmd = new MySqlCommand(writeSql, conn))
                {
                    cmd.Parameters.AddWithValue("@Sheet", sheet);
                    cmd.Parameters.AddWithValue("@Db", sourceDatabase);
                    using var rdr = await cmd.ExecuteReaderAsync();
                    writeDt = new DataTable(); writeDt.Load(rdr);
                }
                // Same filter and order as the write query, but with all columns, for the check
                // step.
                const string checkSql = "SELECT * FROM fmsquery WHERE sheetnumber = @Sheet AND databasename = @Db ORDER BY id ASC";
                using (var cmd = new MySqlCommand(checkSql, conn))
                {
                    cmd.Parameters.AddWithValue("@Sheet", sheet);
                    cmd.Parameters.AddWithValue("@Db", sourceDatabase);
                    using var rdr = await cmd.ExecuteReaderAsync();
                    checkDt = new DataTable(); checkDt.Load(rdr);
                }
            }

            // No rows for this sheet in either query means there is nothing to backfill from this
            // depot.
            if (writeDt.Rows.Count == 0 && checkDt.Rows.Count == 0)
                return false;

            // The write step runs before the check step and is keyed by the local order number,
            // while the check step gets the sheet value.
            if (writeDt.Rows.Count > 0)
                await WriteFmsQueryRowsAsync(depot, writeDt, localOrderNo);

            if (checkDt.Rows.Count > 0)
                await CheckFmsQueryAsync(depot, checkDt, sheet);

            return true;
        }

        /// <summary>
        /// Pushes the order to an external depot's PlaceOrder HTTP endpoint (Legacy / premi-point).
        /// Premi-point responses are parsed as JSON and per-error-code wording is logged.
        /// </summary>
        private async Task<bool> PushOrderToPremiDepotAsync(TalnoMexConnInfo depot, int orderNo, string databaseName, string? endpointOverride, JsonElement? extra)
        {
            try
            {
                // A supplied override replaces the depot's configured endpoint; an empty result
                // stops the push.
                string endpoint = endpointOverride ?? depot.MelnezoPlaceOrderEndpoint;
                if (string.IsNullOrEmpty(endpoint))
                {
                    _log.LogWarning("PushOrderToPremiDepot: no endpoint configured for order {OrderNo}", orderNo);
                    return false;
                }

                var creds = await ResolvePushCredentialsAsync(depot, databaseName, orderNo);
                if (!creds.found)
                {
                    _log.LogWarning("PushOrderToPremiDepot: no merchant credentials for db {Db}", databaseName);
                    return false;
                }

                // Normalises the base URL, so a configured "api" becomes "api/PlaceOrder".
                string placeEndpoint = endpoint;
                if (!placeEndpoint.EndsWith("/")) placeEndpoint += "/";
                if (!placeEndpoint.EndsWith("PlaceOrder", StringComparison.OrdinalIgnoreCase))
                    placeEndpoint += "PlaceOrder";

                // The token's authId is sent in every attempt below, so a failed token stops the
                // push before any HTTP call is made.
                var tokenRes = await ResolveMelnezoTokenAsync(depot, databaseName, creds);
                if (!tokenRes.authOk)
                {
                    _log.LogWarning("PushOrderToPremiDepot: PremiTokengen failed for order {OrderNo}", orderNo);
                    await LogFmsStatusMessageAsync("", orderNo, "", endpoint, $"PremiTokengen for db={databaseName}", "token generation failed");
                    return false;
                }

                await using var connection = new MySqlConnection(depot.BuildConnectionString());
                await connection.OpenAsync();

                // A missing order row returns false without writing to either log.
                var firstRow = await connection.QueryFirstOrDefaultAsync<TalnoMexFmsOrder>("SELECT orderdate, maxlitres, ordercode FROM orders WHERE orderno = @OrderNo;", new { OrderNo = orderNo });
                if (firstRow == null) return false;

                // The depot expects a compact date, so 2024-03-07 would be sent as "20240307"; a
                // null date is sent as an empty string.
                string apiOrderDate = firstRow.orderdate != null
                    ? Convert.ToDateTime(firstRow.orderdate).ToString("yyyyMMdd")
                    : "";

                // A depot code that is not numeric is sent as 0.
                int fmsDepotCode = int.TryParse(creds.fmsDepotCode, out int _fmscode) ? _fmscode : 0;
                // Invariant culture keeps a decimal point in the value, so 1500.5 stays "1500.5"
                // whatever the server locale is.
                string apiMaxLitres = firstRow.maxlitres.ToString(CultureInfo.InvariantCulture);
                string apiOrderRef = firstRow.ordercode ?? "";

                // Posts the form for one registration number and returns the status code with the
                // trimmed body. The body, cut to 250 characters, goes to fmslog on the open
                // connection; any error from that insert is ignored and does not change the
                // result.
                async Task<(int statusCode, string body)> SendPlaceOrderAsync(string regNoToSend)
                {
                    using var req = new HttpRequestMessage(HttpMethod.Post, placeEndpoint)
                    {
                        Content = new FormUrlEncodedContent(new Dictionary<string, string>
                        {
                            ["ApiUserName"] = creds.apiUserName,
                            ["ApiAuthId"] = tokenRes.authId!,
                            ["ApiClientNo"] = creds.clientNo,
                            ["ApiRegNo"] = regNoToSend,
                            ["ApiOrderDate"] = apiOrderDate,
                            ["ApiFmsDepotNo"] = fmsDepotCode.ToString(CultureInfo.InvariantCulture),
                            ["ApiMaxLitres"] = apiMaxLitres,
                            ["ApiOrderRef"] = apiOrderRef
                        })
                    };

                    using var resp = await _httpClient.SendAsync(req);
                    string body = (await resp.Content.ReadAsStringAsync()).Trim();

                    try
                    {
                        await connection.ExecuteAsync("INSERT INTO fmslog (orderno, fmslog, logdatetime) VALUES (@OrderNo, @Log, NOW());",
                            new { OrderNo = orderNo, Log = body.Length > 250 ? body.Substring(0, 250) : body });
                    }
                    catch { }

                    return ((int)resp.StatusCode, body);
                }

                string? lastRespBody = null;
                int lastStatus = 0;
                // Seven attempts: attempt 0 sends the linked fleet id, and attempts 1 to 6 send
                // single letters from partloop + 64, giving 'A' (65) through 'F' (70).
                for (int partloop = 0; partloop <= 6; partloop++)
                {
                    string regNoToSend = partloop == 0
                        ? creds.linkedFleetId
                        : Convert.ToChar(partloop + 64).ToString();

                    string respBody;
                    int statusCode;
                    try
                    {
                        (statusCode, respBody) = await SendPlaceOrderAsync(regNoToSend);

                        // The auth id is masked in the status log. A JSON body is logged whole,
                        // while any other body is logged only up to its first newline.
                        await LogFmsStatusMessageAsync("", orderNo, "",
                            endpoint + " with fleet regNo " + regNoToSend,
                            $"?ApiUserName={creds.apiUserName}&ApiAuthId=*****&ApiClientNo={creds.clientNo}&ApiRegNo={regNoToSend}&ApiFmsDepotNo={fmsDepotCode}&ApiOrderDate={apiOrderDate}&ApiMaxLitres={apiMaxLitres}&ApiOrderRef={apiOrderRef}",
                            $"HTTP CODE {statusCode}{" RESPONSE: "}" +
                            (respBody.StartsWith("{") ? respBody : respBody.Split('\n')[0]));
                    }
                    catch (Exception ex)
                    {
                        // An exception skips this attempt without updating lastRespBody or
                        // lastStatus and moves on to the next registration number.
                        _log.LogWarning(ex, "PushOrderToPremiDepot: HTTP error on partloop {Part} for order {OrderNo}", partloop, orderNo);
                        continue;
                    }

                    // A body starting with "{" is read as a JSON result, and any other body is
                    // read as a plain-text reply.
                    if (respBody.StartsWith("{"))
                    {
                        try
                        {
                            using var doc = JsonDocument.Parse(respBody);
                            var root = doc.RootElement;
                            // Success needs ApiSuccess to be the JSON literal true; a missing
                            // property or a string "true" counts as failure.
                            bool success = root.TryGetProperty("ApiSuccess", out var ok) && ok.ValueKind == JsonValueKind.True;

                            if (success)
                            {
                                string fmsNo = root.TryGetProperty("PremiOrderNo", out var pn) ? pn.GetString() ?? "" : "";
                                await _db.RunAsync("UPDATE OrderLinMapping SET FMSOrderNo = @Fms WHERE Site = @Site AND SiteOrderNo = @OrderNo;",
                                    new { Fms = fmsNo, Site = databaseName, OrderNo = orderNo });
                                return true;
                            }

                            string message = root.TryGetProperty("ApiErrorMessage", out var em) ? em.GetString() ?? "" : "Unknown error";
                            string code = root.TryGetProperty("ApiErrorCode", out var ec) ? ec.GetString() ?? "" : "";
                            // For example, code "04" gives "Duplicate order create", while an
                            // unlisted code "12" gives "Unknown Api Error Code : 12".
                            string translated = MelnezoErrorCodeMessages.TryGetValue(code, out var t) ? t : $"Unknown Api Error Code : {code}";
                            _log.LogWarning("PushOrderToPremiDepot error for order {OrderNo}: {Message} (code {Code} -> {Translated})", orderNo, message, code, translated);

                            await _db.RunAsync("INSERT INTO fmslog (orderno, fmslog, logdatetime) VALUES (@OrderNo, @Log, NOW());",
                                new { OrderNo = orderNo, Log = $"Depot push failed: {message}" });

                            // A well-formed JSON error ends the push at once; no further
                            // registration numbers are tried.
                            return false;
                        }
                        catch (Exception ex)
                        {
                            // Only a parse or read failure of the JSON lands here, and the loop
                            // then goes on to the next attempt.
                            _log.LogWarning(ex, "PushOrderToPremiDepot: failed to parse JSON response for order {OrderNo}", orderNo);
                        }
                    }
                    else
                    {
                        // A plain-text reply counts as success when it starts with the linked
                        // fleet id; a reply starting with "OK" counts only for the letter
                        // attempts.
                        if ((respBody.StartsWith(creds.linkedFleetId)) || (respBody.StartsWith("OK") && (partloop >= 1)))
                        {
                            string fms = "";
                            // The FMS number is the text after the first '|', with one leading
                            // zero dropped, so "OK|0457" gives "457"; a reply with no '|' leaves
                            // it empty.
                            string[] parts = respBody.Split('|', 2);
                            if (parts.Length > 1)
                            {
                                fms = (parts[1].Substring(0, 1) == "0") ? parts[1].Substring(1) : parts[1];
                            }

                            // The mapping is updated even when the FMS number is empty. The queue
                            // is re-keyed from the local order number to the FMS number only when
                            // one was returned.
                            await _db.RunAsync("UPDATE OrderLinMapping SET FMSOrderNo = @Fms WHERE Site = @Site AND SiteOrderNo = @OrderNo;",
                                new { Fms = fms, Site = databaseName, OrderNo = orderNo });

                            if (!string.IsNullOrEmpty(fms))
                            {
                                await _db.RunAsync("UPDATE Melnezo_Queue SET OrderNo=@Fms WHERE OrderNo=@OrderNo;",
                                    new { Fms = fms, OrderNo = orderNo });
                            }

                            _log.LogInformation("PushOrderToPremiDepot fleet {FleetId} part {Part} success attempt for order {OrderNo} to sheet {Fms}. detail is FEEDBACK: {Resp}", creds.linkedFleetId, partloop, orderNo, fms, respBody);
                            return true;
                        }
                    }

                    // Keeps the last response and status that did not succeed for the failure log
                    // and warning written after the loop.
                    lastRespBody = respBody;
                    lastStatus = statusCode;
                }

                // Reached only after all seven attempts ended without success or a JSON error.
                await _db.RunAsync("INSERT INTO fmslog (orderno, fmslog, logdatetime) VALUES (@OrderNo, @Log, NOW());",
                    new { OrderNo = orderNo, Log = $"Unknown error while attempting to push order to Depot using linked fleet {creds.linkedFleetId}. Detail is: {lastRespBody}" });

                _log.LogWarning("PushOrderToPremiDepot: all attempts failed for order {OrderNo}, last status {Code}", orderNo, lastStatus);
                return false;
            }
            catch (Exception ex)
            {
                // Any exception not caught above, including database or credential lookup errors,
                // makes the push return false.
                _log.LogError(ex, "PushOrderToPremiDepot: Unexpected error processing order {OrderNo}", orderNo);
                return false;
            }
        }
    }
}
