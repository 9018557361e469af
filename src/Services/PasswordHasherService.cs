using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Dapper;

namespace Talnomex.Dashboard.Backend.Services
{
    /// <summary>
    /// Secure password hashing with salt + PBKDF2-SHA256 100,000 iterations.
    /// Keeps legacy workemail.password (plaintext) as fallback during migration.
    /// </summary>
    public static class PasswordHasherService
    {
        /// <summary>
        /// Stored form is "$pbkdf2-sha256$100000$&lt;base64 salt&gt;$&lt;base64 key&gt;"; a 16-byte
        /// salt gives 24 Base64 characters and a 32-byte key gives 44.
        /// </summary>
        private const string Prefix = "$pbkdf2-sha256$";
        private const int SaltSize = 16;
        private const int KeySize = 32;
        private const int DefaultIterations = 100_000;

        /// <summary>Create a strong hash from a plain-text password for storing in password_hash column.</summary>
        public static string HashPassword(string password)
        {
            // Empty strings are also rejected with ArgumentNullException.
            if (string.IsNullOrEmpty(password))
                throw new ArgumentNullException(nameof(password));

            var salt = RandomNumberGenerator.GetBytes(SaltSize);
            var hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, DefaultIterations, HashAlgorithmName.SHA256, KeySize);

            return $"{Prefix}{DefaultIterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}";
        }

        /// <summary>True if stored value is a PBKDF2 hash with our custom prefix (e.g. "$pbkdf2-sha256$100000$...").</summary>
        public static bool IsHashed(string? storedPassword)
        {
            return !string.IsNullOrEmpty(storedPassword) && storedPassword.StartsWith(Prefix, StringComparison.Ordinal);
        }

        /// <summary>
        /// Verifies a provided password against stored password_hash OR a legacy plaintext password.
        /// Correctly falls back to legacy plaintext when password_hash is empty or did not match.
        /// </summary>
        public static bool VerifyUserPassword(
            string providedPassword,
            string? storedPasswordHash,
            string? legacyPlaintextPassword,
            out bool needsHashSync)
        {
            needsHashSync = false;
            // The hash column is tried first; a mismatch there still falls through to the
            // plaintext column.
            if (string.IsNullOrEmpty(providedPassword)) return false;

            // 1. Verify against specialized hashed password column (if non-empty)
            if (!string.IsNullOrEmpty(storedPasswordHash) && IsHashed(storedPasswordHash))
            {
                if (VerifyPassword(providedPassword, storedPasswordHash, out bool rehashNeeded))
                {
                    needsHashSync = rehashNeeded;
                    return true;
                }
            }

            // 2. Fallback to legacy plaintext column (if non-empty and hash failed or was empty)
            if (!string.IsNullOrEmpty(legacyPlaintextPassword))
            {
                // If the legacy column holds a hash string it is verified as a hash, and
                // needsHashSync is set either way.
                if (VerifyPassword(providedPassword, legacyPlaintextPassword, out _))
                {
                    // Verified legacy password. Trigger hash upgrade sync.
                    needsHashSync = true;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Verifies password against either the new hash format or legacy plaintext (backward compatible).
        /// Sets needsRehash = true when migration is recommended.
        /// </summary>
        public static bool VerifyPassword(string providedPassword, string storedPassword, out bool needsRehash)
        {
            needsRehash = false;
            if (string.IsNullOrEmpty(providedPassword) || string.IsNullOrEmpty(storedPassword))
                return false;

            if (IsHashed(storedPassword))
            {
                // Format: $pbkdf2-sha256$iterations$base64salt$base64hash
                var parts = storedPassword.Split('$', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length != 4 || !string.Equals(parts[0], "pbkdf2-sha256", StringComparison.Ordinal))
                    return false;

                // Iteration counts below 10,000 are rejected outright.
                if (!int.TryParse(parts[1], out int iterations) || iterations < 10_000)
                    return false;

                try
                {
                    var salt = Convert.FromBase64String(parts[2]);
                    var expectedHash = Convert.FromBase64String(parts[3]);

                    // Rejects salts under 8 bytes and stored keys under 16 bytes.
                    if (salt.Length < 8 || expectedHash.Length < SaltSize)
                        return false;

                    // Derives a key as long as the stored one, so hashes with other key lengths
                    // still verify.
                    var actualHash = Rfc2898DeriveBytes.Pbkdf2(
                        providedPassword,
                        salt,
                        iterations,
                        HashAlgorithmName.SHA256,
                        expectedHash.Length);

                    bool success = CryptographicOperations.FixedTimeEquals(actualHash, expectedHash);
                    // Correct passwords stored with fewer than 100,000 iterations are flagged for
                    // rehashing.
                    if (success && iterations < DefaultIterations)
                    {
                        needsRehash = true; // nudge future logins to strengthen work factor
                    }
                    return success;
                }
                catch
                {
                    // Malformed Base64 throws FormatException and is treated as a mismatch.
                    return false;
                }
            }
            else
            {
                // Legacy plaintext fallback
                var providedBytes = Encoding.UTF8.GetBytes(providedPassword);
                var storedBytes = Encoding.UTF8.GetBytes(storedPassword);
                // Returns false at once when the byte lengths differ; equal-length values are
                // compared in constant time.
                bool success = CryptographicOperations.FixedTimeEquals(providedBytes, storedBytes);

                if (success)
                {
                    needsRehash = true; // flag that we should start hashing new/backfilled accounts
                }
                return success;
            }
        }

        /// <summary>Ensures workemail.password_hash and related access columns exist (non-destructive, safe on every startup).</summary>
        public static async Task EnsurePasswordHashColumnAsync(System.Data.IDbConnection connection)
        {
            try
            {
                // Column names are lowercased so the checks below match regardless of how the
                // server reports them.
                var existingCols = (await connection.QueryAsync<string>(@"
                    SELECT COLUMN_NAME
                    FROM INFORMATION_SCHEMA.COLUMNS
                    WHERE TABLE_SCHEMA = DATABASE()
                      AND TABLE_NAME = 'workemail'
                      AND COLUMN_NAME IN ('password_hash', 'access_mobile_gps_tracking', 'access_tfn_balance_diesel', 'access_tfn_balance_washbay');"))
                    .Select(c => c.ToLowerInvariant())
                    .ToHashSet();

                if (!existingCols.Contains("password_hash"))
                {
                    // Each ALTER has its own try so one failure does not skip the remaining
                    // columns.
                    try { await connection.ExecuteAsync("ALTER TABLE workemail ADD COLUMN password_hash VARCHAR(255) NULL;"); }
                    catch { /* system tolerates missing hash column */ }
                }
                if (!existingCols.Contains("access_mobile_gps_tracking"))
                {
                    try { await connection.ExecuteAsync("ALTER TABLE workemail ADD COLUMN access_mobile_gps_tracking TINYINT(1) DEFAULT 0;"); }
                    catch { }
                }
                if (!existingCols.Contains("access_tfn_balance_diesel"))
                {
                    try { await connection.ExecuteAsync("ALTER TABLE workemail ADD COLUMN access_tfn_balance_diesel TINYINT(1) DEFAULT 1;"); }
                    catch { }
                }
                if (!existingCols.Contains("access_tfn_balance_washbay"))
                {
                    try { await connection.ExecuteAsync("ALTER TABLE workemail ADD COLUMN access_tfn_balance_washbay TINYINT(1) DEFAULT 1;"); }
                    catch { }
                }
            }
            catch { /* startup column check should not block application launch */ }
        }
    }
}
