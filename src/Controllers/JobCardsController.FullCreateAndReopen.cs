/*
 * Two job card endpoints: one creates a whole job card in a single database transaction, and one
 * reopens a completed card. CreateFull checks the payload and takes the next card number from
 * MAX(JOBCARDNO) + 1. It works out the header totals from the item lines and the header's labour
 * figures, then inserts the header, the trailer rows and the detail rows, all stamped with that
 * number. The detail INSERT is built at run time from the table schema, so columns the database
 * computes itself are left out. Reopen looks up the card's lock state through
 * GetJobCardLockStateAsync and clears the completion fields unless the card has been invoiced.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Extensions;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Validators;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class JobCardsController : ControllerBase
    {
        /// <summary>
        /// Returns 400 for a missing header or registration, 200 with the new number on success,
        /// and 500 with the exception message after a rollback.
        /// </summary>
        [HttpPost("create-full")]
        public async Task<IActionResult> CreateFull([FromBody] CreateJobCardRequest request)
        {
            // Both the request and its header must be present, because every later step reads and
            // writes Header fields.
            if (request == null || request.Header == null)
            {
                return BadRequest(new { message = "Job Card payload is invalid." });
            }

            if (string.IsNullOrWhiteSpace(request.Header.TRUCKREGNO))
            {
                return BadRequest(new { message = "Vehicle Registration is required." });
            }

            // The connection is opened explicitly because BeginTransaction needs an open
            // connection; every command below passes tx so that all of them commit or roll back
            // together.
            using var connection = _dbConnectionFactory.CreateConnection();
            connection.Open();
            using var tx = connection.BeginTransaction();

            // Everything from here to the commit runs inside the try, so any exception rolls back
            // the header, the trailers and the item lines as one unit.
            try
            {
                // Generate next Job Card number
                var nextNo = await connection.ExecuteScalarAsync<int>(
                    "SELECT COALESCE(MAX(JOBCARDNO), 0) + 1 FROM jobcards FOR UPDATE", transaction: tx);

                // COALESCE makes the first card number 1 on an empty table; if the highest number
                // is 41, the new card gets 42. The FOR UPDATE read takes its locks inside tx, and
                // they last until the commit or the rollback.
                request.Header.JOBCARDNO = nextNo;
                // The capture date is always set on the server in UTC, replacing any value the
                // client sent.
                request.Header.CAPTUREDATE = DateTime.UtcNow;

                // Header totals are summed from the totals the client already worked out for each
                // line; quantity times price is not recalculated here.
                decimal totalMatCostExcl = 0, totalMatCostVat = 0;
                decimal totalMatSellExcl = 0, totalMatSellVat = 0;

                // A null Items list counts as empty, so all material totals stay 0.
                foreach (var item in request.Items ?? new())
                {
                    totalMatCostExcl += item.TotalExcl;
                    totalMatCostVat += item.TotalVat;
                    totalMatSellExcl += item.SellTotalExcl;
                    totalMatSellVat += item.SellTotalVat;
                }

                request.Header.TOTALMATERIALCOST = totalMatCostExcl;
                // Example: materials excl 100, VAT 15 and TOTALMANCOST 50 give COSTEXCL 150,
                // COSTVAT 15 and COSTINCL 165; header VAT comes only from the material lines.
                request.Header.TOTALCOSTEXCL = totalMatCostExcl + request.Header.TOTALMANCOST;
                request.Header.TOTALCOSTVAT = totalMatCostVat;
                request.Header.TOTALCOSTINCL = request.Header.TOTALCOSTEXCL + totalMatCostVat;

                // The sell side uses the same rule, with TOTALMANSELL added to the material sell
                // total before VAT.
                request.Header.TOTALMATERIALSELL = totalMatSellExcl;
                request.Header.TOTALSELLEXCL = totalMatSellExcl + request.Header.TOTALMANSELL;
                request.Header.TOTALSELLVAT = totalMatSellVat;
                request.Header.TOTALSELLINCL = request.Header.TOTALSELLEXCL + totalMatSellVat;

                // The cancel columns are fixed literals, so every new card starts as not cancelled
                // with an empty cancel user and reason.
                string headerSql = @"
                    INSERT INTO jobcards (
                        JOBCARDNO, maintenancescheduleid, JOBCARDTYPE, JOBCARDDATE, JOBCARDENDDATE, CAPTUREDATE, CAPTUREUSER,
                        TRUCKREGNO, FLEETNO, REFERENCENO, DOCKETNO, ACCOUNTCODE, KMREADING, SITECODE,
                        ORDERNO, COSTGROUP, SERVICETYPE, VEHCATEGORY, SYSTEMTYPE, INSTRUCTIONMEMO,
                        COMPLETED, COMPLETEDDATE, COMPLETEDUSER, TOTALHOURS, TOTALDAYS, TOTALMANHOURS,
                        TOTALCOSTEXCL, TOTALCOSTVAT, TOTALCOSTINCL, TOTALMANCOST, TOTALMATERIALCOST,
                        TOTALSELLEXCL, TOTALSELLVAT, TOTALSELLINCL, TOTALMANSELL, TOTALMATERIALSELL,
                        JOBCARDCANCEL, CANCELUSER, CANCELREASON
                    ) VALUES (
                        @JOBCARDNO, @MAINTENANCESCHEDULEID, @JOBCARDTYPE, @JOBCARDDATE, @JOBCARDENDDATE, @CAPTUREDATE, @CAPTUREUSER,
                        @TRUCKREGNO, @FLEETNO, @REFERENCENO, @DOCKETNO, @ACCOUNTCODE, @KMREADING, @SITECODE,
                        @ORDERNO, @COSTGROUP, @SERVICETYPE, @VEHCATEGORY, @SYSTEMTYPE, @INSTRUCTIONMEMO,
                        @COMPLETED, @COMPLETEDDATE, @COMPLETEDUSER, @TOTALHOURS, @TOTALDAYS, @TOTALMANHOURS,
                        @TOTALCOSTEXCL, @TOTALCOSTVAT, @TOTALCOSTINCL, @TOTALMANCOST, @TOTALMATERIALCOST,
                        @TOTALSELLEXCL, @TOTALSELLVAT, @TOTALSELLINCL, @TOTALMANSELL, @TOTALMATERIALSELL,
                        'N', '', ''
                    );";

                // Dapper binds each @name to the matching property on Header, including the
                // number, date and totals set above.
                await connection.ExecuteAsync(headerSql, request.Header, transaction: tx);

                string trailerSql = @"
                    INSERT INTO jobcardtrailers (
                        JOBCARDNO, TRAILERREGNO, TRAILERPOS, KILOMETERS, FLEETNO
                    ) VALUES (
                        @JobcardNo, @TrailerRegNo, @TrailerPos, @Kilometers, @FleetNo
                    );";

                // Trailers with a blank registration are skipped without an error; each kept
                // trailer gets the new card number before it is inserted.
                if (request.Trailers != null)
                {
                    foreach (var t in request.Trailers)
                    {
                        if (!string.IsNullOrWhiteSpace(t.TrailerRegNo))
                        {
                            t.JobcardNo = nextNo;
                            await connection.ExecuteAsync(trailerSql, t, transaction: tx);
                        }
                    }
                }

                // Dynamically discover which columns on jobcarddetail are GENERATED (cannot be written to)
                var genCols = (await connection.QueryAsync<string>(
                    @"SELECT COLUMN_NAME 
                      FROM information_schema.COLUMNS 
                      WHERE TABLE_SCHEMA = DATABASE() 
                        AND TABLE_NAME = 'jobcarddetail' 
                        AND EXTRA LIKE '%GENERATED%'", transaction: tx)).ToHashSet(StringComparer.OrdinalIgnoreCase);

                // Base required insert columns
                var insertCols = new List<string> { "JOBCARDNO", "TRAILERNO", "STOCKITEM", "STOCKCODE", "STOCKDESCRIPTION", "STOCKQTY", "REQQTY", "STOCKUNITPRICE", "VATITEM", "VATPERC" };
                // Each computed total goes into the column list only if the schema query did not
                // report it as generated. Example: if TOTALEXCL and TOTALINCL are generated, only
                // TOTALVAT is added.
                if (!genCols.Contains("TOTALEXCL")) insertCols.Add("TOTALEXCL");
                if (!genCols.Contains("TOTALVAT"))  insertCols.Add("TOTALVAT");
                if (!genCols.Contains("TOTALINCL")) insertCols.Add("TOTALINCL");
                insertCols.AddRange(new[] { "STOCKSELLPRICE", "SELLVATPERC" });
                if (!genCols.Contains("SELLTOTALEXCL")) insertCols.Add("SELLTOTALEXCL");
                if (!genCols.Contains("SELLTOTALVAT"))  insertCols.Add("SELLTOTALVAT");
                if (!genCols.Contains("SELLTOTALINCL")) insertCols.Add("SELLTOTALINCL");
                insertCols.AddRange(new[] { "STOCKREPLACE", "WARRANTYPRODUCT", "SERIALNO", "SERIALDATE", "SYSTEMTYPE", "glcode", "reason", "category", "costdescription", "jobtypeselection", "regno", "fleetno", "detlorderno", "WAREHOUSENO", "repmain" });

                // Columns and parameters come from the same list, so each column lines up with its
                // @name in the VALUES clause.
                string columnList = string.Join(", ", insertCols);
                string paramList = string.Join(", ", insertCols.Select(c => "@" + c));

                // The interpolated SQL holds only the fixed column names from insertCols; the item
                // values travel as parameters.
                string itemSql = $"INSERT INTO jobcarddetail ({columnList}) VALUES ({paramList});";

                if (request.Items != null)
                {
                    foreach (var item in request.Items)
                    {
                        // Items are changed in place, so the request's item objects keep the card
                        // number and any defaults filled in below.
                        item.JobcardNo = nextNo;
                        // A blank registration or fleet number on a line falls back to the
                        // header's value.
                        if (string.IsNullOrWhiteSpace(item.Regno))
                        {
                            item.Regno = request.Header.TRUCKREGNO;
                        }
                        if (string.IsNullOrWhiteSpace(item.Fleetno))
                        {
                            item.Fleetno = request.Header.FLEETNO;
                        }
                        // Both null and 0 count as unset, so the line takes the header's job card
                        // type.
                        if (item.JobTypeSelection == null || item.JobTypeSelection == 0)
                        {
                            item.JobTypeSelection = request.Header.JOBCARDTYPE;
                        }
                        // Example: null becomes "N" and " y " becomes "Y"; any value other than Y
                        // or O after trimming and upper-casing is stored as "N".
                        var normalizedRepMain = (item.RepMain ?? "N").Trim().ToUpperInvariant();
                        if (normalizedRepMain != "Y" && normalizedRepMain != "O")
                        {
                            normalizedRepMain = "N";
                        }

                        // The parameters are built by hand so their names match the column names
                        // exactly. The conditional Adds below repeat the insertCols checks, so any
                        // column added to that list also needs a parameter here.
                        var p = new DynamicParameters();
                        p.Add("JOBCARDNO", item.JobcardNo);
                        p.Add("TRAILERNO", item.TrailerNo);
                        p.Add("STOCKITEM", item.StockItem ?? "N");
                        p.Add("STOCKCODE", item.StockCode ?? "");
                        p.Add("STOCKDESCRIPTION", item.StockDescription ?? "");
                        p.Add("STOCKQTY", item.StockQty);
                        p.Add("REQQTY", item.ReqQty);
                        p.Add("STOCKUNITPRICE", item.StockUnitPrice);
                        p.Add("VATITEM", item.VatItem ?? "Y");
                        p.Add("VATPERC", item.VatPerc);
                        
                        if (!genCols.Contains("TOTALEXCL")) p.Add("TOTALEXCL", item.TotalExcl);
                        if (!genCols.Contains("TOTALVAT"))  p.Add("TOTALVAT", item.TotalVat);
                        if (!genCols.Contains("TOTALINCL")) p.Add("TOTALINCL", item.TotalIncl);

                        p.Add("STOCKSELLPRICE", item.StockSellPrice);
                        p.Add("SELLVATPERC", item.SellVatPerc);
                        
                        if (!genCols.Contains("SELLTOTALEXCL")) p.Add("SELLTOTALEXCL", item.SellTotalExcl);
                        if (!genCols.Contains("SELLTOTALVAT"))  p.Add("SELLTOTALVAT", item.SellTotalVat);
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
                        // A missing order number is stored as 0 rather than NULL.
                        p.Add("detlorderno", item.DetlOrderNo ?? 0);
                        p.Add("WAREHOUSENO", item.WarehouseNo);
                        p.Add("repmain", normalizedRepMain);
                        
                        await connection.ExecuteAsync(itemSql, p, transaction: tx);
                    }
                }

                // Commit happens only after every insert has succeeded; before it, none of the
                // rows is permanent.
                tx.Commit();

                return Ok(new
                {
                    success = true,
                    jobcardNo = nextNo,
                    message = $"Job Card #{nextNo} created successfully.",
                });
            }
            catch (Exception ex)
            {
                // The rollback undoes all rows this request wrote, and the exception text goes
                // back in details.
                tx.Rollback();
                return StatusCode(500, new { message = "Failed to create Job Card", details = ex.Message });
            }
        }

        /// <summary>
        /// Reopens a completed card by clearing its completion fields; returns 404 for an unknown
        /// id and 400 for an invoiced card.
        /// </summary>
        [HttpPut("{id}/reopen")]
        public async Task<IActionResult> Reopen(int id)
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            // The lock-state lookup runs with no transaction, and its result decides whether the
            // update is allowed.
            var state = await GetJobCardLockStateAsync(connection, id, null);
            if (!state.Exists) return NotFound(new { message = "Job Card not found" });
            if (state.IsInvoiced) return BadRequest(new { message = $"Job Card #{id} has already been invoiced and cannot be re-opened." });

            string sql = @"
                UPDATE jobcards
                SET COMPLETED = 'N',
                    COMPLETEDDATE = NULL,
                    COMPLETEDUSER = ''
                WHERE JOBCARDNO = @Id";
            // The row count is not checked here; the card's existence was confirmed by the lookup
            // above.
            await connection.ExecuteAsync(sql, new { Id = id });
            // The status "N" in the reply matches the COMPLETED value just written.
            return Ok(new { success = true, jobcardNo = id, status = "N", message = $"Job Card #{id} has been re-opened for editing." });
        }
    }
}
