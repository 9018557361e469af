// Stand-in for the FuelU 2.0 API of api.fuelu2.com ("ExternalApis:FuelU2") that FuelU2Service calls.
// Logins are checked against "FuelU2/accounts" (items {"email", "password", "customerId",
// "customerName"}) and depots and products read from "FuelU2/depots" (items {"id", "name", "prices":
// [{"productId", "price"}], "customerPrice"}) and "FuelU2/products" (items {"id", "number", "name"}), all
// put in the Store by the person or test running it. Drivers and vehicles registered through the API
// are kept in "FuelU2/drivers" and "FuelU2/vehicles"; an order naming an unknown driver, vehicle or
// depot is refused, others are kept in "FuelU2/orders" (orderStatus 1, open) with an OTP. A fill is
// recorded by setting "orderStatus" 2, "actualFillAmount", "actualFillDate", "productId" and
// "odometerReading" on the stored order; GET /Orders/{id} answers with it and its depot's prices.
using System.Text.Json.Nodes;

namespace ExternalApis;

public class FuelU2Api : IStubApi
{
    public void Map(IEndpointRouteBuilder app)
    {
        app.MapPost("/FuelU2/Users/login", async (HttpRequest request, Store store) =>
        {
            var form = await request.ReadFormAsync();
            var account = store.List("FuelU2/accounts").LastOrDefault(a =>
                string.Equals(a["email"]?.ToString(), form["Email"].ToString(), StringComparison.OrdinalIgnoreCase)
                && a["password"]?.ToString() == form["Password"].ToString());
            if (account == null) return Results.Json(new JsonObject { ["message"] = "Invalid email or password." }, statusCode: 401);
            var session = store.Add("FuelU2/sessions", new JsonObject { ["email"] = account["email"]!.ToString(), ["token"] = Guid.NewGuid().ToString("N") });
            return Results.Json(new JsonObject
            {
                ["token"] = session["token"]!.ToString(),
                ["customerId"] = account["customerId"]?.ToString(),
                ["customerName"] = account["customerName"]?.ToString()
            });
        });

        app.MapGet("/FuelU2/SupplierDepots/maps", (HttpRequest request, Store store) =>
            !Authorized(request, store) ? Results.Unauthorized()
                : Results.Json(new JsonArray(store.List("FuelU2/depots").Select(d => (JsonNode)new JsonObject { ["id"] = d["id"]?.ToString(), ["name"] = d["name"]?.ToString() }).ToArray())));

        app.MapGet("/FuelU2/Products", (HttpRequest request, Store store) =>
            !Authorized(request, store) ? Results.Unauthorized()
                : Results.Json(new JsonArray(store.List("FuelU2/products").Select(p => (JsonNode)new JsonObject { ["id"] = p["id"]?.ToString(), ["number"] = p["number"]?.ToString(), ["name"] = p["name"]?.ToString() }).ToArray())));

        app.MapPost("/FuelU2/Drivers", (HttpRequest request, Store store) =>
        {
            if (!Authorized(request, store)) return Results.Unauthorized();
            var name = request.Query["FirstName"].ToString();
            if (string.IsNullOrWhiteSpace(name)) return Results.Json(new JsonObject { ["errors"] = new JsonObject { ["FirstName"] = new JsonArray("The FirstName field is required.") } }, statusCode: 400);
            var driver = store.Add("FuelU2/drivers", new JsonObject { ["guid"] = Guid.NewGuid().ToString(), ["firstName"] = name, ["mobileNumber"] = request.Query["MobileNumber"].ToString() });
            return Results.Json(new JsonObject { ["id"] = driver["guid"]!.ToString() });
        });

        app.MapPost("/FuelU2/Vehicles", (HttpRequest request, Store store) =>
        {
            if (!Authorized(request, store)) return Results.Unauthorized();
            var reg = request.Query["RegistrationNumber"].ToString();
            if (string.IsNullOrWhiteSpace(reg)) return Results.Json(new JsonObject { ["errors"] = new JsonObject { ["RegistrationNumber"] = new JsonArray("The RegistrationNumber field is required.") } }, statusCode: 400);
            var vehicle = store.Add("FuelU2/vehicles", new JsonObject { ["guid"] = Guid.NewGuid().ToString(), ["registrationNumber"] = reg, ["capacity"] = int.TryParse(request.Query["Capacity"], out var c) ? c : 0 });
            return Results.Json(new JsonObject { ["id"] = vehicle["guid"]!.ToString() });
        });

        app.MapPost("/FuelU2/Orders", async (HttpRequest request, Store store) =>
        {
            if (!Authorized(request, store)) return Results.Unauthorized();
            var body = await JsonNode.ParseAsync(request.Body) as JsonObject ?? new JsonObject();
            var errors = new JsonObject();
            if (!store.List("FuelU2/drivers").Any(d => d["guid"]?.ToString() == body["driverId"]?.ToString())) errors["DriverId"] = new JsonArray("Driver not found.");
            if (!store.List("FuelU2/vehicles").Any(v => v["guid"]?.ToString() == body["vehicleId"]?.ToString())) errors["VehicleId"] = new JsonArray("Vehicle not found.");
            if (!store.List("FuelU2/depots").Any(d => d["id"]?.ToString() == body["supplierDepotId"]?.ToString())) errors["SupplierDepotId"] = new JsonArray("Supplier depot not found.");
            if (errors.Count > 0) return Results.Json(new JsonObject { ["title"] = "One or more validation errors occurred.", ["errors"] = errors }, statusCode: 400);

            var order = store.Add("FuelU2/orders", new JsonObject { ["request"] = body.DeepClone(), ["orderStatus"] = 1 });
            var id = 50000 + order["id"]!.GetValue<int>();
            order["orderId"] = id;
            order["otp"] = (100000 + id * 7919 % 900000).ToString();
            return Results.Json(new JsonObject { ["orderId"] = id, ["otp"] = order["otp"]!.ToString() });
        });

        app.MapPost("/FuelU2/Orders/cancel", async (HttpRequest request, Store store) =>
        {
            if (!Authorized(request, store)) return Results.Unauthorized();
            var body = await JsonNode.ParseAsync(request.Body) as JsonObject ?? new JsonObject();
            var order = Find(store, body["orderId"]?.ToString());
            if (order == null) return Results.Json(new JsonObject { ["message"] = "Order not found." }, statusCode: 404);
            if (order["orderStatus"]?.GetValue<int>() == 7) return Results.Json(new JsonObject { ["message"] = "Order already cancelled." }, statusCode: 400);
            if (order["orderStatus"]?.GetValue<int>() != 1) return Results.Json(new JsonObject { ["message"] = "Only open orders can be cancelled." }, statusCode: 400);
            order["orderStatus"] = 7;
            order["cancelReason"] = body["reason"]?.ToString();
            return Results.Json(new JsonObject { ["orderId"] = order["orderId"]!.GetValue<int>(), ["orderStatus"] = 7 });
        });

        app.MapGet("/FuelU2/Orders/{orderId}", (string orderId, HttpRequest request, Store store) =>
        {
            if (!Authorized(request, store)) return Results.Unauthorized();
            var order = Find(store, orderId);
            if (order == null) return Results.Json(new JsonObject { ["message"] = "Order not found." }, statusCode: 404);
            var depot = store.List("FuelU2/depots").FirstOrDefault(d => d["id"]?.ToString() == order["request"]?["supplierDepotId"]?.ToString());
            return Results.Json(new JsonObject
            {
                ["orderId"] = order["orderId"]!.GetValue<int>(),
                ["orderStatus"] = order["orderStatus"]?.GetValue<int>() ?? 1,
                ["referenceCustomer"] = order["request"]?["pastelReference"]?.ToString(),
                ["actualFillAmount"] = order["actualFillAmount"]?.DeepClone(),
                ["actualFillDate"] = order["actualFillDate"]?.ToString(),
                ["odometerReading"] = order["odometerReading"]?.DeepClone(),
                ["product"] = new JsonObject { ["id"] = order["productId"]?.ToString() },
                ["supplierDepot"] = depot == null ? null : new JsonObject
                {
                    ["id"] = depot["id"]?.ToString(),
                    ["prices"] = depot["prices"]?.DeepClone() ?? new JsonArray(),
                    ["customerPrice"] = depot["customerPrice"]?.DeepClone()
                }
            });
        });
    }

    private static JsonObject? Find(Store store, string? orderId) =>
        store.List("FuelU2/orders").FirstOrDefault(o => o["orderId"]?.ToString() == orderId);

    private static bool Authorized(HttpRequest request, Store store)
    {
        var header = request.Headers.Authorization.ToString();
        var token = header.StartsWith("Bearer ") ? header["Bearer ".Length..] : "";
        return token.Length > 0 && store.List("FuelU2/sessions").Any(s => s["token"]?.ToString() == token);
    }
}
