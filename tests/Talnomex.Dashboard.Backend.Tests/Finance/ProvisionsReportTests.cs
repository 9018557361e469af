using System.Text.Json;
using Dapper;

namespace Talnomex.Dashboard.Backend.Tests;

[Collection("app")]
public class ProvisionsReportTests(TestApp app)
{
    private const string Api = "/api/management-reports/provisions-report";

    [Fact]
    public async Task Loads_of_the_period_are_invoiced_or_provisioned_by_fleet_and_listed_in_the_drilldown()
    {
        await using (var db = app.Db())
        {
            await db.ExecuteAsync(@"DELETE FROM loadcons; DELETE FROM audittrans; DELETE FROM dieseltrans; DELETE FROM washbaytrans; DELETE FROM jobcards;
                INSERT INTO loadcons (LOADCONNO, LOADEDDATE, DEBCODE, SUBCODE, REGNO, CANCEL, CINVOICED, CINVOICENO, CINVOICEDDATE, CINVSUBT, CINVTONS, CINVRATE) VALUES
                (61, '2026-03-05', 'C1', '999999', 'OWN1', 'N', 'Y', 'INV61', '2026-03-10', 1000, 30, 33.33),
                (62, '2026-03-07', 'C1', 'SUB1', 'SUB1T', 'N', 'N', NULL, NULL, 900, 30, 30),
                (63, '2026-02-20', 'C1', '999999', 'OWN1', 'N', 'N', NULL, NULL, 400, 10, 40),
                (64, '2026-03-08', 'C1', 'SUB1', 'SUB1T', 'Y', 'N', NULL, NULL, 5000, 30, 30);");
        }
        var client = app.CreateClient();

        using var summary = JsonDocument.Parse(await client.GetStringAsync($"{Api}/summary?startDate=2026-03-01&endDate=2026-03-31"));
        var transport = summary.RootElement.GetProperty("sections").EnumerateArray().Single(s => s.GetProperty("sectionKey").GetString() == "TRANSPORT");
        var rows = transport.GetProperty("rows").EnumerateArray().ToDictionary(r => r.GetProperty("rowKey").GetString()!, r => r.GetProperty("clients"));
        Assert.Equal(1000m, rows["OWN_CURRENT"].GetProperty("invoicedAmount").GetDecimal());
        Assert.Equal(400m, rows["OWN_NOT_CURRENT"].GetProperty("provisionAmount").GetDecimal());
        Assert.Equal(900m, rows["SUB_CURRENT"].GetProperty("provisionAmount").GetDecimal());
        Assert.Equal(1300m, transport.GetProperty("totalRow").GetProperty("clients").GetProperty("provisionAmount").GetDecimal());

        using var drill = JsonDocument.Parse(await client.GetStringAsync($"{Api}/drilldown?startDate=2026-03-01&endDate=2026-03-31&status=provision&timeframe=current"));
        Assert.Equal(900m, drill.RootElement.GetProperty("totalExcl").GetDecimal());
        var item = Assert.Single(drill.RootElement.GetProperty("items").EnumerateArray());
        Assert.Equal(("62", "Subs Fleet", "Provision"), (item.GetProperty("orderNo").GetString(), item.GetProperty("fleetType").GetString(), item.GetProperty("statusLabel").GetString()));
    }

    [Fact]
    public async Task Older_uninvoiced_diesel_washbay_and_jobcard_orders_are_not_current_provisions()
    {
        await using (var db = app.Db())
        {
            await db.ExecuteAsync(@"DELETE FROM loadcons; DELETE FROM audittrans; DELETE FROM dieseltrans; DELETE FROM washbaytrans; DELETE FROM jobcards;
                INSERT INTO dieseltrans (ODERNO, ORDERDATE, SUBCODE, INVOICED, CANCELORDER, ORDERAMOUNT, ORDERCOSTPRICE) VALUES
                (71, '2026-03-04', 'SUB1', 'N', 'N', 500, 450), (72, '2026-02-12', 'SUB1', 'N', 'N', 300, 270);
                INSERT INTO washbaytrans (ORDERNO, ORDERDATE, SUBCODE, CINVOICED, SINVOICED, CANCELORDER, DEPOTPRICE, ORDERCOSTPRICE) VALUES (81, '2026-02-10', 'SUB1', 'N', 'N', 'N', 200, 150);
                INSERT INTO jobcards (JOBCARDNO, JOBCARDDATE, ACCOUNTCODE, JOBCARDCANCEL, TOTALSELLEXCL, TOTALCOSTEXCL) VALUES (91, '2026-01-20', 'SUB1', 'N', 120, 100);");
        }

        using var summary = JsonDocument.Parse(await app.CreateClient().GetStringAsync($"{Api}/summary?startDate=2026-03-01&endDate=2026-03-31"));
        decimal Provision(string section, string rowKey, string side) => summary.RootElement.GetProperty("sections").EnumerateArray()
            .Single(s => s.GetProperty("sectionKey").GetString() == section).GetProperty("rows").EnumerateArray()
            .Single(r => r.GetProperty("rowKey").GetString() == rowKey).GetProperty(side).GetProperty("provisionAmount").GetDecimal();
        Assert.Equal((300m, 270m), (Provision("DIESEL", "SUB_NOT_CURRENT", "clients"), Provision("DIESEL", "SUB_NOT_CURRENT", "suppliers")));
        Assert.Equal((200m, 150m), (Provision("WASHBAY", "SUB_NOT_CURRENT", "clients"), Provision("WASHBAY", "SUB_NOT_CURRENT", "suppliers")));
        Assert.Equal((120m, 100m), (Provision("MAINTENANCE", "SUB_NOT_CURRENT", "clients"), Provision("MAINTENANCE", "SUB_NOT_CURRENT", "suppliers")));
        Assert.Equal(500m, Provision("DIESEL", "SUB_CURRENT", "clients"));
    }
}
