// Stand-in for the HTTP bridge to the Sage Evolution general ledger ("ExternalApis:EvolutionBridge",
// http://127.0.0.1:5050 in the code), which the transaction journal GL report asks for one period's GL
// account totals when the accounting SQL Server is not reachable. Totals live in the bucket
// "EvolutionBridge/gl-accounts" (items {"tranPeriod", "glCode", "glDescription", "evolutionCount",
// "evolutionIncl"}, put in the Store by the person or test running it); each request is kept in
// "EvolutionBridge/requests" and answered with the stored totals of the asked period.
using System.Text.Json.Nodes;

namespace ExternalApis;

public class EvolutionBridgeApi : IStubApi
{
    public void Map(IEndpointRouteBuilder app)
    {
        app.MapGet("/EvolutionBridge/api/gl-accounts", (HttpRequest request, Store store) =>
        {
            var period = request.Query["tranPeriod"].ToString();
            store.Add("EvolutionBridge/requests", new JsonObject { ["tranPeriod"] = period });

            var results = new JsonArray();
            foreach (var gl in store.List("EvolutionBridge/gl-accounts").Where(g => g["tranPeriod"]?.ToString() == period))
                results.Add(new JsonObject
                {
                    ["glCode"] = gl["glCode"]?.ToString(),
                    ["glDescription"] = gl["glDescription"]?.ToString(),
                    ["evolutionCount"] = gl["evolutionCount"]?.GetValue<int>() ?? 0,
                    ["evolutionIncl"] = gl["evolutionIncl"]?.GetValue<decimal>() ?? 0m
                });
            return Results.Json(results);
        });
    }
}
