/*
 * Sends uploaded documents to the Gemini generateContent endpoint for two jobs: turning a document
 * image or PDF into an HTML template with placeholder tags, and pulling litres, odometer, docket,
 * price and depot values from a fuel slip. Both paths build the same request shape, with a text
 * prompt plus the file inlined as base64 data. They read the first candidate's first text part and
 * strip any markdown code fences from it. Whenever the API key is missing, the call fails or an
 * exception is thrown, they switch to a local fallback instead of failing. Small JSON helpers turn
 * loosely typed model output into nullable numbers, strings and dates.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Extensions.Logging;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class GeminiDocumentExtractionService : IGeminiDocumentExtractionService
    {
        /// <summary>
        /// Matching ignores case because the extension is lowercased first. A missing or
        /// unrecognised extension falls through to PDF, so every file is sent under some declared
        /// type.
        /// </summary>
        private static string GetMimeType(string fileName)
        {
            var ext = Path.GetExtension(fileName).ToLowerInvariant();
            return ext switch
            {
                ".pdf" => "application/pdf",
                ".jpg" or ".jpeg" => "image/jpeg",
                ".png" => "image/png",
                ".webp" => "image/webp",
                _ => "application/pdf"
            };
        }

        private static string? GetStringProp(JsonElement el, string propName)
        {
            // Only a JSON string yields a value; numbers, booleans and nulls all give null rather
            // than being converted to text.
            if (el.TryGetProperty(propName, out var val) && val.ValueKind == JsonValueKind.String)
            {
                return val.GetString();
            }
            return null;
        }

        private static decimal? GetDecimalProp(JsonElement el, string propName)
        {
            // Accepts either a real JSON number or a string holding one, since model output may
            // quote numbers or add accounting notation.
            if (el.TryGetProperty(propName, out var val))
            {
                if (val.ValueKind == JsonValueKind.Number && val.TryGetDecimal(out var d))
                    return d;
                if (val.ValueKind == JsonValueKind.String)
                {
                    // Commas and spaces are stripped as group separators before parsing, so "1
                    // 234,50" becomes "123450" and "1,234.50" becomes "1234.50".
                    var raw = (val.GetString() ?? string.Empty).Replace(",", "").Replace(" ", "").Trim();
                    // Accounting negatives are normalised: "(1234.50)" becomes "-1234.50" and a
                    // trailing minus such as "12.5-" becomes "-12.5". The length checks stop a
                    // bare "(" plus ")" or a lone "-" from turning into "-".
                    if (raw.StartsWith("(") && raw.EndsWith(")") && raw.Length > 2) raw = "-" + raw.Substring(1, raw.Length - 2);
                    else if (raw.EndsWith("-") && raw.Length > 1) raw = "-" + raw.Substring(0, raw.Length - 1);
                    
                    // Invariant culture makes "." the only decimal point, whatever the server's
                    // locale.
                    if (decimal.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out var pd))
                        return pd;
                }
            }
            return null;
        }

        private static DateTime? GetDateTimeProp(JsonElement el, string propName)
        {
            if (el.TryGetProperty(propName, out var val) && val.ValueKind == JsonValueKind.String)
            {
                // Unlike the decimal parser, this parse uses the current thread culture, so how an
                // ambiguous date like 03/04 is read depends on the host settings.
                if (DateTime.TryParse(val.GetString(), out var dt))
                    return dt;
            }
            return null;
        }

        private static DateTime? GetDateProp(JsonElement el, string propName)
        {
            var dt = GetDateTimeProp(el, propName);
            // Drops the time part so callers comparing dates are not thrown off by a time of day
            // in the model output.
            return dt.HasValue ? dt.Value.Date : null;
        }

        public async Task<string> SynthesizeTemplateHtmlAsync(byte[] fileBytes, string fileName, string? templateType = null, string? companyDb = null)
        {
            // The template type defaults to INVOICE and is passed to both the fallback synthesizer
            // and the billing log.
            var inferredType = templateType ?? "INVOICE";
            // The page count is taken up front and used only for the billing entry written after a
            // successful API response.
            int pages = CountDocumentPages(fileBytes, fileName);
            var apiKey = ResolveGeminiApiKey();
            var model = ResolveGeminiModel();

            // Without a key no request is made and nothing is billed; the local synthesizer output
            // is returned directly.
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                _logger.LogInformation("Gemini API key not configured. Using high-fidelity layout synthesizer for {FileName}.", fileName);
                return RtmPdfParserService.GenerateSynthesizedHtml(inferredType, fileName);
            }

            try
            {
                var mimeType = GetMimeType(fileName);
                var base64Data = Convert.ToBase64String(fileBytes);

                var prompt = @"You are a master UI/UX and document template engineer for South African commercial transport & logistics.
Analyze the attached document layout, visual boxes, tables, branding, terms, and metadata.
Recreate the document as modern, responsive, styled HTML/CSS.
CRITICAL RULES:
1. Replace specific literal values with TalnoMex dynamic tags:
   - Header & Brand: {{CompanyLogo}}, {{CompanyName}}, {{CompanySubtitle}}, {{CompanyAddress}}, {{CompanyPhone}}, {{CompanyFax}}, {{CompanyRegNo}}, {{CompanyVatNo}}
   - Doc Info: {{LoadConfirmationNo}} (or {{DocumentNo}}), {{DocDate}}, {{Barcode}}, {{QrCode}}
   - Client: {{DebName}}, {{AccountNo}}, {{CustomerPhone}}, {{CustomerEmail}}, {{CustomerVatNo}}
   - Operations: {{ControllerName}}, {{ControllerEmail}}, {{DocketNo}}
   - Route & Dates: {{LoadingDate}}, {{OffloadingDate}}, {{LoadingPoint}}, {{OffloadingPoint}}, {{LoadingCity}}, {{OffloadingCity}}, {{LoadingProvince}}, {{OffloadingProvince}}, {{LoadingCountry}}, {{OffloadingCountry}}
   - Fleet: {{VehicleReg}}, {{DriverName}}, {{Commodity}}
   - Rates: {{UnitPrice}}, {{QtyTons}}, {{PaymentTerms}}, {{CutOffDates}}
2. Retain all legal clauses, checkboxes, terms, checklists, and signatures from the original.
3. Use Tailwind utility classes and modern clean styling (e.g. rounded-xl, borders, slate/indigo hues).
4. Output ONLY valid raw HTML wrapped in <div class=""document-template-container"">. Do not include markdown code blocks (```html) or explanations.";

                // The anonymous object is serialized with default JsonSerializer settings, so
                // property names such as inline_data, mime_type and generationConfig go out
                // exactly as written.
                var requestBody = new
                {
                    contents = new[]
                    {
                        new
                        {
                            parts = new object[]
                            {
                                new { text = prompt },
                                new { inline_data = new { mime_type = mimeType, data = base64Data } }
                            }
                        }
                    },
                    generationConfig = new
                    {
                        temperature = 0.2,
                        thinkingConfig = new { thinkingBudget = 1024 }
                    }
                };

                var url = $"{GeminiApiBase}/v1beta/models/{model}:generateContent?key={apiKey}";
                var content = new StringContent(JsonSerializer.Serialize(requestBody), Encoding.UTF8, "application/json");

                var response = await _httpClient.PostAsync(url, content);
                var responseString = await response.Content.ReadAsStringAsync();

                // An HTTP failure returns the fallback before any billing entry is written, so
                // only answered calls are logged.
                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogWarning("Gemini API error during template synthesis: {StatusCode}. Using fallback synthesizer.", response.StatusCode);
                    return RtmPdfParserService.GenerateSynthesizedHtml(inferredType, fileName);
                }

                using var doc = JsonDocument.Parse(responseString);
                var (inputTokens, promptTokens, outputTokens) = ExtractTokenUsage(doc.RootElement);

                string? synthesizedHtml = null;
                var root = doc.RootElement;
                if (root.TryGetProperty("candidates", out var candidates) && candidates.GetArrayLength() > 0)
                {
                    var firstCandidate = candidates[0];
                    if (firstCandidate.TryGetProperty("content", out var candidateContent) &&
                        candidateContent.TryGetProperty("parts", out var parts) &&
                        parts.GetArrayLength() > 0)
                    {
                        // GetProperty throws if the part has no text field. The outer catch turns
                        // that into the fallback result.
                        var rawText = parts[0].GetProperty("text").GetString() ?? string.Empty;
                        
                        // Clean up markdown code blocks if Gemini included them
                        rawText = Regex.Replace(rawText, @"^```html\s*", "", RegexOptions.IgnoreCase);
                        rawText = Regex.Replace(rawText, @"^```\s*", "", RegexOptions.IgnoreCase);
                        rawText = Regex.Replace(rawText, @"\s*```$", "", RegexOptions.IgnoreCase).Trim();
                        
                        if (!string.IsNullOrWhiteSpace(rawText))
                        {
                            synthesizedHtml = rawText;
                        }
                    }
                }

                // Billing is recorded for every answered call, with its success flag set by
                // whether usable HTML came back. An empty reply is still charged, and then the
                // fallback template is returned. The database name falls back to the factory's
                // default when no company is given.
                await LogScanBillingAsync(companyDb ?? _dbConnectionFactory.DatabaseName, inferredType, fileName, null, inputTokens, "DOCUMENT_TEMPLATE_AI", !string.IsNullOrWhiteSpace(synthesizedHtml), pages, promptTokens, outputTokens, model, true);

                if (!string.IsNullOrWhiteSpace(synthesizedHtml))
                {
                    return synthesizedHtml;
                }

                return RtmPdfParserService.GenerateSynthesizedHtml(inferredType, fileName);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to call Gemini template synthesis for {FileName}. Using fallback synthesizer.", fileName);
                return RtmPdfParserService.GenerateSynthesizedHtml(inferredType, fileName);
            }
        }

        public async Task<GeminiDieselSlipResult> ExtractDieselSlipDataAsync(byte[] fileBytes, string fileName)
        {
            int pages = CountDocumentPages(fileBytes, fileName);
            // The starting values describe an unsuccessful result with a default confidence of
            // 0.85. The AI paths below overwrite them.
            var result = new GeminiDieselSlipResult
            {
                Success = false,
                ConfidenceScore = 0.85m,
                TokenCount = 0,
                UsedGeminiAi = false,
                PageCount = pages
            };

            // An empty file returns an error result at once, without trying either Gemini or the
            // fallback parser.
            if (fileBytes == null || fileBytes.Length == 0)
            {
                result.ErrorMessage = "Fuel slip file is empty.";
                return result;
            }

            var apiKey = ResolveGeminiApiKey();
            var model = ResolveGeminiModel();

            // Fallback if no API key configured
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                _logger.LogWarning("Gemini API key is not configured for fuel slip extraction {FileName}.", fileName);
                // The fallback result carries no page count of its own, so the one counted above
                // is copied onto it here and on the other fallback paths.
                var fallback = RunFallbackDieselSlipExtractor(fileBytes, fileName);
                fallback.PageCount = pages;
                return fallback;
            }

            try
            {
                var mimeType = GetMimeType(fileName);
                var base64Data = Convert.ToBase64String(fileBytes);

                var prompt = @"You are an expert fuel docket and diesel pump receipt extraction AI for Southern African transport fleets.
Analyze the attached fuel receipt / pump slip.
Extract the following details and output valid JSON only:
{
  ""litres"": number or null (Actual diesel volume filled in litres, e.g. 394.20),
  ""odometer"": number or null (Vehicle odometer / km reading if recorded on receipt),
  ""docket_no"": string or null (Printed docket number, invoice number, or slip receipt number),
  ""unit_price"": number or null (Pump price per litre before or after VAT),
  ""total_cost"": number or null (Total monetary amount paid / charged in ZAR),
  ""depot_name"": string or null (Name of the filling depot, station, or supplier, e.g. Engen, Shell, Alrode, TFN, KWS),
  ""confidence"": number between 0.0 and 1.0
}

Rules:
1. Ensure 'litres' accurately reflects volume (L or Litres), not price.
2. If odometer has km or comma formatting, return as clean integer (e.g. 421500).
3. Output valid JSON only, without any markdown formatting or explanations.";

                var requestBody = new
                {
                    contents = new[]
                    {
                        new
                        {
                            parts = new object[]
                            {
                                new { text = prompt },
                                new { inline_data = new { mime_type = mimeType, data = base64Data } }
                            }
                        }
                    },
                    generationConfig = new
                    {
                        responseMimeType = "application/json",
                        temperature = 0.1,
                        thinkingConfig = new { thinkingBudget = 512 }
                    }
                };

                var url = $"{GeminiApiBase}/v1beta/models/{model}:generateContent?key={apiKey}";
                var content = new StringContent(JsonSerializer.Serialize(requestBody), Encoding.UTF8, "application/json");

                var response = await _httpClient.PostAsync(url, content);
                var responseString = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogWarning("Gemini API returned error for fuel slip: {StatusCode} {Body}", response.StatusCode, responseString);
                    var fallback = RunFallbackDieselSlipExtractor(fileBytes, fileName);
                    fallback.PageCount = pages;
                    return fallback;
                }

                using var doc = JsonDocument.Parse(responseString);
                var (tokenCount, promptTokens, outputTokens) = ExtractTokenUsage(doc.RootElement);
                // Token usage and the model are recorded before the reply text is checked, so a
                // result with Success false can still show UsedGeminiAi and token counts.
                result.TokenCount = tokenCount;
                result.PromptTokens = promptTokens;
                result.OutputAndThinkingTokens = outputTokens;
                result.ModelUsed = model;
                result.UsedGeminiAi = true;

                string? jsonText = null;
                if (doc.RootElement.TryGetProperty("candidates", out var candidates) && candidates.GetArrayLength() > 0)
                {
                    var firstCandidate = candidates[0];
                    if (firstCandidate.TryGetProperty("content", out var candidateContent) &&
                        candidateContent.TryGetProperty("parts", out var parts) &&
                        parts.GetArrayLength() > 0)
                    {
                        var rawText = parts[0].GetProperty("text").GetString();
                        jsonText = rawText;
                    }
                }

                // An empty model reply returns the unsuccessful result as it stands rather than
                // falling back to the regex parser.
                if (string.IsNullOrWhiteSpace(jsonText))
                {
                    result.Success = false;
                    return result;
                }

                // Clean JSON text (removing Markdown wrapping)
                jsonText = jsonText.Trim();
                // "```json" is seven characters. The plain "```" check then catches fences without
                // a language tag, and the trailing check removes a closing fence.
                if (jsonText.StartsWith("```json", StringComparison.OrdinalIgnoreCase))
                    jsonText = jsonText.Substring(7);
                if (jsonText.StartsWith("```"))
                    jsonText = jsonText.Substring(3);
                if (jsonText.EndsWith("```"))
                    jsonText = jsonText.Substring(0, jsonText.Length - 3);
                jsonText = jsonText.Trim();

                // Malformed JSON throws here. The catch then replaces this result with the
                // fallback one, and the token counts recorded above are lost.
                using var extractionDoc = JsonDocument.Parse(jsonText);
                var root = extractionDoc.RootElement;

                result.Litres = GetDecimalProp(root, "litres");
                result.Odometer = GetIntProp(root, "odometer");
                result.DocketNo = GetStringProp(root, "docket_no");
                result.UnitPrice = GetDecimalProp(root, "unit_price");
                result.TotalCost = GetDecimalProp(root, "total_cost");
                result.DepotName = GetStringProp(root, "depot_name");
                // A missing or unparseable confidence keeps the 0.85 default instead of becoming
                // null.
                result.ConfidenceScore = GetDecimalProp(root, "confidence") ?? 0.85m;
                // Success needs only litres or a docket number, so a slip with a docket but no
                // volume still counts as extracted.
                result.Success = result.Litres.HasValue || !string.IsNullOrWhiteSpace(result.DocketNo);
                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during Gemini diesel slip extraction for {FileName}.", fileName);
                var fallback = RunFallbackDieselSlipExtractor(fileBytes, fileName);
                fallback.PageCount = pages;
                return fallback;
            }
        }

        private GeminiDieselSlipResult RunFallbackDieselSlipExtractor(byte[] fileBytes, string fileName)
        {
            // Success is set to true before anything is matched, so a file with no readable values
            // still reports success, with confidence fixed at 0.50.
            var fallback = new GeminiDieselSlipResult
            {
                Success = true,
                ConfidenceScore = 0.50m,
                TokenCount = 0,
                UsedGeminiAi = false
            };

            try
            {
                // The raw bytes are decoded as UTF-8 text, so matches can come only from values
                // that appear literally in the file bytes.
                var rawText = Encoding.UTF8.GetString(fileBytes);
                
                // Try to match volume e.g. Litres: 394.20
                var volMatch = Regex.Match(rawText, @"(?:Litres?|Qty|Volume)\s*[:=]?\s*([0-9]+(?:\.[0-9]+)?)", RegexOptions.IgnoreCase);
                // Only the first match is used. "Litres: 394.20" gives 394.20, and this parse
                // follows the current culture rather than the invariant one.
                if (volMatch.Success && decimal.TryParse(volMatch.Groups[1].Value, out var vol))
                    fallback.Litres = vol;

                // Try to match Odometer
                var odoMatch = Regex.Match(rawText, @"(?:Odo|Odometer|KM)\s*[:=]?\s*([0-9]{3,7})", RegexOptions.IgnoreCase);
                // The three to seven digit limit means "Odometer 421500" gives 421500, while a
                // two-digit number after "KM" does not match.
                if (odoMatch.Success && int.TryParse(odoMatch.Groups[1].Value, out var odo))
                    fallback.Odometer = odo;

                // Try to match Slip No
                var slipMatch = Regex.Match(rawText, @"(?:Docket|Slip|Invoice|Doc)\s*#?\s*[:=]?\s*([A-Z0-9\-]+)", RegexOptions.IgnoreCase);
                // The capture takes letters, digits and hyphens, so "Slip # 12A-7" gives "12A-7".
                if (slipMatch.Success)
                    fallback.DocketNo = slipMatch.Groups[1].Value;
            }
            catch { }

            return fallback;
        }

        private int? GetIntProp(JsonElement el, string propName)
        {
            // An explicit JSON null is skipped up front. Other value kinds besides numbers and
            // strings also end in null.
            if (el.TryGetProperty(propName, out var val) && val.ValueKind != JsonValueKind.Null)
            {
                // TryGetInt32 fails for fractional values or values beyond the Int32 range. Such
                // numbers return null rather than being rounded.
                if (val.ValueKind == JsonValueKind.Number && val.TryGetInt32(out var i))
                    return i;
                if (val.ValueKind == JsonValueKind.String)
                {
                    // Only commas are removed, so "421,500" parses to 421500, but "421 500" fails
                    // because Trim clears spaces only at the ends.
                    if (int.TryParse(val.GetString()?.Replace(",", "").Trim(), out var si))
                        return si;
                }
            }
            return null;
        }


        /// <summary>
        /// Static and keyed case-insensitively, so "Db1" and "db1" share one entry across all
        /// service instances and threads.
        /// </summary>
        private static readonly ConcurrentDictionary<string, CachedCentralAccount> CentralAccountCache =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The negative lookahead skips "/Type /Pages" tree nodes, so each match marks a single
        /// page object rather than a page collection.
        /// </summary>
        private static readonly Regex PdfPageCountRegex = new(@"/Type\s*/Page\b(?!s)", RegexOptions.Compiled);

        private sealed class CachedCentralAccount
        {
            public int? AccountNo { get; set; }
            /// <summary>
            /// Defaults to true, so a cached account with no stored value for this flag allows
            /// Gemini processing.
            /// </summary>
            public bool DoGeminiProcess { get; set; } = true;
            public string? CompanyName { get; set; }
            /// <summary>
            /// Stored in UTC so the expiry does not depend on the server's local time zone.
            /// </summary>
            public DateTime ExpiresAtUtc { get; set; }
        }

        /// <summary>
        /// The discount is taken from the absolute gross and the result is clamped at zero, then a
        /// sign is applied. The result is negative when either qty or price is negative, including
        /// when both are. For example, qty -2, price 50 and discount 10 give a gross of 100, a net
        /// of 90 and a result of -90.00.
        /// </summary>
        internal static decimal SignedLineNet(decimal qty, decimal unitPrice, decimal discAmt)
        {
            var grossAmount = Math.Abs(qty * unitPrice);
            var netAmount = Math.Max(0m, grossAmount - Math.Abs(discAmt));
            var sign = (qty < 0m) || (unitPrice < 0m) ? -1m : 1m;
            // Rounding away from zero sends 10.005 to 10.01 and -10.005 to -10.01, so credits and
            // debits round symmetrically.
            return Math.Round(sign * netAmount, 2, MidpointRounding.AwayFromZero);
        }
    }
}
