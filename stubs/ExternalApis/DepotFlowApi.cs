// Stand-in for the DepotFlow fuel-order API of api.depotflow.co.za ("ExternalApis:DepotFlow") that
// DepotFlowService calls with a Bearer key. Depots are read from "DepotFlow/depots" (items {"id",
// "name"}), put in the Store by the person or test running it; orders for a known depot are kept in
// "DepotFlow/orders" and answered with a new order number and a one-time PIN; cancelling marks a
// stored open order cancelled and refuses any other. An order is read back by its number with the
// fields Depot Flow shows for it ({"order_number", "status", "customer_reference", "litres_dispensed",
// "pump_price_per_litre", "total_charged", "odometer_reading", "pump_completion_at"}).
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace ExternalApis;

public class DepotFlowApi : IStubApi
{
    public void Map(IEndpointRouteBuilder app)
    {
        app.MapGet("/DepotFlow/depots", (HttpRequest request, Store store) =>
            Authorized(request) ? Results.Json(new JsonObject { ["data"] = new JsonArray(store.List("DepotFlow/depots").Select(d => (JsonNode)d.DeepClone()).ToArray()) }) : Error(401, "UNAUTHORIZED", "Missing API key"));

        app.MapPost("/DepotFlow/orders", async (HttpRequest request, Store store) =>
        {
            if (!Authorized(request)) return Error(401, "UNAUTHORIZED", "Missing API key");
            var body = await JsonNode.ParseAsync(request.Body) as JsonObject ?? new JsonObject();
            var depotId = body["depot_id"]?.ToString();
            if (!store.List("DepotFlow/depots").Any(d => d["id"]?.ToString() == depotId)) return Error(422, "DEPOT_NOT_FOUND", $"Depot {depotId} does not exist");
            var order = store.Add("DepotFlow/orders", new JsonObject { ["request"] = body, ["status"] = "OPEN", ["otp"] = RandomNumberGenerator.GetInt32(100000, 1000000).ToString() });
            order["order_number"] = "DF" + order["id"]!.GetValue<int>().ToString("D6");
            return Results.Json(new JsonObject { ["order_number"] = order["order_number"]!.ToString(), ["otp"] = order["otp"]!.ToString() }, statusCode: 201);
        });

        app.MapGet("/DepotFlow/orders/{orderNumber}", (string orderNumber, HttpRequest request, Store store) =>
        {
            if (!Authorized(request)) return Error(401, "UNAUTHORIZED", "Missing API key");
            var order = store.List("DepotFlow/orders").LastOrDefault(o => o["order_number"]?.ToString() == orderNumber);
            return order == null ? Error(404, "ORDER_NOT_FOUND", "Order not found") : Results.Json(new JsonObject { ["data"] = order.DeepClone() });
        });

        app.MapPost("/DepotFlow/orders/{orderNumber}/cancel", (string orderNumber, HttpRequest request, Store store) =>
        {
            if (!Authorized(request)) return Error(401, "UNAUTHORIZED", "Missing API key");
            var order = store.List("DepotFlow/orders").FirstOrDefault(o => o["order_number"]?.ToString() == orderNumber);
            if (order == null) return Error(404, "ORDER_NOT_FOUND", "Order not found");
            if (order["status"]?.ToString() != "OPEN") return Error(409, "ORDER_NOT_OPEN", "Order is not open");
            order["status"] = "CANCELLED";
            return Results.Json(new JsonObject { ["order_number"] = orderNumber, ["status"] = "CANCELLED" });
        });
    }

    private static bool Authorized(HttpRequest request) => request.Headers.Authorization.ToString().StartsWith("Bearer ") && request.Headers.Authorization.ToString().Length > 7;

    private static IResult Error(int status, string code, string message) =>
        Results.Json(new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } }, statusCode: status);
}
