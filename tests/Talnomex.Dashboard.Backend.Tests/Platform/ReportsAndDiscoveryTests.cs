using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;

namespace Talnomex.Dashboard.Backend.Tests.Platform;

[Collection("app")]
public class ReportsAndDiscoveryTests(TestApp app)
{
    [Fact]
    public async Task An_activation_key_connects_one_device_to_its_company()
    {
        await using (var db = app.Db("stdbserver"))
        {
            await db.ExecuteAsync("DELETE FROM mobile_activation_keys WHERE activation_key = 'PLTF-0001-KEY'");
            await db.ExecuteAsync(@"INSERT INTO mobile_activation_keys (activation_key, company_db, company_name, server_url, user_code, is_active, created_at)
                VALUES ('PLTF-0001-KEY', @Db, '', 'http://127.0.0.1:5101', 'DV1', 1, UTC_TIMESTAMP())", new { Db = TestApp.DatabaseName });
        }
        await using (var db = app.Db())
            await db.ExecuteAsync("DELETE FROM companyinfo; INSERT INTO companyinfo (companyname) VALUES ('Discovery Haulage');");
        var client = app.CreateClient();

        var first = await client.PostAsJsonAsync("/api/discovery/activate", new { activationKey = "pltf 0001key" });
        var body = JsonDocument.Parse(await first.Content.ReadAsStringAsync()).RootElement;
        Assert.Equal("Discovery Haulage", body.GetProperty("companyName").GetString());
        Assert.Equal(TestApp.DatabaseName, body.GetProperty("companyDb").GetString());

        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/discovery/activate", new { activationKey = "PLTF-0001-KEY" })).StatusCode);
    }

    [Fact]
    public async Task Load_status_chart_puts_each_load_of_the_month_in_one_bucket()
    {
        await using (var db = app.Db())
        {
            await db.ExecuteAsync("DELETE FROM loadcons");
            await db.ExecuteAsync(@"INSERT INTO loadcons (LOADEDDATE, CANCEL, ALLOCATED, LOADED, OFFLOADED, COMPLETED) VALUES
                ('2026-02-03', 'N', 'Y', 'Y', 'Y', 'Y'), ('2026-02-04', 'N', 'Y', 'Y', 'N', 'N'), ('2026-02-05', 'N', 'Y', 'Y', 'N', 'N'),
                ('2026-02-06', 'N', 'N', 'N', 'N', 'N'), ('2026-02-07', 'Y', 'Y', 'Y', 'Y', 'Y'), ('2026-03-01', 'N', 'N', 'N', 'N', 'N')");
        }

        var series = JsonDocument.Parse(await app.CreateClient().GetStringAsync("/api/metrics/charts/load-status?year=2026&month=2")).RootElement
            .EnumerateArray().ToDictionary(e => e.GetProperty("name").GetString()!, e => e.GetProperty("value").GetInt64());

        Assert.Equal(new long[] { 1, 0, 2, 0, 1 }, new[] { series["Completed"], series["Offloaded"], series["Loaded"], series["Allocated"], series["Pending"] });
    }

    [Fact]
    public async Task Net_third_party_earnings_are_the_subcontracted_loads_revenue_less_their_cost()
    {
        await using (var db = app.Db())
        {
            await db.ExecuteAsync("DELETE FROM loadcons");
            await db.ExecuteAsync(@"INSERT INTO loadcons (LOADEDDATE, CANCEL, LOADED, SUBCODE, CINVSUBT, SINVSUBT) VALUES
                ('2026-02-03', 'N', 'Y', '999999', 1000, 0), ('2026-02-04', 'N', 'Y', 'SUB1', 500, 400)");
        }

        var logistics = JsonDocument.Parse(await app.CreateClient().GetStringAsync("/api/metrics/summary?year=2026&month=2")).RootElement.GetProperty("logistics");

        Assert.Equal(1500m, logistics.GetProperty("totalRevenue").GetDecimal());
        Assert.Equal(100m, logistics.GetProperty("netThirdPartyEarnings").GetDecimal());
    }

    [Fact]
    public async Task Stores_sales_analysis_nets_credit_notes_against_invoices_per_store()
    {
        await using (var db = app.Db())
        {
            await db.ExecuteAsync("DELETE FROM audittrans; DELETE FROM loadcons; DELETE FROM contracts; DELETE FROM commodities; DELETE FROM clients;");
            await db.ExecuteAsync(@"INSERT INTO commodities (NO, NAME, ITEMCODE, STORE) VALUES (7, 'Maize', 'MZ', 2);
                INSERT INTO contracts (CONTRACTNO, COMMODITIESNO) VALUES (61, 7);
                INSERT INTO clients (DEB_CODE, DEB_NAME) VALUES ('CL1', 'Client One');
                INSERT INTO loadcons (LOADCONNO, CONTRACTNO, REGNO, CANCEL) VALUES (801, 61, 'ABC123', 'N');
                INSERT INTO audittrans (TRANTYPE, TRANNO, ACCOUNT, TRANDATE, TRANPERIOD, LOADDIESELORDER, QTY, SUBTOTAL, VATAMOUNT, DEBITAMOUNT, CREDITAMOUNT) VALUES
                    ('DI', 'IN1', 'CL1', '2026-05-10', 202605, 801, 30, 3000, 450, 3450, NULL),
                    ('DC', 'CN1', 'CL1', '2026-05-12', 202605, 801, 5, 500, 75, NULL, 575),
                    ('DI', 'IN2', 'CL1', '2026-06-01', 202606, 0, 9, 900, 135, 1035, NULL);");
        }

        var report = JsonDocument.Parse(await app.CreateClient().GetStringAsync("/api/reports/stores-sales-analysis?periodFrom=202605")).RootElement;

        var summary = report.GetProperty("summary");
        Assert.Equal(2875m, summary.GetProperty("netSalesAmountIncl").GetDecimal());
        Assert.Equal(575m, summary.GetProperty("creditNoteAmountIncl").GetDecimal());
        var store = report.GetProperty("stores")[0];
        Assert.Equal(2, store.GetProperty("storeNo").GetInt32());
        Assert.Equal(25m, store.GetProperty("totalQuantity").GetDecimal());
    }

    [Fact]
    public async Task Stores_sales_analysis_counts_an_invoice_of_several_loads_once()
    {
        await using (var db = app.Db())
        {
            await db.ExecuteAsync("DELETE FROM audittrans; DELETE FROM loadcons; DELETE FROM contracts; DELETE FROM commodities; DELETE FROM clients;");
            await db.ExecuteAsync(@"INSERT INTO commodities (NO, NAME, ITEMCODE, STORE) VALUES (7, 'Maize', 'MZ', 2);
                INSERT INTO contracts (CONTRACTNO, COMMODITIESNO) VALUES (61, 7);
                INSERT INTO clients (DEB_CODE, DEB_NAME) VALUES ('CL1', 'Client One');
                INSERT INTO loadcons (LOADCONNO, CONTRACTNO, REGNO, CANCEL, CINVOICENO) VALUES (811, 61, 'ABC123', 'N', 'MI1'), (812, 61, 'DEF456', 'N', 'MI1');
                INSERT INTO audittrans (TRANTYPE, TRANNO, ACCOUNT, TRANDATE, TRANPERIOD, LOADDIESELORDER, QTY, SUBTOTAL, VATAMOUNT, DEBITAMOUNT, CREDITAMOUNT) VALUES
                    ('DI', 'MI1', 'CL1', '2026-05-10', 202605, 0, 60, 6000, 900, 6900, NULL);");
        }

        var report = JsonDocument.Parse(await app.CreateClient().GetStringAsync("/api/reports/stores-sales-analysis?periodFrom=202605")).RootElement;

        var summary = report.GetProperty("summary");
        Assert.Equal(1, summary.GetProperty("invoiceCount").GetInt32());
        Assert.Equal(6900m, summary.GetProperty("netSalesAmountIncl").GetDecimal());
        Assert.Equal(60m, report.GetProperty("stores")[0].GetProperty("totalQuantity").GetDecimal());
    }
}
