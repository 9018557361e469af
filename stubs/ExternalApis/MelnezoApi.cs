// Stand-in for the Melnezo (X-Fuels) fuel-order API of otr.melnezo.co.za (live, "ExternalApis:Melnezo")
// and otrsup.melnezo.co.za (test, "ExternalApis:MelnezoTest") that MelnezoService calls. Orders sent to
// .../MelneZo/Order are kept in "Melnezo/orders" (CREATE, UPDATE and CANCEL by custorderref, with
// Melnezo's error codes for a blank token, a duplicate create or an order that isn't open); depots,
// products and invoice PDFs are read from "Melnezo/depots" (items {"DepotNumber", "DepotName",
// "Discount"}), "Melnezo/products" (items {"ProductCode", "ProductDescription"}) and "Melnezo/invoices"
// (items {"invoiceref", "pdf_base64"}), put in the Store by the person or test running it. Status "O" is
// open, "CL" cancelled and "C" dispensed: a dispensed order (with "dispenselitres", "unitprice", "total",
// "odometer", "dispensedate", "invoiceref") is added to "Melnezo/orders" the same way. OrderStatus finds
// an order by custorderref (MelnezoService) or orderno (the invoice pull, which sends "apitoken").
using System.Text.Json.Nodes;

namespace ExternalApis;

public class MelnezoApi : IStubApi
{
    public void Map(IEndpointRouteBuilder app)
    {
        foreach (var prefix in new[] { "/Melnezo", "/MelnezoTest" })
        {
            var env = prefix == "/Melnezo" ? "LIVE" : "TEST";

            app.MapPost(prefix + "/app/datacol/MelneZo/Order", async (HttpRequest request, Store store) =>
            {
                var order = (await JsonNode.ParseAsync(request.Body))?["order"] as JsonObject ?? new JsonObject();
                var custRef = order["custorderref"]?.ToString() ?? "";
                var action = order["action"]?.ToString()?.ToUpperInvariant() ?? "";
                var existing = store.List("Melnezo/orders")
                    .LastOrDefault(o => o["env"]?.ToString() == env && o["custorderref"]?.ToString() == custRef);

                if (string.IsNullOrWhiteSpace(order["token"]?.ToString())) return Answer(custRef, "", "", "F", "01");
                switch (action)
                {
                    case "CREATE":
                        if (existing != null && existing["status"]?.ToString() != "CL") return Answer(custRef, "", "", "F", "04");
                        var created = store.Add("Melnezo/orders", new JsonObject
                        {
                            ["env"] = env,
                            ["custorderref"] = custRef,
                            ["token"] = order["token"]?.ToString(),
                            ["depot"] = order["depot"]?.ToString(),
                            ["vehicleregno"] = order["vehicleregno"]?.ToString(),
                            ["drivername"] = order["drivername"]?.ToString(),
                            ["litres"] = order["litres"]?.ToString(),
                            ["orderdate"] = order["orderdate"]?.ToString(),
                            ["status"] = "O"
                        });
                        var id = created["id"]!.GetValue<int>();
                        created["ordernumber"] = "MZ" + id.ToString("D6");
                        created["pin"] = (10000 + id * 7919 % 90000).ToString();
                        return Answer(custRef, created["ordernumber"]!.ToString(), created["pin"]!.ToString(), "S", "");
                    case "UPDATE":
                        if (existing == null) return Answer(custRef, "", "", "F", "03");
                        if (existing["status"]?.ToString() != "O") return Answer(custRef, "", "", "F", "07");
                        existing["litres"] = order["litres"]?.ToString();
                        existing["vehicleregno"] = order["vehicleregno"]?.ToString();
                        return Answer(custRef, existing["ordernumber"]?.ToString() ?? "", existing["pin"]?.ToString() ?? "", "S", "");
                    case "CANCEL":
                        if (existing == null || existing["status"]?.ToString() != "O") return Answer(custRef, "", "", "F", "05");
                        existing["status"] = "CL";
                        return Answer(custRef, existing["ordernumber"]?.ToString() ?? "", existing["pin"]?.ToString() ?? "", "S", "");
                    default:
                        return Answer(custRef, "", "", "F", "99");
                }
            });

            app.MapPost(prefix + "/app/datacol/MelneZo/OrderStatus", async (HttpRequest request, Store store) =>
            {
                var query = (await JsonNode.ParseAsync(request.Body))?["order"] as JsonObject ?? new JsonObject();
                if (string.IsNullOrWhiteSpace((query["token"] ?? query["apitoken"])?.ToString())) return Results.Unauthorized();
                var custRef = (query["custorderref"] ?? query["orderno"])?.ToString() ?? "";
                var found = store.List("Melnezo/orders")
                    .LastOrDefault(o => o["env"]?.ToString() == env && o["custorderref"]?.ToString() == custRef);
                if (found == null) return Results.Json(new JsonObject { ["order"] = null });
                return Results.Json(new JsonObject
                {
                    ["order"] = new JsonObject
                    {
                        ["custorderref"] = custRef,
                        ["ordernumber"] = found["ordernumber"]?.ToString(),
                        ["status"] = found["status"]?.ToString(),
                        ["dispensedate"] = found["dispensedate"]?.ToString() ?? "",
                        ["dispenselitres"] = found["dispenselitres"]?.ToString() ?? "0",
                        ["invoiceref"] = found["invoiceref"]?.ToString() ?? "",
                        ["unitprice"] = found["unitprice"]?.ToString(),
                        ["total"] = found["total"]?.ToString(),
                        ["odometer"] = found["odometer"]?.ToString()
                    }
                });
            });

            app.MapGet(prefix + "/app/datacol/MelneZo/Depots", (HttpRequest request, Store store) =>
                string.IsNullOrWhiteSpace(request.Headers["token"]) ? Results.Unauthorized()
                    : Results.Json(new JsonObject { ["depots"] = new JsonArray(store.List("Melnezo/depots").Select(d => (JsonNode)d.DeepClone()).ToArray()) }));

            app.MapGet(prefix + "/app/datacol/MelneZo/Products", (HttpRequest request, Store store) =>
                string.IsNullOrWhiteSpace(request.Headers["token"]) ? Results.Unauthorized()
                    : Results.Json(new JsonObject { ["products"] = new JsonArray(store.List("Melnezo/products").Select(p => (JsonNode)p.DeepClone()).ToArray()) }));

            app.MapGet(prefix + "/app/datacol/MelneZo/Invoice", (HttpRequest request, Store store) =>
            {
                if (string.IsNullOrWhiteSpace(request.Headers["token"])) return Results.Unauthorized();
                var invoice = store.List("Melnezo/invoices").LastOrDefault(i => i["invoiceref"]?.ToString() == request.Headers["invoiceref"].ToString());
                return invoice == null ? Results.NotFound() : Results.Bytes(Convert.FromBase64String(invoice["pdf_base64"]?.ToString() ?? ""), "application/pdf");
            });
        }
    }

    private static IResult Answer(string custRef, string orderNumber, string pin, string status, string errorCode) =>
        Results.Json(new JsonObject
        {
            ["order"] = new JsonObject
            {
                ["custorderref"] = custRef,
                ["ordernumber"] = orderNumber,
                ["pin"] = pin,
                ["status"] = status,
                ["errorcode"] = errorCode
            }
        });
}
