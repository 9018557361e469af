// Stand-in for the TDN diesel-order API of api.tdn.co.za ("ExternalApis:Tdn") that TdnService calls.
// A client-credentials token is issued for any non-blank client id and kept in "Tdn/tokens"; the other
// calls need one. Depots are read from "Tdn/depots" (items {"entityId", "name", "hasStock"}, put in the
// Store by the person or test running it). Vehicles and drivers registered through the API are kept in
// "Tdn/vehicles" and "Tdn/drivers"; an order naming a vehicle or driver id that isn't registered is
// refused with "Vehicle not found" / "Driver not found", others are kept in "Tdn/orders".
using System.Text.Json.Nodes;

namespace ExternalApis;

public class TdnApi : IStubApi
{
    public void Map(IEndpointRouteBuilder app)
    {
        app.MapPost("/Tdn/token", async (HttpRequest request, Store store) =>
        {
            var form = await request.ReadFormAsync();
            if (form["grant_type"] != "client_credentials" || string.IsNullOrWhiteSpace(form["client_id"]))
                return Results.Json(new JsonObject { ["error"] = "invalid_client" }, statusCode: 401);
            var token = store.Add("Tdn/tokens", new JsonObject { ["client_id"] = form["client_id"].ToString(), ["access_token"] = Guid.NewGuid().ToString("N") });
            return Results.Json(new JsonObject { ["access_token"] = token["access_token"]!.ToString(), ["token_type"] = "Bearer", ["expires_in"] = 3600 });
        });

        app.MapGet("/Tdn/depots", (HttpRequest request, Store store) =>
            !Authorized(request, store) ? Results.Unauthorized()
                : Results.Json(new JsonObject { ["depots"] = new JsonArray(store.List("Tdn/depots").Select(d => (JsonNode)d.DeepClone()).ToArray()) }));

        app.MapPost("/Tdn/vehicles", (HttpRequest request, Store store) => Register(request, store, "Tdn/vehicles", "registrationNo", "veh-"));
        app.MapPost("/Tdn/drivers", (HttpRequest request, Store store) => Register(request, store, "Tdn/drivers", "employeeCode", "drv-"));

        app.MapPost("/Tdn/orders", async (HttpRequest request, Store store) =>
        {
            if (!Authorized(request, store)) return Results.Unauthorized();
            var body = await JsonNode.ParseAsync(request.Body) as JsonObject ?? new JsonObject();
            var errors = new List<string>();
            if (!store.List("Tdn/vehicles").Any(v => v["entityId"]?.ToString() == body["vehicleId"]?.ToString())) errors.Add("Vehicle not found");
            if (!store.List("Tdn/drivers").Any(d => d["entityId"]?.ToString() == body["driverId"]?.ToString())) errors.Add("Driver not found");
            if (errors.Count > 0) return Results.Json(new JsonObject { ["message"] = string.Join("; ", errors) }, statusCode: 400);

            var order = store.Add("Tdn/orders", new JsonObject { ["request"] = body, ["status"] = "OPEN" });
            var id = order["id"]!.GetValue<int>();
            order["orderId"] = "ord-" + id;
            order["orderNumber"] = "TDN" + id.ToString("D6");
            order["otp"] = (100000 + id * 7919 % 900000).ToString();
            return Results.Json(new JsonObject { ["orderId"] = order["orderId"]!.ToString(), ["orderNumber"] = order["orderNumber"]!.ToString(), ["otp"] = order["otp"]!.ToString() });
        });

        app.MapPost("/Tdn/orders/{orderId}/cancel", (string orderId, HttpRequest request, Store store) =>
        {
            if (!Authorized(request, store)) return Results.Unauthorized();
            var order = store.List("Tdn/orders").FirstOrDefault(o => o["orderId"]?.ToString() == orderId || o["orderNumber"]?.ToString() == orderId);
            if (order == null) return Results.Json(new JsonObject { ["message"] = "Order not found" }, statusCode: 404);
            if (order["status"]?.ToString() != "OPEN") return Results.Json(new JsonObject { ["message"] = "Order is not open" }, statusCode: 409);
            order["status"] = "CANCELLED";
            return Results.Json(new JsonObject { ["orderId"] = order["orderId"]!.ToString(), ["status"] = "CANCELLED" });
        });
    }

    private static async Task<IResult> Register(HttpRequest request, Store store, string bucket, string keyField, string idPrefix)
    {
        if (!Authorized(request, store)) return Results.Unauthorized();
        var body = await JsonNode.ParseAsync(request.Body) as JsonObject ?? new JsonObject();
        if (string.IsNullOrWhiteSpace(body[keyField]?.ToString())) return Results.Json(new JsonObject { ["message"] = keyField + " is required" }, statusCode: 400);
        var item = store.Add(bucket, new JsonObject { ["request"] = body });
        item["entityId"] = idPrefix + item["id"]!.GetValue<int>();
        return Results.Json(new JsonObject { ["id"] = item["entityId"]!.ToString() }, statusCode: 201);
    }

    private static bool Authorized(HttpRequest request, Store store)
    {
        var header = request.Headers.Authorization.ToString();
        var token = header.StartsWith("Bearer ") ? header["Bearer ".Length..] : "";
        return token.Length > 0 && store.List("Tdn/tokens").Any(t => t["access_token"]?.ToString() == token);
    }
}
