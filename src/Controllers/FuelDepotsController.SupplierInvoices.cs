/*
 * Looks up a supplier by code on an external oil-marketing API, then fetches the invoice_missing
 * list for each returned supplier row, keeping entries whose INVOICECODE also exists in the local
 * diesel_depots table for that OCODE. All API calls share one HttpClient and one header set, and
 * one database connection serves every per-supplier query. ParseRows turns each JSON array
 * response into case-insensitive dictionaries that the method then indexes by field name.
 */
using System.Data;
using System.Text.Json;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Filters;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class FuelDepotsController : ControllerBase
{
    /// <summary>
    /// Resolved from the request's service provider on every access, so it works only while a
    /// request's HttpContext is set.
    /// </summary>
    private IConfiguration _config => HttpContext.RequestServices.GetRequiredService<IConfiguration>();

    [AuthorizePermission("diesel_depot.access")]
    [HttpGet("supplier-invoices/{supplierCode}")]
    public async Task<IActionResult> GetSupplierInvoices([FromRoute] string supplierCode)
    {
        // Missing settings fall back to empty strings rather than failing at this point.
        var baseUrl = _config["OilMarketingApi:BaseUrl"] ?? "";
        var email = _config["OilMarketingApi:Email"] ?? "";
        var password = _config["OilMarketingApi:Password"] ?? "";

        // These headers are added to each new request, because an HttpRequestMessage can be sent
        // only once.
        var headers = new Dictionary<string, string>
        {
            { "X-Headers-Email", email },
            { "X-Headers-Password", password },
            { "Accept", "application/json" }
        };

        var client = _httpClientFactory.CreateClient();
        var querySupplier = new HttpRequestMessage(HttpMethod.Get, $"{baseUrl}/api/get_suppliers?ocode={supplierCode}");
        foreach (var header in headers) querySupplier.Headers.Add(header.Key, header.Value);
        var querySupplierResponse = await client.SendAsync(querySupplier);

        if (!querySupplierResponse.IsSuccessStatusCode)
        {
            // Upstream failures are passed through with the upstream status code and its raw body.
            return StatusCode((int)querySupplierResponse.StatusCode, new 
            { 
                message = "Failed to fetch supplier details", 
                statusCode = querySupplierResponse.StatusCode, 
                reason = await querySupplierResponse.Content.ReadAsStringAsync() 
            });
        }

        var suppliersTask = await querySupplierResponse.Content.ReadAsStringAsync();
        var suppliers = ParseRows(suppliersTask);
        
        // First throws if the API returns an empty array; the name comes from the first row only,
        // while the loop below visits every row.
        var firstSupplier = suppliers.First()!;
        var supplierName = firstSupplier["supplierName"] as string ?? "";
        
        var queryInvoices = new HttpRequestMessage(HttpMethod.Get, $"{baseUrl}/api/invoice_details?sup_id={supplierCode}&from=01-01-2023");
        foreach (var header in headers) queryInvoices.Headers.Add(header.Key, header.Value);
        var queryInvoicesResponse = await client.SendAsync(queryInvoices);

        if (!queryInvoicesResponse.IsSuccessStatusCode)
        {
            return StatusCode((int)queryInvoicesResponse.StatusCode, new 
            { 
                message = "Failed to fetch supplier invoices", 
                statusCode = queryInvoicesResponse.StatusCode, 
                reason = await queryInvoicesResponse.Content.ReadAsStringAsync() 
            });
        }

        var allMissingInvoices = new List<object>();
        using var depotConnection = _dbConnectionFactory.CreateConnection();

        foreach (var supplierData in suppliers)
        {
            var sd = supplierData!;
            // Convert.ToInt32 accepts the long that ParseRows produces for integer JSON numbers; a
            // null ocode becomes 0.
            int oCode = Convert.ToInt32(sd["ocode"]);
            
            var queryMissing = new HttpRequestMessage(HttpMethod.Get, $"{baseUrl}/api/invoice_missing/{oCode}");
            foreach (var header in headers) queryMissing.Headers.Add(header.Key, header.Value);
            var queryMissingResponse = await client.SendAsync(queryMissing);

            // A failed call skips only this supplier row, so one failure does not fail the whole
            // response.
            if (!queryMissingResponse.IsSuccessStatusCode) continue;

            var invoicesTask = await queryMissingResponse.Content.ReadAsStringAsync();
            var missingTally = ParseRows(invoicesTask);

            var localCodesQuery = "SELECT INVOICECODE FROM diesel_depots WHERE OCODE = @OCODE";
            var localInvoices = await depotConnection.QueryAsync<int>(localCodesQuery, new { OCODE = oCode });
            var localInvoiceCodesSet = localInvoices.ToHashSet();

            // Keeps only rows whose code is present locally; for example, remote codes 101 and 102
            // with local set {102} keep just the 102 row.
            var missingLocal = missingTally
                .Where(x => localInvoiceCodesSet.Contains(Convert.ToInt32(x!["INVOICECODE"])))
                .ToList();

            if (missingLocal.Any())
            {
                allMissingInvoices.AddRange(missingLocal);
            }
        }

        return Ok(new 
        { 
            supplierData = new 
            { 
                supplierCode = supplierCode, 
                supplierName = supplierName 
            },
            missingLocalInvoices = allMissingInvoices 
        });
    }

    /// <summary>
    /// Expects a JSON array of objects; any other root kind makes EnumerateArray throw.
    /// </summary>
    private static List<IDictionary<string, object>> ParseRows(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var rows = new List<IDictionary<string, object>>();
        foreach (var item in doc.RootElement.EnumerateArray())
        {
            // Case-insensitive keys let callers read "ocode" or "supplierName" whatever casing the
            // API uses; a repeated property name keeps its last value.
            var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var prop in item.EnumerateObject())
            {
                // Integers that fit in a long become long and other numbers decimal, so 12.5
                // becomes 12.5m; nested objects and arrays stay as raw JSON text.
                row[prop.Name] = prop.Value.ValueKind switch
                {
                    JsonValueKind.String => prop.Value.GetString()!,
                    JsonValueKind.Number => prop.Value.TryGetInt64(out var l) ? (object)l : prop.Value.GetDecimal(),
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    JsonValueKind.Null => null!,
                    _ => prop.Value.GetRawText()
                };
            }
            rows.Add(row);
        }
        return rows;
    }
}
