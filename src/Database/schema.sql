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

CREATE TABLE IF NOT EXISTS companyinfo (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    companyname VARCHAR(255) NULL,
    emailaddress VARCHAR(255) NULL,
    compemail VARCHAR(255) NULL,
    AUTOMAILSYSTEM VARCHAR(1) NULL DEFAULT 'N',
    MAILSERVER VARCHAR(255) NULL,
    MAILSERVERPORT INT NULL,
    MAILSERVERAUTH VARCHAR(1) NULL,
    MAILSERVERUSER VARCHAR(255) NULL,
    MAILSERVERPASS VARCHAR(255) NULL,
    MAILSERVERSSL VARCHAR(1) NULL,
    COMPANYTEL VARCHAR(50) NULL,
    COMPANYVAT VARCHAR(50) NULL,
    COMPANYREG VARCHAR(50) NULL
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
-- subcontractor companies: auto-mailing company scope and the creditors report
ALTER TABLE subgeneralinfo ADD COLUMN IF NOT EXISTS CRNAME VARCHAR(100) NULL, ADD COLUMN IF NOT EXISTS SUSPENDED VARCHAR(1) NULL DEFAULT 'N',
    ADD COLUMN IF NOT EXISTS DIESELALLOW VARCHAR(1) NULL DEFAULT 'N', ADD COLUMN IF NOT EXISTS CURRENTBALANCE DECIMAL(18,2) NULL;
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
