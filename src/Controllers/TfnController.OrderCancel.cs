/*
 * Cancels a diesel order by finding its dieseltrans row through any of three order identifiers and
 * resolving TFN API credentials from the order's depot supplier and sub code. It then asks the TFN
 * service to delete the order and marks the local row cancelled. Once credentials are present, the
 * local void happens whatever the remote result, and a failed remote delete is returned as a
 * warning.
 */
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using Dapper;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class TfnController : ControllerBase
    {
        /// <summary>
        /// The route value may match ODERNO, tfnorderno or CRE_INVNO, and there is no ORDER BY, so
        /// if several rows match, the database decides which one is used.
        /// </summary>
        [HttpPost("cancel/{orderNo}")]
        public async Task<IActionResult> CancelOrder(string orderNo)
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            
            // Fetch the diesel order using the raw orderNo
            var row = await connection.QueryFirstOrDefaultAsync(@"
                SELECT * FROM dieseltrans 
                WHERE ODERNO = @OrderNo 
                   OR tfnorderno = @OrderNo 
                   OR CRE_INVNO = @OrderNo 
                LIMIT 1", new { OrderNo = orderNo });

            if (row == null)
                return NotFound(new { message = $"Order '{orderNo}' not found in dieseltrans." });

            // The local UPDATE keys on ODERNO even when the request matched another column, so
            // this must convert to an int; a non-numeric value throws here.
            int targetOrderNo = Convert.ToInt32(row.ODERNO);
            // Prefers a non-blank tfnorderno; CRE_INVNO is used only when it starts with "ORD/", otherwise
            // this becomes empty and falls back to the local order number below.
            string? tfnOrderNo = Convert.ToString(!string.IsNullOrWhiteSpace(Convert.ToString(row.tfnorderno)) ? row.tfnorderno : (row.CRE_INVNO != null && row.CRE_INVNO.ToString().StartsWith("ORD/") ? row.CRE_INVNO : "")).Trim();
            
            // Determine Supplier using DEPOTCODE
            dynamic? depot = await connection.QueryFirstOrDefaultAsync(@"SELECT * FROM diesel_depots WHERE DEPOTCODE = @DepotCode", new { DepotCode = row.DEPOTCODE });
            // Exceptions from the backup query are swallowed, so depot can stay null, which leaves
            // tfnSupplier null.
            if (depot == null)
            {
                // Backup from dieseldepot if not found in diesel_depots
                try { depot = await connection.QueryFirstOrDefaultAsync(@"SELECT * FROM dieseldepot WHERE DEPOTCODE = @DepotCode", new { DepotCode = row.DEPOTCODE }); } catch { }
            }
            
            // The first non-null of the three supplier columns is used; if all are null, the
            // result is an empty string.
            string? tfnSupplier = depot != null ? Convert.ToString(depot.tfnsuppliercode ?? depot.tfnsupplier ?? depot.TFNSUPPLIER ?? "").Trim() : null;
            string? subCode = row != null ? Convert.ToString(row.SUBCODE ?? "").Trim() : null;

            var tfnCreds = await ResolveTfnApiCredentialsAsync(connection, tfnSupplier, subCode);
            
            string username = tfnCreds.Username;
            string password = tfnCreds.Password;
            string customerNumber = tfnCreds.CustomerNumber;
            // An unset environment defaults to LIVE.
            string env = !string.IsNullOrWhiteSpace(tfnCreds.Environment) ? tfnCreds.Environment! : "LIVE";

            // Missing credentials stop the request before any remote call or local change.
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
            {
                return BadRequest(new { message = "TFN API credentials are not configured in Supplier API Access (for supplier '" + tfnSupplier + "') or in API Servers (apino = 1)." });
            }
            
            if (string.IsNullOrWhiteSpace(customerNumber)) customerNumber = "TFN";

            // Example: a row with a blank tfnorderno, CRE_INVNO "INV123" and ODERNO 4512 sends
            // "4512" to TFN.
            if (string.IsNullOrWhiteSpace(tfnOrderNo))
            {
                tfnOrderNo = targetOrderNo.ToString();
            }

            var deleteResult = await _tfnService.DeleteOrderAsync(env, username, password, customerNumber, tfnOrderNo);

            // The date and time are both taken in UTC, and tfnpushed 'C' flags the row as
            // cancelled.
            await connection.ExecuteAsync(@"
                UPDATE dieseltrans 
                SET CANCELORDER = 'Y', 
                    CANCELBY = 'TFN_API', 
                    CANCELDATE = @Now, 
                    CANCELTIME = @Time, 
                    tfnpushed = 'C' 
                WHERE ODERNO = @OrderNo", new { OrderNo = targetOrderNo, Now = DateTime.UtcNow.Date, Time = DateTime.UtcNow.ToString("HH:mm:ss") });

            if (deleteResult.Success)
            {
                return Ok(new { success = true, orderNo = targetOrderNo, tfnOrderNo = tfnOrderNo, message = $"TFN Order #{tfnOrderNo} cancelled successfully on TFN and locally voided." });
            }
            else
            {
                // The response still reports success because the local void has already been
                // written.
                return Ok(new { success = true, orderNo = targetOrderNo, tfnOrderNo = tfnOrderNo, tfnCancelWarning = deleteResult.Message, message = $"Order #{targetOrderNo} voided locally, but TFN cancellation reported: {deleteResult.Message}" });
            }
        }
    }
}
