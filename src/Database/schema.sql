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
