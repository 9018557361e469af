/*
 * Allocates sequential, per-transaction-type document numbers from the invoicenumber table and
 * skips any candidate already recorded in the transaction tables. Both public allocation overloads
 * take an in-process semaphore keyed by the canonical type, then call one internal allocator. The
 * allocator reads the sequence row with SELECT FOR UPDATE, advances the suffix past every
 * collision found by the shared existence check, and writes the used suffix back in the same
 * transaction. A preview path runs the same formatting and collision loop with no lock, no
 * transaction and no write. The existence check can also be called on its own.
 */
using System;
using System.Collections.Concurrent;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Extensions.Logging;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Services
{
    public class DocumentSequenceService : IDocumentSequenceService
    {
        private readonly DbConnectionFactory _dbConnectionFactory;
        private readonly ILogger<DocumentSequenceService> _logger;
        /// <summary>
        /// Static, so every instance shares one semaphore per canonical type. Entries are added on
        /// first use and never removed. These semaphores only order callers inside this process.
        /// </summary>
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> _semaphores = new ConcurrentDictionary<string, SemaphoreSlim>();

        public DocumentSequenceService(DbConnectionFactory dbConnectionFactory, ILogger<DocumentSequenceService> logger)
        {
            _dbConnectionFactory = dbConnectionFactory;
            _logger = logger;
        }

        /// <summary>
        /// Null becomes empty, then the value is trimmed and upper-cased invariantly. For example,
        /// " po " gives "PO", and " di " gives "LOADCON".
        /// </summary>
        private static string ResolveCanonicalTranType(string? tranType)
        {
            var normalized = (tranType ?? string.Empty).Trim().ToUpperInvariant();
            // Treat Demurrage (DI) as an alias of LoadCon (Container Sales), keeping a single shared record
            if (normalized == "DI")
            {
                return "LOADCON";
            }
            return normalized;
        }

        /// <summary>
        /// Resolving again is harmless because "LOADCON" maps to itself, so a name that is already
        /// canonical gives the same key. If two threads race, GetOrAdd may build a spare semaphore,
        /// but both threads get back the single stored one.
        /// </summary>
        private static SemaphoreSlim GetLock(string? tranType)
        {
            var resolved = ResolveCanonicalTranType(tranType);
            return _semaphores.GetOrAdd(resolved, _ => new SemaphoreSlim(1, 1));
        }

        /// <summary>
        /// Self-contained overload that owns its connection and a ReadCommitted transaction. It
        /// commits only after the allocator returns. On any exception it rolls back, which also
        /// undoes the suffix update, and then rethrows. The semaphore is released in finally on
        /// every path.
        /// </summary>
        public async Task<string> GetNextDocumentNumberAsync(string tranType, string defaultPrefix = "", int defaultMinSuffix = 1, int paddingLength = 6, string? category = null)
        {
            var normalizedTranType = ResolveCanonicalTranType(tranType);
            var semaphore = GetLock(normalizedTranType);
            await semaphore.WaitAsync();
            try
            {
                using var conn = _dbConnectionFactory.CreateConnection();
                // The factory's connection may come back open or closed, so it is opened only when
                // needed before the transaction begins.
                if (conn.State != ConnectionState.Open)
                {
                    conn.Open();
                }
                using var tran = conn.BeginTransaction(IsolationLevel.ReadCommitted);
                try
                {
                    var docNo = await GetNextDocumentNumberInternalAsync(conn, tran, normalizedTranType, defaultPrefix, defaultMinSuffix, paddingLength, category);
                    tran.Commit();
                    return docNo;
                }
                catch
                {
                    tran.Rollback();
                    throw;
                }
            }
            finally
            {
                semaphore.Release();
            }
        }

        /// <summary>
        /// Overload that joins the caller's connection and transaction and never commits or rolls
        /// back. The row lock and suffix update stay pending until the caller ends its transaction,
        /// while the semaphore is released as soon as this method returns.
        /// </summary>
        public async Task<string> GetNextDocumentNumberAsync(IDbConnection conn, IDbTransaction tran, string tranType, string defaultPrefix = "", int defaultMinSuffix = 1, int paddingLength = 6, string? category = null)
        {
            var normalizedTranType = ResolveCanonicalTranType(tranType);
            var semaphore = GetLock(normalizedTranType);
            await semaphore.WaitAsync();
            try
            {
                return await GetNextDocumentNumberInternalAsync(conn, tran, normalizedTranType, defaultPrefix, defaultMinSuffix, paddingLength, category);
            }
            finally
            {
                semaphore.Release();
            }
        }

        /// <summary>
        /// Expects a type already passed through ResolveCanonicalTranType and an open transaction.
        /// The SELECT, the collision checks and the UPDATE or INSERT all run on the same
        /// transaction.
        /// </summary>
        private async Task<string> GetNextDocumentNumberInternalAsync(IDbConnection conn, IDbTransaction tran, string normalizedTranType, string defaultPrefix, int defaultMinSuffix, int paddingLength, string? category)
        {
            // 1. Lock the sequence row and get the next suffix
            // Use SELECT FOR UPDATE to safely lock the row
            var record = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                SELECT PREFIX, SUFFIX, CATEGORY, DESCRIPTION 
                FROM invoicenumber 
                WHERE TRANTYPE = @TranType 
                FOR UPDATE;", new { TranType = normalizedTranType }, tran);

            // These defaults are used unchanged when no sequence row exists for the type.
            string prefix = defaultPrefix;
            int nextSuffix = defaultMinSuffix;

            bool recordExists = record != null;
            if (recordExists)
            {
                // Record exists, consume next suffix
                string stored = record.PREFIX ?? string.Empty;
                // A blank stored prefix falls back to defaultPrefix instead of producing a
                // prefix-less number.
                if (!string.IsNullOrWhiteSpace(stored))
                {
                    prefix = stored.Trim();
                }
                // Stored SUFFIX 41 with min 1 gives 42. A null SUFFIX gives 0+1=1. Stored 41 with
                // min 1000 gives 1000, so the minimum acts as a floor.
                nextSuffix = Math.Max(defaultMinSuffix, Convert.ToInt32(record.SUFFIX ?? 0) + 1);
            }

            string candidateNumber = string.Empty;
            bool isCollision = true;
            int attempts = 0;
            // Bounds the scan so a long run of taken numbers ends in an exception instead of
            // looping forever.
            const int maxAttempts = 10000;

            // Each pass formats one candidate and checks it. On a hit the suffix is incremented.
            // For example, with prefix "INV" and suffix 42, "INV00042" is tried first, then
            // "INV00043" if that is taken.
            while (isCollision && attempts < maxAttempts)
            {
                attempts++;
                candidateNumber = FormatDocNumber(prefix, nextSuffix, paddingLength);

                // Strict Runtime Collision Check (inside locked transaction)
                isCollision = await IsDocumentNumberInUseInternalAsync(conn, tran, candidateNumber, normalizedTranType);
                if (isCollision)
                {
                    _logger.LogWarning(
                        "Document number collision detected for TranType {TranType}: '{CandidateNumber}' already exists in database. Advancing sequence.",
                        normalizedTranType, candidateNumber);
                    nextSuffix++;
                }
            }

            // Still colliding here means all 10000 candidates were taken. The self-contained
            // overload turns this exception into a rollback.
            if (isCollision)
            {
                throw new InvalidOperationException(
                    $"Unable to allocate a unique document number for '{normalizedTranType}' after {maxAttempts} attempts. " +
                    $"Last attempted number: '{candidateNumber}'. Please inspect invoicenumber table.");
            }

            // 2. Update the sequence row atomically
            if (recordExists)
            {
                // Stores the suffix actually issued, not the one read, so numbers skipped as
                // collisions are not tried again next time.
                await conn.ExecuteAsync(@"UPDATE invoicenumber SET SUFFIX = @Suffix WHERE TRANTYPE = @TranType;",
                    new { TranType = normalizedTranType, Suffix = nextSuffix }, tran);
            }
            else
            {
                // Creates the sequence row on first allocation. It uses whatever prefix was used,
                // the type as its description, and "General" when no category is given.
                await conn.ExecuteAsync(@"
                    INSERT INTO invoicenumber (TRANTYPE, PREFIX, SUFFIX, DESCRIPTION, CATEGORY) 
                    VALUES (@TranType, @Prefix, @Suffix, @Description, @Category);",
                    new { TranType = normalizedTranType, Prefix = prefix, Suffix = nextSuffix, Description = normalizedTranType, Category = category ?? "General" }, tran);
            }

            _logger.LogInformation("Successfully allocated unique document number '{CandidateNumber}' for TranType '{TranType}' (Suffix: {Suffix})",
                candidateNumber, normalizedTranType, nextSuffix);

            return candidateNumber;
        }

        /// <summary>
        /// Blank input returns false without querying. A supplied connection is used with the
        /// optional transaction. Otherwise a new connection is used with no transaction. The type
        /// is passed through uncanonicalised.
        /// </summary>
        public async Task<bool> IsDocumentNumberInUseAsync(string docNumber, string? tranType = null, IDbConnection? existingConn = null, IDbTransaction? existingTran = null)
        {
            if (string.IsNullOrWhiteSpace(docNumber)) return false;

            if (existingConn != null)
            {
                return await IsDocumentNumberInUseInternalAsync(existingConn, existingTran, docNumber.Trim(), tranType);
            }

            using var conn = _dbConnectionFactory.CreateConnection();
            return await IsDocumentNumberInUseInternalAsync(conn, null, docNumber.Trim(), tranType);
        }

        private async Task<bool> IsDocumentNumberInUseInternalAsync(IDbConnection conn, IDbTransaction? tran, string docNumber, string? tranType)
        {
            string cleanDoc = docNumber.Trim();
            // Trimmed-empty numbers are never reported as in use.
            if (string.IsNullOrEmpty(cleanDoc)) return false;

            // 1. Check audittrans table (master repository of active document numbers)
            // We query database directly on every check to ensure strict runtime database uniqueness.
            var auditCount = await conn.ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM audittrans WHERE TRANNO = @DocNo LIMIT 1;",
                new { DocNo = cleanDoc }, tran);

            // audittrans is checked for every type, with no type filter, and any hit ends the
            // search early.
            if (auditCount > 0)
            {
                return true;
            }

            // An empty type makes every block below run. Otherwise only blocks whose list contains
            // the type run. "DI" is listed beside "LOADCON" because the public check passes raw
            // types.
            var normalized = (tranType ?? string.Empty).Trim().ToUpper();

            // 2. Check multiloadinvoices (Container Sales / LoadCon)
            if (string.IsNullOrEmpty(normalized) || normalized == "LOADCON" || normalized == "DI")
            {
                // COUNT(*) returns a single row, so any value above zero means the number exists.
                var invCount = await conn.ExecuteScalarAsync<int>(
                    "SELECT COUNT(*) FROM multiloadinvoices WHERE INVOICENO = @DocNo LIMIT 1;",
                    new { DocNo = cleanDoc }, tran);
                if (invCount > 0) return true;

                // Check loadcons (legacy)
                var legacyCount = await conn.ExecuteScalarAsync<int>(
                    "SELECT COUNT(*) FROM loadcons WHERE CINVOICENO = @DocNo LIMIT 1;",
                    new { DocNo = cleanDoc }, tran);
                if (legacyCount > 0) return true;
            }

            // 3. Check invoice_adjustments (Demurrage Credit/Debit Notes)
            if (string.IsNullOrEmpty(normalized) || normalized == "DCN" || normalized == "DDN" || normalized == "CCN" || normalized == "CDN" || normalized == "DC" || normalized == "DD" || normalized == "CC" || normalized == "CD")
            {
                // Any query failure in this block, not only a missing table, is treated as no
                // match, and the check moves on to the next table.
                try
                {
                    var adjCount = await conn.ExecuteScalarAsync<int>(
                        "SELECT COUNT(*) FROM invoice_adjustments WHERE doc_no = @DocNo LIMIT 1;",
                        new { DocNo = cleanDoc }, tran);
                    if (adjCount > 0) return true;
                }
                catch
                {
                    // ignore missing tables
                }
            }

            // 4. Check jobcards (Job Card Loop)
            if (string.IsNullOrEmpty(normalized) || normalized == "CUSTMAIN")
            {
                // Only CUSTMAIN, or an empty type, reaches jobcards.
                try
                {
                    var jobCount = await conn.ExecuteScalarAsync<int>(
                        "SELECT COUNT(*) FROM jobcards WHERE CINVOICENO = @DocNo LIMIT 1;",
                        new { DocNo = cleanDoc }, tran);
                    if (jobCount > 0) return true;
                }
                catch
                {
                    // ignore
                }
            }

            // 5. Check purchorder (Purchase Orders)
            if (string.IsNullOrEmpty(normalized) || normalized == "PO")
            {
                try
                {
                    // A purchase order counts as a collision when the number matches either its
                    // order number or its reference.
                    var poCount = await conn.ExecuteScalarAsync<int>(
                        "SELECT COUNT(*) FROM purchorder WHERE ORDERNO = @DocNo OR REFNO = @DocNo LIMIT 1;",
                        new { DocNo = cleanDoc }, tran);
                    if (poCount > 0) return true;
                }
                catch
                {
                    // ignore
                }
            }

            // 6. Check dieseltrans
            if (string.IsNullOrEmpty(normalized) || normalized == "DIESEL" || normalized == "ODIESEL")
            {
                try
                {
                    // Any of the four diesel number columns matching counts as in use.
                    var dieselCount = await conn.ExecuteScalarAsync<int>(
                        "SELECT COUNT(*) FROM dieseltrans WHERE invoicenumber = @DocNo OR invoiceref = @DocNo OR orderno = @DocNo OR CRE_INVNO = @DocNo LIMIT 1;",
                        new { DocNo = cleanDoc }, tran);
                    if (dieselCount > 0) return true;
                }
                catch
                {
                    // ignore
                }
            }

            // 7. Check washbaytrans
            if (string.IsNullOrEmpty(normalized) || normalized == "WASHBAY")
            {
                try
                {
                    // Either the CINVNO or SINVNO column matching counts as in use.
                    var washCount = await conn.ExecuteScalarAsync<int>(
                        "SELECT COUNT(*) FROM washbaytrans WHERE CINVNO = @DocNo OR SINVNO = @DocNo LIMIT 1;",
                        new { DocNo = cleanDoc }, tran);
                    if (washCount > 0) return true;
                }
                catch
                {
                    // ignore
                }
            }

            // Reached only when no table checked for this type matched, or when the checks that
            // would have matched failed and were ignored.
            return false;
        }

        /// <summary>
        /// Read-only estimate: no semaphore, no transaction, no FOR UPDATE and no write. A
        /// concurrent allocation can therefore take the number shown. The loop stops after 500
        /// tries and returns the last candidate instead of throwing.
        /// </summary>
        public async Task<string> PreviewNextDocumentNumberAsync(string tranType, string defaultPrefix = "", int defaultMinSuffix = 1, int paddingLength = 6)
        {
            var normalizedTranType = ResolveCanonicalTranType(tranType);
            using var conn = _dbConnectionFactory.CreateConnection();

            // LIMIT 1 replaces FOR UPDATE, so the row is read without being locked.
            var record = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                SELECT PREFIX, SUFFIX 
                FROM invoicenumber 
                WHERE TRANTYPE = @TranType 
                LIMIT 1;", new { TranType = normalizedTranType });

            string prefix = defaultPrefix;
            int nextSuffix = defaultMinSuffix;

            if (record != null)
            {
                string stored = record.PREFIX ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(stored))
                {
                    prefix = stored.Trim();
                }
                // Same suffix rule as the allocator, so preview and allocation agree when nothing
                // changes in between.
                nextSuffix = Math.Max(defaultMinSuffix, Convert.ToInt32(record.SUFFIX ?? 0) + 1);
            }

            string candidateNumber = string.Empty;
            bool isCollision = true;
            int attempts = 0;

            while (isCollision && attempts < 500)
            {
                attempts++;
                candidateNumber = FormatDocNumber(prefix, nextSuffix, paddingLength);

                // Strict Runtime Collision Check
                isCollision = await IsDocumentNumberInUseInternalAsync(conn, null, candidateNumber, normalizedTranType);
                if (isCollision)
                {
                    nextSuffix++;
                }
            }

            return candidateNumber;
        }

        /// <summary>
        /// Only the default width of 6 is reinterpreted from the prefix length. Any other
        /// paddingLength is used as given.
        /// </summary>
        private static string FormatDocNumber(string? prefix, int suffix, int paddingLength)
        {
            string cleanPrefix = (prefix ?? string.Empty).Trim();

            // Derive standard padding length based on prefix length
            int derivedPadding = paddingLength;
            // A 3-character prefix gives width 5, as in "INV00042". A 2-character prefix gives 6,
            // as in "PO000042". Lengths 1 and 4 to 7 give 8 minus the length, so "ABCD" gives
            // "ABCD0042". An empty prefix or one of 8 or more characters keeps 6.
            if (paddingLength == 6)
            {
                if (cleanPrefix.Length == 3) derivedPadding = 5;
                else if (cleanPrefix.Length == 2) derivedPadding = 6;
                else if (cleanPrefix.Length > 0 && cleanPrefix.Length < 8) derivedPadding = 8 - cleanPrefix.Length;
            }

            // PadLeft never truncates, so a suffix wider than the width simply grows: 123456 with
            // width 5 gives "INV123456". A width of zero or less leaves the suffix unpadded.
            string paddedSuffix = derivedPadding > 0
                ? suffix.ToString().PadLeft(derivedPadding, '0')
                : suffix.ToString();

            return $"{cleanPrefix}{paddedSuffix}";
        }
    }
}
