// Stand-in for the TFN fuel network REST API (api.tfn.co.za) that TfnService calls. Logins live in
// the bucket "Tfn/users" (items {"username", "password", "customers": [customer numbers the login may
// use; none = any]}), depots in "Tfn/depots" ({"Number", "Title", "Products": [{"ProductCode",
// "ProductTitle"}]}), sub-account balances in "Tfn/balances" ({"CustomerNumber", "AccountBalance",
// "AccountAvailableBalance"}), pump transactions in "Tfn/transactions" (TFN transaction details
// with "CustomerNumber", "CapturedDate", "UtilisedOrders", ...) and product prices in "Tfn/prices"
// ({"ProductCode", "SupplierNumber" (the depot number, as text), "Price", "SpecificPricing": [{"Description",
// "Price", "CurrencySymbol"}]}), all put in the Store by the person or
// test running it. Vehicles ("Tfn/vehicles"), drivers ("Tfn/drivers") and orders ("Tfn/orders") are
// what the service registered; an order is refused as TFN refuses it: unknown vehicle, litres over
// the tank size, a depot that does not sell the product, or an unknown driver cellphone.
using System.Text.Json.Nodes;

namespace ExternalApis;

public class TfnApi : IStubApi
{
    public void Map(IEndpointRouteBuilder app)
    {
        app.MapPost("/Tfn/api/token", async (HttpRequest request, Store store) =>
        {
            var form = await request.ReadFormAsync();
            var user = store.List("Tfn/users").LastOrDefault(u => u["username"]?.ToString() == form["username"].ToString());
            if (form["grant_type"] != "password" || user == null || user["password"]?.ToString() != form["password"].ToString())
                return Results.Json(new JsonObject { ["error"] = "invalid_grant", ["error_description"] = "The user name or password is incorrect." }, statusCode: 400);
            var token = store.Add("Tfn/tokens", new JsonObject { ["username"] = user["username"]?.ToString(), ["token"] = Guid.NewGuid().ToString("N") });
            return Results.Json(new JsonObject { ["access_token"] = token["token"]?.ToString(), ["token_type"] = "bearer", ["expires_in"] = 3600 });
        });

        app.MapPost("/Tfn/api/Orders", async (HttpRequest request, Store store) =>
        {
            if (Refuse(request, store, "") is { } refused) return refused;
            var order = await JsonNode.ParseAsync(request.Body) as JsonObject ?? new JsonObject();
            var customer = order["CustomerNumber"]?.ToString() ?? "";
            if (Refuse(request, store, customer) is { } notLinked) return notLinked;

            foreach (var entry in (order["Entries"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            {
                var reg = entry["VehicleRegistration"]?.ToString() ?? "";
                var vehicle = Vehicles(store, customer).LastOrDefault(v => v["Registration"]?.ToString() == reg);
                if (vehicle == null)
                    return Rejected($"Vehicle {reg} was not found on customer {customer}.");
                var litres = entry["MaxAllocation"]?.GetValue<double>() ?? 0;
                if (litres > (vehicle["TankSize"]?.GetValue<int>() ?? 0))
                    return Rejected($"The order for {reg} is for more than the tank capacity of {vehicle["TankSize"]} litres.");
                var product = entry["ProductCode"]?.ToString() ?? "";
                var depot = store.List("Tfn/depots").LastOrDefault(d => d["Number"]?.ToString() == entry["SupplierNumber"]?.ToString());
                if (depot != null && !(depot["Products"] as JsonArray ?? new JsonArray()).Any(p => p?["ProductCode"]?.ToString() == product))
                    return Rejected($"Supplier {depot["Number"]} is not associated with product {product}.");
                var cell = entry["DriverCellNumber"]?.ToString() ?? "";
                if (cell != "" && !store.List("Tfn/drivers").Any(d => d["customerNumber"]?.ToString() == customer && d["Cellphone"]?.ToString() == cell))
                    return Rejected($"Driver with cellphone {cell} was not found for customer {customer}.");
            }

            var stored = store.Add("Tfn/orders", order);
            order["OrderNumber"] = $"ORD/{customer}/{stored["id"]}";
            foreach (var entry in (order["Entries"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                entry["CurrentVirtualCardNumber"] = $"70{stored["id"]!.GetValue<int>():D8}{entry["Position"]}";
            return Results.Json(new JsonObject { ["Order"] = Copy(order), ["ValidationResult"] = "Successful", ["Message"] = $"Order {order["OrderNumber"]} created." });
        });

        app.MapGet("/Tfn/api/Orders/{**orderNumber}", (string orderNumber, HttpRequest request, Store store) =>
        {
            if (Refuse(request, store, request.Query["customerNumber"]) is { } refused) return refused;
            var order = FindOrder(store, orderNumber);
            return order == null ? Results.Json(new JsonObject { ["Message"] = $"Order {Uri.UnescapeDataString(orderNumber)} was not found." }, statusCode: 404) : Results.Json(Copy(order));
        });

        app.MapPut("/Tfn/api/Orders/{**orderNumber}", async (string orderNumber, HttpRequest request, Store store) =>
        {
            if (Refuse(request, store, request.Query["customerNumber"]) is { } refused) return refused;
            var order = FindOrder(store, orderNumber);
            if (order == null) return Results.Json(new JsonObject { ["Message"] = $"Order {Uri.UnescapeDataString(orderNumber)} was not found." }, statusCode: 404);
            var changed = await JsonNode.ParseAsync(request.Body) as JsonObject ?? new JsonObject();
            foreach (var field in new[] { "CustomerReference", "Entries", "MaxAllocation", "Planned", "PlannedReasons" })
                if (changed[field] != null) order[field] = changed[field]!.DeepClone();
            return Results.Json(new JsonObject { ["Order"] = Copy(order), ["ValidationResult"] = "Successful", ["Message"] = $"Order {order["OrderNumber"]} updated." });
        });

        app.MapDelete("/Tfn/api/Orders/{**orderNumber}", (string orderNumber, HttpRequest request, Store store) =>
        {
            if (Refuse(request, store, request.Query["customerNumber"]) is { } refused) return refused;
            var order = FindOrder(store, orderNumber);
            if (order == null) return Results.Json(new JsonObject { ["Message"] = $"Order {Uri.UnescapeDataString(orderNumber)} was not found." }, statusCode: 404);
            order["IsDeleted"] = true;
            return Results.Json(new JsonObject { ["Message"] = $"Order {order["OrderNumber"]} deleted." });
        });

        app.MapGet("/Tfn/api/Depots", (HttpRequest request, Store store) =>
            Refuse(request, store, request.Query["customerNumber"]) ?? Results.Json(new JsonArray(store.List("Tfn/depots").Select(Copy).ToArray())));

        app.MapGet("/Tfn/api/Pricing", (HttpRequest request, Store store) =>
            Refuse(request, store, request.Query["customerNumber"]) ?? Results.Json(new JsonArray(store.List("Tfn/prices")
                .Where(p => p["ProductCode"]?.ToString() == request.Query["productCode"].ToString()).Select(Copy).ToArray())));

        app.MapGet("/Tfn/api/Drivers", (HttpRequest request, Store store) =>
            Refuse(request, store, request.Query["customerNumber"]) ?? Results.Json(new JsonArray(store.List("Tfn/drivers")
                .Where(d => d["customerNumber"]?.ToString() == request.Query["customerNumber"].ToString()).Select(Copy).ToArray())));

        app.MapPost("/Tfn/api/Drivers", (HttpRequest request, Store store) =>
        {
            var q = request.Query;
            if (Refuse(request, store, q["customerNumber"]) is { } refused) return refused;
            var cell = q["cellphone"].ToString().Replace(" ", "");
            if (cell == "" || q["name"].ToString() == "") return Rejected("Driver name and cellphone are required.");
            // TFN keeps South African cellphones in +27 form.
            if (cell.StartsWith("0")) cell = "+27" + cell.Substring(1);
            var driver = store.Add("Tfn/drivers", new JsonObject { ["customerNumber"] = q["customerNumber"].ToString(), ["Name"] = q["name"].ToString(), ["Surname"] = q["surname"].ToString(), ["Cellphone"] = cell });
            return Results.Json(Copy(driver));
        });

        app.MapGet("/Tfn/api/Vehicle", (HttpRequest request, Store store) =>
            Refuse(request, store, request.Query["customerNumber"]) ?? Results.Json(new JsonArray(Vehicles(store, request.Query["customerNumber"]).Select(Copy).ToArray())));

        app.MapPost("/Tfn/api/Vehicle", (HttpRequest request, Store store) =>
        {
            var q = request.Query;
            if (Refuse(request, store, q["customerNumber"]) is { } refused) return refused;
            if (Vehicles(store, q["customerNumber"]).Any(v => v["Registration"]?.ToString() == q["registration"].ToString()))
                return Rejected($"Vehicle {q["registration"]} already exists on customer {q["customerNumber"]}.");
            var vehicle = store.Add("Tfn/vehicles", new JsonObject
            {
                ["customerNumber"] = q["customerNumber"].ToString(), ["Registration"] = q["registration"].ToString(),
                ["FleetNumber"] = q["fleetNumber"].ToString(), ["TankSize"] = int.TryParse(q["tankSize"], out var t) ? t : 0, ["Status"] = 4
            });
            return Results.Json(Copy(vehicle));
        });

        app.MapPut("/Tfn/api/Vehicle", (HttpRequest request, Store store) =>
        {
            var q = request.Query;
            if (Refuse(request, store, q["customerNumber"]) is { } refused) return refused;
            var vehicle = Vehicles(store, q["customerNumber"]).LastOrDefault(v => v["Registration"]?.ToString() == q["registration"].ToString());
            if (vehicle == null) return Results.Json(new JsonObject { ["Message"] = $"Vehicle {q["registration"]} was not found on customer {q["customerNumber"]}." }, statusCode: 404);
            vehicle["TankSize"] = int.TryParse(q["tankSize"], out var t) ? t : vehicle["TankSize"]?.GetValue<int>() ?? 0;
            vehicle["Status"] = int.TryParse(q["status"], out var s) ? s : 4;
            if (q["fleetNumber"].ToString() != "") vehicle["FleetNumber"] = q["fleetNumber"].ToString();
            return Results.Json(Copy(vehicle));
        });

        app.MapGet("/Tfn/api/VirtualCardNumber", (HttpRequest request, Store store) =>
        {
            if (Refuse(request, store, request.Query["customerNumber"]) is { } refused) return refused;
            var entry = store.List("Tfn/orders").Where(o => o["CustomerNumber"]?.ToString() == request.Query["customerNumber"].ToString())
                .SelectMany(o => (o["Entries"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                .LastOrDefault(e => e["VehicleRegistration"]?.ToString() == request.Query["vehicleRegistration"].ToString());
            return entry == null ? Results.NotFound() : Results.Json(new JsonObject { ["VirtualCardNumber"] = entry["CurrentVirtualCardNumber"]?.ToString() });
        });

        app.MapGet("/Tfn/api/SubAccountBalance", (HttpRequest request, Store store) =>
        {
            if (Refuse(request, store, request.Query["customerNumber"]) is { } refused) return refused;
            var balance = store.List("Tfn/balances").LastOrDefault(b => b["CustomerNumber"]?.ToString() == request.Query["customerNumber"].ToString());
            return balance == null ? Results.Json(new JsonObject { ["Message"] = $"Customer {request.Query["customerNumber"]} has no sub-account." }, statusCode: 404) : Results.Json(Copy(balance));
        });

        // Transactions captured after the given moment, oldest first, as TFN pages them.
        app.MapGet("/Tfn/api/FetchTransactions", (HttpRequest request, Store store) =>
            Refuse(request, store, request.Query["customerNumber"]) ?? Results.Json(Transactions(store, request, utilisedOnly: false)));

        app.MapGet("/Tfn/api/TransactionsWithUtilisedOrders", (HttpRequest request, Store store) =>
            Refuse(request, store, request.Query["customerNumber"]) ?? Results.Json(Transactions(store, request, utilisedOnly: true)));

        app.MapGet("/Tfn/api/TransactionDetails", (HttpRequest request, Store store) =>
            Refuse(request, store, "") ?? Results.Json(new JsonArray(store.List("Tfn/transactions")
                .Where(t => t["TransactionID"]?.ToString() == request.Query["transactionId"].ToString()).Select(Copy).ToArray())));
    }

    /// <summary>401 without a token this stand-in issued, or for a customer the login is not linked to.</summary>
    private static IResult? Refuse(HttpRequest request, Store store, string? customer)
    {
        var auth = request.Headers.Authorization.ToString();
        var token = store.List("Tfn/tokens").LastOrDefault(t => auth == $"Bearer {t["token"]}");
        if (token == null) return Results.Json(new JsonObject { ["Message"] = "Authorization has been denied for this request." }, statusCode: 401);
        var user = store.List("Tfn/users").LastOrDefault(u => u["username"]?.ToString() == token["username"]?.ToString());
        var linked = (user?["customers"] as JsonArray)?.Select(c => c?.ToString()).ToList();
        if (!string.IsNullOrEmpty(customer) && linked is { Count: > 0 } && !linked.Contains(customer))
            return Results.Json(new JsonObject { ["Message"] = "User not linked to requested customer." }, statusCode: 401);
        return null;
    }

    private static IResult Rejected(string message) =>
        Results.Json(new JsonObject { ["ValidationResult"] = "Failed", ["Message"] = message }, statusCode: 400);

    private static JsonObject Copy(JsonObject item) => (JsonObject)item.DeepClone();

    private static IEnumerable<JsonObject> Vehicles(Store store, string? customer) =>
        store.List("Tfn/vehicles").Where(v => v["customerNumber"]?.ToString() == customer);

    private static JsonObject? FindOrder(Store store, string orderNumber) =>
        store.List("Tfn/orders").LastOrDefault(o => o["OrderNumber"]?.ToString() is { } n && (n == Uri.UnescapeDataString(orderNumber) || n.EndsWith("/" + Uri.UnescapeDataString(orderNumber))) && o["IsDeleted"]?.GetValue<bool>() != true);

    private static JsonArray Transactions(Store store, HttpRequest request, bool utilisedOnly)
    {
        var after = DateTime.TryParse(request.Query["capturedDateAfter"], null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var a) ? a : DateTime.MinValue;
        return new JsonArray(store.List("Tfn/transactions")
            .Where(t => t["CustomerNumber"]?.ToString() == request.Query["customerNumber"].ToString())
            .Where(t => DateTime.TryParse(t["CapturedDate"]?.ToString(), null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var c) && c > after)
            .Where(t => !utilisedOnly || (t["UtilisedOrders"] as JsonArray)?.Count > 0)
            .OrderBy(t => DateTime.Parse(t["CapturedDate"]!.ToString()))
            .Select(Copy).ToArray());
    }
}
