using System.Net.Http.Json;
using System.Text.Json;
using Dapper;

namespace Talnomex.Dashboard.Backend.Tests.AssetsFleet;

[Collection("app")]
public class AssetExpiryReportTests(TestApp app)
{
    [Fact]
    public async Task License_report_grades_each_cof_date_names_the_owner_and_filters_by_window()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync(@"DELETE FROM truckinfo; DELETE FROM trailerainfo; DELETE FROM subgeneralinfo; DELETE FROM companyinfo;
                INSERT INTO companyinfo (COMPANYNAME) VALUES ('Own Haulage');
                INSERT INTO subgeneralinfo (CRNUMBER, CRNAME) VALUES ('SUB1', 'Sub Haul');
                INSERT INTO truckinfo (REGISTRATIONO, FLEETNO, CRNUMBER, COFDATE) VALUES
                    ('EXP1GP', 'T1', 'SUB1', DATE_SUB(CURDATE(), INTERVAL 3 DAY)),
                    ('EXP2GP', 'T2', '999999', DATE_ADD(CURDATE(), INTERVAL 5 DAY));
                INSERT INTO trailerainfo (REGISTRATIONNO, FLEETNO, COMPANY, COFDATE, TRAILERPOS) VALUES ('EXP3GP', 'A1', '999999', DATE_ADD(CURDATE(), INTERVAL 100 DAY), 2);");
        var client = app.CreateClient();

        var report = await client.GetFromJsonAsync<JsonElement>("/api/reports/asset-expiry/licenses?window=ALL");
        var rows = report.GetProperty("data").EnumerateArray().ToDictionary(r => r.GetProperty("registrationNo").GetString()!);
        Assert.Equal("EXPIRED", rows["EXP1GP"].GetProperty("status").GetString());
        Assert.Equal("Sub Haul", rows["EXP1GP"].GetProperty("companyName").GetString());
        Assert.Equal("EXPIRING_7", rows["EXP2GP"].GetProperty("status").GetString());
        Assert.Equal("Own Haulage", rows["EXP2GP"].GetProperty("companyName").GetString());
        Assert.Equal("VALID", rows["EXP3GP"].GetProperty("status").GetString());
        Assert.Equal("TRAILER B", rows["EXP3GP"].GetProperty("categoryName").GetString());
        Assert.Equal(1, report.GetProperty("stats").GetProperty("expired").GetInt32());

        var week = await client.GetFromJsonAsync<JsonElement>("/api/reports/asset-expiry/licenses?window=7_DAYS");
        Assert.Equal("EXP2GP", Assert.Single(week.GetProperty("data").EnumerateArray()).GetProperty("registrationNo").GetString());
        var weekWithExpired = await client.GetFromJsonAsync<JsonElement>("/api/reports/asset-expiry/licenses?window=7_DAYS&includeExpired=true");
        Assert.Equal(2, weekWithExpired.GetProperty("totalRecords").GetInt32());
    }

    [Fact]
    public async Task Permit_and_induction_report_lists_both_kinds_with_their_descriptions()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync(@"DELETE FROM truckinfo; DELETE FROM permitexpdates; DELETE FROM permittypes; DELETE FROM vehicleinductions; DELETE FROM inductions;
                INSERT INTO truckinfo (REGISTRATIONO, FLEETNO, CRNUMBER) VALUES ('PRM1GP', 'T9', '999999');
                INSERT INTO permittypes (CODE, DESCRIPTION) VALUES (4, 'Cross border');
                INSERT INTO permitexpdates (regno, code, expdate, APPLYDATE) VALUES ('PRM1GP', 4, DATE_ADD(CURDATE(), INTERVAL 10 DAY), CURDATE());
                INSERT INTO inductions (AUTONO, DESCRIPTION) VALUES (8, 'Mine site');
                INSERT INTO vehicleinductions (REGISTRATIONNO, FLEETNO, DSICNO, INDUCTIONDATE, EXPDATE, APPROVED, Completed) VALUES ('PRM1GP', 'T9', 8, CURDATE(), DATE_SUB(CURDATE(), INTERVAL 1 DAY), 'Y', 'Y');");

        var report = await app.CreateClient().GetFromJsonAsync<JsonElement>("/api/reports/asset-expiry/permits-inductions");
        var rows = report.GetProperty("data").EnumerateArray().ToDictionary(r => r.GetProperty("docCategory").GetString()!);
        Assert.Equal("Cross border", rows["PERMIT"].GetProperty("docDescription").GetString());
        Assert.Equal("EXPIRING_15", rows["PERMIT"].GetProperty("status").GetString());
        Assert.Equal("Mine site", rows["INDUCTION"].GetProperty("docDescription").GetString());
        Assert.Equal("EXPIRED", rows["INDUCTION"].GetProperty("status").GetString());
    }
}
