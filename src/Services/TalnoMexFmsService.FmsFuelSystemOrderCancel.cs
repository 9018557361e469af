/*
 * Cancels an order on an external FMS fuel system over HTTP and reports the outcome as a success
 * flag plus message. It takes a supplier code from the depot object, resolves credentials for that
 * supplier and sub code, gets an auth token, then posts a form to the cancel endpoint under the
 * credentials' base URL. The reply body is logged to fmslog against the order number before it is
 * judged. Failures at each step come back as a false result with a message instead of an
 * exception.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Net.Http.Headers;
using Dapper;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using QRCoder;
using Talnomex.Dashboard.Backend.Models;
using Microsoft.Extensions.Configuration;
using System.Data;
using System.Transactions;
using FluentFTP;
using System;
using System.Globalization;
using System.Net.NetworkInformation;



namespace Talnomex.Dashboard.Backend.Services
{
    public partial class TalnoMexFmsService : ITalnoMexFmsService
    {
        public async Task<(bool Success, string ErrorMessage)> CancelFmsFuelSystemOrderAsync(
            IDbConnection connection, int orderNo, string horseRegNo, string subCode, string? fmsOrderNo, dynamic depotObj)
        {
            try
            {
                // Takes the first non-null of the four depot properties, or "" when all are null
                // or depotObj itself is null.
                string fmsSupplier = Convert.ToString(depotObj?.fmssupplier ?? depotObj?.FMSSUPPLIER ?? depotObj?.CRE_CODE ?? depotObj?.SUPPCODE ?? "").Trim();
                
                var credsResult = await ResolveFmsFuelSystemCredentialsAsync(connection, fmsSupplier, subCode);
                if (!credsResult.Success)
                    return (false, credsResult.ErrorMessage);

                // Credential and token steps must both succeed first, because the token and API
                // user go into the cancel form.
                var tokenResult = await RequestFmsFuelSystemTokenAsync(credsResult.RawUrl, credsResult.ApiUser, credsResult.ApiPass, orderNo.ToString());
                if (!tokenResult.Ok || string.IsNullOrWhiteSpace(tokenResult.Token))
                    return (false, tokenResult.ErrorMessage ?? "FMS token authentication failed.");

                string coreReg = (horseRegNo ?? "").Trim();
                string trimmedSub = (subCode ?? "").Trim();
                string zoneCode = (credsResult.SubsRegNo ?? "").Trim();
                // Example: horseRegNo " ABC123 " with zone "Z1" and sub "12" gives "ABC123Z1";
                // with sub "999999" or a blank zone it stays "ABC123".
                string combinedReg = string.Equals(trimmedSub, "999999", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(zoneCode)
                    ? coreReg
                    : coreReg + zoneCode;
                    
                string orderRef = $"{credsResult.OrderPrefix}{orderNo}";
                // A null or blank fmsOrderNo falls back to the local number, so order 4521 is sent
                // as "4521".
                string remoteFmsOrderNo = !string.IsNullOrWhiteSpace(fmsOrderNo) ? fmsOrderNo.Trim() : orderNo.ToString(CultureInfo.InvariantCulture);
                string url = credsResult.RawUrl + "/api_cancelorder.php";

                using var req = new HttpRequestMessage(HttpMethod.Post, url);
                req.Content = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["ApiUserName"] = credsResult.ApiUser,
                    ["ApiAuthId"] = tokenResult.Token,
                    ["ApiClientNo"] = credsResult.ApiAccountNo,
                    ["ApiRegNo"] = combinedReg,
                    ["ApiFmsOrderNo"] = remoteFmsOrderNo,
                    ["ApiOrderRef"] = orderRef
                });

                using var resp = await _httpClient.SendAsync(req);
                var body = (await resp.Content.ReadAsStringAsync()).Trim();

                try
                {
                    // Only the first 250 characters are stored; a 400-character reply is cut to
                    // 250.
                    await connection.ExecuteAsync("INSERT INTO fmslog (orderno, fmslog, logdatetime) VALUES (@OrderNo, @Log, NOW());", new { OrderNo = orderNo, Log = body.Length > 250 ? body.Substring(0, 250) : body });
                }
                catch { }

                // Success markers are checked case-insensitively in both spellings, and any body
                // not starting with "error:" also counts as success when the HTTP status is
                // successful, including an empty reply.
                if (body.Contains("sucess:200:ok", StringComparison.OrdinalIgnoreCase) ||
                    body.Contains("success:200:ok", StringComparison.OrdinalIgnoreCase) ||
                    (resp.IsSuccessStatusCode && !body.StartsWith("error:", StringComparison.OrdinalIgnoreCase)))
                {
                    return (true, "FMS order #" + remoteFmsOrderNo + " cancelled");
                }

                return (false, "FMS cancel response: " + body);
            }
            catch (Exception ex)
            {
                // Exceptions from credential lookup, the token request or the HTTP send all end
                // here as a false result.
                return (false, "FMS cancel error: " + ex.Message);
            }
        }
    }
}
