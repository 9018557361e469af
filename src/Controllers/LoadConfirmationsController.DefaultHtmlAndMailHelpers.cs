/*
 * Builds the default Load Confirmation as one HTML page and supplies small helpers for HTML
 * encoding, dictionary lookup, email subject shaping and client recipient lookup.
 * RenderDefaultExecutiveHtml first reads an optional JSON layout config for the accent colour,
 * title and logo switch. It then interpolates the model's values, passed through EncodeHtmlText,
 * into a single A4 document with inline CSS. EnsureCompanySubjectPrefix and BuildSentCopySubject
 * both reduce a subject to its text without the company name, then put that name back once at the
 * front. LoadClientAddressBookForLoadconAsync reads a contact table when it exists, otherwise
 * parses a fallback email string, and derives To and Cc lists from the result.
 */
using System.Data;
using System.Net.Mail;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dapper;
using FluentFTP;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using Microsoft.Data.Sqlite;
using Talnomex.Dashboard.Backend.Services;
using Talnomex.Dashboard.Backend.Models;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Microsoft.Extensions.Caching.Memory;
using System.Net;
using QRCoder;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class LoadConfirmationsController : ControllerBase
{
    /// <summary>
    /// Renders the built-in default Load Confirmation layout.
    /// </summary>
    private string RenderDefaultExecutiveHtml(LoadconDataModel d, string? layoutConfigJson = null)
    {
        // cfg stays null when no JSON is given or parsing fails, and every later read goes through
        // ?. so the built-in defaults apply in both cases.
        DocumentLayoutConfig? cfg = null;
        if (!string.IsNullOrWhiteSpace(layoutConfigJson))
        {
            // Any deserialization exception is discarded, so a malformed layout string renders
            // exactly like no layout instead of failing the whole document.
            try { cfg = System.Text.Json.JsonSerializer.Deserialize<DocumentLayoutConfig>(layoutConfigJson); } catch { }
        }

        // The accent colour is reused in several CSS rules and the header title below; it is
        // HTML-encoded once here and falls back to #0284c7 when the config, its header or the
        // colour is missing or blank.
        string accentHex = WebUtility.HtmlEncode(!string.IsNullOrWhiteSpace(cfg?.Header?.AccentColor)
            ? cfg.Header.AccentColor!
            : "#0284c7");

        // The title is not encoded here because it is encoded at its single point of use in the
        // header cell.
        string customTitle = !string.IsNullOrWhiteSpace(cfg?.Header?.CustomTitle)
            ? cfg.Header.CustomTitle!
            : "LOAD CONFIRMATION";

        // ShowLogo defaults to true when the config or header is absent, but the logo still
        // appears only if the model carries a non-blank logo string, which is encoded and used
        // directly as the img src.
        bool showLogo = cfg?.Header?.ShowLogo ?? true;
        string logoHtml = (showLogo && !string.IsNullOrWhiteSpace(d.CompanyLogoBase64))
            ? $"<img src='{EncodeHtmlText(d.CompanyLogoBase64)}' alt='Logo' style='max-height: 46px; object-fit: contain; margin-bottom: 6px;' />"
            : "";

        // The QR image ignores the layout config entirely; it is placed in the footer whenever
        // QrCodeBase64 is non-blank, and the footer cell is simply empty otherwise.
        string qrHtml = !string.IsNullOrWhiteSpace(d.QrCodeBase64)
            ? $"<img src='{EncodeHtmlText(d.QrCodeBase64)}' alt='QR Code' style='width: 68px; height: 68px; border: 1px solid #e2e8f0; border-radius: 4px;' />"
            : "";

        // A blank subcontractor name selects the green Dedicated Own Fleet badge; otherwise name,
        // code in brackets and phone are shown, and a null code or phone prints as empty text
        // because EncodeHtmlText maps null to an empty string.
        string subcontractorBadge = string.IsNullOrWhiteSpace(d.SubcontractorName)
            ? $"<div style='margin-top: 4px;'><span style='background: #f0fdf4; color: #166534; font-size: 10px; font-weight: bold; padding: 2px 6px; border-radius: 4px; border: 1px solid #bbf7d0;'>Dedicated Own Fleet</span></div>"
            : $"<div style='margin-top: 6px; padding-top: 6px; border-top: 1px dashed #cbd5e1;'>\n                        <span style='color: #64748b; font-size: 11px;'>Subcontractor:</span>\n                        <strong style='color: #0f172a; font-size: 12px; display: block;'>{EncodeHtmlText(d.SubcontractorName)} ({EncodeHtmlText(d.SubcontractorCode)})</strong>\n                        <span style='font-size: 11px; color: #475569;'>Tel: {EncodeHtmlText(d.SubcontractorPhone)}</span>\n                     </div>";

        // This is a verbatim interpolated string, so every literal CSS brace is doubled as {{ }};
        // a new rule written with single braces would be read as an interpolation hole and fail to
        // compile. Dates print as yyyy-MM-dd, the VAT percentage uses 0.## so 15 prints as 15 and
        // 15.5 as 15.5, the Generated stamp uses the server's local clock, and the footer always
        // says Page 1 of 1, so the layout assumes a single page.
        return $@"
<!DOCTYPE html>
<html lang='en'>
<head>
    <meta charset='utf-8' />
    <title>Load Confirmation #{EncodeHtmlText(d.FormattedDocNo)}</title>
    <style>
        @page {{
            size: A4 portrait;
            margin: 10mm;
        }}
        body {{
            font-family: 'Segoe UI', Arial, Helvetica, sans-serif;
            color: #0f172a;
            margin: 0;
            padding: 10px;
            background: #ffffff;
            font-size: 12px;
            line-height: 1.4;
            -webkit-print-color-adjust: exact !important;
            print-color-adjust: exact !important;
        }}
        .header-table {{
            width: 100%;
            border-bottom: 2px solid {accentHex};
            padding-bottom: 10px;
            margin-bottom: 12px;
        }}
        .card-table {{
            width: 100%;
            margin-bottom: 12px;
            border-spacing: 10px 0;
            margin-left: -10px;
            margin-right: -10px;
        }}
        .info-card {{
            border: 1px solid #cbd5e1;
            border-radius: 8px;
            background: #f8fafc;
            padding: 10px 12px;
            vertical-align: top;
        }}
        .card-title {{
            font-size: 10px;
            font-weight: 800;
            text-transform: uppercase;
            letter-spacing: 0.5px;
            color: {accentHex};
            margin-bottom: 4px;
        }}
        .data-table {{
            width: 100%;
            border-collapse: collapse;
            margin-bottom: 12px;
            border: 1px solid #cbd5e1;
            border-radius: 6px;
            overflow: hidden;
        }}
        .data-table th {{
            background: {accentHex};
            color: #ffffff;
            font-size: 11px;
            font-weight: 700;
            text-transform: uppercase;
            padding: 7px 10px;
            text-align: left;
        }}
        .data-table td {{
            padding: 7px 10px;
            border-bottom: 1px solid #e2e8f0;
            font-size: 11.5px;
        }}
        .totals-table {{
            width: 100%;
            border-collapse: collapse;
            margin-bottom: 12px;
        }}
        .sig-box {{
            border: 1px solid #cbd5e1;
            border-radius: 8px;
            padding: 8px 10px;
            margin-top: 10px;
        }}
        .sig-col {{
            border: 1px solid #e2e8f0;
            border-radius: 6px;
            padding: 8px;
            background: #ffffff;
            vertical-align: top;
            width: 33.33%;
        }}
        @media print {{
            body {{ padding: 0; }}
            .no-print {{ display: none !important; }}
        }}
    </style>
</head>
<body>
    <table class='header-table'>
        <tr>
            <td style='vertical-align: top; width: 60%;'>
                {logoHtml}
                <div style='font-size: 16px; font-weight: 800; color: #0f172a;'>{EncodeHtmlText(d.CompanyName)}</div>
                {(string.IsNullOrWhiteSpace(d.CompanyRegNo) ? "" : $"<div style='font-size: 10px; color: #64748b;'>Reg No: {EncodeHtmlText(d.CompanyRegNo)} | VAT No: {EncodeHtmlText(d.CompanyVatNo)}</div>")}
                <div style='font-size: 10.5px; color: #475569;'>{EncodeHtmlText(d.CompanyAddress)}</div>
                <div style='font-size: 10.5px; color: #475569;'>Tel: {EncodeHtmlText(d.CompanyPhone)} &bull; Email: {EncodeHtmlText(d.CompanyEmail)}</div>
            </td>
            <td style='vertical-align: top; text-align: right; width: 40%;'>
                <div style='font-size: 18px; font-weight: 900; color: {accentHex}; letter-spacing: 0.5px;'>{WebUtility.HtmlEncode(customTitle)}</div>
                <div style='font-size: 13px; font-weight: 800; color: #0f172a; margin-top: 2px;'>Consignment #: {EncodeHtmlText(d.FormattedDocNo)}</div>
                <div style='font-size: 11px; color: #64748b;'>Load Reference: #{EncodeHtmlText(d.LoadconNo)}</div>
                <div style='font-size: 11px; color: #475569; margin-top: 2px;'><strong>Date:</strong> {d.LoadingDate:yyyy-MM-dd}</div>
                {(string.IsNullOrWhiteSpace(d.OrderNo) ? "" : $"<div style='font-size: 11px; color: #0369a1; font-weight: bold;'>Order / Ref: {EncodeHtmlText(d.OrderNo)}</div>")}
                {(string.IsNullOrWhiteSpace(d.DocketNo) ? "" : $"<div style='font-size: 11px; color: #475569;'>Docket #: {EncodeHtmlText(d.DocketNo)}</div>")}
            </td>
        </tr>
    </table>

    <table class='card-table'>
        <tr>
            <td class='info-card' style='width: 50%;'>
                <div class='card-title'>Consignor / Client Details</div>
                <div style='font-size: 13px; font-weight: 800; color: #0f172a;'>{EncodeHtmlText(d.ClientName)}</div>
                <div style='font-size: 11px; color: #475569;'>Account Code: <strong>{EncodeHtmlText(d.ClientCode)}</strong></div>
                {(string.IsNullOrWhiteSpace(d.ClientVatNo) ? "" : $"<div style='font-size: 11px; color: #475569;'>VAT Reg No: {EncodeHtmlText(d.ClientVatNo)}</div>")}
                {(string.IsNullOrWhiteSpace(d.ClientPhone) ? "" : $"<div style='font-size: 11px; color: #475569;'>Tel: {EncodeHtmlText(d.ClientPhone)}</div>")}
                {(string.IsNullOrWhiteSpace(d.ClientEmail) ? "" : $"<div style='font-size: 11px; color: #475569;'>Email: {EncodeHtmlText(d.ClientEmail)}</div>")}
                {(string.IsNullOrWhiteSpace(d.ClientAddress) ? "" : $"<div style='font-size: 11px; color: #64748b;'>Address: {EncodeHtmlText(d.ClientAddress)}</div>")}
                <div style='font-size: 10.5px; color: #64748b; font-style: italic; margin-top: 4px;'>Contract: {EncodeHtmlText(d.ContractName)}</div>
            </td>
            <td class='info-card' style='width: 50%;'>
                <div class='card-title'>Transporter & Fleet Operations</div>
                <div style='font-size: 13px; font-weight: 800; color: #0f172a;'>Vehicle: {EncodeHtmlText(d.VehicleReg)} {(string.IsNullOrWhiteSpace(d.FleetNo) ? "" : $"({EncodeHtmlText(d.FleetNo)})")}</div>
                {(string.IsNullOrWhiteSpace(d.TrailerA) && string.IsNullOrWhiteSpace(d.TrailerB) ? "" : $"<div style='font-size: 11px; color: #475569;'>Trailers: <strong>{EncodeHtmlText(d.TrailerA)} / {EncodeHtmlText(d.TrailerB)}</strong></div>")}
                <div style='font-size: 11px; color: #475569;'>Driver: <strong>{EncodeHtmlText(d.DriverName)}</strong> {(string.IsNullOrWhiteSpace(d.DriverPhone) ? "" : $"| Cell: {EncodeHtmlText(d.DriverPhone)}")}</div>
                <div style='font-size: 11px; color: #475569;'>Operations Controller: <strong>{EncodeHtmlText(d.Controller)}</strong></div>
                {subcontractorBadge}
            </td>
        </tr>
    </table>

    <table class='data-table'>
        <thead>
            <tr>
                <th style='width: 50%;'>Loading Details (Origin)</th>
                <th style='width: 50%;'>Offloading Details (Destination)</th>
            </tr>
        </thead>
        <tbody>
            <tr>
                <td style='vertical-align: top;'>
                    <div style='font-size: 12.5px; font-weight: 700; color: #047857;'>{EncodeHtmlText(d.LoadingPoint)}</div>
                    {(string.IsNullOrWhiteSpace(d.LoadCity) ? "" : $"<div style='font-size: 11px; color: #64748b;'>{EncodeHtmlText(d.LoadCity)}</div>")}
                    <div style='font-size: 11px; color: #334155; margin-top: 3px;'>Loading Date: <strong>{d.LoadingDate:yyyy-MM-dd}</strong></div>
                    {(string.IsNullOrWhiteSpace(d.LoadingWaybill) ? "" : $"<div style='font-size: 11px; color: #0f172a; font-weight: bold;'>Waybill #: {EncodeHtmlText(d.LoadingWaybill)}</div>")}
                </td>
                <td style='vertical-align: top;'>
                    <div style='font-size: 12.5px; font-weight: 700; color: #b91c1c;'>{EncodeHtmlText(d.OffloadingPoint)}</div>
                    {(string.IsNullOrWhiteSpace(d.OffloadCity) ? "" : $"<div style='font-size: 11px; color: #64748b;'>{EncodeHtmlText(d.OffloadCity)}</div>")}
                    <div style='font-size: 11px; color: #334155; margin-top: 3px;'>Offload Date: <strong>{d.OffloadingDate:yyyy-MM-dd}</strong></div>
                    {(string.IsNullOrWhiteSpace(d.OffloadingWaybill) ? "" : $"<div style='font-size: 11px; color: #0f172a; font-weight: bold;'>Offload Waybill #: {EncodeHtmlText(d.OffloadingWaybill)}</div>")}
                </td>
            </tr>
        </tbody>
    </table>

    <table class='data-table'>
        <thead>
            <tr>
                <th style='width: 45%;'>Commodity / Cargo Description</th>
                <th style='width: 15%; text-align: right;'>Tonnage (t)</th>
                <th style='width: 20%; text-align: right;'>Rate / Ton</th>
                <th style='width: 20%; text-align: right;'>Total Excl</th>
            </tr>
        </thead>
        <tbody>
            <tr>
                <td>
                    <strong style='font-size: 12px; color: #0f172a;'>{EncodeHtmlText(d.Commodity)}</strong>
                    <div style='font-size: 10px; color: #64748b;'>Haulage Transit: {EncodeHtmlText(d.LoadingPoint)} &rarr; {EncodeHtmlText(d.OffloadingPoint)}</div>
                </td>
                <td style='text-align: right; font-weight: 700;'>{FormatNumber(d.Tons)} t</td>
                <td style='text-align: right;'>{FormatCurrency(d.Rate)}</td>
                <td style='text-align: right; font-weight: 800; color: #0284c7;'>{FormatCurrency(d.TotalExcl)}</td>
            </tr>
        </tbody>
    </table>

    <table class='totals-table'>
        <tr>
            <td style='width: 60%; vertical-align: top; padding-right: 15px;'>
                <div style='border: 1px solid #e2e8f0; border-radius: 6px; padding: 8px 10px; background: #fafafa; font-size: 10.5px;'>
                    <strong style='color: #475569;'>Operational Instructions & Site Regulations:</strong>
                    <ul style='margin: 4px 0 0 16px; padding: 0; color: #64748b;'>
                        <li>Driver must wear mandatory site PPE (Hard hat, safety boots, high-vis vest).</li>
                        <li>Verify weighbridge gross/tare tickets and obtain signed delivery notes.</li>
                        <li>Immediately report any deviations, mechanical breakdown or road incidents.</li>
                    </ul>
                </div>
            </td>
            <td style='width: 40%; vertical-align: top;'>
                <table style='width: 100%; border: 1px solid #cbd5e1; border-radius: 6px; background: #f8fafc; font-size: 11.5px;'>
                    <tr>
                        <td style='padding: 5px 8px;'>Subtotal Excl:</td>
                        <td style='padding: 5px 8px; text-align: right; font-weight: bold;'>{FormatCurrency(d.TotalExcl)}</td>
                    </tr>
                    <tr>
                        <td style='padding: 5px 8px;'>VAT ({d.VatPerc:0.##}%):</td>
                        <td style='padding: 5px 8px; text-align: right;'>{FormatCurrency(d.VatAmount)}</td>
                    </tr>
                    <tr style='background: #e0f2fe; color: #0369a1; font-weight: 800; font-size: 12.5px;'>
                        <td style='padding: 6px 8px;'>Total Incl:</td>
                        <td style='padding: 6px 8px; text-align: right;'>{FormatCurrency(d.TotalIncl)}</td>
                    </tr>
                </table>
            </td>
        </tr>
    </table>

    <div class='sig-box'>
        <div style='font-size: 10.5px; font-weight: 800; text-transform: uppercase; color: #1e293b; margin-bottom: 6px;'>
            Consignment Acceptance & Authorisation Signatures
        </div>
        <table style='width: 100%; border-spacing: 8px 0; margin-left: -8px; margin-right: -8px;'>
            <tr>
                <td class='sig-col'>
                    <div style='font-size: 10px; font-weight: bold; color: #64748b;'>DRIVER SIGNATURE</div>
                    <div style='height: 30px; border-bottom: 1px solid #94a3b8; margin-top: 10px;'></div>
                    <div style='font-size: 10px; color: #334155; margin-top: 3px;'>Name: <strong>{EncodeHtmlText(d.DriverName)}</strong></div>
                    <div style='font-size: 10px; color: #64748b;'>Date: ____________________</div>
                </td>
                <td class='sig-col'>
                    <div style='font-size: 10px; font-weight: bold; color: #64748b;'>DESPATCH CLERK (LOADING)</div>
                    <div style='height: 30px; border-bottom: 1px solid #94a3b8; margin-top: 10px;'></div>
                    <div style='font-size: 10px; color: #334155; margin-top: 3px;'>Sign: ____________________</div>
                    <div style='font-size: 10px; color: #64748b;'>Date: ____________________</div>
                </td>
                <td class='sig-col'>
                    <div style='font-size: 10px; font-weight: bold; color: #64748b;'>RECEIVING OFFICER (OFFLOAD)</div>
                    <div style='height: 30px; border-bottom: 1px solid #94a3b8; margin-top: 10px;'></div>
                    <div style='font-size: 10px; color: #334155; margin-top: 3px;'>Sign: ____________________</div>
                    <div style='font-size: 10px; color: #64748b;'>Date: ____________________</div>
                </td>
            </tr>
        </table>
    </div>

    <table style='width: 100%; margin-top: 12px; font-size: 9.5px; color: #94a3b8;'>
        <tr>
            <td style='vertical-align: middle; width: 75px;'>
                {qrHtml}
            </td>
            <td style='vertical-align: middle; padding-left: 8px;'>
                <div>Generated: {DateTime.Now:yyyy-MM-dd HH:mm} &bull; Document: #{EncodeHtmlText(d.FormattedDocNo)} &bull; Vehicle: {EncodeHtmlText(d.VehicleReg)}</div>
                <div>This document is an official transport consignment agreement governed by standard South African freight regulations.</div>
            </td>
            <td style='vertical-align: middle; text-align: right;'>
                <div style='font-weight: bold;'>Page 1 of 1</div>
            </td>
        </tr>
    </table>
</body>
</html>";
    }

    /// <summary>
    /// Converts any value through ToString and HTML-encodes the result; null becomes an empty
    /// string, and for example "A &amp; B &lt;x&gt;" becomes "A &amp;amp; B &amp;lt;x&amp;gt;", so
    /// model text cannot open tags in the generated page.
    /// </summary>
    private static string EncodeHtmlText(object? value)
    {
        return WebUtility.HtmlEncode(value?.ToString() ?? string.Empty);
    }

    /// <summary>
    /// Looks a key up in two passes, first by exact key and then by a case-insensitive scan,
    /// returning the trimmed text or the fallback; a null dictionary returns the fallback at once.
    /// </summary>
    private static string GetDictString(IDictionary<string, object>? dict, string key, string fallback)
    {
        if (dict == null) return fallback;

        // An exact match whose trimmed text is blank does not return here; control falls through
        // to the scan, which can hit the same key again and then return the fallback.
        if (dict.TryGetValue(key, out var val) && val != null)
        {
            var str = val.ToString()?.Trim() ?? "";
            if (!string.IsNullOrWhiteSpace(str)) return str;
        }

        // The scan stops at the first case-insensitive key with a non-null value, in dictionary
        // enumeration order; if that value is blank it returns the fallback without trying later
        // keys. For {"Name":" ","name":"Bob"} and key "Name", the result depends on which entry is
        // enumerated first.
        foreach (var kvp in dict)
        {
            if (string.Equals(kvp.Key, key, StringComparison.OrdinalIgnoreCase) && kvp.Value != null)
            {
                var str = kvp.Value.ToString()?.Trim() ?? "";
                return string.IsNullOrWhiteSpace(str) ? fallback : str;
            }
        }

        return fallback;
    }

    /// <summary>
    /// Shapes a stored subject so that it reads "Company - text" with the company name appearing
    /// once at the front.
    /// </summary>
    private static string EnsureCompanySubjectPrefix(string? rawSubject, string companyName, string defaultBodySubject)
    {
        // A blank company name is replaced by "Transport Operations", and the same substitute is
        // used by BuildSentCopySubject so the two helpers agree.
        var cleanCompany = string.IsNullOrWhiteSpace(companyName) ? "Transport Operations" : companyName.Trim();
        var trimmed = (rawSubject ?? string.Empty).Trim();
        // An empty or whitespace subject yields the company plus the default, for example "ABC -
        // Load Confirmation".
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            return cleanCompany + " - " + defaultBodySubject;
        }

        // Remove old TALNOMEX prefix/suffix variations from stored subjects.
        trimmed = Regex.Replace(trimmed, @"^(talnomex(?:\s+[a-z0-9&().'-]+){0,4})\s*[-:|—–]\s*", "", RegexOptions.IgnoreCase).Trim();
        // A trailing " - Company" is removed only when other text precedes it. For company ABC,
        // "Load 12 - ABC" becomes "Load 12" and the result is "ABC - Load 12", while a subject
        // equal to " - ABC" alone is left as it is.
        var suffix = " - " + cleanCompany;
        if (trimmed.EndsWith(suffix, StringComparison.OrdinalIgnoreCase) && trimmed.Length > suffix.Length)
        {
            trimmed = trimmed.Substring(0, trimmed.Length - suffix.Length).Trim();
        }

        // The prefix test is a plain case-insensitive StartsWith. With company "ABC", "abc - Load
        // 12" is returned unchanged with its lowercase spelling, and so is "ABC Ltd - Load 12",
        // because both already begin with the name.
        if (trimmed.StartsWith(cleanCompany, StringComparison.OrdinalIgnoreCase))
        {
            return trimmed;
        }

        return cleanCompany + " - " + trimmed;
    }

    /// <summary>
    /// Turns a subject into "Company - [SENT COPY] text" by cutting off a leading company name and
    /// re-adding it in front of the marker.
    /// </summary>
    private static string BuildSentCopySubject(string? effectiveSubject, string companyName)
    {
        var cleanCompany = string.IsNullOrWhiteSpace(companyName) ? "Transport Operations" : companyName.Trim();
        var cleaned = (effectiveSubject ?? string.Empty).Trim();

        if (cleaned.StartsWith(cleanCompany, StringComparison.OrdinalIgnoreCase))
        {
            // After the company name, any run of spaces, hyphens, colons, pipes and em or en
            // dashes is trimmed too, so "ABC - Load 12" and "ABC: Load 12" both reduce to "Load
            // 12".
            cleaned = cleaned.Substring(cleanCompany.Length).TrimStart(' ', '-', ':', '|', '—', '–');
        }

        if (!string.IsNullOrWhiteSpace(cleaned))
        {
            return cleanCompany + " - [SENT COPY] " + cleaned;
        }

        // When nothing remains after the company name, or the subject was empty, the result is
        // just the company and the marker.
        return cleanCompany + " - [SENT COPY]";
    }

    /// <summary>
    /// Returns every contact found, plus To and Cc strings of addresses joined with "; " for the
    /// contacts flagged as default invoice recipients.
    /// </summary>
    private static async Task<(List<LoadconClientEmailItem> Contacts, string To, string Cc)> LoadClientAddressBookForLoadconAsync(
        IDbConnection conn,
        string? clientCode,
        string? fallbackClientEmail)
    {
        var contacts = new List<LoadconClientEmailItem>();
        // The trimmed code is used both to match database rows and as DebCode on fallback
        // contacts, so whitespace around the code does not change the result.
        var cleanCode = (clientCode ?? string.Empty).Trim();

        if (!string.IsNullOrWhiteSpace(cleanCode))
        {
            // Any exception from either query is swallowed and leaves the list empty, which hands
            // control to the fallback email path below.
            try
            {
                // Checks INFORMATION_SCHEMA for the table in the current schema before querying
                // it; DATABASE() makes this query specific to MySQL-style servers, and the name is
                // compared in lower case.
                var exists = await conn.ExecuteScalarAsync<int>(@"
                        SELECT COUNT(*)
                        FROM INFORMATION_SCHEMA.TABLES
                        WHERE TABLE_SCHEMA = DATABASE()
                          AND LOWER(TABLE_NAME) = 'client_email_contacts';");

                if (exists > 0)
                {
                    // The SQL fills blanks with defaults: role becomes Invoices, recipient type
                    // becomes TO, and the default flag becomes Y. Rows are ordered with
                    // default-invoice contacts first, then TO recipients, then by id, and that
                    // order decides which spelling of a repeated address survives the Distinct
                    // calls below.
                    var rows = await conn.QueryAsync<LoadconClientEmailItem>(@"
                            SELECT
                                id AS Id,
                                TRIM(deb_code) AS DebCode,
                                contact_name AS ContactName,
                                TRIM(email) AS Email,
                                COALESCE(NULLIF(TRIM(role_label), ''), 'Invoices') AS RoleLabel,
                                UPPER(COALESCE(NULLIF(TRIM(recipient_type), ''), 'TO')) AS RecipientType,
                                UPPER(COALESCE(NULLIF(TRIM(is_default_invoice), ''), 'Y')) AS IsDefaultInvoice
                            FROM client_email_contacts
                            WHERE TRIM(deb_code) = @Code
                            ORDER BY (UPPER(COALESCE(is_default_invoice, 'N')) = 'Y') DESC,
                                     (UPPER(COALESCE(recipient_type, 'TO')) = 'TO') DESC,
                                     id ASC;", new { Code = cleanCode });
                    // Dapper maps each column alias onto the matching LoadconClientEmailItem
                    // property, so renaming an alias breaks that mapping.
                    contacts = rows.ToList();
                }
            }
            catch
            {
                // Contact table missing or not applicable
            }
        }

        // The fallback runs only when the database produced no contacts, which covers a blank
        // code, a missing table, a failed query or no matching rows.
        if (contacts.Count == 0 && !string.IsNullOrWhiteSpace(fallbackClientEmail))
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Fallback entries get ids counting down from -1, so each one has a distinct id.
            var pseudoId = -1;
            foreach (var raw in fallbackClientEmail.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var email = raw.Trim();
                if (string.IsNullOrWhiteSpace(email) || !email.Contains('@') || !seen.Add(email))
                {
                    continue;
                }

                contacts.Add(new LoadconClientEmailItem
                {
                    Id = pseudoId--,
                    DebCode = cleanCode,
                    Email = email,
                    RoleLabel = "Invoices",
                    RecipientType = "TO",
                    IsDefaultInvoice = "Y"
                });
            }
        }

        // To takes default-invoice contacts whose recipient type is anything other than CC, so an
        // unexpected type value also lands in To; Distinct ignores case and keeps the first
        // spelling.
        var to = string.Join("; ", contacts
            .Where(c => string.Equals(c.IsDefaultInvoice, "Y", StringComparison.OrdinalIgnoreCase)
                     && !string.Equals(c.RecipientType, "CC", StringComparison.OrdinalIgnoreCase))
            .Select(c => c.Email)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList());

        // Cc takes only default-invoice contacts typed CC; contacts not flagged as default stay in
        // the returned list but appear in neither address string.
        var cc = string.Join("; ", contacts
            .Where(c => string.Equals(c.IsDefaultInvoice, "Y", StringComparison.OrdinalIgnoreCase)
                     && string.Equals(c.RecipientType, "CC", StringComparison.OrdinalIgnoreCase))
            .Select(c => c.Email)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList());

        // Both strings are empty when no contact qualifies, for example when the code is blank and
        // no fallback email is given.
        return (contacts, to, cc);
    }
}
