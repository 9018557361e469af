/*
 * Shared helpers for the fuel provider pulls: database access, run bookkeeping, safe logging,
 * configuration lookups and lenient JSON and date parsing. A run starts from CreateResult's
 * optimistic SUCCESS, can be cut short by CheckMasterDisabledAsync, and ends in
 * FinalizePullRunAsync, which sets the final status and message from the counters and writes the
 * process run log. Supplier tokens come from supplierapiaccessinfo and pass through DecryptSafe.
 * The logging helpers catch their own exceptions so a failed write never aborts a pull. The JSON
 * helpers build on TryGetProp, which tries each name with exact case first and then ignoring case.
 */
#nullable disable
using System.Collections.Concurrent;
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Dapper;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Services;

public partial class FuelProviderPullService : IFuelProviderPullService
{
    // Shared INSERT into autoemaildiesel.
    private static async Task EnqueueAutoEmailDieselSafeAsync(IDbConnection connection, IDbTransaction transaction, string invoiceNo, int orderNo, string subCode)
    {
        // One parameter object serves both the full insert and the fallback insert, so both see
        // the same values.
        var args = new { InvoiceNo = invoiceNo, OrderNo = orderNo, SubCode = subCode };
        try
        {
            // Queues a PENDING row unless one already exists for this order whose trimmed invoice
            // number matches, so " INV1" and "INV1" count as the same. The subcode plays no part
            // in the match. The insert joins the caller's transaction.
            await connection.ExecuteAsync(
                @"
                    INSERT INTO autoemaildiesel (invoiceno, orderno, subcode, lasterrordate, lasterror, errorcount, SentStatus, SentAt)
                    SELECT @InvoiceNo, @OrderNo, @SubCode, NULL, '', 0, 'PENDING', NULL
                    FROM DUAL
                    WHERE NOT EXISTS (
                        SELECT 1 FROM autoemaildiesel
                        WHERE orderno = @OrderNo AND TRIM(invoiceno) = TRIM(@InvoiceNo)
                    );",
                args,
                transaction);
        }
        catch
        {
            // Retries without the SentStatus and SentAt columns, so databases whose table lacks
            // them still get a queue row. Any failure here is swallowed as well.
            try
            {
                await connection.ExecuteAsync(
                    @"
                        INSERT INTO autoemaildiesel (invoiceno, orderno, subcode, lasterrordate, lasterror, errorcount)
                        SELECT @InvoiceNo, @OrderNo, @SubCode, NULL, '', 0
                        FROM DUAL
                        WHERE NOT EXISTS (
                            SELECT 1 FROM autoemaildiesel
                            WHERE orderno = @OrderNo AND TRIM(invoiceno) = TRIM(@InvoiceNo)
                        );",
                    args,
                    transaction);
            }
            catch
            {
                // Table may not exist on legacy databases — pull must still succeed.
            }
        }
    }

    /// <summary>
    /// Opens the connection only if the factory did not return it already open. The caller owns the
    /// connection and must dispose it.
    /// </summary>
    private IDbConnection OpenConnection()
    {
        var conn = _dbConnectionFactory.CreateConnection();
        if (conn.State != ConnectionState.Open) conn.Open();
        return conn;
    }

    /// <summary>
    /// Starts every run as a success. CheckMasterDisabledAsync or FinalizePullRunAsync later
    /// overwrite Success, Status and Message.
    /// </summary>
    private static FuelProviderPullResultDto CreateResult(string providerKey, string processKey, int apiNo)
        => new()
        {
            Success      = true,
            Status       = "SUCCESS",
            ProviderKey  = providerKey,
            ProcessKey   = processKey,
            ApiNo        = apiNo
        };

    /// <summary>
    /// Returns true when the global API pull switch is off, after setting the result to an
    /// unsuccessful WARNING with an explanatory message. Returns false and leaves the result
    /// untouched otherwise.
    /// </summary>
    private async Task<bool> CheckMasterDisabledAsync(
        IDbConnection conn,
        FuelProviderPullResultDto result,
        string triggerType,
        string triggeredBy,
        DateTime startedAt)
    {
        var isDisabled = await ApiPullGuard.IsAllApiPullDisabledAsync(conn);
        if (!isDisabled)
            return false;

        result.Success = false;
        result.Status = "WARNING";
        result.Message = "Pulling of all API transactions and invoices is currently disabled in System Parameters -> API Connection.";

        // Only manual runs write a run log entry here. Scheduled or other triggers that hit the
        // switch leave no log row.
        if (string.Equals(triggerType, "MANUAL", StringComparison.OrdinalIgnoreCase))
        {
            await _processRunLogService.RecordRunAsync(new ProcessRunLogWriteRequest
            {
                ProcessKey = result.ProcessKey,
                TriggerType = triggerType,
                TriggeredBy = triggeredBy,
                Status = result.Status,
                StartedAt = startedAt,
                CompletedAt = DateTime.Now,
                SummaryMessage = result.Message
            }, conn);
        }

        return true;
    }

