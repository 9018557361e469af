using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;

namespace Talnomex.Dashboard.Backend.Tests.ProcurementStock;

[Collection("app")]
public class PoApprovalTests(TestApp app)
{
    [Fact]
    public async Task Approval_respects_the_user_limit_and_rejection_unlinks_the_job_card_line()
    {
        int orderNo;
        await using (var db = app.Db())
        {
            await db.ExecuteAsync("INSERT IGNORE INTO workemail (SLNCODE, SLNNAME, maxorderconfirmamount) VALUES ('PA-CLERK', 'Clerk', 100), ('PA-MGR', 'Manager', -1)");
            orderNo = await db.ExecuteScalarAsync<int>("INSERT INTO purchorder (ACCOUNTCODE, ORDERDATE, TOTALCOSTEXCL, approved) VALUES ('PA-SUP', '2026-06-03', 250, 'N'); SELECT LAST_INSERT_ID();");
            await db.ExecuteAsync("INSERT INTO jobcards (JOBCARDNO, JOBCARDDATE, FLEETNO) VALUES (88001, '2026-06-03', 'PA-FLEET')");
            await db.ExecuteAsync("INSERT INTO jobcarddetail (JOBCARDNO, STOCKDESCRIPTION, detlorderno) VALUES (88001, 'Hose', @orderNo)", new { orderNo });
        }
        var client = app.CreateClient();

        var jobCards = JsonDocument.Parse(await client.GetStringAsync("/api/poapproval/jobcards?fleetNo=PA-FLEET")).RootElement;
        Assert.Equal("Pending", jobCards.GetProperty("items")[0].GetProperty("approvalStatus").GetString());

        var clerk = await client.PostAsJsonAsync($"/api/poapproval/approve/{orderNo}", new { approvedBy = "PA-CLERK" });
        Assert.Equal(HttpStatusCode.BadRequest, clerk.StatusCode);
        Assert.Contains("exceeds your maximum approval limit", await clerk.Content.ReadAsStringAsync());

        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync($"/api/poapproval/approve/{orderNo}", new { approvedBy = "PA-MGR" })).StatusCode);
        var reset = await client.PostAsJsonAsync("/api/poapproval/batch-action", new { orderNos = new[] { orderNo }, action = "Reset", actionBy = "PA-CLERK" });
        Assert.Equal(HttpStatusCode.BadRequest, reset.StatusCode);

        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync($"/api/poapproval/reject/{orderNo}", new { rejectedBy = "PA-MGR", rejectReason = "Too dear" })).StatusCode);
        await using (var db = app.Db())
        {
            Assert.Equal("R", await db.ExecuteScalarAsync<string>("SELECT approved FROM purchorder WHERE ORDERNO = @orderNo", new { orderNo }));
            Assert.Equal(0, await db.ExecuteScalarAsync<int>("SELECT detlorderno FROM jobcarddetail WHERE JOBCARDNO = 88001"));
        }
    }

    [Fact]
    public async Task A_cancelled_order_cannot_be_approved()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync("INSERT IGNORE INTO workemail (SLNCODE, SLNNAME, maxorderconfirmamount) VALUES ('PA-MGR', 'Manager', -1)");
        var client = app.CreateClient();
        int orderNo = JsonDocument.Parse(await (await client.PostAsJsonAsync("/api/procurement/orders", new
            { accountCode = "PA-SUP", orderDate = "2026-06-04", siteCode = 1, lines = new[] { new { stockCode = "PA-ITEM", stockQty = 1, stockUnitPrice = 10 } } }))
            .Content.ReadAsStringAsync()).RootElement.GetProperty("data").GetInt32();
        await client.DeleteAsync($"/api/procurement/orders/{orderNo}");

        var approve = await client.PostAsJsonAsync($"/api/poapproval/approve/{orderNo}", new { approvedBy = "PA-MGR" });

        Assert.Equal(HttpStatusCode.BadRequest, approve.StatusCode);
        Assert.Contains("has been cancelled/rejected", await approve.Content.ReadAsStringAsync());
    }
}
