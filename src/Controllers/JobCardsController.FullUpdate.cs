/*
 * Replaces a job card's header, trailer list and detail lines inside one database transaction,
 * after refusing cards that do not exist, are invoiced or are completed. It first normalises the
 * completion fields and recomputes the header totals from the submitted detail lines, then updates
 * the header row, and finally deletes and reinserts the trailers and the detail rows. The detail
 * INSERT is built at run time and leaves out any total column the database reports as generated,
 * so the same code works whether line totals are stored or computed. Any exception rolls back
 * every write and returns a 500 response.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class JobCardsController : ControllerBase
    {
        // === FULL UPDATE = Header + Details ===
        [HttpPut("{id}/update-full")]
        public async Task<IActionResult> UpdateFull(int id, [FromBody] CreateJobCardRequest request)
        {
            // Only the header is required. A null Trailers or Items list counts as empty, so the
            // existing trailers or detail lines are deleted and none are inserted in their place.
            if (request == null || request.Header == null)
            {
                return BadRequest(new { Error = "Job Card payload is invalid." });
            }

            // The connection is opened synchronously because BeginTransaction needs an open
            // connection, and every later command passes tx so that all of them join the same
            // transaction.
            using var connection = _dbConnectionFactory.CreateConnection();
            connection.Open();

            using var tx = connection.BeginTransaction();

            try
            {
                // The lock state is read through the same transaction, before any write. The early
                // returns below leave the try block without a commit, but nothing has been changed
                // at that point.
                var lockState = await GetJobCardLockStateAsync(connection, id, tx);
                if (!lockState.Exists)
                    return NotFound(new { Error = "Job Card not found" });

                if (lockState.IsInvoiced)
                    return BadRequest(new { Error = $"Job Card #{id} has already been invoiced and cannot be modified." });

                if (lockState.IsCompleted)
                    return BadRequest(new { Error = $"Job Card #{id} is completed and view-only. Please re-open the Job Card first before making changes." });
                // The id from the route overwrites any JOBCARDNO in the body, so the header UPDATE
                // always targets the card named in the URL.
                request.Header.JOBCARDNO = id;

                // 2) Treat "COMPLETED" as action, not status
                if (string.Equals(request.Header.COMPLETED, "Y", StringComparison.OrdinalIgnoreCase))
                {
                    // Normalize
                    request.Header.COMPLETED = "Y";

                    // Only stamp if caller didn’t send it
                    request.Header.COMPLETEDDATE ??= DateTime.Now;

                    // Coalesce user
                    if (string.IsNullOrWhiteSpace(request.Header.COMPLETEDUSER))
                        request.Header.COMPLETEDUSER = !string.IsNullOrWhiteSpace(request.Header.CAPTUREUSER)
                            ? request.Header.CAPTUREUSER
                            : "SYSTEM";
                }
                else
                {
                    // Any value other than a case-insensitive "Y", null included, clears
                    // completion: the date becomes null and the user an empty string. Because
                    // completed cards are rejected above, a request that sends "Y" is the last
                    // full update the card accepts until it is re-opened.
                    request.Header.COMPLETED = "N";
                    request.Header.COMPLETEDDATE = null;
                    request.Header.COMPLETEDUSER = "";
                }

                // 1) Recalculate header totals from detail lines
                decimal totalCostExcl = 0, totalCostVat = 0, totalSellExcl = 0, totalSellVat = 0;
                // The header totals are summed from the per-line totals sent by the client, not
                // recomputed from quantity and price. They use these client values even when the
                // detail table generates its own totals.
                if (request.Items != null)
                {
                    foreach (var item in request.Items)
                    {
                        totalCostExcl += item.TotalExcl;
                        totalCostVat += item.TotalVat;
                        totalSellExcl += item.SellTotalExcl;
                        totalSellVat += item.SellTotalVat;
                    }
                }

                // Labour amounts (TOTALMANCOST, TOTALMANSELL) come from the request as sent, and
                // only the material lines carry VAT. Example: two lines at 100 and 50 excl with
                // VAT of 15 and 7.5, plus 200 labour, give material 150, excl 350, VAT 22.5 and
                // incl 372.5.
                request.Header.TOTALMATERIALCOST = totalCostExcl;
                request.Header.TOTALCOSTEXCL = totalCostExcl + request.Header.TOTALMANCOST;
                request.Header.TOTALCOSTVAT = totalCostVat;
                request.Header.TOTALCOSTINCL = request.Header.TOTALCOSTEXCL + totalCostVat;

                request.Header.TOTALMATERIALSELL = totalSellExcl;
                request.Header.TOTALSELLEXCL = totalSellExcl + request.Header.TOTALMANSELL;
                request.Header.TOTALSELLVAT = totalSellVat;
                request.Header.TOTALSELLINCL = request.Header.TOTALSELLEXCL + totalSellVat;

                // 3) Update header
                string headerSql = @"
                    UPDATE jobcards SET
                        maintenancescheduleid = @MAINTENANCESCHEDULEID,
                        JOBCARDTYPE = @JOBCARDTYPE,
                        JOBCARDDATE = @JOBCARDDATE,
                        JOBCARDENDDATE = @JOBCARDENDDATE,
                        TRUCKREGNO = @TRUCKREGNO,
                        FLEETNO = @FLEETNO,
                        REFERENCENO = @REFERENCENO,
                        DOCKETNO = @DOCKETNO,
                        ACCOUNTCODE = @ACCOUNTCODE,
                        KMREADING = @KMREADING,
                        SITECODE = @SITECODE,
                        ORDERNO = @ORDERNO,
                        COSTGROUP = @COSTGROUP,
                        SERVICETYPE = @SERVICETYPE,
                        VEHCATEGORY = @VEHCATEGORY,
                        SYSTEMTYPE = @SYSTEMTYPE,
                        INSTRUCTIONMEMO = @INSTRUCTIONMEMO,
                        COMPLETED = @COMPLETED,
                        COMPLETEDDATE = @COMPLETEDDATE,
                        COMPLETEDUSER = @COMPLETEDUSER,
                        TOTALHOURS = @TOTALHOURS,
                        TOTALDAYS = @TOTALDAYS,
                        TOTALMANHOURS = @TOTALMANHOURS,
                        TOTALCOSTEXCL = @TOTALCOSTEXCL,
                        TOTALCOSTVAT = @TOTALCOSTVAT,
                        TOTALCOSTINCL = @TOTALCOSTINCL,
                        TOTALMANCOST = @TOTALMANCOST,
                        TOTALMATERIALCOST = @TOTALMATERIALCOST,
                        TOTALSELLEXCL = @TOTALSELLEXCL,
                        TOTALSELLVAT = @TOTALSELLVAT,
                        TOTALSELLINCL = @TOTALSELLINCL,
                        TOTALMANSELL = @TOTALMANSELL,
                        TOTALMATERIALSELL = @TOTALMATERIALSELL
                    WHERE JOBCARDNO = @JOBCARDNO";

                // Dapper binds each @NAME to the header property of the same name, so renaming a
                // model property breaks that binding.
                await connection.ExecuteAsync(headerSql, request.Header, tx);

                // 4) Delete existing trailers
                await connection.ExecuteAsync("DELETE FROM jobcardtrailers WHERE JOBCARDNO = @Id", new { Id = id }, tx);

                // 5) Insert Trailers
                string trailerSql = @"
                    INSERT INTO jobcardtrailers (
                        JOBCARDNO, TRAILERREGNO, TRAILERPOS, KILOMETERS, FLEETNO
                    ) VALUES (
                        @JobcardNo, @TrailerRegNo, @TrailerPos, @Kilometers, @FleetNo
                    );";

                if (request.Trailers != null)
                {
                    foreach (var trailer in request.Trailers)
                    {
                        // A trailer with a blank registration is skipped silently. Each kept
                        // trailer is stamped with the route id, whatever JobcardNo it arrived
                        // with.
                        if (string.IsNullOrWhiteSpace(trailer.TrailerRegNo)) continue;
                        trailer.JobcardNo = id;
                        await connection.ExecuteAsync(trailerSql, trailer, tx);
                    }
                }

                // 6) Delete existing details
                await connection.ExecuteAsync("DELETE FROM jobcarddetail WHERE JOBCARDNO = @Id", new { Id = id }, tx);

                // The query reads MySQL/MariaDB information_schema for the current schema
                // (DATABASE()). EXTRA contains "GENERATED" for both virtual and stored generated
                // columns, and those columns cannot be given values in an INSERT. The set ignores
                // case, and it is queried again on every request.
                var genCols = (await connection.QueryAsync<string>(@"SELECT COLUMN_NAME 
                      FROM information_schema.COLUMNS 
                      WHERE TABLE_SCHEMA = DATABASE() 
                        AND TABLE_NAME = 'jobcarddetail' 
                        AND EXTRA LIKE '%GENERATED%'", null, transaction: tx)).ToHashSet(StringComparer.OrdinalIgnoreCase);

                // The order of this list fixes the order of the INSERT columns. Every name added
                // here needs a matching p.Add below, so the genCols checks at both places must
                // stay in step.
                var cols = new List<string>
                {
                    "JOBCARDNO","TRAILERNO","STOCKITEM","STOCKCODE","STOCKDESCRIPTION",
                    "STOCKQTY","REQQTY","STOCKUNITPRICE","VATITEM","VATPERC"
                };
                if (!genCols.Contains("TOTALEXCL")) cols.Add("TOTALEXCL");
                if (!genCols.Contains("TOTALVAT")) cols.Add("TOTALVAT");
                if (!genCols.Contains("TOTALINCL")) cols.Add("TOTALINCL");
                cols.AddRange(new[] { "STOCKSELLPRICE", "SELLVATPERC" });
                if (!genCols.Contains("SELLTOTALEXCL")) cols.Add("SELLTOTALEXCL");
                if (!genCols.Contains("SELLTOTALVAT")) cols.Add("SELLTOTALVAT");
                if (!genCols.Contains("SELLTOTALINCL")) cols.Add("SELLTOTALINCL");
                cols.AddRange(new[] { "STOCKREPLACE", "WARRANTYPRODUCT", "SERIALNO", "SERIALDATE", "SYSTEMTYPE", "glcode", "reason", "category", "costdescription", "jobtypeselection", "regno", "fleetno", "detlorderno", "WAREHOUSENO", "repmain" });

                // Example: if TOTALINCL is generated, it is missing from both colJoin and
                // paramJoin, and its p.Add is skipped as well.
                var colJoin = string.Join(", ", cols);
                var paramJoin = string.Join(", ", cols.Select(c => "@" + c));

                // Only the fixed column names above are put into the SQL text. The
                // generated-column names are used only to decide which of those names to leave
                // out.
                string itemSql = $@"INSERT INTO jobcarddetail ({colJoin}) VALUES ({paramJoin});";

                if (request.Items != null)
                {
                    foreach (var item in request.Items)
                    {
                        // Empty line-level registration, fleet number and job type (null or 0)
                        // fall back to the header's values, so detail rows always carry the
                        // vehicle and type of their card unless a line overrides them.
                        item.JobcardNo = id;
                        if (string.IsNullOrWhiteSpace(item.Regno))
                            item.Regno = request.Header.TRUCKREGNO;
                        if (string.IsNullOrWhiteSpace(item.Fleetno))
                            item.Fleetno = request.Header.FLEETNO;
                        if (item.JobTypeSelection is null or 0)
                            item.JobTypeSelection = request.Header.JOBCARDTYPE;

                        // Normalize repmain: accept 'Y' and 'O' in any case, default 'N'.
                        var repMainNorm = (item.RepMain ?? "N").Trim().ToUpperInvariant();
                        // Example: " o " becomes "O", "y" becomes "Y", while "x" or a missing
                        // value becomes "N".
                        if (repMainNorm != "Y" && repMainNorm != "O") repMainNorm = "N";

                        // DynamicParameters is used here in place of the item object because
                        // several values get defaults and the total parameters must match the
                        // columns chosen above.
                        var p = new DynamicParameters();
                        p.Add("JOBCARDNO", item.JobcardNo);
                        p.Add("TRAILERNO", item.TrailerNo);
                        // The null defaults below are: non-stock ("N"), VAT-able ("Y"), empty
                        // strings for the codes and text, and 0 for the detail order number. The
                        // fields without a fallback are passed through as they are.
                        p.Add("STOCKITEM", item.StockItem ?? "N");
                        p.Add("STOCKCODE", item.StockCode ?? "");
                        p.Add("STOCKDESCRIPTION", item.StockDescription ?? "");
                        p.Add("STOCKQTY", item.StockQty);
                        p.Add("REQQTY", item.ReqQty);
                        p.Add("STOCKUNITPRICE", item.StockUnitPrice);
                        p.Add("VATITEM", item.VatItem ?? "Y");
                        p.Add("VATPERC", item.VatPerc);

                        // These parameters are added only when the matching column is kept in
                        // cols, so a generated column receives no value.
                        if (!genCols.Contains("TOTALEXCL")) p.Add("TOTALEXCL", item.TotalExcl);
                        if (!genCols.Contains("TOTALVAT")) p.Add("TOTALVAT", item.TotalVat);
                        if (!genCols.Contains("TOTALINCL")) p.Add("TOTALINCL", item.TotalIncl);

                        p.Add("STOCKSELLPRICE", item.StockSellPrice);
                        p.Add("SELLVATPERC", item.SellVatPerc);

                        if (!genCols.Contains("SELLTOTALEXCL")) p.Add("SELLTOTALEXCL", item.SellTotalExcl);
                        if (!genCols.Contains("SELLTOTALVAT")) p.Add("SELLTOTALVAT", item.SellTotalVat);
                        if (!genCols.Contains("SELLTOTALINCL")) p.Add("SELLTOTALINCL", item.SellTotalIncl);

                        p.Add("STOCKREPLACE", item.StockReplace ?? "N");
                        p.Add("WARRANTYPRODUCT", item.WarrantyProduct ?? "N");
                        p.Add("SERIALNO", item.SerialNo ?? "");
                        p.Add("SERIALDATE", item.SerialDate);
                        p.Add("SYSTEMTYPE", item.SystemType);
                        p.Add("glcode", item.GlCode ?? "");
                        p.Add("reason", item.Reason ?? "");
                        p.Add("category", item.Category);
                        p.Add("costdescription", item.CostDescription);
                        p.Add("jobtypeselection", item.JobTypeSelection);
                        p.Add("regno", item.Regno);
                        p.Add("fleetno", item.Fleetno);
                        p.Add("detlorderno", item.DetlOrderNo ?? 0);
                        p.Add("WAREHOUSENO", item.WarehouseNo);
                        p.Add("repmain", repMainNorm);

                        // Lines are inserted one at a time in request order. A failing line
                        // throws, and the catch block then undoes the header, trailer and detail
                        // changes together.
                        await connection.ExecuteAsync(itemSql, p, tx);
                    }
                }

                // The commit comes only after the header, all trailers and all detail lines have
                // been written, so a partial update is never kept.
                tx.Commit();

                return Ok(new { Success = true, JobCardNo = id, Message = $"Job Card #{id} updated successfully." });
            }
            catch (Exception ex)
            {
                // The rollback discards every write made in this request, and the exception
                // message is returned to the caller in Details.
                tx.Rollback();
                return StatusCode(500, new { Error = "Failed to update Job Card", Details = ex.Message });
            }
        }
    }
}
