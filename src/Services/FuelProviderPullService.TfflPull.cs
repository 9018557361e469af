/*
 * Polls the external fuel order API for open diesel orders at depots flagged for online linking,
 * and settles or cancels each local order according to the remote status. PullTfflAsync uses one
 * connection throughout, stops early if the master switch is off, reads the endpoint and
 * credentials from the apiservers row numbered 6, then fetches each candidate order by its
 * provider reference using a per-supplier key. Failures on one order are added to the shared
 * result and that order is skipped, while an unexpected error ends the loop and still reaches
 * FinalizePullRunAsync.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Dapper;
using MySqlConnector;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;

namespace Talnomex.Dashboard.Backend.Services
{
  public partial class FuelProviderPullService : IFuelProviderPullService
  {
    public async Task<FuelProviderPullResultDto> PullTfflAsync(
      string triggerType, string? triggeredBy, CancellationToken cancellationToken)
    {
      var startedAt = DateTime.Now;
      // The 6 here is the same API number used for the apiservers lookup, the fallback supplier
      // and the token resolution below.
      var result = CreateResult("TFFL", "TFFL_INVOICE_PULL", 6);
      // Holds only the decrypted account, if one is set, and is passed to FinalizePullRunAsync at
      // the end.
      var requestRefs = new List<string>();

      using var connection = OpenConnection();
      await EnsureTablesExistAsync(connection);

      // When disabled, the result from the check is returned directly, so no orders are read and
      // FinalizePullRunAsync is skipped.
      if (await CheckMasterDisabledAsync(connection, result, triggerType, triggeredBy, startedAt))
        return result;

      try
      {
        var api = await connection.QueryFirstOrDefaultAsync<dynamic>(
          "SELECT * FROM apiservers WHERE apino = 6 LIMIT 1;");

        string baseUrl = NormalizeBaseUrl(Convert.ToString(api?.apiurl ?? ""), ExternalApiUrl("Tffl", "https://tffl-api.co.za/api/external"));

        // apikey takes precedence over apipassword, and the chosen value becomes the default key
        // for suppliers without their own token.
        string apiKey = FirstNonEmpty(
          DecryptSafe(Convert.ToString(api?.apikey ?? "")),
          DecryptSafe(Convert.ToString(api?.apipassword ?? "")));
        string apiAccount = DecryptSafe(Convert.ToString(api?.apiaccount ?? ""));

        if (!string.IsNullOrWhiteSpace(apiAccount))
          requestRefs.Add(apiAccount);

        var fallbackSupplier = await ResolveFallbackSupplierAsync(connection, 6);

        // Candidates are orders at linked depots that are missing either invoice flag, are not
        // cancelled or were cancelled within the last 7 days, carry a PASTELREF or CRE_INVNO, and
        // were ordered within the last 365 days.
        const string ordersSql = @"
          SELECT d.*,
                 dd.tfflonlinelink,
                 dd.tfflsupplier
          FROM dieseltrans d
          INNER JOIN diesel_depots dd ON dd.DEPOTCODE = d.DEPOTCODE
          WHERE COALESCE(dd.tfflonlinelink, 'N') = 'Y'
            AND (COALESCE(d.SINVOICED, 'N') = 'N' OR COALESCE(d.INVOICED, 'N') = 'N')
            AND (
                COALESCE(d.CANCELORDER, 'N') != 'Y'
                OR (d.CANCELORDER = 'Y' AND d.CANCELDATE >= @RecentCancelCutoff)
            )
            AND COALESCE(NULLIF(TRIM(d.PASTELREF), ''), NULLIF(TRIM(d.CRE_INVNO), '')) IS NOT NULL
            AND d.ORDERDATE >= @Cutoff
          ORDER BY d.ODERNO ASC;";

        var orders = (await connection.QueryAsync<dynamic>(ordersSql, new
        {
          RecentCancelCutoff = DateTime.Today.AddDays(-7),
          Cutoff            = DateTime.Today.AddDays(-365)
        })).ToList();

        result.OpenOrdersChecked = orders.Count;

        foreach (var order in orders)
        {
          // Stops between orders; orders already settled stay settled, and the partial result is
          // still finalized.
          if (cancellationToken.IsCancellationRequested) break;

          int odernoValue        = Convert.ToInt32(order.ODERNO);
          // PASTELREF wins over CRE_INVNO and becomes the path key for the remote lookup.
          string providerKey     = FirstNonEmpty(
            Convert.ToString(order.PASTELREF ?? "").Trim(),
            Convert.ToString(order.CRE_INVNO ?? "").Trim());
          if (string.IsNullOrWhiteSpace(providerKey))
            continue;

          // Precedence is the depot's tfflsupplier, then the order's CRE_CODE, then the fallback
          // supplier for API 6.
          string supplierCode    = FirstNonEmpty(
            Convert.ToString(order.tfflsupplier ?? "").Trim(),
            Convert.ToString(order.CRE_CODE ?? "").Trim(),
            fallbackSupplier);
          string resolvedToken   = await ResolveSupplierTokenAsync(connection, 6, supplierCode);
          // With neither a supplier token nor a global key, an error is recorded and no request is
          // sent.
          string supplierToken   = FirstNonEmpty(resolvedToken, apiKey);
          if (string.IsNullOrWhiteSpace(supplierToken))
          {
            result.Errors.Add($"Order #{odernoValue} (TFFL '{providerKey}'): Missing TFFL x-api-key.");
            continue;
          }

          // Escaping keeps a reference that contains slashes or spaces as a single path segment.
          string remoteUrl       = $"{baseUrl}/orders/{Uri.EscapeDataString(providerKey)}";

          HttpResponseMessage? response = null;
          string json;

          try
          {
            using var request = new HttpRequestMessage(HttpMethod.Get, remoteUrl);
            request.Headers.TryAddWithoutValidation("x-api-key", supplierToken);
            request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

            response = await _httpClient.SendAsync(request, cancellationToken);
            // The body is read before the status check so that error responses can be logged,
            // truncated to 200 characters in the result.
            json     = await response.Content.ReadAsStringAsync(cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
              var msg = $"Order #{odernoValue} (TFFL '{providerKey}'): HTTP {(int)response.StatusCode} - {TruncateText(json, 200)}";
              result.Errors.Add(msg);
              await LogApiErrorAsync("tffl_api_errors", remoteUrl, "GET",
                (int)response.StatusCode, $"HTTP_{(int)response.StatusCode}", msg, null, json, triggeredBy);
              continue;
            }
          }
          catch (Exception ex)
          {
            // Network failures and cancellation during the send end up here and are logged with a
            // null status code.
            var msg = $"Order #{odernoValue} (TFFL '{providerKey}'): {ex.Message}";
            result.Errors.Add(msg);
            await LogApiErrorAsync("tffl_api_errors", remoteUrl, "GET",
              null, "EXCEPTION", msg, null, ex.ToString(), triggeredBy);
            continue;
          }
          finally { response?.Dispose(); }

          // Counted only after a successful response; json is already held as a string, so
          // disposing the response in finally does not affect parsing.
          result.FetchedCount++;

          // A body that is not valid JSON throws to the outer catch, which ends the whole run
          // rather than only this order.
          using var jsonDoc = JsonDocument.Parse(json);
          var remoteData = UnwrapDataObject(jsonDoc.RootElement);

          var status             = GetStringProp(remoteData, "status", "Status").Trim();
          // Missing litres default to 0, so a Processed order without a litres value is counted as
          // pending.
          decimal dispensedLitres  = GetDecimalProp(remoteData, "actualLitres", "actuallitres", "litresDispensed") ?? 0m;
          decimal? apiUnitCost     = GetDecimalProp(remoteData, "pricePerLiter", "pricePerLitre", "unitPrice");
          decimal? apiTotalCost    = GetDecimalProp(remoteData, "resalePrice", "totalAmount", "total");
          int? apiOdo              = GetIntProp(remoteData, "odometerReading", "odometer");
          var apiFillDate          = ParseFlexibleDate(FirstNonEmpty(
            GetStringProp(remoteData, "updatedAt", "completedAt"),
            GetStringProp(remoteData, "createdAt")));

          var remoteRefValue = FirstNonEmpty(GetStringProp(remoteData, "orderNumber", "invoiceNumber"), providerKey);

          // For example, status "processed" with 40 litres settles, "Processed" with 0 litres
          // counts as pending, and both spellings of cancelled trigger a remote cancel.
          if (status.Equals("Processed", StringComparison.OrdinalIgnoreCase) && dispensedLitres > 0m)
            await SettleDispensedOrderAsync(connection, order, result,
              providerKey: "TFFL", apiNo: 6, providerDisplayName: "TFFL Fuel Order",
              remoteRef: remoteRefValue, supplierCode: supplierCode,
              creInvNoRaw: remoteRefValue, pastelRefOverride: null,
              dispensedLitres: dispensedLitres, apiUnitCost: apiUnitCost, apiTotalCost: apiTotalCost,
              apiOdo: apiOdo, apiFillDate: apiFillDate);
          else if (status.Equals("Cancelled", StringComparison.OrdinalIgnoreCase) ||
                   status.Equals("Canceled", StringComparison.OrdinalIgnoreCase))
            await CancelOrderRemotelyAsync(connection, order, result,
              "TFFL", 6, "TFFL Fuel Order", remoteRefValue, supplierCode, status, apiFillDate);
          else
            result.PendingCount++;
        }
      }
      catch (Exception ex)
      {
        // Catches failures from the lookups, the order query and JSON parsing, and stops
        // processing any remaining orders.
        _logger.LogError(ex, "Unexpected error during TFFL pull.");
        result.Errors.Add("Unexpected TFFL pull error: " + ex.Message);
      }

      return await FinalizePullRunAsync(
        connection, result, "TFFL Fuel Order", triggerType, triggeredBy, startedAt, requestRefs);
    }
  }
}
