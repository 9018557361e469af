using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Tests.ContractsInvoicing;

[Collection("app")]
public class TemplatesTests(TestApp app)
{
    [Fact]
    public async Task A_saved_layout_drives_the_documents_printed_from_the_data()
    {
        await using (var db = app.Db())
        {
            await db.ExecuteAsync(@"
                DELETE FROM document_templates WHERE template_type = 'STATEMENT';
                DELETE FROM companyinfo; DELETE FROM audittrans WHERE ACCOUNT = 'TPL01';
                DELETE FROM clients WHERE DEB_CODE = 'TPL01'; DELETE FROM loadcons WHERE CINVOICENO = 'INV-TPL1';
                DELETE FROM commodities WHERE NO = 91;
                INSERT INTO companyinfo (COMPANYNAME) VALUES ('Bosveld Freight');
                INSERT INTO clients (DEB_CODE, DEB_NAME) VALUES ('TPL01', 'Template Traders');
                INSERT INTO commodities (NO, NAME) VALUES (91, 'Manganese');
                INSERT INTO loadcons (CINVOICENO, DEBCODE, COMMODITIESNO, REGNO, CINVTONS, CINVRATE, CINVSUBT, CINVVAT, CINVTOTAL)
                    VALUES ('INV-TPL1', 'TPL01', 91, 'BF12GP', 35, 400, 14000, 2100, 16100);
                INSERT INTO audittrans (ACCOUNT, TRANTYPE, TRANNO, TRANDATE, DEBITAMOUNT, CREDITAMOUNT) VALUES
                    ('TPL01', 'INV', 'INV-OLD', '2026-01-10', 500, 0),
                    ('TPL01', 'INV', 'INV-TPL1', '2026-02-10', 16100, 0),
                    ('TPL01', 'REC', 'RC-77', '2026-02-20', 0, 6100);");
        }
        var client = app.CreateClient();
        using var scope = app.Services.CreateScope();
        var pdf = scope.ServiceProvider.GetRequiredService<IDocumentPdfService>();

        // Without a saved row the type's default layout is served.
        var fallback = await client.GetFromJsonAsync<JsonElement>("/api/templates/STATEMENT");
        Assert.Equal(0, fallback.GetProperty("autoNo").GetInt32());
        Assert.False(await pdf.HasSavedLayoutConfigAsync("STATEMENT"));

        var layout = DocumentLayoutConfig.GetDefault("STATEMENT");
        layout.Header.CustomTitle = "ACCOUNT SUMMARY";
        layout.Columns.RemoveAll(c => c.Field == "description");
        var saved = await client.PutAsJsonAsync("/api/templates/statement", new { name = "Short statement", layoutConfig = layout });
        saved.EnsureSuccessStatusCode();
        Assert.True(await pdf.HasSavedLayoutConfigAsync("STATEMENT"));
        Assert.Equal(5, (await client.GetFromJsonAsync<JsonElement>("/api/templates/STATEMENT")).GetProperty("layoutConfig").GetProperty("columns").GetArrayLength());

        var statement = PdfText.Extract(await client.GetByteArrayAsync("/api/templates/statements/TPL01/pdf?start=2026-02-01"));
        Assert.Contains("ACCOUNT SUMMARY", statement);
        Assert.Contains("Template Traders", statement);
        Assert.Contains("16,600.00", statement); // opening 500 + 16 100
        Assert.Contains("10,500.00", statement); // after the 6 100 receipt
        Assert.DoesNotContain("Description / Details", statement);

        var invoice = PdfText.Extract(await client.GetByteArrayAsync("/api/templates/invoices/INV-TPL1/pdf"));
        Assert.Contains("Bosveld Freight", invoice);
        Assert.Contains("Manganese", invoice);
        Assert.Contains("BF12GP", invoice);
        Assert.Contains("16,100.00", invoice);

        var missing = await client.GetAsync("/api/templates/invoices/INV-NONE/pdf");
        Assert.Equal(500, (int)missing.StatusCode);
    }
}
