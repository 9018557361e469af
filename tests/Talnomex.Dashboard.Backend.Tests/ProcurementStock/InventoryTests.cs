using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Talnomex.Dashboard.Backend.Tests.ProcurementStock;

[Collection("app")]
public class InventoryTests(TestApp app)
{
    private static async Task<JsonElement> Json(HttpResponseMessage response) =>
        JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;

    [Fact]
    public async Task Received_stock_moves_between_sites_and_availability_sums_the_sites()
    {
        var client = app.CreateClient();
        await client.PostAsJsonAsync("/api/inventory/stockmain", new { stockCode = "INV-A", stockDesc = "Brake pad" });
        var grn = await client.PostAsJsonAsync("/api/inventory/grn-post", new { stockCode = "INV-A", siteCode = 1, warehouse = 1, qtyReceived = 10, unitCost = 20, supplierId = 3 });
        Assert.Equal(HttpStatusCode.OK, grn.StatusCode);

        var moved = await client.PostAsJsonAsync("/api/inventory/transfer", new { stockCode = "INV-A", fromSiteCode = 1, fromWarehouse = 1, toSiteCode = 2, toWarehouse = 1, transferQty = 4 });
        Assert.Equal(HttpStatusCode.OK, moved.StatusCode);
        var tooMuch = await client.PostAsJsonAsync("/api/inventory/transfer", new { stockCode = "INV-A", fromSiteCode = 1, fromWarehouse = 1, toSiteCode = 2, toWarehouse = 1, transferQty = 7 });
        Assert.Equal(HttpStatusCode.BadRequest, tooMuch.StatusCode);
        Assert.Contains("Available: 6.00", (await Json(tooMuch)).GetProperty("message").GetString());

        var availability = JsonDocument.Parse(await client.GetStringAsync("/api/inventory/availability/INV-A")).RootElement;
        Assert.Equal(10m, availability.GetProperty("totalStockQty").GetDecimal());
        var sites = availability.GetProperty("siteBreakdown").EnumerateArray().ToDictionary(s => s.GetProperty("siteCode").GetInt32(), s => s.GetProperty("stockQty").GetDecimal());
        Assert.Equal(6m, sites[1]);
        Assert.Equal(4m, sites[2]);
        Assert.Equal(3, availability.GetProperty("siteBreakdown")[0].GetProperty("preferredSupplierId").GetInt32());

        var delete = await client.DeleteAsync("/api/inventory/stockmain/INV-A");
        Assert.Equal(HttpStatusCode.BadRequest, delete.StatusCode);
    }

    [Fact]
    public async Task Serialized_receipt_needs_one_serial_per_unit_and_keeps_stock_equal_to_serials()
    {
        var client = app.CreateClient();
        await client.PostAsJsonAsync("/api/inventory/stockmain", new { stockCode = "INV-S", stockDesc = "Tracker", serialized = true });

        var short1 = await client.PostAsJsonAsync("/api/inventory/grn-post", new { stockCode = "INV-S", siteCode = 1, warehouse = 1, qtyReceived = 2, unitCost = 500, serialNumbers = new[] { "S-1" } });
        Assert.Equal(HttpStatusCode.BadRequest, short1.StatusCode);
        var ok = await client.PostAsJsonAsync("/api/inventory/grn-post", new { stockCode = "INV-S", siteCode = 1, warehouse = 1, qtyReceived = 2, unitCost = 500, serialNumbers = new[] { "S-1", "S-2" } });
        Assert.Equal(HttpStatusCode.OK, ok.StatusCode);
        await client.PostAsJsonAsync("/api/inventory/serials", new { stockCode = "INV-S", serialNumber = "S-3", siteCode = 1, warehouse = 1 });

        var check = JsonDocument.Parse(await client.GetStringAsync("/api/inventory/serials/validate?stockCode=INV-S&siteCode=1")).RootElement;
        Assert.True(check.GetProperty("isValid").GetBoolean());
        Assert.Equal(3, check.GetProperty("activeSerialCount").GetInt32());
    }

    [Fact]
    public async Task Bulk_site_links_create_stock_rows_and_skip_unknown_items()
    {
        var client = app.CreateClient();
        await client.PostAsJsonAsync("/api/inventory/stockmain", new { stockCode = "INV-L", stockDesc = "Wiper" });

        var result = await Json(await client.PostAsJsonAsync("/api/inventory/sites/9/bulk-links",
            new { items = new object[] { new { stockCode = "INV-L", isLinked = true, minLevel = 2, maxLevel = 8 }, new { stockCode = "NO-SUCH", isLinked = true } } }));
        Assert.Equal(1, result.GetProperty("linkedCount").GetInt32());
        Assert.Single(result.GetProperty("warnings").EnumerateArray());

        var page = JsonDocument.Parse(await client.GetStringAsync("/api/inventory/vw-site-inventory?siteCode=9")).RootElement;
        var row = page.GetProperty("data").EnumerateArray().Single();
        Assert.Equal("INV-L", row.GetProperty("StockCode").GetString());
        Assert.Equal(8m, row.GetProperty("MaxLevel").GetDecimal());
    }

    [Fact]
    public async Task A_serial_named_twice_in_one_transfer_is_refused()
    {
        var client = app.CreateClient();
        await client.PostAsJsonAsync("/api/inventory/stockmain", new { stockCode = "INV-D", stockDesc = "Radio", serialized = true });
        await client.PostAsJsonAsync("/api/inventory/grn-post", new { stockCode = "INV-D", siteCode = 1, warehouse = 1, qtyReceived = 2, unitCost = 300, serialNumbers = new[] { "D-1", "D-2" } });

        var moved = await client.PostAsJsonAsync("/api/inventory/transfer", new { stockCode = "INV-D", fromSiteCode = 1, fromWarehouse = 1, toSiteCode = 1, toWarehouse = 2, transferQty = 2, serialNumbers = new[] { "D-1", "D-1" } });

        Assert.Equal(HttpStatusCode.BadRequest, moved.StatusCode);
    }

    [Fact]
    public async Task The_site_links_of_an_item_show_every_warehouse_of_a_site()
    {
        var client = app.CreateClient();
        await client.PostAsJsonAsync("/api/inventory/stockmain", new { stockCode = "INV-W", stockDesc = "Filter" });
        foreach (var (warehouse, qty) in new[] { (1, 3), (2, 5) })
            await client.PostAsJsonAsync("/api/inventory/grn-post", new { stockCode = "INV-W", siteCode = 1, warehouse, qtyReceived = qty, unitCost = 40 });

        var links = JsonDocument.Parse(await client.GetStringAsync("/api/inventory/stockmain/INV-W/sites")).RootElement;

        Assert.Equal(new[] { (1, 3m), (2, 5m) }, links.GetProperty("sites").EnumerateArray().Where(s => s.GetProperty("siteCode").GetInt32() == 1)
            .Select(s => (s.GetProperty("warehouse").GetInt32(), s.GetProperty("stockQty").GetDecimal())).OrderBy(x => x.Item1).ToArray());
    }
}
