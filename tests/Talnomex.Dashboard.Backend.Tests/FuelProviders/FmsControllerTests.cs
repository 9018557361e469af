using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;

namespace Talnomex.Dashboard.Backend.Tests.FuelProviders;

/// <summary>api/fms: inter-company orders, vehicles and depots of a sister company reached through its database.</summary>
[Collection("app")]
public class FmsControllerTests(TestApp app)
{
    private static readonly string PeerDb = TestApp.DatabaseName + "_fmspeer";

    [Fact]
    public async Task An_order_is_pushed_to_the_sister_company_its_depots_priced_a_vehicle_registered_and_the_order_cancelled_on_both_sides()
    {
        await app.CreateCompanyDatabaseAsync(PeerDb);
        await using (var peer = app.Db(PeerDb))
            await peer.ExecuteAsync(@"INSERT INTO diesel_depots (DEPOTCODE, DEPOTNAME) VALUES (7, 'Peer Yard');
                INSERT INTO depot_price_list (DEPOTCODE, STDPRICE, COSTPRICE, PRICECONFIRMED, FROMDATE, TODATE) VALUES (7, 23.10, 21.2555, 'Y', '2020-01-01', '9999-12-31');
                INSERT INTO subgeneralinfo (CRNUMBER, CRNAME, DIESELPRICETYPE, dieselcustomprice) VALUES ('PEER1', 'Us at Peer', 4, 0.05);");
        await using (var db = app.Db())
            await db.ExecuteAsync(@"DELETE FROM intercompany_partners WHERE supplier_code = 'PEER1';
                INSERT INTO intercompany_partners (partner_name, supplier_code, connection_mode, target_database, is_active) VALUES ('Peer Co', 'PEER1', 'DIRECT_DB', @Peer, 'Y');
                DELETE FROM diesel_depots WHERE DEPOTCODE = 45; INSERT INTO diesel_depots (DEPOTCODE, DEPOTNAME, stsupplier, stdepotcode) VALUES (45, 'To Peer', 'PEER1', 7);
                DELETE FROM dieseltrans WHERE ODERNO = 4501; INSERT INTO dieseltrans (ODERNO, DEPOTCODE, HORSEREGNO, ORDERLITER, ORDERDATE, SUBCODE, CANCELORDER) VALUES (4501, 45, 'PR 45 GP', 180, '2026-03-05', '', 'N');",
                new { Peer = PeerDb });
        var client = app.CreateClient();

        var push = await client.PostAsync("/api/fms/push-order/4501", null);
        Assert.Equal(HttpStatusCode.OK, push.StatusCode);
        var remote = JsonDocument.Parse(await push.Content.ReadAsStringAsync()).RootElement.GetProperty("remoteOrderNo").GetString();
        await using (var peer = app.Db(PeerDb))
            Assert.Equal((7, "PR 45 GP", 180m, "PEER1"), await peer.QuerySingleAsync<(int, string, decimal, string)>("SELECT DEPOTCODE, HORSEREGNO, ORDERLITER, SUBCODE FROM dieseltrans WHERE ODERNO = @No AND stsuborderno = 4501", new { No = remote }));
        await using (var db = app.Db())
            Assert.Equal(remote, await db.ExecuteScalarAsync<string>("SELECT PASTELREF FROM dieseltrans WHERE ODERNO = 4501"));

        var depots = JsonDocument.Parse(await client.GetStringAsync("/api/fms/remote-depots/45")).RootElement.GetProperty("data");
        Assert.Equal(("Peer Yard", 21.3055m), (depots[0].GetProperty("depotName").GetString(), depots[0].GetProperty("price").GetDecimal()));

        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/api/fms/register-vehicle", new { regNo = "PR 46 GP", depotCode = 45 })).StatusCode);
        await using (var peer = app.Db(PeerDb))
            Assert.Equal("PEER1", await peer.ExecuteScalarAsync<string>("SELECT SUBCODE FROM truckinfo WHERE REGISTRATIONO = 'PR 46 GP'"));

        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/api/fms/cancel-order/4501", null)).StatusCode);
        await using (var peer = app.Db(PeerDb))
            Assert.Equal("Y", await peer.ExecuteScalarAsync<string>("SELECT CANCELORDER FROM dieseltrans WHERE stsuborderno = 4501"));
        await using (var db = app.Db())
            Assert.Equal("Y", await db.ExecuteScalarAsync<string>("SELECT CANCELORDER FROM dieseltrans WHERE ODERNO = 4501"));
    }

    [Fact]
    public async Task An_order_at_a_depot_with_no_supplier_code_is_not_pushed_to_an_unrelated_partner()
    {
        var otherDb = TestApp.DatabaseName + "_fmsother";
        await app.CreateCompanyDatabaseAsync(otherDb);
        await using (var db = app.Db())
            await db.ExecuteAsync(@"DELETE FROM intercompany_partners;
                INSERT INTO intercompany_partners (partner_name, supplier_code, connection_mode, target_database, is_active) VALUES ('Other Co', 'OTHER1', 'DIRECT_DB', @Other, 'Y');
                DELETE FROM diesel_depots WHERE DEPOTCODE = 46; INSERT INTO diesel_depots (DEPOTCODE, DEPOTNAME, ownfleetaccount, stdepotcode) VALUES (46, 'Own fleet only', 'OWN1', 7);
                DELETE FROM dieseltrans WHERE ODERNO = 4601; INSERT INTO dieseltrans (ODERNO, DEPOTCODE, HORSEREGNO, ORDERLITER, ORDERDATE, SUBCODE, CANCELORDER) VALUES (4601, 46, 'PR 47 GP', 100, '2026-03-05', 'S1', 'N');",
                new { Other = otherDb });

        await app.CreateClient().PostAsync("/api/fms/push-order/4601", null);

        await using (var other = app.Db(otherDb))
            Assert.Equal(0, await other.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM dieseltrans WHERE stsuborderno = 4601"));
    }
}
