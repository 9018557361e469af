using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Tests.Employees;

/// <summary>Driver documents go to the company's FTP server (.ci/services-up: 127.0.0.1:2121, files under /tmp/talnomex-ftp).</summary>
[Collection("app")]
public class EmployeesTests(TestApp app)
{
    internal static async Task<JsonElement> JsonAsync(HttpResponseMessage response, HttpStatusCode status = HttpStatusCode.OK)
    {
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(status == response.StatusCode, body);
        return JsonDocument.Parse(body).RootElement.Clone();
    }

    internal static async Task UseFtpAsync(TestApp app)
    {
        await using var db = app.Db();
        await db.ExecuteAsync(@"DELETE FROM companyinfo;
            INSERT INTO companyinfo (COMPANYNAME, ftpserver, ftpport, ftpuser, ftppassword) VALUES ('Karoo Haul', '127.0.0.1', 2121, 'talnomex', 'talnomex');");
    }

    internal static MultipartFormDataContent PdfForm(byte[] bytes, string name = "slip.pdf") =>
        new() { { new ByteArrayContent(bytes), "file", name } };

    [Fact]
    public async Task An_employee_is_created_listed_with_company_site_and_type_names_and_updated()
    {
        await using (var db = app.Db())
        {
            await db.ExecuteAsync(@"DELETE FROM drivers WHERE DRIVERNO = 'EM1'; DELETE FROM sites WHERE CODE = 71; DELETE FROM subgeneralinfo WHERE CRNUMBER = 'EMCO';
                DELETE FROM employeetypes WHERE CODE = 71; DELETE FROM driverslicpdp WHERE DRIVERNO = 'EM1';
                INSERT INTO sites (CODE, DESCRIPTION) VALUES (71, 'DEPOT WEST');
                INSERT INTO subgeneralinfo (CRNUMBER, CRNAME) VALUES ('EMCO', 'HAULIERS CC');
                INSERT INTO employeetypes (CODE, DESCRIPTION) VALUES (71, 'TRUCK DRIVER');");
        }
        var client = app.CreateClient();
        var driver = new { DRIVERNO = "EM1", DRIVERNAMES = "Sipho", DRIVERSURENAME = "Dlamini", CRNUMBER = "EMCO", SITECODE = 71, EMPLOYEETYPE = 71 };

        await JsonAsync(await client.PostAsJsonAsync("/api/employees", driver), HttpStatusCode.Created);
        await JsonAsync(await client.PostAsJsonAsync("/api/employees", driver), HttpStatusCode.BadRequest);
        await JsonAsync(await client.PutAsJsonAsync("/api/employees/EM1", new { DRIVERCELL = "0821234567" }));
        await JsonAsync(await client.PostAsJsonAsync("/api/employees/EM1/licpdp", new { LiceNo = "LIC-9", LiceCode = "C1", ExpDate = "2031-05-01", PdpExpDate = "2030-02-01" }));

        var row = (await JsonAsync(await client.GetAsync("/api/employees?employeeNo=EM1&company=EMCO"))).GetProperty("data")[0];
        Assert.Equal("HAULIERS CC", row.GetProperty("companyName").GetString());
        Assert.Equal("DEPOT WEST", row.GetProperty("siteName").GetString());
        Assert.Equal("TRUCK DRIVER", row.GetProperty("employeeTypeName").GetString());
        Assert.Equal("SD", row.GetProperty("initials").GetString());
        Assert.Equal("0821234567", row.GetProperty("drivercell").GetString());
        Assert.Equal("LIC-9", row.GetProperty("driverlicense").GetString());
        Assert.Equal("2030-02-01T00:00:00", row.GetProperty("driverpdpexpdate").GetString());
        await JsonAsync(await client.GetAsync("/api/employees/NOSUCH"), HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task Changing_an_employee_code_moves_the_records_and_is_tracked()
    {
        await using (var db = app.Db())
        {
            await db.ExecuteAsync(@"DELETE FROM drivers WHERE DRIVERNO IN ('EM2', 'EM2N', 'EM3'); DELETE FROM empcodetracking;
                DELETE FROM drivermedicals WHERE DRIVERNO IN ('EM2', 'EM2N'); DELETE FROM driverswarnings WHERE DRIVERNO IN ('EM2', 'EM2N');
                INSERT INTO drivers (DRIVERNO, DRIVERSURENAME) VALUES ('EM2', 'Naidoo'), ('EM3', 'Botha');
                INSERT INTO drivermedicals (DRIVERNO, MEDICALCODE) VALUES ('EM2', 1);
                INSERT INTO driverswarnings (DRIVERNO, WARNINGTYPE) VALUES ('EM2', 1);");
        }
        var client = app.CreateClient();

        await JsonAsync(await client.PostAsJsonAsync("/api/employees/change-code", new { OldCode = "EM2", NewCode = "EM3" }), HttpStatusCode.BadRequest);
        await JsonAsync(await client.PostAsJsonAsync("/api/employees/change-code", new { UserCode = "HRMGR", OldCode = "EM2", NewCode = "EM2N" }));

        await using (var db = app.Db())
        {
            Assert.Equal(0, await db.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM drivers WHERE DRIVERNO = 'EM2'"));
            Assert.Equal(1, await db.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM drivermedicals WHERE DRIVERNO = 'EM2N'"));
            Assert.Equal(1, await db.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM driverswarnings WHERE DRIVERNO = 'EM2N'"));
        }
        var tracking = (await JsonAsync(await client.GetAsync("/api/employees/EM2N/code-tracking")))[0];
        Assert.Equal("EM2", tracking.GetProperty("oldEmpNo").GetString());
        Assert.Equal("HRMGR", tracking.GetProperty("userCode").GetString());
        await JsonAsync(await client.PostAsJsonAsync("/api/employees/change-code", new { OldCode = "EM2", NewCode = "EM4" }), HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task A_scanned_document_is_kept_on_the_ftp_server_and_only_staff_allowed_to_delete_documents_remove_it()
    {
        await UseFtpAsync(app);
        await using (var db = app.Db())
        {
            await db.ExecuteAsync(@"DELETE FROM workemail WHERE SLNCODE IN ('EMHR', 'EMCLERK');
                INSERT INTO workemail (SLNCODE, SLNNAME, access_delete_load_documents) VALUES ('EMHR', 'HR', 1), ('EMCLERK', 'Clerk', 0);");
        }
        var bytes = "%PDF-1.4 licence scan EM5"u8.ToArray();
        var client = app.CreateClient();

        var upload = await JsonAsync(await client.PostAsync("/api/employees/EM5/scanned-documents/upload",
            new MultipartFormDataContent { { new ByteArrayContent(bytes), "file", "licence.pdf" }, { new StringContent("3"), "scanType" } }));
        int autoNo = upload.GetProperty("autoNo").GetInt32();
        var remote = $"/tmp/talnomex-ftp/drivers/{autoNo}.pdf";
        Assert.Equal(bytes, await File.ReadAllBytesAsync(remote));
        Assert.Equal(bytes, await client.GetByteArrayAsync($"/api/employees/scanned-documents/{autoNo}/file"));
        Assert.Equal(autoNo, (await JsonAsync(await client.GetAsync("/api/employees/EM5/scanned-documents?scanType=3")))[0].GetProperty("autoNo").GetInt32());

        Assert.Equal(HttpStatusCode.Forbidden, (await client.DeleteAsync($"/api/employees/scanned-documents/{autoNo}")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await Staff(app, "EMCLERK").DeleteAsync($"/api/employees/scanned-documents/{autoNo}")).StatusCode);
        await JsonAsync(await Staff(app, "EMHR").DeleteAsync($"/api/employees/scanned-documents/{autoNo}"));
        Assert.False(File.Exists(remote));
    }

    [Fact]
    public async Task A_document_kept_only_in_the_database_is_served_from_it_and_not_from_another_file_of_its_name()
    {
        await UseFtpAsync(app);
        var bytes = "%PDF-1.4 licence scan EM6"u8.ToArray();
        await using (var db = app.Db())
            await db.ExecuteAsync(@"DELETE FROM scancsdrivers WHERE AUTONO = 990001;
                INSERT INTO scancsdrivers (AUTONO, SCANTYPE, EMPCODE, SCANDATE, FILEDISPLAYNAME, FILENAME) VALUES (990001, 3, 'EM6', NOW(), 'scan.pdf', @Bytes);", new { Bytes = bytes });
        await File.WriteAllBytesAsync("/tmp/talnomex-ftp/drivers/scan.pdf", "%PDF-1.4 another driver's scan"u8.ToArray());

        Assert.Equal(bytes, await app.CreateClient().GetByteArrayAsync("/api/employees/scanned-documents/990001/file"));
    }

    internal static HttpClient Staff(TestApp app, string userCode)
    {
        var client = app.CreateClient();
        var token = app.Services.GetRequiredService<ISessionTokenService>().CreateStaffToken(userCode, $"{userCode}@example.com", TestApp.DatabaseName);
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }

    [Fact]
    public async Task An_employees_full_names_are_kept_on_create_and_update_and_found_by_name()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync("DELETE FROM drivers WHERE DRIVERNO = 'EMF1'");
        var client = app.CreateClient();

        await JsonAsync(await client.PostAsJsonAsync("/api/employees", new { DRIVERNO = "EMF1", DRIVERNAMES = "Thabo", DRIVERSURENAME = "Mokoena" }), HttpStatusCode.Created);
        Assert.Equal("Mokoena Thabo", (await JsonAsync(await client.GetAsync("/api/employees/EMF1"))).GetProperty("fullnames").GetString());
        await JsonAsync(await client.PutAsJsonAsync("/api/employees/EMF1", new { FULLNAMES = "Thabo Zwelakhe Mokoena" }));
        var found = (await JsonAsync(await client.GetAsync("/api/employees?search=Zwelakhe"))).GetProperty("data");
        Assert.Equal("EMF1", Assert.Single(found.EnumerateArray()).GetProperty("driverno").GetString());
    }
}
