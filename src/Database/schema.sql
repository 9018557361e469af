-- MariaDB schema of one company database, in its plainest working form: the tables that the
-- jobs in the build read and write, with columns and types as their SQL uses them.
-- Loaded into each company database: mariadb talnomex < src/Database/schema.sql
-- Part 1 holds each area's own tables; part 2 the columns that an area adds to another area's
-- tables (ALTER TABLE ... ADD COLUMN IF NOT EXISTS). No DELIMITER blocks: the tests load it in one call.

-- The legacy tables are wide: InnoDB's worst-case row size check is a warning, not an error.
SET SESSION innodb_strict_mode = 0;

-- ===== Part 1: tables =====

-- area: platform
-- DbMigrationRunner.MigrateAsync reads cmm_entries before anything else at the start.
CREATE TABLE IF NOT EXISTS cmm_entries (
    id INT AUTO_INCREMENT PRIMARY KEY,
    wo_no VARCHAR(255) NOT NULL,
    sub_item_code VARCHAR(255) NULL,
    insp_date VARCHAR(255) NULL,
    qty INT NULL DEFAULT 0,
    qty_inspected INT NULL DEFAULT 0,
    qty_passed INT NULL DEFAULT 0,
    qty_failed INT NULL DEFAULT 0,
    qty_rejected INT NULL DEFAULT 0,
    qty_reworked INT NULL DEFAULT 0,
    qty_returned INT NULL DEFAULT 0,
    qty_accepted INT NULL DEFAULT 0,
    qty_used_as_it_is INT NULL DEFAULT 0,
    qty_used_on_deviation INT NULL DEFAULT 0,
    qty_scrap INT NULL DEFAULT 0,
    qty_held INT NULL DEFAULT 0,
    remarks TEXT NULL,
    status VARCHAR(50) NULL,
    result VARCHAR(50) NULL,
    verified_by VARCHAR(255) NULL,
    verified_at DATETIME NULL,
    verified_by_name VARCHAR(255) NULL,
    verified_by_designation VARCHAR(255) NULL,
    created_at DATETIME DEFAULT CURRENT_TIMESTAMP,
    updated_at DATETIME DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
    INDEX idx_cmm_entries_wo_no (wo_no),
    UNIQUE KEY uk_cmm_entries_wo_no_sub_item_code (wo_no, sub_item_code)
);

-- The staff users: sign-in (AuthService), permissions (UserPermissionHelper), audit names.
CREATE TABLE IF NOT EXISTS workemail (
    SLNCODE VARCHAR(20) NOT NULL PRIMARY KEY,
    SLNNAME VARCHAR(100) NULL,
    EMAIL VARCHAR(255) NULL,
    PASSWORD VARCHAR(255) NULL,
    password_hash VARCHAR(255) NULL,
    access_user_management TINYINT(1) DEFAULT 0,
    access_audit_logs TINYINT(1) DEFAULT 0,
    access_delete_load_documents TINYINT(1) DEFAULT 0,
    access_subcontractor_verification TINYINT(1) DEFAULT 0,
    maxorderconfirmamount DECIMAL(18,2) DEFAULT 0
);

-- The screens each role may open, per module (RoleAccessService, GET api/auth/roles).
CREATE TABLE IF NOT EXISTS role_access (
    id INT AUTO_INCREMENT PRIMARY KEY,
    application_no VARCHAR(50) NOT NULL,
    role_code VARCHAR(50) NOT NULL,
    screen_name VARCHAR(100) NOT NULL
);

CREATE TABLE IF NOT EXISTS audit_logs (
    id INT AUTO_INCREMENT PRIMARY KEY,
    entity_name VARCHAR(100) NULL,
    entity_id VARCHAR(100) NULL,
    action VARCHAR(20) NULL,
    changed_by_user_code VARCHAR(100) NULL,
    changed_by_user_name VARCHAR(255) NULL,
    pre_change_values LONGTEXT NULL,
    post_change_values LONGTEXT NULL,
    details TEXT NULL,
    ip_address VARCHAR(64) NULL,
    created_at DATETIME NULL
);

-- One error table per outside API (ApiErrorLogger).
CREATE TABLE IF NOT EXISTS bbsoft_api_errors (autono INT AUTO_INCREMENT PRIMARY KEY, logdatetime DATETIME NULL, endpoint VARCHAR(500) NULL, httpmethod VARCHAR(10) NULL, statuscode INT NULL, errorcode VARCHAR(100) NULL, errormessage TEXT NULL, requestpayload LONGTEXT NULL, responsepayload LONGTEXT NULL, usercode VARCHAR(100) NULL);
CREATE TABLE IF NOT EXISTS depotflow_api_errors LIKE bbsoft_api_errors;
CREATE TABLE IF NOT EXISTS fuelu2_api_errors LIKE bbsoft_api_errors;
CREATE TABLE IF NOT EXISTS rps_api_errors LIKE bbsoft_api_errors;
CREATE TABLE IF NOT EXISTS tungsten_api_errors LIKE bbsoft_api_errors;
CREATE TABLE IF NOT EXISTS tfn_api_errors LIKE bbsoft_api_errors;
CREATE TABLE IF NOT EXISTS talnomexfms_api_errors LIKE bbsoft_api_errors;
CREATE TABLE IF NOT EXISTS ftp_documentstore_api_errors LIKE bbsoft_api_errors;
CREATE TABLE IF NOT EXISTS melnezo_api_errors LIKE bbsoft_api_errors;
CREATE TABLE IF NOT EXISTS fms_api_errors LIKE bbsoft_api_errors;
CREATE TABLE IF NOT EXISTS tffl_api_errors LIKE bbsoft_api_errors;

-- The company record (CompanyInfoController reads and writes every column; mail settings for auto-mailing).
CREATE TABLE IF NOT EXISTS companyinfo (
    COMPANYCODE INT NOT NULL DEFAULT 1 PRIMARY KEY,
    COMPANYNAME TEXT NULL,
    ADDRESS1 TEXT NULL,
    ADDRESS2 TEXT NULL,
    ADDRESS3 TEXT NULL,
    ADDRESS4 TEXT NULL,
    ADDRESSCODE TEXT NULL,
    POSTALADDRESS1 TEXT NULL,
    POSTALADDRESS2 TEXT NULL,
    POSTALADDRESS3 TEXT NULL,
    POSTALADDRESS4 TEXT NULL,
    POSTALCODE TEXT NULL,
    COMPANYTEL TEXT NULL,
    COMPANYFAX TEXT NULL,
    COMPANYREG TEXT NULL,
    COMPANYVAT TEXT NULL,
    LOGOPATH TEXT NULL,
    logo LONGBLOB NULL,
    showlogo TEXT NULL,
    USEDIFFCOMP TEXT NULL,
    BANKDETAILS1 TEXT NULL,
    BANKDETAILS2 TEXT NULL,
    BANKDETAILS3 TEXT NULL,
    BANKDETAILS4 TEXT NULL,
    BANKDETAIL5 TEXT NULL,
    BANKDETAILS6 TEXT NULL,
    BANKDETAILS7 TEXT NULL,
    BANKDETAILS8 TEXT NULL,
    BANKSTATEMENT TEXT NULL,
    BANKSTATEMENT2 TEXT NULL,
    LOADCONPREFIX TEXT NULL,
    LOADCONTYPE TEXT NULL,
    TRIPSHEETTYPE TEXT NULL,
    STATEMENTTYPE TEXT NULL,
    INSTRUCTORDER TEXT NULL,
    JobCompType TEXT NULL,
    jobcardtype TEXT NULL,
    compemail TEXT NULL,
    emailaddress TEXT NULL,
    BTBRANCHCODE TEXT NULL,
    BTACCOUNTNO TEXT NULL,
    USEFINLINKSYSTEM TEXT NULL,
    FINLINKSYSTEM INT NULL,
    FINLINKSYSTEMCOUNT INT NULL,
    FIN1NAME TEXT NULL,
    FIN2NAME TEXT NULL,
    SSCLOADCONLOADDATE TEXT NULL,
    SSCLOADCONOFFLOADDATE TEXT NULL,
    SSCLOADCONRECEIVEDATE TEXT NULL,
    SSCLOADCONCOMPLETEDATE TEXT NULL,
    allowreprint TEXT NULL,
    allowdieselproforma TEXT NULL,
    allowtrailerblowerfueling TEXT NULL,
    removesubinvdocs TEXT NULL,
    NOFUTUREINVDATE TEXT NULL,
    UNIQUEORDER TEXT NULL,
    autocanceldieselorders TEXT NULL,
    FORCEDIESELDRIVER TEXT NULL,
    FORCELOADDRIVER TEXT NULL,
    PRINTTOTALSSEND TEXT NULL,
    PRINTLOADSAVE TEXT NULL,
    UNIQUEWASHBAYDOCKET TEXT NULL,
    SUBUNINVSHOW TEXT NULL,
    monitordieselupfrontcl TEXT NULL,
    monitorloadssub TEXT NULL,
    monitorcancelloads TEXT NULL,
    dieselnonretail TEXT NULL,
    LOADCUSTOMERS TEXT NULL,
    USEDOCKETNOINVNO TEXT NULL,
    USEADDINFONONCON TEXT NULL,
    NONCONDISPLAYFUEL TEXT NULL,
    UNIQUESHORTDESC TEXT NULL,
    washbayinvloads TEXT NULL,
    subsoverrite TEXT NULL,
    forcescandocs TEXT NULL,
    linkloadsvat TEXT NULL,
    UNIQUEWAYBILLS TEXT NULL,
    loadcoscutoffdate TEXT NULL,
    dieselcutoffdate TEXT NULL,
    hidecanceloadsplanning TEXT NULL,
    sendloadconsprocess TEXT NULL,
    grossweightreport TEXT NULL,
    planningshortdesc TEXT NULL,
    loadsmustreceived TEXT NULL,
    markmultiloadready TEXT NULL,
    SSUNIQUECLIENTDOCKET TEXT NULL,
    monitorvehiclechanges TEXT NULL,
    employeedemerit INT NULL,
    vehicledemerit INT NULL,
    autocanceldieselordersdays INT NULL,
    DEFDIESELORDERS INT NULL,
    DEFLOADORDERS INT NULL,
    finesbrnno TEXT NULL,
    finesidno TEXT NULL,
    ADD1DESC TEXT NULL,
    ADD2DESC TEXT NULL,
    ADD3DESC TEXT NULL,
    ADD4DESC TEXT NULL,
    ADD5DESC TEXT NULL,
    ADD6DESC TEXT NULL,
    ADD7DESC TEXT NULL,
    DCLPERC DECIMAL(18,4) NULL,
    WEBSERVERADDRESS TEXT NULL,
    WEBSERVERPORT INT NULL,
    DBSERVERADDRESS TEXT NULL,
    DBSERVERPORT INT NULL,
    WEBSERVERDB TEXT NULL,
    WEBSERVERDBUSER TEXT NULL,
    WEBSERVERDBPASS TEXT NULL,
    apiserverurl TEXT NULL,
    apiserveraccount TEXT NULL,
    apiusername TEXT NULL,
    apipassword TEXT NULL,
    apikey TEXT NULL,
    smsdiesel TEXT NULL,
    smsdieselurl TEXT NULL,
    smsdieseluser TEXT NULL,
    smsdieselpassword TEXT NULL,
    diesel_dispatch_channel TEXT NULL,
    whatsapp_enabled TEXT NULL,
    telegram_enabled TEXT NULL,
    whatsapp_provider TEXT NULL,
    whatsapp_api_url TEXT NULL,
    whatsapp_api_token TEXT NULL,
    whatsapp_phone_number_id TEXT NULL,
    whatsapp_business_account_id TEXT NULL,
    whatsapp_cost_per_msg DECIMAL(18,4) NULL,
    AUTOMAILSYSTEM TEXT NULL,
    MAILSERVER TEXT NULL,
    MAILSERVERPORT INT NULL,
    MAILSERVERPROTOCOL INT NULL,
    MAILSERVERSSL TEXT NULL,
    MAILSERVERAUTH TEXT NULL,
    MAILSERVERUSER TEXT NULL,
    MAILSERVERPASS TEXT NULL,
    webdbserver TEXT NULL,
    senddocauto TEXT NULL,
    usenewscan TEXT NULL,
    basescanfolder TEXT NULL,
    ftpserver TEXT NULL,
    ftpport INT NULL,
    ftpuser TEXT NULL,
    ftppassword TEXT NULL,
    MISCGLFORCE TEXT NULL,
    MISCINVLOADS TEXT NULL,
    jobnullqty TEXT NULL,
    joborder TEXT NULL,
    jobcarddashb TEXT NULL,
    orderapproval TEXT NULL,
    maint_quotation_enabled TEXT NULL,
    maint_quote_policy TEXT NULL,
    maint_quote_threshold_amount DECIMAL(18,4) NULL,
    maint_quote_approval_enabled TEXT NULL,
    maint_invoice_balance_check TEXT NULL,
    maint_invoice_tolerance_amount DECIMAL(18,4) NULL,
    CUSTMISCTYPE TEXT NULL,
    SUPPMISCTYPE TEXT NULL,
    STOCKSTDPERC DECIMAL(18,4) NULL,
    STOCKDEDPERC DECIMAL(18,4) NULL,
    STOCKSPEPERC DECIMAL(18,4) NULL,
    JOBCARDPREFIX TEXT NULL,
    REQUESTPREFIX TEXT NULL,
    ORDERSPREFIX TEXT NULL,
    stock_costing_method TEXT NULL,
    tfn_pull_enabled TEXT NULL,
    tfn_pull_interval_minutes INT NULL,
    ai_ingest_loads_driver TEXT NULL,
    ai_ingest_loads_scan_upload TEXT NULL,
    ai_ingest_loads_subcontractor TEXT NULL,
    ai_ingest_supp_inv_jobcards TEXT NULL,
    ai_ingest_supp_inv_misc TEXT NULL,
    fuelu2_pull_enabled TEXT NULL,
    fuelu2_pull_interval_minutes INT NULL,
    fms_pull_enabled TEXT NULL,
    fms_pull_interval_minutes INT NULL,
    melnezo_pull_enabled TEXT NULL,
    melnezo_pull_interval_minutes INT NULL,
    tffl_pull_enabled TEXT NULL,
    tffl_pull_interval_minutes INT NULL,
    bbsoft_pull_enabled TEXT NULL,
    bbsoft_pull_interval_minutes INT NULL,
    rps_pull_enabled TEXT NULL,
    rps_pull_interval_minutes INT NULL,
    depotflow_pull_enabled TEXT NULL,
    depotflow_pull_interval_minutes INT NULL,
    tungsten_pull_enabled TEXT NULL,
    tungsten_pull_interval_minutes INT NULL,
    st_diesel_pull_enabled TEXT NULL,
    st_diesel_pull_interval_minutes INT NULL,
    st_washbay_pull_enabled TEXT NULL,
    st_washbay_pull_interval_minutes INT NULL,
    st_load_push_enabled TEXT NULL,
    st_load_push_interval_minutes INT NULL,
    disable_all_api_pull TEXT NULL
);

-- Sites and the accounting link systems of the company record (CompanyInfoController).
CREATE TABLE IF NOT EXISTS sites (
    CODE INT AUTO_INCREMENT PRIMARY KEY,
    DESCRIPTION VARCHAR(50) NULL,
    SUSPENDED VARCHAR(1) NULL DEFAULT 'N'
);

CREATE TABLE IF NOT EXISTS finlinksystem (
    FINNO INT NOT NULL PRIMARY KEY,
    FINNAME VARCHAR(100) NULL,
    FINACTIVE VARCHAR(1) NULL
);

-- In-app report inbox and staff memos (NotificationsController, auto-mailing).
CREATE TABLE IF NOT EXISTS usernotification (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    UNDATE DATE NULL,
    UNTIME TIME NULL,
    UNUSER VARCHAR(100) NULL,
    UNVIEWED VARCHAR(1) NULL DEFAULT 'N',
    UNVDATE DATE NULL,
    UNVTIME TIME NULL,
    UNDESCRIPTION VARCHAR(255) NULL,
    UNREPORT LONGBLOB NULL
);

CREATE TABLE IF NOT EXISTS usermessages (
    id INT AUTO_INCREMENT PRIMARY KEY,
    from_user VARCHAR(100) NULL,
    to_user VARCHAR(100) NULL,
    subject VARCHAR(255) NULL,
    message TEXT NULL,
    priority VARCHAR(10) NULL DEFAULT 'NORMAL',
    reference_no VARCHAR(100) NULL,
    is_read TINYINT(1) NOT NULL DEFAULT 0,
    is_deleted_by_sender TINYINT(1) NOT NULL DEFAULT 0,
    is_deleted_by_recipient TINYINT(1) NOT NULL DEFAULT 0,
    created_at DATETIME NULL,
    read_at DATETIME NULL
);

CREATE TABLE IF NOT EXISTS jobcostdesc (
    autono INT AUTO_INCREMENT PRIMARY KEY,
    name VARCHAR(45) NULL,
    SUSPENDED VARCHAR(1) NULL DEFAULT 'N',
    use_in_fuel_wash_report VARCHAR(1) NULL DEFAULT 'N'
);

CREATE TABLE IF NOT EXISTS main_locations (
    CODE INT AUTO_INCREMENT PRIMARY KEY,
    DESCRIPTION VARCHAR(100) NULL,
    SUSPENDED VARCHAR(1) NULL DEFAULT 'N'
);

-- Scheduled report mailing (AutoMailingController, AutoMailingBackgroundService).
CREATE TABLE IF NOT EXISTS reportingsystem (
    AUTONO INT NOT NULL PRIMARY KEY,
    DESCRIPTION VARCHAR(255) NULL
);

CREATE TABLE IF NOT EXISTS automailing (
    SLNCODE VARCHAR(20) NOT NULL,
    REPORTSYSTEM INT NOT NULL,
    COMPANY VARCHAR(20) NOT NULL,
    PERIODNO INT NOT NULL DEFAULT 1,
    PERIODTYPE INT NOT NULL DEFAULT 1,
    LASTDATE DATE NULL,
    NEXTDATE DATE NULL,
    RUNTIME TIME NULL,
    CHANGEDATE DATE NULL,
    USERNOTICE VARCHAR(1) NULL DEFAULT 'N',
    USEREMAIL VARCHAR(1) NULL DEFAULT 'N'
);

CREATE TABLE IF NOT EXISTS automailing_logs (
    id INT AUTO_INCREMENT PRIMARY KEY,
    slncode VARCHAR(20) NULL,
    reportsystem INT NULL,
    company VARCHAR(20) NULL,
    recipient_email VARCHAR(500) NULL,
    status VARCHAR(20) NULL,
    error_message TEXT NULL,
    dispatched_at DATETIME NULL
);

-- Tables of other areas that the platform jobs read: created here with their key only when no
-- earlier section did, their columns added in part 2.
CREATE TABLE IF NOT EXISTS audittrans (AUTONO INT AUTO_INCREMENT PRIMARY KEY);
CREATE TABLE IF NOT EXISTS clients (DEB_CODE VARCHAR(20) PRIMARY KEY);
CREATE TABLE IF NOT EXISTS subgeneralinfo (CRNUMBER VARCHAR(20) PRIMARY KEY);

-- The tables DbMigrationRunner creates at the start (in the start database only), as it makes them,
-- so that every company database loaded from this file has them; and the drafts table that the
-- supplier invoice capture (MaintenanceInvoicingController.DraftTables.cs) creates on its first save.
CREATE TABLE IF NOT EXISTS process_qc_actions (
    id INT AUTO_INCREMENT PRIMARY KEY,
    wo_no VARCHAR(255) NOT NULL,
    insp_date DATE NULL,
    sub_item_code VARCHAR(255) NULL,
    action_status VARCHAR(50) NOT NULL DEFAULT 'Complete_Cleared',
    next_routing_process VARCHAR(255) NULL,
    resubmission_all BIT(1) NULL DEFAULT b'0',
    resubmission_qty INT NULL DEFAULT 0,
    rework_all BIT(1) NULL DEFAULT b'0',
    rework_qty INT NULL DEFAULT 0,
    created_at DATETIME DEFAULT CURRENT_TIMESTAMP,
    updated_at DATETIME DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
    INDEX idx_process_qc_actions_wo_sub_item (wo_no, sub_item_code)
);
CREATE TABLE IF NOT EXISTS ip_wo_qc_approvals (
    id INT AUTO_INCREMENT PRIMARY KEY,
    wo_no VARCHAR(255) NOT NULL,
    process_code VARCHAR(255) NULL,
    process_name VARCHAR(255) NOT NULL DEFAULT 'Quality Inspection Process',
    stage VARCHAR(50) NOT NULL DEFAULT 'insp_lab_qc',
    status VARCHAR(50) NOT NULL DEFAULT 'Pending',
    approval_status VARCHAR(50) NOT NULL DEFAULT 'Pending',
    planned_qty INT NULL DEFAULT NULL,
    comments TEXT NULL,
    approved_by_email VARCHAR(255) NULL,
    approved_by_name VARCHAR(255) NULL,
    approved_by_designation VARCHAR(255) NULL,
    decision VARCHAR(50) NULL DEFAULT 'Pending',
    created_at DATETIME DEFAULT CURRENT_TIMESTAMP,
    updated_at DATETIME DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
    INDEX idx_ip_wo_qa_wo_no (wo_no)
);
CREATE TABLE IF NOT EXISTS qap_release_qty (
    id INT AUTO_INCREMENT PRIMARY KEY,
    insp_date VARCHAR(255) NULL,
    wo_no VARCHAR(255) NOT NULL,
    sub_item_code VARCHAR(255) NULL,
    release_qty INT NULL DEFAULT 0,
    by_whom VARCHAR(255) NULL
);
CREATE TABLE IF NOT EXISTS shot_blast_master_process (
    id INT AUTO_INCREMENT PRIMARY KEY,
    WO_NO VARCHAR(255) NULL,
    Date VARCHAR(255) NULL,
    SubItemCode VARCHAR(255) NULL,
    GraniteSurface VARCHAR(255) NULL,
    Good INT NULL DEFAULT 0,
    Rework INT NULL DEFAULT 0,
    Rejection INT NULL DEFAULT 0,
    MarkingGood INT NULL DEFAULT 0,
    MarkingBad INT NULL DEFAULT 0
);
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
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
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
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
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
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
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
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
CREATE TABLE IF NOT EXISTS `Maintenancegroups` (
    `autono` INT NOT NULL AUTO_INCREMENT,
    `Description` VARCHAR(45) DEFAULT '',
    PRIMARY KEY (`autono`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
CREATE TABLE IF NOT EXISTS `client_email_contacts` (
    `id` INT NOT NULL AUTO_INCREMENT,
    `deb_code` VARCHAR(30) NOT NULL,
    `contact_name` VARCHAR(120) NULL DEFAULT NULL,
    `email` VARCHAR(255) NOT NULL,
    `role_label` VARCHAR(60) NULL DEFAULT 'Invoices',
    `recipient_type` VARCHAR(5) NOT NULL DEFAULT 'TO',
    `is_default_invoice` CHAR(1) NOT NULL DEFAULT 'Y',
    `created_at` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    PRIMARY KEY (`id`),
    INDEX `idx_cec_deb_code` (`deb_code`),
    UNIQUE KEY `uq_cec_deb_email` (`deb_code`, `email`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
-- As the runner leaves it: description widened to 500, name and template_type relaxed to NULL
-- (SelfHealLegacyCompatibility, document_templates being one of its LegacySharedTables).
CREATE TABLE IF NOT EXISTS `document_templates` (
    `autono` INT AUTO_INCREMENT PRIMARY KEY,
    `template_code` VARCHAR(50) NULL,
    `name` VARCHAR(255) NULL,
    `template_type` VARCHAR(50) NULL,
    `description` VARCHAR(500) NULL,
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
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
CREATE TABLE IF NOT EXISTS maintenance_supplier_invoice_drafts (
    id INT AUTO_INCREMENT PRIMARY KEY,
    source_mode VARCHAR(20) NOT NULL DEFAULT 'direct',
    status VARCHAR(20) NOT NULL DEFAULT 'DRAFT',
    supplier_code VARCHAR(30) NOT NULL DEFAULT '',
    invoice_no VARCHAR(50) NOT NULL DEFAULT '',
    invoice_date DATE NULL,
    fin_period INT NULL,
    due_date DATE NULL,
    order_no INT NULL,
    jobcard_no INT NULL,
    site_code INT NULL,
    docket_no VARCHAR(50) NULL,
    ref_no VARCHAR(50) NULL,
    reg_no VARCHAR(30) NULL,
    trailer_reg_no VARCHAR(30) NULL,
    tax_option VARCHAR(20) NULL DEFAULT 'STANDARD',
    vat_perc DECIMAL(8,2) NOT NULL DEFAULT 15.00,
    total_excl DECIMAL(14,2) NOT NULL DEFAULT 0.00,
    vat_amount DECIMAL(14,2) NOT NULL DEFAULT 0.00,
    total_incl DECIMAL(14,2) NOT NULL DEFAULT 0.00,
    remarks VARCHAR(500) NULL,
    staged_doc_token VARCHAR(100) NULL,
    staged_doc_filename VARCHAR(255) NULL,
    document_auto_no INT NULL,
    lines_json LONGTEXT NULL,
    created_by VARCHAR(30) NULL,
    created_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    updated_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
    posted_by VARCHAR(30) NULL,
    posted_at DATETIME NULL,
    INDEX idx_msid_mode_status (source_mode, status),
    INDEX idx_msid_supplier (supplier_code),
    INDEX idx_msid_invno (invoice_no),
    INDEX idx_msid_invdate (invoice_date),
    INDEX idx_msid_order (order_no),
    INDEX idx_msid_jobcard (jobcard_no)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
-- end area: platform

-- area: messaging
-- Tables of other areas that no section creates yet: their key here, their columns in part 2.
CREATE TABLE IF NOT EXISTS apiservers (apino INT PRIMARY KEY);
CREATE TABLE IF NOT EXISTS apiserverschild (autono INT AUTO_INCREMENT PRIMARY KEY);
CREATE TABLE IF NOT EXISTS subhorses (HORSEREGNO VARCHAR(20) PRIMARY KEY);

-- Messages sent to a driver or controller, per company (DieselNotificationService).
CREATE TABLE IF NOT EXISTS smslog (
    smslogNO INT AUTO_INCREMENT PRIMARY KEY,
    DRIVERNO VARCHAR(20) NULL,
    SMSDATE DATE NULL,
    SMSTIME VARCHAR(8) NULL,
    DRIVERCELL VARCHAR(50) NULL,
    SMSMESSAGE TEXT NULL,
    USERCODE VARCHAR(20) NULL,
    SENDCELLPHONE VARCHAR(20) NULL
);

-- end area: messaging

-- area: washbays
-- Wash orders (and their history snapshots), the wash bay depots with their supplier/TFN links,
-- wash types per order and depot price lists, trailers per order, the e-mail queue of issued
-- invoices, sub-contractor prices, the import layout per depot, the supplier (intercompany) depots
-- and wash types, and the TFN wash depots/products.
CREATE TABLE IF NOT EXISTS washbaytrans (
  ORDERNO INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  HORSEREGNO VARCHAR(20) NULL,
  FLEETNO VARCHAR(20) NULL,
  ORDERDATE DATE NULL,
  MANUALTRAN CHAR(1) NULL DEFAULT 'Y',
  DEPOTCODE INT NULL,
  DEPOTPRICE DECIMAL(18,2) NULL,
  AMOUNT DECIMAL(18,2) NULL,
  SUBCODE VARCHAR(25) NULL,
  CAPTUREDATETIME DATETIME NULL,
  CAPTUREBY VARCHAR(20) NULL,
  CANCELORDER CHAR(1) NULL DEFAULT 'N',
  CANCELBY VARCHAR(20) NULL,
  CANCELDATETIME DATETIME NULL,
  BATCHNUMBER VARCHAR(15) NULL,
  PASTELREF VARCHAR(20) NULL,
  EXPORTED CHAR(1) NULL DEFAULT 'N',
  DOCKET VARCHAR(30) NULL,
  LOADCON INT NULL,
  PREVCOMMODITY INT NULL,
  NEXTCOMMODITY INT NULL,
  DRIVER VARCHAR(30) NULL,
  TIMEIN TIME NULL,
  TIMEOUT TIME NULL,
  MEMO TEXT NULL,
  CINVOICED CHAR(1) NULL DEFAULT 'N',
  CINVNO VARCHAR(30) NULL,
  CINVDATE DATE NULL,
  CINVPERIOD INT NULL,
  CINVEXCL DECIMAL(18,2) NULL,
  CINVVAT DECIMAL(18,2) NULL,
  CINVINCL DECIMAL(18,2) NULL,
  CVATPERC DECIMAL(15,2) NULL,
  SINVOICED CHAR(1) NULL DEFAULT 'N',
  SINVNO VARCHAR(30) NULL,
  SINVDATE DATE NULL,
  SINVPERIOD INT NULL,
  SINVEXCL DECIMAL(18,2) NULL,
  SINVVAT DECIMAL(18,2) NULL,
  SINVINCL DECIMAL(18,2) NULL,
  SVATPERC DECIMAL(15,2) NULL,
  ORDERCOMP CHAR(1) NULL DEFAULT 'N',
  SUPPLIERCODE VARCHAR(25) NULL,
  ORDERCOSTPRICE DECIMAL(18,2) NULL DEFAULT 0,
  INVOICECOSTPRICE DECIMAL(18,2) NULL DEFAULT 0,
  CINVOICEDBY VARCHAR(20) NULL,
  SINVOICEDBY VARCHAR(20) NULL,
  VEHTYPES INT NULL,
  SITECODE INT NULL DEFAULT 0,
  COSTGROUP INT NULL DEFAULT 0,
  VEHGROUP INT NULL DEFAULT 0,
  PREVCOMMDESC VARCHAR(30) NULL DEFAULT '',
  NEXTCOMMDESC VARCHAR(30) NULL DEFAULT '',
  linkclient CHAR(1) NULL DEFAULT 'N',
  BATCHIMPORT CHAR(1) NULL DEFAULT 'N',
  externalorderno VARCHAR(25) NULL DEFAULT '',
  stsuborderno INT NULL,
  inprogress CHAR(1) NULL DEFAULT 'N',
  tfnorderno VARCHAR(100) NULL,
  tfnpushed VARCHAR(1) NULL DEFAULT 'N',
  tfnerrormsg TEXT NULL,
  tfnvirtualcardnumber VARCHAR(100) NULL,
  telegram_slip_path VARCHAR(500) NULL,
  telegram_slip_uploaded VARCHAR(1) NULL DEFAULT 'N',
  telegram_slip_count INT NULL DEFAULT 0,
  telegram_dispatched VARCHAR(1) NULL DEFAULT 'N',
  telegram_dispatched_at DATETIME NULL,
  controllernotification VARCHAR(50) NULL DEFAULT '',
  acontrollernotification VARCHAR(50) NULL DEFAULT '',
  controller_telegram_id VARCHAR(50) NULL DEFAULT '',
  DRVNAME VARCHAR(50) NULL,
  REASON VARCHAR(255) NULL,
  acontroller_telegram_id VARCHAR(50) NULL DEFAULT ''
);
CREATE TABLE IF NOT EXISTS washbaytranshist (
  AUTONO INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  ORDERNO INT NULL DEFAULT 0,
  HORSEREGNO VARCHAR(20) NULL,
  FLEETNO VARCHAR(20) NULL,
  ORDERDATE DATE NULL,
  MANUALTRAN CHAR(1) NULL DEFAULT 'Y',
  DEPOTCODE INT NULL,
  DEPOTPRICE DECIMAL(18,2) NULL,
  AMOUNT DECIMAL(18,2) NULL,
  SUBCODE VARCHAR(25) NULL,
  CAPTUREDATETIME DATETIME NULL,
  CAPTUREBY VARCHAR(20) NULL,
  CANCELORDER CHAR(1) NULL DEFAULT 'N',
  CANCELBY VARCHAR(20) NULL,
  CANCELDATETIME DATETIME NULL,
  BATCHNUMBER VARCHAR(15) NULL,
  PASTELREF VARCHAR(20) NULL,
  EXPORTED CHAR(1) NULL DEFAULT 'N',
  DOCKET VARCHAR(30) NULL,
  LOADCON INT NULL,
  PREVCOMMODITY INT NULL,
  NEXTCOMMODITY INT NULL,
  DRIVER VARCHAR(30) NULL,
  TIMEIN TIME NULL,
  TIMEOUT TIME NULL,
  MEMO TEXT NULL,
  CINVOICED CHAR(1) NULL DEFAULT 'N',
  CINVNO VARCHAR(30) NULL,
  CINVDATE DATE NULL,
  CINVPERIOD INT NULL,
  CINVEXCL DECIMAL(18,2) NULL,
  CINVVAT DECIMAL(18,2) NULL,
  CINVINCL DECIMAL(18,2) NULL,
  CVATPERC DECIMAL(15,2) NULL,
  SINVOICED CHAR(1) NULL DEFAULT 'N',
  SINVNO VARCHAR(30) NULL,
  SINVDATE DATE NULL,
  SINVPERIOD INT NULL,
  SINVEXCL DECIMAL(18,2) NULL,
  SINVVAT DECIMAL(18,2) NULL,
  SINVINCL DECIMAL(18,2) NULL,
  SVATPERC DECIMAL(15,2) NULL,
  ORDERCOMP CHAR(1) NULL DEFAULT 'N',
  SUPPLIERCODE VARCHAR(25) NULL,
  ORDERCOSTPRICE DECIMAL(18,2) NULL DEFAULT 0,
  INVOICECOSTPRICE DECIMAL(18,2) NULL DEFAULT 0,
  CINVOICEDBY VARCHAR(20) NULL,
  SINVOICEDBY VARCHAR(20) NULL,
  VEHTYPES INT NULL,
  SITECODE INT NULL DEFAULT 0,
  COSTGROUP INT NULL DEFAULT 0,
  VEHGROUP INT NULL DEFAULT 0,
  PREVCOMMDESC VARCHAR(30) NULL DEFAULT '',
  NEXTCOMMDESC VARCHAR(30) NULL DEFAULT '',
  linkclient CHAR(1) NULL DEFAULT 'N',
  BATCHIMPORT CHAR(1) NULL DEFAULT 'N',
  externalorderno VARCHAR(25) NULL DEFAULT '',
  stsuborderno INT NULL,
  inprogress CHAR(1) NULL DEFAULT 'N',
  tfnorderno VARCHAR(100) NULL,
  tfnpushed VARCHAR(1) NULL DEFAULT 'N',
  tfnerrormsg TEXT NULL,
  tfnvirtualcardnumber VARCHAR(100) NULL,
  telegram_slip_path VARCHAR(500) NULL,
  telegram_slip_uploaded VARCHAR(1) NULL DEFAULT 'N',
  telegram_slip_count INT NULL DEFAULT 0,
  telegram_dispatched VARCHAR(1) NULL DEFAULT 'N',
  telegram_dispatched_at DATETIME NULL,
  controllernotification VARCHAR(50) NULL DEFAULT '',
  acontrollernotification VARCHAR(50) NULL DEFAULT '',
  controller_telegram_id VARCHAR(50) NULL DEFAULT '',
  DRVNAME VARCHAR(50) NULL,
  REASON VARCHAR(255) NULL,
  acontroller_telegram_id VARCHAR(50) NULL DEFAULT ''
);
CREATE TABLE IF NOT EXISTS washbay_depots (
  DEPOTCODE INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  DEPOTNAME VARCHAR(100) NULL,
  PASTELINVITEM VARCHAR(30) NULL,
  DEPOTCONTACTPERSONE VARCHAR(100) NULL,
  DEPOTTEL VARCHAR(50) NULL,
  DEPOTFAX VARCHAR(50) NULL,
  DEPOTEMAIL VARCHAR(150) NULL,
  INVENTORYGL VARCHAR(20) NULL,
  SUSPENDED CHAR(1) NULL DEFAULT 'N',
  st_onlinelink CHAR(1) NULL DEFAULT 'N',
  st_autocreate CHAR(1) NULL DEFAULT 'N',
  st_supplier VARCHAR(50) NULL,
  st_depotcode VARCHAR(20) NULL,
  owndepot CHAR(1) NULL DEFAULT 'N',
  tfn_onlinelink CHAR(1) NULL DEFAULT 'N',
  tfn_autocreate CHAR(1) NULL DEFAULT 'N',
  tfn_depotcode VARCHAR(20) NULL,
  tfn_supplier VARCHAR(50) NULL,
  no_send_message CHAR(1) NULL DEFAULT 'N'
);
CREATE TABLE IF NOT EXISTS washbaytrailers (
  AUTONO INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  WASHBAYORDER INT NOT NULL,
  TRAILERREGNO VARCHAR(20) NULL,
  TRAILERPOS INT NULL
);
CREATE TABLE IF NOT EXISTS washbay_pricelist (
  AUTONO INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  DEPOTCODE INT NULL,
  WASHTYPE INT NULL,
  FROMDATE DATE NULL,
  TODATE DATE NULL,
  COSTPRICE DECIMAL(18,2) NULL DEFAULT 0,
  STDPRICE DECIMAL(18,2) NULL DEFAULT 0,
  DEBSUBPRICE DECIMAL(18,2) NULL DEFAULT 0,
  SPECIALPRICE DECIMAL(18,2) NULL DEFAULT 0,
  PRICELOADDATE DATE NULL,
  PRICELOADBY VARCHAR(20) NULL,
  PRICECONFIRMED CHAR(1) NULL DEFAULT 'N',
  PRICECONFIRMDATE DATE NULL,
  PRICECONFIRMBY VARCHAR(20) NULL
);
CREATE TABLE IF NOT EXISTS washbay_washtypes_link (
  depotcode INT NOT NULL,
  washtype INT NOT NULL,
  suppliercode VARCHAR(50) NOT NULL DEFAULT '',
  supplier_washtype INT NULL,
  supplier_depotcode INT NULL,
  PRIMARY KEY (depotcode, washtype, suppliercode)
);
CREATE TABLE IF NOT EXISTS autoemailwashbay (
  AUTONO INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  InvoiceNo VARCHAR(30) NULL,
  OrderNo INT NULL,
  Subcode VARCHAR(25) NULL,
  SentStatus VARCHAR(20) NULL,
  SentAt DATETIME NULL
);
CREATE TABLE IF NOT EXISTS st_washbay_depots (
  depotcode INT NOT NULL,
  depotname VARCHAR(150) NOT NULL,
  supplier_code VARCHAR(50) NOT NULL,
  PRIMARY KEY (depotcode, supplier_code)
);
CREATE TABLE IF NOT EXISTS st_washbay_depots_types (
  washtype INT NOT NULL,
  depotcode INT NOT NULL,
  suppliercode VARCHAR(50) NOT NULL,
  washtypename VARCHAR(150) NOT NULL,
  PRIMARY KEY (washtype, depotcode, suppliercode)
);
CREATE TABLE IF NOT EXISTS tfn_washbays (
  depot_number INT NOT NULL PRIMARY KEY,
  depot_id VARCHAR(50) NULL,
  depot_title VARCHAR(150) NULL,
  gps_latitude DOUBLE NULL,
  gps_longitude DOUBLE NULL,
  marketing_category VARCHAR(50) NULL,
  marketing_category_name VARCHAR(150) NULL,
  customer_number VARCHAR(50) NULL,
  total_products_count INT NULL DEFAULT 0,
  washbay_products_count INT NULL DEFAULT 0,
  created_at DATETIME NULL DEFAULT CURRENT_TIMESTAMP,
  updated_at DATETIME NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE TABLE IF NOT EXISTS washbay_subpricelist (
  AUTONO INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  SUBCODE VARCHAR(25) NULL,
  DEPOTCODE INT NULL,
  WASHTYPE INT NULL,
  FROMDATE DATE NULL,
  TODATE DATE NULL,
  SUBPRICE DECIMAL(18,2) NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS washbay_importsetup (
  AUTONO INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  DEPOTNO INT NOT NULL,
  SORTORDER INT NULL,
  COLNO INT NULL,
  FIELDNAME VARCHAR(50) NULL,
  FIELDTYPE VARCHAR(20) NULL,
  FORMATDISPLAY VARCHAR(50) NULL,
  STARTCOPY INT NULL DEFAULT 0,
  ENDCOPY INT NULL DEFAULT 0,
  CHAREND VARCHAR(10) NULL
);
CREATE TABLE IF NOT EXISTS tfn_washbay_products (
  id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  depot_number INT NOT NULL,
  depot_title VARCHAR(150) NULL,
  product_code VARCHAR(20) NOT NULL,
  product_title VARCHAR(150) NULL,
  is_washbay_related CHAR(1) NULL DEFAULT 'Y',
  UNIQUE KEY ux_tfn_washbay_products (depot_number, product_code)
);
-- end area: washbays

-- area: maintenance-invoicing
CREATE TABLE IF NOT EXISTS jobcards (
    JOBCARDNO INT NOT NULL PRIMARY KEY,
    maintenancescheduleid INT NULL,
    JOBCARDTYPE INT NULL DEFAULT 0,
    JOBCARDDATE DATETIME NULL,
    JOBCARDENDDATE DATETIME NULL,
    CAPTUREDATE DATETIME NULL,
    CAPTUREUSER VARCHAR(50) NULL,
    TRUCKREGNO VARCHAR(20) NULL,
    FLEETNO VARCHAR(20) NULL,
    REFERENCENO VARCHAR(50) NULL,
    DOCKETNO VARCHAR(50) NULL,
    ACCOUNTCODE VARCHAR(20) NULL,
    KMREADING INT NULL DEFAULT 0,
    SITECODE INT NULL DEFAULT 0,
    ORDERNO INT NULL DEFAULT 0,
    COSTGROUP INT NULL DEFAULT 0,
    VEHGROUP INT NULL DEFAULT 0,
    SERVICETYPE INT NULL,
    VEHCATEGORY INT NULL,
    SYSTEMTYPE INT NULL DEFAULT 4,
    INSTRUCTIONMEMO TEXT NULL,
    COMPLETED VARCHAR(1) NULL DEFAULT 'N',
    COMPLETEDDATE DATETIME NULL,
    COMPLETEDUSER VARCHAR(50) NULL,
    TOTALHOURS VARCHAR(10) NULL,
    TOTALDAYS DECIMAL(18,2) NULL DEFAULT 0,
    TOTALMANHOURS DECIMAL(18,2) NULL DEFAULT 0,
    TOTALCOSTEXCL DECIMAL(18,2) NULL DEFAULT 0,
    TOTALCOSTVAT DECIMAL(18,2) NULL DEFAULT 0,
    TOTALCOSTINCL DECIMAL(18,2) NULL DEFAULT 0,
    TOTALMANCOST DECIMAL(18,2) NULL DEFAULT 0,
    TOTALMATERIALCOST DECIMAL(18,2) NULL DEFAULT 0,
    TOTALSELLEXCL DECIMAL(18,2) NULL DEFAULT 0,
    TOTALSELLVAT DECIMAL(18,2) NULL DEFAULT 0,
    TOTALSELLINCL DECIMAL(18,2) NULL DEFAULT 0,
    TOTALMANSELL DECIMAL(18,2) NULL DEFAULT 0,
    TOTALMATERIALSELL DECIMAL(18,2) NULL DEFAULT 0,
    FINPERIOD INT NULL DEFAULT 0,
    JOBCARDCANCEL VARCHAR(1) NULL DEFAULT 'N',
    CANCELDATE DATETIME NULL,
    CANCELUSER VARCHAR(50) NULL,
    CANCELREASON VARCHAR(255) NULL,
    EXPORTERROR VARCHAR(1) NULL DEFAULT 'N',
    PEREF VARCHAR(50) NULL,
    CACCOUNT_EXPORT VARCHAR(1) NULL DEFAULT 'N',
    INVOICED VARCHAR(1) NULL DEFAULT 'N',
    INVOICEDATE DATETIME NULL,
    INVOICEDBY VARCHAR(50) NULL,
    CNVOICED VARCHAR(1) NULL DEFAULT 'N',
    CINVOICEDATE DATETIME NULL,
    CINVOICEDBY VARCHAR(50) NULL,
    approved VARCHAR(1) NULL DEFAULT 'N',
    approvedby VARCHAR(50) NULL,
    approveddate DATETIME NULL,
    approvalreason VARCHAR(255) NULL
);

-- The line totals are worked out by the database (the job card code leaves generated columns out of its inserts).
CREATE TABLE IF NOT EXISTS jobcarddetail (
    autono INT AUTO_INCREMENT PRIMARY KEY,
    JOBCARDNO INT NOT NULL,
    TRAILERNO INT NULL DEFAULT 0,
    STOCKITEM VARCHAR(1) NULL DEFAULT 'N',
    STOCKCODE VARCHAR(50) NULL,
    STOCKDESCRIPTION VARCHAR(255) NULL,
    STOCKQTY DECIMAL(18,4) NULL DEFAULT 0,
    REQQTY DECIMAL(18,4) NULL DEFAULT 0,
    STOCKUNITPRICE DECIMAL(18,4) NULL DEFAULT 0,
    VATITEM VARCHAR(1) NULL DEFAULT 'Y',
    VATPERC DECIMAL(10,2) NULL DEFAULT 0,
    TOTALEXCL DECIMAL(18,2) AS (ROUND(COALESCE(STOCKQTY, 0) * COALESCE(STOCKUNITPRICE, 0), 2)) STORED,
    TOTALVAT DECIMAL(18,2) AS (ROUND(COALESCE(STOCKQTY, 0) * COALESCE(STOCKUNITPRICE, 0) * COALESCE(VATPERC, 0) / 100, 2)) STORED,
    TOTALINCL DECIMAL(18,2) AS (ROUND(COALESCE(STOCKQTY, 0) * COALESCE(STOCKUNITPRICE, 0), 2) + ROUND(COALESCE(STOCKQTY, 0) * COALESCE(STOCKUNITPRICE, 0) * COALESCE(VATPERC, 0) / 100, 2)) STORED,
    STOCKSELLPRICE DECIMAL(18,4) NULL DEFAULT 0,
    SELLVATPERC DECIMAL(10,2) NULL DEFAULT 0,
    SELLTOTALEXCL DECIMAL(18,2) AS (ROUND(COALESCE(STOCKQTY, 0) * COALESCE(STOCKSELLPRICE, 0), 2)) STORED,
    SELLTOTALVAT DECIMAL(18,2) AS (ROUND(COALESCE(STOCKQTY, 0) * COALESCE(STOCKSELLPRICE, 0) * COALESCE(SELLVATPERC, 0) / 100, 2)) STORED,
    SELLTOTALINCL DECIMAL(18,2) AS (ROUND(COALESCE(STOCKQTY, 0) * COALESCE(STOCKSELLPRICE, 0), 2) + ROUND(COALESCE(STOCKQTY, 0) * COALESCE(STOCKSELLPRICE, 0) * COALESCE(SELLVATPERC, 0) / 100, 2)) STORED,
    STOCKREPLACE VARCHAR(1) NULL DEFAULT 'N',
    WARRANTYPRODUCT VARCHAR(1) NULL DEFAULT 'N',
    SERIALNO VARCHAR(50) NULL,
    SERIALDATE DATETIME NULL,
    SERIALITEM INT NULL DEFAULT 0,
    SERVICECONTRACT VARCHAR(1) NULL DEFAULT 'N',
    SERVICETYPEITEM VARCHAR(1) NULL DEFAULT 'N',
    SYSTEMTYPE INT NULL DEFAULT 4,
    WAREHOUSENO INT NULL DEFAULT 0,
    glcode VARCHAR(50) NULL,
    reason VARCHAR(450) NULL,
    category INT NULL DEFAULT 0,
    costdescription INT NULL DEFAULT 0,
    jobtypeselection INT NULL,
    regno VARCHAR(20) NULL,
    fleetno VARCHAR(20) NULL,
    detlorderno INT NULL DEFAULT 0,
    repmain VARCHAR(1) NULL DEFAULT 'N',
    linetype INT NULL DEFAULT 0,
    sortline INT NULL DEFAULT 0,
    fposition INT NULL DEFAULT 0,
    tposition INT NULL DEFAULT 0,
    thread DECIMAL(10,2) NULL DEFAULT 0,
    nssupplier VARCHAR(45) NULL,
    nssupplierdate DATETIME NULL,
    nssupplierinvoice VARCHAR(45) NULL,
    nssupplierorder VARCHAR(45) NULL,
    INDEX idx_jobcarddetail_jobcardno (JOBCARDNO)
);

CREATE TABLE IF NOT EXISTS jobcardtrailers (
    autono INT AUTO_INCREMENT PRIMARY KEY,
    JOBCARDNO INT NOT NULL,
    TRAILERREGNO VARCHAR(20) NULL,
    TRAILERPOS INT NULL DEFAULT 1,
    KILOMETERS INT NULL DEFAULT 0,
    fleetno VARCHAR(20) NULL,
    INDEX idx_jobcardtrailers_jobcardno (JOBCARDNO)
);

CREATE TABLE IF NOT EXISTS jobcardtypes (
    autono INT AUTO_INCREMENT PRIMARY KEY,
    description VARCHAR(100) NULL
);

CREATE TABLE IF NOT EXISTS servicetype (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    DESCRIPTION VARCHAR(100) NULL,
    detail VARCHAR(255) NULL,
    SUSPENDED VARCHAR(1) NULL DEFAULT 'N'
);

CREATE TABLE IF NOT EXISTS main_waranties (
    CODE INT AUTO_INCREMENT PRIMARY KEY,
    DESCRIPTION VARCHAR(30) NULL,
    ITOTAL INT NULL DEFAULT 0,
    IPERIOD INT NULL DEFAULT 2,
    SUSPENDED VARCHAR(1) NULL DEFAULT 'N'
);

CREATE TABLE IF NOT EXISTS jobcardlabour (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    JOBCARDNO INT NOT NULL,
    EMPLOYEECODE VARCHAR(20) NULL,
    EMPLOYEEHOURS DECIMAL(10,2) NULL DEFAULT 0,
    EMPLOYEERATE DECIMAL(18,2) NULL DEFAULT 0,
    EMPLOYEECOST DECIMAL(18,2) NULL DEFAULT 0,
    INDEX idx_jobcardlabour_jobcardno (JOBCARDNO)
);

ALTER TABLE jobcardlabour
    ADD COLUMN IF NOT EXISTS AUTONO INT,
    ADD COLUMN IF NOT EXISTS JOBCARDNO INT NOT NULL,
    ADD COLUMN IF NOT EXISTS EMPLOYEECODE VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS EMPLOYEEHOURS DECIMAL(10,2) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS EMPLOYEERATE DECIMAL(18,2) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS EMPLOYEECOST DECIMAL(18,2) NULL DEFAULT 0;

-- Workshop link tables (MaintenanceInvoicingController.AgingAndBatchInvoicing.cs through Talnomex.Fleetwise.Classes.Sql).
CREATE TABLE IF NOT EXISTS tblBranch (
    BranchfleetwisecoderId INT NOT NULL PRIMARY KEY,
    BranchID INT NULL DEFAULT 0,
    DEL_Flag INT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS tblDataEntity (
    ENT_EntID INT NOT NULL PRIMARY KEY,
    ENT_Name VARCHAR(200) NULL
);

CREATE TABLE IF NOT EXISTS tblVehicle (
    VEH_VehID INT NOT NULL,
    VEH_BranchID INT NOT NULL DEFAULT 0,
    VEH_Reg VARCHAR(20) NULL,
    VEH_ProfitCenterID INT NULL DEFAULT 0,
    DEL_Flag INT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS tblWorkshopMaintenanceCategory (
    WMC_RecID INT NOT NULL PRIMARY KEY,
    WMC_Name VARCHAR(100) NULL
);

CREATE TABLE IF NOT EXISTS tblJCInfo (
    JCD_RecordID INT AUTO_INCREMENT PRIMARY KEY,
    JCD_JobCardNo INT NOT NULL,
    JCD_BranchfleetwisecoderId INT NULL DEFAULT 0,
    JCD_StockType VARCHAR(50) NULL,
    JCD_kind VARCHAR(20) NULL,
    JCD_MaintenanceCategoryID INT NULL,
    JCR_WorkOrderRef INT NULL,
    JCR_TechnicianID INT NULL,
    DEL_Flag INT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS tblJobCardItemDetail (
    JCD_RecordID INT AUTO_INCREMENT PRIMARY KEY,
    JCD_JobCardNo INT NOT NULL,
    JCD_BranchfleetwisecoderId INT NULL DEFAULT 0,
    JCD_DateTime DATETIME NULL,
    JCD_TrxNo INT NULL DEFAULT 0,
    JCD_EntityID INT NULL DEFAULT 0,
    JCD_VehicleID INT NULL DEFAULT 0,
    JCD_Quantity DECIMAL(18,4) NULL DEFAULT 0,
    JCD_Info VARCHAR(500) NULL,
    JCD_UnitPrice DECIMAL(18,4) NULL DEFAULT 0,
    JCD_Total DECIMAL(18,2) NULL DEFAULT 0,
    JCD_PartNo VARCHAR(50) NULL,
    JCD_KmReading INT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS tblSTKInvoice (
    INV_RecordID INT AUTO_INCREMENT PRIMARY KEY,
    INV_BranchID INT NULL DEFAULT 0,
    INV_DOCNO INT NULL DEFAULT 0,
    INV_DateTime DATETIME NULL,
    INV_TrxNo INT NULL DEFAULT 0,
    INV_EntityID INT NULL DEFAULT 0,
    INV_VehicleID INT NULL DEFAULT 0,
    INV_PurchaseOrder VARCHAR(50) NULL,
    INV_MaintenanceCategoryID INT NULL,
    INV_StockType VARCHAR(50) NULL,
    INV_JobCardRef INT NULL DEFAULT 0,
    INV_Kind VARCHAR(20) NULL,
    INV_Type VARCHAR(10) NULL,
    INV_Posted INT NULL DEFAULT 0,
    INV_CONF INT NULL DEFAULT 0,
    INV_AmountDue DECIMAL(18,2) NULL DEFAULT 0,
    INV_Total DECIMAL(18,2) NULL DEFAULT 0,
    DEL_Flag INT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS tblSTKInvoiceDetail (
    IND_RecordID INT AUTO_INCREMENT PRIMARY KEY,
    IND_BranchID INT NULL DEFAULT 0,
    IND_DocNO INT NULL DEFAULT 0,
    IND_Info VARCHAR(500) NULL,
    IND_Quantity DECIMAL(18,4) NULL DEFAULT 0,
    IND_UnitPrice DECIMAL(18,4) NULL DEFAULT 0,
    IND_Total DECIMAL(18,2) NULL DEFAULT 0,
    IND_SortOrder INT NULL DEFAULT 0,
    DEL_Flag INT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS tblInvoiceLayout (
    IL_BranchID INT NOT NULL DEFAULT 0,
    IL_Key VARCHAR(50) NOT NULL,
    IL_Value TEXT NULL,
    PRIMARY KEY (IL_BranchID, IL_Key)
);

-- Tables of other areas that these jobs read and write: the key here, the columns in part 2.
ALTER TABLE companyinfo
    ADD COLUMN IF NOT EXISTS COMPANYNAME VARCHAR(100) NULL;
ALTER TABLE workemail
    ADD COLUMN IF NOT EXISTS SLNCODE VARCHAR(20);
ALTER TABLE subgeneralinfo
    ADD COLUMN IF NOT EXISTS CRNUMBER VARCHAR(20);
ALTER TABLE clients
    ADD COLUMN IF NOT EXISTS DEB_CODE VARCHAR(20);
CREATE TABLE IF NOT EXISTS clients_info (DEB_CODE VARCHAR(20) PRIMARY KEY);
ALTER TABLE sites
    ADD COLUMN IF NOT EXISTS CODE INT;
CREATE TABLE IF NOT EXISTS truckinfo (REGISTRATIONO VARCHAR(20) PRIMARY KEY);
CREATE TABLE IF NOT EXISTS trailerainfo (REGISTRATIONNO VARCHAR(20) PRIMARY KEY);
CREATE TABLE IF NOT EXISTS vehgroups (CODE INT AUTO_INCREMENT PRIMARY KEY);
CREATE TABLE IF NOT EXISTS vehcategories (CODE INT AUTO_INCREMENT PRIMARY KEY);
CREATE TABLE IF NOT EXISTS costgroups (CODE INT AUTO_INCREMENT PRIMARY KEY);
CREATE TABLE IF NOT EXISTS systemtypes (SYSTEMNO INT NOT NULL PRIMARY KEY);
CREATE TABLE IF NOT EXISTS main_categories (CODE INT AUTO_INCREMENT PRIMARY KEY);
CREATE TABLE IF NOT EXISTS glaccounts (GLCODE VARCHAR(50) NOT NULL PRIMARY KEY);
ALTER TABLE jobcostdesc
    ADD COLUMN IF NOT EXISTS autono INT;
CREATE TABLE IF NOT EXISTS maintenance_schedules (autono INT AUTO_INCREMENT PRIMARY KEY);
CREATE TABLE IF NOT EXISTS purchorder (ORDERNO INT AUTO_INCREMENT PRIMARY KEY);
CREATE TABLE IF NOT EXISTS purchorderdetail (AUTONO INT AUTO_INCREMENT PRIMARY KEY);
CREATE TABLE IF NOT EXISTS stockmain (STOCKCODE VARCHAR(50) NOT NULL PRIMARY KEY);
CREATE TABLE IF NOT EXISTS stock (STOCKCODE VARCHAR(50) NOT NULL);
CREATE TABLE IF NOT EXISTS stock_supplier_costs (STOCKCODE VARCHAR(50) NOT NULL);
ALTER TABLE audittrans
    ADD COLUMN IF NOT EXISTS AUTONO INT;
CREATE TABLE IF NOT EXISTS stocktransheader (AUTONO INT AUTO_INCREMENT PRIMARY KEY);
CREATE TABLE IF NOT EXISTS stocktrans (AUTONO INT AUTO_INCREMENT PRIMARY KEY);
CREATE TABLE IF NOT EXISTS stocktransmisc (AUTONO INT AUTO_INCREMENT PRIMARY KEY);
CREATE TABLE IF NOT EXISTS system_monthend (SYSTEMTYPE VARCHAR(1) PRIMARY KEY);
CREATE TABLE IF NOT EXISTS vattable (VATPERC DECIMAL(10,2) NULL);
CREATE TABLE IF NOT EXISTS invoicenumber (TRANTYPE VARCHAR(20) PRIMARY KEY);
-- end area: maintenance-invoicing

-- area: maintenance-planning
-- Service types of the maintenance planner (pre-trip repairs get one of their own).
CREATE TABLE IF NOT EXISTS maintenance_service_types (
    autono INT AUTO_INCREMENT PRIMARY KEY,
    name VARCHAR(100) NULL,
    intervaldays INT NULL DEFAULT 0,
    intervalkilos INT NULL DEFAULT 0,
    color VARCHAR(30) NULL,
    description VARCHAR(255) NULL,
    createddate DATETIME NULL
);

-- Dashboard odometer readings per truck (start and end kilometres of a period).
CREATE TABLE IF NOT EXISTS dashkilos (
    autono INT AUTO_INCREMENT PRIMARY KEY,
    truckreg VARCHAR(20) NULL,
    startdate DATETIME NULL,
    startkilo INT NULL DEFAULT 0,
    endkilo INT NULL DEFAULT 0
);

-- Pre-trip checklists: templates, their questions and trucks, the daily inspections and answers,
-- and uploaded paper sheets.
CREATE TABLE IF NOT EXISTS pretrip_templates (
    id INT AUTO_INCREMENT PRIMARY KEY,
    template_name VARCHAR(100) NULL,
    description VARCHAR(255) NULL,
    is_active VARCHAR(1) NULL DEFAULT 'Y',
    dispatch_time TIME NULL,
    driver_auth_method VARCHAR(20) NULL,
    require_trailer_reg TINYINT NULL DEFAULT 1,
    require_odometer TINYINT NULL DEFAULT 1,
    created_by VARCHAR(100) NULL,
    created_at DATETIME NULL,
    updated_at DATETIME NULL
);

CREATE TABLE IF NOT EXISTS pretrip_template_questions (
    id INT AUTO_INCREMENT PRIMARY KEY,
    template_id INT NOT NULL,
    sequence_order INT NULL DEFAULT 0,
    category VARCHAR(100) NULL,
    question_text VARCHAR(500) NULL,
    pass_answer VARCHAR(20) NULL,
    problem_trigger_answer VARCHAR(20) NULL,
    require_more_info_on VARCHAR(20) NULL,
    driver_must_type_info TINYINT NULL DEFAULT 0,
    require_photo VARCHAR(20) NULL,
    is_critical_defect TINYINT NULL DEFAULT 0,
    created_at DATETIME NULL,
    updated_at DATETIME NULL
);

CREATE TABLE IF NOT EXISTS pretrip_template_trucks (
    id INT AUTO_INCREMENT PRIMARY KEY,
    template_id INT NOT NULL,
    fleetno VARCHAR(20) NULL,
    regno VARCHAR(20) NOT NULL,
    is_active TINYINT NULL DEFAULT 1,
    UNIQUE KEY uq_pretrip_template_truck (template_id, regno)
);

CREATE TABLE IF NOT EXISTS pretrip_inspections (
    id INT AUTO_INCREMENT PRIMARY KEY,
    template_id INT NULL,
    source_channel VARCHAR(20) NULL,
    inspection_date DATE NULL,
    fleetno VARCHAR(20) NULL,
    regno VARCHAR(20) NULL,
    trailer_reg_1 VARCHAR(20) NULL,
    trailer_reg_2 VARCHAR(20) NULL,
    driver_id VARCHAR(20) NULL,
    driver_name VARCHAR(100) NULL,
    driver_license_no VARCHAR(50) NULL,
    driver_license_scanned_barcode VARCHAR(255) NULL,
    driver_phone VARCHAR(30) NULL,
    odometer_reading INT NULL,
    has_problems TINYINT NULL DEFAULT 0,
    problem_count INT NULL DEFAULT 0,
    status VARCHAR(20) NULL,
    maintenance_schedule_id INT NULL,
    telegram_chat_id BIGINT NULL,
    dispatched_at DATETIME NULL,
    started_at DATETIME NULL,
    completed_at DATETIME NULL,
    uploaded_document_id INT NULL,
    uploaded_document_path VARCHAR(500) NULL,
    notes TEXT NULL,
    created_at DATETIME NULL
);

CREATE TABLE IF NOT EXISTS pretrip_inspection_answers (
    id INT AUTO_INCREMENT PRIMARY KEY,
    inspection_id INT NOT NULL,
    question_id INT NULL,
    category VARCHAR(100) NULL,
    question_text VARCHAR(500) NULL,
    answer VARCHAR(50) NULL,
    is_problem TINYINT NULL DEFAULT 0,
    driver_comment TEXT NULL,
    telegram_file_id VARCHAR(255) NULL,
    photo_url VARCHAR(500) NULL,
    photo_blob LONGBLOB NULL,
    photo_captured_at DATETIME NULL,
    answered_at DATETIME NULL
);

CREATE TABLE IF NOT EXISTS pretrip_uploaded_documents (
    id INT AUTO_INCREMENT PRIMARY KEY,
    inspection_id INT NULL,
    fleetno VARCHAR(20) NULL,
    regno VARCHAR(20) NULL,
    file_name VARCHAR(255) NULL,
    file_path VARCHAR(500) NULL,
    file_bytes LONGBLOB NULL,
    file_type VARCHAR(100) NULL,
    file_size_bytes INT NULL,
    ocr_raw_text TEXT NULL,
    uploaded_by VARCHAR(100) NULL,
    uploaded_at DATETIME NULL,
    status VARCHAR(20) NULL
);

-- The truck cab a driver's Telegram chat is signed in to (TelegramBotService creates the same table
-- on first use; the pre-trip lookups and dispatches read it before that).
CREATE TABLE IF NOT EXISTS telegram_truck_sessions (
    session_id INT AUTO_INCREMENT PRIMARY KEY,
    regno VARCHAR(50) NOT NULL,
    telegram_chat_id BIGINT NOT NULL,
    driver_name VARCHAR(100) NULL,
    driver_phone VARCHAR(50) NULL,
    paired_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    last_active_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    UNIQUE KEY uq_truck_session (regno)
);
-- end area: maintenance-planning

-- area: assets-fleet
-- The asset register's own tables.
CREATE TABLE IF NOT EXISTS traileracomp (
    REGISTRATIONNO VARCHAR(20) NULL,
    COMPARTMENT INT NULL,
    COMPWEIGHT DECIMAL(18,2) NULL DEFAULT 0,
    COMPVOL DECIMAL(18,2) NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS traileraproducts (
    REGISTRATIONNO VARCHAR(20) NULL,
    COMMODITYCODE INT NULL
);
CREATE TABLE IF NOT EXISTS trucktrailers (
    TruckRegNo VARCHAR(20) NULL,
    TrailerRegNo VARCHAR(20) NULL,
    TrailerPos INT NULL
);
CREATE TABLE IF NOT EXISTS finhouse (
    autono INT AUTO_INCREMENT PRIMARY KEY,
    description VARCHAR(100) NULL
);
CREATE TABLE IF NOT EXISTS permittypes (
    CODE INT NOT NULL PRIMARY KEY,
    DESCRIPTION VARCHAR(100) NULL
);
CREATE TABLE IF NOT EXISTS permitexpdates (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    regno VARCHAR(20) NULL,
    code INT NULL,
    expdate DATE NULL,
    APPLYDATE DATE NULL,
    Cost DECIMAL(18,2) NULL,
    Remarks VARCHAR(255) NULL,
    ScanAutoNo INT NULL,
    CapturedDate DATETIME NULL,
    UserCode VARCHAR(20) NULL
);
CREATE TABLE IF NOT EXISTS vehcoflic (
    AutoNo INT AUTO_INCREMENT PRIMARY KEY,
    regno VARCHAR(20) NULL,
    ExpDate DATE NULL,
    CofDate DATE NULL,
    CertNo VARCHAR(50) NULL,
    TestStation VARCHAR(100) NULL,
    Cost DECIMAL(18,2) NULL,
    Remarks VARCHAR(255) NULL,
    CapturedDate DATETIME NULL,
    UserCode VARCHAR(20) NULL,
    ScanAutoNo INT NULL
);
CREATE TABLE IF NOT EXISTS inductions (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    DESCRIPTION VARCHAR(100) NULL,
    SUSPENDED VARCHAR(1) NULL DEFAULT 'N'
);
CREATE TABLE IF NOT EXISTS vehicleinductions (
    autono INT AUTO_INCREMENT PRIMARY KEY,
    REGISTRATIONNO VARCHAR(20) NULL,
    FLEETNO VARCHAR(20) NULL,
    DSICNO INT NULL,
    INDUCTIONDATE DATE NULL,
    EXPDATE DATE NULL,
    APPROVED VARCHAR(1) NULL,
    Completed VARCHAR(1) NULL,
    CRNAME VARCHAR(20) NULL
);
CREATE TABLE IF NOT EXISTS dailychecklist (
    CLNUMBER VARCHAR(50) NULL,
    REGNO VARCHAR(20) NULL,
    CLDATE DATE NULL,
    CAPTUREDATE DATETIME NULL,
    USERCODE VARCHAR(20) NULL,
    EmployeeCode VARCHAR(20) NULL,
    CLSCANED VARCHAR(1) NULL DEFAULT 'N',
    SCANEDDATE DATETIME NULL,
    NOTES VARCHAR(255) NULL,
    UNIQUE KEY (REGNO, CLDATE)
);
CREATE TABLE IF NOT EXISTS registrationtracking (
    CurrentReg VARCHAR(20) NULL,
    VType VARCHAR(10) NULL,
    DateChanged DATETIME NULL
);
CREATE TABLE IF NOT EXISTS fleetnotracking (
    CurrentFleetNo VARCHAR(20) NULL,
    CurrentReg VARCHAR(20) NULL,
    VType VARCHAR(10) NULL,
    DateChanged DATETIME NULL
);
CREATE TABLE IF NOT EXISTS scancsvehicles (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    REGNO VARCHAR(20) NULL,
    LINKNO INT NULL,
    SCANTYPE INT NULL,
    SCANDATE DATETIME NULL,
    FILENAME LONGBLOB NULL,
    FILEDISPLAYNAME VARCHAR(255) NULL
);
CREATE TABLE IF NOT EXISTS vehmaster (
    REGNO VARCHAR(20) NOT NULL PRIMARY KEY,
    FLEETNUMBER VARCHAR(20) NULL,
    TRACKERSREGNO VARCHAR(20) NULL,
    SERVICETYPE VARCHAR(50) NULL,
    KILOSSERVICE INT NULL,
    DATESERVICE DATETIME NULL,
    SERVICEDATE DATETIME NULL,
    SERVICEKILOS INT NULL,
    JOBCARDNO VARCHAR(50) NULL,
    INPROGRESS VARCHAR(1) NULL
);
CREATE TABLE IF NOT EXISTS vehservicehistory (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    REGNO VARCHAR(50) NULL,
    DATESERVICE DATETIME NULL,
    KILOSSERVICE INT NULL,
    SERVICETYPE INT NULL,
    SERVICEDATE DATETIME NULL,
    SERVICEKILOS INT NULL,
    JOBCARDNO INT NULL,
    INPROGRESS VARCHAR(1) NULL DEFAULT 'N',
    COMPLETED VARCHAR(1) NULL DEFAULT 'Y'
);
CREATE TABLE IF NOT EXISTS vehicle_axle_configs (
    AutoNo INT AUTO_INCREMENT PRIMARY KEY,
    RegNo VARCHAR(20) NULL,
    AxleNo INT NULL,
    GrossAxleMass DECIMAL(18,2) NULL,
    MaxMass DECIMAL(18,2) NULL,
    Description VARCHAR(100) NULL,
    CreatedAt DATETIME NULL DEFAULT CURRENT_TIMESTAMP,
    UpdatedAt DATETIME NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE TABLE IF NOT EXISTS truckinfoinstallments (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    RegNo VARCHAR(50) NOT NULL,
    InstallmentDate DATE NOT NULL,
    Installmentamount DECIMAL(18,2) NOT NULL DEFAULT 0.00,
    finperiodclosed VARCHAR(10) NULL DEFAULT 'N',
    finjournaldone VARCHAR(10) NULL DEFAULT 'N',
    finjournalno VARCHAR(50) NULL DEFAULT '',
    interestrate DECIMAL(8,2) NULL DEFAULT 0.00,
    capitalamount DECIMAL(18,2) NULL DEFAULT 0.00,
    interestamount DECIMAL(18,2) NULL DEFAULT 0.00,
    remarks VARCHAR(255) NULL DEFAULT '',
    CreatedAt DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    UpdatedAt DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE TABLE IF NOT EXISTS traileraaxlemass (
    regno VARCHAR(20) NULL,
    unitaxelconfig INT NULL
);
CREATE TABLE IF NOT EXISTS unitconfig (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    DESCRIPTION VARCHAR(100) NULL,
    TYPE INT NULL,
    GCM DECIMAL(18,2) NULL,
    AXLENO INT NULL,
    axles INT NULL,
    PICTURE LONGBLOB NULL
);
CREATE TABLE IF NOT EXISTS unitaxleconfig (
    autono INT AUTO_INCREMENT PRIMARY KEY,
    UNITCONFIG INT NULL,
    AXLENO INT NULL,
    axlemass DECIMAL(18,2) NULL
);
CREATE TABLE IF NOT EXISTS axleinformation (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    DESCRIPTION VARCHAR(100) NULL,
    MAXLOAD DECIMAL(18,2) NULL,
    SUSPENDED VARCHAR(1) NULL DEFAULT 'N'
);
CREATE TABLE IF NOT EXISTS combinationconfig (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    TRUCKUNIT INT NULL,
    LEGALGCM DECIMAL(18,2) NULL
);
CREATE TABLE IF NOT EXISTS combinationtrailerconfig (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    COMCONFIGNO INT NULL,
    TRAILERTYPE INT NULL
);
CREATE TABLE IF NOT EXISTS costgroupsdetail (
    costgroupmo INT NOT NULL,
    fleettype INT NOT NULL,
    valuetype INT NOT NULL,
    systemtype INT NOT NULL,
    glcode VARCHAR(50) NULL,
    PRIMARY KEY (costgroupmo, fleettype, valuetype, systemtype)
);
CREATE TABLE IF NOT EXISTS fleettypes (
    autono INT AUTO_INCREMENT PRIMARY KEY,
    description VARCHAR(100) NULL
);
CREATE TABLE IF NOT EXISTS valuetypes (
    autono INT AUTO_INCREMENT PRIMARY KEY,
    description VARCHAR(100) NULL
);
CREATE TABLE IF NOT EXISTS fueltypes (
    fueltype INT NOT NULL PRIMARY KEY,
    fueltypename VARCHAR(50) NULL
);
CREATE TABLE IF NOT EXISTS asset_makes (
    id INT AUTO_INCREMENT PRIMARY KEY,
    name VARCHAR(100) NULL,
    code VARCHAR(20) NULL,
    suspended VARCHAR(1) NULL DEFAULT 'N',
    created_at DATETIME NULL DEFAULT CURRENT_TIMESTAMP
);
CREATE TABLE IF NOT EXISTS asset_models (
    id INT AUTO_INCREMENT PRIMARY KEY,
    make_id INT NULL,
    name VARCHAR(100) NULL,
    code VARCHAR(20) NULL,
    category_code INT NULL,
    suspended VARCHAR(1) NULL DEFAULT 'N',
    created_at DATETIME NULL DEFAULT CURRENT_TIMESTAMP
);
CREATE TABLE IF NOT EXISTS driverinfo (
    CODE VARCHAR(20) NOT NULL PRIMARY KEY,
    DRIVERNAME VARCHAR(100) NULL,
    CELLNO VARCHAR(30) NULL,
    PASSPORTNO VARCHAR(50) NULL,
    SUSPENDED VARCHAR(1) NULL DEFAULT 'N'
);
-- Asset transactions.
CREATE TABLE IF NOT EXISTS asset_financial_journals (
    AutoNo INT AUTO_INCREMENT PRIMARY KEY,
    JournalNo VARCHAR(50) NULL,
    JournalDate DATE NULL,
    Period INT NULL,
    FinancialYear INT NULL,
    RegNo VARCHAR(20) NULL,
    FleetNo VARCHAR(20) NULL,
    AssetType VARCHAR(10) NULL,
    Reference VARCHAR(100) NULL,
    Description VARCHAR(255) NULL,
    JournalType VARCHAR(30) NULL,
    TotalDebit DECIMAL(18,2) NULL DEFAULT 0,
    TotalCredit DECIMAL(18,2) NULL DEFAULT 0,
    Status VARCHAR(20) NULL,
    PostedBy VARCHAR(50) NULL,
    PostedDate DATETIME NULL,
    CreatedBy VARCHAR(50) NULL,
    CreatedAt DATETIME NULL DEFAULT CURRENT_TIMESTAMP
);
CREATE TABLE IF NOT EXISTS asset_financial_journal_lines (
    AutoNo INT AUTO_INCREMENT PRIMARY KEY,
    JournalId INT NULL,
    LineNo INT NULL,
    RegNo VARCHAR(20) NULL,
    GlAccount VARCHAR(50) NULL,
    GlDescription VARCHAR(100) NULL,
    CostCentre VARCHAR(50) NULL,
    Debit DECIMAL(18,2) NULL DEFAULT 0,
    Credit DECIMAL(18,2) NULL DEFAULT 0,
    Description VARCHAR(255) NULL,
    TxType VARCHAR(30) NULL
);
CREATE TABLE IF NOT EXISTS asset_shift_changes (
    AutoNo INT AUTO_INCREMENT PRIMARY KEY,
    ShiftDate DATE NULL,
    ShiftTime TIME NULL,
    ShiftType VARCHAR(50) NULL,
    RegNo VARCHAR(20) NULL,
    FleetNo VARCHAR(20) NULL,
    AssetType VARCHAR(10) NULL,
    OffgoingDriverCode VARCHAR(20) NULL,
    OffgoingDriverName VARCHAR(100) NULL,
    IncomingDriverCode VARCHAR(20) NULL,
    IncomingDriverName VARCHAR(100) NULL,
    StartKm INT NULL,
    EndKm INT NULL,
    DistanceKm INT NULL,
    FuelLevel VARCHAR(20) NULL,
    FuelLitres DECIMAL(18,2) NULL,
    ConditionChecklist TEXT NULL,
    DefectsReported TEXT NULL,
    Notes TEXT NULL,
    Status VARCHAR(20) NULL,
    SupervisorCode VARCHAR(20) NULL,
    CapturedBy VARCHAR(50) NULL,
    CreatedAt DATETIME NULL DEFAULT CURRENT_TIMESTAMP
);
-- Mobile tracking.
CREATE TABLE IF NOT EXISTS mobile_geofences (
    id INT AUTO_INCREMENT PRIMARY KEY,
    zone_code VARCHAR(30) NULL,
    zone_name VARCHAR(100) NULL,
    zone_type VARCHAR(30) NULL,
    latitude DECIMAL(10,7) NULL,
    longitude DECIMAL(10,7) NULL,
    radius_meters INT NULL,
    speed_limit_kmh INT NULL,
    max_dwell_minutes INT NULL,
    is_active TINYINT NULL DEFAULT 1,
    notes VARCHAR(255) NULL,
    polygon_coords TEXT NULL
);
CREATE TABLE IF NOT EXISTS mobile_tracking_settings (
    id INT NOT NULL PRIMARY KEY,
    ping_interval_moving_seconds INT NULL,
    ping_interval_stopped_seconds INT NULL,
    speed_threshold_moving_kmh DECIMAL(10,2) NULL,
    speeding_alert_kmh DECIMAL(10,2) NULL,
    require_controller_approval TINYINT NULL,
    track_only_active_trips TINYINT NULL,
    updated_by VARCHAR(50) NULL
);
CREATE TABLE IF NOT EXISTS mobile_shift_pause_requests (
    id INT AUTO_INCREMENT PRIMARY KEY,
    load_con_no INT NULL,
    reg_no VARCHAR(20) NULL,
    driver_user_code VARCHAR(50) NULL,
    driver_name VARCHAR(100) NULL,
    controller_user_code VARCHAR(50) NULL,
    reason VARCHAR(255) NULL,
    notes VARCHAR(255) NULL,
    latitude DECIMAL(10,7) NULL,
    longitude DECIMAL(10,7) NULL,
    location_name VARCHAR(255) NULL,
    status VARCHAR(20) NULL,
    requested_at DATETIME NULL DEFAULT CURRENT_TIMESTAMP,
    reviewed_by VARCHAR(50) NULL,
    reviewed_at DATETIME NULL,
    reviewer_notes VARCHAR(255) NULL,
    resumed_at DATETIME NULL
);
CREATE TABLE IF NOT EXISTS truck_telemetry (
    id INT AUTO_INCREMENT PRIMARY KEY,
    load_con_no INT NULL,
    reg_no VARCHAR(20) NULL,
    fleet_no VARCHAR(20) NULL,
    driver_user_code VARCHAR(50) NULL,
    driver_name VARCHAR(100) NULL,
    latitude DECIMAL(10,7) NULL,
    longitude DECIMAL(10,7) NULL,
    speed_kmh DECIMAL(10,2) NULL,
    heading DECIMAL(10,2) NULL,
    accuracy_meters DECIMAL(10,2) NULL,
    activity_type VARCHAR(30) NULL,
    current_zone_code VARCHAR(30) NULL,
    current_zone_name VARCHAR(100) NULL,
    status_label VARCHAR(255) NULL,
    recorded_at DATETIME NULL
);
CREATE TABLE IF NOT EXISTS cities (
    CITYNO INT AUTO_INCREMENT PRIMARY KEY,
    CITYNAME VARCHAR(100) NULL
);
-- Tables that other areas' sections create too: their keys here, their columns in part 2.
ALTER TABLE truckinfo
    ADD COLUMN IF NOT EXISTS REGISTRATIONO VARCHAR(20);
ALTER TABLE trailerainfo
    ADD COLUMN IF NOT EXISTS REGISTRATIONNO VARCHAR(20);
ALTER TABLE sites
    ADD COLUMN IF NOT EXISTS CODE INT;
ALTER TABLE subgeneralinfo
    ADD COLUMN IF NOT EXISTS CRNUMBER VARCHAR(20);
ALTER TABLE workemail
    ADD COLUMN IF NOT EXISTS SLNCODE VARCHAR(20);
ALTER TABLE vehgroups
    ADD COLUMN IF NOT EXISTS CODE INT;
ALTER TABLE vehcategories
    ADD COLUMN IF NOT EXISTS CODE INT;
ALTER TABLE costgroups
    ADD COLUMN IF NOT EXISTS CODE INT;
ALTER TABLE glaccounts
    ADD COLUMN IF NOT EXISTS GLCODE VARCHAR(50) NOT NULL;
ALTER TABLE companyinfo
    ADD COLUMN IF NOT EXISTS COMPANYNAME VARCHAR(100) NULL;
ALTER TABLE servicetype
    ADD COLUMN IF NOT EXISTS AUTONO INT;
ALTER TABLE systemtypes
    ADD COLUMN IF NOT EXISTS SYSTEMNO INT NOT NULL;
CREATE TABLE IF NOT EXISTS drivers (DRIVERNO VARCHAR(20) PRIMARY KEY);
CREATE TABLE IF NOT EXISTS dieseltrans (ODERNO INT AUTO_INCREMENT PRIMARY KEY);
CREATE TABLE IF NOT EXISTS budgets_ownfleet (autono INT AUTO_INCREMENT PRIMARY KEY);
-- end area: assets-fleet

-- area: non-conformance
-- Accident/incident (A/I) register: the register, its per-month number counter, its six narrative
-- sections, its child lists and its lookups.
CREATE TABLE IF NOT EXISTS ainumber (
    MONTHNO INT NOT NULL,
    YEARNO INT NOT NULL,
    NUMBER INT NULL DEFAULT 0,
    PRIMARY KEY (MONTHNO, YEARNO)
);

CREATE TABLE IF NOT EXISTS airegister (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    NCRNO VARCHAR(20) NULL,
    TITLE VARCHAR(100) NULL,
    AIDATE DATE NULL,
    AITIME TIME NULL,
    CLOSEDOFF VARCHAR(1) NULL DEFAULT 'N',
    CODATE DATE NULL,
    PLACE VARCHAR(100) NULL,
    CASENO VARCHAR(50) NULL,
    OBARNO VARCHAR(50) NULL,
    POLICESTATION VARCHAR(100) NULL,
    POLICECONTRACT VARCHAR(100) NULL,
    POLICEOFFICER VARCHAR(100) NULL,
    INSURANCENO VARCHAR(50) NULL,
    INSURANCEDATE DATE NULL,
    DEBCODE VARCHAR(20) NULL,
    DEBCONTACT VARCHAR(100) NULL,
    DEBTEL VARCHAR(50) NULL,
    DEBNCR VARCHAR(50) NULL,
    DEBDATE DATE NULL,
    AITYPE INT NULL DEFAULT 0,
    AICAUSETYPE INT NULL,
    INVOFFICER VARCHAR(100) NULL,
    INVOFFICERCAP VARCHAR(100) NULL,
    INVOFFICERDATE DATE NULL,
    AUTHCONTACT VARCHAR(100) NULL,
    AUTHCONTACTCAP VARCHAR(100) NULL,
    AUTHCONTACTDATE DATE NULL,
    SITENO INT NULL DEFAULT 0,
    PROVINCENO INT NULL DEFAULT 0,
    CITYNO INT NULL DEFAULT 0,
    NCRINCIDENT VARCHAR(1) NULL DEFAULT 'N',
    NCRACCIDENT VARCHAR(1) NULL DEFAULT 'N',
    NCRNCR VARCHAR(1) NULL DEFAULT 'N',
    INVOFFICERSIGN VARCHAR(1) NULL DEFAULT 'N',
    AUTHCONTACTSIGN VARCHAR(1) NULL DEFAULT 'N',
    TOBEREVIEWED VARCHAR(1) NULL DEFAULT 'N',
    TOBEREVIEDEDDATE DATE NULL,
    REVEIWED VARCHAR(1) NULL DEFAULT 'N',
    REVIEWEDDATE DATE NULL,
    REVEIWEDUSER VARCHAR(50) NULL,
    REVEIWENONCOM VARCHAR(1) NULL DEFAULT 'N',
    TONCR VARCHAR(20) NULL,
    NONCOMCOMPLETED VARCHAR(1) NULL DEFAULT 'N',
    ACTIONSCOMPLETED VARCHAR(1) NULL DEFAULT 'N',
    CORRECTCOMPLETED VARCHAR(1) NULL DEFAULT 'N',
    CAUSECOMPLETED VARCHAR(1) NULL DEFAULT 'N',
    RISKCOMPLETED VARCHAR(1) NULL DEFAULT 'N',
    INSURANCECOMPLETED VARCHAR(1) NULL DEFAULT 'N',
    NCRCOMPLETED VARCHAR(1) NULL DEFAULT 'N',
    INSURANCECOMDATE DATE NULL,
    NCRCOMDATE DATE NULL,
    INSURANCE VARCHAR(1) NULL DEFAULT 'N',
    COMMENTS TEXT NULL
);

CREATE TABLE IF NOT EXISTS airegisterfrom (
    FROMNCR INT NOT NULL,
    TONCR INT NOT NULL
);

CREATE TABLE IF NOT EXISTS ainoncom (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    AINO INT NOT NULL,
    DESCRIPTION BLOB NULL,
    NONCOMDATE DATE NULL,
    COMPLETED VARCHAR(1) NULL DEFAULT 'N'
);

CREATE TABLE IF NOT EXISTS aicause (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    AINO INT NOT NULL,
    DESCRIPTION BLOB NULL,
    CAUSEDATE DATE NULL,
    COMPLETED VARCHAR(1) NULL DEFAULT 'N'
);

CREATE TABLE IF NOT EXISTS airisk (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    AINO INT NOT NULL,
    DESCRIPTION BLOB NULL,
    RISKDATE DATE NULL,
    COMPLETED VARCHAR(1) NULL DEFAULT 'N'
);

CREATE TABLE IF NOT EXISTS aiactions (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    AINO INT NOT NULL,
    DESCRIPTION BLOB NULL,
    ACTDATE DATE NULL,
    COMPLETED VARCHAR(1) NULL DEFAULT 'N'
);

CREATE TABLE IF NOT EXISTS aicorrect (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    AINO INT NOT NULL,
    DESCRIPTION BLOB NULL,
    CORDATE DATE NULL,
    COMPLETED VARCHAR(1) NULL DEFAULT 'N'
);

CREATE TABLE IF NOT EXISTS aireview (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    AINO INT NOT NULL,
    DESCRIPTION BLOB NULL,
    REVIEWDATE DATE NULL,
    COMPLETED VARCHAR(1) NULL DEFAULT 'N',
    USERCODE VARCHAR(50) NULL
);

CREATE TABLE IF NOT EXISTS aivehicles (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    AINO INT NOT NULL,
    TRUCKREG VARCHAR(20) NULL,
    TRUCKCOFDATE DATE NULL,
    TRUCKFLEETNO VARCHAR(20) NULL,
    SUBCODE VARCHAR(20) NULL
);

CREATE TABLE IF NOT EXISTS aitrailers (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    AINO INT NOT NULL,
    TRUCKNO INT NULL,
    TRAILERREGNO VARCHAR(20) NULL,
    TRAILERFLEETNO VARCHAR(20) NULL,
    TRAILERCOFDATE DATE NULL,
    POSNO INT NULL
);

CREATE TABLE IF NOT EXISTS aiemployees (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    AINO INT NOT NULL,
    SUBCODE VARCHAR(20) NULL,
    DRIVERNO VARCHAR(20) NULL,
    DRIVERLIC VARCHAR(50) NULL,
    DRIVERLICDATE DATE NULL,
    DRIVERPDPDATE DATE NULL,
    DRIVERPASSPORT VARCHAR(50) NULL,
    DRIVERPASSPORTDATE DATE NULL,
    DRIVERWORKSPERMIT VARCHAR(50) NULL,
    DRIVERWORKSPERMITDATE DATE NULL,
    DRIVERLICCODE VARCHAR(20) NULL,
    DRIVERAGE DECIMAL(5,1) NULL,
    DRIVERMEDICALDATE DATE NULL,
    DRIVERINDUCTIONDATE DATE NULL,
    DRIVERID VARCHAR(50) NULL
);

CREATE TABLE IF NOT EXISTS aicompanies (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    AINO INT NOT NULL,
    SUBCODE VARCHAR(20) NULL,
    SUBCONTACT VARCHAR(100) NULL,
    SUBTEL VARCHAR(50) NULL,
    SUBDATE DATE NULL,
    SUBPRINCIPLE VARCHAR(1) NULL DEFAULT 'N'
);

CREATE TABLE IF NOT EXISTS ai3party (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    AINO INT NOT NULL,
    TITLE VARCHAR(100) NULL,
    INFO BLOB NULL
);

CREATE TABLE IF NOT EXISTS aiinjtypes (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    DESCRIPTION VARCHAR(100) NULL
);

CREATE TABLE IF NOT EXISTS aiinjuries (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    AINO INT NOT NULL,
    INJTYPE INT NULL,
    INCOUNT INT NULL
);

CREATE TABLE IF NOT EXISTS aicosttypes (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    DESCRIPTION VARCHAR(100) NULL
);

CREATE TABLE IF NOT EXISTS aicosts (
    AUTOINC INT AUTO_INCREMENT PRIMARY KEY,
    AINO INT NOT NULL,
    COSTTYPE INT NULL,
    DESCRIPTION VARCHAR(255) NULL,
    AMOUNTEXCL DECIMAL(18,2) NULL DEFAULT 0,
    AMOUNTVAT DECIMAL(18,2) NULL DEFAULT 0,
    AMOUNTINCL DECIMAL(18,2) NULL DEFAULT 0,
    QUOTENO VARCHAR(50) NULL,
    ORDERNO VARCHAR(50) NULL,
    ORDERCONFIRM VARCHAR(1) NULL DEFAULT 'N',
    INVOICENO VARCHAR(50) NULL,
    ORDERSCANNED VARCHAR(1) NULL DEFAULT 'N',
    INVOICEDSCANNED VARCHAR(1) NULL DEFAULT 'N',
    REGNO VARCHAR(20) NULL,
    EMPNO VARCHAR(20) NULL,
    SUBCODE VARCHAR(20) NULL,
    TRAILERREG VARCHAR(20) NULL
);

CREATE TABLE IF NOT EXISTS aicostfiles (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    AICOSTNO INT NOT NULL,
    FILETYPE INT NULL,
    FILENAME LONGBLOB NULL,
    FILEDISPLAYNAME VARCHAR(30) NULL,
    SCANDATE DATE NULL
);

CREATE TABLE IF NOT EXISTS aiassessor (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    AINUMBER INT NOT NULL,
    REASON VARCHAR(255) NULL,
    BILLED VARCHAR(1) NULL DEFAULT 'N',
    INVOICENO VARCHAR(50) NULL,
    INVOICEDATE DATE NULL,
    AMOUNTEXCL DECIMAL(18,2) NULL DEFAULT 0,
    AMOUNTVAT DECIMAL(18,2) NULL DEFAULT 0,
    AMOUNTINCL DECIMAL(18,2) NULL DEFAULT 0,
    ORDERNO VARCHAR(50) NULL,
    QUOTENO VARCHAR(50) NULL,
    QUOTEAMOUNT DECIMAL(18,2) NULL DEFAULT 0,
    ORDERAMOUNT DECIMAL(18,2) NULL DEFAULT 0,
    ASSESSORCODE VARCHAR(20) NULL
);

CREATE TABLE IF NOT EXISTS aiassessorfiles (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    AIASSESSORNO INT NOT NULL,
    FILETYPE INT NULL,
    FILENAME LONGBLOB NULL,
    FILEDISPLAYNAME VARCHAR(30) NULL,
    SCANDATE DATE NULL
);

CREATE TABLE IF NOT EXISTS aiteam (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    AINO INT NOT NULL,
    NAME VARCHAR(100) NULL,
    TITLE VARCHAR(100) NULL
);

CREATE TABLE IF NOT EXISTS aiannexures (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    AINO INT NOT NULL,
    TITLESHORT VARCHAR(20) NULL,
    TITLENAME VARCHAR(100) NULL,
    SORTORDER INT NULL,
    TYPESELECT INT NULL
);

CREATE TABLE IF NOT EXISTS aiannexuresadd (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    AIANNEXURESNO INT NOT NULL,
    TITLE VARCHAR(100) NULL,
    FILEEXT VARCHAR(10) NULL,
    FILENAME VARCHAR(255) NULL,
    DRIVERNO VARCHAR(20) NULL,
    DRIVERSECTION INT NULL,
    REGNO VARCHAR(20) NULL,
    VEHICLESECTION INT NULL,
    FILESECTION INT NULL
);

CREATE TABLE IF NOT EXISTS aitypes (
    `NO` INT AUTO_INCREMENT PRIMARY KEY,
    `NAME` VARCHAR(100) NULL
);

CREATE TABLE IF NOT EXISTS aiprovince (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    DESCRIPTION VARCHAR(100) NULL
);

CREATE TABLE IF NOT EXISTS aicity (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    DESCRIPTION VARCHAR(100) NULL
);

-- Company master list the register reads that no other area creates.
CREATE TABLE IF NOT EXISTS assessor (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    COMPANYNAME VARCHAR(100) NULL,
    TELNO VARCHAR(50) NULL,
    CONTACTPERSONE VARCHAR(100) NULL,
    SUSPENDED VARCHAR(1) NULL DEFAULT 'N'
);
-- end area: non-conformance

-- area: intercompany-intake
-- Partner companies (other company databases of this backend, reached by database or by their
-- token API) and the pairing tokens this company hands out; the diesel depot price list and the
-- per-subcontractor depot prices that intake orders are priced from; the external API
-- credentials a partner code may also resolve to.
CREATE TABLE IF NOT EXISTS intercompany_partners (
    id INT AUTO_INCREMENT PRIMARY KEY,
    partner_name VARCHAR(150) NOT NULL,
    partner_role VARCHAR(50) NOT NULL DEFAULT 'SISTER_COMPANY',
    client_code VARCHAR(50) NULL,
    supplier_code VARCHAR(50) NULL,
    washbay_supplier_code VARCHAR(50) NULL,
    connection_mode VARCHAR(50) NOT NULL DEFAULT 'TOKEN_API',
    target_database VARCHAR(100) NULL,
    server_host VARCHAR(150) NULL,
    server_port INT NULL DEFAULT 3306,
    server_user VARCHAR(100) NULL,
    server_password VARCHAR(255) NULL,
    api_url VARCHAR(255) NULL,
    api_key VARCHAR(255) NULL,
    api_secret VARCHAR(255) NULL,
    auto_create_orders CHAR(1) DEFAULT 'Y',
    auto_dispatch_loads CHAR(1) DEFAULT 'Y',
    is_active CHAR(1) DEFAULT 'Y'
);

CREATE TABLE IF NOT EXISTS intercompany_tokens (
    id INT AUTO_INCREMENT PRIMARY KEY,
    token_label VARCHAR(150) NULL,
    token_value VARCHAR(255) NOT NULL,
    partner_company VARCHAR(150) NULL,
    supplier_code VARCHAR(50) NULL,
    client_code VARCHAR(50) NULL,
    scope VARCHAR(255) NOT NULL DEFAULT 'loads,diesel,washbays',
    is_active VARCHAR(5) NOT NULL DEFAULT 'Y',
    expires_at DATETIME NULL,
    last_used_at DATETIME NULL
);

CREATE TABLE IF NOT EXISTS external_api_credentials (
    id INT AUTO_INCREMENT PRIMARY KEY,
    sub_code VARCHAR(50) NULL,
    client_name VARCHAR(150) NULL,
    api_key VARCHAR(255) NULL,
    api_secret_raw VARCHAR(255) NULL,
    is_active CHAR(1) NULL DEFAULT 'Y'
);

CREATE TABLE IF NOT EXISTS depot_price_list (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    DEPOTCODE INT NULL,
    FROMDATE DATE NULL,
    TODATE DATE NULL,
    COSTPRICE DECIMAL(18,4) NULL DEFAULT 0,
    STDPRICE DECIMAL(18,4) NULL DEFAULT 0,
    DEDSUBPRICE DECIMAL(18,4) NULL DEFAULT 0,
    SPECIALPRICE DECIMAL(18,4) NULL DEFAULT 0,
    fueltype INT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS subsdepotprice (
    autono INT AUTO_INCREMENT PRIMARY KEY,
    crnumber VARCHAR(20) NULL,
    depotcode INT NULL,
    pricetype INT NULL DEFAULT 1,
    customprice DECIMAL(18,4) NULL DEFAULT 0
);

-- end area: intercompany-intake

-- area: intercompany-api
-- Fuel depots of a supplier company (kept in step by the partner sync) with their prices, as the
-- intercompany API lists them to partners.
CREATE TABLE IF NOT EXISTS st_depots (
    autono INT NOT NULL DEFAULT 0,
    depotname VARCHAR(50) NULL,
    suppliercode VARCHAR(25) NOT NULL DEFAULT '',
    DepotCode INT NULL,
    DepotTel VARCHAR(50) NULL,
    DepotEmail VARCHAR(100) NULL,
    StdPrice DECIMAL(18,4) NULL DEFAULT 0,
    CostPrice DECIMAL(18,4) NULL DEFAULT 0,
    PRIMARY KEY (autono, suppliercode)
);
-- end area: intercompany-api

-- area: diesel
-- Documents waiting for, or back from, the AI extraction (DocumentIngestionWorker) and their verification.
CREATE TABLE IF NOT EXISTS document_ingestion_queue (
    id BIGINT AUTO_INCREMENT PRIMARY KEY,
    source VARCHAR(50) NULL,
    subcode VARCHAR(20) NULL,
    loadconno INT NULL,
    document_type VARCHAR(50) NULL,
    original_filename VARCHAR(255) NULL,
    raw_file_path VARCHAR(500) NULL,
    status VARCHAR(30) NULL,
    loadingst DATETIME NULL,
    loadinget DATETIME NULL,
    offloadingst DATETIME NULL,
    offloadinget DATETIME NULL,
    load_gross_mass DECIMAL(18,3) NULL,
    load_tare_mass DECIMAL(18,3) NULL,
    load_net_mass DECIMAL(18,3) NULL,
    off_gross_mass DECIMAL(18,3) NULL,
    off_tare_mass DECIMAL(18,3) NULL,
    off_net_mass DECIMAL(18,3) NULL,
    calculated_invoice_mass DECIMAL(18,3) NULL,
    ticket_no VARCHAR(100) NULL,
    pod_no VARCHAR(100) NULL,
    docket_no VARCHAR(100) NULL,
    sub_invoice_no VARCHAR(100) NULL,
    sub_invoice_date DATETIME NULL,
    sub_invoice_rate DECIMAL(18,2) NULL,
    sub_invoice_tons DECIMAL(18,3) NULL,
    sub_invoice_subtotal DECIMAL(18,2) NULL,
    sub_invoice_vat DECIMAL(18,2) NULL,
    sub_invoice_total DECIMAL(18,2) NULL,
    confidence_score DECIMAL(5,2) NULL,
    ai_extracted_json TEXT NULL,
    rejection_reason TEXT NULL,
    verified_by VARCHAR(100) NULL,
    verified_at DATETIME NULL,
    created_at DATETIME NULL DEFAULT CURRENT_TIMESTAMP
);

-- Loads and diesel statement reconciliation (LoadsDieselReconciliationController).
CREATE TABLE IF NOT EXISTS clidata (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    TMBCONNO INT NULL,
    tmbLoadDate DATETIME NULL,
    LOADREF VARCHAR(100) NULL,
    DebCode VARCHAR(20) NULL,
    CRNUMBER VARCHAR(20) NULL,
    TMBINVOICE VARCHAR(50) NULL,
    TMBSALEVLAEX DECIMAL(18,2) NULL,
    TMBVATAMOUNT DECIMAL(18,2) NULL,
    TMBSALEVLAINC DECIMAL(18,2) NULL,
    TMBRETURN VARCHAR(20) NULL,
    TMBTOTTMS DECIMAL(18,3) NULL
);

CREATE TABLE IF NOT EXISTS subconhaulierdata (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    TMBCONNO INT NULL,
    tmbLoadDate DATETIME NULL,
    LOADREF VARCHAR(100) NULL,
    DebCode VARCHAR(20) NULL,
    CRNUMBER VARCHAR(20) NULL,
    TMBINVOICE VARCHAR(50) NULL,
    SCRAmountExc DECIMAL(18,2) NULL,
    SCRTotVatAmount DECIMAL(18,2) NULL,
    SCRAmountInc DECIMAL(18,2) NULL,
    SCRreturn VARCHAR(20) NULL,
    SCRTonnages DECIMAL(18,3) NULL
);

CREATE TABLE IF NOT EXISTS creditnote (
    AutoNo INT AUTO_INCREMENT PRIMARY KEY,
    CnDate DATETIME NULL,
    ConNumber INT NULL,
    DebCode VARCHAR(20) NULL,
    SubCrNumber VARCHAR(20) NULL,
    OriginalInvoiceNo VARCHAR(50) NULL,
    OriginalInvDate DATETIME NULL,
    AmountExcl DECIMAL(18,2) NULL,
    AmountIncl DECIMAL(18,2) NULL
);

CREATE TABLE IF NOT EXISTS Fifo (
    AutoNo INT AUTO_INCREMENT PRIMARY KEY,
    EntityType VARCHAR(20) NULL,
    EntityCode VARCHAR(20) NULL,
    TransNo INT NULL,
    InvoiceSalesSettDate DATETIME NULL,
    PaymentAmount DECIMAL(18,2) NULL,
    TotalSalesAmount DECIMAL(18,2) NULL
);

CREATE TABLE IF NOT EXISTS payments (
    AutoNo INT AUTO_INCREMENT PRIMARY KEY,
    DEBCODE VARCHAR(20) NULL,
    ReceiptReferenceNo VARCHAR(50) NULL,
    paymd DATETIME NULL,
    amount DECIMAL(18,2) NULL,
    noOfInvoices INT NULL
);

CREATE TABLE IF NOT EXISTS dieselconsumption (
    ID INT AUTO_INCREMENT PRIMARY KEY,
    TransactionNo VARCHAR(50) NULL,
    DTADATE DATETIME NULL,
    RegistrationNo VARCHAR(20) NULL,
    CRNUMBER VARCHAR(20) NULL,
    IDCODE VARCHAR(20) NULL,
    VQUANTITY DECIMAL(18,2) NULL,
    DSETTLQTY DECIMAL(18,2) NULL,
    collecteddieselcost DECIMAL(18,2) NULL,
    loadref VARCHAR(100) NULL,
    FUELPRICE DECIMAL(18,2) NULL,
    vatrate DECIMAL(5,2) NULL,
    DEPOT VARCHAR(20) NULL,
    TransactionStatus VARCHAR(30) NULL,
    tanktoloads VARCHAR(20) NULL
);

CREATE TABLE IF NOT EXISTS fleetspecs (
    RegistrationNo VARCHAR(20) NOT NULL PRIMARY KEY,
    FleetNumber VARCHAR(20) NULL,
    VehicleReg VARCHAR(20) NULL,
    SubContractor TINYINT NULL
);

CREATE TABLE IF NOT EXISTS driversdetail (
    ID VARCHAR(20) NOT NULL PRIMARY KEY,
    drivername VARCHAR(100) NULL
);

CREATE TABLE IF NOT EXISTS suppliercreditnote (
    ID INT AUTO_INCREMENT PRIMARY KEY,
    DeliveryDate DATETIME NULL,
    debitnoteno VARCHAR(50) NULL,
    Depotcode VARCHAR(20) NULL,
    OriginalInvoiceNo VARCHAR(50) NULL,
    AmountExcl DECIMAL(18,2) NULL,
    AmountIncl DECIMAL(18,2) NULL,
    fuelprice DECIMAL(18,2) NULL
);

CREATE TABLE IF NOT EXISTS diesel_depots_payments (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    DEPOTCODE VARCHAR(20) NULL,
    SettlementReferenceNo VARCHAR(50) NULL,
    Fueldespatchedfrom DATETIME NULL,
    Amount DECIMAL(18,2) NULL
);

-- Diesel invoicing (DieselInvoicingService): processing log, and the archive of invoiced orders
-- (the archive copies the columns it shares with dieseltrans).
CREATE TABLE IF NOT EXISTS auditlogdiesel (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    TRANTYPE VARCHAR(5) NULL,
    PROCESSTYPE VARCHAR(5) NULL,
    ORDERNO INT NULL,
    PROCESSDATETIIME DATETIME NULL,
    USERCODE VARCHAR(20) NULL,
    INVNO VARCHAR(50) NULL,
    TRANSUC VARCHAR(1) NULL,
    LOG_TEXT TEXT NULL
);

CREATE TABLE IF NOT EXISTS dieseltranshist (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    ODERNO INT NULL,
    SUBCODE VARCHAR(20) NULL,
    INVOICENUMBER VARCHAR(50) NULL,
    SINVOICED VARCHAR(1) NULL,
    CRE_CODE VARCHAR(20) NULL,
    CRE_INVNO VARCHAR(50) NULL,
    CRE_DATE DATETIME NULL,
    SINVOICEAMOUNT DECIMAL(18,2) NULL
);

-- Supplier invoices held back for review (cost above the provider's price), their notices, and
-- the accounting export batches.
CREATE TABLE IF NOT EXISTS diesel_draft_invoices (
    id INT AUTO_INCREMENT PRIMARY KEY,
    orderno INT NULL,
    suppliercode VARCHAR(50) NULL,
    invoiceno VARCHAR(100) NULL,
    invoicedate DATETIME NULL,
    orderliters DECIMAL(18,2) NULL,
    orderamount DECIMAL(18,2) NULL,
    costperliter DECIMAL(18,4) NULL,
    apipriceperliter DECIMAL(18,4) NULL,
    status VARCHAR(20) NULL,
    draftreason TEXT NULL,
    createdat DATETIME NULL
);

CREATE TABLE IF NOT EXISTS draft_invoice_notifications (
    id INT AUTO_INCREMENT PRIMARY KEY,
    draftinvoiceid INT NULL,
    orderno INT NULL,
    message TEXT NULL,
    isread TINYINT NULL,
    createdat DATETIME NULL
);

CREATE TABLE IF NOT EXISTS exportbatchfile (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    BATCHNUMBER VARCHAR(20) NULL,
    BATCHDATE DATETIME NULL,
    EXPORTBYCODE VARCHAR(20) NULL,
    TRANTYPE VARCHAR(20) NULL
);

CREATE TABLE IF NOT EXISTS diesel_slips (
    id INT AUTO_INCREMENT PRIMARY KEY,
    order_no INT NULL,
    file_name VARCHAR(255) NULL,
    file_path VARCHAR(500) NULL,
    file_size BIGINT NULL,
    content_type VARCHAR(100) NULL,
    telegram_file_id VARCHAR(255) NULL,
    telegram_chat_id BIGINT NULL,
    driver_name VARCHAR(100) NULL,
    uploaded_at DATETIME NULL,
    extracted_litres DECIMAL(18,2) NULL,
    extracted_odo INT NULL,
    extracted_docket VARCHAR(100) NULL,
    extracted_depot VARCHAR(100) NULL,
    file_data LONGBLOB NULL
);

CREATE TABLE IF NOT EXISTS telegram_user_states (
    chat_id BIGINT PRIMARY KEY,
    company_db VARCHAR(100) NULL,
    state_action VARCHAR(50) NULL,
    entity_id VARCHAR(50) NULL,
    regno VARCHAR(20) NULL,
    created_at DATETIME NULL,
    expires_at DATETIME NULL
);
-- end area: diesel

-- area: fuel-tfn-pulls
CREATE TABLE IF NOT EXISTS tfnlog (
    autono INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    logdatetime DATETIME NULL, ordernumber VARCHAR(45) NULL, reference VARCHAR(45) NULL, tfndatetime DATETIME NULL,
    errormessage VARCHAR(100) NULL, requestdatetime DATETIME NULL, accountno INT NULL
);
CREATE TABLE IF NOT EXISTS tfn_completed_transactions (
    id INT AUTO_INCREMENT PRIMARY KEY,
    transaction_id VARCHAR(100) NOT NULL, customer_number VARCHAR(50) NULL, customer_reference VARCHAR(100) NULL,
    order_number VARCHAR(100) NULL, vehicle_reg VARCHAR(50) NULL, supplier_number VARCHAR(50) NULL, supplier_name VARCHAR(150) NULL,
    product_code VARCHAR(50) NULL, litres DECIMAL(18,2) NOT NULL DEFAULT 0, unit_price DECIMAL(18,4) NOT NULL DEFAULT 0,
    total_amount DECIMAL(18,2) NOT NULL DEFAULT 0, captured_date DATETIME NULL, odometer INT NULL DEFAULT 0, driver_cell VARCHAR(50) NULL,
    raw_payload TEXT NULL, created_at DATETIME DEFAULT CURRENT_TIMESTAMP,
    UNIQUE KEY uk_tfn_transaction_id (transaction_id)
);
CREATE TABLE IF NOT EXISTS fuel_provider_pull_log (
    id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    log_datetime DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP, provider_key VARCHAR(40) NOT NULL DEFAULT '', api_no INT NOT NULL DEFAULT 0,
    order_no INT NOT NULL DEFAULT 0, remote_ref VARCHAR(100) NOT NULL DEFAULT '', supplier_code VARCHAR(45) NULL, remote_status VARCHAR(40) NULL,
    fill_liters DECIMAL(12,3) NULL, unit_price DECIMAL(12,4) NULL, total_amount DECIMAL(14,2) NULL, invoice_number VARCHAR(30) NULL,
    outcome VARCHAR(30) NOT NULL DEFAULT '', message VARCHAR(500) NULL
);
CREATE TABLE IF NOT EXISTS tungstenlog (
    autono INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    logdatetime DATETIME NULL, orderno VARCHAR(45) NULL, reference VARCHAR(45) NULL, tungstendatetime DATETIME NULL,
    errormessage VARCHAR(100) NULL, requestdatetime DATETIME NULL, accountno INT NULL
);
CREATE TABLE IF NOT EXISTS autoemaildiesel (
    autono INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    invoiceno VARCHAR(30) NULL, orderno INT NULL, subcode VARCHAR(20) NULL, lasterrordate DATETIME NULL, lasterror VARCHAR(255) NULL,
    errorcount INT NULL DEFAULT 0, SentStatus VARCHAR(20) NULL, SentAt DATETIME NULL
);
-- end area: fuel-tfn-pulls

-- area: fuel-providers
-- Depot lists synced from the fuel providers' APIs, and the local Bbsoft product catalog.
CREATE TABLE IF NOT EXISTS tungstendepots (depotid INT PRIMARY KEY, depotname VARCHAR(100) NULL);
CREATE TABLE IF NOT EXISTS RPSDepots (depotid INT PRIMARY KEY, depotname VARCHAR(100) NULL);
CREATE TABLE IF NOT EXISTS tdndepots (depotid VARCHAR(50) NULL, depotname VARCHAR(100) NULL, hasStock VARCHAR(1) NULL);
CREATE TABLE IF NOT EXISTS depotflow_depots (DepotID INT PRIMARY KEY, DepotName VARCHAR(100) NULL);
CREATE TABLE IF NOT EXISTS bbsoft_products (productid INT PRIMARY KEY, product_code VARCHAR(50) NULL, product_description VARCHAR(200) NULL);
CREATE TABLE IF NOT EXISTS tffl_depots (tffl_depot_id INT PRIMARY KEY, tffl_depot_name VARCHAR(100) NULL);
-- The FuelU 2.0 catalog and pull log (FuelU2Service also creates them when missing).
CREATE TABLE IF NOT EXISTS fuelu2_depots (id VARCHAR(45) NOT NULL PRIMARY KEY, name VARCHAR(250) NULL);
CREATE TABLE IF NOT EXISTS fuelu2_products (id VARCHAR(45) NOT NULL PRIMARY KEY, number VARCHAR(45) NULL, name VARCHAR(250) NULL);
CREATE TABLE IF NOT EXISTS fuelu2_pull_log (
    id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY, log_datetime DATETIME NOT NULL, order_no INT NOT NULL,
    remote_order_id VARCHAR(45) NULL, supplier_code VARCHAR(45) NULL, order_status INT NULL,
    fill_liters DECIMAL(12,3) NULL, unit_price DECIMAL(12,4) NULL, total_amount DECIMAL(14,2) NULL,
    invoice_number VARCHAR(30) NULL, outcome VARCHAR(30) NOT NULL, message VARCHAR(500) NULL);
-- The FMS link's reply log.
CREATE TABLE IF NOT EXISTS fmslog (id BIGINT AUTO_INCREMENT PRIMARY KEY, orderno INT NULL, fmslog TEXT NULL, logdatetime DATETIME NULL);
-- end area: fuel-providers

-- area: fuel-depots
CREATE TABLE IF NOT EXISTS admindef (CODE INT, DESCRIPTION VARCHAR(100), code1 VARCHAR(20));
CREATE TABLE IF NOT EXISTS dieselregion (autono INT AUTO_INCREMENT PRIMARY KEY, region VARCHAR(100) NULL);
CREATE TABLE IF NOT EXISTS fuel_price_update_log (id INT AUTO_INCREMENT PRIMARY KEY, updatedat DATETIME NULL, updatedby VARCHAR(50) NULL, notes VARCHAR(500) NULL);
CREATE TABLE IF NOT EXISTS petroleum_sales_transactions (id INT AUTO_INCREMENT PRIMARY KEY, depot_price_id INT NULL);
-- Depot lists of the providers, synced by the depot screens.
ALTER TABLE st_depots
    ADD COLUMN IF NOT EXISTS autono INT NOT NULL,
    ADD COLUMN IF NOT EXISTS depotname VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS suppliercode VARCHAR(25) NOT NULL DEFAULT '';
CREATE TABLE IF NOT EXISTS fms_depots (autono INT NOT NULL, depotname VARCHAR(100) NULL, suppliercode VARCHAR(25) NOT NULL DEFAULT '', PRIMARY KEY (autono, suppliercode));
CREATE TABLE IF NOT EXISTS xfuels_depots (depotcode INT PRIMARY KEY, depotname VARCHAR(100) NULL);
CREATE TABLE IF NOT EXISTS tfn_depots (number INT PRIMARY KEY, name VARCHAR(150) NULL, region VARCHAR(100) NULL);
CREATE TABLE IF NOT EXISTS tfn_products (code VARCHAR(50) PRIMARY KEY, name VARCHAR(150) NULL);
-- Bulk fuel: the depot tanks, the bulk purchase orders and their per-tank deliveries.
CREATE TABLE IF NOT EXISTS dieselstock (
    DEPOTCODE INT NOT NULL, TANKNO INT NOT NULL, TANKNAME VARCHAR(50) NULL, TANKSIZE DECIMAL(18,3) NULL, SUSPENDED CHAR(1) NULL DEFAULT 'N',
    OPENINGSTOCK DECIMAL(18,3) NULL DEFAULT 0, DELIVEREDSTOCK DECIMAL(18,3) NULL DEFAULT 0, ORDEREDSTOCK DECIMAL(18,3) NULL DEFAULT 0,
    PURCHASESTOCK DECIMAL(18,3) NULL DEFAULT 0, SALESTOCK DECIMAL(18,3) NULL DEFAULT 0, OWNSTOCK DECIMAL(18,3) NULL DEFAULT 0,
    PRIMARY KEY (DEPOTCODE, TANKNO)
);
CREATE TABLE IF NOT EXISTS dieselbulkorders (
    BULKORDERNO INT AUTO_INCREMENT PRIMARY KEY, BULKPREFIX VARCHAR(3) NULL, DIESELDEPOT INT NULL, CRNUMBER VARCHAR(20) NULL,
    ORDERDATE DATE NULL, ORDERTIME TIME NULL, ORDERUSER VARCHAR(25) NULL, ORDERLITERS DECIMAL(18,3) NULL, ORDERPRICE DECIMAL(18,4) NULL,
    DATEFORDELIVERY INT NULL, REQUESTEDDELIVERYDATE DATE NULL,
    DELIVERED CHAR(1) NULL DEFAULT 'N', DELIVEREDDATE DATE NULL, DELIVEREDUSER VARCHAR(25) NULL, DELIVERYNUMBER VARCHAR(50) NULL,
    TOTALLITERSDELV DECIMAL(18,3) NULL, DELIVEREDPRICE DECIMAL(18,4) NULL,
    INVOICED CHAR(1) NULL DEFAULT 'N', INVOICEDATE DATE NULL, INVOICENUMBER VARCHAR(50) NULL, INVOICEUSER VARCHAR(25) NULL,
    TOTALLITERSINVOICED DECIMAL(18,3) NULL, INVOICEPRICE DECIMAL(18,4) NULL,
    CANCELED CHAR(1) NULL DEFAULT 'N', CANCELDATE DATE NULL, CANCELUSER VARCHAR(25) NULL, CANCELREASON VARCHAR(255) NULL,
    REMARKS VARCHAR(500) NULL
);
CREATE TABLE IF NOT EXISTS dieselbulkorderstanks (BULKDIESELORDER INT NOT NULL, TANKNO INT NOT NULL, DELIVEREDLITERS DECIMAL(18,3) NULL, INVOICEDLITERS DECIMAL(18,3) NULL, PRIMARY KEY (BULKDIESELORDER, TANKNO));
CREATE TABLE IF NOT EXISTS bulkdieselstock (ORDERNO INT NOT NULL, DEPOTCODE INT NOT NULL, TANKNO INT NOT NULL, LITERS DECIMAL(18,3) NULL, PRIMARY KEY (ORDERNO, DEPOTCODE, TANKNO));
-- end area: fuel-depots

-- area: loads
CREATE TABLE IF NOT EXISTS loadcons (
    LOADCONNO INT AUTO_INCREMENT PRIMARY KEY,
    AUTONO INT NULL,
    LOADEDDATE DATETIME NULL,
    CONTRACTNO INT NULL,
    COMMODITIESNO INT NULL,
    CINVTONS DECIMAL(18,3) NULL DEFAULT 0,
    SUBCODE VARCHAR(20) NULL,
    CANCEL VARCHAR(1) NULL DEFAULT 'N',
    REGNO VARCHAR(20) NULL,
    FLEETNO VARCHAR(20) NULL,
    DRIVER VARCHAR(20) NULL,
    DEBCODE VARCHAR(20) NULL,
    ALLOCATED VARCHAR(1) NULL DEFAULT 'N',
    ALLOCATEDDATE DATETIME NULL,
    LOADED VARCHAR(1) NULL DEFAULT 'N',
    OFFLOADED VARCHAR(1) NULL DEFAULT 'N',
    OFFLOADEDDATE DATETIME NULL,
    RECEIVED VARCHAR(1) NULL DEFAULT 'N',
    FILESCANNED VARCHAR(1) NULL DEFAULT 'N',
    COMPLETED VARCHAR(1) NULL DEFAULT 'N',
    CINVOICED VARCHAR(1) NULL DEFAULT 'N',
    CINVRATE DECIMAL(18,4) NULL DEFAULT 0,
    CINVSUBT DECIMAL(18,2) NULL DEFAULT 0,
    KILOREADING INT NULL DEFAULT 0,
    KILOOFFLOAD INT NULL DEFAULT 0,
    TOTALKILO INT NULL DEFAULT 0,
    kmstotal INT NULL DEFAULT 0,
    kms INT NULL DEFAULT 0,
    LOADCREATE DATETIME NULL,
    LOADINGST DATETIME NULL,
    LOADINGET DATETIME NULL,
    OFFLOADINGST DATETIME NULL,
    OFFLOADINGET DATETIME NULL,
    DOCKETNO VARCHAR(30) NULL,
    CORDERNO VARCHAR(30) NULL,
    CONTROLLER VARCHAR(50) NULL,
    TRAILERA VARCHAR(20) NULL,
    TRAILERB VARCHAR(20) NULL,
    LOADWAYBILL VARCHAR(30) NULL,
    OFFLOADWAYBILL VARCHAR(30) NULL,
    LOADCITYNO INT NULL,
    LOADINGNO INT NULL,
    OFFLOADCITYNO INT NULL,
    OFFLOADINGNO INT NULL,
    CINVVAT DECIMAL(18,2) NULL DEFAULT 0,
    CINVVATPERC DECIMAL(5,2) NULL,
    CINVTOTAL DECIMAL(18,2) NULL DEFAULT 0,
    SINVOICED VARCHAR(1) NULL DEFAULT 'N',
    SINVOICENO VARCHAR(30) NULL,
    SINVOICEDDATE DATE NULL,
    SINVTONS DECIMAL(18,3) NULL DEFAULT 0,
    SINVRATE DECIMAL(18,4) NULL DEFAULT 0,
    SINVSUBT DECIMAL(18,2) NULL DEFAULT 0,
    SINVVATPERC DECIMAL(5,2) NULL,
    SINVVAT DECIMAL(18,2) NULL DEFAULT 0,
    SINVTOTAL DECIMAL(18,2) NULL DEFAULT 0,
    LOADTARE DECIMAL(18,3) NULL DEFAULT 0,
    LOADGROSS DECIMAL(18,3) NULL DEFAULT 0,
    OFFTARE DECIMAL(18,3) NULL DEFAULT 0,
    OFFGROSS DECIMAL(18,3) NULL DEFAULT 0,
    LOADMASS DECIMAL(18,3) NULL DEFAULT 0,
    OFFMASS DECIMAL(18,3) NULL DEFAULT 0,
    SENDED VARCHAR(1) NULL DEFAULT 'N',
    LOADCOUNTRYNO INT NULL,
    LOADPROVINCENO INT NULL,
    OFFLOADCOUNTRYNO INT NULL,
    OFFLOADPROVINCENO INT NULL,
    INVLOADING VARCHAR(1) NULL DEFAULT 'N',
    INVOFFLOADING VARCHAR(1) NULL DEFAULT 'N',
    INVVAT VARCHAR(1) NULL DEFAULT 'N',
    MLREADY VARCHAR(1) NULL DEFAULT 'N',
    CANCELDATE DATE NULL,
    CANCELBY VARCHAR(50) NULL,
    CANCELREASON VARCHAR(255) NULL,
    RECEIVEDDATE DATE NULL,
    SCANNEDDATE DATE NULL
);

-- Loads whose subcontractor invoice came in (api/external/transport), as they stood then.
CREATE TABLE IF NOT EXISTS loadconshist (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    LOADCONNO INT NULL,
    CONTRACTNO INT NULL,
    SUBCODE VARCHAR(20) NULL,
    DEBCODE VARCHAR(20) NULL,
    REGNO VARCHAR(20) NULL,
    FLEETNO VARCHAR(20) NULL,
    LOADEDDATE DATETIME NULL,
    OFFLOADEDDATE DATETIME NULL,
    CINVOICED VARCHAR(1) NULL,
    SINVOICENO VARCHAR(30) NULL,
    SINVOICEDDATE DATE NULL,
    SINVTONS DECIMAL(18,3) NULL,
    SINVRATE DECIMAL(18,4) NULL,
    SINVSUBT DECIMAL(18,2) NULL,
    SINVVAT DECIMAL(18,2) NULL,
    SINVTOTAL DECIMAL(18,2) NULL
);

CREATE TABLE IF NOT EXISTS tolltrans (
    ORDERNO INT AUTO_INCREMENT PRIMARY KEY,
    REGNO VARCHAR(15) NULL,
    FLEETNO VARCHAR(15) NULL,
    SUBCODE VARCHAR(15) NULL,
    CRNUMBER VARCHAR(20) NULL,
    TRANDATE DATE NULL,
    TRANTIME TIME NULL,
    PROCESSDATE DATE NULL,
    INVOICED VARCHAR(1) NULL DEFAULT 'N',
    CARDNUMBER VARCHAR(40) NULL,
    BATCHNO VARCHAR(15) NULL,
    VOUCHER VARCHAR(20) NULL,
    MERCHANTNO VARCHAR(15) NULL,
    MERCHANTNAME VARCHAR(30) NULL,
    TOLLLANE VARCHAR(15) NULL,
    CLASS VARCHAR(10) NULL,
    CLASSDESCRIPTION VARCHAR(30) NULL,
    TOTALINCL DECIMAL(18,2) NULL DEFAULT 0,
    TOTALEXCL DECIMAL(18,2) NULL DEFAULT 0,
    TOTALVAT DECIMAL(18,2) NULL DEFAULT 0,
    TRANSINCL DECIMAL(18,2) NULL DEFAULT 0,
    TRANSEXCL DECIMAL(18,2) NULL DEFAULT 0,
    TRANSVAT DECIMAL(18,2) NULL DEFAULT 0,
    CANCELORDER VARCHAR(1) NULL DEFAULT 'N',
    CANCELBY VARCHAR(15) NULL,
    CINVOICED VARCHAR(10) NULL DEFAULT 'N',
    CINVNO VARCHAR(15) NULL,
    CINVDATE DATE NULL,
    CINVTOTALEXCL DECIMAL(18,2) NULL,
    CINVVAT DECIMAL(18,2) NULL,
    CINVTOTALINCL DECIMAL(18,2) NULL,
    CAMOUNTDUE DECIMAL(18,2) NULL,
    CINVPERIOD INT NULL,
    CINVOICEDBY VARCHAR(15) NULL,
    CVATPERC DECIMAL(5,2) NULL,
    CRE_CODE VARCHAR(15) NULL,
    SINVOICED VARCHAR(10) NULL DEFAULT 'N',
    SINVNO VARCHAR(15) NULL,
    SINVDATE DATE NULL,
    SINVTOTALEXCL DECIMAL(18,2) NULL,
    SINVVAT DECIMAL(18,2) NULL,
    SINVTOTALINCL DECIMAL(18,2) NULL,
    SAMOUNTDUE DECIMAL(18,2) NULL,
    SINVPERIOD INT NULL,
    SINVOICEDBY VARCHAR(15) NULL,
    SVATPERC DECIMAL(5,2) NULL,
    COMPLETED VARCHAR(1) NULL DEFAULT 'N',
    VEHTYPES INT NULL,
    COSTGROUP INT NULL,
    VEHGROUP INT NULL,
    SITECODE INT NULL
);

-- DATECAPTURED (the load details' name) is the scan date, SCANDATE.
CREATE TABLE IF NOT EXISTS scancsloads (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    LOADCONNO INT NULL,
    SCANTYPE INT NULL,
    SCANDATE DATETIME NULL,
    DATECAPTURED DATETIME AS (SCANDATE) VIRTUAL,
    FILETYPE INT NULL,
    FILEDISPLAYNAME VARCHAR(255) NULL,
    FILENAME LONGBLOB NULL,
    archived VARCHAR(1) NULL DEFAULT 'N',
    archiveddate DATETIME NULL
);

CREATE TABLE IF NOT EXISTS tollmerchant (
    merchantno VARCHAR(15) PRIMARY KEY,
    merchantname VARCHAR(30) NULL
);

-- Master and transaction tables of other areas that the loads jobs read: created here with their
-- key only when no earlier section did, their columns added in part 2.
ALTER TABLE truckinfo
    ADD COLUMN IF NOT EXISTS REGISTRATIONO VARCHAR(20);
ALTER TABLE trailerainfo
    ADD COLUMN IF NOT EXISTS REGISTRATIONNO VARCHAR(20);
ALTER TABLE subgeneralinfo
    ADD COLUMN IF NOT EXISTS CRNUMBER VARCHAR(20);
ALTER TABLE clients
    ADD COLUMN IF NOT EXISTS DEB_CODE VARCHAR(20);
ALTER TABLE drivers
    ADD COLUMN IF NOT EXISTS DRIVERNO VARCHAR(20);
ALTER TABLE sites
    ADD COLUMN IF NOT EXISTS CODE INT;
ALTER TABLE vehgroups
    ADD COLUMN IF NOT EXISTS CODE INT;
ALTER TABLE vehcategories
    ADD COLUMN IF NOT EXISTS CODE INT;
ALTER TABLE costgroups
    ADD COLUMN IF NOT EXISTS CODE INT;
ALTER TABLE system_monthend
    ADD COLUMN IF NOT EXISTS SYSTEMTYPE VARCHAR(1);
ALTER TABLE budgets_ownfleet
    ADD COLUMN IF NOT EXISTS autono INT;
ALTER TABLE dieseltrans
    ADD COLUMN IF NOT EXISTS ODERNO INT;
CREATE TABLE IF NOT EXISTS diesel_depots (DEPOTCODE INT PRIMARY KEY);
ALTER TABLE maintenance_schedules
    ADD COLUMN IF NOT EXISTS autono INT;
ALTER TABLE companyinfo
    ADD COLUMN IF NOT EXISTS COMPANYNAME VARCHAR(100) NULL;
ALTER TABLE clients_info
    ADD COLUMN IF NOT EXISTS DEB_CODE VARCHAR(20);
CREATE TABLE IF NOT EXISTS city (NO INT AUTO_INCREMENT PRIMARY KEY);
CREATE TABLE IF NOT EXISTS loadinginfo (LOADINGNO INT AUTO_INCREMENT PRIMARY KEY);
CREATE TABLE IF NOT EXISTS contract_price_list (AUTONO INT AUTO_INCREMENT PRIMARY KEY);
CREATE TABLE IF NOT EXISTS audittransdetail (AUTONO INT AUTO_INCREMENT PRIMARY KEY);
CREATE TABLE IF NOT EXISTS systemdefaults (curr_period VARCHAR(10) NULL);
CREATE TABLE IF NOT EXISTS loadconslots (autono INT AUTO_INCREMENT PRIMARY KEY);

-- Expense transactions and logistics invoice lines of a planner movement (loadconslots.autono).
CREATE TABLE IF NOT EXISTS tran (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    slotref INT NULL
);
CREATE TABLE IF NOT EXISTS logisticsinvoice (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    LOADCONNO INT NULL,
    slotno INT NULL
);
-- end area: loads

-- area: contracts-invoicing
CREATE TABLE IF NOT EXISTS contracts (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    CONTRACTNO INT NULL,
    COMMODITIESNO INT NULL,
    CONTRACTNAME VARCHAR(100) NULL,
    DEBCODE VARCHAR(20) NULL,
    SHORTDESC VARCHAR(100) NULL,
    ADDDESCRIPTION VARCHAR(255) NULL,
    INVLOADING VARCHAR(1) NULL DEFAULT 'N',
    INVOFFLOADING VARCHAR(1) NULL DEFAULT 'N',
    STRATERATE VARCHAR(1) NULL DEFAULT 'N',
    CHGOFFLOAD VARCHAR(1) NULL DEFAULT 'N',
    CHGPRICE VARCHAR(1) NULL DEFAULT 'N',
    CHGSUBPRICE VARCHAR(1) NULL DEFAULT 'N',
    PRINTLC VARCHAR(1) NULL DEFAULT 'N',
    CHGLOAD VARCHAR(1) NULL DEFAULT 'N',
    PRINTDN VARCHAR(1) NULL DEFAULT 'N',
    PRINTTS VARCHAR(1) NULL DEFAULT 'N',
    OLDLOADSCREEN VARCHAR(1) NULL DEFAULT 'N',
    SHOWBOOKINGS VARCHAR(1) NULL DEFAULT 'N',
    SHOWADDITIONAL VARCHAR(1) NULL DEFAULT 'N',
    USEDOCKETINVNO VARCHAR(1) NULL DEFAULT 'N',
    LINKZEROML VARCHAR(1) NULL DEFAULT 'N',
    ATTACHEDEMAIL VARCHAR(1) NULL DEFAULT 'N',
    POSTLISTEDML VARCHAR(1) NULL DEFAULT 'N',
    MULTILOADINV VARCHAR(1) NULL DEFAULT 'N',
    INVVAT VARCHAR(1) NULL DEFAULT 'N',
    SINVVAT VARCHAR(1) NULL DEFAULT 'N',
    SAGEGL VARCHAR(1) NULL DEFAULT 'N',
    no_send_message VARCHAR(1) NULL DEFAULT 'N',
    AVGTONS DECIMAL(18,3) NULL,
    PBSAVGTONS DECIMAL(18,3) NULL,
    COMPLETED VARCHAR(1) NULL DEFAULT 'N',
    contract_type VARCHAR(10) NULL,
    DISTANCE DECIMAL(18,2) NULL,
    maxdrivetime VARCHAR(10) NULL,
    fuel_consumption DECIMAL(10,2) NULL,
    ROUTEPLAN TEXT NULL,
    notes TEXT NULL,
    VARIANCEVALUE DECIMAL(18,2) NULL,
    INVOICETYPE VARCHAR(20) NULL,
    DNTYPE VARCHAR(20) NULL,
    TSTYPE VARCHAR(20) NULL,
    SAGECODE VARCHAR(30) NULL,
    SAGEEXPCODE VARCHAR(30) NULL,
    SOANALYSISCAT1 VARCHAR(30) NULL,
    SOANALYSISCAT2 VARCHAR(30) NULL,
    SOANALYSISCAT3 VARCHAR(30) NULL,
    CLIENTLINKCONTRACT INT NULL,
    PAYMENTTYPE INT NULL,
    PAYMENTTERMS INT NULL,
    MAXLOADORDERS INT NULL,
    slots INT NULL,
    CUTOFF1 INT NULL,
    CUTOFF2 INT NULL,
    CUTOFFPERIOD1 INT NULL,
    CUTOFFPERIOD2 INT NULL,
    VARIANCETYPE INT NULL,
    INVOICE_TEMPLATE_NO INT NULL,
    DELIVERYNOTE_TEMPLATE_NO INT NULL,
    TRIPSHEET_TEMPLATE_NO INT NULL,
    LOADCOUNTRYNO INT NULL,
    LOADPROVINCENO INT NULL,
    LOADCITYNO INT NULL,
    LOADINGNO INT NULL,
    OFFLOADCOUNTRYNO INT NULL,
    OFFLOADPROVINCENO INT NULL,
    OFFLOADCITYNO INT NULL,
    OFFLOADINGNO INT NULL,
    created_at DATETIME NULL,
    updated_at DATETIME NULL
);
CREATE TABLE IF NOT EXISTS transport_contract_lines (
    autono INT AUTO_INCREMENT PRIMARY KEY,
    contractno INT NULL,
    lineno INT NULL,
    linename VARCHAR(150) NULL,
    loadingpoint VARCHAR(100) NULL,
    offloadingpoint VARCHAR(100) NULL,
    commodity VARCHAR(100) NULL,
    distance_km DECIMAL(18,2) NULL,
    costprice DECIMAL(18,4) NULL,
    subprice DECIMAL(18,4) NULL,
    dedprice DECIMAL(18,4) NULL,
    speprice DECIMAL(18,4) NULL,
    created_at DATETIME NULL,
    updated_at DATETIME NULL
);
CREATE TABLE IF NOT EXISTS transport_contract (
    ID INT AUTO_INCREMENT PRIMARY KEY,
    contractNo INT NULL,
    isDeleted VARCHAR(1) NULL DEFAULT 'N',
    active VARCHAR(20) NULL,
    updatedAt DATETIME NULL
);
CREATE TABLE IF NOT EXISTS transport_contract_history (
    ID INT AUTO_INCREMENT PRIMARY KEY,
    contractId INT NULL,
    effectiveDate DATETIME NULL
);
CREATE TABLE IF NOT EXISTS contracts_importsetup (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    CONTRACTNO INT NULL,
    SORTORDER INT NULL,
    COLNO INT NULL,
    FIELDNAME VARCHAR(50) NULL,
    FIELDTYPE VARCHAR(20) NULL,
    FORMATDISPLAY VARCHAR(100) NULL,
    STARTCOPY INT NULL,
    ENDCOPY INT NULL,
    CHAREND VARCHAR(10) NULL,
    IMPORTTYPE INT NULL,
    IMPORTTYPEREC INT NULL,
    DEB_CODE VARCHAR(20) NULL
);
CREATE TABLE IF NOT EXISTS country (
    NO INT AUTO_INCREMENT PRIMARY KEY,
    NAME VARCHAR(100) NULL
);
CREATE TABLE IF NOT EXISTS province (
    NO INT AUTO_INCREMENT PRIMARY KEY,
    NAME VARCHAR(100) NULL,
    COUNTRYNO INT NULL
);
CREATE TABLE IF NOT EXISTS loadconsmultiitemclient (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    LOADCONNO INT NULL
);
CREATE TABLE IF NOT EXISTS payterms (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    DESCRIPTION VARCHAR(100) NULL
);
CREATE TABLE IF NOT EXISTS customer_fuel_price_history (
    id INT AUTO_INCREMENT PRIMARY KEY,
    debcode VARCHAR(20) NOT NULL,
    `year_month` VARCHAR(7) NOT NULL,
    fuel_price DECIMAL(18,4) NULL,
    fuel_cost_component DECIMAL(18,2) NULL,
    created_by VARCHAR(50) NULL,
    updated_at DATETIME NULL,
    UNIQUE KEY uq_customer_fuel_month (debcode, `year_month`)
);
CREATE TABLE IF NOT EXISTS contract_price_audit (
    autono INT AUTO_INCREMENT PRIMARY KEY,
    processtype VARCHAR(20) NULL,
    contractno INT NULL,
    startdate DATE NULL,
    enddate DATE NULL,
    COSTPRICE DECIMAL(18,4) NULL,
    SUBPRICE DECIMAL(18,4) NULL,
    DEDPRICE DECIMAL(18,4) NULL,
    SPEPRICE DECIMAL(18,4) NULL,
    confirmed VARCHAR(1) NULL,
    `user` VARCHAR(20) NULL,
    processdatetime DATETIME NULL
);
CREATE TABLE IF NOT EXISTS invoice_adjustments (
    id INT AUTO_INCREMENT PRIMARY KEY,
    doc_no VARCHAR(30) NULL,
    doc_type VARCHAR(20) NULL,
    invoice_no VARCHAR(30) NULL,
    deb_code VARCHAR(20) NULL,
    doc_date DATETIME NULL,
    reason VARCHAR(255) NULL,
    amount_excl DECIMAL(18,2) NULL,
    vat_perc DECIMAL(18,2) NULL,
    vat_amount DECIMAL(18,2) NULL,
    total_amount DECIMAL(18,2) NULL,
    lines_json LONGTEXT NULL,
    created_by VARCHAR(50) NULL,
    created_at DATETIME NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE IF NOT EXISTS commodities (
    NO INT AUTO_INCREMENT PRIMARY KEY,
    NAME VARCHAR(100) NULL,
    UNITNUMBER VARCHAR(20) NULL
);
-- Lookups of the transport contract screen (period types, warehouses).
CREATE TABLE IF NOT EXISTS periodtypes (NO INT PRIMARY KEY, NAME VARCHAR(50) NULL);
CREATE TABLE IF NOT EXISTS warehouses (CODE INT PRIMARY KEY, DESCRIPTION VARCHAR(100) NULL, SUSPENDED VARCHAR(1) NULL DEFAULT 'N');
-- end area: contracts-invoicing

-- area: customers
CREATE TABLE IF NOT EXISTS client_age_analysis_groups (
    id INT AUTO_INCREMENT PRIMARY KEY,
    group_code VARCHAR(30) NOT NULL,
    group_name VARCHAR(100) NOT NULL,
    description VARCHAR(255) NULL,
    is_active TINYINT(1) NOT NULL DEFAULT 1,
    created_at DATETIME DEFAULT CURRENT_TIMESTAMP,
    created_by VARCHAR(100) NULL
);

CREATE TABLE IF NOT EXISTS client_age_analysis_links (
    id INT AUTO_INCREMENT PRIMARY KEY,
    deb_code VARCHAR(20) NOT NULL,
    group_id INT NOT NULL,
    is_default TINYINT(1) NOT NULL DEFAULT 0,
    linked_by VARCHAR(50) NULL,
    linked_at DATETIME DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE IF NOT EXISTS clientlinkgroup (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    DEB_CODE VARCHAR(20) NULL,
    GROUPNO INT NULL,
    DEFAGE VARCHAR(1) NULL
);

CREATE TABLE IF NOT EXISTS clientgroup (
    AUTONO INT PRIMARY KEY,
    DESCRIPTION VARCHAR(30) NULL
);

CREATE TABLE IF NOT EXISTS clienttypes (
    NUMBER INT PRIMARY KEY,
    DESCRIPTION VARCHAR(50) NULL
);

CREATE TABLE IF NOT EXISTS clientaccess (
    client_access_no INT AUTO_INCREMENT PRIMARY KEY,
    email_address VARCHAR(150) NOT NULL UNIQUE,
    password_hash VARCHAR(255) NULL,
    contact_name VARCHAR(150) NULL,
    cell_no VARCHAR(30) NULL,
    is_active VARCHAR(1) NULL DEFAULT 'Y',
    created_at DATETIME NULL,
    last_login DATETIME NULL
);

CREATE TABLE IF NOT EXISTS clientaccess_clients (
    client_access_no INT NOT NULL,
    deb_code VARCHAR(20) NOT NULL,
    PRIMARY KEY (client_access_no, deb_code)
);

CREATE TABLE IF NOT EXISTS unalltrans (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    TRANTYPE VARCHAR(5) NULL,
    TRANNO VARCHAR(30) NULL,
    ACCOUNT VARCHAR(20) NULL,
    TRANDATE DATETIME NULL,
    TRANPERIOD INT NULL,
    DEBITAMOUNT DECIMAL(18,2) NULL DEFAULT 0,
    CREDITAMOUNT DECIMAL(18,2) NULL DEFAULT 0,
    SUBTOTAL DECIMAL(18,2) NULL DEFAULT 0,
    VATAMOUNT DECIMAL(18,2) NULL DEFAULT 0,
    QTY DECIMAL(18,3) NULL,
    UNITPRICE DECIMAL(18,2) NULL,
    SYSTEMTYPE INT NULL,
    TRANUSER VARCHAR(25) NULL,
    SYSTEMDATE DATE NULL,
    CACCOUNT_EXPORT VARCHAR(1) NULL,
    BATCHNO_EXPORT INT NULL,
    bankaccount VARCHAR(20) NULL
);

CREATE TABLE IF NOT EXISTS recpayaudit (
    autono INT AUTO_INCREMENT PRIMARY KEY,
    receiptno VARCHAR(30) NULL,
    accountno VARCHAR(20) NULL,
    invoiceno VARCHAR(30) NULL,
    systemtype INT NULL,
    debitamount DECIMAL(18,2) NULL DEFAULT 0,
    creditamount DECIMAL(18,2) NULL DEFAULT 0,
    caccount_Export VARCHAR(1) NULL,
    trantype VARCHAR(5) NULL,
    trandate DATETIME NULL,
    tranperiod INT NULL,
    refperiod INT NULL,
    allocatetype VARCHAR(1) NULL
);

-- Retail receipts of the outlets' terminals, their lines and payments, and the loyalty members.
CREATE TABLE IF NOT EXISTS customer_receipt (
    customer_receipt_id VARCHAR(40) PRIMARY KEY,
    customer_receipt_no VARCHAR(40) NOT NULL,
    outlet_id VARCHAR(40) NULL,
    terminal_id VARCHAR(40) NULL,
    receipt_date DATETIME NOT NULL,
    total_amount DECIMAL(18,2) NOT NULL DEFAULT 0,
    customer_name VARCHAR(150) NULL,
    customer_mobileno VARCHAR(30) NULL,
    customer_email VARCHAR(150) NULL,
    transaction_mode VARCHAR(30) NULL,
    total_cash DECIMAL(18,2) NOT NULL DEFAULT 0,
    total_card DECIMAL(18,2) NOT NULL DEFAULT 0,
    total_voucher DECIMAL(18,2) NOT NULL DEFAULT 0,
    total_discount DECIMAL(18,2) NOT NULL DEFAULT 0,
    member_id VARCHAR(40) NULL
);

CREATE TABLE IF NOT EXISTS outlet (
    outlet_id VARCHAR(40) PRIMARY KEY,
    outlet_fullname VARCHAR(150) NULL
);

CREATE TABLE IF NOT EXISTS terminal (
    terminal_id VARCHAR(40) PRIMARY KEY,
    terminal_no VARCHAR(40) NULL
);

CREATE TABLE IF NOT EXISTS member_registration (
    member_id VARCHAR(40) PRIMARY KEY,
    member_no VARCHAR(40) NULL,
    member_name VARCHAR(150) NULL,
    mobile_no VARCHAR(30) NULL,
    whatsapp_no VARCHAR(30) NULL,
    email VARCHAR(150) NULL,
    whatsapp_email VARCHAR(150) NULL
);

CREATE TABLE IF NOT EXISTS customer_receipt_items (
    customer_receipt_items_id INT AUTO_INCREMENT PRIMARY KEY,
    customer_receipt_no VARCHAR(40) NOT NULL,
    terminal_no VARCHAR(40) NULL,
    customer_receipt_items_name VARCHAR(150) NOT NULL,
    qty INT NOT NULL DEFAULT 1,
    sell_price DECIMAL(18,2) NOT NULL DEFAULT 0,
    total_amount DECIMAL(18,2) NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS customer_receipt_payment (
    customer_receipt_payment_id INT AUTO_INCREMENT PRIMARY KEY,
    customer_receipt_no VARCHAR(40) NOT NULL,
    terminal_no VARCHAR(40) NULL,
    payment_type VARCHAR(30) NULL,
    card_no VARCHAR(40) NULL,
    voucher_no VARCHAR(40) NULL,
    payment_amount DECIMAL(18,2) NOT NULL DEFAULT 0
);

-- Customer complaints (claims) and their monthly snapshots per customer, which
-- sp_sync_customer_complaint_metrics rebuilds together with the month's DI invoices (count, turnover).
CREATE TABLE IF NOT EXISTS customer_complaints (
    id INT AUTO_INCREMENT PRIMARY KEY,
    customer_code VARCHAR(20) NOT NULL,
    complaint_date DATE NOT NULL,
    description VARCHAR(255) NULL
);

CREATE TABLE IF NOT EXISTS customer_complaint_metrics (
    customer_code VARCHAR(20) NOT NULL,
    month_key INT NOT NULL,
    total_claims INT NOT NULL DEFAULT 0,
    invoice_count INT NOT NULL DEFAULT 0,
    total_ca DECIMAL(18,2) NOT NULL DEFAULT 0,
    synced_at DATETIME NULL,
    PRIMARY KEY (customer_code, month_key)
);

CREATE PROCEDURE IF NOT EXISTS sp_sync_customer_complaint_metrics(IN p_start DATE, IN p_end DATE, IN p_customer VARCHAR(20))
REPLACE INTO customer_complaint_metrics (customer_code, month_key, total_claims, invoice_count, total_ca, synced_at)
SELECT m.customer_code, m.month_key, SUM(m.claims), SUM(m.invoices), SUM(m.ca), NOW()
FROM (
    SELECT TRIM(cc.customer_code) AS customer_code, YEAR(cc.complaint_date) * 100 + MONTH(cc.complaint_date) AS month_key,
           COUNT(*) AS claims, 0 AS invoices, 0 AS ca
    FROM customer_complaints cc
    WHERE cc.complaint_date >= p_start AND cc.complaint_date < p_end + INTERVAL 1 DAY
      AND (p_customer IS NULL OR TRIM(cc.customer_code) = p_customer)
    GROUP BY TRIM(cc.customer_code), YEAR(cc.complaint_date) * 100 + MONTH(cc.complaint_date)
    UNION ALL
    SELECT TRIM(a.ACCOUNT), YEAR(a.TRANDATE) * 100 + MONTH(a.TRANDATE),
           0, COUNT(*), SUM(COALESCE(a.DEBITAMOUNT, 0) - COALESCE(a.CREDITAMOUNT, 0))
    FROM audittrans a
    WHERE a.TRANTYPE = 'DI' AND a.TRANDATE >= p_start AND a.TRANDATE < p_end + INTERVAL 1 DAY
      AND (p_customer IS NULL OR TRIM(a.ACCOUNT) = p_customer)
    GROUP BY TRIM(a.ACCOUNT), YEAR(a.TRANDATE) * 100 + MONTH(a.TRANDATE)
) m
GROUP BY m.customer_code, m.month_key;

-- Tables of other areas' jobs that no other section creates yet, in the form the customers jobs use them.
CREATE TABLE IF NOT EXISTS multiloadinvoices (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    INVOICENO VARCHAR(30) NULL,
    CLIENTCODE VARCHAR(20) NULL,
    PAYEDAMOUNT DECIMAL(18,2) NULL,
    CTPAYMENT DECIMAL(18,2) NULL,
    BALANCEDUE DECIMAL(18,2) NULL,
    CTPAYBALANCE DECIMAL(18,2) NULL,
    CPAYED VARCHAR(1) NULL,
    PAYEDDATE DATE NULL
);
CREATE TABLE IF NOT EXISTS multiinvoiceadditional (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    CINVOICENO VARCHAR(30) NULL,
    DESCRIPTION VARCHAR(255) NULL,
    QTY DECIMAL(18,3) NULL,
    RATE DECIMAL(18,2) NULL,
    TOTAL DECIMAL(18,2) NULL,
    VAT DECIMAL(18,2) NULL,
    TOTALINCL DECIMAL(18,2) NULL
);
ALTER TABLE scancsloads
    ADD COLUMN IF NOT EXISTS AUTONO INT,
    ADD COLUMN IF NOT EXISTS SCANTYPE VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS LOADCONNO INT NULL,
    ADD COLUMN IF NOT EXISTS FILEDISPLAYNAME VARCHAR(255) NULL,
    ADD COLUMN IF NOT EXISTS archived VARCHAR(1) NULL;
CREATE TABLE IF NOT EXISTS contract_tonnage_allocations (
    allocation_id INT AUTO_INCREMENT PRIMARY KEY,
    contract_no INT NULL,
    deb_code VARCHAR(20) NULL,
    client_code VARCHAR(20) NULL,
    start_date DATE NULL,
    end_date DATE NULL,
    target_tonnage DECIMAL(18,3) NULL,
    total_planned_loads INT NULL,
    avg_tons_per_load DECIMAL(18,3) NULL,
    status VARCHAR(20) NULL
);
CREATE TABLE IF NOT EXISTS tranperiods (
    tranperiods INT PRIMARY KEY
);
CREATE TABLE IF NOT EXISTS lastnumbers (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    `SYSTEM` INT NULL,
    TRANTYPE VARCHAR(5) NULL,
    USERCODE VARCHAR(25) NULL,
    NUMBER INT NULL
);
-- end area: customers

-- area: suppliers
-- Supplier groups and age-analysis groups with their links to suppliers.
CREATE TABLE IF NOT EXISTS subgroup (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    DESCRIPTION VARCHAR(100) NULL
);
CREATE TABLE IF NOT EXISTS sublinkgroup (
    crnumber VARCHAR(20) NOT NULL,
    groupno INT NOT NULL,
    PRIMARY KEY (crnumber, groupno)
);
CREATE TABLE IF NOT EXISTS supplier_age_analysis_groups (
    id INT AUTO_INCREMENT PRIMARY KEY,
    group_code VARCHAR(30) NOT NULL,
    group_name VARCHAR(100) NOT NULL,
    description VARCHAR(255) NULL,
    is_active TINYINT(1) NOT NULL DEFAULT 1,
    created_at DATETIME NULL,
    created_by VARCHAR(50) NULL
);
CREATE TABLE IF NOT EXISTS supplier_age_analysis_links (
    crnumber VARCHAR(20) NOT NULL,
    group_id INT NOT NULL,
    is_default TINYINT(1) NOT NULL DEFAULT 0,
    linked_at DATETIME NULL,
    linked_by VARCHAR(50) NULL,
    PRIMARY KEY (crnumber, group_id)
);
-- Lookups of the supplier screen.
CREATE TABLE IF NOT EXISTS subtypes (
    NUMBER INT NOT NULL PRIMARY KEY,
    DESCRIPTION VARCHAR(100) NULL
);
CREATE TABLE IF NOT EXISTS mailtypes (
    AUTONO INT NOT NULL PRIMARY KEY,
    DESCRIPTION VARCHAR(100) NULL
);
CREATE TABLE IF NOT EXISTS apitypes (
    apino INT NOT NULL PRIMARY KEY,
    apidesc VARCHAR(100) NULL
);
-- A supplier's e-mail addresses, portal users and their company links, API credentials, bank
-- detail changes waiting for approval, diesel depot prices, own-diesel accounts and special
-- contract arrangements.
CREATE TABLE IF NOT EXISTS subsemail (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    SUBCODE VARCHAR(20) NULL,
    MAILTYPE INT NULL,
    MAILNAME VARCHAR(100) NULL,
    MAILADDRESS VARCHAR(255) NULL
);
CREATE TABLE IF NOT EXISTS subsaccess (
    autono INT AUTO_INCREMENT PRIMARY KEY,
    emailaddress VARCHAR(255) NOT NULL,
    password VARCHAR(255) NULL,
    resetpassword VARCHAR(1) NULL DEFAULT 'N',
    contact_name VARCHAR(100) NULL,
    cellno VARCHAR(50) NULL,
    is_active VARCHAR(1) NULL DEFAULT 'Y',
    created_at DATETIME NULL,
    last_login DATETIME NULL,
    UNIQUE KEY ux_subsaccess_email (emailaddress)
);
CREATE TABLE IF NOT EXISTS subscompany (
    subsaccessno INT NOT NULL,
    subscode VARCHAR(20) NOT NULL,
    PRIMARY KEY (subsaccessno, subscode)
);
CREATE TABLE IF NOT EXISTS supplierapiaccessinfo (
    apitype INT NOT NULL,
    crnumber VARCHAR(20) NOT NULL,
    url VARCHAR(255) NULL,
    port INT NULL,
    username VARCHAR(100) NULL,
    password VARCHAR(255) NULL,
    accountno VARCHAR(100) NULL,
    webserverurl VARCHAR(255) NULL,
    webserverusername VARCHAR(100) NULL,
    webserverkey VARCHAR(255) NULL,
    webserverpassword VARCHAR(255) NULL,
    PRIMARY KEY (crnumber, apitype)
);
CREATE TABLE IF NOT EXISTS supplier_bank_approvals (
    id INT AUTO_INCREMENT PRIMARY KEY,
    crnumber VARCHAR(20) NULL,
    old_bankname VARCHAR(100) NULL,
    old_branchname VARCHAR(100) NULL,
    old_branchcode VARCHAR(20) NULL,
    old_accountno VARCHAR(50) NULL,
    new_bankname VARCHAR(100) NULL,
    new_branchname VARCHAR(100) NULL,
    new_branchcode VARCHAR(20) NULL,
    new_accountno VARCHAR(50) NULL,
    status VARCHAR(20) NULL,
    requested_by VARCHAR(100) NULL,
    requested_at DATETIME NULL,
    request_reason VARCHAR(500) NULL,
    reviewed_by VARCHAR(100) NULL,
    reviewed_at DATETIME NULL,
    review_notes VARCHAR(500) NULL
);
ALTER TABLE depot_price_list
    ADD COLUMN IF NOT EXISTS AUTONO INT,
    ADD COLUMN IF NOT EXISTS DEPOTCODE INT NULL,
    ADD COLUMN IF NOT EXISTS FROMDATE DATE NULL,
    ADD COLUMN IF NOT EXISTS COSTPRICE DECIMAL(18,4) NULL;
ALTER TABLE subsdepotprice
    ADD COLUMN IF NOT EXISTS crnumber VARCHAR(20) NOT NULL,
    ADD COLUMN IF NOT EXISTS depotcode INT NOT NULL,
    ADD COLUMN IF NOT EXISTS pricetype INT NULL,
    ADD COLUMN IF NOT EXISTS customprice DECIMAL(18,4) NULL;
CREATE TABLE IF NOT EXISTS subsowndiesel (
    crnumber VARCHAR(20) NOT NULL,
    supplier VARCHAR(20) NOT NULL,
    dieselaccount VARCHAR(50) NOT NULL,
    PRIMARY KEY (crnumber, supplier, dieselaccount)
);
CREATE TABLE IF NOT EXISTS contract_sa (
    CONTRACTNO INT NOT NULL,
    CRNUMBER VARCHAR(20) NOT NULL,
    STARTDATE DATE NOT NULL,
    ENDDATE DATE NULL,
    FIXEDAMOUNT VARCHAR(1) NULL DEFAULT 'N',
    COSTPRICE DECIMAL(18,4) NULL,
    STDPRICE DECIMAL(18,4) NULL,
    PRIMARY KEY (CONTRACTNO, CRNUMBER, STARTDATE)
);
-- Compliance document groups, the documents captured per supplier and their scans.
CREATE TABLE IF NOT EXISTS subslelgalgroups (
    SLGNUMBER INT AUTO_INCREMENT PRIMARY KEY,
    SGLDESC VARCHAR(100) NULL,
    COMPULSARY VARCHAR(1) NULL DEFAULT 'N',
    EXPREQUIRED VARCHAR(1) NULL DEFAULT 'N',
    SUPERVISORACCESS VARCHAR(1) NULL DEFAULT 'N',
    DEFAULTEXPIRY INT NULL
);
CREATE TABLE IF NOT EXISTS subslegalinformation (
    SLINUMBER INT AUTO_INCREMENT PRIMARY KEY,
    SUBCODE VARCHAR(20) NULL,
    SLGNUMBER INT NULL,
    CAPTUREDATE DATETIME NULL,
    STARTDATE DATE NULL,
    EXPIRYDATE DATE NULL,
    USERCODE VARCHAR(50) NULL
);
CREATE TABLE IF NOT EXISTS scancssubs (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    SCANTYPE INT NULL,
    SUBCODE VARCHAR(20) NULL,
    LINKNO INT NULL,
    FILENAME LONGBLOB NULL,
    SCANDATE DATE NULL,
    FILEDISPLAYNAME VARCHAR(255) NULL
);
-- Supplier and subcontractor remittances and their lines.
CREATE TABLE IF NOT EXISTS subsremittance (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    SUBCODE VARCHAR(20) NULL,
    CREATEDATE DATE NULL,
    CREATEUSER VARCHAR(50) NULL,
    COMPLETED VARCHAR(1) NULL DEFAULT 'N',
    COMPLETEDDATE DATE NULL,
    LOADSTOTAL DECIMAL(18,2) NULL DEFAULT 0,
    DIESELTOTAL DECIMAL(18,2) NULL DEFAULT 0,
    MAINTENANCETOTAL DECIMAL(18,2) NULL DEFAULT 0,
    PAYTOTAL DECIMAL(18,2) NULL DEFAULT 0,
    SETTLEMENTTOTAL DECIMAL(18,2) NULL DEFAULT 0,
    LoadsInfo LONGTEXT NULL,
    DieselInfo LONGTEXT NULL,
    MaintenanceInfo LONGTEXT NULL,
    PAYMENT VARCHAR(1) NULL DEFAULT 'N',
    PAYMENTDATE DATE NULL,
    TRANSFERPAY VARCHAR(1) NULL DEFAULT 'N',
    TRANSFERDAY DATE NULL
);
CREATE TABLE IF NOT EXISTS subremittancedetail (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    REMITTANCENO INT NULL,
    SYSTEMTYPE INT NULL,
    TRANNO VARCHAR(30) NULL,
    AMOUNT DECIMAL(18,2) NULL
);
-- The subcontractor portal: legacy web logins, password reset links and the wash types of washbay orders.
CREATE TABLE IF NOT EXISTS subwebaccessinfo (
    autono INT AUTO_INCREMENT PRIMARY KEY,
    emailaddress VARCHAR(255) NULL,
    password VARCHAR(255) NULL,
    subcode VARCHAR(20) NULL
);
CREATE TABLE IF NOT EXISTS subwebaccess_resets (
    id INT AUTO_INCREMENT PRIMARY KEY,
    email VARCHAR(255) NULL,
    token VARCHAR(64) NULL,
    expires_at DATETIME NULL,
    created_at DATETIME NULL,
    used_at DATETIME NULL
);
CREATE TABLE IF NOT EXISTS washtypes (
    NO INT NOT NULL PRIMARY KEY,
    NAME VARCHAR(100) NULL
);
CREATE TABLE IF NOT EXISTS washordertypes (
    ORDERNO INT NOT NULL,
    WASHTYPE INT NOT NULL
);
-- end area: suppliers

-- area: procurement-stock
-- Stock prices per item (site 0 = global), newest confirmed row wins.
CREATE TABLE IF NOT EXISTS stockprices (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    STOCKCODE VARCHAR(50) NOT NULL,
    PRICEDATE DATE NULL,
    COSTPRICE DECIMAL(18,4) NULL DEFAULT 0,
    STDPRICE DECIMAL(18,4) NULL DEFAULT 0,
    DEDPRICE DECIMAL(18,4) NULL DEFAULT 0,
    SPEPRICE DECIMAL(18,4) NULL DEFAULT 0,
    CONFIRMED VARCHAR(1) NULL DEFAULT 'N',
    SITECODE INT NULL DEFAULT 0,
    WAREHOUSE INT NULL,
    USERCODE VARCHAR(100) NULL
);

CREATE TABLE IF NOT EXISTS stock_serials (
    SERIAL_ID INT AUTO_INCREMENT PRIMARY KEY,
    STOCKCODE VARCHAR(50) NOT NULL,
    SITECODE INT NULL,
    WAREHOUSE INT NULL,
    LOCATION INT NULL,
    SERIAL_NUMBER VARCHAR(100) NOT NULL,
    STATUS VARCHAR(30) NULL DEFAULT 'AVAILABLE',
    PURCHASE_COST DECIMAL(18,4) NULL,
    DATE_RECEIVED DATETIME NULL,
    JOBCARD_NO VARCHAR(50) NULL
);

CREATE TABLE IF NOT EXISTS main_warehouse (
    CODE INT AUTO_INCREMENT PRIMARY KEY,
    DESCRIPTION VARCHAR(100) NULL,
    SUSPENDED VARCHAR(1) NULL DEFAULT 'N',
    SITECODE INT NULL
);

CREATE TABLE IF NOT EXISTS purchdelivery (
    DELNO INT AUTO_INCREMENT PRIMARY KEY,
    DELDATE DATETIME NULL,
    ORDERNO INT NULL,
    ORDERDATE DATETIME NULL,
    SUPPREFNO VARCHAR(100) NULL,
    ACCOUNTCODE VARCHAR(20) NULL,
    TOTALCOSTEXCL DECIMAL(18,2) NULL DEFAULT 0,
    TOTALCOSTVAT DECIMAL(18,2) NULL DEFAULT 0,
    TOTALCOSTINCL DECIMAL(18,2) NULL DEFAULT 0,
    SITECODE INT NULL,
    REMARKS VARCHAR(255) NULL,
    COMPLETED VARCHAR(1) NULL DEFAULT 'N',
    INVOICED VARCHAR(1) NULL DEFAULT 'N'
);

CREATE TABLE IF NOT EXISTS purchdeliverydet (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    DELNO INT NOT NULL,
    ORDERNO INT NULL,
    STOCKCODE VARCHAR(50) NULL,
    STOCKDESCRIPTION VARCHAR(255) NULL,
    STOCKUNITPRICE DECIMAL(18,4) NULL DEFAULT 0,
    STOCKQTY DECIMAL(18,4) NULL DEFAULT 0,
    DELQTY DECIMAL(18,4) NULL DEFAULT 0,
    BACKORDERQTY DECIMAL(18,4) NULL DEFAULT 0,
    TOTALEXCL DECIMAL(18,2) NULL DEFAULT 0,
    TOTALVAT DECIMAL(18,2) NULL DEFAULT 0,
    TOTALINCL DECIMAL(18,2) NULL DEFAULT 0,
    WAREHOUSENO INT NULL
);

CREATE TABLE IF NOT EXISTS stock_fifo_layers (
    LAYER_ID INT AUTO_INCREMENT PRIMARY KEY,
    STOCKCODE VARCHAR(50) NOT NULL,
    SITECODE INT NULL,
    WAREHOUSE INT NULL,
    INVOICE_NO VARCHAR(50) NULL,
    INVOICE_DATE DATETIME NULL,
    SUPPLIER_CODE VARCHAR(20) NULL,
    QTY_RECEIVED DECIMAL(18,4) NULL DEFAULT 0,
    QTY_REMAINING DECIMAL(18,4) NULL DEFAULT 0,
    UNIT_COST DECIMAL(18,4) NULL DEFAULT 0,
    IS_EXHAUSTED TINYINT(1) NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS jobcardsuppinv (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    JOBCARDNO INT NULL,
    INVNO VARCHAR(50) NULL,
    INVDATE DATETIME NULL,
    TOTALEXCL DECIMAL(18,2) NULL DEFAULT 0,
    TOTALVAT DECIMAL(18,2) NULL DEFAULT 0,
    TOTALINCL DECIMAL(18,2) NULL DEFAULT 0,
    TOTALPAID DECIMAL(18,2) NULL DEFAULT 0,
    TOTALCREDIT DECIMAL(18,2) NULL DEFAULT 0,
    SUPPCODE VARCHAR(20) NULL,
    TOTALCOSTVAT DECIMAL(18,2) NULL DEFAULT 0
);

-- Monthly maintenance budget that purchase order approval measures spend against.
CREATE TABLE IF NOT EXISTS maintbudget (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    period INT NULL,
    budget DECIMAL(18,2) NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS stock_bom_header (
    BOM_ID INT AUTO_INCREMENT PRIMARY KEY,
    FINISHED_STOCKCODE VARCHAR(50) NOT NULL,
    BOM_NAME VARCHAR(150) NULL,
    DESCRIPTION VARCHAR(255) NULL,
    YIELD_QTY DECIMAL(18,4) NULL DEFAULT 1,
    UOM VARCHAR(20) NULL DEFAULT 'EA',
    IS_ACTIVE TINYINT(1) NULL DEFAULT 1,
    CREATED_BY VARCHAR(100) NULL,
    CREATED_AT DATETIME NULL DEFAULT CURRENT_TIMESTAMP,
    UPDATED_AT DATETIME NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);

CREATE TABLE IF NOT EXISTS stock_bom_lines (
    LINE_ID INT AUTO_INCREMENT PRIMARY KEY,
    BOM_ID INT NOT NULL,
    COMPONENT_STOCKCODE VARCHAR(50) NOT NULL,
    QTY_REQUIRED DECIMAL(18,4) NULL DEFAULT 0,
    UOM VARCHAR(20) NULL DEFAULT 'EA',
    LINE_ORDER INT NULL DEFAULT 0,
    REMARKS VARCHAR(255) NULL
);

CREATE TABLE IF NOT EXISTS stock_assembly_orders (
    ASSEMBLY_ID INT AUTO_INCREMENT PRIMARY KEY,
    ASSEMBLY_NO VARCHAR(50) NULL,
    SITECODE INT NULL,
    WAREHOUSE INT NULL,
    LOCATION INT NULL,
    FINISHED_STOCKCODE VARCHAR(50) NULL,
    FINISHED_STOCKDESC VARCHAR(255) NULL,
    QTY_PRODUCED DECIMAL(18,4) NULL DEFAULT 0,
    UOM VARCHAR(20) NULL,
    BATCH_NUMBER VARCHAR(100) NULL,
    EXPIRY_DATE DATETIME NULL,
    ASSEMBLY_TYPE VARCHAR(30) NULL,
    BOM_ID INT NULL,
    TOTAL_RAW_COST DECIMAL(18,4) NULL DEFAULT 0,
    UNIT_COST DECIMAL(18,4) NULL DEFAULT 0,
    STATUS VARCHAR(30) NULL,
    REQUESTED_BY VARCHAR(100) NULL,
    REQUESTED_DATE DATETIME NULL DEFAULT CURRENT_TIMESTAMP,
    APPROVED_BY VARCHAR(100) NULL,
    APPROVED_DATE DATETIME NULL,
    REJECTION_REASON VARCHAR(255) NULL,
    NOTES TEXT NULL
);

CREATE TABLE IF NOT EXISTS stock_assembly_lines (
    LINE_ID INT AUTO_INCREMENT PRIMARY KEY,
    ASSEMBLY_ID INT NOT NULL,
    COMPONENT_STOCKCODE VARCHAR(50) NULL,
    COMPONENT_STOCKDESC VARCHAR(255) NULL,
    QTY_USED DECIMAL(18,4) NULL DEFAULT 0,
    UOM VARCHAR(20) NULL,
    SITE_STOCK_AT_TIME DECIMAL(18,4) NULL DEFAULT 0,
    UNIT_COST DECIMAL(18,4) NULL DEFAULT 0,
    TOTAL_COST DECIMAL(18,4) NULL DEFAULT 0,
    REMARKS VARCHAR(255) NULL
);
-- end area: procurement-stock

-- area: finance
CREATE TABLE IF NOT EXISTS evo_cashbook (
  id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  evo_audit_no BIGINT NOT NULL DEFAULT 0,
  entry_type VARCHAR(10) NOT NULL DEFAULT 'RECEIPT',
  tx_date DATE NULL,
  account_code VARCHAR(50) NULL,
  account_name VARCHAR(150) NULL,
  reference VARCHAR(100) NULL,
  description VARCHAR(255) NULL,
  amount DECIMAL(18,2) NOT NULL DEFAULT 0,
  bank_account VARCHAR(50) NULL,
  order_no VARCHAR(50) NULL,
  invoice_number VARCHAR(50) NULL,
  remittance_no INT NULL,
  allocated_amount DECIMAL(18,2) NULL,
  system_type INT NULL,
  marker VARCHAR(1) NOT NULL DEFAULT 'N',
  marker_changed_by VARCHAR(100) NULL,
  marker_changed_at DATETIME NULL,
  status VARCHAR(20) NOT NULL DEFAULT 'PENDING',
  posted_to_unalltrans_at DATETIME NULL,
  unalltrans_autono INT NULL,
  pulled_at DATETIME NULL,
  notes TEXT NULL
);
CREATE TABLE IF NOT EXISTS companygldetail (
  fleettype INT NOT NULL,
  valuetype INT NOT NULL,
  systemtype INT NOT NULL,
  glcode VARCHAR(20) NULL,
  PRIMARY KEY (fleettype, valuetype, systemtype)
);
CREATE TABLE IF NOT EXISTS EXCELEXPORT (
  AUTONO INT AUTO_INCREMENT PRIMARY KEY,
  USERCODE VARCHAR(20) NOT NULL,
  SYSTEMCODE INT NOT NULL,
  FIELDNAME VARCHAR(100) NOT NULL,
  SORTORDER INT NOT NULL DEFAULT 0,
  DEBCODE VARCHAR(20) NOT NULL DEFAULT ''
);
-- end area: finance

-- area: ops-reports
ALTER TABLE loadconslots
    ADD COLUMN IF NOT EXISTS autono INT,
    ADD COLUMN IF NOT EXISTS loadconno INT NULL,
    ADD COLUMN IF NOT EXISTS Date DATETIME NULL;
-- end area: ops-reports

-- area: employees
CREATE TABLE IF NOT EXISTS employeeshifts (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    DESCRIPTION VARCHAR(100) NULL
);
CREATE TABLE IF NOT EXISTS employeetypes (
    CODE INT AUTO_INCREMENT PRIMARY KEY,
    DESCRIPTION VARCHAR(100) NULL
);
CREATE TABLE IF NOT EXISTS ethnic (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    DESCRIPTION VARCHAR(100) NULL
);
CREATE TABLE IF NOT EXISTS empaddtypes (
    EMPCODE VARCHAR(20) NULL,
    EMPTYPE INT NULL
);
CREATE TABLE IF NOT EXISTS empaddsites (
    EMPCODE VARCHAR(20) NULL,
    SITECODE INT NULL,
    DESIGNATED VARCHAR(1) NULL DEFAULT 'N'
);
CREATE TABLE IF NOT EXISTS driverslicpdp (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    DRIVERNO VARCHAR(20) NULL,
    ENTEREDDATE DATE NULL,
    ENTEREDUSER VARCHAR(25) NULL,
    EXPDATE DATE NULL,
    LICRENEW VARCHAR(1) NULL,
    PDPRENEW VARCHAR(1) NULL,
    LICENO VARCHAR(50) NULL,
    LICECODE VARCHAR(20) NULL,
    DANGEROUSGOODS VARCHAR(1) NULL,
    GOODS VARCHAR(1) NULL,
    POEPLE VARCHAR(1) NULL,
    PDPEXPDATE DATE NULL
);
CREATE TABLE IF NOT EXISTS medicalconditions (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    DESCRIPTION VARCHAR(100) NULL,
    INTERVALS INT NULL,
    INTERVALTYPE VARCHAR(1) NULL,
    CHECKVALIDATION VARCHAR(1) NULL
);
CREATE TABLE IF NOT EXISTS drivermedicalcondition (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    DRIVERNO VARCHAR(20) NULL,
    MEDICALCONDITION INT NULL,
    LASTREPORTDATE DATE NULL,
    FOLLOWUPDATE DATE NULL,
    FOLLOWEDUP VARCHAR(1) NULL,
    DATEFOLLOWEDUP DATE NULL,
    USERCODE VARCHAR(20) NULL
);
CREATE TABLE IF NOT EXISTS driversinduction (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    DRIVERNO VARCHAR(20) NULL,
    INDUCTIONO INT NULL,
    DRIVERINDUCTIONDATE DATE NULL,
    DRIVERINDUCTIONEXPDATE DATE NULL
);
CREATE TABLE IF NOT EXISTS medicals (
    CODE INT AUTO_INCREMENT PRIMARY KEY,
    DESCRIPTION VARCHAR(100) NULL,
    MANDITORY VARCHAR(1) NULL,
    SUSPENDED VARCHAR(1) NULL
);
CREATE TABLE IF NOT EXISTS drivermedicals (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    DRIVERNO VARCHAR(20) NULL,
    MEDICALCODE INT NULL,
    MEDICALDATE DATE NULL,
    MEDICALEXPDATE DATE NULL,
    REPORTUNTILEXP VARCHAR(1) NULL
);
CREATE TABLE IF NOT EXISTS drivertraining (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    DESCRIPTION VARCHAR(100) NULL,
    MANDITORY VARCHAR(1) NULL,
    SUSPENDED VARCHAR(1) NULL
);
CREATE TABLE IF NOT EXISTS drivertrainingmatrix (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    DRIVERNO VARCHAR(20) NULL,
    TRAININGNO INT NULL,
    COMPLETEDATE DATE NULL,
    EXPDATE DATE NULL,
    TRAININGPASS VARCHAR(1) NULL,
    TRAININGPERC DECIMAL(5,2) NULL,
    TRAININGSYMBOL VARCHAR(10) NULL
);
CREATE TABLE IF NOT EXISTS empcodetracking (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    CURREMPNO VARCHAR(20) NULL,
    OLDEMPNO VARCHAR(20) NULL,
    USERCODE VARCHAR(10) NULL,
    DATECHANGED DATETIME NULL
);
CREATE TABLE IF NOT EXISTS plantype (
    autono INT AUTO_INCREMENT PRIMARY KEY,
    description VARCHAR(100) NULL
);
CREATE TABLE IF NOT EXISTS bookingscancel (
    autono INT AUTO_INCREMENT PRIMARY KEY,
    description VARCHAR(100) NULL
);
CREATE TABLE IF NOT EXISTS bookingsrebook (
    autono INT AUTO_INCREMENT PRIMARY KEY,
    description VARCHAR(100) NULL
);
CREATE TABLE IF NOT EXISTS employeeplanner (
    autono INT AUTO_INCREMENT PRIMARY KEY,
    empcode VARCHAR(20) NULL,
    plantype INT NULL,
    devtype INT NULL,
    bookingdate DATE NULL,
    bookinguser VARCHAR(20) NULL,
    confirmuser VARCHAR(20) NULL,
    completeduser VARCHAR(20) NULL,
    rebooktype INT NULL,
    rebookuser VARCHAR(20) NULL,
    canceltype INT NULL,
    canceluser VARCHAR(20) NULL
);
CREATE TABLE IF NOT EXISTS scancsdrivers (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    SCANTYPE INT NULL,
    EMPCODE VARCHAR(20) NULL,
    LINKNO INT NULL,
    SCANDATE DATETIME NULL,
    FILEDISPLAYNAME VARCHAR(255) NULL,
    FILENAME LONGBLOB NULL
);
CREATE TABLE IF NOT EXISTS employeeactivity (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    EMPLOYEENO VARCHAR(20) NULL,
    REGNO VARCHAR(20) NULL,
    CRNUMBER VARCHAR(20) NULL,
    STARTDATE DATETIME NULL,
    STARTKILOS INT NULL,
    COMPLETED VARCHAR(1) NULL,
    ENDDATE DATETIME NULL,
    ENDKILOS INT NULL
);
CREATE TABLE IF NOT EXISTS driverscounelling (
    COUNSELNO INT AUTO_INCREMENT PRIMARY KEY,
    DRIVERNO VARCHAR(20) NULL,
    SESSIONTYPE INT NULL,
    COUNSELDATE DATETIME NULL,
    FOLLOWUP VARCHAR(1) NULL,
    FOLLOWUPDATE DATETIME NULL,
    COMPLETED VARCHAR(1) NULL,
    COMPLETEDATE DATETIME NULL,
    COMPLETEDBY VARCHAR(50) NULL,
    MANAGER VARCHAR(100) NULL,
    WITNESS VARCHAR(50) NULL,
    PROBLEM TEXT NULL,
    DETAILS TEXT NULL,
    RESPONSE TEXT NULL,
    CORRECTIVEACTION TEXT NULL,
    SHORTDESC VARCHAR(100) NULL,
    LOADNO VARCHAR(25) NULL,
    REGNO VARCHAR(20) NULL,
    POINTSJSON TEXT NULL,
    CREATEDAT DATETIME NULL,
    CREATEDBY VARCHAR(50) NULL,
    UPDATEDAT DATETIME NULL,
    UPDATEDBY VARCHAR(50) NULL
);
CREATE TABLE IF NOT EXISTS drivercounselpoints (
    POINTID INT AUTO_INCREMENT PRIMARY KEY,
    COUNSELNO INT NULL,
    POINTNO INT NULL,
    CATEGORY VARCHAR(100) NULL,
    DISCUSSIONPOINT TEXT NULL,
    EMPLOYEERESPONSE TEXT NULL,
    ACTIONREQUIRED TEXT NULL,
    FOLLOWUPREQUIRED VARCHAR(1) NULL,
    FOLLOWUPDATE DATETIME NULL,
    ISCOMPLETED VARCHAR(1) NULL,
    COMPLETEDDATE DATETIME NULL,
    COMPLETEDBY VARCHAR(50) NULL,
    CREATEDAT DATETIME NULL
);
CREATE TABLE IF NOT EXISTS driverswarnings (
    WARNINGNO INT AUTO_INCREMENT PRIMARY KEY,
    DRIVERNO VARCHAR(20) NULL,
    OFFENCEDATE DATE NULL,
    DETAILSOFFENCE BLOB NULL,
    WARNINGTYPE INT NULL,
    WARNINGPERIOD INT NULL,
    EXPDATE DATE NULL,
    MANAGER VARCHAR(100) NULL,
    WARNINGDATE DATE NULL,
    WITNESS VARCHAR(100) NULL,
    SHORTDESC VARCHAR(255) NULL,
    REPRESENTATIVE VARCHAR(100) NULL,
    EMPLOYEERESPONSE TEXT NULL,
    EMPLOYEESIGNED VARCHAR(20) NULL,
    APPEALRIGHTS VARCHAR(1) NULL,
    CREATEDAT DATETIME NULL,
    UPDATEDAT DATETIME NULL,
    CREATEDBY VARCHAR(50) NULL
);
CREATE TABLE IF NOT EXISTS employeeppe (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    EMPCODE VARCHAR(20) NULL
);
CREATE TABLE IF NOT EXISTS employeeppelist (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    EMPCODE VARCHAR(20) NULL
);
CREATE TABLE IF NOT EXISTS drivershours (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    PAYNO VARCHAR(20) NULL
);
CREATE TABLE IF NOT EXISTS driversworkhours (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    DRIVERNO VARCHAR(20) NULL
);
-- end area: employees

-- ===== Part 2: columns added to other areas' tables =====

-- area: platform
-- load status chart (MetricsController) and stores sales analysis
ALTER TABLE loadcons ADD COLUMN IF NOT EXISTS LOADCONNO INT NULL;
ALTER TABLE loadcons ADD COLUMN IF NOT EXISTS CINVOICENO VARCHAR(30) NULL;
ALTER TABLE loadcons ADD COLUMN IF NOT EXISTS REGNO VARCHAR(20) NULL;
ALTER TABLE loadcons ADD COLUMN IF NOT EXISTS FLEETNO VARCHAR(20) NULL;
ALTER TABLE loadcons ADD COLUMN IF NOT EXISTS ALLOCATED VARCHAR(1) NULL DEFAULT 'N';
ALTER TABLE loadcons ADD COLUMN IF NOT EXISTS LOADED VARCHAR(1) NULL DEFAULT 'N';
ALTER TABLE loadcons ADD COLUMN IF NOT EXISTS OFFLOADED VARCHAR(1) NULL DEFAULT 'N';
ALTER TABLE loadcons ADD COLUMN IF NOT EXISTS COMPLETED VARCHAR(1) NULL DEFAULT 'N';
ALTER TABLE commodities ADD COLUMN IF NOT EXISTS ITEMCODE VARCHAR(30) NULL;
ALTER TABLE commodities ADD COLUMN IF NOT EXISTS STORE INT NULL;
ALTER TABLE audittrans ADD COLUMN IF NOT EXISTS TRANTYPE VARCHAR(5) NULL, ADD COLUMN IF NOT EXISTS TRANNO VARCHAR(30) NULL,
    ADD COLUMN IF NOT EXISTS ACCOUNT VARCHAR(20) NULL, ADD COLUMN IF NOT EXISTS TRANDATE DATETIME NULL,
    ADD COLUMN IF NOT EXISTS TRANPERIOD INT NULL, ADD COLUMN IF NOT EXISTS LINKEDINVNO VARCHAR(30) NULL,
    ADD COLUMN IF NOT EXISTS LOADDIESELORDER INT NULL DEFAULT 0, ADD COLUMN IF NOT EXISTS REASON VARCHAR(255) NULL,
    ADD COLUMN IF NOT EXISTS QTY DECIMAL(18,3) NULL, ADD COLUMN IF NOT EXISTS UNITPRICE DECIMAL(18,4) NULL,
    ADD COLUMN IF NOT EXISTS SUBTOTAL DECIMAL(18,2) NULL, ADD COLUMN IF NOT EXISTS VATAMOUNT DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS DEBITAMOUNT DECIMAL(18,2) NULL, ADD COLUMN IF NOT EXISTS CREDITAMOUNT DECIMAL(18,2) NULL;
ALTER TABLE clients ADD COLUMN IF NOT EXISTS DEB_NAME VARCHAR(255) NULL;
-- subcontractor companies: auto-mailing company scope, the creditors report, the company's cash customer
ALTER TABLE subgeneralinfo ADD COLUMN IF NOT EXISTS CRNAME VARCHAR(100) NULL, ADD COLUMN IF NOT EXISTS SUSPENDED VARCHAR(1) NULL DEFAULT 'N',
    ADD COLUMN IF NOT EXISTS DIESELALLOW VARCHAR(1) NULL DEFAULT 'N', ADD COLUMN IF NOT EXISTS CURRENTBALANCE DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS SUBTYPES INT NULL DEFAULT 0, ADD COLUMN IF NOT EXISTS CREDITLIMIT DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS ALLOWMAINTENANCE VARCHAR(1) NULL;
-- The start (DbMigrationRunner.EnsureDieselMessageTemplatesAndColumnsAsync) maps each depot's message
-- template from its provider links.
ALTER TABLE diesel_depots
    ADD COLUMN IF NOT EXISTS tfnonlinelink VARCHAR(1) NULL DEFAULT 'N',
    ADD COLUMN IF NOT EXISTS xfuelsonlinelink VARCHAR(1) NULL DEFAULT 'N',
    ADD COLUMN IF NOT EXISTS melnezoonlinelink VARCHAR(1) NULL DEFAULT 'N',
    ADD COLUMN IF NOT EXISTS fuelu2Link VARCHAR(1) NULL DEFAULT 'N',
    ADD COLUMN IF NOT EXISTS depotflowLink VARCHAR(1) NULL DEFAULT 'N',
    ADD COLUMN IF NOT EXISTS tungstenLink VARCHAR(1) NULL DEFAULT 'N',
    ADD COLUMN IF NOT EXISTS tfflonlinelink VARCHAR(1) NULL DEFAULT 'N',
    ADD COLUMN IF NOT EXISTS RPSLink VARCHAR(1) NULL DEFAULT 'N',
    ADD COLUMN IF NOT EXISTS tdnlink VARCHAR(1) NULL DEFAULT 'N',
    ADD COLUMN IF NOT EXISTS bbsoftlink VARCHAR(1) NULL DEFAULT 'N';
-- The columns DbMigrationRunner adds to the tables above (NOT NULL relaxed as its EnsureColumnAsync does).
ALTER TABLE diesel_depots ADD COLUMN IF NOT EXISTS sendexternalsms VARCHAR(1) NULL DEFAULT 'N';
ALTER TABLE dieseltranshist ADD COLUMN IF NOT EXISTS tfnorderno VARCHAR(100) NULL, ADD COLUMN IF NOT EXISTS tfnvirtualcardnumber VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS xfuelspinno VARCHAR(30) NULL DEFAULT '', ADD COLUMN IF NOT EXISTS tdnotp VARCHAR(50) NULL DEFAULT '',
    ADD COLUMN IF NOT EXISTS asset_type VARCHAR(20) NULL DEFAULT 'TRUCK', ADD COLUMN IF NOT EXISTS burn_rate_lh DECIMAL(10,2) NULL DEFAULT 0.00;
ALTER TABLE workemail ADD COLUMN IF NOT EXISTS access_maint_quote_request TINYINT(1) DEFAULT 1,
    ADD COLUMN IF NOT EXISTS access_maint_quote_approval TINYINT(1) DEFAULT 1, ADD COLUMN IF NOT EXISTS max_quote_approval_amount DECIMAL(18,2) DEFAULT -1.00,
    ADD COLUMN IF NOT EXISTS access_maint_invoice_hold_release TINYINT(1) DEFAULT 1, ADD COLUMN IF NOT EXISTS max_invoice_variance_release DECIMAL(18,2) DEFAULT -1.00,
    ADD COLUMN IF NOT EXISTS access_maint_procurement_report TINYINT(1) DEFAULT 1, ADD COLUMN IF NOT EXISTS access_preferred_supplier_setup TINYINT(1) DEFAULT 1;
ALTER TABLE purchorder ADD COLUMN IF NOT EXISTS quotation_id INT NULL;
ALTER TABLE jobcardtypes ADD COLUMN IF NOT EXISTS maintenancecost CHAR(1) NULL DEFAULT 'N', ADD COLUMN IF NOT EXISTS tyrecost CHAR(1) NULL DEFAULT 'N',
    ADD COLUMN IF NOT EXISTS insurancecost CHAR(1) NULL DEFAULT 'N', ADD COLUMN IF NOT EXISTS othercost CHAR(1) NULL DEFAULT 'N',
    ADD COLUMN IF NOT EXISTS capexcost CHAR(1) NULL DEFAULT 'N', ADD COLUMN IF NOT EXISTS unallocated CHAR(1) NULL DEFAULT 'N',
    ADD COLUMN IF NOT EXISTS jobtypeno INT NULL DEFAULT 0, ADD COLUMN IF NOT EXISTS Maintgroup INT NULL DEFAULT 0;
-- end area: platform

-- area: messaging
ALTER TABLE companyinfo ADD COLUMN IF NOT EXISTS COMPANYNAME VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS diesel_dispatch_channel VARCHAR(20) NULL DEFAULT 'NONE',
    ADD COLUMN IF NOT EXISTS whatsapp_enabled VARCHAR(1) NULL DEFAULT 'N',
    ADD COLUMN IF NOT EXISTS whatsapp_provider VARCHAR(30) NULL,
    ADD COLUMN IF NOT EXISTS whatsapp_api_url VARCHAR(500) NULL,
    ADD COLUMN IF NOT EXISTS whatsapp_api_token VARCHAR(500) NULL,
    ADD COLUMN IF NOT EXISTS whatsapp_phone_number_id VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS whatsapp_business_account_id VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS whatsapp_cost_per_msg DECIMAL(18,4) NULL DEFAULT 0.3500,
    ADD COLUMN IF NOT EXISTS smsdiesel VARCHAR(1) NULL DEFAULT 'N',
    ADD COLUMN IF NOT EXISTS smsdieselurl VARCHAR(500) NULL,
    ADD COLUMN IF NOT EXISTS smsdieseluser VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS smsdieselpassword VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS telegram_enabled VARCHAR(1) NULL DEFAULT 'N';
ALTER TABLE workemail ADD COLUMN IF NOT EXISTS SLNNAME VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS cellnumber VARCHAR(50) NULL;
ALTER TABLE dieseltrans ADD COLUMN IF NOT EXISTS HORSEREGNO VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS FLEETNO VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS ORDERLITER DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS ORDERDATE DATETIME NULL,
    ADD COLUMN IF NOT EXISTS ORDERTIME TIME NULL,
    ADD COLUMN IF NOT EXISTS DEPOTCODE INT NULL,
    ADD COLUMN IF NOT EXISTS SUBCODE VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS PASTELREF VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS controllernotification VARCHAR(50) NULL DEFAULT '',
    ADD COLUMN IF NOT EXISTS acontrollernotification VARCHAR(50) NULL DEFAULT '',
    ADD COLUMN IF NOT EXISTS externalorderno VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS tfnorderno VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS tfnvirtualcardnumber VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS xfuelspinno VARCHAR(30) NULL DEFAULT '',
    ADD COLUMN IF NOT EXISTS tdnotp VARCHAR(50) NULL DEFAULT '';
ALTER TABLE diesel_depots ADD COLUMN IF NOT EXISTS DEPOTNAME VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS DEPOTTEL VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS depot_address TEXT NULL,
    ADD COLUMN IF NOT EXISTS google_maps_link VARCHAR(500) NULL,
    ADD COLUMN IF NOT EXISTS diesel_msg_template VARCHAR(50) NULL DEFAULT 'STANDARD',
    ADD COLUMN IF NOT EXISTS custom_msg_template TEXT NULL,
    ADD COLUMN IF NOT EXISTS include_qrcode VARCHAR(1) NULL DEFAULT 'N',
    ADD COLUMN IF NOT EXISTS no_send_message VARCHAR(1) NULL DEFAULT 'N',
    ADD COLUMN IF NOT EXISTS FMSonlinelink VARCHAR(1) NULL,
    ADD COLUMN IF NOT EXISTS fmssupplier VARCHAR(20) NULL;
-- The provider link flags that DbMigrationRunner maps to a message template at the start.
ALTER TABLE diesel_depots ADD COLUMN IF NOT EXISTS tfnonlinelink VARCHAR(1) NULL, ADD COLUMN IF NOT EXISTS xfuelsonlinelink VARCHAR(1) NULL,
    ADD COLUMN IF NOT EXISTS melnezoonlinelink VARCHAR(1) NULL, ADD COLUMN IF NOT EXISTS fuelu2Link VARCHAR(1) NULL,
    ADD COLUMN IF NOT EXISTS depotflowLink VARCHAR(1) NULL, ADD COLUMN IF NOT EXISTS tungstenLink VARCHAR(1) NULL,
    ADD COLUMN IF NOT EXISTS tfflonlinelink VARCHAR(1) NULL, ADD COLUMN IF NOT EXISTS RPSLink VARCHAR(1) NULL,
    ADD COLUMN IF NOT EXISTS tdnlink VARCHAR(1) NULL, ADD COLUMN IF NOT EXISTS bbsoftlink VARCHAR(1) NULL;
-- The bot (TelegramBotService): settings, staff pairing, and the order columns it reads and sets.
ALTER TABLE companyinfo ADD COLUMN IF NOT EXISTS telegram_bot_token VARCHAR(255) NULL,
    ADD COLUMN IF NOT EXISTS telegram_bot_username VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS telegram_webhook_secret VARCHAR(255) NULL,
    ADD COLUMN IF NOT EXISTS telegram_dispatch_mode VARCHAR(30) NULL DEFAULT 'HYBRID',
    ADD COLUMN IF NOT EXISTS telegram_notify_diesel_controllers VARCHAR(1) NULL DEFAULT 'Y',
    ADD COLUMN IF NOT EXISTS telegram_notify_washbay_creator VARCHAR(1) NULL DEFAULT 'Y';
ALTER TABLE workemail ADD COLUMN IF NOT EXISTS EMAIL VARCHAR(255) NULL,
    ADD COLUMN IF NOT EXISTS telegram_chat_id BIGINT NULL,
    ADD COLUMN IF NOT EXISTS telegram_username VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS telegram_paired_at DATETIME NULL;
ALTER TABLE dieseltrans ADD COLUMN IF NOT EXISTS DRIVERNUMBER VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS DRIVERNAME VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS DEPOTNAME VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS controller_telegram_id VARCHAR(50) NULL DEFAULT '',
    ADD COLUMN IF NOT EXISTS acontroller_telegram_id VARCHAR(50) NULL DEFAULT '',
    ADD COLUMN IF NOT EXISTS CRCONFIRM VARCHAR(1) NULL,
    ADD COLUMN IF NOT EXISTS telegram_fuel_confirmed VARCHAR(1) NULL,
    ADD COLUMN IF NOT EXISTS DEPOTPRICE DECIMAL(18,4) NULL,
    ADD COLUMN IF NOT EXISTS ORDERAMOUNT DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS INVOICELITERS DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS INVOICEAMOUNT DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS ODOREADING INT NULL,
    ADD COLUMN IF NOT EXISTS KWSORDER VARCHAR(50) NULL;
ALTER TABLE truckinfo ADD COLUMN IF NOT EXISTS FLEETNO VARCHAR(20) NULL, ADD COLUMN IF NOT EXISTS MAKE VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS model VARCHAR(50) NULL;
ALTER TABLE subhorses ADD COLUMN IF NOT EXISTS FLEETNO VARCHAR(20) NULL;
ALTER TABLE loadcons ADD COLUMN IF NOT EXISTS LOADCONNO INT NULL, ADD COLUMN IF NOT EXISTS ORDERNO VARCHAR(30) NULL,
    ADD COLUMN IF NOT EXISTS REGNO VARCHAR(20) NULL, ADD COLUMN IF NOT EXISTS FROMNAME VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS TONAME VARCHAR(100) NULL, ADD COLUMN IF NOT EXISTS SUBCODE VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS DRIVERNAME VARCHAR(100) NULL, ADD COLUMN IF NOT EXISTS OFFLOADED VARCHAR(1) NULL;
ALTER TABLE apiservers ADD COLUMN IF NOT EXISTS apiorderprefix VARCHAR(20) NULL;
ALTER TABLE apiserverschild ADD COLUMN IF NOT EXISTS apiserverno INT NULL,
    ADD COLUMN IF NOT EXISTS subcontractorno VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS subsregno VARCHAR(20) NULL;
-- One mapping per provider and subcontractor: the child save of ApiConnectionsController upserts on it.
ALTER TABLE apiserverschild ADD UNIQUE INDEX IF NOT EXISTS ux_apiserverschild (apiserverno, subcontractorno);
-- The subcontractor desk chat that a load dispatch falls back to (TelegramBotService.DispatchLoadAsync).
ALTER TABLE subgeneralinfo ADD COLUMN IF NOT EXISTS telegram_chat_id BIGINT NULL,
    ADD COLUMN IF NOT EXISTS telegram_group_title VARCHAR(255) NULL;
-- end area: messaging

-- area: washbays
ALTER TABLE washtypes MODIFY COLUMN `NO` INT NOT NULL AUTO_INCREMENT;
ALTER TABLE washordertypes ADD COLUMN IF NOT EXISTS DEPOTCODE INT NULL;
ALTER TABLE audittrans ADD COLUMN IF NOT EXISTS TOTAL DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS REASON2 VARCHAR(255) NULL,
    ADD COLUMN IF NOT EXISTS ACCOUNTEXPORT VARCHAR(1) NULL DEFAULT 'N',
    ADD COLUMN IF NOT EXISTS DNAMOUNT DECIMAL(18,2) NULL DEFAULT 0;
ALTER TABLE apiservers ADD COLUMN IF NOT EXISTS apiurl VARCHAR(255) NULL,
    ADD COLUMN IF NOT EXISTS apiuser VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS apipassword VARCHAR(255) NULL,
    ADD COLUMN IF NOT EXISTS apikey VARCHAR(255) NULL,
    ADD COLUMN IF NOT EXISTS apiaccount VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS apitype VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS apidescription VARCHAR(150) NULL;
ALTER TABLE apiserverschild ADD COLUMN IF NOT EXISTS apiaccountno VARCHAR(50) NULL;
ALTER TABLE vattable ADD COLUMN IF NOT EXISTS vatpercentage DECIMAL(10,2) NULL,
    ADD COLUMN IF NOT EXISTS fromdate DATE NULL,
    ADD COLUMN IF NOT EXISTS todate DATE NULL;
-- end area: washbays

-- area: maintenance-invoicing
ALTER TABLE companyinfo
    ADD COLUMN IF NOT EXISTS orderapproval VARCHAR(1) NULL DEFAULT 'N',
    ADD COLUMN IF NOT EXISTS ftpserver VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS ftpport INT NULL,
    ADD COLUMN IF NOT EXISTS ftpuser VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS ftppassword VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS basescanfolder VARCHAR(255) NULL;
ALTER TABLE workemail
    ADD COLUMN IF NOT EXISTS EMAIL VARCHAR(255) NULL,
    ADD COLUMN IF NOT EXISTS maxorderconfirmamount DECIMAL(18,2) NULL;
ALTER TABLE subgeneralinfo
    ADD COLUMN IF NOT EXISTS CRNAME VARCHAR(200) NULL,
    ADD COLUMN IF NOT EXISTS SUBTYPES INT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS SUSPENDED VARCHAR(1) NULL DEFAULT 'N',
    ADD COLUMN IF NOT EXISTS CRE_VAT_NO VARCHAR(30) NULL,
    ADD COLUMN IF NOT EXISTS CRE_REG_NO VARCHAR(30) NULL,
    ADD COLUMN IF NOT EXISTS CRE_CONTACT VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS CRE_ADDRESS_CODE VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS CRE_ADDRESS_NO1 VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS CRE_ADDRESS_NO2 VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS CRE_ADDRESS_NO3 VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS CRE_TEL_NO1 VARCHAR(50) NULL;
ALTER TABLE clients
    ADD COLUMN IF NOT EXISTS DEB_NAME VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS INVOICEBALANCE DECIMAL(18,2) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS SUSPENDED VARCHAR(1) NULL DEFAULT 'N';
ALTER TABLE clients_info
    ADD COLUMN IF NOT EXISTS DEB_VAT_NO VARCHAR(30) NULL,
    ADD COLUMN IF NOT EXISTS DEB_REG_NO VARCHAR(30) NULL,
    ADD COLUMN IF NOT EXISTS DEB_CONTACT_PERSON1 VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS DEB_TEL_NO1 VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS DEB_PHYSICAL_NO1 VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS DEB_PHYSICAL_NO2 VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS DEB_PHYSICAL_NO3 VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS DEB_PHYSICAL_CODE VARCHAR(20) NULL;
ALTER TABLE sites
    ADD COLUMN IF NOT EXISTS DESCRIPTION VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS SUSPENDED VARCHAR(1) NULL DEFAULT 'N';
ALTER TABLE truckinfo
    ADD COLUMN IF NOT EXISTS FLEETNO VARCHAR(15) NULL,
    ADD COLUMN IF NOT EXISTS CRNUMBER VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS MAKE VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS model VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS CATEGORY INT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS COSTGROUP INT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS VEHGROUP INT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS SITECODE INT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS SUSPENDED VARCHAR(1) NULL DEFAULT 'N',
    ADD COLUMN IF NOT EXISTS principaldebt VARCHAR(20) NULL;
ALTER TABLE trailerainfo
    ADD COLUMN IF NOT EXISTS FLEETNO VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS TRAILERPOS INT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS MAKE VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS model VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS CATEGORY INT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS COSTGROUP INT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS VEHGROUP INT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS SUSPENDED VARCHAR(1) NULL DEFAULT 'N';
ALTER TABLE vehgroups
    ADD COLUMN IF NOT EXISTS DESCRIPTION VARCHAR(35) NULL,
    ADD COLUMN IF NOT EXISTS SUSPENDED VARCHAR(1) NULL DEFAULT 'N';
ALTER TABLE vehcategories
    ADD COLUMN IF NOT EXISTS DESCRIPTION VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS SUSPENDED VARCHAR(1) NULL DEFAULT 'N';
ALTER TABLE costgroups
    ADD COLUMN IF NOT EXISTS DESCRIPTION VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS SUSPENDED VARCHAR(1) NULL DEFAULT 'N';
ALTER TABLE systemtypes
    ADD COLUMN IF NOT EXISTS DESCRIPTION VARCHAR(100) NULL;
ALTER TABLE main_categories
    ADD COLUMN IF NOT EXISTS DESCRIPTION VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS glaccounts VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS SUSPENDED VARCHAR(1) NULL DEFAULT 'N';
ALTER TABLE glaccounts
    ADD COLUMN IF NOT EXISTS GLDESCRIPTION VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS SUSPENDED VARCHAR(1) NULL DEFAULT 'N';
ALTER TABLE jobcostdesc
    ADD COLUMN IF NOT EXISTS name VARCHAR(45) NULL;
ALTER TABLE maintenance_schedules
    ADD COLUMN IF NOT EXISTS fleetno VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS regno VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS vehicletype VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS scheduledate DATE NULL,
    ADD COLUMN IF NOT EXISTS servicetypeid INT NULL,
    ADD COLUMN IF NOT EXISTS servicetypename VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS status VARCHAR(30) NULL,
    ADD COLUMN IF NOT EXISTS notes TEXT NULL,
    ADD COLUMN IF NOT EXISTS estimatedkilos INT NULL,
    ADD COLUMN IF NOT EXISTS supplierid VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS suppliername VARCHAR(200) NULL,
    ADD COLUMN IF NOT EXISTS startat DATETIME NULL,
    ADD COLUMN IF NOT EXISTS endat DATETIME NULL,
    ADD COLUMN IF NOT EXISTS est_startat DATETIME NULL,
    ADD COLUMN IF NOT EXISTS est_endat DATETIME NULL,
    ADD COLUMN IF NOT EXISTS trailera_fleetno VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS trailera_regno VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS trailerb_fleetno VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS trailerb_regno VARCHAR(20) NULL;
ALTER TABLE purchorder
    ADD COLUMN IF NOT EXISTS ACCOUNTCODE VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS ORDERDATE DATETIME NULL,
    ADD COLUMN IF NOT EXISTS TOTALCOSTEXCL DECIMAL(18,2) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS TOTALCOSTVAT DECIMAL(18,2) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS TOTALCOSTINCL DECIMAL(18,2) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS SITECODE INT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS REMARKS VARCHAR(255) NULL,
    ADD COLUMN IF NOT EXISTS docketno VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS REFNO VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS INVOICENO VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS COMPLETED VARCHAR(1) NULL DEFAULT 'N',
    ADD COLUMN IF NOT EXISTS COMPLETEDDATE DATETIME NULL,
    ADD COLUMN IF NOT EXISTS COMPLETEDUSER VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS ORDCANCEL VARCHAR(1) NULL DEFAULT 'N',
    ADD COLUMN IF NOT EXISTS approved VARCHAR(1) NULL DEFAULT 'N',
    ADD COLUMN IF NOT EXISTS approvedby VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS approveddate DATETIME NULL;
ALTER TABLE purchorderdetail
    ADD COLUMN IF NOT EXISTS ORDERNO INT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS STOCKITEM VARCHAR(1) NULL DEFAULT 'N',
    ADD COLUMN IF NOT EXISTS STOCKCODE VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS STOCKDESCRIPTION VARCHAR(255) NULL,
    ADD COLUMN IF NOT EXISTS STOCKQTY DECIMAL(18,4) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS STOCKUNITPRICE DECIMAL(18,4) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS VATITEM VARCHAR(1) NULL DEFAULT 'Y',
    ADD COLUMN IF NOT EXISTS VATPERC DECIMAL(10,2) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS TOTALEXCL DECIMAL(18,2) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS TOTALVAT DECIMAL(18,2) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS TOTALINCL DECIMAL(18,2) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS WAREHOUSENO INT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS DELQTY DECIMAL(18,4) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS COMPLETED VARCHAR(1) NULL DEFAULT 'N',
    ADD COLUMN IF NOT EXISTS category INT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS reason VARCHAR(450) NULL,
    ADD COLUMN IF NOT EXISTS costdescription INT NULL DEFAULT 0;
ALTER TABLE stockmain
    ADD COLUMN IF NOT EXISTS STOCKDESC VARCHAR(255) NULL,
    ADD COLUMN IF NOT EXISTS CATEGORY INT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS SYSTEMTYPE INT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS GLCODE VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS STOCKSTDPERC DECIMAL(10,2) NULL DEFAULT 15,
    ADD COLUMN IF NOT EXISTS SERIALIZED VARCHAR(1) NULL DEFAULT 'N',
    ADD COLUMN IF NOT EXISTS SERVICEITEM VARCHAR(1) NULL DEFAULT 'N',
    ADD COLUMN IF NOT EXISTS SUSPENDED VARCHAR(1) NULL DEFAULT 'N';
ALTER TABLE stock
    ADD COLUMN IF NOT EXISTS SITECODE INT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS STOCKQTY DECIMAL(18,4) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS JOBCARDQTY DECIMAL(18,4) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS REQUESTQTY DECIMAL(18,4) NULL DEFAULT 0;
ALTER TABLE stock_supplier_costs
    ADD COLUMN IF NOT EXISTS PURCHASE_COST DECIMAL(18,4) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS IS_PREFERRED TINYINT(1) NULL DEFAULT 0;
ALTER TABLE audittrans
    ADD COLUMN IF NOT EXISTS TRANTYPE VARCHAR(5) NULL,
    ADD COLUMN IF NOT EXISTS TRANNO VARCHAR(30) NULL,
    ADD COLUMN IF NOT EXISTS ACCOUNT VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS TRANDATE DATETIME NULL,
    ADD COLUMN IF NOT EXISTS TRANPERIOD INT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS TRANUSER VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS DEBITAMOUNT DECIMAL(18,2) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS CREDITAMOUNT DECIMAL(18,2) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS SUBTOTAL DECIMAL(18,2) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS VATAMOUNT DECIMAL(18,2) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS QTY DECIMAL(18,3) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS UNITPRICE DECIMAL(18,4) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS LINKEDINVNO VARCHAR(30) NULL,
    ADD COLUMN IF NOT EXISTS LOADDIESELORDER INT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS REASON VARCHAR(255) NULL,
    ADD COLUMN IF NOT EXISTS SYSTEMTYPE INT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS SYSTEMDATETIME DATETIME NULL,
    ADD COLUMN IF NOT EXISTS CACCOUNT_EXPORT VARCHAR(1) NULL DEFAULT 'N',
    ADD COLUMN IF NOT EXISTS FULLPAID VARCHAR(1) NULL DEFAULT 'N',
    ADD COLUMN IF NOT EXISTS REFPERIOD INT NULL DEFAULT 0;
ALTER TABLE stocktransheader
    ADD COLUMN IF NOT EXISTS ACCOUNTCODE VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS SITECODE INT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS ORDERNO VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS ORDERDATE DATETIME NULL,
    ADD COLUMN IF NOT EXISTS TRANDATE DATETIME NULL,
    ADD COLUMN IF NOT EXISTS TRANTYPE VARCHAR(5) NULL,
    ADD COLUMN IF NOT EXISTS TRANCODE VARCHAR(5) NULL,
    ADD COLUMN IF NOT EXISTS TRANNO VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS TRANREF VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS SUPPREF VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS TOTALEXCL DECIMAL(18,2) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS TOTALVAT DECIMAL(18,2) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS TOTALINCL DECIMAL(18,2) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS totaldiscount DECIMAL(18,2) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS REMARKS VARCHAR(255) NULL,
    ADD COLUMN IF NOT EXISTS CAPTUREDATE DATETIME NULL,
    ADD COLUMN IF NOT EXISTS CAPTUREUSER VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS DELNO VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS DELDATE DATETIME NULL,
    ADD COLUMN IF NOT EXISTS proforma VARCHAR(1) NULL DEFAULT 'N',
    ADD COLUMN IF NOT EXISTS ADDINFO1 VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS ADDINFO2 VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS ADDINFO3 VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS ADDINFO4 VARCHAR(100) NULL;
ALTER TABLE stocktrans
    ADD COLUMN IF NOT EXISTS TRANTYPE VARCHAR(5) NULL,
    ADD COLUMN IF NOT EXISTS TRANNO VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS REFNO VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS TRANDATE DATETIME NULL,
    ADD COLUMN IF NOT EXISTS TRANUSER VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS TRANPERIOD INT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS ACCOUNTCODE VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS STOCKITEM VARCHAR(1) NULL DEFAULT 'N',
    ADD COLUMN IF NOT EXISTS STOCKCODE VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS ORDERNO INT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS DELNO INT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS WAREHOUSENO INT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS SITECODE INT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS TOTAL DECIMAL(18,2) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS SUBTOTAL DECIMAL(18,2) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS VATAMOUNT DECIMAL(18,2) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS UNITPRICE DECIMAL(18,4) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS DEBITQTY DECIMAL(18,4) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS CREDITQTY DECIMAL(18,4) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS DEBITAMOUNT DECIMAL(18,2) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS CREDITAMOUNT DECIMAL(18,2) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS STOCKQTY DECIMAL(18,4) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS SYSTEMTYPE INT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS SYSTEMDATETIME DATETIME NULL,
    ADD COLUMN IF NOT EXISTS CACCOUNT_EXPORT VARCHAR(1) NULL DEFAULT 'N',
    ADD COLUMN IF NOT EXISTS VATPERC DECIMAL(10,2) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS VATITEM VARCHAR(1) NULL DEFAULT 'N',
    ADD COLUMN IF NOT EXISTS STOCKDESCRIPTION VARCHAR(255) NULL,
    ADD COLUMN IF NOT EXISTS LINKEDINVNO VARCHAR(30) NULL,
    ADD COLUMN IF NOT EXISTS GLACCOUNT VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS jobtypeselection INT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS reason VARCHAR(450) NULL;
ALTER TABLE stocktransmisc
    ADD COLUMN IF NOT EXISTS TRANTYPE VARCHAR(5) NULL,
    ADD COLUMN IF NOT EXISTS TRANNO VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS REFNO VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS TRANDATE DATETIME NULL,
    ADD COLUMN IF NOT EXISTS TRANUSER VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS TRANPERIOD INT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS ACCOUNTCODE VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS STOCKITEM VARCHAR(1) NULL DEFAULT 'N',
    ADD COLUMN IF NOT EXISTS STOCKCODE VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS STOCKDESCRIPTION VARCHAR(255) NULL,
    ADD COLUMN IF NOT EXISTS ORDERNO INT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS DELNO INT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS WAREHOUSENO INT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS SITECODE INT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS TOTAL DECIMAL(18,2) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS SUBTOTAL DECIMAL(18,2) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS VATAMOUNT DECIMAL(18,2) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS UNITPRICE DECIMAL(18,4) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS DEBITQTY DECIMAL(18,4) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS CREDITQTY DECIMAL(18,4) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS DEBITAMOUNT DECIMAL(18,2) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS CREDITAMOUNT DECIMAL(18,2) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS STOCKQTY DECIMAL(18,4) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS SYSTEMTYPE INT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS SYSTEMDATETIME DATETIME NULL,
    ADD COLUMN IF NOT EXISTS CACCOUNT_EXPORT VARCHAR(1) NULL DEFAULT 'N',
    ADD COLUMN IF NOT EXISTS VATPERC DECIMAL(10,2) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS VATITEM VARCHAR(1) NULL DEFAULT 'N',
    ADD COLUMN IF NOT EXISTS glaccount VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS COSTGROUP INT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS TRUCKREGNO VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS TRAILERREGNO VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS VEHCATEGORY INT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS VEHGROUP INT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS SERIALNO VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS SERIALDATE DATETIME NULL,
    ADD COLUMN IF NOT EXISTS SERIALITEM INT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS STOCKREPLACE VARCHAR(1) NULL DEFAULT 'N',
    ADD COLUMN IF NOT EXISTS STOCKUPDATED VARCHAR(1) NULL DEFAULT 'N',
    ADD COLUMN IF NOT EXISTS discperc DECIMAL(10,2) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS discperccheck VARCHAR(1) NULL DEFAULT 'N',
    ADD COLUMN IF NOT EXISTS disctotal DECIMAL(18,2) NULL DEFAULT 0;
ALTER TABLE system_monthend
    ADD COLUMN IF NOT EXISTS CLOSEPERIOD INT NULL,
    ADD COLUMN IF NOT EXISTS OPENPERIOD INT NULL;
ALTER TABLE vattable
    ADD COLUMN IF NOT EXISTS STARTDATE DATE NULL,
    ADD COLUMN IF NOT EXISTS ENDATE DATE NULL;
ALTER TABLE invoicenumber
    ADD COLUMN IF NOT EXISTS PREFIX VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS SUFFIX INT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS DESCRIPTION VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS CATEGORY VARCHAR(50) NULL;
-- end area: maintenance-invoicing

-- area: maintenance-planning
ALTER TABLE maintenance_schedules ADD COLUMN IF NOT EXISTS updateddate DATETIME NULL;
-- The budget screen writes who saved a month's budget and when.
ALTER TABLE maintbudget ADD COLUMN IF NOT EXISTS addedby VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS dateadded DATETIME NULL;
-- A staff member's right to set and to delete maintenance budgets (NULL: allowed).
ALTER TABLE workemail ADD COLUMN IF NOT EXISTS access_setup_maint_budget TINYINT NULL,
    ADD COLUMN IF NOT EXISTS access_delete_maint_budget TINYINT NULL;
-- The pre-trip truck lookups describe a truck by its type.
ALTER TABLE truckinfo ADD COLUMN IF NOT EXISTS TRUCKTYPE VARCHAR(50) NULL;
-- end area: maintenance-planning

-- area: assets-fleet
ALTER TABLE truckinfo ADD COLUMN IF NOT EXISTS FLEETNO VARCHAR(20) NULL, ADD COLUMN IF NOT EXISTS CRNUMBER VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS CONTROLLER VARCHAR(20) NULL, ADD COLUMN IF NOT EXISTS acontroller VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS COFDATE DATE NULL, ADD COLUMN IF NOT EXISTS VINNO VARCHAR(50) NULL, ADD COLUMN IF NOT EXISTS ENGINENO VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS MAKE VARCHAR(50) NULL, ADD COLUMN IF NOT EXISTS model VARCHAR(50) NULL, ADD COLUMN IF NOT EXISTS MANYEAR INT NULL,
    ADD COLUMN IF NOT EXISTS CATEGORY INT NULL DEFAULT 0, ADD COLUMN IF NOT EXISTS SITECODE INT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS VEHGROUP INT NULL DEFAULT 0, ADD COLUMN IF NOT EXISTS COSTGROUP INT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS tanksize INT NULL, ADD COLUMN IF NOT EXISTS fueltype INT NULL,
    ADD COLUMN IF NOT EXISTS TAREWEIGHT DECIMAL(18,2) NULL, ADD COLUMN IF NOT EXISTS POWEROUTPUT DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS GVM DECIMAL(18,2) NULL, ADD COLUMN IF NOT EXISTS GCM DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS DANGEROUSGOODS VARCHAR(1) NULL DEFAULT 'N', ADD COLUMN IF NOT EXISTS SUSPENDED VARCHAR(1) NULL DEFAULT 'N',
    ADD COLUMN IF NOT EXISTS SUSPENDEDDATE DATE NULL, ADD COLUMN IF NOT EXISTS fuelmanmanual VARCHAR(1) NULL DEFAULT 'N', ADD COLUMN IF NOT EXISTS pbs VARCHAR(1) NULL DEFAULT 'N',
    ADD COLUMN IF NOT EXISTS TRAILERA VARCHAR(20) NULL, ADD COLUMN IF NOT EXISTS TRAILERB VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS DRIVECAMUNITNO VARCHAR(50) NULL, ADD COLUMN IF NOT EXISTS DRIVECAMEXPDATE DATE NULL,
    ADD COLUMN IF NOT EXISTS TRACKINGUNITNO VARCHAR(50) NULL, ADD COLUMN IF NOT EXISTS TRACKINGEXPDATE DATE NULL,
    ADD COLUMN IF NOT EXISTS BACKUPUNITNO VARCHAR(50) NULL, ADD COLUMN IF NOT EXISTS BACKUPEXPDATE DATE NULL,
    ADD COLUMN IF NOT EXISTS INSURANCEINVENTORY VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS PURCHDATE DATE NULL, ADD COLUMN IF NOT EXISTS SUPPLIER VARCHAR(100) NULL, ADD COLUMN IF NOT EXISTS PURCHREF VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS PURCHPRICE DECIMAL(18,2) NULL, ADD COLUMN IF NOT EXISTS SELLDATE DATE NULL, ADD COLUMN IF NOT EXISTS BUYER VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS BUYCONTACT VARCHAR(100) NULL, ADD COLUMN IF NOT EXISTS SELLREF VARCHAR(50) NULL, ADD COLUMN IF NOT EXISTS SELLPRICE DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS finhouseno INT NULL, ADD COLUMN IF NOT EXISTS finhouseaccno VARCHAR(50) NULL, ADD COLUMN IF NOT EXISTS interestrate DECIMAL(8,2) NULL,
    ADD COLUMN IF NOT EXISTS paymentterm INT NULL, ADD COLUMN IF NOT EXISTS firstpaymentdate DATE NULL,
    ADD COLUMN IF NOT EXISTS ANNUALLICCOST DECIMAL(18,2) NULL, ADD COLUMN IF NOT EXISTS MONTHLYFINCOST DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS INSURANCECOST DECIMAL(18,2) NULL, ADD COLUMN IF NOT EXISTS GITCOST DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS TRACKINGCOST DECIMAL(18,2) NULL, ADD COLUMN IF NOT EXISTS CAMERACOST DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS SERVICECOST DECIMAL(18,2) NULL, ADD COLUMN IF NOT EXISTS TYRECOST DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS SERVICEINTERVAL INT NULL, ADD COLUMN IF NOT EXISTS SERVICEGRACE INT NULL, ADD COLUMN IF NOT EXISTS SERVICEINTERVALTIME INT NULL,
    ADD COLUMN IF NOT EXISTS SERVICEINTERVALPERIOD VARCHAR(10) NULL, ADD COLUMN IF NOT EXISTS CURRENTKILOS INT NULL,
    ADD COLUMN IF NOT EXISTS LASTSERVICEKM INT NULL, ADD COLUMN IF NOT EXISTS LASTSERVICEDATE DATE NULL, ADD COLUMN IF NOT EXISTS LASTSERVICETYPE INT NULL,
    ADD COLUMN IF NOT EXISTS NEXTSERVICEKM INT NULL, ADD COLUMN IF NOT EXISTS NEXTSERVICEDATE DATE NULL,
    ADD COLUMN IF NOT EXISTS SAGECODE VARCHAR(50) NULL, ADD COLUMN IF NOT EXISTS soanalysiscat1 VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS soanalysiscat2 VARCHAR(50) NULL, ADD COLUMN IF NOT EXISTS soanalysiscat3 VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS SAGESALESACC VARCHAR(50) NULL, ADD COLUMN IF NOT EXISTS sageexploads VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS SAGEDIESELACC VARCHAR(50) NULL, ADD COLUMN IF NOT EXISTS SAGEMAINTACC VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS SAGETYRESACC VARCHAR(50) NULL, ADD COLUMN IF NOT EXISTS SAGETOLLSACC VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS SAGEWASHBACC VARCHAR(50) NULL, ADD COLUMN IF NOT EXISTS SAGETRUCKSACC VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS SAGEMISCACC VARCHAR(50) NULL, ADD COLUMN IF NOT EXISTS sageexpacc VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS SAGECODE2 VARCHAR(50) NULL, ADD COLUMN IF NOT EXISTS SAGESALESACC2 VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS SAGEDIESELACC2 VARCHAR(50) NULL, ADD COLUMN IF NOT EXISTS SAGEMAINTACC2 VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS SAGETYRESACC2 VARCHAR(50) NULL, ADD COLUMN IF NOT EXISTS SAGETOLLSACC2 VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS SAGEWASHBACC2 VARCHAR(50) NULL, ADD COLUMN IF NOT EXISTS SAGETRUCKSACC2 VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS SAGEMISCACC2 VARCHAR(50) NULL, ADD COLUMN IF NOT EXISTS assetglaccount VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS hpglaccount VARCHAR(50) NULL;
ALTER TABLE trailerainfo ADD COLUMN IF NOT EXISTS FLEETNO VARCHAR(20) NULL, ADD COLUMN IF NOT EXISTS COMPANY VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS COFDATE DATE NULL, ADD COLUMN IF NOT EXISTS VIN VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS MAKE VARCHAR(50) NULL, ADD COLUMN IF NOT EXISTS model VARCHAR(50) NULL, ADD COLUMN IF NOT EXISTS MANYEAR INT NULL,
    ADD COLUMN IF NOT EXISTS CATEGORY INT NULL DEFAULT 0, ADD COLUMN IF NOT EXISTS TRAILERPOS INT NULL, ADD COLUMN IF NOT EXISTS TRAILERTYPE INT NULL,
    ADD COLUMN IF NOT EXISTS SITECODE INT NULL DEFAULT 0, ADD COLUMN IF NOT EXISTS VEHGROUP INT NULL DEFAULT 0, ADD COLUMN IF NOT EXISTS COSTGROUP INT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS TAREWEIGHT DECIMAL(18,2) NULL, ADD COLUMN IF NOT EXISTS GVM DECIMAL(18,2) NULL, ADD COLUMN IF NOT EXISTS GKM DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS DANGEROUSGOODS VARCHAR(1) NULL DEFAULT 'N', ADD COLUMN IF NOT EXISTS SUSPENDED VARCHAR(1) NULL DEFAULT 'N',
    ADD COLUMN IF NOT EXISTS pbs VARCHAR(1) NULL DEFAULT 'N', ADD COLUMN IF NOT EXISTS INSURANCEINVENTORY VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS has_blower VARCHAR(1) NULL DEFAULT 'N', ADD COLUMN IF NOT EXISTS blower_make_model VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS blower_tank_capacity INT NULL, ADD COLUMN IF NOT EXISTS blower_current_hours INT NULL, ADD COLUMN IF NOT EXISTS COMPQTY INT NULL,
    ADD COLUMN IF NOT EXISTS PURCHDATE DATE NULL, ADD COLUMN IF NOT EXISTS SUPPLIER VARCHAR(100) NULL, ADD COLUMN IF NOT EXISTS PURCHREF VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS PURCHPRICE DECIMAL(18,2) NULL, ADD COLUMN IF NOT EXISTS SELLDATE DATE NULL, ADD COLUMN IF NOT EXISTS BUYER VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS BUYCONTACT VARCHAR(100) NULL, ADD COLUMN IF NOT EXISTS SELLREF VARCHAR(50) NULL, ADD COLUMN IF NOT EXISTS SELLPRICE DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS finhouseno INT NULL, ADD COLUMN IF NOT EXISTS finhouseaccno VARCHAR(50) NULL, ADD COLUMN IF NOT EXISTS interestrate DECIMAL(8,2) NULL,
    ADD COLUMN IF NOT EXISTS paymentterm INT NULL, ADD COLUMN IF NOT EXISTS firstpaymentdate DATE NULL,
    ADD COLUMN IF NOT EXISTS ANNUALLICCOST DECIMAL(18,2) NULL, ADD COLUMN IF NOT EXISTS MONTHLYFINCOST DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS INSURANCECOST DECIMAL(18,2) NULL, ADD COLUMN IF NOT EXISTS TRACKINGCOST DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS CAMERACOST DECIMAL(18,2) NULL, ADD COLUMN IF NOT EXISTS SERVICECOST DECIMAL(18,2) NULL, ADD COLUMN IF NOT EXISTS TYRECOST DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS SERVICEINTERVAL INT NULL, ADD COLUMN IF NOT EXISTS SERVICEGRACE INT NULL, ADD COLUMN IF NOT EXISTS SERVICEINTERVALTIME INT NULL,
    ADD COLUMN IF NOT EXISTS SERVICEINTERVALPERIOD VARCHAR(10) NULL, ADD COLUMN IF NOT EXISTS CURRENTKILOS INT NULL,
    ADD COLUMN IF NOT EXISTS LASTSERVICEKM INT NULL, ADD COLUMN IF NOT EXISTS LASTSERVICEDATE DATE NULL, ADD COLUMN IF NOT EXISTS LASTSERVICETYPE INT NULL,
    ADD COLUMN IF NOT EXISTS NEXTSERVICEKM INT NULL, ADD COLUMN IF NOT EXISTS NEXTSERVICEDATE DATE NULL,
    ADD COLUMN IF NOT EXISTS projectcode VARCHAR(50) NULL, ADD COLUMN IF NOT EXISTS SAGECODE VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS SAGESALESACC VARCHAR(50) NULL, ADD COLUMN IF NOT EXISTS SAGEDIESELACC VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS SAGEMAINTACC VARCHAR(50) NULL, ADD COLUMN IF NOT EXISTS SAGETYRESACC VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS SAGETOLLSACC VARCHAR(50) NULL, ADD COLUMN IF NOT EXISTS SAGEWASHBACC VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS SAGETRUCKSACC VARCHAR(50) NULL, ADD COLUMN IF NOT EXISTS SAGEMISCACC VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS assetglaccount VARCHAR(50) NULL, ADD COLUMN IF NOT EXISTS hpglaccount VARCHAR(50) NULL;
ALTER TABLE sites ADD COLUMN IF NOT EXISTS DESCRIPTION VARCHAR(100) NULL, ADD COLUMN IF NOT EXISTS SUSPENDED VARCHAR(1) NULL DEFAULT 'N';
ALTER TABLE vehgroups ADD COLUMN IF NOT EXISTS DESCRIPTION VARCHAR(100) NULL, ADD COLUMN IF NOT EXISTS SUSPENDED VARCHAR(1) NULL DEFAULT 'N';
ALTER TABLE vehcategories ADD COLUMN IF NOT EXISTS DESCRIPTION VARCHAR(100) NULL, ADD COLUMN IF NOT EXISTS SUSPENDED VARCHAR(1) NULL DEFAULT 'N';
ALTER TABLE costgroups ADD COLUMN IF NOT EXISTS DESCRIPTION VARCHAR(100) NULL, ADD COLUMN IF NOT EXISTS SUSPENDED VARCHAR(1) NULL DEFAULT 'N';
ALTER TABLE subgeneralinfo ADD COLUMN IF NOT EXISTS CRNAME VARCHAR(100) NULL, ADD COLUMN IF NOT EXISTS CRE_REG_NO VARCHAR(50) NULL;
ALTER TABLE workemail ADD COLUMN IF NOT EXISTS SLNNAME VARCHAR(100) NULL, ADD COLUMN IF NOT EXISTS EMAIL VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS cellnumber VARCHAR(30) NULL, ADD COLUMN IF NOT EXISTS access_mobile_app TINYINT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS access_mobile_gps_tracking TINYINT NULL DEFAULT 0;
ALTER TABLE glaccounts ADD COLUMN IF NOT EXISTS GLDESCRIPTION VARCHAR(100) NULL, ADD COLUMN IF NOT EXISTS SUSPENDED VARCHAR(1) NULL DEFAULT 'N';
ALTER TABLE companyinfo ADD COLUMN IF NOT EXISTS USEFINLINKSYSTEM VARCHAR(1) NULL, ADD COLUMN IF NOT EXISTS FINLINKSYSTEM VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS FIN1NAME VARCHAR(50) NULL, ADD COLUMN IF NOT EXISTS FIN2NAME VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS FINLINKSYSTEMCOUNT INT NULL, ADD COLUMN IF NOT EXISTS getsageonlinebalance VARCHAR(1) NULL;
ALTER TABLE servicetype ADD COLUMN IF NOT EXISTS DESCRIPTION VARCHAR(100) NULL, ADD COLUMN IF NOT EXISTS detail VARCHAR(255) NULL,
    ADD COLUMN IF NOT EXISTS SERVICE VARCHAR(1) NULL, ADD COLUMN IF NOT EXISTS REPAIRS VARCHAR(1) NULL, ADD COLUMN IF NOT EXISTS MAINT VARCHAR(1) NULL,
    ADD COLUMN IF NOT EXISTS SUSPENDED VARCHAR(1) NULL DEFAULT 'N';
ALTER TABLE systemtypes ADD COLUMN IF NOT EXISTS DESCRIPTION VARCHAR(100) NULL, ADD COLUMN IF NOT EXISTS SYSTEMSECTION VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS PROFITLOSS VARCHAR(1) NULL;
ALTER TABLE drivers ADD COLUMN IF NOT EXISTS FULLNAMES VARCHAR(200) NULL, ADD COLUMN IF NOT EXISTS CELLNO VARCHAR(30) NULL;
ALTER TABLE dieseltrans ADD COLUMN IF NOT EXISTS HORSEREGNO VARCHAR(20) NULL, ADD COLUMN IF NOT EXISTS ORDERDATE DATETIME NULL,
    ADD COLUMN IF NOT EXISTS INVOICED VARCHAR(1) NULL DEFAULT 'N', ADD COLUMN IF NOT EXISTS INVOICEAMOUNT DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS ORDERAMOUNT DECIMAL(18,2) NULL, ADD COLUMN IF NOT EXISTS INVOICELITERS DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS ORDERLITER DECIMAL(18,2) NULL, ADD COLUMN IF NOT EXISTS CANCELORDER VARCHAR(1) NULL DEFAULT 'N',
    ADD COLUMN IF NOT EXISTS ODOREADING INT NULL;
ALTER TABLE budgets_ownfleet ADD COLUMN IF NOT EXISTS yearno INT NULL, ADD COLUMN IF NOT EXISTS monthno INT NULL,
    ADD COLUMN IF NOT EXISTS costcode INT NULL, ADD COLUMN IF NOT EXISTS revenuetotal DECIMAL(18,2) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS surplustotal DECIMAL(18,2) NULL DEFAULT 0, ADD COLUMN IF NOT EXISTS dayaveragetotal DECIMAL(18,2) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS dayfirstwarning DECIMAL(18,2) NULL DEFAULT 0, ADD COLUMN IF NOT EXISTS daysecondwarning DECIMAL(18,2) NULL DEFAULT 0;
ALTER TABLE loadcons ADD COLUMN IF NOT EXISTS LOADCONNO INT NULL, ADD COLUMN IF NOT EXISTS CONSNO VARCHAR(30) NULL,
    ADD COLUMN IF NOT EXISTS REGNO VARCHAR(20) NULL, ADD COLUMN IF NOT EXISTS FLEETNO VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS OFFLOADEDDATE DATETIME NULL, ADD COLUMN IF NOT EXISTS FROMNAME VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS TONAME VARCHAR(100) NULL, ADD COLUMN IF NOT EXISTS DRIVERNAME VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS CONTROLLER VARCHAR(20) NULL, ADD COLUMN IF NOT EXISTS DRIVER VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS kms DECIMAL(18,2) NULL, ADD COLUMN IF NOT EXISTS COMPLETED VARCHAR(1) NULL DEFAULT 'N',
    ADD COLUMN IF NOT EXISTS LOADCITYNO INT NULL, ADD COLUMN IF NOT EXISTS OFFLOADCITYNO INT NULL,
    ADD COLUMN IF NOT EXISTS VEHGROUP INT NULL, ADD COLUMN IF NOT EXISTS CINVSUBT DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS KILOREADING INT NULL, ADD COLUMN IF NOT EXISTS KILOOFFLOAD INT NULL;
ALTER TABLE contracts ADD COLUMN IF NOT EXISTS CONTRACTNAME VARCHAR(100) NULL;
ALTER TABLE commodities ADD COLUMN IF NOT EXISTS DENSITY DECIMAL(18,4) NULL, ADD COLUMN IF NOT EXISTS STORE INT NULL,
    ADD COLUMN IF NOT EXISTS ITEMCODE VARCHAR(50) NULL;
-- end area: assets-fleet

-- area: non-conformance
-- Columns the register's lookups and reports read on the shared master lists.
ALTER TABLE clients_info ADD COLUMN IF NOT EXISTS DEB_NAME VARCHAR(100) NULL;
ALTER TABLE drivers ADD COLUMN IF NOT EXISTS DRIVERSURENAME VARCHAR(100) NULL;
ALTER TABLE drivers ADD COLUMN IF NOT EXISTS DRIVERNAMES VARCHAR(100) NULL;
ALTER TABLE drivers ADD COLUMN IF NOT EXISTS DRIVERLICENSE VARCHAR(50) NULL;
ALTER TABLE drivers ADD COLUMN IF NOT EXISTS DRIVERLICENSEEXPDATE DATE NULL;
ALTER TABLE drivers ADD COLUMN IF NOT EXISTS DRIVERPDPEXPDATE DATE NULL;
ALTER TABLE drivers ADD COLUMN IF NOT EXISTS DRIVERPASSPORT VARCHAR(50) NULL;
ALTER TABLE drivers ADD COLUMN IF NOT EXISTS DRIVERPASSPORTEXPDATE DATE NULL;
ALTER TABLE drivers ADD COLUMN IF NOT EXISTS DRIVERWORKSPERMIT VARCHAR(50) NULL;
ALTER TABLE drivers ADD COLUMN IF NOT EXISTS DRIVERWORKSPERMITEXPDATE DATE NULL;
ALTER TABLE drivers ADD COLUMN IF NOT EXISTS LICENSECODE VARCHAR(20) NULL;
ALTER TABLE drivers ADD COLUMN IF NOT EXISTS DATEOFBIRTH DATE NULL;
ALTER TABLE drivers ADD COLUMN IF NOT EXISTS DRIVERID VARCHAR(50) NULL;
ALTER TABLE drivers ADD COLUMN IF NOT EXISTS CRNUMBER VARCHAR(20) NULL;
ALTER TABLE drivers ADD COLUMN IF NOT EXISTS DRIVERSUSPENDED VARCHAR(1) NULL DEFAULT 'N';
-- end area: non-conformance

-- area: intercompany-intake
-- partner lookups and the supplier fallback lists
ALTER TABLE clients ADD COLUMN IF NOT EXISTS webdbserver VARCHAR(100) NULL, ADD COLUMN IF NOT EXISTS senddocauto VARCHAR(1) NULL DEFAULT 'N';
ALTER TABLE subgeneralinfo ADD COLUMN IF NOT EXISTS supplierapiaccess VARCHAR(1) NULL DEFAULT 'N',
    ADD COLUMN IF NOT EXISTS subapiaccess VARCHAR(1) NULL DEFAULT 'N', ADD COLUMN IF NOT EXISTS DIESELPRICETYPE INT NULL,
    ADD COLUMN IF NOT EXISTS dieselcustomprice DECIMAL(18,4) NULL DEFAULT 0, ADD COLUMN IF NOT EXISTS MAINPRICETYPE INT NULL;
-- diesel intake: the supplier link of a local depot and the open orders it creates
ALTER TABLE diesel_depots ADD COLUMN IF NOT EXISTS CRECODE VARCHAR(20) NULL, ADD COLUMN IF NOT EXISTS stsupplier VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS stdepotcode INT NULL DEFAULT 0, ADD COLUMN IF NOT EXISTS stonlinelink VARCHAR(1) NULL DEFAULT 'N',
    ADD COLUMN IF NOT EXISTS talnomexfueltype INT NULL DEFAULT 0, ADD COLUMN IF NOT EXISTS suspended VARCHAR(1) NULL DEFAULT 'N';
ALTER TABLE dieseltrans ADD COLUMN IF NOT EXISTS ORDERCOSTPRICE DECIMAL(18,4) NOT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS SINVOICED VARCHAR(1) NULL DEFAULT 'N', ADD COLUMN IF NOT EXISTS CANCELBY VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS CANCELTIME TIME NULL, ADD COLUMN IF NOT EXISTS OILORDER VARCHAR(1) NULL DEFAULT 'N',
    ADD COLUMN IF NOT EXISTS COSTGROUP INT NULL DEFAULT 0, ADD COLUMN IF NOT EXISTS VEHGROUP INT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS stsuborderno INT NULL DEFAULT 0, ADD COLUMN IF NOT EXISTS onlineorderno VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS fuelonlinesystem CHAR(1) NOT NULL DEFAULT 'N', ADD COLUMN IF NOT EXISTS ORDERBYCODE VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS INVOICEDATE DATE NULL, ADD COLUMN IF NOT EXISTS BATCHNUMBER VARCHAR(50) NULL;
-- intercompany loads: the link between a load and its copy at the client company, the copy's
-- prices and state, and the invoices awaiting their push
ALTER TABLE loadcons ADD COLUMN IF NOT EXISTS CLIENTLC VARCHAR(1) NULL DEFAULT 'N', ADD COLUMN IF NOT EXISTS LINKEDLOADCON INT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS SINVOICED VARCHAR(1) NULL DEFAULT 'N', ADD COLUMN IF NOT EXISTS SINVTONS DECIMAL(18,3) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS SINVRATE DECIMAL(18,4) NULL DEFAULT 0, ADD COLUMN IF NOT EXISTS SINVSUBT DECIMAL(18,2) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS SINVVAT DECIMAL(18,2) NULL DEFAULT 0, ADD COLUMN IF NOT EXISTS SINVTOTAL DECIMAL(18,2) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS SINVVATPERC DECIMAL(5,2) NULL, ADD COLUMN IF NOT EXISTS LOADTARE DECIMAL(18,3) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS LOADGROSS DECIMAL(18,3) NULL DEFAULT 0, ADD COLUMN IF NOT EXISTS OFFTARE DECIMAL(18,3) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS OFFGROSS DECIMAL(18,3) NULL DEFAULT 0, ADD COLUMN IF NOT EXISTS LOADMASS DECIMAL(18,3) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS OFFMASS DECIMAL(18,3) NULL DEFAULT 0, ADD COLUMN IF NOT EXISTS LOADCOUNTRYNO INT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS LOADPROVINCENO INT NULL DEFAULT 0, ADD COLUMN IF NOT EXISTS OFFLOADCOUNTRYNO INT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS OFFLOADPROVINCENO INT NULL DEFAULT 0, ADD COLUMN IF NOT EXISTS INVLOADING VARCHAR(1) NULL DEFAULT 'N',
    ADD COLUMN IF NOT EXISTS INVOFFLOADING VARCHAR(1) NULL DEFAULT 'N', ADD COLUMN IF NOT EXISTS INVVAT VARCHAR(1) NULL DEFAULT 'N',
    ADD COLUMN IF NOT EXISTS MLREADY VARCHAR(1) NULL DEFAULT 'N', ADD COLUMN IF NOT EXISTS SENDED VARCHAR(1) NULL DEFAULT 'N',
    ADD COLUMN IF NOT EXISTS SENDEDDATE DATE NULL, ADD COLUMN IF NOT EXISTS CANCELDATE DATE NULL,
    ADD COLUMN IF NOT EXISTS CANCELBY VARCHAR(50) NULL, ADD COLUMN IF NOT EXISTS CANCELREASON VARCHAR(255) NULL,
    ADD COLUMN IF NOT EXISTS CINVOICEDDATE DATE NULL, ADD COLUMN IF NOT EXISTS CCREDIT VARCHAR(1) NULL DEFAULT 'N';
ALTER TABLE contracts ADD COLUMN IF NOT EXISTS CLIENTLINKCONTRACT INT NULL DEFAULT 0, ADD COLUMN IF NOT EXISTS COMPLETED VARCHAR(1) NULL DEFAULT 'N',
    ADD COLUMN IF NOT EXISTS SHORTDESC VARCHAR(100) NULL, ADD COLUMN IF NOT EXISTS INVVAT VARCHAR(1) NULL DEFAULT 'N',
    ADD COLUMN IF NOT EXISTS LOADCOUNTRYNO INT NULL DEFAULT 0, ADD COLUMN IF NOT EXISTS LOADPROVINCENO INT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS LOADCITYNO INT NULL DEFAULT 0, ADD COLUMN IF NOT EXISTS LOADINGNO INT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS OFFLOADCOUNTRYNO INT NULL DEFAULT 0, ADD COLUMN IF NOT EXISTS OFFLOADPROVINCENO INT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS OFFLOADCITYNO INT NULL DEFAULT 0, ADD COLUMN IF NOT EXISTS OFFLOADINGNO INT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS INVLOADING VARCHAR(1) NULL DEFAULT 'N', ADD COLUMN IF NOT EXISTS INVOFFLOADING VARCHAR(1) NULL DEFAULT 'N';
ALTER TABLE audittrans ADD COLUMN IF NOT EXISTS SENDTOCLIENT VARCHAR(1) NULL DEFAULT 'N',
    ADD COLUMN IF NOT EXISTS EXPORTERROR VARCHAR(1) NULL DEFAULT 'N', ADD COLUMN IF NOT EXISTS exportresult VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS SENDDOCSTOCLIENT VARCHAR(1) NULL DEFAULT 'N';
-- end area: intercompany-intake

-- area: intercompany-api
-- what the intercompany API answers partners from and writes for them: orders and their invoices,
-- washbay depots, contract rates, loads and the subcontractor invoices and credit notes on them
ALTER TABLE dieseltrans ADD COLUMN IF NOT EXISTS telegram_slip_path VARCHAR(255) NULL, ADD COLUMN IF NOT EXISTS CANCELDATE DATE NULL;
ALTER TABLE washbaytrans ADD COLUMN IF NOT EXISTS stsuborderno INT NULL DEFAULT 0, ADD COLUMN IF NOT EXISTS PASTELREF VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS DRIVER VARCHAR(20) NULL, ADD COLUMN IF NOT EXISTS telegram_slip_path VARCHAR(255) NULL,
    ADD COLUMN IF NOT EXISTS CANCELDATETIME DATETIME NULL, ADD COLUMN IF NOT EXISTS MANUALTRAN CHAR(1) NULL DEFAULT 'Y',
    ADD COLUMN IF NOT EXISTS CAPTUREBY VARCHAR(20) NULL, ADD COLUMN IF NOT EXISTS EXPORTED CHAR(1) NULL DEFAULT 'N',
    ADD COLUMN IF NOT EXISTS VEHGROUP INT NULL DEFAULT 0, ADD COLUMN IF NOT EXISTS VEHTYPES INT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS ORDERCOMP CHAR(1) NULL DEFAULT 'N';
ALTER TABLE diesel_depots ADD COLUMN IF NOT EXISTS DEPOTEMAIL VARCHAR(100) NULL;
ALTER TABLE depot_price_list ADD COLUMN IF NOT EXISTS PRICECONFIRMED CHAR(1) NULL;
ALTER TABLE contract_price_list ADD COLUMN IF NOT EXISTS KMSPRICE DECIMAL(18,4) NULL DEFAULT 0, ADD COLUMN IF NOT EXISTS DEDPRICE DECIMAL(18,4) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS SPEPRICE DECIMAL(18,4) NULL DEFAULT 0, ADD COLUMN IF NOT EXISTS CONFIREMED CHAR(1) NULL;
ALTER TABLE truckinfo ADD COLUMN IF NOT EXISTS VEHTYPES INT NULL DEFAULT 0;
ALTER TABLE loadcons ADD COLUMN IF NOT EXISTS driver2 VARCHAR(50) NULL, ADD COLUMN IF NOT EXISTS LOADINGST1 TIME NULL,
    ADD COLUMN IF NOT EXISTS LOADINGET1 TIME NULL, ADD COLUMN IF NOT EXISTS OFFLOADINGST1 TIME NULL, ADD COLUMN IF NOT EXISTS OFFLOADINGET1 TIME NULL,
    ADD COLUMN IF NOT EXISTS LOADINGARRTIME DATETIME NULL, ADD COLUMN IF NOT EXISTS LOADINGDEPTIME DATETIME NULL,
    ADD COLUMN IF NOT EXISTS OFFLOADINGARRTIME DATETIME NULL, ADD COLUMN IF NOT EXISTS OFFLOADINGDEPTIME DATETIME NULL,
    ADD COLUMN IF NOT EXISTS BOOKINGDATE DATE NULL, ADD COLUMN IF NOT EXISTS BOOKINGTIME TIME NULL,
    ADD COLUMN IF NOT EXISTS OFFLOADBOOKINGDATE DATE NULL, ADD COLUMN IF NOT EXISTS OFFLOADBOOKINGTIME TIME NULL,
    ADD COLUMN IF NOT EXISTS MEMO TEXT NULL, ADD COLUMN IF NOT EXISTS ADDINFO2 VARCHAR(100) NULL, ADD COLUMN IF NOT EXISTS ADDINFO3 VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS ADDINFO4 VARCHAR(100) NULL, ADD COLUMN IF NOT EXISTS ADDINFO5 VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS ADDINFO6 VARCHAR(100) NULL, ADD COLUMN IF NOT EXISTS ADDINFO7 VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS TRIPSHEETNO VARCHAR(30) NULL, ADD COLUMN IF NOT EXISTS TRIPSHEETPOS INT NULL,
    ADD COLUMN IF NOT EXISTS SCREDIT VARCHAR(1) NULL DEFAULT 'N', ADD COLUMN IF NOT EXISTS SCREDITDATE DATE NULL,
    ADD COLUMN IF NOT EXISTS SCREDITAMOUNT DECIMAL(18,2) NULL DEFAULT 0;
-- intercompany setup: the pairing tokens handed out and the partners kept in step
ALTER TABLE intercompany_tokens ADD COLUMN IF NOT EXISTS washbay_supplier_code VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS created_by VARCHAR(100) NULL, ADD COLUMN IF NOT EXISTS created_at DATETIME DEFAULT CURRENT_TIMESTAMP;
ALTER TABLE intercompany_partners ADD COLUMN IF NOT EXISTS partner_type VARCHAR(50) NULL DEFAULT 'SISTER_COMPANY',
    ADD COLUMN IF NOT EXISTS auto_send_loads CHAR(1) NULL DEFAULT 'Y', ADD COLUMN IF NOT EXISTS auto_send_diesel CHAR(1) NULL DEFAULT 'Y',
    ADD COLUMN IF NOT EXISTS auto_send_washbay CHAR(1) NULL DEFAULT 'Y', ADD COLUMN IF NOT EXISTS auto_accept_invoices CHAR(1) NULL DEFAULT 'Y',
    ADD COLUMN IF NOT EXISTS last_sync_date DATETIME NULL, ADD COLUMN IF NOT EXISTS last_sync_at DATETIME NULL,
    ADD COLUMN IF NOT EXISTS last_sync_status VARCHAR(255) NULL, ADD COLUMN IF NOT EXISTS created_at DATETIME DEFAULT CURRENT_TIMESTAMP,
    ADD COLUMN IF NOT EXISTS updated_at DATETIME DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP;
-- end area: intercompany-api

-- area: diesel
ALTER TABLE loadcons ADD COLUMN IF NOT EXISTS INVLOADING VARCHAR(1) NULL;
ALTER TABLE loadcons ADD COLUMN IF NOT EXISTS INVOFFLOADING VARCHAR(1) NULL;
ALTER TABLE loadcons ADD COLUMN IF NOT EXISTS SINVRATE DECIMAL(18,2) NULL;
ALTER TABLE loadcons ADD COLUMN IF NOT EXISTS SINVTONS DECIMAL(18,3) NULL;
ALTER TABLE loadcons ADD COLUMN IF NOT EXISTS SINVSUBT DECIMAL(18,2) NULL;
ALTER TABLE loadcons ADD COLUMN IF NOT EXISTS SINVVAT DECIMAL(18,2) NULL;
ALTER TABLE loadcons ADD COLUMN IF NOT EXISTS SINVTOTAL DECIMAL(18,2) NULL;
ALTER TABLE loadcons ADD COLUMN IF NOT EXISTS SINVOICEDDATE DATETIME NULL;
ALTER TABLE loadcons ADD COLUMN IF NOT EXISTS LOADGROSS DECIMAL(18,3) NULL;
ALTER TABLE loadcons ADD COLUMN IF NOT EXISTS LOADTARE DECIMAL(18,3) NULL;
ALTER TABLE loadcons ADD COLUMN IF NOT EXISTS LOADMASS DECIMAL(18,3) NULL;
ALTER TABLE loadcons ADD COLUMN IF NOT EXISTS OFFGROSS DECIMAL(18,3) NULL;
ALTER TABLE loadcons ADD COLUMN IF NOT EXISTS OFFTARE DECIMAL(18,3) NULL;
ALTER TABLE loadcons ADD COLUMN IF NOT EXISTS OFFMASS DECIMAL(18,3) NULL;
ALTER TABLE loadcons ADD COLUMN IF NOT EXISTS RECEIVEDDATE DATE NULL;
ALTER TABLE loadcons ADD COLUMN IF NOT EXISTS MLREADY VARCHAR(1) NULL;
ALTER TABLE diesel_depots ADD COLUMN IF NOT EXISTS suspended VARCHAR(1) NULL;
ALTER TABLE diesel_depots ADD COLUMN IF NOT EXISTS CONTROLSTOCK VARCHAR(1) NULL, ADD COLUMN IF NOT EXISTS fuelu2supplier VARCHAR(20) NULL;
ALTER TABLE depot_price_list ADD COLUMN IF NOT EXISTS priceconfirmed VARCHAR(1) NULL;
ALTER TABLE dieseltrans ADD COLUMN IF NOT EXISTS COILQTY DECIMAL(18,2) NULL, ADD COLUMN IF NOT EXISTS COILCOST DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS COILEXCL DECIMAL(18,2) NULL, ADD COLUMN IF NOT EXISTS COILVAT DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS COILINCL DECIMAL(18,2) NULL, ADD COLUMN IF NOT EXISTS CRCONFIRMBYCODE VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS CRCONFIRMDATE DATE NULL, ADD COLUMN IF NOT EXISTS DIESELCODE VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS DRAFTREASON TEXT NULL, ADD COLUMN IF NOT EXISTS ISDRAFT VARCHAR(1) NULL,
    ADD COLUMN IF NOT EXISTS DRCONFIRM VARCHAR(1) NULL, ADD COLUMN IF NOT EXISTS DRCONFIRMBYCODE VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS DRCONFIRMDATE DATE NULL, ADD COLUMN IF NOT EXISTS EXPORTED VARCHAR(1) NULL,
    ADD COLUMN IF NOT EXISTS HANDELINGFEESUB DECIMAL(18,2) NULL, ADD COLUMN IF NOT EXISTS HANDELINGFEETOTAL DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS HANDELINGFEEVAT DECIMAL(18,2) NULL, ADD COLUMN IF NOT EXISTS INVOICEBALANCE DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS INVOICEBYCODE VARCHAR(20) NULL, ADD COLUMN IF NOT EXISTS INVOICETIME TIME NULL,
    ADD COLUMN IF NOT EXISTS OILAMOUNT DECIMAL(18,2) NULL, ADD COLUMN IF NOT EXISTS OILEXCL DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS OILPRICE DECIMAL(18,2) NULL, ADD COLUMN IF NOT EXISTS OILQTY DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS PUMPCLOSING DECIMAL(18,2) NULL, ADD COLUMN IF NOT EXISTS PUMPOPENING DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS SITES INT NULL, ADD COLUMN IF NOT EXISTS TANKNO VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS telegram_slip_path VARCHAR(500) NULL, ADD COLUMN IF NOT EXISTS VEHTYPES INT NULL;
ALTER TABLE dieseltrans ADD COLUMN IF NOT EXISTS telegram_slip_uploaded VARCHAR(1) NULL DEFAULT 'N',
    ADD COLUMN IF NOT EXISTS telegram_slip_count INT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS blower_hours_before DECIMAL(18,2) NULL, ADD COLUMN IF NOT EXISTS blower_hours_after DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS blower_hours_consumed DECIMAL(18,2) NULL;
ALTER TABLE dieseltrans ADD COLUMN IF NOT EXISTS UPDATED_AT DATETIME NULL, ADD COLUMN IF NOT EXISTS CANCEL_USER VARCHAR(50) NULL;
-- end area: diesel

-- area: fuel-tfn-pulls
ALTER TABLE apiservers ADD COLUMN IF NOT EXISTS apidescription VARCHAR(100) NULL, ADD COLUMN IF NOT EXISTS apiurl VARCHAR(255) NULL,
    ADD COLUMN IF NOT EXISTS apiuser VARCHAR(100) NULL, ADD COLUMN IF NOT EXISTS apipassword VARCHAR(255) NULL,
    ADD COLUMN IF NOT EXISTS apikey VARCHAR(255) NULL, ADD COLUMN IF NOT EXISTS apiaccount VARCHAR(100) NULL;
ALTER TABLE apiserverschild ADD COLUMN IF NOT EXISTS apiaccountno VARCHAR(100) NULL, ADD COLUMN IF NOT EXISTS apikey VARCHAR(255) NULL,
    ADD COLUMN IF NOT EXISTS lastrundate DATETIME NULL;
ALTER TABLE dieseltrans ADD COLUMN IF NOT EXISTS tfnpushed VARCHAR(1) NULL, ADD COLUMN IF NOT EXISTS tfnerrormsg VARCHAR(500) NULL,
    ADD COLUMN IF NOT EXISTS externaldocket VARCHAR(50) NULL, ADD COLUMN IF NOT EXISTS rpsid INT NULL,
    ADD COLUMN IF NOT EXISTS CANCELDATE DATE NULL, ADD COLUMN IF NOT EXISTS INVOICETIME VARCHAR(8) NULL,
    ADD COLUMN IF NOT EXISTS INVOICEBYCODE VARCHAR(20) NULL, ADD COLUMN IF NOT EXISTS INVOICEBALANCE DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS DRCONFIRM VARCHAR(1) NULL, ADD COLUMN IF NOT EXISTS DRCONFIRMBYCODE VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS DRCONFIRMDATE DATE NULL, ADD COLUMN IF NOT EXISTS DIESELCODE VARCHAR(30) NULL,
    ADD COLUMN IF NOT EXISTS OILAMOUNT DECIMAL(18,2) NULL, ADD COLUMN IF NOT EXISTS OILEXCL DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS HANDELINGFEESUB DECIMAL(18,2) NULL, ADD COLUMN IF NOT EXISTS HANDELINGFEEVAT DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS HANDELINGFEETOTAL DECIMAL(18,2) NULL;
ALTER TABLE diesel_depots ADD COLUMN IF NOT EXISTS tfndepotcode VARCHAR(20) NULL, ADD COLUMN IF NOT EXISTS tfnsuppliercode VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS tfnproduct VARCHAR(10) NULL, ADD COLUMN IF NOT EXISTS tfninternalproduct INT NULL,
    ADD COLUMN IF NOT EXISTS tfnuseinvoice VARCHAR(1) NULL, ADD COLUMN IF NOT EXISTS RPSSupplier VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS RPSonlinelink VARCHAR(1) NULL, ADD COLUMN IF NOT EXISTS bbsoftonlinelink VARCHAR(1) NULL,
    ADD COLUMN IF NOT EXISTS bbsoftsupplier VARCHAR(20) NULL, ADD COLUMN IF NOT EXISTS bbsoftAPIKey VARCHAR(255) NULL,
    ADD COLUMN IF NOT EXISTS bbsoftAccountNo VARCHAR(50) NULL, ADD COLUMN IF NOT EXISTS depotflowonlinelink VARCHAR(1) NULL,
    ADD COLUMN IF NOT EXISTS depotflowSupplier VARCHAR(20) NULL, ADD COLUMN IF NOT EXISTS depotflowAPIKey VARCHAR(255) NULL,
    ADD COLUMN IF NOT EXISTS melnezotoken VARCHAR(255) NULL, ADD COLUMN IF NOT EXISTS melnezoenvironment VARCHAR(10) NULL,
    ADD COLUMN IF NOT EXISTS xfuelssuppliers VARCHAR(20) NULL, ADD COLUMN IF NOT EXISTS tfflsupplier VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS tungstenonlinelink VARCHAR(1) NULL, ADD COLUMN IF NOT EXISTS tungstenDepot VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS tungstenSupplier VARCHAR(20) NULL, ADD COLUMN IF NOT EXISTS tugstensupplier VARCHAR(20) NULL;
ALTER TABLE workemail ADD COLUMN IF NOT EXISTS access_tfn_balance_diesel INT NULL, ADD COLUMN IF NOT EXISTS access_tfn_balance_washbay INT NULL, ADD COLUMN IF NOT EXISTS WORKEMAIL VARCHAR(255) NULL;
ALTER TABLE washbay_depots ADD COLUMN IF NOT EXISTS tfn_supplier VARCHAR(20) NULL;
ALTER TABLE supplierapiaccessinfo ADD COLUMN IF NOT EXISTS suppliercode VARCHAR(20) NULL;
-- end area: fuel-tfn-pulls

-- area: fuel-providers
ALTER TABLE dieseltrans ADD COLUMN IF NOT EXISTS CANCELDATE DATETIME NULL, ADD COLUMN IF NOT EXISTS rpsid INT NULL,
    ADD COLUMN IF NOT EXISTS tdnorderid VARCHAR(50) NULL;
ALTER TABLE diesel_depots ADD COLUMN IF NOT EXISTS tungstenDepot VARCHAR(20) NULL, ADD COLUMN IF NOT EXISTS tungstenSupplier VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS tugstensupplier VARCHAR(20) NULL, ADD COLUMN IF NOT EXISTS RPSDepot VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS RPSSupplier VARCHAR(20) NULL, ADD COLUMN IF NOT EXISTS tdndepotcode VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS depotflowDepot INT NULL, ADD COLUMN IF NOT EXISTS depotflowAPIKey VARCHAR(200) NULL,
    ADD COLUMN IF NOT EXISTS bbsoftAPIKey VARCHAR(200) NULL, ADD COLUMN IF NOT EXISTS bbsoftAccountNo VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS bbsoftfueltype INT NULL, ADD COLUMN IF NOT EXISTS tfflsupplier VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS tffldepotcode VARCHAR(20) NULL, ADD COLUMN IF NOT EXISTS tffldepot VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS xfuelssuppliers VARCHAR(20) NULL, ADD COLUMN IF NOT EXISTS melnezotoken VARCHAR(200) NULL,
    ADD COLUMN IF NOT EXISTS melnezoenvironment VARCHAR(10) NULL, ADD COLUMN IF NOT EXISTS xfuelsdepotcode VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS melnezodepotcode VARCHAR(20) NULL;
ALTER TABLE apiservers ADD COLUMN IF NOT EXISTS apidescription VARCHAR(100) NULL, ADD COLUMN IF NOT EXISTS apiurl VARCHAR(255) NULL,
    ADD COLUMN IF NOT EXISTS accesstokenurl VARCHAR(255) NULL, ADD COLUMN IF NOT EXISTS apiuser VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS apipassword VARCHAR(255) NULL, ADD COLUMN IF NOT EXISTS apikey VARCHAR(255) NULL,
    ADD COLUMN IF NOT EXISTS apiaccount VARCHAR(100) NULL, ADD COLUMN IF NOT EXISTS organisationId VARCHAR(100) NULL;
ALTER TABLE apiserverschild ADD COLUMN IF NOT EXISTS apiaccountno VARCHAR(100) NULL, ADD COLUMN IF NOT EXISTS apiuser VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS apipassword VARCHAR(255) NULL, ADD COLUMN IF NOT EXISTS apikey VARCHAR(255) NULL;
ALTER TABLE workemail ADD COLUMN IF NOT EXISTS tdndriverid VARCHAR(50) NULL, ADD COLUMN IF NOT EXISTS fuelu2driverid VARCHAR(45) NULL,
    ADD COLUMN IF NOT EXISTS smsonly VARCHAR(1) NULL;
ALTER TABLE truckinfo ADD COLUMN IF NOT EXISTS TDNvehicleId VARCHAR(50) NULL, ADD COLUMN IF NOT EXISTS fuelu2truckid VARCHAR(45) NULL;
ALTER TABLE diesel_depots ADD COLUMN IF NOT EXISTS fuelu2Depot VARCHAR(45) NULL, ADD COLUMN IF NOT EXISTS fuelu2Supplier VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS fuelu2onlinelink VARCHAR(1) NULL, ADD COLUMN IF NOT EXISTS fuelu2Product VARCHAR(45) NULL,
    ADD COLUMN IF NOT EXISTS autocanceldays INT NULL, ADD COLUMN IF NOT EXISTS fmsdepotcode INT NULL;
ALTER TABLE dieseltrans ADD COLUMN IF NOT EXISTS fuelu2pushed VARCHAR(1) NULL DEFAULT 'N', ADD COLUMN IF NOT EXISTS fuelu2errormsg TEXT NULL;
ALTER TABLE diesel_depots ADD COLUMN IF NOT EXISTS DEPOTEMAIL VARCHAR(150) NULL, ADD COLUMN IF NOT EXISTS stremoteurl VARCHAR(255) NULL,
    ADD COLUMN IF NOT EXISTS stapikey VARCHAR(255) NULL, ADD COLUMN IF NOT EXISTS stapisecret VARCHAR(255) NULL, ADD COLUMN IF NOT EXISTS stsubcode VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS splitownfleet VARCHAR(1) NULL, ADD COLUMN IF NOT EXISTS ownfleetaccount VARCHAR(20) NULL;
ALTER TABLE truckinfo ADD COLUMN IF NOT EXISTS SUBCODE VARCHAR(20) NULL, ADD COLUMN IF NOT EXISTS ACTIVE VARCHAR(1) NULL;
-- end area: fuel-providers

-- area: fuel-depots
ALTER TABLE dieseltrans ADD COLUMN IF NOT EXISTS asset_type VARCHAR(20), ADD COLUMN IF NOT EXISTS burn_rate_lh DECIMAL(18,4), ADD COLUMN IF NOT EXISTS externaldocket VARCHAR(50);
ALTER TABLE jobcardtypes ADD COLUMN IF NOT EXISTS washcost CHAR(1);
ALTER TABLE dieseltrans ADD COLUMN IF NOT EXISTS canceldate DATETIME, ADD COLUMN IF NOT EXISTS tfnpushed VARCHAR(1) DEFAULT 'N', ADD COLUMN IF NOT EXISTS tfnerrormsg TEXT;
ALTER TABLE diesel_depots ADD COLUMN IF NOT EXISTS tfnsuppliercode VARCHAR(20), ADD COLUMN IF NOT EXISTS tfndepotcode INT;
ALTER TABLE diesel_depots ADD COLUMN IF NOT EXISTS DELVADDRESS1 VARCHAR(100) NULL, ADD COLUMN IF NOT EXISTS DELVADDRESS2 VARCHAR(100) NULL, ADD COLUMN IF NOT EXISTS DELVADDRESS3 VARCHAR(100) NULL, ADD COLUMN IF NOT EXISTS DELVADDRESS4 VARCHAR(100) NULL, ADD COLUMN IF NOT EXISTS DELVADDRESSCODE VARCHAR(20) NULL, ADD COLUMN IF NOT EXISTS DEPOTCONTACTPERSONE VARCHAR(100) NULL, ADD COLUMN IF NOT EXISTS wholesalelic VARCHAR(50) NULL, ADD COLUMN IF NOT EXISTS region INT NULL, ADD COLUMN IF NOT EXISTS autocanceldays INT NULL, ADD COLUMN IF NOT EXISTS autocancelorders VARCHAR(1) NULL, ADD COLUMN IF NOT EXISTS CARDSYSTEM VARCHAR(1) NULL, ADD COLUMN IF NOT EXISTS CONTROLSTOCK VARCHAR(1) NULL, ADD COLUMN IF NOT EXISTS fuelonlinesystem VARCHAR(1) NULL, ADD COLUMN IF NOT EXISTS fuelmanmanualorders VARCHAR(1) NULL, ADD COLUMN IF NOT EXISTS fuelmancardpayments VARCHAR(1) NULL, ADD COLUMN IF NOT EXISTS fuelmancashpayments VARCHAR(1) NULL, ADD COLUMN IF NOT EXISTS melnezotoken VARCHAR(255) NULL, ADD COLUMN IF NOT EXISTS melnezodepotcode VARCHAR(50) NULL, ADD COLUMN IF NOT EXISTS melnezoenvironment VARCHAR(10) NULL, ADD COLUMN IF NOT EXISTS stautocreateorder VARCHAR(1) NULL, ADD COLUMN IF NOT EXISTS splitownfleet VARCHAR(1) NULL, ADD COLUMN IF NOT EXISTS ownfleetaccount VARCHAR(20) NULL, ADD COLUMN IF NOT EXISTS stremoteurl VARCHAR(255) NULL, ADD COLUMN IF NOT EXISTS stapikey VARCHAR(255) NULL, ADD COLUMN IF NOT EXISTS stapisecret VARCHAR(255) NULL, ADD COLUMN IF NOT EXISTS stsubcode VARCHAR(20) NULL, ADD COLUMN IF NOT EXISTS tfnproduct VARCHAR(50) NULL, ADD COLUMN IF NOT EXISTS tfnuseinvoice VARCHAR(1) NULL, ADD COLUMN IF NOT EXISTS tfninternalproduct VARCHAR(20) NULL, ADD COLUMN IF NOT EXISTS tfnusername VARCHAR(100) NULL, ADD COLUMN IF NOT EXISTS tfnpassword VARCHAR(100) NULL, ADD COLUMN IF NOT EXISTS tfncustomernumber VARCHAR(50) NULL, ADD COLUMN IF NOT EXISTS tfnenvironment VARCHAR(10) NULL, ADD COLUMN IF NOT EXISTS fmsdepotcode INT NULL, ADD COLUMN IF NOT EXISTS fmsfueltype INT NULL, ADD COLUMN IF NOT EXISTS xfuelssuppliers VARCHAR(20) NULL, ADD COLUMN IF NOT EXISTS xfuelsdepotcode INT NULL, ADD COLUMN IF NOT EXISTS xfuelfueltype INT NULL, ADD COLUMN IF NOT EXISTS bbsoftsupplier VARCHAR(20) NULL, ADD COLUMN IF NOT EXISTS bbsoftfueltype INT NULL, ADD COLUMN IF NOT EXISTS bbsoftAPIKey VARCHAR(255) NULL, ADD COLUMN IF NOT EXISTS bbsoftAccountNo VARCHAR(50) NULL, ADD COLUMN IF NOT EXISTS tfflsupplier VARCHAR(20) NULL, ADD COLUMN IF NOT EXISTS tffldepotcode INT NULL, ADD COLUMN IF NOT EXISTS tfflfueltype INT NULL, ADD COLUMN IF NOT EXISTS RPSSupplier VARCHAR(20) NULL, ADD COLUMN IF NOT EXISTS RPSDepot INT NULL, ADD COLUMN IF NOT EXISTS fuelu2Supplier VARCHAR(20) NULL, ADD COLUMN IF NOT EXISTS fuelu2Depot VARCHAR(45) NULL, ADD COLUMN IF NOT EXISTS fuelu2Product VARCHAR(45) NULL, ADD COLUMN IF NOT EXISTS depotflowSupplier VARCHAR(20) NULL, ADD COLUMN IF NOT EXISTS depotflowDepot INT NULL, ADD COLUMN IF NOT EXISTS tungstenSupplier VARCHAR(20) NULL, ADD COLUMN IF NOT EXISTS tugstensupplier VARCHAR(20) NULL, ADD COLUMN IF NOT EXISTS tungstenDepot VARCHAR(50) NULL, ADD COLUMN IF NOT EXISTS BULKORDERPREFIX VARCHAR(3) NULL, ADD COLUMN IF NOT EXISTS INVENTORYGL VARCHAR(20) NULL, ADD COLUMN IF NOT EXISTS INVOICECODE INT NULL, ADD COLUMN IF NOT EXISTS OCODE INT NULL;
ALTER TABLE depot_price_list ADD COLUMN IF NOT EXISTS PRICECONFIRMED CHAR(1) NULL, ADD COLUMN IF NOT EXISTS PRICECONFIRMDATE DATE NULL, ADD COLUMN IF NOT EXISTS PRICECONFIRMBY VARCHAR(25) NULL,
    ADD COLUMN IF NOT EXISTS PRICELOADDATE DATE NULL, ADD COLUMN IF NOT EXISTS PRICELOADBY VARCHAR(25) NULL, ADD COLUMN IF NOT EXISTS ID INT NULL;
-- The price screens read the row's PRICECONFIRMED by that name (an earlier section adds it in lower case).
ALTER TABLE depot_price_list CHANGE COLUMN IF EXISTS priceconfirmed PRICECONFIRMED VARCHAR(1) NULL;
ALTER TABLE audittrans ADD COLUMN IF NOT EXISTS bulkdiesel CHAR(1) NULL;
ALTER TABLE tffl_depots ADD COLUMN IF NOT EXISTS tffl_depot_location VARCHAR(100) NULL;
ALTER TABLE apitypes ADD COLUMN IF NOT EXISTS display VARCHAR(10) NULL;
-- New depots get the next DEPOTCODE (CreateDepot reads LAST_INSERT_ID()).
ALTER TABLE diesel_depots MODIFY DEPOTCODE INT NOT NULL AUTO_INCREMENT;
-- end area: fuel-depots

-- area: loads
ALTER TABLE truckinfo ADD COLUMN IF NOT EXISTS FLEETNO VARCHAR(20) NULL, ADD COLUMN IF NOT EXISTS CRNUMBER VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS CARDNUMBER VARCHAR(40) NULL, ADD COLUMN IF NOT EXISTS MAKE VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS MODEL VARCHAR(50) NULL, ADD COLUMN IF NOT EXISTS SITECODE INT NULL,
    ADD COLUMN IF NOT EXISTS CATEGORY INT NULL, ADD COLUMN IF NOT EXISTS VEHGROUP INT NULL,
    ADD COLUMN IF NOT EXISTS COSTGROUP INT NULL, ADD COLUMN IF NOT EXISTS SUSPENDED VARCHAR(1) NULL DEFAULT 'N',
    ADD COLUMN IF NOT EXISTS SUSPENDEDDATE DATE NULL;
ALTER TABLE subgeneralinfo ADD COLUMN IF NOT EXISTS CRNAME VARCHAR(100) NULL, ADD COLUMN IF NOT EXISTS CRE_TEL_NO1 VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS CRE_E_MAIL VARCHAR(100) NULL;
ALTER TABLE clients ADD COLUMN IF NOT EXISTS DEB_NAME VARCHAR(100) NULL;
ALTER TABLE clients_info ADD COLUMN IF NOT EXISTS DEB_VAT_NO VARCHAR(50) NULL, ADD COLUMN IF NOT EXISTS DEB_TEL_NO1 VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS DEB_INVOICE_EMAIL VARCHAR(500) NULL, ADD COLUMN IF NOT EXISTS DEB_POSTAL_NO1 VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS DEB_POSTAL_NO2 VARCHAR(100) NULL;
ALTER TABLE drivers ADD COLUMN IF NOT EXISTS FULLNAMES VARCHAR(200) NULL, ADD COLUMN IF NOT EXISTS DRIVERCELL VARCHAR(30) NULL;
ALTER TABLE city ADD COLUMN IF NOT EXISTS NAME VARCHAR(100) NULL;
ALTER TABLE loadinginfo ADD COLUMN IF NOT EXISTS NAME VARCHAR(100) NULL;
ALTER TABLE sites ADD COLUMN IF NOT EXISTS DESCRIPTION VARCHAR(100) NULL, ADD COLUMN IF NOT EXISTS SUSPENDED VARCHAR(1) NULL DEFAULT 'N';
ALTER TABLE vehgroups ADD COLUMN IF NOT EXISTS DESCRIPTION VARCHAR(100) NULL, ADD COLUMN IF NOT EXISTS SUSPENDED VARCHAR(1) NULL DEFAULT 'N';
ALTER TABLE vehcategories ADD COLUMN IF NOT EXISTS DESCRIPTION VARCHAR(100) NULL, ADD COLUMN IF NOT EXISTS SUSPENDED VARCHAR(1) NULL DEFAULT 'N';
ALTER TABLE costgroups ADD COLUMN IF NOT EXISTS DESCRIPTION VARCHAR(100) NULL, ADD COLUMN IF NOT EXISTS SUSPENDED VARCHAR(1) NULL DEFAULT 'N';
ALTER TABLE system_monthend ADD COLUMN IF NOT EXISTS ClosePeriod INT NULL, ADD COLUMN IF NOT EXISTS OpenPeriod INT NULL;
ALTER TABLE budgets_ownfleet ADD COLUMN IF NOT EXISTS monthno INT NULL, ADD COLUMN IF NOT EXISTS yearno INT NULL,
    ADD COLUMN IF NOT EXISTS costcode INT NULL, ADD COLUMN IF NOT EXISTS revenuetotal DECIMAL(18,2) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS surplustotal DECIMAL(18,2) NULL DEFAULT 0, ADD COLUMN IF NOT EXISTS dayaveragetotal DECIMAL(18,2) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS dayfirstwarning DECIMAL(18,2) NULL DEFAULT 0, ADD COLUMN IF NOT EXISTS daysecondwarning DECIMAL(18,2) NULL DEFAULT 0;
ALTER TABLE dieseltrans ADD COLUMN IF NOT EXISTS HORSEREGNO VARCHAR(20) NULL, ADD COLUMN IF NOT EXISTS FLEETNO VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS SUBCODE VARCHAR(20) NULL, ADD COLUMN IF NOT EXISTS DRIVERNUMBER VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS DEPOTCODE INT NULL, ADD COLUMN IF NOT EXISTS ORDERDATE DATETIME NULL,
    ADD COLUMN IF NOT EXISTS ORDERTIME TIME NULL, ADD COLUMN IF NOT EXISTS ODOREADING INT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS ORDERLITER DECIMAL(18,2) NULL DEFAULT 0, ADD COLUMN IF NOT EXISTS ORDERAMOUNT DECIMAL(18,2) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS DEPOTPRICE DECIMAL(18,4) NULL DEFAULT 0, ADD COLUMN IF NOT EXISTS INVOICED VARCHAR(1) NULL DEFAULT 'N',
    ADD COLUMN IF NOT EXISTS INVOICELITERS DECIMAL(18,2) NULL DEFAULT 0, ADD COLUMN IF NOT EXISTS INVOICEAMOUNT DECIMAL(18,2) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS INVOICEPRICE DECIMAL(18,4) NULL DEFAULT 0, ADD COLUMN IF NOT EXISTS CANCELORDER VARCHAR(1) NULL DEFAULT 'N',
    ADD COLUMN IF NOT EXISTS KWSORDER VARCHAR(30) NULL, ADD COLUMN IF NOT EXISTS externalorderno VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS fueltype INT NULL, ADD COLUMN IF NOT EXISTS fuelfulltype INT NULL;
ALTER TABLE diesel_depots ADD COLUMN IF NOT EXISTS DEPOTNAME VARCHAR(100) NULL;
ALTER TABLE maintenance_schedules ADD COLUMN IF NOT EXISTS fleetno VARCHAR(20) NULL, ADD COLUMN IF NOT EXISTS regno VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS vehicletype VARCHAR(20) NULL, ADD COLUMN IF NOT EXISTS scheduledate DATE NULL,
    ADD COLUMN IF NOT EXISTS servicetypeid INT NULL, ADD COLUMN IF NOT EXISTS servicetypename VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS status VARCHAR(20) NULL, ADD COLUMN IF NOT EXISTS notes TEXT NULL,
    ADD COLUMN IF NOT EXISTS estimatedkilos INT NULL DEFAULT 0, ADD COLUMN IF NOT EXISTS supplierid VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS suppliername VARCHAR(100) NULL, ADD COLUMN IF NOT EXISTS startat DATETIME NULL,
    ADD COLUMN IF NOT EXISTS endat DATETIME NULL, ADD COLUMN IF NOT EXISTS est_startat DATETIME NULL,
    ADD COLUMN IF NOT EXISTS est_endat DATETIME NULL, ADD COLUMN IF NOT EXISTS trailera_fleetno VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS trailera_regno VARCHAR(20) NULL, ADD COLUMN IF NOT EXISTS trailerb_fleetno VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS trailerb_regno VARCHAR(20) NULL, ADD COLUMN IF NOT EXISTS createdby VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS createddate DATETIME NULL DEFAULT CURRENT_TIMESTAMP;
ALTER TABLE companyinfo ADD COLUMN IF NOT EXISTS ftpserver VARCHAR(100) NULL, ADD COLUMN IF NOT EXISTS ftpport INT NULL,
    ADD COLUMN IF NOT EXISTS ftpuser VARCHAR(50) NULL, ADD COLUMN IF NOT EXISTS ftppassword VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS basescanfolder VARCHAR(255) NULL, ADD COLUMN IF NOT EXISTS usenewscan VARCHAR(1) NULL;
ALTER TABLE contracts ADD COLUMN IF NOT EXISTS CONTRACTNAME VARCHAR(100) NULL, ADD COLUMN IF NOT EXISTS maxdrivetime VARCHAR(10) NULL,
    ADD COLUMN IF NOT EXISTS fuel_consumption DECIMAL(10,2) NULL;
ALTER TABLE contracts ADD COLUMN IF NOT EXISTS DEBCODE VARCHAR(20) NULL, ADD COLUMN IF NOT EXISTS SHORTDESC VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS COMPLETED VARCHAR(1) NULL DEFAULT 'N', ADD COLUMN IF NOT EXISTS INVVAT VARCHAR(1) NULL DEFAULT 'N',
    ADD COLUMN IF NOT EXISTS LOADCOUNTRYNO INT NULL, ADD COLUMN IF NOT EXISTS LOADPROVINCENO INT NULL,
    ADD COLUMN IF NOT EXISTS LOADCITYNO INT NULL, ADD COLUMN IF NOT EXISTS LOADINGNO INT NULL,
    ADD COLUMN IF NOT EXISTS OFFLOADCOUNTRYNO INT NULL, ADD COLUMN IF NOT EXISTS OFFLOADPROVINCENO INT NULL,
    ADD COLUMN IF NOT EXISTS OFFLOADCITYNO INT NULL, ADD COLUMN IF NOT EXISTS OFFLOADINGNO INT NULL,
    ADD COLUMN IF NOT EXISTS INVLOADING VARCHAR(1) NULL DEFAULT 'N', ADD COLUMN IF NOT EXISTS INVOFFLOADING VARCHAR(1) NULL DEFAULT 'N';
ALTER TABLE contract_price_list ADD COLUMN IF NOT EXISTS CONTRACTNO INT NULL, ADD COLUMN IF NOT EXISTS STARTDATE DATE NULL,
    ADD COLUMN IF NOT EXISTS ENDDATE DATE NULL, ADD COLUMN IF NOT EXISTS COSTPRICE DECIMAL(18,4) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS SUBPRICE DECIMAL(18,4) NULL DEFAULT 0;
ALTER TABLE trailerainfo ADD COLUMN IF NOT EXISTS FLEETNO VARCHAR(20) NULL, ADD COLUMN IF NOT EXISTS COMPANY VARCHAR(25) NULL,
    ADD COLUMN IF NOT EXISTS SUSPENDED VARCHAR(1) NULL DEFAULT 'N', ADD COLUMN IF NOT EXISTS COSTGROUP INT NULL,
    ADD COLUMN IF NOT EXISTS VEHGROUP INT NULL, ADD COLUMN IF NOT EXISTS TRAILERPOS INT NULL;
ALTER TABLE subgeneralinfo ADD COLUMN IF NOT EXISTS CURRENTBALANCE DECIMAL(18,2) NULL DEFAULT 0;
ALTER TABLE audittrans ADD COLUMN IF NOT EXISTS TRANTYPE VARCHAR(5) NULL, ADD COLUMN IF NOT EXISTS TRANNO VARCHAR(30) NULL,
    ADD COLUMN IF NOT EXISTS ACCOUNT VARCHAR(20) NULL, ADD COLUMN IF NOT EXISTS TRANDATE DATE NULL,
    ADD COLUMN IF NOT EXISTS TRANPERIOD VARCHAR(10) NULL, ADD COLUMN IF NOT EXISTS TRANUSER VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS DEBITAMOUNT DECIMAL(18,2) NULL DEFAULT 0, ADD COLUMN IF NOT EXISTS CREDITAMOUNT DECIMAL(18,2) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS SUBTOTAL DECIMAL(18,2) NULL DEFAULT 0, ADD COLUMN IF NOT EXISTS VATAMOUNT DECIMAL(18,2) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS QTY DECIMAL(18,3) NULL DEFAULT 0, ADD COLUMN IF NOT EXISTS UNITPRICE DECIMAL(18,4) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS LOADDIESELORDER INT NULL, ADD COLUMN IF NOT EXISTS FINCODE VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS FULLPAID VARCHAR(1) NULL DEFAULT 'N', ADD COLUMN IF NOT EXISTS SYSTEMTYPE INT NULL,
    ADD COLUMN IF NOT EXISTS SYSTEMDATETIME DATETIME NULL;
ALTER TABLE audittransdetail ADD COLUMN IF NOT EXISTS audittransno INT NULL, ADD COLUMN IF NOT EXISTS glcode VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS debitamount DECIMAL(18,2) NULL DEFAULT 0, ADD COLUMN IF NOT EXISTS creditamount DECIMAL(18,2) NULL DEFAULT 0;
-- Load capture (api/loads, api/loads/planner/capture); a load without a contract takes the client's VAT flag.
ALTER TABLE clients ADD COLUMN IF NOT EXISTS INVVAT VARCHAR(1) NULL DEFAULT 'N';
ALTER TABLE loadcons ADD COLUMN IF NOT EXISTS BATCHIMPORT VARCHAR(1) NULL DEFAULT 'N', ADD COLUMN IF NOT EXISTS driver2 VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS LOADINGARRTIME DATETIME NULL, ADD COLUMN IF NOT EXISTS LOADINGDEPTIME DATETIME NULL,
    ADD COLUMN IF NOT EXISTS OFFLOADINGARRTIME DATETIME NULL, ADD COLUMN IF NOT EXISTS OFFLOADINGDEPTIME DATETIME NULL,
    ADD COLUMN IF NOT EXISTS LOADTYPES INT NULL, ADD COLUMN IF NOT EXISTS BOOKINGDATE DATE NULL, ADD COLUMN IF NOT EXISTS BOOKINGTIME TIME NULL,
    ADD COLUMN IF NOT EXISTS LOADINGNO2 INT NULL, ADD COLUMN IF NOT EXISTS LOADINGNO3 INT NULL,
    ADD COLUMN IF NOT EXISTS OFFLOADINGNO2 INT NULL, ADD COLUMN IF NOT EXISTS OFFLOADINGNO3 INT NULL,
    ADD COLUMN IF NOT EXISTS INVRATE VARCHAR(1) NULL DEFAULT 'N', ADD COLUMN IF NOT EXISTS MEMO TEXT NULL;
-- Planner consignment fields (api/loads/planner/update, api/loads/{id}/date).
ALTER TABLE loadcons ADD COLUMN IF NOT EXISTS authorised INT NULL DEFAULT 0, ADD COLUMN IF NOT EXISTS servicecode VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS consdate DATETIME NULL, ADD COLUMN IF NOT EXISTS consdue DATETIME NULL, ADD COLUMN IF NOT EXISTS consetd DATETIME NULL,
    ADD COLUMN IF NOT EXISTS unitno VARCHAR(20) NULL, ADD COLUMN IF NOT EXISTS trailerno VARCHAR(20) NULL, ADD COLUMN IF NOT EXISTS trailerno2 VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS rfid VARCHAR(50) NULL, ADD COLUMN IF NOT EXISTS mawb VARCHAR(50) NULL, ADD COLUMN IF NOT EXISTS awb VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS hawb VARCHAR(50) NULL, ADD COLUMN IF NOT EXISTS hawbother VARCHAR(50) NULL, ADD COLUMN IF NOT EXISTS loadtype VARCHAR(10) NULL,
    ADD COLUMN IF NOT EXISTS loadarea VARCHAR(50) NULL, ADD COLUMN IF NOT EXISTS cargo VARCHAR(255) NULL, ADD COLUMN IF NOT EXISTS flightno VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS flightdate DATETIME NULL, ADD COLUMN IF NOT EXISTS inspleave DATETIME NULL, ADD COLUMN IF NOT EXISTS agentleave DATETIME NULL,
    ADD COLUMN IF NOT EXISTS ConsDeparture DATETIME NULL, ADD COLUMN IF NOT EXISTS ConsComplete DATETIME NULL, ADD COLUMN IF NOT EXISTS clerky VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS plates VARCHAR(50) NULL, ADD COLUMN IF NOT EXISTS trailertype VARCHAR(10) NULL, ADD COLUMN IF NOT EXISTS pallets INT NULL,
    ADD COLUMN IF NOT EXISTS physpal INT NULL, ADD COLUMN IF NOT EXISTS shortname VARCHAR(50) NULL, ADD COLUMN IF NOT EXISTS deliveryadd VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS costhandlingatcomp DECIMAL(18,2) NULL, ADD COLUMN IF NOT EXISTS foreigntrailno VARCHAR(30) NULL,
    ADD COLUMN IF NOT EXISTS nomanifestsreq INT NULL, ADD COLUMN IF NOT EXISTS rebilled VARCHAR(1) NULL, ADD COLUMN IF NOT EXISTS safenetdiscount DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS safenet VARCHAR(1) NULL, ADD COLUMN IF NOT EXISTS fixeddisc DECIMAL(18,2) NULL, ADD COLUMN IF NOT EXISTS agreeddisc DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS custommanifestadded VARCHAR(1) NULL, ADD COLUMN IF NOT EXISTS custommanifestcode VARCHAR(30) NULL,
    ADD COLUMN IF NOT EXISTS consattempts INT NULL, ADD COLUMN IF NOT EXISTS autodt VARCHAR(1) NULL;
ALTER TABLE loadconslots ADD COLUMN IF NOT EXISTS loadconno INT NULL, ADD COLUMN IF NOT EXISTS Date DATETIME NULL,
    ADD COLUMN IF NOT EXISTS No INT NULL, ADD COLUMN IF NOT EXISTS PCode VARCHAR(20) NULL, ADD COLUMN IF NOT EXISTS PName VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS DCode VARCHAR(20) NULL, ADD COLUMN IF NOT EXISTS DName VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS PDate DATETIME NULL, ADD COLUMN IF NOT EXISTS PTime DATETIME NULL,
    ADD COLUMN IF NOT EXISTS DDate DATETIME NULL, ADD COLUMN IF NOT EXISTS DTime DATETIME NULL, ADD COLUMN IF NOT EXISTS Km DECIMAL(18,2) NULL DEFAULT 0;
ALTER TABLE truckinfo ADD COLUMN IF NOT EXISTS ALLOCATED VARCHAR(1) NULL DEFAULT 'N', ADD COLUMN IF NOT EXISTS ALLOCATEDLOADS INT NULL DEFAULT 0;
-- Load audit actions such as UPDATE_OPERATION_GROUP are longer than 20 characters.
ALTER TABLE audit_logs MODIFY COLUMN action VARCHAR(50) NULL;
-- The document store (api/documents) names the scan tables in capitals: on a case-sensitive server
-- these views lead the capital names to the same tables.
CREATE OR REPLACE VIEW SCANCSLOADS AS SELECT * FROM scancsloads;
CREATE OR REPLACE VIEW SCANCSDRIVERS AS SELECT * FROM scancsdrivers;
CREATE OR REPLACE VIEW SCANCSSUBS AS SELECT * FROM scancssubs;
CREATE OR REPLACE VIEW SCANCSVEHICLES AS SELECT * FROM scancsvehicles;
-- External API credentials (api/external): hashed secret, allowed caller IPs, creation and last use.
ALTER TABLE external_api_credentials ADD COLUMN IF NOT EXISTS api_secret_hash VARCHAR(255) NULL, ADD COLUMN IF NOT EXISTS allowed_ips VARCHAR(500) NULL, ADD COLUMN IF NOT EXISTS created_at DATETIME NULL, ADD COLUMN IF NOT EXISTS last_used_at DATETIME NULL;
-- end area: loads

-- area: contracts-invoicing
ALTER TABLE contract_tonnage_allocations ADD COLUMN IF NOT EXISTS own_fleet_tons DECIMAL(18,3) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS subs_fleet_tons DECIMAL(18,3) NULL DEFAULT 0, ADD COLUMN IF NOT EXISTS subs_target_loads INT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS notes TEXT NULL, ADD COLUMN IF NOT EXISTS created_by VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS created_at DATETIME NULL, ADD COLUMN IF NOT EXISTS modified_by VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS modified_at DATETIME NULL;
ALTER TABLE loadcons ADD COLUMN IF NOT EXISTS CINVOICEDDATE DATETIME NULL;
ALTER TABLE loadinginfo ADD COLUMN IF NOT EXISTS CITYNO INT NULL;
ALTER TABLE loadcons ADD COLUMN IF NOT EXISTS CDUEDATE DATETIME NULL, ADD COLUMN IF NOT EXISTS CMLINV VARCHAR(1) NULL DEFAULT 'N',
    ADD COLUMN IF NOT EXISTS LINKEDINV VARCHAR(1) NULL DEFAULT 'N', ADD COLUMN IF NOT EXISTS CCREDITAMOUNT DECIMAL(18,2) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS CCREDITDATE DATETIME NULL, ADD COLUMN IF NOT EXISTS CDEBIT VARCHAR(1) NULL DEFAULT 'N',
    ADD COLUMN IF NOT EXISTS CDEBITAMOUNT DECIMAL(18,2) NULL DEFAULT 0, ADD COLUMN IF NOT EXISTS CDEBITDATE DATETIME NULL,
    ADD COLUMN IF NOT EXISTS SINVNVAT VARCHAR(1) NULL DEFAULT 'N', ADD COLUMN IF NOT EXISTS MULTIITEMLOAD VARCHAR(1) NULL DEFAULT 'N';
ALTER TABLE multiloadinvoices ADD COLUMN IF NOT EXISTS CONTRACTNO INT NULL, ADD COLUMN IF NOT EXISTS INVOICEDATE DATETIME NULL,
    ADD COLUMN IF NOT EXISTS ORDERNO VARCHAR(50) NULL, ADD COLUMN IF NOT EXISTS QTY DECIMAL(18,3) NULL,
    ADD COLUMN IF NOT EXISTS RATE DECIMAL(18,4) NULL, ADD COLUMN IF NOT EXISTS DESCRIPTION VARCHAR(255) NULL,
    ADD COLUMN IF NOT EXISTS VATPERC DECIMAL(5,2) NULL, ADD COLUMN IF NOT EXISTS AMOUNTVATRATE DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS AMOUNTZEROVAT DECIMAL(18,2) NULL, ADD COLUMN IF NOT EXISTS DISCOUNTVATRATE DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS DISCOUNTZERORATE DECIMAL(18,2) NULL, ADD COLUMN IF NOT EXISTS DISCOUNT DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS AMOUNT DECIMAL(18,2) NULL, ADD COLUMN IF NOT EXISTS ADDAMOUNT DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS ADDVAT DECIMAL(18,2) NULL, ADD COLUMN IF NOT EXISTS CREDITEXCL DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS CREDITVAT DECIMAL(18,2) NULL, ADD COLUMN IF NOT EXISTS CREDITTOTAL DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS PROFORMA VARCHAR(1) NULL DEFAULT 'N', ADD COLUMN IF NOT EXISTS CACCOUNT_EXPORT VARCHAR(1) NULL DEFAULT 'N',
    ADD COLUMN IF NOT EXISTS STARTLOADDATE DATETIME NULL, ADD COLUMN IF NOT EXISTS ENDLOADDATE DATETIME NULL,
    ADD COLUMN IF NOT EXISTS MEMO TEXT NULL,
    ADD COLUMN IF NOT EXISTS TOTALEXCL DECIMAL(18,2) AS (COALESCE(AMOUNT, 0)) STORED,
    ADD COLUMN IF NOT EXISTS TOTALVAT DECIMAL(18,2) AS (ROUND((COALESCE(AMOUNTVATRATE, 0) + COALESCE(DISCOUNTVATRATE, 0)) * COALESCE(VATPERC, 0) / 100, 2)) STORED,
    ADD COLUMN IF NOT EXISTS TOTALINCL DECIMAL(18,2) AS (COALESCE(AMOUNT, 0) + ROUND((COALESCE(AMOUNTVATRATE, 0) + COALESCE(DISCOUNTVATRATE, 0)) * COALESCE(VATPERC, 0) / 100, 2)) STORED,
    ADD UNIQUE KEY IF NOT EXISTS uq_multiloadinvoices_invoiceno (INVOICENO);
ALTER TABLE loadconshist ADD COLUMN IF NOT EXISTS CINVOICENO VARCHAR(30) NULL;
ALTER TABLE multiinvoiceadditional ADD COLUMN IF NOT EXISTS AMOUNTEXCL DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS AMOUNTINCL DECIMAL(18,2) NULL, ADD COLUMN IF NOT EXISTS VATPERC DECIMAL(5,2) NULL;
ALTER TABLE contract_price_list ADD COLUMN IF NOT EXISTS DEDPRICE DECIMAL(18,4) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS SPEPRICE DECIMAL(18,4) NULL DEFAULT 0, ADD COLUMN IF NOT EXISTS KMSPRICE DECIMAL(18,4) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS TOLLPRICE DECIMAL(18,4) NULL DEFAULT 0, ADD COLUMN IF NOT EXISTS CONFIREMED VARCHAR(1) NULL DEFAULT 'N',
    ADD COLUMN IF NOT EXISTS PRICELOADDATE DATETIME NULL, ADD COLUMN IF NOT EXISTS PRICELOADBY VARCHAR(10) NULL,
    ADD COLUMN IF NOT EXISTS PRICECONFIRMDATE DATETIME NULL, ADD COLUMN IF NOT EXISTS PRICECONFIRMBY VARCHAR(10) NULL;
-- end area: contracts-invoicing

-- area: customers
ALTER TABLE audittrans ADD COLUMN IF NOT EXISTS TRANTYPE VARCHAR(5) NULL,
    ADD COLUMN IF NOT EXISTS TRANNO VARCHAR(30) NULL, ADD COLUMN IF NOT EXISTS ACCOUNT VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS TRANDATE DATETIME NULL, ADD COLUMN IF NOT EXISTS TRANPERIOD INT NULL,
    ADD COLUMN IF NOT EXISTS REFPERIOD INT NULL, ADD COLUMN IF NOT EXISTS TRANUSER VARCHAR(25) NULL,
    ADD COLUMN IF NOT EXISTS DEBITAMOUNT DECIMAL(18,2) NULL, ADD COLUMN IF NOT EXISTS CREDITAMOUNT DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS SUBTOTAL DECIMAL(18,2) NULL, ADD COLUMN IF NOT EXISTS VATAMOUNT DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS QTY DECIMAL(18,3) NULL, ADD COLUMN IF NOT EXISTS UNITPRICE DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS LINKEDINVNO VARCHAR(30) NULL, ADD COLUMN IF NOT EXISTS LOADDIESELORDER INT NULL,
    ADD COLUMN IF NOT EXISTS REASON VARCHAR(255) NULL, ADD COLUMN IF NOT EXISTS SYSTEMTYPE INT NULL,
    ADD COLUMN IF NOT EXISTS SYSTEMDATETIME DATETIME NULL, ADD COLUMN IF NOT EXISTS CACCOUNT_EXPORT VARCHAR(1) NULL,
    ADD COLUMN IF NOT EXISTS FULLPAID VARCHAR(1) NULL, ADD COLUMN IF NOT EXISTS FINCODE VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS PAYAMOUNT DECIMAL(18,2) NULL, ADD COLUMN IF NOT EXISTS DISCAMOUNT DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS WRITEOFF DECIMAL(18,2) NULL, ADD COLUMN IF NOT EXISTS CNAMOUNT DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS BALANCEDUE DECIMAL(18,2) NULL, ADD COLUMN IF NOT EXISTS TPAYAMOUNT DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS TDISCAMOUNT DECIMAL(18,2) NULL, ADD COLUMN IF NOT EXISTS TWRITEOFF DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS TBALANCEDUE DECIMAL(18,2) NULL, ADD COLUMN IF NOT EXISTS REMITTANCENO INT NULL;
ALTER TABLE clients ADD COLUMN IF NOT EXISTS DEB_NAME VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS SUSPENDED VARCHAR(1) NULL, ADD COLUMN IF NOT EXISTS CREDITLIMIT DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS PREVCL DECIMAL(18,2) NULL, ADD COLUMN IF NOT EXISTS ORDERBALANCE DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS INVOICEBALANCE DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS AVAILIBLECL DECIMAL(18,2) NULL, ADD COLUMN IF NOT EXISTS MAINBALANCE DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS QUOTETYPE VARCHAR(20) NULL, ADD COLUMN IF NOT EXISTS INVOICETYPE VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS invoicetypenoncon VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS singlenoncon VARCHAR(20) NULL, ADD COLUMN IF NOT EXISTS LINKEDINVTYPE VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS STATEMENTTYPE VARCHAR(20) NULL, ADD COLUMN IF NOT EXISTS QUOTESYSTEM VARCHAR(1) NULL,
    ADD COLUMN IF NOT EXISTS SECUREBOOK VARCHAR(1) NULL, ADD COLUMN IF NOT EXISTS SHOWRECLOADS VARCHAR(1) NULL,
    ADD COLUMN IF NOT EXISTS MULTILOADINV VARCHAR(1) NULL, ADD COLUMN IF NOT EXISTS MULTICONTRACT VARCHAR(1) NULL,
    ADD COLUMN IF NOT EXISTS CLIENTLINKED VARCHAR(1) NULL, ADD COLUMN IF NOT EXISTS CLIENTEMAIL VARCHAR(1) NULL,
    ADD COLUMN IF NOT EXISTS EXPORTLIST VARCHAR(1) NULL, ADD COLUMN IF NOT EXISTS EMAILLOADDOCS VARCHAR(1) NULL,
    ADD COLUMN IF NOT EXISTS EXPORTLOADS VARCHAR(1) NULL, ADD COLUMN IF NOT EXISTS RENAMEFIELD VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS ACCOUNTNUMBER VARCHAR(50) NULL, ADD COLUMN IF NOT EXISTS EXPORTPATH VARCHAR(255) NULL,
    ADD COLUMN IF NOT EXISTS MAINTENANCELINKACCOUNT VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS serverip VARCHAR(100) NULL, ADD COLUMN IF NOT EXISTS serverport INT NULL,
    ADD COLUMN IF NOT EXISTS serveruser VARCHAR(100) NULL, ADD COLUMN IF NOT EXISTS serverpassword VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS serveraccount VARCHAR(100) NULL, ADD COLUMN IF NOT EXISTS altserverip VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS altserverport INT NULL, ADD COLUMN IF NOT EXISTS altserveruser VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS altserverpassword VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS serversystem VARCHAR(100) NULL;
ALTER TABLE clients_info ADD COLUMN IF NOT EXISTS DEB_NAME VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS DEB_VAT_NO VARCHAR(50) NULL, ADD COLUMN IF NOT EXISTS DEB_REG_NO VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS DEB_TYPE INT NULL, ADD COLUMN IF NOT EXISTS DEB_SUSPENDED VARCHAR(1) NULL,
    ADD COLUMN IF NOT EXISTS OPENEDDATE DATE NULL, ADD COLUMN IF NOT EXISTS VENDORNO VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS DEB_ADDRESS_NO1 VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS DEB_ADDRESS_NO2 VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS DEB_ADDRESS_NO3 VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS DEB_ADDRESS_NO4 VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS DEB_ADDRESS_CODE VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS DEB_POSTAL_NO1 VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS DEB_POSTAL_NO2 VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS DEB_POSTAL_NO3 VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS DEB_POSTAL_NO4 VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS DEB_POSTAL_CODE VARCHAR(20) NULL, ADD COLUMN IF NOT EXISTS DEB_TEL_NO1 VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS DEB_TEL_NO2 VARCHAR(50) NULL, ADD COLUMN IF NOT EXISTS DEB_TEL_NO3 VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS DEB_FAX_NO VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS DEB_CONTACT_PERSON1 VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS DEB_CONTACT_PERSON2 VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS DEB_CONTACT_PERSON3 VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS DEB_CREDIT_APP VARCHAR(1) NULL, ADD COLUMN IF NOT EXISTS DEB_CREDIT_APP_DATE DATE NULL,
    ADD COLUMN IF NOT EXISTS DEB_CREDIT_APP_DATE_EXP DATE NULL, ADD COLUMN IF NOT EXISTS DEB_AGREEMENT VARCHAR(1) NULL,
    ADD COLUMN IF NOT EXISTS DEB_AGREEMENT_DATE DATE NULL, ADD COLUMN IF NOT EXISTS DEB_AGREEMENT_DATE_EXP DATE NULL,
    ADD COLUMN IF NOT EXISTS DEB_STATEMENT_EMAIL VARCHAR(500) NULL,
    ADD COLUMN IF NOT EXISTS DEB_INVOICE_EMAIL VARCHAR(500) NULL,
    ADD COLUMN IF NOT EXISTS DEB_GENERAL_EMAIL VARCHAR(500) NULL,
    ADD COLUMN IF NOT EXISTS ACCOUNTING_CODE VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS ACCOUNTING_CODE2 VARCHAR(50) NULL, ADD COLUMN IF NOT EXISTS FUELCATEGORY VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS TERM VARCHAR(50) NULL, ADD COLUMN IF NOT EXISTS TRADEDISC VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS INTEREST VARCHAR(20) NULL, ADD COLUMN IF NOT EXISTS sageonlineimport VARCHAR(1) NULL,
    ADD COLUMN IF NOT EXISTS serverip VARCHAR(100) NULL, ADD COLUMN IF NOT EXISTS serverport INT NULL,
    ADD COLUMN IF NOT EXISTS serveruser VARCHAR(100) NULL, ADD COLUMN IF NOT EXISTS serverpassword VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS serveraccount VARCHAR(100) NULL, ADD COLUMN IF NOT EXISTS altserverip VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS altserverport INT NULL, ADD COLUMN IF NOT EXISTS altserveruser VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS altserverpassword VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS serversystem VARCHAR(100) NULL;
ALTER TABLE subgeneralinfo ADD COLUMN IF NOT EXISTS CRNAME VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS SUSPENDED VARCHAR(1) NULL, ADD COLUMN IF NOT EXISTS SUBTYPES INT NULL,
    ADD COLUMN IF NOT EXISTS DIESELLINKACCOUNT VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS MAINTENANCELINKACCOUNT VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS CRE_CONTACT VARCHAR(100) NULL, ADD COLUMN IF NOT EXISTS CRE_TEL_NO1 VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS CRE_E_MAIL VARCHAR(100) NULL, ADD COLUMN IF NOT EXISTS CREDITLIMIT DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS CRE_VAT_NO VARCHAR(50) NULL, ADD COLUMN IF NOT EXISTS CRE_REG_NO VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS CRE_POSTAL_NO1 VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS CRE_POSTAL_NO2 VARCHAR(100) NULL, ADD COLUMN IF NOT EXISTS SUPTERMS INT NULL;
ALTER TABLE companyinfo ADD COLUMN IF NOT EXISTS COMPANYCODE INT NULL,
    ADD COLUMN IF NOT EXISTS COMPANYREG VARCHAR(50) NULL, ADD COLUMN IF NOT EXISTS COMPANYVAT VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS COMPANYTEL VARCHAR(50) NULL, ADD COLUMN IF NOT EXISTS COMPANYFAX VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS ADDRESS1 VARCHAR(100) NULL, ADD COLUMN IF NOT EXISTS ADDRESS2 VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS ADDRESS3 VARCHAR(100) NULL, ADD COLUMN IF NOT EXISTS ADDRESSCODE VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS POSTALADDRESS1 VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS POSTALADDRESS2 VARCHAR(100) NULL, ADD COLUMN IF NOT EXISTS POSTALCODE VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS compemail VARCHAR(150) NULL, ADD COLUMN IF NOT EXISTS emailaddress VARCHAR(150) NULL,
    ADD COLUMN IF NOT EXISTS BANKDETAILS1 VARCHAR(100) NULL, ADD COLUMN IF NOT EXISTS BANKDETAILS2 VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS BANKDETAILS3 VARCHAR(100) NULL, ADD COLUMN IF NOT EXISTS BANKDETAILS4 VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS BANKDETAIL5 VARCHAR(100) NULL, ADD COLUMN IF NOT EXISTS BANKDETAILS6 VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS BANKDETAILS7 VARCHAR(100) NULL, ADD COLUMN IF NOT EXISTS BANKDETAILS8 VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS BANKSTATEMENT VARCHAR(1) NULL, ADD COLUMN IF NOT EXISTS BANKSTATEMENT2 VARCHAR(1) NULL,
    ADD COLUMN IF NOT EXISTS BTBRANCHCODE VARCHAR(20) NULL, ADD COLUMN IF NOT EXISTS BTACCOUNTNO VARCHAR(30) NULL,
    ADD COLUMN IF NOT EXISTS logo LONGBLOB NULL, ADD COLUMN IF NOT EXISTS ftpserver VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS ftpport INT NULL, ADD COLUMN IF NOT EXISTS ftpuser VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS ftppassword VARCHAR(100) NULL, ADD COLUMN IF NOT EXISTS whatsapp_enabled VARCHAR(1) NULL,
    ADD COLUMN IF NOT EXISTS whatsapp_provider VARCHAR(30) NULL,
    ADD COLUMN IF NOT EXISTS whatsapp_api_url VARCHAR(255) NULL,
    ADD COLUMN IF NOT EXISTS whatsapp_api_token VARCHAR(255) NULL,
    ADD COLUMN IF NOT EXISTS whatsapp_phone_number_id VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS whatsapp_business_account_id VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS MAILSERVER VARCHAR(100) NULL, ADD COLUMN IF NOT EXISTS MAILSERVERPORT INT NULL,
    ADD COLUMN IF NOT EXISTS MAILSERVERSSL VARCHAR(1) NULL, ADD COLUMN IF NOT EXISTS MAILSERVERUSER VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS MAILSERVERPASS VARCHAR(100) NULL;
ALTER TABLE dieseltrans ADD COLUMN IF NOT EXISTS INVOICENUMBER VARCHAR(30) NULL,
    ADD COLUMN IF NOT EXISTS CRE_INVNO VARCHAR(30) NULL, ADD COLUMN IF NOT EXISTS CPAIDAMOUNT DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS CTPAIDAMOUNT DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS CINVOICEBALANCE DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS CTINVOICEBALANCE DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS SPAIDAMOUNT DECIMAL(18,2) NULL, ADD COLUMN IF NOT EXISTS STPAIDAMOUNT DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS SINVOICEBALANCE DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS STINVOICEBALANCE DECIMAL(18,2) NULL;
ALTER TABLE systemtypes ADD COLUMN IF NOT EXISTS DESCRIPTION VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS SYSTEMSECTION VARCHAR(50) NULL;
ALTER TABLE glaccounts ADD COLUMN IF NOT EXISTS GLDESCRIPTION VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS bankaccount VARCHAR(1) NULL, ADD COLUMN IF NOT EXISTS SUSPENDED VARCHAR(1) NULL;
ALTER TABLE invoicenumber ADD COLUMN IF NOT EXISTS PREFIX VARCHAR(20) NULL, ADD COLUMN IF NOT EXISTS SUFFIX INT NULL,
    ADD COLUMN IF NOT EXISTS DESCRIPTION VARCHAR(100) NULL, ADD COLUMN IF NOT EXISTS CATEGORY VARCHAR(50) NULL;
ALTER TABLE audit_logs ADD COLUMN IF NOT EXISTS entity_name VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS entity_id VARCHAR(100) NULL, ADD COLUMN IF NOT EXISTS action VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS changed_by_user_code VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS changed_by_user_name VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS pre_change_values LONGTEXT NULL,
    ADD COLUMN IF NOT EXISTS post_change_values LONGTEXT NULL, ADD COLUMN IF NOT EXISTS details TEXT NULL,
    ADD COLUMN IF NOT EXISTS created_at DATETIME NULL;
ALTER TABLE contracts ADD COLUMN IF NOT EXISTS CONTRACTNAME VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS DEBCODE VARCHAR(20) NULL;
ALTER TABLE loadcons ADD COLUMN IF NOT EXISTS LOADCONNO INT NULL, ADD COLUMN IF NOT EXISTS DEBCODE VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS LOADED VARCHAR(1) NULL, ADD COLUMN IF NOT EXISTS OFFLOADED VARCHAR(1) NULL,
    ADD COLUMN IF NOT EXISTS OFFLOADEDDATE DATETIME NULL, ADD COLUMN IF NOT EXISTS REGNO VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS FLEETNO VARCHAR(20) NULL, ADD COLUMN IF NOT EXISTS TRAILERA VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS TRAILERB VARCHAR(20) NULL, ADD COLUMN IF NOT EXISTS DRIVER VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS LOADING VARCHAR(100) NULL, ADD COLUMN IF NOT EXISTS OFFLOADING VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS LOADWAYBILL VARCHAR(30) NULL, ADD COLUMN IF NOT EXISTS OFFLOADWAYBILL VARCHAR(30) NULL,
    ADD COLUMN IF NOT EXISTS LOADING_WAYBILL VARCHAR(30) NULL, ADD COLUMN IF NOT EXISTS DOCKETNO VARCHAR(30) NULL,
    ADD COLUMN IF NOT EXISTS CRATE DECIMAL(18,2) NULL, ADD COLUMN IF NOT EXISTS CINVOICE DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS CINVVAT DECIMAL(18,2) NULL, ADD COLUMN IF NOT EXISTS CINVTOT DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS CINVTOTAL DECIMAL(18,2) NULL, ADD COLUMN IF NOT EXISTS CINVOICENO VARCHAR(30) NULL,
    ADD COLUMN IF NOT EXISTS SINVOICENO VARCHAR(30) NULL, ADD COLUMN IF NOT EXISTS CPAYED VARCHAR(1) NULL,
    ADD COLUMN IF NOT EXISTS SPAYED VARCHAR(1) NULL, ADD COLUMN IF NOT EXISTS FULLPAID VARCHAR(1) NULL,
    ADD COLUMN IF NOT EXISTS CPAYMENT DECIMAL(18,2) NULL, ADD COLUMN IF NOT EXISTS CTPAYMENT DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS CAMOUNTDUE DECIMAL(18,2) NULL, ADD COLUMN IF NOT EXISTS CTPAYMENTDUE DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS CINVDISCOUNT DECIMAL(18,2) NULL, ADD COLUMN IF NOT EXISTS CPAYDATE DATE NULL,
    ADD COLUMN IF NOT EXISTS REMITTANCE INT NULL;
CREATE INDEX IF NOT EXISTS IDX_ACCOUNT ON audittrans (ACCOUNT);
-- end area: customers

-- area: suppliers
ALTER TABLE subgeneralinfo
    ADD COLUMN IF NOT EXISTS GROUPNO INT NULL,
    ADD COLUMN IF NOT EXISTS ACCOUNTING_CODE VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS ACCOUNTING_CODE2 VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS CRE_TEL_NO2 VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS CRE_FAX_NO VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS CRE_ADDRESS_NO4 VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS CRE_POSTAL_NO3 VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS CRE_POSTAL_NO4 VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS CRE_POSTAL_CODE VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS MONTHLYCL DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS TOTALCL DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS BANKNAME VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS BRANCHNAME VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS BRANCHCODE VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS ACCOUNTNO VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS DIESELPRICETYPE SMALLINT NULL,
    ADD COLUMN IF NOT EXISTS dieselcustomprice DECIMAL(18,4) NULL,
    ADD COLUMN IF NOT EXISTS LOADPRICETYPE SMALLINT NULL,
    ADD COLUMN IF NOT EXISTS MAINPRICETYPE SMALLINT NULL,
    ADD COLUMN IF NOT EXISTS automaildieselstatement VARCHAR(1) NULL DEFAULT 'N',
    ADD COLUMN IF NOT EXISTS UPFRONTCL DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS DCLARRANGEMENT VARCHAR(1) NULL DEFAULT 'N',
    ADD COLUMN IF NOT EXISTS DCLPERC DECIMAL(10,2) NULL,
    ADD COLUMN IF NOT EXISTS ownfleetpricing VARCHAR(1) NULL DEFAULT 'N',
    ADD COLUMN IF NOT EXISTS FINDONOTIMPORT VARCHAR(1) NULL DEFAULT 'N',
    ADD COLUMN IF NOT EXISTS DIESELRTSFINIMPORT VARCHAR(1) NULL DEFAULT 'N',
    ADD COLUMN IF NOT EXISTS MAINTENANCERTSFINIMPORT VARCHAR(1) NULL DEFAULT 'N',
    ADD COLUMN IF NOT EXISTS subwebaccess VARCHAR(1) NULL DEFAULT 'N',
    ADD COLUMN IF NOT EXISTS ORDERBALANCE DECIMAL(18,2) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS LCBALANCE DECIMAL(18,2) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS LCORDERS DECIMAL(18,2) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS MAINBALANCE DECIMAL(18,2) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS MAINORDER DECIMAL(18,2) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS fuelmanprocess INT NULL,
    ADD COLUMN IF NOT EXISTS fuelmanprintslipprice VARCHAR(1) NULL DEFAULT 'N',
    ADD COLUMN IF NOT EXISTS extralimit DECIMAL(18,2) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS is_preferred TINYINT(1) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS preferred_notes VARCHAR(500) NULL,
    ADD COLUMN IF NOT EXISTS preferred_categories VARCHAR(500) NULL;
ALTER TABLE audittrans ADD COLUMN IF NOT EXISTS duedate DATE NULL;
ALTER TABLE loadcons
    ADD COLUMN IF NOT EXISTS STONSSUB DECIMAL(18,3) NULL,
    ADD COLUMN IF NOT EXISTS SRATE DECIMAL(18,4) NULL,
    ADD COLUMN IF NOT EXISTS SINVOICE DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS SINVTOT DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS STPAYMENT DECIMAL(18,2) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS SPAYMENT DECIMAL(18,2) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS SAMOUNTDUE DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS DUEDATE DATE NULL;
ALTER TABLE workemail ADD COLUMN IF NOT EXISTS access_approve_banking_details TINYINT(1) NULL DEFAULT 0;
ALTER TABLE subsdepotprice ADD UNIQUE INDEX IF NOT EXISTS ux_subsdepotprice (crnumber, depotcode);
ALTER TABLE washbaytrans ADD COLUMN IF NOT EXISTS DOCKET VARCHAR(30) NULL, ADD COLUMN IF NOT EXISTS CAPTUREDATETIME DATETIME NULL;
ALTER TABLE dieseltrans ADD COLUMN IF NOT EXISTS MERCHANTNAME VARCHAR(100) NULL, ADD COLUMN IF NOT EXISTS INVOICEDATE DATETIME NULL,
    ADD COLUMN IF NOT EXISTS CRE_DATE DATETIME NULL;
-- end area: suppliers

-- area: procurement-stock
ALTER TABLE stockmain
    ADD COLUMN IF NOT EXISTS STOCKDEDPERC DECIMAL(10,2) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS STOCKSPEPERC DECIMAL(10,2) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS COSTPRICE DECIMAL(18,4) NULL DEFAULT 0;
-- One stock row per item, site and warehouse (receipts and transfers add to it with ON DUPLICATE KEY).
ALTER TABLE stock
    ADD COLUMN IF NOT EXISTS WAREHOUSE INT NOT NULL DEFAULT 1,
    ADD COLUMN IF NOT EXISTS LOCATION INT NULL,
    ADD COLUMN IF NOT EXISTS STOCKDESC VARCHAR(255) NULL,
    ADD COLUMN IF NOT EXISTS MINLEVEL DECIMAL(18,4) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS MAXLEVEL DECIMAL(18,4) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS BACKORDER DECIMAL(18,4) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS BACKORDERDATE DATETIME NULL,
    ADD COLUMN IF NOT EXISTS STOCKOQTY DECIMAL(18,4) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS WARANTY INT NULL,
    ADD COLUMN IF NOT EXISTS SERIALNO VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS STOCKCODE1 VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS COSTPRICE DECIMAL(18,4) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS AVGCOST DECIMAL(18,4) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS CURRENT_FIFO_COST DECIMAL(18,4) NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS LASTPURCHASEDATE DATETIME NULL,
    ADD COLUMN IF NOT EXISTS SUSPENDED VARCHAR(1) NULL DEFAULT 'N';
ALTER TABLE stock ADD UNIQUE INDEX IF NOT EXISTS ux_stock_site_warehouse (STOCKCODE, SITECODE, WAREHOUSE);
-- One cost per item, site and supplier; the preferred flag is written and read as 'Y'/'N'.
ALTER TABLE stock_supplier_costs
    ADD COLUMN IF NOT EXISTS SITECODE INT NOT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS SUPPLIER_ID INT NOT NULL DEFAULT 0,
    MODIFY COLUMN IS_PREFERRED VARCHAR(1) NULL DEFAULT 'N';
ALTER TABLE stock_supplier_costs ADD UNIQUE INDEX IF NOT EXISTS ux_supplier_cost (STOCKCODE, SITECODE, SUPPLIER_ID);
ALTER TABLE purchorder
    ADD COLUMN IF NOT EXISTS REQNO INT NULL,
    ADD COLUMN IF NOT EXISTS CAPTUREDATE DATETIME NULL,
    ADD COLUMN IF NOT EXISTS CAPTUREUSER VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS ordrejectreason VARCHAR(255) NULL;
ALTER TABLE jobcards
    ADD COLUMN IF NOT EXISTS CINVOICEDATE DATETIME NULL,
    ADD COLUMN IF NOT EXISTS INVOICEDATE DATETIME NULL;
ALTER TABLE systemtypes ADD COLUMN IF NOT EXISTS USEONJOBCARDS VARCHAR(1) NULL DEFAULT 'N';
-- Goods received (PD) rows carry these columns.
ALTER TABLE stocktrans
    ADD COLUMN IF NOT EXISTS QUANTITY DECIMAL(18,4) NULL,
    ADD COLUMN IF NOT EXISTS UNITCOST DECIMAL(18,4) NULL,
    ADD COLUMN IF NOT EXISTS DOCNO VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS ACCOUNT VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS DESCRIPTION VARCHAR(255) NULL,
    ADD COLUMN IF NOT EXISTS WAREHOUSE INT NULL;
-- Stock rows with their item master fields, as the site inventory list reads them.
CREATE OR REPLACE VIEW vw_site_inventory AS
    SELECT s.STOCKCODE, m.STOCKDESC, m.CATEGORY, m.SYSTEMTYPE, m.STOCKSTDPERC, m.STOCKDEDPERC, m.STOCKSPEPERC,
           m.GLCODE, m.SERVICEITEM, m.SUSPENDED, m.SERIALIZED, s.SITECODE, s.WAREHOUSE, s.LOCATION, s.STOCKQTY,
           s.MINLEVEL, s.MAXLEVEL, s.BACKORDER, s.BACKORDERDATE, s.JOBCARDQTY, s.REQUESTQTY, s.STOCKOQTY, s.WARANTY,
           s.SERIALNO, s.STOCKCODE1, (s.STOCKQTY - (s.JOBCARDQTY + s.REQUESTQTY)) AS AVAILABLE_QTY
    FROM stock s
    JOIN stockmain m ON s.STOCKCODE = m.STOCKCODE;
-- end area: procurement-stock

-- area: finance
-- CINVTOTALEXCL (the reports' name) is the invoiced total excluding VAT that the invoicing writes as CINVSUBT.
ALTER TABLE loadcons
    ADD COLUMN IF NOT EXISTS CINVOICEDDATE DATE NULL, ADD COLUMN IF NOT EXISTS CINVTOTALEXCL DECIMAL(18,2) AS (CINVSUBT) VIRTUAL,
    ADD COLUMN IF NOT EXISTS COSTGROUP INT NULL, ADD COLUMN IF NOT EXISTS INVOICEPERIOD INT NULL,
    ADD COLUMN IF NOT EXISTS Kmrate DECIMAL(18,4) NULL, ADD COLUMN IF NOT EXISTS LOADMASS DECIMAL(18,3) NULL,
    ADD COLUMN IF NOT EXISTS OFFMASS DECIMAL(18,3) NULL, ADD COLUMN IF NOT EXISTS SINVOICED VARCHAR(1) NULL,
    ADD COLUMN IF NOT EXISTS SINVOICEDDATE DATE NULL, ADD COLUMN IF NOT EXISTS SINVOICENO VARCHAR(30) NULL,
    ADD COLUMN IF NOT EXISTS SINVRATE DECIMAL(18,4) NULL, ADD COLUMN IF NOT EXISTS SINVSUBT DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS SINVTONS DECIMAL(18,3) NULL, ADD COLUMN IF NOT EXISTS SINVTOTAL DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS SINVVAT DECIMAL(18,2) NULL, ADD COLUMN IF NOT EXISTS SITES INT NULL,
    ADD COLUMN IF NOT EXISTS sinvoiceperiod INT NULL, ADD COLUMN IF NOT EXISTS tollfees DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS OFFLOADMASS DECIMAL(18,3) NULL, ADD COLUMN IF NOT EXISTS ADDINFO1 VARCHAR(100) NULL;
ALTER TABLE dieseltrans
    ADD COLUMN IF NOT EXISTS CCREDITAMOUNT DECIMAL(18,2) NULL, ADD COLUMN IF NOT EXISTS CCREDITDATE DATE NULL,
    ADD COLUMN IF NOT EXISTS COSTGROUP INT NULL, ADD COLUMN IF NOT EXISTS CRE_CODE VARCHAR(15) NULL,
    ADD COLUMN IF NOT EXISTS CRE_DATE DATE NULL, ADD COLUMN IF NOT EXISTS INVOICECOSTPRICE DECIMAL(18,4) NULL,
    ADD COLUMN IF NOT EXISTS INVOICEDATE DATE NULL, ADD COLUMN IF NOT EXISTS INVOICEPERIOD INT NULL,
    ADD COLUMN IF NOT EXISTS ORDERCOSTPRICE DECIMAL(18,4) NULL, ADD COLUMN IF NOT EXISTS SCREDITAMOUNT DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS SCREDITDATE DATE NULL, ADD COLUMN IF NOT EXISTS SINVOICEAMOUNT DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS SINVOICED VARCHAR(1) NULL, ADD COLUMN IF NOT EXISTS SUBTOTAL DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS TOTAL DECIMAL(18,2) NULL, ADD COLUMN IF NOT EXISTS VATAMOUNT DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS SAMOUNTVAT DECIMAL(18,2) NULL, ADD COLUMN IF NOT EXISTS OILVAT DECIMAL(18,2) NULL;
ALTER TABLE diesel_depots ADD COLUMN IF NOT EXISTS COSTGL VARCHAR(20) NULL, ADD COLUMN IF NOT EXISTS SALESGL VARCHAR(20) NULL;
ALTER TABLE contracts
    ADD COLUMN IF NOT EXISTS AVGTONS DECIMAL(18,3) NULL, ADD COLUMN IF NOT EXISTS COMPLETED VARCHAR(1) NULL,
    ADD COLUMN IF NOT EXISTS DISTANCE DECIMAL(18,2) NULL, ADD COLUMN IF NOT EXISTS INVLOADING VARCHAR(1) NULL,
    ADD COLUMN IF NOT EXISTS INVOFFLOADING VARCHAR(1) NULL, ADD COLUMN IF NOT EXISTS LOADCITYNO INT NULL,
    ADD COLUMN IF NOT EXISTS LOADINGNO INT NULL, ADD COLUMN IF NOT EXISTS OFFLOADCITYNO INT NULL,
    ADD COLUMN IF NOT EXISTS OFFLOADINGNO INT NULL, ADD COLUMN IF NOT EXISTS STRATERATE VARCHAR(1) NULL,
    ADD COLUMN IF NOT EXISTS slots INT NULL;
ALTER TABLE glaccounts ADD COLUMN IF NOT EXISTS bankcard VARCHAR(1) NULL DEFAULT 'N';
ALTER TABLE subgeneralinfo ADD COLUMN IF NOT EXISTS ACCOUNTING_CODE VARCHAR(30) NULL, ADD COLUMN IF NOT EXISTS GROUPNO INT NULL;
-- end area: finance

-- area: ops-reports
ALTER TABLE dashkilos ADD COLUMN IF NOT EXISTS flash1kilo INT NULL, ADD COLUMN IF NOT EXISTS flash1date DATETIME NULL,
    ADD COLUMN IF NOT EXISTS flash2kilo INT NULL, ADD COLUMN IF NOT EXISTS flash2date DATETIME NULL,
    ADD COLUMN IF NOT EXISTS flash3kilo INT NULL, ADD COLUMN IF NOT EXISTS flash3date DATETIME NULL,
    ADD COLUMN IF NOT EXISTS flash4kilo INT NULL, ADD COLUMN IF NOT EXISTS flash4date DATETIME NULL,
    ADD COLUMN IF NOT EXISTS flash5kilo INT NULL, ADD COLUMN IF NOT EXISTS flash5date DATETIME NULL,
    ADD COLUMN IF NOT EXISTS enddate DATETIME NULL;
ALTER TABLE loadcons ADD COLUMN IF NOT EXISTS USERCODE VARCHAR(20) NULL, ADD COLUMN IF NOT EXISTS MEMO TEXT NULL,
    ADD COLUMN IF NOT EXISTS LOADINGST1 VARCHAR(10) NULL, ADD COLUMN IF NOT EXISTS OFFLOADINGST1 VARCHAR(10) NULL,
    ADD COLUMN IF NOT EXISTS outref INT NULL, ADD COLUMN IF NOT EXISTS driver2 VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS LOADTYPES INT NULL;
-- end area: ops-reports

-- area: employees
ALTER TABLE drivers ADD COLUMN IF NOT EXISTS CRNAME VARCHAR(100) NULL, ADD COLUMN IF NOT EXISTS INITIALS VARCHAR(10) NULL,
    ADD COLUMN IF NOT EXISTS SITECODE INT NULL, ADD COLUMN IF NOT EXISTS SHIFTS INT NULL,
    ADD COLUMN IF NOT EXISTS DRIVERMEDICALEXPDATE DATE NULL, ADD COLUMN IF NOT EXISTS SEX VARCHAR(1) NULL,
    ADD COLUMN IF NOT EXISTS ETHNIC INT NULL, ADD COLUMN IF NOT EXISTS EMPLOYEETYPE INT NULL,
    ADD COLUMN IF NOT EXISTS startdate DATE NULL, ADD COLUMN IF NOT EXISTS leavingdate DATE NULL,
    ADD COLUMN IF NOT EXISTS reasonforleaving VARCHAR(255) NULL, ADD COLUMN IF NOT EXISTS regno VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS sapnumber VARCHAR(50) NULL, ADD COLUMN IF NOT EXISTS selfonebudget DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS kilosbudget INT NULL, ADD COLUMN IF NOT EXISTS foreman VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS ANGLONO VARCHAR(50) NULL, ADD COLUMN IF NOT EXISTS PAYRATE DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS SUBSISTENCEALLOWANCE DECIMAL(18,2) NULL, ADD COLUMN IF NOT EXISTS COMPANYCONTRIBUTION DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS HOURLYRATE DECIMAL(18,2) NULL, ADD COLUMN IF NOT EXISTS demeritpoints DECIMAL(18,2) NULL,
    ADD COLUMN IF NOT EXISTS SAGECODE VARCHAR(50) NULL, ADD COLUMN IF NOT EXISTS SAGECODE2 VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS KEATONSMEDICAL VARCHAR(1) NULL, ADD COLUMN IF NOT EXISTS KEATONSINDCUTION VARCHAR(1) NULL,
    ADD COLUMN IF NOT EXISTS CHRONICILLNES VARCHAR(1) NULL, ADD COLUMN IF NOT EXISTS KUDUMANEIND VARCHAR(1) NULL,
    ADD COLUMN IF NOT EXISTS EMPLOYEETYPE1 INT NULL, ADD COLUMN IF NOT EXISTS EMPLOYEETYPE2 INT NULL,
    ADD COLUMN IF NOT EXISTS EMPLOYEETYPE3 INT NULL;
ALTER TABLE inductions ADD COLUMN IF NOT EXISTS MANDITORY VARCHAR(1) NULL;
ALTER TABLE companyinfo ADD COLUMN IF NOT EXISTS WEBSERVERSCANAPI TEXT NULL;
ALTER TABLE smslog ADD COLUMN IF NOT EXISTS SLNNAME VARCHAR(100) NULL;
ALTER TABLE loadconshist ADD COLUMN IF NOT EXISTS DRIVER VARCHAR(20) NULL;
-- end area: employees