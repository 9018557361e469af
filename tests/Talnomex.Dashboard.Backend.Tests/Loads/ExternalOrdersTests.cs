using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Tests.Loads;

/// <summary>api/external: an account's API key, signed (HMAC) or with its secret, reaches its own fuel orders only.</summary>
[Collection("app")]
public class ExternalOrdersTests(TestApp app)
{
    private async Task<(string Key, string Secret)> SetUpAsync()
    {
        await using (var db = app.Db())
        {
            await db.ExecuteAsync(@"DELETE FROM subgeneralinfo WHERE CRNUMBER IN ('EXA1', 'EXB1'); DELETE FROM dieseltrans WHERE ODERNO IN (98101, 98102, 98103);
                DELETE FROM diesel_depots WHERE DEPOTCODE IN (981, 982); DELETE FROM depot_price_list WHERE DEPOTCODE IN (981, 982); DELETE FROM subsdepotprice WHERE crnumber = 'EXA1';
                INSERT INTO subgeneralinfo (CRNUMBER, CRNAME, subapiaccess, CREDITLIMIT, CURRENTBALANCE, ORDERBALANCE, DIESELALLOW, DIESELPRICETYPE) VALUES
                    ('EXA1', 'Sub A Haulage', 'Y', 10000, 2500, 0, 'Y', 1), ('EXB1', 'Sub B', 'Y', 0, 0, 0, 'N', 1);
                INSERT INTO dieseltrans (ODERNO, SUBCODE, ORDERLITER, ORDERAMOUNT, DEPOTPRICE, ORDERDATE, CANCELORDER, INVOICED) VALUES
                    (98101, 'EXA1', 500, 10000, 20, '2026-05-01', 'N', 'N'), (98102, 'EXA1', 100, 1500, 15, '2026-05-02', 'N', 'N'), (98103, 'EXB1', 300, 6000, 20, '2026-05-02', 'N', 'N');
                INSERT INTO diesel_depots (DEPOTCODE, DEPOTNAME, SUSPENDED) VALUES (981, 'North Depot', 'N'), (982, 'South Depot', 'N');
                INSERT INTO depot_price_list (DEPOTCODE, STDPRICE, COSTPRICE, DEDSUBPRICE, SPECIALPRICE, PRICECONFIRMED) VALUES (981, 21.5, 19, 20, 18.5, 'Y'), (982, 22, 19.5, 20.5, 19, 'Y');
                INSERT INTO subsdepotprice (crnumber, depotcode, pricetype, customprice) VALUES ('EXA1', 982, 4, 0.75);");
        }
        var admin = app.CreateClient();
        admin.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer",
            app.Services.GetRequiredService<ISessionTokenService>().CreateStaffToken("ADMIN", "admin@example.com", TestApp.DatabaseName));
        var generated = await admin.PostAsJsonAsync("/api/external/credentials/generate", new { subCode = "EXA1", clientName = "Sub A" });
        generated.EnsureSuccessStatusCode();
        var json = JsonDocument.Parse(await generated.Content.ReadAsStringAsync()).RootElement;
        return (json.GetProperty("apiKey").GetString()!, json.GetProperty("apiSecret").GetString()!);
    }

