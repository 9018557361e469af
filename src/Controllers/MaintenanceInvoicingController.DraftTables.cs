/*
 * Creates or checks the MySQL tables for scanned supplier documents and supplier invoice drafts,
 * and remembers each confirmed table in _verifiedTablesCache under a "database:table" key so later
 * calls skip the schema query or DDL. GetCacheDbKey supplies the database part of every key, so a
 * table confirmed by an Ensure method also counts as present for TableExistsCachedAsync.
 * MarkDraftPostedIfPresentAsync builds on these helpers to write the final invoice number back to
 * the scan row and the draft row.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Dapper;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class MaintenanceInvoicingController : ControllerBase
{
    /// <summary>
    /// Uses the factory's DatabaseName when the connection reports a null, empty or whitespace
    /// database; otherwise uses the trimmed name, so " db1 " and "db1" share cache entries.
    /// </summary>
    private string GetCacheDbKey(System.Data.IDbConnection conn)
    {
        if (string.IsNullOrWhiteSpace(conn.Database))
            return _dbConnectionFactory.DatabaseName;
        return conn.Database.Trim();
    }

    private async System.Threading.Tasks.Task<bool> TableExistsCachedAsync(System.Data.IDbConnection conn, string tableName, System.Data.IDbTransaction? tran = null)
    {
        // For example, database "db1" and table "scancssuppliers" give "db1:scancssuppliers", the
        // same key EnsureScancsSuppliersTableAsync writes. The key keeps tableName's casing, while
        // the SQL match ignores case.
        var cacheKey = GetCacheDbKey(conn) + ":" + tableName;
        // Only positive results are cached, so a missing table is queried again on every call and
        // is picked up once it has been created.
        if (_verifiedTablesCache.ContainsKey(cacheKey)) return true;

        // DATABASE() limits the search to the connection's current schema, and LOWER on both sides
        // makes the name match case-insensitive.
        const string checkSql = @"
                SELECT COUNT(*)
                FROM INFORMATION_SCHEMA.TABLES
                WHERE TABLE_SCHEMA = DATABASE()
                  AND LOWER(TABLE_NAME) = LOWER(@TableName);";

        // Passing tran runs the check inside the caller's transaction when one is given.
        int count = await conn.ExecuteScalarAsync<int>(checkSql, new { TableName = tableName }, tran);
        if (count > 0)
        {
            _verifiedTablesCache[cacheKey] = true;
            return true;
        }
        return false;
    }

    private async System.Threading.Tasks.Task EnsureScancsSuppliersTableAsync(System.Data.IDbConnection conn, System.Data.IDbTransaction? tran = null)
    {
        var cacheKey = GetCacheDbKey(conn) + ":scancssuppliers";
        // A cache hit returns without touching the database.
        if (_verifiedTablesCache.ContainsKey(cacheKey)) return;

        const string ensureSql = @"
                CREATE TABLE IF NOT EXISTS scancssuppliers (
                    AUTONO INT AUTO_INCREMENT PRIMARY KEY,
                    SCANTYPE INT NOT NULL DEFAULT 1,
                    SUPPCODE VARCHAR(30) NOT NULL DEFAULT '',
                    TRANNO VARCHAR(50) NULL,
                    JOBCARDNO INT NULL,
                    PROCESSMODE VARCHAR(20) NULL,
                    FILENAME LONGBLOB NULL,
                    SCANDATE DATE NULL,
                    FILEDISPLAYNAME VARCHAR(255) NULL,
                    CONTENTTYPE VARCHAR(100) NULL,
                    INDEX idx_scancssupp_supp_tran (SUPPCODE, TRANNO),
                    INDEX idx_scancssupp_tran (TRANNO),
                    INDEX idx_scancssupp_jc (JOBCARDNO)
                ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;";
        
        // CREATE TABLE IF NOT EXISTS leaves an existing table unchanged, so running this again is
        // harmless, and the cache only saves the round trip.
        await conn.ExecuteAsync(ensureSql, null, tran);
        // The key is stored only after the statement succeeds, so if it throws, the next call
        // tries again.
        _verifiedTablesCache[cacheKey] = true;
    }

    private async System.Threading.Tasks.Task EnsureSupplierInvoiceDraftsTableAsync(System.Data.IDbConnection conn, System.Data.IDbTransaction? tran = null)
    {
        var cacheKey = GetCacheDbKey(conn) + ":maintenance_supplier_invoice_drafts";
        if (_verifiedTablesCache.ContainsKey(cacheKey)) return;

        // New drafts default to status 'DRAFT', source_mode 'direct' and a VAT percentage of
        // 15.00, and updated_at refreshes itself on every row update.
        const string createSql = @"
                CREATE TABLE IF NOT EXISTS maintenance_supplier_invoice_drafts (
                    id INT AUTO_INCREMENT PRIMARY KEY,
                    source_mode VARCHAR(20) NOT NULL DEFAULT 'direct',
                    status VARCHAR(20) NOT NULL DEFAULT 'DRAFT',
                    supplier_code VARCHAR(30) NOT NULL DEFAULT '',
                    invoice_no VARCHAR(50) NOT NULL DEFAULT '',
                    invoice_date DATE NULL,
                    fin_period INT NULL,
                    due_date DATE NULL,
                    order_no INT NULL,
                    jobcard_no INT NULL,
                    site_code INT NULL,
                    docket_no VARCHAR(50) NULL,
                    ref_no VARCHAR(50) NULL,
                    reg_no VARCHAR(30) NULL,
                    trailer_reg_no VARCHAR(30) NULL,
                    tax_option VARCHAR(20) NULL DEFAULT 'STANDARD',
                    vat_perc DECIMAL(8,2) NOT NULL DEFAULT 15.00,
                    total_excl DECIMAL(14,2) NOT NULL DEFAULT 0.00,
                    vat_amount DECIMAL(14,2) NOT NULL DEFAULT 0.00,
                    total_incl DECIMAL(14,2) NOT NULL DEFAULT 0.00,
                    remarks VARCHAR(500) NULL,
                    staged_doc_token VARCHAR(100) NULL,
                    staged_doc_filename VARCHAR(255) NULL,
                    document_auto_no INT NULL,
                    lines_json LONGTEXT NULL,
                    created_by VARCHAR(30) NULL,
                    created_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
                    updated_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
                    posted_by VARCHAR(30) NULL,
                    posted_at DATETIME NULL,
                    INDEX idx_msid_mode_status (source_mode, status),
                    INDEX idx_msid_supplier (supplier_code),
                    INDEX idx_msid_invno (invoice_no),
                    INDEX idx_msid_invdate (invoice_date),
                    INDEX idx_msid_order (order_no),
                    INDEX idx_msid_jobcard (jobcard_no)
                ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;";
        
        await conn.ExecuteAsync(createSql, null, tran);
        // Set after a successful create, as for the scan table.
        _verifiedTablesCache[cacheKey] = true;
    }

    /// <summary>
    /// Called after a successful Supplier Invoice post to keep scancssuppliers.TRANNO and the
    /// draft row status in sync. Failures are logged as warnings so they never
    /// block the user-facing posted document.
    /// </summary>
    private async System.Threading.Tasks.Task MarkDraftPostedIfPresentAsync(
        System.Data.IDbConnection conn,
        int? draftId,
        string finalInvoiceNo,
        string? supplierCode,
        string user,
        int? documentAutoNo)
    {
        // Both updates share this single try, so an exception in the scan-row update skips the
        // draft update too.
        try
        {
            // Sync the staged scan row (if any) to the final posted invoice number.
            if (documentAutoNo.HasValue && documentAutoNo.Value > 0 && !string.IsNullOrWhiteSpace(finalInvoiceNo))
            {
                // The scan table is only checked here, never created, unlike the drafts table
                // below. If it is absent, this step is skipped.
                if (await TableExistsCachedAsync(conn, "scancssuppliers"))
                {
                    // The CASE keeps the stored SUPPCODE when supplierCode is null or blank after
                    // trimming. For example, a null supplierCode becomes '', so only TRANNO
                    // changes, to the trimmed invoice number.
                    await conn.ExecuteAsync(@"
                        UPDATE scancssuppliers
                        SET TRANNO = @TranNo,
                            SUPPCODE = CASE WHEN @SuppCode != '' THEN @SuppCode ELSE SUPPCODE END
                        WHERE AUTONO = @AutoNo;",
                        new { TranNo = finalInvoiceNo.Trim(), SuppCode = (supplierCode ?? string.Empty).Trim(), AutoNo = documentAutoNo.Value });
                }
            }

            // A null, zero or negative draftId means there is no draft row to mark.
            if (draftId.HasValue && draftId.Value > 0)
            {
                // Ensuring the table first means the UPDATE cannot fail on a missing table. It
                // then affects zero rows if the id does not exist.
                await EnsureSupplierInvoiceDraftsTableAsync(conn);
                // supplier_code is written without any check, so a null supplierCode stores ''.
                // COALESCE keeps the stored document_auto_no when documentAutoNo is null. Neither
                // update passes a transaction.
                await conn.ExecuteAsync(@"
                        UPDATE maintenance_supplier_invoice_drafts
                        SET status = 'POSTED',
                            invoice_no = @InvoiceNo,
                            supplier_code = @SuppCode,
                            document_auto_no = COALESCE(@DocAutoNo, document_auto_no),
                            posted_by = @User,
                            posted_at = NOW()
                        WHERE id = @Id;",
                    new { Id = draftId.Value, InvoiceNo = finalInvoiceNo.Trim(), SuppCode = (supplierCode ?? string.Empty).Trim(), DocAutoNo = documentAutoNo, User = user });
            }
        }
        catch (Exception ex)
        {
            // The exception is not rethrown, so the caller carries on as if both updates had
            // succeeded.
            _logger.LogWarning(ex, "Non-critical warning updating supplier invoice draft status after posting #{InvoiceNo}.", finalInvoiceNo);
        }
    }
}
