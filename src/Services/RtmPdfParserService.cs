/*
 * Reads an uploaded report layout (.rtm), PDF or plain-text file and returns a
 * ParsedTemplateResult listing the field names found in it, a suggested target field for each, a
 * guessed document type and, for PDF and text input, a ready-made HTML template. ParseFile buffers
 * the upload and hands the bytes to ParseRtm, ParsePdf or ParseGenericText by file extension. Each
 * parser collects ExtractedFieldDto entries, dropping any raw name already seen regardless of
 * case, and maps each name through FieldMappingDictionary or, failing that, the substring rules in
 * MatchBestDbField. InferTypeFromText then picks the document type, and GenerateSynthesizedHtml
 * turns that type into one of three fixed HTML templates whose {{...}} placeholders share names
 * with the mapping targets. The only shared state is the static read-only alias dictionary, so
 * each call works purely on its own locals.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace Talnomex.Dashboard.Backend.Services
{
    /// <summary>
    /// Parses RTM report layouts and PDF documents to extract database fields and synthesize HTML templates.
    /// </summary>
    public class RtmPdfParserService
    {
        /// <summary>
        /// Alias table from raw layout or PDF names to target field names, such as DocumentNo or
        /// VehicleReg. The comparer ignores case, but a lookup does not normalise the key, so
        /// underscore and no-underscore spellings are listed separately. "doc_no" hits DOC_NO and
        /// gives DocumentNo, while "Doc No" (with a space) misses, and its caller then falls back
        /// to MatchBestDbField. The targets use the same names as the {{...}} placeholders in the
        /// generated templates.
        /// </summary>
        private static readonly Dictionary<string, string> FieldMappingDictionary = new(StringComparer.OrdinalIgnoreCase)
        {
            // DEBTOR / CLIENT
            { "DEB_NAME", "DebName" }, { "DEBNAME", "DebName" }, { "CLIENT_NAME", "DebName" }, { "CLIENTNAME", "DebName" },
            { "DEB_CODE", "DebCode" }, { "DEBCODE", "DebCode" },
            { "ACCOUNT_NO", "AccountNo" }, { "ACCOUNTNO", "AccountNo" }, { "ACC_NO", "AccountNo" }, { "ACCNO", "AccountNo" }, { "BUL_CODE", "AccountNo" }, { "BULCODE", "AccountNo" },
            { "CUSTOMER_VAT", "CustomerVatNo" }, { "CUSTOMER_VAT_NO", "CustomerVatNo" }, { "DEB_VAT", "CustomerVatNo" }, { "DEBVAT", "CustomerVatNo" },
            { "VENDOR_NO", "VendorNo" }, { "VENDORNO", "VendorNo" }, { "VENDOR_REF", "VendorNo" },

            // INVOICE & DOCUMENT
            { "DOCUMENT_NO", "DocumentNo" }, { "DOCUMENTNO", "DocumentNo" }, { "DOC_NO", "DocumentNo" }, { "DOCNO", "DocumentNo" }, { "INVOICE_NO", "DocumentNo" }, { "INVOICENO", "DocumentNo" }, { "TAX_INVOICE", "DocumentNo" },
            { "DOC_DATE", "DocDate" }, { "DOCDATE", "DocDate" }, { "INVOICE_DATE", "DocDate" }, { "INVOICEDATE", "DocDate" },
            { "BARCODE", "Barcode" }, { "BAR_CODE", "Barcode" }, { "DOC_BARCODE", "Barcode" },

            // LOADCON & ROUTING
            { "LOAD_CONFIRMATION", "LoadConfirmationNo" }, { "LOADCONFIRMATION", "LoadConfirmationNo" }, { "LOAD_CONF", "LoadConfirmationNo" }, { "LOADCONF", "LoadConfirmationNo" }, { "CONFIRMATION_NO", "LoadConfirmationNo" },
            { "CLIENT_REF", "ClientRef" }, { "CLIENTREF", "ClientRef" }, { "CLIENT_REFERENCE", "ClientRef" }, { "ORDER_NO", "ClientRef" }, { "ORDERNO", "ClientRef" },
            { "DOCKET_NO", "DocketNo" }, { "DOCKETNO", "DocketNo" },
            { "REGISTRATION_NO", "VehicleReg" }, { "REGISTRATIONNO", "VehicleReg" }, { "REG_NO", "VehicleReg" }, { "REGNO", "VehicleReg" }, { "VEHICLE_REG", "VehicleReg" }, { "FLEETNO", "VehicleReg" }, { "REG", "VehicleReg" },
            { "ODO_READING", "OdoReading" }, { "ODOREADING", "OdoReading" }, { "ODOMETER", "OdoReading" }, { "ODO", "OdoReading" },
            
            { "LOADING", "LoadingPoint" }, { "LOADINGPOINT", "LoadingPoint" }, { "LOADING_POINT", "LoadingPoint" }, { "INVLOADING", "LoadingPoint" },
            { "OFFLOADING", "OffloadingPoint" }, { "OFFLOADINGPOINT", "OffloadingPoint" }, { "OFFLOADING_POINT", "OffloadingPoint" }, { "INVOFFLOADING", "OffloadingPoint" },
            
            { "COMMODITY", "Commodity" }, { "COMMODITY_NAME", "Commodity" },
            
            { "LOADING_DATE", "LoadingDate" }, { "LOADINGDATE", "LoadingDate" }, { "LOAD_DATE", "LoadingDate" },
            { "OFFLOADING_DATE", "OffloadingDate" }, { "OFFLOADINGDATE", "OffloadingDate" }, { "OFFLOAD_DATE", "OffloadingDate" },
            
            { "LOADING_WAYBILL", "LoadingWaybill" }, { "LOADINGWAYBILL", "LoadingWaybill" }, { "LOAD_WAYBILL", "LoadingWaybill" },
            { "OFFLOADING_WAYBILL", "OffloadingWaybill" }, { "OFFLOADINGWAYBILL", "OffloadingWaybill" }, { "OFFLOAD_WAYBILL", "OffloadingWaybill" },

            { "QTY", "QtyTons" }, { "QUANTITY", "QtyTons" }, { "TONS", "QtyTons" }, { "AVGTONS", "QtyTons" }, { "WEIGHT", "QtyTons" },
            { "UNIT_PRICE", "UnitPrice" }, { "UNITPRICE", "UnitPrice" }, { "RATE", "UnitPrice" }, { "COSTPRICE", "UnitPrice" },
            { "LINE_TAX", "LineTax" }, { "LINETAX", "LineTax" },
            { "PRICE_EXCL", "PriceExcl" }, { "PRICEEXCL", "PriceExcl" }, { "LINE_EXCL", "PriceExcl" }, { "EXCL_PRICE", "PriceExcl" },

            // CONTRACT & RATES
            { "CONTRACTNO", "ContractNo" }, { "CONTRACT_NO", "ContractNo" }, { "CONTRACTNAME", "ContractName" }, { "CONTRACT_NAME", "ContractName" },
            { "SUBPRICE", "SubPrice" }, { "SUB_PRICE", "SubPrice" }, { "DEDPRICE", "DedPrice" }, { "SPEPRICE", "SpePrice" }, { "KMSPRICE", "KmsPrice" }, { "TOLLPRICE", "TollPrice" },
            
            // TRIPSHEET & FUEL
            { "DISTANCE", "DistanceKm" }, { "DISTANCE_KM", "DistanceKm" }, { "DRIVER", "DriverName" },
            { "LITERS", "FuelLiters" }, { "PUMPPRICE", "FuelRate" },

            // TOTALS & BANKING
            { "SUBTOTAL", "Subtotal" }, { "SUB_TOTAL", "Subtotal" }, { "DISCOUNT", "DiscountPercent" }, { "DISCOUNT_PERCENT", "DiscountPercent" },
            { "AMOUNT_EXCL_TAX", "AmountExclTax" }, { "AMOUNTEXCLTAX", "AmountExclTax" }, { "TOTAL_EXCL", "AmountExclTax" },
            { "VAT", "VatAmount" }, { "VAT_AMOUNT", "VatAmount" }, { "VAT_15", "VatAmount" },
            { "TOTAL", "TotalAmount" }, { "TOTAL_AMOUNT", "TotalAmount" }, { "GRANDTOTAL", "TotalAmount" }, { "GRAND_TOTAL", "TotalAmount" },
            { "BANK_NAME", "BankDetails" }, { "BANK_ACC", "BankDetails" }, { "BANK_CODE", "BankDetails" }, { "BANKING_DETAILS", "BankDetails" },
            { "COMPANY_NAME", "CompanyName" }, { "COMPANY_REG", "CompanyRegNo" }, { "COMPANY_VAT", "CompanyVatNo" }
        };

        /// <summary>
        /// Entry point for an upload. It reads the whole stream into memory from its current
        /// position, then routes by extension. A missing or unknown extension is treated as UTF-8
        /// text, so a .txt, .html or extensionless file all go to ParseGenericText.
        /// </summary>
        public ParsedTemplateResult ParseFile(string fileName, Stream fileStream)
        {
            // Lower-casing lets ".PDF" and ".Rtm" match the comparisons below. Path.GetExtension
            // gives "" for a name without a dot, and the null-coalescing also covers a null file
            // name.
            var ext = Path.GetExtension(fileName)?.ToLowerInvariant() ?? "";
            // The parsers take a byte array, and the input stream may not be seekable or may be
            // read only once, so it is copied fully here. Memory use grows with the file size.
            using var ms = new MemoryStream();
            fileStream.CopyTo(ms);
            var bytes = ms.ToArray();

            if (ext == ".rtm")
            {
                return ParseRtm(fileName, bytes);
            }
            else if (ext == ".pdf")
            {
                return ParsePdf(fileName, bytes);
            }
            else
            {
                // Only here is the content decoded up front. The RTM and PDF parsers receive raw
                // bytes because they also scan non-text content.
                string content = Encoding.UTF8.GetString(bytes);
                return ParseGenericText(fileName, content);
            }
        }

        /// <summary>
        /// Builds the field list for a report layout in two passes. The first is a line-by-line
        /// pass that runs only when the bytes look like a text-form layout. The second is a token
        /// scan over the printable bytes that always runs. Both passes share one list and skip a
        /// raw name already present, ignoring case, so the first sighting of a name fixes its
        /// section and component type. No HTML is produced on this path; GeneratedHtml is left as
        /// ParsedTemplateResult sets it.
        /// </summary>
        public ParsedTemplateResult ParseRtm(string fileName, byte[] bytes)
        {
            // The same text feeds the text-form test, the line loop and the later type inference,
            // so a binary layout still contributes whatever bytes decode to matching words.
            string rtmText = Encoding.UTF8.GetString(bytes);
            // Requires the literal "object " plus at least one of the listed component or report
            // names, all case-sensitive. When the test fails, the line pass is skipped and only
            // the token scan below fills the list.
            bool isTextForm = rtmText.Contains("object ") && (rtmText.Contains("ppReport") || rtmText.Contains("TppDBText") || rtmText.Contains("TppLabel") || rtmText.Contains("TppBand"));

            // The suggested name is the file name without its extension, with underscores turned
            // into spaces. For example, "Fleet_Invoice.rtm" becomes "Fleet Invoice".
            var result = new ParsedTemplateResult
            {
                FileName = fileName,
                FileType = "RTM",
                SuggestedName = Path.GetFileNameWithoutExtension(fileName).Replace("_", " ")
            };

            // The extracted field list is shared by the line pass and the token scan, and it
            // becomes result.ExtractedFields.
            var extractedFields = new List<ExtractedFieldDto>();
            // Holds caption texts in discovery order. The texts feed type inference and, capped at
            // 25, the StaticLabels result.
            var staticCaptions = new List<string>();

            if (isTextForm)
            {
                // Separators are tried in array order at each position, so "\r\n" is consumed as
                // one break rather than as "\r" then "\n". CRLF, CR-only and LF-only files
                // therefore yield the same lines without empty extras.
                var lines = rtmText.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
                // Lines before any band object are tagged "Header". Afterwards the section stays
                // at the last band seen until another band object appears. It is not reset at a
                // closing "end", so a later object outside a band keeps the previous band's
                // section.
                string currentSection = "Header";

                // Each line is tested by three independent patterns, for a data-field assignment,
                // a caption and an object header. A single line can therefore add up to three
                // entries.
                foreach (var line in lines)
                {
                    var trimmed = line.Trim();

                    // Only object lines whose text names one of the five band kinds change the
                    // section. Any other object line leaves the current section as it is.
                    if (trimmed.StartsWith("object ", StringComparison.OrdinalIgnoreCase))
                    {
                        // The section switch runs before the field extraction on the same line, so
                        // anything matched on a band's own object line is already tagged with that
                        // band.
                        if (trimmed.Contains("ppHeaderBand", StringComparison.OrdinalIgnoreCase)) currentSection = "Header";
                        else if (trimmed.Contains("ppDetailBand", StringComparison.OrdinalIgnoreCase)) currentSection = "Detail (Items)";
                        else if (trimmed.Contains("ppSummaryBand", StringComparison.OrdinalIgnoreCase)) currentSection = "Summary";
                        else if (trimmed.Contains("ppFooterBand", StringComparison.OrdinalIgnoreCase)) currentSection = "Footer";
                        else if (trimmed.Contains("ppTitleBand", StringComparison.OrdinalIgnoreCase)) currentSection = "Title";
                    }

                    // 1. DataField
                    var dataFieldMatch = Regex.Match(trimmed, @"(?:DataField|FieldName|Field)\s*=\s*'([^']+)'", RegexOptions.IgnoreCase);
                    // The pattern takes the first quoted value after DataField=, FieldName= or
                    // Field= on the line. For example, "DataField = 'DOC_NO'" yields DOC_NO, and
                    // the dictionary then maps it to DocumentNo.
                    if (dataFieldMatch.Success)
                    {
                        var dataField = dataFieldMatch.Groups[1].Value.Trim();
                        // Empty values are dropped, and a name already listed under any component
                        // type, compared without case, is not added again.
                        if (!string.IsNullOrWhiteSpace(dataField) && !extractedFields.Any(f => f.RawFieldName.Equals(dataField, StringComparison.OrdinalIgnoreCase)))
                        {
                            // An exact dictionary alias wins first; otherwise the substring rules
                            // decide. For example, "INV_DOCNO" misses the dictionary, normalises
                            // to INVDOCNO, contains DOCNO and so maps to DocumentNo.
                            string mappedField = FieldMappingDictionary.TryGetValue(dataField, out var mapped) ? mapped : MatchBestDbField(dataField);
                            extractedFields.Add(new ExtractedFieldDto
                            {
                                RawFieldName = dataField,
                                ComponentType = "TppDBText",
                                Section = currentSection,
                                SuggestedDbField = mappedField,
                                Description = $"Database field '{dataField}' ({currentSection})"
                            });
                        }
                    }

                    // 2. Caption / Text
                    var captionMatch = Regex.Match(trimmed, @"(?:Caption|Text)\s*=\s*'([^']+)'", RegexOptions.IgnoreCase);
                    // Caption= and Text= values are treated as static report text. They can still
                    // produce a field entry, because label text such as "Invoice No" often names
                    // the value beside it.
                    if (captionMatch.Success)
                    {
                        var caption = captionMatch.Groups[1].Value.Trim();
                        // Single-character captions and those starting with "pp" in any case are
                        // dropped.
                        if (caption.Length > 1 && !caption.StartsWith("pp", StringComparison.OrdinalIgnoreCase))
                        {
                            // The caption list removes duplicates with exact, case-sensitive
                            // matching, while the field list below ignores case. So "Total" and
                            // "TOTAL" both appear as labels, but only the first becomes a field.
                            if (!staticCaptions.Contains(caption))
                            {
                                staticCaptions.Add(caption);
                            }
                            if (!extractedFields.Any(f => f.RawFieldName.Equals(caption, StringComparison.OrdinalIgnoreCase)))
                            {
                                // The dictionary is tried on the raw caption, so spaced labels
                                // usually fall through. For example, "Invoice No" normalises to
                                // INVOICENO and maps to DocumentNo.
                                string mappedField = FieldMappingDictionary.TryGetValue(caption, out var mapped) ? mapped : MatchBestDbField(caption);
                                extractedFields.Add(new ExtractedFieldDto
                                {
                                    RawFieldName = caption,
                                    ComponentType = "TppLabel / Caption",
                                    Section = currentSection,
                                    SuggestedDbField = mappedField,
                                    Description = $"Report text label '{caption}' ({currentSection})"
                                });
                            }
                        }
                    }

                    // 3. Component objects
                    var objMatch = Regex.Match(trimmed, @"object\s+([A-Za-z0-9_]+)\s*:\s*([A-Za-z0-9_]+)", RegexOptions.IgnoreCase);
                    // Takes the object name and its type from headers like "object DBText1:
                    // TppDBText". Only the first such header on a line is read.
                    if (objMatch.Success)
                    {
                        var objName = objMatch.Groups[1].Value.Trim();
                        var compType = objMatch.Groups[2].Value.Trim();
                        // Band and report objects are containers rather than fields, so names with
                        // those prefixes are skipped, as is any name already listed.
                        if (!objName.StartsWith("ppReport", StringComparison.OrdinalIgnoreCase) &&
                            !objName.StartsWith("ppHeader", StringComparison.OrdinalIgnoreCase) &&
                            !objName.StartsWith("ppDetail", StringComparison.OrdinalIgnoreCase) &&
                            !objName.StartsWith("ppFooter", StringComparison.OrdinalIgnoreCase) &&
                            !objName.StartsWith("ppSummary", StringComparison.OrdinalIgnoreCase) &&
                            !objName.StartsWith("ppTitle", StringComparison.OrdinalIgnoreCase) &&
                            !extractedFields.Any(f => f.RawFieldName.Equals(objName, StringComparison.OrdinalIgnoreCase)))
                        {
                            // Component names go straight to the substring rules, with no
                            // dictionary lookup. For example, "DBText1" matches no rule and
                            // becomes CustomText, while "lblVehicleReg" contains REG and becomes
                            // VehicleReg.
                            string mappedField = MatchBestDbField(objName);
                            extractedFields.Add(new ExtractedFieldDto
                            {
                                RawFieldName = objName,
                                ComponentType = compType,
                                Section = currentSection,
                                SuggestedDbField = mappedField,
                                Description = $"Report component '{objName}' ({compType})"
                            });
                        }
                    }
                }
            }

            // Binary stream scan fallback / augmentation
            string asciiStream = Encoding.ASCII.GetString(bytes.Select(b => (byte)(b < 32 || b > 126 ? 32 : b)).ToArray());
            // Every byte below 32 or above 126 becomes a space before the ASCII decode, so binary
            // content only splits words and adds no characters. The pattern takes runs of 3 to 35
            // word characters. A longer run is cut into consecutive matches, so a 40-character run
            // gives a 35-character token and then a 5-character one.
            var wordMatches = Regex.Matches(asciiStream, @"[A-Za-z0-9_]{3,35}");
            
            foreach (Match m in wordMatches)
            {
                string word = m.Value;
                // Tokens are filtered by IsRelevantReportToken and dropped when already present,
                // so in a text-form file most names found by the line pass are not re-added here.
                if (IsRelevantReportToken(word) && !extractedFields.Any(f => f.RawFieldName.Equals(word, StringComparison.OrdinalIgnoreCase)))
                {
                    // For example, a stray "DOC_BARCODE" in the byte stream is a direct dictionary
                    // hit and maps to Barcode.
                    string mappedField = FieldMappingDictionary.TryGetValue(word, out var mapped) ? mapped : MatchBestDbField(word);
                    extractedFields.Add(new ExtractedFieldDto
                    {
                        RawFieldName = word,
                        ComponentType = "Extracted Token",
                        Section = "Layout Token",
                        SuggestedDbField = mappedField,
                        Description = $"Token '{word}' extracted from stream"
                    });
                }
            }

            // InferTypeFromText compares against upper-case literals, so the combined text is
            // upper-cased here. The whole decoded file is included, not just the captions, which
            // means property names and values elsewhere in the layout also count.
            string combinedText = (rtmText + " " + string.Join(" ", staticCaptions)).ToUpperInvariant();
            // The inferred type is one of the fixed codes from InferTypeFromText. INVOICE is the
            // default when nothing matches.
            result.SuggestedType = InferTypeFromText(combinedText);
            result.ExtractedFields = extractedFields;
            // Keeps the first 25 distinct captions in the order they were found. The extracted
            // field list is not capped.
            result.StaticLabels = staticCaptions.Take(25).ToList();
            // The count covers every entry from both passes, including components and stream
            // tokens, not only data fields.
            result.RawContentSummary = $"Extracted {extractedFields.Count} database fields, captions, and components from RTM file.";

            return result;
        }

        /// <summary>
        /// Builds the field list for a PDF from the text that ExtractPdfUncompressedText recovers.
        /// Four passes run in a fixed order: form-field names, text-show strings, "label: value"
        /// pairs, then dictionary aliases found anywhere. Every pass skips a raw name already
        /// present, ignoring case, so an earlier pass decides the component type and suggested
        /// field for a name. The result also carries a fixed HTML template chosen from the inferred
        /// type.
        /// </summary>
        public ParsedTemplateResult ParsePdf(string fileName, byte[] bytes)
        {
            var result = new ParsedTemplateResult
            {
                FileName = fileName,
                FileType = "PDF",
                SuggestedName = Path.GetFileNameWithoutExtension(fileName).Replace("_", " ")
            };

            // staticLabels is never filled on this path, so the result's StaticLabels is left as
            // ParsedTemplateResult sets it.
            var extractedFields = new List<ExtractedFieldDto>();
            var staticLabels = new List<string>();

            // Extract raw and inflated stream text
            string pdfContent = ExtractPdfUncompressedText(bytes);

            // Extract /T (fieldName) AcroForm tags
            var pdfFormMatches = Regex.Matches(pdfContent, @"/T\s*\(([^)]+)\)", RegexOptions.IgnoreCase);
            // Form-field names appear as "/T (name)" in the field dictionaries. The captured name
            // runs up to the first closing parenthesis, and matching ignores case, so "/t" also
            // counts.
            foreach (Match m in pdfFormMatches)
            {
                var fieldName = m.Groups[1].Value.Trim();
                if (!string.IsNullOrWhiteSpace(fieldName) && !extractedFields.Any(f => f.RawFieldName.Equals(fieldName, StringComparison.OrdinalIgnoreCase)))
                {
                    // Form fields skip the dictionary and go straight to the substring rules. For
                    // example, "/T (Vehicle Reg)" normalises to VEHICLEREG and becomes VehicleReg.
                    extractedFields.Add(new ExtractedFieldDto
                    {
                        RawFieldName = fieldName,
                        ComponentType = "PDF Form Field",
                        Section = "Form",
                        SuggestedDbField = MatchBestDbField(fieldName),
                        Description = $"Interactive PDF field '{fieldName}'"
                    });
                }
            }

            // Extract text strings (Tj)
            var pdfTextMatches = Regex.Matches(pdfContent, @"\(([^)]+)\)\s*T[jJ]", RegexOptions.IgnoreCase);
            // Catches "(text) Tj" or "TJ" runs in both the raw dump and the inflated stream text.
            // Strings that ExtractPdfUncompressedText appended on their own lines carry no
            // operator and are not matched here, but they still reach the label and dictionary
            // passes below.
            foreach (Match m in pdfTextMatches)
            {
                var txt = m.Groups[1].Value.Trim();
                // Drops one-character strings and those starting with "http", "Font" or "Color".
                // These StartsWith calls use the default culture-sensitive, case-sensitive
                // comparison.
                if (txt.Length >= 2 && !txt.StartsWith("http") && !txt.StartsWith("Font") && !txt.StartsWith("Color") &&
                    !extractedFields.Any(f => f.RawFieldName.Equals(txt, StringComparison.OrdinalIgnoreCase)))
                {
                    // An exact dictionary alias wins first; otherwise the substring rules decide,
                    // for example "Grand Total" becomes GRANDTOTAL and maps to TotalAmount.
                    string mapped = FieldMappingDictionary.TryGetValue(txt, out var m2) ? m2 : MatchBestDbField(txt);
                    extractedFields.Add(new ExtractedFieldDto
                    {
                        RawFieldName = txt,
                        ComponentType = "PDF Text Element",
                        Section = "Page Content",
                        SuggestedDbField = mapped,
                        Description = $"Text element '{txt}'"
                    });
                }
            }

            // Label: Value pairs
            var labelMatches = Regex.Matches(pdfContent, @"([A-Za-z0-9_\s]{2,30})\s*:\s*([^\r\n]{1,40})");
            // The key part may contain spaces and line breaks, so it can span text from a previous
            // line before being trimmed. For example, "Load Conf No : 4711" gives the key "Load
            // Conf No", which misses the dictionary, normalises to LOADCONFNO and maps to
            // LoadConfirmationNo.
            foreach (Match m in labelMatches)
            {
                var key = m.Groups[1].Value.Trim();
                if (key.Length >= 2 && !key.Equals("http", StringComparison.OrdinalIgnoreCase) &&
                    !extractedFields.Any(f => f.RawFieldName.Equals(key, StringComparison.OrdinalIgnoreCase)))
                {
                    string mapped = FieldMappingDictionary.TryGetValue(key, out var m2) ? m2 : MatchBestDbField(key);
                    extractedFields.Add(new ExtractedFieldDto
                    {
                        RawFieldName = key,
                        ComponentType = "PDF Label",
                        Section = "Extracted Label",
                        SuggestedDbField = mapped,
                        Description = $"Field label '{key}:'"
                    });
                }
            }

            // Search dictionary tokens
            foreach (var kvp in FieldMappingDictionary)
            {
                // This pass is a case-insensitive substring test over the whole recovered content,
                // raw bytes included. Short aliases therefore hit inside longer words: any
                // "Registration" adds REG, and any "Total" adds TOTAL. The suggested field is the
                // dictionary value itself, with no fallback rule.
                if (pdfContent.Contains(kvp.Key, StringComparison.OrdinalIgnoreCase) &&
                    !extractedFields.Any(f => f.RawFieldName.Equals(kvp.Key, StringComparison.OrdinalIgnoreCase)))
                {
                    extractedFields.Add(new ExtractedFieldDto
                    {
                        RawFieldName = kvp.Key,
                        ComponentType = "Transport Token",
                        Section = "Detected Token",
                        SuggestedDbField = kvp.Value,
                        Description = $"Transport token '{kvp.Key}' found in PDF"
                    });
                }
            }

            // The type comes from the whole recovered content, upper-cased, so words anywhere in
            // the file count, including inside the raw byte dump.
            result.SuggestedType = InferTypeFromText(pdfContent.ToUpperInvariant());
            result.ExtractedFields = extractedFields;
            // The template is chosen only by type. Nothing extracted from the PDF is inserted into
            // it, so two PDFs of the same inferred type get identical HTML.
            result.GeneratedHtml = GenerateSynthesizedHtml(result.SuggestedType, fileName);
            result.RawContentSummary = $"Extracted {extractedFields.Count} layout fields, text elements, and tokens from PDF document.";

            return result;
        }

        /// <summary>
        /// Maps a type string to one of three templates by substring tests on the trimmed,
        /// upper-cased value, with null treated as INVOICE. For example, "DELIVERY_NOTE" contains
        /// DELIVERY and gets the delivery note. "TRIPSHEET", "DIESEL", "JOBCARD" and any other
        /// value fall through to the invoice template. The fileName argument plays no part in the
        /// choice.
        /// </summary>
        public static string GenerateSynthesizedHtml(string templateType, string? fileName = null)
        {
            string t = (templateType ?? "INVOICE").Trim().ToUpperInvariant();
            // The loadcon test runs first, so a value containing both LOADCON and WAYBILL gets the
            // load confirmation template.
            if (t.Contains("LOADCON") || t.Contains("LOAD_CONFIRMATION")) return GenerateLoadconTemplateHtml();
            // These are substring tests, so any value containing "POD" (for example "PODIUM") also
            // selects the delivery note.
            if (t.Contains("DELIVERY") || t.Contains("WAYBILL") || t.Contains("POD")) return GenerateDeliveryNoteTemplateHtml();
            return GenerateInvoiceTemplateHtml();
        }

        /// <summary>
        /// Returns the load confirmation layout as a constant string. The placeholders are filled
        /// elsewhere; nothing is substituted here.
        /// </summary>
        public static string GenerateLoadconTemplateHtml()
        {
            // Verbatim string in which each "" is one quote in the output HTML. Placeholders such
            // as {{LoadConfirmationNo}}, {{DebName}} and {{VehicleReg}} match the mapping targets,
            // while others such as {{ControllerName}}, {{LoadingCountry}} and {{PaymentTerms}}
            // must be supplied by whatever fills the template. The barcode svg is empty and
            // carries "LOG-" plus the loadcon number in data attributes. The checkbox states are
            // fixed in the markup, and the payment wording and terms are literal text.
            return @"<div class=""document-template-container loadcon-boxed-template p-6 bg-white text-slate-900 font-sans max-w-4xl mx-auto border border-slate-300 shadow-sm rounded-xl"">
  <!-- Document Header Bar -->
  <div class=""flex justify-between items-start border-b-2 border-slate-800 pb-4 mb-4"">
    <!-- Carrier Info & Logo Slot -->
    <div class=""flex items-start gap-4"">
      <div class=""company-logo-slot flex items-center justify-center p-1 bg-slate-50 border border-slate-200 rounded min-w-[90px] min-h-[60px]"">
        {{CompanyLogo}}
      </div>
      <div>
        <h1 class=""text-xl font-black text-slate-900 uppercase tracking-tight"">{{CompanyName}}</h1>
        <p class=""text-xs text-slate-600 font-medium"">{{CompanyAddress}}</p>
        <p class=""text-xs text-slate-600"">Tel: <strong class=""text-slate-800"">{{CompanyPhone}}</strong> | Fax: <strong class=""text-slate-800"">{{CompanyFax}}</strong></p>
        <p class=""text-xs text-slate-600"">Reg No: <span class=""font-mono font-medium"">{{CompanyRegNo}}</span> | Vat No: <span class=""font-mono font-medium"">{{CompanyVatNo}}</span></p>
      </div>
    </div>

    <!-- Document Title & Composite Barcode Box -->
    <div class=""text-right flex flex-col items-end space-y-1"">
      <h2 class=""text-2xl font-black text-slate-900 uppercase tracking-wider"">LOAD CONFIRMATION</h2>
      
      <!-- Composite Barcode Slot -->
      <div class=""barcode-wrapper my-1 p-1 bg-white border border-slate-200 rounded text-center inline-block"" data-barcode-val=""LOG-{{LoadConfirmationNo}}"">
        <svg class=""barcode-svg"" data-value=""LOG-{{LoadConfirmationNo}}"" style=""max-height: 42px; width: 170px;""></svg>
        <div class=""text-[10px] font-mono font-bold tracking-widest text-slate-800 mt-0.5"">LOG-{{LoadConfirmationNo}}</div>
      </div>

      <div class=""text-xs font-semibold text-slate-700"">Loadcon Number : <strong class=""font-mono text-sm text-indigo-900 font-black"">{{LoadConfirmationNo}}</strong></div>
      <div class=""text-[11px] text-slate-500"">Print Date : <span class=""font-medium text-slate-700"">{{DocDate}}</span></div>
      <div class=""text-[10px] text-slate-400"">Page No : Page 1 of 1</div>
    </div>
  </div>

  <!-- Row 1: Client & Operations Controller Cards -->
  <div class=""grid grid-cols-2 gap-4 mb-4"">
    <!-- Client Details Card -->
    <div class=""p-3 rounded-lg border border-slate-300 bg-slate-50/70 text-xs space-y-1"">
      <div class=""font-black text-slate-900 uppercase text-[11px] border-b border-slate-200 pb-1 mb-1 tracking-wider"">Client Details</div>
      <div><span class=""text-slate-500 font-medium"">Client :</span> <strong class=""text-slate-900"">{{DebName}}</strong></div>
      <div><span class=""text-slate-500 font-medium"">Telephone :</span> <span class=""font-medium text-slate-800"">{{CustomerPhone}}</span></div>
      <div><span class=""text-slate-500 font-medium"">E-Mail :</span> <span class=""text-slate-800"">{{CustomerEmail}}</span></div>
    </div>

    <!-- Operations Controller Card -->
    <div class=""p-3 rounded-lg border border-slate-300 bg-slate-50/70 text-xs space-y-1"">
      <div class=""font-black text-slate-900 uppercase text-[11px] border-b border-slate-200 pb-1 mb-1 tracking-wider"">Operations Controller</div>
      <div><span class=""text-slate-500 font-medium"">Controller :</span> <strong class=""text-slate-900"">{{ControllerName}}</strong></div>
      <div><span class=""text-slate-500 font-medium"">E-Mail :</span> <span class=""text-slate-800"">{{ControllerEmail}}</span></div>
      <div><span class=""text-slate-500 font-medium"">Docket No :</span> <strong class=""font-mono text-indigo-950 font-bold"">{{DocketNo}}</strong></div>
    </div>
  </div>

  <!-- Row 2: Transport Dates Banner -->
  <div class=""bg-indigo-900 text-white px-4 py-2 rounded-lg mb-4 flex justify-between items-center text-xs font-semibold"">
    <div class=""flex items-center gap-2"">
      <span class=""text-indigo-200 uppercase text-[10px] tracking-wider"">Loading Date :</span>
      <span class=""font-mono font-bold text-white text-sm"">{{LoadingDate}}</span>
    </div>
    <div class=""flex items-center gap-2"">
      <span class=""text-indigo-200 uppercase text-[10px] tracking-wider"">Off-Loading Date :</span>
      <span class=""font-mono font-bold text-white text-sm"">{{OffloadingDate}}</span>
    </div>
  </div>

  <!-- Row 3: Loading & Off-Loading Information Cards -->
  <div class=""grid grid-cols-2 gap-4 mb-4"">
    <!-- Loading Information Box -->
    <div class=""p-3 rounded-lg border-2 border-slate-300 bg-white text-xs space-y-1"">
      <div class=""font-black text-slate-900 uppercase text-[11px] border-b border-slate-200 pb-1 mb-1 tracking-wider flex items-center justify-between"">
        <span>LOADING INFORMATION</span>
        <span class=""text-[9px] px-1.5 py-0.5 rounded bg-emerald-100 text-emerald-800 font-bold uppercase"">Origin</span>
      </div>
      <div class=""font-bold text-slate-800"">{{LoadingCountry}}</div>
      <div class=""text-slate-700 font-medium"">{{LoadingProvince}}</div>
      <div class=""text-slate-700 font-medium"">{{LoadingCity}}</div>
      <div class=""font-black text-indigo-950 mt-1 text-sm"">{{LoadingPoint}}</div>
    </div>

    <!-- Off-Loading Information Box -->
    <div class=""p-3 rounded-lg border-2 border-slate-300 bg-white text-xs space-y-1"">
      <div class=""font-black text-slate-900 uppercase text-[11px] border-b border-slate-200 pb-1 mb-1 tracking-wider flex items-center justify-between"">
        <span>OFF-LOADING INFORMATION</span>
        <span class=""text-[9px] px-1.5 py-0.5 rounded bg-blue-100 text-blue-800 font-bold uppercase"">Destination</span>
      </div>
      <div class=""font-bold text-slate-800"">{{OffloadingCountry}}</div>
      <div class=""text-slate-700 font-medium"">{{OffloadingProvince}}</div>
      <div class=""text-slate-700 font-medium"">{{OffloadingCity}}</div>
      <div class=""font-black text-indigo-950 mt-1 text-sm"">{{OffloadingPoint}}</div>
    </div>
  </div>

  <!-- Row 4: Vehicle & Driver Specs -->
  <div class=""p-3 rounded-lg border border-slate-300 bg-slate-50/80 mb-4 grid grid-cols-3 gap-3 text-xs"">
    <div>
      <span class=""text-slate-500 font-semibold block text-[10px] uppercase"">Product / Commodity :</span>
      <strong class=""text-slate-900 font-bold"">{{Commodity}}</strong>
    </div>
    <div>
      <span class=""text-slate-500 font-semibold block text-[10px] uppercase"">Registration Numbers :</span>
      <strong class=""font-mono text-slate-900 text-sm font-bold"">{{VehicleReg}}</strong>
    </div>
    <div>
      <span class=""text-slate-500 font-semibold block text-[10px] uppercase"">Driver Name :</span>
      <strong class=""text-slate-900 font-bold"">{{DriverName}}</strong>
    </div>
  </div>

  <!-- Row 5: Rate & Tons Billing Specs -->
  <div class=""p-3 rounded-lg border border-slate-300 bg-white mb-4 grid grid-cols-5 gap-3 text-xs items-center"">
    <div class=""space-y-1 col-span-2"">
      <label class=""flex items-center gap-2 text-[11px] text-slate-700 font-medium"">
        <input type=""checkbox"" disabled class=""w-4 h-4 rounded text-indigo-600 border-slate-300"" />
        <span>Invoice on Loading Tons</span>
      </label>
      <label class=""flex items-center gap-2 text-[11px] text-slate-900 font-bold"">
        <input type=""checkbox"" checked disabled class=""w-4 h-4 rounded text-indigo-600 border-slate-300"" />
        <span>Invoice on Off-Loading Tons</span>
      </label>
    </div>
    <div>
      <span class=""text-slate-500 font-semibold block text-[10px] uppercase"">Agreed Rate :</span>
      <strong class=""font-mono text-sm text-slate-900"">R {{UnitPrice}}</strong>
    </div>
    <div>
      <span class=""text-slate-500 font-semibold block text-[10px] uppercase"">Total Tons :</span>
      <strong class=""font-mono text-sm text-indigo-950 font-black"">{{QtyTons}}</strong>
    </div>
    <div>
      <span class=""text-slate-500 font-semibold block text-[10px] uppercase"">Payment Terms :</span>
      <strong class=""text-slate-900 font-bold"">{{PaymentTerms}}</strong>
    </div>
  </div>

  <!-- Row 6: Cut-Off Dates & Settlement Schedule -->
  <div class=""p-3 rounded-lg border border-slate-300 bg-slate-50/60 mb-4 text-xs space-y-1"">
    <div class=""flex justify-between items-center font-bold text-slate-800"">
      <div>Cut Off Dates : <strong class=""text-indigo-900"">{{CutOffDates}}</strong></div>
      <div class=""text-slate-700 font-semibold"">{{PaymentTermsText}}</div>
    </div>
    <p class=""text-[11px] text-slate-600 leading-relaxed italic"">
      All invoices received on/before the 25th of the month are payable between the 1st and the 15th of the 2nd month after the invoices were submitted.
    </p>
  </div>

  <!-- Row 7: QR Code & Verification Banner -->
  <div class=""p-3 rounded-lg border border-slate-200 bg-slate-50 mb-4 flex items-center justify-between"">
    <div class=""space-y-1 text-xs"">
      <div class=""font-bold text-slate-900 flex items-center gap-2"">
        <span class=""w-2 h-2 rounded-full bg-emerald-500""></span>
        <span>Electronic Dispatch Verification</span>
      </div>
      <p class=""text-[11px] text-slate-500"">Scan QR Code with TalnoMex Driver or Weighbridge app to verify load validity and paperwork checklist.</p>
    </div>
    <div class=""qr-code-slot"">
      {{QrCode}}
    </div>
  </div>

  <!-- Row 8: Terms & Conditions and Required Paperwork Checklist -->
  <div class=""p-3.5 rounded-lg border border-slate-300 bg-white text-xs space-y-2 mb-6"">
    <div class=""font-black text-slate-900 uppercase text-[11px] border-b border-slate-200 pb-1"">
      TERMS & CONDITIONS
    </div>
    <div class=""text-[10px] text-slate-700 space-y-1 leading-normal"">
      <div>1. Invoices to be delivered to {{CompanyAddress}}. Please do not make use of the Post Office - We cannot take responsibility for lost / late paperwork.</div>
      <div class=""font-bold text-slate-900 pt-0.5"">2. All paperwork submitted to our offices must consist of the following:</div>
      <div class=""grid grid-cols-2 sm:grid-cols-3 gap-1.5 pl-4 py-1 font-semibold text-slate-800"">
        <label class=""flex items-center gap-1.5""><input type=""checkbox"" class=""w-3.5 h-3.5 text-indigo-600 rounded"" /> [ ] Load Confirmation</label>
        <label class=""flex items-center gap-1.5""><input type=""checkbox"" class=""w-3.5 h-3.5 text-indigo-600 rounded"" /> [ ] Subcontractor Statement</label>
        <label class=""flex items-center gap-1.5""><input type=""checkbox"" class=""w-3.5 h-3.5 text-indigo-600 rounded"" /> [ ] Legal VAT Invoice</label>
        <label class=""flex items-center gap-1.5""><input type=""checkbox"" class=""w-3.5 h-3.5 text-indigo-600 rounded"" /> [ ] Original Loading Slip</label>
        <label class=""flex items-center gap-1.5""><input type=""checkbox"" class=""w-3.5 h-3.5 text-indigo-600 rounded"" /> [ ] Original Off-Loading Slip</label>
      </div>
      <div>3. Ensure you invoice on the correct weight - Indicated on the loadcon. Wrong and incomplete paperwork will be returned.</div>
      <div>4. Any loss / claim / damage / contamination or incorrect off-loading will be for the account of the carrier.</div>
      <div>5. Please make sure that tipper bins are washed before each load.</div>
      <div>6. Please quote your Load Number on all invoices / correspondances.</div>
      <div>7. Invoices / Paperwork older than 3 months will not be accepted / processed.</div>
      <div>8. Please notify {{CompanyName}} of any delays in transit immediately.</div>
      <div>9. Please report any incidents or accidents immediately.</div>
      <div>10. Please ensure that invoices are made at an invoice date, not on the delivery date of the load.</div>
      <div>11. All loads are subject to our standard transport carriage terms and conditions.</div>
      <div>12. Payment will strictly follow verified off-loading documentation sign-off.</div>
    </div>
  </div>

  <!-- Signatures Section -->
  <div class=""grid grid-cols-2 gap-8 pt-4 border-t-2 border-slate-300 text-xs"">
    <div class=""space-y-6"">
      <div class=""border-b border-slate-400 pb-1 h-8""></div>
      <div class=""font-bold text-slate-800 uppercase text-[10px]"">Authorised Controller Signature ({{CompanyName}})</div>
    </div>
    <div class=""space-y-6"">
      <div class=""border-b border-slate-400 pb-1 h-8""></div>
      <div class=""font-bold text-slate-800 uppercase text-[10px]"">Subcontractor / Driver Acceptance Signature & Date</div>
    </div>
  </div>
</div>";
        }

        /// <summary>
        /// Returns the delivery note and waybill layout as a constant string, selected for types
        /// containing DELIVERY, WAYBILL or POD.
        /// </summary>
        public static string GenerateDeliveryNoteTemplateHtml()
        {
            // The waybill number is used three times: in the header, as the barcode data-value and
            // in the line table. The gross and tare cells use {{LoadGross}} and {{LoadTare}},
            // which no mapping in this class produces. The table has a single fixed row, and the
            // net column shows {{QtyTons}}.
            return @"<div class=""document-template-container delivery-note-template p-6 bg-white text-slate-900 font-sans max-w-4xl mx-auto border border-emerald-300 shadow-sm rounded-xl"">
  <div class=""flex justify-between items-start border-b-2 border-emerald-700 pb-4 mb-4"">
    <div class=""flex items-start gap-4"">
      <div class=""company-logo-slot"">{{CompanyLogo}}</div>
      <div>
        <h1 class=""text-xl font-black text-slate-900 uppercase tracking-tight"">{{CompanyName}}</h1>
        <p class=""text-xs text-slate-600 font-medium"">{{CompanyAddress}}</p>
        <p class=""text-xs text-slate-500"">Tel: {{CompanyPhone}} | Reg: {{CompanyRegNo}} | VAT: {{CompanyVatNo}}</p>
      </div>
    </div>
    <div class=""text-right"">
      <h2 class=""text-2xl font-black uppercase text-emerald-900"">DELIVERY NOTE / WAYBILL</h2>
      <div class=""text-xs font-mono font-bold text-emerald-700"">Waybill #: {{LoadingWaybill}}</div>
      <div class=""text-xs text-slate-500"">Date: {{DocDate}}</div>
      <div class=""barcode-wrapper my-1""><svg class=""barcode-svg"" data-value=""{{LoadingWaybill}}""></svg></div>
    </div>
  </div>
  <div class=""grid grid-cols-2 gap-4 bg-emerald-50/60 p-3 rounded-lg border border-emerald-200 text-xs mb-4"">
    <div>
      <div class=""font-bold text-emerald-900 uppercase text-[10px] mb-1"">Origin / Loading</div>
      <div class=""font-bold text-slate-900"">{{LoadingPoint}}</div>
      <div>Loading Date: {{LoadingDate}}</div>
    </div>
    <div>
      <div class=""font-bold text-emerald-900 uppercase text-[10px] mb-1"">Destination / Off-Loading</div>
      <div class=""font-bold text-slate-900"">{{OffloadingPoint}}</div>
      <div>Expected Date: {{OffloadingDate}}</div>
    </div>
  </div>
  <div class=""grid grid-cols-3 gap-3 p-3 bg-slate-50 rounded-lg border border-slate-200 text-xs mb-4"">
    <div><span class=""text-slate-500 block text-[10px] uppercase font-semibold"">Vehicle Reg</span><strong>{{VehicleReg}}</strong></div>
    <div><span class=""text-slate-500 block text-[10px] uppercase font-semibold"">Driver Name</span><strong>{{DriverName}}</strong></div>
    <div><span class=""text-slate-500 block text-[10px] uppercase font-semibold"">Commodity</span><strong>{{Commodity}}</strong></div>
  </div>
  <table class=""w-full text-left border-collapse border border-slate-200 text-xs mb-4"">
    <thead>
      <tr class=""bg-emerald-900 text-white font-semibold"">
        <th class=""p-2"">Description</th>
        <th class=""p-2 text-center"">Waybill Ref</th>
        <th class=""p-2 text-right"">Gross Tons</th>
        <th class=""p-2 text-right"">Tare Tons</th>
        <th class=""p-2 text-right"">Net Qty / Tons</th>
      </tr>
    </thead>
    <tbody>
      <tr>
        <td class=""p-2 font-medium"">{{Commodity}}</td>
        <td class=""p-2 text-center font-mono"">{{LoadingWaybill}}</td>
        <td class=""p-2 text-right font-mono"">{{LoadGross}}</td>
        <td class=""p-2 text-right font-mono"">{{LoadTare}}</td>
        <td class=""p-2 text-right font-mono font-bold text-emerald-900"">{{QtyTons}}</td>
      </tr>
    </tbody>
  </table>
  <div class=""grid grid-cols-2 gap-8 pt-4 border-t border-slate-300 text-xs"">
    <div class=""space-y-6"">
      <div class=""border-b border-slate-400 pb-1 h-8""></div>
      <div class=""text-slate-600 text-center"">Driver Dispatch Signature</div>
    </div>
    <div class=""space-y-6"">
      <div class=""border-b border-slate-400 pb-1 h-8""></div>
      <div class=""text-slate-600 text-center"">Receiver Signature & Stamp</div>
    </div>
  </div>
</div>";
        }

        /// <summary>
        /// Returns the tax invoice layout as a constant string. It is the fallback for every type
        /// that is neither a loadcon nor a delivery note.
        /// </summary>
        public static string GenerateInvoiceTemplateHtml()
        {
            // Most placeholders here are mapping targets from the alias table, for example
            // {{DocumentNo}}, {{PriceExcl}} and {{BankDetails}}. The 15% VAT wording and the "R"
            // currency prefixes are literal text and are not computed. The line table holds one
            // fixed row rather than a repeated block.
            return @"<div class=""document-template-container transport-invoice-template p-6 bg-white text-slate-900 font-sans max-w-4xl mx-auto border border-slate-300 shadow-sm rounded-xl"">
  <div class=""template-header border-b border-slate-300 pb-4 mb-4 flex justify-between items-start"">
    <div class=""flex items-start gap-4"">
      <div class=""company-logo-slot"">{{CompanyLogo}}</div>
      <div class=""company-brand"">
        <h1 class=""text-xl font-black text-slate-900 uppercase tracking-tight"">{{CompanyName}}</h1>
        <p class=""text-xs text-slate-600 font-medium"">{{CompanyAddress}}</p>
        <p class=""text-xs text-slate-500"">Tel: {{CompanyPhone}} | Fax: {{CompanyFax}}</p>
        <p class=""text-xs text-slate-500"">Reg No: {{CompanyRegNo}} | VAT No: {{CompanyVatNo}}</p>
      </div>
    </div>
    <div class=""document-title text-right"">
      <h2 class=""text-2xl font-black uppercase text-indigo-900 tracking-wider"">TAX INVOICE</h2>
      <div class=""text-sm font-mono font-bold text-indigo-600"">Doc No: {{DocumentNo}}</div>
      <div class=""text-xs text-slate-500"">Date: {{DocDate}}</div>
      <div class=""barcode-wrapper my-1""><svg class=""barcode-svg"" data-value=""{{DocumentNo}}""></svg></div>
    </div>
  </div>
  <div class=""customer-box bg-slate-50 p-3 rounded-lg border border-slate-200 mb-4 grid grid-cols-2 gap-4 text-xs"">
    <div class=""space-y-1"">
      <div class=""font-bold text-slate-800 uppercase tracking-wider mb-1 text-[11px]"">Customer / Debtor Details</div>
      <div><span class=""text-slate-500"">Account No:</span> <strong class=""font-mono text-slate-900"">{{AccountNo}}</strong></div>
      <div><span class=""text-slate-500"">Client Name:</span> <strong class=""text-slate-900"">{{DebName}}</strong></div>
      <div><span class=""text-slate-500"">Billing Address:</span> <span class=""text-slate-700"">{{BillingAddress}}</span></div>
    </div>
    <div class=""space-y-1"">
      <div class=""font-bold text-slate-800 uppercase tracking-wider mb-1 text-[11px]"">Tax & Billing Reference</div>
      <div><span class=""text-slate-500"">Customer VAT No:</span> <strong class=""font-mono text-slate-900"">{{CustomerVatNo}}</strong></div>
      <div><span class=""text-slate-500"">Vendor Ref No:</span> <strong class=""font-mono text-slate-900"">{{VendorNo}}</strong></div>
      <div><span class=""text-slate-500"">Contract Reference:</span> <span class=""text-slate-800 font-mono"">{{ContractNo}} - {{ContractName}}</span></div>
    </div>
  </div>
  <div class=""load-info-bar bg-indigo-50/70 p-3 rounded-lg border border-indigo-100 mb-4 grid grid-cols-5 gap-2 text-xs"">
    <div><span class=""text-slate-500 block text-[10px] uppercase font-semibold"">Load Conf #</span><strong class=""text-indigo-900 font-mono text-sm"">{{LoadConfirmationNo}}</strong></div>
    <div><span class=""text-slate-500 block text-[10px] uppercase font-semibold"">Client Ref #</span><strong class=""text-slate-800 font-mono text-xs"">{{ClientRef}}</strong></div>
    <div><span class=""text-slate-500 block text-[10px] uppercase font-semibold"">Docket #</span><strong class=""text-slate-800 font-mono text-xs"">{{DocketNo}}</strong></div>
    <div><span class=""text-slate-500 block text-[10px] uppercase font-semibold"">Vehicle Reg</span><strong class=""text-slate-800 font-mono text-xs"">{{VehicleReg}}</strong></div>
    <div><span class=""text-slate-500 block text-[10px] uppercase font-semibold"">Odo Reading</span><strong class=""text-slate-800 font-mono text-xs"">{{OdoReading}}</strong></div>
  </div>
  <table class=""w-full text-left border-collapse border border-slate-300 text-xs mb-4"">
    <thead>
      <tr class=""bg-indigo-950 text-white font-semibold uppercase text-[10px] tracking-wider"">
        <th class=""p-2.5 border border-indigo-900"">Description / Commodity</th>
        <th class=""p-2.5 border border-indigo-900"">Loading & Offloading Points</th>
        <th class=""p-2.5 border border-indigo-900 text-right"">Qty / Tons</th>
        <th class=""p-2.5 border border-indigo-900 text-right"">Unit Price (ZAR)</th>
        <th class=""p-2.5 border border-indigo-900 text-right"">Tax (15%)</th>
        <th class=""p-2.5 border border-indigo-900 text-right"">Price Excl (ZAR)</th>
      </tr>
    </thead>
    <tbody>
      <tr class=""border-b border-slate-200"">
        <td class=""p-2.5 font-bold text-slate-800 border border-slate-200"">{{Commodity}}</td>
        <td class=""p-2.5 border border-slate-200"">{{LoadingPoint}} &rarr; {{OffloadingPoint}}</td>
        <td class=""p-2.5 border border-slate-200 text-right font-mono font-bold"">{{QtyTons}}</td>
        <td class=""p-2.5 border border-slate-200 text-right font-mono"">R {{UnitPrice}}</td>
        <td class=""p-2.5 border border-slate-200 text-right font-mono"">R {{LineTax}}</td>
        <td class=""p-2.5 border border-slate-200 text-right font-mono font-extrabold text-indigo-900"">R {{PriceExcl}}</td>
      </tr>
    </tbody>
  </table>
  <div class=""flex justify-between items-start pt-2 border-t border-slate-200 text-xs mb-6"">
    <div class=""banking-box bg-slate-50 p-3 rounded-lg border border-slate-200 max-w-sm space-y-1"">
      <div class=""font-bold text-slate-800 uppercase text-[11px] tracking-wider mb-1"">Banking Details</div>
      <div class=""text-slate-700 font-mono text-[11px]"">{{BankDetails}}</div>
    </div>
    <div class=""totals-box w-72 space-y-1 bg-slate-50/50 p-3 rounded-lg border border-slate-200"">
      <div class=""flex justify-between text-slate-600""><span>Sub Total:</span><span class=""font-mono font-bold"">R {{Subtotal}}</span></div>
      <div class=""flex justify-between text-slate-600""><span>VAT @ 15.00%:</span><span class=""font-mono font-bold"">R {{VatAmount}}</span></div>
      <div class=""flex justify-between text-indigo-950 font-black text-sm border-t border-slate-300 pt-1.5 mt-1""><span>Total Amount Incl:</span><span class=""font-mono text-indigo-900"">R {{TotalAmount}}</span></div>
    </div>
  </div>
</div>";
        }

        /// <summary>
        /// Builds one large text for ParsePdf to search. It starts with a printable-ASCII view of
        /// the whole file. Then, for each stream that inflates, it adds the decoded text plus the
        /// strings shown by Tj and TJ operators, each on its own line. Streams that fail to inflate
        /// contribute only through the raw view.
        /// </summary>
        private static string ExtractPdfUncompressedText(byte[] bytes)
        {
            var sb = new StringBuilder();
            // Uses the same byte-to-space sanitising as the RTM token scan, so uncompressed parts
            // such as /T form names stay searchable even when no stream inflates.
            string rawAscii = Encoding.ASCII.GetString(bytes.Select(b => (byte)(b < 32 || b > 126 ? 32 : b)).ToArray());
            sb.AppendLine(rawAscii);

            // Latin-1 maps every byte to exactly one char, so a char index in raw equals the byte
            // offset in bytes. The BlockCopy below depends on that equality.
            string raw = Encoding.Latin1.GetString(bytes);
            int idx = 0;
            // Walks stream/endstream pairs left to right with an ordinal search. Each pass resumes
            // past the previous endstream, so that keyword is not taken as a new stream start.
            while ((idx = raw.IndexOf("stream", idx, StringComparison.Ordinal)) != -1)
            {
                // Steps over the six letters of "stream", then skips up to two CR or LF bytes,
                // which covers both CRLF and a lone LF before the data.
                idx += 6;
                if (idx < bytes.Length && (bytes[idx] == 0x0D || bytes[idx] == 0x0A)) idx++;
                if (idx < bytes.Length && (bytes[idx] == 0x0D || bytes[idx] == 0x0A)) idx++;

                // With no closing keyword, IndexOf returns -1, and an immediately adjacent
                // endstream gives end equal to idx. Both stop the whole scan, so any later streams
                // in the file are not examined.
                int end = raw.IndexOf("endstream", idx, StringComparison.Ordinal);
                if (end <= idx) break;

                // The length includes any end-of-line bytes before endstream. Streams of 10 bytes
                // or fewer are skipped as too small to inflate to useful text.
                int len = end - idx;
                if (len > 10)
                {
                    byte[] streamBytes = new byte[len];
                    // idx and len are byte offsets here because of the Latin-1 mapping above.
                    Buffer.BlockCopy(bytes, idx, streamBytes, 0, len);
                    try
                    {
                        // Streams that are not deflate-compressed, such as most images, normally
                        // make DecompressZlib return null and are skipped. The surrounding catch
                        // keeps any exception thrown while handling one stream from ending the
                        // scan of later streams.
                        byte[]? inflated = DecompressZlib(streamBytes);
                        if (inflated != null && inflated.Length > 0)
                        {
                            // Inflated content is decoded as UTF-8, so bytes that are not valid
                            // UTF-8 become replacement characters, while plain ASCII operators and
                            // strings survive unchanged.
                            string inflatedText = Encoding.UTF8.GetString(inflated);
                            sb.AppendLine(inflatedText);

                            // Parse strings from PDF text stream
                            var tjMatches = Regex.Matches(inflatedText, @"\(([^)]*)\)\s*T[jJ]");
                            // Adds each single-string text-show operand on its own line. For
                            // example, "(Invoice No) Tj" adds "Invoice No".
                            foreach (Match m in tjMatches) sb.AppendLine(m.Groups[1].Value);

                            // TJ arrays mix string pieces with spacing numbers. Singleline lets
                            // "." cross line breaks, and the lazy match keeps each array separate.
                            var arrMatches = Regex.Matches(inflatedText, @"\[(.*?)\]\s*TJ", RegexOptions.Singleline);
                            foreach (Match m in arrMatches)
                            {
                                var subStrings = Regex.Matches(m.Groups[1].Value, @"\(([^)]*)\)");
                                if (subStrings.Count > 0)
                                {
                                    // Joins the pieces of one array with nothing between them,
                                    // dropping the spacing numbers. For example, "[(Tot) -20 (al)]
                                    // TJ" adds "Total".
                                    sb.AppendLine(string.Join("", subStrings.Select(m2 => m2.Groups[1].Value)));
                                }
                            }
                        }
                    }
                    catch { }
                }
                // Skips the nine letters of "endstream" so the next search starts after this
                // stream.
                idx = end + 9;
            }
            // Returns the raw dump first, followed by the decoded stream text in file order.
            return sb.ToString();
        }

        /// <summary>
        /// Inflates a deflate stream that may or may not carry a zlib header, and returns null on
        /// any failure rather than throwing.
        /// </summary>
        private static byte[]? DecompressZlib(byte[] input)
        {
            try
            {
                // A first byte of 0x78 is the usual zlib header start. In that case, the two
                // header bytes are skipped because DeflateStream reads only raw deflate data. An
                // input of two bytes or fewer is passed through unstripped and usually fails.
                int offset = (input.Length > 2 && input[0] == 0x78) ? 2 : 0;
                using var ms = new MemoryStream(input, offset, input.Length - offset);
                // Decompression stops at the final deflate block, so a trailing zlib checksum and
                // any end-of-line bytes after it are not read.
                using var ds = new DeflateStream(ms, CompressionMode.Decompress);
                using var outMs = new MemoryStream();
                ds.CopyTo(outMs);
                return outMs.ToArray();
            }
            catch
            {
                // Corrupt data or data that is not deflate lands here. ExtractPdfUncompressedText
                // treats null the same as an empty result.
                return null;
            }
        }

        /// <summary>
        /// Handles text uploads by collecting {{name}} placeholders, so an existing HTML template
        /// round-trips into a field list. The type and the generated HTML follow the same rules as
        /// the PDF path.
        /// </summary>
        private ParsedTemplateResult ParseGenericText(string fileName, string text)
        {
            var result = new ParsedTemplateResult
            {
                FileName = fileName,
                FileType = "TEXT",
                SuggestedName = Path.GetFileNameWithoutExtension(fileName).Replace("_", " ")
            };

            var fields = new List<ExtractedFieldDto>();
            // Captures everything between "{{" and the next "}" as the name, for example "{{ Doc
            // No }}" gives "Doc No" after trimming.
            var placeholders = Regex.Matches(text, @"\{\{([^}]+)\}\}");
            foreach (Match m in placeholders)
            {
                var name = m.Groups[1].Value.Trim();
                // Repeats of a placeholder, in any case, keep only the first entry.
                if (!fields.Any(f => f.RawFieldName.Equals(name, StringComparison.OrdinalIgnoreCase)))
                {
                    // The interpolated Description doubles its braces to produce literal ones, so
                    // the name "DocNo" gives the text Token '{{DocNo}}'. The suggested field comes
                    // only from the substring rules, with no dictionary lookup.
                    fields.Add(new ExtractedFieldDto
                    {
                        RawFieldName = name,
                        ComponentType = "Placeholder {{...}}",
                        Section = "Body",
                        SuggestedDbField = MatchBestDbField(name),
                        Description = $"Token '{{{{{name}}}}}'"
                    });
                }
            }

            // Unlike the RTM and PDF paths, this path does not set RawContentSummary.
            result.SuggestedType = InferTypeFromText(text.ToUpperInvariant());
            result.ExtractedFields = fields;
            // The suggested type selects a fixed template, so the uploaded text is not reused as
            // the generated HTML.
            result.GeneratedHtml = GenerateSynthesizedHtml(result.SuggestedType, fileName);

            return result;
        }

        /// <summary>
        /// Fallback mapper from any raw name to a target field. It removes everything but letters
        /// and digits, upper-cases the result, then applies ordered substring tests where the first
        /// hit wins and anything unmatched becomes "CustomText". The order matters: every
        /// "OFFLOAD..." string also contains "LOAD", and DEBCODE contains DEB, so the more specific
        /// tests come first.
        /// </summary>
        private static string MatchBestDbField(string input)
        {
            // Removing spaces, dashes and underscores makes "Doc-No", "doc_no" and "Doc No" all
            // normalise to "DOCNO".
            string normalized = Regex.Replace(input, @"[^A-Za-z0-9]", "").ToUpperInvariant();
            // Invoice numbers and dates are tested before the broad account, client and load
            // tests, because a name such as "Client Invoice No" would otherwise map to DebName.
            if (normalized.Contains("DOCNO") || normalized.Contains("INVOICENO") || normalized.Contains("DOCUMENTNO")) return "DocumentNo";
            if (normalized.Contains("DOCDATE") || normalized.Contains("INVOICEDATE")) return "DocDate";
            if (normalized.Contains("BARCODE")) return "Barcode";
            if (normalized.Contains("QRCODE") || normalized.Contains("QR_CODE")) return "QrCode";
            if (normalized.Contains("ACCOUNT") || normalized.Contains("ACCNO") || normalized.Contains("BULCODE")) return "AccountNo";
            if (normalized.Contains("DEBVAT") || normalized.Contains("CLIENTVAT") || normalized.Contains("CUSTOMERVAT")) return "CustomerVatNo";
            if (normalized.Contains("VENDOR")) return "VendorNo";
            if (normalized.Contains("LOADCONF") || normalized.Contains("CONFIRMATION")) return "LoadConfirmationNo";
            if (normalized.Contains("CLIENTREF") || normalized.Contains("ORDERNO")) return "ClientRef";
            if (normalized.Contains("DOCKET")) return "DocketNo";
            // REG is a short substring, so any name containing it, such as "Registration" or
            // "Regional Depot", maps to VehicleReg here. This test also runs before the client and
            // contract tests.
            if (normalized.Contains("REG") || normalized.Contains("FLEET") || normalized.Contains("VEHICLE")) return "VehicleReg";
            if (normalized.Contains("ODO") || normalized.Contains("ODOMETER")) return "OdoReading";
            // DebCode is tested before the broad DEB, CLIENT and CUSTOMER test. Otherwise
            // "DebCode" would map to DebName.
            if (normalized.Contains("DEBCODE") || normalized.Contains("CLIENTCODE")) return "DebCode";
            if (normalized.Contains("DEB") || normalized.Contains("CLIENT") || normalized.Contains("CUSTOMER")) return "DebName";
            if (normalized.Contains("CONTROLLER")) return "ControllerName";
            if (normalized.Contains("CONTRACTNO") || normalized.Contains("CONTRACTNUM")) return "ContractNo";
            if (normalized.Contains("CONTRACT")) return "ContractName";
            if (normalized.Contains("COMMODITY") || normalized.Contains("CARGO") || normalized.Contains("PRODUCT")) return "Commodity";
            // The offloading date is tested first because "OFFLOADINGDATE" contains "LOADINGDATE".
            // Testing the load date first would send "Offloading Date" to LoadingDate.
            if (normalized.Contains("OFFLOADDATE") || normalized.Contains("OFFLOADINGDATE")) return "OffloadingDate";
            if (normalized.Contains("LOADDATE") || normalized.Contains("LOADINGDATE")) return "LoadingDate";
            if (normalized.Contains("OFFLOADWAYBILL") || normalized.Contains("OFFLOADINGWAYBILL")) return "OffloadingWaybill";
            if (normalized.Contains("LOADWAYBILL") || normalized.Contains("LOADINGWAYBILL")) return "LoadingWaybill";
            // The point tests come after every date and waybill test. "Loading Date" therefore
            // reaches LoadingDate before the bare LOAD test can turn it into LoadingPoint.
            if (normalized.Contains("OFFLOAD") || normalized.Contains("DELIVER") || normalized.Contains("DEST")) return "OffloadingPoint";
            if (normalized.Contains("LOAD") || normalized.Contains("DISPATCH") || normalized.Contains("ORIGIN")) return "LoadingPoint";
            if (normalized.Contains("UNITPRICE") || normalized.Contains("RATE") || normalized.Contains("COST")) return "UnitPrice";
            if (normalized.Contains("LINETAX") || normalized.Contains("TAX")) return "LineTax";
            if (normalized.Contains("PRICEEXCL") || normalized.Contains("EXCL")) return "PriceExcl";
            if (normalized.Contains("SUBPRICE")) return "SubPrice";
            if (normalized.Contains("DIST") || normalized.Contains("KM")) return "DistanceKm";
            // The tonnage test runs before TOTAL, so "Total Tons", normalised to TOTALTONS, maps
            // to QtyTons rather than TotalAmount.
            if (normalized.Contains("TON") || normalized.Contains("QTY") || normalized.Contains("WEIGHT")) return "QtyTons";
            if (normalized.Contains("WAYBILL")) return "LoadingWaybill";
            if (normalized.Contains("DRIVER")) return "DriverName";
            if (normalized.Contains("DISCOUNT")) return "DiscountPercent";
            if (normalized.Contains("BANK")) return "BankDetails";
            if (normalized.Contains("VAT")) return "VatAmount";
            if (normalized.Contains("TOTAL")) return "TotalAmount";
            if (normalized.Contains("LOGO")) return "CompanyLogo";
            // Any input that no test matches, including an empty string, ends here.
            return "CustomText"; 
        }

        /// <summary>
        /// Picks a document type from upper-case text using ordered substring tests, where the
        /// first rule that matches wins. All callers upper-case the text before calling.
        /// </summary>
        private static string InferTypeFromText(string text)
        {
            // The loadcon rule is tested first, so text mentioning CARRIER together with INVOICE
            // or VAT is classed as LOADCON.
            if (text.Contains("LOADCON") || text.Contains("LOAD CONFIRMATION") || text.Contains("CARRIER")) return "LOADCON";
            // VAT and PAYMENT are common words, so most billing text lands here before the
            // delivery, trip sheet or fuel rules are reached.
            if (text.Contains("INVOICE") || text.Contains("TAX INVOICE") || text.Contains("VAT") || text.Contains("PAYMENT")) return "INVOICE";
            if (text.Contains("DELIVERY NOTE") || text.Contains("WAYBILL") || text.Contains("PROOF OF DELIVERY") || text.Contains("POD") || text.Contains("GROSS")) return "DELIVERY_NOTE";
            // "KM" and "DRIVER" are plain substrings, so text with these but none of the earlier
            // markers becomes TRIPSHEET.
            if (text.Contains("TRIPSHEET") || text.Contains("TRIP SHEET") || text.Contains("DRIVER") || text.Contains("ODOMETER") || text.Contains("KM")) return "TRIPSHEET";
            if (text.Contains("DIESEL") || text.Contains("FUEL") || text.Contains("PUMP") || text.Contains("LITERS")) return "DIESEL";
            if (text.Contains("WASHBAY") || text.Contains("TRUCKSTOP") || text.Contains("CLEAN")) return "TRUCKSTOP_WASHBAY";
            if (text.Contains("JOBCARD") || text.Contains("JOB CARD") || text.Contains("WORKSHOP") || text.Contains("FAULT") || text.Contains("MECHANIC")) return "JOBCARD";
            // With no match, the type is INVOICE, which also selects the invoice template.
            return "INVOICE";
        }

        /// <summary>
        /// Filters byte-stream tokens in the RTM scan. It rejects short tokens, component-class
        /// prefixes and layout keywords, and keeps names that contain an upper-case letter or an
        /// underscore.
        /// </summary>
        private static bool IsRelevantReportToken(string word)
        {
            // Null, blank or shorter-than-three tokens are rejected. The caller's pattern already
            // yields at least three characters.
            if (string.IsNullOrWhiteSpace(word) || word.Length < 3) return false;
            // "Tpp" and "pp" prefixes are component and band class names, and the listed words are
            // layout syntax or boolean values, so none of them names a field.
            if (word.StartsWith("Tpp", StringComparison.OrdinalIgnoreCase) || word.StartsWith("pp", StringComparison.OrdinalIgnoreCase) ||
                word.Equals("object", StringComparison.OrdinalIgnoreCase) || word.Equals("end", StringComparison.OrdinalIgnoreCase) ||
                word.Equals("True", StringComparison.OrdinalIgnoreCase) || word.Equals("False", StringComparison.OrdinalIgnoreCase))
                return false;

            // For example, "DocNo" and "doc_no" are kept, while the all-lowercase "caption" is
            // dropped.
            return word.Any(char.IsUpper) || word.Contains("_");
        }
    }
}
