// Stand-in for the FMS Fuel System API (fmssolutions.systems) that the FMS invoice pull and the FMS
// link of TalnoMexFmsService call with form posts. Logins live in the bucket "Fms/users" (items
// {"username", "password"}) and filled orders in "Fms/transactions" (items {"ApiClientNo",
// "SUMAORDERNO", "FMSORDERNO", "REGNO", "LITRESUSED", "CLIENTCOST", "ODOREADING", "TRANDATE"}), both
// put in the Store by the person or test running it. A login must carry the Basic check
// "user:rand1:rand2" in Base64; the postback hands each client's filled orders out once, as FMS does,
// and "norecords" when there are none left. Vehicles added with api_addvehicle.php are kept in
// "Fms/vehicles", orders placed with api_placeorder.php (for a vehicle the client has) in "Fms/orders",
// and api_cancelorder.php cancels a stored open order.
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
            if (!ValidToken(form, store))
                return Results.Text("error: invalid auth id", statusCode: 401);
            var records = store.List("Fms/transactions")
                .Where(t => t["ApiClientNo"]?.ToString() == form["ApiClientNo"].ToString() && t["delivered"]?.GetValue<bool>() != true).ToList();
            if (records.Count == 0) return Results.Text("norecords");
            foreach (var r in records) r["delivered"] = true;
            return Results.Text("success:" + new JsonArray(records.Select(r => r.DeepClone()).ToArray()).ToJsonString());
        });

        app.MapPost("/Fms/api_addvehicle.php", async (HttpRequest request, Store store) =>
        {
            var form = await request.ReadFormAsync();
            if (!ValidToken(form, store)) return Results.Text("error: invalid auth id");
            if (FindVehicle(store, form["ApiClientNo"].ToString(), form["ApiRegNo"].ToString()) != null) return Results.Text("error:vehExists");
            store.Add("Fms/vehicles", new JsonObject { ["ApiClientNo"] = form["ApiClientNo"].ToString(), ["ApiRegNo"] = form["ApiRegNo"].ToString(), ["ApiTankSize"] = form["ApiTankSize"].ToString(), ["ApiVehDesc"] = form["ApiVehDesc"].ToString() });
            return Results.Text("success:200:ok:vehAdded");
        });

        app.MapPost("/Fms/api_placeorder.php", async (HttpRequest request, Store store) =>
        {
            var form = await request.ReadFormAsync();
            if (!ValidToken(form, store)) return Results.Text("error: invalid auth id");
            if (FindVehicle(store, form["ApiClientNo"].ToString(), form["ApiRegNo"].ToString()) == null) return Results.Text("error:RegNoInvalid");
            var order = new JsonObject { ["status"] = "OPEN" };
            foreach (var key in form.Keys) if (key != "ApiAuthId") order[key] = form[key].ToString();
            order = store.Add("Fms/orders", order);
            order["FmsOrderNo"] = (70000 + order["id"]!.GetValue<int>()).ToString();
            return Results.Text("success:200:ok:" + order["FmsOrderNo"]);
        });

        app.MapPost("/Fms/api_cancelorder.php", async (HttpRequest request, Store store) =>
        {
            var form = await request.ReadFormAsync();
            if (!ValidToken(form, store)) return Results.Text("error: invalid auth id");
            var order = store.List("Fms/orders").FirstOrDefault(o => o["FmsOrderNo"]?.ToString() == form["ApiFmsOrderNo"].ToString()
                || o["ApiOrderRef"]?.ToString() == form["ApiOrderRef"].ToString());
            if (order == null) return Results.Text("error:orderNotFound");
            if (order["status"]?.ToString() != "OPEN") return Results.Text("error:orderNotOpen");
            order["status"] = "CANCELLED";
            return Results.Text("success:200:ok:cancelled");
        });
    }

    private static bool ValidToken(IFormCollection form, Store store) =>
        store.List("Fms/tokens").Any(t => t["username"]?.ToString() == form["ApiUserName"].ToString() && t["token"]?.ToString() == form["ApiAuthId"].ToString());

    private static JsonObject? FindVehicle(Store store, string clientNo, string regNo) =>
        store.List("Fms/vehicles").FirstOrDefault(v => v["ApiClientNo"]?.ToString() == clientNo && v["ApiRegNo"]?.ToString() == regNo);
}
