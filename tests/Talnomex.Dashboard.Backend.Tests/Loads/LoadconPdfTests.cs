using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Tests.Loads;

[Collection("app")]
public class LoadconPdfTests(TestApp app)
{
    [Fact]
    public async Task The_load_confirmation_pdf_shows_the_load_its_parties_and_amounts()
    {
        await using (var db = app.Db())
        {
            await db.ExecuteAsync(@"
                DELETE FROM companyinfo; DELETE FROM loadcons WHERE LOADCONNO = 8001;
                DELETE FROM clients WHERE DEB_CODE = 'AGR01'; DELETE FROM commodities WHERE NO = 81;
                INSERT INTO companyinfo (COMPANYNAME) VALUES ('Karoo Haulage');
                INSERT INTO clients (DEB_CODE, DEB_NAME) VALUES ('AGR01', 'Agri Co-op');
                INSERT INTO commodities (NO, NAME) VALUES (81, 'Yellow Maize');
                INSERT INTO loadcons (LOADCONNO, REGNO, DEBCODE, COMMODITIESNO, LOADED, LOADEDDATE, CINVTONS, CINVRATE, CINVSUBT, CINVVAT, CINVTOTAL)
                    VALUES (8001, 'KH44GP', 'AGR01', 81, 'Y', '2026-05-04', 34, 450, 15300, 2295, 17595);");
        }
        using var scope = app.Services.CreateScope();
        var pdfService = scope.ServiceProvider.GetRequiredService<ILoadconPdfService>();

        var text = PdfText.Extract(await pdfService.GenerateLoadconPdfAsync(8001));

        Assert.Contains("Karoo Haulage", text);
        Assert.Contains("DN-8001", text);
        Assert.Contains("Agri Co-op", text);
        Assert.Contains("Yellow Maize", text);
        Assert.Contains("KH44GP", text);
        Assert.Contains("R 15 300.00", text);
        Assert.Contains("R 17 595.00", text);
        Assert.Contains("IN TRANSIT", text);
        await Assert.ThrowsAsync<KeyNotFoundException>(() => pdfService.GenerateLoadconPdfAsync(8999));
    }

    [Fact]
    public async Task A_load_not_yet_invoiced_shows_tons_times_rate()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync(@"DELETE FROM loadcons WHERE LOADCONNO = 8002;
                INSERT INTO loadcons (LOADCONNO, REGNO, LOADED, LOADEDDATE, CINVTONS, CINVRATE, CINVSUBT, CINVVAT, CINVTOTAL) VALUES (8002, 'KH45GP', 'Y', '2026-05-04', 34, 450, NULL, NULL, NULL);");
        using var scope = app.Services.CreateScope();

        var text = PdfText.Extract(await scope.ServiceProvider.GetRequiredService<ILoadconPdfService>().GenerateLoadconPdfAsync(8002));

        Assert.Contains("R 15 300.00", text);
    }
}
