// Stand-in for the Tungsten fuel-vendor API of api.tungsten.co.za ("ExternalApis:Tungsten") that
// TungstenService calls. A token is issued for any non-blank username and kept in "Tungsten/tokens";
// the other calls need one of those tokens. Vendor sites are read from "Tungsten/sites" (items {"ID",
// "SiteName", "stid"}, put in the Store by the person or test running it); orders are kept in
// "Tungsten/orders" with a cardless code made from their number, and a cancel marks a stored open order.
// The same API, as hosted for the fuel-provider pull and the depot site sync ("ExternalApis:KeyFleet"),
// answers under "/KeyFleet" from the same buckets; its fuel transactions are read from
// "Tungsten/transactions" (items as Tungsten shows them, with the "stid" of the account they belong to).
using System.Text.Json.Nodes;

namespace ExternalApis;

public class TungstenApi : IStubApi
{
    public void Map(IEndpointRouteBuilder app)
    {
        Map(app, "/Tungsten");
        Map(app, "/KeyFleet");
    }

    private static void Map(IEndpointRouteBuilder app, string prefix)
    {
        app.MapPost(prefix + "/Auth/GenerateToken", async (HttpRequest request, Store store) =>
        {
            var body = await JsonNode.ParseAsync(request.Body) as JsonObject ?? new JsonObject();
            var username = (body["username"] ?? body["UserName"])?.ToString();
            if (string.IsNullOrWhiteSpace(username)) return Results.Json(new JsonObject { ["Message"] = "Invalid credentials" }, statusCode: 401);
            var token = store.Add("Tungsten/tokens", new JsonObject { ["username"] = username, ["token"] = Guid.NewGuid().ToString("N") });
            return Results.Json(new JsonObject { ["Token"] = token["token"]!.ToString() });
        });

        app.MapGet(prefix + "/FuelVendor/GetFuelVendorSites", (HttpRequest request, Store store) =>
        {
            if (!Authorized(request, store)) return Results.Unauthorized();
            var stid = request.Query["stid"].ToString();
            return Results.Json(new JsonArray(store.List("Tungsten/sites")
                .Where(s => s["stid"] == null || s["stid"]!.ToString() == stid)
                .Select(s => (JsonNode)new JsonObject { ["ID"] = s["ID"]?.DeepClone(), ["SiteName"] = s["SiteName"]?.ToString() }).ToArray()));
        });

        app.MapPost(prefix + "/FuelOrder/CreateFuelOrder", async (HttpRequest request, Store store) =>
        {
            if (!Authorized(request, store)) return Results.Unauthorized();
            var body = await JsonNode.ParseAsync(request.Body) as JsonObject ?? new JsonObject();
            if (string.IsNullOrWhiteSpace(body["RegisterationNo"]?.ToString()))
                return Results.Json(new JsonObject { ["Message"] = "RegisterationNo is required" }, statusCode: 400);
            var order = store.Add("Tungsten/orders", new JsonObject { ["request"] = body, ["status"] = "OPEN" });
            var code = 700000 + order["id"]!.GetValue<int>();
            order["CardlessCode"] = code;
            return Results.Json(new JsonObject { ["Message"] = "Fuel order created", ["CardlessCode"] = code.ToString() });
        });

        app.MapPost(prefix + "/FuelOrder/CancelFuelOrder", async (HttpRequest request, Store store) =>
        {
            if (!Authorized(request, store)) return Results.Unauthorized();
            var body = await JsonNode.ParseAsync(request.Body) as JsonObject ?? new JsonObject();
            var code = body["CardlessCode"]?.ToString();
            var order = store.List("Tungsten/orders").FirstOrDefault(o => o["CardlessCode"]?.ToString() == code);
            if (order == null || order["status"]?.ToString() != "OPEN")
                return Results.Json(new JsonObject { ["Success"] = false, ["Message"] = "No open order with cardless code " + code });
            order["status"] = "CANCELLED";
            return Results.Json(new JsonObject { ["Success"] = true, ["Message"] = "Fuel order " + code + " cancelled" });
        });

        app.MapGet(prefix + "/Fuel/GetFuelTransactions", (HttpRequest request, Store store) =>
        {
            if (!Authorized(request, store)) return Results.Unauthorized();
            var stid = request.Query["stid"].ToString();
            return Results.Json(new JsonArray(store.List("Tungsten/transactions")
                .Where(t => t["stid"] == null || t["stid"]!.ToString() == stid).Select(t => (JsonNode)t.DeepClone()).ToArray()));
        });
    }

    private static bool Authorized(HttpRequest request, Store store)
    {
        var header = request.Headers.Authorization.ToString();
        var token = header.StartsWith("Bearer ") ? header["Bearer ".Length..] : "";
        return token.Length > 0 && store.List("Tungsten/tokens").Any(t => t["token"]?.ToString() == token);
    }
}
