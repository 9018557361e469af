/*
 * Resolves the base URL, login, password, account number, registration number and order prefix
 * needed to call the FMS Fuel System, which is API server number 2. The top-level settings come
 * from the apiservers row. The account number is then looked up in order, and the first non-blank
 * value wins: the apiserverschild row for the supplier, the row for the sub code, the supplier
 * access table, any child row with an account, and finally the server row's own account. A tuple
 * carries the values and a Success flag, and the values come back even when Success is false.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;
using MySqlConnector;
using Dapper;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using QRCoder;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Utils;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class TalnoMexFmsService : ITalnoMexFmsService
    {
        /// <summary>
        /// Resolve FMS Fuel System (apino = 2) credentials and SubCode-accountno mapping.
        /// </summary>
        private async Task<(bool Success, string RawUrl, string ApiUser, string ApiPass, string ApiAccountNo, string SubsRegNo, string OrderPrefix, string ErrorMessage)> ResolveFmsFuelSystemCredentialsAsync(IDbConnection connection, string fmsSupplier, string subCode)
        {
            // Query primary FMS Fuel System server configuration row (apino = 2)
            var serverRow = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                SELECT * FROM apiservers WHERE apino = 2 LIMIT 1;");

            // Trailing slashes are removed so callers can append paths that start with '/'. A
            // missing row or null column becomes an empty string here.
            string rawUrl = Convert.ToString(serverRow?.apiurl ?? "")?.Trim().TrimEnd('/') ?? "";
            if (string.IsNullOrWhiteSpace(rawUrl))
            {
                // A blank URL in the database falls back to the ExternalApis:Fms configuration
                // key, and then to the built-in default.
                rawUrl = _serviceProvider?.GetService<IConfiguration>()?["ExternalApis:Fms"] ?? "https://fmssolutions.systems";
            }
            else if (!rawUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !rawUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                rawUrl = "https://" + rawUrl;
            }

            string apiUser = CryptoHelper.Decrypt(Convert.ToString(serverRow?.apiuser ?? "")?.Trim());
            string apiPass = CryptoHelper.Decrypt(Convert.ToString(serverRow?.apipassword ?? "")?.Trim());
            string orderPrefix = Convert.ToString(serverRow?.apiorderprefix ?? "")?.Trim() ?? "";
            // The decrypted server-level account is kept only as the last account-number fallback,
            // used after every child and supplier lookup has failed.
            string topAccount = CryptoHelper.Decrypt(Convert.ToString(serverRow?.apiaccount ?? "")?.Trim());

            string apiAccountNo = "";
            string subsRegNo = "";

            if (!string.IsNullOrWhiteSpace(fmsSupplier))
            {
                // The column is trimmed in SQL but fmsSupplier is passed as given, so a supplier
                // code with surrounding spaces will not match.
                var childRow = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT apiaccountno, subsregno 
                    FROM apiserverschild 
                    WHERE apiserverno = 2 AND TRIM(subcontractorno) = @Code 
                    LIMIT 1;", new { Code = fmsSupplier });

                if (childRow != null)
                {
                    apiAccountNo = Convert.ToString(childRow.apiaccountno ?? "")?.Trim() ?? "";
                    subsRegNo = Convert.ToString(childRow.subsregno ?? "")?.Trim() ?? "";
                }
            }

            // This also runs when the supplier row was found but its account was blank. In that
            // case the sub code row's subsregno replaces the one already read.
            if (string.IsNullOrWhiteSpace(apiAccountNo) && !string.IsNullOrWhiteSpace(subCode))
            {
                var transRow = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT apiaccountno, subsregno 
                    FROM apiserverschild 
                    WHERE apiserverno = 2 AND TRIM(subcontractorno) = @Code 
                    LIMIT 1;", new { Code = subCode.Trim() });

                if (transRow != null)
                {
                    apiAccountNo = Convert.ToString(transRow.apiaccountno ?? "")?.Trim() ?? "";
                    subsRegNo = Convert.ToString(transRow.subsregno ?? "")?.Trim() ?? "";
                }
            }

            // This only fills login and password when the server row left them blank, but any
            // non-blank accountno here is taken. Exceptions from this lookup are discarded so the
            // later fallbacks still run.
            if (string.IsNullOrWhiteSpace(apiAccountNo) && !string.IsNullOrWhiteSpace(fmsSupplier))
            {
                try
                {
                    var supRow = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT url, username, password, accountno 
                        FROM supplierapiaccessinfo 
                        WHERE apitype = 2 AND TRIM(crnumber) = @Code 
                        LIMIT 1;", new { Code = fmsSupplier });

                    if (supRow != null)
                    {
                        if (string.IsNullOrWhiteSpace(apiUser) && !string.IsNullOrWhiteSpace(Convert.ToString(supRow.username ?? "")))
                        {
                            apiUser = CryptoHelper.Decrypt(Convert.ToString(supRow.username).Trim());
                        }
                        if (string.IsNullOrWhiteSpace(apiPass) && !string.IsNullOrWhiteSpace(Convert.ToString(supRow.password ?? "")))
                        {
                            apiPass = CryptoHelper.Decrypt(Convert.ToString(supRow.password).Trim());
                        }
                        if (!string.IsNullOrWhiteSpace(Convert.ToString(supRow.accountno ?? "")))
                        {
                            apiAccountNo = Convert.ToString(supRow.accountno).Trim();
                        }
                    }
                }
                catch { }
            }

            // The query takes any child of server 2 with a non-blank account. Rows whose trimmed
            // subcontractor code equals '999999' sort first, then rows sort by lowest code.
            if (string.IsNullOrWhiteSpace(apiAccountNo))
            {
                var fallbackChild = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT apiaccountno, subsregno 
                    FROM apiserverschild 
                    WHERE apiserverno = 2 AND TRIM(COALESCE(apiaccountno, '')) != '' 
                    ORDER BY (TRIM(subcontractorno) = '999999') DESC, subcontractorno ASC 
                    LIMIT 1;");

                if (fallbackChild != null)
                {
                    apiAccountNo = Convert.ToString(fallbackChild.apiaccountno ?? "")?.Trim() ?? "";
                    // A subsregno found by an earlier, more specific match is not overwritten by
                    // this generic row.
                    if (string.IsNullOrWhiteSpace(subsRegNo))
                    {
                        subsRegNo = Convert.ToString(fallbackChild.subsregno ?? "")?.Trim() ?? "";
                    }
                }
            }

            if (string.IsNullOrWhiteSpace(apiAccountNo))
            {
                apiAccountNo = topAccount;
            }

            // The login check comes before the account check, so a row missing both reports only
            // the credential error.
            if (string.IsNullOrWhiteSpace(apiUser) || string.IsNullOrWhiteSpace(apiPass))
            {
                return (false, rawUrl, apiUser, apiPass, apiAccountNo, subsRegNo, orderPrefix, "FMS Error: FMS Fuel System (apino = 2) username/password not configured.");
            }

            if (string.IsNullOrWhiteSpace(apiAccountNo))
            {
                return (false, rawUrl, apiUser, apiPass, apiAccountNo, subsRegNo, orderPrefix, $"FMS Error: FMS Account No (apiserverschild) not configured for supplier '{fmsSupplier}'.");
            }

            // ErrorMessage is null only on success.
            return (true, rawUrl, apiUser, apiPass, apiAccountNo, subsRegNo, orderPrefix, null);
        }
    }
}
