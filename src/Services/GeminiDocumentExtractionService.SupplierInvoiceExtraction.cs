/*
 * Turns a supplier tax invoice file into a structured result by sending it, base64-encoded with a
 * fixed extraction prompt, to the Gemini generateContent endpoint and reading the JSON text of the
 * first candidate. The header fields are mapped first and a standard VAT rate is resolved from
 * them. Lines are then staged raw so the whole set can be compared with the header totals, which
 * decides whether printed line amounts are VAT-inclusive. Each line is converted into excluding,
 * VAT and including amounts, missing header totals are filled in, and small rounding gaps are
 * pushed onto one line. Failures come back as a result with Success false and an ErrorMessage
 * rather than as exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class GeminiDocumentExtractionService : IGeminiDocumentExtractionService
    {
        /// <summary>
        /// Returns a result object on every path. Only a fully parsed and reconciled response sets
        /// Success to true, and every early return carries an ErrorMessage instead.
        /// </summary>
        public async Task<GeminiSupplierInvoiceResult> ExtractSupplierInvoiceDataAsync(byte[] fileBytes, string fileName)
        {
            // The page count is taken before the empty-file check, so it is set on the result even
            // when extraction stops early.
            int pageCount = CountDocumentPages(fileBytes, fileName);
            // The 0.85 confidence is what a failed result reports. A successful parse replaces it
            // with the model's own value, or with 0.90 when the model gives none.
            var result = new GeminiSupplierInvoiceResult
            {
                Success = false,
                ConfidenceScore = 0.85m,
                PageCount = pageCount,
                TokenCount = 0,
                UsedGeminiAi = false
            };

            // An empty or null file is rejected before any API key lookup or HTTP call happens.
            if (fileBytes == null || fileBytes.Length == 0)
            {
                result.ErrorMessage = "Supplier invoice file is empty.";
                return result;
            }

            // The key and the model name are resolved for each call. The model name becomes part
            // of the request URL and is also recorded on the result.
            string apiKey = ResolveGeminiApiKey();
            string model = ResolveGeminiModel();

            // A missing key is a configuration problem and not an exception, so it is logged as a
            // warning and returned as a normal failed result.
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                result.ErrorMessage = "Gemini API key is not configured on the server (GEMINI_API_KEY).";
                _logger.LogWarning("Gemini API key is missing; cannot extract supplier invoice {FileName}.", fileName);
                return result;
            }

            try
            {
                // The MIME type comes from the file name only. It is sent with the base64 bytes so
                // the service can tell a PDF from an image.
                string mimeType = GetMimeType(fileName);
                string base64Data = Convert.ToBase64String(fileBytes);

                var requestPayload = new
                {
                    contents = new[]
                    {
                        new
                        {
                            parts = new object[]
                            {
                                new
                                {
                        // The prompt defines the JSON keys that the parsing code below reads by
                        // name. Renaming a key here without changing the matching GetStringProp or
                        // GetDecimalProp call leaves that field null.
                        text = @"You are an expert South African SARS Tax Invoice & Fleet Workshop Creditor extraction AI.
Analyze the attached Supplier Tax Invoice (PDF or Image) and extract both the invoice header and all line items.
Output pure, valid JSON matching this exact structure:
{
  ""supplier_name"": string or null (Registered trading/legal name of the supplier issuing the invoice),
  ""supplier_vat_no"": string or null (10-digit South African VAT number of the supplier, digits only if possible, e.g. ""4120289312""),
  ""supplier_reg_no"": string or null (Company registration number of the supplier),
  ""invoice_no"": string or null (Tax Invoice Number),
  ""invoice_date"": ""YYYY-MM-DD"" or null,
  ""due_date"": ""YYYY-MM-DD"" or null,
  ""order_no"": string or null (Customer Purchase Order / PO number referenced on invoice),
  ""jobcard_no"": number or null (Numeric Job Card / JC number if explicitly referenced, e.g. JC-1042 -> 1042),
  ""docket_no"": string or null (Delivery note, docket, or reference number),
  ""vehicle_reg_no"": string or null (Primary truck/horse registration number referenced, e.g. ""ABC123GP"" or ""LM45XYGP""),
  ""trailer_reg_no"": string or null (Trailer registration number if referenced),
  ""lines_price_basis"": ""EXCL"" | ""INCL"" (""INCL"" when line item amounts printed on the invoice are VAT-inclusive without an Excl line total column; ""EXCL"" when line item amounts printed on the invoice are excluding VAT),
  ""subtotal_excl"": number or null (Invoice subtotal excluding VAT in ZAR, if printed on invoice),
  ""vat_amount"": number or null (Total VAT amount in ZAR, if printed on invoice),
  ""total_incl"": number or null (Grand total payable including VAT in ZAR),
  ""vat_perc"": number or null (Standard VAT percentage, e.g. 15 when VAT applies or Tax Invoice shows a supplier VAT number / 15% VAT, or 0 for non-VAT/zero-rated),
  ""confidence"": number between 0.0 and 1.0,
  ""lines"": [
    {
      ""item_ref_no"": string or null (Part number, stock code, SKU, or item reference),
      ""description"": string (Clear line item description),
      ""qty"": number (Quantity, default 1; preserve negative sign if printed as negative, e.g. -1 for returns/credits/discounts),
      ""price_basis"": ""EXCL"" | ""INCL"" (""INCL"" if this line's printed price/total on the document includes VAT; ""EXCL"" if it excludes VAT),
      ""unit_price_excl"": number or null (Unit price excluding VAT if printed as Excl, else derived backwards from inclusive; preserve negative sign for credit/deduction/discount lines),
      ""unit_price_incl"": number or null (Unit price including VAT when printed as Inclusive; preserve negative sign for credit/deduction/discount lines),
      ""discount_amount"": number (Line discount monetary amount, default 0),
      ""discount_perc"": number (Line discount percentage, default 0),
      ""line_excl"": number or null (Line total excluding VAT after discount; negative for credit/deduction/return/discount lines),
      ""vat_perc"": number (15 for standard VAT, 0 for zero-rated/exempt),
      ""line_vat"": number or null (Line VAT amount; negative when line_excl/line_incl is negative and VAT applies),
      ""line_incl"": number or null (Line total including VAT; negative for credit/deduction/return/discount lines),
      ""category"": ""PART"" | ""LABOUR"" | ""SUBLET"" | ""CONSUMABLE"" | ""TYRE"",
      ""vehicle_reg_no"": string or null (Line-specific vehicle reg if different per line)
    }
  ]
}

Rules:
1. Extract the SUPPLIER's own name and VAT number (not the customer/buyer being billed).
2. Ensure monetary figures are clean numbers (no 'R' prefix or thousand-separator spaces/commas). Preserve negative signs ('-') for any negative quantities, negative unit prices, or negative line/header totals (including returns, core deposits/casings, credits, rebates, discounts, or amounts shown with a trailing '-' or in parentheses '(100.00)').
3. Carefully check whether line item amounts on the invoice are VAT-exclusive (""EXCL"") or VAT-inclusive (""INCL""):
   - If the line table only shows VAT-inclusive totals (or the sum of the line 'Amount'/'Total' column equals the Grand Total Incl rather than Subtotal Excl), set ""lines_price_basis"": ""INCL"" and each line's ""price_basis"": ""INCL"", put the exact printed line total into ""line_incl"", and NEVER copy the inclusive amount unadjusted into ""line_excl"" when VAT > 0. For 15% VAT, work backwards: line_excl = round(line_incl / 1.15, 2) and line_vat = round(line_incl - line_excl, 2).
   - If the line table shows VAT-exclusive amounts (standard commercial invoice), set ""lines_price_basis"": ""EXCL"" and ""price_basis"": ""EXCL"", and keep exact printed ""unit_price_excl"" and ""line_excl"".
4. Classify each line's category accurately: mechanical hours/callouts -> LABOUR, tyres/retreads/wheel alignment -> TYRE, oil/grease/coolant -> CONSUMABLE, outsourced repair -> SUBLET, spares/components -> PART.
5. Output valid JSON only, without markdown code fences or commentary."
                                },
                                new
                                {
                                    inlineData = new
                                    {
                                        mimeType = mimeType,
                                        data = base64Data
                                    }
                                }
                            }
                        }
                    },
                    generationConfig = new
                    {
                        responseMimeType = "application/json",
                        temperature = 0.1,
                        thinkingConfig = new
                        {
                            thinkingBudget = 1024
                        }
                    }
                };

                // The API key is passed as a query string parameter on the request URL, and the
                // model name is inserted into the path.
                string geminiUrl = GeminiApiBase + "/v1beta/models/" + model + ":generateContent?key=" + apiKey;
                var content = new StringContent(JsonSerializer.Serialize(requestPayload), Encoding.UTF8, "application/json");
                // Network exceptions are not handled here. They reach the outer catch and end up
                // in ErrorMessage.
                var response = await _httpClient.PostAsync(geminiUrl, content);
                // The body is read before the status check, so a non-success response can log the
                // service's error text.
                string responseString = await response.Content.ReadAsStringAsync();

                // A non-success status returns with UsedGeminiAi still false and no token counts
                // recorded.
                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogWarning("Gemini API returned error for supplier invoice {FileName}: {StatusCode} {Body}", fileName, response.StatusCode, responseString);
                    result.ErrorMessage = $"AI extraction service returned HTTP {(int)response.StatusCode}.";
                    return result;
                }

                // This parses the outer API envelope, not the extracted invoice. A body that is
                // not valid JSON throws into the catch block.
                using var doc = JsonDocument.Parse(responseString);
                var rootResponse = doc.RootElement;

                // Token usage is recorded as soon as the envelope parses, so a response whose
                // payload later fails to parse still reports its token usage and model.
                var (totalTokens, promptTokens, thoughtsTokens) = ExtractTokenUsage(rootResponse, 0);
                result.TokenCount = totalTokens;
                result.PromptTokens = promptTokens;
                result.OutputAndThinkingTokens = thoughtsTokens;
                result.ModelUsed = model;
                result.UsedGeminiAi = true;

                string? jsonPayload = null;
                // Only the first candidate and its first part are read. Any other candidates or
                // parts are ignored.
                if (rootResponse.TryGetProperty("candidates", out var candidates) && candidates.GetArrayLength() > 0)
                {
                    var firstCand = candidates[0];
                    if (firstCand.TryGetProperty("content", out var candContent) && candContent.TryGetProperty("parts", out var parts) && parts.GetArrayLength() > 0)
                    {
                        // GetProperty throws KeyNotFoundException when the first part has no text
                        // property. The outer catch then reports that as the failure.
                        jsonPayload = parts[0].GetProperty("text").GetString();
                    }
                }

                // This covers three cases: no candidates, an empty parts array, and blank text.
                // All of them are reported as a missing payload.
                if (string.IsNullOrWhiteSpace(jsonPayload))
                {
                    result.ErrorMessage = "No extraction payload returned by Gemini.";
                    return result;
                }

                // Markdown fences are stripped even though the prompt asks for bare JSON. The
                // seven characters removed match the length of the json fence marker, and a plain
                // fence or a trailing fence is removed separately.
                jsonPayload = jsonPayload.Trim();
                if (jsonPayload.StartsWith("```json", StringComparison.OrdinalIgnoreCase))
                {
                    jsonPayload = jsonPayload.Substring(7);
                }
                if (jsonPayload.StartsWith("```")) { jsonPayload = jsonPayload.Substring(3); }
                if (jsonPayload.EndsWith("```")) { jsonPayload = jsonPayload.Substring(0, jsonPayload.Length - 3); }
                jsonPayload = jsonPayload.Trim();

                // RawJson keeps the cleaned payload before it is parsed. If parsing fails in the
                // catch block, the property still holds the text that could not be read.
                result.RawJson = jsonPayload;
                using var innerDoc = JsonDocument.Parse(jsonPayload);
                var root = innerDoc.RootElement;

                result.SupplierName = GetStringProp(root, "supplier_name")?.Trim();
                // Spaces are removed from the VAT number, so a printed value split into groups
                // becomes one token.
                result.SupplierVatNo = GetStringProp(root, "supplier_vat_no")?.Replace(" ", "").Trim();
                result.SupplierRegNo = GetStringProp(root, "supplier_reg_no")?.Trim();
                result.InvoiceNo = GetStringProp(root, "invoice_no")?.Trim();
                result.InvoiceDate = GetDateProp(root, "invoice_date");
                result.DueDate = GetDateProp(root, "due_date");
                result.OrderNo = GetStringProp(root, "order_no")?.Trim();
                result.JobCardNo = GetIntProp(root, "jobcard_no");
                result.DocketNo = GetStringProp(root, "docket_no")?.Trim();
                result.VehicleRegNo = GetStringProp(root, "vehicle_reg_no")?.Trim();
                result.TrailerRegNo = GetStringProp(root, "trailer_reg_no")?.Trim();
                result.SubtotalExcl = GetDecimalProp(root, "subtotal_excl");
                result.VatAmount = GetDecimalProp(root, "vat_amount");
                result.TotalIncl = GetDecimalProp(root, "total_incl");
                result.VatPerc = GetDecimalProp(root, "vat_perc");
                // A printed confidence is used as given. The 0.90 fallback applies only when the
                // key is missing or unreadable.
                result.ConfidenceScore = GetDecimalProp(root, "confidence") ?? 0.90m;

                // An absent header basis becomes an empty string rather than null. Lines without
                // their own price_basis then fall back to this value, and neither EXCL nor INCL is
                // assumed.
                string linesPriceBasis = (GetStringProp(root, "lines_price_basis") ?? string.Empty).Trim().ToUpperInvariant();
                // The digit-only form of the VAT number is used only by the registration-number
                // rule in the rate chain below.
                string supplierVatDigitsOnly = new string((result.SupplierVatNo ?? string.Empty).Where(char.IsDigit).ToArray());
                // This is the rate assumed wherever a line or a derived total has no explicit VAT
                // percentage. The branches are tried in order: printed percentage, ratio of VAT to
                // subtotal, a gap between subtotal and total, a VAT registration number, and
                // finally zero.
                decimal resolveStandardVat;
                if (result.VatPerc.HasValue)
                {
                    resolveStandardVat = result.VatPerc.Value;
                }
                else if (Math.Abs(result.VatAmount ?? 0m) > 0m)
                {
                    if (Math.Abs(result.SubtotalExcl ?? 0m) > 0m)
                    {
                        // This derives the rate from the header figures. For example, a VAT of 150
                        // on a subtotal of 1000 gives 15. A VAT of 140 gives 14, which is within
                        // 1.5 of 15 and snaps to 15. A VAT of 100 gives 10 and is kept as 10.00.
                        decimal computed = Math.Abs(result.VatAmount!.Value) / Math.Abs(result.SubtotalExcl!.Value) * 100m;
                        resolveStandardVat = Math.Abs(computed - 15m) <= 1.5m ? 15m : Math.Round(computed, 2);
                    }
                    else
                    {
                        // A VAT amount without a subtotal cannot produce a ratio, so the standard
                        // 15 is assumed.
                        resolveStandardVat = 15m;
                    }
                }
                else if (result.SubtotalExcl.HasValue && result.TotalIncl.HasValue && Math.Abs(result.TotalIncl.Value - result.SubtotalExcl.Value) > 0.01m)
                {
                    // VAT-inclusive (or partially inclusive) header with no separate VAT amount printed. Default to 15% VAT.
                    resolveStandardVat = 15m;
                }
                else if (supplierVatDigitsOnly.Length >= 9 && result.VatAmount == null)
                {
                    resolveStandardVat = 15m;
                }
                else
                {
                    // With no VAT evidence at all, lines are treated as zero-rated unless they
                    // carry their own vat_perc.
                    resolveStandardVat = 0m;
                }
                // A printed header percentage is never overwritten. Only a missing one is filled
                // with the resolved rate.
                if (result.VatPerc == null)
                {
                    result.VatPerc = resolveStandardVat;
                }

                // Lines are collected into this tuple list first because the inclusive-header test
                // below needs every line's amount before any line can be converted.
                var rawLinesList = new List<(string? ItemRefNo, string Description, decimal Qty, decimal DiscountAmount, decimal DiscountPerc, decimal? UnitPriceExcl, decimal? UnitPriceIncl, decimal? LineExcl, decimal? LineVat, decimal? LineIncl, decimal VatPerc, string? Category, string? VehicleRegNo, string PriceBasis)>();
                if (root.TryGetProperty("lines", out var linesEl) && linesEl.ValueKind == JsonValueKind.Array)
                {
                    foreach (var ln in linesEl.EnumerateArray())
                    {
                        // A missing quantity and a zero quantity both become 1, so each later
                        // division by qty has a non-zero divisor.
                        decimal qty = GetDecimalProp(ln, "qty") ?? 1m;
                        if (qty == 0) qty = 1m;
                        // Discounts are stored as magnitudes. Their sign is applied again later,
                        // based on whether the line's resulting net amount is negative.
                        decimal discAmt = Math.Abs(GetDecimalProp(ln, "discount_amount") ?? 0m);
                        decimal discPerc = Math.Abs(GetDecimalProp(ln, "discount_perc") ?? 0m);
                        decimal? unitEx = GetDecimalProp(ln, "unit_price_excl");
                        decimal? unitInc = GetDecimalProp(ln, "unit_price_incl");
                        decimal? lineEx = GetDecimalProp(ln, "line_excl");
                        decimal? lineVat = GetDecimalProp(ln, "line_vat");
                        decimal? lineIn = GetDecimalProp(ln, "line_incl");
                        // A line with no vat_perc inherits the invoice-level rate resolved above,
                        // which can be zero.
                        decimal vatPerc = GetDecimalProp(ln, "vat_perc") ?? resolveStandardVat;
                        string priceBasis = (GetStringProp(ln, "price_basis") ?? linesPriceBasis).Trim().ToUpperInvariant();

                        // A line counts as a credit when any one of its quantity, unit prices or
                        // line totals is negative. This catches returns whose sign appears on only
                        // one of those fields.
                        bool hasCredit = qty < 0m ||
                                         (unitEx.HasValue && unitEx.Value < 0m) ||
                                         (unitInc.HasValue && unitInc.Value < 0m) ||
                                         (lineEx.HasValue && lineEx.Value < 0m) ||
                                         (lineIn.HasValue && lineIn.Value < 0m);

                        // Every positive total on a credit line is negated so the totals agree in
                        // sign. For example, qty -1 with line_excl 100 becomes line_excl -100.
                        // Unit prices are left as printed.
                        if (hasCredit)
                        {
                            if (lineEx.HasValue && lineEx.Value > 0m) lineEx = -lineEx.Value;
                            if (lineIn.HasValue && lineIn.Value > 0m) lineIn = -lineIn.Value;
                            if (lineVat.HasValue && lineVat.Value > 0m) lineVat = -lineVat.Value;
                        }

                        // A missing category, or any value outside the five allowed categories,
                        // falls back to PART.
                        string inferredCategory = (GetStringProp(ln, "category") ?? "PART").Trim().ToUpperInvariant();
                        if (inferredCategory != "PART" && inferredCategory != "LABOUR" && inferredCategory != "SUBLET" && inferredCategory != "CONSUMABLE" && inferredCategory != "TYRE")
                        {
                            inferredCategory = "PART";
                        }

                        rawLinesList.Add((
                            GetStringProp(ln, "item_ref_no")?.Trim(),
                            GetStringProp(ln, "description")?.Trim() ?? "Supplier Invoice Item",
                            qty,
                            discAmt,
                            discPerc,
                            unitEx,
                            unitInc,
                            lineEx,
                            lineVat,
                            lineIn,
                            vatPerc,
                            inferredCategory,
                            GetStringProp(ln, "vehicle_reg_no")?.Trim(),
                            priceBasis
                        ));
                    }
                }

                // When this flag is set, every line is treated as VAT-inclusive, whatever
                // price_basis the model gave for it.
                bool headerIsInclusive = false;
                // The test needs at least one line and a non-zero printed grand total, because the
                // line sum is compared against that total.
                if (rawLinesList.Count > 0 && result.TotalIncl != null && result.TotalIncl.Value != 0m)
                {
                    // The header counts as showing VAT only when a VAT amount is printed, or when
                    // total and subtotal differ by more than 0.50. Otherwise inclusive and
                    // exclusive amounts could not be told apart.
                    bool headerShowsVat = Math.Abs(result.VatAmount ?? 0m) > 0m ||
                                          (result.SubtotalExcl != null && Math.Abs(result.TotalIncl.Value - result.SubtotalExcl.Value) > 0.50m);

                    if (headerShowsVat)
                    {
                        decimal rawLinesTotalSign = 0m;
                        bool allLinesHaveValue = true;
                        foreach (var rl in rawLinesList)
                        {
                            decimal? val = rl.LineExcl;
                            // A line without line_excl falls back to its unit excluding price. If
                            // neither exists, the test stops, because a partial sum cannot be
                            // compared fairly.
                            if (!val.HasValue && rl.UnitPriceExcl.HasValue) val = SignedLineNet(rl.Qty, rl.UnitPriceExcl.Value, rl.DiscountAmount);
                            if (!val.HasValue) { allLinesHaveValue = false; break; }
                            rawLinesTotalSign += val.Value;
                        }

                        // The tolerance grows with the number of lines to allow for rounding on
                        // each line. Three lines give the floor of 0.10, and ten lines give 0.20.
                        decimal tolerance = Math.Max(0.10m, 0.02m * rawLinesList.Count);

                        decimal rawSubtotalRef;
                        if (result.SubtotalExcl != null)
                        {
                            rawSubtotalRef = result.SubtotalExcl.Value;
                        }
                        else
                        {
                            // When no subtotal is printed, the reference is the total minus the
                            // printed VAT. If VAT is absent too, this equals the total, so the
                            // far-from-exclusive test below cannot pass.
                            rawSubtotalRef = Math.Round(result.TotalIncl.Value - (result.VatAmount ?? 0m), 2);
                        }

                        if (allLinesHaveValue)
                        {
                            bool rawSumCloserToInclusive = Math.Abs(rawLinesTotalSign - result.TotalIncl.Value) <= tolerance;
                            bool rawSumFarFromExclusive = Math.Abs(rawLinesTotalSign - rawSubtotalRef) > 0.50m;
                            // The lines are judged inclusive only when their sum matches the grand
                            // total and also differs from the subtotal. For example, with a total
                            // of 1150, a subtotal of 1000 and lines summing to 1150, the flag is
                            // set. Lines summing to 1000 leave it unset.
                            if (rawSumCloserToInclusive && rawSumFarFromExclusive)
                            {
                                headerIsInclusive = true;
                            }
                        }
                    }
                }

                // These two flags record which conversion branches ran. Both can end up true, and
                // a mix makes the final basis fall back to the header's stated value.
                bool anyLineInclusive = false;
                bool anyLineExclusive = false;
                foreach (var (itemRefNo, description, qty, discountAmount, discountPerc, unitPriceExcl, unitPriceIncl, lineExcl, lineVat, lineIn, vatPerc, category, lineVehReg, priceBasis) in rawLinesList)
                {
                    decimal resolvedUnitExcl;
                    decimal resolvedDiscountPerc = discountPerc;
                    decimal finalUnitPriceForDisplay;
                    string lineBasis;

                    // A line is converted as inclusive when the header test said so, when its own
                    // basis is INCL, or when it has only inclusive amounts and no excluding ones.
                    bool lineIsInclusiveByBasis = headerIsInclusive ||
                                                  String.Equals(priceBasis, "INCL", StringComparison.OrdinalIgnoreCase) ||
                                                   (!lineExcl.HasValue && !unitPriceExcl.HasValue && (lineIn.HasValue || unitPriceIncl.HasValue));

                    if (lineIsInclusiveByBasis)
                    {
                        anyLineInclusive = true;
                        lineBasis = "INCL";

                        // With an inclusive header the printed line amounts already include VAT; a separate inclusive
                        // line total is only distrusted when it differs from them and exceeds the invoice total.
                        bool useLineExclAsInclusive = headerIsInclusive &&
                                                      (!lineIn.HasValue ||
                                                       (lineExcl.HasValue &&
                                                        Math.Abs(lineIn.Value - lineExcl.Value) > 0.05m &&
                                                        Math.Abs(lineIn.Value) > Math.Abs(result.TotalIncl ?? 0m)));

                        decimal resolvedLineIncl;
                        if (useLineExclAsInclusive)
                        {
                            // When the header is inclusive, the amount the model placed in
                            // line_excl is taken to be the printed inclusive total. The unit
                            // excluding price is the next fallback, and zero is used when neither
                            // exists.
                            resolvedLineIncl = lineExcl ?? (unitPriceExcl.HasValue ? SignedLineNet(qty, unitPriceExcl.Value, discountAmount) : 0m);
                        }
                        else
                        {
                            // Fallback order for the inclusive total is the printed inclusive
                            // total, then inclusive unit pricing, then the excluding total, then
                            // excluding unit pricing, and finally zero.
                            resolvedLineIncl = lineIn ??
                                               (unitPriceIncl.HasValue ? (decimal?)SignedLineNet(qty, unitPriceIncl.Value, discountAmount) : null) ??
                                               lineExcl ??
                                               (unitPriceExcl.HasValue ? SignedLineNet(qty, unitPriceExcl.Value, discountAmount) : decimal.Zero);
                        }
                        resolvedLineIncl = Math.Round(resolvedLineIncl, 2, MidpointRounding.AwayFromZero);

                        // resolvedUnitExcl holds the line's net total, not a unit price, because
                        // it is stored as LineExcl. For example, 115.00 at 15 percent gives 100.00
                        // net and 15.00 VAT. A zero rate makes net equal to inclusive.
                        resolvedUnitExcl = vatPerc > 0m ? Math.Round(resolvedLineIncl / (1m + vatPerc / 100m), 2, MidpointRounding.AwayFromZero) : resolvedLineIncl;
                        decimal resolvedLineVat = vatPerc > 0m ? Math.Round(resolvedLineIncl - resolvedUnitExcl, 2, MidpointRounding.AwayFromZero) : 0m;
                        // The stored discount magnitude takes the sign of the net amount, so
                        // credit lines add back a negative discount.
                        decimal displayDiscount = resolvedUnitExcl < 0m ? -Math.Abs(discountAmount) : Math.Abs(discountAmount);
                        // The display unit price is worked back from the net total before
                        // discount. For example, a net of 90 with a discount of 10 and qty 2 gives
                        // 50.00.
                        finalUnitPriceForDisplay = qty != 0m ? Math.Round((resolvedUnitExcl + displayDiscount) / qty, 2, MidpointRounding.AwayFromZero) : resolvedUnitExcl;
                        result.Lines.Add(new GeminiSupplierInvoiceLineDto
                        {
                            ItemRefNo = itemRefNo,
                            Description = description,
                            Qty = qty,
                            UnitPrice = finalUnitPriceForDisplay,
                            DiscountAmount = discountAmount,
                            DiscountPerc = resolvedDiscountPerc,
                            LineExcl = resolvedUnitExcl,
                            VatPerc = vatPerc,
                            LineVat = resolvedLineVat,
                            LineIncl = resolvedLineIncl,
                            Category = category,
                            VehicleRegNo = lineVehReg,
                            PriceBasis = lineBasis
                        });
                    }
                    else
                    {
                        // This flag is set before the recovery below, which can switch the line to
                        // INCL. In that case both flags end up true.
                        anyLineExclusive = true;
                        lineBasis = "EXCL";
                        // The printed excluding total is preferred. Excluding unit pricing comes
                        // next, and an inclusive total is converted back to net only when no
                        // excluding figure exists.
                        decimal? recoveredUnitExcl = lineExcl;
                        if (!recoveredUnitExcl.HasValue && unitPriceExcl.HasValue)
                        {
                            recoveredUnitExcl = SignedLineNet(qty, unitPriceExcl.Value, discountAmount);
                        }
                        else if (!recoveredUnitExcl.HasValue && lineIn.HasValue)
                        {
                            // A line recovered from its inclusive total is labelled INCL even
                            // though it came through the exclusive branch.
                            anyLineInclusive = true;
                            lineBasis = "INCL";
                            recoveredUnitExcl = vatPerc > 0m ? Math.Round(lineIn.Value / (1m + vatPerc / 100m), 2, MidpointRounding.AwayFromZero) : lineIn.Value;
                        }
                        // A line with no usable amount at all resolves to zero rather than failing
                        // the extraction.
                        resolvedUnitExcl = Math.Round(recoveredUnitExcl ?? decimal.Zero, 2, MidpointRounding.AwayFromZero);

                        decimal resolvedLineVat;
                        decimal resolvedLineIncl;

                        // A zero-rated or exempt line, or one with a negative rate, gets no VAT,
                        // and its inclusive total equals its net total.
                        if (vatPerc <= 0m)
                        {
                            resolvedLineVat = decimal.Zero;
                            resolvedLineIncl = resolvedUnitExcl;
                        }
                        else if (lineBasis == "INCL" && lineIn.HasValue)
                        {
                            resolvedLineIncl = Math.Round(lineIn.Value, 2, MidpointRounding.AwayFromZero);
                            resolvedLineVat = Math.Round(resolvedLineIncl - resolvedUnitExcl, 2, MidpointRounding.AwayFromZero);
                        }
                        else
                        {
                            // rawVatCalc is the rate applied to the net amount. Printed figures
                            // that agree with it within 0.05 are preferred over it.
                            decimal rawVatCalc = Math.Round(resolvedUnitExcl * (vatPerc / 100m), 2, MidpointRounding.AwayFromZero);

                            // A printed inclusive total is accepted only when it is no smaller in
                            // magnitude than the net and sits within 0.05 of net plus calculated
                            // VAT. For example, net 100.00 with a printed 115.03 keeps 115.03 and
                            // gives VAT 15.03.
                            if (lineIn.HasValue && Math.Abs(lineIn.Value) >= Math.Abs(resolvedUnitExcl) && Math.Abs(lineIn.Value - resolvedUnitExcl - rawVatCalc) <= 0.05m)
                            {
                                resolvedLineIncl = Math.Round(lineIn.Value, 2, MidpointRounding.AwayFromZero);
                                resolvedLineVat = Math.Round(resolvedLineIncl - resolvedUnitExcl, 2);
                            }
                            else if (lineVat.HasValue && Math.Abs(lineVat.Value - rawVatCalc) <= 0.05m)
                            {
                                resolvedLineVat = Math.Round(lineVat.Value, 2, MidpointRounding.AwayFromZero);
                                resolvedLineIncl = Math.Round(resolvedUnitExcl + resolvedLineVat, 2);
                            }
                            else
                            {
                                // When neither printed figure agrees, the calculated VAT is used
                                // and the inclusive total is derived from it.
                                resolvedLineVat = rawVatCalc;
                                resolvedLineIncl = Math.Round(resolvedUnitExcl + resolvedLineVat, 2);
                            }
                        }

                        decimal displayDiscount = resolvedUnitExcl < 0m ? -Math.Abs(discountAmount) : Math.Abs(discountAmount);
                        // An EXCL line with a printed unit price shows that price as printed. When
                        // qty and unit price are both negative, the unit price is shown positive
                        // so the line stays negative overall; for example, qty -1 with unit -50
                        // displays as 50. Other lines derive the unit price from the net total.
                        finalUnitPriceForDisplay = (lineBasis == "EXCL" && unitPriceExcl.HasValue)
                            ? ((qty < 0m && unitPriceExcl.Value < 0m) ? Math.Abs(unitPriceExcl.Value) : unitPriceExcl.Value)
                            : (qty != 0m ? Math.Round((resolvedUnitExcl + displayDiscount) / qty, 2, MidpointRounding.AwayFromZero) : resolvedUnitExcl);

                        result.Lines.Add(new GeminiSupplierInvoiceLineDto
                        {
                            ItemRefNo = itemRefNo,
                            Description = description,
                            Qty = qty,
                            UnitPrice = finalUnitPriceForDisplay,
                            DiscountAmount = discountAmount,
                            DiscountPerc = resolvedDiscountPerc,
                            LineExcl = resolvedUnitExcl,
                            VatPerc = vatPerc,
                            LineVat = resolvedLineVat,
                            LineIncl = resolvedLineIncl,
                            Category = category,
                            VehicleRegNo = lineVehReg,
                            PriceBasis = lineBasis
                        });
                    }
                }

                // The basis is INCL only when every converted line was inclusive. Mixed or
                // exclusive results fall back to the header's stated lines_price_basis.
                result.LinesPriceBasis = anyLineInclusive && !anyLineExclusive ? "INCL" : (linesPriceBasis == "INCL" ? "INCL" : "EXCL");

                // The sums are taken from the converted DTOs. They serve as the fallback header
                // totals and as the reference for the rounding adjustment at the end.
                decimal sumLinesExcl = 0m;
                decimal sumLinesVat = 0m;
                decimal sumLinesIncl = 0m;
                foreach (var ln in result.Lines)
                {
                    sumLinesExcl += ln.LineExcl;
                    sumLinesVat += ln.LineVat;
                    sumLinesIncl += ln.LineIncl;
                }

                // Only a grand total is printed here. The subtotal is derived from printed VAT,
                // from line groups, or from the standard rate.
                if (result.TotalIncl != null && result.SubtotalExcl == null)
                {
                    if (result.VatAmount != null)
                    {
                        result.SubtotalExcl = Math.Round(result.TotalIncl.Value - result.VatAmount.Value, 2);
                    }
                    else if (result.Lines.Count > 0)
                    {
                        // The subtotal is rebuilt one VAT rate at a time. For example, lines of
                        // 115 at 15 percent and 50 at 0 percent give 100 + 50 = 150.
                        var grouped = result.Lines.GroupBy(l => l.VatPerc);
                        decimal computedCombinedSubtotal = 0m;
                        foreach (var g in grouped)
                        {
                            decimal gInclSum = g.Sum(l => l.LineIncl);
                            computedCombinedSubtotal += g.Key > 0m ? Math.Round(gInclSum / (1m + g.Key / 100m), 2, MidpointRounding.AwayFromZero) : gInclSum;
                        }

                        // The grouped subtotal is used only when the lines' inclusive sum matches
                        // the printed total within 0.05. Otherwise the standard rate is applied to
                        // the total as a whole.
                        if (Math.Abs(sumLinesIncl - result.TotalIncl.Value) <= 0.05m)
                        {
                            result.SubtotalExcl = computedCombinedSubtotal;
                            result.VatAmount = Math.Round(result.TotalIncl.Value - result.SubtotalExcl.Value, 2);
                        }
                        else if (resolveStandardVat > 0m)
                        {
                            // This backs the subtotal out of the total at the standard rate. For
                            // example, a total of 1150 at 15 percent gives a subtotal of 1000.00
                            // and VAT of 150.00.
                            result.SubtotalExcl = Math.Round(result.TotalIncl.Value / (1m + resolveStandardVat / 100m), 2, MidpointRounding.AwayFromZero);
                            result.VatAmount = Math.Round(result.TotalIncl.Value - result.SubtotalExcl.Value, 2);
                        }
                        else
                        {
                            // With no VAT rate resolved, the whole total is treated as the
                            // subtotal and the VAT is zero.
                            result.SubtotalExcl = result.TotalIncl.Value;
                            result.VatAmount = 0m;
                        }
                    }
                    else
                    {
                        if (resolveStandardVat > 0m)
                        {
                            result.SubtotalExcl = Math.Round(result.TotalIncl.Value / (1m + resolveStandardVat / 100m), 2, MidpointRounding.AwayFromZero);
                            result.VatAmount = Math.Round(result.TotalIncl.Value - result.SubtotalExcl.Value, 2);
                        }
                        else
                        {
                            result.SubtotalExcl = result.TotalIncl.Value;
                            result.VatAmount = 0m;
                        }
                    }
                }
                else if (result.SubtotalExcl != null && result.TotalIncl == null)
                {
                    // Only a missing VAT is estimated from the subtotal, and a printed VAT is
                    // kept. The total is then always subtotal plus VAT.
                    if (result.VatAmount == null)
                    {
                        decimal resolvedVat = resolveStandardVat;
                        if (resolvedVat <= 0m)
                        {
                            result.VatAmount = 0m;
                        }
                        else
                        {
                            decimal estVat = Math.Round(result.SubtotalExcl.Value * (resolvedVat / 100m), 2, MidpointRounding.AwayFromZero);
                            result.VatAmount = estVat;
                        }
                    }
                    result.TotalIncl = Math.Round(result.SubtotalExcl.Value + result.VatAmount.Value, 2);
                }
                else if (result.SubtotalExcl != null && result.TotalIncl != null && result.VatAmount == null)
                {
                    // With both totals printed and VAT missing, the VAT is the difference between
                    // the total and the subtotal.
                    result.VatAmount = Math.Round(result.TotalIncl.Value - result.SubtotalExcl.Value, 2);
                }
                else if (result.SubtotalExcl == null && result.TotalIncl == null && result.Lines.Count > 0)
                {
                    // With no header totals at all, the line sums are used, but a printed VAT
                    // amount is kept in place of the summed line VAT.
                    result.SubtotalExcl = sumLinesExcl;
                    result.VatAmount = result.VatAmount ?? sumLinesVat;
                    result.TotalIncl = sumLinesIncl;
                }

                // This step runs only when all three header figures exist. A small gap between
                // total and subtotal plus VAT is then closed by adjusting the figure that was not
                // the basis of the line amounts.
                if (result.SubtotalExcl != null && result.VatAmount != null && result.TotalIncl != null)
                {
                    decimal diff = Math.Round(result.TotalIncl.Value - (result.SubtotalExcl.Value + result.VatAmount.Value), 2);
                    // Exact matches and large gaps are left unchanged. The allowed gap is the
                    // larger of 0.10 and 0.03 per line, so ten lines allow 0.30.
                    if (diff != 0m && Math.Abs(diff) <= Math.Max(0.10m, 0.03m * Math.Max(1, result.Lines.Count)))
                    {
                        // For inclusive invoices the grand total is trusted and the subtotal
                        // moves. For exclusive invoices the subtotal is trusted and the total
                        // moves.
                        if (result.LinesPriceBasis == "INCL")
                        {
                            result.SubtotalExcl = Math.Round(result.TotalIncl.Value - result.VatAmount.Value, 2);
                        }
                        else
                        {
                            result.TotalIncl = Math.Round(result.SubtotalExcl.Value + result.VatAmount.Value, 2);
                        }
                    }
                }

                if (result.Lines.Count > 0 && result.SubtotalExcl != null && result.VatAmount != null && result.TotalIncl != null)
                {
                    // The allowed adjustment grows by 0.03 per line, with a floor of 0.05. Larger
                    // differences are left visible rather than absorbed.
                    decimal targetPad = Math.Max(0.05m, 0.03m * result.Lines.Count);
                    decimal remExcl = Math.Round(result.SubtotalExcl.Value - sumLinesExcl, 2);
                    decimal remVat = Math.Round(result.VatAmount.Value - sumLinesVat, 2);
                    decimal remIncl = Math.Round(result.TotalIncl.Value - sumLinesIncl, 2);

                    // The rounding difference goes to the standard-rated line with the largest
                    // inclusive magnitude, among lines whose net exceeds 0.10, where a cent
                    // matters least.
                    var firstStandardVatLine = result.Lines
                        .Where(l => l.VatPerc > 0m && Math.Abs(l.LineExcl) > 0.10m)
                        .OrderByDescending(l => Math.Abs(l.LineIncl))
                        .FirstOrDefault();

                    if (firstStandardVatLine != null)
                    {
                        // This case covers an inclusive total that already matches while the net
                        // and VAT split is off by a few cents. The net is shifted, VAT is
                        // recomputed as inclusive minus net, and an INCL line also has its display
                        // unit price recalculated.
                        if (Math.Abs(remIncl) <= 0.02m && (remExcl != 0m || remVat != 0m) && Math.Abs(remExcl) <= targetPad && Math.Abs(remVat) <= targetPad)
                        {
                            firstStandardVatLine.LineIncl = Math.Round(firstStandardVatLine.LineIncl + remIncl, 2);
                            firstStandardVatLine.LineExcl = Math.Round(firstStandardVatLine.LineExcl + remExcl, 2);
                            firstStandardVatLine.LineVat = Math.Round(firstStandardVatLine.LineIncl - firstStandardVatLine.LineExcl, 2);
                            if (firstStandardVatLine.PriceBasis == "INCL")
                            {
                                decimal disc = firstStandardVatLine.LineExcl < 0m ? -Math.Abs(firstStandardVatLine.DiscountAmount) : Math.Abs(firstStandardVatLine.DiscountAmount);
                                firstStandardVatLine.UnitPrice = firstStandardVatLine.Qty != 0m ? Math.Round((firstStandardVatLine.LineExcl + disc) / firstStandardVatLine.Qty, 2, MidpointRounding.AwayFromZero) : firstStandardVatLine.LineExcl;
                            }
                        }
                        else if (Math.Abs(remExcl) <= 0.02m && remVat != 0m && Math.Abs(remVat) <= targetPad && Math.Abs(remIncl - remVat) <= 0.02m)
                        {
                            firstStandardVatLine.LineVat = Math.Round(firstStandardVatLine.LineVat + remVat, 2);
                            firstStandardVatLine.LineIncl = Math.Round(firstStandardVatLine.LineExcl + firstStandardVatLine.LineVat, 2);
                        }
                    }
                }

                // Success is set only here, after every parsing and reconciliation step has
                // completed without throwing.
                result.Success = true;
                return result;
            }
            catch (Exception ex)
            {
                // Any exception after the key check is caught here, including HTTP failures,
                // malformed JSON and missing properties. Its message is appended to the error text
                // and partially filled fields remain on the result.
                _logger.LogError(ex, "Error during Gemini supplier invoice extraction for {FileName}.", fileName);
                result.ErrorMessage = "Failed to extract supplier invoice: " + ex.Message;
                return result;
            }
        }
    }
}
