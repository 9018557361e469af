/*
 * Cancels an order on an external fuel-order HTTP endpoint and returns a success flag with a note
 * instead of throwing. Depot settings are read from a dynamic record, and
 * ResolveMelnezoCredentialsAsync turns them into a base URL and token. The method then builds a
 * JSON cancel request, posts it with the shared _httpClient, and reads the order status from the
 * reply. Any exception along the way becomes a failed result whose note carries the exception
 * message.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace Talnomex.Dashboard.Backend.Services;

public partial class TalnoMexFmsService : ITalnoMexFmsService
{
    public async Task<(bool Ok, string Note)> CancelMelnezoOrderAsync(
        System.Data.IDbConnection connection,
        int orderNo,
        string horseRegNo,
        string driverName,
        DateTime orderDate,
        decimal orderLiter,
        object? depotObj)
    {
        // Each lookup tries the lowercase column name and then the uppercase one, and ?? moves to
        // the next name only when a value is null.
        dynamic? depot = depotObj;
        try
        {
            string soapUrl = Convert.ToString(depot?.xfuelssuppliers ?? depot?.XFUELSSUPPLIERS ?? depot?.CRE_CODE ?? depot?.SUPPCODE ?? "").Trim();
            var (baseUrl, melnezoToken) = await ResolveMelnezoCredentialsAsync(connection, depotObj, soapUrl);

            if (string.IsNullOrWhiteSpace(melnezoToken))
                return (false, "X-Fuels / Premi Point token is not configured.");

            string depotCode = Convert.ToString(depot?.xfuelsdepotcode ?? depot?.XFUELSDEPOTCODE ?? "").Trim();
            string melnezoDepotCode = Convert.ToString(depot?.melnezodepotcode ?? depot?.MELNEZODEPOTCODE ?? "").Trim();
            // Picks the first depot code that is neither blank nor "0". For example,
            // xfuelsdepotcode "0" with melnezodepotcode "A12" gives "A12"; if both fail, DEPOTCODE
            // is used without any check.
            string pumpId = !string.IsNullOrWhiteSpace(depotCode) && depotCode != "0"
                ? depotCode
                : !string.IsNullOrWhiteSpace(melnezoDepotCode) && melnezoDepotCode != "0"
                    ? melnezoDepotCode
                    : Convert.ToString(depot?.DEPOTCODE ?? "");

            // A base URL that already contains /app/datacol only gets "/Order" added after its
            // trailing slash is trimmed. Any other base gets the whole path appended.
            var url = baseUrl.Contains("/app/datacol", StringComparison.OrdinalIgnoreCase)
                ? baseUrl.TrimEnd('/') + "/Order"
                : baseUrl.TrimEnd('/') + "/app/datacol/MelneZo/Order";

            // A liter value of zero or less becomes 1. Decimal Math.Round rounds half to even, so
            // 12.5 sends "12" and 13.5 sends "14".
            var litersStr = Math.Round(orderLiter > 0 ? orderLiter : 1).ToString("0", System.Globalization.CultureInfo.InvariantCulture);
            var driver = !string.IsNullOrWhiteSpace(driverName) ? driverName.Trim() : "Driver";
            // The @ prefix lets the C# keyword be used as a property name, and it is serialized as
            // "operator".
            var payload = new
            {
                request = new
                {
                    @operator = "FUEL",
                    order = "CANCEL",
                    pumpId = pumpId,
                    accountType = "1",
                    orderDate = orderDate.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture),
                    vehicleRegNo = (horseRegNo ?? "").Trim(),
                    driver,
                    liters = litersStr,
                    orderNo = orderNo.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    token = melnezoToken
                }
            };

            var json = JsonSerializer.Serialize(payload);
            using var req = new HttpRequestMessage(HttpMethod.Post, url);
            req.Content = new StringContent(json, Encoding.UTF8, "application/json");
            using var resp = await _httpClient.SendAsync(req);
            var body = (await resp.Content.ReadAsStringAsync()).Trim();
            // On a non-success status only the numeric code is reported, and the body that was
            // read is discarded.
            if (!resp.IsSuccessStatusCode)
                return (false, $"Premi Point cancel HTTP {(int)resp.StatusCode}");

            // Invalid or empty JSON makes Deserialize throw, and the catch below turns that into a
            // failure note.
            var wrapper = JsonSerializer.Deserialize<MelnezoOrderResponseWrapper>(body);
            var order = wrapper?.Order;
            if (order != null && string.Equals(order.Status, "S", StringComparison.OrdinalIgnoreCase))
                return (true, "cancelled on X-Fuels / Premi Point");

            // A missing order or error code is treated as "99". Codes not found in the lookup
            // table are reported as "Error code <code>".
            var code = order?.ErrorCode?.Trim() ?? "99";
            var msg = MelnezoService.ErrorCodeMessages.TryGetValue(code, out var m) ? m : $"Error code {code}";
            return (false, "Premi Point cancel note: " + msg);
        }
        catch (Exception ex)
        {
            return (false, "Premi Point cancel error: " + ex.Message);
        }
    }
}
