/*
 * Serves the read, create, update and cancel endpoints for diesel order rows in the dieseltrans
 * table, and each action opens its own connection from the shared factory field. GetLastOdo
 * returns the newest positive odometer or blower-hours reading for a registration, kept separate
 * by asset type. Create and Update share the same price check, amount derivation, fuelfulltype
 * normalisation and length rules before writing, and Create allocates the next order number while
 * holding a named MySQL lock. Update and Delete both refuse rows already invoiced on the supplier
 * or subcontractor side, and Delete only marks the row cancelled. After a successful update,
 * Update can also raise the truck's stored kilometres.
 */
using Microsoft.AspNetCore.Mvc;
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class DieselController : ControllerBase
{
    /// <summary>
    /// Always answers 200 with { lastOdo }, and lastOdo is 0 when nothing is found, so callers can
    /// treat 0 as "no previous reading".
    /// </summary>
    [HttpGet("last-odo")]
    public async Task<IActionResult> GetLastOdo([FromQuery] string regNo, [FromQuery] string assetType = "TRUCK")
    {
        // A blank or missing registration short-circuits to 0 without touching the database.
        if (string.IsNullOrWhiteSpace(regNo)) return Ok(new { lastOdo = 0 });

        using var connection = _dbConnectionFactory.CreateConnection();
        
        // Only TRAILER_BLOWER, ignoring case and surrounding spaces, picks the blower query; any
        // other assetType, including null, uses the truck query, which also matches rows whose
        // asset_type is null.
        var isBlower = string.Equals(assetType?.Trim(), "TRAILER_BLOWER", StringComparison.OrdinalIgnoreCase);
        // Cancelled rows and zero readings are skipped, and ordering by date, then time, then
        // order number picks the newest row, with ODERNO breaking ties between orders at the same
        // date and time.
        var sql = isBlower
            ? @"SELECT ODOREADING 
                    FROM dieseltrans 
                    WHERE HORSEREGNO = @RegNo 
                      AND asset_type = 'TRAILER_BLOWER' 
                      AND CANCELORDER != 'Y' 
                      AND ODOREADING > 0 
                    ORDER BY ORDERDATE DESC, ORDERTIME DESC, ODERNO DESC 
                    LIMIT 1"
            : @"SELECT ODOREADING 
                    FROM dieseltrans 
                    WHERE HORSEREGNO = @RegNo 
                      AND (asset_type IS NULL OR asset_type = 'TRUCK')
                      AND CANCELORDER != 'Y' 
                      AND ODOREADING > 0 
                    ORDER BY ORDERDATE DESC, ORDERTIME DESC, ODERNO DESC 
                    LIMIT 1";
        
        // QueryFirstOrDefaultAsync<int> gives 0 when no row matches, which is what triggers the
        // blower fallback below.
        int lastOdo = await connection.QueryFirstOrDefaultAsync<int>(sql, new { RegNo = regNo.Trim() });

        // Blower: if no diesel transactions, use blower_current_hours from trailerainfo (initial reading)
        if (isBlower && lastOdo == 0)
        {
            // Unlike the dieseltrans lookup, this match ignores case and padding on both sides;
            // any exception here is swallowed, leaving lastOdo at 0 while the response still
            // succeeds.
            try
            {
                lastOdo = await connection.QueryFirstOrDefaultAsync<int>(
                    "SELECT COALESCE(blower_current_hours, 0) FROM trailerainfo WHERE UPPER(TRIM(REGISTRATIONNO)) = UPPER(TRIM(@RegNo)) LIMIT 1",
                    new { RegNo = regNo.Trim() });
            }
            catch { }
        }

        return Ok(new { lastOdo });
    }

    /// <summary>
    /// Steps run in a fixed order: price check, amount derivation, fuelfulltype normalisation,
    /// length checks, then the locked insert; every failure answers 400 with a message.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> Create([FromBody] DieselTrans item)
    {
        using var connection = _dbConnectionFactory.CreateConnection();

        // A zero or negative price is rejected before any other field is looked at.
        if (item.DEPOTPRICE <= 0)
        {
             return BadRequest(new { message = "Cannot save an order with a 0.00 price. A valid Price Per Litre is required." });
        }

        // Example: ORDERLITER 200 and DEPOTPRICE 21.50 with ORDERAMOUNT 0 gives 4300; a nonzero
        // amount sent by the client is kept even if it differs from litres times price.
        if (item.ORDERAMOUNT == 0 && item.ORDERLITER > 0 && item.DEPOTPRICE > 0)
        {
            item.ORDERAMOUNT = item.ORDERLITER * item.DEPOTPRICE;
        }
        if (item.fuelfulltype != 1) item.fuelfulltype = 0; // Ensure 1 or 0

        try 
        {
            // Docket, registration and fleet values over their limits are rejected, whereas
            // PASTELREF and CRE_INVNO are instead passed through TruncateValue with limits of 100
            // and 20.
            if (!string.IsNullOrWhiteSpace(item.externaldocket) && item.externaldocket.Length > 100)
                return BadRequest(new { message = "External docket is too long" });
            if (!string.IsNullOrWhiteSpace(item.PASTELREF))
                item.PASTELREF = TruncateValue(item.PASTELREF, 100);
            if (!string.IsNullOrWhiteSpace(item.CRE_INVNO))
                item.CRE_INVNO = TruncateValue(item.CRE_INVNO, 20);
            if (!string.IsNullOrWhiteSpace(item.KWSORDER) && item.KWSORDER.Length > 100)
                return BadRequest(new { message = "Docket number is too long" });
            if (!string.IsNullOrWhiteSpace(item.HORSEREGNO) && item.HORSEREGNO.Length > 50)
                return BadRequest(new { message = "Vehicle registration is too long" });
            if (!string.IsNullOrWhiteSpace(item.FLEETNO) && item.FLEETNO.Length > 50)
                return BadRequest(new { message = "Fleet number is too long" });

            // ODERNO is computed inside the insert as the current maximum plus one (1 on an empty
            // table, 1043 after 1042), so any ODERNO sent in the body is ignored; the other values
            // bind by name from the item's properties.
            const string sql = @"
                INSERT INTO dieseltrans 
                (ODERNO, HORSEREGNO, FLEETNO, ORDERDATE, ORDERLITER, DEPOTPRICE, ORDERAMOUNT, ODOREADING, DEPOTCODE, SUBCODE, PASTELREF, CRE_INVNO, DRIVERNUMBER, KWSORDER, externaldocket, fuelfulltype, fueltype, asset_type, blower_hours_before, blower_hours_after, blower_hours_consumed) 
                VALUES 
                ((SELECT COALESCE(MAX(d.ODERNO), 0) + 1 FROM dieseltrans d), @HORSEREGNO, @FLEETNO, @ORDERDATE, @ORDERLITER, @DEPOTPRICE, @ORDERAMOUNT, @ODOREADING, @DEPOTCODE, @SUBCODE, @PASTELREF, @CRE_INVNO, @DRIVERNUMBER, @KWSORDER, @externaldocket, @fuelfulltype, @fueltype, @asset_type, @blower_hours_before, @blower_hours_after, @blower_hours_consumed);";

            // Serialise order number allocation on one session so concurrent creates get distinct numbers
            if (connection.State != System.Data.ConnectionState.Open) connection.Open();
            // A MySQL named lock belongs to the session, which is why the connection is opened
            // explicitly above and stays open across GET_LOCK, the insert and RELEASE_LOCK;
            // another caller asking for the same name waits up to 30 seconds.
            await connection.ExecuteAsync("SELECT GET_LOCK('dieseltrans_oderno', 30)");
            try
            {
                await connection.ExecuteAsync(sql, item);
            }
            finally
            {
                // Releasing in finally means a failed insert does not leave other creators blocked
                // on the lock until the session ends.
                await connection.ExecuteAsync("SELECT RELEASE_LOCK('dieseltrans_oderno')");
            }
            return Ok(new { message = "Transaction created successfully" });
        }
        catch (MySqlConnector.MySqlException mysqlEx)
        {
            // Format deadlock and other MySQL errors
            var friendlyMessage = DbErrorHelper.FormatFriendlyMySqlError(mysqlEx);
            // MySQL errors are reworded by DbErrorHelper, while any other exception returns its
            // raw message, both as 400.
            return BadRequest(new { message = friendlyMessage });
        }
        catch (Exception ex)
        {
            return BadRequest(new { message = ex.Message });
        }
    }

    /// <summary>
    /// Loads the stored row, blocks invoiced rows, pins price fields on rows pushed to TFN, repeats
    /// Create's validation, writes the row, and finally raises the truck's kilometres.
    /// </summary>
    [HttpPut("{id}")]
    public async Task<IActionResult> Update(int id, [FromBody] DieselTrans item)
    {
        using var connection = _dbConnectionFactory.CreateConnection();
        
        // A missing row returns 404 before any validation of the body.
        var existingInDb = await connection.QueryFirstOrDefaultAsync<DieselTrans>(
            "SELECT * FROM dieseltrans WHERE ODERNO = @Id", new { Id = id });

        var existing = existingInDb;
        if (existing == null) return NotFound(new { message = "Diesel transaction not found" });

        // Check if fuel is already invoiced (Supplier or Sub)
        bool isSupplierInvoiced = string.Equals(existing.INVOICED, "Y", StringComparison.OrdinalIgnoreCase) 
                                  || !string.IsNullOrWhiteSpace(existing.invoicenumber) && existing.invoicenumber != "0";
                                  
        // The supplier side counts as invoiced when INVOICED is Y in any case, or when
        // invoicenumber is non-blank and not "0"; because && binds tighter than ||, the two parts
        // of that rule are evaluated together.
        bool isSubInvoiced = string.Equals(existing.SINVOICED, "Y", StringComparison.OrdinalIgnoreCase);

        if (isSupplierInvoiced || isSubInvoiced)
        {
            // Example: with both sides invoiced on order 57 the message reads "Order #57 cannot be
            // edited because both the Supplier invoice and Subcontractor invoice have already been
            // completed."
            string invoicedTypes = (isSupplierInvoiced && isSubInvoiced) 
                ? "both the Supplier invoice and Subcontractor invoice have" 
                : (isSupplierInvoiced ? "the Supplier invoice has" : "the Subcontractor invoice has");
                
            return BadRequest(new { message = $"Order #{id} cannot be edited because {invoicedTypes} already been completed." });
        }

        // Check if record has been pushed to TFN - if so lock certain fields
        bool isPushedToTFN = !string.IsNullOrWhiteSpace(existing.tfnorderno) 
                            || (existing.CRE_INVNO != null && existing.CRE_INVNO.StartsWith("ORD/", StringComparison.OrdinalIgnoreCase))
                            || string.Equals(existing.tfnpushed, "Y", StringComparison.OrdinalIgnoreCase);

        // A row counts as pushed when tfnorderno is non-blank, CRE_INVNO starts with ORD/ or
        // tfnpushed is Y, and the client's values for the pinned fields are then replaced with the
        // stored ones.
        if (isPushedToTFN)
        {
            // Lock these fields - they should NOT be changed after pushed
            item.ORDERDATE = existing.ORDERDATE;
            item.DEPOTCODE = existing.DEPOTCODE;
            item.ORDERLITER = existing.ORDERLITER;
            item.DEPOTPRICE = existing.DEPOTPRICE;
            item.ORDERAMOUNT = existing.ORDERAMOUNT;
            item.fueltype = existing.fueltype;
        }

        // Ensure fuelfulltype is 1 or 0
        if (item.fuelfulltype != 1) item.fuelfulltype = 0;
        // The route id overrides any ODERNO in the body, so the UPDATE targets the same row that
        // passed the checks above.
        item.ODERNO = id;

        // Because this runs after pinning, a pushed row is checked against its stored price rather
        // than the submitted one.
        if (item.DEPOTPRICE <= 0)
        {
            return BadRequest(new { message = "Cannot save an order with a 0.00 price. A valid Price Per Litre is required." });
        }

        // Auto-calculate ORDERAMOUNT if only litres are provided
        if (item.ORDERAMOUNT == 0 && item.ORDERLITER > 0 && item.DEPOTPRICE > 0)
        {
            item.ORDERAMOUNT = item.ORDERLITER * item.DEPOTPRICE;
        }

        // These limits and truncations match Create exactly.
        if (!string.IsNullOrWhiteSpace(item.externaldocket) && item.externaldocket.Length > 100)
            return BadRequest(new { message = "External docket is too long" });
        if (!string.IsNullOrWhiteSpace(item.PASTELREF))
            item.PASTELREF = TruncateValue(item.PASTELREF, 100);
        if (!string.IsNullOrWhiteSpace(item.CRE_INVNO))
            item.CRE_INVNO = TruncateValue(item.CRE_INVNO, 20);
        if (!string.IsNullOrWhiteSpace(item.KWSORDER) && item.KWSORDER.Length > 100)
            return BadRequest(new { message = "Docket number is too long" });
        if (!string.IsNullOrWhiteSpace(item.HORSEREGNO) && item.HORSEREGNO.Length > 50)
            return BadRequest(new { message = "Vehicle registration is too long" });
        if (!string.IsNullOrWhiteSpace(item.FLEETNO) && item.FLEETNO.Length > 50)
            return BadRequest(new { message = "Fleet number is too long" });

        // PASTELREF, CRE_INVNO and SUBCODE keep their stored value when the new one is null or
        // empty, while externaldocket keeps it only on null, so an empty string clears it; the
        // other listed columns take the sent value as is, and asset_type and the blower columns
        // are not touched.
        const string sql = @"
                UPDATE dieseltrans 
                SET HORSEREGNO = @HORSEREGNO, 
                    FLEETNO = @FLEETNO, 
                    ORDERDATE = @ORDERDATE, 
                    ORDERLITER = @ORDERLITER, 
                    DEPOTPRICE = @DEPOTPRICE,
                    ORDERAMOUNT = @ORDERAMOUNT, 
                    DEPOTCODE = @DEPOTCODE,
                    ODOREADING = @ODOREADING,
                    DRIVERNUMBER = @DRIVERNUMBER,
                    KWSORDER = @KWSORDER,
                    PASTELREF = COALESCE(NULLIF(@PASTELREF, ''), PASTELREF),
                    CRE_INVNO = COALESCE(NULLIF(@CRE_INVNO, ''), CRE_INVNO),
                    externaldocket = COALESCE(@externaldocket, externaldocket),
                    fuelfulltype = @fuelfulltype,
                    fueltype = @fueltype,
                    SUBCODE = COALESCE(NULLIF(@SUBCODE, ''), SUBCODE)
                WHERE ODERNO = @ODERNO";

        try 
        {
            await connection.ExecuteAsync(sql, item);
        }
        catch (MySqlConnector.MySqlException mysqlEx)
        {
            // Format deadlock and other MySQL errors
            var friendlyMessage = DbErrorHelper.FormatFriendlyMySqlError(mysqlEx);
            return BadRequest(new { message = friendlyMessage });
        }
        catch (Exception ex)
        {
             return BadRequest(new { message = ex.Message });
        }
        
        // Update current kilometer based on odometer reading (only if user provided a valid reading)
        if (item.ODOREADING > 0 && !string.IsNullOrWhiteSpace(item.HORSEREGNO))
        {
            // The dieseltrans update has already succeeded by this point, so a failure here cannot
            // change the response; for example, a stored 150000 with a reading of 149500 stays at
            // 150000.
            try
            {
                // Only update if the new odometer is greater than current value
                await connection.ExecuteAsync(@"
                        UPDATE truckinfo 
                        SET CURRENTKILOS = @Odo 
                        WHERE REGISTRATIONO = @RegNo 
                          AND (CURRENTKILOS IS NULL OR CURRENTKILOS < @Odo)", 
                    new { Odo = item.ODOREADING, RegNo = item.HORSEREGNO.Trim() });
            }
            catch { /* Ignore if odometer update fails - it's not critical */ }
        }
        
        return Ok(new { message = "Transaction updated successfully" });
    }

    /// <summary>
    /// Cancels rather than removes the row; cancelUser comes from the query string and is written
    /// as sent, null included.
    /// </summary>
    [HttpDelete("{id}")]
    public async Task<IActionResult> Delete(int id, [FromQuery] string? cancelUser = null)
    {
        using var connection = _dbConnectionFactory.CreateConnection();
        try 
        {
            var existingInDb = await connection.QueryFirstOrDefaultAsync<DieselTrans>(
                "SELECT * FROM dieseltrans WHERE ODERNO = @Id", new { Id = id });
            
            var existing = existingInDb;
            if (existing == null) return NotFound(new { message = "Transaction not found" });

            // Check if fuel is already invoiced (Supplier or Sub)
            bool isSupplierInvoiced = string.Equals(existing.INVOICED, "Y", StringComparison.OrdinalIgnoreCase) 
                                      || !string.IsNullOrWhiteSpace(existing.invoicenumber) && existing.invoicenumber != "0";
                                      
            // The invoice rules and message wording are the same as in Update, only with "deleted"
            // in the text.
            bool isSubInvoiced = string.Equals(existing.SINVOICED, "Y", StringComparison.OrdinalIgnoreCase);

            if (isSupplierInvoiced || isSubInvoiced)
            {
                string invoicedTypes = (isSupplierInvoiced && isSubInvoiced) 
                    ? "both the Supplier invoice and Subcontractor invoice have" 
                    : (isSupplierInvoiced ? "the Supplier invoice has" : "the Subcontractor invoice has");
                    
                return BadRequest(new { message = $"Order #{id} cannot be deleted because {invoicedTypes} already been completed." });
            }

            // Check if already cancelled
            if (string.Equals(existing.CANCELORDER, "Y", StringComparison.OrdinalIgnoreCase))
            {
                // A second cancel of the same order returns 400 instead of overwriting the first
                // cancel's user and time.
                return BadRequest(new { message = "This transaction has already been cancelled." });
            }

            // Soft delete / Cancel (preserve TFN data)
            const string sql = @"UPDATE dieseltrans SET CANCELORDER = 'Y', UPDATED_AT = NOW(), CANCEL_USER = @CancelUser WHERE ODERNO = @Id";
            // UPDATED_AT comes from the database clock via NOW(), not from the application server.
            await connection.ExecuteAsync(sql, new { Id = id, CancelUser = cancelUser });
            return Ok(new { message = "Transaction cancelled successfully" });
        }
        catch (Exception ex)
        {
            // Here every exception, MySQL ones included, returns its raw message, unlike Create
            // and Update.
            return BadRequest(new { message = ex.Message });
        }
    }
}
