/*
 * Sends a refuel order to an external FMS over HTTP and records the returned reference on the
 * order row. PushOrderAsync reads the depot's endpoints and credentials from the database by order
 * id. It calls LoginAsync for an access token, passes that token to PushRefuelAsync, and updates
 * vehicleoperation only when both succeed. Each HTTP call builds its own HttpClient with cookies
 * turned off. Callers get failures as a tuple with a message and an optional status code rather
 * than as exceptions, because PushOrderAsync catches whatever its helpers throw.
 */
using System.Data;
using System.Text;
using System.Text.Json;
using System.Xml.Serialization;
using System.Xml;
using Dapper;
using Microsoft.Extensions.Logging;
using Polly;
using Talnomex.Dashboard.Backend.Models.ApiModels;
using Talnomex.Dashboard.Backend.Services.Interfaces;
using Talnomex.Dashboard.Backend.Utility;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class TalnoMexFmsService : ITalnoMexFmsService
    {
        /// <summary>
        /// Returns Success, a message for the caller, the reference stored as Lpon, and a status
        /// code. On failure the code comes from login or push; on success it comes from the push,
        /// whose shown success paths set it to null.
        /// </summary>
        public async Task<(bool Success, string Message, string? Lpon, string? StatusCode)> PushOrderAsync(
            IDbConnection connection,
            int orderNo,
            string horseRegNo,
            decimal orderLiter)
        {
            try
            {
                // Joins the order to its fueling depot entry, and the depot's EntValue becomes the
                // depot code sent in the push. Only the Fms aliases are read below. If the order
                // has no row, the query gives null and the method returns early.
                var depotObj = await connection.QueryFirstOrDefaultAsync<dynamic>(
                    @"SELECT 
                        v.FuelingDepotId AS Id, 
                        t.FmsLoginUrl, 
                        t.FmsDataUrl, 
                        t.UserName AS FmsUsername, 
                        t.PassWord AS FmsPassword, 
                        t.UserName AS DepotUsername, 
                        t.PassWord AS DepotPassword, 
                        t.EntValue AS ConnectedUnit 
                    FROM vehicleoperation v 
                    JOIN managemententry t ON v.FuelingDepotId = t.Id 
                    WHERE v.Id = @OprId",
                    new { OprId = orderNo });

                // Only a missing login URL stops the method before any network call; a missing
                // data URL, username, password or depot code falls back to an empty string.
                if (depotObj == null || string.IsNullOrEmpty(depotObj.FmsLoginUrl))
                    return (false, "Yakıt deposu için FMS API linki bulunamadı parametrelerde tanımlayın.", null, null);

                string loginUrl = depotObj.FmsLoginUrl.ToString();
                string dataUrl = depotObj.FmsDataUrl?.ToString() ?? string.Empty;
                string username = depotObj.FmsUsername?.ToString() ?? string.Empty;
                string password = depotObj.FmsPassword?.ToString() ?? string.Empty;
                string depotCode = depotObj.ConnectedUnit?.ToString() ?? string.Empty;

                // The push needs the token, so login must come first. A failed login passes its
                // status code, such as any code other than 1024, back as StatusCode.
                var login = await LoginAsync(loginUrl, username, password);
                if (!login.IsSuccess)
                    return (false, $"FMS API Login Hatası: {login.ErrorMessage}", null, login.ErrorCode);

                var pushResult = await PushRefuelAsync(loginUrl, dataUrl, login.AccessToken!, depotCode, horseRegNo, orderLiter);
                if (!pushResult.IsSuccess)
                    return (false, $"FMS API Push Hatası: {pushResult.ErrorMessage}", null, pushResult.ErrorCode);

                // An empty reference still counts as success and is written as an empty string.
                var lpon = pushResult.Lpon ?? string.Empty;
                // The row is changed only after login and push both succeed, so every earlier
                // return leaves it untouched.
                var updateSql = @"
                    UPDATE vehicleoperation
                    SET 
                        FmsHelyStatus = 6,
                        Lpon = @Lpon,
                        FmsHelyCreateDate = NOW()
                    WHERE Id = @OrderNo";
                await connection.ExecuteAsync(updateSql, new { Lpon = lpon, OrderNo = orderNo });

                return (true, "FMS API başarıyla tetiklendi.", lpon, pushResult.ErrorCode);
            }
            catch (Exception ex)
            {
                // Catches exceptions from the query, the update and PushRefuelAsync, which has no
                // catch of its own.
                var detailedMessage = ApiExceptionHandler.ParseApiException(ex, "FMS API Bağlantı Hatası: ");
                return (false, detailedMessage, null, null);
            }
        }

        /// <summary>
        /// Does not throw: network errors, timeouts and bad responses all come back as a failed
        /// tuple. IsUnauthorized can be true only for a non-success HTTP status.
        /// </summary>
        private async Task<(bool IsSuccess, string? AccessToken, string? ErrorMessage, string? ErrorCode, bool IsUnauthorized, string? NameSurname)> LoginAsync(string loginUrl, string username, string password)
        {
            try
            {
                // With cookies turned off, no cookie is kept or sent between requests; each
                // request may take at most 15 seconds.
                var handler = new HttpClientHandler { UseCookies = false };
                using var httpClient = new HttpClient(handler);
                httpClient.Timeout = TimeSpan.FromSeconds(15);

                var loginPayload = JsonSerializer.Serialize(new
                {
                    UserName = username,
                    PassWord = password,
                    AppVersion = "3.0.0",
                    AppName = "Dashboard",
                    Language = "tr_TR"
                });

                var loginResponse = await httpClient.PostAsync(
                    loginUrl,
                    new StringContent(loginPayload, Encoding.UTF8, "application/json"));

                // The body is read and parsed before the status check so that NameSurname can
                // still be reported when HTTP fails. A body that isn't valid JSON leaves the
                // envelope null.
                var loginRawText = await loginResponse.Content.ReadAsStringAsync();
                FmsLoginResponseEnvelope? loginApiResponse = null;
                try
                {
                    loginApiResponse = JsonSerializer.Deserialize<FmsLoginResponseEnvelope>(
                        loginRawText,
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                }
                catch { }

                if (!loginResponse.IsSuccessStatusCode)
                {
                    // A 401, a 403, or the text AuthToken is not found anywhere in the body marks
                    // the failure as unauthorized.
                    var isUnauthorized = loginResponse.StatusCode == System.Net.HttpStatusCode.Unauthorized ||
                                         loginResponse.StatusCode == System.Net.HttpStatusCode.Forbidden ||
                                         loginRawText.Contains("AuthToken is not found", StringComparison.OrdinalIgnoreCase);
                    // The raw body serves as the error message; only an empty or blank one falls
                    // back to the HTTP status.
                    return (false, null, string.IsNullOrWhiteSpace(loginRawText) ? $"HTTP Hatası: {loginResponse.StatusCode}" : loginRawText, null, isUnauthorized, loginApiResponse?.NameSurname);
                }

                if (loginApiResponse == null)
                    return (false, null, "FMS login yanıtı okunamadı.", null, false, null);

                var loginStatusCode = loginApiResponse.GetStatusCode();
                // A 2xx response still fails unless the envelope's status code is exactly the
                // string 1024.
                if (loginStatusCode != "1024")
                    return (false, null, loginApiResponse.ErrorMessage ?? "FMS login başarısız.", loginStatusCode, false, loginApiResponse.NameSurname);

                // Only an explicit false rejects the login here; a missing value passes on to the
                // token check.
                if (loginApiResponse.ValidPassword == false)
                    return (false, null, "FMS şifre doğrulaması başarısız oldu.", loginStatusCode, false, loginApiResponse.NameSurname);

                var loginToken = loginApiResponse.GetAccessToken();
                if (string.IsNullOrWhiteSpace(loginToken))
                    return (false, null, "FMS login başarılı olsa da erişim sağlanamadı.", loginStatusCode, false, loginApiResponse.NameSurname);

                // The token is trimmed of surrounding whitespace before it is handed to the push
                // as a credential.
                return (true, loginToken.Trim(), null, loginStatusCode, false, loginApiResponse.NameSurname);
            }
            catch (Exception ex)
            {
                var nativeErrorMessage = ApiExceptionHandler.ParseApiException(ex, "FMS API Bağlantı Hatası: ");
                return (false, null, nativeErrorMessage, null, false, null);
            }
        }

        private async Task<(bool IsSuccess, string? Lpon, string? ErrorMessage, string? ErrorCode, bool IsRetrySuggested)> PushRefuelAsync(
            string loginUrl,
            string dataUrl,
            string accessToken,
            string depotCode,
            string horseRegNo,
            decimal orderLiter)
        {
            // The push allows 30 seconds, against 15 for login. Unlike LoginAsync, this method
            // catches no exceptions.
            var handler = new HttpClientHandler { UseCookies = false };
            using var httpClient = new HttpClient(handler);
            httpClient.Timeout = TimeSpan.FromSeconds(30);

            // The login URL and the token travel inside the JSON body, not in headers. Amount is
            // liters times 1000, rounded to an int with decimal's default to-even rounding: 12.5
            // gives 12500, and 0.0125 gives 12.5, which rounds to 12. A product beyond int range
            // throws OverflowException.
            var pushPayload = JsonSerializer.Serialize(new
            {
                LoginUrl = loginUrl,
                AccessToken = accessToken,
                DepotCode = depotCode,
                LicensePlate = horseRegNo,
                ProductCode = "I-MOT-0030",
                Amount = (int)Math.Round(orderLiter * 1000m)
            });

            var resp = await httpClient.PostAsync(
                dataUrl,
                new StringContent(pushPayload, Encoding.UTF8, "application/json"));

            var resultBody = await resp.Content.ReadAsStringAsync();

            // Only a success status combined with a controllationNo element takes this path; an
            // error status is reported as a failure, and any other body falls through to parsing.
            if (resp.IsSuccessStatusCode && resultBody.Contains("controllationNo"))
            {
                // Takes the first controllationNo element. The dot does not match a newline, so a
                // value split over lines gives no match and an empty reference that still counts
                // as success.
                var match = System.Text.RegularExpressions.Regex.Match(resultBody, @"<controllationNo>(.*?)</controllationNo>");
                var lpon = match.Success ? match.Groups[1].Value : string.Empty;
                return (true, lpon, null, null!, false);
            }

            // Every error status ends here, whether or not the body contains controllationNo.
            if (!resp.IsSuccessStatusCode)
                return (false, null, string.IsNullOrWhiteSpace(resultBody) ? $"HTTP Hatası: {resp.StatusCode}" : resultBody, null, false);

            XmlDocument xmlDoc = new XmlDocument();
            // Only a body that starts with '<' is loaded as XML; any other body, such as JSON,
            // goes to the JSON branch below. PushRefuelAsync has no catch of its own; parse
            // exceptions reach the catch in PushOrderAsync.
            XmlNodeList? buRequests = null;
            if (resultBody.TrimStart().StartsWith("<"))
            {
                xmlDoc.LoadXml(resultBody);
                // GetElementsByTagName searches the whole document, root included, by qualified
                // name. LoadXml throws on malformed markup.
                buRequests = xmlDoc.GetElementsByTagName("BURequests");
            }

            if (buRequests != null && buRequests.Count > 0)
            {
                var serializer = new XmlSerializer(typeof(FmsBuRequestResponse));
                FmsBuRequestResponse buRequest;
                // Only the first BURequests element is deserialized. If Requests, Request, Limits
                // or Limit is missing along the path, the reference is empty and the push is still
                // reported as a success.
                using (var stringReader = new StringReader(buRequests[0]!.OuterXml))
                {
                    buRequest = (FmsBuRequestResponse)serializer.Deserialize(stringReader)!;
                }
                var limits = buRequest?.Requests?.Request?.Limits?.Limit;
                var lpon = limits?.LimitId ?? string.Empty;
                return (true, lpon, null, null!, false);
            }
            else
            {
                // This branch is also reached for XML without BURequests, where JSON parsing
                // throws; an empty 2xx body throws too. These exceptions land in the catch of
                // PushOrderAsync.
                var deserialized = JsonSerializer.Deserialize<FmsRefuelResponse>(resultBody, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                // LimitPerOneNumber is trimmed, and if it is absent the reference is empty.
                var lpon = deserialized?.LimitPerOneNumber?.Trim() ?? string.Empty;
                return (true, lpon, null, null!, false);
            }
        }
    }
}
