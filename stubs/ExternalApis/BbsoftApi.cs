// Stand-in for the BBSoft fuel-order API that BbsoftService calls with an X-API-KEY header (its base URL
// is the apiservers row apino = 9, e.g. "<stubs url>/Bbsoft"). The product catalog is read from
// "Bbsoft/products" (items {"id", "product_code", "product_description"}), put in the Store by the
// person or test running it. Vehicles registered per account are kept in "Bbsoft/vehicles"; an order
// for a vehicle the account hasn't registered is refused the way BBSoft does, other orders are kept in
// "Bbsoft/orders" and answered with their id; cancelling marks a stored open order cancelled.
using System.Text.Json.Nodes;

namespace ExternalApis;

public class BbsoftApi : IStubApi
{
    public void Map(IEndpointRouteBuilder app)
    {
        app.MapGet("/Bbsoft/Product", (HttpRequest request, Store store) =>
            Authorized(request) ? Results.Json(new JsonArray(store.List("Bbsoft/products").Select(p => (JsonNode)p.DeepClone()).ToArray())) : Results.Text("Invalid API key", statusCode: 401));

        app.MapPost("/Bbsoft/CellVehicles/vehicles/{account}/{regNo}/{driver}", (string account, string regNo, string driver, HttpRequest request, Store store) =>
        {
            if (!Authorized(request)) return Results.Text("Invalid API key", statusCode: 401);
            var vehicle = store.Add("Bbsoft/vehicles", new JsonObject { ["account"] = account, ["regNo"] = regNo, ["driver"] = driver });
            return Results.Json(new JsonObject { ["id"] = vehicle["id"]!.GetValue<int>() });
        });

        app.MapPost("/Bbsoft/FuelOrder/createorder/{product}/{account}/{regNo}/{driver}/{orderNumber}/{reference}/{litres}/{autoCancel}",
            (string product, string account, string regNo, string driver, string orderNumber, string reference, string litres, string autoCancel, HttpRequest request, Store store) =>
        {
            if (!Authorized(request)) return Results.Text("Invalid API key", statusCode: 401);
            if (!store.List("Bbsoft/vehicles").Any(v => v["account"]?.ToString() == account && v["regNo"]?.ToString() == regNo))
                return Results.Text("Vehicle Registartion does not exist", statusCode: 404);
            var order = store.Add("Bbsoft/orders", new JsonObject
            {
                ["product"] = product, ["account"] = account, ["regNo"] = regNo, ["driver"] = driver, ["orderNumber"] = orderNumber,
                ["reference"] = reference, ["litres"] = litres, ["autoCancel"] = autoCancel, ["status"] = "OPEN"
            });
            return Results.Json(new JsonObject { ["id"] = order["id"]!.GetValue<int>() });
        });

        app.MapGet("/Bbsoft/FuelOrder/byOrdernumber/{orderNumber}", (string orderNumber, HttpRequest request, Store store) =>
            Authorized(request)
                ? Results.Json(new JsonArray(store.List("Bbsoft/orders").Where(o => o["orderNumber"]?.ToString() == orderNumber).Select(o => (JsonNode)new JsonObject { ["id"] = o["id"]!.GetValue<int>() }).ToArray()))
                : Results.Text("Invalid API key", statusCode: 401));

        app.MapPut("/Bbsoft/FuelOrder/cancelorder/{id}/{cancelDate}", (string id, string cancelDate, HttpRequest request, Store store) =>
        {
            if (!Authorized(request)) return Results.Text("Invalid API key", statusCode: 401);
            var order = store.List("Bbsoft/orders").FirstOrDefault(o => o["id"]?.ToString() == id);
            if (order == null) return Results.Text("Fuel order does not exist", statusCode: 404);
            if (order["status"]?.ToString() != "OPEN") return Results.Text("Fuel order is not open", statusCode: 409);
            order["status"] = "CANCELLED";
            order["cancelDate"] = cancelDate;
            return Results.Json(new JsonObject { ["id"] = order["id"]!.GetValue<int>(), ["status"] = "CANCELLED" });
        });
    }

    private static bool Authorized(HttpRequest request) => !string.IsNullOrWhiteSpace(request.Headers["X-API-KEY"]);
}
