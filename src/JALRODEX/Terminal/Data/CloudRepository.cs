/*
 * Checks a support password against a series of sources in a fixed order, using MySQL connections
 * built from the settings object, and returns true at the first match. The order is today's
 * support record from three stdbserver connections, then a daily PIN check, then, in development
 * only, a workemail lookup. Any failing source falls through to the next one. The class also
 * builds short display labels for workemail users and produces PBKDF2 strings, which are cached
 * per key against a SHA-256 fingerprint of their input.
 */
using Dapper;
using MySqlConnector;
using Polly;
using Polly.Retry;
using System;
using System.Collections.Concurrent;
using System.Data;
using System.Threading.Tasks;
using JALRODEX.Terminal.Core.Models;

namespace JALRODEX.Terminal.Data
{
    public partial class CloudRepository
    {
        private readonly CloudDbSettings _settings;
        private readonly ConcurrentDictionary<string, bool> _ensuredWashbayDatabases = new(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, bool> _ensuredSyncDatabases = new(StringComparer.OrdinalIgnoreCase);
        private bool _fuelDepotValidated;

        public CloudRepository(CloudDbSettings settings)
        {
            _settings = settings;
        }

        /// <summary>
        /// Returns an open connection that the caller must dispose. Open is called only when the
        /// connection from the settings is not already open.
        /// </summary>
        private IDbConnection CreateConnection()
        {
            var conn = _settings.CreateConnection();
            if (conn.State != ConnectionState.Open)
            {
                conn.Open();
            }
            return conn;
        }

        public Task<bool> PingDatabaseAsync()
        {
            return TestConnectionAsync();
        }

        /// <summary>
        /// A failure to open or query returns false instead of throwing, so callers get a plain yes
        /// or no answer.
        /// </summary>
        public async Task<bool> TestConnectionAsync()
        {
            try
            {
                using var conn = CreateConnection();
                return await conn.ExecuteScalarAsync<int>("SELECT 1;") == 1;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public async Task<bool> VerifySupportPasswordAsync(string candidatePassword)
        {
            if (string.IsNullOrWhiteSpace(candidatePassword)) return false;
            // Blank input is rejected before any database work. Surrounding spaces are trimmed, so
            // " abc " is checked as "abc".
            string cleanInput = candidatePassword.Trim();

            // The SAST date drives both the record lookup and the date string given to the
            // verifier, so both use the same calendar day.
            var sastNow = Core.Engines.SecurityEngine.GetSastNow();
            var todayDate = sastNow.Date;
            string dateStr = todayDate.ToString("yyyy-MM-dd");

            // 1. Query stdbserver
            dynamic record = null;
            // Each later source runs only while record is still null. An empty result and a thrown
            // exception both lead to the next source.
            try
            {
                using var conn = (MySqlConnection)_settings.CreateConnectionForDatabase("stdbserver");
                await conn.OpenAsync();
                record = await QueryTodaySupportRecordAsync(conn, todayDate, sastNow);
            }
            catch { /* Move to fallback 1 */ }

            // 2. Fallback 1: Query central stdbserver
            if (record == null)
            {
                try
                {
                    using var conn = (MySqlConnection)_settings.CreateCentralStdbConnection();
                    await conn.OpenAsync();
                    record = await QueryTodaySupportRecordAsync(conn, todayDate, sastNow);
                }
                catch { /* Move to fallback 2 */ }
            }

            // 3. Fallback 2: Query stdbserver on the configured fallback host
            if (record == null)
            {
                try
                {
                    // Connects to the configured fallback host on port 3306 with null user and
                    // password arguments and the stdbserver database.
                    using var conn = (MySqlConnection)_settings.CreateConnectionWithCustomSettings(_settings.FallbackStdbServer, 3306, null, null, "stdbserver");
                    await conn.OpenAsync();
                    record = await QueryTodaySupportRecordAsync(conn, todayDate, sastNow);
                }
                catch { /* Move to fallback 3 */ }
            }

            if (record != null)
            {
                string storedHash = (string)record.PasswordHash;
                string plainDailyPassword = (string)record.DailyPassword;

                // The hash is tried first and then the plain daily password, both with today's
                // date string. If neither matches, the code goes on to the PIN check instead of
                // returning false.
                if (!string.IsNullOrWhiteSpace(storedHash) && Core.Engines.SecurityEngine.VerifyStoredSupportValue(cleanInput, storedHash, dateStr))
                    return true;

                if (!string.IsNullOrWhiteSpace(plainDailyPassword) && Core.Engines.SecurityEngine.VerifyStoredSupportValue(cleanInput, plainDailyPassword, dateStr))
                    return true;
            }

            // 4. Final Fallback: Daily PIN algorithm
            bool isDev = string.Equals(Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT"), "Development", StringComparison.OrdinalIgnoreCase);
            // The PIN check is given local DateTime.Now rather than sastNow, along with the
            // development flag.
            if (Core.Engines.SecurityEngine.ValidateSupportPinFallback(cleanInput, DateTime.Now, isDev))
                return true;

            // 5. Development only: support account in workemail
            if (isDev)
            {
                try
                {
                    // Uses the default connection. Any database error is swallowed here, so this
                    // path can only add a match, never an exception.
                    using var conn = CreateConnection();
                    var userRecord = await conn.QueryFirstOrDefaultAsync<dynamic>("SELECT SLNCODE, PASSWORD, password_hash AS PasswordHash FROM workemail WHERE SLNCODE = 'SUPPORT' OR EMAIL = 'SUPPORT' OR EMAIL = 'support@vendor.example' LIMIT 1");
                    if (userRecord != null && Core.Engines.SecurityEngine.VerifyWorkEmailSupportPassword(
                            cleanInput,
                            (string)userRecord.PasswordHash,
                            (string)userRecord.PASSWORD))
                    {
                        return true;
                    }
                }
                catch { /* ignore database exceptions in dev fallback */ }
            }

            return false;
        }

        /// <summary>
        /// Returns the first row for today's date whose expiry is null or later than the SAST time,
        /// or null if there is none. The aliases match the property names the caller reads.
        /// </summary>
        private static async Task<dynamic> QueryTodaySupportRecordAsync(IDbConnection conn, DateTime todayDate, DateTime sastNow)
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
            LIMIT 1;", new
            {
                TodayDate = todayDate,
                NowSast = sastNow
            });
        }

        /// <summary>
        /// Null inputs become empty strings. A label such as "Desk (D7)" is used only when name and
        /// code are both present and differ ignoring case. For name "d7" and code "D7" the result
        /// is just "d7". Otherwise the name, the code and then the email are used in that order.
        /// </summary>
        public static string FormatWorkEmailDisplayLabel(string userCode, string userName, string email)
        {
            var persnowTrim = (userCode ?? string.Empty).Trim();
            var desnameTrim = (userName ?? string.Empty).Trim();
            var emailTrim = (email ?? string.Empty).Trim();
            string label;
            if (!string.IsNullOrWhiteSpace(desnameTrim)
                && !string.IsNullOrWhiteSpace(persnowTrim)
                && !string.Equals(desnameTrim, persnowTrim, StringComparison.OrdinalIgnoreCase))
                label = desnameTrim + " (" + persnowTrim + ")";
            else if (!string.IsNullOrWhiteSpace(desnameTrim))
                label = desnameTrim;
            else if (!string.IsNullOrWhiteSpace(persnowTrim))
                label = persnowTrim;
            else label = emailTrim;
            // The 60-character cut can remove the code in parentheses. Spaces left at the cut are
            // trimmed, so the result can be shorter than 60.
            if (label.Length > 60)
                label = label.Substring(0, 60).Trim();
            return label;
        }

        private static string DeriveFastSnapshotPbkdf2Hash(string cacheKey, string legacyPlaintext)
        {
            var inputBytes = System.Text.Encoding.UTF8.GetBytes(legacyPlaintext);
            var inputDigest = System.Security.Cryptography.SHA256.HashData(inputBytes);
            var inputFingerprint = Convert.ToHexString(inputDigest);

            // A cached string is reused only when the same plaintext produced it. Any other
            // plaintext gets a fresh random salt, so the output changes.
            if (_legacyWorkEmailHashCache.TryGetValue(cacheKey, out var cached) &&
                string.Equals(cached.Item1, inputFingerprint, StringComparison.Ordinal))
            {
                return cached.Item2;
            }

            // 15000 iterations with a 16-byte salt and a 32-byte SHA-256 output.
            const int fastIterations = 15000;
            var salt = System.Security.Cryptography.RandomNumberGenerator.GetBytes(16);
            var hash = System.Security.Cryptography.Rfc2898DeriveBytes.Pbkdf2(
                legacyPlaintext,
                salt,
                fastIterations,
                System.Security.Cryptography.HashAlgorithmName.SHA256,
                32);

            // Gives "$pbkdf2-sha256$15000$salt$hash", where the salt is 24 Base64 characters and
            // the hash is 44.
            var dbString = $"$pbkdf2-sha256${fastIterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}";
            // Overwrites any earlier entry, so a changed plaintext replaces the old fingerprint
            // for this key.
            _legacyWorkEmailHashCache[cacheKey] = (inputFingerprint, dbString);

            return dbString;
        }
    }
}
