/*
 * Gathers a supplier partner's diesel orders for one local company over an inclusive date range
 * and normalises them into RemoteSupplierDieselTx items. When a target database name is set, it
 * first queries the supplier's dieseltrans table directly. If that fails, or no database is set,
 * it calls the supplier's HTTP orders endpoint. Both paths apply the same effective-litre,
 * effective-amount and unit-price rules, so items look alike whichever source filled them. The
 * result tuple carries a success flag, a user-facing error message and the remote subcontractor
 * code, which only the database path fills in.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class IntercompanyOrderIntakeController : ControllerBase
    {
        /// <summary>
        /// Returns (RequestOk, ErrorMessage, RemoteSubCode, Items). On every failure return, Items
        /// is the list built so far and RemoteSubCode is empty. partner is dynamic, so a missing
        /// api_url, api_key or partner_name member fails at runtime rather than at compile time.
        /// </summary>
        private async Task<(bool RequestOk, string ErrorMessage, string RemoteSubCode, List<RemoteSupplierDieselTx> Items)>
            FetchSupplierDieselTransactionsAsync(dynamic partner, string localCompanyName, DateTime fromDate, DateTime toDate)
        {
            // An empty targetDb skips the direct database branch and sends control straight to the
            // HTTP check below.
            string targetDb = "";
            // A null partner field becomes an empty string and is trimmed, so the
            // IsNullOrWhiteSpace checks further down see a blank value rather than a null.
            string apiUrl = Convert.ToString(partner.api_url ?? "")?.Trim() ?? "";
            string apiKey = Convert.ToString(partner.api_key ?? "")?.Trim() ?? "";
            string rawPartnerName = Convert.ToString(partner.partner_name ?? "")?.Trim() ?? "";
            // partnerName is used only inside error messages, so users see a display name instead
            // of the raw stored value.
            string partnerName = await ResolvePartnerDisplayNameAsync(rawPartnerName, targetDb, null, null);

            var items = new List<RemoteSupplierDieselTx>();
            // Holds a direct-database failure so it can be reported at the end if there is also no
            // API URL to fall back on.
            Exception peerDbException = null;

            if (!string.IsNullOrWhiteSpace(targetDb))
            {
                try
                {
                    using var remoteConn = _dbConnectionFactory.CreateConnectionForDatabase(targetDb);
                    if (remoteConn.State != ConnectionState.Open)
                        remoteConn.Open();

                    // The database path needs the supplier-side subcontractor code for this
                    // company, found with the partner's API key. If no code comes back, the fetch
                    // stops with a pairing error instead of falling back to HTTP.
                    string remoteSubCode = await ResolveRemoteSubCodeOnPeerDbAsync(remoteConn, apiKey, localCompanyName);
                    if (string.IsNullOrWhiteSpace(remoteSubCode))
                    {
                        return (false, $"Unable to resolve subcontractor code for '{localCompanyName}' in supplier '{partnerName}'. Please verify pairing token or subcontractor mapping.", "", items);
                    }

                    System.Collections.Generic.IEnumerable<dynamic> rows;
                    try
                    {
                        // Selects non-cancelled orders whose ORDERDATE falls on or between the two
                        // calendar dates, newest first. Nulls are replaced with zeros or empty
                        // strings in SQL, and InvoiceNumber falls back to BATCHNUMBER when
                        // invoicenumber is blank.
                        rows = await remoteConn.QueryAsync<dynamic>(@"
                            SELECT 
                                d.ODERNO, d.ORDERDATE, d.ORDERTIME, d.HORSEREGNO, d.FLEETNO,
                                d.DEPOTCODE, COALESCE(dep.DEPOTNAME, CONCAT('Depot #', d.DEPOTCODE)) AS DepotName,
                                COALESCE(d.ORDERLITER, 0) AS ORDERLITER,
                                COALESCE(d.INVOICELITERS, 0) AS INVOICELITERS,
                                COALESCE(d.DEPOTPRICE, 0) AS DEPOTPRICE,
                                COALESCE(d.ORDERAMOUNT, 0) AS ORDERAMOUNT,
                                COALESCE(d.INVOICEAMOUNT, 0) AS INVOICEAMOUNT,
                                COALESCE(d.INVOICED, 'N') AS INVOICED,
                                COALESCE(NULLIF(TRIM(d.invoicenumber), ''), NULLIF(TRIM(d.BATCHNUMBER), ''), '') AS InvoiceNumber,
                                d.INVOICEDATE,
                                COALESCE(d.KWSORDER, '') AS KWSORDER,
                                COALESCE(d.PASTELREF, '') AS PASTELREF,
                                COALESCE(d.ODOREADING, 0) AS ODOREADING,
                                COALESCE(d.DRIVERNUMBER, '') AS DRIVERNUMBER,
                                COALESCE(d.fueltype, 0) AS fueltype,
                                COALESCE(ft.fueltype, '50PPM') AS FuelTypeName,
                                COALESCE(d.stsuborderno, 0) AS stsuborderno
                            FROM dieseltrans d
                            LEFT JOIN diesel_depots dep ON dep.DEPOTCODE = d.DEPOTCODE
                            LEFT JOIN diesel_fueltypes ft ON ft.autono = d.fueltype
                            WHERE TRIM(d.SUBCODE) = @SubCode
                              AND COALESCE(d.CANCELORDER, 'N') != 'Y'
                              AND DATE(d.ORDERDATE) >= @FromDate
                              AND DATE(d.ORDERDATE) <= @ToDate
                            ORDER BY d.ORDERDATE DESC, d.ODERNO DESC;",
                            new { SubCode = remoteSubCode, FromDate = fromDate.Date, ToDate = toDate.Date });
                    }
                    catch
                    {
                        // If the first query throws for any reason, this one drops the
                        // diesel_fueltypes join and labels every row '50PPM'. The other columns,
                        // filters and ordering match the first query, so downstream mapping is
                        // unchanged.
                        rows = await remoteConn.QueryAsync<dynamic>(@"
                            SELECT 
                                d.ODERNO, d.ORDERDATE, d.ORDERTIME, d.HORSEREGNO, d.FLEETNO,
                                d.DEPOTCODE, COALESCE(dep.DEPOTNAME, CONCAT('Depot #', d.DEPOTCODE)) AS DepotName,
                                COALESCE(d.ORDERLITER, 0) AS ORDERLITER,
                                COALESCE(d.INVOICELITERS, 0) AS INVOICELITERS,
                                COALESCE(d.DEPOTPRICE, 0) AS DEPOTPRICE,
                                COALESCE(d.ORDERAMOUNT, 0) AS ORDERAMOUNT,
                                COALESCE(d.INVOICEAMOUNT, 0) AS INVOICEAMOUNT,
                                COALESCE(d.INVOICED, 'N') AS INVOICED,
                                COALESCE(NULLIF(TRIM(d.invoicenumber), ''), NULLIF(TRIM(d.BATCHNUMBER), ''), '') AS InvoiceNumber,
                                d.INVOICEDATE,
                                COALESCE(d.KWSORDER, '') AS KWSORDER,
                                COALESCE(d.PASTELREF, '') AS PASTELREF,
                                COALESCE(d.ODOREADING, 0) AS ODOREADING,
                                COALESCE(d.DRIVERNUMBER, '') AS DRIVERNUMBER,
                                COALESCE(d.fueltype, 0) AS fueltype,
                                '50PPM' AS FuelTypeName,
                                COALESCE(d.stsuborderno, 0) AS stsuborderno
                            FROM dieseltrans d
                            LEFT JOIN diesel_depots dep ON dep.DEPOTCODE = d.DEPOTCODE
                            WHERE TRIM(d.SUBCODE) = @SubCode
                              AND COALESCE(d.CANCELORDER, 'N') != 'Y'
                              AND DATE(d.ORDERDATE) >= @FromDate
                              AND DATE(d.ORDERDATE) <= @ToDate
                            ORDER BY d.ORDERDATE DESC, d.ODERNO DESC;",
                            new { SubCode = remoteSubCode, FromDate = fromDate.Date, ToDate = toDate.Date });
                    }

                    foreach (var s in rows)
                    {
                        // Each column is still null-guarded after the SQL COALESCE; ODERNO and
                        // DEPOTCODE have no COALESCE in the query.
                        int orderNo = Convert.ToInt32(s.ODERNO ?? 0);
                        // INVOICED is trimmed and upper-cased so the "Y" comparisons below match
                        // 'y' or ' Y' too.
                        string invoiced = Convert.ToString(s.INVOICED ?? "N")?.Trim().ToUpperInvariant() ?? "N";
                        decimal orderQty = Convert.ToDecimal(s.ORDERLITER ?? 0m);
                        decimal invoiceQty = Convert.ToDecimal(s.INVOICELITERS ?? 0m);
                        
                        // Invoiced litres win only when the order is invoiced and has a positive
                        // invoice quantity; otherwise order litres are used, and if those are
                        // zero, the invoice litres. Examples: Y, 200 invoiced, 250 ordered gives
                        // 200; N, 250 ordered gives 250; N, 0 ordered, 180 invoiced gives 180.
                        decimal effQty = (invoiced == "Y" && invoiceQty > 0) ? invoiceQty : (orderQty > 0 ? orderQty : invoiceQty);
                        
                        decimal unitPrice = Convert.ToDecimal(s.DEPOTPRICE ?? 0m);
                        decimal orderAmt = Convert.ToDecimal(s.ORDERAMOUNT ?? 0m);
                        decimal invoiceAmt = Convert.ToDecimal(s.INVOICEAMOUNT ?? 0m);
                        
                        // The same precedence applies to money, with a last resort of litres times
                        // depot price rounded to cents. For example, 200 L at 21.3456 with no
                        // stored amounts gives 4269.12.
                        decimal effAmt = (invoiced == "Y" && invoiceAmt > 0) ? invoiceAmt : (orderAmt > 0 ? orderAmt : Math.Round(effQty * unitPrice, 2));

                        // When the depot price is missing, it is derived back from the amount. For
                        // example, 4269.12 / 200 gives 21.3456 at four decimals. Zero litres are
                        // excluded here, so no division by zero can occur.
                        if (unitPrice <= 0 && effQty > 0 && effAmt > 0)
                        {
                            unitPrice = Math.Round(effAmt / effQty, 4);
                        }

                        // A null order date is replaced with today's date so every item has a
                        // date.
                        DateTime orderDate = s.ORDERDATE != null ? Convert.ToDateTime(s.ORDERDATE) : DateTime.Today;

                        int subOrderNo = 0;
                        // stsuborderno is read through its string form, so a value that does not
                        // parse as an integer leaves subOrderNo at 0.
                        int.TryParse(Convert.ToString(s.stsuborderno ?? "0")?.Trim(), out subOrderNo);

                        string invoiceDate = string.Empty;
                        if (s.INVOICEDATE != null)
                        {
                            try
                            {
                                DateTime invDt = Convert.ToDateTime(s.INVOICEDATE);
                                // Only invoice dates with a year strictly between 1900 and 9000
                                // are kept; anything else, or a value that fails to convert,
                                // leaves InvoiceDate empty.
                                if (invDt.Year > 1900 && invDt.Year < 9000)
                                    invoiceDate = invDt.ToString("yyyy-MM-dd");
                            }
                            catch
                            {
                            }
                        }

                        // OrderTime defaults to 08:00:00 when the column is null.
                        // SupplierUnitPrice is rounded to four decimals even when it came straight
                        // from DEPOTPRICE.
                        items.Add(new RemoteSupplierDieselTx
                        {
                            RemoteOrderNo = orderNo,
                            RemoteOrderNoStr = orderNo.ToString(),
                            OrderDate = orderDate,
                            OrderTime = Convert.ToString(s.ORDERTIME ?? "08:00:00")?.Trim() ?? "08:00:00",
                            HorseRegNo = Convert.ToString(s.HORSEREGNO ?? "")?.Trim() ?? "",
                            FleetNo = Convert.ToString(s.FLEETNO ?? "")?.Trim() ?? "",
                            RemoteDepotCode = Convert.ToInt32(s.DEPOTCODE ?? 0),
                            RemoteDepotName = Convert.ToString(s.DepotName ?? "")?.Trim() ?? "",
                            OrderLiter = orderQty,
                            InvoiceLiters = invoiceQty,
                            EffectiveLitres = effQty,
                            SupplierUnitPrice = Math.Round(unitPrice, 4),
                            OrderAmount = orderAmt,
                            InvoiceAmount = invoiceAmt,
                            EffectiveAmount = effAmt,
                            Invoiced = invoiced,
                            InvoiceNumber = Convert.ToString(s.InvoiceNumber ?? "")?.Trim() ?? "",
                            InvoiceDate = invoiceDate,
                            DocketNo = Convert.ToString(s.KWSORDER ?? "")?.Trim() ?? "",
                            PastelRef = Convert.ToString(s.PASTELREF ?? "")?.Trim() ?? "",
                            Odometer = s.ODOREADING != null ? Convert.ToInt32(s.ODOREADING) : 0,
                            DriverNumber = Convert.ToString(s.DRIVERNUMBER ?? "")?.Trim() ?? "",
                            FuelType = s.fueltype != null ? Convert.ToInt32(s.fueltype) : 0,
                            FuelTypeName = Convert.ToString(s.FuelTypeName ?? "50PPM")?.Trim() ?? "50PPM",
                            RemoteStSubOrderNo = subOrderNo
                        });
                    }

                    // Success on this path returns the resolved subcontractor code along with the
                    // items.
                    return (true, string.Empty, remoteSubCode, items);
                }
                catch (Exception ex)
                {
                    // Any exception in the database branch, including a failed connection or a
                    // mapping error, is logged and stored, and control continues to the HTTP
                    // fallback.
                    peerDbException = ex;
                    _logger.LogWarning(ex, "Peer DB diesel onboarding fetch failed for {TargetDb}; checking HTTP Token API fallback.", targetDb);
                }
            }

            if (!string.IsNullOrWhiteSpace(apiUrl))
            {
                // An API URL without a token is reported as a configuration error before any
                // request is sent.
                if (string.IsNullOrWhiteSpace(apiKey))
                {
                    return (false, $"Partner '{partnerName}' has no API token configured.", "", items);
                }

                try
                {
                    // TrimEnd('/') keeps a configured base URL ending in a slash from producing a
                    // double slash. Only the date parts of the range are sent, formatted as
                    // yyyy-MM-dd.
                    string url = $"{apiUrl.TrimEnd('/')}/api/intercompany/v1/diesel/orders?fromDate={fromDate:yyyy-MM-dd}&toDate={toDate:yyyy-MM-dd}";
                    using var reqMsg = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, url);
                    // The same token is sent both as a Bearer authorization and in the
                    // X-Intercompany-Token header.
                    reqMsg.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
                    reqMsg.Headers.TryAddWithoutValidation("X-Intercompany-Token", apiKey);

                    var resp = await _httpClient.SendAsync(reqMsg);
                    // The body is read before the status check so a failure message can include up
                    // to 200 characters of the supplier's response.
                    string respStr = await resp.Content.ReadAsStringAsync();

                    if (!resp.IsSuccessStatusCode)
                    {
                        return (false, $"Supplier API returned {(int)resp.StatusCode}: {TruncateSafe(respStr, 200)}", "", items);
                    }

                    // The response may be either a bare JSON array or an object with an "orders"
                    // array. Any other shape is not an array, so the loop is skipped and the call
                    // succeeds with an empty list.
                    using var doc = JsonDocument.Parse(respStr);
                    var root = doc.RootElement;
                    JsonElement ordersArr = root;
                    if (root.ValueKind == JsonValueKind.Object)
                    {
                        if (root.TryGetProperty("orders", out var p))
                            ordersArr = p;
                    }

                    if (ordersArr.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var s in ordersArr.EnumerateArray())
                        {
                            int orderNo = 0;
                            // TryGetInt32 and TryGetDecimal require a JSON number; any other value
                            // kind throws, and the outer catch turns that into a failed fetch.
                            if (s.TryGetProperty("orderNo", out var oNoEl) && oNoEl.TryGetInt32(out int oNoVal))
                                orderNo = oNoVal;

                            // Unlike the database path, entries with a missing or non-positive
                            // order number are dropped here.
                            if (orderNo <= 0) continue;

                            // GetString throws on a non-string, non-null value, so a numeric
                            // "invoiced" also fails the whole fetch; JSON null becomes "N".
                            string invoiced = s.TryGetProperty("invoiced", out var invEl) 
                                ? (invEl.GetString() ?? "N").Trim().ToUpperInvariant() 
                                : "N";

                            decimal orderQty = s.TryGetProperty("orderLiter", out var olEl) && olEl.TryGetDecimal(out decimal ol) ? ol : 0m;
                            decimal invoiceQty = s.TryGetProperty("invoiceLiters", out var ilEl) && ilEl.TryGetDecimal(out decimal il) ? il : 0m;
                            // Litre and amount precedence matches the database path, so both
                            // sources produce the same effective values for the same data.
                            decimal effQty = (invoiced == "Y" && invoiceQty > 0) ? invoiceQty : (orderQty > 0 ? orderQty : invoiceQty);

                            decimal unitPrice = s.TryGetProperty("depotPrice", out var dpEl) && dpEl.TryGetDecimal(out decimal dp) ? dp : 0m;
                            decimal orderAmt = s.TryGetProperty("orderAmount", out var oaEl) && oaEl.TryGetDecimal(out decimal oa) ? oa : 0m;
                            decimal invoiceAmt = s.TryGetProperty("invoiceAmount", out var iaEl) && iaEl.TryGetDecimal(out decimal ia) ? ia : 0m;
                            decimal effAmt = (invoiced == "Y" && invoiceAmt > 0) ? invoiceAmt : (orderAmt > 0 ? orderAmt : Math.Round(effQty * unitPrice, 2));

                            if (unitPrice <= 0 && effQty > 0 && effAmt > 0)
                            {
                                unitPrice = Math.Round(effAmt / effQty, 4);
                            }

                            DateTime orderDate = DateTime.Today;
                            // Today's date is used only when orderDate is absent or not a JSON
                            // string.
                            if (s.TryGetProperty("orderDate", out var odEl) && odEl.ValueKind == JsonValueKind.String)
                            {
                                DateTime.TryParse(odEl.GetString(), out orderDate);
                            }

                            int subOrderNo = 0;
                            if (s.TryGetProperty("stSubOrderNo", out var subEl))
                            {
                                // stSubOrderNo is accepted either as a JSON number or as a numeric
                                // string; other kinds leave it at 0.
                                if (subEl.ValueKind == JsonValueKind.Number) subEl.TryGetInt32(out subOrderNo);
                                else if (subEl.ValueKind == JsonValueKind.String) int.TryParse(subEl.GetString(), out subOrderNo);
                            }

                            // Unlike the database path, OrderTime is not trimmed, and InvoiceDate
                            // has only a lower year bound of 1900. DocketNo prefers docketNo and
                            // falls back to kwsOrder only when docketNo is absent.
                            items.Add(new RemoteSupplierDieselTx
                            {
                                RemoteOrderNo = orderNo,
                                RemoteOrderNoStr = orderNo.ToString(),
                                OrderDate = orderDate,
                                OrderTime = s.TryGetProperty("orderTime", out var otEl) ? (otEl.GetString() ?? "08:00:00") : "08:00:00",
                                HorseRegNo = s.TryGetProperty("horseRegNo", out var hrEl) ? (hrEl.GetString() ?? "").Trim() : "",
                                FleetNo = s.TryGetProperty("fleetNo", out var flEl) ? (flEl.GetString() ?? "").Trim() : "",
                                RemoteDepotCode = s.TryGetProperty("depotCode", out var dcodEl) && dcodEl.TryGetInt32(out int dcod) ? dcod : 0,
                                RemoteDepotName = s.TryGetProperty("depotName", out var dnameEl) ? (dnameEl.GetString() ?? "").Trim() : "",
                                OrderLiter = orderQty,
                                InvoiceLiters = invoiceQty,
                                EffectiveLitres = effQty,
                                SupplierUnitPrice = Math.Round(unitPrice, 4),
                                OrderAmount = orderAmt,
                                InvoiceAmount = invoiceAmt,
                                EffectiveAmount = effAmt,
                                Invoiced = invoiced,
                                InvoiceNumber = s.TryGetProperty("invoiceNumber", out var invNumEl) ? (invNumEl.GetString() ?? "").Trim() : "",
                                InvoiceDate = (s.TryGetProperty("invoiceDate", out var invDateEl) && invDateEl.ValueKind == JsonValueKind.String && DateTime.TryParse(invDateEl.GetString(), out var idt) && idt.Year > 1900) ? idt.ToString("yyyy-MM-dd") : "",
                                DocketNo = s.TryGetProperty("docketNo", out var docEl) ? (docEl.GetString() ?? "").Trim() : (s.TryGetProperty("kwsOrder", out var kwEl) ? (kwEl.GetString() ?? "").Trim() : ""),
                                PastelRef = s.TryGetProperty("pastelRef", out var pasEl) ? (pasEl.GetString() ?? "").Trim() : "",
                                Odometer = s.TryGetProperty("odoReading", out var odoEl) && odoEl.TryGetInt32(out int odo) ? odo : 0,
                                DriverNumber = s.TryGetProperty("driverNumber", out var drEl) ? (drEl.GetString() ?? "").Trim() : "",
                                FuelType = s.TryGetProperty("fuelType", out var ftEl) && ftEl.TryGetInt32(out int ft) ? ft : 0,
                                FuelTypeName = s.TryGetProperty("fuelTypeName", out var ftnEl) ? (ftnEl.GetString() ?? "50PPM").Trim() : "50PPM",
                                RemoteStSubOrderNo = subOrderNo
                            });
                        }
                    }

                    // The HTTP path does not learn the supplier-side subcontractor code, so
                    // RemoteSubCode is empty on success.
                    return (true, string.Empty, string.Empty, items);
                }
                catch (Exception ex2)
                {
                    // This catch covers network errors, malformed JSON and the element-type
                    // exceptions above, all reported as a failure to contact the supplier API.
                    return (false, $"Failed to contact Supplier API '{apiUrl}': {ex2.Message}", "", items);
                }
            }

            // Reached only when no API URL is set. A stored database failure is reported here,
            // with its message, in place of the generic configuration error.
            if (peerDbException != null)
            {
                return (false, $"Failed to query supplier database '{targetDb}': {peerDbException.Message}", "", items);
            }

            // Reached when the database branch did not run and there is no API URL, so no source
            // was attempted.
            return (false, $"Partner '{partnerName}' has neither a target database nor an API URL configured.", "", items);
        }
    }
}
