// Stand-in for the Depot Flow fuel order API (api.depotflow.co.za) that the Depot Flow invoice pull
// reads orders from. API keys live in the bucket "DepotFlow/accounts" (items {"api_key"}) and orders
// in "DepotFlow/orders" (items as Depot Flow shows them: {"order_number", "status",
// "customer_reference", "litres_dispensed", "pump_price_per_litre", "total_charged",
// "odometer_reading", "pump_completion_at"}), both put in the Store by the person or test running it.
using System.Text.Json.Nodes;

namespace ExternalApis;

public class DepotFlowApi : IStubApi
{
    public void Map(IEndpointRouteBuilder app)
    {
        app.MapGet("/DepotFlow/orders/{orderRef}", (string orderRef, HttpRequest request, Store store) =>
        {
            var key = request.Headers.Authorization.ToString().Replace("Bearer ", "");
            if (!store.List("DepotFlow/accounts").Any(a => a["api_key"]?.ToString() == key))
                return Results.Json(new JsonObject { ["message"] = "Invalid API key." }, statusCode: 401);
            var order = store.List("DepotFlow/orders").LastOrDefault(o => o["order_number"]?.ToString() == orderRef);
            return order == null
                ? Results.Json(new JsonObject { ["message"] = $"Order {orderRef} not found." }, statusCode: 404)
                : Results.Json(new JsonObject { ["data"] = order.DeepClone() });
        });
    }
}
