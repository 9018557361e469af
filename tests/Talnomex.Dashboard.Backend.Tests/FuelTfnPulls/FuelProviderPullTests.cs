using System.Net;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Tests.FuelTfnPulls;

[Collection("app")]
public class FuelProviderPullTests(TestApp app)
{
    private ExternalApis.Store Store => app.Stubs.Services.GetRequiredService<ExternalApis.Store>();

    [Fact]
    public async Task A_staff_pull_of_Depot_Flow_settles_the_completed_order_and_cancels_the_one_Depot_Flow_cancelled()
    {
        await using (var db = app.Db())
        {
            await db.ExecuteAsync(@"DELETE FROM companyinfo; INSERT INTO companyinfo (COMPANYNAME, disable_all_api_pull) VALUES ('Haul Co', 'N');
                DELETE FROM apiservers WHERE apino = 12; INSERT INTO apiservers (apino, apidescription, apikey) VALUES (12, 'Depot Flow', 'df-key');
                DELETE FROM diesel_depots WHERE DEPOTCODE = 51; INSERT INTO diesel_depots (DEPOTCODE, DEPOTNAME, depotflowLink, depotflowSupplier) VALUES (51, 'DF Depot', 'Y', 'DFS');
                DELETE FROM subgeneralinfo WHERE CRNUMBER = 'SUB2'; INSERT INTO subgeneralinfo (CRNUMBER, CRNAME, ORDERBALANCE, CURRENTBALANCE) VALUES ('SUB2', 'Sub Two', 10000, 0);
                DELETE FROM dieseltrans WHERE DEPOTCODE = 51 OR ODERNO IN (9201, 9202);
                INSERT INTO dieseltrans (ODERNO, ORDERDATE, DEPOTCODE, SUBCODE, HORSEREGNO, ORDERLITER, DEPOTPRICE, ORDERAMOUNT, CRE_INVNO, INVOICED, SINVOICED, CANCELORDER) VALUES
                    (9201, CURDATE(), 51, 'SUB2', 'DF11GP', 200, 23, 4600, 'DF-9201', 'N', 'N', 'N'),
                    (9202, CURDATE(), 51, 'SUB2', 'DF12GP', 100, 23, 2300, 'DF-9202', 'N', 'N', 'N');");
        }
        Store.Add("DepotFlow/orders", JsonNode.Parse($$"""
            {"order_number": "DF-9201", "status": "completed", "customer_reference": "9201", "litres_dispensed": 180, "pump_price_per_litre": 20.5,
             "total_charged": 3690, "odometer_reading": 300100, "pump_completion_at": "{{DateTime.Today:yyyy-MM-dd}} 10:00:00"}
            """)!.AsObject());
        Store.Add("DepotFlow/orders", new JsonObject { ["order_number"] = "DF-9202", ["status"] = "cancelled", ["customer_reference"] = "9202" });
        var client = app.CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer",
            app.Services.GetRequiredService<ISessionTokenService>().CreateStaffToken("df1", "df1@example.com", TestApp.DatabaseName));

        using var result = JsonDocument.Parse(await (await client.PostAsync("/api/fuel-pulls/depotflow/pull-invoices", null)).Content.ReadAsStringAsync());

        var r = result.RootElement;
        Assert.Equal(("SUCCESS", 2, 1, 1), (r.GetProperty("status").GetString(), r.GetProperty("openOrdersChecked").GetInt32(), r.GetProperty("processedCount").GetInt32(), r.GetProperty("cancelledCount").GetInt32()));
        await using var check = app.Db();
        var settled = await check.QuerySingleAsync("SELECT INVOICED, SINVOICED, ORDERLITER, ORDERCOSTPRICE, SINVOICEAMOUNT, INVOICEAMOUNT, CRE_CODE, ODOREADING, invoicenumber FROM dieseltrans WHERE ODERNO = 9201");
        Assert.Equal(("Y", "Y", 180m, 20.5m, 3690m, 4140m, "DFS", 300100),
            ((string)settled.INVOICED, (string)settled.SINVOICED, (decimal)settled.ORDERLITER, (decimal)settled.ORDERCOSTPRICE, (decimal)settled.SINVOICEAMOUNT, (decimal)settled.INVOICEAMOUNT, (string)settled.CRE_CODE, (int)settled.ODOREADING));
        Assert.Equal(r.GetProperty("generatedInvoiceNumbers")[0].GetString(), (string)settled.invoicenumber);
        Assert.Equal(("Y", "APIUSER"), await check.QuerySingleAsync<(string, string)>("SELECT CANCELORDER, CANCELBY FROM dieseltrans WHERE ODERNO = 9202"));
        // Both open order amounts leave the order balance; the settled one becomes owed at the depot price.
        Assert.Equal((3100m, 4140m), await check.QuerySingleAsync<(decimal, decimal)>("SELECT ORDERBALANCE, CURRENTBALANCE FROM subgeneralinfo WHERE CRNUMBER = 'SUB2'"));
        Assert.Equal("DF1", await check.ExecuteScalarAsync<string>("SELECT triggered_by FROM process_run_logs WHERE process_key = 'DEPOTFLOW_INVOICE_PULL' AND entry_type = 'HISTORY' ORDER BY id DESC LIMIT 1"));

        // A provider nobody knows runs nothing; a caller without a session is turned away.
        using var unknown = JsonDocument.Parse(await (await client.PostAsync("/api/fuel-pulls/acme/pull-invoices", null)).Content.ReadAsStringAsync());
        Assert.False(unknown.RootElement.GetProperty("success").GetBoolean());
        Assert.Equal(HttpStatusCode.Unauthorized, (await app.CreateClient().PostAsync("/api/fuel-pulls/depotflow/pull-invoices", null)).StatusCode);
    }

