using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using Microsoft.Data.Sqlite;

namespace Talnomex.Dashboard.Backend.Tests.ContractsInvoicing;

[Collection("app")]
public class ContractPriceAdjustmentsTests(TestApp app)
{
    private static JsonElement Rate(JsonElement matrix, string yearMonth) =>
        matrix.GetProperty("contracts")[0].GetProperty("monthlyRates").EnumerateArray().Single(m => m.GetProperty("yearMonth").GetString() == yearMonth);

    [Fact]
    public async Task Fuel_movements_roll_contract_rates_forward_until_a_new_rate_is_applied()
    {
        await using (var db = app.Db())
        {
            await db.ExecuteAsync(@"
                DELETE FROM clients WHERE DEB_CODE = 'FUEL1'; DELETE FROM contracts WHERE DEBCODE = 'FUEL1';
                DELETE FROM contract_price_list WHERE CONTRACTNO = 702; DELETE FROM contract_price_audit WHERE contractno = 702;
                DELETE FROM customer_fuel_price_history WHERE debcode = 'FUEL1';
                INSERT INTO clients (DEB_CODE, DEB_NAME) VALUES ('FUEL1', 'Fuel Linked Grain');
                INSERT INTO contracts (CONTRACTNO, CONTRACTNAME, DEBCODE, COMPLETED) VALUES ('702', 'Silo Shuttle', 'FUEL1', 'N');
                INSERT INTO contract_price_list (CONTRACTNO, STARTDATE, ENDDATE, COSTPRICE, CONFIREMED) VALUES (702, '2025-01-01', '2025-12-31', 100, 'Y');
                INSERT INTO customer_fuel_price_history (debcode, `year_month`, fuel_price, fuel_cost_component) VALUES
                    ('FUEL1', '2026-01', 20, 40), ('FUEL1', '2026-02', 22, 40);");
        }
        var client = app.CreateClient();

        var customers = await client.GetFromJsonAsync<JsonElement>("/api/contractpriceadjustments/customers");
        Assert.Contains(customers.EnumerateArray(), c => c.GetProperty("debCode").GetString() == "FUEL1");

        var before = await client.GetFromJsonAsync<JsonElement>("/api/contractpriceadjustments/matrix?debCode=FUEL1&endYearMonth=2026-03");
        Assert.Equal(100m, Rate(before, "2026-01").GetProperty("rate").GetDecimal());
        Assert.Equal(104m, Rate(before, "2026-02").GetProperty("rate").GetDecimal()); // +10% fuel x 40% share
        Assert.Equal(104m, Rate(before, "2026-03").GetProperty("rate").GetDecimal());

        var applied = await client.PostAsJsonAsync("/api/contractpriceadjustments/apply", new
        {
            debCode = "FUEL1", targetYearMonth = "2026-03", effectiveDate = "2026-03-01", prevFuelPrice = 22, thisFuelPrice = 23.1,
            fuelCostComponent = 40, userName = "tester", contractRates = new[] { new { contractNo = 702, newRate = 110 } }
        });
        applied.EnsureSuccessStatusCode();

        var after = await client.GetFromJsonAsync<JsonElement>("/api/contractpriceadjustments/matrix?debCode=FUEL1&endYearMonth=2026-03");
        var march = Rate(after, "2026-03");
        Assert.Equal(110m, march.GetProperty("rate").GetDecimal());
        Assert.True(march.GetProperty("isRateChangeMonth").GetBoolean());
        Assert.Equal(2m, after.GetProperty("months")[12].GetProperty("rateAdjustmentPerc").GetDecimal());
        await using (var db = app.Db())
            Assert.Equal(1, await db.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM contract_price_audit WHERE contractno = 702"));
    }

    [Fact]
    public async Task Account_holder_adjustments_are_kept_against_their_upload()
    {
        await using (var sqlite = new SqliteConnection("Data Source=uploadsdb.db"))
        {
            await sqlite.ExecuteAsync(File.ReadAllText(Path.Combine(TestApp.SrcDir, "Database", "uploadsdb.sql")));
            await sqlite.ExecuteAsync(@"DELETE FROM ContractPriceAdjustments; DELETE FROM ExcelUploads;
                INSERT INTO ExcelUploads (UploadDateTime, RSA_ID, Surname, SchemeMemberNumber) VALUES ('2025-02-03 08:00', '8001015009087', 'Dlamini', 'SM-1');");
        }
        var client = app.CreateClient();
        var holder = new { dateAdded = "2025-02-14", RSA_ID = "8001015009087", surname = "Dlamini", schemeMemberNumber = "SM-1", adjustmentAmount = 1250.5m };

        var added = await client.PostAsJsonAsync("/api/contractpriceadjustments/add", holder);
        Assert.True((await added.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("success").GetBoolean());
        var unknown = await client.PostAsJsonAsync("/api/contractpriceadjustments/add", holder with { surname = "Nobody" });
        Assert.False((await unknown.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("success").GetBoolean());

        var exists = await client.PostAsJsonAsync("/api/contractpriceadjustments/adjustment-exists", holder);
        Assert.True((await exists.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("exists").GetBoolean());
        var summary = await client.GetFromJsonAsync<JsonElement>("/api/contractpriceadjustments/monthly-summary/2025-02");
        Assert.Equal(1250.5m, summary.GetProperty("totalAdjustments").GetDecimal());

        long id;
        await using (var sqlite = new SqliteConnection("Data Source=uploadsdb.db"))
        {
            var row = await sqlite.QuerySingleAsync("SELECT Id, Quadrant, UploadID FROM ContractPriceAdjustments");
            Assert.Equal("Q4", (string)row.Quadrant);
            Assert.NotNull(row.UploadID);
            id = row.Id;
        }
        (await client.PutAsJsonAsync($"/api/contractpriceadjustments/cancel/{id}", new { isCancelled = true, cancelledBy = "ops", cancellationReason = "duplicate" })).EnsureSuccessStatusCode();
        var opened = await client.PostAsync("/api/contractpriceadjustments/get-opened-adjustments", null);
        var data = (await opened.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("data");
        Assert.Equal("duplicate", Assert.Single(data.EnumerateArray()).GetProperty("CancellationReason").GetString());
    }
}
