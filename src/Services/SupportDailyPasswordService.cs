/*
 * Checks a support password typed in by a user against the daily password stored for the current
 * South African date in the support_daily_password table. VerifyDailyPasswordAsync makes sure the
 * local table exists, then looks for today's unexpired row in the local stdbserver database, and
 * looks in the central server only when no row came back. Each stored column is tested by
 * VerifyAgainstStoredValue in a fixed order: PBKDF2 hash, bare SHA-256 hex, date-salted SHA-256
 * hex, then decrypted plaintext. Every failure is logged and reported as false, never thrown to
 * the caller.
 */
using System;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Linq;
using System.Text;
using Dapper;
using Microsoft.Extensions.Logging;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Services
{
    public class SupportDailyPasswordService : ISupportDailyPasswordService
    {
        private readonly DbConnectionFactory _dbConnectionFactory;
        private readonly Microsoft.Extensions.Logging.ILogger<SupportDailyPasswordService> _logger;
        /// <summary>
        /// Set only after every schema step succeeds, so a failed attempt is retried on the next
        /// call; volatile makes the flag visible across threads, though two first calls can still
        /// both run the schema steps.
        /// </summary>
        private volatile bool _schemaEnsured;

        public SupportDailyPasswordService(
            DbConnectionFactory dbConnectionFactory,
            Microsoft.Extensions.Logging.ILogger<SupportDailyPasswordService> logger)
        {
            _dbConnectionFactory = dbConnectionFactory;
            _logger = logger;
        }

        /// <summary>
        /// Uses a fixed two-hour offset from UTC, so 22:30 UTC gives 00:30, which already counts as
        /// the next day's password date.
        /// </summary>
        public static DateTime GetSastNow()
        {
            return DateTime.UtcNow.AddHours(2);
        }

        /// <summary>
        /// Errors are logged and swallowed, so callers go on to query even when the schema could
        /// not be checked.
        /// </summary>
        private async Task EnsureSchemaAsync()
        {
            if (_schemaEnsured)
                return;

            try
            {
                using var conn = _dbConnectionFactory.CreateConnectionForDatabase("stdbserver");
                
                // Create table if it does not exist
                await conn.ExecuteAsync(@"
                    CREATE TABLE IF NOT EXISTS support_daily_password (
                        password_date DATE NOT NULL PRIMARY KEY,
                        daily_password VARCHAR(255) NULL,
                        password_hash VARCHAR(255) NULL,
                        generated_by VARCHAR(100) NOT NULL DEFAULT 'TALNOMEX_SUPPORT',
                        created_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
                        expires_at DATETIME NOT NULL
                    ) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;");

                // Add password_hash column if table was created before this update
                var columnExists = await conn.ExecuteScalarAsync<int>(@"
                    SELECT COUNT(1)
                    FROM INFORMATION_SCHEMA.COLUMNS
                    WHERE TABLE_SCHEMA = 'stdbserver'
                      AND TABLE_NAME = 'support_daily_password'
                      AND COLUMN_NAME = 'password_hash';");

                // Tables created without password_hash get the column added here; fresh tables
                // already have it from the CREATE above.
                if (columnExists == 0)
                {
                    await conn.ExecuteAsync("ALTER TABLE support_daily_password ADD COLUMN password_hash VARCHAR(255) NULL AFTER daily_password;");
                }

                // Make sure daily_password is nullable to support clean hash-only storage
                await conn.ExecuteAsync("ALTER TABLE support_daily_password MODIFY COLUMN daily_password VARCHAR(255) NULL;");

                // Reached only if the CREATE, the column check and both ALTERs all succeeded.
                _schemaEnsured = true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[SUPPORT-DAILY-PASSWORD] Failed to verify stdbserver.support_daily_password schema.");
            }
        }

        /// <summary>
        /// Matches the row by date and keeps it only while expires_at is later than the SAST
        /// wall-clock time, so expiry values are compared as SAST, not UTC; the aliases give the
        /// dynamic result the property names read later.
        /// </summary>
        private async Task<dynamic?> QueryTodayRecordAsync(System.Data.IDbConnection conn, DateTime todayDate, DateTime sastNow)
        {
            return await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                SELECT 
                    password_date AS PasswordDate,
                    daily_password AS DailyPassword,
                    password_hash AS PasswordHash,
                    expires_at AS ExpiresAt
                FROM support_daily_password
                WHERE password_date = @TodayDate
                  AND (expires_at IS NULL OR expires_at > @NowSast)
                LIMIT 1;", new { TodayDate = todayDate, NowSast = sastNow });
        }

        /// <summary>
        /// Returns true only when the trimmed input matches today's password_hash or
        /// daily_password; blank input, a missing row, a database error and a mismatch all return
        /// false.
        /// </summary>
        public async Task<bool> VerifyDailyPasswordAsync(string candidatePassword)
        {
            if (string.IsNullOrWhiteSpace(candidatePassword))
                return false;

            try
            {
                var sastNow = GetSastNow();
                var todayDate = sastNow.Date;
                var dateStr = todayDate.ToString("yyyy-MM-dd");
                // Only the input is trimmed here; stored values are trimmed separately before
                // comparison.
                var cleanInput = candidatePassword.Trim();

                dynamic? record = null;

                // 1. Query local or designated sync database first
                try
                {
                    // A failure inside EnsureSchemaAsync does not stop the local query, while any
                    // failure opening or querying the local connection leaves record null so the
                    // central server is tried.
                    await EnsureSchemaAsync();
                    using (var conn = _dbConnectionFactory.CreateConnectionForDatabase("stdbserver"))
                    {
                        record = await QueryTodayRecordAsync(conn, todayDate, sastNow);
                    }
                }
                catch (Exception localEx)
                {
                    _logger.LogDebug(localEx, "[SUPPORT-DAILY-PASSWORD] Primary stdbserver not available locally; trying central stdbserver.");
                }

                // 2. Fallback to the central server (ConnectionStrings:StdbServerConnection) if record was NOT found locally
                if (record == null)
                {
                    // The central server is consulted only when the local lookup found no row or
                    // threw, never to overrule a local row that failed to match.
                    try
                    {
                        using (var conn = _dbConnectionFactory.CreateCentralStdbConnection())
                        {
                            record = await QueryTodayRecordAsync(conn, todayDate, sastNow);
                        }
                    }
                    catch (Exception remoteEx)
                    {
                        _logger.LogWarning(remoteEx, "[SUPPORT-DAILY-PASSWORD] Fallback connection to central stdbserver failed.");
                    }
                }

                if (record == null)
                {
                    _logger.LogWarning("[SUPPORT-DAILY-PASSWORD] Login rejected: No active daily support password found in stdbserver.support_daily_password for {Date}. Please generate today's password in the TalnomexSupport app.", dateStr);
                    return false;
                }

                // Columns come back on a dynamic row, so these typed locals fix the values as
                // strings before the string checks below.
                string? storedHash = record.PasswordHash;
                string? storedEncrypted = record.DailyPassword;

                // Check against PasswordHash column
                if (!string.IsNullOrWhiteSpace(storedHash))
                {
                    // A mismatch against the hash column does not reject the input, because
                    // daily_password is still tried next.
                    if (VerifyAgainstStoredValue(cleanInput, storedHash.Trim(), dateStr))
                        return true;
                }

                // Check against DailyPassword column (could be an AES cipher or raw hash)
                if (!string.IsNullOrWhiteSpace(storedEncrypted))
                {
                    if (VerifyAgainstStoredValue(cleanInput, storedEncrypted.Trim(), dateStr))
                        return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[SUPPORT-DAILY-PASSWORD] Error reading/verifying daily support password from stdbserver.");
                return false;
            }
        }

        /// <summary>
        /// A value that PasswordHasherService reports as hashed is decided by PBKDF2 alone; any
        /// other value falls through the SHA-256 checks and then to decryption.
        /// </summary>
        private static bool VerifyAgainstStoredValue(string cleanInput, string storedValue, string dateStr)
        {
            if (string.IsNullOrWhiteSpace(storedValue))
                return false;

            // 1. Check PBKDF2 secure hashing standard
            if (PasswordHasherService.IsHashed(storedValue))
            {
                return PasswordHasherService.VerifyPassword(cleanInput, storedValue, out _);
            }

            // 2. Check raw SHA256 hex compatibility (with and without date salting)
            if (storedValue.Length == 64 && IsHexString(storedValue))
            {
                // The stored hex is lowercased because ComputeSha256Hex returns lowercase, so
                // uppercase stored hashes still match.
                var cleanHash = ComputeSha256Hex(cleanInput);
                if (FixedTimeEqualsString(cleanHash, storedValue.ToLowerInvariant()))
                    return true;

                // The salted form joins input and date with a colon, so input abc on a given day
                // hashes abc: followed by that day's yyyy-MM-dd string.
                var saltedHash = ComputeSha256Hex(cleanInput + ":" + dateStr);
                if (FixedTimeEqualsString(saltedHash, storedValue.ToLowerInvariant()))
                    return true;
            }

            // 3. Check plaintext AES-decrypted compatibility
            var decrypted = CryptoHelper.Decrypt(storedValue);
            // Reached for every value that is not PBKDF2, including 64-character hex values whose
            // hashes did not match.
            if (!string.IsNullOrWhiteSpace(decrypted) && FixedTimeEqualsString(cleanInput, decrypted.Trim()))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Hashes the UTF-8 bytes and yields 64 lowercase hex characters, matching the length test
        /// in VerifyAgainstStoredValue.
        /// </summary>
        private static string ComputeSha256Hex(string input)
        {
            var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(input));
            return Convert.ToHexString(bytes).ToLowerInvariant();
        }

        /// <summary>
        /// Accepts both letter cases; an empty string returns true, but the length check before it
        /// keeps that from mattering.
        /// </summary>
        private static bool IsHexString(string value)
        {
            foreach (var c in value)
            {
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F')))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Compares UTF-8 bytes in time that does not depend on where they differ; inputs of
        /// different byte length simply return false.
        /// </summary>
        private static bool FixedTimeEqualsString(string a, string b)
        {
            var aBytes = Encoding.UTF8.GetBytes(a);
            var bBytes = Encoding.UTF8.GetBytes(b);
            return CryptographicOperations.FixedTimeEquals(aBytes, bBytes);
        }
    }
}