    [Fact]
    public async Task A_Tungsten_pull_settles_the_order_its_transaction_names_at_the_dispensed_litres()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync(@"DELETE FROM companyinfo; INSERT INTO companyinfo (COMPANYNAME, disable_all_api_pull) VALUES ('Haul Co', 'N');
                DELETE FROM apiservers WHERE apino = 13; INSERT INTO apiservers (apino, apidescription, apiuser, apipassword, apikey) VALUES (13, 'Tungsten', 'tg-user', 'tg-pw', 'ST5');
                DELETE FROM diesel_depots WHERE DEPOTCODE = 71; INSERT INTO diesel_depots (DEPOTCODE, DEPOTNAME, tungstenLink, tungstenSupplier) VALUES (71, 'TG Depot', 'Y', 'TGS');
                DELETE FROM dieseltrans WHERE DEPOTCODE = 71 OR ODERNO = 9401;
                INSERT INTO dieseltrans (ODERNO, ORDERDATE, DEPOTCODE, SUBCODE, HORSEREGNO, ORDERLITER, DEPOTPRICE, ORDERAMOUNT, CRE_INVNO, INVOICED, SINVOICED, CANCELORDER) VALUES
                    (9401, CURDATE(), 71, 'SUB2', 'TG11GP', 300, 22, 6600, '700401', 'N', 'N', 'N');");
        Store.Add("Tungsten/transactions", JsonNode.Parse($$"""
            {"stid": "ST5", "TransKey": "700401", "RegistrationNo": "TG11GP", "Quantity": 250, "UnitPrice": 20, "Amount": 5000, "TransDate": "{{DateTime.Today:yyyy-MM-dd}}"}
            """)!.AsObject());
        var client = app.CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer",
            app.Services.GetRequiredService<ISessionTokenService>().CreateStaffToken("tg1", "tg1@example.com", TestApp.DatabaseName));

        using var result = JsonDocument.Parse(await (await client.PostAsync("/api/fuel-pulls/tungsten/pull-invoices", null)).Content.ReadAsStringAsync());

