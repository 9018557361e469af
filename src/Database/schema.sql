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
-- end area: platform

-- area: messaging
-- end area: messaging

-- area: washbays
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
    FLEETNO VARCHAR(15) NULL,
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
    INVOICEDBY VARCHAR(50) NULL,
    CNVOICED VARCHAR(1) NULL DEFAULT 'N',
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

CREATE TABLE IF NOT EXISTS jobcostdesc (
    autono INT AUTO_INCREMENT PRIMARY KEY,
    name VARCHAR(45) NULL
);

CREATE TABLE IF NOT EXISTS servicetype (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    DESCRIPTION VARCHAR(100) NULL,
    detail VARCHAR(255) NULL,
    SUSPENDED VARCHAR(1) NULL DEFAULT 'N'
);

CREATE TABLE IF NOT EXISTS maintenance_schedules (
    autono INT AUTO_INCREMENT PRIMARY KEY,
    fleetno VARCHAR(20) NULL,
    regno VARCHAR(20) NULL,
    vehicletype VARCHAR(20) NULL,
    scheduledate DATE NULL,
    servicetypeid INT NULL,
    servicetypename VARCHAR(100) NULL,
    status VARCHAR(30) NULL,
    notes TEXT NULL,
    estimatedkilos INT NULL,
    supplierid VARCHAR(20) NULL,
    suppliername VARCHAR(200) NULL,
    startat DATETIME NULL,
    endat DATETIME NULL,
    est_startat DATETIME NULL,
    est_endat DATETIME NULL,
    trailera_fleetno VARCHAR(20) NULL,
    trailera_regno VARCHAR(20) NULL,
    trailerb_fleetno VARCHAR(20) NULL,
    trailerb_regno VARCHAR(20) NULL
);

CREATE TABLE IF NOT EXISTS purchorder (
    ORDERNO INT AUTO_INCREMENT PRIMARY KEY,
    ACCOUNTCODE VARCHAR(20) NULL,
    ORDERDATE DATETIME NULL,
    TOTALCOSTEXCL DECIMAL(18,2) NULL DEFAULT 0,
    TOTALCOSTVAT DECIMAL(18,2) NULL DEFAULT 0,
    TOTALCOSTINCL DECIMAL(18,2) NULL DEFAULT 0,
    SITECODE INT NULL DEFAULT 0,
    REMARKS VARCHAR(255) NULL,
    docketno VARCHAR(50) NULL,
    REFNO VARCHAR(50) NULL,
    INVOICENO VARCHAR(50) NULL,
    COMPLETED VARCHAR(1) NULL DEFAULT 'N',
    ORDCANCEL VARCHAR(1) NULL DEFAULT 'N',
    approved VARCHAR(1) NULL DEFAULT 'N',
    approvedby VARCHAR(50) NULL,
    approveddate DATETIME NULL
);

CREATE TABLE IF NOT EXISTS purchorderdetail (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    ORDERNO INT NOT NULL,
    STOCKITEM VARCHAR(1) NULL DEFAULT 'N',
    STOCKCODE VARCHAR(50) NULL,
    STOCKDESCRIPTION VARCHAR(255) NULL,
    STOCKQTY DECIMAL(18,4) NULL DEFAULT 0,
    STOCKUNITPRICE DECIMAL(18,4) NULL DEFAULT 0,
    VATITEM VARCHAR(1) NULL DEFAULT 'Y',
    VATPERC DECIMAL(10,2) NULL DEFAULT 0,
    TOTALEXCL DECIMAL(18,2) NULL DEFAULT 0,
    TOTALVAT DECIMAL(18,2) NULL DEFAULT 0,
    TOTALINCL DECIMAL(18,2) NULL DEFAULT 0,
    WAREHOUSENO INT NULL DEFAULT 0,
    DELQTY DECIMAL(18,4) NULL DEFAULT 0,
    COMPLETED VARCHAR(1) NULL DEFAULT 'N',
    category INT NULL DEFAULT 0,
    reason VARCHAR(450) NULL,
    costdescription INT NULL DEFAULT 0,
    INDEX idx_purchorderdetail_orderno (ORDERNO)
);

CREATE TABLE IF NOT EXISTS companyinfo (
    orderapproval VARCHAR(1) NULL DEFAULT 'N'
);

CREATE TABLE IF NOT EXISTS workemail (
    SLNCODE VARCHAR(20) NULL,
    EMAIL VARCHAR(100) NULL,
    maxorderconfirmamount DECIMAL(18,2) NULL
);

