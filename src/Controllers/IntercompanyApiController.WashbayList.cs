/*
 * Serves a token-authenticated list of wash bay depots with their wash price lists: it reads one
 * flat row per depot and wash type price from the database, then groups those rows in memory into
 * one object per depot. Each depot object carries a nested list of its products.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using System.Security.Cryptography;
using System.Data;
using Microsoft.AspNetCore.WebUtilities;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class IntercompanyApiController : ControllerBase
    {
        /// <summary>
        /// Returns 401 with ok false when authentication fails. Otherwise it returns ok true, the
        /// depot count and the grouped depots.
        /// </summary>
        [HttpGet("washbays")]
        public async Task<IActionResult> GetWashbays()
        {
            // The check is made against the "washbays" scope. The third tuple value is discarded.
            var (ok, error, _) = await AuthenticateTokenAsync("washbays");
            if (!ok) return Unauthorized(new { ok = false, error });

            using var conn = _dbConnectionFactory.CreateConnection();
            // The inner join drops depots with no price list rows, and the WHERE drops depots with
            // a null or empty name. A price row is kept only if its cost, standard or debtor price
            // is above zero, so a row priced only by special price is excluded. A wash type with
            // no name becomes "Wash Type #" plus its id.
            var rows = (await conn.QueryAsync<dynamic>(@"
                SELECT 
                    d.DEPOTCODE AS depotCode, 
                    d.DEPOTNAME AS depotName, 
                    COALESCE(d.DEPOTTEL, '') AS depotTel, 
                    COALESCE(d.DEPOTEMAIL, '') AS depotEmail,
                    COALESCE(d.DEPOTCONTACTPERSONE, '') AS contactPerson,
                    wpl.WASHTYPE AS washTypeId,
                    COALESCE(wt.NAME, CONCAT('Wash Type #', wpl.WASHTYPE)) AS productName,
                    COALESCE(wpl.COSTPRICE, 0) AS costPrice,
                    COALESCE(wpl.STDPRICE, 0) AS stdPrice,
                    COALESCE(wpl.DEBSUBPRICE, 0) AS debSubPrice,
                    COALESCE(wpl.SPECIALPRICE, 0) AS specialPrice
                FROM washbay_depots d
                INNER JOIN washbay_pricelist wpl ON wpl.DEPOTCODE = d.DEPOTCODE
                LEFT JOIN washtypes wt ON wt.`NO` = wpl.WASHTYPE
                WHERE (COALESCE(wpl.COSTPRICE, 0) > 0 OR COALESCE(wpl.STDPRICE, 0) > 0 OR COALESCE(wpl.DEBSUBPRICE, 0) > 0)
                  AND d.DEPOTNAME IS NOT NULL AND d.DEPOTNAME != ''
                ORDER BY d.DEPOTNAME ASC, wt.NAME ASC;"));
                
            var rowsList = rows.ToList();
            // GroupBy keeps groups in first-seen order, so depots stay sorted by name as the SQL
            // returned them, and products keep their wash type order.
            var groupedData = rowsList.GroupBy(r => Convert.ToInt32(r.depotCode))
                                      .Select(g => {
                                          // The depot contact fields are read from the group's
                                          // first row.
                                          var first = g.First();
                                          return new {
                                              depotCode = Convert.ToInt32(first.depotCode),
                                              depotName = Convert.ToString(first.depotName),
                                              depotTel = Convert.ToString(first.depotTel),
                                              depotEmail = Convert.ToString(first.depotEmail),
                                              contactPerson = Convert.ToString(first.contactPerson),
                                              products = g.Select(p => new {
                                                  washTypeId = Convert.ToInt32(p.washTypeId),
                                                  productName = Convert.ToString(p.productName),
                                                  costPrice = Convert.ToDecimal(p.costPrice),
                                                  stdPrice = Convert.ToDecimal(p.stdPrice),
                                                  debSubPrice = Convert.ToDecimal(p.debSubPrice),
                                                  specialPrice = Convert.ToDecimal(p.specialPrice)
                                              }).ToList()
                                          };
                                      }).ToList();

            // count is the number of depots, not the number of products.
            return Ok(new { 
                ok = true, 
                count = groupedData.Count,
                washbays = groupedData 
            });
        }
    }
}