        Assert.Equal(1, result.RootElement.GetProperty("processedCount").GetInt32());
        await using var check = app.Db();
        Assert.Equal(("Y", 250m, 5000m, "TGS"), await check.QuerySingleAsync<(string, decimal, decimal, string)>(
            "SELECT SINVOICED, ORDERLITER, SINVOICEAMOUNT, CRE_CODE FROM dieseltrans WHERE ODERNO = 9401"));
    }

    [Fact]
    public async Task A_Tungsten_transaction_with_only_a_voucher_settles_the_order_of_that_cardless_code()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync(@"DELETE FROM companyinfo; INSERT INTO companyinfo (COMPANYNAME, disable_all_api_pull) VALUES ('Haul Co', 'N');
                DELETE FROM apiservers WHERE apino = 13; INSERT INTO apiservers (apino, apidescription, apiuser, apipassword, apikey) VALUES (13, 'Tungsten', 'tg-user', 'tg-pw', 'ST6');
                DELETE FROM diesel_depots WHERE DEPOTCODE = 72; INSERT INTO diesel_depots (DEPOTCODE, DEPOTNAME, tungstenLink, tungstenSupplier) VALUES (72, 'TG Depot 2', 'Y', 'TGS');
                DELETE FROM dieseltrans WHERE DEPOTCODE = 72 OR ODERNO = 9402;
                INSERT INTO dieseltrans (ODERNO, ORDERDATE, DEPOTCODE, SUBCODE, HORSEREGNO, ORDERLITER, DEPOTPRICE, ORDERAMOUNT, PASTELREF, INVOICED, SINVOICED, CANCELORDER) VALUES
                    (9402, CURDATE(), 72, 'SUB2', 'TG12GP', 300, 22, 6600, 'CL9402', 'N', 'N', 'N');");
        Store.Add("Tungsten/transactions", JsonNode.Parse($$"""
            {"stid": "ST6", "VoucherNo": "CL9402", "Quantity": 240, "UnitPrice": 20, "Amount": 4800, "TransDate": "{{DateTime.Today:yyyy-MM-dd}}"}
            """)!.AsObject());
        var client = app.CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer",
            app.Services.GetRequiredService<ISessionTokenService>().CreateStaffToken("tg2", "tg2@example.com", TestApp.DatabaseName));

        await client.PostAsync("/api/fuel-pulls/tungsten/pull-invoices", null);

        await using var check = app.Db();
        Assert.Equal(("Y", 240m), await check.QuerySingleAsync<(string, decimal)>("SELECT SINVOICED, ORDERLITER FROM dieseltrans WHERE ODERNO = 9402"));
    }

    [Fact]
    public async Task Rps_Tffl_and_Melnezo_pulls_settle_the_order_at_what_the_provider_dispensed()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync(@"DELETE FROM companyinfo; INSERT INTO companyinfo (COMPANYNAME, disable_all_api_pull) VALUES ('Haul Co', 'N');
                DELETE FROM apiservers WHERE apino IN (5, 6, 10); INSERT INTO apiservers (apino, apikey) VALUES (10, 'rps-k'), (6, 'tffl-k'), (5, 'mz-k');
                DELETE FROM diesel_depots WHERE DEPOTCODE IN (91, 92, 93);
                INSERT INTO diesel_depots (DEPOTCODE, DEPOTNAME, RPSLink, tfflonlinelink, melnezoonlinelink) VALUES (91, 'RPS', 'Y', 'N', 'N'), (92, 'TFFL', 'N', 'Y', 'N'), (93, 'MZ', 'N', 'N', 'Y');
                DELETE FROM dieseltrans WHERE DEPOTCODE IN (91, 92, 93) OR ODERNO IN (9501, 9502, 9503);
                INSERT INTO dieseltrans (ODERNO, ORDERDATE, DEPOTCODE, SUBCODE, HORSEREGNO, ORDERLITER, DEPOTPRICE, ORDERAMOUNT, PASTELREF, INVOICED, SINVOICED, CANCELORDER) VALUES
                    (9501, CURDATE(), 91, 'SUB2', 'RP11GP', 100, 20, 2000, NULL, 'N', 'N', 'N'), (9502, CURDATE(), 92, 'SUB2', 'TF11GP', 100, 20, 2000, NULL, 'N', 'N', 'N'),
                    (9503, CURDATE(), 93, 'SUB2', 'MZ11GP', 100, 20, 2000, 'MZ9503', 'N', 'N', 'N');");
        var rps = Store.Add("Rps/orders", new JsonObject { ["order_number"] = "RPS9501", ["status"] = "open" });
        Store.Add("Rps/transactions", JsonNode.Parse($$"""{"order_id": {{rps["id"]}}, "id": "RTX-1", "volume_dispensed_litres": 90, "cents_per_litre": 1950, "amount_in_cents": 175500, "odometer_recorded": 1200, "dispensed_at": "{{DateTime.Today:yyyy-MM-dd}} 09:00:00"}""")!.AsObject());
        var tffl = Store.Add("Tffl/orders", new JsonObject { ["orderNumber"] = "TF9502", ["status"] = "OPEN" });
        Store.Add("Tffl/fills", JsonNode.Parse($$"""{"orderNumber": "TF9502", "actualLitres": 95, "pricePerLiter": 19.8, "resalePrice": 1881, "odometerReading": 8800, "updatedAt": "{{DateTime.Today:yyyy-MM-dd}} 10:00:00"}""")!.AsObject());
        Store.Add("Melnezo/orders", JsonNode.Parse($$"""{"env": "LIVE", "custorderref": "9503", "status": "C", "dispenselitres": "75", "unitprice": "21.5", "total": "1612.5", "odometer": "5400", "dispensedate": "{{DateTime.Today:yyyy-MM-dd}} 11:00:00", "invoiceref": "MZI-1"}""")!.AsObject());
        await using (var db = app.Db())
            await db.ExecuteAsync("UPDATE dieseltrans SET rpsid = @R, PASTELREF = @R WHERE ODERNO = 9501; UPDATE dieseltrans SET PASTELREF = @T WHERE ODERNO = 9502;", new { R = rps["id"]!.ToString(), T = tffl["id"]!.ToString() });
        var client = app.CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer",
            app.Services.GetRequiredService<ISessionTokenService>().CreateStaffToken("pl1", "pl1@example.com", TestApp.DatabaseName));

        foreach (var provider in new[] { "rps", "tffl", "melnezo" })
            Assert.Equal(1, JsonDocument.Parse(await (await client.PostAsync($"/api/fuel-pulls/{provider}/pull-invoices", null)).Content.ReadAsStringAsync()).RootElement.GetProperty("processedCount").GetInt32());

        await using var check = app.Db();
        Assert.Equal(new[] { ("Y", 90m, 1755m, "RTX-1"), ("Y", 95m, 1881m, "TF9502"), ("Y", 75m, 1612.5m, "MZI-1") }, (await check.QueryAsync<(string, decimal, decimal, string)>(
            "SELECT INVOICED, ORDERLITER, SINVOICEAMOUNT, CRE_INVNO FROM dieseltrans WHERE ODERNO IN (9501, 9502, 9503) ORDER BY ODERNO")).ToArray());
    }

    [Fact]
    public async Task The_auto_pull_of_an_enabled_provider_settles_the_orders_FMS_reports_filled()
    {
        await using var db = app.Db();
        await db.ExecuteAsync(@"DELETE FROM companyinfo; INSERT INTO companyinfo (COMPANYNAME, disable_all_api_pull, fms_pull_enabled) VALUES ('Haul Co', 'N', 'Y');
            DELETE FROM apiservers WHERE apino = 2; INSERT INTO apiservers (apino, apidescription, apiuser, apipassword, apiorderprefix) VALUES (2, 'FMS', 'fms-user', 'fms-pw', 'CV');
            DELETE FROM apiserverschild WHERE apiserverno = 2; INSERT INTO apiserverschild (apiserverno, subcontractorno, apiaccountno, subsregno) VALUES (2, 'SUB3', 'C77', '');
            DELETE FROM diesel_depots WHERE DEPOTCODE = 61; INSERT INTO diesel_depots (DEPOTCODE, DEPOTNAME, FMSonlinelink, fmssupplier) VALUES (61, 'FMS Depot', 'Y', 'FMSS');
            DELETE FROM dieseltrans WHERE ODERNO = 9301;
            INSERT INTO dieseltrans (ODERNO, ORDERDATE, DEPOTCODE, SUBCODE, HORSEREGNO, ORDERLITER, DEPOTPRICE, ORDERAMOUNT, INVOICED, SINVOICED, CANCELORDER)
            VALUES (9301, CURDATE(), 61, '999999', 'FM11GP', 150, 0, 0, 'N', 'N', 'N');");
        Store.Add("Fms/users", new JsonObject { ["ApiUserName"] = "fms-user", ["ApiPwordAuth"] = "fms-pw" });
        Store.Add("Fms/transactions", JsonNode.Parse($$"""
            {"ApiClientNo": "C77", "SUMAORDERNO": "CV9301", "FMSORDERNO": "FMS-77", "REGNO": "FM 11 GP", "LITRESUSED": 140, "CLIENTCOST": 2800,
             "ODOREADING": "ODO: 98000", "TRANDATE": "{{DateTime.Today:yyyy-MM-dd}}"}
            """)!.AsObject());
        var job = app.Services.GetServices<IHostedService>().Single(s => s.GetType().Name == "FuelProviderPullBackgroundService");

        try
        {
            await (Task)job.GetType().GetMethod("CheckAndRunDueProvidersAsync", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(job, new object[] { CancellationToken.None })!;
        }
        finally
        {
            await db.ExecuteAsync("UPDATE companyinfo SET fms_pull_enabled = 'N'");
        }

        // Own fleet: invoiced at what FMS charged, 2800 for 140 L.
        var order = await db.QuerySingleAsync("SELECT INVOICED, SINVOICED, CRE_INVNO, ORDERCOSTPRICE, INVOICEAMOUNT, ODOREADING FROM dieseltrans WHERE ODERNO = 9301");
        Assert.Equal(("Y", "Y", "FMS-77", 20m, 2800m, 98000), ((string)order.INVOICED, (string)order.SINVOICED, (string)order.CRE_INVNO, (decimal)order.ORDERCOSTPRICE, (decimal)order.INVOICEAMOUNT, (int)order.ODOREADING));
        Assert.Equal(("SUCCESS", "AUTO"), await db.QuerySingleAsync<(string, string)>("SELECT status, trigger_type FROM process_run_logs WHERE process_key = 'FMS_INVOICE_PULL' AND entry_type = 'HISTORY' ORDER BY id DESC LIMIT 1"));
        Assert.NotNull(await db.ExecuteScalarAsync<DateTime?>("SELECT lastrundate FROM apiserverschild WHERE apiserverno = 2 AND subcontractorno = 'SUB3'"));
    }
}
