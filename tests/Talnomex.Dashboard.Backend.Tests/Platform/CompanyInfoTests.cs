using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Tests.Platform;

[Collection("app")]
public class CompanyInfoTests(TestApp app)
{
    [Fact]
    public async Task Company_info_masks_its_secrets_and_a_masked_secret_sent_back_keeps_the_stored_one()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync("DELETE FROM companyinfo; INSERT INTO companyinfo (COMPANYCODE, COMPANYNAME, ftppassword) VALUES (1, 'Old Name', 'ftp-secret');");
        var client = app.CreateClient();

        var info = await client.GetFromJsonAsync<JsonElement>("/api/companyinfo");
        Assert.Equal("********", info.GetProperty("ftppassword").GetString());

        var update = await client.PutAsJsonAsync("/api/companyinfo", new { COMPANYCODE = 1, COMPANYNAME = "Kestrel Haulage", ftppassword = "********" });
        Assert.Equal(HttpStatusCode.OK, update.StatusCode);
        await using (var db = app.Db())
        {
            var row = await db.QuerySingleAsync("SELECT COMPANYNAME, ftppassword FROM companyinfo WHERE COMPANYCODE = 1");
            Assert.Equal("Kestrel Haulage", (string)row.COMPANYNAME);
            Assert.Equal("ftp-secret", (string)row.ftppassword);
        }
    }

    [Fact]
    public async Task A_second_company_database_loaded_from_the_schema_has_the_tables_the_start_migration_makes()
    {
        string co2 = TestApp.DatabaseName + "_co2";
        await app.CreateCompanyDatabaseAsync(co2);
        await using (var db = app.Db(co2))
            await db.ExecuteAsync("INSERT INTO loadcons (LOADCONNO, REGNO, LOADEDDATE) VALUES (1, 'CO2GP', '2026-05-04');");
        var client = app.CreateClient();
        client.DefaultRequestHeaders.Add("X-Company-Database", co2);

        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/api/loadconfirmations/1/render")).StatusCode);
        var order = await client.PostAsJsonAsync("/api/jobcards/create-purchase-order", new { accountCode = "S01", lines = new[] { new { stockDescription = "Filter", stockQty = 1m, stockUnitPrice = 10m, vatPerc = 15m } } });
        Assert.Equal(HttpStatusCode.OK, order.StatusCode);
    }

    [Fact]
    public async Task The_start_migration_makes_its_tables_in_an_empty_company_database()
    {
        string fresh = TestApp.DatabaseName + "_fresh";
        await using (var server = new MySqlConnection(TestApp.ServerConnection))
            await server.ExecuteAsync($"DROP DATABASE IF EXISTS `{fresh}`; CREATE DATABASE `{fresh}`;");
        await DbMigrationRunner.MigrateAsync(app.ConnectionString(fresh));
        await using var db = app.Db(fresh);
        Assert.Equal(2, await db.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM information_schema.tables WHERE table_schema = DATABASE() AND table_name IN ('cmm_entries', 'process_qc_actions')"));
    }
}
