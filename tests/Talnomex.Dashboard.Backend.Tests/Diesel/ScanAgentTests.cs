using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Tests.Diesel;

/// <summary>The desktop scan agent: handshake, file progress, and split scans linked to a load and queued for AI.</summary>
[Collection("app")]
public class ScanAgentTests(TestApp app)
{
    [Fact]
    public async Task A_signed_in_agent_tracks_a_batch_and_links_a_load_scan_that_is_queued_for_ai()
    {
        await using (var db = app.Db())
        {
            await db.ExecuteAsync(@"DELETE FROM companyinfo; DELETE FROM document_ingestion_queue; DELETE FROM loadcons WHERE LOADCONNO = 88101;
                INSERT INTO companyinfo (COMPANYNAME, ai_ingest_loads_scan_upload) VALUES ('Scan Co', 'Y');
                INSERT INTO loadcons (LOADCONNO, SUBCODE, FILESCANNED) VALUES (88101, 'SB9', 'N');");
        }
        var client = app.CreateClient();
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/scan-agent/ping")).StatusCode);
        var token = app.Services.GetRequiredService<ISessionTokenService>().CreateStaffToken("SCN1", "scn1@example.com", TestApp.DatabaseName);
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

        using (var ping = JsonDocument.Parse(await client.GetStringAsync("/api/scan-agent/ping")))
        {
            Assert.Equal("Scan Co", ping.RootElement.GetProperty("companyName").GetString());
            Assert.Equal("SCN1", ping.RootElement.GetProperty("authMethod").GetString());
        }

        var started = await client.PostAsJsonAsync("/api/scan-agent/progress", new { fileName = "/scans/batch-88101.pdf", fileSize = 2048 });
        int progressId = JsonDocument.Parse(await started.Content.ReadAsStringAsync()).RootElement.GetProperty("progressId").GetInt32();
        await client.PostAsJsonAsync("/api/scan-agent/progress", new { progressId, fileName = "batch-88101.pdf", lastFileSize = 4096, completed = "Y" });

        var form = new MultipartFormDataContent
        {
            { new ByteArrayContent(Encoding.UTF8.GetBytes("POD 88101\nOff Net Mass: 31.250\n")), "file", "pod.pdf" },
            { new StringContent("LOAD"), "category" },
            { new StringContent("LC-88101"), "entityKey" },
            { new StringContent("2"), "scanType" }
        };
        var ingest = await client.PostAsync("/api/scan-agent/ingest", form);
        Assert.Equal(HttpStatusCode.OK, ingest.StatusCode);
        using var result = JsonDocument.Parse(await ingest.Content.ReadAsStringAsync());
        Assert.True(result.RootElement.GetProperty("aiQueued").GetBoolean());
        int autoNo = result.RootElement.GetProperty("autoNo").GetInt32();

        await using (var db = app.Db())
        {
            var progress = await db.QuerySingleAsync("SELECT FILENAME, LASTFILESIZE, COMPLETED FROM SCANNEDFILEPROGRESS WHERE AUTONO = @Id", new { Id = progressId });
            Assert.Equal("batch-88101.pdf", (string)progress.FILENAME);
            Assert.Equal(4096L, (long)progress.LASTFILESIZE);
            Assert.Equal("Y", (string)progress.COMPLETED);
            var scan = await db.QuerySingleAsync("SELECT LOADCONNO, SCANTYPE, FILEDISPLAYNAME FROM scancsloads WHERE AUTONO = @Id", new { Id = autoNo });
            Assert.Equal(88101, (int)scan.LOADCONNO);
            Assert.Equal($"{autoNo}.pdf", (string)scan.FILEDISPLAYNAME);
            Assert.Equal("Y", await db.ExecuteScalarAsync<string>("SELECT FILESCANNED FROM loadcons WHERE LOADCONNO = 88101"));
            var queued = await db.QuerySingleAsync("SELECT source, subcode, document_type FROM document_ingestion_queue WHERE loadconno = 88101");
            Assert.Equal("SCAN_AGENT", (string)queued.source);
            Assert.Equal("SB9", (string)queued.subcode);
        }

        var unknown = new MultipartFormDataContent
        {
            { new ByteArrayContent(new byte[] { 1 }), "file", "x.pdf" },
            { new StringContent("LOAD"), "category" },
            { new StringContent("LC-99999999"), "entityKey" }
        };
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsync("/api/scan-agent/ingest", unknown)).StatusCode);
    }
}
