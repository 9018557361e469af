// Stand-in for Sage Business Cloud Accounting ("Sage Online"), which the terminal asks for a
// customer's ageing balance (SageOnlineService). Customers live in the bucket "SageOnline/customers"
// (items {"CompanyId", "Code", "Balance"}, put in the Store by the person or test running it); each
// summary request is kept in "SageOnline/requests" and answered with the stored customers of that
// company whose code is the searched accounting code.
using System.Text.Json.Nodes;

namespace ExternalApis;

public class SageOnlineApi : IStubApi
{
    public void Map(IEndpointRouteBuilder app)
    {
        app.MapPost("/SageOnline/CustomerAgeing/GetSummary", async (HttpRequest request, Store store) =>
        {
            if (!request.Headers.Authorization.ToString().StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)
                || string.IsNullOrWhiteSpace(request.Query["apikey"]))
                return Results.Unauthorized();

            var body = await JsonNode.ParseAsync(request.Body) as JsonObject ?? new JsonObject();
            var companyId = request.Query["CompanyId"].ToString();
            var search = body["search"]?.ToString() ?? "";
            store.Add("SageOnline/requests", new JsonObject { ["CompanyId"] = companyId, ["search"] = search, ["to_date"] = body["to_date"]?.ToString() });

            var results = new JsonArray();
            foreach (var c in store.List("SageOnline/customers")
                         .Where(c => c["CompanyId"]?.ToString() == companyId && c["Code"]?.ToString() == search))
                results.Add(new JsonObject { ["Code"] = c["Code"]?.ToString(), ["Balance"] = c["Balance"]?.GetValue<decimal>() ?? 0m });
            return Results.Json(new JsonObject { ["TotalResults"] = results.Count, ["Results"] = results });
        });
    }
}
