using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Talnomex.Dashboard.Backend.Services;

namespace JALRODEX.Terminal.Tests;

[Collection("terminal")]
public class SetupTests(TerminalApp app)
{
    [Fact]
    public async Task SettingsAreSavedToDiskOnlyForSupportOrAStaffSession()
    {
        var (status, body) = await app.PostAsync("/api/setup/save-settings", new { washbayCount = 5, supportPin = "not-the-pin" });
        Assert.Equal(401, status);
        Assert.False((await app.PostAsync("/api/setup/unlock", new { pin = "not-the-pin" })).Body.GetProperty("success").GetBoolean());

        var token = app.Services.GetRequiredService<ISessionTokenService>().CreateStaffToken("ADMIN", "admin@karoo.test", TerminalApp.CloudDb);
        var client = app.CreateClient();
        client.DefaultRequestHeaders.Add("X-Session-Token", token);
        (status, body) = await app.PostAsync("/api/setup/save-settings", new { washbayCount = 5, slipPrintCount = 2, slipCopyLabels = new[] { "", "Driver" } }, client);
        Assert.Equal(200, status);
        Assert.Equal(5, body.GetProperty("data").GetProperty("washbayCount").GetInt32());

        using var saved = JsonDocument.Parse(File.ReadAllText(Path.Combine(app.ContentRoot, "appsettings.json")));
        var policies = saved.RootElement.GetProperty("DepotPolicies");
        Assert.Equal(5, policies.GetProperty("WashbayCount").GetInt32());
        Assert.Equal(new[] { "Depot Copy", "Driver" }, policies.GetProperty("SlipCopyLabels").EnumerateArray().Select(l => l.GetString()));

        var info = await app.GetAsync("/api/setup/info");
        Assert.Equal("Karoo Main Depot", info.GetProperty("depot").GetProperty("depotName").GetString());
        Assert.Equal(TerminalApp.MasterFuelDb, info.GetProperty("mfConnection").GetProperty("database").GetString());
        Assert.True((await app.PostAsync("/api/setup/test-connections", new { })).Body.GetProperty("success").GetBoolean());
    }
}
