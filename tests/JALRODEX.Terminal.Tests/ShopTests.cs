using System.Text.Json;
using Dapper;
using JALRODEX.Terminal.Data;
using Microsoft.Extensions.DependencyInjection;

namespace JALRODEX.Terminal.Tests;

[Collection("terminal")]
public class ShopTests(TerminalApp app)
{
    [Fact]
    public async Task ACheckoutTotalsTheBasketWithVatAndTakesTheStockOff()
    {
        var product = await app.GetAsync("/api/shop/search?q=6001234567832");
        var stock = product.GetProperty("stockOnHand").GetDecimal();

        var (status, sale) = await app.PostAsync("/api/shop/checkout", new { paymentMode = "cash", cashTendered = 1000, items = new[] { new { stockCode = "TRANS-OIL-5L", quantity = 2 } } });
        Assert.Equal(200, status);
        Assert.Equal(680.00m, sale.GetProperty("subTotalExcl").GetDecimal());
        Assert.Equal(102.00m, sale.GetProperty("vatAmount").GetDecimal());
        Assert.Equal(782.00m, sale.GetProperty("totalAmountIncl").GetDecimal());
        Assert.Equal(218.00m, sale.GetProperty("changeDue").GetDecimal());
        Assert.Equal(stock - 2, (await app.GetAsync("/api/shop/search?q=TRANS-OIL")).GetProperty("stockOnHand").GetDecimal());
        Assert.Contains((await app.GetAsync("/api/shop/sales-history")).EnumerateArray(), s => s.GetProperty("invoiceNumber").GetString() == sale.GetProperty("invoiceNumber").GetString());

        Assert.Equal(400, (await app.PostAsync("/api/shop/checkout", new { paymentMode = "CASH", items = Array.Empty<object>() })).Status);
        Assert.Equal(404, (int)(await app.CreateClient().GetAsync("/api/shop/search?q=no-such-product")).StatusCode);
    }

    [Fact]
    public async Task AScannedBarcodeFindsItsOwnProductBeforeOneThatMentionsItsDigits()
    {
        await app.GetAsync("/api/shop/products");
        using (var conn = await app.Services.GetRequiredService<LocalSqliteDatabase>().OpenConnectionAsync())
            await conn.ExecuteAsync(@"INSERT INTO local_shop_products (stock_code, department, barcode, description, stock_on_hand, json_data)
                VALUES ('BNDL-6001234567801', 'Oils', '6009999000017', 'Engine Oil 15W40 (5 Litre) x2 Bundle', 5, @Json)",
                new { Json = JsonSerializer.Serialize(new { StockCode = "BNDL-6001234567801", Description = "Engine Oil 15W40 (5 Litre) x2 Bundle", Department = "Oils", Barcode = "6009999000017", UnitPriceExcl = 550m, StockOnHand = 5 }) });

        Assert.Equal("OIL-15W40-5L", (await app.GetAsync("/api/shop/search?q=6001234567801")).GetProperty("stockCode").GetString());
    }
}
