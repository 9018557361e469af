using System.Net;
using System.Net.Http.Json;
using Dapper;

namespace Talnomex.Dashboard.Backend.Tests.Diesel;

[Collection("app")]
public class DieselOrdersTests(TestApp app)
{
    private async Task SetupAsync()
    {
        await using var db = app.Db();
        await db.ExecuteAsync(@"DELETE FROM dieseltrans WHERE DEPOTCODE = 882 OR ODERNO BETWEEN 88200 AND 88202; DELETE FROM diesel_depots WHERE DEPOTCODE = 882;
            DELETE FROM subgeneralinfo WHERE CRNUMBER = 'SB882';
            INSERT INTO diesel_depots (DEPOTCODE, depotname) VALUES (882, 'Harrismith Depot');
            INSERT INTO subgeneralinfo (CRNUMBER, ORDERBALANCE) VALUES ('SB882', 10000);");
    }

    private static object Order(string reg, decimal price) => new
    {
        HORSEREGNO = reg, FLEETNO = "F882", ORDERDATE = "2026-03-02", ORDERLITER = 300m, DEPOTPRICE = price,
        DEPOTCODE = 882, SUBCODE = "SB882", DRIVERNUMBER = "D17"
    };

    [Fact]
    public async Task An_order_is_created_with_its_amount_from_litres_and_price()
    {
        await SetupAsync();
        Assert.Equal(HttpStatusCode.OK, (await app.CreateClient().PostAsJsonAsync("/api/diesel", Order("DT882GP", 20m))).StatusCode);
        await using var db = app.Db();
        Assert.Equal(6000m, await db.ExecuteScalarAsync<decimal>("SELECT ORDERAMOUNT FROM dieseltrans WHERE HORSEREGNO = 'DT882GP'"));
    }

    [Fact]
    public async Task An_order_is_read_back_and_cancelled_releasing_the_sub_order_balance()
    {
        await SetupAsync();
        await using (var db = app.Db())
            await db.ExecuteAsync("INSERT INTO dieseltrans (ODERNO, HORSEREGNO, FLEETNO, ORDERDATE, ORDERLITER, DEPOTPRICE, ORDERAMOUNT, DEPOTCODE, SUBCODE) VALUES (88200, 'DT882GP', 'F882', '2026-03-02', 300, 20, 6000, 882, 'SB882')");
        var client = app.CreateClient();
        var read = await client.GetAsync("/api/diesel/88200");
        Assert.Equal(HttpStatusCode.OK, read.StatusCode);
        Assert.Contains("\"horseregno\":\"DT882GP\"", await read.Content.ReadAsStringAsync());

        var cancel = await client.PostAsync("/api/diesel/88200/cancel?cancelUser=CLERK1", null);
        Assert.Equal(HttpStatusCode.OK, cancel.StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/diesel/88200")).StatusCode);

        await using (var db = app.Db())
        {
            var order = await db.QuerySingleAsync("SELECT CANCELORDER, CANCELBY FROM dieseltrans WHERE ODERNO = 88200");
            Assert.Equal("Y", (string)order.CANCELORDER);
            Assert.Equal("CLERK1", (string)order.CANCELBY);
            Assert.Equal(4000m, await db.ExecuteScalarAsync<decimal>("SELECT ORDERBALANCE FROM subgeneralinfo WHERE CRNUMBER = 'SB882'"));
            Assert.Equal("CLERK1", await db.ExecuteScalarAsync<string>("SELECT USERCODE FROM auditlogdiesel WHERE ORDERNO = 88200 AND TRANTYPE = 'C' ORDER BY AUTONO DESC LIMIT 1"));
        }
    }

    [Fact]
    public async Task Unpriced_orders_are_refused_and_invoiced_or_cancelled_orders_are_not_cancelled_again()
    {
        await SetupAsync();
        var client = app.CreateClient();
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/diesel", Order("DT882X", 0m))).StatusCode);

        await using (var db = app.Db())
            await db.ExecuteAsync(@"INSERT INTO dieseltrans (ODERNO, DEPOTCODE, SUBCODE, ORDERAMOUNT, INVOICED, SINVOICED, CANCELORDER) VALUES
                (88201, 882, 'SB882', 500, 'N', 'Y', 'N'), (88202, 882, 'SB882', 500, 'N', 'N', 'Y');");
        var invoiced = await client.PostAsync("/api/diesel/88201/cancel", null);
        Assert.Equal(HttpStatusCode.BadRequest, invoiced.StatusCode);
        Assert.Contains("Supplier invoice", await invoiced.Content.ReadAsStringAsync());
        var again = await client.PostAsync("/api/diesel/88202/cancel", null);
        Assert.Contains("already cancelled", await again.Content.ReadAsStringAsync());

        await using (var db = app.Db())
            Assert.Equal(10000m, await db.ExecuteScalarAsync<decimal>("SELECT ORDERBALANCE FROM subgeneralinfo WHERE CRNUMBER = 'SB882'"));
    }

    [Fact]
    public async Task Deleting_an_order_cancels_it_with_the_user_and_the_time()
    {
        await SetupAsync();
        await using (var db = app.Db())
            await db.ExecuteAsync("INSERT INTO dieseltrans (ODERNO, DEPOTCODE, SUBCODE, ORDERAMOUNT, INVOICED, SINVOICED, CANCELORDER) VALUES (88200, 882, 'SB882', 500, 'N', 'N', 'N')");
        Assert.Equal(HttpStatusCode.OK, (await app.CreateClient().DeleteAsync("/api/diesel/88200?cancelUser=CLERK2")).StatusCode);
        await using (var db = app.Db())
        {
            var order = await db.QuerySingleAsync("SELECT CANCELORDER, CANCEL_USER, UPDATED_AT FROM dieseltrans WHERE ODERNO = 88200");
            Assert.Equal(("Y", "CLERK2"), ((string)order.CANCELORDER, (string)order.CANCEL_USER));
            Assert.NotNull(order.UPDATED_AT);
        }
    }
}
