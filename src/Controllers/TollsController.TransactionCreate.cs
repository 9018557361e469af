/*
 * Handles a toll transaction POST by filling missing fleet and vehicle fields from truckinfo,
 * resolving a merchant number by name from tollmerchant, deriving missing money amounts at a 15
 * percent rate, and then inserting one tolltrans row and returning its generated id. Request
 * values are kept when present, and the lookups only fill fields that are blank or zero. All
 * queries share one connection created per call. Any exception becomes a 500 response that carries
 * the exception message.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class TollsController : ControllerBase
{
    // POST /api/tolls and POST /api/tolls/transaction
    // Inserts a row into tolltrans, looking up fleet details from truckinfo.
    // Also resolves merchantno from tollmerchant if not provided but merchantname is.
    [HttpPost]
    [HttpPost("transaction")]
    public async Task<IActionResult> CreateTransaction([FromBody] CreateTollTransactionRequest request)
    {
        // A null body returns 400 before any database connection is opened.
        if (request == null) return BadRequest(new { error = "Transaction payload is required." });

        try
        {
            using var conn = _dbConnectionFactory.CreateConnection();

            string fleetNo = request.FleetNo;
            string subCode = request.SubCode;
            string cardNumber = request.CardNumber;
            // Missing numeric codes default to 0, and the truckinfo fallback below treats 0 as
            // "not supplied", so an explicit 0 from the client can still be replaced by the
            // truck's value.
            int siteCode = request.SiteCode ?? 0;
            int vehTypes = request.VehTypes ?? 0;
            int vehGroup = request.VehGroup ?? 0;
            int costGroup = request.CostGroup ?? 0;

            // Fallback: lookup fleet details from truckinfo via regno / registrationo if fleetNo/subCode/cardNumber not supplied
            if (!string.IsNullOrWhiteSpace(request.RegNo))
            {
                // This runs whenever RegNo is present, even if every fleet field was already
                // supplied, and only the first matching row is used. The trimmed registration is
                // matched here, but the untrimmed RegNo is what gets inserted.
                var truck = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT FLEETNO, CRNUMBER, CARDNUMBER, SITECODE, CATEGORY, VEHGROUP, COSTGROUP 
                        FROM truckinfo 
                        WHERE REGISTRATIONO = @RegNo 
                        LIMIT 1;", new { RegNo = request.RegNo.Trim() });

                if (truck != null)
                {
                    if (string.IsNullOrWhiteSpace(fleetNo)) fleetNo = truck.FLEETNO;
                    if (string.IsNullOrWhiteSpace(subCode)) subCode = truck.CRNUMBER;
                    if (string.IsNullOrWhiteSpace(cardNumber)) cardNumber = truck.CARDNUMBER;
                    // A null truck column leaves the 0 default in place; otherwise the column
                    // value is converted to int.
                    if (siteCode == 0 && truck.SITECODE != null) siteCode = Convert.ToInt32(truck.SITECODE);
                    if (vehTypes == 0 && truck.CATEGORY != null) vehTypes = Convert.ToInt32(truck.CATEGORY);
                    if (vehGroup == 0 && truck.VEHGROUP != null) vehGroup = Convert.ToInt32(truck.VEHGROUP);
                    if (costGroup == 0 && truck.COSTGROUP != null) costGroup = Convert.ToInt32(truck.COSTGROUP);
                }
            }

            // Auto-lookup merchant number from tollmerchant if merchantName supplied but merchantNo missing
            var merchantNo = request.MerchantNo;
            if (string.IsNullOrWhiteSpace(merchantNo) && !string.IsNullOrWhiteSpace(request.MerchantName))
            {
                var merchant = await conn.QueryFirstOrDefaultAsync<TollMerchant>(@"
                        SELECT merchantno as MerchantNo, merchantname as MerchantName 
                        FROM tollmerchant 
                        WHERE merchantname = @Name 
                        LIMIT 1;", new { Name = request.MerchantName.Trim() });

                // If no merchant name matches, merchantNo stays null and is stored as an empty
                // string in the insert.
                if (merchant != null) merchantNo = merchant.MerchantNo;
            }

            TimeSpan? parsedTime = null;
            // A time such as "14:30" parses to 14 hours 30 minutes; a blank or unparseable value
            // is stored as null rather than rejecting the request.
            if (!string.IsNullOrWhiteSpace(request.TranTime) && TimeSpan.TryParse(request.TranTime, out var ts))
            {
                parsedTime = ts;
            }

            // Financial calculations
            decimal totalExcl = request.TotalExcl;
            decimal totalVat = request.TotalVat;
            decimal totalIncl = request.TotalIncl;

            // For example, totalIncl 115.00 with the other two at 0 gives totalExcl 100.00 and
            // totalVat 15.00. VAT is taken as the remainder, so excl plus VAT always equals incl.
            // In the second branch, totalExcl 100.00 gives VAT 15.00 and incl 115.00. Any other
            // combination, such as all three supplied, passes through unchanged.
            if (totalIncl > 0 && totalExcl == 0 && totalVat == 0)
            {
                // Derive from totalIncl
                totalExcl = Math.Round(totalIncl / 1.15m, 2);
                totalVat = Math.Round(totalIncl - totalExcl, 2);
            }
            else if (totalExcl > 0 && totalIncl == 0)
            {
                // Derive from totalExcl
                totalVat = Math.Round(totalExcl * 0.15m, 2);
                totalIncl = totalExcl + totalVat;
            }

            // The same three totals fill the TOTAL, TRANS, CINV and SINV column groups. INVOICED,
            // CINVOICED and SINVOICED are fixed to 'N' and COMPLETED to 'Y'. LAST_INSERT_ID runs
            // in the same batch on the same connection, so it returns this row's auto-increment
            // id.
            const string insertSql = @"
                    INSERT INTO tolltrans (
                        REGNO, SUBCODE, TRANDATE, TRANTIME, INVOICED, CARDNUMBER, CRNUMBER,
                        PROCESSDATE, BATCHNO, VOUCHER, MERCHANTNO, MERCHANTNAME, TOLLLANE,
                        CLASS, CLASSDESCRIPTION, TOTALINCL, TOTALEXCL, TOTALVAT,
                        TRANSINCL, TRANSEXCL, TRANSVAT, CANCELORDER, CANCELBY,
                        CINVOICED, SINVOICED, FLEETNO, COSTGROUP, VEHGROUP, SITECODE,
                        VEHTYPES, COMPLETED, CINVTOTALEXCL, SINVTOTALEXCL, CINVVAT, SINVVAT,
                        CINVTOTALINCL, SINVTOTALINCL
                    ) VALUES (
                        @RegNo, @SubCode, @TranDate, @TranTime, 'N', @CardNumber, @CrNumber,
                        @ProcessDate, @BatchNo, @Voucher, @MerchantNo, @MerchantName, @TollLane,
                        @Class, @ClassDescription, @TotalIncl, @TotalExcl, @TotalVat,
                        @TotalIncl, @TotalExcl, @TotalVat, @CancelOrder, @CancelBy,
                        'N', 'N', @FleetNo, @CostGroup, @VehGroup, @SiteCode,
                        @VehTypes, 'Y', @TotalExcl, @TotalExcl, @TotalVat, @TotalVat,
                        @TotalIncl, @TotalIncl
                    );
                    SELECT LAST_INSERT_ID();";

            // CrNumber falls back to the resolved subCode, which may have come from the truck's
            // CRNUMBER. Class defaults to "Class 4", CancelOrder to "N", and both dates default to
            // today.
            var id = await conn.ExecuteScalarAsync<int>(insertSql, new
            {
                RegNo = Truncate(request.RegNo, 15),
                SubCode = Truncate(subCode, 15),
                TranDate = request.TranDate ?? DateTime.Today,
                TranTime = parsedTime,
                CardNumber = Truncate(cardNumber, 16),
                CrNumber = Truncate(request.CrNumber ?? subCode, 15),
                ProcessDate = request.ProcessDate ?? DateTime.Today,
                BatchNo = Truncate(request.BatchNo ?? "", 15),
                Voucher = Truncate(request.Voucher ?? "", 15),
                MerchantNo = Truncate(merchantNo ?? "", 15),
                MerchantName = Truncate(request.MerchantName ?? "", 30),
                TollLane = Truncate(request.TollLane ?? "", 15),
                Class = Truncate(request.Class ?? "Class 4", 10),
                ClassDescription = Truncate(request.ClassDescription ?? "", 30),
                TotalIncl = totalIncl,
                TotalExcl = totalExcl,
                TotalVat = totalVat,
                CancelOrder = Truncate(request.CancelOrder ?? "N", 1),
                CancelBy = Truncate(request.CancelBy ?? "", 15),
                FleetNo = Truncate(fleetNo, 15),
                CostGroup = costGroup,
                VehGroup = vehGroup,
                SiteCode = siteCode,
                VehTypes = vehTypes
            });

            // The new id is returned both inside the message text and as a separate field.
            return Ok(new { message = $"Toll transaction #{id} created successfully.", id });
        }
        catch (Exception ex)
        {
            // The exception's own message is passed to the client in the details field.
            return StatusCode(500, new { error = "Failed to create toll transaction", details = ex.Message });
        }
    }
}
