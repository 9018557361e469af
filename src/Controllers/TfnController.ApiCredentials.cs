/*
 * Works out the username, password, customer number and environment for TFN API calls by checking
 * database sources in priority order on the caller's connection. The first source is a
 * supplierapiaccessinfo row matched on the trimmed supplier code. Next comes any apitype 1 row
 * with a non-blank username, then an apiservers row. A later source fills only fields still blank,
 * but a non-blank url from any source that is consulted overwrites the environment. The customer
 * number is then adjusted from apiserverschild for the subcontractor, with wider child lookups if
 * it is still blank.
 */
using System;
using System.Data;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Dapper;
using MySqlConnector;
using System.Net.Http;
using QRCoder;
using FluentFTP;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System.Security.Claims;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class TfnController : ControllerBase
    {
        /// <summary>
        /// Both codes are optional; with neither, the method goes straight to the general
        /// fallbacks. Nothing throws when no row is found: fields come back as empty strings and
        /// the environment as "LIVE".
        /// </summary>
        private async Task<Services.TfnApiCredentials> ResolveTfnApiCredentialsAsync(IDbConnection connection, string? tfnSupplierCode = null, string? subCode = null)
        {
            string tfnUser = "";
            string tfnPass = "";
            string tfnCustNo = "";
            // Stays "LIVE" only if no row that is consulted has a non-blank url.
            string tfnEnv = "LIVE";

            // PRIORITY 1: Look up using the specific circuit supplier number (TFNSupplier)
            if (!string.IsNullOrWhiteSpace(tfnSupplierCode))
            {
                var specific = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT url, username, password, accountno 
                    FROM supplierapiaccessinfo 
                    WHERE apitype = 1 AND TRIM(crnumber) = @Code
                    LIMIT 1", new { Code = tfnSupplierCode.Trim() });
                
                if (specific != null)
                {
                    string u = specific?.username?.ToString()?.Trim() ?? "";
                    string p = specific?.password?.ToString()?.Trim() ?? "";
                    string acc = specific?.accountno?.ToString()?.Trim() ?? "";
                    if (!string.IsNullOrWhiteSpace(u)) tfnUser = u;
                    if (!string.IsNullOrWhiteSpace(p)) tfnPass = p;
                    if (!string.IsNullOrWhiteSpace(acc)) tfnCustNo = acc;
                    
                    // Replaces the environment even when this row supplied only some credentials;
                    // if the next priority then runs, its url wins instead.
                    if (!string.IsNullOrWhiteSpace(specific.url?.ToString()))
                    {
                        tfnEnv = specific.url.ToString().Trim();
                    }
                }
            }

            // PRIORITY 2: Standard fallback lookup using primary API credentials
            if (string.IsNullOrWhiteSpace(tfnUser) || string.IsNullOrWhiteSpace(tfnPass))
            {
                // Runs when either the username or password is still blank, so a username from the
                // supplier row can be paired with a password from this row. LIMIT 1 takes
                // whichever matching row the server returns first.
                var primaryCred = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT url, username, password, accountno 
                    FROM supplierapiaccessinfo 
                    WHERE apitype = 1 AND TRIM(COALESCE(username, '')) != ''
                    LIMIT 1");
                
                if (primaryCred != null)
                {
                    if (string.IsNullOrWhiteSpace(tfnUser)) tfnUser = primaryCred?.username?.ToString()?.Trim() ?? "";
                    if (string.IsNullOrWhiteSpace(tfnPass)) tfnPass = primaryCred?.password?.ToString()?.Trim() ?? "";
                    if (string.IsNullOrWhiteSpace(tfnCustNo)) tfnCustNo = primaryCred?.accountno?.ToString()?.Trim() ?? "";
                    
                    if (!string.IsNullOrWhiteSpace(primaryCred.url?.ToString()))
                    {
                        tfnEnv = primaryCred.url.ToString().Trim();
                    }
                }
            }

            // PRIORITY 3: General fallback to the main apiservers settings inputs
            if (string.IsNullOrWhiteSpace(tfnUser) || string.IsNullOrWhiteSpace(tfnPass))
            {
                // The ORDER BY puts the apino 1 row first; without one, it picks the lowest apino
                // whose description contains TFN.
                var fallback = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT apiurl, apiuser, apipassword, apiaccount 
                    FROM apiservers 
                    WHERE apino = 1 
                       OR UPPER(TRIM(apidescription)) LIKE '%TFN%'
                    ORDER BY (apino = 1) DESC, apino ASC 
                    LIMIT 1");
                
                if (fallback != null)
                {
                    if (string.IsNullOrWhiteSpace(tfnUser)) tfnUser = fallback?.apiuser?.ToString()?.Trim() ?? "";
                    if (string.IsNullOrWhiteSpace(tfnPass)) tfnPass = fallback?.apipassword?.ToString()?.Trim() ?? "";
                    if (string.IsNullOrWhiteSpace(tfnCustNo)) tfnCustNo = fallback?.apiaccount?.ToString()?.Trim() ?? "";
                    
                    if (!string.IsNullOrWhiteSpace(fallback.apiurl?.ToString()))
                    {
                        tfnEnv = fallback.apiurl.ToString().Trim();
                    }
                }
            }

            // A blank or "0" code becomes "999999", so a default child row is still looked up. For
            // example, " 42 " gives "42" and "0" gives "999999".
            string subCodeActive = !string.IsNullOrWhiteSpace(subCode) && subCode.Trim() != "0" ? subCode.Trim() : "999999";
            var subChild = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                SELECT apiaccountno FROM apiserverschild 
                WHERE apiserverno = 1 AND TRIM(subcontractorno) = @SubCode 
                  AND apiaccountno IS NOT NULL AND TRIM(apiaccountno) != '' 
                LIMIT 1", new { SubCode = subCodeActive });

            if (subChild != null && !string.IsNullOrWhiteSpace(subChild.apiaccountno?.ToString()))
            {
                string childAcc = subChild.apiaccountno.ToString().Trim();
                // Keeps the master part of a slashed account. For example, tfnCustNo "M100/A5"
                // with child "B7" gives "M100/B7". If the child already has a slash, or the
                // current number has none, the child value replaces it whole.
                if (!childAcc.Contains('/') && !string.IsNullOrWhiteSpace(tfnCustNo) && tfnCustNo.Contains('/'))
                {
                    string allocMaster = tfnCustNo.Split('/')[0].Trim();
                    tfnCustNo = allocMaster + "/" + childAcc;
                }
                else
                {
                    tfnCustNo = childAcc;
                }
            }

            // Reached only when the child lookup above found nothing and no source gave an
            // account.
            if (string.IsNullOrWhiteSpace(tfnCustNo))
            {
                if (!string.IsNullOrWhiteSpace(subCode))
                {
                    // Uses the raw trimmed code rather than the "999999" substitute, so a code of
                    // "0" is searched as "0" here.
                    var specificSub = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT apiaccountno FROM apiserverschild 
                        WHERE apiserverno = 1 AND TRIM(subcontractorno) = @SubCode 
                          AND apiaccountno IS NOT NULL AND apiaccountno != '' 
                        LIMIT 1", new { SubCode = subCode.Trim() });
                    if (specificSub != null && !string.IsNullOrWhiteSpace(specificSub.apiaccountno?.ToString()))
                    {
                        tfnCustNo = specificSub.apiaccountno.ToString().Trim();
                    }
                }
                
                if (string.IsNullOrWhiteSpace(tfnCustNo))
                {
                    // Last resort: any child row of server 1 with an account, whatever its
                    // subcontractor.
                    var anyChild = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT apiaccountno FROM apiserverschild 
                        WHERE apiserverno = 1 AND apiaccountno IS NOT NULL AND apiaccountno != '' 
                        LIMIT 1");
                    if (anyChild != null && !string.IsNullOrWhiteSpace(anyChild.apiaccountno?.ToString()))
                    {
                        tfnCustNo = anyChild.apiaccountno.ToString().Trim();
                    }
                }
            }

            // Callers should check for empty Username, Password or CustomerNumber, since every
            // lookup can come up empty.
            return new Services.TfnApiCredentials
            {
                Username = tfnUser,
                Password = tfnPass,
                CustomerNumber = tfnCustNo,
                Environment = tfnEnv
            };
        }
    }
}
