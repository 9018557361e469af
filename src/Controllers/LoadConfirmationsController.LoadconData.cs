/*
 * Builds a printable load confirmation for one loadcon number: it reads the company profile and
 * the joined loadcon row through Dapper, maps both into a LoadconDataModel with fallback text and
 * derived money values, and fills an HTML template's {{...}} placeholders from that model.
 * FetchLoadconFullDataAsync produces the model that HydrateCustomTemplate consumes. Both methods
 * use the controller's _qrCodeService to make PNG QR images embedded as base64 data URIs.
 * HydrateCustomTemplate also rewrites QR image URLs and qr-code-slot divs already present in the
 * template, and reports failures of those passes through _logger.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class LoadConfirmationsController : ControllerBase
    {
        /// <summary>
        /// Runs two sequential queries on the caller's open connection and returns null when no
        /// loadcons row has LOADCONNO equal to id. A missing companyinfo row is not an error: every
        /// company field then takes its default, for example the "DN-" prefix giving a document
        /// number such as "DN-1234".
        /// </summary>
        private async Task<LoadconDataModel?> FetchLoadconFullDataAsync(System.Data.IDbConnection conn, int id)
        {
            // 1. Company Info
            dynamic? company = await conn.QueryFirstOrDefaultAsync(
                "SELECT * FROM companyinfo LIMIT 1;");

            // Dapper's dynamic rows implement IDictionary<string, object>, so the cast allows
            // lookup by column name; a null company row becomes an empty dictionary so that every
            // GetDictString call below falls back to its default.
            var companyDict = company as IDictionary<string, object?> ?? new Dictionary<string, object?>();
            
            string loadconPrefix = GetDictString(companyDict, "LOADCONPREFIX", "DN-");
            string companyLoadconType = GetDictString(companyDict, "LOADCONTYPE", "");
            string companyName = GetDictString(companyDict, "COMPANYNAME", "Transport Operations");
            // The inner lookup is passed as the default of the outer one, so COMPANYREG (and
            // likewise COMPANYTEL, COMPANYVAT, emailaddress) wins whenever GetDictString returns
            // it, and the alternate column is used otherwise.
            string companyReg = GetDictString(companyDict, "COMPANYREG", GetDictString(companyDict, "regno", ""));
            string companyVat = GetDictString(companyDict, "COMPANYVAT", GetDictString(companyDict, "vatno", ""));
            string companyTel = GetDictString(companyDict, "COMPANYTEL", GetDictString(companyDict, "telno", ""));
            string companyEmail = GetDictString(companyDict, "emailaddress", GetDictString(companyDict, "compemail", ""));
            // Joining with a space and trimming avoids a stray leading or trailing space when one
            // part is empty; two empty parts give "".
            string companyAddress = (GetDictString(companyDict, "ADDRESS1", "") + " " + GetDictString(companyDict, "ADDRESS2", "")).Trim();
            string bankDetails = (GetDictString(companyDict, "BANKDETAILS1", "") + " " + GetDictString(companyDict, "BANKDETAILS2", "")).Trim();

            // The logo key is matched case-insensitively by scanning the row. With no such column,
            // FirstOrDefault yields a default pair whose Value is null, and a value that is not a
            // byte array also gives null, so no image is produced. Any non-empty blob is labelled
            // image/png.
            var logoPair = companyDict.FirstOrDefault(kv => string.Equals(kv.Key, "logo", StringComparison.OrdinalIgnoreCase));
            var logoBytes = logoPair.Value as byte[];
            string logoBase64 = (logoBytes != null && logoBytes.Length > 0) ? $"data:image/png;base64,{Convert.ToBase64String(logoBytes)}" : "";

            // 2. loadcons joined with contracts, clients, subgeneralinfo, drivers, commodities, city & loadinginfo
            string loadconSql = @"
                SELECT 
                    l.*,
                    c.CONTRACTNAME AS ContractName,
                    cl.DEB_NAME AS ClientName,
                    cl.DEB_CODE AS ClientCode,
                    ci.DEB_VAT_NO AS ClientVatNo,
                    ci.DEB_TEL_NO1 AS ClientPhone,
                    ci.DEB_INVOICE_EMAIL AS ClientEmail,
                    ci.DEB_POSTAL_NO1 AS ClientAddress1,
                    ci.DEB_POSTAL_NO2 AS ClientAddress2,
                    sub.CRNAME AS SubcontractorName,
                    sub.CRNUMBER AS SubcontractorCode,
                    sub.CRE_TEL_NO1 AS SubcontractorPhone,
                    sub.CRE_E_MAIL AS SubcontractorEmail,
                    COALESCE(d.FULLNAMES, l.DRIVER) AS DriverFullName,
                    d.DRIVERCELL AS DriverCellNo,
                    com.NAME AS CommodityName,
                    c_load.NAME AS LoadCityName,
                    lp_load.NAME AS LoadingPointName,
                    c_off.NAME AS OffloadCityName,
                    lp_off.NAME AS OffloadingPointName
                FROM loadcons l
                LEFT JOIN contracts c ON l.CONTRACTNO = c.CONTRACTNO
                LEFT JOIN clients cl ON TRIM(l.DEBCODE) = TRIM(cl.DEB_CODE)
                LEFT JOIN clients_info ci ON TRIM(l.DEBCODE) = TRIM(ci.DEB_CODE)
                LEFT JOIN subgeneralinfo sub ON TRIM(l.SUBCODE) = TRIM(sub.CRNUMBER)
                LEFT JOIN drivers d ON TRIM(l.DRIVER) = TRIM(d.DRIVERNO)
                LEFT JOIN commodities com ON l.COMMODITIESNO = com.NO
                LEFT JOIN city c_load ON l.LOADCITYNO = c_load.NO
                LEFT JOIN loadinginfo lp_load ON l.LOADINGNO = lp_load.LOADINGNO
                LEFT JOIN city c_off ON l.OFFLOADCITYNO = c_off.NO
                LEFT JOIN loadinginfo lp_off ON l.OFFLOADINGNO = lp_off.LOADINGNO
                WHERE l.LOADCONNO = @Id
                LIMIT 1;";

            // Id is bound as a Dapper parameter. Every join is a LEFT JOIN, so a missing contract,
            // client, driver or location leaves its aliased column null and the model falls back
            // to defaults. The TRIM calls let codes with padding still match.
            dynamic? dataBase = await conn.QueryFirstOrDefaultAsync(loadconSql, new { Id = id });
            if (dataBase == null) return null;

            // A row that is not a dictionary is treated like no row at all.
            var d = dataBase as IDictionary<string, object?>;
            if (d == null) return null;

            // Map values
            string formattedDocNo = $"{loadconPrefix}{id}";
            // Each numeric field uses the same pattern: an absent column and a database NULL both
            // become the default, and Convert.ToDecimal then converts whatever numeric type the
            // provider returned.
            decimal tons = Convert.ToDecimal(d.TryGetValue("CINVTONS", out var ton) ? ton ?? 0 : 0);
            decimal ratePerTon = Convert.ToDecimal(d.TryGetValue("CINVRATE", out var rate) ? rate ?? 0 : 0);
            // A missing or NULL CINVSUBT falls back to tons times rate, as SUBTOTAL does below.
            decimal subtotal = Convert.ToDecimal(d.TryGetValue("CINVSUBT", out var sub) ? sub ?? (tons * ratePerTon) : (tons * ratePerTon));
            decimal vat = Convert.ToDecimal(d.TryGetValue("CINVVAT", out var vat0) ? vat0 ?? 0 : 0);
            // Missing CINVSUBT and CINVTOTAL are derived: 30 tons at a rate of 100 gives a
            // subtotal of 3000, and with CINVVAT 450 the total is 3450. VAT itself is never
            // derived and defaults to 0.
            decimal total = Convert.ToDecimal(d.TryGetValue("CINVTOTAL", out var tot) ? tot ?? (subtotal + vat) : (subtotal + vat));
            // The percentage defaults to 15 but is only carried for display; it does not feed the
            // VAT amount above.
            decimal vatPerc = Convert.ToDecimal(d.TryGetValue("CINVVATPERC", out var vatP) ? vatP ?? 15 : 15);
            
            // The subcontractor price falls back to the client rate, and the subcontractor total
            // falls back to tons times that price. For example, 30 tons with SUBPRICE NULL and a
            // rate of 100 gives 3000.
            decimal subPrice = Convert.ToDecimal(d.TryGetValue("SUBPRICE", out var sp) ? sp ?? ratePerTon : ratePerTon);
            decimal subTotal = Convert.ToDecimal(d.TryGetValue("SUBTOTAL", out var st) ? st ?? (tons * subPrice) : (tons * subPrice));
            decimal totalKilo = Convert.ToDecimal(d.TryGetValue("TOTALKILO", out var tk) ? tk ?? 0 : 0);

            DateTime loadDate = DateTime.Today;
            // Only a real DateTime value is accepted, so a missing, NULL or non-date value leaves
            // today's date in place.
            if (d.TryGetValue("LOADEDDATE", out var lo) && lo is DateTime loD) loadDate = loD;

            DateTime offloadDate = loadDate;
            // The offloading date defaults to the loading date, not to today, so the two dates
            // agree when only LOADEDDATE is set.
            if (d.TryGetValue("OFFLOADEDDATE", out var lof) && lof is DateTime lofD) offloadDate = lofD;

            // Generate embedded QR code describing the loadcon
            var qrPayload = $"TALNOMEX:LOADCON:{id}|DOC:{formattedDocNo}|REG:{GetDictString(d, "REGNO", "")}|TONS:{tons}|DATE:{loadDate:yyyy-MM-dd}";
            // If QR generation throws, the empty string stays, and the {{QrCode}} placeholder is
            // later removed rather than filled.
            string qrCodeBase64 = "";
            try
            {
                // 6 pixels per module matches the default size used for template QR rewrites
                // below.
                var qrBytes = _qrCodeService.GenerateQrCodePng(qrPayload, pixelsPerModule: 6);
                qrCodeBase64 = $"data:image/png;base64,{Convert.ToBase64String(qrBytes)}";
            }
            catch { }

            // Text defaults such as "Loading Bay", "Freight Cargo" or "-" appear on the printed
            // document when a column or joined lookup is empty. The client name tries the joined
            // client name first, then the raw DEBCODE, then the default text.
            return new LoadconDataModel
            {
                LoadconNo = id,
                FormattedDocNo = formattedDocNo,
                DocketNo = GetDictString(d, "DOCKETNO", ""),
                OrderNo = GetDictString(d, "CORDERNO", ""),
                
                ClientName = GetDictString(d, "ClientName", GetDictString(d, "DEBCODE", "Consignor Client")),
                ClientCode = GetDictString(d, "ClientCode", GetDictString(d, "DEBCODE", "")),
                ClientVatNo = GetDictString(d, "ClientVatNo", ""),
                ClientPhone = GetDictString(d, "ClientPhone", ""),
                ClientEmail = GetDictString(d, "ClientEmail", ""),
                ClientAddress = (GetDictString(d, "ClientAddress1", "") + " " + GetDictString(d, "ClientAddress2", "")).Trim(),

                SubcontractorName = GetDictString(d, "SubcontractorName", ""),
                SubcontractorCode = GetDictString(d, "SubcontractorCode", ""),
                SubcontractorPhone = GetDictString(d, "SubcontractorPhone", ""),
                SubcontractorEmail = GetDictString(d, "SubcontractorEmail", ""),

                VehicleReg = GetDictString(d, "REGNO", "-"),
                FleetNo = GetDictString(d, "fleetno", ""),
                TrailerA = GetDictString(d, "TRAILERA", ""),
                TrailerB = GetDictString(d, "TRAILERB", ""),

                DriverName = GetDictString(d, "DriverFullName", GetDictString(d, "DRIVER", "-")),
                SecondaryDriver = GetDictString(d, "DRIVER2", "-"),
                DriverPhone = GetDictString(d, "DriverCellNo", ""),
                Controller = GetDictString(d, "CONTROLLER", "-"),

                ContractNo = GetDictString(d, "CONTRACTNO", ""),
                ContractName = GetDictString(d, "ContractName", "Standard Haulage Contract"),

                LoadingPoint = GetDictString(d, "LoadingPointName", "Loading Bay"),
                LoadCity = GetDictString(d, "LoadCityName", ""),
                LoadingTime = GetDictString(d, "LOADTIME", "08:00"),
                LoadingEta = GetDictString(d, "LOADETA", $"{loadDate:yyyy-MM-dd} 08:00"),
                
                OffloadingPoint = GetDictString(d, "OffloadingPointName", "Destination Site"),
                OffloadCity = GetDictString(d, "OffloadCityName", ""),
                OffloadingTime = GetDictString(d, "OFFLOADTIME", "16:00"),
                OffloadingEta = GetDictString(d, "OFFLOADETA", $"{offloadDate:yyyy-MM-dd} 16:00"),

                Commodity = GetDictString(d, "CommodityName", "Freight Cargo"),
                CommodityCode = GetDictString(d, "COMMODITIESNO", ""),
                LoadType = GetDictString(d, "LOADTYPE", "FTL"),
                LoadingWaybill = GetDictString(d, "LOADWAYBILL", ""),
                OffloadingWaybill = GetDictString(d, "OFFLOADWAYBILL", ""),
                
                LoadingDate = loadDate,
                OffloadingDate = offloadDate,

                Tons = tons,
                LoadGross = Convert.ToDecimal(d.TryGetValue("LOADGROSS", out var gross) ? gross ?? 0 : 0),
                LoadTare = Convert.ToDecimal(d.TryGetValue("LOADTARE", out var tare) ? tare ?? 0 : 0),
                Rate = ratePerTon,
                SubcontractorRate = subPrice,
                SubcontractorTotal = subTotal,
                DistanceKm = totalKilo,

                TotalExcl = subtotal,
                VatPerc = vatPerc,
                VatAmount = vat,
                TotalIncl = total,

                CompanyName = companyName,
                CompanyRegNo = companyReg,
                CompanyVatNo = companyVat,
                CompanyAddress = companyAddress,
                CompanyPhone = companyTel,
                CompanyEmail = companyEmail,
                CompanyLogoBase64 = logoBase64,
                BankDetails = bankDetails,

                CompanyLoadconType = companyLoadconType,

                QrCodeBase64 = qrCodeBase64
            };
        }

        /// <summary>
        /// Fills the configured document template HTML with the load confirmation data.
        /// </summary>
        private string HydrateCustomTemplate(string templateContent, LoadconDataModel d)
        {
            // StringBuilder.Replace swaps every occurrence, matching case-sensitively.
            // Placeholders that the template uses but this method never names are left in the
            // output as written.
            var sb = new StringBuilder(templateContent);

            // Every free-text value is HTML-encoded before insertion. A null value makes
            // StringBuilder.Replace remove the placeholder.
            static string? Text(string? value) => System.Net.WebUtility.HtmlEncode(value);

            // Core Loadcon keys
            sb.Replace("{{LoadConfirmationNo}}", Text(d.FormattedDocNo));
            // Several placeholders are aliases for the same field, so templates may use either
            // spelling.
            sb.Replace("{{DocumentNo}}", Text(d.FormattedDocNo));
            sb.Replace("{{DocketNo}}", Text(d.DocketNo));
            sb.Replace("{{ClientRef}}", Text(d.OrderNo));
            sb.Replace("{{OrderNo}}", Text(d.OrderNo));
            // Dates are written as yyyy-MM-dd, which has only digits and hyphens and so needs no
            // encoding.
            sb.Replace("{{DocDate}}", d.LoadingDate.ToString("yyyy-MM-dd"));
            // The due date is counted 30 calendar days from the offloading date, not the loading
            // date.
            sb.Replace("{{DueDate}}", d.OffloadingDate.AddDays(30).ToString("yyyy-MM-dd"));
            // Taken from the server's local clock at render time, so re-rendering on another day
            // changes it.
            sb.Replace("{{CurrentDate}}", DateTime.Today.ToString("yyyy-MM-dd"));

            // Client keys
            sb.Replace("{{DebName}}", Text(d.ClientName));
            sb.Replace("{{DebCode}}", Text(d.ClientCode));
            sb.Replace("{{AccountNo}}", Text(d.ClientCode));
            sb.Replace("{{CustomerVatNo}}", Text(d.ClientVatNo));
            sb.Replace("{{CustomerPhone}}", Text(d.ClientPhone));
            sb.Replace("{{CustomerEmail}}", Text(d.ClientEmail));
            sb.Replace("{{BillingAddress}}", Text(d.ClientAddress));
            // SiteName is bound to the loading point and SalesRep to the controller name.
            sb.Replace("{{SiteName}}", Text(d.LoadingPoint));
            sb.Replace("{{SalesRep}}", Text(d.Controller));

            // Subcontractor keys
            sb.Replace("{{SubcontractorName}}", Text(d.SubcontractorName));
            sb.Replace("{{SubcontractorCode}}", Text(d.SubcontractorCode));
            sb.Replace("{{SubcontractorPhone}}", Text(d.SubcontractorPhone));
            sb.Replace("{{SubcontractorEmail}}", Text(d.SubcontractorEmail));
            // Output from FormatCurrency and FormatNumber is inserted without HTML encoding.
            sb.Replace("{{SubcontractorRate}}", FormatCurrency(d.SubcontractorRate));
            sb.Replace("{{SubPrice}}", FormatCurrency(d.SubcontractorRate));
            sb.Replace("{{SubcontractorTotal}}", FormatCurrency(d.SubcontractorTotal));

            // Fleet / Driver keys
            sb.Replace("{{VehicleReg}}", Text(d.VehicleReg));
            sb.Replace("{{FleetNo}}", Text(d.FleetNo));
            sb.Replace("{{TrailerA}}", Text(d.TrailerA));
            sb.Replace("{{TrailerB}}", Text(d.TrailerB));
            sb.Replace("{{DriverName}}", Text(d.DriverName));
            sb.Replace("{{SecondaryDriver}}", Text(d.SecondaryDriver));
            sb.Replace("{{Driver2}}", Text(d.SecondaryDriver));
            sb.Replace("{{DriverPhone}}", Text(d.DriverPhone));
            sb.Replace("{{ControllerName}}", Text(d.Controller));
            // DistanceKm carries the TOTALKILO column.
            sb.Replace("{{DistanceKm}}", FormatNumber(d.DistanceKm));

            // Contract variables
            sb.Replace("{{ContractNo}}", Text(d.ContractNo));
            sb.Replace("{{ContractName}}", Text(d.ContractName));
            sb.Replace("{{LoadType}}", Text(d.LoadType));

            // Route keys
            sb.Replace("{{LoadingPoint}}", Text(d.LoadingPoint));
            sb.Replace("{{LoadingCity}}", Text(d.LoadCity));
            sb.Replace("{{LoadingDate}}", d.LoadingDate.ToString("yyyy-MM-dd"));
            sb.Replace("{{LoadingTime}}", Text(d.LoadingTime));
            sb.Replace("{{LoadingEta}}", Text(d.LoadingEta));
            sb.Replace("{{LoadingWaybill}}", Text(d.LoadingWaybill));

            sb.Replace("{{OffloadingPoint}}", Text(d.OffloadingPoint));
            sb.Replace("{{OffloadingCity}}", Text(d.OffloadCity));
            sb.Replace("{{OffloadingDate}}", d.OffloadingDate.ToString("yyyy-MM-dd"));
            sb.Replace("{{OffloadingTime}}", Text(d.OffloadingTime));
            sb.Replace("{{OffloadingEta}}", Text(d.OffloadingEta));
            sb.Replace("{{OffloadingWaybill}}", Text(d.OffloadingWaybill));

            // Product & Finance keys
            sb.Replace("{{Commodity}}", Text(d.Commodity));
            sb.Replace("{{CommodityCode}}", Text(d.CommodityCode));
            sb.Replace("{{QtyTons}}", FormatNumber(d.Tons));
            sb.Replace("{{LoadGross}}", FormatNumber(d.LoadGross));
            sb.Replace("{{LoadTare}}", FormatNumber(d.LoadTare));
            sb.Replace("{{UnitPrice}}", FormatCurrency(d.Rate));
            sb.Replace("{{AgreedRate}}", FormatCurrency(d.Rate));
            sb.Replace("{{TotalExcl}}", FormatCurrency(d.TotalExcl));
            sb.Replace("{{Subtotal}}", FormatCurrency(d.TotalExcl));
            sb.Replace("{{PriceExcl}}", FormatCurrency(d.TotalExcl));
            sb.Replace("{{AmountExclTax}}", FormatCurrency(d.TotalExcl));
            // The model has no discount field, so this placeholder is always "0.00".
            sb.Replace("{{DiscountPercent}}", "0.00");
            // "0.##" drops trailing zeros: 15 gives "15%" and 15.5 gives "15.5%".
            sb.Replace("{{VatPerc}}", $"{d.VatPerc:0.##}%");
            sb.Replace("{{VatAmount}}", FormatCurrency(d.VatAmount));
            sb.Replace("{{LineTax}}", FormatCurrency(d.VatAmount));
            sb.Replace("{{TotalIncl}}", FormatCurrency(d.TotalIncl));
            sb.Replace("{{TotalAmount}}", FormatCurrency(d.TotalIncl));
            sb.Replace("{{AmountDue}}", FormatCurrency(d.TotalIncl));

            // Build an itemized generic HTML table row set in case template asks for LineItems
            var lineItemsHtml = $@"
                <tr>
                    <td style='padding: 8px; border-bottom: 1px solid #e2e8f0;'>{System.Net.WebUtility.HtmlEncode(d.Commodity)} ({System.Net.WebUtility.HtmlEncode(d.LoadingPoint)} &rarr; {System.Net.WebUtility.HtmlEncode(d.OffloadingPoint)})</td>
                    <td style='padding: 8px; border-bottom: 1px solid #e2e8f0; text-align: right;'>{FormatNumber(d.Tons)}</td>
                    <td style='padding: 8px; border-bottom: 1px solid #e2e8f0; text-align: right;'>{FormatCurrency(d.Rate)}</td>
                    <td style='padding: 8px; border-bottom: 1px solid #e2e8f0; text-align: right;'>{FormatCurrency(d.TotalExcl)}</td>
                </tr>";
            // Inserts a single table row, not a whole table. Each text part is encoded on its own,
            // while the &rarr; entity stays raw markup, so the template must supply the
            // surrounding table and header.
            sb.Replace("{{LineItems}}", lineItemsHtml);

            // Company keys
            sb.Replace("{{CompanyName}}", Text(d.CompanyName));
            // There is no separate subtitle field, so the company name is reused.
            sb.Replace("{{CompanySubtitle}}", Text(d.CompanyName));
            sb.Replace("{{CompanyRegNo}}", Text(d.CompanyRegNo));
            sb.Replace("{{CompanyVatNo}}", Text(d.CompanyVatNo));
            sb.Replace("{{CompanyAddress}}", Text(d.CompanyAddress));
            sb.Replace("{{CompanyPhone}}", Text(d.CompanyPhone));
            sb.Replace("{{CompanyEmail}}", Text(d.CompanyEmail));
            sb.Replace("{{BankDetails}}", Text(d.BankDetails));

            // Logo & QR codes
            if (!string.IsNullOrWhiteSpace(d.CompanyLogoBase64))
                sb.Replace("{{CompanyLogo}}", $"<img src='{d.CompanyLogoBase64}' alt='Logo' style='max-height: 48px; object-fit: contain;' />");
            else
                sb.Replace("{{CompanyLogo}}", "");

            // Like the logo above, an empty data URI removes the placeholder instead of emitting
            // an img tag with an empty src.
            if (!string.IsNullOrWhiteSpace(d.QrCodeBase64))
                sb.Replace("{{QrCode}}", $"<img src='{d.QrCodeBase64}' alt='QR' style='width: 72px; height: 72px;' />");
            else
                sb.Replace("{{QrCode}}", "");

            // Barcode placeholder
            sb.Replace("{{Barcode}}", $"<svg class='barcode-svg' data-value='{System.Net.WebUtility.HtmlEncode(d.FormattedDocNo)}' data-format='CODE128' style='max-height: 40px; width: 160px;'></svg>");

            // All token replacements must be finished before this point, because the regex passes
            // below work on the final string.
            var output = sb.ToString();

            // Replace legacy QR URLs and inline qr-code-slots with PNG base64 images
            try
            {
                // The first pass rewrites src attributes that point at the qrcode endpoint, either
                // absolute or relative and with either path spelling, into inline PNGs. Group 1
                // captures the payload up to a quote or '&', and group 2 captures a size only when
                // &size= directly follows it. For example,
                // src="/api/document-templates/qrcode?payload=ABC%20D&size=30" becomes a PNG of
                // "ABC D" at size 20.
                output = System.Text.RegularExpressions.Regex.Replace(
                    output,
                    @"src=[""'](?:https?://[^""']*)?/api(?:/document-templates|/DocumentTemplates)/qrcode\?payload=([^""'&]+)(?:&size=(\d+))?[^""']*?[""']",
                    match =>
                    {
                        try
                        {
                            string encodedPayload = match.Groups[1].Value;
                            string payload = Uri.UnescapeDataString(encodedPayload);
                            
                            int size = 6;
                            // A missing or non-numeric size keeps 6. Parsed sizes are clamped, so
                            // 2 becomes 4 and 30 becomes 20.
                            if (match.Groups[2].Success && int.TryParse(match.Groups[2].Value, out var parsedSize))
                            {
                                size = Math.Clamp(parsedSize, 4, 20);
                            }

                            var pngBytes = _qrCodeService.GenerateQrCodePng(payload, size);
                            string b64 = $"data:image/png;base64,{Convert.ToBase64String(pngBytes)}";
                            return $"src=\"{b64}\"";
                        }
                        catch
                        {
                            // A bad escape sequence or a generator error keeps that one attribute
                            // exactly as written, and the other matches are still rewritten.
                            return match.Value;
                        }
                    },
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                // The second pass finds divs whose class contains qr-code-slot and that have a
                // data-qr-payload attribute after the class attribute. The inner capture is lazy,
                // so it stops at the first closing div.
                output = System.Text.RegularExpressions.Regex.Replace(
                    output,
                    @"<div[^>]*?class=[""'][^""']*?qr-code-slot[^""']*?[""'][^>]*?data-qr-payload=[""']([^""']+)[""'][^>]*?>([\s\S]*?)</div>",
                    match =>
                    {
                        try
                        {
                            string payload = match.Groups[1].Value;
                            string inner = match.Groups[2].Value;

                            // Only regenerate and inject QR if it doesn't already have a hydrated base64 image
                            if (!inner.Contains("data:image/png;base64,"))
                            {
                                // The payload is used exactly as captured from the attribute, with
                                // no URL unescaping, unlike the first pass.
                                var pngBytes = _qrCodeService.GenerateQrCodePng(payload, pixelsPerModule: 6);
                                string b64 = $"data:image/png;base64,{Convert.ToBase64String(pngBytes)}";
                                // Every src attribute inside the slot receives the same generated
                                // image.
                                string patchedInner = System.Text.RegularExpressions.Regex.Replace(inner, @"src=[""'][^""']+[""']", $"src=\"{b64}\"");
                                // Replaces the inner text within the matched div only. An empty
                                // slot makes String.Replace throw on the empty search string, and
                                // the catch then returns the div unchanged.
                                return match.Value.Replace(inner, patchedInner);
                            }
                        }
                        catch { }
                        // Slots that already contain a base64 PNG, including ones produced by an
                        // earlier run, are returned untouched, so hydrating twice does not
                        // regenerate them.
                        return match.Value;
                    },
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }
            catch (Exception ex)
            {
                // Because each pass assigns output as soon as it finishes, a failure in the second
                // pass still returns the first pass's rewrites, and the document is still
                // produced.
                _logger.LogWarning(ex, "Failed to hydrate custom QR code slots in Load Confirmation template.");
            }

            // Returns the hydrated HTML, including any placeholders the method did not recognise.
            return output;
        }
    }
}
