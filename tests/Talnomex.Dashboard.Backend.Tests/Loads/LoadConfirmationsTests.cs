using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;

namespace Talnomex.Dashboard.Backend.Tests.Loads;

/// <summary>api/loadconfirmations: HTML render, PDF, batch and e-mail (SMTP sink of .ci/services-up on 127.0.0.1:2525).</summary>
[Collection("app")]
public class LoadConfirmationsTests(TestApp app)
{
    private async Task SeedAsync(string? mailServer)
    {
        await using var db = app.Db();
        await db.ExecuteAsync(@"
            DELETE FROM companyinfo; DELETE FROM loadcons WHERE LOADCONNO IN (7301, 7302); DELETE FROM clients WHERE DEB_CODE = 'LCC01';
            DELETE FROM document_templates WHERE template_code = 'LC-T1' OR template_type = 'LOADCON';
            INSERT INTO companyinfo (COMPANYNAME, LOADCONPREFIX, MAILSERVER, MAILSERVERPORT, emailaddress) VALUES ('Karoo Haulage', 'LC-', @mailServer, 2525, 'ops@karoo.test');
            INSERT INTO clients (DEB_CODE, DEB_NAME) VALUES ('LCC01', 'Agri Co-op');
            INSERT INTO loadcons (LOADCONNO, REGNO, DEBCODE, LOADEDDATE, CINVTONS, CINVRATE, CINVSUBT, CINVVAT, CINVTOTAL, DOCKETNO) VALUES
                (7301, 'LC73GP', 'LCC01', '2026-05-04', 34, 450, 15300, 2295, 17595, 'DK-7301'),
                (7302, 'LC74GP', 'LCC01', '2026-05-05', 20, 450, 9000, 1350, 10350, 'DK-7302');
            INSERT INTO document_templates (template_code, name, template_type, content, is_active) VALUES
                ('LC-T1', 'Short note', 'NOTE', '<p>{{LoadConfirmationNo}} for {{DebName}}: {{VehicleReg}}</p>', 'Y');", new { mailServer });
    }

    [Fact]
    public async Task A_load_confirmation_renders_as_html_and_pdf_and_a_named_template_replaces_the_built_in_one()
    {
        await SeedAsync(null);
        var client = app.CreateClient();

        using (var rendered = JsonDocument.Parse(await client.GetStringAsync("/api/loadconfirmations/7301/render")))
        {
            Assert.Equal("built_in", rendered.RootElement.GetProperty("templateSource").GetString());
            Assert.Contains("LC-7301", rendered.RootElement.GetProperty("renderedHtml").GetString());
        }
        using (var custom = JsonDocument.Parse(await client.GetStringAsync("/api/loadconfirmations/7301/render?templateOverride=LC-T1")))
            Assert.Equal("<p>LC-7301 for Agri Co-op: LC73GP</p>", custom.RootElement.GetProperty("renderedHtml").GetString());

        var text = PdfText.Extract(await client.GetByteArrayAsync("/api/loadcons/7301/pdf"));
        Assert.Contains("LC-7301", text);
        Assert.Contains("R 17 595.00", text);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/loadconfirmations/7399/pdf")).StatusCode);

        var batch = await client.PostAsJsonAsync("/api/loadconfirmations/batch-render", new { loadconNos = new[] { 7301, 7399, 7302 }, templateOverride = "LC-T1" });
        using var body = JsonDocument.Parse(await batch.Content.ReadAsStringAsync());
        Assert.Equal(2, body.RootElement.GetProperty("count").GetInt32());
        Assert.Contains("<p>LC-7302 for Agri Co-op: LC74GP</p>", body.RootElement.GetProperty("html").GetString());
    }

    [Fact]
    public async Task A_pdf_download_prints_the_builder_layout_of_the_template_it_names()
    {
        await SeedAsync(null);
        await using (var db = app.Db())
            await db.ExecuteAsync(@"
                INSERT INTO document_templates (template_code, name, template_type, content, is_default, is_active, layout_config) VALUES
                    ('LC-D', 'Standard LC', 'LOADCON', '<p>x</p>', 'Y', 'Y', '{""documentType"":""LOADCON"",""header"":{""customTitle"":""STANDARD CONSIGNMENT""}}'),
                    ('LC-M', 'Mill layout', 'LOADCON', '<p>y</p>', 'N', 'Y', '{""documentType"":""LOADCON"",""header"":{""customTitle"":""MILL DELIVERY NOTE""}}');");

        var text = PdfText.Extract(await app.CreateClient().GetByteArrayAsync("/api/loadconfirmations/7301/pdf?templateOverride=Mill%20layout"));
        Assert.Contains("MILL DELIVERY NOTE", text);
    }

    [Fact]
    public async Task A_load_confirmation_is_mailed_with_its_pdf_or_handed_back_as_a_mailto_link_without_a_mail_server()
    {
        await SeedAsync(null);
        var client = app.CreateClient();

        using (var fallback = JsonDocument.Parse(await (await client.PostAsJsonAsync("/api/loadconfirmations/7301/email", new { to = "mill@agri.test" })).Content.ReadAsStringAsync()))
        {
            Assert.False(fallback.RootElement.GetProperty("success").GetBoolean());
            Assert.StartsWith("mailto:mill@agri.test?subject=", fallback.RootElement.GetProperty("mailtoUrl").GetString());
        }

        await SeedAsync("127.0.0.1");
        var recipient = $"mill-{Guid.NewGuid():N}@agri.test";
        var sent = await client.PostAsJsonAsync("/api/loadconfirmations/7301/email", new { to = recipient, subject = "Your load" });

        Assert.Equal(HttpStatusCode.OK, sent.StatusCode);
        var mail = Directory.GetFiles("/tmp/talnomex-smtp/new").Select(File.ReadAllText).Single(m => m.Contains(recipient));
        Assert.Contains("Karoo Haulage", mail);
        Assert.Contains("LoadConfirmation_LC-7301.pdf", mail);
    }
}
