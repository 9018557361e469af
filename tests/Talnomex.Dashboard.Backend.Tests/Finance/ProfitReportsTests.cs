using System.Text.Json;
using Dapper;

namespace Talnomex.Dashboard.Backend.Tests;

[Collection("app")]
public class ProfitReportsTests(TestApp app)
{
    private async Task SeedAsync()
    {
        await using var db = app.Db();
        await db.ExecuteAsync(@"DELETE FROM loadcons; DELETE FROM dieseltrans; DELETE FROM jobcards; DELETE FROM audittrans; DELETE FROM contracts;
            DELETE FROM truckinfo WHERE REGISTRATIONO IN ('PR1', 'PRS'); DELETE FROM vehgroups WHERE CODE IN (41, 42); DELETE FROM clients WHERE DEB_CODE = 'PC1';
            INSERT INTO vehgroups (CODE, DESCRIPTION, SUSPENDED) VALUES (41, 'Tippers', 'N'), (42, 'Old', 'Y');
            INSERT INTO clients (DEB_CODE, DEB_NAME) VALUES ('PC1', 'Profit Client');
            INSERT INTO truckinfo (REGISTRATIONO, FLEETNO, CRNUMBER, VEHGROUP, MONTHLYFINCOST, TRACKINGCOST, SUSPENDED) VALUES
                ('PR1', 'P1', '999999', 41, 500, 50, 'N'), ('PRS', 'PS', 'SUBP', 41, 900, 0, 'N');
            INSERT INTO contracts (CONTRACTNO, CONTRACTNAME, DEBCODE, STRATERATE) VALUES ('7', 'Coal Run', 'PC1', 'N');
            INSERT INTO loadcons (LOADCONNO, LOADEDDATE, CONTRACTNO, DEBCODE, SUBCODE, REGNO, FLEETNO, CANCEL, CINVOICENO, CINVSUBT, CINVTONS, CINVRATE, SINVSUBT, SINVTONS, SINVRATE) VALUES
                (81, '2026-03-03', '7', 'PC1', '999999', 'PR1', 'P1', 'N', 'PI81', 1000, 30, 33.3333, NULL, NULL, NULL),
                (82, '2026-03-11', '7', 'PC1', 'SUBP', 'PRS', 'PS', 'N', 'PI82', 900, 30, 30, 700, 30, 23.3333),
                (83, '2026-03-12', '7', 'PC1', '999999', 'PR1', 'P1', 'Y', 'PI83', 5000, 30, 1, NULL, NULL, NULL);
            INSERT INTO dieseltrans (HORSEREGNO, FLEETNO, ORDERDATE, SUBCODE, ORDERAMOUNT, ORDERLITER, CANCELORDER) VALUES ('PR1', 'P1', '2026-03-04', '999999', 4000, 200, 'N');
            INSERT INTO jobcards (JOBCARDNO, JOBCARDDATE, TRUCKREGNO, FLEETNO, ACCOUNTCODE, TOTALCOSTEXCL, JOBCARDCANCEL) VALUES (8801, '2026-03-15', 'PR1', 'P1', '999999', 300, 'N');
            INSERT INTO audittrans (TRANTYPE, TRANNO, ACCOUNT, TRANDATE, TRANPERIOD, LOADDIESELORDER, QTY, SUBTOTAL, VATAMOUNT, DEBITAMOUNT, CREDITAMOUNT, SYSTEMTYPE) VALUES
                ('DI', 'PI81', 'PC1', '2026-03-10', 202603, 81, 30, 1000, 150, 1150, 0, 1),
                ('DC', 'PC81', 'PC1', '2026-03-20', 202603, 81, 5, 200, 30, 0, 230, 1);");
    }

    [Fact]
    public async Task Vehicle_gross_profit_sets_own_truck_revenue_against_diesel_maintenance_and_fixed_costs()
    {
        await SeedAsync();
        using var report = JsonDocument.Parse(await app.CreateClient().GetStringAsync("/api/vehiclegrossprofit/group-vehicles?year=2026&month=3&groupCode=41"));
        var truck = Assert.Single(report.RootElement.GetProperty("vehicles").EnumerateArray());
        Assert.Equal("PR1", truck.GetProperty("regNo").GetString());
        Assert.Equal((1000m, 4000m, 300m, 500m), (truck.GetProperty("transportRevenue").GetDecimal(), truck.GetProperty("dieselCost").GetDecimal(),
            truck.GetProperty("totalMaintenance").GetDecimal(), truck.GetProperty("totalHp").GetDecimal()));
        Assert.Equal(-3850m, truck.GetProperty("grossProfit").GetDecimal());
    }

    [Fact]
    public async Task Vehicle_gross_profit_books_no_placeholder_fleet_job_card_to_a_truck()
    {
        await SeedAsync();
        await using var db = app.Db();
        await db.ExecuteAsync(@"DELETE FROM truckinfo WHERE REGISTRATIONO = 'PRN'; DELETE FROM vehgroups WHERE CODE = 43;
            INSERT INTO vehgroups (CODE, DESCRIPTION, SUSPENDED) VALUES (43, 'Spares', 'N');
            INSERT INTO truckinfo (REGISTRATIONO, FLEETNO, CRNUMBER, VEHGROUP, SUSPENDED) VALUES ('PRN', 'NONE', '999999', 43, 'N');
            INSERT INTO jobcards (JOBCARDNO, JOBCARDDATE, TRUCKREGNO, FLEETNO, ACCOUNTCODE, TOTALCOSTEXCL, JOBCARDCANCEL) VALUES (8802, '2026-03-16', 'OTHER1', 'NONE', '999999', 700, 'N');");
        using var report = JsonDocument.Parse(await app.CreateClient().GetStringAsync("/api/vehiclegrossprofit/group-vehicles?year=2026&month=3&groupCode=43"));
        await db.ExecuteAsync("DELETE FROM truckinfo WHERE REGISTRATIONO = 'PRN'; DELETE FROM vehgroups WHERE CODE = 43;");
        var truck = Assert.Single(report.RootElement.GetProperty("vehicles").EnumerateArray());
        Assert.Equal(0m, truck.GetProperty("totalMaintenance").GetDecimal());
    }

    [Fact]
    public async Task Vehicle_sales_analysis_nets_credit_notes_off_the_invoices_of_each_truck()
    {
        await SeedAsync();
        var client = app.CreateClient();
        using var report = JsonDocument.Parse(await client.GetStringAsync("/api/reports/vehicle-sales-analysis?periodFrom=202603&periodTo=202603"));
        var truck = Assert.Single(report.RootElement.GetProperty("vehicleSummaries").EnumerateArray());
        Assert.Equal(("PR1", 1, 1, 800m), (truck.GetProperty("regNo").GetString(), truck.GetProperty("invoiceCount").GetInt32(),
            truck.GetProperty("creditNoteCount").GetInt32(), truck.GetProperty("netSalesAmountExcl").GetDecimal()));
        Assert.Equal(25m, report.RootElement.GetProperty("summary").GetProperty("netTons").GetDecimal());

        using var doc = JsonDocument.Parse(await client.GetStringAsync("/api/reports/vehicle-sales-analysis/doc-detail/PC81"));
        Assert.Equal("DC", doc.RootElement.GetProperty("tranType").GetString());
    }

    [Fact]
    public async Task Vehicle_sales_analysis_with_only_a_past_end_date_covers_the_month_before_it()
    {
        await SeedAsync();
        using var report = JsonDocument.Parse(await app.CreateClient().GetStringAsync("/api/reports/vehicle-sales-analysis?filterMode=date&dateTo=2026-03-31"));
        var truck = Assert.Single(report.RootElement.GetProperty("vehicleSummaries").EnumerateArray());
        Assert.Equal(("PR1", 800m), (truck.GetProperty("regNo").GetString(), truck.GetProperty("netSalesAmountExcl").GetDecimal()));
    }

    [Fact]
    public async Task Weekly_flash_revenue_prices_each_load_and_adds_it_to_the_weeks_from_its_loading_date()
    {
        await SeedAsync();
        using var report = JsonDocument.Parse(await app.CreateClient().GetStringAsync("/api/weeklyflashrevenuereport?year=2026&month=3&fleetScope=all"));
        var loads = report.RootElement.GetProperty("loadBreakdowns").EnumerateArray().ToDictionary(l => l.GetProperty("consignmentNo").GetInt32());
        Assert.Equal(new[] { 81, 82 }, loads.Keys.Order());
        Assert.Equal(("TON_X_RATE", 1000m), (loads[81].GetProperty("pricingMethod").GetString(), loads[81].GetProperty("calculatedRevenue").GetDecimal()));
        var weeks = report.RootElement.GetProperty("combinedTotal").GetProperty("weeks").EnumerateArray().ToList();
        Assert.Equal(1000m, weeks.First(w => w.GetProperty("cutoffDate").GetString() == "2026-03-08").GetProperty("actualRev").GetDecimal());
        Assert.Equal(1900m, weeks[^1].GetProperty("actualRev").GetDecimal());
    }

    [Fact]
    public async Task Twelve_month_gross_profit_offers_only_active_vehicle_groups()
    {
        await SeedAsync();
        using var lookups = JsonDocument.Parse(await app.CreateClient().GetStringAsync("/api/twelvemonthgrossprofit/lookups"));
        var codes = lookups.RootElement.GetProperty("groups").EnumerateArray().Select(g => g.GetProperty("Code").GetInt32()).ToList();
        Assert.Contains(41, codes);
        Assert.DoesNotContain(42, codes);
    }

    [Fact]
    public async Task Sub_profit_loss_sets_customer_revenue_against_subcontractor_cost_per_contract()
    {
        await SeedAsync();
        using var summary = JsonDocument.Parse(await app.CreateClient().GetStringAsync("/api/reports/sub-profit-loss/summary?startDate=2026-03-01&endDate=2026-03-31"));
        var contract = Assert.Single(summary.RootElement.GetProperty("contractTotals").EnumerateArray());
        Assert.Equal((7, 900m, 700m, 200m), (contract.GetProperty("contractNo").GetInt32(), contract.GetProperty("revenueExcl").GetDecimal(),
            contract.GetProperty("expensesExcl").GetDecimal(), contract.GetProperty("grossProfit").GetDecimal()));
    }
}
