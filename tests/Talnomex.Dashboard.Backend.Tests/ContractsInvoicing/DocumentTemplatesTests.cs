using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;

namespace Talnomex.Dashboard.Backend.Tests.ContractsInvoicing;

[Collection("app")]
public class DocumentTemplatesTests(TestApp app)
{
    [Fact]
    public async Task One_template_per_type_is_the_default()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync("DELETE FROM document_templates WHERE template_type = 'WAYBILL'");
        var client = app.CreateClient();

        async Task<int> Create(string name, string isDefault) =>
            (await (await client.PostAsJsonAsync("/api/document-templates", new { name, templateType = "waybill", content = "<p>{{DocNo}}</p>", isDefault }))
                .Content.ReadFromJsonAsync<JsonElement>()).GetProperty("autoNo").GetInt32();
        int first = await Create("Plain waybill", "Y");
        int second = await Create("Branded waybill", "Y");

        async Task<Dictionary<string, string>> Defaults() =>
            (await client.GetFromJsonAsync<JsonElement>("/api/documenttemplates?templateType=waybill")).EnumerateArray()
                .ToDictionary(t => t.GetProperty("name").GetString()!, t => t.GetProperty("isDefault").GetString()!);
        Assert.Equal(new Dictionary<string, string> { ["Branded waybill"] = "Y", ["Plain waybill"] = "N" }, await Defaults());

        (await client.PostAsync($"/api/document-templates/{first}/set-default", null)).EnsureSuccessStatusCode();
        Assert.Equal("Y", (await Defaults())["Plain waybill"]);

        (await client.PutAsJsonAsync($"/api/document-templates/{second}", new { name = "Branded waybill v2", templateType = "WAYBILL", content = "<h1>{{DocNo}}</h1>" })).EnsureSuccessStatusCode();
        var updated = await client.GetFromJsonAsync<JsonElement>($"/api/document-templates/{second}");
        Assert.Equal("<h1>{{DocNo}}</h1>", updated.GetProperty("content").GetString());

        (await client.DeleteAsync($"/api/document-templates/{second}")).EnsureSuccessStatusCode();
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/document-templates/{second}")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/document-templates", new { name = "No type" })).StatusCode);
    }

    [Fact]
    public async Task Offloading_and_debtor_code_placeholders_map_to_their_own_fields()
    {
        var form = new MultipartFormDataContent { { new StringContent("Delivered {{OffloadingDate}} on waybill {{OffloadingWaybill}} to {{OffloadPoint}} for {{ClientCode}}"), "file", "pod.txt" } };
        var parsed = await (await app.CreateClient().PostAsync("/api/document-templates/import-parse", form)).Content.ReadFromJsonAsync<JsonElement>();

        Assert.Equal(new[] { "OffloadingDate", "OffloadingWaybill", "OffloadingPoint", "DebCode" },
            parsed.GetProperty("extractedFields").EnumerateArray().Select(f => f.GetProperty("suggestedDbField").GetString()));
    }

    [Fact]
    public async Task A_generated_delivery_note_prints_the_loads_own_gross_and_tare()
    {
        await using (var db = app.Db())
            await db.ExecuteAsync(@"DELETE FROM loadcons WHERE LOADCONNO = 7355; DELETE FROM document_templates WHERE template_code = 'DN-7355';
                INSERT INTO loadcons (LOADCONNO, REGNO, CINVTONS, LOADGROSS, LOADTARE) VALUES (7355, 'DN55GP', 22.2, 34.2, 12);
                INSERT INTO document_templates (template_code, name, template_type, content, is_active) VALUES ('DN-7355', 'Delivery note', 'DELIVERY_NOTE', @Html, 'Y');",
                new { Html = Talnomex.Dashboard.Backend.Services.RtmPdfParserService.GenerateDeliveryNoteTemplateHtml() });

        var rendered = (await app.CreateClient().GetFromJsonAsync<JsonElement>("/api/loadconfirmations/7355/render?templateOverride=DN-7355")).GetProperty("renderedHtml").GetString();

        Assert.Contains(@"font-mono"">34.20</td>", rendered);
        Assert.Contains(@"font-mono"">12</td>", rendered);
    }
}
