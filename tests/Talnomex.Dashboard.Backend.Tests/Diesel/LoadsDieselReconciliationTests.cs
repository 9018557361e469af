using System.Text.Json;
using Dapper;

namespace Talnomex.Dashboard.Backend.Tests.Diesel;

[Collection("app")]
public class LoadsDieselReconciliationTests(TestApp app)
{
    private const string Report = "/api/management-reports/loads-diesel-reconciliation/report?startDate=2019-06-01&endDate=2019-06-30";

    private static JsonElement Entity(JsonDocument report, string code) =>
        report.RootElement.GetProperty("entities").EnumerateArray().Single(e => e.GetProperty("entityCode").GetString() == code);

    [Fact]
    public async Task Client_loads_are_settled_by_their_linked_credit_notes_and_payments()
    {
        await using (var db = app.Db())
        {
            await db.ExecuteAsync(@"DELETE FROM clidata; DELETE FROM creditnote; DELETE FROM Fifo; DELETE FROM payments; DELETE FROM clients WHERE DEB_CODE IN ('RK1', 'RK2');
                INSERT INTO clients (DEB_CODE, DEB_NAME) VALUES ('RK1', 'Kestrel Mining'), ('RK2', 'Heron Grain');
                INSERT INTO clidata (TMBCONNO, tmbLoadDate, LOADREF, DebCode, TMBINVOICE, TMBSALEVLAEX, TMBVATAMOUNT, TMBSALEVLAINC, TMBTOTTMS) VALUES
                    (61001, '2019-06-03', 'PO61/2', 'RK1', '71001', 1000, 150, 1150, 34),
                    (61002, '2019-06-04', 'PO62/1', 'RK1', '71002', 2000, 300, 2300, 30),
                    (61003, '2019-06-05', 'PO63/1', 'RK2', '71003', 400, 60, 460, 12),
                    (61004, '2019-07-01', 'PO64/1', 'RK2', '71004', 999, 0, 999, 1);
                INSERT INTO creditnote (CnDate, ConNumber, DebCode, OriginalInvoiceNo, OriginalInvDate, AmountExcl, AmountIncl) VALUES ('2019-08-01', 61001, 'RK1', '71001', '2019-06-03', 100, 115);
                INSERT INTO Fifo (EntityType, EntityCode, TransNo, InvoiceSalesSettDate, PaymentAmount, TotalSalesAmount) VALUES ('CLIENT', 'RK1', 71001, '2019-06-30', 1035, 1150), ('CLIENT', 'RK2', 71003, '2019-06-20', 460, 460);
                INSERT INTO payments (DEBCODE, ReceiptReferenceNo, paymd, amount, noOfInvoices) VALUES ('RK1', 'RC-61', '2019-06-15', 50, 0);");
        }
        var client = app.CreateClient();

        using (var report = JsonDocument.Parse(await client.GetStringAsync(Report + "&section=LOADS&perspective=CLIENT")))
        {
            var rk1 = Entity(report, "RK1");
            Assert.Equal("Kestrel Mining", rk1.GetProperty("entityName").GetString());
            Assert.Equal(2, rk1.GetProperty("loadsCount").GetInt32());
            Assert.Equal(2250m, rk1.GetProperty("balance").GetDecimal()); // 1150 - 115 - 1035 + 2300 - 50 unlinked receipt
            var settled = rk1.GetProperty("transactions").EnumerateArray().Single(t => t.GetProperty("transactionId").GetString() == "LOAD-61001");
            Assert.Equal(0m, settled.GetProperty("balance").GetDecimal());
            Assert.Equal("PO61", settled.GetProperty("orderNo").GetString());
            Assert.Equal(1, rk1.GetProperty("orphanPaymentsCount").GetInt32());
            Assert.Equal(0m, Entity(report, "RK2").GetProperty("balance").GetDecimal());
            Assert.Equal(3, report.RootElement.GetProperty("summary").GetProperty("loadsCount").GetInt32());
        }

        using (var balanced = JsonDocument.Parse(await client.GetStringAsync(Report + "&section=LOADS&status=BALANCED")))
            Assert.Equal("RK2", balanced.RootElement.GetProperty("entities").EnumerateArray().Single().GetProperty("entityCode").GetString());
        using (var exceptions = JsonDocument.Parse(await client.GetStringAsync(Report + "&section=LOADS&status=EXCEPTIONS&search=61002")))
            Assert.Equal(2300m, Entity(exceptions, "RK1").GetProperty("balance").GetDecimal());
    }

    [Fact]
    public async Task Diesel_issues_are_costed_and_a_collection_links_its_supplier_payment()
    {
        await using (var db = app.Db())
        {
            await db.ExecuteAsync(@"DELETE FROM dieselconsumption; DELETE FROM suppliercreditnote; DELETE FROM diesel_depots_payments; DELETE FROM fleetspecs WHERE RegistrationNo = '6101';
                INSERT INTO fleetspecs (RegistrationNo, FleetNumber, VehicleReg, SubContractor) VALUES ('6101', 'F61', 'KS61GP', 0);
                INSERT INTO dieselconsumption (TransactionNo, DTADATE, RegistrationNo, VQUANTITY, FUELPRICE, vatrate, DEPOT, TransactionStatus) VALUES
                    ('DX-61', '2019-06-07', '6101', 400, 2150, 15, '61', 'COLLECTED'),
                    ('DX-62', '2019-06-08', '6101', 100, 2000, 15, '61', 'PENDING COLLECTION');
                INSERT INTO diesel_depots_payments (DEPOTCODE, SettlementReferenceNo, Fueldespatchedfrom, Amount) VALUES ('61', 'DX-61', '2019-06-10', 9890);");
        }

        using var report = JsonDocument.Parse(await app.CreateClient().GetStringAsync(Report + "&section=DIESEL"));
        var fleet = Entity(report, "6101");
        Assert.Equal("Fleet F61", fleet.GetProperty("entityName").GetString());
        Assert.Equal(10600m, fleet.GetProperty("dieselAmountExcl").GetDecimal()); // 400 l at 2150 c/l + 100 l at 2000 c/l
        Assert.Equal(12190m, fleet.GetProperty("dieselAmountIncl").GetDecimal());
        Assert.Equal(1, fleet.GetProperty("linkedPaymentsCount").GetInt32());
        Assert.Equal(2300m, fleet.GetProperty("balance").GetDecimal());
        var pending = fleet.GetProperty("transactions").EnumerateArray().Single(t => t.GetProperty("reference").GetString() == "DX-62");
        Assert.Equal("OUTSTANDING_FUEL", pending.GetProperty("orphanReason").GetString());
        Assert.Equal(9890m, report.RootElement.GetProperty("summary").GetProperty("orphanPaymentsTotalIncl").GetDecimal());
    }
}
