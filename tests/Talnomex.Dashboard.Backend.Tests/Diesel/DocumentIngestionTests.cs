using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Tests.Diesel;

/// <summary>
/// Load documents go into document_ingestion_queue; DocumentIngestionWorker has them read by Gemini
/// (the stand-in of stubs/ExternalApis/GeminiApi.cs) and a verifier approves the result onto the load.
/// </summary>
[Collection("app")]
public class DocumentIngestionTests(TestApp app)
{
    private async Task SetupAsync(string scanUpload, int loadConNo, string invLoading)
    {
        Environment.SetEnvironmentVariable("GEMINI_API_KEY", "test-key");
        await using var db = app.Db();
        await db.ExecuteAsync(@"DELETE FROM companyinfo; DELETE FROM document_ingestion_queue; DELETE FROM loadcons WHERE LOADCONNO = @LoadConNo;
            INSERT INTO companyinfo (COMPANYNAME, ai_ingest_loads_scan_upload, ai_ingest_loads_subcontractor) VALUES ('Ingest Co', @ScanUpload, 'N');
            INSERT INTO loadcons (LOADCONNO, SUBCODE, INVLOADING, SINVRATE) VALUES (@LoadConNo, 'SB7', @InvLoading, 150);",
            new { LoadConNo = loadConNo, ScanUpload = scanUpload, InvLoading = invLoading });
    }

    private static MultipartFormDataContent Upload(string text, int loadConNo) => new()
    {
        { new ByteArrayContent(Encoding.UTF8.GetBytes(text)), "file", "ticket.txt" },
        { new StringContent(loadConNo.ToString()), "loadconNo" },
        { new StringContent("WEIGHBRIDGE"), "documentType" }
    };

    private async Task<dynamic> WaitForWorkerAsync(long id)
    {
        for (int i = 0; i < 60; i++)
        {
            await using var db = app.Db();
            var row = await db.QuerySingleAsync("SELECT * FROM document_ingestion_queue WHERE id = @Id", new { Id = id });
            if ((string)row.status is not ("PENDING_SCAN" or "SCANNED")) return row;
            await Task.Delay(500);
        }
        throw new TimeoutException("DocumentIngestionWorker did not pick the document up.");
    }

    [Fact]
    public async Task An_uploaded_ticket_is_read_by_the_worker_and_approved_onto_the_load()
    {
        await SetupAsync("Y", 88001, "N");
        var ticket = "WEIGHBRIDGE TICKET\nTicket No: WB-88001\nOff Gross Mass: 47.350\nOff Tare Mass: 14.150\nOff Net Mass: 33.200\nLoad Net Mass: 33.900\nOffloading Start: 2025-06-02T10:45\n";
        var client = app.CreateClient();
        var upload = await client.PostAsync("/api/document-ingestion/upload-load", Upload(ticket, 88001));
        Assert.Equal(HttpStatusCode.OK, upload.StatusCode);
        long id = JsonDocument.Parse(await upload.Content.ReadAsStringAsync()).RootElement.GetProperty("id").GetInt64();

        var row = await WaitForWorkerAsync(id);
        Assert.Equal("PENDING_VERIFICATION", (string)row.status);
        Assert.Equal(47.350m, (decimal)row.off_gross_mass);
        Assert.Equal(33.900m, (decimal)row.load_net_mass);
        Assert.Equal(33.200m, (decimal)row.calculated_invoice_mass); // INVLOADING N: invoiced on offloading weights
        Assert.Equal(new DateTime(2025, 6, 2, 10, 45, 0), (DateTime)row.offloadingst);
        Assert.Contains("\"ticket_no\":\"WB-88001\"", (string)row.ai_extracted_json);
        var requests = await new HttpClient().GetStringAsync($"{app.StubsUrl}/_store/Gemini/requests");
        Assert.Contains("Ticket No: WB-88001", requests);
        await using (var stdb = app.Db("stdbserver"))
            Assert.Equal("SUCCESS", await stdb.ExecuteScalarAsync<string>(
                "SELECT status FROM documentscanlog WHERE companydb = @Db AND loadconno = 88001 ORDER BY id DESC LIMIT 1", new { Db = TestApp.DatabaseName }));

        var pending = await client.GetStringAsync("/api/document-ingestion/pending?loadconNo=88001");
        Assert.Contains("\"off_net_mass\":33.200", pending);

        Assert.Equal(HttpStatusCode.Forbidden, (await client.PostAsJsonAsync($"/api/document-ingestion/approve/{id}", new { })).StatusCode);
        var token = app.Services.GetRequiredService<ISessionTokenService>().CreateStaffToken("ADMIN", "admin@example.com", TestApp.DatabaseName);
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        var approve = await client.PostAsJsonAsync($"/api/document-ingestion/approve/{id}", new { subInvoiceRate = 150m, subInvoiceNo = "SI-7" });
        Assert.Equal(HttpStatusCode.OK, approve.StatusCode);

        await using var db = app.Db();
        var load = await db.QuerySingleAsync("SELECT OFFMASS, CINVTONS, SINVTONS, SINVSUBT, SINVVAT, SINVTOTAL, SINVOICENO, OFFLOADED FROM loadcons WHERE LOADCONNO = 88001");
        Assert.Equal(33.200m, (decimal)load.OFFMASS);
        Assert.Equal(33.200m, (decimal)load.CINVTONS);
        Assert.Equal(4980.00m, (decimal)load.SINVSUBT); // 150 x 33.2 tons
        Assert.Equal(747.00m, (decimal)load.SINVVAT);
        Assert.Equal(5727.00m, (decimal)load.SINVTOTAL);
        Assert.Equal("SI-7", (string)load.SINVOICENO);
        Assert.Equal("APPROVED", await db.ExecuteScalarAsync<string>("SELECT status FROM document_ingestion_queue WHERE id = @Id", new { Id = id }));
    }

