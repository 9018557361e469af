using System.Reflection;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Talnomex.Dashboard.Backend.Tests.IntercompanyApi;

[Collection("app")]
public class IntercompanyDieselSyncTests(TestApp app)
{

    [Fact]
    public async Task The_load_invoice_push_runs_when_switched_on_then_waits_its_interval_and_stops_while_all_pulls_are_off()
    {
        await using var db = app.Db();
        await db.ExecuteAsync(Talnomex.Dashboard.Backend.Services.ProcessRunLogService.CreateTableSql);
        if (await db.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM companyinfo;") == 0)
            await db.ExecuteAsync("INSERT INTO companyinfo (COMPANYNAME) VALUES ('Test Company');");
        async Task<int> RunsAsync() => await db.ExecuteScalarAsync<int>(
            "SELECT COALESCE(SUM(total_runs), 0) FROM process_run_logs WHERE entry_type = 'LATEST' AND process_key = 'TALNOMEX_LOAD_PUSH';");
        Task SettingsAsync(string disableAll, string push) => db.ExecuteAsync(
            "UPDATE companyinfo SET disable_all_api_pull = @disableAll, st_diesel_pull_enabled = 'N', st_washbay_pull_enabled = 'N', st_load_push_enabled = @push, st_load_push_interval_minutes = 15;",
            new { disableAll, push });
        var job = app.Services.GetServices<IHostedService>().Single(s => s.GetType().Name == "IntercompanyDieselSyncBackgroundService");
        var check = job.GetType().GetMethod("CheckAndRunTalnomexPullsIfDueAsync", BindingFlags.NonPublic | BindingFlags.Instance)!;
        Task TickAsync() => (Task)check.Invoke(job, new object[] { CancellationToken.None })!;
        int before = await RunsAsync();

        try
        {
            await SettingsAsync("N", "Y");
            await TickAsync();
            Assert.Equal(before + 1, await RunsAsync());
            await TickAsync();                       // within its 15 minutes
            Assert.Equal(before + 1, await RunsAsync());

            await SettingsAsync("Y", "Y");
            await TickAsync();
            Assert.Equal(before + 1, await RunsAsync());
            await SettingsAsync("N", "Y");           // switched back on: runs at once
            await TickAsync();
            Assert.Equal(before + 2, await RunsAsync());
        }
        finally
        {
            await SettingsAsync("N", "N");
        }
    }
}
