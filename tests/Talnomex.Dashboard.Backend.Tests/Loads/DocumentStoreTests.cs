using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using Dapper;

namespace Talnomex.Dashboard.Backend.Tests.Loads;

/// <summary>api/documents: scans kept in the SCANCS* tables and on the FTP server of .ci/services-up (127.0.0.1:2121, /tmp/talnomex-ftp).</summary>
[Collection("app")]
public class DocumentStoreTests(TestApp app)
{
    [Fact]
    public async Task A_vehicle_document_is_stored_listed_read_back_from_ftp_and_deleted_by_a_permitted_user()
    {
        var name = $"licence-{Guid.NewGuid():N}.pdf";
        await using (var db = app.Db())
            await db.ExecuteAsync(@"DELETE FROM companyinfo; DELETE FROM scancsvehicles WHERE REGNO = 'DS01GP'; DELETE FROM workemail WHERE SLNCODE = 'DSDOC';
                INSERT INTO companyinfo (COMPANYNAME, ftpserver, ftpport, ftpuser, ftppassword) VALUES ('Karoo Haulage', '127.0.0.1', 2121, 'talnomex', 'talnomex');
                INSERT INTO workemail (SLNCODE, SLNNAME, PASSWORD, access_delete_load_documents) VALUES ('DSDOC', 'Doc Clerk', 'pw', 1);");
        var client = app.CreateClient();
        var pdf = "%PDF-1.4 vehicle licence"u8.ToArray();

        var upload = await client.PostAsync("/api/documents/upload", new MultipartFormDataContent
            { { new ByteArrayContent(pdf), "file", name }, { new StringContent("DS01GP"), "entityKey" }, { new StringContent("6"), "entityType" }, { new StringContent("Licence disc"), "displayName" } });

        Assert.Equal(HttpStatusCode.OK, upload.StatusCode);
        Assert.Equal(pdf, await File.ReadAllBytesAsync($"/tmp/talnomex-ftp/vehicles/{name}"));
        using var list = JsonDocument.Parse(await client.GetStringAsync("/api/documents/list?entityType=6&entityKey=DS01GP"));
        var doc = list.RootElement.EnumerateArray().Single();
        Assert.Equal("Licence disc", doc.GetProperty("fileDisplayName").GetString());
        Assert.Equal(pdf.Length, doc.GetProperty("fileSize").GetInt64());
        Assert.Equal(pdf, await client.GetByteArrayAsync("/api/documents/DS01GP?entityType=6"));
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/documents/DS99GP?entityType=6")).StatusCode);

        var autoNo = doc.GetProperty("autoNo").GetInt32();
        Assert.Equal(HttpStatusCode.Forbidden, (await client.DeleteAsync($"/api/documents/{autoNo}?entityType=6")).StatusCode);
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", await Platform.AuthTests.LoginAsync(client, "DSDOC", "pw"));
        Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync($"/api/documents/{autoNo}?entityType=6")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.DeleteAsync($"/api/documents/{autoNo}?entityType=6")).StatusCode);

        // With the database row gone the file is still served from the FTP server.
        Assert.Equal(pdf, await client.GetByteArrayAsync($"/api/documents/{Path.GetFileNameWithoutExtension(name)}?entityType=6"));
    }

    [Fact]
    public async Task A_vehicle_document_whose_row_cannot_be_saved_is_reported_as_failed()
    {
        var client = app.CreateClient();
        var upload = await client.PostAsync("/api/documents/upload", new MultipartFormDataContent
            { { new ByteArrayContent("%PDF-1.4 licence"u8.ToArray()), "file", "disc.pdf" }, { new StringContent("BX12CDGP-TRAILER-LINK-A"), "entityKey" }, { new StringContent("6"), "entityType" } });

        Assert.Equal(HttpStatusCode.BadRequest, upload.StatusCode);
        await using var db = app.Db();
        Assert.Equal(0, await db.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM scancsvehicles WHERE REGNO LIKE 'BX12CDGP%'"));
    }

    [Fact]
    public async Task Deleting_a_checklist_document_leaves_the_load_scan_with_the_same_number()
    {
        int autoNo;
        await using (var db = app.Db())
        {
            await db.ExecuteAsync(@"DELETE FROM workemail WHERE SLNCODE = 'DSDOC2';
                INSERT INTO workemail (SLNCODE, SLNNAME, PASSWORD, access_delete_load_documents) VALUES ('DSDOC2', 'Doc Clerk', 'pw', 1);");
            autoNo = await db.ExecuteScalarAsync<int>("INSERT INTO scancsloads (SCANTYPE, LOADCONNO, FILEDISPLAYNAME) VALUES (1, 8101, 'pod.pdf'); SELECT LAST_INSERT_ID();");
        }
        var client = app.CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", await Platform.AuthTests.LoginAsync(client, "DSDOC2", "pw"));

        Assert.Equal(HttpStatusCode.NotFound, (await client.DeleteAsync($"/api/documents/{autoNo}?entityType=2")).StatusCode);
        await using var check = app.Db();
        Assert.Equal(1, await check.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM scancsloads WHERE AUTONO = @autoNo", new { autoNo }));
    }
}
