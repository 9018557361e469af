// Stand-in for the oil-marketing company's supplier invoice API ("OilMarketingApi:BaseUrl") that the
// depot screen's supplier invoice check (FuelDepotsController.SupplierInvoices) calls with the X-Headers-Email and
// X-Headers-Password headers of "OilMarketingApi:Email"/"Password". Logins live in "OilMarketing/users"
// (items {"email", "password"}), suppliers in "OilMarketing/suppliers" ({"ocode", "supplierName"}) and
// invoices in "OilMarketing/invoices" ({"ocode", "INVOICECODE", "invoiceNo", "invoiceDate" yyyy-MM-dd,
// "amount", "captured": true once the customer has it}), all put in the Store by the person or test
// running it. get_suppliers answers the suppliers of an ocode (404 when there are none),
// invoice_details a supplier's invoices from a date (dd-MM-yyyy), invoice_missing/{ocode} the ones
// not captured; a login that doesn't match gets 401.
using System.Globalization;
using System.Text.Json.Nodes;

namespace ExternalApis;

public class OilMarketingApi : IStubApi
{
    public void Map(IEndpointRouteBuilder app)
    {
        app.MapGet("/OilMarketing/api/get_suppliers", (HttpRequest request, Store store) =>
        {
            if (!SignedIn(request, store)) return Results.Json(new JsonObject { ["message"] = "Invalid email or password" }, statusCode: 401);
            var ocode = request.Query["ocode"].ToString();
            var suppliers = store.List("OilMarketing/suppliers").Where(s => s["ocode"]?.ToString() == ocode).Select(Copy).ToArray();
            return suppliers.Length == 0
                ? Results.Json(new JsonObject { ["message"] = $"No supplier with ocode {ocode}" }, statusCode: 404)
                : Results.Json(new JsonArray(suppliers));
        });

        app.MapGet("/OilMarketing/api/invoice_details", (HttpRequest request, Store store) =>
        {
            if (!SignedIn(request, store)) return Results.Json(new JsonObject { ["message"] = "Invalid email or password" }, statusCode: 401);
            if (!DateTime.TryParseExact(request.Query["from"].ToString(), "dd-MM-yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var from))
                return Results.Json(new JsonObject { ["message"] = "from must be dd-MM-yyyy" }, statusCode: 400);
            return Results.Json(new JsonArray(Invoices(store, request.Query["sup_id"].ToString())
                .Where(i => DateTime.TryParse(i["invoiceDate"]?.ToString(), CultureInfo.InvariantCulture, out var d) && d >= from).Select(Copy).ToArray()));
        });

        app.MapGet("/OilMarketing/api/invoice_missing/{ocode}", (string ocode, HttpRequest request, Store store) =>
            !SignedIn(request, store)
                ? Results.Json(new JsonObject { ["message"] = "Invalid email or password" }, statusCode: 401)
                : Results.Json(new JsonArray(Invoices(store, ocode).Where(i => i["captured"]?.GetValue<bool>() != true).Select(Copy).ToArray())));
    }

    private static bool SignedIn(HttpRequest request, Store store) =>
        store.List("OilMarketing/users").Any(u => u["email"]?.ToString() == request.Headers["X-Headers-Email"].ToString()
                                                  && u["password"]?.ToString() == request.Headers["X-Headers-Password"].ToString());

    private static IEnumerable<JsonObject> Invoices(Store store, string ocode) =>
        store.List("OilMarketing/invoices").Where(i => i["ocode"]?.ToString() == ocode);

    private static JsonNode Copy(JsonObject item) => item.DeepClone();
}