    private async Task<FuelProviderPullResultDto> FinalizePullRunAsync(
        IDbConnection conn,
        FuelProviderPullResultDto result,
        string displayName,
        string triggerType,
        string triggeredBy,
        DateTime startedAt,
        List<string> accountLabels)
    {
        // ErrorCount is derived from the Errors list, so errors must be added to that list before
        // this call to be counted.
        result.ErrorCount = result.Errors.Count;

        // Any processed order makes errors a partial outcome. For example, 3 processed and 1 error
        // gives WARNING with Success true, while 0 processed and 1 error gives ERROR with Success
        // false.
        result.Status = result.ErrorCount == 0
            ? "SUCCESS"
            : result.ProcessedCount > 0 ? "WARNING" : "ERROR";
        result.Success = result.ErrorCount == 0 || result.ProcessedCount > 0;

        if (result.ErrorCount == 0)
        {
            // The cancelled clause only appears when orders were cancelled, so a run that only
            // cancelled orders still gets the "finalized" wording, with 0 processed.
            result.Message = result.ProcessedCount > 0 || result.CancelledCount > 0
                ? $"{displayName} pull finalized {result.ProcessedCount} diesel order(s){(result.CancelledCount > 0 ? $", marked {result.CancelledCount} cancelled" : string.Empty)} ({result.OpenOrdersChecked} open order(s) checked)."
                : $"{displayName} pull checked {result.OpenOrdersChecked} open order(s). No filled orders required finalization.";
        }
        else
        {
            // Only the first error goes into the message. The full list is joined into
            // ErrorDetails below.
            result.Message = result.ProcessedCount > 0
                ? $"{displayName} pull finalized {result.ProcessedCount} order(s) with {result.ErrorCount} issue(s): {result.Errors[0]}"
                : $"{displayName} pull encountered {result.ErrorCount} error(s): {result.Errors[0]}";
        }

        // DurationMs is clamped at zero, so a local clock that moves backwards between start and
        // end never records a negative duration.
        var completedAt = DateTime.Now;
        // Account labels are de-duplicated ignoring case before joining. An empty list stores null
        // rather than an empty string.
        await _processRunLogService.RecordRunAsync(new ProcessRunLogWriteRequest
        {
            ProcessKey = result.ProcessKey,
            TriggerType = triggerType,
            TriggeredBy = triggeredBy,
            Status = result.Status,
            StartedAt = startedAt,
            CompletedAt = completedAt,
            DurationMs = (int)Math.Max(0, Math.Round((completedAt - startedAt).TotalMilliseconds)),
            FetchedCount = result.FetchedCount,
            ProcessedCount = result.ProcessedCount,
            ErrorCount = result.ErrorCount,
            AccountOrPartner = accountLabels.Count > 0 ? string.Join(", ", accountLabels.Distinct(StringComparer.OrdinalIgnoreCase)) : null,
            SummaryMessage = result.Message,
            ErrorDetails = result.ErrorCount > 0 ? string.Join(Environment.NewLine, result.Errors) : null,
            DetailsJson = JsonSerializer.Serialize(new
            {
                result.ProviderKey,
                result.ApiNo,
                result.OpenOrdersChecked,
                result.FetchedCount,
                result.ProcessedCount,
                result.CancelledCount,
                result.PendingCount,
                result.ErrorCount,
                result.GeneratedInvoiceNumbers
            })
        }, conn);

        return result;
    }

