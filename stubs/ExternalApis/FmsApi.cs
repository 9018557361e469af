// Stand-in for the FMS fuel system API of fmssolutions.systems ("ExternalApis:Fms") that the FMS link
// (TalnoMexFmsService) calls with form posts. API users are read from "Fms/users" (items
// {"ApiUserName", "ApiPwordAuth"}), put in the Store by the person or test running it; a token
// (api_tokenid.php) is issued only when the user, ApiRandTwo (10 characters) and the base64
// ApiBasicAuth ("user:rand1:rand2") check out. Vehicles added with api_addvehicle.php are kept in
// "Fms/vehicles", orders placed with api_placeorder.php (for a known vehicle) in "Fms/orders", and
// api_cancelorder.php cancels a stored open order. Filled orders are read from "Fms/transactions"
// (items {"ApiClientNo", "SUMAORDERNO", "FMSORDERNO", "REGNO", "LITRESUSED", "CLIENTCOST", "ODOREADING",
// "TRANDATE"}); api_postback.php hands each client's filled orders out once, as FMS does, and
// "norecords" when there are none left.
using System.Text;
using System.Text.Json.Nodes;

namespace ExternalApis;

public class FmsApi : IStubApi
{
    public void Map(IEndpointRouteBuilder app)
    {
        app.MapPost("/Fms/api_tokenid.php", async (HttpRequest request, Store store) =>
        {
            var f = await request.ReadFormAsync();
            string user = f["ApiUserName"].ToString(), rand1 = f["ApiRandOne"].ToString(), rand2 = f["ApiRandTwo"].ToString();
            if (rand2.Length != 10) return Results.Text("error:rand2invalidlen");
            string basic;
            try { basic = Encoding.UTF8.GetString(Convert.FromBase64String(f["ApiBasicAuth"].ToString())); }
            catch (FormatException) { return Results.Text("error:basicauthfail"); }
            if (basic != $"{user}:{rand1}:{rand2}") return Results.Text("error:basicauthfail");
            if (!store.List("Fms/users").Any(u => u["ApiUserName"]?.ToString() == user && u["ApiPwordAuth"]?.ToString() == f["ApiPwordAuth"].ToString()))
                return Results.Text("error:invalid user details");
            var token = store.Add("Fms/tokens", new JsonObject { ["user"] = user, ["token"] = Guid.NewGuid().ToString("N") });
            return Results.Text("success: " + token["token"]);
        });

        app.MapPost("/Fms/api_addvehicle.php", async (HttpRequest request, Store store) =>
        {
            var f = await request.ReadFormAsync();
            if (!ValidToken(f, store)) return Results.Text("error:invalidtoken");
            if (FindVehicle(store, f["ApiClientNo"].ToString(), f["ApiRegNo"].ToString()) != null) return Results.Text("error:vehExists");
            store.Add("Fms/vehicles", new JsonObject { ["ApiClientNo"] = f["ApiClientNo"].ToString(), ["ApiRegNo"] = f["ApiRegNo"].ToString(), ["ApiTankSize"] = f["ApiTankSize"].ToString(), ["ApiVehDesc"] = f["ApiVehDesc"].ToString() });
            return Results.Text("success:200:ok:vehAdded");
        });

        app.MapPost("/Fms/api_placeorder.php", async (HttpRequest request, Store store) =>
        {
            var f = await request.ReadFormAsync();
            if (!ValidToken(f, store)) return Results.Text("error:invalidtoken");
            if (FindVehicle(store, f["ApiClientNo"].ToString(), f["ApiRegNo"].ToString()) == null) return Results.Text("error:RegNoInvalid");
            var order = new JsonObject { ["status"] = "OPEN" };
            foreach (var key in f.Keys) if (key != "ApiAuthId") order[key] = f[key].ToString();
            order = store.Add("Fms/orders", order);
            order["FmsOrderNo"] = (70000 + order["id"]!.GetValue<int>()).ToString();
            return Results.Text("success:200:ok:" + order["FmsOrderNo"]);
        });

        app.MapPost("/Fms/api_cancelorder.php", async (HttpRequest request, Store store) =>
        {
            var f = await request.ReadFormAsync();
            if (!ValidToken(f, store)) return Results.Text("error:invalidtoken");
            var order = store.List("Fms/orders").FirstOrDefault(o => o["FmsOrderNo"]?.ToString() == f["ApiFmsOrderNo"].ToString()
                || o["ApiOrderRef"]?.ToString() == f["ApiOrderRef"].ToString());
            if (order == null) return Results.Text("error:orderNotFound");
            if (order["status"]?.ToString() != "OPEN") return Results.Text("error:orderNotOpen");
            order["status"] = "CANCELLED";
            return Results.Text("success:200:ok:cancelled");
        });

        app.MapPost("/Fms/api_postback.php", async (HttpRequest request, Store store) =>
        {
            var f = await request.ReadFormAsync();
            if (!ValidToken(f, store)) return Results.Text("error: invalid auth id", statusCode: 401);
            var records = store.List("Fms/transactions")
                .Where(t => t["ApiClientNo"]?.ToString() == f["ApiClientNo"].ToString() && t["delivered"]?.GetValue<bool>() != true).ToList();
            if (records.Count == 0) return Results.Text("norecords");
            foreach (var r in records) r["delivered"] = true;
            return Results.Text("success:" + new JsonArray(records.Select(r => r.DeepClone()).ToArray()).ToJsonString());
        });
    }

    private static bool ValidToken(IFormCollection f, Store store) =>
        store.List("Fms/tokens").Any(t => t["user"]?.ToString() == f["ApiUserName"].ToString() && t["token"]?.ToString() == f["ApiAuthId"].ToString());

    private static JsonObject? FindVehicle(Store store, string clientNo, string regNo) =>
        store.List("Fms/vehicles").FirstOrDefault(v => v["ApiClientNo"]?.ToString() == clientNo && v["ApiRegNo"]?.ToString() == regNo);
}
