/*
 * Fetches a supplier partner's washbay orders for a date range and maps each one into a
 * RemoteSupplierWashbayTx carrying its wash types and trailers. When a target database name is
 * set, it opens that database, resolves the local company's account code there, and reads
 * non-cancelled orders plus their types and trailers. If that read throws, the error is logged and
 * the HTTP path is tried. With an API URL, it calls the partner's orders endpoint using the
 * partner token and parses the JSON reply. The result is a tuple of a success flag, error text,
 * the resolved code (filled only by the database path) and the order list.
 */
using System.Net.Http.Headers;
using System.Security.Claims;
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class IntercompanyOrderIntakeController : ControllerBase
{
    /// <summary>
    /// Returns a failure tuple rather than throwing for every expected problem. The list in a
    /// failure tuple is the same instance that was being filled, so it may hold entries added
    /// before an error.
    /// </summary>
    private async Task<(bool success, string error, string remoteSubCode, List<RemoteSupplierWashbayTx> transactions)> GetSupplierWashbayTransactionsAsync(
        dynamic partner,
        string localCompanyName,
        DateTime fromDate,
        DateTime toDate)
    {
        var transactions = new List<RemoteSupplierWashbayTx>();
        string targetDb = ""; // To print in error messages

        // Null partner values become empty strings and are trimmed, so the emptiness checks below
        // treat missing and blank settings alike. A null partner name becomes "Supplier" for use
        // in messages.
        string partnerApiUrl = Convert.ToString(partner.api_url ?? "")?.Trim() ?? "";
        string partnerToken = Convert.ToString(partner.api_key ?? "")?.Trim() ?? "";
        string partnerName = Convert.ToString(partner.partner_name ?? "Supplier") ?? "Supplier";
        // Kept so that a database failure can still be reported at the end when no API URL is
        // configured to fall back on.
        Exception? dbException = null;

        if (!string.IsNullOrWhiteSpace(targetDb))
        {
            try
            {
                using var conn = _dbConnectionFactory.CreateConnectionForDatabase(targetDb);
                // Opens the connection only if the factory returned it closed, so the Dapper calls
                // below run on an open connection.
                if (conn.State != System.Data.ConnectionState.Open) conn.Open();

                // The partner token and local company name select the account code on the peer
                // side. A blank result ends the fetch with a pairing error and no orders.
                string remoteSubCode = await ResolveRemoteSubCodeOnPeerDbAsync(conn, partnerToken, localCompanyName);
                if (string.IsNullOrWhiteSpace(remoteSubCode))
                {
                    return (false, $"Unable to resolve subcontractor account code for '{localCompanyName}' in supplier '{partnerName}' ({targetDb}). Please verify pairing token or subcontractor setup.", "", transactions);
                }

                // Dates are compared on DATE(ORDERDATE) against the date parts of the inputs, so a
                // toDate with a time of day still includes that whole day. COALESCE gives defaults
                // to nullable columns, and depots with no match in washbay_depots are named
                // "Washbay #" plus their code. The newest orders come first, and the final list
                // keeps that order.
                var rows = await conn.QueryAsync<dynamic>(@"
                        SELECT
                            wt.ORDERNO,
                            wt.ORDERDATE,
                            COALESCE(wt.HORSEREGNO, '') AS HORSEREGNO,
                            COALESCE(wt.FLEETNO, '') AS FLEETNO,
                            COALESCE(wt.DEPOTCODE, 0) AS DEPOTCODE,
                            COALESCE(wd.DEPOTNAME, CONCAT('Washbay #', wt.DEPOTCODE)) AS DepotName,
                            COALESCE(wt.DEPOTPRICE, 0) AS DEPOTPRICE,
                            COALESCE(wt.AMOUNT, 0) AS AMOUNT,
                            COALESCE(wt.CINVOICED, 'N') AS CINVOICED,
                            COALESCE(wt.CINVNO, '') AS CINVNO,
                            wt.CINVDATE,
                            COALESCE(wt.CINVEXCL, 0) AS CINVEXCL,
                            COALESCE(wt.DOCKET, '') AS DOCKET,
                            COALESCE(wt.DRIVER, '') AS DRIVER,
                            COALESCE(wt.PASTELREF, '') AS PASTELREF,
                            COALESCE(CAST(wt.stsuborderno AS CHAR), '') AS stsuborderno
                        FROM washbaytrans wt
                        LEFT JOIN washbay_depots wd ON wd.DEPOTCODE = wt.DEPOTCODE
                        WHERE TRIM(wt.SUBCODE) = @SubCode
                          AND COALESCE(wt.CANCELORDER, 'N') != 'Y'
                          AND DATE(wt.ORDERDATE) >= @FromDate
                          AND DATE(wt.ORDERDATE) <= @ToDate
                        ORDER BY wt.ORDERDATE DESC, wt.ORDERNO DESC;",
                    new { SubCode = remoteSubCode, FromDate = fromDate.Date, ToDate = toDate.Date });

                var rowsList = rows.ToList();
                var orderTypesMap = new Dictionary<int, List<(int washType, string washTypeName)>>();
                var orderTrailersMap = new Dictionary<int, List<(string trailerRegNo, int trailerPos)>>();

                if (rowsList.Count > 0)
                {
                    // Only positive, distinct order numbers are collected. The length check below
                    // keeps an empty array from reaching the IN clauses, which Dapper expands into
                    // one parameter per element.
                    var orderNos = rowsList.Select(r => Convert.ToInt32(r.ORDERNO ?? 0)).Where(n => n > 0).Distinct().ToArray();
                    if (orderNos.Length > 0)
                    {
                        try
                        {
                            // Rows come back ordered by order number and then wash type, so each
                            // order's list ends up sorted by ascending type code. Entries with a
                            // zero or missing order number or type code are skipped.
                            var typeRows = await conn.QueryAsync<dynamic>(@"
                                    SELECT
                                        wot.ORDERNO,
                                        COALESCE(wot.WASHTYPE, 0) AS WASHTYPE,
                                        COALESCE(w.`NAME`, CONCAT('Wash Type #', wot.WASHTYPE)) AS WashTypeName
                                    FROM washordertypes wot
                                    LEFT JOIN washtypes w ON w.`NO` = wot.WASHTYPE
                                    WHERE wot.ORDERNO IN @Nos
                                    ORDER BY wot.ORDERNO ASC, wot.WASHTYPE ASC;",
                                new { Nos = orderNos });

                            foreach (var t in typeRows)
                            {
                                int oNo = Convert.ToInt32(t.ORDERNO ?? 0);
                                int typeCode = Convert.ToInt32(t.WASHTYPE ?? 0);
                                if (oNo > 0 && typeCode > 0)
                                {
                                    if (!orderTypesMap.TryGetValue(oNo, out var list))
                                    {
                                        list = new List<(int, string)>();
                                        orderTypesMap[oNo] = list;
                                    }
                                    string typeName = Convert.ToString(t.WashTypeName ?? "")?.Trim() ?? $"Wash Type #{typeCode}";
                                    list.Add((typeCode, typeName));
                                }
                            }
                        }
                        catch { /* Suppress if washordertypes is absent */ }

                        try
                        {
                            // Ordered by order and trailer position, so each order's trailer list
                            // is in position order. A missing position counts as 1, and trailers
                            // with a blank registration are dropped.
                            var tRows = await conn.QueryAsync<dynamic>(@"
                                    SELECT
                                        WASHBAYORDER AS ORDERNO,
                                        TRIM(COALESCE(TRAILERREGNO, '')) AS TRAILERREGNO,
                                        COALESCE(TRAILERPOS, 1) AS TRAILERPOS
                                    FROM washbaytrailers
                                    WHERE WASHBAYORDER IN @Nos
                                    ORDER BY WASHBAYORDER ASC, TRAILERPOS ASC;",
                                new { Nos = orderNos });

                            foreach (var tr in tRows)
                            {
                                int oNo = Convert.ToInt32(tr.ORDERNO ?? 0);
                                string trReg = Convert.ToString(tr.TRAILERREGNO ?? "")?.Trim() ?? "";
                                if (oNo > 0 && !string.IsNullOrEmpty(trReg))
                                {
                                    if (!orderTrailersMap.TryGetValue(oNo, out var list))
                                    {
                                        list = new List<(string, int)>();
                                        orderTrailersMap[oNo] = list;
                                    }
                                    int pos = Convert.ToInt32(tr.TRAILERPOS ?? 1);
                                    list.Add((trReg, pos));
                                }
                            }
                        }
                        catch { /* Suppress */ }
                    }
                }

                foreach (var r in rowsList)
                {
                    int no = Convert.ToInt32(r.ORDERNO ?? 0);
                    // Orders without a positive number are skipped here too, matching the keys
                    // used in the type and trailer maps.
                    if (no <= 0)
                    {
                        continue;
                    }

                    // The invoice flag is trimmed and upper-cased, so " y" counts as invoiced.
                    string cInvoiced = Convert.ToString(r.CINVOICED ?? "N")?.Trim().ToUpperInvariant() ?? "N";
                    decimal depotPrice = Convert.ToDecimal(r.DEPOTPRICE ?? 0m);
                    decimal amount = Convert.ToDecimal(r.AMOUNT ?? 0m);
                    decimal cInvExcl = Convert.ToDecimal(r.CINVEXCL ?? 0m);
                    // The price is chosen in this order: the invoiced exclusive amount if the
                    // order is invoiced and that amount is positive, else a positive AMOUNT, else
                    // DEPOTPRICE. For example, CINVOICED 'Y', CINVEXCL 0, AMOUNT 120.456 and
                    // DEPOTPRICE 100 picks 120.456, which is stored rounded to 120.46.
                    var effectiveSupplierPrice = cInvoiced == "Y" && cInvExcl > 0m ? cInvExcl : (amount > 0m ? amount : depotPrice);

                    string cInvDate = string.Empty;
                    // The invoice date is kept as yyyy-MM-dd only if its year is strictly between
                    // 1900 and 9000. Values outside that range, or values that fail to convert,
                    // leave an empty string, so placeholder dates such as year 1 do not reach
                    // callers.
                    if (r.CINVDATE != null)
                    {
                        try
                        {
                            var val = Convert.ToDateTime(r.CINVDATE);
                            if (val.Year > 1900 && val.Year < 9000) cInvDate = val.ToString("yyyy-MM-dd");
                        }
                        catch { }
                    }

                    // Retrieve sublist collections
                    var noListTypes = orderTypesMap.TryGetValue(no, out var list) ? list : new List<(int, string)>();
                    // Orders with no matching wash types or trailers get fresh empty lists rather
                    // than null.
                    var noListTrailers = orderTrailersMap.TryGetValue(no, out var listTrailers) ? listTrailers : new List<(string, int)>();

                    // A null ORDERDATE falls back to today's date. Text fields are trimmed, with
                    // null mapped to empty.
                    transactions.Add(new RemoteSupplierWashbayTx
                    {
                        RemoteOrderNo = no,
                        RemoteOrderNoStr = no.ToString(),
                        OrderDate = r.ORDERDATE != null ? Convert.ToDateTime(r.ORDERDATE) : DateTime.Today,
                        HorseRegNo = Convert.ToString(r.HORSEREGNO ?? "")?.Trim() ?? "",
                        FleetNo = Convert.ToString(r.FLEETNO ?? "")?.Trim() ?? "",
                        RemoteDepotCode = Convert.ToInt32(r.DEPOTCODE ?? 0),
                        RemoteDepotName = Convert.ToString(r.DepotName ?? "")?.Trim() ?? "",
                        DepotPrice = depotPrice,
                        Amount = amount,
                        CInvExcl = cInvExcl,
                        EffectiveSupplierPrice = Math.Round(effectiveSupplierPrice, 2),
                        CInvoiced = cInvoiced,
                        CInvNo = Convert.ToString(r.CINVNO ?? "")?.Trim() ?? "",
                        CInvDate = cInvDate,
                        DocketNo = Convert.ToString(r.DOCKET ?? "")?.Trim() ?? "",
                        Driver = Convert.ToString(r.DRIVER ?? "")?.Trim() ?? "",
                        PastelRef = Convert.ToString(r.PASTELREF ?? "")?.Trim() ?? "",
                        RemoteStSubOrderNo = Convert.ToString(r.stsuborderno ?? "")?.Trim() ?? "",
                        WashTypes = noListTypes,
                        Trailers = noListTrailers
                    });
                }

                // A successful database read returns here with the resolved code, so the HTTP path
                // is not used.
                return (true, string.Empty, remoteSubCode, transactions);
            }
            catch (Exception exSql)
            {
                dbException = exSql;
                // No return here, so control falls through to the API path. dbException is
                // reported only if no API URL is set.
                _logger.LogWarning(exSql, "Peer DB washbay onboarding fetch failed for {TargetDb}; checking HTTP Token API fallback.", targetDb);
            }
        }

        if (!string.IsNullOrWhiteSpace(partnerApiUrl))
        {
            // An API URL without a token fails at once, because the token is the only credential
            // sent.
            if (string.IsNullOrWhiteSpace(partnerToken))
            {
                return (false, $"Partner '{partnerName}' has no API token configured.", "", transactions);
            }

            try
            {
                // Trailing slashes on the base URL are trimmed before the fixed path is appended,
                // so a configured base ending in "/" does not produce a double slash. The dates
                // are sent as yyyy-MM-dd, dropping any time part.
                var requestUri = $"{partnerApiUrl.TrimEnd('/')}/api/intercompany/v1/washbays/orders?fromDate={fromDate:yyyy-MM-dd}&toDate={toDate:yyyy-MM-dd}";
                using var request = new HttpRequestMessage(HttpMethod.Get, requestUri);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", partnerToken);
                // The same token goes out both as a Bearer authorization and in the
                // X-Intercompany-Token header.
                request.Headers.TryAddWithoutValidation("X-Intercompany-Token", partnerToken);

                var response = await _httpClient.SendAsync(request);
                var text = await response.Content.ReadAsStringAsync();
                // For a non-success status, the body is read first so it can go into the error,
                // passed through TruncateSafe with a limit of 200.
                if (!response.IsSuccessStatusCode)
                {
                    return (false, $"Supplier API returned {(int)response.StatusCode}: {TruncateSafe(text, 200)}", "", transactions);
                }

                using var doc = System.Text.Json.JsonDocument.Parse(text);
                var ordersElement = doc.RootElement;
                // The reply can be either a bare array or an object with an "orders" array. Any
                // other shape leaves no array to iterate, and the call still succeeds with an
                // empty list.
                if (doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object)
                {
                    if (doc.RootElement.TryGetProperty("orders", out var orderList))
                    {
                        ordersElement = orderList;
                    }
                }

                if (ordersElement.ValueKind == System.Text.Json.JsonValueKind.Array)
                {
                    foreach (var row in ordersElement.EnumerateArray())
                    {
                        // orderNo must be a JSON integer. A string such as "15", or a missing
                        // value, gives 0, and that order is skipped.
                        var orderNo = row.TryGetProperty("orderNo", out var oNoProp) && oNoProp.TryGetInt32(out var oNoInt) ? oNoInt : 0;
                        if (orderNo <= 0)
                        {
                            continue;
                        }

                        // Text fields are read with GetString, which throws if the property holds
                        // a non-string JSON value. The catch at the end then turns that into a
                        // failure for the whole fetch.
                        var cInvoiced = row.TryGetProperty("cInvoiced", out var cInvProp) ? (cInvProp.GetString() ?? "N").Trim().ToUpperInvariant() : "N";
                        var depotPrice = row.TryGetProperty("depotPrice", out var dpProp) && dpProp.TryGetDecimal(out var dpDec) ? dpDec : 0m;
                        var amount = row.TryGetProperty("amount", out var amtProp) && amtProp.TryGetDecimal(out var amtDec) ? amtDec : 0m;
                        var cInvExcl = row.TryGetProperty("cInvExcl", out var cInvExclProp) && cInvExclProp.TryGetDecimal(out var cInvExclDec) ? cInvExclDec : 0m;
                        // This uses the same price rule as the database path, so both sources give
                        // the same EffectiveSupplierPrice for the same figures.
                        var effectiveSupplierPrice = cInvoiced == "Y" && cInvExcl > 0m ? cInvExcl : (amount > 0m ? amount : depotPrice);

                        DateTime orderDate = DateTime.Today;
                        // orderDate starts as today's date and is replaced only when orderDate is
                        // a JSON string that TryParse handles.
                        if (row.TryGetProperty("orderDate", out var odProp) && odProp.ValueKind == System.Text.Json.JsonValueKind.String)
                        {
                            DateTime.TryParse(odProp.GetString(), out orderDate);
                        }

                        var noListTypes = new List<(int washType, string washTypeName)>();
                        if (row.TryGetProperty("washTypes", out var typesProp) && typesProp.ValueKind == System.Text.Json.JsonValueKind.Array)
                        {
                            foreach (var t in typesProp.EnumerateArray())
                            {
                                // A wash type needs a positive integer code to be kept. A missing
                                // name becomes an empty string, not a placeholder.
                                var typeCode = t.TryGetProperty("washType", out var tCodeProp) && tCodeProp.TryGetInt32(out var tCodeVal) ? tCodeVal : 0;
                                var typeName = t.TryGetProperty("washTypeName", out var tNameProp) ? (tNameProp.GetString() ?? "").Trim() : "";
                                if (typeCode > 0)
                                {
                                    noListTypes.Add((typeCode, typeName));
                                }
                            }
                        }

                        var noListTrailers = new List<(string trailerRegNo, int trailerPos)>();
                        if (row.TryGetProperty("trailers", out var trlProp) && trlProp.ValueKind == System.Text.Json.JsonValueKind.Array)
                        {
                            foreach (var tR in trlProp.EnumerateArray())
                            {
                                var trReg = tR.TryGetProperty("trailerRegNo", out var trProp) ? (trProp.GetString() ?? "").Trim() : "";
                                // A trailer position that is missing or not an integer defaults to
                                // 1, matching the database default. Entries with blank
                                // registrations are dropped.
                                var pos = tR.TryGetProperty("trailerPos", out var posProp) && posProp.TryGetInt32(out var posInt) ? posInt : 1;
                                if (!string.IsNullOrEmpty(trReg))
                                {
                                    noListTrailers.Add((trReg, pos));
                                }
                            }
                        }

                        // Unlike the database path, the invoice date here is checked only for a
                        // year above 1900. stSubOrderNo is trimmed when it is a string; otherwise
                        // its raw JSON text is used, so a number 4512 becomes "4512".
                        transactions.Add(new RemoteSupplierWashbayTx
                        {
                            RemoteOrderNo = orderNo,
                            RemoteOrderNoStr = orderNo.ToString(),
                            OrderDate = orderDate,
                            HorseRegNo = row.TryGetProperty("horseRegNo", out var hrProp) ? (hrProp.GetString() ?? "").Trim() : "",
                            FleetNo = row.TryGetProperty("fleetNo", out var flProp) ? (flProp.GetString() ?? "").Trim() : "",
                            RemoteDepotCode = row.TryGetProperty("depotCode", out var dcProp) && dcProp.TryGetInt32(out var dcInt) ? dcInt : 0,
                            RemoteDepotName = row.TryGetProperty("depotName", out var dnProp) ? (dnProp.GetString() ?? "").Trim() : "",
                            DepotPrice = depotPrice,
                            Amount = amount,
                            CInvExcl = cInvExcl,
                            EffectiveSupplierPrice = Math.Round(effectiveSupplierPrice, 2),
                            CInvoiced = cInvoiced,
                            CInvNo = row.TryGetProperty("cInvNo", out var ceProp) ? (ceProp.GetString() ?? "").Trim() : "",
                            CInvDate = row.TryGetProperty("cInvDate", out var cdtProp) && cdtProp.ValueKind == System.Text.Json.JsonValueKind.String && DateTime.TryParse(cdtProp.GetString(), out var cdtParsed) && cdtParsed.Year > 1900 ? cdtParsed.ToString("yyyy-MM-dd") : "",
                            DocketNo = row.TryGetProperty("docketNo", out var dcktProp) ? (dcktProp.GetString() ?? "").Trim() : "",
                            Driver = row.TryGetProperty("driver", out var drivProp) ? (drivProp.GetString() ?? "").Trim() : "",
                            PastelRef = row.TryGetProperty("pastelRef", out var pastProp) ? (pastProp.GetString() ?? "").Trim() : "",
                            RemoteStSubOrderNo = row.TryGetProperty("stSubOrderNo", out var stSubProp) ? (stSubProp.ValueKind == System.Text.Json.JsonValueKind.String ? (stSubProp.GetString() ?? "").Trim() : stSubProp.ToString()) : "",
                            WashTypes = noListTypes,
                            Trailers = noListTrailers
                        });
                    }
                }

                // The API path has no account code to report, so that slot is empty on success.
                return (true, string.Empty, string.Empty, transactions);
            }
            catch (Exception exHttp)
            {
                // Network, parsing and mapping errors all end up here as a failure, even if a
                // database error happened earlier.
                return (false, $"Failed to contact Supplier API '{partnerApiUrl}': {exHttp.Message}", "", transactions);
            }
        }

        // This is reached only when no API URL is set, so the stored database error is the failure
        // reported.
        if (dbException != null)
            return (false, $"Failed to query supplier database '{targetDb}': {dbException.Message}", "", transactions);

        return (false, $"Partner '{partnerName}' has neither a target database nor an API URL configured.", "", transactions);
    }
}
