using System.Text.Json;
using System.Text.Json.Nodes;
using Dapper;
using Microsoft.Extensions.DependencyInjection;

namespace Talnomex.Dashboard.Backend.Tests;

[Collection("app")]
public class TransactionJournalGlTests(TestApp app)
{
    private const string Api = "/api/reports/transaction-journal-gl";

    [Fact]
    public async Task Journal_rows_take_the_first_gl_rule_that_applies_and_meet_the_evolution_trial_balance()
    {
        await using (var db = app.Db())
        {
            await db.ExecuteAsync(@"DELETE FROM loadcons; DELETE FROM dieseltrans; DELETE FROM washbaytrans; DELETE FROM audittrans;
                DELETE FROM costgroups; DELETE FROM costgroupsdetail; DELETE FROM companygldetail; DELETE FROM glaccounts; DELETE FROM truckinfo WHERE REGISTRATIONO IN ('JOWN', 'JSUB');
                INSERT INTO costgroups (CODE, DESCRIPTION) VALUES (1, 'OWN FLEET');
                INSERT INTO costgroupsdetail (costgroupmo, fleettype, valuetype, systemtype, glcode) VALUES (1, 1, 2, 1, '1100/900');
                INSERT INTO companygldetail (fleettype, valuetype, systemtype, glcode) VALUES (1, 3, 2, '6530');
                INSERT INTO truckinfo (REGISTRATIONO, FLEETNO, CRNUMBER, COSTGROUP) VALUES ('JOWN', 'J1', '999999', 1), ('JSUB', 'J2', 'BJN7', 0);
                INSERT INTO loadcons (LOADCONNO, LOADEDDATE, DEBCODE, SUBCODE, REGNO, CANCEL, CINVOICENO, CINVOICEDDATE, CINVSUBT, CINVTOTAL, SINVOICENO, SINVOICEDDATE, SINVSUBT, SINVTOTAL) VALUES
                (71, '2026-03-05', 'C1', '999999', 'JOWN', 'N', 'I71', '2026-03-10', 1000, 1150, NULL, NULL, 0, 0),
                (72, '2026-03-06', 'C1', 'BJN7', 'JSUB', 'N', 'I72CN', '2026-03-11', 300, 345, 'S72', '2026-03-12', 250, 287.5),
                (73, '2026-01-06', 'C1', '999999', 'JOWN', 'N', 'I73', '2026-01-10', 999, 999, NULL, NULL, 0, 0);
                INSERT INTO dieseltrans (HORSEREGNO, SUBCODE, ORDERDATE, SUBTOTAL, TOTAL, CANCELORDER, INVOICEPERIOD) VALUES ('JOWN', '999999', '2026-03-04', 4000, 4600, 'N', 202603);");
        }
        app.Stubs.Services.GetRequiredService<ExternalApis.Store>().Add("EvolutionBridge/gl-accounts",
            new JsonObject { ["tranPeriod"] = "202603", ["glCode"] = "1100>900", ["glDescription"] = "I/Co", ["evolutionCount"] = 2, ["evolutionIncl"] = 1150m });
        var client = app.CreateClient();

        using var data = JsonDocument.Parse(await client.GetStringAsync($"{Api}/data?period=202603"));
        var rows = data.RootElement.GetProperty("rows").EnumerateArray().ToDictionary(r => r.GetProperty("docNo").GetString()!);
        Assert.Equal(4, rows.Count);
        Assert.Equal(("1100>900", "Cost Group"), (rows["I71"].GetProperty("glCode").GetString(), rows["I71"].GetProperty("glSource").GetString()));
        Assert.Equal(1000m, rows["I71"].GetProperty("creditAmount").GetDecimal());
        Assert.Equal(("1000>500", 300m), (rows["I72CN"].GetProperty("glCode").GetString(), rows["I72CN"].GetProperty("debitAmount").GetDecimal()));
        Assert.Equal(("2000>500", 250m), (rows["S72"].GetProperty("glCode").GetString(), rows["S72"].GetProperty("debitAmount").GetDecimal()));
        var diesel = rows.Values.Single(r => r.GetProperty("systemName").GetString() == "Diesel");
        Assert.Equal(("6530", "System Ledger"), (diesel.GetProperty("glCode").GetString(), diesel.GetProperty("glSource").GetString()));

        var summary = data.RootElement.GetProperty("summary");
        Assert.True(summary.GetProperty("hasEvolutionData").GetBoolean());
        var gl = summary.GetProperty("glAccountSummaries").EnumerateArray().Single(g => g.GetProperty("glCode").GetString() == "1100>900");
        Assert.Equal((1000m, 1150m), (gl.GetProperty("creditTotal").GetDecimal(), gl.GetProperty("evolutionCredit").GetDecimal()));

        var csv = await client.GetStringAsync($"{Api}/export?fromDate=2026-03-01&toDate=2026-03-31&systemType=1&search=72");
        Assert.Equal(3, csv.Split('\n', StringSplitOptions.RemoveEmptyEntries).Length);
    }

    [Fact]
    public async Task A_paid_load_invoice_and_a_diesel_order_invoiced_both_ways_each_show_once()
    {
        await using (var db = app.Db())
        {
            await db.ExecuteAsync(@"DELETE FROM loadcons; DELETE FROM dieseltrans; DELETE FROM washbaytrans; DELETE FROM audittrans;
                INSERT INTO loadcons (LOADCONNO, LOADEDDATE, DEBCODE, SUBCODE, CANCEL, CINVOICENO, CINVOICEDDATE, CINVSUBT, CINVTOTAL) VALUES (81, '2026-04-05', 'C1', '999999', 'N', 'I81', '2026-04-05', 1000, 1150);
                INSERT INTO dieseltrans (ODERNO, INVOICENUMBER, CRE_INVNO, SUBCODE, ORDERDATE, SUBTOTAL, TOTAL, CANCELORDER, INVOICEPERIOD) VALUES (82, 'D82', 'S82', '999999', '2026-04-04', 100, 115, 'N', 202604);
                INSERT INTO audittrans (TRANTYPE, TRANNO, ACCOUNT, TRANPERIOD, DEBITAMOUNT, CREDITAMOUNT, SYSTEMTYPE, LOADDIESELORDER, LINKEDINVNO) VALUES
                ('DI', 'I81', 'C1', 202604, 1150, 0, 1, 81, NULL), ('DE', 'DDR9', 'C1', 202604, 0, 500, 1, 81, 'I81'),
                ('DI', 'D82', 'C1', 202604, 130, 0, 2, 82, NULL), ('CI', 'S82', 'SUP1', 202604, 0, 115, 2, 82, NULL);");
        }

        using var data = JsonDocument.Parse(await app.CreateClient().GetStringAsync($"{Api}/data?period=202604"));
        Assert.Equal(new[] { "D82", "I81" }, data.RootElement.GetProperty("rows").EnumerateArray().Select(r => r.GetProperty("docNo").GetString()).OrderBy(d => d));
        Assert.Equal(1265m, data.RootElement.GetProperty("summary").GetProperty("totalAmountIncl").GetDecimal());
    }
}
