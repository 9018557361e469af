using System.Text.Json;
using Dapper;

namespace Talnomex.Dashboard.Backend.Tests.OpsReports;

[Collection("app")]
public class FleetReportsTests(TestApp app)
{
    private const string OwnTruck = @"DELETE FROM loadcons; DELETE FROM dieseltrans; DELETE FROM truckinfo; DELETE FROM vehgroups; DELETE FROM dashkilos;
        INSERT INTO vehgroups (CODE, DESCRIPTION) VALUES (5, 'Group A');
        INSERT INTO truckinfo (REGISTRATIONO, FLEETNO, CRNUMBER, VEHGROUP) VALUES ('R1', 'F1', '999999', 5);
        INSERT INTO loadcons (LOADCONNO, REGNO, LOADEDDATE, KILOREADING, KILOOFFLOAD, CINVSUBT, CANCEL) VALUES
            (7300, 'R1', '2025-02-20', 49500, 50000, 0, 'N'),
            (7301, 'R1', '2025-03-02', 50100, 50600, 10000, 'N'),
            (7302, 'R1', '2025-03-10', 50700, 51100, 6000, 'N');
        INSERT INTO dieseltrans (HORSEREGNO, ORDERDATE, ODOREADING, ORDERLITER, ORDERAMOUNT, INVOICED, CANCELORDER) VALUES
            ('R1', '2025-02-25', 50050, 100, 1500, 'N', 'N'),
            ('R1', '2025-03-05', 50650, 200, 3000, 'N', 'N'),
            ('R1', '2025-03-12', 51150, 150, 2000, 'N', 'N');";

    [Fact]
    public async Task Revenue_vs_fuel_sets_the_turnover_of_each_truck_against_its_diesel_over_chained_odometer_km()
    {
        await using (var db = app.Db()) await db.ExecuteAsync(OwnTruck);
        var client = app.CreateClient();

        using var report = JsonDocument.Parse(await client.GetStringAsync("/api/revenuevsfuel/report?startDate=2025-03-01&endDate=2025-03-31"));
        var row = report.RootElement.GetProperty("rows")[0];
        Assert.Equal(16000m, row.GetProperty("turnover").GetDecimal());
        Assert.Equal(1100, row.GetProperty("turnoverKm").GetDouble());
        Assert.Equal(900, row.GetProperty("loadedKm").GetDouble());
        Assert.Equal(200, row.GetProperty("emptyKm").GetDouble());
        Assert.Equal(14.55m, row.GetProperty("cpk").GetDecimal());
        Assert.Equal(5000m, row.GetProperty("dieselCost").GetDecimal());
        Assert.Equal(1100, row.GetProperty("dieselKm").GetDouble());
        Assert.Equal(31.25, row.GetProperty("dieselPerc").GetDouble());
        Assert.True(row.GetProperty("isOwnFleet").GetBoolean());

        using var captured = JsonDocument.Parse(await client.GetStringAsync("/api/revenuevsfuel/report?startDate=2025-03-01&endDate=2025-03-31&kiloMode=captured&infoSelection=subs"));
        Assert.Equal(0, captured.RootElement.GetProperty("summary").GetProperty("totalVehicles").GetInt32());

        Assert.Equal(System.Net.HttpStatusCode.BadRequest, (await client.GetAsync("/api/revenuevsfuel/report?startDate=2025-03-31&endDate=2025-03-01")).StatusCode);
    }

