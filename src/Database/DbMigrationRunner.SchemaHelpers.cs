/*
 * Schema helpers for the migration runner: a case-insensitive set of table names, a row shape for
 * information_schema column data, an index creator that checks information_schema before adding
 * and only logs failures, and a routine that splits a delimited email field into contact rows for
 * one debtor. The contact routine relies on caller-owned state, a seen-address set and
 * primary-name flag delegates, so several fields of one client can be processed in turn without
 * duplicates.
 */
using Dapper;
using MySqlConnector;

namespace Talnomex.Dashboard.Backend.Database;

public static partial class DbMigrationRunner
{
    /// <summary>
    /// Lookups ignore case, so "Contracts" matches "contracts".
    /// </summary>
    public static readonly HashSet<string> LegacySharedTables = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "dieseltrans", "contracts", "companyinfo", "dieseldepot", "diesel_depots", "washbaytrans", "washbay_depots", "subgeneralinfo", "loadcons", "scancsloads", "scancsdrivers", "scancssubs", "scancsvehicles", "stock", "stockmain", "contract_price_list", "purchorder", "purchorderdet", "jobcards", "jobcardlines", "debtors", "creditors", "dashkilos", "driverinfo", "vehicleinfo", "trailers", "routes", "customer", "supplierapiaccessinfo", "document_templates", "usernotification", "workemail", "maintbudget", "invoicenumber", "unitconfig", "empcodetracking", "driverswarnings", "drivertrainingmatrix", "incident"
    };

    /// <summary>
    /// Property names equal the information_schema.COLUMNS field names so Dapper can map rows by
    /// name; only COLUMN_DEFAULT is nullable, since a column may have no default.
    /// </summary>
    private class SchemaColumnInfo
    {
        public string COLUMN_NAME { get; set; } = string.Empty;
        public string COLUMN_TYPE { get; set; } = string.Empty;
        public string IS_NULLABLE { get; set; } = string.Empty;
        public string? COLUMN_DEFAULT { get; set; }
        public string EXTRA { get; set; } = string.Empty;
        public string COLUMN_KEY { get; set; } = string.Empty;
        public string TABLE_NAME { get; set; } = string.Empty;
    }

    /// <summary>
    /// columnListSql is spliced unquoted into ALTER TABLE, so it must already be valid SQL, for
    /// example "`deb_code`, `email`".
    /// </summary>
    private static async Task EnsureIndexExists(MySqlConnection connection, string tableName, string indexName, string columnListSql)
    {
        try
        {
            var tableExists = await connection.ExecuteScalarAsync<int>(
                @"SELECT COUNT(*) FROM information_schema.TABLES WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = @tableName", 
                new { tableName });
            // A missing table is not an error; the call simply does nothing.
            if (tableExists == 0) return;

            var indexExists = await connection.ExecuteScalarAsync<int>(
                @"SELECT COUNT(*) FROM information_schema.STATISTICS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = @tableName AND INDEX_NAME = @indexName",
                new { tableName, indexName });

            // Only the index name is checked, so an existing index with that name but other
            // columns is left unchanged.
            if (indexExists == 0)
            {
                Console.WriteLine($"Adding index {indexName} on {tableName}({columnListSql})...");
                await connection.ExecuteAsync($"ALTER TABLE `{tableName}` ADD INDEX `{indexName}` ({columnListSql});");
            }
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed, so one failed index does not abort the rest of the
            // migration.
            Console.WriteLine($"[WARNING] Failed to ensure index {indexName} on {tableName}: {ex.Message}");
        }
    }

    private static async Task HandleTokenisedValue(MySqlConnection connection, object rawField, string roleLabel, string isDefaultInvoice, char[] separators, HashSet<string> seenForClient, string debCode, string? primaryContactName, Func<bool> hasAssignedPrimary, Action setPrimaryAssigned)
    {
        // A null field becomes an empty string and is skipped.
        var fieldStr = Convert.ToString(rawField ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(fieldStr)) return;

        var emailAddresses = fieldStr.Split(separators, StringSplitOptions.RemoveEmptyEntries);
        foreach (var emailAddr in emailAddresses)
        {
            var trimmedAddr = emailAddr.Trim();
            if (string.IsNullOrWhiteSpace(trimmedAddr) || !trimmedAddr.Contains('@')) continue;

            // The set is shared across the caller's fields, so an address in two fields is
            // inserted once, under the first role seen.
            if (!seenForClient.Add(trimmedAddr)) 
            {
                continue; 
            }

            string? assignedName = null;
            // Only the first new address gets the name: for "a@x;b@x", a gets it and b gets null;
            // when the name is null the flag stays unset.
            if (!hasAssignedPrimary() && primaryContactName != null)
            {
                assignedName = primaryContactName;
                setPrimaryAssigned();
            }

            // INSERT IGNORE turns key violations into warnings, so a row that is already stored
            // does not throw.
            await connection.ExecuteAsync(
                @"INSERT IGNORE INTO `client_email_contacts`
                    (`deb_code`, `contact_name`, `email`, `role_label`, `recipient_type`, `is_default_invoice`)
                    VALUES
                    (@DebCode, @ContactName, @Email, @RoleLabel, @RecipientType, @IsDefaultInvoice);",
                new
                {
                    DebCode = debCode,
                    ContactName = assignedName,
                    Email = trimmedAddr,
                    RoleLabel = roleLabel,
                    RecipientType = "TO",
                    IsDefaultInvoice = isDefaultInvoice
                });
        }
    }
}
