/*
 * Works out the order number and vehicle registration to send for a diesel order, depending on
 * whether an FMS-style configuration applies. Outside an FMS depot with no supplier, it returns
 * the external order number (or the internal one) and the trimmed registration. Otherwise it reads
 * an order prefix and a registration suffix for API server 2 from apiservers and apiserverschild.
 * It looks these up first by supplier and then by the order's sub code, and builds a prefixed
 * order number and a suffixed registration.
 */
using Talnomex.Dashboard.Backend;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using System.Data;
using Dapper;

namespace Talnomex.Dashboard.Backend.Services;

public partial class DieselNotificationService : IDieselNotificationService
{
    private static async Task<(string fmsOrderValue, string fmsRegValue)> ResolveFmsOrderAndRegAsync(
        IDbConnection conn,
        bool isFmsDepot,
        string? fmsSupplier,
        string? subCode,
        int orderNo,
        string? horseRegNo,
        string? externalOrderNo)
    {
        // Null inputs become empty strings, so the later Trim, EndsWith and concatenation never
        // see null, and neither returned value is null.
        string cleanReg = (horseRegNo ?? "").Trim();
        string sup = (fmsSupplier ?? "").Trim();
        string trimmedSub = (subCode ?? "").Trim();

        if (!isFmsDepot && string.IsNullOrWhiteSpace(sup))
            return (FirstNonEmptyOrderVal(externalOrderNo, orderNo.ToString()), cleanReg);

        string apiOrderPrefix = "";
        string subsRegNo = "";
        // An FMS depot counts as configured even when no supplier row is found; a matching
        // supplier row can also switch this on.
        bool hasFmsConfig = isFmsDepot;

        try
        {
            if (!string.IsNullOrWhiteSpace(sup))
            {
                // The filter on b.subcontractorno drops unmatched outer-join rows, so a supplier
                // without a child row yields null and leaves the defaults.
                var fmsId = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT a.apiorderprefix, b.subsregno
                        FROM apiservers a
                        LEFT OUTER JOIN apiserverschild b ON b.apiserverno = a.apino
                        WHERE a.apino = 2
                          AND TRIM(b.subcontractorno) = @Code
                        LIMIT 1;",
                    new { Code = sup });
                if (fmsId != null)
                {
                    hasFmsConfig = true;
                    apiOrderPrefix = Convert.ToString(fmsId.apiorderprefix ?? "").Trim();
                    subsRegNo = Convert.ToString(fmsId.subsregno ?? "").Trim();
                }
            }

            // When the supplier lookup gave no suffix, the server-level prefix is used (only if
            // the prefix is still empty), and the suffix is then looked up by the order's sub
            // code.
            if (hasFmsConfig && string.IsNullOrWhiteSpace(subsRegNo))
            {
                var cfg = await conn.QueryFirstOrDefaultAsync<dynamic>(
                    "SELECT apiorderprefix FROM apiservers WHERE apino = 2 LIMIT 1;");
                if (cfg != null && string.IsNullOrWhiteSpace(apiOrderPrefix))
                    apiOrderPrefix = Convert.ToString(cfg.apiorderprefix ?? "").Trim();
                if (!string.IsNullOrWhiteSpace(trimmedSub) && !string.Equals(trimmedSub, "999999", StringComparison.OrdinalIgnoreCase))
                {
                    // Takes the row whose subcontractor matches the sub code;
                    // without one, no registration suffix is used.
                    var byOrderSub = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                            SELECT subsregno
                            FROM apiserverschild
                            WHERE apiserverno = 2
                              AND TRIM(subcontractorno) = @SubCode
                            ORDER BY (TRIM(subcontractorno) = @SubCode) DESC, subcontractorno ASC
                            LIMIT 1;",
                        new { SubCode = trimmedSub });
                    if (byOrderSub != null)
                    {
                        subsRegNo = Convert.ToString(byOrderSub.subsregno ?? "").Trim();
                    }
                }
            }
        }
        catch
        {
        }

        // Here hasFmsConfig is false only when the order is not from a depot and the supplier
        // query returned no row or threw.
        if (!hasFmsConfig)
            return (FirstNonEmptyOrderVal(externalOrderNo, orderNo.ToString()), cleanReg);

        // For example, prefix "FD" and order 1234 give "FD1234"; an empty prefix gives "1234".
        string fmsOrderValue = $"{apiOrderPrefix}{orderNo}";
        string fmsRegValue = cleanReg;
        // The suffix is added at most once, ignoring case: "ABC123" with suffix "X" becomes
        // "ABC123X", while "abc123x" stays unchanged. An empty sub code or 999999 gets no suffix.
        if (!string.IsNullOrWhiteSpace(trimmedSub)
            && !string.Equals(trimmedSub, "999999", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(subsRegNo)
            && !fmsRegValue.EndsWith(subsRegNo, StringComparison.OrdinalIgnoreCase))
        {
            fmsRegValue += subsRegNo;
        }

        return (fmsOrderValue, fmsRegValue);
    }
}
