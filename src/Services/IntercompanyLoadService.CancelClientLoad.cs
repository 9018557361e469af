/*
 * Cancels the client-side load linked to a local load consignment, either through the partner's
 * HTTP API or by updating the partner's database directly. The local load row is read first to
 * decide whether it is linked and which debtor code identifies the partner, and the partner's
 * setup then picks the route. Both routes read the client load's loaded, offloaded,
 * customer-invoiced and ready-to-invoice flags in that order when they can, and refuse as soon as
 * one is Y. Every outcome, including any exception, is returned as an
 * IntercompanyCancellationResult rather than thrown.
 */
using System;
using System.Data;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Extensions.Logging;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class IntercompanyLoadService : IIntercompanyLoadService
    {
        /// <summary>
        /// Only the linked client load is touched here; the local row is only read. Callers must
        /// check Success and IsLinked: a load with no link comes back as Success true, IsLinked
        /// false and no message.
        /// </summary>
        public async Task<IntercompanyCancellationResult> CancelClientLoadAsync(int localLoadConNo, string reason, string user)
        {
            // Every early return carries these defaults unless a branch overrides them, so the
            // input check and the not-found case both return with Success still true.
            var result = new IntercompanyCancellationResult { Success = true, IsLinked = false };
            if (localLoadConNo <= 0)
            {
                result.Message = "Invalid load consignment number.";
                return result;
            }

            try
            {
                using (var localConn = _dbConnectionFactory.CreateConnection())
                {
                    // The LEFT JOIN keeps the load when its contract row is missing, and
                    // ContractDebCode is then null.
                    var localLoad = await localConn.QueryFirstOrDefaultAsync<dynamic>(
                        @"
                    SELECT l.LOADCONNO, l.CONTRACTNO, l.DEBCODE, l.CLIENTLC, l.LINKEDLOADCON,
                           c.DEBCODE AS ContractDebCode
                    FROM loadcons l
                    LEFT JOIN contracts c ON c.CONTRACTNO = l.CONTRACTNO
                    WHERE l.LOADCONNO = @LoadConNo
                    LIMIT 1;", new { LoadConNo = localLoadConNo });

                    if (localLoad == null)
                    {
                        result.Message = $"Local load #{localLoadConNo} not found.";
                        return result;
                    }

                    // Normalised so that " y " and "y" both count as "Y"; a null column becomes an
                    // empty string.
                    string clientLc = Convert.ToString(localLoad.CLIENTLC ?? "").Trim().ToUpperInvariant();
                    int linkedLoadCon = 0;
                    // A value that cannot be converted, such as non-numeric text, is swallowed
                    // here and leaves linkedLoadCon at 0.
                    try { linkedLoadCon = Convert.ToInt32(localLoad.LINKEDLOADCON ?? 0); } catch { }

                    // A load counts as linked if either marker is set. With CLIENTLC "Y" and
                    // LINKEDLOADCON 0, the method carries on with client load number 0.
                    if (clientLc != "Y" && linkedLoadCon <= 0)
                    {
                        result.Success = true;
                        result.IsLinked = false;
                        return result;
                    }

                    result.IsLinked = true;
                    result.ClientLoadConNo = linkedLoadCon;

                    string debCode = Convert.ToString(localLoad.DEBCODE ?? "").Trim();
                    string contractDebCode = Convert.ToString(localLoad.ContractDebCode ?? "").Trim();
                    // The load's own debtor code wins, and the contract's is the fallback. For
                    // example, DEBCODE "  " with contract debtor "ABC" gives "ABC".
                    string effectiveDebCode = !string.IsNullOrWhiteSpace(debCode) ? debCode : contractDebCode;

                    var partner = await ResolvePartnerForClientAsync(localConn, effectiveDebCode);
                    // With no matching partner the cancellation fails outright rather than being
                    // treated as unlinked.
                    if (partner == null)
                    {
                        result.Success = false;
                        result.Message = "Cannot cancel: Client '" + effectiveDebCode + "' is not configured as an intercompany partner in Administration > Intercompany Setup.";
                        return result;
                    }

                    result.ClientSystem = partner.PartnerName;

                    // Every path inside this block returns, so the direct-database route below
                    // runs only for partners not in token API mode.
                    if (IsTokenApiMode(partner))
                    {
                        string baseUrl = (partner.ApiUrl ?? "").TrimEnd('/');
                        string checkRemoteUrl = $"{baseUrl}/api/intercompany/v1/loads/{linkedLoadCon}";

                        using (var checkReq = new HttpRequestMessage(HttpMethod.Get, checkRemoteUrl))
                        {
                            // The key goes out both as a Bearer token and in the custom header.
                            // When the key is blank, the request is sent with neither.
                            if (!string.IsNullOrWhiteSpace(partner.ApiKey))
                            {
                                checkReq.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", partner.ApiKey.Trim());
                                checkReq.Headers.Add("X-Intercompany-Token", partner.ApiKey.Trim());
                            }

                            var checkResp = await _httpClient.SendAsync(checkReq);
                            // This status read is only a pre-check. A non-success status, or a
                            // body without a "load" object, skips the flag checks and still goes
                            // on to the cancel call.
                            if (checkResp.IsSuccessStatusCode)
                            {
                                string respContent = await checkResp.Content.ReadAsStringAsync();
                                using (var doc = System.Text.Json.JsonDocument.Parse(respContent))
                                {
                                    if (doc.RootElement.TryGetProperty("load", out var ld))
                                    {
                                        // A missing flag or a JSON null counts as "N". GetString
                                        // throws on a non-string value such as a number, and that
                                        // ends in the outer catch.
                                        string cLoaded = ld.TryGetProperty("LOADED", out var l1) ? (l1.GetString() ?? "N") : "N";
                                        string cOffloaded = ld.TryGetProperty("OFFLOADED", out var l2) ? (l2.GetString() ?? "N") : "N";
                                        string cInvoiced = ld.TryGetProperty("CINVOICED", out var l3) ? (l3.GetString() ?? "N") : "N";
                                        string cReady = ld.TryGetProperty("MLREADY", out var l4) ? (l4.GetString() ?? "N") : "N";

                                        // The checks run in a fixed order, so a load that is both
                                        // loaded and invoiced reports Loaded.
                                        if (cLoaded.Equals("Y", StringComparison.OrdinalIgnoreCase))
                                        {
                                            result.Success = false;
                                            result.Message = $"Cannot cancel: Linked client load #{linkedLoadCon} in {partner.PartnerName} is already marked as Loaded.";
                                            return result;
                                        }
                                        if (cOffloaded.Equals("Y", StringComparison.OrdinalIgnoreCase))
                                        {
                                            result.Success = false;
                                            result.Message = $"Cannot cancel: Linked client load #{linkedLoadCon} in {partner.PartnerName} is already marked as Offloaded.";
                                            return result;
                                        }
                                        if (cInvoiced.Equals("Y", StringComparison.OrdinalIgnoreCase))
                                        {
                                            result.Success = false;
                                            result.Message = $"Cannot cancel: Linked client load #{linkedLoadCon} in {partner.PartnerName} has already been Customer Invoiced.";
                                            return result;
                                        }
                                        if (cReady.Equals("Y", StringComparison.OrdinalIgnoreCase))
                                        {
                                            result.Success = false;
                                            result.Message = $"Cannot cancel: Linked client load #{linkedLoadCon} in {partner.PartnerName} is marked as Ready to Invoice (MLREADY).";
                                            return result;
                                        }
                                    }
                                }
                            }

                            string cancelUrl = $"{baseUrl}/api/intercompany/v1/loads/{linkedLoadCon}/cancel";
                            // Reason and user are sent as given, and blank values are not replaced
                            // here. The direct-database route below does substitute defaults for
                            // them.
                            string payloadJson = System.Text.Json.JsonSerializer.Serialize(new { reason = reason, user = user });
                            using (var cancelReq = new HttpRequestMessage(HttpMethod.Post, cancelUrl))
                            {
                                cancelReq.Content = new StringContent(payloadJson, Encoding.UTF8, "application/json");
                                if (!string.IsNullOrWhiteSpace(partner.ApiKey))
                                {
                                    cancelReq.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", partner.ApiKey.Trim());
                                    cancelReq.Headers.Add("X-Intercompany-Token", partner.ApiKey.Trim());
                                }

                                var cancelResp = await _httpClient.SendAsync(cancelReq);
                                if (cancelResp.IsSuccessStatusCode)
                                {
                                    result.Success = true;
                                    result.Message = $"Client load #{linkedLoadCon} cancelled via Token Handshake.";
                                    return result;
                                }
                                else
                                {
                                    // The remote error body goes into the message unchanged, so
                                    // its text reaches the caller.
                                    string errContent = await cancelResp.Content.ReadAsStringAsync();
                                    result.Success = false;
                                    result.Message = $"Failed to cancel client load #{linkedLoadCon} via Token Handshake: {errContent}";
                                    return result;
                                }
                            }
                        }
                    }

                    // The direct route needs a database name, because the connection factory opens
                    // the partner database by name.
                    string targetDbName = (partner.TargetDatabase ?? "").Trim();
                    if (string.IsNullOrWhiteSpace(targetDbName))
                    {
                        result.Success = false;
                        result.Message = "Target database not specified for partner '" + partner.PartnerName + "'.";
                        return result;
                    }

                    using (var clientConn = _dbConnectionFactory.CreateConnectionForDatabase(targetDbName))
                    {
                        // The partner's key is checked against the target database for the "loads"
                        // scope before anything is read there. The third tuple value is not used.
                        var (isValid, message, _) = await ValidateTargetDatabaseTokenAsync(clientConn, partner.ApiKey, targetDbName, "loads", partner);
                        if (!isValid)
                        {
                            result.Success = false;
                            result.Message = "Cancellation blocked: " + message;
                            return result;
                        }

                        var clientLoad = await clientConn.QueryFirstOrDefaultAsync<dynamic>(
                            @"
                        SELECT LOADCONNO, LOADED, OFFLOADED, CINVOICED, MLREADY, CANCEL
                        FROM loadcons
                        WHERE LOADCONNO = @ClientLoadConNo
                        LIMIT 1;", new { ClientLoadConNo = linkedLoadCon });

                        // A missing client load is reported as success, so the caller can go on
                        // with the local cancellation.
                        if (clientLoad == null)
                        {
                            result.Success = true;
                            result.Message = $"Linked client load #{linkedLoadCon} was not found in client database '{targetDbName}'.";
                            return result;
                        }

                        // An already cancelled client load returns success without another update,
                        // so calling again is harmless.
                        string clientCancelFlag = Convert.ToString(clientLoad.CANCEL ?? "N").Trim().ToUpperInvariant();
                        if (clientCancelFlag == "Y")
                        {
                            result.Success = true;
                            result.Message = $"Linked client load #{linkedLoadCon} in '{targetDbName}' was already cancelled.";
                            return result;
                        }

                        // A null flag counts as "N". These checks repeat the API route's order, so
                        // the first Y found decides the message.
                        string clientLoaded = Convert.ToString(clientLoad.LOADED ?? "N").Trim().ToUpperInvariant();
                        string clientOffloaded = Convert.ToString(clientLoad.OFFLOADED ?? "N").Trim().ToUpperInvariant();
                        string clientCinvoiced = Convert.ToString(clientLoad.CINVOICED ?? "N").Trim().ToUpperInvariant();
                        string clientMlReady = Convert.ToString(clientLoad.MLREADY ?? "N").Trim().ToUpperInvariant();

                        if (clientLoaded == "Y")
                        {
                            result.Success = false;
                            result.Message = $"Cannot cancel: Linked client load #{linkedLoadCon} is already marked as Loaded.";
                            return result;
                        }

                        if (clientOffloaded == "Y")
                        {
                            result.Success = false;
                            result.Message = $"Cannot cancel: Linked client load #{linkedLoadCon} is already marked as Offloaded.";
                            return result;
                        }

                        if (clientCinvoiced == "Y")
                        {
                            result.Success = false;
                            result.Message = $"Cannot cancel: Linked client load #{linkedLoadCon} has already been Customer Invoiced.";
                            return result;
                        }

                        if (clientMlReady == "Y")
                        {
                            result.Success = false;
                            result.Message = $"Cannot cancel: Linked client load #{linkedLoadCon} is marked as Ready to Invoice (MLREADY).";
                            return result;
                        }

                        // Execute cancellation on client database
                        var cancelQuery = @"
                        UPDATE loadcons
                        SET CANCEL = 'Y',
                            CANCELDATE = @Now,
                            CANCELBY = @CancelBy,
                            CANCELREASON = @Reason
                        WHERE LOADCONNO = @ClientLoadConNo;";

                        // CANCELDATE stores only the UTC calendar date, with the time cut to
                        // midnight. A blank user becomes INTERCOMPANY_SYNC and a blank reason gets
                        // a fixed text.
                        int rows = await clientConn.ExecuteAsync(cancelQuery, new
                        {
                            Now = DateTime.UtcNow.Date,
                            CancelBy = string.IsNullOrWhiteSpace(user) ? "INTERCOMPANY_SYNC" : user,
                            Reason = string.IsNullOrWhiteSpace(reason) ? "Cancelled by originating carrier" : reason,
                            ClientLoadConNo = linkedLoadCon
                        });

                        // Zero rows affected, for example when the row vanished after the SELECT,
                        // is reported as a failure.
                        result.Success = rows > 0;
                        result.Message = rows > 0 ? $"Linked client load #{linkedLoadCon} cancelled in '{targetDbName}'." : $"Failed to update client load #{linkedLoadCon}.";
                        return result;
                    }
                }
            }
            catch (Exception ex)
            {
                // This catches HTTP, JSON and database errors alike. The message always says the
                // client system could not be reached, even when the fault was a query.
                _logger.LogError(ex, "Error cancelling client load for local load #{LocalLoadNo}", localLoadConNo);
                result.Success = false;
                result.Message = "Failed to communicate with client system: " + ex.Message;
                return result;
            }
        }
    }
}
