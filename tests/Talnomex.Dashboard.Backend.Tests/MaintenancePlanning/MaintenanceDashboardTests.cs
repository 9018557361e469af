using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;

namespace Talnomex.Dashboard.Backend.Tests.MaintenancePlanning;

[Collection("app")]
public class MaintenanceDashboardTests(TestApp app)
{
    // Own fleet truck R1 (T01) and trailer TR1 (position 2); two job cards in March 2025, one in
    // February 2025 (the previous financial year), one cancelled.
    private async Task SeedAsync()
    {
        await using var db = app.Db();
        await db.ExecuteAsync(@"DELETE FROM truckinfo; DELETE FROM trailerainfo; DELETE FROM jobcards; DELETE FROM jobcarddetail; DELETE FROM jobcardtypes;
            DELETE FROM purchorder; DELETE FROM subgeneralinfo; DELETE FROM dashkilos; DELETE FROM loadcons; DELETE FROM dieseltrans; DELETE FROM vehcategories;
            INSERT INTO truckinfo (REGISTRATIONO, FLEETNO, CRNUMBER, MAKE, model, CATEGORY, SUSPENDED) VALUES ('R1', 'T01', '999999', 'Volvo', 'FH', 4, 'N'), ('SUB1', 'S01', '123', 'VOLVO', 'FM', 4, 'N');
            INSERT INTO trailerainfo (REGISTRATIONNO, FLEETNO, COMPANY, TRAILERPOS, MAKE) VALUES ('TR1', 'TL1', '999999', 2, 'Henred');
            INSERT INTO vehcategories (CODE, DESCRIPTION, SUSPENDED) VALUES (4, 'Interlink', 'N');
            INSERT INTO jobcardtypes (autono, description, Maintgroup) VALUES (1, 'Engine work', 1), (2, 'Tyres', 0);
            INSERT INTO subgeneralinfo (CRNUMBER, CRNAME, SUBTYPES) VALUES ('SUP1', 'Acme Parts', 2);
            INSERT INTO purchorder (ORDERNO, ACCOUNTCODE) VALUES (900, 'SUP1');
            INSERT INTO jobcards (JOBCARDNO, JOBCARDDATE, JOBCARDENDDATE, TRUCKREGNO, FLEETNO, ORDERNO, COMPLETED, JOBCARDCANCEL) VALUES
                (1, '2025-03-10 08:00', '2025-03-10 12:00', 'R1', 'T01', 900, 'Y', 'N'),
                (2, '2025-03-20 08:00', '2025-03-20 10:00', 'TR1', 'TL1', 0, 'N', 'N'),
                (3, '2025-02-15 08:00', '2025-02-15 09:00', 'R1', 'T01', 0, 'Y', 'N'),
                (4, '2025-03-21 08:00', '2025-03-21 09:00', 'R1', 'T01', 0, 'Y', 'Y');
            INSERT INTO jobcarddetail (JOBCARDNO, STOCKDESCRIPTION, STOCKQTY, STOCKUNITPRICE, jobtypeselection) VALUES
                (1, 'Oil filter', 2, 150, 1), (1, 'Oil', 1, 300, 1), (2, 'Tyre', 1, 2000, 2), (3, 'Belt', 1, 400, 1), (4, 'Cancelled line', 1, 999, 1);
            INSERT INTO dashkilos (truckreg, startdate, startkilo, endkilo) VALUES ('R1', '2025-03-01', 100000, 110000);");
    }

    [Fact]
    public async Task The_filters_list_years_months_own_fleet_and_lookups()
    {
        await SeedAsync();
        var filters = await app.CreateClient().GetFromJsonAsync<JsonElement>("/api/maintenancedashboard/filters");

        Assert.Equal(new[] { 2025, 2024 }, filters.GetProperty("financialYears").EnumerateArray().Select(y => y.GetInt32()));
        Assert.Equal(new[] { 2, 3 }, filters.GetProperty("months").EnumerateArray().Select(y => y.GetInt32()));
        Assert.Equal(new[] { "T01", "TL1" }, filters.GetProperty("fleets").EnumerateArray().Select(f => f.GetProperty("FleetNo").GetString()));
        Assert.Equal("Interlink", Assert.Single(filters.GetProperty("categories").EnumerateArray()).GetProperty("Description").GetString());
        Assert.Equal("Acme Parts", Assert.Single(filters.GetProperty("suppliers").EnumerateArray()).GetProperty("Description").GetString());
    }

    [Fact]
    public async Task Analytics_sum_cost_per_maintenance_group_over_the_fleets_kilometres()
    {
        await SeedAsync();
        var result = await app.CreateClient().GetFromJsonAsync<JsonElement>("/api/maintenancedashboard/analytics?financialYears=2025");

        Assert.Equal(10000, result.GetProperty("totalKilometers").GetInt32());
        Assert.Equal(6 * 3600, result.GetProperty("totalTimeSpentSeconds").GetInt64());
        var sections = result.GetProperty("sections").EnumerateArray().ToList();
        Assert.Equal(new[] { "Unassigned", "Maintenance" }, sections.Select(s => s.GetProperty("sectionName").GetString()));
        Assert.Equal(2000m, sections[0].GetProperty("totalCost").GetDecimal());
        Assert.Equal(0.2, sections[0].GetProperty("costPerKilo").GetDouble());
        Assert.Equal(600m, sections[1].GetProperty("totalCost").GetDecimal());

        var bySupplier = await app.CreateClient().GetFromJsonAsync<JsonElement>("/api/maintenancedashboard/analytics?financialYears=2025&suppliers=SUP1");
        Assert.Equal(600m, Assert.Single(bySupplier.GetProperty("sections").EnumerateArray()).GetProperty("totalCost").GetDecimal());
    }

    [Fact]
    public async Task Details_page_filter_and_sort_the_job_card_lines()
    {
        await SeedAsync();
        var client = app.CreateClient();

        var page = await client.GetFromJsonAsync<JsonElement>("/api/maintenancedashboard/details?years=2025&pageSize=2&sortColumn=totalexcl&sortDirection=desc");
        Assert.Equal(4, page.GetProperty("totalRecords").GetInt32());
        Assert.Equal(3000m, page.GetProperty("grandTotalExcl").GetDecimal());
        Assert.Equal(2, page.GetProperty("totalPages").GetInt32());
        var rows = page.GetProperty("details").EnumerateArray().ToList();
        Assert.Equal(new[] { 2000m, 400m }, rows.Select(r => r.GetProperty("totalExcl").GetDecimal()));
        Assert.Equal("Trailer 2", rows[0].GetProperty("vehicleType").GetString());
        Assert.Equal("TL1", rows[0].GetProperty("fleetNo").GetString());

        var filtered = await client.GetFromJsonAsync<JsonElement>("/api/maintenancedashboard/details?filterSupplierName=acme&filterStockDescription=oil");
        Assert.Equal(2, filtered.GetProperty("totalRecords").GetInt32());
        Assert.All(filtered.GetProperty("details").EnumerateArray(), r => Assert.Equal("Acme Parts", r.GetProperty("supplierName").GetString()));
    }

    [Fact]
    public async Task Trends_give_twelve_months_ending_in_the_anchor_month_with_cost_per_thousand_km()
    {
        await SeedAsync();
        var result = await app.CreateClient().GetFromJsonAsync<JsonElement>("/api/maintenancedashboard/trends?toDate=2025-03-31");

        var trend = result.GetProperty("trend").EnumerateArray().ToList();
        Assert.Equal(12, trend.Count);
        Assert.Equal("Apr 2024", trend[0].GetProperty("label").GetString());
        var march = trend[11];
        Assert.Equal(2600m, march.GetProperty("totalCost").GetDecimal());
        Assert.Equal(10000d, march.GetProperty("kilometers").GetDouble());
        Assert.Equal(260m, march.GetProperty("costPerKm").GetDecimal());
        Assert.Equal(433.33m, march.GetProperty("costPerHour").GetDecimal());
        Assert.Equal(400m, trend[10].GetProperty("totalCost").GetDecimal());

        var types = result.GetProperty("vehicleTypes").EnumerateArray().ToDictionary(v => v.GetProperty("vehicleType").GetString()!, v => v.GetProperty("totalCost").GetDecimal());
        Assert.Equal(1000m, types["Truck"]);
        Assert.Equal(2000m, types["Trailer 2"]);
    }

    [Fact]
    public async Task The_procurement_report_filters_list_active_vehicles_their_makes_and_service_types()
    {
        await SeedAsync();
        await using (var db = app.Db())
            await db.ExecuteAsync("DELETE FROM servicetype; INSERT INTO servicetype (AUTONO, DESCRIPTION) VALUES (5, 'Major'), (2, 'Minor')");
        var result = await app.CreateClient().GetFromJsonAsync<JsonElement>("/api/maintenancedashboard/procurement-report-filters");

        Assert.Equal(new[] { "S01", "T01", "TL1" }, result.GetProperty("vehicles").EnumerateArray().Select(v => v.GetProperty("fleetNo").GetString()));
        Assert.Equal(new[] { "Henred", "VOLVO" }, result.GetProperty("makes").EnumerateArray().Select(m => m.GetString()));
        Assert.Equal(new[] { "Major", "Minor" }, result.GetProperty("serviceTypes").EnumerateArray().Select(s => s.GetProperty("name").GetString()));
    }

    [Fact]
    public async Task The_procurement_report_filters_list_service_types_keyed_by_a_text_code()
    {
        string co = TestApp.DatabaseName + "_stcode";
        await app.CreateCompanyDatabaseAsync(co);
        await using (var db = app.Db(co))
            await db.ExecuteAsync("DROP TABLE servicetype; CREATE TABLE servicetype (CODE VARCHAR(10) PRIMARY KEY, DESCRIPTION VARCHAR(100)); INSERT INTO servicetype VALUES ('OIL', 'Oil change')");
        var client = app.CreateClient();
        client.DefaultRequestHeaders.Add("X-Company-Database", co);

        var result = await client.GetFromJsonAsync<JsonElement>("/api/maintenancedashboard/procurement-report-filters");
        Assert.Equal("OIL", Assert.Single(result.GetProperty("serviceTypes").EnumerateArray()).GetProperty("id").GetString());
    }
}
