using System.Net.Http.Json;
using System.Text.Json;
using Dapper;

namespace Talnomex.Dashboard.Backend.Tests.Washbays;

[Collection("app")]
public class WashbayImportAndReportTests(TestApp app)
{
    [Fact]
    public async Task An_import_layout_is_saved_and_copied_to_another_depot()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync("DELETE FROM washbay_importsetup WHERE DEPOTNO IN (9201, 9202);");
        var client = await WashbayOrderTests.SignedInAsync(app);
        var layout = new { depotNo = 9201, mappings = new[] {
            new { sortOrder = 1, colNo = 1, fieldName = "HORSEREGNO", fieldType = "String", displayFormat = "" },
            new { sortOrder = 2, colNo = 3, fieldName = "ORDERDATE", fieldType = "Date", displayFormat = "dd/MM/yyyy" } } };

        (await client.PostAsJsonAsync("/api/washbay-import-setup/9201", layout)).EnsureSuccessStatusCode();
        (await client.PostAsJsonAsync("/api/washbay-import-setup/copy", new { sourceDepotNo = 9201, targetDepotNo = 9202 })).EnsureSuccessStatusCode();

        var copied = (await client.GetFromJsonAsync<JsonElement>("/api/washbay-import-setup/9202")).EnumerateArray().ToList();
        Assert.Equal(new[] { "HORSEREGNO", "ORDERDATE" }, copied.Select(f => f.GetProperty("fieldName").GetString()));
        Assert.Equal("dd/MM/yyyy", copied[1].GetProperty("displayFormat").GetString());
    }

    [Fact]
    public async Task Imported_wash_orders_are_created_invoiced_both_ways_and_left_out_of_the_open_orders_report()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync(@"
                DELETE FROM washbay_depots WHERE DEPOTCODE = 9203; DELETE FROM washbaytrans WHERE DEPOTCODE = 9203;
                INSERT INTO washbay_depots (DEPOTCODE, DEPOTNAME) VALUES (9203, 'Import Bay');");
        var client = app.CreateClient();
        var batch = new { depotCode = 9203, washType = 9101, doSupplierInvoice = true, supplierCode = "WBSUP", doCustomerInvoice = true,
            items = new[] { new { horseRegNo = "CA55XY", subCode = "WBSUB1", orderDate = "2025-04-01", docket = "WB-I1", depotPrice = 400m, stdPrice = 520m, sInvNo = "WBS-80" } } };

        var result = await (await client.PostAsJsonAsync("/api/washbay-import-orders/process-batch", batch)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(1, result.GetProperty("importedNew").GetInt32());
        await using (var db = app.Db())
        {
            var order = await db.QuerySingleAsync("SELECT CINVOICED, SINVOICED, SINVNO, ORDERCOMP, BATCHIMPORT FROM washbaytrans WHERE DEPOTCODE = 9203");
            Assert.Equal("Y", (string)order.CINVOICED);
            Assert.Equal("WBS-80", (string)order.SINVNO);
            Assert.Equal("Y", (string)order.BATCHIMPORT);
            await db.ExecuteAsync("INSERT INTO washbaytrans (ORDERDATE, DEPOTCODE, AMOUNT, ORDERCOSTPRICE, CINVOICED, CANCELORDER, DOCKET) VALUES ('2025-04-02', 9203, 300, 250, 'N', 'N', 'WB-I2');");
        }

        var report = await client.GetFromJsonAsync<JsonElement>("/api/reports/washbay-orders/orders?startDate=2025-04-01&endDate=2025-04-30&depotCode=9203");
        Assert.Equal(1, report.GetProperty("ordersCount").GetInt32());
        Assert.Equal(50m, report.GetProperty("grossProfit").GetDecimal());
        Assert.Equal("WB-I2", report.GetProperty("orders")[0].GetProperty("docketNo").GetString());
    }

    [Fact]
    public async Task Importing_an_already_invoiced_wash_again_adds_no_second_order()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync(@"
                DELETE FROM washbay_depots WHERE DEPOTCODE = 9204; DELETE FROM washbaytrans WHERE DEPOTCODE = 9204;
                INSERT INTO washbay_depots (DEPOTCODE, DEPOTNAME) VALUES (9204, 'Reimport Bay');");
        var client = app.CreateClient();
        var batch = new { depotCode = 9204, washType = 9101, doCustomerInvoice = true,
            items = new[] { new { horseRegNo = "RE44XY", subCode = "WBSUB1", orderDate = "2025-04-03", docket = "WB-R1", depotPrice = 400m, stdPrice = 520m } } };

        (await client.PostAsJsonAsync("/api/washbay-import-orders/process-batch", batch)).EnsureSuccessStatusCode();
        (await client.PostAsJsonAsync("/api/washbay-import-orders/process-batch", batch)).EnsureSuccessStatusCode();
        await using var check = app.Db();
        Assert.Equal(1, await check.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM washbaytrans WHERE DEPOTCODE = 9204"));
    }
}