CREATE TABLE IF NOT EXISTS subgeneralinfo (
    CRNUMBER VARCHAR(20) NOT NULL PRIMARY KEY,
    CRNAME VARCHAR(200) NULL,
    SUBTYPES INT NULL DEFAULT 0,
    SUSPENDED VARCHAR(1) NULL DEFAULT 'N'
);

CREATE TABLE IF NOT EXISTS sites (
    CODE INT NOT NULL PRIMARY KEY,
    DESCRIPTION VARCHAR(100) NULL,
    SUSPENDED VARCHAR(1) NULL DEFAULT 'N'
);

CREATE TABLE IF NOT EXISTS truckinfo (
    FLEETNO VARCHAR(15) NOT NULL PRIMARY KEY,
    REGISTRATIONO VARCHAR(20) NULL,
    CRNUMBER VARCHAR(20) NULL,
    MAKE VARCHAR(50) NULL,
    model VARCHAR(50) NULL,
    CATEGORY INT NULL DEFAULT 0,
    COSTGROUP INT NULL DEFAULT 0,
    VEHGROUP INT NULL DEFAULT 0,
    SITECODE INT NULL DEFAULT 0,
    SUSPENDED VARCHAR(1) NULL DEFAULT 'N'
);

CREATE TABLE IF NOT EXISTS trailerainfo (
    FLEETNO VARCHAR(20) NOT NULL PRIMARY KEY,
    REGISTRATIONNO VARCHAR(20) NULL,
    TRAILERPOS INT NULL DEFAULT 0,
    MAKE VARCHAR(50) NULL,
    model VARCHAR(50) NULL,
    CATEGORY INT NULL DEFAULT 0,
    COSTGROUP INT NULL DEFAULT 0,
    VEHGROUP INT NULL DEFAULT 0,
    SUSPENDED VARCHAR(1) NULL DEFAULT 'N'
);

CREATE TABLE IF NOT EXISTS vehgroups (
    CODE INT AUTO_INCREMENT PRIMARY KEY,
    DESCRIPTION VARCHAR(35) NULL,
    SUSPENDED VARCHAR(1) NULL DEFAULT 'N'
);

CREATE TABLE IF NOT EXISTS costgroups (
    CODE INT AUTO_INCREMENT PRIMARY KEY,
    DESCRIPTION VARCHAR(100) NULL,
    SUSPENDED VARCHAR(1) NULL DEFAULT 'N'
);

CREATE TABLE IF NOT EXISTS main_categories (
    CODE INT AUTO_INCREMENT PRIMARY KEY,
    DESCRIPTION VARCHAR(100) NULL,
    glaccounts VARCHAR(50) NULL,
    SUSPENDED VARCHAR(1) NULL DEFAULT 'N'
);

CREATE TABLE IF NOT EXISTS glaccounts (
    GLCODE VARCHAR(50) NOT NULL PRIMARY KEY,
    GLDESCRIPTION VARCHAR(100) NULL,
    SUSPENDED VARCHAR(1) NULL DEFAULT 'N'
);

CREATE TABLE IF NOT EXISTS stockmain (
    STOCKCODE VARCHAR(50) NOT NULL PRIMARY KEY,
    STOCKDESC VARCHAR(255) NULL,
    CATEGORY INT NULL DEFAULT 0,
    SYSTEMTYPE INT NULL DEFAULT 0,
    GLCODE VARCHAR(50) NULL,
    STOCKSTDPERC DECIMAL(10,2) NULL DEFAULT 15,
    SERIALIZED VARCHAR(1) NULL DEFAULT 'N',
    SERVICEITEM VARCHAR(1) NULL DEFAULT 'N',
    SUSPENDED VARCHAR(1) NULL DEFAULT 'N'
);

CREATE TABLE IF NOT EXISTS stock (
    STOCKCODE VARCHAR(50) NOT NULL,
    SITECODE INT NOT NULL DEFAULT 0,
    STOCKQTY DECIMAL(18,4) NULL DEFAULT 0,
    JOBCARDQTY DECIMAL(18,4) NULL DEFAULT 0,
    REQUESTQTY DECIMAL(18,4) NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS stock_supplier_costs (
    STOCKCODE VARCHAR(50) NOT NULL,
    PURCHASE_COST DECIMAL(18,4) NULL DEFAULT 0,
    IS_PREFERRED TINYINT(1) NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS main_waranties (
    CODE INT AUTO_INCREMENT PRIMARY KEY,
    DESCRIPTION VARCHAR(30) NULL,
    ITOTAL INT NULL DEFAULT 0,
    IPERIOD INT NULL DEFAULT 2,
    SUSPENDED VARCHAR(1) NULL DEFAULT 'N'
);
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
