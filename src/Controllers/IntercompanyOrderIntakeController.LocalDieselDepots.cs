/*
 * Loads the diesel depots whose suspended flag is not 'Y', ordered by depot code, as Dapper rows
 * for onboarding. Each row notes whether the depot has a usable price list. A second query in the
 * catch returns the same columns if the first query fails.
 */
using System.Data;
using Dapper;
using MySqlConnector;
using Microsoft.AspNetCore.Mvc;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class IntercompanyOrderIntakeController : ControllerBase
{
    /// <summary>
    /// Returns plain objects, so callers get Dapper's dynamic rows keyed by the aliases.
    /// HasPriceList is 1 only when some depot_price_list row for the depot has a COSTPRICE above 0.
    /// For example, price rows with a cost of 0 and NULL give 0.
    /// </summary>
    private static async Task<List<object>> LoadLocalDieselDepotsForOnboardingAsync(IDbConnection conn)
    {
        try
        {
            // NULL text columns come back as empty strings and NULL numbers as 0. StOnlineLink
            // defaults to 'N' and is trimmed and uppercased, so ' y' arrives as 'Y'.
            var rows = await conn.QueryAsync<object>(@"
                    SELECT 
                        d.DEPOTCODE AS DepotCode,
                        TRIM(COALESCE(d.DEPOTNAME, '')) AS DepotName,
                        TRIM(COALESCE(d.CRECODE, '')) AS CreCode,
                        TRIM(COALESCE(d.stsupplier, '')) AS StSupplier,
                        COALESCE(d.stdepotcode, 0) AS StDepotCode,
                        UPPER(TRIM(COALESCE(d.stonlinelink, 'N'))) AS StOnlineLink,
                        COALESCE(d.talnomexfueltype, 0) AS TalnomexFuelType,
                        CASE WHEN EXISTS (
                            SELECT 1 FROM depot_price_list p
                            WHERE p.DEPOTCODE = d.DEPOTCODE AND COALESCE(p.COSTPRICE, 0) > 0
                        ) THEN 1 ELSE 0 END AS HasPriceList
                    FROM diesel_depots d
                    WHERE COALESCE(d.suspended, 'N') != 'Y'
                    ORDER BY d.DEPOTCODE ASC;");
            return rows.ToList();
        }
        catch
        {
            // Runs the same query with TalnomexFuelType fixed at 0, so callers get the same
            // columns either way. Any failure of the first query lands here, not only a missing
            // column.
            var rows = await conn.QueryAsync<object>(@"
                    SELECT 
                        d.DEPOTCODE AS DepotCode,
                        TRIM(COALESCE(d.DEPOTNAME, '')) AS DepotName,
                        TRIM(COALESCE(d.CRECODE, '')) AS CreCode,
                        TRIM(COALESCE(d.stsupplier, '')) AS StSupplier,
                        COALESCE(d.stdepotcode, 0) AS StDepotCode,
                        UPPER(TRIM(COALESCE(d.stonlinelink, 'N'))) AS StOnlineLink,
                        0 AS TalnomexFuelType,
                        CASE WHEN EXISTS (
                            SELECT 1 FROM depot_price_list p
                            WHERE p.DEPOTCODE = d.DEPOTCODE AND COALESCE(p.COSTPRICE, 0) > 0
                        ) THEN 1 ELSE 0 END AS HasPriceList
                    FROM diesel_depots d
                    WHERE COALESCE(d.suspended, 'N') != 'Y'
                    ORDER BY d.DEPOTCODE ASC;");
            // The fallback rows have the same shape as those at the end of the try block, so
            // callers need no separate branch.
            return rows.ToList();
        }
    }
}
