/*
 * Prepares the document_templates table and then seeds or refreshes one invoice template row that
 * carries the standard single-load code and name. The schema step runs first, then the description
 * column is widened, then a matching invoice row is looked up by any of several accepted names or
 * codes. A match is updated in place and keeps its non-blank content and layout; with no match, a
 * new row is inserted from the HTML body and JSON layout built here. The invoice default flag is
 * reset only when forceSetDefault is set or when no invoice row is default yet. Invoice-type
 * values in the clients, contracts and companyinfo tables that hold the alternative name or code
 * are then rewritten to the standard name, each only when its table and column exist.
 */
using Dapper;
using Microsoft.Extensions.Configuration;
using MySqlConnector;

namespace Talnomex.Dashboard.Backend.Database;

/// <summary>
/// Runs pending database migrations.
/// </summary>
public static partial class DbMigrationRunner
{
    /// <summary>
    /// Each statement runs through the given connection in the order written, and later steps
    /// depend on earlier ones: the lookup and writes assume the table and its columns from the
    /// schema step. With forceSetDefault, the template ends as the invoice default whether it was
    /// found or inserted. Without it, an inserted row becomes default only when no invoice row is
    /// default yet, and a found row keeps whatever flag it already had.
    /// </summary>
    private static async Task EnsureStandardSingleLoadInvoiceTemplateAsync(MySqlConnection connection, bool forceSetDefault = false)
    {
        // IF NOT EXISTS leaves an existing table as it is, so the column definitions here only
        // shape a freshly created table. description is declared VARCHAR(255) here and is widened
        // further down on the same run.
        await EnsureTableAsync(connection, "document_templates", @"
                CREATE TABLE IF NOT EXISTS `document_templates` (
                    `autono` INT AUTO_INCREMENT PRIMARY KEY,
                    `template_code` VARCHAR(50) NULL,
                    `name` VARCHAR(255) NOT NULL,
                    `template_type` VARCHAR(50) NOT NULL,
                    `description` VARCHAR(255) NULL,
                    `content` LONGTEXT NULL,
                    `file_path` VARCHAR(500) NULL,
                    `is_default` CHAR(1) NOT NULL DEFAULT 'N',
                    `is_active` CHAR(1) NOT NULL DEFAULT 'Y',
                    `source_system` VARCHAR(100) NULL DEFAULT 'TalnoMex Transport',
                    `source_tables` VARCHAR(255) NULL DEFAULT 'loads, contracts, debtors',
                    `layout_config` LONGTEXT NULL,
                    `created_by` VARCHAR(100) NULL,
                    `created_at` DATETIME DEFAULT CURRENT_TIMESTAMP,
                    `updated_at` DATETIME DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
                ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;");

        // Each call names a column and a definition copied from the CREATE statement above, so
        // keep the two in step when changing a type or default. autono, name, template_type,
        // description and the two timestamp columns are not listed here.
        await EnsureColumnAsync(connection, "document_templates", "template_code", "VARCHAR(50) NULL");
        await EnsureColumnAsync(connection, "document_templates", "content", "LONGTEXT NULL");
        await EnsureColumnAsync(connection, "document_templates", "file_path", "VARCHAR(500) NULL");
        // The flag columns are single characters with NOT NULL defaults, but later queries still
        // wrap them in COALESCE and compare trimmed, upper-cased values, so a stored lower-case
        // 'y' counts as set.
        await EnsureColumnAsync(connection, "document_templates", "is_default", "CHAR(1) NOT NULL DEFAULT 'N'");
        await EnsureColumnAsync(connection, "document_templates", "is_active", "CHAR(1) NOT NULL DEFAULT 'Y'");
        // The default text for source_system and source_tables differs from the values passed in
        // the update and insert below, where SourceTables lists more tables. A row inserted by
        // this method gets the passed value, not this column default.
        await EnsureColumnAsync(connection, "document_templates", "source_system", "VARCHAR(100) NULL DEFAULT 'TalnoMex Transport'");
        await EnsureColumnAsync(connection, "document_templates", "source_tables", "VARCHAR(255) NULL DEFAULT 'loads, contracts, debtors'");
        await EnsureColumnAsync(connection, "document_templates", "layout_config", "LONGTEXT NULL");
        // created_by is filled only by the insert below, with 'SYSTEM'; the update path never
        // touches it.
        await EnsureColumnAsync(connection, "document_templates", "created_by", "VARCHAR(100) NULL");

        // Reads the declared character length of description in the current database. Table and
        // column names are compared in lower case, so mixed-case names in the schema still match.
        // When no row comes back, the nullable scalar is null and no ALTER runs.
        var templateDescriptionMaxLength = await connection.ExecuteScalarAsync<long?>(@"
                SELECT CHARACTER_MAXIMUM_LENGTH
                FROM INFORMATION_SCHEMA.COLUMNS
                WHERE TABLE_SCHEMA = DATABASE()
                  AND LOWER(TABLE_NAME) = 'document_templates'
                  AND LOWER(COLUMN_NAME) = 'description'
                LIMIT 1;");
        // Widens only below 500. A table just created above reports 255 and is widened on this
        // same run, while a column already at 500 or more is left alone, so repeat runs issue no
        // ALTER.
        if (templateDescriptionMaxLength.HasValue && templateDescriptionMaxLength.Value < 500)
        {
            // MODIFY COLUMN restates the whole column definition, so any attribute of the existing
            // description column not repeated here, such as a default or comment, is replaced by
            // this nullable VARCHAR(500).
            await connection.ExecuteAsync(
                "ALTER TABLE `document_templates` MODIFY COLUMN `description` VARCHAR(500) NULL;");
        }

        // Picks the one row to reuse. Only INVOICE rows qualify, matched without regard to case or
        // surrounding spaces on any of the three names or either code. The boolean ORDER BY term
        // is 1 for rows holding the first listed name, so DESC puts them first, and then the
        // lowest autono wins. Example: row 4 named Standard Single Load Invoice and row 9 holding
        // the first listed name both match; row 9 is chosen. Other matching rows are left
        // unchanged. With no match the scalar is null and the insert path runs.
        var existingAutoNo = await connection.ExecuteScalarAsync<int?>(@"
                SELECT `autono`
                FROM `document_templates`
                WHERE UPPER(TRIM(COALESCE(`template_type`, ''))) = 'INVOICE'
                  AND (
                      UPPER(TRIM(COALESCE(`name`, ''))) IN (
                          'TALLAVEL SARS TRANSPORT TAX INVOICE',
                          'STANDARD SINGLE LOAD INVOICE',
                          'STANDARDS SINGLE LOAD INVOICE'
                      )
                      OR UPPER(TRIM(COALESCE(`template_code`, ''))) IN (
                          'VELRIVEX-TRANS-INV',
                          'STD-SINGLE-LOAD-INV'
                      )
                  )
                ORDER BY (UPPER(TRIM(COALESCE(`name`, ''))) = 'TALLAVEL SARS TRANSPORT TAX INVOICE') DESC,
                         `autono` ASC
                LIMIT 1;");

        // HTML and CSS for the invoice body. The {{Name}} tokens are placeholders filled in when
        // the invoice is rendered. The tbody marked data-repeat="loads" is the block repeated for
        // each load. The barcode svg carries its value and settings in data-* attributes, so the
        // document number appears both as a barcode and as plain text. Every CSS rule is scoped
        // under .velrivex-modern-inv, so these styles stay within this template's markup. The
        // print rules keep each load row and the footer from splitting across pages.
        var stdTemplateHtml = @"<style>
  .velrivex-modern-inv {
    font-family: Inter, 'Segoe UI', system-ui, -apple-system, Arial, sans-serif;
    color: #0f172a;
    background: #ffffff;
    width: 100%;
    min-height: 1045px;
    display: flex;
    flex-direction: column;
    font-size: 10.5px;
    line-height: 1.38;
    box-sizing: border-box;
    font-variant-numeric: tabular-nums;
  }
  .velrivex-modern-inv *, .velrivex-modern-inv *::before, .velrivex-modern-inv *::after {
    box-sizing: border-box;
  }

  /* 1. TOP BRAND & SUPPLIER HEADER */
  .velrivex-modern-inv .velrivex-top-row {
    display: flex;
    justify-content: space-between;
    align-items: stretch;
    gap: 12px;
    margin-bottom: 10px;
  }
  .velrivex-modern-inv .velrivex-logo-card {
    width: 30%;
    min-height: 120px;
    max-height: 126px;
    border-radius: 10px;
    overflow: hidden;
    border: 1px solid #c9dce1;
    background: #3d757e;
    box-shadow: 0 2px 6px rgba(22, 59, 68, 0.08);
    display: flex;
    align-items: stretch;
    justify-content: stretch;
  }
  .velrivex-modern-inv .velrivex-logo-card img {
    width: 100% !important;
    height: 122px !important;
    max-height: 126px !important;
    max-width: 100% !important;
    object-fit: fill !important;
    display: block !important;
  }
  .velrivex-modern-inv .velrivex-supplier-card {
    width: calc(70% - 12px);
    border: 1px solid #d5e2e6;
    border-top: 3.5px solid #1b4b57;
    border-radius: 10px;
    background: linear-gradient(180deg, #ffffff 0%, #f8fbfc 100%);
    padding: 9px 15px 10px 15px;
    display: flex;
    flex-direction: column;
    justify-content: space-between;
    box-shadow: 0 1px 4px rgba(15, 23, 42, 0.04);
  }
  .velrivex-modern-inv .velrivex-supplier-hdr {
    display: flex;
    align-items: center;
    justify-content: flex-start;
    border-bottom: 1px solid #e4eef1;
    padding-bottom: 5px;
    margin-bottom: 6px;
  }
  .velrivex-modern-inv .velrivex-supplier-name {
    font-size: 16px;
    font-weight: 800;
    color: #133942;
    letter-spacing: 0.03em;
    text-transform: uppercase;
    line-height: 1.1;
  }
  .velrivex-modern-inv .velrivex-supplier-grid {
    display: flex;
    justify-content: space-between;
    gap: 14px;
    flex: 1;
  }
  .velrivex-modern-inv .velrivex-addr-col {
    width: 48%;
    display: flex;
    flex-direction: column;
    justify-content: space-between;
    font-size: 10.5px;
    color: #334155;
    line-height: 1.35;
  }
  .velrivex-modern-inv .velrivex-micro-lbl {
    font-size: 8px;
    font-weight: 700;
    text-transform: uppercase;
    letter-spacing: 0.08em;
    color: #64748b;
    margin-bottom: 2px;
  }
  .velrivex-modern-inv .velrivex-stat-col {
    width: 52%;
    border-left: 1px solid #e4eef1;
    padding-left: 14px;
    display: flex;
    flex-direction: column;
    justify-content: space-between;
  }
  .velrivex-modern-inv .velrivex-kv {
    display: flex;
    justify-content: space-between;
    align-items: baseline;
    font-size: 10.5px;
    padding: 1px 0;
  }
  .velrivex-modern-inv .velrivex-kv-k {
    color: #64748b;
    font-weight: 600;
    font-size: 9.8px;
  }
  .velrivex-modern-inv .velrivex-kv-v {
    color: #0f172a;
    font-weight: 700;
    text-align: right;
  }

  /* 2. CLIENT & DOCUMENT BARCODE CARDS */
  .velrivex-modern-inv .velrivex-mid-row {
    display: flex;
    justify-content: space-between;
    align-items: stretch;
    gap: 12px;
    margin-bottom: 10px;
  }
  .velrivex-modern-inv .velrivex-client-card {
    width: 47%;
    border: 1px solid #d5e2e6;
    border-radius: 10px;
    background: #ffffff;
    overflow: hidden;
    display: flex;
    flex-direction: column;
    justify-content: space-between;
    box-shadow: 0 1px 4px rgba(15, 23, 42, 0.04);
  }
  .velrivex-modern-inv .velrivex-client-hdr {
    background: #f1f6f8;
    border-bottom: 1px solid #dce8ec;
    padding: 6px 12px;
    display: flex;
    justify-content: space-between;
    align-items: center;
  }
  .velrivex-modern-inv .velrivex-acc-badge {
    background: #ffffff;
    border: 1px solid #c7d9df;
    border-radius: 5px;
    padding: 1.5px 7px;
    font-size: 9.5px;
    font-weight: 700;
    color: #133942;
  }
  .velrivex-modern-inv .velrivex-client-body {
    padding: 9px 12px;
    flex: 1;
  }
  .velrivex-modern-inv .velrivex-deb-name {
    font-size: 12px;
    font-weight: 800;
    color: #0f172a;
    text-transform: uppercase;
    letter-spacing: 0.01em;
    margin-bottom: 5px;
  }
  .velrivex-modern-inv .velrivex-deb-addr {
    padding-left: 10px;
    border-left: 2.5px solid #2d6a76;
    color: #334155;
    font-size: 10.2px;
    line-height: 1.38;
  }
  .velrivex-modern-inv .velrivex-client-ftr {
    background: #f8fbfc;
    border-top: 1px dashed #d5e2e6;
    padding: 5px 12px;
    display: flex;
    justify-content: space-between;
    font-size: 9.8px;
  }
  .velrivex-modern-inv .velrivex-doc-card {
    width: calc(53% - 12px);
    border: 1px solid #1b4b57;
    border-radius: 10px;
    background: #ffffff;
    overflow: hidden;
    display: flex;
    flex-direction: column;
    justify-content: space-between;
    box-shadow: 0 2px 6px rgba(22, 59, 68, 0.07);
  }
  .velrivex-modern-inv .velrivex-doc-banner {
    background: linear-gradient(135deg, #153a43 0%, #275f6c 100%);
    background-color: #1b4b57;
    color: #ffffff;
    padding: 6px 14px;
    display: flex;
    justify-content: space-between;
    align-items: center;
  }
  .velrivex-modern-inv .velrivex-doc-banner-title {
    font-size: 13.5px;
    font-weight: 800;
    letter-spacing: 0.08em;
    text-transform: uppercase;
  }
  .velrivex-modern-inv .velrivex-doc-banner-pill {
    font-size: 8px;
    font-weight: 700;
    letter-spacing: 0.08em;
    text-transform: uppercase;
    background: rgba(255, 255, 255, 0.16);
    border: 1px solid rgba(255, 255, 255, 0.28);
    padding: 2px 8px;
    border-radius: 999px;
  }
  .velrivex-modern-inv .velrivex-barcode-zone {
    padding: 8px 14px 9px 14px;
    flex: 1;
    display: flex;
    flex-direction: column;
    justify-content: space-between;
    background: #ffffff;
  }
  .velrivex-modern-inv .velrivex-docno-badge {
    background: #f1f6f8;
    border: 1px solid #c7d9df;
    border-radius: 7px;
    padding: 5px 11px;
    font-size: 14px;
    font-weight: 800;
    color: #153a43;
    letter-spacing: 0.04em;
  }
  .velrivex-modern-inv .velrivex-doc-meta-strip {
    background: #f4f8fa;
    border-top: 1px solid #dce8ec;
    display: grid;
    grid-template-columns: 1.05fr 0.95fr 0.85fr;
    font-size: 9.8px;
  }
  .velrivex-modern-inv .velrivex-doc-meta-cell {
    padding: 5px 10px;
    border-right: 1px solid #dce8ec;
  }
  .velrivex-modern-inv .velrivex-doc-meta-cell:last-child {
    border-right: none;
    text-align: center;
    font-weight: 700;
    color: #153a43;
  }

  /* 3. MODERN 5-COLUMN DISPATCH KPI STRIP */
  .velrivex-modern-inv .velrivex-kpi-strip {
    display: grid;
    grid-template-columns: 20% 21% 19% 22% 18%;
    border: 1px solid #d5e2e6;
    border-radius: 9px;
    overflow: hidden;
    margin-bottom: 10px;
    background: #ffffff;
    box-shadow: 0 1px 3px rgba(15, 23, 42, 0.03);
  }
  .velrivex-modern-inv .velrivex-kpi-cell {
    border-right: 1px solid #e4eef1;
    padding: 6px 10px;
  }
  .velrivex-modern-inv .velrivex-kpi-cell:last-child {
    border-right: none;
  }
  .velrivex-modern-inv .velrivex-kpi-lbl {
    font-size: 8px;
    font-weight: 700;
    text-transform: uppercase;
    letter-spacing: 0.07em;
    color: #64748b;
    margin-bottom: 2px;
  }
  .velrivex-modern-inv .velrivex-kpi-val {
    font-size: 11px;
    font-weight: 800;
    color: #0f172a;
  }

  /* 4. CONSIGNMENT & LINE ITEMS SCHEDULE CARD */
  .velrivex-modern-inv .velrivex-schedule-card {
    border: 1px solid #d5e2e6;
    border-radius: 10px;
    overflow: hidden;
    background: #ffffff;
    flex: 1 1 auto;
    display: flex;
    flex-direction: column;
    min-height: 315px;
    margin-bottom: 12px;
    box-shadow: 0 1px 4px rgba(15, 23, 42, 0.04);
  }
  .velrivex-modern-inv .velrivex-schedule-hdr {
    background: linear-gradient(135deg, #153a43 0%, #275f6c 100%);
    background-color: #1b4b57;
    color: #ffffff;
    padding: 7px 12px;
    display: grid;
    grid-template-columns: 46% 12% 14% 14% 14%;
    font-size: 9px;
    font-weight: 700;
    text-transform: uppercase;
    letter-spacing: 0.07em;
  }
  .velrivex-modern-inv .velrivex-loads-tbl {
    width: 100%;
    border-collapse: collapse;
  }
  .velrivex-modern-inv .velrivex-load-row td {
    padding: 10px 12px;
    vertical-align: top;
  }
  .velrivex-modern-inv .velrivex-load-row + .velrivex-load-row td {
    border-top: 1px solid #e4eef1;
  }
  .velrivex-modern-inv .velrivex-line-top {
    display: grid;
    grid-template-columns: 46% 12% 14% 14% 14%;
    align-items: start;
  }
  .velrivex-modern-inv .velrivex-route-stack {
    display: flex;
    flex-direction: column;
    gap: 5px;
    padding-right: 10px;
  }
  .velrivex-modern-inv .velrivex-route-group {
    display: flex;
    align-items: flex-start;
  }
  .velrivex-modern-inv .velrivex-field-lbl {
    width: 118px;
    font-size: 9.5px;
    font-weight: 700;
    color: #475569;
    flex-shrink: 0;
  }
  .velrivex-modern-inv .velrivex-city-val {
    font-size: 10.5px;
    font-weight: 800;
    color: #0f172a;
    line-height: 1.25;
  }
  .velrivex-modern-inv .velrivex-point-val {
    font-size: 9.8px;
    font-weight: 600;
    color: #475569;
    line-height: 1.3;
  }
  .velrivex-modern-inv .velrivex-comm-badge {
    display: inline-block;
    background: #eaf4f6;
    color: #153a43;
    border: 1px solid #c3dce2;
    border-radius: 5px;
    padding: 1px 8px;
    font-size: 9.8px;
    font-weight: 800;
    letter-spacing: 0.03em;
  }
  .velrivex-modern-inv .velrivex-num {
    font-size: 10.8px;
    font-weight: 700;
    color: #0f172a;
  }
  .velrivex-modern-inv .velrivex-line-btm {
    margin-top: 8px;
    padding-top: 7px;
    border-top: 1px dashed #e2ecef;
    display: grid;
    grid-template-columns: 46% 54%;
    align-items: center;
  }
  .velrivex-modern-inv .velrivex-wb-row {
    display: flex;
    align-items: baseline;
    line-height: 1.45;
  }
  .velrivex-modern-inv .velrivex-wb-lbl {
    width: 136px;
    font-size: 9.5px;
    font-weight: 700;
    color: #475569;
    flex-shrink: 0;
  }
  .velrivex-modern-inv .velrivex-wb-val {
    font-size: 10px;
    font-weight: 700;
    color: #0f172a;
  }

  /* 5. MODERN FOOTER: SIGNATURES + BANKING + TOTALS */
  .velrivex-modern-inv .velrivex-footer-grid {
    margin-top: auto;
    display: grid;
    grid-template-columns: 35% 29% 33.5%;
    justify-content: space-between;
    gap: 10px;
    align-items: stretch;
  }
  .velrivex-modern-inv .velrivex-ftr-card {
    border: 1px solid #d5e2e6;
    border-radius: 9px;
    background: #f9fbfc;
    padding: 9px 12px;
    display: flex;
    flex-direction: column;
    justify-content: space-between;
  }
  .velrivex-modern-inv .velrivex-ftr-title {
    font-size: 8.8px;
    font-weight: 800;
    text-transform: uppercase;
    letter-spacing: 0.07em;
    color: #153a43;
    border-bottom: 1px solid #e2ecef;
    padding-bottom: 4px;
    margin-bottom: 6px;
  }
  .velrivex-modern-inv .velrivex-sig-cols {
    display: grid;
    grid-template-columns: 1fr 1fr 0.8fr;
    gap: 8px;
    margin-top: 38px;
    text-align: center;
  }
  .velrivex-modern-inv .velrivex-sig-line {
    border-top: 1px solid #94a3b8;
    padding-top: 3px;
    font-size: 8px;
    font-weight: 700;
    color: #475569;
    letter-spacing: 0.05em;
  }
  .velrivex-modern-inv .velrivex-totals-card {
    border: 1px solid #1b4b57;
    border-radius: 9px;
    overflow: hidden;
    background: #ffffff;
    display: flex;
    flex-direction: column;
    justify-content: space-between;
    box-shadow: 0 2px 6px rgba(22, 59, 68, 0.07);
  }
  .velrivex-modern-inv .velrivex-tot-line {
    display: flex;
    justify-content: space-between;
    align-items: center;
    padding: 5px 11px;
    border-bottom: 1px solid #e6eff2;
    font-size: 10px;
    gap: 6px;
  }
  .velrivex-modern-inv .velrivex-tot-grand {
    background: linear-gradient(135deg, #153a43 0%, #275f6c 100%);
    background-color: #1b4b57;
    color: #ffffff;
    padding: 8px 11px;
    display: flex;
    justify-content: space-between;
    align-items: center;
    gap: 8px;
  }

  @media print {
    .velrivex-modern-inv {
      min-height: 278mm !important;
      display: flex !important;
      flex-direction: column !important;
    }
    .velrivex-modern-inv .velrivex-load-row {
      page-break-inside: avoid !important;
    }
    .velrivex-modern-inv .velrivex-footer-grid {
      margin-top: auto !important;
      page-break-inside: avoid !important;
    }
  }
</style>

<div class=""velrivex-modern-inv"">
  <!-- 1. TOP BRAND LOGO & SUPPLIER DETAILS -->
  <div class=""velrivex-top-row"">
    <div class=""velrivex-logo-card"">
      {{CompanyLogo}}
    </div>

    <div class=""velrivex-supplier-card"">
      <div class=""velrivex-supplier-hdr"">
        <div class=""velrivex-supplier-name"">{{CompanyName}}</div>
      </div>

      <div class=""velrivex-supplier-grid"">
        <div class=""velrivex-addr-col"">
          <div>
            <div class=""velrivex-micro-lbl"">Physical Address</div>
            <div style=""font-weight: 600; color: #1e293b;"">{{CompanyAddr1}}</div>
            <div>{{CompanyAddr2}}</div>
            <div>{{CompanyAddr3}}</div>
            <div>{{CompanyAddr4}}</div>
          </div>
          <div style=""font-weight: 700; color: #133942; margin-top: 4px;"">{{CompanyAddrCode}}</div>
        </div>

        <div class=""velrivex-stat-col"">
          <div>
            <div class=""velrivex-kv"">
              <span class=""velrivex-kv-k"">Telephone</span>
              <span class=""velrivex-kv-v"">{{CompanyTel}}</span>
            </div>
            <div class=""velrivex-kv"">
              <span class=""velrivex-kv-k"">Fax</span>
              <span class=""velrivex-kv-v"">{{CompanyFaxClean}}</span>
            </div>
          </div>
          <div style=""border-top: 1px dashed #dce8ec; padding-top: 4px; margin-top: 4px;"">
            <div class=""velrivex-kv"">
              <span class=""velrivex-kv-k"">Company Reg No</span>
              <span class=""velrivex-kv-v"">{{CompanyRegNo}}</span>
            </div>
            <div class=""velrivex-kv"">
              <span class=""velrivex-kv-k"">VAT No</span>
              <span class=""velrivex-kv-v"" style=""color: #153a43;"">{{CompanyVatNo}}</span>
            </div>
          </div>
        </div>
      </div>
    </div>
  </div>

  <!-- 2. CLIENT CARD FROM clients_info (LEFT) & TAX INVOICE BARCODE CARD (RIGHT) -->
  <div class=""velrivex-mid-row"">
    <div class=""velrivex-client-card"">
      <div class=""velrivex-client-hdr"">
        <span class=""velrivex-micro-lbl"" style=""margin: 0; color: #153a43;"">Billed To / Recipient</span>
        <span class=""velrivex-acc-badge"">Account No: {{AccountNo}}</span>
      </div>

      <div class=""velrivex-client-body"">
        <div class=""velrivex-deb-name"">{{DebName}}</div>
        <div class=""velrivex-deb-addr"">
          {{ClientAddressLines}}
        </div>
      </div>

      <div class=""velrivex-client-ftr"">
        <div><span style=""color: #64748b; font-weight: 600;"">VAT No:</span> <strong style=""color: #0f172a;"">{{CustomerVatNoClean}}</strong></div>
        <div><span style=""color: #64748b; font-weight: 600;"">Vendor No:</span> <strong style=""color: #0f172a;"">{{VendorNoClean}}</strong></div>
      </div>
    </div>

    <div class=""velrivex-doc-card"">
      <div class=""velrivex-doc-banner"">
        <span class=""velrivex-doc-banner-title"">{{DocTitle}}</span>
        <span class=""velrivex-doc-banner-pill"">Original</span>
      </div>

      <div class=""velrivex-barcode-zone"">
        <div class=""velrivex-micro-lbl"">Document No &amp; Barcode</div>
        <div style=""display: flex; align-items: center; justify-content: space-between; gap: 10px; margin-top: 2px;"">
          <svg class=""barcode-svg"" data-value=""{{DocumentNo}}"" data-display-value=""false"" data-format=""CODE128"" data-bar-width=""1.35"" data-bar-height=""32"" style=""height: 32px; max-width: 175px; display: block;""></svg>
          <span class=""velrivex-docno-badge"">{{DocumentNo}}</span>
        </div>
      </div>

      <div class=""velrivex-doc-meta-strip"">
        <div class=""velrivex-doc-meta-cell"">
          <span style=""color: #64748b; font-weight: 600;"">Date:</span>
          <strong style=""color: #0f172a; margin-left: 4px;"">{{DocDate}}</strong>
        </div>
        <div class=""velrivex-doc-meta-cell"">
          <span style=""color: #64748b; font-weight: 600;"">Currency:</span>
          <strong style=""color: #0f172a; margin-left: 4px;"">{{Currency}} (R)</strong>
        </div>
        <div class=""velrivex-doc-meta-cell"">{{PageNumber}}</div>
      </div>
    </div>
  </div>

  <!-- 3. 5-COLUMN OPERATIONAL DISPATCH STRIP -->
  <div class=""velrivex-kpi-strip"">
    <div class=""velrivex-kpi-cell"" style=""background: #f4f9fa;"">
      <div class=""velrivex-kpi-lbl"">Load Confirmation</div>
      <div class=""velrivex-kpi-val"" style=""color: #153a43;"">{{InternalLoadcon}}</div>
    </div>
    <div class=""velrivex-kpi-cell"">
      <div class=""velrivex-kpi-lbl"">Client Reference</div>
      <div class=""velrivex-kpi-val"">{{ClientOrder}}</div>
    </div>
    <div class=""velrivex-kpi-cell"">
      <div class=""velrivex-kpi-lbl"">Docket No</div>
      <div class=""velrivex-kpi-val"">{{DocketNo}}</div>
    </div>
    <div class=""velrivex-kpi-cell"">
      <div class=""velrivex-kpi-lbl"">Registration No</div>
      <div class=""velrivex-kpi-val"">{{VehicleReg}}</div>
    </div>
    <div class=""velrivex-kpi-cell"">
      <div class=""velrivex-kpi-lbl"">Odo / KM Reading</div>
      <div class=""velrivex-kpi-val"">{{KmReading}}</div>
    </div>
  </div>

  <!-- 4. CONSIGNMENT ROUTE & FINANCIAL SCHEDULE -->
  <div class=""velrivex-schedule-card"">
    <div class=""velrivex-schedule-hdr"">
      <div>Description &amp; Route Details</div>
      <div>Qty (Tons)</div>
      <div style=""text-align: right;"">Unit Price</div>
      <div style=""text-align: right;"">VAT Amount</div>
      <div style=""text-align: right;"">Price Excl</div>
    </div>

    <table class=""velrivex-loads-tbl"">
      <tbody data-repeat=""loads"">
        <tr class=""velrivex-load-row"">
          <td>
            {{MultiLoadRefLine}}
            <div class=""velrivex-line-top"">
              <div class=""velrivex-route-stack"">
                <div class=""velrivex-route-group"">
                  <span class=""velrivex-field-lbl"">Loading :</span>
                  <div>
                    <div class=""velrivex-city-val"">{{LoadingCity}}</div>
                    <div class=""velrivex-point-val"">{{LoadingPoint}}</div>
                  </div>
                </div>
                <div class=""velrivex-route-group"">
                  <span class=""velrivex-field-lbl"">Off-Loading :</span>
                  <div>
                    <div class=""velrivex-city-val"">{{OffloadingCity}}</div>
                    <div class=""velrivex-point-val"">{{OffloadingPoint}}</div>
                  </div>
                </div>
                <div class=""velrivex-route-group"" style=""align-items: center;"">
                  <span class=""velrivex-field-lbl"">Commodity :</span>
                  <span class=""velrivex-comm-badge"">{{Commodity}}</span>
                </div>
              </div>

              <div class=""velrivex-num"">{{QtyTons}}</div>
              <div class=""velrivex-num"" style=""text-align: right;"">{{UnitPrice4}}</div>
              <div class=""velrivex-num"" style=""text-align: right;"">{{LineTaxPlain}}</div>
              <div class=""velrivex-num"" style=""text-align: right; color: #153a43; font-weight: 800;"">{{PriceExclPlain}}</div>
            </div>

            <div class=""velrivex-line-btm"">
              <div>
                <div class=""velrivex-wb-row"">
                  <span class=""velrivex-field-lbl"">Loading Date :</span>
                  <span class=""velrivex-wb-val"">{{LoadingDate}}</span>
                </div>
                <div class=""velrivex-wb-row"">
                  <span class=""velrivex-field-lbl"">Off-Loading Date :</span>
                  <span class=""velrivex-wb-val"">{{OffloadingDate}}</span>
                </div>
              </div>
              <div>
                <div class=""velrivex-wb-row"">
                  <span class=""velrivex-wb-lbl"">Loading WayBill :</span>
                  <span class=""velrivex-wb-val"">{{LoadingWaybill}}</span>
                </div>
                <div class=""velrivex-wb-row"">
                  <span class=""velrivex-wb-lbl"">Off-Loading WayBill :</span>
                  <span class=""velrivex-wb-val"">{{OffloadingWaybill}}</span>
                </div>
              </div>
            </div>
          </td>
        </tr>
      </tbody>
    </table>
  </div>

  <!-- 5. MODERN FOOTER: RECEIPT SIGN-OFF + BANKING + TOTALS -->
  <div class=""velrivex-footer-grid"">
    <div class=""velrivex-ftr-card"">
      <div class=""velrivex-ftr-title"">Received in Good Order</div>
      <div class=""velrivex-sig-cols"">
        <div class=""velrivex-sig-line"">SIGNATURE</div>
        <div class=""velrivex-sig-line"">NAME</div>
        <div class=""velrivex-sig-line"">DATE</div>
      </div>
    </div>

    <div class=""velrivex-ftr-card"">
      <div>
        <div class=""velrivex-ftr-title"">Banking &amp; EFT Details</div>
        <div style=""font-size: 10px; line-height: 1.48; color: #1e293b;"">
          <div style=""font-weight: 800; color: #153a43;"">{{RawBank1}}</div>
          <div style=""font-weight: 700;"">{{RawBank2}}</div>
          <div style=""font-weight: 600; color: #334155;"">{{RawBank3}}</div>
          <div style=""font-weight: 600; color: #334155;"">{{RawBank4}}</div>
        </div>
      </div>
      <div style=""margin-top: 5px; padding-top: 4px; border-top: 1px dashed #d5e2e6; font-size: 9px; color: #475569;"">
        <strong>Payment Ref:</strong> <span style=""color: #153a43; font-weight: 800;"">{{DocumentNo}}</span>
      </div>
    </div>

    <div class=""velrivex-totals-card"">
      <div>
        <div class=""velrivex-tot-line"">
          <span style=""color: #64748b; font-weight: 600;"">Sub Total</span>
          <span style=""font-weight: 700; white-space: nowrap;"">R {{SubtotalPlain}}</span>
        </div>
        <div class=""velrivex-tot-line"">
          <span style=""color: #64748b; font-weight: 600;"">Discount (0.00%)</span>
          <span style=""font-weight: 700; white-space: nowrap;"">R {{DiscountPlain}}</span>
        </div>
        <div class=""velrivex-tot-line"" style=""background: #f8fbfc;"">
          <span style=""color: #0f172a; font-weight: 700;"">Amount Excl. Tax</span>
          <span style=""font-weight: 800; white-space: nowrap;"">R {{AmountExclTaxPlain}}</span>
        </div>
        <div class=""velrivex-tot-line"">
          <span style=""color: #0f172a; font-weight: 700;"">VAT @ {{VatRate}}%</span>
          <span style=""font-weight: 800; white-space: nowrap;"">R {{VatAmountPlain}}</span>
        </div>
      </div>
      <div class=""velrivex-tot-grand"">
        <span style=""font-size: 10px; font-weight: 800; letter-spacing: 0.05em; text-transform: uppercase; white-space: nowrap;"">Total Amount</span>
        <span style=""font-size: 12.5px; font-weight: 900; white-space: nowrap;"">R {{TotalAmountPlain}}</span>
      </div>
    </div>
  </div>
</div>
";
        // Layout settings stored in layout_config next to the HTML: header, footer and totals
        // switches plus 18 column entries ordered 1 to 18. Their widths add up to 100 percent (5 +
        // 5.5 + 5 + 5.5 + 5 + 6 + 7 + 6 + 7 + 6.5 + 4 × 5.5 + 4.5 + 3 × 5), so widening one column
        // takes the sum past 100 unless another shrinks. vatRate 15.0 and the VAT label text are
        // separate values, so changing the rate leaves the label as written.
        var stdTemplateLayoutJson = @"{""footer"": {""notesText"": ""Please quote the Tax Invoice Number as EFT payment reference. Queries must be lodged within 7 days of invoice date."", ""showNotes"": true, ""footerText"": ""SARS Full Tax Invoice issued in terms of Section 20(4) of the Value-Added Tax Act, No. 89 of 1991."", ""showSignatures"": true, ""showBankingDetails"": true}, ""header"": {""fontSize"": ""sm"", ""showLogo"": true, ""fontFamily"": ""Inter"", ""accentColor"": ""#0f2942"", ""customTitle"": ""TAX INVOICE"", ""showDebtorDetails"": true, ""showCompanyDetails"": true}, ""totals"": {""showVat"": true, ""vatRate"": 15.0, ""showDiscount"": true, ""showSubtotal"": true, ""showTotalIncl"": true, ""customVatLabel"": ""VAT (15%)"", ""customTotalLabel"": ""TOTAL INCL. VAT (ZAR)""}, ""columns"": [{""id"": ""col_loadcon"", ""align"": ""left"", ""field"": ""loadconNo"", ""label"": ""Internal Loadcon"", ""order"": 1, ""width"": ""5%"", ""format"": ""text"", ""visible"": true, ""customTitle"": ""Loadcon""}, {""id"": ""col_order"", ""align"": ""left"", ""field"": ""clientOrder"", ""label"": ""Client Order"", ""order"": 2, ""width"": ""5.5%"", ""format"": ""text"", ""visible"": true, ""customTitle"": ""Order No""}, {""id"": ""col_docket"", ""align"": ""left"", ""field"": ""docketNo"", ""label"": ""Docket No"", ""order"": 3, ""width"": ""5%"", ""format"": ""text"", ""visible"": true, ""customTitle"": ""Docket""}, {""id"": ""col_reg"", ""align"": ""left"", ""field"": ""vehicleReg"", ""label"": ""Registration No"", ""order"": 4, ""width"": ""5.5%"", ""format"": ""text"", ""visible"": true, ""customTitle"": ""Reg No""}, {""id"": ""col_km"", ""align"": ""right"", ""field"": ""kmReading"", ""label"": ""KM Reading"", ""order"": 5, ""width"": ""5%"", ""format"": ""number"", ""visible"": true, ""customTitle"": ""KM""}, {""id"": ""col_lcity"", ""align"": ""left"", ""field"": ""loadingCity"", ""label"": ""Loading City"", ""order"": 6, ""width"": ""6%"", ""format"": ""text"", ""visible"": true, ""customTitle"": ""Load City""}, {""id"": ""col_lpoint"", ""align"": ""left"", ""field"": ""loadingPoint"", ""label"": ""Loading Point"", ""order"": 7, ""width"": ""7%"", ""format"": ""text"", ""visible"": true, ""customTitle"": ""Load Point""}, {""id"": ""col_ocity"", ""align"": ""left"", ""field"": ""offloadingCity"", ""label"": ""Off-Loading City"", ""order"": 8, ""width"": ""6%"", ""format"": ""text"", ""visible"": true, ""customTitle"": ""Offload City""}, {""id"": ""col_opoint"", ""align"": ""left"", ""field"": ""offloadingPoint"", ""label"": ""Off-Loading Point"", ""order"": 9, ""width"": ""7%"", ""format"": ""text"", ""visible"": true, ""customTitle"": ""Offload Point""}, {""id"": ""col_comm"", ""align"": ""left"", ""field"": ""commodity"", ""label"": ""Commodity"", ""order"": 10, ""width"": ""6.5%"", ""format"": ""text"", ""visible"": true, ""customTitle"": ""Commodity""}, {""id"": ""col_ldate"", ""align"": ""center"", ""field"": ""loadedDate"", ""label"": ""Loading Date"", ""order"": 11, ""width"": ""5.5%"", ""format"": ""date"", ""visible"": true, ""customTitle"": ""Load Date""}, {""id"": ""col_odate"", ""align"": ""center"", ""field"": ""offloadedDate"", ""label"": ""Off-Loading Date"", ""order"": 12, ""width"": ""5.5%"", ""format"": ""date"", ""visible"": true, ""customTitle"": ""Offload Date""}, {""id"": ""col_lwb"", ""align"": ""left"", ""field"": ""loadingWaybill"", ""label"": ""Loading Waybill"", ""order"": 13, ""width"": ""5.5%"", ""format"": ""text"", ""visible"": true, ""customTitle"": ""Load WB""}, {""id"": ""col_owb"", ""align"": ""left"", ""field"": ""offloadingWaybill"", ""label"": ""Off-Loading Waybill"", ""order"": 14, ""width"": ""5.5%"", ""format"": ""text"", ""visible"": true, ""customTitle"": ""Offload WB""}, {""id"": ""col_qty"", ""align"": ""right"", ""field"": ""qtyTons"", ""label"": ""QTY"", ""order"": 15, ""width"": ""4.5%"", ""format"": ""number"", ""visible"": true, ""customTitle"": ""QTY""}, {""id"": ""col_rate"", ""align"": ""right"", ""field"": ""unitPrice"", ""label"": ""Unit Price"", ""order"": 16, ""width"": ""5%"", ""format"": ""currency"", ""visible"": true, ""customTitle"": ""Unit Price""}, {""id"": ""col_vat"", ""align"": ""right"", ""field"": ""lineTax"", ""label"": ""VAT Amount"", ""order"": 17, ""width"": ""5%"", ""format"": ""currency"", ""visible"": true, ""customTitle"": ""VAT Amt""}, {""id"": ""col_excl"", ""align"": ""right"", ""field"": ""totalExcl"", ""label"": ""Price Excl"", ""order"": 18, ""width"": ""5%"", ""format"": ""currency"", ""visible"": true, ""customTitle"": ""Price Excl""}], ""paperSize"": ""A4"", ""orientation"": ""Landscape"", ""documentType"": ""INVOICE""}";

        // autono is AUTO_INCREMENT, so a found row has a positive key; the greater-than-zero test
        // sends only such keys down the update path. In that path, NULLIF(TRIM(x), '') turns a
        // blank or whitespace-only source_system or source_tables into NULL so COALESCE fills it
        // from the parameter. For example, '  ' becomes the passed value, while any non-blank text
        // stays.
        if (existingAutoNo.HasValue && existingAutoNo.Value > 0)
        {
            // Defaults on the other invoice rows are cleared first, and the update below then sets
            // this row to 'Y', so the row ends as the only invoice default. The autono <> @AutoNo
            // filter leaves this row out of the clearing step, so its flag changes only in the
            // next statement.
            if (forceSetDefault)
            {
                await connection.ExecuteAsync(@"
                        UPDATE `document_templates`
                        SET `is_default` = 'N'
                        WHERE UPPER(TRIM(COALESCE(`template_type`, ''))) = 'INVOICE'
                          AND `autono` <> @AutoNo;",
                    new { AutoNo = existingAutoNo.Value });
            }

            // template_code, name and is_active are always overwritten, which renames a row found
            // by an alternative name or code to the standard pair; later runs then find it by the
            // standard code. content and layout_config are written only when NULL or blank, so
            // edits to the HTML or JSON above reach only new rows or rows whose stored value is
            // empty. description is replaced when blank or when it contains, in upper case, the
            // leading word of the first name in the lookup list.
            await connection.ExecuteAsync(@"
                    UPDATE `document_templates`
                    SET `template_code` = @TemplateCode,
                        `name` = @TemplateName,
                        `description` = CASE
                            WHEN COALESCE(TRIM(`description`), '') = ''
                              OR UPPER(`description`) LIKE '%TALLAVEL%'
                            THEN @Description
                            ELSE `description`
                        END,
                        `content` = CASE
                            WHEN COALESCE(TRIM(`content`), '') = '' THEN @ContentHtml
                            ELSE `content`
                        END,
                        `layout_config` = CASE
                            WHEN COALESCE(TRIM(`layout_config`), '') = '' THEN @LayoutJson
                            ELSE `layout_config`
                        END,
                        `source_system` = COALESCE(NULLIF(TRIM(`source_system`), ''), @SourceSystem),
                        `source_tables` = COALESCE(NULLIF(TRIM(`source_tables`), ''), @SourceTables),
                        `is_default` = CASE WHEN @ForceDefault = 1 THEN 'Y' ELSE `is_default` END,
                        `is_active` = 'Y'
                    WHERE `autono` = @AutoNo;",
                new
                {
                    AutoNo = existingAutoNo.Value,
                    TemplateCode = "STD-SINGLE-LOAD-INV",
                    TemplateName = "Standard Single Load Invoice",
                    Description = "SARS-compliant Full Transport Tax Invoice (VAT Act 89 of 1991 s20(4)) with Company Logo & statutory details, Client SARS details, Code128 Barcode, Invoice Date, Page Number, and full 18-field Transport Load Schedule.",
                    ContentHtml = stdTemplateHtml,
                    LayoutJson = stdTemplateLayoutJson,
                    SourceSystem = "TalnoMex Transport",
                    SourceTables = "companyinfo, clients_info, multiloadinvoices, loadcons, city, loadinginfo, commodities, contracts",
                    ForceDefault = forceSetDefault ? 1 : 0
                });
        }
        else
        {
            // Counts invoice rows already flagged as default. A NULL flag is read as 'N', and the
            // flag is trimmed and upper-cased, so ' y' counts. Without forceSetDefault, this count
            // alone decides whether the new row takes the default.
            var existingDefaultCount = await connection.ExecuteScalarAsync<int>(@"
                    SELECT COUNT(*)
                    FROM `document_templates`
                    WHERE UPPER(TRIM(COALESCE(`template_type`, ''))) = 'INVOICE'
                      AND UPPER(TRIM(COALESCE(`is_default`, 'N'))) = 'Y';");

            // Example: forceSetDefault false with one existing default gives a count of 1, so
            // makeDefault is false, the new row goes in as 'N' and the existing default stays.
            // With no defaults the count is 0, and the new row becomes default.
            var makeDefault = forceSetDefault || existingDefaultCount == 0;
            if (makeDefault)
            {
                // Clears the flag on every invoice row before the insert, so the new 'Y' row is
                // the only default. When reached only because the count was 0, no row holds the
                // flag and nothing changes, so in practice it matters only on a forced run.
                await connection.ExecuteAsync(@"
                        UPDATE `document_templates`
                        SET `is_default` = 'N'
                        WHERE UPPER(TRIM(COALESCE(`template_type`, ''))) = 'INVOICE';");
            }

            // template_type is the literal 'INVOICE' and template_code is the standard code, so
            // the lookup above matches this row on the next call, and that call takes the update
            // path instead of inserting again. file_path is not set and stays NULL; created_at and
            // updated_at come from their column defaults.
            await connection.ExecuteAsync(@"
                    INSERT INTO `document_templates` (
                        `template_code`,
                        `name`,
                        `template_type`,
                        `description`,
                        `content`,
                        `is_default`,
                        `is_active`,
                        `source_system`,
                        `source_tables`,
                        `layout_config`,
                        `created_by`
                    ) VALUES (
                        @TemplateCode,
                        @TemplateName,
                        'INVOICE',
                        @Description,
                        @ContentHtml,
                        @IsDefault,
                        'Y',
                        @SourceSystem,
                        @SourceTables,
                        @LayoutJson,
                        'SYSTEM'
                    );",
                new
                {
                    TemplateCode = "STD-SINGLE-LOAD-INV",
                    TemplateName = "Standard Single Load Invoice",
                    Description = "SARS-compliant Full Transport Tax Invoice (VAT Act 89 of 1991 s20(4)) with Company Logo & statutory details, Client SARS details, Code128 Barcode, Invoice Date, Page Number, and full 18-field Transport Load Schedule.",
                    ContentHtml = stdTemplateHtml,
                    IsDefault = makeDefault ? "Y" : "N",
                    SourceSystem = "TalnoMex Transport",
                    SourceTables = "companyinfo, clients_info, multiloadinvoices, loadcons, city, loadinginfo, commodities, contracts",
                    LayoutJson = stdTemplateLayoutJson
                });
        }

        // The invoice-type renames below cover three tables. Each is guarded by INFORMATION_SCHEMA
        // lookups in the current database, so a database lacking a table or column skips that part
        // without an error. This first check looks for clients, with the table name compared in
        // lower case.
        var debtorTableExists = await connection.ExecuteScalarAsync<int>(@"
                SELECT COUNT(*)
                FROM INFORMATION_SCHEMA.TABLES
                WHERE TABLE_SCHEMA = DATABASE()
                  AND LOWER(TABLE_NAME) = 'clients';");
        // The count is 0 when clients is absent, and all three column updates are then skipped.
        if (debtorTableExists > 0)
        {
            // Each of these three columns is checked and updated on its own, so one missing column
            // does not stop the others.
            foreach (var col in new[] { "INVOICETYPE", "invoicetypenoncon", "LINKEDINVTYPE" })
            {
                // LOWER on both sides lets the mixed-case names in the array match however the
                // column is cased in the schema. For example, invoicetypenoncon matches a column
                // stored as INVOICETYPENONCON.
                var exists = await connection.ExecuteScalarAsync<int>(@"
                        SELECT COUNT(*)
                        FROM INFORMATION_SCHEMA.COLUMNS
                        WHERE TABLE_SCHEMA = DATABASE()
                          AND LOWER(TABLE_NAME) = 'clients'
                          AND LOWER(COLUMN_NAME) = LOWER(@Col);",
                    new { Col = col });
                // The update runs only when the column exists, because naming an unknown column in
                // an UPDATE makes MySQL reject the statement.
                if (exists > 0)
                {
                    // The column name is spliced into the SQL text because an identifier cannot be
                    // passed as a parameter; col only ever holds one of the three fixed names from
                    // the array. Stored values are trimmed and upper-cased and compared with the
                    // two upper-cased parameters, so any letter case with surrounding spaces
                    // matches. Both the alternative name and the alternative code become the
                    // standard name, not the standard code. Rows already holding the standard name
                    // do not match, so repeat runs change nothing.
                    await connection.ExecuteAsync(
                        $@"
                            UPDATE `clients`
                            SET `{col}` = @NewName
                            WHERE UPPER(TRIM(COALESCE(`{col}`, ''))) IN (@OldNameUpper, @OldCodeUpper);",
                        new
                        {
                            NewName = "Standard Single Load Invoice",
                            OldNameUpper = "TallaVel SARS Transport Tax Invoice".ToUpperInvariant(),
                            OldCodeUpper = "VELRIVEX-TRANS-INV".ToUpperInvariant()
                        });
                }
            }
        }

        // The same guard pattern is applied to contracts, which has a single invoice-type column
        // to rewrite.
        var contractTableExists = await connection.ExecuteScalarAsync<int>(@"
                SELECT COUNT(*)
                FROM INFORMATION_SCHEMA.TABLES
                WHERE TABLE_SCHEMA = DATABASE()
                  AND LOWER(TABLE_NAME) = 'contracts';");
        // A count of 0 means contracts is absent in the current database, and the rename is
        // skipped.
        if (contractTableExists > 0)
        {
            // Only invoicetype is looked for in contracts. The UPDATE below writes it as
            // INVOICETYPE, which MySQL resolves regardless of how the column is cased, because
            // column names are not case-sensitive there.
            var contractInvoiceTypeCol = await connection.ExecuteScalarAsync<int>(@"
                    SELECT COUNT(*)
                    FROM INFORMATION_SCHEMA.COLUMNS
                    WHERE TABLE_SCHEMA = DATABASE()
                      AND LOWER(TABLE_NAME) = 'contracts'
                      AND LOWER(COLUMN_NAME) = 'invoicetype';");
            // Skips the update when the column is missing, so a contracts table without it raises
            // no error.
            if (contractInvoiceTypeCol > 0)
            {
                // Uses the same match rule as the clients update: trimmed, upper-cased values
                // equal to the alternative name or code are set to the standard name. COALESCE
                // turns NULL into an empty string, which never matches, so NULL values stay NULL.
                await connection.ExecuteAsync(@"
                        UPDATE `contracts`
                        SET `INVOICETYPE` = @NewName
                        WHERE UPPER(TRIM(COALESCE(`INVOICETYPE`, ''))) IN (@OldNameUpper, @OldCodeUpper);",
                    new
                    {
                        NewName = "Standard Single Load Invoice",
                        OldNameUpper = "TallaVel SARS Transport Tax Invoice".ToUpperInvariant(),
                        OldCodeUpper = "VELRIVEX-TRANS-INV".ToUpperInvariant()
                    });
            }
        }

        // The third and last rename targets companyinfo and is again skipped when the table is
        // absent.
        var companyInfoTableExists = await connection.ExecuteScalarAsync<int>(@"
                SELECT COUNT(*)
                FROM INFORMATION_SCHEMA.TABLES
                WHERE TABLE_SCHEMA = DATABASE()
                  AND LOWER(TABLE_NAME) = 'companyinfo';");
        // Without companyinfo, the method ends after the contracts step.
        if (companyInfoTableExists > 0)
        {
            // As with contracts, only the invoicetype column is checked here, compared in lower
            // case.
            var companyInvoiceTypeCol = await connection.ExecuteScalarAsync<int>(@"
                    SELECT COUNT(*)
                    FROM INFORMATION_SCHEMA.COLUMNS
                    WHERE TABLE_SCHEMA = DATABASE()
                      AND LOWER(TABLE_NAME) = 'companyinfo'
                      AND LOWER(COLUMN_NAME) = 'invoicetype';");
            // Runs only when companyinfo has the column, so a schema without it skips the rename
            // instead of failing.
            if (companyInvoiceTypeCol > 0)
            {
                // Rewrites the company-level invoice type with the same trimmed, upper-cased
                // comparison. Values already equal to the standard name, and values that are NULL
                // or empty, are left as they are.
                await connection.ExecuteAsync(@"
                        UPDATE `companyinfo`
                        SET `INVOICETYPE` = @NewName
                        WHERE UPPER(TRIM(COALESCE(`INVOICETYPE`, ''))) IN (@OldNameUpper, @OldCodeUpper);",
                    new
                    {
                        NewName = "Standard Single Load Invoice",
                        OldNameUpper = "TallaVel SARS Transport Tax Invoice".ToUpperInvariant(),
                        OldCodeUpper = "VELRIVEX-TRANS-INV".ToUpperInvariant()
                    });
            }
        }
    }
}
