/*
 * Holds only constants needed to seed an invoice template: current and legacy names and codes, a
 * description, source labels, an HTML body and a JSON layout. The HTML scopes every style under
 * one root class and marks data points as {{Token}} placeholders. The tbody marked
 * data-repeat="loads" is the per-load row block, and an SVG's data attributes carry the document
 * number and CODE128 settings for a barcode. The root is a flex column with a minimum height
 * (1045px, or 278mm in print), and the footer uses margin-top:auto, so the footer cards sit at its
 * bottom however few loads there are.
 */
namespace Talnomex.Dashboard.Backend.Database;

/// <summary>
/// Self-contained HTML content + grid layout for the "Standard Single Load Invoice"
/// template.
/// </summary>
internal static class StandardSingleLoadInvoiceTemplateSeed
{
    /// <summary>Legacy display name kept for migration of pre-existing db rows.</summary>
    public const string LegacyTemplateName = "TallaVel SARS Transport Tax Invoice";

    /// <summary>Customer-visible name for this template.</summary>
    public const string TemplateName        = "Standard Single Load Invoice";
    /// <summary>
    /// Being a const, this value is copied into each assembly that references it at compile time,
    /// so a changed code reaches callers only once they are rebuilt. Rows already stored under any
    /// other code will not match it by plain string equality.
    /// </summary>
    public const string TemplateCode        = "STD-SINGLE-LOAD-INV";

    /// <summary>Legacy code retained for the migration of pre-existing db rows.</summary>
    public const string LegacyTemplateCode  = "VELRIVEX-TRANS-INV";

    /// <summary>
    /// This is free text with no link to the content it describes. It names a Code128 barcode, a
    /// page number and an 18-field load schedule. These match the CODE128 format on the SVG, the
    /// {{PageNumber}} cell and the 18 entries (order 1 to 18) in the columns array of
    /// LayoutConfigJson, so edit this text together with those parts if any of them change.
    /// </summary>
    public const string Description         = "SARS-compliant Full Transport Tax Invoice (VAT Act 89 of 1991 s20(4)) with Company Logo & statutory details, Client SARS details, Code128 Barcode, Invoice Date, Page Number, and full 18-field Transport Load Schedule.";
    /// <summary>
    /// A plain label string. Nothing in this class reads it, and it has no bearing on ContentHtml
    /// or LayoutConfigJson.
    /// </summary>
    public const string SourceSystem        = "TalnoMex Transport";
    /// <summary>
    /// Holds eight table names separated by a comma and a space, so splitting on the comma alone
    /// leaves a leading space on every name after the first. The section comment inside ContentHtml
    /// ties the client card to clients_info. This class links no other name here to particular
    /// tokens.
    /// </summary>
    public const string SourceTables        = "companyinfo, clients_info, multiloadinvoices, loadcons, city, loadinginfo, commodities, contracts";

