using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;

namespace Talnomex.Dashboard.Backend.Tests.Platform;

[Collection("app")]
public class AuthTests(TestApp app)
{
    internal static async Task<string> LoginAsync(HttpClient client, string user, string password)
    {
        var response = await client.PostAsJsonAsync("/api/auth/login", new { username = user, password });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        using var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        return body.RootElement.GetProperty("token").GetString()!;
    }

    [Fact]
    public async Task Sign_in_with_the_legacy_password_then_change_it()
    {
        await using (var db = app.Db())
        {
            await db.ExecuteAsync("DELETE FROM workemail WHERE SLNCODE = 'AU1'");
            await db.ExecuteAsync("INSERT INTO workemail (SLNCODE, SLNNAME, EMAIL, PASSWORD) VALUES ('AU1', 'Anna User', 'anna@example.com', 'plain1')");
        }
        var client = app.CreateClient();

        var token = await LoginAsync(client, "anna@example.com", "plain1");
        await using (var db = app.Db())
            Assert.StartsWith("$pbkdf2-sha256$", await db.ExecuteScalarAsync<string>("SELECT password_hash FROM workemail WHERE SLNCODE = 'AU1'"));

        var change = new { username = "AU1", currentPassword = "plain1", newPassword = "Better2" };
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsJsonAsync("/api/auth/users/password", change)).StatusCode);
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/api/auth/users/password", change)).StatusCode);

        Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsJsonAsync("/api/auth/login", new { username = "AU1", password = "plain1" })).StatusCode);
        await LoginAsync(client, "au1", "Better2");
    }

    [Fact]
    public async Task Support_signs_in_with_todays_daily_password_only()
    {
        await using (var db = app.Db("stdbserver"))
        {
            await db.ExecuteAsync(@"REPLACE INTO support_daily_password (password_date, password_hash, expires_at)
                VALUES (DATE(UTC_TIMESTAMP() + INTERVAL 2 HOUR), SHA2('Daily-42', 256), UTC_TIMESTAMP() + INTERVAL 26 HOUR)");
        }
        var client = app.CreateClient();

        await LoginAsync(client, "SUPPORT", "Daily-42");
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsJsonAsync("/api/auth/login", new { username = "support", password = "Daily-41" })).StatusCode);
    }

    [Fact]
    public async Task Only_a_user_manager_resets_a_password_to_the_user_code()
    {
        await using (var db = app.Db())
        {
            await db.ExecuteAsync("DELETE FROM workemail WHERE SLNCODE IN ('AU2', 'AU3')");
            await db.ExecuteAsync(@"INSERT INTO workemail (SLNCODE, SLNNAME, PASSWORD, access_user_management) VALUES
                ('AU2', 'Manager', 'mgr', 1), ('AU3', 'Clerk', 'clerk', 0)");
        }
        var client = app.CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", await LoginAsync(client, "AU3", "clerk"));

        var byClerk = await client.PostAsJsonAsync("/api/auth/users/reset-password", new { adminUsername = "AU3", adminPassword = "clerk", targetUsername = "AU2" });
        Assert.Equal(HttpStatusCode.BadRequest, byClerk.StatusCode);
        var byManager = await client.PostAsJsonAsync("/api/auth/users/reset-password", new { adminUsername = "AU2", adminPassword = "mgr", targetUsername = "AU3" });
        Assert.Equal(HttpStatusCode.OK, byManager.StatusCode);

        await LoginAsync(client, "AU3", "AU3");
    }

    [Fact]
    public async Task The_roles_list_the_role_access_screens_of_the_calling_module()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync(@"DELETE FROM role_access; INSERT INTO role_access (application_no, role_code, screen_name)
                VALUES ('7', 'CLERK', 'Loads'), ('8', 'CLERK', 'Payroll')");
        var client = app.CreateClient();
        client.DefaultRequestHeaders.Add("X-Application-No", "7");

        using var roles = JsonDocument.Parse(await client.GetStringAsync("/api/auth/roles"));

        Assert.Equal("Loads", Assert.Single(roles.RootElement.EnumerateArray()).GetProperty("screenName").GetString());
    }
}
