using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;

namespace Talnomex.Dashboard.Backend.Tests.ProcurementStock;

[Collection("app")]
public class StockAssemblyTests(TestApp app)
{
    [Fact]
    public async Task Approved_assembly_consumes_components_and_books_the_finished_item_at_unit_cost()
    {
        await using (var db = app.Db())
        {
            await db.ExecuteAsync("INSERT INTO stockmain (STOCKCODE, STOCKDESC) VALUES ('SA-KIT', 'Service kit'), ('SA-FLT', 'Filter'), ('SA-BLT', 'Belt')");
            await db.ExecuteAsync("INSERT INTO stock (STOCKCODE, SITECODE, WAREHOUSE, STOCKQTY, COSTPRICE) VALUES ('SA-FLT', 5, 1, 10, 15), ('SA-BLT', 5, 1, 1, 40)");
            await db.ExecuteAsync("INSERT INTO stockprices (STOCKCODE, SITECODE, WAREHOUSE, STDPRICE, CONFIRMED) VALUES ('SA-KIT', 5, 1, 100, 'Y')");
        }
        var client = app.CreateClient();

        var bom = await client.PostAsJsonAsync("/api/stockassembly/boms", new { finishedStockCode = "SA-KIT", bomName = "Kit", lines = new[] { new { componentStockCode = "SA-FLT", qtyRequired = 2, lineOrder = 1 } } });
        Assert.Equal(HttpStatusCode.OK, bom.StatusCode);

        var preview = JsonDocument.Parse(await (await client.PostAsJsonAsync("/api/stockassembly/preview-cost", new
        {
            finishedStockCode = "SA-KIT", siteCode = 5, warehouse = 1, qtyToProduce = 2,
            components = new[] { new { componentStockCode = "SA-FLT", qtyNeeded = 4 }, new { componentStockCode = "SA-BLT", qtyNeeded = 2 } }
        })).Content.ReadAsStringAsync()).RootElement;
        Assert.Equal(70m, preview.GetProperty("unitCost").GetDecimal());
        Assert.Equal(100m, preview.GetProperty("resolvedSellingPrice").GetDecimal());
        Assert.False(preview.GetProperty("allStockAvailable").GetBoolean());

        var order = JsonDocument.Parse(await (await client.PostAsJsonAsync("/api/stockassembly/orders", new
        {
            siteCode = 5, warehouse = 1, finishedStockCode = "SA-KIT", qtyProduced = 2,
            lines = new[] { new { componentStockCode = "SA-FLT", qtyUsed = 4 } }
        })).Content.ReadAsStringAsync()).RootElement;
        int id = order.GetProperty("assemblyId").GetInt32();
        Assert.Equal("PENDING_APPROVAL", order.GetProperty("status").GetString());

        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync($"/api/stockassembly/orders/{id}/approve", null)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync($"/api/stockassembly/orders/{id}/approve", null)).StatusCode);
        await using (var db = app.Db())
        {
            Assert.Equal(6m, await db.ExecuteScalarAsync<decimal>("SELECT STOCKQTY FROM stock WHERE STOCKCODE = 'SA-FLT' AND SITECODE = 5"));
            var kit = await db.QuerySingleAsync("SELECT STOCKQTY, COSTPRICE FROM stock WHERE STOCKCODE = 'SA-KIT' AND SITECODE = 5 AND WAREHOUSE = 1");
            Assert.Equal(2m, (decimal)kit.STOCKQTY);
            Assert.Equal(30m, (decimal)kit.COSTPRICE);
        }
    }

    [Fact]
    public async Task Assembly_short_of_a_component_is_not_approved_and_can_be_rejected()
    {
        await using (var db = app.Db())
        {
            await db.ExecuteAsync("INSERT INTO stockmain (STOCKCODE, STOCKDESC) VALUES ('SA-K2', 'Kit two'), ('SA-C2', 'Clamp')");
            await db.ExecuteAsync("INSERT INTO stock (STOCKCODE, SITECODE, WAREHOUSE, STOCKQTY, COSTPRICE) VALUES ('SA-C2', 5, 1, 1, 5)");
        }
        var client = app.CreateClient();
        var order = JsonDocument.Parse(await (await client.PostAsJsonAsync("/api/stockassembly/orders", new
        {
            siteCode = 5, warehouse = 1, finishedStockCode = "SA-K2", qtyProduced = 1,
            lines = new[] { new { componentStockCode = "SA-C2", qtyUsed = 3 } }
        })).Content.ReadAsStringAsync()).RootElement;
        int id = order.GetProperty("assemblyId").GetInt32();

        var approve = await client.PostAsync($"/api/stockassembly/orders/{id}/approve", null);
        Assert.Equal(HttpStatusCode.BadRequest, approve.StatusCode);
        Assert.Contains("Insufficient stock for component 'SA-C2'", await approve.Content.ReadAsStringAsync());

        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync($"/api/stockassembly/orders/{id}/reject", new { reason = "Short" })).StatusCode);
        var after = JsonDocument.Parse(await client.GetStringAsync($"/api/stockassembly/orders/{id}")).RootElement;
        Assert.Equal("REJECTED", after.GetProperty("status").GetString());
        Assert.Equal("Short", after.GetProperty("rejectionReason").GetString());
    }
}