    /// <summary>
    /// Ensures the provider pull log and API error log tables exist, once per database.
    /// </summary>
    private async Task EnsureTablesExistAsync(IDbConnection conn)
    {
        // A connection with no database name shares the "default" key, so every such connection
        // counts as one database for this check.
        var dbKey = string.IsNullOrWhiteSpace(conn.Database) ? "default" : conn.Database.Trim();
        // The map is only written after the script succeeds, so a failed attempt is retried on the
        // next call. Two callers racing past this check both run the script, which IF NOT EXISTS
        // makes harmless.
        if (_ensuredDbs.ContainsKey(dbKey)) return;

        try
        {
            // All four tables are created in one multi-statement call. If one statement fails the
            // database is not marked, and the script runs again next time.
            await conn.ExecuteAsync(@"
                CREATE TABLE IF NOT EXISTS fuel_provider_pull_log (
                    id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                    log_datetime DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
                    provider_key VARCHAR(40) NOT NULL DEFAULT '',
                    api_no INT NOT NULL DEFAULT 0,
                    order_no INT NOT NULL DEFAULT 0,
                    remote_ref VARCHAR(100) NOT NULL DEFAULT '',
                    supplier_code VARCHAR(45) NULL,
                    remote_status VARCHAR(40) NULL,
                    fill_liters DECIMAL(12, 3) NULL,
                    unit_price DECIMAL(12, 4) NULL,
                    total_amount DECIMAL(14, 2) NULL,
                    invoice_number VARCHAR(30) NULL,
                    outcome VARCHAR(30) NOT NULL DEFAULT '',
                    message VARCHAR(500) NULL,
                    INDEX idx_fp_pull_log_provider_dt (provider_key, log_datetime),
                    INDEX idx_fp_pull_log_order (order_no)
                ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

                CREATE TABLE IF NOT EXISTS tungstenlog (
                    autono INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                    logdatetime DATETIME NULL,
                    orderno VARCHAR(45) NULL,
                    reference VARCHAR(45) NULL,
                    tungstendatetime DATETIME NULL,
                    errormessage VARCHAR(100) NULL,
                    requestdatetime DATETIME NULL,
                    accountno INT NULL
                ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

                CREATE TABLE IF NOT EXISTS fms_api_errors (
                    autono INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                    logdatetime DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
                    endpoint VARCHAR(255) NULL,
                    httpmethod VARCHAR(20) NULL,
                    statuscode INT NULL,
                    errorcode VARCHAR(100) NULL,
                    errormessage TEXT NULL,
                    requestpayload LONGTEXT NULL,
                    responsepayload LONGTEXT NULL,
                    usercode VARCHAR(50) NULL
                ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

                CREATE TABLE IF NOT EXISTS tffl_api_errors (
                    autono INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                    logdatetime DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
                    endpoint VARCHAR(255) NULL,
                    httpmethod VARCHAR(20) NULL,
                    statuscode INT NULL,
                    errorcode VARCHAR(100) NULL,
                    errormessage TEXT NULL,
                    requestpayload LONGTEXT NULL,
                    responsepayload LONGTEXT NULL,
                    usercode VARCHAR(50) NULL
                ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;");
            // Marks this database as done so later calls skip the DDL round trip.
            _ensuredDbs[dbKey] = true;
        }
        catch { /* Tables likely already exist or user lacks CREATE privilege */ }
    }

    /// <summary>
    /// Looks for a supplier code in two passes, crnumber first and then suppliercode. Each query
    /// has its own try, so a failure in the first does not stop the second. Returns an empty string
    /// when neither finds a non-blank value.
    /// </summary>
    private async Task<string> ResolveFallbackSupplierAsync(IDbConnection conn, int apiType)
    {
        try
        {
            // LIMIT 1 has no ORDER BY, so when several rows match, the database picks which one is
            // returned.
            var raw = await conn.ExecuteScalarAsync<string>(
                "SELECT TRIM(crnumber) FROM supplierapiaccessinfo WHERE apitype = @ApiType AND COALESCE(TRIM(crnumber), '') != '' LIMIT 1;",
                new { ApiType = apiType });
            if (!string.IsNullOrWhiteSpace(raw)) return raw.Trim();
        }
        catch { }

        try
        {
            var raw = await conn.ExecuteScalarAsync<string>(
                "SELECT TRIM(suppliercode) FROM supplierapiaccessinfo WHERE apitype = @ApiType AND COALESCE(TRIM(suppliercode), '') != '' LIMIT 1;",
                new { ApiType = apiType });
            if (!string.IsNullOrWhiteSpace(raw)) return raw.Trim();
        }
        catch { }

        return string.Empty;
    }

    /// <summary>
    /// Matches the row on crnumber only, comparing against the trimmed code. A blank code, no
    /// matching row, no usable column or any error gives an empty string.
    /// </summary>
    private async Task<string> ResolveSupplierTokenAsync(IDbConnection conn, int apiType, string supplierCode)
    {
        if (string.IsNullOrWhiteSpace(supplierCode)) return string.Empty;
        try
        {
            var row = await conn.QueryFirstOrDefaultAsync<dynamic>(
                @"
                    SELECT * FROM supplierapiaccessinfo
                    WHERE apitype = @ApiType AND TRIM(crnumber) = @Code
                    LIMIT 1;",
                new { ApiType = apiType, Code = supplierCode.Trim() });
            if (row != null)
            {
                // Dapper's dynamic rows can be read as a dictionary, which lets this probe columns
                // that may not exist in every schema.
                var d = (IDictionary<string, object>)row;
                // Candidate columns are tried in this order. The first one holding a non-blank
                // value is decrypted and returned, and later columns are ignored.
                foreach (var key in new[]{"apikey","ApiKey","token","password"})
                {
                    if (d.TryGetValue(key, out var v) && v != null && !string.IsNullOrWhiteSpace(v.ToString()))
                        return DecryptSafe(v.ToString()!);
                }
            }
        }
        catch { }
        return string.Empty;
    }

    /// <summary>
    /// Logs an API error via the injected IApiErrorLogger.
    /// </summary>
    private async Task LogApiErrorAsync(
        string tableName,
        string? endpoint,
        string? method,
        int? statusCode,
        string? errorCode,
        string message,
        string? reqPayload,
        string? respPayload,
        string? userCode)
    {
        // With no logger injected, API errors are silently not recorded.
        if (_apiErrorLogger == null) return;
        try
        {
            await _apiErrorLogger.LogErrorAsync(
                tableName, endpoint, method, statusCode, errorCode,
                message, reqPayload, respPayload, userCode);
        }
        catch
        {
            // Never let logging failures break the pull
        }
    }

    // Swallows errors so logging never breaks a pull.
    private static async Task LogProviderPullOutcomeSafeAsync(
        IDbConnection conn, string providerKey, int apiNo, int orderNo,
        string remoteRef, string? supplierCode, string? remoteStatus,
        decimal? fillLiters, decimal? unitPrice, decimal? totalAmount, string? invoiceNo,
        string outcome, string message)
    {
        // Nulls for supplier code, status and invoice number become empty strings, so those
        // columns get '' rather than NULL. The truncation lengths match the column widths in
        // fuel_provider_pull_log. No transaction is passed, so the row stays even if the caller's
        // transaction rolls back.
        try
        {
            await conn.ExecuteAsync(@"
                INSERT INTO fuel_provider_pull_log (
                    provider_key, api_no, order_no, remote_ref, supplier_code,
                    remote_status, fill_liters, unit_price, total_amount, invoice_number, outcome, message
                ) VALUES (
                    @ProviderKey, @ApiNo, @OrderNo, @RemoteRef, @SupplierCode,
                    @RemoteStatus, @FillLiters, @UnitPrice, @TotalAmount, @InvoiceNo, @Outcome, @Message
                );",
                new
                {
                    ProviderKey = providerKey,
                    ApiNo = apiNo,
                    OrderNo = orderNo,
                    RemoteRef = TruncateText(remoteRef, 100),
                    SupplierCode = TruncateText(supplierCode ?? string.Empty, 45),
                    RemoteStatus = TruncateText(remoteStatus ?? string.Empty, 40),
                    FillLiters = fillLiters,
                    UnitPrice = unitPrice,
                    TotalAmount = totalAmount,
                    InvoiceNo = TruncateText(invoiceNo ?? string.Empty, 30),
                    Outcome = TruncateText(outcome, 30),
                    Message = TruncateText(message, 500)
                });
        }
        catch
        {
            // Pull must still succeed even if logging fails.
        }
    }

    /// <summary>
    /// Writes a tungstenlog row with account number 0 and both log and request times set to the
    /// database's NOW(). A missing remote timestamp is replaced by the server's local time.
    /// </summary>
    private static async Task LogTungstenSafeAsync(
        IDbConnection conn, string orderNo, string reference, DateTime? tungstenDt, string msg)
    {
        try
        {
            // The truncation lengths match the tungstenlog columns: 45 for order and reference and
            // 100 for the message.
            await conn.ExecuteAsync(
                @"
                    INSERT INTO tungstenlog (logdatetime, orderno, reference, tungstendatetime, errormessage, requestdatetime, accountno)
                    VALUES (NOW(), @OrderNo, @Ref, @TungstenDt, @Msg, NOW(), 0);",
                new
                {
                    OrderNo = TruncateText(orderNo, 45),
                    Ref = TruncateText(reference, 45),
                    TungstenDt = tungstenDt ?? DateTime.Now,
                    Msg = TruncateText(msg, 100)
                });
        }
        catch { }
    }

    /// <summary>
    /// Blank input gives an empty string. A blank result from CryptoHelper.Decrypt returns the
    /// trimmed raw text instead, otherwise the trimmed decrypted text is returned.
    /// </summary>
    private static string DecryptSafe(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
        var trimmed = raw.Trim();
        var decrypted = CryptoHelper.Decrypt(trimmed);
        return string.IsNullOrWhiteSpace(decrypted) ? trimmed : decrypted.Trim();
    }

    private static string NormalizeBaseUrl(string? rawUrl, string defaultUrl)
    {
        var url = (rawUrl ?? string.Empty).Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(url)
            || url.Contains("127.0.0.1", StringComparison.OrdinalIgnoreCase)
            || url.Contains("localhost", StringComparison.OrdinalIgnoreCase))
        {
            return defaultUrl.TrimEnd('/');
        }

        if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            url = "https://" + url;
        }

        return url.TrimEnd('/');
    }

    private static string NormalizeReg(string? reg)
    {
        if (string.IsNullOrWhiteSpace(reg)) return string.Empty;
        // Upper-cases the value and then keeps only ASCII letters and digits, so "ab-12 c" becomes
        // "AB12C". Accented or other non-ASCII letters are dropped.
        return Regex.Replace(reg.ToUpperInvariant(), "[^A-Z0-9]", string.Empty);
    }

    /// <summary>
    /// Accepts two response shapes: a text prefix followed by the token, or a JSON object whose
    /// token sits under one of three property names. Unparseable JSON or any other shape yields an
    /// empty string.
    /// </summary>
    private static string ExtractFmsToken(string body)
    {
        if (string.IsNullOrWhiteSpace(body)) return string.Empty;
        var t = body.Trim();
        // Both the "sucess:" and "success:" prefixes are matched ignoring case. The token is
        // everything after the prefix, trimmed.
        if (t.StartsWith("sucess:", StringComparison.OrdinalIgnoreCase))
            return t.Substring("sucess:".Length).Trim();
        if (t.StartsWith("success:", StringComparison.OrdinalIgnoreCase))
            return t.Substring("success:".Length).Trim();
        if (t.StartsWith("{"))
        {
            try
            {
                using var doc = JsonDocument.Parse(t);
                return GetStringProp(doc.RootElement, "token", "ApiAuthId", "authId");
            }
            catch { }
        }
        return string.Empty;
    }

    /// <summary>
    /// Only a body with a success prefix is cut. It is cut at whichever of '[' or '{' comes first,
    /// so "success:[{...}]" becomes "[{...}]". A prefixed body with neither character is returned
    /// whole.
    /// </summary>
    private static string StripFmsPrefixIfJson(string body)
    {
        var t = body.Trim();
        int arrIdx = t.IndexOf('[');
        int objIdx = t.IndexOf('{');
        if (t.StartsWith("sucess:", StringComparison.OrdinalIgnoreCase) ||
            t.StartsWith("success:", StringComparison.OrdinalIgnoreCase))
        {
            if (arrIdx >= 0 && (objIdx < 0 || arrIdx < objIdx)) return t.Substring(arrIdx);
            if (objIdx >= 0) return t.Substring(objIdx);
        }
        return t;
    }

    /// <summary>
    /// Each cryptographically random byte is mapped onto the 62-character alphabet by remainder,
    /// giving one character per byte.
    /// </summary>
    private static string GenerateRandomAlphanumeric(int length)
    {
        const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
        var buffer = RandomNumberGenerator.GetBytes(length);
        var builder = new StringBuilder(length);
        for (var i = 0; i < length; i++)
        {
            builder.Append(chars[buffer[i] % chars.Length]);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Returns the nested object under data, order or result when the root is an object holding
    /// one. A wrapper whose value is an array, string or null leaves the root as the result.
    /// </summary>
    private static JsonElement UnwrapDataObject(JsonElement root)
    {
        if (root.ValueKind == JsonValueKind.Object
            && TryGetProp(root, out var data, "data", "order", "result")
            && data.ValueKind == JsonValueKind.Object)
        {
            return data;
        }

        return root;
    }

    /// <summary>
    /// Unlike TryGetProp, this matches the name with exact case only. Strings are returned as is
    /// and numbers as their raw JSON text. Any other kind, including null, fails.
    /// </summary>
    private static bool TryGetExactStringProp(JsonElement obj, string exactName, out string value)
    {
        value = string.Empty;
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(exactName, out var val))
        {
            return false;
        }

        if (val.ValueKind == JsonValueKind.String)
        {
            value = val.GetString() ?? string.Empty;
            return true;
        }

        if (val.ValueKind == JsonValueKind.Number)
        {
            value = val.GetRawText();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Exact-case lookup. JSON numbers must fit in a decimal. Strings are parsed with invariant
    /// culture and NumberStyles.Number, so "1,234.5" gives 1234.5 but a currency symbol fails.
    /// </summary>
    private static bool TryGetExactDecimalProp(JsonElement obj, string exactName, out decimal value)
    {
        value = default;
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(exactName, out var val))
        {
            return false;
        }

        if (val.ValueKind == JsonValueKind.Number && val.TryGetDecimal(out value))
        {
            return true;
        }

        if (val.ValueKind == JsonValueKind.String
            && decimal.TryParse((val.GetString() ?? string.Empty).Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out value))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Exact-case lookup. Numbers must be whole and in Int32 range. Strings accept only integer
    /// text, so "12.0" fails and the value is left at 0.
    /// </summary>
    private static bool TryGetExactIntProp(JsonElement obj, string exactName, out int value)
    {
        value = 0;
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(exactName, out var val))
        {
            return false;
        }

        if (val.ValueKind == JsonValueKind.Number && val.TryGetInt32(out value))
        {
            return true;
        }

        if (val.ValueKind == JsonValueKind.String
            && int.TryParse((val.GetString() ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// The first pass tries each name with exact case in the given order. Only if none hits does a
    /// second pass compare ignoring case. In that pass the object's own property order decides
    /// which match wins, not the order of the names.
    /// </summary>
    private static bool TryGetProp(JsonElement obj, out JsonElement val, params string[] names)
    {
        if (obj.ValueKind == JsonValueKind.Object)
        {
            foreach (var n in names)
                if (obj.TryGetProperty(n, out val)) return true;

            foreach (var p in obj.EnumerateObject())
                foreach (var n in names)
                    if (string.Equals(p.Name, n, StringComparison.OrdinalIgnoreCase))
                    { val = p.Value; return true; }
        }
        val = default;
        return false;
    }

    /// <summary>
    /// Turns numbers into their raw JSON text and booleans into "true" or "false". Missing
    /// properties, nulls, objects and arrays all become an empty string.
    /// </summary>
    private static string GetStringProp(JsonElement obj, params string[] names)
    {
        if (!TryGetProp(obj, out var val, names)) return string.Empty;
        return val.ValueKind switch
        {
            JsonValueKind.String => val.GetString() ?? string.Empty,
            JsonValueKind.Number => val.GetRawText(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => string.Empty
        };
    }

    /// <summary>
    /// String values have commas turned into dots before an invariant parse, so "1,5" gives 1.5.
    /// Text that then holds two dots, such as "1,234.50", fails and gives null.
    /// </summary>
    private static decimal? GetDecimalProp(JsonElement obj, params string[] names)
    {
        if (!TryGetProp(obj, out var val, names)) return null;
        if (val.ValueKind == JsonValueKind.Number && val.TryGetDecimal(out var d)) return d;
        if (val.ValueKind == JsonValueKind.String
            && decimal.TryParse((val.GetString() ?? string.Empty).Trim().Replace(",", "."),
                NumberStyles.Any, CultureInfo.InvariantCulture, out d))
            return d;
        return null;
    }

    private static int? GetIntProp(JsonElement obj, params string[] names)
    {
        var d = GetDecimalProp(obj, names);
        // Math.Round uses banker's rounding by default, so 2.5 becomes 2 and 3.5 becomes 4.
        return d.HasValue ? (int?)Math.Round(d.Value) : null;
    }

    private static DateTime? ParseFlexibleDate(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var trimmed = raw.Trim();

        // An eight-digit numeric string is read only as yyyyMMdd. If it is not a valid date in
        // that form, the checks below still try it.
        if (trimmed.Length == 8 && int.TryParse(trimmed, out _)
            && DateTime.TryParseExact(trimmed, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var yyyyMmdd))
            return yyyyMmdd;

        // The day-first formats are tried before the general parse, because invariant culture's
        // general parse would read slashed dates month-first.
        var formats = new[] { "yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss", "yyyy/MM/dd", "dd/MM/yyyy", "dd-MM-yyyy" };
        if (DateTime.TryParseExact(trimmed, formats, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var exact))
            return exact;
        // Strings carrying an offset are converted to local time. Strings without one are assumed
        // to already be local.
        if (DateTimeOffset.TryParse(trimmed, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var offset))
            return offset.LocalDateTime;
        if (DateTime.TryParse(trimmed, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var natural))
            return natural;
        return null;
    }

    /// <summary>
    /// Returns the first value that is not null or whitespace, trimmed. Returns an empty string
    /// when every value is blank.
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
    {
        foreach (var v in values)
            if (!string.IsNullOrWhiteSpace(v)) return v.Trim();
        return string.Empty;
    }

    private static bool IsBbsoftCompletedStatus(string status)
    {
        if (string.IsNullOrWhiteSpace(status)) return false;
        var s = status.Trim().ToUpperInvariant();
        // All input is upper-cased first. The suffix test accepts any status ending in
        // "-COMPLETED", which already includes the two prefixed forms, while values like
        // "INCOMPLETE" or "COMPLETED-X" are rejected.
        return s == "COMPLETED"
            || s == "PASS-COMPLETED"
            || s == "IQ-COMPLETED"
            || s.EndsWith("-COMPLETED", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Picks one row from a transaction array. A single row is returned as is.
    /// </summary>
    private static JsonElement SelectBestBbsoftTransactionElement(JsonElement arr)
    {
        var length = arr.GetArrayLength();
        if (length <= 1)
        {
            return arr[0];
        }

        // First pass: completed row with usable quantity (preferred).
        for (var i = length - 1; i >= 0; i--)
        {
            // The scan runs from the end, so the latest row that is both completed and has a
            // positive quantity wins over earlier ones.
            var item = arr[i];
            var rowStatus = GetStringProp(item, "transaction_status", "transactionStatus", "status");
            var rowQty = GetPositiveDecimalProp(item,
                "total_litres", "totalLitres", "totalizer_litres", "totalizerLitres", "litres", "quantity");
            if (IsBbsoftCompletedStatus(rowStatus) && rowQty is > 0m)
            {
                return item;
            }
        }

        // Fallback: last row overall.
        return arr[length - 1];
    }

    /// <summary>
    /// Names are tried one at a time in the given order, each with GetDecimalProp's
    /// exact-then-case-insensitive lookup. Zero, negative and unparseable values are skipped, and
    /// null means no name held a positive value.
    /// </summary>
    private static decimal? GetPositiveDecimalProp(JsonElement obj, params string[] names)
    {
        foreach (var name in names)
        {
            var value = GetDecimalProp(obj, name);
            if (value.HasValue && value.Value > 0m)
            {
                return value.Value;
            }
        }

        return null;
    }

    /// <summary>
    /// Only the exact text "0" is treated as empty, so "0.0" or "00" are still returned.
    /// </summary>
    private static string GetNonZeroStringProp(JsonElement obj, params string[] names)
    {
        foreach (var name in names)
        {
            var value = GetStringProp(obj, name).Trim();
            if (!string.IsNullOrWhiteSpace(value) && value != "0")
            {
                return value;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Returns the first name whose value parses to a date after the year 2000. Dates in 2000 or
    /// earlier are skipped and the next name is tried.
    /// </summary>
    private static DateTime? GetFirstValidDateProp(JsonElement obj, params string[] names)
    {
        foreach (var name in names)
        {
            var raw = GetStringProp(obj, name);
            var parsed = ParseFlexibleDate(raw);
            if (parsed.HasValue && parsed.Value.Year > 2000)
            {
                return parsed.Value;
            }
        }

        return null;
    }
}
