/*
 * Adds columns, tables, seed rows and one-off backfills for diesel order messaging, maintenance
 * quotations and invoice holds, trailer blower fueling, a fuel/wash report flag on job cost
 * descriptions, and maintenance cost groups. Each method is a private static step of the partial
 * DbMigrationRunner class that works on an open MySqlConnection passed in by its caller. Inside
 * each method the order matters: columns are ensured first, then tables, and only then the seed or
 * backfill statements that read or write those columns. Seeds use MySQL upserts keyed on primary
 * keys, so running a step again updates rows instead of duplicating them.
 */
using Dapper;
using MySqlConnector;

namespace Talnomex.Dashboard.Backend.Database;

public static partial class DbMigrationRunner
{
    /// <summary>
    /// Ensures the depot and transaction columns the template feature reads, creates and upserts
    /// the diesel_message_templates catalogue, deletes three retired codes, then points depots that
    /// hold a blank, default or retired template code at a provider-specific code. The backfill
    /// comes last because it writes diesel_msg_template, which is ensured first, and it must run
    /// after the delete so depots still holding a retired code are remapped.
    /// </summary>
    private static async Task EnsureDieselMessageTemplatesAndColumnsAsync(MySqlConnection connection)
    {
        // The 'STANDARD' default on diesel_msg_template matches a code seeded below, so a depot
        // the backfill leaves alone still names an existing template row.
        await EnsureColumnAsync(connection, "diesel_depots", "sendexternalsms", "VARCHAR(1) NULL DEFAULT 'N'");
        await EnsureColumnAsync(connection, "diesel_depots", "diesel_msg_template", "VARCHAR(50) NULL DEFAULT 'STANDARD'");
        await EnsureColumnAsync(connection, "diesel_depots", "include_qrcode", "VARCHAR(1) NULL DEFAULT 'N'");
        await EnsureColumnAsync(connection, "diesel_depots", "custom_msg_template", "TEXT NULL");
        await EnsureColumnAsync(connection, "diesel_depots", "no_send_message", "VARCHAR(1) NULL DEFAULT 'N'");
        await EnsureColumnAsync(connection, "diesel_depots", "google_maps_link", "VARCHAR(500) NULL");
        await EnsureColumnAsync(connection, "diesel_depots", "depot_address", "TEXT NULL");

        // Order reference and PIN/OTP columns on dieseltrans; the two xfuels/tdn columns default
        // to an empty string while the others default to NULL.
        await EnsureColumnAsync(connection, "dieseltrans", "tfnorderno", "VARCHAR(100) NULL");
        await EnsureColumnAsync(connection, "dieseltrans", "tfnvirtualcardnumber", "VARCHAR(100) NULL");
        await EnsureColumnAsync(connection, "dieseltrans", "xfuelspinno", "VARCHAR(30) NULL DEFAULT ''");
        await EnsureColumnAsync(connection, "dieseltrans", "tdnotp", "VARCHAR(50) NULL DEFAULT ''");
        await EnsureColumnAsync(connection, "dieseltrans", "externalorderno", "VARCHAR(100) NULL");


        // A single-character flag defaulting to 'N' plus a free-text TEXT column; neither is read
        // or written anywhere else in this method.
        await EnsureColumnAsync(connection, "dieseltrans", "fuelu2pushed", "VARCHAR(1) NULL DEFAULT 'N'");
        await EnsureColumnAsync(connection, "dieseltrans", "fuelu2errormsg", "TEXT NULL");


        // These four dieseltranshist columns use exactly the same definitions as their dieseltrans
        // counterparts, which keeps the types of the two tables aligned for these fields.
        await EnsureColumnAsync(connection, "dieseltranshist", "tfnorderno", "VARCHAR(100) NULL");
        await EnsureColumnAsync(connection, "dieseltranshist", "tfnvirtualcardnumber", "VARCHAR(100) NULL");
        await EnsureColumnAsync(connection, "dieseltranshist", "xfuelspinno", "VARCHAR(30) NULL DEFAULT ''");
        await EnsureColumnAsync(connection, "dieseltranshist", "tdnotp", "VARCHAR(50) NULL DEFAULT ''");

        // The same four VARCHAR(50) columns, each defaulting to an empty string, are added to both
        // washbaytrans and washbaytranshist.
        await EnsureColumnAsync(connection, "washbaytrans", "controllernotification", "VARCHAR(50) NULL DEFAULT ''");
        await EnsureColumnAsync(connection, "washbaytrans", "acontrollernotification", "VARCHAR(50) NULL DEFAULT ''");
        await EnsureColumnAsync(connection, "washbaytrans", "controller_telegram_id", "VARCHAR(50) NULL DEFAULT ''");
        await EnsureColumnAsync(connection, "washbaytrans", "acontroller_telegram_id", "VARCHAR(50) NULL DEFAULT ''");
        await EnsureColumnAsync(connection, "washbaytranshist", "controllernotification", "VARCHAR(50) NULL DEFAULT ''");
        await EnsureColumnAsync(connection, "washbaytranshist", "acontrollernotification", "VARCHAR(50) NULL DEFAULT ''");
        await EnsureColumnAsync(connection, "washbaytranshist", "controller_telegram_id", "VARCHAR(50) NULL DEFAULT ''");
        await EnsureColumnAsync(connection, "washbaytranshist", "acontroller_telegram_id", "VARCHAR(50) NULL DEFAULT ''");

        // template_code is the primary key, and it is the key the ON DUPLICATE KEY UPDATE in the
        // seed loop matches on. provider_link_column holds the name of a diesel_depots flag column
        // for LEGACY rows and is NULL for DASHBOARD and CUSTOM rows. updated_at is maintained by
        // MySQL on insert and whenever an update actually changes a value.
        await EnsureTableAsync(connection, "diesel_message_templates", @"
                CREATE TABLE IF NOT EXISTS diesel_message_templates (
                    template_code VARCHAR(50) NOT NULL PRIMARY KEY,
                    template_name VARCHAR(120) NOT NULL,
                    template_group VARCHAR(40) NOT NULL DEFAULT 'LEGACY',
                    provider_link_column VARCHAR(50) NULL,
                    template_body TEXT NOT NULL,
                    include_qrcode_default CHAR(1) NOT NULL DEFAULT 'Y',
                    display_order INT NOT NULL DEFAULT 0,
                    is_active CHAR(1) NOT NULL DEFAULT 'Y',
                    updated_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
                ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;");

        // Fourteen seed rows. Col names the depot flag column that the backfill below tests for
        // the same code; STANDARD's column is not tested there because STANDARD is the CASE's
        // fallback. Order steps by 10 (10 to 140), leaving gaps for later entries. Brace tokens
        // such as {RegNo} are stored as literal text and are not filled in here. Verbatim bodies
        // keep the line breaks exactly as they appear in this source file. COMPACT is the only row
        // with QR 'N'.
        var legacyTemplates = new[]
        {
            // 1. Standard Order (Auto Orders / FMS / Own orders)
            (Code: "STANDARD", Name: "Standard Diesel Order (Auto / FMS / Own & Sub)", Group: "LEGACY", Col: "FMSonlinelink",
             Body: @"Account : {Account}
Customer : {Customer}
Diesel Order : {ExternalOrderNo}
Reg No : {RegNo}
Litres : {Litres}
Depot : {DepotName}
Order Date : {OrderDate}",
             QR: "Y", Order: 10),

            // 2. TFN Device Order
            (Code: "TFN", Name: "TFN Diesel Order (Virtual Code)", Group: "LEGACY", Col: "tfnonlinelink",
             Body: @"Account : {Account}
Customer : {Customer}
TFN Diesel Order : {TfnOrderNo}
Virtual Code : {VirtualCode}
Reg No : {RegNo}
Litres : {Litres}
Depot : {DepotName}
Order Date : {OrderDate}",
             QR: "Y", Order: 20),

            // 3. X-Fuels / Premi Point Order
            (Code: "XFUELS", Name: "X-Fuels / Premi Point Order (Ref + PIN)", Group: "LEGACY", Col: "xfuelsonlinelink",
             Body: @"Account : {Account}
Customer : {Customer}
Diesel Order : {OrderNo}
Reg No : {RegNo}
Litres : {Litres}
Depot : {DepotName}
Order Date : {OrderDate}
Ref Order : {PastelRef}
Pin No : {XFuelsPinNo}",
             QR: "Y", Order: 30),

            // 4. FuelU 2.0 OTP Order
            (Code: "FUELU2", Name: "FuelU 2.0 OTP Order", Group: "LEGACY", Col: "fuelu2Link",
             Body: @"Account : {Account}
Customer : {Customer}
FuelU 2 OTP : {Pin}
Reg No : {RegNo}
Litres : {Litres}
Depot : {DepotName}
Order Date : {OrderDate}",
             QR: "Y", Order: 40),

            // 5. DepotFlow OTP Order
            (Code: "DEPOTFLOW", Name: "DepotFlow OTP Order", Group: "LEGACY", Col: "depotflowLink",
             Body: @"Account : {Account}
Customer : {Customer}
OTP : {Pin}
Reg No : {RegNo}
Litres : {Litres}
Depot : {DepotName}
Order Date : {OrderDate}",
             QR: "Y", Order: 50),

            // 6. Tungsten Cardless Code Order
            (Code: "TUNGSTEN", Name: "Tungsten Cardless Code Order", Group: "LEGACY", Col: "tungstenLink",
             Body: @"Account : {Account}
Customer : {Customer}
Cardless Code : {Pin}
Reg No : {RegNo}
Litres : {Litres}
Depot : {DepotName}
Order Date : {OrderDate}",
             QR: "Y", Order: 60),

            // 7. TFFL Diesel Order
            (Code: "TFFL", Name: "TFFL Diesel Order", Group: "LEGACY", Col: "tfflonlinelink",
             Body: @"Account : {Account}
Customer : {Customer}
TFFL Diesel Order : {TfnOrderNo}
Reg No : {RegNo}
Litres : {Litres}
Depot : {DepotName}
Order Date : {OrderDate}",
             QR: "Y", Order: 70),

            // 8. RPS Diesel Order
            (Code: "RPS", Name: "RPS Diesel Order", Group: "LEGACY", Col: "RPSLink",
             Body: @"Account : {Account}
Customer : {Customer}
RPS Diesel Order : {TfnOrderNo}
Reg No : {RegNo}
Litres : {Litres}
Depot : {DepotName}
Order Date : {OrderDate}",
             QR: "Y", Order: 80),

            // 9. TDN Diesel Order
            (Code: "TDN", Name: "TDN Diesel Order", Group: "LEGACY", Col: "tdnlink",
             Body: @"Account : {Account}
Customer : {Customer}
TDN Diesel Order : {Pin}
Reg No : {RegNo}
Litres : {Litres}
Depot : {DepotName}
Order Date : {OrderDate}",
             QR: "Y", Order: 90),

            // 10. BBSoft Diesel Order
            (Code: "BBSOFT", Name: "BBSoft Diesel Order", Group: "LEGACY", Col: "bbsoftLink",
             Body: @"Account : {Account}
Customer : {Customer}
BBSoft Diesel Order : {OrderNo}
Reg No : {RegNo}
Litres : {Litres}
Depot : {DepotName}
Order Date : {OrderDate}",
             QR: "Y", Order: 100),

            // 11. PIN / OTP Voucher Focus
            (Code: "PIN_VOUCHER", Name: "PIN / OTP Voucher Focus (TFN / FuelU)", Group: "DASHBOARD", Col: null,
             Body: @"[{CompanyName}] FUEL PIN VOUCHER
PIN / Code: *{Pin}*
Order #: {OrderNo}
Vehicle: {RegNo}
Depot: {DepotName}
Litres: {Litres}L
Present PIN or scan QR at pump.",
             QR: "Y", Order: 110),

            // 12. Navigation & Address Focus
            (Code: "NAVIGATION", Name: "Navigation & Address Focus", Group: "DASHBOARD", Col: null,
             Body: @"[{CompanyName}] FUEL STOP DISPATCH
Depot: {DepotName}
Address: {DepotAddress}
Order #: {OrderNo} | {Litres}L
Vehicle: {RegNo} | PIN: {Pin}
Map: {GoogleMapsLink}",
             QR: "Y", Order: 120),

            // 13. Compact 1-SMS
            (Code: "COMPACT", Name: "Compact 1-SMS (Low Cost)", Group: "DASHBOARD", Col: null,
             Body: "FUEL #{OrderNo}: {RegNo} @ {DepotName} ({Litres}L) PIN:{Pin} Date:{OrderDate}",
             QR: "N", Order: 130),

            // 14. Custom User Template
            (Code: "CUSTOM", Name: "Custom Template", Group: "CUSTOM", Col: null,
             Body: @"Account : {Account}
Customer : {Customer}
Diesel Order : {ExternalOrderNo}
Reg No : {RegNo}
Litres : {Litres}
Depot : {DepotName}
Order Date : {OrderDate}",
             QR: "Y", Order: 140)
        };

        // One upsert per tuple, each a separate statement with no enclosing transaction, so a
        // failure partway leaves the earlier rows written. On a rerun every seeded code has its
        // name, group, column, body, QR default and order overwritten and is_active forced back to
        // 'Y'. Edits made in the database to any of these fourteen rows, CUSTOM's body included,
        // are therefore replaced. Rows whose codes are not in the array are not touched by the
        // loop.
        foreach (var t in legacyTemplates)
        {
            // Dapper binds the anonymous object's properties to the @-named parameters by name; a
            // null Col is sent as SQL NULL, which provider_link_column allows.
            await connection.ExecuteAsync(@"
                INSERT INTO diesel_message_templates
                    (template_code, template_name, template_group, provider_link_column, template_body, include_qrcode_default, display_order, is_active)
                VALUES
                    (@Code, @Name, @Group, @ProviderCol, @Body, @QrDefault, @Order, 'Y')
                ON DUPLICATE KEY UPDATE
                    template_name = VALUES(template_name),
                    template_group = VALUES(template_group),
                    provider_link_column = VALUES(provider_link_column),
                    template_body = VALUES(template_body),
                    include_qrcode_default = VALUES(include_qrcode_default),
                    display_order = VALUES(display_order),
                    is_active = 'Y';", new
            {
                Code = t.Code,
                Name = t.Name,
                Group = t.Group,
                ProviderCol = t.Col,
                Body = t.Body,
                QrDefault = t.QR,
                Order = t.Order
            });
        }

        // Cleanup stale/duplicate seeded codes from older dashboard template seed runs
        await connection.ExecuteAsync(
            "DELETE FROM diesel_message_templates WHERE template_code IN ('LEGACY_STANDARD', 'EXTERNAL_ORDER', 'FMS');");

        // Safely map existing diesel_depots legacy fallback to new stable template_codes
        var dieselDepotsExists = await connection.ExecuteScalarAsync<int>(@"
                SELECT COUNT(*)
                FROM INFORMATION_SCHEMA.TABLES
                WHERE TABLE_SCHEMA = DATABASE()
                  AND LOWER(TABLE_NAME) = 'diesel_depots';");
        // The existence check compares LOWER(TABLE_NAME), so a diesel_depots table stored with
        // different letter case still counts. When the table is absent the backfill is skipped and
        // the method ends without error.
        if (dieselDepotsExists > 0)
        {
            // The CASE takes the first matching WHEN, so precedence runs from the tfn flag through
            // bbsoft, and a depot with no truthy flag falls back to STANDARD. A flag counts as set
            // when its trimmed, upper-cased value is Y, 1 or TRUE, and NULL is read as 'N'.
            // melnezoonlinelink also maps to XFUELS. Example: template NULL, tfnonlinelink ' y '
            // and fuelu2Link '1' gives TFN. The WHERE clause rewrites only blank, NULL, STANDARD
            // or retired codes, so a depot already set to TFN, COMPACT or CUSTOM keeps that value
            // even if its flags change later.
            await connection.ExecuteAsync(@"
                    UPDATE diesel_depots
                    SET diesel_msg_template = CASE
                        WHEN UPPER(TRIM(COALESCE(tfnonlinelink, 'N'))) IN ('Y', '1', 'TRUE') THEN 'TFN'
                        WHEN UPPER(TRIM(COALESCE(xfuelsonlinelink, 'N'))) IN ('Y', '1', 'TRUE')
                          OR UPPER(TRIM(COALESCE(melnezoonlinelink, 'N'))) IN ('Y', '1', 'TRUE') THEN 'XFUELS'
                        WHEN UPPER(TRIM(COALESCE(fuelu2Link, 'N'))) IN ('Y', '1', 'TRUE') THEN 'FUELU2'
                        WHEN UPPER(TRIM(COALESCE(depotflowLink, 'N'))) IN ('Y', '1', 'TRUE') THEN 'DEPOTFLOW'
                        WHEN UPPER(TRIM(COALESCE(tungstenLink, 'N'))) IN ('Y', '1', 'TRUE') THEN 'TUNGSTEN'
                        WHEN UPPER(TRIM(COALESCE(tfflonlinelink, 'N'))) IN ('Y', '1', 'TRUE') THEN 'TFFL'
                        WHEN UPPER(TRIM(COALESCE(RPSLink, 'N'))) IN ('Y', '1', 'TRUE') THEN 'RPS'
                        WHEN UPPER(TRIM(COALESCE(tdnlink, 'N'))) IN ('Y', '1', 'TRUE') THEN 'TDN'
                        WHEN UPPER(TRIM(COALESCE(bbsoftlink, 'N'))) IN ('Y', '1', 'TRUE') THEN 'BBSOFT'
                        ELSE 'STANDARD'
                    END
                    WHERE COALESCE(TRIM(diesel_msg_template), '') IN ('', 'STANDARD', 'LEGACY_STANDARD', 'EXTERNAL_ORDER', 'FMS');");
        }
    }

    /// <summary>
    /// Adds supplier preference, company quotation policy and per-user approval columns, links
    /// purchase orders to quotations, and creates the quotation, quotation-line and invoice-hold
    /// tables. There are no seeds or backfills here, so the order only matters for
    /// EnsureColumnAsync calls against tables that must already exist.
    /// </summary>
    private static async Task EnsureMaintenanceProcurementAndHoldSchemaAsync(MySqlConnection connection)
    {
        // is_preferred is NOT NULL with a default of 0, so existing supplier rows are filled with
        // 0 when the column is added; the two text columns stay NULL.
        await EnsureColumnAsync(connection, "subgeneralinfo", "is_preferred", "TINYINT(1) NOT NULL DEFAULT 0");
        await EnsureColumnAsync(connection, "subgeneralinfo", "preferred_notes", "VARCHAR(255) NULL");
        await EnsureColumnAsync(connection, "subgeneralinfo", "preferred_categories", "VARCHAR(255) NULL");

        // Company-level quotation and invoice settings. All six are NOT NULL, so existing
        // companyinfo rows receive these defaults: quotations 'N', policy 'OPTIONAL', threshold
        // and tolerance 0.00, and both approval and balance check 'Y'.
        await EnsureColumnAsync(connection, "companyinfo", "maint_quotation_enabled", "CHAR(1) NOT NULL DEFAULT 'N'");
        await EnsureColumnAsync(connection, "companyinfo", "maint_quote_policy", "VARCHAR(20) NOT NULL DEFAULT 'OPTIONAL'");
        await EnsureColumnAsync(connection, "companyinfo", "maint_quote_threshold_amount", "DECIMAL(18,2) NOT NULL DEFAULT 0.00");
        await EnsureColumnAsync(connection, "companyinfo", "maint_quote_approval_enabled", "CHAR(1) NOT NULL DEFAULT 'Y'");
        await EnsureColumnAsync(connection, "companyinfo", "maint_invoice_balance_check", "CHAR(1) NOT NULL DEFAULT 'Y'");
        await EnsureColumnAsync(connection, "companyinfo", "maint_invoice_tolerance_amount", "DECIMAL(18,2) NOT NULL DEFAULT 0.00");

        // Per-row access columns on workemail. Each access flag defaults to 1 and the two amount
        // columns default to -1.00. None of these columns declares NOT NULL, so MySQL leaves them
        // nullable.
        await EnsureColumnAsync(connection, "workemail", "access_maint_quote_request", "TINYINT(1) DEFAULT 1");
        await EnsureColumnAsync(connection, "workemail", "access_maint_quote_approval", "TINYINT(1) DEFAULT 1");
        await EnsureColumnAsync(connection, "workemail", "max_quote_approval_amount", "DECIMAL(18,2) DEFAULT -1.00");
        await EnsureColumnAsync(connection, "workemail", "access_maint_invoice_hold_release", "TINYINT(1) DEFAULT 1");
        await EnsureColumnAsync(connection, "workemail", "max_invoice_variance_release", "DECIMAL(18,2) DEFAULT -1.00");
        await EnsureColumnAsync(connection, "workemail", "access_maint_procurement_report", "TINYINT(1) DEFAULT 1");
        await EnsureColumnAsync(connection, "workemail", "access_preferred_supplier_setup", "TINYINT(1) DEFAULT 1");

        // quotation_id is a plain nullable INT with no foreign key, so nothing at the database
        // level ties it to jobcard_quotations.id.
        await EnsureColumnAsync(connection, "purchorder", "quotation_id", "INT NULL");

        // One row per supplier quote for a job card. status starts at 'REQUESTED', and the
        // uploaded, approved and rejected columns are NULL until filled. No foreign keys are
        // declared; jobcard_no, supplier_code, status and linked_order_no each get a single-column
        // index for lookups.
        await EnsureTableAsync(connection, "jobcard_quotations", @"
                CREATE TABLE IF NOT EXISTS jobcard_quotations (
                    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                    jobcard_no INT NOT NULL,
                    supplier_code VARCHAR(50) NOT NULL,
                    supplier_name VARCHAR(200) NULL,
                    is_preferred_snapshot TINYINT(1) NOT NULL DEFAULT 0,
                    quote_number VARCHAR(100) NULL,
                    quote_date DATE NULL,
                    valid_until DATE NULL,
                    total_excl DECIMAL(18,2) NOT NULL DEFAULT 0.00,
                    total_vat DECIMAL(18,2) NOT NULL DEFAULT 0.00,
                    total_incl DECIMAL(18,2) NOT NULL DEFAULT 0.00,
                    status VARCHAR(30) NOT NULL DEFAULT 'REQUESTED',
                    notes TEXT NULL,
                    document_name VARCHAR(255) NULL,
                    document_path VARCHAR(500) NULL,
                    document_mime VARCHAR(100) NULL,
                    requested_by VARCHAR(100) NULL,
                    requested_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
                    uploaded_by VARCHAR(100) NULL,
                    uploaded_at DATETIME NULL,
                    approved_by VARCHAR(100) NULL,
                    approved_at DATETIME NULL,
                    reject_reason VARCHAR(500) NULL,
                    linked_order_no INT NULL,
                    INDEX idx_jc_quotations_jc (jobcard_no),
                    INDEX idx_jc_quotations_supplier (supplier_code),
                    INDEX idx_jc_quotations_status (status),
                    INDEX idx_jc_quotations_order (linked_order_no)
                ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;");

        // Quote lines point back to a quotation only through the indexed quotation_id, with no
        // foreign key or cascade, so deleting a quotation does not remove its lines here. qty and
        // unit_price keep four decimals while the line totals keep two, and vat_perc defaults to
        // 15.00.
        await EnsureTableAsync(connection, "jobcard_quotation_lines", @"
                CREATE TABLE IF NOT EXISTS jobcard_quotation_lines (
                    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                    quotation_id INT NOT NULL,
                    stock_item VARCHAR(1) NOT NULL DEFAULT 'N',
                    stock_code VARCHAR(100) NULL,
                    description VARCHAR(255) NOT NULL,
                    qty DECIMAL(18,4) NOT NULL DEFAULT 1.0000,
                    unit_price DECIMAL(18,4) NOT NULL DEFAULT 0.0000,
                    vat_item VARCHAR(1) NOT NULL DEFAULT 'Y',
                    vat_perc DECIMAL(10,2) NOT NULL DEFAULT 15.00,
                    line_excl DECIMAL(18,2) NOT NULL DEFAULT 0.00,
                    line_vat DECIMAL(18,2) NOT NULL DEFAULT 0.00,
                    line_incl DECIMAL(18,2) NOT NULL DEFAULT 0.00,
                    cost_description VARCHAR(100) NULL,
                    INDEX idx_jc_quote_lines_qid (quotation_id)
                ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;");

        // No unique key covers order_no or invoice_no, so one order can have several hold rows.
        // hold_status starts at 'ON_HOLD', and variance_amount is a stored column that nothing in
        // this schema computes. The release columns and posted_tran_no are NULL until a hold is
        // released.
        await EnsureTableAsync(connection, "maintenance_invoice_holds", @"
                CREATE TABLE IF NOT EXISTS maintenance_invoice_holds (
                    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                    order_no INT NOT NULL,
                    jobcard_no INT NULL,
                    supplier_code VARCHAR(50) NOT NULL,
                    supplier_name VARCHAR(200) NULL,
                    invoice_no VARCHAR(100) NOT NULL,
                    invoice_date DATE NULL,
                    capture_mode VARCHAR(20) NOT NULL DEFAULT 'MANUAL',
                    staged_doc_token VARCHAR(120) NULL,
                    staged_doc_name VARCHAR(255) NULL,
                    staged_doc_path VARCHAR(500) NULL,
                    order_total_excl DECIMAL(18,2) NOT NULL DEFAULT 0.00,
                    order_total_vat DECIMAL(18,2) NOT NULL DEFAULT 0.00,
                    order_total_incl DECIMAL(18,2) NOT NULL DEFAULT 0.00,
                    invoice_total_excl DECIMAL(18,2) NOT NULL DEFAULT 0.00,
                    invoice_total_vat DECIMAL(18,2) NOT NULL DEFAULT 0.00,
                    invoice_total_incl DECIMAL(18,2) NOT NULL DEFAULT 0.00,
                    variance_amount DECIMAL(18,2) NOT NULL DEFAULT 0.00,
                    hold_reason VARCHAR(500) NOT NULL,
                    hold_status VARCHAR(30) NOT NULL DEFAULT 'ON_HOLD',
                    payload_json LONGTEXT NULL,
                    created_by VARCHAR(100) NULL,
                    created_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
                    released_by VARCHAR(100) NULL,
                    released_at DATETIME NULL,
                    release_notes VARCHAR(500) NULL,
                    posted_tran_no INT NULL,
                    INDEX idx_maint_inv_holds_order (order_no),
                    INDEX idx_maint_inv_holds_status (hold_status),
                    INDEX idx_maint_inv_holds_jc (jobcard_no)
                ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;");
    }

    /// <summary>
    /// Adds a company switch, blower columns on trailerainfo, and asset_type/burn_rate_lh on both
    /// diesel transaction tables. It then hands EnsureIndexAsync a complete ALTER statement for a
    /// composite dieseltrans index; the index name passed as an argument must match the name inside
    /// that statement. With the column order HORSEREGNO, asset_type, CANCELORDER, ODOREADING, the
    /// index can serve lookups that filter on the leading columns.
    /// </summary>
    private static async Task EnsureTrailerBlowerFuelingFieldsAsync(MySqlConnection connection)
    {
        await EnsureColumnAsync(connection, "companyinfo", "allowtrailerblowerfueling", "CHAR(1) NOT NULL DEFAULT 'N'");
        await EnsureColumnAsync(connection, "trailerainfo", "has_blower", "CHAR(1) NOT NULL DEFAULT 'N'");
        await EnsureColumnAsync(connection, "trailerainfo", "blower_tank_capacity", "INT NOT NULL DEFAULT 100");
        await EnsureColumnAsync(connection, "trailerainfo", "blower_current_hours", "INT NOT NULL DEFAULT 0");
        await EnsureColumnAsync(connection, "trailerainfo", "blower_make_model", "VARCHAR(100) NULL DEFAULT ''");

        // asset_type is NOT NULL with default 'TRUCK', so MySQL fills every existing dieseltrans
        // row with 'TRUCK' when the column is added.
        await EnsureColumnAsync(connection, "dieseltrans", "asset_type", "VARCHAR(20) NOT NULL DEFAULT 'TRUCK'");
        await EnsureColumnAsync(connection, "dieseltrans", "burn_rate_lh", "DECIMAL(10,2) NULL DEFAULT 0.00");

        // The hist table gets the same two definitions as dieseltrans, so existing history rows
        // also read 'TRUCK'.
        await EnsureColumnAsync(connection, "dieseltranshist", "asset_type", "VARCHAR(20) NOT NULL DEFAULT 'TRUCK'");
        await EnsureColumnAsync(connection, "dieseltranshist", "burn_rate_lh", "DECIMAL(10,2) NULL DEFAULT 0.00");

        // Add index for performant burn rate / PTO historical dynamic and cumulative lookup
        await EnsureIndexAsync(connection, "dieseltrans", "idx_dieseltrans_reg_asset_hours",
            "ALTER TABLE `dieseltrans` ADD INDEX `idx_dieseltrans_reg_asset_hours` (`HORSEREGNO`, `asset_type`, `CANCELORDER`, `ODOREADING`);");
    }

    /// <summary>
    /// The flag column is always ensured with a default of 'N'. Only when seedDefault is true
    /// (false by default) does the method go on to set 'Y' on matching rows. A later call with
    /// seedDefault true sets 'Y' again on those rows even if it was changed back to 'N'.
    /// </summary>
    private static async Task EnsureJobCostDescFuelWashReportFlagAsync(MySqlConnection connection, bool seedDefault = false)
    {
        await EnsureColumnAsync(connection, "jobcostdesc", "use_in_fuel_wash_report", "CHAR(1) NOT NULL DEFAULT 'N'");

        if (seedDefault)
        {
            // The match ignores case and surrounding spaces and treats NULL as an empty name. For
            // example, ' tanker clean out ' matches, but 'TANKER CLEANOUT' does not.
            await connection.ExecuteAsync(@"
                    UPDATE jobcostdesc
                    SET use_in_fuel_wash_report = 'Y'
                    WHERE UPPER(TRIM(COALESCE(name, ''))) = 'TANKER CLEAN OUT';");
        }
    }

    /// <summary>
    /// Creates and seeds the seven Maintenancegroups rows, adds the cost-flag and group columns to
    /// jobcardtypes, then assigns a group number to any job card type that has none. The backfill
    /// writes numbers 1 to 7 that match the autono values seeded here, so the seed and the CASE
    /// must stay in step.
    /// </summary>
    private static async Task EnsureMaintenanceGroupsAndColumnsAsync(MySqlConnection connection)
    {
        await EnsureTableAsync(connection, "Maintenancegroups", @"
                CREATE TABLE IF NOT EXISTS `Maintenancegroups` (
                    `autono` INT NOT NULL AUTO_INCREMENT,
                    `Description` VARCHAR(45) DEFAULT '',
                    PRIMARY KEY (`autono`)
                ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;");

        // The autono values are fixed at 1 to 7 so the backfill can refer to them. On a duplicate
        // key the Description is replaced only when the existing one is blank or NULL, so a group
        // renamed in the database keeps its name. Inserting explicit values also moves InnoDB's
        // AUTO_INCREMENT counter past 7.
        await connection.ExecuteAsync(@"
                INSERT INTO `Maintenancegroups` (`autono`, `Description`) VALUES
                    (1, 'Maintenance'),
                    (2, 'Tyres'),
                    (3, 'Wash'),
                    (4, 'Insurance'),
                    (5, 'Operational'),
                    (6, 'Capex'),
                    (7, 'Unallocated')
                ON DUPLICATE KEY UPDATE
                    `Description` = CASE
                        WHEN COALESCE(TRIM(`Description`), '') = '' THEN VALUES(`Description`)
                        ELSE `Description`
                    END;");

        // Every jobcardtypes flag defaults to 'N'. Maintgroup defaults to 0, which the backfill
        // below treats as having no group.
        await EnsureColumnAsync(connection, "jobcostdesc", "SUSPENDED", "VARCHAR(1) NULL DEFAULT 'N'");
        await EnsureColumnAsync(connection, "jobcardtypes", "maintenancecost", "CHAR(1) NULL DEFAULT 'N'");
        await EnsureColumnAsync(connection, "jobcardtypes", "tyrecost", "CHAR(1) NULL DEFAULT 'N'");
        await EnsureColumnAsync(connection, "jobcardtypes", "washcost", "CHAR(1) NULL DEFAULT 'N'");
        await EnsureColumnAsync(connection, "jobcardtypes", "insurancecost", "CHAR(1) NULL DEFAULT 'N'");
        await EnsureColumnAsync(connection, "jobcardtypes", "othercost", "CHAR(1) NULL DEFAULT 'N'");
        await EnsureColumnAsync(connection, "jobcardtypes", "capexcost", "CHAR(1) NULL DEFAULT 'N'");
        await EnsureColumnAsync(connection, "jobcardtypes", "unallocated", "CHAR(1) NULL DEFAULT 'N'");
        await EnsureColumnAsync(connection, "jobcardtypes", "jobtypeno", "INT NULL DEFAULT 0");
        await EnsureColumnAsync(connection, "jobcardtypes", "Maintgroup", "INT NULL DEFAULT 0");

        // This uses the same case-insensitive existence check as diesel_depots; without
        // jobcardtypes the backfill is skipped.
        var jobCardTypesExists = await connection.ExecuteScalarAsync<int>(@"
                SELECT COUNT(*)
                FROM INFORMATION_SCHEMA.TABLES
                WHERE TABLE_SCHEMA = DATABASE()
                  AND LOWER(TABLE_NAME) = 'jobcardtypes';");
        if (jobCardTypesExists > 0)
        {
            // Explicit cost flags are tested first, in group order 1 to 7, and description names
            // are tested only after that. For example, tyrecost 'y' with description 'WASH' gives
            // 2, and no flags with description ' service ' gives 1. Only rows whose Maintgroup is
            // 0 or NULL are updated. Unmatched rows keep their 0 or NULL through the ELSE, so the
            // next run examines them again.
            await connection.ExecuteAsync(@"
                    UPDATE `jobcardtypes`
                    SET `Maintgroup` = CASE
                        WHEN UPPER(TRIM(COALESCE(`maintenancecost`, 'N'))) = 'Y' THEN 1
                        WHEN UPPER(TRIM(COALESCE(`tyrecost`, 'N'))) = 'Y' THEN 2
                        WHEN UPPER(TRIM(COALESCE(`washcost`, 'N'))) = 'Y' THEN 3
                        WHEN UPPER(TRIM(COALESCE(`insurancecost`, 'N'))) = 'Y' THEN 4
                        WHEN UPPER(TRIM(COALESCE(`othercost`, 'N'))) = 'Y' THEN 5
                        WHEN UPPER(TRIM(COALESCE(`capexcost`, 'N'))) = 'Y' THEN 6
                        WHEN UPPER(TRIM(COALESCE(`unallocated`, 'N'))) = 'Y' THEN 7
                        WHEN UPPER(TRIM(COALESCE(`description`, ''))) IN ('OEM SERVICE', 'SERVICE', 'BREAKDOWN INNER', 'RUNNING REPAIRS', 'BREAKDOWN OUTER', 'MAINTENANCE') THEN 1
                        WHEN UPPER(TRIM(COALESCE(`description`, ''))) IN ('TYRES', 'TYRES BREAKDOWN') THEN 2
                        WHEN UPPER(TRIM(COALESCE(`description`, ''))) IN ('WASH') THEN 3
                        WHEN UPPER(TRIM(COALESCE(`description`, ''))) IN ('ACCIDENT / DAMAGES', 'INSURANCE') THEN 4
                        WHEN UPPER(TRIM(COALESCE(`description`, ''))) IN ('OPERATIONAL COSTS', 'OTHER', 'ONBOARDING EQUIPMENT', 'OVERHEADS') THEN 5
                        WHEN UPPER(TRIM(COALESCE(`description`, ''))) IN ('CAPEX / ESTABLISHMENT', 'CAPEX') THEN 6
                        WHEN UPPER(TRIM(COALESCE(`description`, ''))) IN ('UNALLOCATED COSTS', 'UNALLOCATED', 'OUTSTANDING') THEN 7
                        ELSE `Maintgroup`
                    END
                    WHERE COALESCE(`Maintgroup`, 0) = 0;");
        }
    }
}
