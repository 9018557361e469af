/*
 * Authenticates a sub-contractor by email and password against subsaccess. When no subsaccess row
 * matches, it falls back to subwebaccessinfo: a match there is copied into subsaccess with a fresh
 * hash, and its subcodes are linked through subscompany. After a successful check it may replace
 * an outdated stored hash, then loads every company linked to the account, with stored details and
 * summed audit and unallocated amounts, and derives net balances for each. It returns these
 * companies with a session token built from the first company's code. The order matters, because
 * the account's autono from the fetched or migrated row keys the rehash, the company query and the
 * response.
 */
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Services;
using System.Data;
using System.Threading.Tasks;
using System.Linq;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class SubcontractorPortalController : ControllerBase
    {
        /// <summary>
        /// Handles sub-contractor login and verification of credentials via the subsaccess table
        /// </summary>
        [AllowAnonymous]
        [HttpPost("auth/login")]
        public async Task<IActionResult> Login([FromBody] SubcontractorLoginRequest request)
        {
            // Whitespace-only values are rejected here, so the later Trim calls never send an
            // empty email to the lookups.
            if (string.IsNullOrWhiteSpace(request.Email) || string.IsNullOrWhiteSpace(request.Password))
            {
                return BadRequest(new { error = "Email address and password are required." });
            }

            // Suspension is checked before any credential work, so a suspended company gets 403
            // whether or not the password is right.
            bool isCompanySuspended = await _companySuspensionService.IsCompanySuspendedAsync();
            if (isCompanySuspended)
            {
                return StatusCode(403, new { error = "Please contact Talnomex Support for Assistance. The account was suspended." });
            }

            using IDbConnection connection = _dbConnectionFactory.CreateConnection();

            // Look up the subcontractor access account dynamically from subsaccess
            string userQuery = @"
                SELECT 
                    autono AS AutoNo,
                    emailaddress AS Email,
                    password AS Password,
                    COALESCE(resetpassword, 'N') AS ResetPassword,
                    cellno AS CellNo
                FROM subsaccess
                WHERE LOWER(TRIM(emailaddress)) = LOWER(TRIM(@Email))
                LIMIT 1";

            var user = await connection.QueryFirstOrDefaultAsync<dynamic>(userQuery, new
            {
                Email = request.Email.Trim()
            });

            // passwordValid stays false unless one of the two branches below proves the password;
            // only the subsaccess branch can set needsRehash.
            bool passwordValid = false;
            bool needsRehash = false;

            if (user != null)
            {
                // A null stored password is turned into an empty string before it is passed to
                // VerifyPassword.
                string storedHash = user.Password ?? string.Empty;
                // Besides the match result, VerifyPassword reports through needsRehash whether the
                // stored value should be replaced, which the update after the credential check
                // relies on.
                passwordValid = PasswordHasherService.VerifyPassword(request.Password, storedHash, out needsRehash);
            }
            else
            {
                // Not found in subsaccess. Check if this email exists in the legacy/online subwebaccessinfo
                dynamic? legacyUser = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT autono, emailaddress, password, subcode 
                    FROM subwebaccessinfo 
                    WHERE LOWER(TRIM(emailaddress)) = LOWER(TRIM(@Email))
                    LIMIT 1", new
                {
                    Email = request.Email.Trim()
                });

                // Reached only when subsaccess had no row for this email, so a subsaccess account
                // always takes precedence over a legacy one.
                if (legacyUser != null)
                {
                    string legacyPassword = legacyUser.password ?? string.Empty;
                    // The rehash flag is discarded here because a migrated account is stored with
                    // a new hash anyway.
                    bool legacyValid = PasswordHasherService.VerifyPassword(request.Password, legacyPassword, out _);

                    if (legacyValid)
                    {
                        // The hash is computed once and written into the new subsaccess row;
                        // INSERT IGNORE makes MySQL skip the row rather than fail on a unique-key
                        // conflict.
                        string newHash = PasswordHasherService.HashPassword(request.Password);

                        // Re-hash and migrate into subsaccess with a secure hash
                        await connection.ExecuteAsync(@"
                        INSERT IGNORE INTO subsaccess (emailaddress, password, resetpassword)
                        VALUES (@Email, @Password, 'N');
                    ", new
                        {
                            Email = request.Email.Trim(),
                            Password = newHash
                        });

                        // Re-fetch the newly inserted subsaccess user
                        user = await connection.QueryFirstOrDefaultAsync<dynamic>(userQuery, new
                        {
                            Email = request.Email.Trim()
                        });

                        // The re-fetch reuses the primary query so the migrated user has the same
                        // shape and a real autono; if it finds nothing, passwordValid stays false
                        // and the request ends as unauthorized.
                        if (user != null)
                        {
                            // The password was already proven against the legacy row, so no second
                            // verification against the new hash is done.
                            passwordValid = true;

                            // Find all distinct subcodes linked to this email in subwebaccessinfo
                            var distinctLegacyCodes = await connection.QueryAsync<string>(@"
                            SELECT DISTINCT subcode FROM subwebaccessinfo 
                            WHERE LOWER(TRIM(emailaddress)) = LOWER(TRIM(@Email))", new
                            {
                                Email = request.Email.Trim()
                            });

                            // Each non-blank subcode is trimmed and linked to the new account id,
                            // and blank codes are skipped; INSERT IGNORE lets MySQL drop a link
                            // that collides with a unique key instead of aborting the login.
                            foreach (var code in distinctLegacyCodes.ToList())
                            {
                                if (!string.IsNullOrWhiteSpace(code))
                                {
                                    await connection.ExecuteAsync(@"
                                    INSERT IGNORE INTO subscompany (subsaccessno, subscode)
                                    VALUES (@UserId, @SubCode)", new
                                    {
                                        UserId = (int)user.AutoNo,
                                        SubCode = code.Trim()
                                    });
                                }
                            }
                        }
                    }
                }
            }

            // The same 401 message is used for an unknown email and a wrong password.
            if (user == null || (!passwordValid))
            {
                return Unauthorized(new { error = "Invalid email address or password." });
            }

            // This id keys both the optional rehash update and the company query below.
            int subsAccessNo = (int)user.AutoNo;

            // SECURITY: If the stored password is in an outdated format,
            // update DB to store a new hash.
            if (needsRehash)
            {
                // Any failure of the rehash is swallowed, so login proceeds and the old stored
                // hash stays in place.
                try
                {
                    var newHash = PasswordHasherService.HashPassword(request.Password);
                    await connection.ExecuteAsync(
                        "UPDATE subsaccess SET password = @Password WHERE autono = @Id",
                        new { Password = newHash, Id = subsAccessNo });
                }
                catch
                {
                    // Best-effort; don't block login if rehash fails
                }
            }

            // Look up all sub-contractor companies mapped to this account
            string companiesQuery = @"
                SELECT 
                    c.subsaccessno AS SubsAccessNo,
                    c.subscode AS SubCode,
                    COALESCE(NULLIF(g.CRNAME, ''), c.subscode) AS CompanyName,
                    g.CRE_CONTACT AS ContactPerson,
                    g.CRE_TEL_NO1 AS Telephone,
                    g.CRE_REG_NO AS RegistrationNo,
                    g.CRE_VAT_NO AS VatNo,
                    COALESCE(g.CURRENTBALANCE, 0) AS StoredCurrentBalance,
                    COALESCE(g.CREDITLIMIT, 0) AS CreditLimit,
                    g.CRE_ADDRESS_NO1 AS Address1,
                    g.CRE_ADDRESS_NO2 AS Address2,
                    g.CRE_ADDRESS_CODE AS AddressCode,
                    COALESCE(b.TransportBalance, 0) AS GrossTransportBalance,
                    COALESCE(b.FuelBalance, 0) AS GrossFuelBalance,
                    COALESCE(b.TruckstopBalance, 0) AS GrossTruckstopBalance,
                    COALESCE(u.UnallTransport, 0) AS UnallTransport,
                    COALESCE(u.UnallFuel, 0) AS UnallFuel,
                    COALESCE(u.UnallTruckstop, 0) AS UnallTruckstop,
                    COALESCE(u.TotalUnallocated, 0) AS TotalUnallocated
                FROM subscompany c
                LEFT JOIN subgeneralinfo g ON TRIM(g.CRNUMBER) = TRIM(c.subscode)
                LEFT JOIN (
                    SELECT 
                        ACCOUNT,
                        SUM(CASE WHEN SYSTEMTYPE = 1 AND (TRANTYPE IN ('CI', 'CC') OR TRANTYPE != 'DI') THEN BALANCEDUE ELSE 0 END) AS TransportBalance,
                        SUM(CASE WHEN SYSTEMTYPE = 2 THEN BALANCEDUE ELSE 0 END) AS FuelBalance,
                        SUM(CASE WHEN SYSTEMTYPE IN (3, 7, 8) THEN BALANCEDUE ELSE 0 END) AS TruckstopBalance
                    FROM audittrans
                    WHERE ACCOUNT IN (SELECT subscode FROM subscompany WHERE subsaccessno = @SubsAccessNo)
                    GROUP BY ACCOUNT
                ) b ON b.ACCOUNT = c.subscode
                LEFT JOIN (
                    SELECT 
                        ACCOUNT,
                        SUM(CASE WHEN SYSTEMTYPE = 1 AND TRANTYPE IN ('CE', 'CC') THEN DEBITAMOUNT - CREDITAMOUNT ELSE 0 END) AS UnallTransport,
                        SUM(CASE WHEN SYSTEMTYPE = 2 THEN (CASE WHEN TRANTYPE = 'CE' THEN DEBITAMOUNT - CREDITAMOUNT ELSE CREDITAMOUNT - DEBITAMOUNT END) ELSE 0 END) AS UnallFuel,
                        SUM(CASE WHEN SYSTEMTYPE IN (3, 7, 8) THEN (CASE WHEN TRANTYPE = 'CE' THEN DEBITAMOUNT - CREDITAMOUNT ELSE CREDITAMOUNT - DEBITAMOUNT END) ELSE 0 END) AS UnallTruckstop,
                        SUM(CASE WHEN TRANTYPE IN ('CE', 'CC') THEN DEBITAMOUNT - CREDITAMOUNT 
                                 WHEN TRANTYPE = 'DE' AND (SYSTEMTYPE != 1 OR SYSTEMTYPE IS NULL) THEN CREDITAMOUNT - DEBITAMOUNT 
                                 ELSE 0 END) AS TotalUnallocated
                    FROM unalltrans
                    WHERE ACCOUNT IN (SELECT subscode FROM subscompany WHERE subsaccessno = @SubsAccessNo)
                    GROUP BY ACCOUNT
                ) u ON u.ACCOUNT = c.subscode
                WHERE c.subsaccessno = @SubsAccessNo
                ORDER BY CompanyName ASC";

            // The query falls back to subscode when CRNAME is null or empty, and COALESCE turns
            // missing balance rows into 0. Both subqueries are limited to this account's subcodes
            // and summed per ACCOUNT. A transport audit row is any SYSTEMTYPE 1 row whose TRANTYPE
            // is not DI, and a truckstop row is SYSTEMTYPE 3, 7 or 8.
            var accountRows = await connection.QueryAsync<dynamic>(companiesQuery, new { SubsAccessNo = subsAccessNo });
            // Materialised once so the projection below and FirstOrDefault work on the same list.
            var companies = accountRows.ToList();

            var subContractorCompanies = companies.Select(r =>
            {
                // Each dynamic value is cast to decimal, with ?? 0m as a second guard besides the
                // SQL COALESCE.
                decimal grossTransport = (decimal)(r.GrossTransportBalance ?? 0m);
                decimal grossFuel = (decimal)(r.GrossFuelBalance ?? 0m);
                decimal grossTruck = (decimal)(r.GrossTruckstopBalance ?? 0m);
                decimal unallTransport = (decimal)(r.UnallTransport ?? 0m);
                decimal unallFuel = (decimal)(r.UnallFuel ?? 0m);
                decimal unallTruck = (decimal)(r.UnallTruckstop ?? 0m);
                decimal totalUnalloc = (decimal)(r.TotalUnallocated ?? 0m);

                // Example: transport 1000 gross minus 100 unallocated gives 900, fuel 300 minus 50
                // gives 250, and truckstop 200 minus 0 gives 200. The final balance subtracts fuel
                // and truckstop from transport: 900 − 250 − 200 = 450.
                decimal netTransport = grossTransport - unallTransport;
                decimal netFuel = grossFuel - unallFuel;
                decimal netTruck = grossTruck - unallTruck;
                decimal finalNetCurrentBalance = netTransport - netFuel - netTruck;

                // In balances, the gross* fields carry the net figures and the raw* fields carry
                // the audit sums; currentBalance and netCurrentBalance both repeat the final
                // figure, and every permission is set to true. The address joins both lines with a
                // space and trims it, so a missing line leaves no stray space.
                return new
                {
                    subsAccessNo = (int)r.SubsAccessNo,
                    subCode = (string)r.SubCode,
                    companyName = (string)r.CompanyName,
                    contactPerson = (string)(r.ContactPerson ?? ""),
                    telephone = (string)(r.Telephone ?? ""),
                    registrationNo = (string)(r.RegistrationNo ?? ""),
                    vatNo = (string)(r.VatNo ?? ""),
                    currentBalance = finalNetCurrentBalance,
                    creditLimit = (decimal)(r.CreditLimit ?? 0m),
                    address = $"{r.Address1 ?? ""} {r.Address2 ?? ""}".Trim(),
                    addressCode = (string)(r.AddressCode ?? ""),
                    balances = new
                    {
                        grossTransportBalance = netTransport,
                        grossFuelBalance = netFuel,
                        grossTruckstopBalance = netTruck,
                        totalUnallocated = totalUnalloc,
                        unallocatedTransport = unallTransport,
                        unallocatedFuel = unallFuel,
                        unallocatedTruckstop = unallTruck,
                        rawTransportBalance = grossTransport,
                        rawFuelBalance = grossFuel,
                        rawTruckstopBalance = grossTruck,
                        netCurrentBalance = finalNetCurrentBalance,
                        currentBalance = finalNetCurrentBalance
                    },
                    permissions = new
                    {
                        transport = true,
                        fuel = true,
                        truckstop = true,
                        unallocated = true
                    }
                };
            }).ToList();

            // The first company in CompanyName order becomes primary; with no linked companies it
            // is null, so the token gets an empty subcode and account and accountName come back
            // null.
            var primaryCompany = subContractorCompanies.FirstOrDefault();

            // Generate subcontractor session token
            string token = _sessionTokenService.CreateSubcontractorToken(
                primaryCompany?.subCode ?? string.Empty,
                (string)user.Email,
                _dbConnectionFactory.DatabaseName);

            // mustChangePassword is true only when resetpassword is exactly "Y"; a null value
            // reads as "N" through both the SQL COALESCE and the ?? here.
            return Ok(new
            {
                token = token,
                databaseName = _dbConnectionFactory.DatabaseName,
                email = (string)user.Email,
                cellNo = (string)(user.CellNo ?? ""),
                mustChangePassword = (string)(user.ResetPassword ?? "N") == "Y",
                accounts = subContractorCompanies,
                account = primaryCompany?.subCode,
                accountName = primaryCompany?.companyName
            });
        }
    }
}
