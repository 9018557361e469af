using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Tests;

[Collection("app")]
public class ClientPortalTests(TestApp app)
{
    [Fact]
    public async Task A_client_user_signs_in_and_sees_only_the_routes_and_loads_of_its_accounts()
    {
        await using (var db = app.Db())
        {
            await db.ExecuteAsync("DELETE FROM clientaccess_clients; DELETE FROM clientaccess; DELETE FROM contract_tonnage_allocations; DELETE FROM loadcons; DELETE FROM contracts; DELETE FROM clients WHERE DEB_CODE IN ('PT1', 'PT2');");
            await db.ExecuteAsync("INSERT INTO clients (DEB_CODE, DEB_NAME) VALUES ('PT1', 'Portal One'), ('PT2', 'Portal Two')");
            await db.ExecuteAsync("INSERT INTO contracts (CONTRACTNO, CONTRACTNAME) VALUES ('77', 'Coal Route')");
            await db.ExecuteAsync(@"INSERT INTO contract_tonnage_allocations (contract_no, deb_code, start_date, end_date, target_tonnage, total_planned_loads, status)
                VALUES (77, 'PT1', CURDATE() - INTERVAL 10 DAY, CURDATE() + INTERVAL 10 DAY, 100, 3, 'Active')");
            await db.ExecuteAsync(@"INSERT INTO loadcons (LOADCONNO, DEBCODE, CONTRACTNO, LOADED, OFFLOADED, CINVTONS, CANCEL, LOADEDDATE, OFFLOADEDDATE) VALUES
                (1, 'PT1', '77', 'Y', 'Y', 34, 'N', CURDATE() - INTERVAL 2 DAY, CURDATE() - INTERVAL 1 DAY),
                (2, 'PT1', '77', 'Y', 'N', 30, 'N', CURDATE(), NULL),
                (3, 'PT2', '78', 'Y', 'N', 30, 'N', CURDATE(), NULL)");
        }
        var client = app.CreateClient();
        var provision = new { email = "buyer@portal.example", password = "Secret9", contactName = "Buyer", debCodes = new[] { "PT1" } };
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsJsonAsync("/api/client-portal/admin/create-client-user", provision)).StatusCode);

        var staffToken = app.Services.GetRequiredService<ISessionTokenService>().CreateStaffToken("ADM", "adm@example.com", TestApp.DatabaseName);
        var admin = app.CreateClient();
        admin.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", staffToken);
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsJsonAsync("/api/client-portal/admin/create-client-user", provision)).StatusCode);

        Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsJsonAsync("/api/client-portal/auth/login", new { email = "buyer@portal.example", password = "wrong" })).StatusCode);
        var login = await client.PostAsJsonAsync("/api/client-portal/auth/login", new { email = " BUYER@portal.example", password = "Secret9" });
        var token = JsonDocument.Parse(await login.Content.ReadAsStringAsync()).RootElement.GetProperty("token").GetString();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

        using (var routes = JsonDocument.Parse(await client.GetStringAsync("/api/client-portal/routes")))
        {
            var route = Assert.Single(routes.RootElement.EnumerateArray());
            Assert.Equal(34m, route.GetProperty("deliveredTons").GetDecimal());
            Assert.Equal(30m, route.GetProperty("inTransitTons").GetDecimal());
            Assert.Equal(2, route.GetProperty("remainingLoadsNeeded").GetInt32());
        }
        using (var loads = JsonDocument.Parse(await client.GetStringAsync("/api/client-portal/dispatches")))
            Assert.Equal(new[] { 2, 1 }, loads.RootElement.EnumerateArray().Select(l => l.GetProperty("loadconNo").GetInt32()));
        using (var other = JsonDocument.Parse(await client.GetStringAsync("/api/client-portal/dispatches?debCode=PT2")))
            Assert.Empty(other.RootElement.EnumerateArray());
        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync("/api/client-portal/loads/3/pod")).StatusCode);
    }
}