    [Fact]
    public async Task Own_fleet_kilos_comparison_flags_a_truck_whose_captured_kilos_fall_short_of_diesel_and_loads()
    {
        await using (var db = app.Db())
        {
            await db.ExecuteAsync(OwnTruck + @"
                INSERT INTO dashkilos (truckreg, startdate, startkilo, endkilo, flash1kilo) VALUES ('R1', '2025-03-01', 50000, 50900, 51200)");
        }
        var client = app.CreateClient();

        using var report = JsonDocument.Parse(await client.GetStringAsync("/api/management-reports/own-fleet-kilos-comparison/report?year=2025&month=3"));
        var group = report.RootElement.GetProperty("groups")[0];
        Assert.Equal("Group A", group.GetProperty("groupName").GetString());
        var truck = group.GetProperty("vehicles")[0];
        Assert.Equal(1100, truck.GetProperty("dieselKilos").GetDouble());
        Assert.Equal(1100, truck.GetProperty("loadsKilos").GetDouble());
        Assert.Equal(900, truck.GetProperty("capturedKilos").GetDouble());
        Assert.Equal("LESS_THAN_BOTH", truck.GetProperty("shortfallStatus").GetString());

        using var sum = JsonDocument.Parse(await client.GetStringAsync("/api/management-reports/own-fleet-kilos-comparison/report?year=2025&month=3&loadsKiloMode=loads_sum&useFlashFallback=true"));
        truck = sum.RootElement.GetProperty("groups")[0].GetProperty("vehicles")[0];
        Assert.Equal(900, truck.GetProperty("loadsKilos").GetDouble());
        Assert.False(truck.GetProperty("usedFlashFallback").GetBoolean());
        Assert.Equal("LESS_THAN_DIESEL", truck.GetProperty("shortfallStatus").GetString());

        using var lookups = JsonDocument.Parse(await client.GetStringAsync("/api/management-reports/own-fleet-kilos-comparison/lookups"));
        Assert.Equal(1, lookups.RootElement.GetProperty("groups")[0].GetProperty("ownFleetCount").GetInt32());
    }

    [Fact]
    public async Task Ops_report_totals_the_consolidated_customer_operations_apart_from_the_other_contracts()
    {
        await using (var db = app.Db())
        {
            await db.ExecuteAsync(@"DELETE FROM loadcons; DELETE FROM truckinfo; DELETE FROM vehgroups; DELETE FROM clients;
                INSERT INTO vehgroups (CODE, DESCRIPTION) VALUES (1, 'POWERVILLE');
                INSERT INTO clients (DEB_CODE, DEB_NAME) VALUES ('C-SAS01', 'Sasol Ltd');
                INSERT INTO loadcons (LOADCONNO, REGNO, FLEETNO, VEHGROUP, DEBCODE, LOADEDDATE, CINVSUBT, KILOREADING, KILOOFFLOAD, TOTALKILO, CANCEL) VALUES
                    (7401, 'R1', 'F1', 1, NULL, '2025-03-03', 12000, 1000, 1450, 500, 'N'),
                    (7402, 'R2', 'F2', 0, 'C-SAS01', '2025-03-04', 8000, 0, 0, 400, 'N'),
                    (7403, 'R2', 'F2', 0, 'C-SAS01', '2025-03-05', 9999, 0, 0, 400, 'Y')");
        }
        var client = app.CreateClient();

        using var summary = JsonDocument.Parse(await client.GetStringAsync("/api/briterex-ops-report/summary?startDate=2025-03-01&endDate=2025-03-31"));
        var grouped = summary.RootElement.GetProperty("jaldazoTotal");
        Assert.Equal(12000m, grouped.GetProperty("revenue").GetDecimal());
        Assert.Equal(450m, grouped.GetProperty("actualKm").GetDecimal());
        Assert.Equal(500m, grouped.GetProperty("controlKm").GetDecimal());
        Assert.Equal("POWERVILLE", summary.RootElement.GetProperty("jaldazoRows")[0].GetProperty("operation").GetString());
        Assert.Equal("SASOL", summary.RootElement.GetProperty("otherRows")[0].GetProperty("operation").GetString());
        Assert.Equal(20000m, summary.RootElement.GetProperty("grandTotal").GetProperty("revenue").GetDecimal());
        Assert.Equal(60m, summary.RootElement.GetProperty("operationSummary")[0].GetProperty("revenueShare").GetDecimal());

        using var trips = JsonDocument.Parse(await client.GetStringAsync("/api/briterex-ops-report/trips?startDate=2025-03-01&endDate=2025-03-31&search=Sasol"));
        Assert.Equal(1, trips.RootElement.GetProperty("totalCount").GetInt32());
        Assert.Equal("SASOL", trips.RootElement.GetProperty("data")[0].GetProperty("operation").GetString());
        Assert.Equal(8000m, trips.RootElement.GetProperty("aggregates").GetProperty("totalRevenue").GetDecimal());
    }

    [Fact]
    public async Task Overload_report_weighs_each_combination_against_its_legal_mass_with_the_grace_margin()
    {
        await using (var db = app.Db())
        {
            await db.ExecuteAsync(@"DELETE FROM loadcons; DELETE FROM truckinfo; DELETE FROM trailerainfo;
                INSERT INTO truckinfo (REGISTRATIONO, FLEETNO, MAKE, model, TAREWEIGHT, GCM) VALUES ('TRK1', 'F9', 'Volvo', 'FH', 9, 56);
                INSERT INTO trailerainfo (REGISTRATIONNO, TAREWEIGHT) VALUES ('TA1', 6), ('TB1', 6);
                INSERT INTO loadcons (LOADCONNO, REGNO, TRAILERA, TRAILERB, LOADEDDATE, LOADGROSS, CINVTONS, CANCEL) VALUES
                    (7501, 'TRK1', 'TA1', 'TB1', '2025-03-03', 58000, 36, 'N'),
                    (7502, 'TRK1', 'TA1', 'TB1', '2025-03-04', 55, 34, 'N'),
                    (7503, 'TRK1', 'TA1', 'TB1', '2025-03-05', 0, 34, 'N')");
        }
        var client = app.CreateClient();

        using var summary = JsonDocument.Parse(await client.GetStringAsync("/api/reports/overload/summary?startDate=2025-03-01&endDate=2025-03-31"));
        var row = summary.RootElement.GetProperty("rows")[0];
        Assert.Equal("TRK1 + TA1 + TB1", row.GetProperty("combinationName").GetString());
        Assert.Equal(56000m, row.GetProperty("legalGcmKg").GetDecimal());
        Assert.Equal(21000m, row.GetProperty("combinationTareKg").GetDecimal());
        Assert.Equal(1, row.GetProperty("overloadedLoadsCount").GetInt32());
        Assert.Equal(880m, row.GetProperty("totalExcessKg").GetDecimal());
        Assert.Equal("OVERLOADED", row.GetProperty("complianceStatus").GetString());

        using var tolerant = JsonDocument.Parse(await client.GetStringAsync("/api/reports/overload/summary?startDate=2025-03-01&endDate=2025-03-31&tolerancePercent=4"));
        Assert.Equal(0, tolerant.RootElement.GetProperty("summary").GetProperty("totalOverloadedLoads").GetInt32());

        using var drill = JsonDocument.Parse(await client.GetStringAsync("/api/reports/overload/drilldown?truckReg=TRK1&trailerA=TA1&trailerB=TB1&startDate=2025-03-01&endDate=2025-03-31"));
        var severities = drill.RootElement.GetProperty("trips").EnumerateArray().ToDictionary(t => t.GetProperty("loadconNo").GetInt32(), t => t.GetProperty("overloadSeverity").GetString());
        Assert.Equal("OVERLOAD", severities[7501]);
        Assert.Equal("LEGAL", severities[7503]);
        Assert.Equal(55000m, drill.RootElement.GetProperty("trips").EnumerateArray().Single(t => t.GetProperty("loadconNo").GetInt32() == 7503).GetProperty("effectiveGrossKg").GetDecimal());

        using var lookups = JsonDocument.Parse(await client.GetStringAsync("/api/reports/overload/lookups"));
        Assert.Equal("F9", lookups.RootElement.GetProperty("vehicles")[0].GetProperty("FleetNo").GetString());
    }
}