    [Fact]
    public async Task With_ai_ingestion_off_uploads_are_refused_and_queued_scans_rejected_or_sent_to_verification()
    {
        await SetupAsync("N", 88002, "Y");
        var client = app.CreateClient();
        Assert.Equal(HttpStatusCode.Forbidden, (await client.PostAsync("/api/document-ingestion/upload-load", Upload("Ticket No: X", 88002))).StatusCode);

        long scanAgent, subPortal;
        await using (var db = app.Db())
        {
            scanAgent = await db.ExecuteScalarAsync<long>("INSERT INTO document_ingestion_queue (source, loadconno, status) VALUES ('SCAN_AGENT', 88002, 'PENDING_SCAN'); SELECT LAST_INSERT_ID();");
            subPortal = await db.ExecuteScalarAsync<long>("INSERT INTO document_ingestion_queue (source, loadconno, status) VALUES ('SUB_PORTAL', 88002, 'PENDING_SCAN'); SELECT LAST_INSERT_ID();");
        }
        Assert.Equal("REJECTED", (string)(await WaitForWorkerAsync(scanAgent)).status);
        Assert.Equal("PENDING_VERIFICATION", (string)(await WaitForWorkerAsync(subPortal)).status);

        Assert.Equal(HttpStatusCode.Forbidden, (await client.PostAsJsonAsync($"/api/document-ingestion/reject/{subPortal}", new { reason = "blurred" })).StatusCode);
    }

    [Fact]
    public async Task A_load_invoiced_on_loading_weights_takes_the_loading_net_mass()
    {
        await SetupAsync("Y", 88003, "Y");
        var upload = await app.CreateClient().PostAsync("/api/document-ingestion/upload-load", Upload("Load Net Mass: 34.010\nOff Net Mass: 33.500\n", 88003));
        var row = await WaitForWorkerAsync(JsonDocument.Parse(await upload.Content.ReadAsStringAsync()).RootElement.GetProperty("id").GetInt64());
        Assert.Equal(34.010m, (decimal)row.calculated_invoice_mass);
    }

    [Fact]
    public async Task A_queued_scan_without_a_load_number_is_read_and_does_not_block_the_queue()
    {
        await SetupAsync("Y", 88004, "N");
        var path = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}_ticket.txt");
        await File.WriteAllTextAsync(path, "Off Net Mass: 31.250\n");
        long id;
        await using (var db = app.Db())
            id = await db.ExecuteScalarAsync<long>("INSERT INTO document_ingestion_queue (source, loadconno, original_filename, raw_file_path, status) VALUES ('SCAN_AGENT', NULL, 'ticket.txt', @Path, 'PENDING_SCAN'); SELECT LAST_INSERT_ID();", new { Path = path });

        var row = await WaitForWorkerAsync(id);
        Assert.Equal("PENDING_VERIFICATION", (string)row.status);
        Assert.Equal(31.250m, (decimal)row.calculated_invoice_mass);
    }

    [Fact]
    public void A_two_page_pdf_is_billed_as_two_pages()
    {
        var pdf = Encoding.Latin1.GetBytes("%PDF-1.4\n1 0 obj\n<< /Type /Pages /Kids [2 0 R 3 0 R] /Count 2 >>\nendobj\n2 0 obj\n<< /Type /Page /Parent 1 0 R >>\nendobj\n3 0 obj\n<< /Type /Page /Parent 1 0 R >>\nendobj\n");

        Assert.Equal(2, GeminiDocumentExtractionService.CountDocumentPages(pdf, "ticket.pdf"));
    }
}
