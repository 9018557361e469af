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
-- Master and transaction tables of other areas that the notification jobs read: created here with
-- their key only when no earlier section did, their columns added in part 2.
CREATE TABLE IF NOT EXISTS companyinfo (COMPANYNAME VARCHAR(100) NULL);
CREATE TABLE IF NOT EXISTS workemail (SLNCODE VARCHAR(20) PRIMARY KEY);
CREATE TABLE IF NOT EXISTS dieseltrans (ODERNO INT AUTO_INCREMENT PRIMARY KEY);
CREATE TABLE IF NOT EXISTS diesel_depots (DEPOTCODE INT PRIMARY KEY);
CREATE TABLE IF NOT EXISTS apiservers (apino INT PRIMARY KEY);
CREATE TABLE IF NOT EXISTS apiserverschild (autono INT AUTO_INCREMENT PRIMARY KEY);
CREATE TABLE IF NOT EXISTS truckinfo (REGISTRATIONO VARCHAR(20) PRIMARY KEY);
CREATE TABLE IF NOT EXISTS subhorses (HORSEREGNO VARCHAR(20) PRIMARY KEY);
CREATE TABLE IF NOT EXISTS loadcons (AUTONO INT AUTO_INCREMENT PRIMARY KEY);

-- Messages sent to a driver or controller, per company (DieselNotificationService).
CREATE TABLE IF NOT EXISTS smslog (
    smslogNO INT AUTO_INCREMENT PRIMARY KEY,
    DRIVERNO VARCHAR(20) NULL,
    SMSDATE DATE NULL,
    SMSTIME TIME NULL,
    DRIVERCELL VARCHAR(50) NULL,
    SMSMESSAGE TEXT NULL,
    USERCODE VARCHAR(20) NULL,
    SENDCELLPHONE VARCHAR(20) NULL
);

-- The central billing log of every WhatsApp/SMS attempt lives in the shared stdbserver database.
CREATE DATABASE IF NOT EXISTS stdbserver;
CREATE TABLE IF NOT EXISTS stdbserver.diesel_notification_log (
    autono INT AUTO_INCREMENT PRIMARY KEY,
    companydb VARCHAR(100) NULL,
    customeraccount INT NULL,
    companyname VARCHAR(255) NULL,
    channel VARCHAR(20) NULL,
    provider VARCHAR(50) NULL,
    orderno INT NULL,
    depotcode INT NULL,
    depotname VARCHAR(100) NULL,
    vehiclereg VARCHAR(50) NULL,
    controller_code VARCHAR(20) NULL,
    controller_name VARCHAR(100) NULL,
    recipient_cell VARCHAR(50) NULL,
    template_type VARCHAR(50) NULL,
    has_qrcode VARCHAR(1) NULL,
    message_body TEXT NULL,
    cost_amount DECIMAL(18,4) NULL,
    currency VARCHAR(3) NULL,
    status VARCHAR(20) NULL,
    response_payload TEXT NULL,
    error_reason TEXT NULL,
    sent_datetime DATETIME NULL,
    billing_period VARCHAR(7) NULL
);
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
    ADD COLUMN IF NOT EXISTS ORDERTIME VARCHAR(10) NULL,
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
