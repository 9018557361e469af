using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Tests.Loads;

/// <summary>Load scans go to the company's FTP server (.ci/services-up: 127.0.0.1:2121, files under /tmp/talnomex-ftp).</summary>
[Collection("app")]
public class LoadDocumentStorageTests(TestApp app)
{
    [Fact]
    public async Task A_load_scan_is_stored_on_the_ftp_server_read_back_and_deleted()
    {
        await using (var db = app.Db())
        {
            await db.ExecuteAsync(@"DELETE FROM companyinfo;
                INSERT INTO companyinfo (COMPANYNAME, ftpserver, ftpport, ftpuser, ftppassword) VALUES ('Test Co', '127.0.0.1', 2121, 'talnomex', 'talnomex');");
        }
        var remote = "/tmp/talnomex-ftp/loads/990001.pdf";
        var bytes = "%PDF-1.4 load 4711 scan"u8.ToArray();
        using var scope = app.Services.CreateScope();
        var storage = scope.ServiceProvider.GetRequiredService<ILoadDocumentStorageService>();

        Assert.True(await storage.UploadLoadDocumentAsync(990001, 4711, "delivery-note.pdf", bytes));
        Assert.Equal(bytes, await File.ReadAllBytesAsync(remote));
        Assert.Equal(bytes, await File.ReadAllBytesAsync("/tmp/talnomex-ftp/loads/delivery-note.pdf"));
        Assert.Equal(bytes, await storage.DownloadLoadDocumentAsync(990001, 4711, "delivery-note.pdf", "N"));

        Assert.True(await storage.DeleteLoadDocumentAsync(990001, 4711, "delivery-note.pdf"));
        Assert.False(File.Exists(remote));
    }

    [Fact]
    public async Task A_scan_on_neither_the_ftp_server_nor_disk_is_read_from_its_database_row()
    {
        var bytes = "%PDF-1.4 legacy scan"u8.ToArray();
        const int autoNo = 990002;
        await using (var db = app.Db())
        {
            await db.ExecuteAsync("DELETE FROM scancsloads WHERE AUTONO = @autoNo; INSERT INTO scancsloads (AUTONO, LOADCONNO, FILENAME) VALUES (@autoNo, 0, @bytes);", new { autoNo, bytes });
        }
        using var scope = app.Services.CreateScope();

        var read = await scope.ServiceProvider.GetRequiredService<ILoadDocumentStorageService>().DownloadLoadDocumentAsync(autoNo, 0, "", "N");

        Assert.Equal(bytes, read);
    }

    [Fact]
    public async Task A_deleted_scan_kept_on_local_disk_only_is_not_read_back()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync("DELETE FROM companyinfo; INSERT INTO companyinfo (COMPANYNAME) VALUES ('Test Co'); DELETE FROM scancsloads WHERE AUTONO = 990003;");
        using var scope = app.Services.CreateScope();
        var storage = scope.ServiceProvider.GetRequiredService<ILoadDocumentStorageService>();

        Assert.True(await storage.UploadLoadDocumentAsync(990003, 4712, "pod-990003.pdf", "%PDF-1.4 pod"u8.ToArray()));
        Assert.True(await storage.DeleteLoadDocumentAsync(990003, 4712, "pod-990003.pdf"));

        Assert.Null(await storage.DownloadLoadDocumentAsync(990003, 4712, "pod-990003.pdf", "N"));
    }
}
