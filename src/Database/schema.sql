-- MariaDB schema of one company database, in its plainest working form: the tables that the
-- jobs in the build read and write, with columns and types as their SQL uses them.
-- Loaded into each company database: mariadb talnomex < src/Database/schema.sql
-- Part 1 holds each area's own tables; part 2 the columns that an area adds to another area's
-- tables (ALTER TABLE ... ADD COLUMN IF NOT EXISTS). No DELIMITER blocks: the tests load it in one call.

-- ===== Part 1: tables =====

-- area: platform
-- DbMigrationRunner.MigrateAsync reads cmm_entries before anything else at the start.
CREATE TABLE IF NOT EXISTS cmm_entries (
    id INT AUTO_INCREMENT PRIMARY KEY,
    wo_no VARCHAR(255) NOT NULL,
    sub_item_code VARCHAR(255) NULL,
    insp_date VARCHAR(255) NULL,
    qty INT NULL DEFAULT 0,
    remarks TEXT NULL,
    status VARCHAR(50) NULL,
    result VARCHAR(50) NULL,
    created_at DATETIME DEFAULT CURRENT_TIMESTAMP,
    updated_at DATETIME DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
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
-- end area: platform

-- area: messaging
-- end area: messaging

-- area: washbays
-- end area: washbays

-- area: maintenance-invoicing
-- end area: maintenance-invoicing

-- area: maintenance-planning
-- end area: maintenance-planning

-- area: assets-fleet
-- end area: assets-fleet

-- area: non-conformance
-- end area: non-conformance

-- area: intercompany-intake
-- end area: intercompany-intake

-- area: intercompany-api
-- end area: intercompany-api

-- area: diesel
-- end area: diesel

-- area: fuel-tfn-pulls
-- end area: fuel-tfn-pulls

-- area: fuel-providers
-- end area: fuel-providers

-- area: fuel-depots
-- end area: fuel-depots

-- area: loads
CREATE TABLE IF NOT EXISTS loadcons (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    LOADEDDATE DATETIME NULL,
    CONTRACTNO VARCHAR(30) NULL,
    COMMODITIESNO INT NULL,
    CINVTONS DECIMAL(18,3) NULL DEFAULT 0,
    SUBCODE VARCHAR(20) NULL,
    CANCEL VARCHAR(1) NULL DEFAULT 'N'
);
-- end area: loads

-- area: contracts-invoicing
CREATE TABLE IF NOT EXISTS contracts (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    CONTRACTNO VARCHAR(30) NULL,
    COMMODITIESNO INT NULL
);

CREATE TABLE IF NOT EXISTS commodities (
    NO INT AUTO_INCREMENT PRIMARY KEY,
    NAME VARCHAR(100) NULL
);
-- end area: contracts-invoicing

-- area: customers
-- end area: customers

-- area: suppliers
-- end area: suppliers

-- area: procurement-stock
-- end area: procurement-stock

-- area: finance
-- end area: finance

-- area: ops-reports
-- end area: ops-reports

-- area: employees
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
-- end area: platform

-- area: messaging
-- end area: messaging

-- area: washbays
-- end area: washbays

-- area: maintenance-invoicing
-- end area: maintenance-invoicing

-- area: maintenance-planning
-- end area: maintenance-planning

-- area: assets-fleet
-- end area: assets-fleet

-- area: non-conformance
-- end area: non-conformance

-- area: intercompany-intake
-- end area: intercompany-intake

-- area: intercompany-api
-- end area: intercompany-api

-- area: diesel
-- end area: diesel

-- area: fuel-tfn-pulls
-- end area: fuel-tfn-pulls

-- area: fuel-providers
-- end area: fuel-providers

-- area: fuel-depots
-- end area: fuel-depots

-- area: loads
-- end area: loads

-- area: contracts-invoicing
-- end area: contracts-invoicing

-- area: customers
-- end area: customers

-- area: suppliers
-- end area: suppliers

-- area: procurement-stock
-- end area: procurement-stock

-- area: finance
-- end area: finance

-- area: ops-reports
-- end area: ops-reports

-- area: employees
-- end area: employees
