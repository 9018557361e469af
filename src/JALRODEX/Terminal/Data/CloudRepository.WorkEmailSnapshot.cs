/*
 * Reads up to 1000 workemail rows that have a user code or an email, ordered by name and then
 * code, and turns each into a WorkEmailSnapshotItem. It first tries to ensure the password_hash
 * column exists and ignores any failure. It then queries the full column set; if that query
 * throws, it reruns with an empty hash, dashboard access on and mobile access off. A stored hash
 * is kept only when IsHashed accepts it. A legacy password is passed through if IsHashed accepts
 * it, and is otherwise run through DeriveFastSnapshotPbkdf2Hash.
 */
using Dapper;
using Talnomex.Dashboard.Backend.Services;
using JALRODEX.Terminal.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace JALRODEX.Terminal.Data
{
    public partial class CloudRepository
    {
        public async Task<List<WorkEmailSnapshotItem>> GetWorkEmailSnapshotItemsAsync()
        {
            using var conn = CreateConnection();

            // Ensure password_hash column exists before querying
            try { await PasswordHasherService.EnsurePasswordHashColumnAsync(conn); } catch { }

            // Declared dynamic so the result of either query can be assigned here and read with
            // the same property names.
            dynamic rows;
            try
            {
                // A NULL access_dashboard grants dashboard access and a NULL access_mobile_app
                // denies mobile access, matching the fallback query's constants.
                rows = await conn.QueryAsync<dynamic>(@"
                SELECT 
                    TRIM(COALESCE(SLNCODE, '')) AS UserCode,
                    TRIM(COALESCE(SLNNAME, '')) AS UserName,
                    TRIM(COALESCE(EMAIL, '')) AS Email,
                    PASSWORD AS LegacyPassword,
                    password_hash AS PasswordHash,
                    COALESCE(access_dashboard, 1) AS AccessDashboard,
                    COALESCE(access_mobile_app, 0) AS AccessMobileApp
                FROM workemail
                WHERE TRIM(COALESCE(SLNCODE, '')) <> '' OR TRIM(COALESCE(EMAIL, '')) <> ''
                ORDER BY SLNNAME ASC, SLNCODE ASC
                LIMIT 1000;");
            }
            catch
            {
                // Column may not exist yet — fallback
                rows = await conn.QueryAsync<dynamic>(@"
                SELECT 
                    TRIM(COALESCE(SLNCODE, '')) AS UserCode,
                    TRIM(COALESCE(SLNNAME, '')) AS UserName,
                    TRIM(COALESCE(EMAIL, '')) AS Email,
                    PASSWORD AS LegacyPassword,
                    '' AS PasswordHash,
                    1 AS AccessDashboard,
                    0 AS AccessMobileApp
                FROM workemail
                WHERE TRIM(COALESCE(SLNCODE, '')) <> '' OR TRIM(COALESCE(EMAIL, '')) <> ''
                ORDER BY SLNNAME ASC, SLNCODE ASC
                LIMIT 1000;");
            }

            // The database name goes into the derivation input, so the same code, email and
            // password in two databases give different inputs; "default" is used when it is null.
            string dbName = _settings.DatabaseName ?? "default";
            var result = new List<WorkEmailSnapshotItem>();

            foreach (var row in rows)
            {
                // The ?? "" turns NULL columns, such as an uncoalesced password_hash, into empty
                // strings before trimming.
                var userCode = Convert.ToString(row.UserCode ?? "").Trim();
                var userName = Convert.ToString(row.UserName ?? "").Trim();
                var email = Convert.ToString(row.Email ?? "").Trim();
                var storedHash = Convert.ToString(row.PasswordHash ?? "").Trim();
                // Unlike the other fields, this is not trimmed, so leading and trailing spaces
                // stay part of the password that gets hashed.
                var legacyPass = Convert.ToString(row.LegacyPassword ?? "");
                // Any nonzero value counts as granted, so 2 becomes true and 0 becomes false.
                var accessDashboard = Convert.ToInt32(row.AccessDashboard ?? 1) != 0;
                var accessMobileApp = Convert.ToInt32(row.AccessMobileApp ?? 0) != 0;

                // Password: prefer PBKDF2 hash, derive snapshot hash from legacy as fallback
                var effectivePassword = PasswordHasherService.IsHashed(storedHash) ? storedHash : string.Empty;
                // Stays empty when the legacy password is null or empty.
                var effectiveLegacyHash = string.Empty;
                if (!string.IsNullOrEmpty(legacyPass))
                {
                    if (PasswordHasherService.IsHashed(legacyPass))
                    {
                        effectiveLegacyHash = legacyPass;
                    }
                    else
                    {
                        effectiveLegacyHash = DeriveFastSnapshotPbkdf2Hash(
                            $"{dbName}:{userCode}:{email}", legacyPass);
                    }
                }

                result.Add(new WorkEmailSnapshotItem
                {
                    UserCode = userCode,
                    UserName = userName,
                    Email = email,
                    PasswordHash = effectivePassword,
                    LegacyPasswordHash = effectiveLegacyHash,
                    AccessDashboard = accessDashboard,
                    AccessMobileApp = accessMobileApp
                });
            }

            // Empty when no row has a code or an email.
            return result;
        }
    }
}