    /// <summary>
    /// Self-contained SARS-compliant Full Transport Tax Invoice content using <c>{{Token}}</c>
    /// placeholders and a repeated <c>loads</c> row block.
    /// </summary>
    public const string ContentHtml = """
<style>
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

<div class="velrivex-modern-inv">
  <!-- 1. TOP BRAND LOGO & SUPPLIER DETAILS -->
  <div class="velrivex-top-row">
    <div class="velrivex-logo-card">
      {{CompanyLogo}}
    </div>

    <div class="velrivex-supplier-card">
      <div class="velrivex-supplier-hdr">
        <div class="velrivex-supplier-name">{{CompanyName}}</div>
      </div>

      <div class="velrivex-supplier-grid">
        <div class="velrivex-addr-col">
          <div>
            <div class="velrivex-micro-lbl">Physical Address</div>
            <div style="font-weight: 600; color: #1e293b;">{{CompanyAddr1}}</div>
            <div>{{CompanyAddr2}}</div>
            <div>{{CompanyAddr3}}</div>
            <div>{{CompanyAddr4}}</div>
          </div>
          <div style="font-weight: 700; color: #133942; margin-top: 4px;">{{CompanyAddrCode}}</div>
        </div>

        <div class="velrivex-stat-col">
          <div>
            <div class="velrivex-kv">
              <span class="velrivex-kv-k">Telephone</span>
              <span class="velrivex-kv-v">{{CompanyTel}}</span>
            </div>
            <div class="velrivex-kv">
              <span class="velrivex-kv-k">Fax</span>
              <span class="velrivex-kv-v">{{CompanyFaxClean}}</span>
            </div>
          </div>
          <div style="border-top: 1px dashed #dce8ec; padding-top: 4px; margin-top: 4px;">
            <div class="velrivex-kv">
              <span class="velrivex-kv-k">Company Reg No</span>
              <span class="velrivex-kv-v">{{CompanyRegNo}}</span>
            </div>
            <div class="velrivex-kv">
              <span class="velrivex-kv-k">VAT No</span>
              <span class="velrivex-kv-v" style="color: #153a43;">{{CompanyVatNo}}</span>
            </div>
          </div>
        </div>
      </div>
    </div>
  </div>

  <!-- 2. CLIENT CARD FROM clients_info (LEFT) & TAX INVOICE BARCODE CARD (RIGHT) -->
  <div class="velrivex-mid-row">
    <div class="velrivex-client-card">
      <div class="velrivex-client-hdr">
        <span class="velrivex-micro-lbl" style="margin: 0; color: #153a43;">Billed To / Recipient</span>
        <span class="velrivex-acc-badge">Account No: {{AccountNo}}</span>
      </div>

      <div class="velrivex-client-body">
        <div class="velrivex-deb-name">{{DebName}}</div>
        <div class="velrivex-deb-addr">
          {{ClientAddressLines}}
        </div>
      </div>

      <div class="velrivex-client-ftr">
        <div><span style="color: #64748b; font-weight: 600;">VAT No:</span> <strong style="color: #0f172a;">{{CustomerVatNoClean}}</strong></div>
        <div><span style="color: #64748b; font-weight: 600;">Vendor No:</span> <strong style="color: #0f172a;">{{VendorNoClean}}</strong></div>
      </div>
    </div>

    <div class="velrivex-doc-card">
      <div class="velrivex-doc-banner">
        <span class="velrivex-doc-banner-title">{{DocTitle}}</span>
        <span class="velrivex-doc-banner-pill">Original</span>
      </div>

      <div class="velrivex-barcode-zone">
        <div class="velrivex-micro-lbl">Document No &amp; Barcode</div>
        <div style="display: flex; align-items: center; justify-content: space-between; gap: 10px; margin-top: 2px;">
          <svg class="barcode-svg" data-value="{{DocumentNo}}" data-display-value="false" data-format="CODE128" data-bar-width="1.35" data-bar-height="32" style="height: 32px; max-width: 175px; display: block;"></svg>
          <span class="velrivex-docno-badge">{{DocumentNo}}</span>
        </div>
      </div>

      <div class="velrivex-doc-meta-strip">
        <div class="velrivex-doc-meta-cell">
          <span style="color: #64748b; font-weight: 600;">Date:</span>
          <strong style="color: #0f172a; margin-left: 4px;">{{DocDate}}</strong>
        </div>
        <div class="velrivex-doc-meta-cell">
          <span style="color: #64748b; font-weight: 600;">Currency:</span>
          <strong style="color: #0f172a; margin-left: 4px;">{{Currency}} (R)</strong>
        </div>
        <div class="velrivex-doc-meta-cell">{{PageNumber}}</div>
      </div>
    </div>
  </div>

  <!-- 3. 5-COLUMN OPERATIONAL DISPATCH STRIP -->
  <div class="velrivex-kpi-strip">
    <div class="velrivex-kpi-cell" style="background: #f4f9fa;">
      <div class="velrivex-kpi-lbl">Load Confirmation</div>
      <div class="velrivex-kpi-val" style="color: #153a43;">{{InternalLoadcon}}</div>
    </div>
    <div class="velrivex-kpi-cell">
      <div class="velrivex-kpi-lbl">Client Reference</div>
      <div class="velrivex-kpi-val">{{ClientOrder}}</div>
    </div>
    <div class="velrivex-kpi-cell">
      <div class="velrivex-kpi-lbl">Docket No</div>
      <div class="velrivex-kpi-val">{{DocketNo}}</div>
    </div>
    <div class="velrivex-kpi-cell">
      <div class="velrivex-kpi-lbl">Registration No</div>
      <div class="velrivex-kpi-val">{{VehicleReg}}</div>
    </div>
    <div class="velrivex-kpi-cell">
      <div class="velrivex-kpi-lbl">Odo / KM Reading</div>
      <div class="velrivex-kpi-val">{{KmReading}}</div>
    </div>
  </div>

  <!-- 4. CONSIGNMENT ROUTE & FINANCIAL SCHEDULE -->
  <div class="velrivex-schedule-card">
    <div class="velrivex-schedule-hdr">
      <div>Description &amp; Route Details</div>
      <div>Qty (Tons)</div>
      <div style="text-align: right;">Unit Price</div>
      <div style="text-align: right;">VAT Amount</div>
      <div style="text-align: right;">Price Excl</div>
    </div>

    <table class="velrivex-loads-tbl">
      <tbody data-repeat="loads">
        <tr class="velrivex-load-row">
          <td>
            {{MultiLoadRefLine}}
            <div class="velrivex-line-top">
              <div class="velrivex-route-stack">
                <div class="velrivex-route-group">
                  <span class="velrivex-field-lbl">Loading :</span>
                  <div>
                    <div class="velrivex-city-val">{{LoadingCity}}</div>
                    <div class="velrivex-point-val">{{LoadingPoint}}</div>
                  </div>
                </div>
                <div class="velrivex-route-group">
                  <span class="velrivex-field-lbl">Off-Loading :</span>
                  <div>
                    <div class="velrivex-city-val">{{OffloadingCity}}</div>
                    <div class="velrivex-point-val">{{OffloadingPoint}}</div>
                  </div>
                </div>
                <div class="velrivex-route-group" style="align-items: center;">
                  <span class="velrivex-field-lbl">Commodity :</span>
                  <span class="velrivex-comm-badge">{{Commodity}}</span>
                </div>
              </div>

              <div class="velrivex-num">{{QtyTons}}</div>
              <div class="velrivex-num" style="text-align: right;">{{UnitPrice4}}</div>
              <div class="velrivex-num" style="text-align: right;">{{LineTaxPlain}}</div>
              <div class="velrivex-num" style="text-align: right; color: #153a43; font-weight: 800;">{{PriceExclPlain}}</div>
            </div>

            <div class="velrivex-line-btm">
              <div>
                <div class="velrivex-wb-row">
                  <span class="velrivex-field-lbl">Loading Date :</span>
                  <span class="velrivex-wb-val">{{LoadingDate}}</span>
                </div>
                <div class="velrivex-wb-row">
                  <span class="velrivex-field-lbl">Off-Loading Date :</span>
                  <span class="velrivex-wb-val">{{OffloadingDate}}</span>
                </div>
              </div>
              <div>
                <div class="velrivex-wb-row">
                  <span class="velrivex-wb-lbl">Loading WayBill :</span>
                  <span class="velrivex-wb-val">{{LoadingWaybill}}</span>
                </div>
                <div class="velrivex-wb-row">
                  <span class="velrivex-wb-lbl">Off-Loading WayBill :</span>
                  <span class="velrivex-wb-val">{{OffloadingWaybill}}</span>
                </div>
              </div>
            </div>
          </td>
        </tr>
      </tbody>
    </table>
  </div>

  <!-- 5. MODERN FOOTER: RECEIPT SIGN-OFF + BANKING + TOTALS -->
  <div class="velrivex-footer-grid">
    <div class="velrivex-ftr-card">
      <div class="velrivex-ftr-title">Received in Good Order</div>
      <div class="velrivex-sig-cols">
        <div class="velrivex-sig-line">SIGNATURE</div>
        <div class="velrivex-sig-line">NAME</div>
        <div class="velrivex-sig-line">DATE</div>
      </div>
    </div>

    <div class="velrivex-ftr-card">
      <div>
        <div class="velrivex-ftr-title">Banking &amp; EFT Details</div>
        <div style="font-size: 10px; line-height: 1.48; color: #1e293b;">
          <div style="font-weight: 800; color: #153a43;">{{RawBank1}}</div>
          <div style="font-weight: 700;">{{RawBank2}}</div>
          <div style="font-weight: 600; color: #334155;">{{RawBank3}}</div>
          <div style="font-weight: 600; color: #334155;">{{RawBank4}}</div>
        </div>
      </div>
      <div style="margin-top: 5px; padding-top: 4px; border-top: 1px dashed #d5e2e6; font-size: 9px; color: #475569;">
        <strong>Payment Ref:</strong> <span style="color: #153a43; font-weight: 800;">{{DocumentNo}}</span>
      </div>
    </div>

    <div class="velrivex-totals-card">
      <div>
        <div class="velrivex-tot-line">
          <span style="color: #64748b; font-weight: 600;">Sub Total</span>
          <span style="font-weight: 700; white-space: nowrap;">R {{SubtotalPlain}}</span>
        </div>
        <div class="velrivex-tot-line">
          <span style="color: #64748b; font-weight: 600;">Discount (0.00%)</span>
          <span style="font-weight: 700; white-space: nowrap;">R {{DiscountPlain}}</span>
        </div>
        <div class="velrivex-tot-line" style="background: #f8fbfc;">
          <span style="color: #0f172a; font-weight: 700;">Amount Excl. Tax</span>
          <span style="font-weight: 800; white-space: nowrap;">R {{AmountExclTaxPlain}}</span>
        </div>
        <div class="velrivex-tot-line">
          <span style="color: #0f172a; font-weight: 700;">VAT @ {{VatRate}}%</span>
          <span style="font-weight: 800; white-space: nowrap;">R {{VatAmountPlain}}</span>
        </div>
      </div>
      <div class="velrivex-tot-grand">
        <span style="font-size: 10px; font-weight: 800; letter-spacing: 0.05em; text-transform: uppercase; white-space: nowrap;">Total Amount</span>
        <span style="font-size: 12.5px; font-weight: 900; white-space: nowrap;">R {{TotalAmountPlain}}</span>
      </div>
    </div>
  </div>
</div>

""";

