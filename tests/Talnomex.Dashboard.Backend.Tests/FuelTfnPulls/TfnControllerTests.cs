using System.Net;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Talnomex.Dashboard.Backend.Tests.FuelTfnPulls;

[Collection("app")]
public class TfnControllerTests(TestApp app)
{
    /// <summary>
    /// TFN login in apiservers row 1 (account 01/&lt;order&gt;, no url: the program's ExternalApis:Tfn), a
    /// TFN-invoiced depot 41 and an open TFN order of subcontractor SUB1 for truck TX11GP.
    /// </summary>
    private async Task SetUpAsync(int orderNo)
    {
        app.Stubs.Services.GetRequiredService<ExternalApis.Store>().Add("Tfn/users", new JsonObject { ["username"] = "tfn-api", ["password"] = "pw" });
        await using var db = app.Db();
        await db.ExecuteAsync(@"DELETE FROM companyinfo; INSERT INTO companyinfo (COMPANYNAME, disable_all_api_pull, tfn_pull_enabled) VALUES ('Haul Co', 'N', 'N');
            DELETE FROM apiservers WHERE apino = 1; DELETE FROM apiserverschild WHERE apiserverno = 1; DELETE FROM supplierapiaccessinfo WHERE apitype = 1;
            INSERT INTO apiservers (apino, apidescription, apiuser, apipassword, apiaccount) VALUES (1, 'TFN', 'tfn-api', 'pw', CONCAT('01/', @OrderNo));
            INSERT INTO apiserverschild (apiserverno, subcontractorno, apiaccountno) VALUES (1, '999999', CONCAT('01/', @OrderNo));
            DELETE FROM diesel_depots WHERE DEPOTCODE = 41;
            INSERT INTO diesel_depots (DEPOTCODE, DEPOTNAME, tfnonlinelink, tfnsuppliercode, tfndepotcode, tfnproduct, tfnuseinvoice) VALUES (41, 'TFN North', 'Y', 'S41', '41', 'D0', 'Y');
            DELETE FROM subgeneralinfo WHERE CRNUMBER = 'SUB1'; INSERT INTO subgeneralinfo (CRNUMBER, CRNAME, ORDERBALANCE, CURRENTBALANCE) VALUES ('SUB1', 'Sub One', 10000, 0);
            DELETE FROM truckinfo WHERE REGISTRATIONO = 'TX11GP'; INSERT INTO truckinfo (REGISTRATIONO, FLEETNO, CRNUMBER, tanksize) VALUES ('TX11GP', 'F11', 'SUB1', 600);
            DELETE FROM dieseltrans WHERE ODERNO = @OrderNo;
            INSERT INTO dieseltrans (ODERNO, ORDERDATE, DEPOTCODE, SUBCODE, HORSEREGNO, ORDERLITER, DEPOTPRICE, ORDERAMOUNT, ORDERBYCODE, INVOICED, SINVOICED, CANCELORDER)
            VALUES (@OrderNo, CURDATE(), 41, 'SUB1', 'TX11GP', 300, 22.50, 6750, 'TFN', 'N', 'N', 'N');", new { OrderNo = orderNo });
    }

    /// <summary>A TFN pump transaction of 250 L (R 5000 incl. R 650 VAT) that used TFN order ORD/01/{orderNo}/{orderNo}.</summary>
    private void AddTransaction(int orderNo) =>
        app.Stubs.Services.GetRequiredService<ExternalApis.Store>().Add("Tfn/transactions", JsonNode.Parse($$"""
            {"TransactionID": "T{{orderNo}}", "CustomerNumber": "01/{{orderNo}}", "CapturedDate": "{{DateTime.UtcNow.AddHours(-1):yyyy-MM-ddTHH:mm:ss}}Z",
             "TransactionDate": "{{DateTime.UtcNow.AddHours(-2):yyyy-MM-ddTHH:mm:ss}}Z", "ProductCode": "D0", "Amount": 5000, "VAT": 650, "Litres": 250,
             "Odometer": 412000, "SupplierNumber": "41", "SupplierName": "TFN North", "VehicleRegistration": "TX11GP",
             "UtilisedOrders": [{"OrderNumber": "ORD/01/{{orderNo}}/{{orderNo}}", "CustomerReferences": "{{orderNo}}", "AllocatedLitres": 250}]}
            """)!.AsObject());

    [Fact]
    public async Task Pulled_TFN_transactions_settle_the_open_order_they_name_on_both_sides_and_move_the_run_date()
    {
        await SetUpAsync(9101);
        AddTransaction(9101);

        var response = await app.CreateClient().PostAsync($"/api/tfn/pull-transactions?capturedDateAfter={DateTime.UtcNow.AddDays(-1):yyyy-MM-ddTHH:mm:ss}", null);

        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.StatusCode == HttpStatusCode.OK, body);
        Assert.Contains("\"errorCount\":0", body);
        using var json = JsonDocument.Parse(body);
        Assert.Equal((1, 1, 0), (json.RootElement.GetProperty("syncedCount").GetInt32(), json.RootElement.GetProperty("matchedOrdersCount").GetInt32(), json.RootElement.GetProperty("errorCount").GetInt32()));
        await using var db = app.Db();
        var order = await db.QuerySingleAsync(@"SELECT INVOICED, SINVOICED, INVOICELITERS, SINVOICEAMOUNT, ORDERCOSTPRICE, INVOICEAMOUNT, CRE_INVNO, CRE_CODE, invoicenumber, ODOREADING FROM dieseltrans WHERE ODERNO = 9101");
        Assert.Equal(("Y", "Y", 250m, 5000m, 17.4m, 5625m), ((string)order.INVOICED, (string)order.SINVOICED, (decimal)order.INVOICELITERS, (decimal)order.SINVOICEAMOUNT, (decimal)order.ORDERCOSTPRICE, (decimal)order.INVOICEAMOUNT));
        Assert.Equal(("ORD/01/9101/9101", "S41", 412000), ((string)order.CRE_INVNO, (string)order.CRE_CODE, (int)order.ODOREADING));
        Assert.False(string.IsNullOrWhiteSpace((string)order.invoicenumber));
        // The subcontractor's open order amount becomes owed: 250 L at the depot price of 22.50.
        Assert.Equal((4375m, 5625m), await db.QuerySingleAsync<(decimal, decimal)>("SELECT ORDERBALANCE, CURRENTBALANCE FROM subgeneralinfo WHERE CRNUMBER = 'SUB1'"));
        Assert.Equal("9101", await db.ExecuteScalarAsync<string>("SELECT customer_reference FROM tfn_completed_transactions WHERE transaction_id = 'T9101'"));
        Assert.Equal(1, await db.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM autoemaildiesel WHERE orderno = 9101"));
        Assert.NotNull(await db.ExecuteScalarAsync<DateTime?>("SELECT lastrundate FROM apiserverschild WHERE apiserverno = 1"));
    }

    [Fact]
    public async Task The_auto_pull_runs_the_configured_accounts_when_switched_on_and_logs_one_automatic_run()
    {
        await SetUpAsync(9102);
        AddTransaction(9102);
        await using var db = app.Db();
        await db.ExecuteAsync(Services.ProcessRunLogService.CreateTableSql);
        await db.ExecuteAsync("UPDATE companyinfo SET tfn_pull_enabled = 'Y'");
        await db.ExecuteAsync("UPDATE apiserverschild SET lastrundate = @Since WHERE apiserverno = 1; DELETE FROM process_run_logs WHERE process_key = 'TFN_INVOICE_PULL';", new { Since = DateTime.UtcNow.AddDays(-1) });
        var job = app.Services.GetServices<IHostedService>().Single(s => s.GetType().Name == "TfnTransactionPullBackgroundService");
        var check = job.GetType().GetMethod("CheckAndRunTfnPullIfDueAsync", BindingFlags.NonPublic | BindingFlags.Instance)!;

        await (Task)check.Invoke(job, new object[] { CancellationToken.None })!;

        Assert.Equal("Y", await db.ExecuteScalarAsync<string>("SELECT INVOICED FROM dieseltrans WHERE ODERNO = 9102"));
        var run = await db.QuerySingleAsync("SELECT status, triggered_by, processed_count FROM process_run_logs WHERE process_key = 'TFN_INVOICE_PULL' AND entry_type = 'HISTORY' AND trigger_type = 'AUTO'");
        Assert.Equal(("SUCCESS", "SYSTEM", 1), ((string)run.status, (string)run.triggered_by, (int)run.processed_count));

        // Switched off: the next check pulls nothing.
        await db.ExecuteAsync("UPDATE companyinfo SET tfn_pull_enabled = 'N'");
        await (Task)check.Invoke(job, new object[] { CancellationToken.None })!;
        Assert.Equal(1, await db.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM process_run_logs WHERE process_key = 'TFN_INVOICE_PULL' AND entry_type = 'HISTORY' AND trigger_type = 'AUTO'"));
    }

    [Fact]
    public async Task An_order_is_looked_up_on_TFN_by_its_full_order_number()
    {
        await SetUpAsync(9104);
        var store = app.Stubs.Services.GetRequiredService<ExternalApis.Store>();
        store.Add("Tfn/vehicles", new JsonObject { ["customerNumber"] = "01/9104", ["Registration"] = "TX11GP", ["TankSize"] = 600 });
        var client = app.CreateClient();
        using var pushed = JsonDocument.Parse(await (await client.PostAsync("/api/tfn/push/9104", null)).Content.ReadAsStringAsync());

        using var found = JsonDocument.Parse(await client.GetStringAsync($"/api/tfn/order/{pushed.RootElement.GetProperty("tfnOrderNo").GetString()}"));
        Assert.Equal(200, found.RootElement.GetProperty("statusCode").GetInt32());
        Assert.Equal("9104", found.RootElement.GetProperty("order").GetProperty("CustomerReference").GetString());
    }

    [Fact]
    public async Task An_order_is_sent_to_TFN_once_and_a_cancel_deletes_it_on_TFN_and_voids_it_here()
    {
        await SetUpAsync(9103);
        var store = app.Stubs.Services.GetRequiredService<ExternalApis.Store>();
        store.Add("Tfn/vehicles", new JsonObject { ["customerNumber"] = "01/9103", ["Registration"] = "TX11GP", ["TankSize"] = 600 });
        var client = app.CreateClient();

        using var pushed = JsonDocument.Parse(await (await client.PostAsync("/api/tfn/push/9103", null)).Content.ReadAsStringAsync());
        var tfnOrderNo = pushed.RootElement.GetProperty("tfnOrderNo").GetString()!;
        Assert.StartsWith("ORD/01/9103/", tfnOrderNo);
        await using var db = app.Db();
        Assert.Equal((tfnOrderNo, "Y"), await db.QuerySingleAsync<(string, string)>("SELECT tfnorderno, tfnpushed FROM dieseltrans WHERE ODERNO = 9103"));
        var sent = store.List("Tfn/orders").Single(o => o["OrderNumber"]?.ToString() == tfnOrderNo);
        Assert.Equal(("9103", 300d), (sent["CustomerReference"]!.ToString(), sent["Entries"]![0]!["MaxAllocation"]!.GetValue<double>()));

        // A second push sends nothing and answers with the stored number.
        using var again = JsonDocument.Parse(await (await client.PostAsync("/api/tfn/push/9103", null)).Content.ReadAsStringAsync());
        Assert.Equal(tfnOrderNo, again.RootElement.GetProperty("tfnOrderNo").GetString());
        Assert.Single(store.List("Tfn/orders"), o => o["CustomerReference"]?.ToString() == "9103");

        var cancel = await client.PostAsync("/api/tfn/cancel/9103", null);
        Assert.Equal(HttpStatusCode.OK, cancel.StatusCode);
        Assert.True(sent["IsDeleted"]!.GetValue<bool>());
        Assert.Equal(("Y", "C"), await db.QuerySingleAsync<(string, string)>("SELECT CANCELORDER, tfnpushed FROM dieseltrans WHERE ODERNO = 9103"));
    }
}
