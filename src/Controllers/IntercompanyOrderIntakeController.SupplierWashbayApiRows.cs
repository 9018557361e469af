/*
 * Pulls supplier-side washbay transactions from a partner's HTTP export endpoint for a date window
 * and maps each JSON row into a RemoteSupplierWashbayTx. Base URL, key and partner code are read
 * by reflection from the partner object, and the tuple reports success, the remote environment
 * label, an error text and the rows. Early failures return Ok false with an empty list. A missing
 * or non-array rows property still counts as success with no rows.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using MySqlConnector;
using System.Text.Json;
using static Talnomex.Dashboard.Backend.Controllers.IntercompanyOrderIntakeController;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class IntercompanyOrderIntakeController : ControllerBase
    {
        /// <summary>
        /// Ok is false only for a blank base URL or a non-success status; exceptions from the
        /// request, JSON parsing or a missing required row property are not caught here and reach
        /// the caller.
        /// </summary>
        private async Task<(
            bool Ok,
            string Env,
            string Error,
            List<RemoteSupplierWashbayTx> Rows
            )> FetchSupplierRowsFromApiAsync(
                object partner,
                string localCompanyName,
                DateTime fromDate,
                DateTime toDate)
        {
            var rows = new List<RemoteSupplierWashbayTx>();

            // Properties are looked up by name on the runtime type, so a property that is absent
            // yields null rather than an error; trailing slashes are trimmed so the path below
            // joins without a double slash.
            var baseUrl = partner.GetType().GetProperty("ApiBaseUrl")?.GetValue(partner)?.ToString()?.TrimEnd('/');
            var apiKey = partner.GetType().GetProperty("ApiKey")?.GetValue(partner)?.ToString();
            var partnerCode = partner.GetType().GetProperty("PartnerCode")?.GetValue(partner)?.ToString();

            if (string.IsNullOrWhiteSpace(baseUrl))
                return (false, "", "API base url missing", rows);

            // Only the date part is sent, formatted as yyyy-MM-dd, so any time-of-day on fromDate
            // or toDate is dropped.
            var endpoint =
                $"{baseUrl}/api/intercompany/order-intake-supplier/export" +
                $"?fromDate={Uri.EscapeDataString(fromDate.ToString("yyyy-MM-dd"))}" +
                $"&toDate={Uri.EscapeDataString(toDate.ToString("yyyy-MM-dd"))}";

            endpoint += $"&supplierCompany={Uri.EscapeDataString(localCompanyName)}";

            // The key travels as a query parameter and is added only when it is non-blank.
            if (!string.IsNullOrWhiteSpace(apiKey))
                endpoint += $"&apiKey={Uri.EscapeDataString(apiKey)}";

            using var http = new HttpClient();
            // A request running past 30 seconds throws TaskCanceledException instead of returning
            // an error tuple.
            http.Timeout = TimeSpan.FromSeconds(30);

            var req = new HttpRequestMessage(HttpMethod.Get, endpoint);
            var resp = await http.SendAsync(req);
            // The error text carries the numeric status, for example "API failed: 404".
            if (!resp.IsSuccessStatusCode)
                return (false, "", $"API failed: {(int)resp.StatusCode}", rows);

            var json = await resp.Content.ReadAsStringAsync();
            var doc = System.Text.Json.JsonDocument.Parse(json);

            string env = "";
            // The environment label is optional and stays empty when it is absent or JSON null.
            if (doc.RootElement.TryGetProperty("environment", out var envEl))
                env = envEl.GetString() ?? "";

            if (!doc.RootElement.TryGetProperty("rows", out var rowsEl) || rowsEl.ValueKind != JsonValueKind.Array)
                return (true, env, "", rows);

            // Unparseable or empty text yields DateTime.MinValue instead of throwing. With
            // AssumeUniversal and no AdjustToUniversal, text without an offset is read as UTC and
            // returned converted to local time.
            DateTime ParseDbDateTime(string s)
            {
                if (DateTime.TryParse(
                        s,
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AssumeUniversal,
                        out var dt))
                    return dt;

                return DateTime.MinValue;
            }

            foreach (var el in rowsEl.EnumerateArray())
            {
                // TripAt is the only optional field; every other GetProperty throws if the key is
                // missing. TxId and Loads arrive as decimals and are rounded with banker's
                // rounding, so 2.5 becomes 2 and 3.5 becomes 4. PartnerCode and SupplierCompany
                // come from local values, not from the row.
                rows.Add(new RemoteSupplierWashbayTx
                {
                    TxId = (int)Math.Round(el.GetProperty("TxId").GetDecimal()),

                    TransactionUnique =
                        el.GetProperty("TransactionUnique").GetString() ?? "",

                    PartnerCode = partnerCode ?? "",

                    TripAt = ParseDbDateTime(
                        el.TryGetProperty("TripAt", out var tripEl)
                            ? (tripEl.GetString() ?? "")
                            : ""),

                    DriverName =
                        el.GetProperty("DriverName").GetString() ?? "",

                    TruckRegister =
                        el.GetProperty("TruckRegister").GetString() ?? "",

                    TrailerRegister =
                        el.GetProperty("TrailerRegister").GetString() ?? "",

                    Loads =
                        (int)Math.Round(
                            el.GetProperty("Loads").GetDecimal()),

                    TicketNo =
                        el.GetProperty("TicketNo").GetString() ?? "",

                    CustomerCode =
                        el.GetProperty("CustomerCode").GetString() ?? "",

                    CustomerCompany =
                        el.GetProperty("CustomerCompany").GetString() ?? "",

                    SupplierLocationCode =
                        el.GetProperty("SupplierLocationCode").GetString() ?? "",

                    SupplierLocationName =
                        el.GetProperty("SupplierLocationName").GetString() ?? "",

                    CustomerLocationCode =
                        el.GetProperty("CustomerLocationCode").GetString() ?? "",

                    CustomerLocationName =
                        el.GetProperty("CustomerLocationName").GetString() ?? "",

                    SupplierCompany =
                        localCompanyName??"",

                    BranchCode =
                        el.GetProperty("BranchCode").GetString() ?? "",

                    Mode =
                        el.GetProperty("Mode").GetString() ?? "",

                    Quantity =
                        el.GetProperty("Quantity").GetDecimal(),

                    WashPrice =
                        el.GetProperty("WashPrice").GetDecimal(),
                    Amount =
                        el.GetProperty("Amount").GetDecimal()
                });
            }

            return (true, env, "", rows);
        }
    }
}
