using System.Text.Json;
using Dapper;

namespace Talnomex.Dashboard.Backend.Tests.OpsReports;

[Collection("app")]
public class CostReportsTests(TestApp app)
{
    [Fact]
    public async Task Fixed_variable_cost_prices_each_slot_and_kilometre_from_the_contract_price_valid_on_the_load_date()
    {
        await using (var db = app.Db())
        {
            await db.ExecuteAsync(@"DELETE FROM loadcons; DELETE FROM contracts; DELETE FROM contract_price_list; DELETE FROM loadconslots; DELETE FROM clients;
                INSERT INTO clients (DEB_CODE, DEB_NAME) VALUES ('C1', 'Coal Client');
                INSERT INTO contracts (CONTRACTNO, CONTRACTNAME, DEBCODE, slots, DISTANCE, STRATERATE) VALUES
                    (31, 'Coal Run', 'C1', 2, 300, 'N'), (32, 'Truck SERVICE', 'C1', 1, 0, 'N');
                INSERT INTO contract_price_list (CONTRACTNO, STARTDATE, ENDDATE, COSTPRICE, kmsprice, tollprice) VALUES
                    (31, '2024-01-01', '2024-12-31', 4000, 10, 150), (31, '2025-01-01', NULL, 5000, 12.5, 200);
                INSERT INTO loadcons (LOADCONNO, CONTRACTNO, DEBCODE, REGNO, TRAILERA, LOADEDDATE, CANCEL) VALUES
                    (9001, 31, 'C1', 'T1', 'TA1', '2024-06-03', 'N'), (9002, 32, 'C1', 'T1', 'TA1', '2024-06-05', 'N');
                INSERT INTO loadconslots (loadconno, Date) VALUES (9001, '2024-06-03'), (9001, '2024-06-04')");
        }
        var client = app.CreateClient();

        using var report = JsonDocument.Parse(await client.GetStringAsync("/api/transport/reports/fixed-variable-cost?clientCode=C1&startDate=2024-06-30&endDate=2024-06-01"));
        var summary = report.RootElement.GetProperty("summary");
        Assert.Equal(3m, summary.GetProperty("totalSlots").GetDecimal());
        Assert.Equal(13000m, summary.GetProperty("totalFixedCost").GetDecimal());
        Assert.Equal(-5000m, summary.GetProperty("totalFixedAdjustment").GetDecimal());
        Assert.Equal(3000m, summary.GetProperty("totalVariableCost").GetDecimal());
        Assert.Equal(150m, summary.GetProperty("totalTollCost").GetDecimal());
        Assert.Equal(11150m, summary.GetProperty("totalGrandCost").GetDecimal());
        Assert.Equal(1, summary.GetProperty("totalRevenueLoads").GetInt32());
        var days = report.RootElement.GetProperty("items")[0].GetProperty("days").EnumerateArray().ToList();
        Assert.Equal(new[] { "2024-06-03", "2024-06-04", "2024-06-05" }, days.Select(d => d.GetProperty("visitDate").GetString()));
        Assert.Equal("Service", days[2].GetProperty("loads")[0].GetProperty("loadWaybill").GetString());

        using var lookups = JsonDocument.Parse(await client.GetStringAsync("/api/transport/reports/fixed-variable-cost/lookups"));
        Assert.Equal(1, lookups.RootElement.GetProperty("clients")[0].GetProperty("eligibleContractsCount").GetInt32());
    }

    [Fact]
    public async Task Variable_cost_per_tonnage_charges_tons_at_the_contract_rate_and_spreads_fixed_slot_rates_over_the_tons()
    {
        await using (var db = app.Db())
        {
            await db.ExecuteAsync(@"DELETE FROM loadcons; DELETE FROM contracts; DELETE FROM contract_price_list; DELETE FROM clients; DELETE FROM vehgroups;
                INSERT INTO vehgroups (CODE, DESCRIPTION) VALUES (4, 'MOL'), (9, 'Other');
                INSERT INTO clients (DEB_CODE, DEB_NAME) VALUES ('D1', 'Lime Buyer');
                INSERT INTO contracts (CONTRACTNO, CONTRACTNAME, DEBCODE, STRATERATE, slots) VALUES (41, 'Lime Run', 'D1', 'N', 1), (42, 'Lime Fixed', 'D1', 'Y', 2);
                INSERT INTO contract_price_list (CONTRACTNO, STARTDATE, COSTPRICE) VALUES (41, '2025-01-01', 100);
                INSERT INTO loadcons (LOADCONNO, CONTRACTNO, VEHGROUP, LOADEDDATE, OFFMASS, CINVRATE, CDEBITAMOUNT, tollfees, CANCEL) VALUES
                    (9101, 41, 4, '2025-03-03', 28500, 0, 50, 20, 'N'),
                    (9102, 42, 4, '2025-03-04', 30, 1500, 0, 0, 'N'),
                    (9103, 41, 9, '2025-03-05', 30, 0, 0, 0, 'N')");
        }
        var client = app.CreateClient();

        using var report = JsonDocument.Parse(await client.GetStringAsync("/api/transport/reports/variable-cost-per-tonnage?groupCode=4&startDate=2025-03-01&endDate=2025-03-31"));
        Assert.Equal("514", report.RootElement.GetProperty("header").GetProperty("reportVersion").GetString());
        var rows = report.RootElement.GetProperty("rows").EnumerateArray().ToDictionary(r => r.GetProperty("loadConNo").GetInt32());
        Assert.Equal(2, rows.Count);
        Assert.Equal(28.5m, rows[9101].GetProperty("quantity").GetDecimal());
        Assert.Equal(2920m, rows[9101].GetProperty("totalAmount").GetDecimal());
        Assert.Equal("D1", rows[9101].GetProperty("debtorsNumber").GetString());
        Assert.Equal(100m, rows[9102].GetProperty("fixedRate").GetDecimal());
        Assert.Equal(3000m, rows[9102].GetProperty("totalAmount").GetDecimal());
        Assert.Equal(5920m, report.RootElement.GetProperty("summary").GetProperty("grandTotalAmount").GetDecimal());

        using var lookups = JsonDocument.Parse(await client.GetStringAsync("/api/transport/reports/variable-cost-per-tonnage/lookups"));
        Assert.Equal(4, lookups.RootElement.GetProperty("defaultGroupCode").GetInt32());
        Assert.Equal(2, lookups.RootElement.GetProperty("operationalGroups")[0].GetProperty("loadCount").GetInt32());
    }

    [Fact]
    public async Task Depot_revenue_vs_cost_sets_subcontractor_fuel_revenue_against_supplier_cost_and_flags_off_list_prices()
    {
        await using (var db = app.Db())
        {
            await db.ExecuteAsync(@"DELETE FROM dieseltrans; DELETE FROM diesel_depots; DELETE FROM depot_price_list; DELETE FROM subgeneralinfo WHERE CRNUMBER IN ('SUP1', 'S1');
                INSERT INTO diesel_depots (DEPOTCODE, DEPOTNAME, CRECODE) VALUES (7, 'North Depot', 'SUP1');
                INSERT INTO subgeneralinfo (CRNUMBER, CRNAME, DIESELPRICETYPE) VALUES ('SUP1', 'Fuel Supplier', 1), ('S1', 'Sub One', 1);
                INSERT INTO depot_price_list (DEPOTCODE, FROMDATE, TODATE, COSTPRICE, STDPRICE, fueltype) VALUES (7, '2025-03-01', '2025-03-31', 20, 22.5, 0);
                INSERT INTO dieseltrans (DEPOTCODE, SUBCODE, ORDERDATE, ORDERLITER, ORDERCOSTPRICE, DEPOTPRICE, INVOICED, INVOICELITERS, INVOICEPRICE, INVOICEAMOUNT, fueltype) VALUES
                    (7, '999999', '2025-03-05', 100, 21, 20, 'N', NULL, 0, NULL, 0),
                    (7, 'S1', '2025-03-06', 100, 0, 20, 'Y', 100, 22, 2200, 0)");
        }
        var client = app.CreateClient();

        using var report = JsonDocument.Parse(await client.GetStringAsync("/api/depot-revenue-vs-cost/summary?startDate=2025-03-01&endDate=2025-03-31"));
        var summary = report.RootElement.GetProperty("summary");
        Assert.Equal(2100m, summary.GetProperty("ownTotalCost").GetDecimal());
        Assert.Equal(2000m, summary.GetProperty("subsTotalCost").GetDecimal());
        Assert.Equal(200m, summary.GetProperty("subsMargin").GetDecimal());
        Assert.Equal(9.09m, summary.GetProperty("subsMarginPercent").GetDecimal());
        Assert.Equal(1, summary.GetProperty("totalDiscrepancies").GetInt32());
        Assert.Equal("Fuel Supplier", report.RootElement.GetProperty("depotGroups")[0].GetProperty("masterAccountName").GetString());

        using var own = JsonDocument.Parse(await client.GetStringAsync("/api/depot-revenue-vs-cost/own-fleet-detail?depotCode=7&startDate=2025-03-01&endDate=2025-03-31"));
        Assert.Equal(2000m, own.RootElement.GetProperty("summary").GetProperty("totalExpectedCost").GetDecimal());
        Assert.Equal(100m, own.RootElement.GetProperty("summary").GetProperty("difference").GetDecimal());

        using var subs = JsonDocument.Parse(await client.GetStringAsync("/api/depot-revenue-vs-cost/subs-fleet-detail?depotCode=7&startDate=2025-03-01&endDate=2025-03-31&subCode=S1"));
        var detail = subs.RootElement.GetProperty("details")[0];
        Assert.Equal("Type 1 - Standard", detail.GetProperty("priceRuleApplied").GetString());
        Assert.Equal(-0.5m, detail.GetProperty("sellRateDifferenceVsRule").GetDecimal());

        using var lookups = JsonDocument.Parse(await client.GetStringAsync("/api/depot-revenue-vs-cost/lookups"));
        Assert.Equal("Sub One", lookups.RootElement.GetProperty("subs")[0].GetProperty("name").GetString());
        Assert.Equal(System.Net.HttpStatusCode.BadRequest, (await client.GetAsync("/api/depot-revenue-vs-cost/own-fleet-detail?depotCode=0&startDate=x&endDate=y")).StatusCode);
    }
}
