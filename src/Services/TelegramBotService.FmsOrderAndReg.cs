/*
 * Works out the order value and registration number to send for an order. It picks either the
 * plain order number or a prefixed form built from rows in apiservers and apiserverschild. The
 * config queries run on the caller's connection and decide whether the order counts as configured.
 * Only then is the prefix applied and a subcontractor registration suffix appended.
 */
using Dapper;
using FluentFTP;
using MySqlConnector;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using QuestPDF.Helpers;
using System.Data;
using System.Net.Mail;
using Microsoft.Data.SqlClient;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class TelegramBotService : ITelegramBotService
    {
        /// <summary>
        /// Returns the (OrderVal, RegNo) pair; null string arguments are treated as empty and all
        /// inputs are trimmed first.
        /// </summary>
        private static async Task<(string OrderVal, string RegNo)> ResolveFmsOrderAndRegAsync(IDbConnection conn, bool isFmsDepot, string fmsSupplier, string subCode, int orderNo, string horseRegNo, string externalOrderNo)
        {
            string cleanReg = (horseRegNo ?? "").Trim();
            string sup = (fmsSupplier ?? "").Trim();
            string trimmedSub = (subCode ?? "").Trim();

            // With neither the depot flag nor a supplier there is nothing to look up, so the raw
            // registration is returned with externalOrderNo passed ahead of the internal order
            // number.
            if (!isFmsDepot && string.IsNullOrWhiteSpace(sup))
            {
                return (FirstNonEmptyOrderVal(externalOrderNo, orderNo.ToString()), cleanReg);
            }

            string apiOrderPrefix = "";
            string subsRegNo = "";
            // Starts from isFmsDepot; a matching supplier row can only switch it on, never off.
            bool hasFmsConfig = isFmsDepot;

            try
            {
                if (!string.IsNullOrWhiteSpace(sup))
                {
                    var cfgCheck = await conn.QueryFirstOrDefaultAsync(
                        @"SELECT a.apiorderprefix, b.subsregno
                        FROM apiservers a
                        LEFT OUTER JOIN apiserverschild b ON b.apiserverno = a.apino
                        WHERE a.apino = 2
                          AND TRIM(b.subcontractorno) = @Code
                        LIMIT 1;", new { Code = sup });

                    if (cfgCheck != null)
                    {
                        hasFmsConfig = true;
                        apiOrderPrefix = Convert.ToString(cfgCheck.apiorderprefix ?? "").Trim();
                        subsRegNo = Convert.ToString(cfgCheck.subsregno ?? "").Trim();
                    }
                }

                // Runs when configured but no suffix was found yet, for example a depot with a
                // blank supplier, or a supplier row whose subsregno is null.
                if (hasFmsConfig && string.IsNullOrWhiteSpace(subsRegNo))
                {
                    var fallbackCfg = await conn.QueryFirstOrDefaultAsync(
                        @"SELECT apiorderprefix FROM apiservers WHERE apino = 2 LIMIT 1;");
                    // The fallback prefix only fills a blank prefix, so a prefix from the
                    // supplier's row takes precedence.
                    if (fallbackCfg != null && string.IsNullOrWhiteSpace(apiOrderPrefix))
                    {
                        apiOrderPrefix = Convert.ToString(fallbackCfg.apiorderprefix ?? "").Trim();
                    }

                    if (!string.IsNullOrWhiteSpace(trimmedSub) && !string.Equals(trimmedSub, "999999", StringComparison.OrdinalIgnoreCase))
                    {
                        // Takes the row whose subcontractor matches the sub code;
                        // without one, no registration suffix is used.
                        var subCfg = await conn.QueryFirstOrDefaultAsync(
                            @"
                            SELECT subsregno
                            FROM apiserverschild
                            WHERE apiserverno = 2
                              AND TRIM(subcontractorno) = @SubCode
                            ORDER BY (TRIM(subcontractorno) = @SubCode) DESC, subcontractorno ASC
                            LIMIT 1;", new { SubCode = trimmedSub });
                        if (subCfg != null)
                        {
                            subsRegNo = Convert.ToString(subCfg.subsregno ?? "").Trim();
                        }
                    }
                }
            }
            catch {}

            // Any query exception is swallowed, so values found before it stand; if none marked
            // the order as configured, the plain order value is returned.
            if (!hasFmsConfig)
            {
                return (FirstNonEmptyOrderVal(externalOrderNo, orderNo.ToString()), cleanReg);
            }

            // externalOrderNo is ignored on this path: prefix "FM" with orderNo 1234 gives
            // "FM1234", and a blank prefix gives "1234".
            string formattedOrderVal = $"{apiOrderPrefix}{orderNo}";
            string formattedReg = cleanReg;

            if (!string.IsNullOrWhiteSpace(trimmedSub) && !string.Equals(trimmedSub, "999999", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(subsRegNo))
            {
                // Prevents appending the suffix twice: with suffix "X", "AB12" becomes "AB12X"
                // while "ab12x" stays unchanged, since the check ignores case.
                if (!formattedReg.EndsWith(subsRegNo, StringComparison.OrdinalIgnoreCase))
                {
                    formattedReg += subsRegNo;
                }
            }

            return (formattedOrderVal, formattedReg);
        }
    }
}
