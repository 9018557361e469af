/*
 * Helpers for the intake controller that read local price-list and contract rows, choose an
 * effective price, and walk linked depot records. They also fetch remote supplier data through a
 * shared HTTP client with retry or through helper executables, and build and send the charge email
 * for a docket line. Every database helper works on the caller's open MySqlConnection and keeps at
 * most one reader open at a time, disposing each before the next command runs. The email path runs
 * in a fixed order: read settings and the template, merge placeholders, build PDFs, resolve the
 * remote supplier, gather images, send, then stamp email_attempted on the order line.
 */
using FluentValidation;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using MySqlConnector;
using Polly;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System.Data.Common;
using System.Net.Mail;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class IntercompanyOrderIntakeController : ControllerBase
    {
        /// <summary>
        /// Loads the local price-list rows tied to one order line, matching OrderNo to the line's
        /// AutoNo, originalitem to its Item, and only rows whose Type is the empty string. NULL
        /// columns become neutral defaults (empty fuel, zero prices, no date, AutoNo 0), so the
        /// picker below sees zero-rate rows instead of failures.
        /// </summary>
        private async Task<List<LocalPriceListEntry>> GetLocalPriceListEntries(
            MySqlConnection conn,
            IntakeOrderItemDto order
        )
        {
            // Any database or cast failure is logged and turned into an empty list, so callers
            // treat it exactly like a line with no local prices.
            try
            {
                const string sql = @"
SELECT Fuel, Cost_Price, Price_KMS, From_Date, AutoNo
FROM local_price_list
WHERE OrderNo = @OrderNo AND originalitem = @Line AND Type = ''
";
                using var cmd = new MySqlCommand(sql, conn);
                // Both keys are cast to int before binding, so the query compares integers
                // whatever numeric type the DTO carries.
                cmd.Parameters.AddWithValue("@OrderNo", (int)order.AutoNo);
                cmd.Parameters.AddWithValue("@Line", (int)order.Item);

                var list = new List<LocalPriceListEntry>();
                using var rdr = await cmd.ExecuteReaderAsync();
                while (await rdr.ReadAsync())
                {
                    list.Add(new LocalPriceListEntry
                    {
                        Fuel = rdr.IsDBNull(rdr.GetOrdinal("Fuel")) ? "" : rdr.GetString("Fuel"),
                        CostPrice = rdr.IsDBNull(rdr.GetOrdinal("Cost_Price")) ? 0m : rdr.GetDecimal("Cost_Price"),
                        KmsPrice = rdr.IsDBNull(rdr.GetOrdinal("Price_KMS")) ? 0m : rdr.GetDecimal("Price_KMS"),
                        FromDate = rdr.IsDBNull(rdr.GetOrdinal("From_Date")) ? null : rdr.GetDateTime("From_Date"),
                        AutoNo = rdr.IsDBNull(rdr.GetOrdinal("AutoNo")) ? 0 : rdr.GetInt32("AutoNo")
                    });
                }
                return list;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "GetLocalPriceListEntries failed for order {AutoNo}/{Item}", order.AutoNo, order.Item);
                return new List<LocalPriceListEntry>();
            }
        }
        /// <summary>
        /// Picks the single local price row in force on effectiveDate. Rows with both rates at zero
        /// are ignored first, so an all-zero list returns null.
        /// </summary>
        private static LocalPriceListEntry? PickEffectiveLocalPriceAt(
            List<LocalPriceListEntry> entries,
            DateTime effectiveDate
        )
        {
            // A null or empty list returns null before any filtering.
            if (entries == null || entries.Count == 0) return null;

            // parity with contract picker: consider only non-zero-rate rows
            var confirmed = entries.Where(p => p.CostPrice > 0m || p.KmsPrice > 0m).ToList();
            // Example: with rows A (cost 10, From D1, AutoNo 5), B (cost 12, From D2, AutoNo 7)
            // and C (both rates 0, From D2), where D1 < D2 <= effectiveDate, C is dropped here and
            // B wins below as the latest From_Date.
            if (confirmed.Count == 0) return null;

            // latest From_Date <= effectiveDate; tie-break AutoNo DESC
            var activeOnOrBefore = confirmed
                .Where(p => p.FromDate.HasValue && p.FromDate.Value.Date <= effectiveDate.Date)
                .OrderByDescending(p => p.FromDate ?? DateTime.MinValue)
                .ThenByDescending(p => p.AutoNo)
                .FirstOrDefault();

            // Only the date parts are compared, so a row starting later on the same day still
            // counts as on-or-before. Two rows on the same From_Date are split by the higher
            // AutoNo.
            if (activeOnOrBefore != null) return activeOnOrBefore;

            // Fallback: if all From_Date are after effectiveDate, use the latest From_Date we have
            return confirmed
                .OrderByDescending(p => p.FromDate ?? DateTime.MinValue)
                .ThenByDescending(p => p.AutoNo)
                .FirstOrDefault();
        }
        /// <summary>
        /// Shared by every call to GetWithRetryAsync that passes no client. The 20-second timeout
        /// applies to each attempt separately, and a timed-out attempt surfaces as
        /// TaskCanceledException, which the retry policy treats as retryable.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(20) // per-request timeout
        };

        /// <summary>
        /// Follows the chain of INTERDEPOT links starting at remoteDepotCode until it reaches a
        /// depot whose trimmed DEPOTNAME equals normalizedName, ignoring case. It returns that
        /// depot's DEPOTINTERID and name, or (null, null) when there is no start code or the chain
        /// ends without a match.
        /// </summary>
        private static async Task<(string? Id, string? Name)> TryResolveRemoteDepotAsync(
            MySqlConnection conn,
            int? remoteDepotCode,
            string? normalizedName)
        {
            // De-dup per request
            var seenDepot = new HashSet<int>();
            // Breadth-first work queue. Each depotdetail row names at most one INTERDEPOT, so in
            // practice this walks a single chain.
            var todo = new Queue<int>();

            if (remoteDepotCode.HasValue) todo.Enqueue(remoteDepotCode.Value);

            (string? id, string? name)? found = null;

            while (todo.Count > 0)
            {
                var code = todo.Dequeue();
                // The seen set makes each code queried at most once, so a cycle such as 12 → 40 →
                // 12 ends instead of looping forever.
                if (!seenDepot.Add(code)) continue;

                using var cmd = new MySqlCommand(
                    "SELECT DEPOTINTERID, DEPOTNAME, INTERDEPOT FROM depotdetail WHERE DEPOTCODE=@c", conn);
                cmd.Parameters.AddWithValue("@c", code);

                // The reader is declared inside the loop body, so it is disposed at the end of
                // each iteration before the next command runs on the same connection.
                using var rdr = await cmd.ExecuteReaderAsync();
                // A code with no depotdetail row ends that branch. Only the first row for a code
                // is read.
                if (await rdr.ReadAsync())
                {
                    var id = rdr["DEPOTINTERID"]?.ToString()?.Trim();
                    var name = rdr["DEPOTNAME"]?.ToString()?.Trim();

                    if (string.Equals(name, normalizedName, StringComparison.OrdinalIgnoreCase))
                        found = (id, name);

                    var interField = rdr["INTERDEPOT"]?.ToString();
                    // Only a positive, parseable, unseen INTERDEPOT value is followed. Blank,
                    // zero, negative or non-numeric links end the walk.
                    if (int.TryParse(interField, out var next) && next > 0 && !seenDepot.Contains(next))
                        todo.Enqueue(next);

                    // Example: start 12 reads name "North", link 40; code 40 reads a name matching
                    // normalizedName, so found is set and the loop stops even though code 40 may
                    // link further.
                    if (found != null) break;
                }
            }
            return found ?? (null, null);
        }
        /// <summary>
        /// Reads the first new_servermain row's SERVMAIN_BFILE synchronously and makes sure it ends
        /// in a path separator so file names can be appended directly.
        /// </summary>
        private static string GetRemoteImageRoot(MySqlConnection conn)
        {
            using var cmd = new MySqlCommand("SELECT SERVMAIN_BFILE FROM new_servermain LIMIT 1", conn);
            // A missing row or NULL value becomes an empty string, which the check below turns
            // into a lone backslash.
            var result = cmd.ExecuteScalar()?.ToString() ?? "";

            // Ensure it ends with a slash
            if (!result.EndsWith("\\") && !result.EndsWith("/"))
                result += "\\";

            return result;
        }
        /// <summary>
        /// Performs a GET with up to 3 retries after the first attempt, 4 attempts in all. Retries
        /// happen on HttpRequestException, TaskCanceledException, HTTP 429 or any 5xx status.
        /// </summary>
        private static async Task<HttpResponseMessage> GetWithRetryAsync(
            string url,
            CancellationToken ct,
            HttpClient? client = null)
        {
            var http = client ?? _http;
            // The backoff doubles per retry with up to 99 ms of random jitter: about 300 ms before
            // retry 1, 600 ms before retry 2 and 1200 ms before retry 3.
            var policy = Policy
                .Handle<HttpRequestException>()
                .Or<TaskCanceledException>()
                .OrResult<HttpResponseMessage>(r => (int)r.StatusCode == 429 || (int)r.StatusCode >= 500)
                .WaitAndRetryAsync(
                    3,
                    attempt => TimeSpan.FromMilliseconds(300 * Math.Pow(2, attempt - 1) + Random.Shared.Next(0, 100)));

            var resp = await policy.ExecuteAsync(innerCt => http.GetAsync(url, innerCt), ct);
            // Other 4xx codes are not retried and throw here at once. A 429 or 5xx still present
            // after the last retry also throws here, so callers receive only successful responses.
            resp.EnsureSuccessStatusCode();
            return resp;
        }

        // --- Types for deserializing remote responses ---

        private class RemoteDieselResponse
        {
            /// <summary>
            /// Envelope for diesel report JSON, whether it comes from the helper executable's
            /// output or the remote report endpoint. Serializer defaults are used, so the key must
            /// be exactly "data".
            /// </summary>
            [JsonPropertyName("data")]
            public List<RemoteDieselItem>? Data { get; set; }
        }

        /// <summary>
        /// One diesel line from the remote report. Most keys are upper case, while the two price
        /// keys are mixed case. The nullable numbers stay null when a key is absent.
        /// </summary>
        private class RemoteDieselItem
        {
            [JsonPropertyName("ORDERNO")]
            public long OrderNo { get; set; }

            [JsonPropertyName("ITEM")]
            public int Item { get; set; }

            [JsonPropertyName("VEHICLE")]
            public string? Vehicle { get; set; }

            [JsonPropertyName("QTY")]
            public decimal? Qty { get; set; }

            [JsonPropertyName("KMS")]
            public decimal? Kms { get; set; }

            [JsonPropertyName("CostPrice")]
            public decimal? CostPrice { get; set; }

            [JsonPropertyName("KmsPrice")]
            public decimal? KmsPrice { get; set; }
        }

        /// <summary>
        /// Envelope for the serial-data executable's output. Container numbers sit two levels down,
        /// under data[].ordSerialTx.CONTAINER.
        /// </summary>
        private class RemoteSerialResponse
        {
            [JsonPropertyName("data")]
            public List<RemoteSerialItem>? Data { get; set; }
        }
        /// <summary>
        /// Envelope for the licence-image endpoint's response, holding one entry per file.
        /// </summary>
        private class RemoteImagesWrapper
        {
            [JsonPropertyName("data")]
            public List<RemoteImageItem>? Data { get; set; }
        }

        /// <summary>
        /// The defaults make a missing fileName or bytes key arrive as an empty string rather than
        /// null. Bytes is kept as the string the endpoint sent.
        /// </summary>
        private class RemoteImageItem
        {
            [JsonPropertyName("fileName")]
            public string FileName { get; set; } = "";

            [JsonPropertyName("bytes")]
            public string Bytes { get; set; } = "";
        }

        private class RemoteSerialItem
        {
            [JsonPropertyName("ordSerialTx")]
            public RemoteSerialOrder? Order { get; set; }
        }

        private class RemoteSerialOrder
        {
            [JsonPropertyName("CONTAINER")]
            public string? Container { get; set; }
        }

        // --- Remote API: Network call for licence image ---

        private static async Task<List<InvoiceImageAttachment>> GetLicenceImagesFromRemoteAsync(
            string supplierName,
            string invoiceDate,
            int amount
        )
        {
            // Asks the remote image endpoint for licence images matching a supplier name, an
            // invoice date string and a whole-number amount, and maps each returned item to an
            // InvoiceImageAttachment.
            var result = new List<InvoiceImageAttachment>();

            // Any failure, including one raised after every retry is spent or a JSON error, is
            // written to standard error and yields an empty list, so the email still goes out
            // without these images.
            try
            {
                // The supplier name and date are escaped for the query string. The amount is an
                // int, so it needs no escaping.
                var url = $"https://supplierportal.example/suppliers/api/products/import/GetLicenceImagesForOrder?invoiceDate={Uri.EscapeDataString(invoiceDate)}&amount={amount}&supplierName={Uri.EscapeDataString(supplierName)}";

                var response = await GetWithRetryAsync(url, CancellationToken.None);

                var content = await response.Content.ReadAsStringAsync();
                var data = JsonSerializer.Deserialize<RemoteImagesWrapper>(content);

                // A body without a data array gives an empty list rather than an error.
                if (data?.Data != null)
                {
                    foreach (var item in data.Data)
                    {
                        result.Add(new InvoiceImageAttachment(
                            FileName: item.FileName,
                            Bytes: item.Bytes
                        ));
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Failed to resolve images for {supplierName}, {invoiceDate}, {amount}: {ex}");
            }

            return result;
        }

   // helper methods
   private static List<RemoteDieselItem> GetRemoteDieselReportInput(
            string remoteOrderNo,
            string remoteSubOrderNo,
            string supplierName)

        {
            // Runs the diesel report executable and parses its standard output as a
            // RemoteDieselResponse. A missing executable, empty output or malformed JSON all
            // return an empty list.
            try
            {
                var output = RunDieselReportExe(remoteOrderNo, remoteSubOrderNo, supplierName);
                var result = JsonSerializer.Deserialize<RemoteDieselResponse>(output);
                return result?.Data ?? new List<RemoteDieselItem>();
            }
            catch
            {
                return new List<RemoteDieselItem>();
            }
        }

        /// <summary>
        /// Starts DieselOutputJSON.exe from the application's base directory with five positional
        /// arguments and returns everything it wrote to standard output. The exit code does not
        /// affect the result.
        /// </summary>
        private static string RunDieselReportExe(string remoteOrderNo, string remoteSubOrderNo, string supplierName)
        {
            var currentDir = AppDomain.CurrentDomain.BaseDirectory;
            var exePath = Path.Combine(currentDir, "DieselOutputJSON.exe");

            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = exePath,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // ArgumentList quotes each value on its own. Substituting empty strings for nulls
            // keeps every argument in its position, so the executable always receives five
            // arguments.
            psi.ArgumentList.Add(ComputerInformation.LOGGEDINORGNAME ?? "");
            psi.ArgumentList.Add("DieselReportInput");
            psi.ArgumentList.Add(remoteOrderNo ?? "");
            psi.ArgumentList.Add(remoteSubOrderNo ?? "");
            psi.ArgumentList.Add(supplierName ?? "");

            using var proc = System.Diagnostics.Process.Start(psi)!;
            // Standard output is read to the end before WaitForExit. Waiting first could stall if
            // the child fills the pipe buffer and blocks on writing.
            var output = proc.StandardOutput.ReadToEnd();
            proc.WaitForExit();
            return output;
        }



        /// <summary>
        /// Starts SerialDataOutput.exe with the org name and serial key as its two arguments and
        /// returns its standard output, reading it in the same order as RunDieselReportExe.
        /// </summary>
        private static string RunSerialDataExe(string serialKey)
        {
            var currentDir = AppDomain.CurrentDomain.BaseDirectory;
            var exePath = Path.Combine(currentDir, "SerialDataOutput.exe");

            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = exePath,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            psi.ArgumentList.Add(ComputerInformation.LOGGEDINORGNAME ?? "");
            psi.ArgumentList.Add(serialKey ?? "");

            using var proc = System.Diagnostics.Process.Start(psi)!;
            var output = proc.StandardOutput.ReadToEnd();
            proc.WaitForExit();
            return output;

        }

        /// <summary>
        /// Turns a serial key into the distinct container numbers reported by the serial-data
        /// executable.
        /// </summary>
        private static List<string> GetContainerNumbersFromRemote(string? serialKey)
        {
            // A null or blank key returns an empty list without starting the process.
            if (string.IsNullOrWhiteSpace(serialKey))
                return new List<string>();

            try
            {
                var output = RunSerialDataExe(serialKey);

                var result = System.Text.Json.JsonSerializer.Deserialize<RemoteSerialResponse>(output);
                // Items without an order and empty containers are dropped, and duplicates are
                // removed with case-sensitive matching. Example: containers "C1", "", "C1", "C2"
                // give ["C1", "C2"].
                return result?.Data?
                    .Where(d => d.Order != null)
                    .Select(d => d.Order!.Container ?? "")
                    .Where(s => !string.IsNullOrEmpty(s))
                    .Distinct()
                    .ToList() ?? new List<string>();
            }
            catch
            {
                // Process or JSON failures give an empty list, so the caller simply finds no
                // containers.
                return new List<string>();
            }
        }


        private static async Task<List<RemoteDieselItem>> GetRemoteDieselReportAsync(
            MySqlConnection conn,
            string remoteOrderNo,
            string remoteSubOrderNo,
            string supplierName)
        {
            // Fetches the diesel report over HTTP instead of through the executable. Any failure,
            // including a non-success status after the retries, returns an empty list.
            try
            {
                var url = BuildRemoteDieselReportUrl(conn, remoteOrderNo, remoteSubOrderNo, supplierName);
                var response = await GetWithRetryAsync(url, CancellationToken.None);

                var content = await response.Content.ReadAsStringAsync();
                var result = JsonSerializer.Deserialize<RemoteDieselResponse>(content);
                return result?.Data ?? new List<RemoteDieselItem>();
            }
            catch
            {
                return new List<RemoteDieselItem>();
            }
        }
        private static string BuildRemoteDieselReportUrl(MySqlConnection conn, string remoteOrderNo, string remoteSubOrderNo, string supplierName)
        {
            // The URL carries the order number and the escaped supplier key, with amount, itemno
            // and suborderno fixed at 0.
            return $"https://supplierportal.example/suppliers/api/products/import/GetDieselReportDataForOrder?logintype=taltevan&amount=0&orderno={remoteOrderNo}&itemno=0&suborderno=0&suppliernamekey={Uri.EscapeDataString(supplierName)}";
        }

        private async Task<int> ResolveRemoteDepotCodeAsync(MySqlConnection conn, string depotName)
        {
            // Exact-name lookup that takes the first matching depot row.
            const string sql = @"SELECT depotcode FROM depotdetail WHERE depotname = @name LIMIT 1";
            using var cmd = new MySqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@name", depotName);
            var obj = await cmd.ExecuteScalarAsync();
            // No row or a NULL code gives 0, which callers can read as "not found". Otherwise the
            // scalar is converted to int whatever its numeric type.
            return (obj == null || obj == DBNull.Value) ? 0 : Convert.ToInt32(obj);
        }

        // Network pull a) remote suppliers
        private async Task<List<string>> GetRemoteOrderSuppliersAsync(string? remoteOrderNo)
        {
            // Blank order numbers return an empty list without a request. Unlike most helpers
            // here, network or JSON failures are not caught and reach the caller.
            if (string.IsNullOrWhiteSpace(remoteOrderNo))
                return new List<string>();

            // returns "StSupplier" values only (distinct).
            var url = $"https://supplierportal.example/suppliers/api/products/import/GetSameCompanyDatesQnty?OrderNo={Uri.EscapeDataString(remoteOrderNo)}&LoginType=taltevan";

            var resp = await GetWithRetryAsync(url, CancellationToken.None);

            using var stream = await resp.Content.ReadAsStreamAsync();
            // The options match the JSON's "data" and "StSupplier" keys whatever their case. An
            // empty body gives an empty wrapper instead of null.
            var wrapper = await JsonSerializer.DeserializeAsync<RemoteSuppliersWrapper>(
                stream, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }, CancellationToken.None)
                ?? new RemoteSuppliersWrapper();

            // Names are trimmed, and duplicates are removed ignoring case so the first spelling
            // wins. Example: "ABC ", "abc" and null give ["ABC"].
            return (wrapper.Data ?? new List<RemoteSuppliersRow>())
                .Where(r => !string.IsNullOrWhiteSpace(r.StSupplier))
                .Select(r => r.StSupplier!.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        // Network pull b) original line info per-remote docket line (tx/veh)
        private async Task<List<RemoteSupplierDieselTx>> GetRemoteSupplierDieselLinesAsync(
            string remoteDocketNo, int remoteLineNo, string supplierName)
        {
            // Returns the remote diesel transactions for one docket line that carry positive
            // litres and a usable order number, sub-order number and invoice. A blank docket or a
            // line number of 0 or less returns nothing without a request, and network or JSON
            // errors are not caught here.
            if (string.IsNullOrWhiteSpace(remoteDocketNo) || remoteLineNo <= 0)
                return new List<RemoteSupplierDieselTx>();

            var url = $"https://supplierportal.example/suppliers/api/products/import/GetDieselReportDataForOrder?logintype=taltevan&amount=0&orderno={Uri.EscapeDataString(remoteDocketNo)}&itemno=0&suborderno=0&suppliernamekey={Uri.EscapeDataString(supplierName)}";
            

            var resp = await GetWithRetryAsync(url, CancellationToken.None);
            using var stream = await resp.Content.ReadAsStreamAsync();

            // AllowReadingFromString lets numbers sent as JSON strings, such as "12.5", bind to
            // numeric properties.
            var wrapper = await JsonSerializer.DeserializeAsync<RemoteDieselWrapper>(
                stream,
                new System.Text.Json.JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                    NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString
                },
                CancellationToken.None);

            // Filtering on litres and line number first means the projection below only runs for
            // rows of the requested line.
            return (wrapper?.Data ?? new List<RemoteSupplierDieselTx>())
                .Where(t => t.EffectiveLitres > 0m)
                .Where(l => l.RemoteItemNo == remoteLineNo)
                .Select(l =>
                {
                    // The numeric order number comes from the DB-typed field when present,
                    // otherwise from parsing the string field, otherwise 0, and the cast to int
                    // truncates any fraction. Example: a null numeric field with string "1234"
                    // gives 1234.
                    l.RemoteOrderNo = (int)(l.RemoteOrderNoDb ??
                                           (decimal.TryParse(l.RemoteOrderNoStr, out var n) ? n : 0m));
                    // The sub-order number follows the same fallback order. A parsed int is
                    // widened to decimal by the conditional and then cast back to int.
                    l.RemoteStSubOrderNo = (int)(l.RemoteStSubOrderNoDb ??
                                           (int.TryParse(l.RemoteStSubOrderNoStr, out var s) ? s : 0m));
                    // expose for UI (normalize type)
                    l.InvoiceNumber = string.IsNullOrWhiteSpace(l.RemoteInvoiceNocombo) ? "" : l.RemoteInvoiceNocombo;

                    // The projection updates the deserialized objects in place rather than copying
                    // them.
                    return l;
                })
                .Where(t => t.RemoteOrderNo > 0
                         && !string.IsNullOrWhiteSpace(t.RemoteOrderNoStr)
                         && !string.IsNullOrWhiteSpace(t.RemoteStSubOrderNoStr)
                         && t.RemoteStSubOrderNo > 0
                         && !string.IsNullOrWhiteSpace(t.InvoiceNumber)
                         && t.InvoiceNumber != "0")
                .ToList();
        }



        // optional local price-list fallback
        private async Task<decimal?> TryLoadLocalPriceForTxAsync(MySqlConnection conn, RemoteSupplierDieselTx tx)
        {
            // Looks up the newest local price for the transaction's fuel and returns its
            // Cost_Price. A NULL cost gives 0, while no matching row or any error gives null, so
            // callers can tell "no fallback" apart from a zero price.
            try
            {
                const string sql = @"
SELECT `Cost_Price`, `Price_KMS`
  FROM `local_price_list`
 WHERE `Fuel` = @fuel
 ORDER BY `From_Date` DESC
 LIMIT 1";
                using var cmd = new MySqlCommand(sql, conn);
                // A null fuel binds as the empty string, so it only matches rows whose Fuel is
                // empty.
                cmd.Parameters.AddWithValue("@fuel", tx.RemoteFuel ?? "");
                using var rdr = await cmd.ExecuteReaderAsync();
                if (await rdr.ReadAsync())
                {
                    return rdr.IsDBNull(rdr.GetOrdinal("Cost_Price")) ? 0m : rdr.GetDecimal("Cost_Price");
                }
            }
            catch { /* ignore fallback issues */ }
            return null;
        }

        /// <summary>
        /// Returns the remote transactions for one docket line with positive litres, ordered by
        /// load date. Unlike GetRemoteSupplierDieselLinesAsync, it does not check invoice or order
        /// fields.
        /// </summary>
        private async Task<List<RemoteSupplierDieselTx>> GetRemoteSupplierDieselTransactionsAsync(
            string remoteDocketNo,
            int remoteLineNo,
            string supplierName)
        {
            // Every failure, including a non-success status or JSON error, returns an empty list.
            try
            {
                var url = $"https://supplierportal.example/suppliers/api/products/import/GetDieselReportDataForOrder?logintype=taltevan&amount=0&orderno={Uri.EscapeDataString(remoteDocketNo)}&itemno=0&suborderno=0&suppliernamekey={Uri.EscapeDataString(supplierName)}";


                var resp = await GetWithRetryAsync(url, CancellationToken.None);
                resp.EnsureSuccessStatusCode();

                using var stream = await resp.Content.ReadAsStreamAsync();
                // These options do not accept numbers sent as JSON strings. Such a payload raises
                // a JSON exception, which the catch turns into an empty list.
                var wrapper = await JsonSerializer.DeserializeAsync<RemoteDieselWrapper>(
                                  stream, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                              ?? new RemoteDieselWrapper();

                // Rows without RemoteLoadDate fall back to RemoteLoadDateFirst, and rows with
                // neither sort first as DateTime.MinValue. OrderBy keeps the received order among
                // equal dates.
                return (wrapper.Data ?? new List<RemoteSupplierDieselTx>())
                    .Where(t => t.RemoteItemNo == remoteLineNo) // only that remote line
                    .Where(t => t.EffectiveLitres > 0m)         // litres only
                    .OrderBy(t => t.RemoteLoadDate ?? t.RemoteLoadDateFirst ?? DateTime.MinValue)
                    .ToList();
            }
            catch
            {
                return new List<RemoteSupplierDieselTx>();
            }
        }
        /// <summary>
        /// Resolves pathAndQuery against the root URL for the action. Leading slashes are stripped
        /// so the path is resolved relative to the root's path instead of the host. Example: a root
        /// ending "/svc/" with "/items?id=1" gives ".../svc/items?id=1". A root without the
        /// trailing slash has its last segment replaced instead.
        /// </summary>
        private static string BuildWcfUrl(string action, string pathAndQuery)
        {
            // A null root becomes an empty string, which the Uri constructor rejects with an
            // exception.
            var baseStr = GetRootWcfUrl(action) ?? "";
            var baseUri = new Uri(baseStr);
            var remaining = pathAndQuery.TrimStart('/');
            return new Uri(baseUri, remaining).ToString();
        }
        /// <summary>
        /// Builds the URL with exactly the same steps as BuildWcfUrl.
        /// </summary>
        private static string BuildWcfUrlNoLogin(string action, string pathAndQuery)
        {
            var baseStr = GetRootWcfUrl(action) ?? "";
            var baseUri = new Uri(baseStr);
            var remaining = pathAndQuery.TrimStart('/');
            return new Uri(baseUri, remaining).ToString();
        }

        /// <summary>
        /// Builds and sends the charge-terms email for one docket line, attaching worksheet PDFs,
        /// an orders-stock PDF, supplier documents and licence images, then stamps email_attempted
        /// on the orders_details row. Any exception ends the method quietly, so the caller gets a
        /// completed task whether or not anything was sent.
        /// </summary>
        private async Task SendChargeEmailAsync(
            ChargeResult bespoke,
            int docketNo,
            int remoteLineNo,
            string supplierName,
            string fullOrderNoString,
            MySqlConnection conn,
            CancellationToken ct)
        {
            try
            {
                var reference = $"Taltevan Digital Fuel Card - {supplierName}, Order No: {fullOrderNoString}";

                // The tax row label uses the charge's own Code when one is set and the fixed "VAT
                // @ 15%" text otherwise.
                var vatLabel = string.IsNullOrWhiteSpace(bespoke.Code) ? "VAT @ 15%" : bespoke.Code;

                // 📝 Fetch From and CCTo from email_settings
                string fromAddress = "";
                // Sender and CC come from the first email_settings row. If there is no row, both
                // stay empty.
                string ccToAddress = "";
                using (var cmd = new MySqlCommand("SELECT SendFrom, STSUPPCCTo FROM email_settings LIMIT 1;", conn))
                using (var reader = await cmd.ExecuteReaderAsync(ct))
                {
                    if (await reader.ReadAsync(ct))
                    {
                        fromAddress = reader["SendFrom"]?.ToString()?.Trim() ?? "";
                        ccToAddress = reader["STSUPPCCTO"]?.ToString()?.Trim() ?? "";
                    }
                }

                // 📝 Fetch Supplier email from stsuppdetail
                string supplierEmail = "";
                using (var cmd = new MySqlCommand("SELECT STEMAIL FROM stsuppdetail WHERE STNAME = @supplierName LIMIT 1;", conn))
                {
                    cmd.Parameters.AddWithValue("@supplierName", supplierName);
                    var scalar = await cmd.ExecuteScalarAsync(ct);
                    // When the supplier has no stored email, the CC address also becomes the To
                    // address, as set in the model below.
                    if (scalar != null && scalar != DBNull.Value)
                        supplierEmail = scalar.ToString()?.Trim() ?? "";
                }

                // 📝 Build email body and subject
                var email = new EmailModel
                {
                    Designation = "chargeTerms",
                    Category = $"Charge Terms - {supplierName}",
                    From = fromAddress,
                    To = string.IsNullOrEmpty(supplierEmail) ? ccToAddress : supplierEmail,
                    CCTo = ccToAddress,
                    Subject = $"PO for {supplierName}, Order No: {fullOrderNoString}",
                    ReferenceNo = fullOrderNoString
                };

                // Line and total rows are only built when the charge has lines, so an empty charge
                // sends the template without them.
                if (bespoke.Lines != null && bespoke.Lines.Any())
                {
                    foreach (var line in bespoke.Lines)
                    {
                        // "Card Charges" lines are shown under the label "Charge Terms". All other
                        // descriptions appear as they are.
                        string description = line.Description == "Card Charges" ? "Charge Terms" : line.Description;

                        string rateType = "";
                        if (line.Attributes != null && line.Attributes.ContainsKey("ratetype"))
                            rateType = line.Attributes["ratetype"]?.ToString()?.Trim() ?? "";

                        // Quantity is shown only for card-charge lines or lines whose ratetype
                        // attribute contains "Per KM", ignoring case. Other lines get an empty
                        // quantity cell.
                        bool showQty = line.Description == "Card Charges" || rateType.Contains("Per KM", StringComparison.OrdinalIgnoreCase);
                        string qtyValue = showQty ? line.Qty.ToString("F2") : "";

                        // SANITIZE fields
                        email.Part1.Add(EncodeField(description?.Replace("\n", " ").Replace("\r", "").Replace("|", " / ")?.Trim() ?? ""));
                        // Before encoding, line breaks are flattened and pipe characters become "
                        // / ". Example: "Fuel|Diesel\r\n" becomes "Fuel / Diesel".
                        email.Part2.Add(EncodeField(qtyValue));
                        email.Part3.Add(EncodeField(line.Amount.ToString("F2")));
                    }

                    string subtotal = bespoke.TaxSummary.NetAmount.ToString("F2");
                    string vatAmount = bespoke.TaxSummary.TaxTotal.ToString("F2");
                    string total = bespoke.TaxSummary.GrossTotal.ToString("F2");

                    // The tax total is rounded to 2 places with midpoints away from zero before
                    // testing for zero. Example: 0.004 gives the "Zero VAT Rated" row, while 0.005
                    // rounds to 0.01 and gives the labelled row.
                    var vatRow = Math.Round(bespoke.TaxSummary.TaxTotal, 2, MidpointRounding.AwayFromZero) == 0.00m
                        ? "<tr><td>Zero VAT Rated</td><td align='right'>R 0.00</td></tr>"
                        : $"<tr><td>{System.Net.WebUtility.HtmlEncode(vatLabel)}</td><td align='right'>R {vatAmount}</td></tr>";
                    email.Part4 = $"<tr><td>Subtotal</td><td align='right'>R {subtotal}</td></tr>" +
                        $"{vatRow}" +
                        $"<tr><td style='font-weight:bold;'>TOTAL D/STOCK PO R</td><td align='right' style='font-weight:bold;'>R {total}</td></tr>";
                }

                PayloadModel payload;
                // The email template is stored as JSON in email_settings.Body. Having no row is
                // treated as fatal and ends the whole method through the outer catch.
                await using (var cmd = new MySqlCommand("SELECT `Body` FROM email_settings LIMIT 1;", conn))
                await using (var reader = await cmd.ExecuteReaderAsync(ct))
                {
                    if (await reader.ReadAsync(ct))
                    {
                        string payloadJson = reader["Body"].ToString() ?? "";
                        payload = JsonSerializer.Deserialize<PayloadModel>(payloadJson)
                                  ?? new PayloadModel();
                        // Paging fields and the column and value lists are reset so the template
                        // carries only its body and placeholder parts.
                        payload.Skip = 0;
                        payload.Take = 0;
                        payload.Columns = new List<string>();
                        payload.Values = new List<PayloadModel.ValueSet>();  // ← initialize in Payload
                    }
                    else
                    {
                        throw new Exception("No payload found in email_settings.");
                    }
                }

                // Serializing the payload and reading it back as List<EmailModel> maps it onto the
                // email model by matching property names. MaxDepth 256 allows deeply nested
                // templates.
                var requestJson = JsonSerializer.Serialize(new List<PayloadModel> { payload });

                var jsonOptions = new System.Text.Json.JsonSerializerOptions
                {
                    MaxDepth = 256,
                    PropertyNamingPolicy = null // Preserve property names
                };

                var doc = JsonSerializer.Deserialize<List<EmailModel>>(requestJson, jsonOptions);
                // doc[0] exists because a one-item list was serialized just above.
                string bodyHtml = doc[0].Body;

                foreach (var part in doc[0].Parts)
                {
                    // Each placeholder text in the template body is replaced by its part value, in
                    // the order the parts are listed.
                    bodyHtml = bodyHtml.Replace(part.Place, part.Value);
                }
             
                // In developer mode every recipient is redirected; otherwise the addresses are
                // cleaned and de-duplicated.
                string toRecipients = FinalizeEmailRecipients(email.To);
                string ccRecipients = FinalizeEmailRecipients(email.CCTo);

                // 📝 Set final values into model
                doc[0].To = toRecipients;
                doc[0].CCTo = ccRecipients;
                doc[0].Reference = reference;
                doc[0].Contact = "";
                doc[0].Body = bodyHtml;

                // 1) Always get the TAIL pages (CONT + PG 2/2)
                var tailPdf = GenerateWorksheetTailPdf(doc[0], "Charge Terms", ComputerInformation.LOGGEDINORGNAME, ComputerInformation.FINANCIALCOMPANYNAME);

                // 2) Get serial numbers from remote API, and prepend the matching (almost blank) worksheet PDF if available
                var serialKey = await GetDieselSerialKeyAsync(conn, docketNo, remoteLineNo, supplierName);
                // A serial-data PDF is added only when serial data exists for this line's key. It
                // goes first, so it comes before the tail pages.
                var seriesResult = await GenerateSeriesPdfIfSerialsExistAsync(serialKey);

                var docPdfList = new List<byte[]>();

                if (seriesResult != null)
                {
                    docPdfList.Add(seriesResult.PdfBytes);
                }

                // The tail PDF is always attached, even when no serial PDF exists.
                docPdfList.Add(tailPdf); // Always ADD THE TAIL (CONT + PG 2/2)
            
                // Without a matching remote supplier row, nothing is sent and email_attempted is
                // left unchanged.
                var supplierRemote = await ResolveRemoteSupplierAsync(conn, supplierName);

                if (supplierRemote != null)
                {
                    try
                    {
                        decimal invoiceNo = bespoke.TaxSummary.GrossTotal;

                        var dashIndex = fullOrderNoString.IndexOf('-');
                        // The base order number is the text before the first dash. Example:
                        // "1234-2" gives "1234". Non-numeric text makes the conversion throw into
                        // the inner catch.
                        var baseOrderNo = dashIndex >= 0 ? fullOrderNoString[..dashIndex] : fullOrderNoString;

                        // 1) Try to get distinct invoice numbers that are deposited
                        var invoices = await GetDistinctInvoicesForSupplierOrderAsync(
                            orderNo: Convert.ToUInt64(baseOrderNo),
                            itemNo: 0,
                            subOrderNo: 0,
                            supplierNameKey: supplierName,
                            orderType: "taltevan",
                            logInType: "taltevan",
                            onlyDeposited: true);

                        // The first deposited invoice's amount is preferred; with no deposited
                        // invoices, the charge's gross total is used.
                        var amt = 0.0M;
                        if (invoices.Count>0)
                        {
                                //no image using first DEPOSITED INVOICE
                                amt = invoices.First().InvAmt;
                        }
                        else
                        {
                            amt = invoiceNo;
                        }


                        // The amount is cast to int, which drops the fraction. Example: 1500.75 is
                        // sent as 1500. The lookup uses today's date.
                        var invoiceImages = await GetLicenceImagesFromRemoteAsync( supplierRemote.CleanedName,
                                                            DateTime.Now.ToString("yyyy-MM-dd"),
                                                            amount: (int)amt);

                        var supplierImages = await GetTaxCertsAndCIPCsFromRemoteAsync(supplierRemote);
                        // Build and send combined PDF
                        var ordersStockPdf = await GenerateOrdersStockPdfAllPagesAsync(conn, docketNo, supplierName);

                        Console.Error.WriteLine($"Sending charge email for ORDERNO {docketNo} to supplier {supplierName} sending {invoiceImages.Count} images");

                        // email_attempted is only updated after this call returns without
                        // throwing.
                        await SendCombinedDocsEmailAsync(doc[0],docPdfList, ordersStockPdf, supplierImages, invoiceImages);

                        // ✅ Update email_attempted on successful send
                        var updateSql = @"
                        UPDATE orders_details
                        SET email_attempted = @EmailAttempted
                        WHERE autono = @AutoNo AND ITEM = @Item LIMIT 1;";

                        using var updateCmd = new MySqlCommand(updateSql, conn);
                        // The stamp uses local server time. LIMIT 1 caps the update at a single
                        // row for this AutoNo and Item.
                        updateCmd.Parameters.AddWithValue("@EmailAttempted", DateTime.Now);
                        updateCmd.Parameters.AddWithValue("@AutoNo", docketNo);
                        updateCmd.Parameters.AddWithValue("@Item", remoteLineNo);


                        Console.Error.WriteLine($"Updating order_details for ORDERNO {docketNo} email attempted....................{DateTime.Now.ToString()}");

                        await updateCmd.ExecuteNonQueryAsync();
                        
                    }
                    catch
                    {
                        // The same message is written whatever step failed, including the send
                        // itself or the database update.
                        Console.Error.WriteLine($"Exception occurred while retrieving invoice images from remote API.");
                    }
                }


                Console.Error.WriteLine($"END send charge email for ORDERNO {docketNo} to supplier {supplierName}");
            }
            catch(Exception ex)
            {
                return;
            }
        }
        /// <summary>
        /// Turns a recipient string into a ";"-joined list with no duplicates. Blank input gives an
        /// empty string.
        /// </summary>
        private static string FinalizeEmailRecipients(string? addresses)
        {
            if (string.IsNullOrWhiteSpace(addresses))
                return "";

            // Developer mode is detected when the logged-in org name equals the configured
            // database name. In that case every non-blank input is replaced by the single fixed
            // address.
            bool isDeveloperMode = ComputerInformation.LOGGEDINORGNAME == ComputerInformation.DATABASETOBECONNECTED;
            string devEmail = "dev-inbox@example.com";

            if (isDeveloperMode)
            {
                return devEmail;
            }

            // In production mode, return just a clean list (no devEmail added)
            var list = addresses.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries)
                                .Select(x => x.Trim())
                                .Distinct(StringComparer.OrdinalIgnoreCase)
                                .ToList();

            // Both ";" and "," separate addresses, and case-insensitive de-duplication keeps the
            // first spelling. Example: "a; A, b" gives "a;b".
            return string.Join(";", list);
        }
        /// <summary>
        /// Renders the orders-stock continuation PDF for a docket and supplier, with one item per
        /// saved orders_det_details row and at least one page in all cases.
        /// </summary>
        private async Task<byte[]> GenerateOrdersStockPdfAllPagesAsync(
            MySqlConnection conn,
            int docketNo,
            string supplierName)
        {
            // 1) Load the Orders Stock (and RemarksKey) rows for this docket/supplier in saved sign-off order
            var rows = new List<(string OrderNo, int ItemNo, string OrdSerialNo, string RemarksKey)>();

            // The three index columns preserve the saved sign-off order, which becomes the page
            // order.
            const string sql = @"
SELECT `OrderNos`, `ItemNo`, `OrdSerialNo`, `OrdRemarksKey`
  FROM `orders_det_details`
 WHERE `AutoNo` = @OrderNo AND `SupplierName` = @SupplierName
 ORDER BY `MStdidx` ASC, `coldidx` ASC, `StrkTrnIDX` ASC;";

            using (var cmd = new MySqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@OrderNo", docketNo);
                cmd.Parameters.AddWithValue("@SupplierName", supplierName);

                using var rdr = await cmd.ExecuteReaderAsync();
                while (await rdr.ReadAsync())
                {
                    var orderNo = rdr.IsDBNull(rdr.GetOrdinal("OrderNos")) ? "" : rdr.GetString("OrderNos");
                    var itemNo = rdr.IsDBNull(rdr.GetOrdinal("ItemNo")) ? 0 : Convert.ToInt32(rdr["ItemNo"]);
                    var serial = rdr.IsDBNull(rdr.GetOrdinal("OrdSerialNo")) ? "" : rdr.GetString("OrdSerialNo");
                    var remarks = rdr.IsDBNull(rdr.GetOrdinal("OrdRemarksKey")) ? "" : rdr.GetString("OrdRemarksKey");

                    rows.Add((orderNo, itemNo, serial, remarks));
                }
            }

            // 2) Render a continuation page per row via existing template
            var pageCount = Math.Max(rows.Count, 1);
            // pageCount is at least 1, so the lists are sized for the single placeholder item used
            // when no rows exist.
            var items = new List<(string? AutoNo, decimal? Item, string? DocketNo)>(pageCount);
            var inputs = new List<string?>(pageCount);

            if (rows.Count == 0)
            {
                items.Add((docketNo.ToString(), 0, docketNo.ToString()));
                inputs.Add("");
            }
            else
            {
                foreach (var (orderNo, itemNo, serial, remarks) in rows)
                {
                    items.Add((docketNo.ToString(), itemNo, docketNo.ToString()));
                    // Each page's text is the serial alone, or "serial — remarks" when remarks
                    // exist.
                    inputs.Add(string.IsNullOrWhiteSpace(remarks) ? (serial ?? "") : $"{serial ?? ""} — {remarks}");
                }
            }

            return GenerateWorksheetContinuationPdf(
                     items,
                     "Orders Stock",
                     ComputerInformation.LOGGEDINORGNAME,
                     ComputerInformation.FINANCIALCOMPANYNAME,
                     inputs);
       
        }
        /// <summary>
        /// Finds the remote supplier row whose name or CreCode equals the entered text exactly,
        /// taking the first match.
        /// </summary>
        private async Task<ResolvedSupplier?> ResolveRemoteSupplierAsync(MySqlConnection conn, string userEntered)
        {
            using var cmd = new MySqlCommand ("SELECT `CreCode`, `StSupplier` FROM `remote_suppliers_list` WHERE `StSupplier` = @input OR `CreCode` = @input LIMIT 1;", conn);

            cmd.Parameters.AddWithValue("@input", userEntered);

            using var rdr = await cmd.ExecuteReaderAsync();
        

            if (await rdr.ReadAsync())
            {
                return new ResolvedSupplier
                {
                    CreCode = rdr.GetString("CreCode"),
                    CleanedName = rdr.GetString("StSupplier")
                };
            }

            // A null result makes SendChargeEmailAsync skip sending entirely.
            return null; // No match found
        }
        private async Task SendCombinedDocsEmailAsync(EmailModel doc1, List<byte[]> docPdfList, byte[] ordersStockPdf, List<InvoiceImageAttachment> supplierImages, List<InvoiceImageAttachment> invoiceImages)
        {
            // BCC is turned on under the same org-equals-database condition that
            // FinalizeEmailRecipients uses for developer mode.
            var bccEdi = ComputerInformation.LOGGEDINORGNAME == ComputerInformation.DATABASETOBECONNECTED;
            // Passes everything to the SendChargeEmailAsync overload that takes the PDFs and image
            // lists as attachments.
            await SendChargeEmailAsync(
                                doc1,
                                docPdfList,
                                ordersStockPdf,
                                supplierImages,
                                invoiceImages,
                                bccEdi);

        }

        /// <summary>
        /// Asks the remote count endpoint how many documents the supplier has, then fetches licence
        /// images using that count as the amount and today's date.
        /// </summary>
        private async Task<List<InvoiceImageAttachment>> GetTaxCertsAndCIPCsFromRemoteAsync(
            ResolvedSupplier supplier)
        {
            var numberImagesTo = $"https://supplierportal.example/suppliers/api/products/import/GetNumberOfImagesForOrder?creCode={Uri.EscapeDataString(supplier.CreCode)}&type=~&revalDateRange=startDate";
            var respImagesTo = await GetWithRetryAsync(numberImagesTo, CancellationToken.None);
            // The status check happens before the body is read, so a failed count request throws
            // to the caller instead of being parsed.
            var noImagesTo = respImagesTo.EnsureSuccessStatusCode().Content.ReadAsStringAsync().Result;

            // Text that does not parse as a number leaves the amount at 0. Example: "3" gives 3
            // and "abc" gives 0. The cast below drops any fraction.
            decimal.TryParse(noImagesTo, out var amount);

            return await GetLicenceImagesFromRemoteAsync(supplier.CleanedName, DateTime.Now.ToString("yyyy-MM-dd"), (int)amount);
        }

        /// <summary>
        /// Reads TNKVEH1_500 from the first transaction_diesel row matching order, item and
        /// supplier. No row or a NULL value gives an empty string, which
        /// GetContainerNumbersFromRemote treats as "no serials".
        /// </summary>
        private async Task<string> GetDieselSerialKeyAsync(MySqlConnection conn, int autoNo, int item, string supplierName)
        {
            using var cmd = new MySqlCommand(
                "SELECT TNKVEH1_500 FROM transaction_diesel WHERE ORDERNO=@o AND ITEM=@i AND STSUPPLIER = @s LIMIT 1", conn);
            cmd.Parameters.AddWithValue("@o", autoNo);
            cmd.Parameters.AddWithValue("@i", item);
            cmd.Parameters.AddWithValue("@s", supplierName);
            using var r = await cmd.ExecuteReaderAsync();
            if (await r.ReadAsync() && !r.IsDBNull(0)) return r.GetString(0);
            return "";
        }
        /// <summary>
        /// These wrappers are read with case-insensitive options, so any casing of "data" and
        /// "StSupplier" binds.
        /// </summary>
        private class RemoteDieselWrapper { public List<RemoteSupplierDieselTx>? Data { get; set; } }
        private class RemoteSuppliersWrapper { public List<RemoteSuppliersRow>? Data { get; set; } }
        private class RemoteSuppliersRow { public string? StSupplier { get; set; } }

        // ---------------------------
        // Helper Classes
        private class ContractEntryLite
        {
            /// <summary>
            /// Fields mirror one contract_deal row. NULL prices arrive as 0, and NULL dates stay
            /// null.
            /// </summary>
            public decimal CostPrice { get; set; }
            public decimal KmsPrice { get; set; }
            public DateTime? StartDate { get; set; }
            public DateTime? EndDate { get; set; }
            public int AutoNo { get; set; }
        }
        /// <summary>
        /// CreCode is used for the count query, and CleanedName is the supplier name sent to the
        /// image endpoint.
        /// </summary>
        private class ResolvedSupplier
        {
            public string CreCode { get; set; }
            public string CleanedName { get; set; }
        }

        /// <summary>
        /// Removes the text from the last " vat" onward, then from the last "-vat" onward, and
        /// trims. Example: "Diesel-VAT" gives "Diesel", and "Diesel vat 15" gives "Diesel". Blank
        /// input gives an empty string.
        /// </summary>
        private static string WithoutVatSuffix(string? name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "";
            // Strip a trailing " vat"/"-vat" loosely and trim
            var trimmed = name.Trim();

            var idx = trimmed.LastIndexOf(" vat", StringComparison.OrdinalIgnoreCase);
            // The check for a position above 0 leaves a name that begins with the marker
            // unchanged, so "-vat" alone is returned as is.
            if (idx > 0) trimmed = trimmed.Substring(0, idx);

            idx = trimmed.LastIndexOf("-vat", StringComparison.OrdinalIgnoreCase);
            if (idx > 0) trimmed = trimmed.Substring(0, idx);

            return trimmed.Trim();
        }

        /// <summary>
        /// True only for names ending in " vat" or "-vat", or equal to "vat" or "vat rated",
        /// ignoring case and surrounding spaces. Example: "Diesel vat rated" is false.
        /// </summary>
        private static bool HasVatSuffix(string? name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            var n = name.Trim().ToLowerInvariant();
            return n.EndsWith(" vat") || n.EndsWith("-vat") || n == "vat" || n == "vat rated";
        }
        /// <summary>
        /// Returns the depot name from the JSON value when it is present, otherwise looks up the
        /// depot named by the numeric part of the code. It returns null when neither gives a name.
        /// </summary>
        private async Task<string?> ResolveDepotNameAsync(MySqlConnection conn, object depotNameObj, object depotCodeObj)
        {
            // 1) If name present → use it
            var nameFromJson = Convert.ToString(depotNameObj)?.Trim();
            // A null name object converts to an empty string and falls through to the code.
            if (!string.IsNullOrWhiteSpace(nameFromJson)) return nameFromJson;

            // 2) Otherwise use code
            int depotCode = 0;
            if (depotCodeObj != null)
            {
                var s = Convert.ToString(depotCodeObj);
                // Strip common prefixes like "FF" (keep digits)
                var digits = new string(s?.Where(char.IsDigit).ToArray() ?? Array.Empty<char>());
                if (!string.IsNullOrWhiteSpace(digits))
                {
                    int.TryParse(digits, out depotCode);
                }
            }

            if (depotCode > 0)
            {
                using var cmd = new MySqlCommand("SELECT depotname FROM depotdetail WHERE depotcode=@c LIMIT 1", conn);
                cmd.Parameters.AddWithValue("@c", depotCode);
                var val = await cmd.ExecuteScalarAsync();
                var nameFromDb = Convert.ToString(val)?.Trim();
                if (!string.IsNullOrWhiteSpace(nameFromDb)) return nameFromDb;
            }

            // 3) fallback
            return null;
        }
      
        /// <summary>
        /// Reads the DEPOTTYPE of the newest store_order row for this machine's depot code and
        /// returns its first character. No row, a blank value or any error, including a NULL column
        /// that fails the string cast, gives the zero character.
        /// </summary>
        private async Task<char> ResolveLocalDepotTypeAsync(MySqlConnection conn)
        {
            try
            {
                // 🔑 Prefer store_order
                using var cmd = new MySqlCommand(@"
SELECT DEPOTTYPE
  FROM store_order
 WHERE DEPOTCODE = @code
 ORDER BY AUTONO DESC
 LIMIT 1;", conn);

                cmd.Parameters.AddWithValue("@code", ComputerInformation.DEPOTCODE);

                var ts = (string?)await cmd.ExecuteScalarAsync();
                return string.IsNullOrWhiteSpace(ts) ? (char)0 : ts![0];
            }
            catch
            {
                return (char)0;
            }
        }

        private async Task<bool?> IsLocalAirportDepotAsync(MySqlConnection conn)
        {
            var ts = await ResolveLocalDepotTypeAsync(conn);
            // The zero character means the type is unknown and becomes null. Otherwise the result
            // is true only for 'A' in either case.
            return ts == '\0' ? (bool?)null
                              : char.ToUpperInvariant(ts) == 'A';
        }
  
        // Build the same contract picker your UI shows.
        // We anchor on socomment = Type and supno = AutoNo and originalitem = Line.
        private async Task<List<ContractEntryLite>> GetContractEntriesForOrderAsync(
            MySqlConnection conn,
            IntakeOrderItemDto order
        )
        {
            // Grab rows tied to this orders_details line via socomment/suppno/originalitem
            const string sql = @"
                SELECT Fuel, Cost_Price, Price_KMS, From_Date, To_Date, AutoNo
                  FROM `contract_deal`
                 WHERE socomment = @Type AND supno = @AutoNo AND originalitem = @Line
            ";

            // Loads every contract_deal row tied to this order line. Unlike the local price
            // loader, failures are not caught here.
            using var cmd = new MySqlCommand(sql, conn);
            // A null Type is sent as SQL NULL, and "socomment = NULL" matches no rows, so such an
            // order gets an empty list.
            cmd.Parameters.AddWithValue("@Type", (object?)order.Type ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@AutoNo", (int)order.AutoNo);
            cmd.Parameters.AddWithValue("@Line", (int)order.Item);

            var list = new List<ContractEntryLite>();
            using var rdr = await cmd.ExecuteReaderAsync();
            while (await rdr.ReadAsync())
            {
                list.Add(new ContractEntryLite
                {
                    CostPrice = rdr.IsDBNull(rdr.GetOrdinal("Cost_Price")) ? 0m : rdr.GetDecimal("Cost_Price"),
                    KmsPrice = rdr.IsDBNull(rdr.GetOrdinal("Price_KMS")) ? 0m : rdr.GetDecimal("Price_KMS"),
                    StartDate = rdr.IsDBNull(rdr.GetOrdinal("From_Date")) ? null : rdr.GetDateTime("From_Date"),
                    EndDate = rdr.IsDBNull(rdr.GetOrdinal("To_Date")) ? null : rdr.GetDateTime("To_Date"),
                    AutoNo = rdr.IsDBNull(rdr.GetOrdinal("AutoNo")) ? 0 : rdr.GetInt32("AutoNo")
                });
            }
            return list;
        }

        // s150-2/4192-0
        private string NormalizeRemarks(string? raw)
        {
            // Null or blank input gives an empty string.
            if (string.IsNullOrWhiteSpace(raw)) return "";
            // All spaces are removed and backslashes become forward slashes. Example: " S150 -
            // 2\4192\0 " gives "S150-2/4192/0".
            var t = raw.Trim().Replace(" ", ""); // remove spaces (like 'S150 – 2/4192/0')
            t = t.Replace('\\', '/');            // backslashes → slashes
            t = t.Replace('/', '/');
                                                // Ensure it starts with the docket portion we care about; keep whole normalized row for match
            return t;
        }


    }
}
