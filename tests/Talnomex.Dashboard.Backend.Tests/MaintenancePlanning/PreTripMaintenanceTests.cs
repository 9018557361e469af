using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Tests.MaintenancePlanning;

[Collection("app")]
public class PreTripMaintenanceTests(TestApp app)
{
    [Fact]
    public async Task Defects_of_an_inspection_open_a_repair_schedule_and_later_ones_are_added_to_it()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync(@"DELETE FROM pretrip_inspections; DELETE FROM pretrip_inspection_answers; DELETE FROM maintenance_schedules; DELETE FROM maintenance_service_types;
                INSERT INTO maintenance_schedules (autono, fleetno, regno, status, notes) VALUES (1, 'T01', 'R1', 'COMPLETED', 'done');
                INSERT INTO pretrip_inspections (id, source_channel, fleetno, regno, trailer_reg_1, driver_name, odometer_reading, has_problems, problem_count) VALUES
                    (1, 'TELEGRAM', 'T01', 'R1', 'TRL1', 'Sam', 120000, 1, 1),
                    (2, 'MANUAL_UPLOAD', 'T01', 'R1', NULL, 'Ann', 120300, 1, 1),
                    (3, 'TELEGRAM', 'T01', 'R1', NULL, 'Ann', 120500, 0, 0);
                INSERT INTO pretrip_inspection_answers (inspection_id, category, question_text, answer, is_problem, driver_comment) VALUES
                    (1, 'Tyres & Wheels', 'Tyres in good condition?', 'NO', 1, 'Front left worn'),
                    (1, 'Lights & Electrics', 'Lights working?', 'YES', 0, NULL),
                    (2, 'Brakes & Air System', 'Air leaks?', 'YES', 1, NULL);");
        using var scope = app.Services.CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<IPreTripMaintenanceService>();

        var first = await service.ProcessPreTripDefectsAsync("", 1);
        Assert.NotNull(first);
        Assert.NotEqual(1, first);
        Assert.Equal(first, await service.ProcessPreTripDefectsAsync("", 2));
        Assert.Null(await service.ProcessPreTripDefectsAsync("", 3));
        Assert.Null(await service.ProcessPreTripDefectsAsync("", 99));

        await using (var db = app.Db())
        {
            var schedule = await db.QuerySingleAsync("SELECT s.status, s.notes, s.trailera_regno, s.estimatedkilos, s.createdby, t.name FROM maintenance_schedules s JOIN maintenance_service_types t ON t.autono = s.servicetypeid WHERE s.autono = @Id", new { Id = first });
            Assert.Equal("PLANNED", (string)schedule.status);
            Assert.Equal("Pre-Trip Defect Repair", (string)schedule.name);
            Assert.Equal("TRL1", (string)schedule.trailera_regno);
            Assert.Equal(120000, (int)schedule.estimatedkilos);
            string notes = schedule.notes;
            Assert.Contains("1. [Tyres & Wheels] Tyres in good condition? -> Answer: NO | Notes: Front left worn", notes);
            Assert.DoesNotContain("Lights working?", notes);
            Assert.Contains("[Inspection #2]", notes);
            Assert.Contains("Air leaks?", notes);
            Assert.Equal(first, await db.ExecuteScalarAsync<int>("SELECT maintenance_schedule_id FROM pretrip_inspections WHERE id = 2"));
        }
    }

    [Fact]
    public async Task A_vehicle_without_a_fleet_number_does_not_join_another_vehicles_schedule()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync(@"DELETE FROM pretrip_inspections; DELETE FROM pretrip_inspection_answers; DELETE FROM maintenance_schedules;
                INSERT INTO maintenance_schedules (autono, fleetno, regno, status, notes) VALUES (1, '', 'OTHER1', 'PLANNED', 'other truck');
                INSERT INTO pretrip_inspections (id, fleetno, regno, has_problems, problem_count) VALUES (5, NULL, 'R5', 1, 1);
                INSERT INTO pretrip_inspection_answers (inspection_id, category, question_text, answer, is_problem) VALUES (5, 'Brakes', 'Air leaks?', 'YES', 1);");
        using var scope = app.Services.CreateScope();

        var id = await scope.ServiceProvider.GetRequiredService<IPreTripMaintenanceService>().ProcessPreTripDefectsAsync("", 5);

        Assert.NotEqual(1, id);
        await using (var db = app.Db())
            Assert.Equal("other truck", await db.ExecuteScalarAsync<string>("SELECT notes FROM maintenance_schedules WHERE autono = 1"));
    }
}
