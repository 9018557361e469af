/*
 * Settles a paid invoice across databases. The method reads the local order's tenant, invoice-to
 * name, latest step and customer from the connection's schema, then runs a database command built
 * from a token request to a local webhook. It then resolves the matching customer number in an
 * operations schema and posts a payment-line request to a second webhook endpoint. The static
 * helpers tidy a company display name and turn loose database or JSON values into nullable dates
 * and decimals, treating blanks and placeholder years as null. Lookups mostly fall back to
 * defaults on failure, and the whole settlement swallows exceptions, so callers get no error
 * signal.
 */
using System.Data;
using System.Text.Json;
using Dapper;
namespace Talnomex.Dashboard.Backend.Services;

public partial class WashbayInvoicingService : IWashbayInvoicingService
{
    /// <summary>
    /// Trims the input and returns "local system" when nothing is left. Splitting with
    /// RemoveEmptyEntries and rejoining with single spaces collapses repeated spaces. Words of up
    /// to three characters that are all letters are upper-cased, and longer words with no
    /// lower-case letters become title case. Mixed-case words pass through unchanged. Example: "
    /// acme  TRADING co " gives "acme Trading CO".
    /// </summary>
    private static string FormatCompanyDisplayName(string? rawName)
    {
        var normalized = (rawName ?? "").Trim();
        if (string.IsNullOrWhiteSpace(normalized))
            return "local system";

        var words = normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i < words.Length; i++)
        {
            var word = words[i];
            // A short word containing a digit, such as "A1", fails this test, and its length also
            // rules out the next branch, so it is left as it is.
            if (word.Length <= 3 && word.All(char.IsLetter))
            {
                words[i] = word.ToUpperInvariant();
                continue;
            }

            // The lambda is true for all-upper words like "TRADING", and also for words with no
            // letters at all. Those keep their characters, because case changes do not affect
            // digits or symbols.
            if (word.Length > 3 && word.All(c => !char.IsLetter(c) || char.IsUpper(c)))
                words[i] = char.ToUpperInvariant(word[0]) + word[1..].ToLowerInvariant();
        }

