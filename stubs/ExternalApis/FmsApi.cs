// Stand-in for the FMS Fuel System API (fmssolutions.systems) that the FMS invoice pull calls. Logins
// live in the bucket "Fms/users" (items {"username", "password"}) and filled orders in
// "Fms/transactions" (items {"ApiClientNo", "SUMAORDERNO", "FMSORDERNO", "REGNO", "LITRESUSED",
// "CLIENTCOST", "ODOREADING", "TRANDATE"}), both put in the Store by the person or test running it.
// A login must carry the Basic check "user:rand1:rand2" in Base64; the postback hands each client's
// filled orders out once, as FMS does, and "norecords" when there are none left.
using System.Text;
using System.Text.Json.Nodes;

namespace ExternalApis;

public class FmsApi : IStubApi
{
    public void Map(IEndpointRouteBuilder app)
    {
        app.MapPost("/Fms/api_tokenid.php", async (HttpRequest request, Store store) =>
        {
            var form = await request.ReadFormAsync();
            var user = form["ApiUserName"].ToString();
            var expectedBasic = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{user}:{form["ApiRandOne"]}:{form["ApiRandTwo"]}"));
            var known = store.List("Fms/users").Any(u => u["username"]?.ToString() == user && u["password"]?.ToString() == form["ApiPwordAuth"].ToString());
            if (!known || form["ApiBasicAuth"].ToString() != expectedBasic)
                return Results.Text("error: invalid login");
            var token = store.Add("Fms/tokens", new JsonObject { ["username"] = user, ["token"] = Guid.NewGuid().ToString("N") });
            return Results.Text($"success: {token["token"]}");
        });

        app.MapPost("/Fms/api_postback.php", async (HttpRequest request, Store store) =>
        {
            var form = await request.ReadFormAsync();
            if (!store.List("Fms/tokens").Any(t => t["username"]?.ToString() == form["ApiUserName"].ToString() && t["token"]?.ToString() == form["ApiAuthId"].ToString()))
                return Results.Text("error: invalid auth id", statusCode: 401);
            var records = store.List("Fms/transactions")
                .Where(t => t["ApiClientNo"]?.ToString() == form["ApiClientNo"].ToString() && t["delivered"]?.GetValue<bool>() != true).ToList();
            if (records.Count == 0) return Results.Text("norecords");
            foreach (var r in records) r["delivered"] = true;
            return Results.Text("success:" + new JsonArray(records.Select(r => r.DeepClone()).ToArray()).ToJsonString());
        });
    }
}
