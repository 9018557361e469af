/*
 * Finds an existing open fuel or wash order that an incoming transaction can attach to, using
 * Dapper scalar queries on the caller's connection. Each lookup first tries the supplied docket or
 * reference, then falls back to the vehicle registration and subcode. Both queries skip cancelled
 * and invoiced rows and take the highest order number. When nothing matches or a query throws, the
 * caller gets null.
 */
using Dapper;
using MySqlConnector;
using System;
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Threading.Tasks;

namespace JALRODEX.Terminal.Data
{
    public partial class CloudRepository
    {
        /// <summary>
        /// Returns the ODERNO of the newest open fuel order. A reference match wins over a
        /// registration match, and null means no match.
        /// </summary>
        private async Task<int?> TryMatchExistingOpenFuelOrderAsync(IDbConnection conn, int fuelDepotCode, string horseRegNo, string subCode, string docketOrQuotedRef)
        {
            string cleanReg = (horseRegNo ?? string.Empty).Trim().ToUpperInvariant();
            string cleanSub = (subCode ?? string.Empty).Trim();
            string cleanDoc = (docketOrQuotedRef ?? string.Empty).Trim();
            int parsedDoc;
            // A non-numeric reference leaves parsedDoc at 0, so the numeric test in the SQL is
            // off. For example, "12345" can match ODERNO or stsuborderno 12345 as well as the text
            // columns, but "AB12" can match only the text columns.
            _ = int.TryParse(cleanDoc, out parsedDoc);

            try
            {
                // Blank references, and references starting with "OFF-" in any letter case, skip
                // straight to the registration lookup.
                if (!string.IsNullOrWhiteSpace(cleanDoc) && !cleanDoc.StartsWith("OFF-", StringComparison.OrdinalIgnoreCase))
                {
                    // A depot code of 0 turns off the depot filter, so any depot can match.
                    var byDocumentId = await conn.ExecuteScalarAsync<int?>(@"
                    SELECT ODERNO
                    FROM dieseltrans
                    WHERE COALESCE(CANCELORDER, 'N') = 'N'
                      AND COALESCE(INVOICED, 'N') = 'N'
                      AND (DEPOTCODE = @DepotCode OR @DepotCode = 0)
                      AND (
                          (@OrderRefInt > 0 AND (ODERNO = @OrderRefInt OR stsuborderno = @OrderRefInt))
                          OR onlineorderno = @CleanRef
                          OR externalorderno = @CleanRef
                          OR KWSORDER = @CleanRef
                      )
                    ORDER BY ODERNO DESC
                    LIMIT 1;", new { DepotCode = fuelDepotCode, OrderRefInt = parsedDoc, CleanRef = cleanDoc });

                    // A null, zero or negative result falls through to the registration lookup.
                    if (byDocumentId.HasValue && byDocumentId.Value > 0) return byDocumentId.Value;
                }

                // The registration fallback leaves out manual transactions, and both sides are
                // trimmed and upper-cased, so "abc 123 " matches "ABC 123".
                if (!string.IsNullOrWhiteSpace(cleanReg))
                {
                    // A subcode that is empty or '999999' turns off the subcode filter; any other
                    // value must equal the trimmed SUBCODE.
                    var byReg = await conn.ExecuteScalarAsync<int?>(@"
                    SELECT ODERNO
                    FROM dieseltrans
                    WHERE COALESCE(CANCELORDER, 'N') = 'N'
                      AND COALESCE(INVOICED, 'N') = 'N'
                      AND COALESCE(MANUALTRAN, 'N') = 'N'
                      AND (DEPOTCODE = @DepotCode OR @DepotCode = 0)
                      AND UPPER(TRIM(HORSEREGNO)) = @HorseReg
                      AND (@SubCode = '' OR @SubCode = '999999' OR TRIM(SUBCODE) = @SubCode)
                    ORDER BY ODERNO DESC
                    LIMIT 1;", new { DepotCode = fuelDepotCode, HorseReg = cleanReg, SubCode = cleanSub });

                    if (byReg.HasValue && byReg.Value > 0) return byReg.Value;
                }
            }
            catch
            {
            }

            // An exception in either query also ends here, so the caller sees it the same way as
            // no match.
            return null;
        }

        /// <summary>
        /// Works like the fuel lookup but reads washbaytrans and returns ORDERNO. It also leaves
        /// out completed orders, checks CINVOICED for invoicing, and compares the reference with
        /// PASTELREF, DOCKET and externalorderno.
        /// </summary>
        private async Task<int?> TryMatchExistingOpenWashOrderAsync(IDbConnection conn, int depotCode, string horseRegNo, string subCode, string docketOrQuotedRef)
        {
            string cleanReg = (horseRegNo ?? string.Empty).Trim().ToUpperInvariant();
            string cleanSub = (subCode ?? string.Empty).Trim();
            string cleanDoc = (docketOrQuotedRef ?? string.Empty).Trim();
            int parsedDoc;
            _ = int.TryParse(cleanDoc, out parsedDoc);

            try
            {
                if (!string.IsNullOrWhiteSpace(cleanDoc) && !cleanDoc.StartsWith("OFF-", StringComparison.OrdinalIgnoreCase))
                {
                    var byDocumentId = await conn.ExecuteScalarAsync<int?>(@"
                    SELECT ORDERNO
                    FROM washbaytrans
                    WHERE COALESCE(CANCELORDER, 'N') = 'N'
                      AND COALESCE(CINVOICED, 'N') = 'N'
                      AND COALESCE(ORDERCOMP, 'N') = 'N'
                      AND (DEPOTCODE = @DepotCode OR @DepotCode = 0)
                      AND (
                          (@OrderRefInt > 0 AND (ORDERNO = @OrderRefInt OR stsuborderno = @OrderRefInt))
                          OR PASTELREF = @CleanRef
                          OR DOCKET = @CleanRef
                          OR externalorderno = @CleanRef
                      )
                    ORDER BY ORDERNO DESC
                    LIMIT 1;", new { DepotCode = depotCode, OrderRefInt = parsedDoc, CleanRef = cleanDoc });

                    if (byDocumentId.HasValue && byDocumentId.Value > 0) return byDocumentId.Value;
                }

                // Same registration and subcode fallback as the fuel lookup, with completed orders
                // also left out.
                if (!string.IsNullOrWhiteSpace(cleanReg))
                {
                    var byReg = await conn.ExecuteScalarAsync<int?>(@"
                    SELECT ORDERNO
                    FROM washbaytrans
                    WHERE COALESCE(CANCELORDER, 'N') = 'N'
                      AND COALESCE(CINVOICED, 'N') = 'N'
                      AND COALESCE(ORDERCOMP, 'N') = 'N'
                      AND COALESCE(MANUALTRAN, 'N') = 'N'
                      AND (DEPOTCODE = @DepotCode OR @DepotCode = 0)
                      AND UPPER(TRIM(HORSEREGNO)) = @HorseReg
                      AND (@SubCode = '' OR @SubCode = '999999' OR TRIM(SUBCODE) = @SubCode)
                    ORDER BY ORDERNO DESC
                    LIMIT 1;", new { DepotCode = depotCode, HorseReg = cleanReg, SubCode = cleanSub });

                    if (byReg.HasValue && byReg.Value > 0) return byReg.Value;
                }
            }
            catch
            {
            }
            // Null covers no match, non-positive results and exceptions swallowed by the catch
            // above.
            return null;
        }
    }
}
