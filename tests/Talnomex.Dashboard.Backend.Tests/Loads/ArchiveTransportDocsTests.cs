using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;

namespace Talnomex.Dashboard.Backend.Tests.Loads;

/// <summary>Scans of loads up to a cutoff date move into /loads/archive on the FTP server (.ci/services-up).</summary>
[Collection("app")]
public class ArchiveTransportDocsTests(TestApp app)
{
    [Fact]
    public async Task Archiving_moves_the_scans_of_old_loads_into_the_archive_folder()
    {
        int oldScan, newScan;
        await using (var db = app.Db())
        {
            await db.ExecuteAsync(@"DELETE FROM companyinfo; DELETE FROM scancsloads; DELETE FROM loadcons WHERE LOADCONNO IN (6001, 6002);
                INSERT INTO companyinfo (COMPANYNAME, ftpserver, ftpport, ftpuser, ftppassword) VALUES ('Test Co', '127.0.0.1', 2121, 'talnomex', 'talnomex');
                INSERT INTO loadcons (LOADCONNO, LOADEDDATE) VALUES (6001, '2025-01-10'), (6002, '2026-06-01');");
            oldScan = await db.ExecuteScalarAsync<int>("INSERT INTO scancsloads (LOADCONNO) VALUES (6001); SELECT LAST_INSERT_ID();");
            newScan = await db.ExecuteScalarAsync<int>("INSERT INTO scancsloads (LOADCONNO) VALUES (6002); SELECT LAST_INSERT_ID();");
        }
        Directory.CreateDirectory("/tmp/talnomex-ftp/loads");
        await File.WriteAllTextAsync($"/tmp/talnomex-ftp/loads/{oldScan}.pdf", "%PDF old");
        await File.WriteAllTextAsync($"/tmp/talnomex-ftp/loads/{newScan}.pdf", "%PDF new");
        var client = CustomerReceiptsTests.StaffClient(app);

        using var preview = JsonDocument.Parse(await client.GetStringAsync("/api/archivetransportdocs/preview?cutoffDate=2025-12-31"));
        Assert.Equal(1, preview.RootElement.GetProperty("totalScans").GetInt32());
        Assert.True(preview.RootElement.GetProperty("ftpConnected").GetBoolean());

        (await client.PostAsJsonAsync("/api/archivetransportdocs/start", new { cutoffDate = "2025-12-31" })).EnsureSuccessStatusCode();
        JsonElement status = default;
        for (var i = 0; i < 50; i++)
        {
            status = JsonDocument.Parse(await client.GetStringAsync("/api/archivetransportdocs/status")).RootElement;
            if (!status.GetProperty("isRunning").GetBoolean()) break;
            await Task.Delay(200);
        }

        Assert.Equal("COMPLETED", status.GetProperty("status").GetString());
        Assert.Equal(1, status.GetProperty("movedFiles").GetInt32());
        Assert.True(File.Exists($"/tmp/talnomex-ftp/loads/archive/{oldScan}.pdf"));
        Assert.True(File.Exists($"/tmp/talnomex-ftp/loads/{newScan}.pdf"));
        await using var check = app.Db();
        Assert.Equal("Y", await check.ExecuteScalarAsync<string>("SELECT archived FROM scancsloads WHERE AUTONO = @oldScan", new { oldScan }));
    }

    [Fact]
    public async Task Starting_the_archive_needs_a_signed_in_user()
    {
        var response = await app.CreateClient().PostAsJsonAsync("/api/archivetransportdocs/start", new { cutoffDate = "2020-01-01" });
        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
    }
}
