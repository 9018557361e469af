using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Tests.AssetsFleet;

[Collection("app")]
public class MobileTrackingTests(TestApp app)
{
    private const string Api = "/api/mobile-tracking";

    private async Task<HttpClient> DriverAsync(bool trackOnlyActiveTrips, bool requireApproval)
    {
        await using (var db = app.Db())
            await db.ExecuteAsync(@"DELETE FROM mobile_geofences; DELETE FROM mobile_tracking_settings; DELETE FROM mobile_shift_pause_requests;
                DELETE FROM truck_telemetry; DELETE FROM loadcons; DELETE FROM workemail WHERE SLNCODE = 'DRV7';
                INSERT INTO workemail (SLNCODE, EMAIL, SLNNAME, access_mobile_gps_tracking) VALUES ('DRV7', 'drv7@example.com', 'Thabo', 1);");
        var client = app.CreateClient();
        var token = app.Services.GetRequiredService<ISessionTokenService>().CreateStaffToken("DRV7", "drv7@example.com", TestApp.DatabaseName);
        client.DefaultRequestHeaders.Add("X-Session-Token", token);
        await client.PutAsJsonAsync($"{Api}/settings", new { pingIntervalMovingSeconds = 60, pingIntervalStoppedSeconds = 300, speedThresholdMovingKmh = 10, speedingAlertKmh = 90, requireControllerApproval = requireApproval, trackOnlyActiveTrips });
        return client;
    }

    [Fact]
    public async Task Telemetry_is_tagged_inside_a_geofence_or_moving_and_the_next_ping_follows_the_settings()
    {
        var client = await DriverAsync(trackOnlyActiveTrips: false, requireApproval: true);
        await client.PostAsJsonAsync($"{Api}/geofences", new { zoneCode = "dep1", zoneName = "Main depot", latitude = -26.2, longitude = 28.04, radiusMeters = 500 });

        var atDepot = await (await client.PostAsJsonAsync($"{Api}/telemetry", new { regNo = "trk7gp", latitude = -26.2010, longitude = 28.0410, speedKmh = 3 })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("GEOFENCE_DWELL", atDepot.GetProperty("activity_type").GetString());
        Assert.Equal("DEP1", atDepot.GetProperty("current_zone").GetProperty("zone_code").GetString());
        Assert.Equal(300, atDepot.GetProperty("next_ping_seconds").GetInt32());

        var onRoad = await (await client.PostAsJsonAsync($"{Api}/telemetry", new { regNo = "trk7gp", latitude = -25.5, longitude = 28.0, speedKmh = 80 })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("MOVING", onRoad.GetProperty("activity_type").GetString());
        Assert.Equal(60, onRoad.GetProperty("next_ping_seconds").GetInt32());

        var live = Assert.Single((await client.GetFromJsonAsync<JsonElement>($"{Api}/live-fleet")).EnumerateArray());
        Assert.Equal("THABO", live.GetProperty("driver_name").GetString()!.ToUpper());
        Assert.Equal(2, (await client.GetFromJsonAsync<JsonElement>($"{Api}/history?regNo=TRK7GP")).GetArrayLength());
    }

    [Fact]
    public async Task In_trips_only_mode_a_driver_without_an_open_trip_is_not_recorded()
    {
        var client = await DriverAsync(trackOnlyActiveTrips: true, requireApproval: true);

        var ping = await (await client.PostAsJsonAsync($"{Api}/telemetry", new { regNo = "trk7gp", latitude = -25.5, longitude = 28.0, speedKmh = 80 })).Content.ReadFromJsonAsync<JsonElement>();

        Assert.False(ping.GetProperty("tracking").GetBoolean());
        await using var db = app.Db();
        Assert.Equal(0, await db.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM truck_telemetry"));
    }

    [Fact]
    public async Task An_approved_pause_suspends_tracking_of_the_trip_until_it_is_resumed()
    {
        var client = await DriverAsync(trackOnlyActiveTrips: true, requireApproval: true);
        await using (var db = app.Db())
            await db.ExecuteAsync("INSERT INTO loadcons (LOADCONNO, REGNO, FLEETNO, CONTROLLER, DRIVER, LOADEDDATE, COMPLETED, CANCEL) VALUES (701, 'TRK7GP', 'T7', 'CTL1', 'DRV7', NOW(), 'N', 'N')");

        var request = await (await client.PostAsJsonAsync($"{Api}/pause-request", new { loadConNo = 701, regNo = "trk7gp", reason = "Rest" })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("PENDING", request.GetProperty("status").GetString());
        int id = request.GetProperty("id").GetInt32();
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync($"{Api}/pause-requests/{id}/review", new { status = "maybe" })).StatusCode);
        Assert.True((await client.GetFromJsonAsync<JsonElement>($"{Api}/driver/active-trip")).GetProperty("is_tracking_authorized").GetBoolean());

        await client.PostAsJsonAsync($"{Api}/pause-requests/{id}/review", new { status = "approved" });
        var paused = await client.GetFromJsonAsync<JsonElement>($"{Api}/driver/active-trip");
        Assert.True(paused.GetProperty("is_paused").GetBoolean());
        Assert.False(paused.GetProperty("is_tracking_authorized").GetBoolean());

        await client.PostAsJsonAsync($"{Api}/resume-trip", new { loadConNo = 701 });
        Assert.True((await client.GetFromJsonAsync<JsonElement>($"{Api}/driver/active-trip")).GetProperty("is_tracking_authorized").GetBoolean());
    }

    [Fact]
    public async Task Another_driver_can_neither_pause_nor_resume_the_trip()
    {
        var driver = await DriverAsync(trackOnlyActiveTrips: true, requireApproval: false);
        await using (var db = app.Db())
            await db.ExecuteAsync(@"INSERT INTO loadcons (LOADCONNO, REGNO, DRIVER, LOADEDDATE, COMPLETED, CANCEL) VALUES (702, 'TRK7GP', 'DRV7', NOW(), 'N', 'N');
                DELETE FROM workemail WHERE SLNCODE = 'DRV8'; INSERT INTO workemail (SLNCODE, EMAIL, SLNNAME, access_mobile_gps_tracking) VALUES ('DRV8', 'drv8@example.com', 'Sipho', 1);");
        var other = app.CreateClient();
        other.DefaultRequestHeaders.Add("X-Session-Token", app.Services.GetRequiredService<ISessionTokenService>().CreateStaffToken("DRV8", "drv8@example.com", TestApp.DatabaseName));

        Assert.Equal(HttpStatusCode.NotFound, (await other.PostAsJsonAsync($"{Api}/pause-request", new { loadConNo = 702, reason = "Rest" })).StatusCode);
        Assert.False((await driver.GetFromJsonAsync<JsonElement>($"{Api}/driver/active-trip")).GetProperty("is_paused").GetBoolean());

        await driver.PostAsJsonAsync($"{Api}/pause-request", new { loadConNo = 702, reason = "Rest" });
        await other.PostAsJsonAsync($"{Api}/resume-trip", new { loadConNo = 702 });
        Assert.True((await driver.GetFromJsonAsync<JsonElement>($"{Api}/driver/active-trip")).GetProperty("is_paused").GetBoolean());
    }
}
