using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;

namespace Talnomex.Dashboard.Backend.Tests.FuelDepots;

/// <summary>Bulk fuel purchase orders of the stock-controlled depots and their deliveries into the tanks.</summary>
[Collection("app")]
public class BulkFuelTests(TestApp app)
{
    [Fact]
    public async Task Order_of_a_stock_controlled_depot_is_delivered_into_its_tanks()
    {
        await using var db = app.Db();
        await db.ExecuteAsync(@"DELETE FROM dieselstock WHERE DEPOTCODE IN (9501, 9502); DELETE FROM diesel_depots WHERE DEPOTCODE IN (9501, 9502);
            DELETE FROM subgeneralinfo WHERE CRNUMBER = 'BFSUP1';
            INSERT INTO diesel_depots (DEPOTCODE, DEPOTNAME, CONTROLSTOCK, BULKORDERPREFIX) VALUES (9501, 'Bulk depot', 'Y', 'K'), (9502, 'Open depot', 'N', NULL);
            INSERT INTO subgeneralinfo (CRNUMBER, CRNAME, SUBTYPES) VALUES ('BFSUP1', 'Bulk Oil', 1);
            INSERT INTO dieselstock (DEPOTCODE, TANKNO, TANKNAME, TANKSIZE, OPENINGSTOCK, DELIVEREDSTOCK) VALUES (9501, 1, 'Tank A', 50000, 1000, 0), (9501, 2, 'Tank B', 50000, 0, 0);");
        var client = app.CreateClient();

        var refused = await client.PostAsJsonAsync("/api/bulk-fuel/orders", new { depotCode = 9502, supplierCode = "BFSUP1", orderLiters = 100, orderPrice = 20 });
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);

        var created = await client.PostAsJsonAsync("/api/bulk-fuel/orders", new { depotCode = 9501, supplierCode = "BFSUP1", orderLiters = 30000, orderPrice = 19.5m });
        Assert.True(created.IsSuccessStatusCode, await created.Content.ReadAsStringAsync());
        int orderNo = JsonDocument.Parse(await created.Content.ReadAsStringAsync()).RootElement.GetProperty("bulkOrderNo").GetInt32();

        var delivery = await client.PostAsJsonAsync($"/api/bulk-fuel/orders/{orderNo}/delivery", new
        {
            deliveryNumber = "DN-77", deliveredLiters = 29000, deliveredPrice = 19.5m,
            tankAllocations = new[] { new { tankNo = 1, liters = 20000 }, new { tankNo = 2, liters = 9000 } }
        });
        Assert.True(delivery.IsSuccessStatusCode, await delivery.Content.ReadAsStringAsync());
        var stock = (await db.QueryAsync<decimal>("SELECT DELIVEREDSTOCK FROM dieselstock WHERE DEPOTCODE = 9501 ORDER BY TANKNO")).ToList();
        Assert.Equal(new[] { 20000m, 9000m }, stock);
        Assert.Equal("Y", await db.ExecuteScalarAsync<string>("SELECT DELIVERED FROM dieselbulkorders WHERE BULKORDERNO = @orderNo", new { orderNo }));

        var order = JsonDocument.Parse(await client.GetStringAsync($"/api/bulk-fuel/orders/{orderNo}")).RootElement;
        Assert.Equal(2, order.GetProperty("tankAllocations").GetArrayLength());
    }

    [Fact]
    public async Task Supplier_invoice_is_shared_over_the_tanks_by_their_delivered_litres()
    {
        await using var db = app.Db();
        await db.ExecuteAsync(@"DELETE FROM dieselbulkorders WHERE BULKORDERNO = 9511; DELETE FROM dieselbulkorderstanks WHERE BULKDIESELORDER = 9511;
            DELETE FROM diesel_depots WHERE DEPOTCODE = 9511; INSERT INTO diesel_depots (DEPOTCODE, DEPOTNAME, INVENTORYGL) VALUES (9511, 'Invoice depot', '4100');
            INSERT INTO dieselbulkorders (BULKORDERNO, DIESELDEPOT, CRNUMBER, DELIVERED, INVOICED, CANCELED) VALUES (9511, 9511, 'BFSUP2', 'Y', 'N', 'N');
            INSERT INTO dieselbulkorderstanks (BULKDIESELORDER, TANKNO, DELIVEREDLITERS) VALUES (9511, 1, 600), (9511, 2, 400);");

        var invoice = await app.CreateClient().PostAsJsonAsync("/api/bulk-fuel/orders/9511/invoice", new { invoiceNumber = "BF-INV-9511", invoicedLiters = 1000, invoicePrice = 20, invoiceDate = "2031-03-01" });
        Assert.True(invoice.IsSuccessStatusCode, await invoice.Content.ReadAsStringAsync());
        var liters = (await db.QueryAsync<decimal>("SELECT INVOICEDLITERS FROM dieselbulkorderstanks WHERE BULKDIESELORDER = 9511 ORDER BY TANKNO")).ToList();
        Assert.Equal(new[] { 600m, 400m }, liters);
    }
}
