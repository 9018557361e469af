// Stand-in for the Diesel RPS virtual-card API of dieselrps.fueltronic.co.za/api/v1 ("ExternalApis:Rps")
// that RpsService calls. Depots are read from "Rps/depots" (items {"id", "name"}, put in the Store by
// the person or test running it); orders are kept in "Rps/orders" with an RPS id and order number, and
// a cancel (PATCH) marks a stored open order cancelled and refuses any other. An order is "closed" once
// the depot's dispensing for it is in "Rps/transactions" (items {"order_id", "id", "volume_dispensed_litres",
// "cents_per_litre", "amount_in_cents", "odometer_recorded", "dispensed_at"}), put in the Store by the
// person or test running it; GET /orders/{id} answers the order with it, as the invoice pull reads it.
using System.Text.Json.Nodes;

namespace ExternalApis;

public class RpsApi : IStubApi
{
    public void Map(IEndpointRouteBuilder app)
    {
        app.MapGet("/Rps/depots", (Store store) =>
            Results.Json(new JsonObject { ["data"] = new JsonArray(store.List("Rps/depots").Select(d => (JsonNode)new JsonObject { ["id"] = d["id"]?.DeepClone(), ["name"] = d["name"]?.ToString() }).ToArray()) }));

        app.MapPost("/Rps/orders", async (HttpRequest request, Store store) =>
        {
            var body = await JsonNode.ParseAsync(request.Body) as JsonObject ?? new JsonObject();
            if (string.IsNullOrWhiteSpace(body["account_number"]?.ToString()))
                return Results.Json(new JsonObject { ["message"] = "account_number is required" }, statusCode: 422);
            var order = store.Add("Rps/orders", new JsonObject { ["request"] = body, ["status"] = "open", ["updated_at"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") });
            var id = order["id"]!.GetValue<int>();
            order["order_number"] = "RPS" + id.ToString("D6");
            return Results.Json(new JsonObject
            {
                ["data"] = new JsonObject { ["id"] = id, ["order_number"] = order["order_number"]!.ToString(), ["reference_number"] = body["reference_number"]?.ToString() }
            }, statusCode: 201);
        });

        app.MapGet("/Rps/orders/{id:int}", (int id, Store store) =>
        {
            var order = store.List("Rps/orders").FirstOrDefault(o => o["id"]?.GetValue<int>() == id);
            if (order == null) return Results.Json(new JsonObject { ["message"] = "Order not found" }, statusCode: 404);
            var tx = store.List("Rps/transactions").LastOrDefault(t => t["order_id"]?.ToString() == id.ToString());
            var data = new JsonObject { ["id"] = id, ["order_number"] = order["order_number"]?.ToString(), ["updated_at"] = order["updated_at"]?.ToString() };
            data["status"] = order["status"]?.ToString() == "open" && tx != null ? "closed" : order["status"]?.ToString();
            if (tx != null) data["transaction"] = tx.DeepClone();
            return Results.Json(new JsonObject { ["data"] = data });
        });

        app.MapMethods("/Rps/orders/{id:int}/cancel", new[] { "PATCH" }, (int id, Store store) =>
        {
            var order = store.List("Rps/orders").FirstOrDefault(o => o["id"]?.GetValue<int>() == id);
            if (order == null) return Results.Json(new JsonObject { ["message"] = "Order not found" }, statusCode: 404);
            if (order["status"]?.ToString() != "open") return Results.Json(new JsonObject { ["message"] = "Order is not open" }, statusCode: 409);
            order["status"] = "cancelled";
            order["updated_at"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            return Results.Json(new JsonObject { ["data"] = new JsonObject { ["id"] = id, ["status"] = "cancelled" } });
        });
    }
}
