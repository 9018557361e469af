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

-- Stock movements: goods received (PD), returns to supplier (CC), assemblies (MA).
CREATE TABLE IF NOT EXISTS stocktrans (
    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
    TRANDATE DATETIME NULL,
    TRANTYPE VARCHAR(5) NULL,
    TRANNO VARCHAR(50) NULL,
    REFNO VARCHAR(100) NULL,
    TRANUSER VARCHAR(100) NULL,
    DOCNO VARCHAR(50) NULL,
    ACCOUNT VARCHAR(20) NULL,
    ACCOUNTCODE VARCHAR(20) NULL,
    STOCKITEM VARCHAR(1) NULL,
    STOCKCODE VARCHAR(50) NULL,
    STOCKDESCRIPTION VARCHAR(255) NULL,
    DESCRIPTION VARCHAR(255) NULL,
    SITECODE INT NULL,
    WAREHOUSE INT NULL,
    WAREHOUSENO INT NULL,
    QUANTITY DECIMAL(18,4) NULL,
    DEBITQTY DECIMAL(18,4) NULL,
    CREDITQTY DECIMAL(18,4) NULL,
    UNITCOST DECIMAL(18,4) NULL,
    UNITPRICE DECIMAL(18,4) NULL,
    TOTAL DECIMAL(18,2) NULL,
    SUBTOTAL DECIMAL(18,2) NULL,
    reason VARCHAR(450) NULL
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
    TOTALCREDIT DECIMAL(18,2) NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS systemtypes (
    SYSTEMNO INT NOT NULL PRIMARY KEY,
    DESCRIPTION VARCHAR(100) NULL,
    SYSTEMSECTION VARCHAR(50) NULL,
    PROFITLOSS VARCHAR(1) NULL DEFAULT 'N',
    USEONJOBCARDS VARCHAR(1) NULL DEFAULT 'N'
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