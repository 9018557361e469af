using System.Net;
using System.Net.Http.Json;
using Dapper;

namespace Talnomex.Dashboard.Backend.Tests.Platform;

[Collection("app")]
public class BruteForceTests(TestApp app)
{
    [Fact]
    public async Task Five_failed_logins_from_one_address_ban_it_and_no_other()
    {
        await using (var db = app.Db())
        {
            await db.ExecuteAsync("DELETE FROM workemail WHERE SLNCODE = 'BF1'");
            await db.ExecuteAsync("INSERT INTO workemail (SLNCODE, PASSWORD) VALUES ('BF1', 'right')");
        }
        var attacker = app.CreateClient();
        attacker.DefaultRequestHeaders.Add("X-Forwarded-For", "198.51.100.77");
        var other = app.CreateClient();
        other.DefaultRequestHeaders.Add("X-Forwarded-For", "198.51.100.78");

        for (var i = 0; i < 5; i++)
            Assert.Equal(HttpStatusCode.Unauthorized, (await attacker.PostAsJsonAsync("/api/auth/login", new { username = "BF1", password = "wrong" + i })).StatusCode);

        var blocked = await attacker.PostAsJsonAsync("/api/auth/login", new { username = "BF1", password = "right" });
        Assert.Equal(HttpStatusCode.TooManyRequests, blocked.StatusCode);
        Assert.Equal("BLOCKED", blocked.Headers.GetValues("X-Anti-Brute-Force").Single());
        Assert.Equal(HttpStatusCode.OK, (await other.PostAsJsonAsync("/api/auth/login", new { username = "BF1", password = "right" })).StatusCode);
    }

    [Fact]
    public async Task Failed_logins_through_a_proxy_chain_do_not_ban_another_client_behind_the_same_first_hop()
    {
        await using (var db = app.Db())
        {
            await db.ExecuteAsync("DELETE FROM workemail WHERE SLNCODE = 'BF2'");
            await db.ExecuteAsync("INSERT INTO workemail (SLNCODE, PASSWORD) VALUES ('BF2', 'right')");
        }
        var first = app.CreateClient();
        first.DefaultRequestHeaders.Add("X-Forwarded-For", "10.1.1.1, 198.51.100.81");
        var second = app.CreateClient();
        second.DefaultRequestHeaders.Add("X-Forwarded-For", "10.1.1.1, 198.51.100.82");

        for (var i = 0; i < 5; i++)
            Assert.Equal(HttpStatusCode.Unauthorized, (await first.PostAsJsonAsync("/api/auth/login", new { username = "BF2", password = "wrong" + i })).StatusCode);

        Assert.Equal(HttpStatusCode.OK, (await second.PostAsJsonAsync("/api/auth/login", new { username = "BF2", password = "right" })).StatusCode);
    }
}
