using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;

namespace Talnomex.Dashboard.Backend.Tests;

[Collection("app")]
public class VatTests(TestApp app)
{
    [Fact]
    public async Task Vat_rates_are_kept_once_per_percentage_newest_first()
    {
        await using (var db = app.Db()) await db.ExecuteAsync("DELETE FROM vattable");
        var client = app.CreateClient();

        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/api/vattable", new { vatPerc = 14, startDate = "2010-01-01", endDate = "2018-03-31" })).StatusCode);
        await client.PostAsJsonAsync("/api/vattable", new { vatPerc = 15, startDate = "2018-04-01" });
        Assert.Equal(HttpStatusCode.Conflict, (await client.PostAsJsonAsync("/api/vattable", new { vatPerc = 15, startDate = "2020-01-01" })).StatusCode);
        await client.PutAsJsonAsync("/api/vattable/14", new { startDate = "2011-04-01", endDate = "2018-03-31" });
        Assert.Equal(HttpStatusCode.NotFound, (await client.DeleteAsync("/api/vattable/16")).StatusCode);

        using var rates = JsonDocument.Parse(await client.GetStringAsync("/api/vattable"));
        Assert.Equal(new[] { 15m, 14m }, rates.RootElement.EnumerateArray().Select(r => r.GetProperty("vatperc").GetDecimal()));
        Assert.Equal(new DateTime(2011, 4, 1), rates.RootElement[1].GetProperty("startdate").GetDateTime());
    }

    [Fact]
    public async Task Vat_report_nets_output_vat_after_credit_notes_against_input_vat()
    {
        await using (var db = app.Db())
        {
            await db.ExecuteAsync(@"DELETE FROM audittrans; DELETE FROM vattable; DELETE FROM clients WHERE DEB_CODE = 'VC1';
                INSERT INTO vattable (VATPERC, STARTDATE) VALUES (15, '2018-04-01');
                INSERT INTO clients (DEB_CODE, DEB_NAME) VALUES ('VC1', 'Vat Client');
                INSERT INTO audittrans (TRANTYPE, TRANNO, ACCOUNT, TRANDATE, TRANPERIOD, SUBTOTAL, VATAMOUNT, DEBITAMOUNT, CREDITAMOUNT, SYSTEMTYPE) VALUES
                ('DI', 'I1', 'VC1', '2026-03-10', 202603, 1000, 150, 1150, 0, 1),
                ('DC', 'C1', 'VC1', '2026-03-12', 202603, 200, 30, 0, 230, 1),
                ('CI', 'S1', 'VS1', '2026-03-15', 202603, 500, 75, 0, 575, 2),
                ('DI', 'I0', 'VC1', '2026-02-10', 202602, 999, 149.85, 1148.85, 0, 1);");
        }

        using var report = JsonDocument.Parse(await app.CreateClient().GetStringAsync("/api/vatreport/report?period=202603"));
        var summary = report.RootElement.GetProperty("summary");
        Assert.Equal(120m, summary.GetProperty("netSalesVat").GetDecimal());
        Assert.Equal(75m, summary.GetProperty("netExpensesVat").GetDecimal());
        Assert.Equal(45m, summary.GetProperty("netVatPayableOrRefund").GetDecimal());
        Assert.True(summary.GetProperty("isPayable").GetBoolean());
        var client = Assert.Single(report.RootElement.GetProperty("clients").EnumerateArray());
        Assert.Equal(("Vat Client", 800m), (client.GetProperty("clientName").GetString(), client.GetProperty("netSalesExcl").GetDecimal()));
    }
}
