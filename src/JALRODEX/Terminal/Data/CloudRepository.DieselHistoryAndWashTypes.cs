/*
 * Holds three database routines of the repository, all run through Dapper. Archiving copies one
 * diesel order's rows from dieseltrans into dieseltranshist, using only the columns the two tables
 * share, and replaces any earlier copy of that order. The schema routine creates the washbay and
 * truck stop cash-up tables and adds missing columns. It copies legacy shift data once and
 * backfills the diesel and washbay splits of closed shifts. It then records the database in
 * _ensuredWashbayDatabases so later calls return at once. The wash type lookup returns one
 * current, priced tariff row per wash type for a depot.
 */
using Dapper;
using JALRODEX.Terminal.Core.Models;
using System.Data;

namespace JALRODEX.Terminal.Data
{
    public partial class CloudRepository
    {
        /// <summary>
        /// Runs on the caller's connection and never disposes it. Every exception is swallowed, so
        /// the caller gets no signal whether the archive happened.
        /// </summary>
        private static async Task ArchiveDieselOrderToHistAsync(IDbConnection conn, int orderNo)
        {
            try
            {
                // Builds the list of columns present in both tables. Names are matched
                // case-insensitively, keep the dieseltrans spelling, and follow dieseltrans column
                // order. For example, if dieseltrans has A, B, C and dieseltranshist has b, C, D,
                // the list is B, C.
                var cols = (await conn.QueryAsync<string>(@"
                SELECT t.COLUMN_NAME
                FROM INFORMATION_SCHEMA.COLUMNS t
                INNER JOIN INFORMATION_SCHEMA.COLUMNS h
                    ON LOWER(t.COLUMN_NAME) = LOWER(h.COLUMN_NAME)
                   AND h.TABLE_SCHEMA = DATABASE()
                   AND LOWER(h.TABLE_NAME) = 'dieseltranshist'
                WHERE t.TABLE_SCHEMA = DATABASE()
                  AND LOWER(t.TABLE_NAME) = 'dieseltrans'
                ORDER BY t.ORDINAL_POSITION;")).ToList();
                // An empty list means no shared columns, for example when the history table does
                // not exist. An INSERT with an empty column list would be invalid SQL, so the
                // method returns without touching either table.
                if (cols.Count == 0) return;
                // Wraps each name in backticks and doubles any backtick inside it, following MySQL
                // identifier quoting. A name such as a`b becomes `a``b`.
                var colList = string.Join(", ", cols.Select(c => $"`{c.Replace("`", "``")}`"));
                // Deleting before inserting makes archiving repeatable: archiving the same order
                // twice leaves one copy of its rows in history, not two. Both statements filter on
                // ODERNO, so that column must exist in both tables under that name.
                var sql = $@"
                DELETE FROM `dieseltranshist` WHERE `ODERNO` = @OrderNo;
                INSERT INTO `dieseltranshist` ({colList})
                SELECT {colList} FROM `dieseltrans` WHERE `ODERNO` = @OrderNo;";
                // The order number is bound as the @OrderNo parameter, while only the column list
                // is placed into the SQL text.
                await conn.ExecuteAsync(sql, new { OrderNo = orderNo });
            }
            catch { /* archief is aanvullend; dieseltrans blijft intact */ }
        }

        /// <summary>
        /// When existingConn is given, the caller owns that connection and it stays open; otherwise
        /// a connection is created here and disposed in finally. Work is done at most once per
        /// database name for the life of this repository's cache, and only if a run completes.
        /// </summary>
        public async Task EnsureWashbayAuthorizedSchemaAsync(IDbConnection? existingConn = null)
        {
            var ownsConn = existingConn == null;
            var conn = existingConn ?? CreateConnection();
            try
            {
                // The cache key is the connection's database name, and a blank name falls back to
                // "default". The key is stored only at the end of a run with no escaping
                // exception, so a failed run is tried again on the next call.
                var dbKey = string.IsNullOrWhiteSpace(conn.Database) ? "default" : conn.Database;
                if (_ensuredWashbayDatabases.ContainsKey(dbKey))
                    return;
                // CREATE TABLE IF NOT EXISTS does nothing when the table already exists. An older
                // table therefore gets no new columns from this statement, which is why the column
                // probes below follow.
                await conn.ExecuteAsync(@"
                CREATE TABLE IF NOT EXISTS washbayauthorized (
                    id INT AUTO_INCREMENT PRIMARY KEY,
                    washorder INT NOT NULL,
                    depotcode INT NOT NULL DEFAULT 12,
                    bayno INT NOT NULL DEFAULT 1,
                    preauthbay INT NOT NULL DEFAULT 1,
                    processdate DATETIME NOT NULL,
                    preauthdatetime DATETIME NOT NULL,
                    is_non_order CHAR(1) NOT NULL DEFAULT 'N',
                    washtypes_codes VARCHAR(100) DEFAULT '',
                    washtypes_names VARCHAR(255) DEFAULT '',
                    washstatus VARCHAR(20) NOT NULL DEFAULT 'AUTHORIZED',
                    supervisor INT NOT NULL DEFAULT 0,
                    attendant VARCHAR(50) DEFAULT '',
                    drivername VARCHAR(100) DEFAULT '',
                    completed CHAR(1) NOT NULL DEFAULT 'N',
                    completeddatetime DATETIME NULL,
                    completedattendant VARCHAR(50) DEFAULT '',
                    invoicecompleted CHAR(1) NOT NULL DEFAULT 'N',
                    invoicedate DATETIME NULL,
                    invoiceno VARCHAR(30) DEFAULT '',
                    receiptno VARCHAR(30) DEFAULT '',
                    payment_type VARCHAR(20) NOT NULL DEFAULT 'ACCOUNT',
                    invoiceamount DECIMAL(15,2) NOT NULL DEFAULT 0.00,
                    cardpayment DECIMAL(15,2) NOT NULL DEFAULT 0.00,
                    INDEX idx_washorder (washorder),
                    INDEX idx_depot_completed (depotcode, completed)
                ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;");

                // Schema hardening for mixed legacy deployments
                var hasPaymentType = await conn.ExecuteScalarAsync<int>(@"
                SELECT COUNT(1)
                FROM INFORMATION_SCHEMA.COLUMNS
                WHERE TABLE_SCHEMA = DATABASE()
                  AND LOWER(TABLE_NAME) = 'washbayauthorized'
                  AND LOWER(COLUMN_NAME) = 'payment_type';");
                // Each probe counts matching INFORMATION_SCHEMA.COLUMNS rows in the current
                // database, with names compared in lower case. A count of zero means the column is
                // absent and must be added.
                if (hasPaymentType == 0)
                {
                    // NOT NULL DEFAULT 'ACCOUNT' fills the new column with 'ACCOUNT' for every
                    // existing row, so older authorisations read as account payments.
                    await conn.ExecuteAsync(
                        "ALTER TABLE washbayauthorized ADD COLUMN payment_type VARCHAR(20) NOT NULL DEFAULT 'ACCOUNT';");
                }

                // Eenvoudige cash-up: kolom receiptno op washbayauthorized
                var hasReceiptNo = await conn.ExecuteScalarAsync<int>(@"
                SELECT COUNT(1)
                FROM INFORMATION_SCHEMA.COLUMNS
                WHERE TABLE_SCHEMA = DATABASE()
                  AND LOWER(TABLE_NAME) = 'washbayauthorized'
                  AND LOWER(COLUMN_NAME) = 'receiptno';");
                // receiptno is added nullable, with an empty-string default, matching its
                // definition in the CREATE TABLE above.
                if (hasReceiptNo == 0)
                {
                    await conn.ExecuteAsync(
                        "ALTER TABLE washbayauthorized ADD COLUMN receiptno VARCHAR(30) DEFAULT '';");
                }

                // Eenvoudige cash-up: betalings-detail per POS-order voor Truck Stop
                await conn.ExecuteAsync(@"
                CREATE TABLE IF NOT EXISTS truckstop_shift_payments (
                    id INT AUTO_INCREMENT PRIMARY KEY,
                    depotcode INT NOT NULL DEFAULT 0,
                    system_module VARCHAR(20) NOT NULL DEFAULT 'WASHBAY',
                    orderno INT NOT NULL DEFAULT 0,
                    invoiceno VARCHAR(30) NOT NULL DEFAULT '',
                    receiptno VARCHAR(30) NOT NULL DEFAULT '',
                    subcode VARCHAR(25) NOT NULL DEFAULT '',
                    subname VARCHAR(100) NOT NULL DEFAULT '',
                    horseregno VARCHAR(25) NOT NULL DEFAULT '',
                    drivername VARCHAR(100) NOT NULL DEFAULT '',
                    payment_type VARCHAR(20) NOT NULL DEFAULT 'ACCOUNT',
                    liters DECIMAL(12,2) NOT NULL DEFAULT 0.00,
                    amount_excl DECIMAL(18,2) NOT NULL DEFAULT 0.00,
                    vat_amount DECIMAL(18,2) NOT NULL DEFAULT 0.00,
                    amount_incl DECIMAL(18,2) NOT NULL DEFAULT 0.00,
                    paid_amount DECIMAL(18,2) NOT NULL DEFAULT 0.00,
                    tendered_amount DECIMAL(18,2) NOT NULL DEFAULT 0.00,
                    change_amount DECIMAL(18,2) NOT NULL DEFAULT 0.00,
                    card_last4 VARCHAR(10) NOT NULL DEFAULT '',
                    captured_by VARCHAR(50) NOT NULL DEFAULT 'STWASH',
                    captured_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
                    cashed_up CHAR(1) NOT NULL DEFAULT 'N',
                    cashup_id INT NULL DEFAULT NULL,
                    INDEX idx_tsp_depot_date (depotcode, captured_at),
                    INDEX idx_tsp_orderno (orderno),
                    INDEX idx_tsp_payment_type (payment_type, cashed_up)
                ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;");

                // washbaytrans is not created here. If that table is missing, the count is 0 and
                // the ALTER throws. The outer catch then ends the run, so the tables after this
                // point are not created and the database is not cached.
                var hasBusyWash = await conn.ExecuteScalarAsync<int>(@"
                SELECT COUNT(1)
                FROM INFORMATION_SCHEMA.COLUMNS
                WHERE TABLE_SCHEMA = DATABASE()
                  AND LOWER(TABLE_NAME) = 'washbaytrans'
                  AND LOWER(COLUMN_NAME) = 'busywash';");
                if (hasBusyWash == 0)
                {
                    await conn.ExecuteAsync(
                        "ALTER TABLE washbaytrans ADD COLUMN busywash CHAR(1) DEFAULT 'N';");
                }

                // Truck Stop shift-tabel voor cash-up (incl. diesel/washbay splits)
                await conn.ExecuteAsync(@"
                CREATE TABLE IF NOT EXISTS truckstop_shifts (
                    shift_id INT AUTO_INCREMENT PRIMARY KEY,
                    depotcode INT NOT NULL DEFAULT 12,
                    status VARCHAR(20) NOT NULL DEFAULT 'OPEN',
                    opened_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
                    opened_by VARCHAR(60) NOT NULL DEFAULT 'WASHBAY',
                    opening_float DECIMAL(18,2) NOT NULL DEFAULT 0.00,
                    closed_at DATETIME NULL,
                    closed_by VARCHAR(60) NULL,
                    total_orders INT NOT NULL DEFAULT 0,
                    diesel_orders INT NOT NULL DEFAULT 0,
                    diesel_liters DECIMAL(12,2) NOT NULL DEFAULT 0.00,
                    diesel_total DECIMAL(18,2) NOT NULL DEFAULT 0.00,
                    washbay_orders INT NOT NULL DEFAULT 0,
                    washbay_total DECIMAL(18,2) NOT NULL DEFAULT 0.00,
                    account_count INT NOT NULL DEFAULT 0,
                    account_total DECIMAL(18,2) NOT NULL DEFAULT 0.00,
                    own_fleet_count INT NOT NULL DEFAULT 0,
                    own_fleet_total DECIMAL(18,2) NOT NULL DEFAULT 0.00,
                    cash_count INT NOT NULL DEFAULT 0,
                    cash_sales_total DECIMAL(18,2) NOT NULL DEFAULT 0.00,
                    cash_tendered_total DECIMAL(18,2) NOT NULL DEFAULT 0.00,
                    cash_change_total DECIMAL(18,2) NOT NULL DEFAULT 0.00,
                    card_count INT NOT NULL DEFAULT 0,
                    card_sales_total DECIMAL(18,2) NOT NULL DEFAULT 0.00,
                    total_turnover_excl DECIMAL(18,2) NOT NULL DEFAULT 0.00,
                    total_vat DECIMAL(18,2) NOT NULL DEFAULT 0.00,
                    total_turnover_incl DECIMAL(18,2) NOT NULL DEFAULT 0.00,
                    cash_drops DECIMAL(18,2) NOT NULL DEFAULT 0.00,
                    expected_cash_in_drawer DECIMAL(18,2) NOT NULL DEFAULT 0.00,
                    counted_cash_in_drawer DECIMAL(18,2) NOT NULL DEFAULT 0.00,
                    cash_variance DECIMAL(18,2) NOT NULL DEFAULT 0.00,
                    counted_card_slips_total DECIMAL(18,2) NOT NULL DEFAULT 0.00,
                    card_variance DECIMAL(18,2) NOT NULL DEFAULT 0.00,
                    denomination_json TEXT NULL,
                    notes VARCHAR(255) NULL,
                    INDEX idx_ts_depot_status (depotcode, status)
                ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;");
                // Migratie: diesel/washbay-splitskolommen toevoegen aan bestaande truckstop_shifts.
                var hasDieselOrdersCol = await conn.ExecuteScalarAsync<int>(@"
                SELECT COUNT(1)
                FROM INFORMATION_SCHEMA.COLUMNS
                WHERE TABLE_SCHEMA = DATABASE()
                  AND LOWER(TABLE_NAME) = 'truckstop_shifts'
                  AND LOWER(COLUMN_NAME) = 'diesel_orders';");
                // Only diesel_orders is probed, yet all five split columns are added in one ALTER.
                // The AFTER clauses place them after total_orders, in the same order as the CREATE
                // TABLE. If diesel_orders already exists, the other four are assumed present.
                if (hasDieselOrdersCol == 0)
                {
                    await conn.ExecuteAsync(@"
                    ALTER TABLE truckstop_shifts
                        ADD COLUMN diesel_orders INT NOT NULL DEFAULT 0 AFTER total_orders,
                        ADD COLUMN diesel_liters DECIMAL(12,2) NOT NULL DEFAULT 0.00 AFTER diesel_orders,
                        ADD COLUMN diesel_total DECIMAL(18,2) NOT NULL DEFAULT 0.00 AFTER diesel_liters,
                        ADD COLUMN washbay_orders INT NOT NULL DEFAULT 0 AFTER diesel_total,
                        ADD COLUMN washbay_total DECIMAL(18,2) NOT NULL DEFAULT 0.00 AFTER washbay_orders;");
                }

                // Eenmalige data-migratie uit legacy washbay_shifts/washbay_depot_payments.
                // insert-ignore → veilig herhaalbaar; raakt bestaande rijen niet.
                try
                {
                    // This inner try swallows failures in the legacy copies and the backfill, so
                    // the dieselcontrol step still runs and the database can still be cached. The
                    // backfill that ends this block is not gated and reruns on each uncached call.
                    // It groups linked payments by cashup_id, counting DIESEL or FUEL modules as
                    // diesel and every other non-null module as washbay. For example, shift 7 with
                    // a DIESEL payment of 100 litres and 1500 plus a WASHBAY payment of 300 gets
                    // diesel 1 order, 100 litres, 1500, and washbay 1 order, 300.
                    var legacyTs = await conn.ExecuteScalarAsync<int>(@"
                    SELECT COUNT(1) FROM INFORMATION_SCHEMA.TABLES
                    WHERE TABLE_SCHEMA = DATABASE() AND LOWER(TABLE_NAME) = 'washbay_shifts';");
                    if (legacyTs > 0)
                    {
                        var newTs = await conn.ExecuteScalarAsync<int>(@"SELECT COUNT(1) FROM truckstop_shifts;");
                        // Copying happens only while truckstop_shifts is empty, so it takes effect
                        // at most once. The shift_id values are kept so that copied payments'
                        // cashup_id still matches them in the backfill join. INSERT IGNORE skips
                        // rows whose key or constraints would collide.
                        if (newTs == 0)
                            await conn.ExecuteAsync(@"
                            INSERT IGNORE INTO truckstop_shifts (
                                shift_id, depotcode, status, opened_at, opened_by, opening_float,
                                closed_at, closed_by, total_orders, account_count, account_total,
                                own_fleet_count, own_fleet_total, cash_count, cash_sales_total,
                                cash_tendered_total, cash_change_total, card_count, card_sales_total,
                                total_turnover_excl, total_vat, total_turnover_incl, cash_drops,
                                expected_cash_in_drawer, counted_cash_in_drawer, cash_variance,
                                counted_card_slips_total, card_variance, denomination_json, notes
                            )
                            SELECT
                                shift_id, depotcode, status, opened_at, opened_by, opening_float,
                                closed_at, closed_by, total_orders, account_count, account_total,
                                COALESCE(own_fleet_count, 0), COALESCE(own_fleet_total, 0), cash_count, cash_sales_total,
                                cash_tendered_total, cash_change_total, card_count, card_sales_total,
                                total_turnover_excl, total_vat, total_turnover_incl, cash_drops,
                                expected_cash_in_drawer, counted_cash_in_drawer, cash_variance,
                                counted_card_slips_total, card_variance, denomination_json, notes
                            FROM washbay_shifts;");
                    }
                    // The payments copy below mirrors the shift copy. It keeps id and cashup_id,
                    // and COALESCE turns legacy NULLs in liters, tendered, change and card_last4
                    // into 0 or '' because the new columns are NOT NULL.
                    var legacyPay = await conn.ExecuteScalarAsync<int>(@"
                    SELECT COUNT(1) FROM INFORMATION_SCHEMA.TABLES
                    WHERE TABLE_SCHEMA = DATABASE() AND LOWER(TABLE_NAME) = 'washbay_depot_payments';");
                    if (legacyPay > 0)
                    {
                        var newPay = await conn.ExecuteScalarAsync<int>(@"SELECT COUNT(1) FROM truckstop_shift_payments;");
                        // A closed shift with no linked payments gets NULLs from the LEFT JOIN in
                        // the backfill that follows, so COALESCE keeps its stored split values. A
                        // payment whose system_module is NULL makes both IN and NOT IN yield NULL,
                        // so it adds to neither side.
                        if (newPay == 0)
                            await conn.ExecuteAsync(@"
                            INSERT IGNORE INTO truckstop_shift_payments (
                                id, depotcode, system_module, orderno, invoiceno, receiptno,
                                subcode, subname, horseregno, drivername, payment_type, liters,
                                amount_excl, vat_amount, amount_incl, paid_amount,
                                tendered_amount, change_amount, card_last4,
                                captured_by, captured_at, cashed_up, cashup_id
                            )
                            SELECT
                                id, depotcode, system_module, orderno, invoiceno, receiptno,
                                subcode, subname, horseregno, drivername, payment_type, COALESCE(liters, 0),
                                amount_excl, vat_amount, amount_incl, paid_amount,
                                COALESCE(tendered_amount, 0), COALESCE(change_amount, 0), COALESCE(card_last4, ''),
                                captured_by, captured_at, cashed_up, cashup_id
                            FROM washbay_depot_payments;");
                    }
                    // Backfill gesloten cash-ups met diesel/washbay-splits uit de gekoppelde betalingen
                    await conn.ExecuteAsync(@"
                    UPDATE truckstop_shifts s
                    LEFT JOIN (
                        SELECT cashup_id,
                               SUM(CASE WHEN UPPER(TRIM(system_module)) IN ('DIESEL', 'FUEL') THEN 1 ELSE 0 END) AS d_orders,
                               SUM(CASE WHEN UPPER(TRIM(system_module)) IN ('DIESEL', 'FUEL') THEN COALESCE(liters, 0) ELSE 0 END) AS d_liters,
                               SUM(CASE WHEN UPPER(TRIM(system_module)) IN ('DIESEL', 'FUEL') THEN COALESCE(amount_incl, 0) ELSE 0 END) AS d_total,
                               SUM(CASE WHEN UPPER(TRIM(system_module)) NOT IN ('DIESEL', 'FUEL') THEN 1 ELSE 0 END) AS w_orders,
                               SUM(CASE WHEN UPPER(TRIM(system_module)) NOT IN ('DIESEL', 'FUEL') THEN COALESCE(amount_incl, 0) ELSE 0 END) AS w_total
                        FROM truckstop_shift_payments
                        WHERE cashup_id IS NOT NULL
                        GROUP BY cashup_id
                    ) p ON p.cashup_id = s.shift_id
                    SET s.diesel_orders = COALESCE(p.d_orders, s.diesel_orders, 0),
                        s.diesel_liters = COALESCE(p.d_liters, s.diesel_liters, 0.00),
                        s.diesel_total  = COALESCE(p.d_total, s.diesel_total, 0.00),
                        s.washbay_orders = COALESCE(p.w_orders, s.washbay_orders, 0),
                        s.washbay_total  = COALESCE(p.w_total, s.washbay_total, 0.00)
                    WHERE s.status = 'CLOSED';");
                }
                catch { }

                // Diesel controle sheet (twee tabellen t.b.v. dieselcontrol-scherm)
                try
                {
                    // Both statements go in one command. LITERSDIFF is a virtual generated column
                    // equal to opening plus purchases minus total litres minus closing. For
                    // example, 10000 + 5000 - 3000 - 11900 gives 100. The primary keys allow one
                    // row per depot, tank, date and shift, and one row per pump within that.
                    await conn.ExecuteAsync(@"
                    CREATE TABLE IF NOT EXISTS dieselcontrol (
                        DEPOTCODE INT NOT NULL,
                        TANKNO INT NOT NULL,
                        DCDATE DATE NOT NULL,
                        SHIFTNO VARCHAR(30) NOT NULL DEFAULT '',
                        OPENINGREADING DECIMAL(18,2) DEFAULT 0.00,
                        PURCHASEL DECIMAL(18,2) DEFAULT 0.00,
                        PUMPOPENING DECIMAL(18,2) DEFAULT 0.00,
                        PUMPCLOSING DECIMAL(18,2) DEFAULT 0.00,
                        CLOSINGREADING DECIMAL(18,2) DEFAULT 0.00,
                        COMPLETED CHAR(1) DEFAULT 'N',
                        ATTENDENDCODE INT DEFAULT NULL,
                        DOCKETNO VARCHAR(20) DEFAULT NULL,
                        TOTALLITERS DECIMAL(18,2) DEFAULT 0.00,
                        LITERSDIFF DECIMAL(18,2) GENERATED ALWAYS AS ((((OPENINGREADING + PURCHASEL) - TOTALLITERS) - CLOSINGREADING)) VIRTUAL,
                        BULKORDERNO INT DEFAULT 0,
                        SHIFTTYPE INT DEFAULT NULL,
                        PRIMARY KEY (DEPOTCODE, TANKNO, DCDATE, SHIFTNO)
                    ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

                    CREATE TABLE IF NOT EXISTS dieselcontrolpumps (
                        DEPOTCODE INT NOT NULL,
                        TANKNO INT NOT NULL,
                        DCDATE DATE NOT NULL,
                        SHIFTNO VARCHAR(30) NOT NULL DEFAULT '',
                        PUMPNO INT NOT NULL,
                        OPENINGREADING INT DEFAULT NULL,
                        CLOSINGREADING INT DEFAULT NULL,
                        TOTALLITERS INT DEFAULT 0,
                        PRIMARY KEY (DEPOTCODE, TANKNO, DCDATE, SHIFTNO, PUMPNO)
                    ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;");
                }
                catch { /* tabellen al aanwezig of rechten ontbreken */ }

                // This line is reached only when nothing escaped to the outer catch. Failures
                // swallowed by the two inner try blocks still let the database be cached.
                _ensuredWashbayDatabases[dbKey] = true;
            }
            catch
            {
                // Non-blocking: if ALTER fails, transactions still work
            }
            finally
            {
                // Only a connection created by this method is disposed here; a connection passed
                // in is left to its caller.
                if (ownsConn) conn.Dispose();
            }
        }


        /// <summary>
        /// Opens and disposes its own connection and has no catch, so query errors reach the
        /// caller. A depot with no matching rows gives an empty list.
        /// </summary>
        public async Task<List<WashTypeTariff>> GetActiveWashTypesForDepotAsync(int? depotCode = null)
        {
            // Only null falls back to the configured depot; any other value, including 0, is
            // queried as given.
            var d = depotCode ?? _settings.DepotCode;
            using var conn = CreateConnection();
            // A pricelist row qualifies when today falls within its date range, with a NULL date
            // meaning no limit on that side. It must also have a positive debtor, standard or cost
            // price. SPECIALPRICE is returned but plays no part in the filter.
            const string sql = @"
            SELECT 
                wt.`NO` AS WashTypeId,
                TRIM(wt.`NAME`) AS WashTypeName,
                wpl.AUTONO AS PricelistId,
                wpl.DEPOTCODE AS DepotCode,
                wpl.FROMDATE AS FromDate,
                wpl.TODATE AS ToDate,
                COALESCE(wpl.COSTPRICE, 0) AS CostPrice,
                COALESCE(wpl.STDPRICE, 0) AS StdPrice,
                COALESCE(wpl.DEBSUBPRICE, 0) AS DebSubPrice,
                COALESCE(wpl.SPECIALPRICE, 0) AS SpecialPrice
            FROM washtypes wt
            INNER JOIN washbay_pricelist wpl 
                ON wpl.WASHTYPE = wt.`NO`
               AND wpl.DEPOTCODE = @DepotCode
               AND (wpl.FROMDATE IS NULL OR wpl.FROMDATE <= CURDATE())
               AND (wpl.TODATE IS NULL OR wpl.TODATE >= CURDATE() OR wpl.TODATE = '9999-12-31')
               AND (COALESCE(wpl.DEBSUBPRICE, 0) > 0 OR COALESCE(wpl.STDPRICE, 0) > 0 OR COALESCE(wpl.COSTPRICE, 0) > 0)
            ORDER BY wt.`NAME` ASC, wpl.FROMDATE DESC, wpl.AUTONO DESC;";
            // SQL orders each wash type's rows by FROMDATE descending and then AUTONO descending.
            // LINQ GroupBy keeps that order inside each group, so First picks the latest-starting
            // pricelist, with ties going to the highest AUTONO. MySQL sorts NULL FROMDATE last in
            // descending order, so a dated row wins over an undated one. The final OrderBy
            // restores name order after grouping, which is keyed by WashTypeId.
            var rows = (await conn.QueryAsync<WashTypeTariff>(sql, new { DepotCode = d })).ToList();
            return rows
                .GroupBy(r => r.WashTypeId)
                .Select(g => g.First())
                .OrderBy(r => r.WashTypeName)
                .ToList();
        }
    }
}
