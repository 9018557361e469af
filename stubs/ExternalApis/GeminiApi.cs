// Stand-in for the Gemini generateContent API of generativelanguage.googleapis.com that
// GeminiDocumentExtractionService calls. It reads the text of the attached document (a PDF through
// pdftotext, anything else as UTF-8 text) and answers by rule: when JSON is asked for, each field
// named in the prompt's JSON layout (top level only) takes the value of the document line
// "<Label>: <value>" whose label, letters and digits only, equals the field name without
// underscores ("Docket No: D-1" fills "docket_no"); "number" fields are parsed as numbers, missing
// ones are null, and "confidence" is the share of fields found. Otherwise the document's lines come
// back as an HTML template. Each call goes to the bucket "Gemini/requests"; a call without a key is
// refused.
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ExternalApis;

public class GeminiApi : IStubApi
{
    public void Map(IEndpointRouteBuilder app)
    {
        app.MapPost("/Gemini/v1beta/models/{model}:generateContent", async (string model, HttpRequest request, Store store) =>
        {
            if (string.IsNullOrWhiteSpace(request.Query["key"]))
                return Results.Json(Error(403, "Method doesn't allow unregistered callers.", "PERMISSION_DENIED"), statusCode: 403);

            var body = await JsonNode.ParseAsync(request.Body) as JsonObject ?? new JsonObject();
            var parts = body["contents"]?[0]?["parts"]?.AsArray() ?? new JsonArray();
            string prompt = string.Concat(parts.Select(p => p?["text"]?.ToString()));
            var inline = parts.Select(p => p?["inline_data"] ?? p?["inlineData"]).FirstOrDefault(p => p != null);
            if (string.IsNullOrWhiteSpace(prompt) && inline == null)
                return Results.Json(Error(400, "contents must not be empty", "INVALID_ARGUMENT"), statusCode: 400);

            string documentText = "";
            if (inline != null)
            {
                try { documentText = DocumentText(Convert.FromBase64String(inline["data"]?.ToString() ?? "")); }
                catch (FormatException) { return Results.Json(Error(400, "Invalid value at 'inline_data.data'", "INVALID_ARGUMENT"), statusCode: 400); }
            }

            bool wantsJson = body["generationConfig"]?["responseMimeType"]?.ToString() == "application/json";
            string answer = wantsJson ? ExtractFields(prompt, documentText).ToJsonString() : TemplateHtml(documentText);

            store.Add("Gemini/requests", new JsonObject
            {
                ["model"] = model,
                ["mime_type"] = (inline?["mime_type"] ?? inline?["mimeType"])?.ToString(),
                ["document_text"] = documentText,
                ["answer"] = answer
            });

            int promptTokens = (prompt.Length + documentText.Length) / 4 + 1;
            int outputTokens = answer.Length / 4 + 1;
            return Results.Json(new JsonObject
            {
                ["candidates"] = new JsonArray(new JsonObject
                {
                    ["content"] = new JsonObject { ["role"] = "model", ["parts"] = new JsonArray(new JsonObject { ["text"] = answer }) },
                    ["finishReason"] = "STOP"
                }),
                ["usageMetadata"] = new JsonObject
                {
                    ["promptTokenCount"] = promptTokens,
                    ["candidatesTokenCount"] = outputTokens,
                    ["thoughtsTokenCount"] = 0,
                    ["totalTokenCount"] = promptTokens + outputTokens
                },
                ["modelVersion"] = model
            });
        });
    }

    private static JsonObject ExtractFields(string prompt, string documentText)
    {
        var labelled = new Dictionary<string, string>();
        foreach (var line in documentText.Split('\n'))
        {
            var m = Regex.Match(line, @"^\s*([^:=]+?)\s*[:=]\s*(.+?)\s*$");
            if (m.Success) labelled.TryAdd(Normalize(m.Groups[1].Value), m.Groups[2].Value);
        }

        var result = new JsonObject();
        var fields = PromptFields(prompt);
        int found = 0;
        foreach (var (name, type) in fields)
        {
            if (name == "confidence") continue;
            if (!labelled.TryGetValue(Normalize(name), out var value)) { result[name] = null; continue; }
            found++;
            if (type == "number")
            {
                var raw = Regex.Replace(value, @"[^0-9.\-]", "");
                result[name] = decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? JsonValue.Create(d) : null;
            }
            else
            {
                result[name] = value;
            }
        }
        if (fields.Any(f => f.Name == "confidence"))
            result["confidence"] = fields.Count > 1 ? Math.Round((decimal)found / (fields.Count - 1), 2) : 0m;
        return result;
    }

    /// <summary>The field names of the prompt's first JSON layout at its top level, with "number" or "string" as type.</summary>
    private static List<(string Name, string Type)> PromptFields(string prompt)
    {
        var fields = new List<(string, string)>();
        int start = prompt.IndexOf('{');
        if (start < 0) return fields;
        int depth = 0;
        for (int i = start; i < prompt.Length; i++)
        {
            char c = prompt[i];
            if (c == '{' || c == '[') depth++;
            else if (c == '}' || c == ']') { if (--depth == 0) break; }
            else if (c == '"' && depth == 1)
            {
                var m = Regex.Match(prompt.Substring(i), @"^""(\w+)""\s*:\s*(\S+)");
                if (m.Success)
                {
                    fields.Add((m.Groups[1].Value, m.Groups[2].Value.StartsWith("number") ? "number" : "string"));
                    i += m.Groups[1].Length + 1;
                }
            }
        }
        return fields;
    }

    private static string Normalize(string label) => Regex.Replace(label, @"[^A-Za-z0-9]", "").ToLowerInvariant();

    private static string TemplateHtml(string documentText)
    {
        var html = new StringBuilder("<div class=\"document-template-container\">");
        foreach (var line in documentText.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0))
            html.Append("<p>").Append(WebUtility.HtmlEncode(line)).Append("</p>");
        return html.Append("</div>").ToString();
    }

    private static string DocumentText(byte[] bytes)
    {
        if (bytes.Length < 4 || Encoding.ASCII.GetString(bytes, 0, 4) != "%PDF")
            return Encoding.UTF8.GetString(bytes).Replace("\r", "");

        var path = Path.GetTempFileName();
        File.WriteAllBytes(path, bytes);
        try
        {
            using var process = Process.Start(new ProcessStartInfo("pdftotext", $"\"{path}\" -") { RedirectStandardOutput = true, RedirectStandardError = true })!;
            var text = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return text.Replace("\r", "");
        }
        finally
        {
            File.Delete(path);
        }
    }

    private static JsonObject Error(int code, string message, string status) =>
        new() { ["error"] = new JsonObject { ["code"] = code, ["message"] = message, ["status"] = status } };
}
