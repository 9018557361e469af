using System.Data;
using System.Dynamic;
using System.Globalization;
using Dapper;
using Talnomex.Dashboard.Backend.Controllers;

namespace Talnomex.Dashboard.Backend.Services;

/// <summary>
/// The order push that PushInterCompanyOrderAsync hands on to, the counterpart of
/// CancelInterCompanyOrderInternalAsync, and the TFFL order body that PushTfflOrderAsync sends.
/// </summary>
public partial class TalnoMexFmsService
{
    private async Task<JalroDexPushResult> PushInterCompanyOrderInternalAsync(dynamic order, dynamic depot, string? sourceDatabase, int hopDepth)
    {
        try
        {
            if (order == null || depot == null)
                return new JalroDexPushResult { Success = false, Message = "Order or depot not found." };

            string subCode = Convert.ToString(order.SUBCODE ?? "").Trim();
            JalroDexCredentialInfo credentials = await ResolveApiCredentialsAsync(depot, sourceDatabase, subCode);
            int localOrderNo = Convert.ToInt32(order.ODERNO);
            int targetDepot = int.TryParse(Convert.ToString(depot.stdepotcode ?? ""), out int stDepot) ? stDepot : Convert.ToInt32(order.DEPOTCODE ?? 0);

            var request = new ExternalFuelOrderRequestDto
            {
                RegNo = Convert.ToString(order.HORSEREGNO ?? "").Trim(),
                FleetNo = Convert.ToString(order.FLEETNO ?? "").Trim(),
                DepotCode = targetDepot,
                OrderLiter = Convert.ToDecimal(order.ORDERLITER ?? 0m),
                OrderDate = order.ORDERDATE != null ? Convert.ToDateTime(order.ORDERDATE) : DateTime.Today,
                DriverNumber = Convert.ToString(order.DRIVERNUMBER ?? "").Trim(),
                SubCode = credentials.MappedSubCode,
                StSubOrderNo = localOrderNo,
                ExternalOrderNo = localOrderNo.ToString(CultureInfo.InvariantCulture)
            };

            // A peer database gets the order row directly; the cancel finds it again by stsuborderno.
            if (credentials.ConnectionMode.Equals("DIRECT_DB", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(credentials.TargetDatabase))
            {
                using var connection = _dbConnectionFactory.CreateConnectionForDatabase(credentials.TargetDatabase);
                int remoteNo = await connection.ExecuteScalarAsync<int>(@"
                    INSERT INTO dieseltrans (ORDERDATE, HORSEREGNO, FLEETNO, SUBCODE, DEPOTCODE, ORDERLITER, DRIVERNUMBER, stsuborderno, externalorderno)
                    VALUES (@OrderDate, @RegNo, @FleetNo, @SubCode, @DepotCode, @OrderLiter, @DriverNumber, @StSubOrderNo, @ExternalOrderNo);
                    SELECT LAST_INSERT_ID();", request);
                return new JalroDexPushResult { Success = true, RemoteOrderNo = remoteNo.ToString(CultureInfo.InvariantCulture), Message = "Order created in peer database." };
            }

            string remoteBaseUrl = credentials.BaseUrl.TrimEnd('/');
            if (string.IsNullOrWhiteSpace(remoteBaseUrl) || string.IsNullOrWhiteSpace(credentials.ApiKey) || remoteBaseUrl.StartsWith("Direct DB", StringComparison.OrdinalIgnoreCase))
                return new JalroDexPushResult { Success = false, Message = "API configuration missing for order push" };

            return await SendSignedRequestAsync($"{remoteBaseUrl}/api/external/fuel-orders", HttpMethod.Post, request, credentials.ApiKey, credentials.ApiSecret);
        }
        catch (Exception ex)
        {
            return new JalroDexPushResult { Success = false, Message = $"Order Push Exception: {ex.Message}" };
        }
    }

    private async Task<object> BuildTfflOrderPayloadAsync(IDbConnection connection, int orderNo, string horseRegNo, decimal orderLiter)
    {
        var depot = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
            SELECT dd.tffldepot, dd.tfflfueltype, dd.DEPOTNAME FROM dieseltrans dt
            LEFT JOIN diesel_depots dd ON dt.DEPOTCODE = dd.DEPOTCODE WHERE dt.ODERNO = @OrderNo LIMIT 1", new { OrderNo = orderNo });
        IDictionary<string, object?> body = new ExpandoObject();
        body["OrderNum"] = orderNo.ToString(CultureInfo.InvariantCulture);
        body["OrderBranchId"] = Convert.ToString(depot?.tffldepot ?? depot?.DEPOTNAME ?? "").Trim();
        body["HorseRegNo"] = (horseRegNo ?? "").Trim();
        body["OrderType"] = 0;
        body["FuelCode"] = int.TryParse(Convert.ToString(depot?.tfflfueltype ?? ""), out int fuelCode) ? fuelCode : 1;
        body["OrderLiter"] = Convert.ToDouble(orderLiter > 0 ? orderLiter : 1m);
        return body;
    }
}
