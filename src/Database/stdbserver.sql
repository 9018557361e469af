-- MariaDB schema of the central stdbserver database (the second database on the same server),
-- in its plainest working form: the tables the jobs read there.
-- Loaded with: mariadb stdbserver < src/Database/stdbserver.sql

-- Company databases and the customer accounts that own them (CompanySuspensionService, discovery).
CREATE TABLE IF NOT EXISTS customers (
    accountno VARCHAR(20) NOT NULL PRIMARY KEY,
    accountname VARCHAR(255) NULL
);

CREATE TABLE IF NOT EXISTS dbserverconfig (
    id INT AUTO_INCREMENT PRIMARY KEY,
    `database` VARCHAR(64) NULL,
    databasename VARCHAR(64) NULL,
    customeraccount VARCHAR(20) NULL,
    suspended VARCHAR(1) NULL DEFAULT 'N'
);

-- Mobile app activation keys (DiscoveryController).
CREATE TABLE IF NOT EXISTS mobile_activation_keys (
    id INT AUTO_INCREMENT PRIMARY KEY,
    activation_key VARCHAR(64) NOT NULL,
    company_db VARCHAR(64) NULL,
    company_name VARCHAR(255) NULL,
    server_url VARCHAR(255) NULL,
    user_code VARCHAR(20) NULL,
    user_email VARCHAR(255) NULL,
    is_active TINYINT(1) NOT NULL DEFAULT 1,
    created_at DATETIME NULL,
    redeemed_at DATETIME NULL
);

-- Today's support password (SupportDailyPasswordService creates it too when missing).
CREATE TABLE IF NOT EXISTS support_daily_password (
    password_date DATE NOT NULL PRIMARY KEY,
    daily_password VARCHAR(255) NULL,
    password_hash VARCHAR(255) NULL,
    generated_by VARCHAR(100) NOT NULL DEFAULT 'TALNOMEX_SUPPORT',
    created_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    expires_at DATETIME NOT NULL
);

-- The central billing log of every WhatsApp/SMS attempt (DieselNotificationService).
CREATE TABLE IF NOT EXISTS diesel_notification_log (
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

-- Per-account switches: dogeminiprocess turns AI document scanning on or off (GeminiDocumentExtractionService).
CREATE TABLE IF NOT EXISTS customerconfig (
    accountno VARCHAR(20) NOT NULL PRIMARY KEY,
    dogeminiprocess VARCHAR(1) NULL
);

-- The central log of every AI document scan, billed per month (GeminiDocumentExtractionService).
CREATE TABLE IF NOT EXISTS documentscanlog (
    id INT AUTO_INCREMENT PRIMARY KEY,
    accountno INT NULL,
    companyname VARCHAR(100) NULL,
    companydb VARCHAR(50) NULL,
    scandatetime DATETIME NULL,
    documenttype VARCHAR(50) NULL,
    filename VARCHAR(255) NULL,
    loadconno INT NULL,
    pagecount INT NULL,
    tokencount INT NULL,
    source VARCHAR(50) NULL,
    status VARCHAR(20) NULL,
    billable VARCHAR(1) NULL,
    billed_month VARCHAR(7) NULL,
    direct_cost_zar DECIMAL(18,4) NULL,
    billable_amount_zar DECIMAL(18,4) NULL
);
