/*
 * Creates the per-client email contact table and, when a clients_info table exists, makes sure it
 * has three email columns at least 500 characters wide. When seedExistingEmails is set, each
 * client row with a non-blank code has its invoice, statement and general email fields split on
 * semicolons and commas, and each address becomes a contact row. The contacts table is created
 * before the clients_info check, so it exists even when clients_info does not. Seeding uses INSERT
 * IGNORE against the unique (deb_code, email) key, so a pair already stored is skipped rather than
 * failing the run.
 */
using Dapper;

namespace Talnomex.Dashboard.Backend.Database
{
    public static partial class DbMigrationRunner
    {
        private static async Task EnsureClientEmailAddressBookAsync(MySqlConnector.MySqlConnection connection, bool seedExistingEmails = false)
        {
            await EnsureTableAsync(connection, "client_email_contacts", @"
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
                ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;");

            // The table name is lowercased before comparing, so the check matches however the
            // table's name is cased.
            var clientsInfoExists = await connection.ExecuteScalarAsync<int>(@"
                SELECT COUNT(*)
                FROM INFORMATION_SCHEMA.TABLES
                WHERE TABLE_SCHEMA = DATABASE()
                  AND LOWER(TABLE_NAME) = 'clients_info';") > 0;

            if (!clientsInfoExists)
                return;

            await EnsureColumnAsync(connection, "clients_info", "DEB_INVOICE_EMAIL", "VARCHAR(500) NULL DEFAULT NULL");
            await EnsureColumnAsync(connection, "clients_info", "DEB_STATEMENT_EMAIL", "VARCHAR(500) NULL DEFAULT NULL");
            await EnsureColumnAsync(connection, "clients_info", "DEB_GENERAL_EMAIL", "VARCHAR(500) NULL DEFAULT NULL");

            var emailCols = new[] { "DEB_INVOICE_EMAIL", "DEB_STATEMENT_EMAIL", "DEB_GENERAL_EMAIL" };
            foreach (var colName in emailCols)
            {
                // A null length leaves the column untouched: either no row matched or the column
                // has no character length. A length under 500, such as VARCHAR(255), is widened to
                // VARCHAR(500).
                var charMaxLen = await connection.ExecuteScalarAsync<long?>(@"
                        SELECT CHARACTER_MAXIMUM_LENGTH
                        FROM INFORMATION_SCHEMA.COLUMNS
                        WHERE TABLE_SCHEMA = DATABASE()
                          AND LOWER(TABLE_NAME) = 'clients_info'
                          AND UPPER(COLUMN_NAME) = @ColName
                        LIMIT 1;", new { ColName = colName.ToUpperInvariant() });

                if (charMaxLen.HasValue && charMaxLen.Value < 500)
                    await connection.ExecuteAsync($"ALTER TABLE `clients_info` MODIFY COLUMN `{colName}` VARCHAR(500) NULL DEFAULT NULL;");
            }

            if (!seedExistingEmails)
                return;

            var rows = await connection.QueryAsync<dynamic>(@"
                        SELECT
                            TRIM(DEB_CODE) AS DebCode,
                            DEB_INVOICE_EMAIL AS InvoiceEmail,
                            DEB_STATEMENT_EMAIL AS StatementEmail,
                            DEB_GENERAL_EMAIL AS GeneralEmail,
                            DEB_CONTACT_PERSON1 AS ContactPerson1
                        FROM `clients_info`
                        WHERE TRIM(COALESCE(DEB_CODE, '')) <> '';");
            var separators = new[] { ';', ',' };
            foreach (var row in rows)
            {
                // DebCode is already trimmed in SQL, but the value is trimmed and checked again
                // after conversion.
                string debCode = Convert.ToString(row.DebCode ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(debCode)) continue;

                string contactPerson = Convert.ToString(row.ContactPerson1 ?? string.Empty).Trim();
                string? primaryContactName = string.IsNullOrWhiteSpace(contactPerson) ? null : contactPerson;
                var assignedPrimaryName = false;
                // One set is shared by all three columns of this client. If the same address is in
                // both the invoice and statement fields, only the first is inserted, with role
                // "Invoices" and flag "Y".
                var seenForClient = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // The local function captures this row's debCode, contact name and
                // assignedPrimaryName, so that state resets for each client.
                async Task InsertContactsFromColumn(string? sourceValue, string roleLabel, string defaultFlag)
                {
                    if (string.IsNullOrWhiteSpace(sourceValue)) return;
                    var parts = sourceValue.Split(separators, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
                    foreach (var part in parts)
                    {
                        var key = $"{debCode}|{part}";
                        if (!seenForClient.Add(key)) continue;
                        await connection.ExecuteAsync(@"
                                    INSERT IGNORE INTO `client_email_contacts`
                                        (`deb_code`, `contact_name`, `email`, `role_label`, `recipient_type`, `is_default_invoice`)
                                    VALUES (@debCode, @contactName, @email, @roleLabel, 'TO', @defaultFlag)"
                            , new
                            {
                                debCode,
                                contactName = assignedPrimaryName ? null : (string.IsNullOrWhiteSpace(primaryContactName) ? null : primaryContactName),
                                email = part,
                                roleLabel,
                                defaultFlag
                            });
                        assignedPrimaryName = true;
                    }
                }

                // The call order decides which role and default flag an address shared between
                // fields gets. It also sets which address receives the contact name, because
                // invoice addresses are tried first.
                await InsertContactsFromColumn(row.InvoiceEmail, "Invoices", "Y");
                await InsertContactsFromColumn(row.StatementEmail, "Statements", "N");
                await InsertContactsFromColumn(row.GeneralEmail, "General", "N");
            }
        }
    }
}
