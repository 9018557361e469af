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
}