    private static HttpRequestMessage Signed(string url, string key, string secret, string body, long? timestamp = null)
    {
        var ts = (timestamp ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds()).ToString();
        var signature = Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes($"{ts}.{body}"))).ToLowerInvariant();
        var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        request.Headers.Add("X-API-Key", key);
        request.Headers.Add("X-Timestamp", ts);
        request.Headers.Add("X-Signature", signature);
        return request;
    }

    [Fact]
    public async Task A_signed_client_posts_invoices_reads_and_cancels_its_own_orders_and_sees_its_balance()
    {
        var (key, secret) = await SetUpAsync();
        var client = app.CreateClient();

        var postback = await client.SendAsync(Signed("/api/external/invoices/postback", key, secret, "{\"orderNo\":\"98101\",\"dispensedLitres\":480,\"invoiceAmount\":9600,\"invoiceRef\":\"INV-77\"}"));
        Assert.Equal(HttpStatusCode.OK, postback.StatusCode);
        var foreign = await client.SendAsync(Signed("/api/external/invoices/postback", key, secret, "{\"orderNo\":\"98103\",\"dispensedLitres\":1,\"invoiceAmount\":1}"));
        Assert.Equal(HttpStatusCode.NotFound, foreign.StatusCode);

        client.DefaultRequestHeaders.Add("X-API-Key", key);
        client.DefaultRequestHeaders.Add("X-API-Secret", secret);
        using var invoice = JsonDocument.Parse(await client.GetStringAsync("/api/external/fuel-orders/98101/invoice"));
        Assert.Equal(480m, invoice.RootElement.GetProperty("amountLiters").GetDecimal());
        Assert.Equal("INV-77", invoice.RootElement.GetProperty("invoiceNo").GetString());
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/api/external/cancel?orderNo=98102", null)).StatusCode);

        // Open orders: only 98101 (9600 invoiced) remains uninvoiced and not cancelled.
        using var balance = JsonDocument.Parse(await client.GetStringAsync("/api/external/balance"));
        Assert.Equal(9600m, balance.RootElement.GetProperty("orderBalance").GetDecimal());
        Assert.Equal(-2100m, balance.RootElement.GetProperty("availableBalance").GetDecimal());
        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync("/api/external/balance?subCode=EXB1")).StatusCode);

        // Depot 981 follows the account's standard price; depot 982 its own arrangement: cost + 0.75.
        var depots = await client.GetStringAsync("/api/external/depots");
        Assert.Contains("\"depotCode\":981,\"depotName\":\"North Depot\",\"depotTel\":\"\",\"depotEmail\":\"\",\"stdPrice\":21.5", depots);
        Assert.Contains("\"depotCode\":982,\"depotName\":\"South Depot\",\"depotTel\":\"\",\"depotEmail\":\"\",\"stdPrice\":20.25", depots);

        await using var db = app.Db();
        var rows = (await db.QueryAsync("SELECT ODERNO, INVOICELITERS, PASTELREF, CANCELORDER FROM dieseltrans WHERE ODERNO IN (98101, 98102, 98103) ORDER BY ODERNO")).ToList();
        Assert.Equal("INV-77", (string)rows[0].PASTELREF);
        Assert.Equal("Y", (string)rows[1].CANCELORDER);
        Assert.Null(rows[2].INVOICELITERS);
    }

    [Fact]
    public async Task A_wrong_or_stale_signature_a_wrong_secret_or_a_closed_account_is_refused()
    {
        var (key, secret) = await SetUpAsync();
        var client = app.CreateClient();
        const string body = "{\"orderNo\":\"98101\",\"dispensedLitres\":1,\"invoiceAmount\":1}";

        var tampered = Signed("/api/external/invoices/postback", key, secret, body);
        tampered.Content = new StringContent(body.Replace(":1}", ":9}"), Encoding.UTF8, "application/json");
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.SendAsync(tampered)).StatusCode);
        var stale = Signed("/api/external/invoices/postback", key, secret, body, DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 400);
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.SendAsync(stale)).StatusCode);

        var wrongSecret = new HttpRequestMessage(HttpMethod.Get, "/api/external/fuel-orders/98101/invoice");
        wrongSecret.Headers.Add("X-API-Key", key);
        wrongSecret.Headers.Add("X-API-Secret", secret + "x");
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.SendAsync(wrongSecret)).StatusCode);

        await using (var db = app.Db())
            await db.ExecuteAsync("UPDATE subgeneralinfo SET subapiaccess = 'N' WHERE CRNUMBER = 'EXA1'");
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.SendAsync(Signed("/api/external/invoices/postback", key, secret, body))).StatusCode);
        await using var check = app.Db();
        Assert.Null(await check.ExecuteScalarAsync<decimal?>("SELECT INVOICELITERS FROM dieseltrans WHERE ODERNO = 98101"));
    }
}
