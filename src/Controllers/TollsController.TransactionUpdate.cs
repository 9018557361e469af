/*
 * Handles the PUT request that overwrites one toll transaction row in tolltrans. It first confirms
 * the row exists by ORDERNO, then normalizes the incoming time and money totals before writing
 * every business column in a single UPDATE. When only one of the inclusive or exclusive totals is
 * supplied, the missing amounts are derived at a fixed 15% VAT rate. The invoiced flags are merged
 * with COALESCE, while the remaining columns are replaced with the request's values or their
 * defaults.
 */
using Talnomex.Dashboard.Backend.Models;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using Dapper;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class TollsController : ControllerBase
{
    /// PUT api/tolls/{orderNo} - Updates a toll transaction (business fields only).
    [HttpPut("{orderNo}")]
    public async Task<IActionResult> Update(int orderNo, [FromBody] UpdateTollTransactionRequest request)
    {
        // A missing or unreadable body binds to null, so this is rejected before a connection is
        // opened.
        if (request == null)
            return BadRequest(new { error = "Update payload is required." });

        // Any exception from the connection, the lookup or the update is turned into a 500
        // response by the catch below.
        try
        {
            // The using declaration disposes the connection when the method returns, on every
            // return path inside the try.
            using var connection = _dbConnectionFactory.CreateConnection();

            // This lookup only establishes that the row exists, so a missing ORDERNO produces a
            // 404 instead of an UPDATE that changes nothing.
            var existing = await connection.QueryFirstOrDefaultAsync(@"
                    SELECT ORDERNO, CINVOICED, SINVOICED 
                    FROM tolltrans 
                    WHERE ORDERNO = @OrderNo;",
                new { OrderNo = orderNo });

            if (existing == null)
                return NotFound(new { error = $"Toll transaction #{orderNo} not found." });

            // Parse TRANTIME string to TimeSpan (legacy format HH:mm:ss)
            TimeSpan? tranTime = null;
            // If TranTime is blank or fails TimeSpan.TryParse, tranTime stays null and TRANTIME is
            // written as NULL, replacing any stored time.
            if (!string.IsNullOrWhiteSpace(request.TranTime) && TimeSpan.TryParse(request.TranTime, out var ts))
                tranTime = ts;

            // Derive missing totals if only TotalIncl is provided (or ensure consistency)
            var totalExcl = request.TotalExcl;
            var totalVat = request.TotalVat;
            var totalIncl = request.TotalIncl;
            // Derivation runs in only two cases. For example, TotalIncl 115.00 with both other
            // totals at 0 gives 100.00 exclusive and 15.00 VAT. TotalIncl 10.00 gives 10/1.15 =
            // 8.6956…, rounded to 8.70, and VAT 1.30. In every other combination, the three values
            // are stored exactly as sent.
            if (totalIncl > 0m && totalExcl == 0m && totalVat == 0m)
            {
                // Math.Round with two places uses banker's rounding, so exact midpoints go to the
                // even cent.
                totalExcl = Math.Round(totalIncl / 1.15m, 2);
                // VAT is taken as the remainder, so exclusive plus VAT always equals the supplied
                // inclusive total.
                totalVat = Math.Round(totalIncl - totalExcl, 2);
            }
            else if (totalExcl > 0m && totalIncl == 0m)
            {
                // For example, TotalExcl 100.00 with TotalIncl 0 gives VAT 15.00 and an inclusive
                // total of 115.00. A VAT value sent in the request is overwritten in this case.
                totalVat = Math.Round(totalExcl * 0.15m, 2);
                totalIncl = totalExcl + totalVat;
            }

            // The TRANS* columns receive the same three totals as the TOTAL* columns. CINVOICED
            // and SINVOICED keep their stored values whenever the bound parameter is NULL.
            const string updateQuery = @"
                    UPDATE tolltrans SET
                        REGNO = @RegNo,
                        FLEETNO = @FleetNo,
                        SUBCODE = @SubCode,
                        CRNUMBER = @CrNumber,
                        TRANDATE = @TranDate,
                        TRANTIME = @TranTime,
                        CARDNUMBER = @CardNumber,
                        PROCESSDATE = @ProcessDate,
                        BATCHNO = @BatchNo,
                        VOUCHER = @Voucher,
                        MERCHANTNO = @MerchantNo,
                        MERCHANTNAME = @MerchantName,
                        TOLLLANE = @TollLane,
                        CLASS = @Class,
                        CLASSDESCRIPTION = @ClassDescription,
                        TOTALINCL = @TotalIncl,
                        TOTALEXCL = @TotalExcl,
                        TOTALVAT = @TotalVat,
                        TRANSINCL = @TotalIncl,
                        TRANSEXCL = @TotalExcl,
                        TRANSVAT = @TotalVat,
                        CANCELORDER = @CancelOrder,
                        CANCELBY = @CancelBy,
                        CINVOICED = COALESCE(@CInvoiced, CINVOICED),
                        CINVNO = @CInvNo,
                        CINVDATE = @CInvDate,
                        CINVTOTALEXCL = @CInvTotalExcl,
                        CINVVAT = @CInvVat,
                        CINVTOTALINCL = @CInvTotalIncl,
                        CINVPERIOD = @CInvPeriod,
                        CINVOICEDBY = @CInvoicedBy,
                        CRE_CODE = @CreCode,
                        SINVOICED = COALESCE(@SInvoiced, SINVOICED),
                        SINVNO = @SInvNo,
                        SINVDATE = @SInvDate,
                        SINVTOTALEXCL = @SInvTotalExcl,
                        SINVVAT = @SInvVat,
                        SINVTOTALINCL = @SInvTotalIncl,
                        SINVPERIOD = @SInvPeriod,
                        SINVOICEDBY = @SInvoicedBy,
                        SITECODE = @SiteCode,
                        VEHTYPES = @VehTypes,
                        VEHGROUP = @VehGroup,
                        COSTGROUP = @CostGroup
                    WHERE ORDERNO = @OrderNo;";

            // Strings pass through Truncate with the per-field length. Several fields fall back to
            // defaults: Class to "Class 4", CancelOrder to "N", CrNumber to SubCode, some text
            // fields to empty, and the numeric codes to 0.
            await connection.ExecuteAsync(updateQuery, new
            {
                OrderNo = orderNo,
                RegNo = Truncate(request.RegNo, 15),
                FleetNo = Truncate(request.FleetNo, 15),
                SubCode = Truncate(request.SubCode, 15),
                CrNumber = Truncate(request.CrNumber ?? request.SubCode, 15),
                TranDate = request.TranDate,
                TranTime = tranTime,
                CardNumber = Truncate(request.CardNumber, 16),
                ProcessDate = request.ProcessDate,
                BatchNo = Truncate(request.BatchNo ?? "", 15),
                Voucher = Truncate(request.Voucher ?? "", 15),
                MerchantNo = Truncate(request.MerchantNo ?? "", 15),
                MerchantName = Truncate(request.MerchantName ?? "", 30),
                TollLane = Truncate(request.TollLane ?? "", 15),
                Class = Truncate(request.Class ?? "Class 4", 10),
                ClassDescription = Truncate(request.ClassDescription ?? "", 30),
                TotalIncl = totalIncl,
                TotalExcl = totalExcl,
                TotalVat = totalVat,
                CancelOrder = Truncate(request.CancelOrder ?? "N", 1),
                CancelBy = Truncate(request.CancelBy ?? "", 15),
                CInvoiced = Truncate(request.CInvoiced, 10),
                CInvNo = Truncate(request.CInvNo, 15),
                CInvDate = request.CInvDate,
                CInvTotalExcl = request.CInvTotalExcl,
                CInvVat = request.CInvVat,
                CInvTotalIncl = request.CInvTotalIncl,
                CInvPeriod = request.CInvPeriod,
                CInvoicedBy = Truncate(request.CInvoicedBy, 15),
                CreCode = Truncate(request.CreCode, 15),
                SInvoiced = Truncate(request.SInvoiced, 10),
                SInvNo = Truncate(request.SInvNo, 15),
                SInvDate = request.SInvDate,
                SInvTotalExcl = request.SInvTotalExcl,
                SInvVat = request.SInvVat,
                SInvTotalIncl = request.SInvTotalIncl,
                SInvPeriod = request.SInvPeriod,
                SInvoicedBy = Truncate(request.SInvoicedBy, 15),
                SiteCode = request.SiteCode ?? 0,
                VehTypes = request.VehTypes ?? 0,
                VehGroup = request.VehGroup ?? 0,
                CostGroup = request.CostGroup ?? 0
            });

            // Success is reported without checking how many rows the UPDATE affected.
            return Ok(new { message = $"Toll transaction #{orderNo} updated successfully." });
        }
        catch (Exception ex)
        {
            // The exception message is returned to the caller in the details field.
            return StatusCode(500, new { error = $"Failed to update toll transaction #{orderNo}", details = ex.Message });
        }
    }
}
