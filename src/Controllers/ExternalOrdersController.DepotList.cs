/*
 * Serves the depots endpoint: it lists every non-suspended diesel depot with one price chosen for
 * a sub account. After authentication it opens a connection, resolves the sub code, and reads the
 * sub's default price type and custom price, then any per-depot overrides. It then loads each
 * depot's current price row and maps every depot to the price its type selects. Failures while
 * reading sub settings are swallowed, which leaves type 1 and custom price 0.
 */
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Threading.Tasks;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Services;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using MySqlConnector;
using System;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class ExternalOrdersController : ControllerBase
{
    [HttpGet("depots")]
    public async Task<IActionResult> GetExternalDepots([FromQuery] string? database = null, [FromQuery] string? subCode = null)
    {
        var authResult = await AuthenticateExternalRequestAsync(string.Empty);
        if (!authResult.success)
        {
            // A failed authentication returns 401 with the helper's message, or a generic one when
            // that message is null.
            return Unauthorized(new { success = false, message = authResult.errorMessage ?? "Unauthorized request" });
        }

        var isSystemAdmin = await UserPermissionHelper.IsSystemOrUserAdminAsync(Request, _dbConnectionFactory);
        // The database query value is honoured, trimmed, only for system or user admins; everyone
        // else gets the default connection.
        var businessDatabase = isSystemAdmin && !string.IsNullOrWhiteSpace(database) ? database.Trim() : string.Empty;
        using var connection = !string.IsNullOrWhiteSpace(businessDatabase)
            ? _dbConnectionFactory.CreateConnectionForDatabase(businessDatabase)
            : _dbConnectionFactory.CreateConnection();

        // Resolve effectiveSubCode
        var apiSubCode = authResult.credential?.SubCode?.Trim() ?? string.Empty;
        // The credential's own sub code wins unless it is blank or "INTERCOMPANY" (any case). In
        // that case the query value is used, then the X-Sub-Code header, then the credential value
        // itself. Example: credential "INTERCOMPANY", no query value, header " S1 " gives "S1".
        var effectiveSubCode = string.IsNullOrWhiteSpace(apiSubCode) || string.Equals(apiSubCode, "INTERCOMPANY", StringComparison.OrdinalIgnoreCase)
            ? string.IsNullOrWhiteSpace(subCode)
                ? Request.Headers["X-Sub-Code"].FirstOrDefault()?.Trim() ?? apiSubCode
                : subCode.Trim()
            : apiSubCode;

        // These defaults (type 1, custom 0) stay when there is no sub code, no matching row, or
        // the lookup throws.
        var subPriceType = 1;
        decimal subCustomPrice = 0m;

        if (!string.IsNullOrWhiteSpace(effectiveSubCode))
        {
            try
            {
                // The sub is matched by trimmed CR number or CR name, and only the first row is
                // used.
                var subRow = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT DIESELPRICETYPE, dieselcustomprice 
                        FROM subgeneralinfo 
                        WHERE TRIM(CRNUMBER) = @SubCode OR TRIM(CRNAME) = @SubCode
                        LIMIT 1", new { SubCode = effectiveSubCode });

                if (subRow != null)
                {
                    if (subRow.DIESELPRICETYPE != null)
                    {
                        subPriceType = Convert.ToInt32(subRow.DIESELPRICETYPE);
                    }
                    if (subRow.dieselcustomprice != null)
                    {
                        subCustomPrice = Convert.ToDecimal(subRow.dieselcustomprice);
                    }
                }
            }
            catch
            {
            }
        }

        var depotArrangements = new Dictionary<int, (int pricetype, decimal customprice)>();
        if (!string.IsNullOrWhiteSpace(effectiveSubCode))
        {
            try
            {
                // Overrides are matched by CR number only, not by name; COALESCE turns a null type
                // into 1 and a null custom price into 0.
                var depotRows = await connection.QueryAsync<dynamic>(@"
                        SELECT depotcode, COALESCE(pricetype, 1) AS pricetype, COALESCE(customprice, 0) AS customprice
                        FROM subsdepotprice
                        WHERE TRIM(crnumber) = @SubCode",
                    new { SubCode = effectiveSubCode });
                foreach (var dr in depotRows)
                {
                    int dCode = Convert.ToInt32(dr.depotcode);
                    // Depot codes of zero or below are ignored, and the first row per depot wins
                    // over later duplicates.
                    if (dCode > 0 && !depotArrangements.ContainsKey(dCode))
                    {
                        depotArrangements[dCode] = (Convert.ToInt32(dr.pricetype), Convert.ToDecimal(dr.customprice));
                    }
                }
            }
            catch
            {
            }
        }

        // For each depot, the subquery takes the highest AUTONO among rows that are confirmed or
        // unconfirmed-null and in effect today. A null or 9999-12-31 end date counts as still
        // current. Depots with no such row get zero prices.
        var sql = @"
                SELECT d.DEPOTCODE AS depotCode, 
                       d.DEPOTNAME AS depotName, 
                       COALESCE(d.DEPOTTEL, '') AS depotTel, 
                       COALESCE(d.DEPOTEMAIL, '') AS depotEmail,
                       COALESCE(p.STDPRICE, 0) AS stdPrice, 
                       COALESCE(p.COSTPRICE, 0) AS costPrice,
                       COALESCE(p.DEDSUBPRICE, 0) AS dedSubPrice,
                       COALESCE(p.SPECIALPRICE, 0) AS specialPrice
                FROM diesel_depots d
                LEFT JOIN (
                    SELECT DEPOTCODE, STDPRICE, COSTPRICE, DEDSUBPRICE, SPECIALPRICE
                    FROM depot_price_list 
                    WHERE AUTONO IN (
                        SELECT MAX(AUTONO) 
                        FROM depot_price_list 
                        WHERE (PRICECONFIRMED = 'Y' OR PRICECONFIRMED IS NULL)
                          AND (FROMDATE IS NULL OR DATE(FROMDATE) <= CURRENT_DATE())
                          AND (TODATE IS NULL OR DATE(TODATE) >= CURRENT_DATE() OR TODATE = '9999-12-31')
                        GROUP BY DEPOTCODE
                    )
                ) p ON d.DEPOTCODE = p.DEPOTCODE
                WHERE (d.SUSPENDED IS NULL OR d.SUSPENDED != 'Y')
                ORDER BY d.DEPOTNAME ASC";

        // Unlike the sub lookups, this query is not wrapped, so its errors propagate.
        var rows = await connection.QueryAsync<dynamic>(sql);
        var data = rows.ToList();

        // Rows are already materialised, so this lazy projection touches no database when the
        // response is serialised.
        var result = data.Select(d => {
            int depotCode = Convert.ToInt32(d.depotCode);
            decimal stdPrice = Convert.ToDecimal(d.stdPrice ?? 0m);
            decimal costPrice = Convert.ToDecimal(d.costPrice ?? 0m);
            decimal dedSubPrice = Convert.ToDecimal(d.dedSubPrice ?? 0m);
            decimal specialPrice = Convert.ToDecimal(d.specialPrice ?? 0m);

            int rowSubPriceType = subPriceType;
            decimal rowCustomPrice = subCustomPrice;
            // A depot override replaces the type when it is zero or above, but the custom price
            // only when it is positive. Example: sub type 4 with custom 0.05 and override (4, 0)
            // keeps 0.05.
            if (depotArrangements.TryGetValue(depotCode, out var arr))
            {
                if (arr.pricetype >= 0) rowSubPriceType = arr.pricetype;
                if (arr.customprice > 0m) rowCustomPrice = arr.customprice;
            }

            // Type 0 gives cost, 4 gives cost plus custom, 2 gives dedSub, 3 gives special, and 1
            // gives std. Any other type, or a base price of zero or less, yields 0. Example: type
            // 4, cost 2.1, custom 0.05 gives 2.15.
            var applicablePrice = 0m;
            if (rowSubPriceType == 0)
                applicablePrice = costPrice > 0 ? costPrice : 0;
            else if (rowSubPriceType == 4)
                applicablePrice = costPrice > 0 ? costPrice + rowCustomPrice : 0;
            else if (rowSubPriceType == 2)
                applicablePrice = dedSubPrice > 0 ? dedSubPrice : 0;
            else if (rowSubPriceType == 3)
                applicablePrice = specialPrice > 0 ? specialPrice : 0;
            else if (rowSubPriceType == 1)
                applicablePrice = stdPrice > 0 ? stdPrice : 0;

            // The price is rounded to 4 decimal places using Math.Round's default banker's
            // rounding.
            applicablePrice = Math.Round(applicablePrice, 4);

            // The stdPrice field carries the applicable price, not the raw standard price; the
            // other price columns are not returned.
            return new
            {
                depotCode,
                depotName = Convert.ToString(d.depotName ?? ""),
                depotTel = Convert.ToString(d.depotTel ?? ""),
                depotEmail = Convert.ToString(d.depotEmail ?? ""),
                stdPrice = applicablePrice
            };
        });

        return Ok(result);
    }
}
