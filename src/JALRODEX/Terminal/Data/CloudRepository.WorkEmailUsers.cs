/*
 * Loads work email users from the cloud database, turns each row into a lookup entry with a
 * display label, and appends a fixed SUPPORT entry when no row carries that code.
 */
using Dapper;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using JALRODEX.Terminal.Core.Models;

namespace JALRODEX.Terminal.Data
{
    public partial class CloudRepository
    {
        public async Task<List<ShiftWorkEmailUserLookup>> GetWorkEmailUsersAsync()
        {
            using var conn = CreateConnection();
            // A row is kept if either its trimmed code or its trimmed email is non-blank. The
            // LIMIT of 500 applies before the SUPPORT entry is added, so the list can hold 501
            // entries.
            var rows = await conn.QueryAsync<dynamic>(@"
            SELECT 
                TRIM(COALESCE(SLNCODE, '')) AS UserCode,
                TRIM(COALESCE(SLNNAME, '')) AS UserName,
                TRIM(COALESCE(EMAIL, '')) AS Email
            FROM workemail
            WHERE TRIM(COALESCE(SLNCODE, '')) <> '' OR TRIM(COALESCE(EMAIL, '')) <> ''
            ORDER BY SLNNAME ASC, SLNCODE ASC
            LIMIT 500;");

            var users = rows.Select(r =>
            {
                // Null columns become empty strings and are trimmed again in C#.
                string code = Convert.ToString(r.UserCode ?? "").Trim();
                string name = Convert.ToString(r.UserName ?? "").Trim();
                string email = Convert.ToString(r.Email ?? "").Trim();

                // A blank name falls back to the code, so code "AB" with no name gives UserName
                // "AB".
                return new ShiftWorkEmailUserLookup
                {
                    UserCode = code,
                    UserName = string.IsNullOrWhiteSpace(name) ? code : name,
                    Email = email,
                    DisplayLabel = FormatWorkEmailDisplayLabel(code, name, email)
                };
            }).ToList();

            // The match ignores case, so a row coded "support" also prevents the extra entry.
            if (!users.Any(u => string.Equals(u.UserCode, "SUPPORT", System.StringComparison.OrdinalIgnoreCase)))
            {
                users.Add(new ShiftWorkEmailUserLookup
                {
                    UserCode = "SUPPORT",
                    UserName = "Talnomex Support",
                    Email = "support@talnomex.example",
                    DisplayLabel = "Talnomex Support (SUPPORT)"
                });
            }

            return users;
        }
    }
}
