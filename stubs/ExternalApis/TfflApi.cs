// Stand-in for the TFFL external orders API of tffl-api.co.za/api/external ("ExternalApis:Tffl") that
// the Melnezo controller's TFFL branch and the FMS link call. Orders posted with an x-api-key are kept
// in "Tffl/orders" and answered with their id and order number; cancelling (POST .../cancel or DELETE)
// marks a stored open order cancelled and refuses any other. Depots (GET /depots, which the depot
// screens sync) are read from "Tffl/depots" (items {"id", "name", "location"}), put in the Store by
// the person or test running it. An order is "Processed" once the depot's fill for it is in "Tffl/fills"
// (items {"orderNumber", "actualLitres", "pricePerLiter", "resalePrice", "odometerReading", "updatedAt"}),
// put in the Store the same way; GET /orders/{reference} answers the order with its fill, as the invoice
// pull reads it.
using System.Text.Json.Nodes;

namespace ExternalApis;

public class TfflApi : IStubApi
{
    public void Map(IEndpointRouteBuilder app)
    {
        app.MapPost("/Tffl/orders", async (HttpRequest request, Store store) =>
        {
            if (string.IsNullOrWhiteSpace(request.Headers["x-api-key"])) return Results.Json(new JsonObject { ["detail"] = "Invalid API key" }, statusCode: 401);
            var body = await JsonNode.ParseAsync(request.Body) as JsonObject ?? new JsonObject();
            var order = store.Add("Tffl/orders", new JsonObject { ["apiKey"] = request.Headers["x-api-key"].ToString(), ["body"] = body, ["status"] = "OPEN" });
            order["orderNumber"] = "TF" + order["id"]!.GetValue<int>().ToString("D6");
            return Results.Json(new JsonObject { ["id"] = order["id"]!.GetValue<int>(), ["orderNumber"] = order["orderNumber"]!.ToString() }, statusCode: 201);
        });

        app.MapGet("/Tffl/depots", (HttpRequest request, Store store) =>
            string.IsNullOrWhiteSpace(request.Headers["x-api-key"]) ? Results.Json(new JsonObject { ["detail"] = "Invalid API key" }, statusCode: 401)
                : Results.Json(new JsonObject { ["data"] = new JsonArray(store.List("Tffl/depots").Select(d => (JsonNode)d.DeepClone()).ToArray()) }));

        app.MapGet("/Tffl/orders/{reference}", (string reference, HttpRequest request, Store store) =>
        {
            if (string.IsNullOrWhiteSpace(request.Headers["x-api-key"])) return Results.Json(new JsonObject { ["detail"] = "Invalid API key" }, statusCode: 401);
            var order = store.List("Tffl/orders").FirstOrDefault(o => o["id"]?.ToString() == reference || o["orderNumber"]?.ToString() == reference);
            if (order == null) return Results.Json(new JsonObject { ["detail"] = "Order not found" }, statusCode: 404);
            var answer = new JsonObject { ["id"] = order["id"]!.GetValue<int>(), ["orderNumber"] = order["orderNumber"]?.ToString(), ["status"] = order["status"]?.ToString() };
            var fill = store.List("Tffl/fills").LastOrDefault(f => f["orderNumber"]?.ToString() == order["orderNumber"]?.ToString());
            if (fill != null && order["status"]?.ToString() == "OPEN")
            {
                foreach (var field in new[] { "actualLitres", "pricePerLiter", "resalePrice", "odometerReading", "updatedAt" }) answer[field] = fill[field]?.DeepClone();
                answer["status"] = "Processed";
            }
            return Results.Json(answer);
        });

        app.MapPost("/Tffl/orders/{reference}/cancel", (string reference, HttpRequest request, Store store) => Cancel(reference, request, store));
        app.MapDelete("/Tffl/orders/{reference}", (string reference, HttpRequest request, Store store) => Cancel(reference, request, store));
    }

    private static IResult Cancel(string reference, HttpRequest request, Store store)
    {
        if (string.IsNullOrWhiteSpace(request.Headers["x-api-key"])) return Results.Json(new JsonObject { ["detail"] = "Invalid API key" }, statusCode: 401);
        var order = store.List("Tffl/orders").FirstOrDefault(o => o["id"]?.ToString() == reference || o["orderNumber"]?.ToString() == reference);
        if (order == null) return Results.Json(new JsonObject { ["detail"] = "Order not found" }, statusCode: 404);
        if (order["status"]?.ToString() != "OPEN") return Results.Json(new JsonObject { ["detail"] = "Order is not open" }, statusCode: 409);
        order["status"] = "CANCELLED";
        return Results.Json(new JsonObject { ["id"] = order["id"]!.GetValue<int>(), ["status"] = "CANCELLED" });
    }
}