    /// <summary>
    /// JSON object containing the 18-column layout grid configuration, header/supplier
    /// layout settings, footer banking parameters, and tax total controls.
    /// </summary>
    public const string LayoutConfigJson = """{"footer": {"notesText": "Please quote the Tax Invoice Number as EFT payment reference. Queries must be lodged within 7 days of invoice date.", "showNotes": true, "footerText": "SARS Full Tax Invoice issued in terms of Section 20(4) of the Value-Added Tax Act, No. 89 of 1991.", "showSignatures": true, "showBankingDetails": true}, "header": {"fontSize": "sm", "showLogo": true, "fontFamily": "Inter", "accentColor": "#0f2942", "customTitle": "TAX INVOICE", "showDebtorDetails": true, "showCompanyDetails": true}, "totals": {"showVat": true, "vatRate": 15.0, "showDiscount": true, "showSubtotal": true, "showTotalIncl": true, "customVatLabel": "VAT (15%)", "customTotalLabel": "TOTAL INCL. VAT (ZAR)"}, "columns": [{"id": "col_loadcon", "align": "left", "field": "loadconNo", "label": "Internal Loadcon", "order": 1, "width": "5%", "format": "text", "visible": true, "customTitle": "Loadcon"}, {"id": "col_order", "align": "left", "field": "clientOrder", "label": "Client Order", "order": 2, "width": "5.5%", "format": "text", "visible": true, "customTitle": "Order No"}, {"id": "col_docket", "align": "left", "field": "docketNo", "label": "Docket No", "order": 3, "width": "5%", "format": "text", "visible": true, "customTitle": "Docket"}, {"id": "col_reg", "align": "left", "field": "vehicleReg", "label": "Registration No", "order": 4, "width": "5.5%", "format": "text", "visible": true, "customTitle": "Reg No"}, {"id": "col_km", "align": "right", "field": "kmReading", "label": "KM Reading", "order": 5, "width": "5%", "format": "number", "visible": true, "customTitle": "KM"}, {"id": "col_lcity", "align": "left", "field": "loadingCity", "label": "Loading City", "order": 6, "width": "6%", "format": "text", "visible": true, "customTitle": "Load City"}, {"id": "col_lpoint", "align": "left", "field": "loadingPoint", "label": "Loading Point", "order": 7, "width": "7%", "format": "text", "visible": true, "customTitle": "Load Point"}, {"id": "col_ocity", "align": "left", "field": "offloadingCity", "label": "Off-Loading City", "order": 8, "width": "6%", "format": "text", "visible": true, "customTitle": "Offload City"}, {"id": "col_opoint", "align": "left", "field": "offloadingPoint", "label": "Off-Loading Point", "order": 9, "width": "7%", "format": "text", "visible": true, "customTitle": "Offload Point"}, {"id": "col_comm", "align": "left", "field": "commodity", "label": "Commodity", "order": 10, "width": "6.5%", "format": "text", "visible": true, "customTitle": "Commodity"}, {"id": "col_ldate", "align": "center", "field": "loadedDate", "label": "Loading Date", "order": 11, "width": "5.5%", "format": "date", "visible": true, "customTitle": "Load Date"}, {"id": "col_odate", "align": "center", "field": "offloadedDate", "label": "Off-Loading Date", "order": 12, "width": "5.5%", "format": "date", "visible": true, "customTitle": "Offload Date"}, {"id": "col_lwb", "align": "left", "field": "loadingWaybill", "label": "Loading Waybill", "order": 13, "width": "5.5%", "format": "text", "visible": true, "customTitle": "Load WB"}, {"id": "col_owb", "align": "left", "field": "offloadingWaybill", "label": "Off-Loading Waybill", "order": 14, "width": "5.5%", "format": "text", "visible": true, "customTitle": "Offload WB"}, {"id": "col_qty", "align": "right", "field": "qtyTons", "label": "QTY", "order": 15, "width": "4.5%", "format": "number", "visible": true, "customTitle": "QTY"}, {"id": "col_rate", "align": "right", "field": "unitPrice", "label": "Unit Price", "order": 16, "width": "5%", "format": "currency", "visible": true, "customTitle": "Unit Price"}, {"id": "col_vat", "align": "right", "field": "lineTax", "label": "VAT Amount", "order": 17, "width": "5%", "format": "currency", "visible": true, "customTitle": "VAT Amt"}, {"id": "col_excl", "align": "right", "field": "totalExcl", "label": "Price Excl", "order": 18, "width": "5%", "format": "currency", "visible": true, "customTitle": "Price Excl"}], "paperSize": "A4", "orientation": "Landscape", "documentType": "INVOICE"}""";
}
