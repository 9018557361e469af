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
}
