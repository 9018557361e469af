using System.Data;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Dapper;
using Microsoft.Extensions.Logging;

namespace Talnomex.Dashboard.Backend.Services;

// Members of the intercompany washbay flow that the service's callers use and no piece declares.
public partial class WashbayInvoicingService : IWashbayInvoicingService
{
    /// <summary>
    /// Places a local washbay order with the partner that supplies its depot (depot st_supplier,
    /// matched as the invoice sync matches it): straight into the partner's database when it can be
    /// reached, else through the partner's token API (POST api/intercompany/v1/washbays/orders).
    /// The partner's order number is kept in the local PASTELREF, where the invoice sync reads it.
    /// </summary>
    public async Task<WashbayIntercompanyOrderPushResult> PushIntercompanyWashbayOrderAsync(int localOrderNo, IDbConnection? externalConn = null)
    {
        var result = new WashbayIntercompanyOrderPushResult { LocalOrderNo = localOrderNo };
        var conn = externalConn ?? _dbConnectionFactory.CreateConnection();
        try
        {
            if (conn.State != ConnectionState.Open) conn.Open();

            var order = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                SELECT dt.ORDERNO, dt.ORDERDATE, dt.HORSEREGNO, dt.FLEETNO, dt.DEPOTCODE, dt.DOCKET, dt.DRIVER,
                       dt.AMOUNT, dt.DEPOTPRICE, dt.ORDERCOSTPRICE, COALESCE(dt.CANCELORDER, 'N') AS CANCELORDER,
                       d.DEPOTNAME, COALESCE(d.st_supplier, '') AS st_supplier, COALESCE(d.st_depotcode, '') AS st_depotcode
                FROM washbaytrans dt
                LEFT JOIN washbay_depots d ON d.DEPOTCODE = dt.DEPOTCODE
                WHERE dt.ORDERNO = @OrderNo LIMIT 1;", new { OrderNo = localOrderNo });
            if (order == null)
            {
                result.Message = $"Washbay order #{localOrderNo} was not found.";
                return result;
            }
            if (Convert.ToString(order.CANCELORDER).Trim() == "Y")
            {
                result.Message = $"Washbay order #{localOrderNo} is cancelled.";
                return result;
            }

            string stSupplier = Convert.ToString(order.st_supplier).Trim();
            const string partnerSql = @"
                SELECT id, partner_name, supplier_code, washbay_supplier_code, client_code, connection_mode, target_database, api_url, api_key
                FROM intercompany_partners
                WHERE is_active = 'Y'";
            var partner = await conn.QueryFirstOrDefaultAsync<dynamic>(partnerSql + @"
                  AND (TRIM(COALESCE(washbay_supplier_code, '')) = @StSupplier
                       OR TRIM(COALESCE(supplier_code, '')) = @StSupplier
                       OR TRIM(COALESCE(client_code, '')) = @StSupplier
                       OR TRIM(COALESCE(partner_name, '')) = @StSupplier
                       OR TRIM(COALESCE(target_database, '')) = @StSupplier)
                LIMIT 1;", new { StSupplier = stSupplier });
            if (partner == null && await conn.ExecuteScalarAsync<int>("SELECT COUNT(1) FROM intercompany_partners WHERE is_active = 'Y';") == 1)
                partner = await conn.QueryFirstOrDefaultAsync<dynamic>(partnerSql + " LIMIT 1;");
            if (partner == null)
            {
                result.Message = "No active intercompany partner configured for supplier '" + stSupplier + "'.";
                return result;
            }

            string connectionMode = Convert.ToString(partner.connection_mode ?? "DIRECT_DB").ToUpperInvariant();
            string targetDb = Convert.ToString(partner.target_database ?? "").Trim();
            string apiUrl = Convert.ToString(partner.api_url ?? "").Trim();
            string apiKey = Convert.ToString(partner.api_key ?? "").Trim();
            string clientCode = Convert.ToString(partner.client_code ?? "").Trim();
            int.TryParse(Convert.ToString(order.st_depotcode).Trim(), out int supplierDepot);

            var washTypeItems = (await conn.QueryAsync<dynamic>(@"
                SELECT wot.WASHTYPE, w.`NAME` AS NAME, l.supplier_washtype
                FROM washordertypes wot
                LEFT JOIN washtypes w ON w.`NO` = wot.WASHTYPE
                LEFT JOIN washbay_washtypes_link l ON l.depotcode = @DepotCode AND l.washtype = wot.WASHTYPE
                WHERE wot.ORDERNO = @OrderNo;", new { OrderNo = localOrderNo, DepotCode = order.DEPOTCODE }))
                .Select(w => new
                {
                    WashType = w.supplier_washtype != null ? Convert.ToInt32(w.supplier_washtype) : Convert.ToInt32(w.WASHTYPE),
                    LocalWashType = Convert.ToInt32(w.WASHTYPE),
                    WashTypeName = Convert.ToString(w.NAME ?? ""),
                    IsLinkedMapping = w.supplier_washtype != null
                }).ToList();
            var trailers = (await conn.QueryAsync<string>(
                "SELECT TRAILERREGNO FROM washbaytrailers WHERE WASHBAYORDER = @OrderNo ORDER BY TRAILERPOS;", new { OrderNo = localOrderNo })).ToList();

            decimal supplierAmount = Convert.ToDecimal(order.ORDERCOSTPRICE ?? order.DEPOTPRICE ?? order.AMOUNT ?? 0m);
            DateTime orderDate = order.ORDERDATE != null ? Convert.ToDateTime(order.ORDERDATE) : DateTime.Today;

            int remoteOrderNo = 0;
            if (!string.IsNullOrWhiteSpace(targetDb) || (!string.IsNullOrWhiteSpace(apiUrl) && !string.IsNullOrWhiteSpace(apiKey)))
            {
                var (peerConn, resolvedDb, remoteSubCode) = await IntercompanyHttpHandlerHelper.ResolveVerifiedPeerDatabaseAsync(
                    _dbConnectionFactory, targetDb, apiUrl, apiKey, connectionMode);
                if (peerConn != null)
                {
                    using (peerConn)
                    {
                        remoteOrderNo = await peerConn.ExecuteScalarAsync<int>(@"
                            INSERT INTO washbaytrans (
                                HORSEREGNO, FLEETNO, ORDERDATE, MANUALTRAN, DEPOTCODE, DEPOTPRICE, AMOUNT, SUBCODE,
                                CAPTUREDATETIME, CAPTUREBY, CANCELORDER, PASTELREF, DOCKET, DRIVER,
                                stsuborderno, CINVOICED, SINVOICED, ORDERCOMP, ORDERCOSTPRICE, INVOICECOSTPRICE
                            ) VALUES (
                                @HorseRegNo, @FleetNo, @OrderDate, 'N', @DepotCode, @Amount, @Amount, @SubCode,
                                NOW(), 'INTERCOMPANY', 'N', '', @Docket, @Driver,
                                @OrigOrderNo, 'N', 'N', 'N', @Amount, @Amount
                            );
                            SELECT LAST_INSERT_ID();",
                            new
                            {
                                HorseRegNo = Convert.ToString(order.HORSEREGNO ?? ""),
                                FleetNo = Convert.ToString(order.FLEETNO ?? ""),
                                OrderDate = orderDate,
                                DepotCode = supplierDepot,
                                Amount = supplierAmount,
                                SubCode = !string.IsNullOrWhiteSpace(remoteSubCode) ? remoteSubCode : clientCode,
                                Docket = Convert.ToString(order.DOCKET ?? ""),
                                Driver = Convert.ToString(order.DRIVER ?? ""),
                                OrigOrderNo = localOrderNo
                            });
                        foreach (var w in washTypeItems)
                        {
                            await peerConn.ExecuteAsync("INSERT INTO washordertypes (ORDERNO, WASHTYPE, DEPOTCODE) VALUES (@OrderNo, @WashType, @DepotCode);",
                                new { OrderNo = remoteOrderNo, WashType = w.WashType, DepotCode = supplierDepot });
                        }
                        int pos = 1;
                        foreach (var t in trailers)
                        {
                            await peerConn.ExecuteAsync("INSERT INTO washbaytrailers (WASHBAYORDER, TRAILERREGNO, TRAILERPOS) VALUES (@OrderNo, @Reg, @Pos);",
                                new { OrderNo = remoteOrderNo, Reg = t, Pos = pos++ });
                        }
                        await Talnomex.Dashboard.Backend.Controllers.WashbaysController.ArchiveWashbayOrderToHistAsync(peerConn, null, remoteOrderNo, _logger);
                        result.TargetDatabase = resolvedDb;
                    }
                }
            }

            if (remoteOrderNo <= 0 && !string.IsNullOrWhiteSpace(apiUrl))
            {
                var payload = new
                {
                    OriginatingOrderNo = localOrderNo,
                    HorseRegNo = Convert.ToString(order.HORSEREGNO ?? ""),
                    FleetNo = Convert.ToString(order.FLEETNO ?? ""),
                    OrderDate = orderDate.ToString("yyyy-MM-dd"),
                    DepotCode = supplierDepot,
                    LocalDepotName = Convert.ToString(order.DEPOTNAME ?? ""),
                    Amount = supplierAmount,
                    SubCode = clientCode,
                    Docket = Convert.ToString(order.DOCKET ?? ""),
                    Driver = Convert.ToString(order.DRIVER ?? ""),
                    WashTypes = washTypeItems.Select(w => w.WashType).ToList(),
                    WashTypeItems = washTypeItems,
                    Trailers = trailers
                };
                using var req = new HttpRequestMessage(HttpMethod.Post, apiUrl.TrimEnd('/') + "/api/intercompany/v1/washbays/orders");
                req.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
                if (!string.IsNullOrWhiteSpace(apiKey))
                {
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
                    req.Headers.Add("X-Intercompany-Token", apiKey);
                }
                var res = await _httpClient.SendAsync(req);
                var body = await res.Content.ReadAsStringAsync();
                if (!res.IsSuccessStatusCode)
                {
                    result.Message = $"Token API returned {(int)res.StatusCode} from {partner.partner_name}.";
                    return result;
                }
                using var doc = JsonDocument.Parse(body);
                foreach (var prop in doc.RootElement.EnumerateObject())
                {
                    if (string.Equals(prop.Name, "orderNo", StringComparison.OrdinalIgnoreCase) && prop.Value.ValueKind == JsonValueKind.Number)
                        remoteOrderNo = prop.Value.GetInt32();
                    else if (string.Equals(prop.Name, "message", StringComparison.OrdinalIgnoreCase) && prop.Value.ValueKind == JsonValueKind.String)
                        result.Message = prop.Value.GetString();
                }
                result.TargetDatabase = Convert.ToString(partner.partner_name ?? "");
            }

            if (remoteOrderNo <= 0)
            {
                result.Message ??= !string.IsNullOrWhiteSpace(targetDb)
                    ? "Could not connect to or verify peer database '" + targetDb + "'."
                    : "No direct database or Token API endpoint configured for partner.";
                return result;
            }

            await conn.ExecuteAsync("UPDATE washbaytrans SET PASTELREF = @RemoteOrderNo WHERE ORDERNO = @OrderNo;",
                new { RemoteOrderNo = remoteOrderNo.ToString(), OrderNo = localOrderNo });

            result.Success = true;
            result.RemoteOrderNo = remoteOrderNo;
            result.RemotePastelRef = remoteOrderNo.ToString();
            result.Message = $"Washbay order #{localOrderNo} placed with {partner.partner_name} as order #{remoteOrderNo}.";
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error pushing washbay order #{OrderNo} to its intercompany supplier", localOrderNo);
            result.Success = false;
            result.Message = "Push error: " + ex.Message;
            return result;
        }
        finally
        {
            if (externalConn == null) conn.Dispose();
        }
    }

    /// <summary>Logs the state changes of the company connection while its command runs.</summary>
    private void OnItermcoCompanyMySqlStateChange(object sender, StateChangeEventArgs e)
    {
        _logger.LogDebug("Intercompany company connection went from {Original} to {Current}.", e.OriginalState, e.CurrentState);
    }
}
