using System.Net.Http.Json;
using System.Text.Json;
using Dapper;

namespace Talnomex.Dashboard.Backend.Tests.MaintenanceInvoicing;

[Collection("app")]
public class WorkshopBillingTests(TestApp app)
{
    [Fact]
    public async Task The_workshop_link_ages_posted_invoices_and_lists_job_card_lines_and_invoices()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync(@"DELETE FROM tblBranch; DELETE FROM tblDataEntity; DELETE FROM tblVehicle; DELETE FROM tblSTKInvoice; DELETE FROM tblSTKInvoiceDetail; DELETE FROM tblJCInfo; DELETE FROM tblJobCardItemDetail;
                INSERT INTO tblBranch VALUES (7, 0, 0);
                INSERT INTO tblDataEntity VALUES (1, 'Fleet Owner Ltd');
                INSERT INTO tblVehicle VALUES (5, 7, 'WS01GP', 0, 0);
                INSERT INTO tblSTKInvoice (INV_BranchID, INV_DOCNO, INV_DateTime, INV_TrxNo, INV_EntityID, INV_VehicleID, INV_StockType, INV_Kind, INV_Type, INV_Posted, INV_AmountDue, INV_Total) VALUES
                    (7, 1, '2026-03-20', 101, 1, 5, 'MaintenanceInvoice', 'Workshop', 'INV', 1, 1000, 1000),
                    (7, 2, '2026-02-10', 102, 1, 5, 'MaintenanceInvoice', 'Workshop', 'INV', 1, 500, 500);
                INSERT INTO tblSTKInvoiceDetail (IND_BranchID, IND_DocNO, IND_Info, IND_Quantity, IND_UnitPrice, IND_Total) VALUES (7, 1, 'Gearbox%20service', 1, 1000, 1000), (7, 2, 'Brakes', 1, 500, 500);
                INSERT INTO tblJCInfo (JCD_JobCardNo, JCD_BranchfleetwisecoderId, JCD_StockType, JCD_kind) VALUES (55, 7, 'WorkshopDocket', 'WORKSHOP');
                INSERT INTO tblJobCardItemDetail (JCD_JobCardNo, JCD_BranchfleetwisecoderId, JCD_DateTime, JCD_TrxNo, JCD_EntityID, JCD_VehicleID, JCD_Quantity, JCD_Info, JCD_UnitPrice, JCD_Total, JCD_PartNo)
                    VALUES (55, 7, '2026-03-25', 9, 1, 5, 2, 'Oil%20filter', 50, 100, 'OF-1');");
        var client = app.CreateClient();

        var aging = await client.GetFromJsonAsync<JsonElement>("/api/maintenanceinvoicing/aging?branchID=7&endDate=2026-03-31");
        Assert.Equal(1000d, aging.GetProperty("current").GetDouble());
        Assert.Equal(500d, aging.GetProperty("days30").GetDouble());
        Assert.Equal(1500d, aging.GetProperty("balance").GetDouble());

        var listed = await (await client.PostAsJsonAsync("/api/maintenanceinvoicing", new { docType = "ALL", searchTerm = "filter" })).Content.ReadFromJsonAsync<JsonElement>();
        var line = Assert.Single(listed.GetProperty("data").EnumerateArray());
        Assert.Equal("Oil filter", line.GetProperty("description").GetString());
        Assert.Equal("55", line.GetProperty("refNo").GetString());
        Assert.Equal("WS01GP", line.GetProperty("vehicle").GetString());
    }
}
