// Stand-in for the Depot Flow fuel order API (api.depotflow.co.za) that DepotFlowService and the Depot
// Flow invoice pull call. API keys live in the bucket "DepotFlow/accounts" (items {"api_key"}) and
// depots in "DepotFlow/depots" (items {"id", "name"}), put in the Store by the person or test running
// it. Orders live in "DepotFlow/orders" (items as Depot Flow shows them: {"order_number", "status",
// "customer_reference", "litres_dispensed", "pump_price_per_litre", "total_charged",
// "odometer_reading", "pump_completion_at"}): put there by hand, or placed through POST /orders for a
// known depot (answered with a new order number and a one-time PIN); cancelling marks a stored open
// order cancelled and refuses any other.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace ExternalApis;

public class DepotFlowApi : IStubApi
{
    public void Map(IEndpointRouteBuilder app)
    {
        app.MapGet("/DepotFlow/orders/{orderRef}", (string orderRef, HttpRequest request, Store store) =>
        {
            if (!Authorized(request, store))
                return Results.Json(new JsonObject { ["message"] = "Invalid API key." }, statusCode: 401);
            var order = store.List("DepotFlow/orders").LastOrDefault(o => o["order_number"]?.ToString() == orderRef);
            return order == null
                ? Results.Json(new JsonObject { ["message"] = $"Order {orderRef} not found." }, statusCode: 404)
                : Results.Json(new JsonObject { ["data"] = order.DeepClone() });
        });

        app.MapGet("/DepotFlow/depots", (HttpRequest request, Store store) =>
            Authorized(request, store) ? Results.Json(new JsonObject { ["data"] = new JsonArray(store.List("DepotFlow/depots").Select(d => (JsonNode)d.DeepClone()).ToArray()) }) : Error(401, "UNAUTHORIZED", "Invalid API key."));

        app.MapPost("/DepotFlow/orders", async (HttpRequest request, Store store) =>
        {
            if (!Authorized(request, store)) return Error(401, "UNAUTHORIZED", "Invalid API key.");
            var body = await JsonNode.ParseAsync(request.Body) as JsonObject ?? new JsonObject();
            var depotId = body["depot_id"]?.ToString();
            if (!store.List("DepotFlow/depots").Any(d => d["id"]?.ToString() == depotId)) return Error(422, "DEPOT_NOT_FOUND", $"Depot {depotId} does not exist");
            var order = store.Add("DepotFlow/orders", new JsonObject
            {
                ["request"] = body, ["status"] = "OPEN", ["customer_reference"] = body["order_number"]?.ToString(),
                ["otp"] = RandomNumberGenerator.GetInt32(100000, 1000000).ToString()
            });
            order["order_number"] = "DF" + order["id"]!.GetValue<int>().ToString("D6");
            return Results.Json(new JsonObject { ["order_number"] = order["order_number"]!.ToString(), ["otp"] = order["otp"]!.ToString() }, statusCode: 201);
        });

        app.MapPost("/DepotFlow/orders/{orderNumber}/cancel", (string orderNumber, HttpRequest request, Store store) =>
        {
            if (!Authorized(request, store)) return Error(401, "UNAUTHORIZED", "Invalid API key.");
            var order = store.List("DepotFlow/orders").LastOrDefault(o => o["order_number"]?.ToString() == orderNumber);
            if (order == null) return Error(404, "ORDER_NOT_FOUND", "Order not found");
            if (order["status"]?.ToString() != "OPEN") return Error(409, "ORDER_NOT_OPEN", "Order is not open");
            order["status"] = "CANCELLED";
            return Results.Json(new JsonObject { ["order_number"] = orderNumber, ["status"] = "CANCELLED" });
        });
    }

    private static bool Authorized(HttpRequest request, Store store)
    {
        var key = request.Headers.Authorization.ToString().Replace("Bearer ", "");
        return store.List("DepotFlow/accounts").Any(a => a["api_key"]?.ToString() == key);
    }

    private static IResult Error(int status, string code, string message) =>
        Results.Json(new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } }, statusCode: status);
}
