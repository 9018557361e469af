/*
 * Assembles everything a printed maintenance document needs, including company header, template
 * choice, counterparty details, references, line items and totals. It reads a chain of tables over
 * the caller's connection. The document number is first reduced to one or two candidate TRANNO
 * values, and a first guess at the document kind is made. The audittrans header row then confirms
 * or replaces that kind, and the kind in turn decides which stock tables, codes and fallbacks
 * apply. Line items come from the first source that yields rows, and synthetic header-level lines
 * are added when none do. Totals come from the lines when they carry amounts, otherwise from the
 * header row, and supplier invoices also get linked credit and debit sums.
 */
using System.Data;
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class MaintenanceInvoicingController : ControllerBase
{
    /// <summary>
    /// docNo may arrive URL-encoded and prefixed with '#', supplierCode is an optional account used
    /// to rank and filter rows, and templateId is null for the default template, 0 for none, or a
    /// positive template id. Most lookups sit in try blocks, so a failing query only leaves its
    /// fields empty. The audittrans header query and the job card detail table checks have no such
    /// guard, so their exceptions reach the caller.
    /// </summary>
    private async Task<MaintenanceDocumentBundle> BuildMaintenanceDocumentBundleAsync(
        IDbConnection conn, string docType, string docNo, string supplierCode, int? templateId)
    {
        // 1. Normalize parameters and determine Normalized Document Type
        var cleanDocNo = Uri.UnescapeDataString(docNo ?? string.Empty).Trim();
        // For example, "%23 CI001" unescapes to "# CI001", and stripping the leading hashes and
        // spaces leaves "CI001".
        var cleanDocNoNoHash = cleanDocNo.TrimStart('#').Trim();
        if (string.IsNullOrWhiteSpace(cleanDocNoNoHash))
        {
            // A number made only of hashes, such as "###", would strip to nothing, so the
            // unstripped text is kept rather than searching for an empty number.
            cleanDocNoNoHash = cleanDocNo;
        }

        // Both spellings are searched, because rows may store the number with or without the hash.
        // When they match ignoring case, only one entry remains. A null or blank docNo leaves this
        // empty, which skips every TRANNO query below.
        var docNos = new[] { cleanDocNo, cleanDocNoNoHash }
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // A null docType is treated as a supplier invoice. The checks run in order and the first
        // match wins, so "CUSTOMER_CREDIT" becomes CREDIT_NOTE rather than CUSTOMER_INVOICE.
        var normType = (docType ?? "SUPPLIER_INVOICE").Trim().ToUpperInvariant();
        string normDocType;
        // A bare "INVOICE" counts as a customer invoice only when the number starts with "MI", as
        // in "MI1045". Any other unmatched type, including "CI", falls through to
        // SUPPLIER_INVOICE.
        if (normType.Contains("CREDIT") || normType == "CC" || normType == "DC") normDocType = "CREDIT_NOTE";
        else if (normType.Contains("DEBIT") || normType == "CD" || normType == "DD") normDocType = "DEBIT_NOTE";
        else if (normType.Contains("CUSTOMER") || normType == "DI" || (normType == "INVOICE" && cleanDocNoNoHash.StartsWith("MI", StringComparison.OrdinalIgnoreCase))) normDocType = "CUSTOMER_INVOICE";
        else normDocType = "SUPPLIER_INVOICE";

        // DocNo is always the hash-stripped form. NormDocType is provisional here and is
        // overwritten once the audittrans row has been read.
        var bundle = new MaintenanceDocumentBundle { NormDocType = normDocType, DocNo = cleanDocNoNoHash };

        // ─── Company header details ───────────────────────────────────────────
        try
        {
            // Dapper returns a dynamic row that can be read as a column dictionary. When the table
            // is empty, the cast gives null and every company field keeps its initial value.
            var company = await conn.QueryFirstOrDefaultAsync<dynamic>("SELECT * FROM companyinfo LIMIT 1;");
            var companyDict = company as IDictionary<string, object?>;
            if (companyDict != null)
            {
                bundle.CompanyName  = GetDictStr(companyDict, "COMPANYNAME", "TALNOMEX WORKSHOP SERVICES");
                // Each nested call supplies the next column to try, so the registration number
                // comes from COMPANYREG, then REGNO, then an empty string.
                bundle.CompanyRegNo = GetDictStr(companyDict, "COMPANYREG", GetDictStr(companyDict, "REGNO", ""));
                bundle.CompanyVatNo = GetDictStr(companyDict, "COMPANYVAT", GetDictStr(companyDict, "VATNO", ""));
                bundle.CompanyTel   = GetDictStr(companyDict, "COMPANYTEL", GetDictStr(companyDict, "TELNO", ""));
                bundle.CompanyFax   = GetDictStr(companyDict, "COMPANYFAX", "");
                // The email address is taken from emailaddress, then compemail, then email, so
                // whichever column the schema has is used.
                bundle.CompanyEmail = GetDictStr(companyDict, "emailaddress", GetDictStr(companyDict, "compemail", GetDictStr(companyDict, "email", "")));

                // Blank lines are dropped before splitting. For example, ["12 Main Rd", "",
                // "Westside", "North"] gives Phys1 "12 Main Rd" and Phys2 "Westside, North".
                var physParts = new[]
                {
                    GetDictStr(companyDict, "ADDRESS1", ""),
                    GetDictStr(companyDict, "ADDRESS2", ""),
                    GetDictStr(companyDict, "ADDRESS3", ""),
                    GetDictStr(companyDict, "ADDRESS4", "")
                }.Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
                bundle.CompanyPhys1 = physParts.Count > 0 ? physParts[0] : "";
                bundle.CompanyPhys2 = physParts.Count > 1 ? string.Join(", ", physParts.Skip(1)) : "";
                bundle.CompanyPhysCode = GetDictStr(companyDict, "ADDRESSCODE", "");

                // Unlike the physical address, all non-blank postal parts, including the code, go
                // into one comma-joined string.
                var postalParts = new[]
                {
                    GetDictStr(companyDict, "POSTALADDRESS1", ""),
                    GetDictStr(companyDict, "POSTALADDRESS2", ""),
                    GetDictStr(companyDict, "POSTALCODE", "")
                }.Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
                bundle.CompanyPostal = postalParts.Count > 0 ? string.Join(", ", postalParts) : "";

                bundle.BankName   = GetDictStr(companyDict, "BANKDETAILS1", "");
                bundle.BranchName = GetDictStr(companyDict, "BANKDETAILS2", "");
                // The dedicated BT columns take precedence, and the generic BANKDETAILS3 and
                // BANKDETAILS4 columns are used only when those are empty.
                bundle.AccountNo  = GetDictStr(companyDict, "BTACCOUNTNO", GetDictStr(companyDict, "BANKDETAILS3", ""));
                bundle.BranchCode = GetDictStr(companyDict, "BTBRANCHCODE", GetDictStr(companyDict, "BANKDETAILS4", ""));

                var showLogo = GetDictStr(companyDict, "showlogo", "Y");
                var logo = GetDictBytes(companyDict, "logo");
                // A logo is shown unless showlogo is "N" in any case. Requiring more than 16 bytes
                // also guarantees that the two-byte signature check below has data to read.
                if (!string.Equals(showLogo, "N", StringComparison.OrdinalIgnoreCase) && logo != null && logo.Length > 16)
                {
                    bundle.LogoBytes = logo;
                    // The MIME type comes from the first two bytes, matched against the JPEG, GIF
                    // and BMP signatures. Anything else is labelled PNG.
                    var mime = logo[0] == 0xFF && logo[1] == 0xD8 ? "image/jpeg"
                             : logo[0] == 0x47 && logo[1] == 0x49 ? "image/gif"
                             : logo[0] == 0x42 && logo[1] == 0x4D ? "image/bmp"
                             : "image/png";
                    // A data URI lets the image be embedded inline in the rendered document, while
                    // LogoBytes keeps the raw bytes for other renderers.
                    bundle.LogoBase64 = "data:" + mime + ";base64," + Convert.ToBase64String(logo);
                }
            }
        }
        catch (Exception ex)
        {
            // Company details are optional for printing, so a failure is only logged and the
            // bundle continues with whatever was set before the error.
            _logger.LogWarning(ex, "Notice reading companyinfo for maintenance print document {DocNo}", cleanDocNoNoHash);
        }

        // ─── Print templates ──────────────────────────────────────────────────
        try
        {
            // Installations without the templates table simply get no available or selected
            // template.
            bool hasTemplates = await TableExistsCachedAsync(conn, "document_templates");
            if (hasTemplates)
            {
                // Only active templates are read. Defaults come first, then names in ascending
                // order, so FirstOrDefault below prefers defaults and breaks ties by name.
                var tplRows = await conn.QueryAsync<dynamic>(@"
                        SELECT autono AS Id,
                               autono AS AutoNo,
                               name AS Name,
                               COALESCE(template_type, '') AS Category,
                               COALESCE(template_type, '') AS TemplateType,
                               COALESCE(description, '') AS Description,
                               COALESCE(content, '') AS Content,
                               COALESCE(layout_config, '') AS LayoutConfig,
                               COALESCE(file_path, '') AS FilePath,
                               COALESCE(is_default, 'N') AS IsDefault
                        FROM document_templates
                        WHERE is_active = 'Y'
                        ORDER BY is_default DESC, name ASC;");
                var templates = tplRows.ToList();

                // Templates whose type is blank or not in this case-insensitive set are never
                // offered for maintenance documents.
                var allowedTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                {
                    "MAINTENANCE", "MAINTENANCE_INVOICE", "SUPPLIER_INVOICE", "CUSTOMER_INVOICE",
                    "CREDIT_NOTE", "SUPPLIER_CREDIT_NOTE", "MAINTENANCE_CREDIT_NOTE",
                    "DEBIT_NOTE", "SUPPLIER_DEBIT_NOTE", "MAINTENANCE_DEBIT_NOTE",
                    "JOBCARD", "INVOICE"
                };

                // Category is trimmed before the check, so " JOBCARD " still qualifies.
                bundle.AvailableTemplates = templates.Where(t =>
                {
                    string tplCat = ((string)(t.Category ?? "")).Trim();
                    return !string.IsNullOrEmpty(tplCat) && allowedTypes.Contains(tplCat);
                }).ToList();

                // An explicit 0 means print without a template, even when a default exists.
                if (templateId.HasValue && templateId.Value == 0)
                {
                    bundle.SelectedTemplate = null;
                }
                else if (templateId.HasValue && templateId.Value > 0)
                {
                    // A positive id must match one of the filtered templates. An inactive id, a
                    // disallowed id or an unknown id yields null, with no fallback to the default.
                    bundle.SelectedTemplate = bundle.AvailableTemplates.FirstOrDefault(t => Convert.ToInt32(t.Id) == templateId.Value);
                }
                else
                {
                    // With no id given (or a negative one), the first default template whose
                    // category fits the document kind is used. The kind here is the one guessed
                    // from the request, before audittrans may change it.
                    bundle.SelectedTemplate = bundle.AvailableTemplates.FirstOrDefault(t =>
                    {
                        if (!string.Equals((string)(t.IsDefault ?? "N"), "Y", StringComparison.OrdinalIgnoreCase)) return false;
                        string defCat = ((string)(t.Category ?? "")).Trim().ToUpperInvariant();
                        // Debit notes need "DEBIT" in the category. Supplier invoices accept any
                        // SUPPLIER category or MAINTENANCE_INVOICE, so a default
                        // SUPPLIER_CREDIT_NOTE template could match a supplier invoice.
                        return normDocType switch
                        {
                            "CREDIT_NOTE" => defCat.Contains("CREDIT"),
                            "DEBIT_NOTE" => defCat.Contains("DEBIT"),
                            "CUSTOMER_INVOICE" => defCat.Contains("CUSTOMER") || defCat == "MAINTENANCE_INVOICE",
                            _ => defCat.Contains("SUPPLIER") || defCat == "MAINTENANCE_INVOICE"
                        };
                    });
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Notice reading document_templates for maintenance print {DocNo}", cleanDocNoNoHash);
        }

        // These are audittrans TRANTYPE codes per document kind. "IN" appears under both supplier
        // and customer invoices.
        string[] auditTypesSupp = new[] { "CI", "CIN", "IN" };
        string[] auditTypesCred = new[] { "CC", "DC" };
        string[] auditTypesDebt = new[] { "CD", "DD" };
        string[] auditTypesCust = new[] { "DI", "IN" };

        // audittrans TRANTYPE codes for this document type
        string[] expectedAuditTypes = normDocType switch
        {
            "CREDIT_NOTE" => auditTypesCred,
            "DEBIT_NOTE"  => auditTypesDebt,
            "CUSTOMER_INVOICE" => auditTypesCust,
            _ => auditTypesSupp
        };

        // This is a first mapping from document kind to stocktrans TRANTYPE codes. It is
        // recomputed after the audittrans refinement, so the stock queries use the final kind.
        string[] expectedStockTypes = normDocType switch
        {
            "CREDIT_NOTE" => new[] { "CC" },
            "DEBIT_NOTE"  => new[] { "CD" },
            "CUSTOMER_INVOICE" => new[] { "DI", "SI" },
            _ => new[] { "CI" }
        };
        // An empty supplier code turns off account matching in the queries below through their
        // HasAccount and HasAcc flags.
        var cleanSupp = (supplierCode ?? string.Empty).Trim();

        // ─── Query audittrans for supplier / customer header ──────────────────
        IDictionary<string, object?>? auditDict = null;
        // With no usable number, auditDict stays null, and header totals then rely on
        // stocktransheader.
        if (docNos.Length > 0)
        {
            // The type and account only rank rows; they do not filter them. A row with the number
            // but another TRANTYPE or account can still be chosen when nothing better exists.
            // Among equal ranks, the highest AUTONO wins.
            var audit = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT *
                    FROM audittrans
                    WHERE TRANNO IN @DocNos
                    ORDER BY
                        CASE WHEN TRANTYPE IN @AuditTypes THEN 0 ELSE 1 END,
                        CASE WHEN @HasAccount = 1 AND ACCOUNT = @Account THEN 0 ELSE 1 END,
                        AUTONO DESC
                    LIMIT 1;",
                new { DocNos = docNos, AuditTypes = expectedAuditTypes, HasAccount = string.IsNullOrWhiteSpace(cleanSupp) ? 0 : 1, Account = cleanSupp });
            // If no row matches, this is null. Everything read from auditDict then falls back to
            // other sources.
            auditDict = audit as IDictionary<string, object?>;
        }

        // Refine normDocType strictly from audittrans.TRANTYPE if available
        var auditTranType = GetDictStr(auditDict, "TRANTYPE", "").ToUpperInvariant();
        // The stored TRANTYPE overrides the request. For example, a request for SUPPLIER_INVOICE
        // whose best audittrans row has TRANTYPE "DC" is printed as a credit note. Codes such as
        // "CI" or "IN" leave the guess unchanged.
        if (auditTranType == "CC" || auditTranType == "DC") normDocType = "CREDIT_NOTE";
        else if (auditTranType == "CD" || auditTranType == "DD") normDocType = "DEBIT_NOTE";
        else if (auditTranType == "DI") normDocType = "CUSTOMER_INVOICE";
        // This is where the bundle's kind becomes final, and every later branch uses the same
        // value.
        bundle.NormDocType = normDocType;

        // The kind may have changed above, so the stock TRANTYPE list is rebuilt. Otherwise the
        // stock queries would look for the wrong codes.
        expectedStockTypes = normDocType switch
        {
            "CREDIT_NOTE" => new[] { "CC" },
            "DEBIT_NOTE"  => new[] { "CD" },
            "CUSTOMER_INVOICE" => new[] { "DI", "SI" },
            _ => new[] { "CI" }
        };

        // ─── Query stocktransheader for entity & reference values ─────────────
        var resolvedAccount = !string.IsNullOrWhiteSpace(cleanSupp)
            ? cleanSupp
            : GetDictStr(auditDict, "ACCOUNT", "");

        IDictionary<string, object?>? sthDict = null;
        // Customer invoices never read stocktransheader, so sthDict stays null for them.
        if (docNos.Length > 0 && normDocType != "CUSTOMER_INVOICE")
        {
            try
            {
                // This ranks rows the same way as the audittrans query: matching stock type first,
                // then matching account, then newest AUTONO.
                var sth = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT *
                        FROM stocktransheader
                        WHERE TRANNO IN @DocNos
                        ORDER BY
                            CASE WHEN TRANTYPE IN @StTypes THEN 0 ELSE 1 END,
                            CASE WHEN @HasAcc = 1 AND ACCOUNTCODE = @Acc THEN 0 ELSE 1 END,
                            AUTONO DESC
                        LIMIT 1;",
                    new { DocNos = docNos, StTypes = expectedStockTypes, HasAcc = string.IsNullOrWhiteSpace(resolvedAccount) ? 0 : 1, Acc = resolvedAccount });
                sthDict = sth as IDictionary<string, object?>;

                // When neither the request nor audittrans gave an account, the stock header's
                // ACCOUNTCODE becomes the counterparty used for every later lookup.
                if (string.IsNullOrWhiteSpace(resolvedAccount))
                {
                    resolvedAccount = GetDictStr(sthDict, "ACCOUNTCODE", "");
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Notice reading stocktransheader for {DocNo}", cleanDocNoNoHash);
            }
        }

        // The title depends only on the final document kind, and any unrecognised kind prints as a
        // supplier invoice.
        bundle.DocTitle = normDocType switch
        {
            "CREDIT_NOTE" => "MAINTENANCE TAX CREDIT NOTE",
            "DEBIT_NOTE" => "MAINTENANCE TAX DEBIT NOTE",
            "CUSTOMER_INVOICE" => "MAINTENANCE CUSTOMER TAX INVOICE",
            _ => "SUPPLIER MAINTENANCE TAX INVOICE"
        };

        // The date comes from the audittrans date, then the stock header date. When neither row
        // exists, today's date is printed.
        bundle.DocDate = GetDictDate(auditDict, "TRANDATE")
                       ?? GetDictDate(sthDict, "TRANDATE")
                       ?? DateTime.Today;

        // Zero or negative periods are treated as unknown and stored as null.
        int finPeriod = GetDictInt(auditDict, "TRANPERIOD", 0);
        bundle.FinPeriod = finPeriod > 0 ? finPeriod : null;

        // EntityCode may be empty when no source gave an account. In that case all entity lookups
        // below are skipped, and the name ends up blank.
        bundle.EntityCode = resolvedAccount;
        if (normDocType == "CUSTOMER_INVOICE")
        {
            // ─── CUSTOMER (DEBTOR) DETAILS ──────────────────────────────────────
            IDictionary<string, object?>? cDict = null;
            // Customer details come from two tables. clients_info is preferred for tax, contact
            // and address fields, and clients is the fallback for each.
            IDictionary<string, object?>? ciDict = null;
            if (!string.IsNullOrWhiteSpace(resolvedAccount))
            {
                try
                {
                    // A failing or missing clients lookup leaves cDict null, and the name then
                    // falls back to the account code.
                    var c = await conn.QueryFirstOrDefaultAsync<dynamic>("SELECT * FROM clients WHERE DEB_CODE = @Acc LIMIT 1;", new { Acc = resolvedAccount });
                    cDict = c as IDictionary<string, object?>;
                }
                catch { }

                try
                {
                    // clients_info is optional. Its absence simply leaves ciDict null.
                    bool hasTable = await TableExistsCachedAsync(conn, "clients_info");
                    if (hasTable)
                    {
                        var ci = await conn.QueryFirstOrDefaultAsync<dynamic>("SELECT * FROM clients_info WHERE DEB_CODE = @Acc LIMIT 1;", new { Acc = resolvedAccount });
                        ciDict = ci as IDictionary<string, object?>;
                    }
                }
                catch { }
            }

            var cName = GetDictFirstStr(cDict, "DEB_NAME", "NAME", "CLIENTNAME");
            // If no client name column has text, the account code itself is printed as the
            // customer name.
            bundle.EntityName = !string.IsNullOrWhiteSpace(cName) ? cName : resolvedAccount;
            
            // Each field is taken from clients_info first, then from clients only when the first
            // result is blank.
            var cVat = GetDictFirstStr(ciDict, "DEB_VAT_NO", "VAT_NO", "VATNO", "VATREGNO");
            if (string.IsNullOrWhiteSpace(cVat)) cVat = GetDictFirstStr(cDict, "DEB_VAT_NO", "VAT_NO", "VATNO", "VATREGNO");
            bundle.EntityVatNo = cVat;

            var cReg = GetDictFirstStr(ciDict, "DEB_REG_NO", "REG_NO", "REGNO", "COMPREGNO");
            if (string.IsNullOrWhiteSpace(cReg)) cReg = GetDictFirstStr(cDict, "DEB_REG_NO", "REG_NO", "REGNO", "COMPREGNO");
            bundle.EntityRegNo = cReg;

            var cConpP = GetDictFirstStr(ciDict, "DEB_CONTACT_PERSON1", "DEB_CONTACT", "CONTACTPERSON", "CONTACT");
            if (string.IsNullOrWhiteSpace(cConpP)) cConpP = GetDictFirstStr(cDict, "DEB_CONTACT_PERSON1", "DEB_CONTACT", "CONTACT");
            bundle.EntityContact = cConpP;

            var cTel = GetDictFirstStr(ciDict, "DEB_TEL_NO1", "DEB_TEL", "TELNO", "TELEPHONE");
            if (string.IsNullOrWhiteSpace(cTel)) cTel = GetDictFirstStr(cDict, "DEB_TEL_NO1", "DEB_TEL", "TELNO", "TELEPHONE");
            bundle.EntityTel = cTel;

            // The address is built from up to three lines plus a code from clients_info, and blank
            // parts are skipped.
            var addrParts = new List<string>();
            var a1 = GetDictFirstStr(ciDict, "DEB_PHYSICAL_NO1", "DEB_ADDRESS_NO1", "DEB_ADDRESS1", "DEB_ADDR1", "ADDRESS1", "DEB_POSTAL_NO1");
            var a2 = GetDictFirstStr(ciDict, "DEB_PHYSICAL_NO2", "DEB_ADDRESS_NO2", "DEB_ADDRESS2", "DEB_ADDR2", "ADDRESS2", "DEB_POSTAL_NO2");
            var a3 = GetDictFirstStr(ciDict, "DEB_PHYSICAL_NO3", "DEB_ADDRESS_NO3", "DEB_ADDRESS3", "DEB_ADDR3", "ADDRESS3", "DEB_POSTAL_NO3");
            var ac = GetDictFirstStr(ciDict, "DEB_PHYSICAL_CODE", "DEB_POSTAL_CODE", "POSTALCODE");
            
            if (!string.IsNullOrWhiteSpace(a1)) addrParts.Add(a1);
            if (!string.IsNullOrWhiteSpace(a2)) addrParts.Add(a2);
            if (!string.IsNullOrWhiteSpace(a3)) addrParts.Add(a3);
            if (!string.IsNullOrWhiteSpace(ac)) addrParts.Add(ac);

            // clients is consulted only when clients_info gave no address part at all. Mixing the
            // two sources within one address is never done.
            if (addrParts.Count == 0 && cDict != null)
            {
                a1 = GetDictFirstStr(cDict, "DEB_PHYSICAL_NO1", "DEB_ADDRESS1", "DEB_ADDR1", "ADDRESS1", "DEB_POSTAL_NO1");
                a2 = GetDictFirstStr(cDict, "DEB_PHYSICAL_NO2", "DEB_ADDRESS2", "DEB_ADDR2", "ADDRESS2", "DEB_POSTAL_NO2");
                ac = GetDictFirstStr(cDict, "DEB_POSTAL_CODE", "POSTALCODE");
                if (!string.IsNullOrWhiteSpace(a1)) addrParts.Add(a1);
                if (!string.IsNullOrWhiteSpace(a2)) addrParts.Add(a2);
                if (!string.IsNullOrWhiteSpace(ac)) addrParts.Add(ac);
            }
            // Repeated parts are dropped ignoring case. For example, a postal code that also
            // appears as line three prints once.
            bundle.EntityAddress = string.Join(", ", addrParts.Distinct(StringComparer.OrdinalIgnoreCase));
        }
        else
        {
            // ─── SUPPLIER (CREDITOR) DETAILS ────────────────────────────────────
            IDictionary<string, object?>? ciDict = null;
            if (!string.IsNullOrWhiteSpace(resolvedAccount))
            {
                try
                {
                    // Supplier master data is looked up by CRNUMBER against the resolved account.
                    var ci = await conn.QueryFirstOrDefaultAsync<dynamic>("SELECT * FROM subgeneralinfo WHERE CRNUMBER = @Acc LIMIT 1;", new { Acc = resolvedAccount });
                    ciDict = ci as IDictionary<string, object?>;
                }
                catch { }
            }

            var supName = GetDictFirstStr(ciDict, "CRNAME", "CRE_NAME", "NAME");
            // When the supplier master has no name, the stock header's ACCOUNTNAME is used, then
            // the account code.
            if (string.IsNullOrWhiteSpace(supName))
            {
                supName = GetDictStr(sthDict, "ACCOUNTNAME", resolvedAccount);
            }
            bundle.EntityName = !string.IsNullOrWhiteSpace(supName) ? supName : resolvedAccount;

            // These fields are only read from the supplier master, so they stay blank when that
            // row is missing.
            bundle.EntityVatNo = GetDictFirstStr(ciDict, "CRE_VAT_NO", "CRVATNO", "VATNO", "VAT_NO", "VATREGNO");
            bundle.EntityRegNo = GetDictFirstStr(ciDict, "CRE_REG_NO", "CRREGNO", "REGNO", "REG_NO", "COMPREGNO");
            bundle.EntityContact = GetDictFirstStr(ciDict, "CRE_CONTACT", "CRCONTACT", "CONTACTPERSON", "CONTACT");
            bundle.EntityTel = GetDictFirstStr(ciDict, "CRE_TEL_NO1", "CRTELNO", "CRTEL", "TELNO", "TELEPHONE");

            var supAddrParts = new List<string>();
            var sa1 = GetDictFirstStr(ciDict, "CRE_ADDRESS_NO1", "CRADDRESS1", "ADDRESS1", "ADD1");
            var sa2 = GetDictFirstStr(ciDict, "CRE_ADDRESS_NO2", "CRADDRESS2", "ADDRESS2", "ADD2");
            var sa3 = GetDictFirstStr(ciDict, "CRE_ADDRESS_NO3", "CRADDRESS3", "ADDRESS3", "ADD3");
            var sac = GetDictFirstStr(ciDict, "CRE_ADDRESS_CODE", "CRADDRESSCODE", "POSTALCODE", "ADDRESSCODE");
            
            if (!string.IsNullOrWhiteSpace(sa1)) supAddrParts.Add(sa1);
            if (!string.IsNullOrWhiteSpace(sa2)) supAddrParts.Add(sa2);
            if (!string.IsNullOrWhiteSpace(sa3)) supAddrParts.Add(sa3);
            if (!string.IsNullOrWhiteSpace(sac)) supAddrParts.Add(sac);

            // When the supplier master has no address, the stock header's ADDINFO lines are used
            // instead.
            if (supAddrParts.Count == 0 && sthDict != null)
            {
                supAddrParts.AddRange(new[]
                {
                    GetDictStr(sthDict, "ADDINFO1", ""),
                    GetDictStr(sthDict, "ADDINFO2", ""),
                    GetDictStr(sthDict, "ADDINFO3", ""),
                    GetDictStr(sthDict, "ADDINFO4", "")
                }.Where(s => !string.IsNullOrWhiteSpace(s)));
            }
            bundle.EntityAddress = string.Join(", ", supAddrParts.Distinct(StringComparer.OrdinalIgnoreCase));
        }

        // LINKEDINVNO carries a typed link such as "PO-123", "JC-45" or "VEH-ABC123", or for notes
        // the original invoice number.
        var linkedInv = GetDictStr(auditDict, "LINKEDINVNO", "");
        var loadDieselOrder = GetDictInt(auditDict, "LOADDIESELORDER", 0);

        // Header Internal & Reference Numbers
        bundle.DocketNo = GetDictStr(sthDict, "SUPPREF", "");
        bundle.RefNo    = GetDictStr(sthDict, "TRANREF", "");
        // The audittrans REASON wins, and the stock header REMARKS are used only when it is empty.
        // The reason later doubles as the description of synthetic lines.
        bundle.Reason   = GetDictStr(auditDict, "REASON", GetDictStr(sthDict, "REMARKS", ""));

        // Zero means no job card or purchase order was found. Each source below fills these only
        // while they are still zero.
        int jcNo = 0;
        int poNo = 0;

        // Credit and debit notes use the link as a back-reference to the original invoice rather
        // than parsing it for PO or job card numbers.
        if (normDocType == "CREDIT_NOTE" || normDocType == "DEBIT_NOTE")
        {
            // For credit/debit notes: Get original document reference
            if (!string.IsNullOrWhiteSpace(linkedInv) &&
                !string.Equals(linkedInv, "DIRECT", StringComparison.OrdinalIgnoreCase) &&
                !linkedInv.StartsWith("VEH-", StringComparison.OrdinalIgnoreCase))
            {
                // "DIRECT" and vehicle links are not invoice numbers. In those cases the original
                // invoice falls back to TRANREF, then SUPPREF.
                bundle.OriginalInvNo = linkedInv;
            }
            else if (!string.IsNullOrWhiteSpace(bundle.RefNo))
            {
                bundle.OriginalInvNo = bundle.RefNo;
            }
            else if (!string.IsNullOrWhiteSpace(bundle.DocketNo))
            {
                bundle.OriginalInvNo = bundle.DocketNo;
            }

            // For notes, the job card comes only from LOADDIESELORDER.
            if (loadDieselOrder > 0) jcNo = loadDieselOrder;
        }
        else
        {
            // For supplier/customer invoice: Get links (PO/JC/VEH)
            if (linkedInv.StartsWith("PO-", StringComparison.OrdinalIgnoreCase) &&
                int.TryParse(linkedInv.Substring(3).Trim(), out var p) && p > 0)
            {
                // The else-if chain parses at most one prefix. For example, "JC- 56" yields job
                // card 56 after trimming, while "PO-0" sets nothing and stops the chain, so the JC
                // branch is not tried.
                poNo = p;
            }
            else if (linkedInv.StartsWith("JC-", StringComparison.OrdinalIgnoreCase) &&
                     int.TryParse(linkedInv.Substring(3).Trim(), out var j) && j > 0)
            {
                jcNo = j;
            }
            else if (linkedInv.StartsWith("VEH-", StringComparison.OrdinalIgnoreCase))
            {
                // A vehicle link fixes the registration, and the job card registration below then
                // does not overwrite it.
                bundle.VehicleReg = linkedInv.Substring(4).Trim();
            }

            // LOADDIESELORDER supplies the job card only when the link did not.
            if (jcNo <= 0 && loadDieselOrder > 0) jcNo = loadDieselOrder;

            var orderNoStr = GetDictStr(sthDict, "ORDERNO", "");
            // The stock header ORDERNO must parse as a positive integer to count as a purchase
            // order.
            if (poNo <= 0 && int.TryParse(orderNoStr, out var oNo) && oNo > 0) poNo = oNo;

            // If supplier and still no PO from linkage, search PO by document/account
            if (poNo <= 0 && normDocType == "SUPPLIER_INVOICE" && docNos.Length > 0)
            {
                try
                {
                    // For supplier invoices, the newest purchase order recorded against this
                    // invoice number is used, limited to the resolved account when one is known.
                    var poRow = await conn.QueryFirstOrDefaultAsync<int?>(@"
                            SELECT ORDERNO FROM purchorder
                            WHERE INVOICENO IN @DocNos
                              AND (@HasAcc = 0 OR ACCOUNTCODE = @Acc)
                            ORDER BY ORDERNO DESC LIMIT 1;",
                        new { DocNos = docNos, HasAcc = string.IsNullOrWhiteSpace(resolvedAccount) ? 0 : 1, Acc = resolvedAccount });
                    // A null result or a non-positive ORDERNO leaves poNo at zero.
                    if (poRow.HasValue && poRow.Value > 0) poNo = poRow.Value;
                }
                catch { }
            }

            if (jcNo <= 0 && normDocType == "CUSTOMER_INVOICE" && docNos.Length > 0)
            {
                // For customer invoices: Search jobcards by reference
                try
                {
                    // For customer invoices without a job card, the newest job card whose
                    // REFERENCENO matches the document number is used.
                    var jcRow = await conn.QueryFirstOrDefaultAsync<int?>(@"
                            SELECT JOBCARDNO FROM jobcards
                            WHERE REFERENCENO IN @DocNos
                            ORDER BY JOBCARDNO DESC LIMIT 1;",
                        new { DocNos = docNos });
                    if (jcRow.HasValue && jcRow.Value > 0) jcNo = jcRow.Value;
                }
                catch { }
            }
        }

        // Populate Vehicle & Kms info from Job Card
        IDictionary<string, object?>? jcDict = null;
        // The job card row supplies vehicle, fleet, odometer, docket and order details.
        if (jcNo > 0)
        {
            try
            {
                var jc = await conn.QueryFirstOrDefaultAsync<dynamic>("SELECT * FROM jobcards WHERE JOBCARDNO = @No LIMIT 1;", new { No = jcNo });
                jcDict = jc as IDictionary<string, object?>;
                if (jcDict != null)
                {
                    // JobCardNo is set only when the row actually exists. jcNo is still used for
                    // line lookups even if this query fails.
                    bundle.JobCardNo = jcNo;
                    if (string.IsNullOrWhiteSpace(bundle.VehicleReg))
                        bundle.VehicleReg = GetDictStr(jcDict, "TRUCKREGNO", "");
                    
                    // Populate FleetNo and KmReading from the job card
                    bundle.FleetNo = GetDictStr(jcDict, "FLEETNO", "");
                    // FleetNo is taken here first. The truckinfo lookup near the end runs only
                    // when this leaves it blank.
                    bundle.KmReading = GetDictInt(jcDict, "KMREADING", 0);

                    // The job card docket fills DocketNo only when the stock header gave no
                    // SUPPREF.
                    if (string.IsNullOrWhiteSpace(bundle.DocketNo))
                        bundle.DocketNo = GetDictStr(jcDict, "DOCKETNO", "");

                    // If PO wasn't linked, grab order ref from jobcard
                    if (poNo <= 0)
                    {
                        // The job card's ORDERNO is the last source for the purchase order number.
                        var joRef = GetDictInt(jcDict, "ORDERNO", 0);
                        if (joRef > 0) poNo = joRef;
                    }
                }
            }
            catch { }
        }

        // OrderNo stays unset when no purchase order was found. The stocktrans lines can still
        // fill it later.
        if (poNo > 0) bundle.OrderNo = poNo.ToString();

        // ─── Query Detail Records (Prioritize stocktransmisc context) ─────────
        if (docNos.Length > 0 && normDocType != "CUSTOMER_INVOICE")
        {
            try
            {
                // Line items come preferably from stocktransmisc, filtered by number, the final
                // stock type and, when known, the account.
                var misc = await conn.QueryAsync<dynamic>(@"
                        SELECT *
                        FROM stocktransmisc
                        WHERE TRANNO IN @DocNos
                          AND TRANTYPE IN @StTypes
                          AND (@HasAcc = 0 OR ACCOUNTCODE = @Acc)
                        ORDER BY AUTONO ASC;",
                    new { DocNos = docNos, StTypes = expectedStockTypes, HasAcc = string.IsNullOrWhiteSpace(resolvedAccount) ? 0 : 1, Acc = resolvedAccount });
                var whMiscRows = misc.ToList();
                // If the account filter removed every row, the same query is repeated with the
                // filter off, so lines recorded under another account still print.
                if (whMiscRows.Count == 0 && !string.IsNullOrWhiteSpace(resolvedAccount))
                {
                    var miscAll = await conn.QueryAsync<dynamic>(@"
                        SELECT *
                        FROM stocktransmisc
                        WHERE TRANNO IN @DocNos
                          AND TRANTYPE IN @StTypes
                          AND (@HasAcc = 0 OR ACCOUNTCODE = @Acc)
                        ORDER BY AUTONO ASC;",
                        new { DocNos = docNos, StTypes = expectedStockTypes, HasAcc = 0, Acc = "" });
                    whMiscRows = miscAll.ToList();
                }
                // Line numbers run from 1 in AUTONO order.
                int idx = 1;
                foreach (var row in whMiscRows)
                {
                    var rd = row as IDictionary<string, object?>;
                    decimal qty = GetDictDec(rd, "STOCKQTY", 0);
                    // The quantity comes from STOCKQTY, then DEBITQTY if non-zero, then CREDITQTY.
                    // A line where all three are zero counts as one unit, so the rate and
                    // percentage calculations never divide by zero.
                    if (qty == 0) qty = GetDictDec(rd, "DEBITQTY", 0) != 0 ? GetDictDec(rd, "DEBITQTY", 0) : GetDictDec(rd, "CREDITQTY", 0);
                    if (qty == 0) qty = 1.0m;

                    decimal sub = GetDictDec(rd, "SUBTOTAL", 0);
                    decimal vat = GetDictDec(rd, "VATAMOUNT", 0);
                    decimal tot = GetDictDec(rd, "TOTAL", 0);
                    // A zero TOTAL is rebuilt from its parts. For example, a subtotal of 200 with
                    // VAT of 30 gives 230.
                    if (tot == 0 && (sub != 0 || vat != 0)) tot = sub + vat;

                    decimal unit = GetDictDec(rd, "UNITPRICE", 0);
                    // A missing unit price is derived from the subtotal. For example, 250 over 3
                    // units gives 83.33.
                    if (unit == 0 && sub != 0 && qty != 0) unit = Math.Round(sub / qty, 2);

                    // The computed value is only the fallback for an absent VATPERC. For example,
                    // a VAT of 37.50 on a subtotal of 250 gives 15.0. Abs keeps the percentage
                    // positive on negative credit amounts.
                    decimal vperc = GetDictDec(rd, "VATPERC", (vat != 0 && sub != 0) ? Math.Round(Math.Abs(vat / sub) * 100.0m, 1) : 0.0m);

                    // Rows flagged STOCKITEM "Y" are shown as Parts, and everything else is shown
                    // as Direct / Misc.
                    bundle.Lines.Add(new MaintenancePrintLineItem
                    {
                        LineNo      = idx++,
                        StockCode   = GetDictStr(rd, "STOCKCODE", ""),
                        Category    = GetDictStr(rd, "STOCKITEM", "N") == "Y" ? "Parts" : "Direct / Misc",
                        Description = GetDictStr(rd, "STOCKDESCRIPTION", "Workshop Expense / Item"),
                        TruckRegNo  = GetDictStr(rd, "TRUCKREGNO", ""),
                        TrailerRegNo= GetDictStr(rd, "TRAILERREGNO", ""),
                        GlAccount   = GetDictStr(rd, "glaccount", ""),
                        Qty         = qty,
                        Rate        = unit,
                        Subtotal    = sub,
                        VatPerc     = vperc,
                        Vat         = vat,
                        Total       = tot
                    });
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Notice reading stocktransmisc for {DocNo}", cleanDocNoNoHash);
            }
        }

        // stocktrans is read only when stocktransmisc gave no lines or failed. It uses the same
        // filters and the same account-free retry.
        if (bundle.Lines.Count == 0 && docNos.Length > 0 && normDocType != "CUSTOMER_INVOICE")
        {
            // View/Print fallback to main stock lines
            try
            {
                var stLinesPk = await conn.QueryAsync<dynamic>(@"
                        SELECT *
                        FROM stocktrans
                        WHERE TRANNO IN @DocNos
                          AND TRANTYPE IN @StTypes
                          AND (@HasAcc = 0 OR ACCOUNTCODE = @Acc)
                        ORDER BY AUTONO ASC;",
                    new { DocNos = docNos, StTypes = expectedStockTypes, HasAcc = string.IsNullOrWhiteSpace(resolvedAccount) ? 0 : 1, Acc = resolvedAccount });
                var stLines = stLinesPk.ToList();
                // As with stocktransmisc, the query is retried without the account filter only
                // when an account was known and the first attempt found nothing.
                if (stLines.Count == 0 && !string.IsNullOrWhiteSpace(resolvedAccount))
                {
                    var stLinesAll = await conn.QueryAsync<dynamic>(@"
                        SELECT *
                        FROM stocktrans
                        WHERE TRANNO IN @DocNos
                          AND TRANTYPE IN @StTypes
                          AND (@HasAcc = 0 OR ACCOUNTCODE = @Acc)
                        ORDER BY AUTONO ASC;",
                        new { DocNos = docNos, StTypes = expectedStockTypes, HasAcc = 0, Acc = "" });
                    stLines = stLinesAll.ToList();
                }
                int idx = 1;
                foreach (var row in stLines)
                {
                    var rd = row as IDictionary<string, object?>;
                    decimal qty = GetDictDec(rd, "STOCKQTY", 0);
                    if (qty == 0) qty = GetDictDec(rd, "DEBITQTY", 0) != 0 ? GetDictDec(rd, "DEBITQTY", 0) : GetDictDec(rd, "CREDITQTY", 0);
                    if (qty == 0) qty = 1.0m;

                    decimal sub = GetDictDec(rd, "SUBTOTAL", 0);
                    decimal vat = GetDictDec(rd, "VATAMOUNT", 0);
                    decimal tot = GetDictDec(rd, "TOTAL", 0);
                    if (tot == 0 && (sub != 0 || vat != 0)) tot = sub + vat;

                    decimal unit = GetDictDec(rd, "UNITPRICE", 0);
                    if (unit == 0 && sub != 0 && qty != 0) unit = Math.Round(sub / qty, 2);

                    decimal vperc = GetDictDec(rd, "VATPERC", (vat != 0 && sub != 0) ? Math.Round(Math.Abs(vat / sub) * 100.0m, 1) : 0.0m);
                    int lineOrderNo = GetDictInt(rd, "ORDERNO", 0);
                    // The first stock line with a positive ORDERNO supplies the order number when
                    // no earlier source did.
                    if (string.IsNullOrWhiteSpace(bundle.OrderNo) && lineOrderNo > 0) bundle.OrderNo = lineOrderNo.ToString();

                    // Every stocktrans row is printed as Parts, with no STOCKITEM check.
                    bundle.Lines.Add(new MaintenancePrintLineItem
                    {
                        LineNo      = idx++,
                        StockCode   = GetDictStr(rd, "STOCKCODE", ""),
                        Category    = "Parts",
                        Description = GetDictStr(rd, "STOCKDESCRIPTION", "Workshop Stock Item"),
                        TruckRegNo  = GetDictStr(rd, "TRUCKREGNO", ""),
                        TrailerRegNo= GetDictStr(rd, "TRAILERREGNO", ""),
                        GlAccount   = GetDictStr(rd, "GLACCOUNT", ""),
                        Qty         = qty,
                        Rate        = unit,
                        Subtotal    = sub,
                        VatPerc     = vperc,
                        Vat         = vat,
                        Total       = tot
                    });
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Notice reading stocktrans for {DocNo}", cleanDocNoNoHash);
            }
        }

        // Supplier invoices with a known purchase order but no stock lines print the order's
        // detail lines instead.
        if (bundle.Lines.Count == 0 && poNo > 0 && normDocType == "SUPPLIER_INVOICE")
        {
            // Pull PO line items
            try
            {
                var poLinesPk = await conn.QueryAsync<dynamic>(@"
                        SELECT *
                        FROM purchorderdetail
                        WHERE ORDERNO = @OrderNo
                        ORDER BY AUTONO ASC;",
                    new { OrderNo = poNo });
                var poLines = poLinesPk.ToList();
                int idx = 1;
                foreach (var row in poLines)
                {
                    var rd = row as IDictionary<string, object?>;
                    // The quantity is never below 0.01, so it is always positive and the rate
                    // fallback always divides by it.
                    decimal qty = Math.Max(0.01m, GetDictDec(rd, "STOCKQTY", 1.0m));
                    // The TOTAL* columns win over SUBTOTAL, VATAMOUNT and TOTAL. The inclusive
                    // total defaults to excl plus VAT.
                    decimal sub = GetDictDec(rd, "TOTALEXCL", GetDictDec(rd, "SUBTOTAL", 0));
                    decimal vat = GetDictDec(rd, "TOTALVAT", GetDictDec(rd, "VATAMOUNT", 0));
                    decimal tot = GetDictDec(rd, "TOTALINCL", GetDictDec(rd, "TOTAL", sub + vat));

                    // When the row has no VATPERC, any positive VAT is labelled 15%; otherwise the
                    // line shows 0%.
                    bundle.Lines.Add(new MaintenancePrintLineItem
                    {
                        LineNo      = idx++,
                        StockCode   = GetDictStr(rd, "STOCKCODE", ""),
                        Category    = "Parts",
                        Description = GetDictStr(rd, "STOCKDESCRIPTION", "Purchase Order Item"),
                        Qty         = qty,
                        Rate        = GetDictDec(rd, "STOCKUNITPRICE", qty > 0 ? Math.Round(sub / qty, 2) : sub),
                        Subtotal    = sub,
                        VatPerc     = GetDictDec(rd, "VATPERC", vat > 0 ? 15.0m : 0.0m),
                        Vat         = vat,
                        Total       = tot
                    });
                }
            }
            catch { }
        }

        // This applies to any document kind that still has no lines but has a job card number.
        // Parts are read first, then labour.
        if (bundle.Lines.Count == 0 && jcNo > 0)
        {
            // Pull Job Card parts
            bool hasJcdTable = await TableExistsCachedAsync(conn, "jobcarddetail");
            // jobcarddetail is preferred, and jobcards_detail is used only when the first table is
            // absent. With neither table, parts are skipped.
            var jcdTableName = hasJcdTable ? "jobcarddetail" : (await TableExistsCachedAsync(conn, "jobcards_detail") ? "jobcards_detail" : "");
            if (!string.IsNullOrEmpty(jcdTableName))
            {
                try
                {
                    // The table name can only be one of the two literal names chosen above.
                    var jcdParts = await conn.QueryAsync<dynamic>($@"
                            SELECT *
                            FROM {jcdTableName}
                            WHERE JOBCARDNO = @No
                            ORDER BY AUTONO ASC;",
                        new { No = jcNo });
                    var jcdRows = jcdParts.ToList();
                    int idx = 1;
                    foreach (var row in jcdRows)
                    {
                        var rd = row as IDictionary<string, object?>;
                        // STOCKQTY, then QTY, gives the quantity, with the same 0.01 floor used
                        // for purchase order lines.
                        decimal qty  = Math.Max(0.01m, GetDictDec(rd, "STOCKQTY", GetDictDec(rd, "QTY", 1.0m)));
                        decimal sub  = GetDictDec(rd, "TOTALEXCL", GetDictDec(rd, "SUBTOTAL", 0));
                        decimal vat  = GetDictDec(rd, "TOTALVAT", GetDictDec(rd, "VATAMOUNT", 0));
                        decimal tot  = GetDictDec(rd, "TOTALINCL", GetDictDec(rd, "TOTAL", sub + vat));

                        // Parts and labour lines carry the document's vehicle registration,
                        // because the detail rows are not read for one.
                        bundle.Lines.Add(new MaintenancePrintLineItem
                        {
                            LineNo      = idx++,
                            StockCode   = GetDictStr(rd, "STOCKCODE", ""),
                            Category    = "Parts",
                            Description = GetDictFirstStr(rd, "STOCKDESCRIPTION", "DESCRIPTION") is string s1 && s1.Length > 0 ? s1 : "Material / Part",
                            TruckRegNo  = bundle.VehicleReg,
                            Qty         = qty,
                            Rate        = GetDictDec(rd, "STOCKUNITPRICE", GetDictDec(rd, "UNITPRICE", qty > 0 ? Math.Round(sub / qty, 2) : sub)),
                            Subtotal    = sub,
                            VatPerc     = GetDictDec(rd, "VATPERC", vat > 0 ? 15.0m : 0.0m),
                            Vat         = vat,
                            Total       = tot
                        });
                    }
                }
                catch { }
            }

            // Pull Job Card labour
            bool hasJcl = await TableExistsCachedAsync(conn, "jobcardlabour");
            // Labour lines are added even when parts lines were found, since both steps run under
            // the single empty-lines check above.
            if (hasJcl)
            {
                try
                {
                    var jcLab = await conn.QueryAsync<dynamic>(@"
                            SELECT *
                            FROM jobcardlabour
                            WHERE JOBCARDNO = @No
                            ORDER BY AUTONO ASC;",
                        new { No = jcNo });
                    var lList = jcLab.ToList();
                    // Labour numbering continues after the parts. With 3 parts, the first labour
                    // line is number 4.
                    int idx = bundle.Lines.Count + 1;
                    foreach (var row in lList)
                    {
                        var rd = row as IDictionary<string, object?>;
                        var empCode = GetDictStr(rd, "EMPLOYEECODE", "LABOUR");
                        var desc = GetDictFirstStr(rd, "DESCRIPTION", "WORKDONE");
                        if (string.IsNullOrWhiteSpace(desc)) desc = "Workshop Labour - " + empCode;
                        
                        // Hours are the quantity, with a floor of 0.01.
                        decimal qty = Math.Max(0.01m, GetDictDec(rd, "EMPLOYEEHOURS", 1.0m));
                        decimal sub = GetDictDec(rd, "EMPLOYEECOST", 0);
                        // Labour VAT is always 15% of the cost, whatever the row holds. For
                        // example, a cost of 400 gives VAT 60 and a total of 460.
                        decimal vat = Math.Round(sub * 0.15m, 2);
                        
                        bundle.Lines.Add(new MaintenancePrintLineItem
                        {
                            LineNo      = idx++,
                            StockCode   = empCode,
                            Category    = "Labour",
                            Description = desc,
                            TruckRegNo  = bundle.VehicleReg,
                            Qty         = qty,
                            Rate        = GetDictDec(rd, "EMPLOYEERATE", qty > 0 ? Math.Round(sub / qty, 2) : sub),
                            Subtotal    = sub,
                            VatPerc     = 15.0m,
                            Vat         = vat,
                            Total       = sub + vat
                        });
                    }
                }
                catch { }
            }
        }

        // Header-level totals
        var headerExcl = auditDict != null ? GetDictDec(auditDict, "SUBTOTAL", 0) : GetDictDec(sthDict, "TOTALEXCL", 0);
        // Header totals come from audittrans when that row exists, even if its amounts are zero.
        // Otherwise they come from stocktransheader, and with neither row they are all zero.
        var headerVat  = auditDict != null ? GetDictDec(auditDict, "VATAMOUNT", 0) : GetDictDec(sthDict, "TOTALVAT", 0);
        
        decimal headerIncl = 0;
        if (auditDict != null)
        {
            var creditAmt = GetDictDec(auditDict, "CREDITAMOUNT", 0);
            var debitAmt  = GetDictDec(auditDict, "DEBITAMOUNT", 0);
            // Credit notes and customer invoices prefer DEBITAMOUNT, and other kinds prefer
            // CREDITAMOUNT. The other column is used when the preferred one is not positive.
            if (normDocType == "CREDIT_NOTE" || normDocType == "CUSTOMER_INVOICE")
                headerIncl = debitAmt > 0 ? debitAmt : creditAmt;
            else
                headerIncl = creditAmt > 0 ? creditAmt : debitAmt;
            
            // When neither amount is positive, the inclusive total is rebuilt. For example, excl
            // 1000 plus VAT 150 gives 1150.
            if (headerIncl <= 0) headerIncl = headerExcl + headerVat;
        }
        else if (sthDict != null)
        {
            // The stock header's TOTALINCL is used, with excl plus VAT when it is absent.
            headerIncl = GetDictDec(sthDict, "TOTALINCL", headerExcl + headerVat);
        }

        // Fallback for customer invoices that came from the Tax Invoice screen which
        // only persists the audittrans header (MI* documents have no stocktransmisc/
        // stocktransheader detail rows). When the detail fetch yields nothing, or an
        // inconsistent subset, synthesize one header-level line from the audittrans
        // totals so the printed document and grid always match.
        if (normDocType == "CUSTOMER_INVOICE" && headerExcl > 0)
        {
            // A difference of up to 0.05 is tolerated. For example, lines summing to 999.96
            // against a header of 1000 are kept, but 999.90 triggers the replacement.
            var detailSubtotal = bundle.Lines.Sum(l => l.Subtotal);
            if (bundle.Lines.Count == 0 || Math.Abs(detailSubtotal - headerExcl) > 0.05m)
            {
                bundle.Lines.Clear();
                // The percentage is derived from the header. For example, VAT 150 on 1000 gives
                // 15.0, and without positive VAT it shows 0.
                var vatPerc = headerVat > 0 && headerExcl > 0 ? Math.Round(headerVat / headerExcl * 100.0m, 1) : 0.0m;
                // The single service line is coded after the job card, such as "JC-77", or "MAINT"
                // when there is none.
                bundle.Lines.Add(new MaintenancePrintLineItem
                {
                    LineNo      = 1,
                    StockCode   = jcNo > 0 ? $"JC-{jcNo}" : "MAINT",
                    Category    = "Service",
                    Description = !string.IsNullOrWhiteSpace(bundle.Reason) ? bundle.Reason : (jcNo > 0 ? $"Workshop Maintenance & Repairs — Job Card #{jcNo}" : "Workshop Maintenance Service"),
                    TruckRegNo  = bundle.VehicleReg,
                    Qty         = 1.0m,
                    Rate        = headerExcl,
                    Subtotal    = headerExcl,
                    VatPerc     = vatPerc,
                    Vat         = headerVat,
                    Total       = headerIncl
                });
            }
        }

        // If no detail lines were found, create a generic header line item
        // so the grid stays consistent with the document totals.
        if (bundle.Lines.Count == 0)
        {
            // A generic line is added only when some header row was found. With neither row, the
            // bundle is returned with no lines and zero totals.
            if (auditDict != null || sthDict != null)
            {
                var vatPerc = headerVat > 0 && headerExcl > 0 ? Math.Round(headerVat / headerExcl * 100.0m, 1) : 0.0m;
                // Supplier and customer invoices both get the category "General".
                var lineCat = normDocType == "CREDIT_NOTE" ? "Credit" : (normDocType == "DEBIT_NOTE" ? "Debit" : "General");
                
                bundle.Lines.Add(new MaintenancePrintLineItem
                {
                    LineNo      = 1,
                    StockCode   = "",
                    Category    = lineCat,
                    Description = !string.IsNullOrWhiteSpace(bundle.Reason) ? bundle.Reason : (bundle.DocTitle + " #" + cleanDocNoNoHash),
                    TruckRegNo  = bundle.VehicleReg,
                    Qty         = 1.0m,
                    Rate        = headerExcl,
                    Subtotal    = headerExcl,
                    VatPerc     = vatPerc,
                    Vat         = headerVat,
                    Total       = headerIncl
                });
            }
        }

        // Populate TruckReg & Trailer reg from lines if still empty
        if (string.IsNullOrWhiteSpace(bundle.VehicleReg))
        {
            // The registration falls back to the first line carrying one, so misc or stock line
            // registrations appear in the header.
            bundle.VehicleReg = bundle.Lines.Select(l => l.TruckRegNo).FirstOrDefault(s => !string.IsNullOrWhiteSpace(s)) ?? "";
        }
        if (string.IsNullOrWhiteSpace(bundle.TrailerReg))
        {
            // The trailer registration is taken from the first line that has one, or left empty.
            bundle.TrailerReg = bundle.Lines.Select(l => l.TrailerRegNo).FirstOrDefault(s => !string.IsNullOrWhiteSpace(s)) ?? "";
        }

        // Fallback: Query fleet number for the vehicle if still missing
        if (!string.IsNullOrWhiteSpace(bundle.VehicleReg) && string.IsNullOrWhiteSpace(bundle.FleetNo))
        {
            try
            {
                // The fleet number is looked up by registration only when the job card gave none.
                // A missing truck leaves it empty.
                bundle.FleetNo = await conn.QueryFirstOrDefaultAsync<string>(
                    "SELECT COALESCE(FLEETNO, '') FROM truckinfo WHERE REGISTRATIONO = @Reg LIMIT 1;",
                    new { Reg = bundle.VehicleReg }) ?? "";
            }
            catch { }
        }

        // Calculate Final Bundle Totals
        {
            // Totals are normally the sums of the printed lines, so the header always agrees with
            // the grid.
            var subTotal = bundle.Lines.Sum(l => l.Subtotal);
            var vatTotal = bundle.Lines.Sum(l => l.Vat);
            var totIncl  = bundle.Lines.Sum(l => l.Total);

            // If the lines carry no inclusive total but the header has one, the header figures are
            // printed instead. This happens, for example, when every detail row has zero amounts.
            if (totIncl == 0 && headerIncl != 0)
            {
                bundle.SubtotalExcl = headerExcl;
                bundle.VatAmount    = headerVat;
                bundle.TotalIncl    = headerIncl;
            }
            else
            {
                bundle.SubtotalExcl = subTotal;
                bundle.VatAmount    = vatTotal;
                bundle.TotalIncl    = totIncl;
            }
        }

        // Populate Credit & Debit totals (supplier invoices only)
        if (normDocType == "SUPPLIER_INVOICE" && docNos.Length > 0 && !string.IsNullOrWhiteSpace(bundle.EntityCode))
        {
            try
            {
                // The query sums credit notes (CC, debit side) and debit notes (CD, credit side)
                // posted to this supplier that link to this invoice number.
                var subReq = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT COALESCE(SUM(CASE WHEN TRANTYPE = 'CC' THEN DEBITAMOUNT ELSE 0 END), 0) AS CreditSum,
                               COALESCE(SUM(CASE WHEN TRANTYPE = 'CD' THEN CREDITAMOUNT ELSE 0 END), 0) AS DebitSum
                        FROM audittrans
                        WHERE ACCOUNT = @Acc
                          AND TRANTYPE IN ('CC', 'CD')
                          AND LINKEDINVNO IN @DocNos;",
                    new { Acc = bundle.EntityCode, DocNos = docNos });
                
                if (subReq != null)
                {
                    // A null sum is read as 0 before conversion.
                    bundle.CreditTotal = Convert.ToDecimal(subReq.CreditSum ?? 0);
                    bundle.DebitTotal  = Convert.ToDecimal(subReq.DebitSum ?? 0);
                    if (bundle.CreditTotal > 0 || bundle.DebitTotal > 0)
                    {
                        // BalanceDue is set only when some note exists, and it never goes below
                        // zero. For example, 1150 minus 200 of credits plus 50 of debits gives
                        // 1000, while credits of 1500 give 0.
                        bundle.BalanceDue = Math.Max(0, bundle.TotalIncl - bundle.CreditTotal + bundle.DebitTotal);
                    }
                }
            }
            catch { }
        }

        // The bundle is returned even when no lookups succeeded, in which case most fields keep
        // their initial values.
        return bundle;
    }
}
