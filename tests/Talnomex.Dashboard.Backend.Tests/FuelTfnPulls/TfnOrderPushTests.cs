using System.Text.Json.Nodes;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Tests.FuelTfnPulls;

[Collection("app")]
public class TfnOrderPushTests(TestApp app)
{
    private static TfnOrderSerializable Order(string customer, string reg, double litres) => new()
    {
        CustomerNumber = customer,
        CustomerReference = "5001",
        Entries = { new TfnOrderEntrySerializable { ProductCode = "D0", SupplierNumber = 77, VehicleRegistration = reg, MaxAllocation = litres } }
    };

    [Fact]
    public async Task An_order_TFN_refuses_for_an_unknown_vehicle_or_a_small_tank_is_sent_again_after_the_vehicle_is_fixed_on_TFN()
    {
        var store = app.Stubs.Services.GetRequiredService<ExternalApis.Store>();
        store.Add("Tfn/users", new JsonObject { ["username"] = "push-user", ["password"] = "pw" });
        await using (var db = app.Db())
        {
            await db.ExecuteAsync(@"DELETE FROM truckinfo WHERE REGISTRATIONO IN ('TP 11 GP', 'TP22GP');
                INSERT INTO truckinfo (REGISTRATIONO, FLEETNO, tanksize) VALUES ('TP 11 GP', 'F11', 620), ('TP22GP', 'F22', 0);");
        }
        using var scope = app.Services.CreateScope();
        var tfn = scope.ServiceProvider.GetRequiredService<ITfnService>();

        // Not on TFN yet: registered with the truck's tank size, then the order goes through.
        var first = await tfn.CreateOrderAsync("LIVE", "push-user", "pw", "01/7001", Order("01/7001", "TP11GP", 600));
        Assert.True(first.Success, first.Message);
        Assert.StartsWith("ORD/01/7001/", first.OrderNumber);
        Assert.False(string.IsNullOrWhiteSpace(first.VirtualCardNumber));
        var vehicle = store.List("Tfn/vehicles").Single(v => v["Registration"]?.ToString() == "TP11GP");
        Assert.Equal((620, "F11"), (vehicle["TankSize"]!.GetValue<int>(), vehicle["FleetNumber"]!.ToString()));

        // On TFN with a 300 L tank: the tank is raised to the litres ordered (no size on the truck).
        store.Add("Tfn/vehicles", new JsonObject { ["customerNumber"] = "01/7001", ["Registration"] = "TP22GP", ["TankSize"] = 300 });
        var second = await tfn.CreateOrderAsync("LIVE", "push-user", "pw", "01/7001", Order("01/7001", "TP22GP", 450.2));
        Assert.True(second.Success, second.Message);
        Assert.Equal(451, store.List("Tfn/vehicles").Single(v => v["Registration"]?.ToString() == "TP22GP")["TankSize"]!.GetValue<int>());

        // A wrong password never reaches the order call.
        var refused = await tfn.CreateOrderAsync("LIVE", "push-user", "wrong", "01/7001", Order("01/7001", "TP22GP", 10));
        Assert.False(refused.Success);
        Assert.Contains("access token", refused.Message);
    }
}
