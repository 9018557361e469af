/*
 * Sends an uploaded document to the Gemini `generateContent` endpoint together with a prompt that
 * fixes a JSON schema of ticket, mass, timing and subcontractor invoice fields, then maps the
 * returned JSON onto a `GeminiExtractionResult`. The result is created first, with its page count,
 * and filled in step by step. The steps are input checks, key and model resolution, the request,
 * the HTTP status check, token usage, extracting the first candidate's text, stripping code
 * fences, and reading each field through typed helpers. Checked failures and exceptions inside the
 * try block come back as a result with `Success` false and an `ErrorMessage`, not as exceptions.
 */
using System.Text;
using System.Text.Json;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class GeminiDocumentExtractionService : IGeminiDocumentExtractionService
    {
        /// <summary>
        /// Base address comes from the "ExternalApis:Gemini" configuration key, with the public
        /// Gemini host as the fallback.
        /// </summary>
        private string GeminiApiBase => _configuration["ExternalApis:Gemini"] ?? "https://generativelanguage.googleapis.com";

        /// <summary>
        /// Reads the token counts of a Gemini reply: the total (or the given fallback when the reply
        /// has none), the prompt tokens, and the output plus thinking tokens.
        /// </summary>
        private static (int TotalTokens, int PromptTokens, int OutputAndThinkingTokens) ExtractTokenUsage(JsonElement root, int fallbackTotal = 0)
        {
            // A reply without a `usageMetadata` object reports the fallback as its total and zero
            // for both parts.
            if (!root.TryGetProperty("usageMetadata", out var usage) || usage.ValueKind != JsonValueKind.Object)
            {
                return (fallbackTotal, 0, 0);
            }

            // Missing fields, or values that do not fit in an `int`, read as 0.
            int Read(string name) => usage.TryGetProperty(name, out var v) && v.TryGetInt32(out var n) ? n : 0;
            int prompt = Read("promptTokenCount");
            int output = Read("candidatesTokenCount") + Read("thoughtsTokenCount");
            int total = Read("totalTokenCount");
            // Prefers `totalTokenCount`, then prompt plus output, then the fallback. Example:
            // total absent, prompt 800, candidates 150, thoughts 300 gives output 450 and total
            // 1250. If every count is zero, the fallback is used.
            return (total > 0 ? total : (prompt + output > 0 ? prompt + output : fallbackTotal), prompt, output);
        }

        /// <summary>
        /// `expectedRule` chooses which weights the load is invoiced on, and `expectedRate`, when
        /// given, is written into the prompt. Either way a result object is returned.
        /// </summary>
        public async Task<GeminiExtractionResult> ExtractDocumentDataAsync(byte[] fileBytes, string fileName, string? expectedRule = null, decimal? expectedRate = null)
        {
            // `PageCount` is computed before any checks, so even failure results carry it.
            // `Success` stays false until every field has been read.
            var result = new GeminiExtractionResult
            {
                Success = false,
                ConfidenceScore = 0m,
                PageCount = CountDocumentPages(fileBytes, fileName),
                UsedGeminiAi = false
            };

            if (fileBytes == null || fileBytes.Length == 0)
            {
                result.ErrorMessage = "Document file is empty.";
                return result;
            }

            var apiKey = ResolveGeminiApiKey();
            var model = ResolveGeminiModel();
            // A missing key ends the call before any HTTP request is made.
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                result.ErrorMessage = "Gemini API key is not configured on the server (GEMINI_API_KEY).";
                _logger.LogWarning("Gemini API key is missing; cannot extract document {FileName}.", fileName);
                return result;
            }

            // Loading or offloading weights decide the invoice mass; OFFLOADING unless told otherwise.
            bool invoiceOnLoading = string.Equals(expectedRule, "LOADING", StringComparison.OrdinalIgnoreCase);

            try
            {
                // Rule 2 names the weights chosen by `invoiceOnLoading`. Rule 3 appears only when
                // a rate is given, formatted with the invariant culture so the decimal separator
                // is always a point whatever the server's culture.
                var prompt = @"You are an expert weighbridge ticket, proof of delivery and subcontractor invoice extraction AI for South African transport loads.
Analyze the attached document and output valid JSON only:
{
  ""document_type"": string or null (WEIGHBRIDGE, POD or INVOICE),
  ""ticket_no"": string or null (Weighbridge ticket number),
  ""pod_no"": string or null (Proof of delivery number),
  ""docket_no"": string or null (Delivery note or docket number),
  ""loading_start"": ""YYYY-MM-DDTHH:mm"" or null (Time the truck started loading),
  ""loading_end"": ""YYYY-MM-DDTHH:mm"" or null (Time loading finished),
  ""offloading_start"": ""YYYY-MM-DDTHH:mm"" or null (Time offloading started),
  ""offloading_end"": ""YYYY-MM-DDTHH:mm"" or null (Time offloading finished),
  ""load_gross_mass"": number or null (Gross mass at loading in tons),
  ""load_tare_mass"": number or null (Tare mass at loading in tons),
  ""load_net_mass"": number or null (Net mass at loading in tons),
  ""off_gross_mass"": number or null (Gross mass at offloading in tons),
  ""off_tare_mass"": number or null (Tare mass at offloading in tons),
  ""off_net_mass"": number or null (Net mass at offloading in tons),
  ""sub_invoice_no"": string or null (Subcontractor invoice number),
  ""sub_invoice_date"": ""YYYY-MM-DD"" or null,
  ""sub_invoice_rate"": number or null (Rate per ton in ZAR),
  ""sub_invoice_tons"": number or null (Tons invoiced),
  ""sub_invoice_subtotal"": number or null (Invoice subtotal excluding VAT in ZAR),
  ""sub_invoice_vat"": number or null (VAT amount in ZAR),
  ""sub_invoice_total"": number or null (Invoice total including VAT in ZAR),
  ""confidence"": number between 0.0 and 1.0
}

Rules:
1. Masses are clean numbers in tons (convert kg to tons).
2. The load is invoiced on " + (invoiceOnLoading ? "LOADING" : "OFFLOADING") + @" weights." +
                    (expectedRate.HasValue ? $"\n3. The agreed subcontractor rate is {expectedRate.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)} ZAR per ton." : string.Empty) + @"
Output valid JSON only, without any markdown formatting or explanations.";

                // One content entry holds the prompt text and the file as base64 inline data, with
                // its MIME type taken from the file name. The generation config asks for a JSON
                // response at low temperature, with a thinking budget of 1024.
                var requestBody = new
                {
                    contents = new[]
                    {
                        new
                        {
                            parts = new object[]
                            {
                                new { text = prompt },
                                new { inline_data = new { mime_type = GetMimeType(fileName), data = Convert.ToBase64String(fileBytes) } }
                            }
                        }
                    },
                    generationConfig = new
                    {
                        responseMimeType = "application/json",
                        temperature = 0.1,
                        thinkingConfig = new { thinkingBudget = 1024 }
                    }
                };

                // The API key travels in the `key` query parameter, and the model name is placed
                // in the path.
                var url = $"{GeminiApiBase}/v1beta/models/{model}:generateContent?key={apiKey}";
                var content = new StringContent(JsonSerializer.Serialize(requestBody), Encoding.UTF8, "application/json");
                var response = await _httpClient.PostAsync(url, content);
                var responseString = await response.Content.ReadAsStringAsync();

                // The response body is written only to the log; the caller receives just the
                // numeric status code.
                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogWarning("Gemini API returned error for document {FileName}: {StatusCode} {Body}", fileName, response.StatusCode, responseString);
                    result.ErrorMessage = $"AI extraction service returned HTTP {(int)response.StatusCode}.";
                    return result;
                }

                // Token usage and `UsedGeminiAi` are recorded before the payload is checked, so a
                // reply with no usable text still reports its tokens.
                using var doc = JsonDocument.Parse(responseString);
                var (tokenCount, promptTokens, outputTokens) = ExtractTokenUsage(doc.RootElement);
                result.TokenCount = tokenCount;
                result.PromptTokens = promptTokens;
                result.OutputAndThinkingTokens = outputTokens;
                result.ModelUsed = model;
                result.UsedGeminiAi = true;

                string? jsonText = null;
                // Only the first part of the first candidate is read, and any missing step leaves
                // `jsonText` null. A first part with no `text` property throws from `GetProperty`,
                // which the catch below handles.
                if (doc.RootElement.TryGetProperty("candidates", out var candidates) && candidates.GetArrayLength() > 0 &&
                    candidates[0].TryGetProperty("content", out var candidateContent) &&
                    candidateContent.TryGetProperty("parts", out var parts) && parts.GetArrayLength() > 0)
                {
                    jsonText = parts[0].GetProperty("text").GetString();
                }

                if (string.IsNullOrWhiteSpace(jsonText))
                {
                    result.ErrorMessage = "No extraction payload returned by Gemini.";
                    return result;
                }

                // Removes markdown code fences. "```json" is tested before the bare "```" so that
                // it is not left as a stray "json" prefix. Example: "```json {...} ```" becomes
                // "{...}".
                jsonText = jsonText.Trim();
                if (jsonText.StartsWith("```json", StringComparison.OrdinalIgnoreCase)) jsonText = jsonText.Substring(7);
                if (jsonText.StartsWith("```")) jsonText = jsonText.Substring(3);
                if (jsonText.EndsWith("```")) jsonText = jsonText.Substring(0, jsonText.Length - 3);
                jsonText = jsonText.Trim();

                // Stored before parsing, so if the payload is not valid JSON the failure result
                // still holds the text that was received.
                result.RawJson = jsonText;
                using var extractionDoc = JsonDocument.Parse(jsonText);
                var root = extractionDoc.RootElement;

                result.DocumentType = GetStringProp(root, "document_type")?.Trim();
                result.TicketNo = GetStringProp(root, "ticket_no")?.Trim();
                result.PodNo = GetStringProp(root, "pod_no")?.Trim();
                result.DocketNo = GetStringProp(root, "docket_no")?.Trim();
                result.Loadingst = GetDateTimeProp(root, "loading_start");
                result.Loadinget = GetDateTimeProp(root, "loading_end");
                result.Offloadingst = GetDateTimeProp(root, "offloading_start");
                result.Offloadinget = GetDateTimeProp(root, "offloading_end");
                result.LoadGrossMass = GetDecimalProp(root, "load_gross_mass");
                result.LoadTareMass = GetDecimalProp(root, "load_tare_mass");
                result.LoadNetMass = GetDecimalProp(root, "load_net_mass");
                result.OffGrossMass = GetDecimalProp(root, "off_gross_mass");
                result.OffTareMass = GetDecimalProp(root, "off_tare_mass");
                result.OffNetMass = GetDecimalProp(root, "off_net_mass");
                // No fallback from gross minus tare: if the chosen net mass is missing, the
                // invoice mass stays null. Example: rule "LOADING" with `load_net_mass` 34.2 gives
                // 34.2, even when `off_net_mass` is present.
                result.CalculatedInvoiceMass = invoiceOnLoading ? result.LoadNetMass : result.OffNetMass;
                result.SubInvoiceNo = GetStringProp(root, "sub_invoice_no")?.Trim();
                result.SubInvoiceDate = GetDateProp(root, "sub_invoice_date");
                result.SubInvoiceRate = GetDecimalProp(root, "sub_invoice_rate");
                result.SubInvoiceTons = GetDecimalProp(root, "sub_invoice_tons");
                result.SubInvoiceSubtotal = GetDecimalProp(root, "sub_invoice_subtotal");
                result.SubInvoiceVat = GetDecimalProp(root, "sub_invoice_vat");
                result.SubInvoiceTotal = GetDecimalProp(root, "sub_invoice_total");
                // A reply without a usable confidence value is given 0.85.
                result.ConfidenceScore = GetDecimalProp(root, "confidence") ?? 0.85m;
                result.Success = true;
                return result;
            }
            catch (Exception ex)
            {
                // Covers failures of the request, reading the response and JSON parsing. The
                // exception message is appended to the error returned to the caller.
                _logger.LogError(ex, "Error during Gemini document extraction for {FileName}.", fileName);
                result.ErrorMessage = "Failed to extract document: " + ex.Message;
                return result;
            }
        }
    }
}