        return string.Join(" ", words);
    }

    /// <summary>
    /// Null and DBNull give null. A boxed DateTime is checked only for its year, and any other
    /// value is converted to text and parsed. Any result before year 2000 becomes null, and the
    /// time of day is dropped from every date that survives.
    /// </summary>
    private static DateTime? ParseNullableDate(object? value)
    {
        if (value == null || value == DBNull.Value)
            return null;

        if (value is DateTime dt)
            return dt.Year < 2000 ? null : dt.Date;

        var s = Convert.ToString(value)?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(s)) return null;
        // Text starting with "0000" or "1899" is rejected before parsing, so such placeholder
        // values cannot slip through as real dates.
        if (s.StartsWith("0000") || s.StartsWith("1899")) return null;
        // TryParse uses the current culture, so the accepted text formats depend on the host's
        // settings.
        if (DateTime.TryParse(s, out var parsed) && parsed.Year >= 2000)
            return parsed.Date;
        return null;
    }

    /// <summary>
    /// Only string-valued properties are parsed, under the same rules as ParseNullableDate. A
    /// numeric, boolean or object property gives null rather than an error.
    /// </summary>
    private static DateTime? ReadJsonNullableDate(JsonElement elem, string propName)
    {
        if (!elem.TryGetProperty(propName, out var raw) || raw.ValueKind == JsonValueKind.Null || raw.ValueKind == JsonValueKind.Undefined)
            return null;
        if (raw.ValueKind == JsonValueKind.String)
        {
            var s = (raw.GetString() ?? "").Trim();
            if (!string.IsNullOrWhiteSpace(s) && !s.StartsWith("0000") && !s.StartsWith("1899")
                && DateTime.TryParse(s, out var d) && d.Year >= 2000)
                return d.Date;
        }
        return null;
    }

    /// <summary>
    /// A JSON number goes through TryGetDecimal, and a JSON string through decimal.TryParse. A
    /// number too large for decimal fails the first test, and the string test cannot apply to it,
    /// so it ends as null. Example: "12.50" gives 12.50, and true gives null.
    /// </summary>
    private static decimal? ReadJsonNullableDecimal(JsonElement elem, string propName)
    {
        if (!elem.TryGetProperty(propName, out var raw) || raw.ValueKind == JsonValueKind.Null || raw.ValueKind == JsonValueKind.Undefined)
            return null;
        if (raw.ValueKind == JsonValueKind.Number && raw.TryGetDecimal(out var nd)) return nd;
        if (raw.ValueKind == JsonValueKind.String && decimal.TryParse(raw.GetString(), out var sd)) return sd;
        return null;
    }

    /// <summary>
    /// WashBay Sage invoke-company-v2.action: pay invoice on the <strong>branch (local service centre)</strong>,
    /// write comms + task to <c>remote_orderno</c> on <strong>company</strong> (returned by checker), then
    /// mirror receipt/ledger lines on branch — same pattern as <see cref="Task_AddLocalCommsCrossDbLineAsync"/>
    /// / <see cref="SyncDocInformationOrdersToCompanyAsync"/>. Do not put task bookkeeping on company-only ORDERNO.
    /// </summary>
    public async Task PushIntercompanyWashbayInvoiceSettlementAsync(
        IDbConnection connection,
        int localOrderNo,
        int remoteOrderNo,
        string invoiceNo,
        decimal amount,
        string user)
    {
        // Any connection that is not a MySqlConnector connection makes the method return at once,
        // with no work done and no error.
        if (connection is not MySqlConnector.MySqlConnection mysql)
            return;

        // Everything from here on is covered by the outer catch, so a failure at any step silently
        // ends the settlement.
        try
        {
            var activeDb = (mysql.Database ?? "").Trim();
            // If the connection has no current database, the first schema name the server returns
            // is used instead.
            if (string.IsNullOrWhiteSpace(activeDb))
                activeDb = await connection.ExecuteScalarAsync<string>("SELECT schema_name FROM information_schema.schemata LIMIT 1");
            activeDb = (activeDb ?? "").Trim();

            // The name comes from the customer row with the lowest customerno, formatted by
            // FormatCompanyDisplayName.
            var branchLocalDisplay = FormatCompanyDisplayName(
                await connection.ExecuteScalarAsync<string?>("SELECT COALESCE(name, '') FROM customers ORDER BY customerno LIMIT 1"));

            var orderTenant = "";
            var orderJobTypeNo = 0;
            string? orderInvoiceToSuffix = null;
            // Each order field is read in its own try block, so a failing query leaves only that
            // field at its default.
            try
            {
                orderTenant = (await connection.ExecuteScalarAsync<string>("SELECT Tenant FROM orders WHERE orderno = @No LIMIT 1", new { No = localOrderNo }) ?? "").Trim();
            }
            catch
            {
                // ignore
            }
            try
            {
                orderJobTypeNo = await connection.ExecuteScalarAsync<int>("SELECT COALESCE(jobtypeno, 0) FROM orders WHERE orderno = @No LIMIT 1", new { No = localOrderNo });
            }
            catch
            {
                // ignore
            }
            try
            {
                // NULLIF turns an empty or blank invoiceto into NULL. That sends the code to the
                // fallback: the first customer of the listed types, in customerno order. Both
                // cases of each type name are listed explicitly.
                orderInvoiceToSuffix = await connection.ExecuteScalarAsync<string?>("SELECT NULLIF(TRIM(COALESCE(invoiceto,'')),'') FROM orders WHERE orderno = @No LIMIT 1", new { No = localOrderNo });
                if (string.IsNullOrWhiteSpace(orderInvoiceToSuffix))
                {
                    orderInvoiceToSuffix = await connection.ExecuteScalarAsync<string?>(@"SELECT NULLIF(TRIM(COALESCE(name,'')),'') FROM customers WHERE custtype IN ('initial','debtor','paying','Initial','Debtor','Paying') ORDER BY customerno LIMIT 1");
                }
            }
            catch
            {
                // ignore
            }
            // Example: invoice "INV1" with suffix "North" gives "INV1/North". With no suffix it
            // gives "INV1/", trailing slash included.
            var remoteSaleslogDocName = $"{invoiceNo}/{(orderInvoiceToSuffix ?? "").Trim()}";

            var fleetNo = 0;
            var sectionNo = 0;
            try
            {
                // The step with the highest lineno for the order supplies the fleet and section
                // numbers.
                var stepRow = await connection.QueryFirstOrDefaultAsync<dynamic>(
                    "SELECT fleetno, sectionno FROM steps WHERE orderno = @Ord ORDER BY lineno DESC LIMIT 1",
                    new { Ord = localOrderNo });
                if (stepRow != null)
                {
                    // Values that are not boxed ints, such as a bigint read as long, are converted
                    // through double and truncated to int.
                    fleetNo = stepRow.fleetno is int f ? f : (int)Convert.ToDouble(stepRow.fleetno);
                    sectionNo = stepRow.sectionno is int s ? s : (int)Convert.ToDouble(stepRow.sectionno);
                }
            }
            catch
            {
                // Both numbers are reset together, so a failure on sectionno cannot leave a fleet
                // number paired with a zero section.
                fleetNo = 0;
                sectionNo = 0;
            }

            // Fetches a token response for the customer code and fails hard on a bad status, an
            // empty body, a success flag that is not true, or a missing result object. It then
            // runs a database command with a payment payload. The returned value is built locally
            // from the invoice number and suffix, not taken from the response. Any exception here
            // goes to the outer catch and stops the settlement.
            async Task<string> CompanyOpTokenAsync(string customerCode, string forPayDoc)
            {
                // EscapeDataString keeps spaces or ampersands in a customer code from breaking the
                // query string.
                var url = $"http://127.0.0.1:8082/wh-webhook/api/invoice-company-token?customercode={Uri.EscapeDataString(customerCode ?? "")}";
                var res = await _httpClient.GetAsync(url);
                var body = await res.Content.ReadAsStringAsync();
                if (!res.IsSuccessStatusCode || string.IsNullOrWhiteSpace(body))
                    throw new InvalidOperationException("Unable to get intercompany token");

                var root = JsonDocument.Parse(body).RootElement;
                var success = root.TryGetProperty("success", out var s) && s.ValueKind == JsonValueKind.True;
                if (!success)
                    throw new InvalidOperationException("Unable to get intercompany token");

                if (!root.TryGetProperty("result", out var result) || result.ValueKind != JsonValueKind.Object)
                    throw new InvalidOperationException("Invalid intercompany token response");

                // The cost defaults to 0 when result has no numeric cost field.
                var cost = 0.0;
                if (result.TryGetProperty("cost", out var c) && c.ValueKind == JsonValueKind.Number && c.TryGetDouble(out var parsed))
                    cost = parsed;

                // With the invoice number trimmed, this equals remoteSaleslogDocName whenever the
                // invoice number has no surrounding whitespace.
                var tokenResult = new { doc = $"{(invoiceNo ?? "").Trim()}/{(orderInvoiceToSuffix ?? "").Trim()}" };
                // The payload is a two-element array: the database name, then the payment object.
                // The camelCase policy leaves these already lower-case property names unchanged.
                var json = JsonSerializer.Serialize(new object[]
                {
                    mysql.Database ?? "",
                    new
                    {
                        type = "CM",
                        customer = new { id = customerCode ?? "" },
                        orderno = remoteOrderNo,
                        user = user,
                        paythisdoc = (forPayDoc ?? "").Trim(),
                        comments = (remoteSaleslogDocName ?? "").Trim(),
                        payorder = new { docno = remoteOrderNo.ToString() },
                        payment = new { cost = cost, by = user }
                    }
                }, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });

                // Detaching before attaching ensures the handler is attached just once, even if an
                // earlier call left it in place.
                mysql.StateChange -= OnItermcoCompanyMySqlStateChange;
                mysql.StateChange += OnItermcoCompanyMySqlStateChange;
                try
                {
                    await mysql.ExecuteAsync("SELECT thisdb.handlecommand(@Json)", new { Json = json });
                }
                finally
                {
                    // The finally block detaches the handler whether or not the command throws.
                    mysql.StateChange -= OnItermcoCompanyMySqlStateChange;
                }

                return tokenResult.doc;
            }

            string customerCodeForContext = "";
            try
            {
                // The customer code is optional. On failure the token request goes out with an
                // empty code.
                customerCodeForContext = ((await connection.QueryFirstOrDefaultAsync<dynamic>(
                    "SELECT customer FROM orders WHERE orderno = @OrderNo LIMIT 1",
                    new { OrderNo = localOrderNo }))?.customer ?? "").ToString()?.Trim() ?? "";
            }
            catch
            {
                // optional
            }

            var operationToken = await CompanyOpTokenAsync(customerCodeForContext, invoiceNo);

            // This query has no inner try, so any failure here ends the settlement through the
            // outer catch. LIMIT 1 keeps QuerySingleOrDefault from ever seeing a second row.
            var freshOrder = await connection.QuerySingleOrDefaultAsync<dynamic>(
                "SELECT customer, tenant, payorderno FROM orders WHERE orderno = @OrderNo LIMIT 1",
                new { OrderNo = localOrderNo });
            var orderCustomer = ((string?)freshOrder?.customer ?? "").Trim();

            // Operations may use a different DB than settlement path.
            var operationsDbForRequest = !string.IsNullOrWhiteSpace(activeDb) ? activeDb : mysql.Database ?? "";
            // The company row is matched by customer or by tenant. A non-blank localdbname
            // overrides dbname, which in turn overrides the schema found earlier. Example: dbname
            // "ops" with an empty localdbname gives "ops", and when both are set localdbname wins.
            try
            {
                var dbHint = await connection.QuerySingleOrDefaultAsync<dynamic>(
                    "SELECT COALESCE(dbname,'') AS dbname, COALESCE(localdbname,'') AS localdbname FROM company WHERE customerid = @Customer OR tenantid = @Tenant LIMIT 1",
                    new { Customer = orderCustomer, Tenant = (string?)freshOrder?.tenant ?? "" });
                var dbnameNormalized = ((string?)dbHint?.dbname ?? "").Trim();
                var localDbNormalized = ((string?)dbHint?.localdbname ?? "").Trim();
                if (!string.IsNullOrWhiteSpace(dbnameNormalized))
                    operationsDbForRequest = dbnameNormalized;
                if (!string.IsNullOrWhiteSpace(localDbNormalized))
                    operationsDbForRequest = localDbNormalized;
            }
            catch
            {
                // optional
            }

            // Resolve local service centre customer code from operations DB (Sage job "checker").
            // Remote tenant DB already has this customer; our local orders/comms row is claimed
            // against the company row inside that checker for intercompany posting.
            var remoteOperationalCustomer = "";
            try
            {
                var cust = (orderCustomer ?? "").Trim();
                // The schema name goes into the SQL text itself. Doubling backticks stops a
                // backtick inside the name from ending the quoted identifier.
                var checkerSchema = (operationsDbForRequest ?? "").Trim().Replace("`", "``");
                if (!string.IsNullOrWhiteSpace(checkerSchema) && !string.IsNullOrWhiteSpace(cust))
                {
                    // An exact match on the trimmed customer number among the listed types is
                    // tried first.
                    remoteOperationalCustomer = await connection.ExecuteScalarAsync<string?>(
                        $"SELECT TRIM(CAST(customerno AS CHAR)) FROM `{checkerSchema}`.customers WHERE custtype IN ('initial','Initial','debtor','Debtor','paying','Paying') AND TRIM(customerno) = @Cn ORDER BY customerno LIMIT 1",
                        new { Cn = cust }) ?? "";

                    if (string.IsNullOrWhiteSpace(remoteOperationalCustomer))
                    {
                        // The head is the first two characters, or the whole code when it has two
                        // or fewer. Example: "PIR001" has head "PI" and contains "PIR", so the
                        // first fallback searches for "%PIR%".
                        var head = cust.Length > 2 ? cust.Substring(0, 2) : cust;

                        if (cust.Contains("PIR", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(head, "PI", StringComparison.OrdinalIgnoreCase))
                        {
                            remoteOperationalCustomer = await connection.ExecuteScalarAsync<string?>(
                                $"SELECT TRIM(CAST(customerno AS CHAR)) FROM `{checkerSchema}`.customers WHERE custtype IN ('initial','Initial','debtor','Debtor','paying','Paying') AND UPPER(TRIM(customerno)) LIKE '%PIR%' ORDER BY customerno LIMIT 1") ?? "";
                        }

                        // Each literal-substring search runs only if everything before it found
                        // nothing. The order is PIR, then WUS, then USAN.
                        if (string.IsNullOrWhiteSpace(remoteOperationalCustomer)
                            && (cust.Contains("WUS", StringComparison.OrdinalIgnoreCase)
                                || string.Equals(head, "WU", StringComparison.OrdinalIgnoreCase)))
                        {
                            remoteOperationalCustomer = await connection.ExecuteScalarAsync<string?>(
                                $"SELECT TRIM(CAST(customerno AS CHAR)) FROM `{checkerSchema}`.customers WHERE custtype IN ('initial','Initial','debtor','Debtor','paying','Paying') AND UPPER(TRIM(customerno)) LIKE '%WUS%' ORDER BY customerno LIMIT 1") ?? "";
                        }

                        if (string.IsNullOrWhiteSpace(remoteOperationalCustomer)
                            && (cust.Contains("USAN", StringComparison.OrdinalIgnoreCase)
                                || string.Equals(head, "US", StringComparison.OrdinalIgnoreCase)))
                        {
                            remoteOperationalCustomer = await connection.ExecuteScalarAsync<string?>(
                                $"SELECT TRIM(CAST(customerno AS CHAR)) FROM `{checkerSchema}`.customers WHERE custtype IN ('initial','Initial','debtor','Debtor','paying','Paying') AND UPPER(TRIM(customerno)) LIKE '%USAN%' ORDER BY customerno LIMIT 1") ?? "";
                        }

                        if (string.IsNullOrWhiteSpace(remoteOperationalCustomer))
                        {
                            // The last fallback matches the upper-cased head anywhere in the
                            // customer number. Example: "xy9" searches for "%XY%".
                            remoteOperationalCustomer = await connection.ExecuteScalarAsync<string?>(
                                $"SELECT TRIM(CAST(customerno AS CHAR)) FROM `{checkerSchema}`.customers WHERE custtype IN ('initial','Initial','debtor','Debtor','paying','Paying') AND UPPER(TRIM(customerno)) LIKE @P ORDER BY customerno LIMIT 1",
                                new { P = $"%{head.ToUpperInvariant()}%" }) ?? "";
                        }
                    }
                }
            }
            catch
            {
                // Any lookup failure clears the result, which leads to the early return below.
                remoteOperationalCustomer = "";
            }

            // With no resolved customer, nothing is posted. The command in CompanyOpTokenAsync has
            // already run by this point.
            if (string.IsNullOrWhiteSpace(remoteOperationalCustomer))
                return;

            // The request body that follows sends orderno as 0 and puts the resolved customer in
            // customerno, with the order's customer code in customer. Its payment lines are
            // serialized to a JSON string inside the body. Each of the eleven rows holds a key, a
            // value, a zero, a "massive" or "minor" marker, "Payment", this customer number and
            // the tenant. The orderno row is "fleet/section" when the fleet number is positive, so
            // 4 and 7 give "4/7", and otherwise the section alone.
            var operationalCustomerNoForSettlement = remoteOperationalCustomer;

            // Mirror: complete the service-centre (operations DB) invoice for checker + remote_orderno (comms on company remote_db).
            var requestBody = new
            {
                customerno = operationalCustomerNoForSettlement,
                docno = (invoiceNo ?? "").Trim(),
                invoicecode = (invoiceNo ?? "").Trim(),
                customer = customerCodeForContext,
                orderno = 0,
                user = user,
                paymentamount = amount,
                paymethod = "Cash",
                ordertenant = (string?)freshOrder?.tenant ?? "",
                localdbname = operationsDbForRequest,
                dbname = operationsDbForRequest,
                logsaleinvoicepaymentline1 = JsonSerializer.Serialize(new[]
                {
                    new[] { (object)"major", invoiceNo, (object)0, "massive", "Payment", operationalCustomerNoForSettlement, (string?)(freshOrder?.tenant ?? "") },
                    new[] { (object)"type", "CM", 0, "massive", "Payment", operationalCustomerNoForSettlement, (string?)(freshOrder?.tenant ?? "") },
                    new[] { (object)"customer", new { id = customerCodeForContext }, 0, "massive", "Payment", operationalCustomerNoForSettlement, (string?)(freshOrder?.tenant ?? "") },
                    new[] { (object)"checker", new { id = remoteOperationalCustomer }, 0, "massive", "Payment", operationalCustomerNoForSettlement, (string?)(freshOrder?.tenant ?? "") },
                    new[] { (object)"orderno", fleetNo > 0 ? $"{fleetNo}/{sectionNo}" : sectionNo.ToString(), 0, "massive", "Payment", operationalCustomerNoForSettlement, (string?)(freshOrder?.tenant ?? "") },
                    new[] { (object)"user", user, (object)0, "minor", "Payment", operationalCustomerNoForSettlement, (string?)(freshOrder?.tenant ?? "") },
                    new[] { (object)"paythisdoc", operationToken, (object)0, "minor", "Payment", operationalCustomerNoForSettlement, (string?)(freshOrder?.tenant ?? "") },
                    new[] { (object)"comments", $"{invoiceNo}/{orderInvoiceToSuffix}", (object)0, "minor", "Payment", operationalCustomerNoForSettlement, (string?)(freshOrder?.tenant ?? "") },
                    new[] { (object)"remote_orderno", remoteOrderNo, (object)0, "massive", "Payment", operationalCustomerNoForSettlement, (string?)(freshOrder?.tenant ?? "") },
                    new[] { (object)"branch_localdb", operationsDbForRequest, (object)0, "massive", "Payment", operationalCustomerNoForSettlement, (string?)(freshOrder?.tenant ?? "") },
                    new[] { (object)"remote_invoicecode", (invoiceNo ?? "").Trim(), (object)0, "massive", "Payment", operationalCustomerNoForSettlement, (string?)(freshOrder?.tenant ?? "") }
                })
            };

            // The camelCase policy leaves these all-lowercase names as written.
            var requestJson = JsonSerializer.Serialize(requestBody, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
            using var content = new StringContent(requestJson, System.Text.Encoding.UTF8, "application/json");
            var res = await _httpClient.PostAsync("http://127.0.0.1:8082/wh-webhook/api/logsaleinvoicepaymentline1", content);
            // The response body is read and discarded, and the status is not checked, so a
            // rejected post behaves the same as an accepted one.
            _ = await res.Content.ReadAsStringAsync();
        }
        catch
        {
            // cross-process invoke is additional mirror; primary payment already recorded on branch in same transaction
        }
    }
}
