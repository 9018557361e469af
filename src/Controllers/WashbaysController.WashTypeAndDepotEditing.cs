/*
 * Serves the HTTP endpoints that rename and delete wash types and that read, create, update and
 * toggle washbay depots. Each action opens its own connection from _dbConnectionFactory and runs
 * parameterized SQL through Dapper. Wash type changes are checked first, for a duplicate name or
 * for references in other tables, before anything is written. Depot create and update turn the
 * request's strings into 'Y'/'N' flags and into trimmed or empty values. They then build their
 * column lists from GetWashbayDepotsColumnsAsync, which the single-depot read also uses through
 * BuildWashbayDepotSelectSql. Missing rows give 404 and exceptions give 500 with the exception
 * message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using Microsoft.AspNetCore.Mvc;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class WashbaysController : ControllerBase
    {
        /// <summary>
        /// Renames wash type `no` to the trimmed request name after a case-insensitive uniqueness
        /// check against every other wash type.
        /// </summary>
        [HttpPut("washtypes/{no:int}")]
        public async Task<IActionResult> UpdateWashType(int no, [FromBody] SaveWashTypeDto request)
        {
            // A null body or a blank or whitespace-only name is rejected here, before any
            // connection is opened.
            if (request == null || string.IsNullOrWhiteSpace(request.Name))
            {
                return BadRequest(new { message = "Wash Type Name is required." });
            }

            try
            {
                // The `using var` declaration disposes the connection when the method exits,
                // including the early returns and the catch path.
                using var connection = _dbConnectionFactory.CreateConnection();
                var cleanedName = request.Name.Trim();

                // Check uniqueness
                var existing = await connection.QueryFirstOrDefaultAsync<dynamic>("SELECT `NO` AS No FROM washtypes WHERE UPPER(TRIM(NAME)) = UPPER(@Name) AND `NO` != @No;", new { Name = cleanedName, No = no });
                // The query compares UPPER(TRIM(NAME)) with the upper-cased trimmed request and
                // skips the row being edited. For example, renaming row 5 from "Hand Wash" to "
                // hand wash " gives "hand wash", which matches only row 5; that row is excluded,
                // so the rename goes ahead. A different row named "HAND WASH" would block it.
                if (existing != null)
                {
                    // `existing` is dynamic, so `existing.No` reads the column aliased as No in
                    // the query.
                    return BadRequest(new { message = $"Another wash type named '{cleanedName}' already exists (No #{existing.No})." });
                }

                // ExecuteAsync returns the affected-row count, and that count is the only way this
                // method detects a missing wash type.
                var rows = await connection.ExecuteAsync("UPDATE washtypes SET NAME = @Name WHERE `NO` = @No;", new { Name = cleanedName, No = no });
                // An unknown `no` passes the uniqueness check, because that check only excludes
                // the same number, so it is caught here instead.
                if (rows == 0)
                {
                    return NotFound(new { message = $"Wash type #{no} not found." });
                }

                return Ok(new { No = no, Name = cleanedName, message = "Wash type updated successfully." });
            }
            catch (Exception ex)
            {
                // Every exception, including connection failures, becomes a 500 whose body carries
                // the exception message.
                return StatusCode(500, new { error = "Failed to update wash type", message = ex.Message });
            }
        }

        /// <summary>
        /// Deletes a wash type only when no pricelist tariff and no supplier link refers to it. The
        /// tables are checked in that order, so a type referenced in both reports only the
        /// pricelist count.
        /// </summary>
        [HttpDelete("washtypes/{no:int}")]
        public async Task<IActionResult> DeleteWashType(int no)
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();

                // Check if referenced in washbay_pricelist
                var pricelistCount = await connection.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM washbay_pricelist WHERE WASHTYPE = @No;", new { No = no });
                // Any positive count stops the delete with a 400, and nothing is removed.
                if (pricelistCount > 0)
                {
                    return BadRequest(new { message = $"Cannot delete wash type #{no} because it is referenced in {pricelistCount} pricelist tariff(s)." });
                }

                // Check if referenced in washbay_washtypes_link
                var linkCount = await connection.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM washbay_washtypes_link WHERE washtype = @No;", new { No = no });
                // This check runs only after the pricelist count came back zero.
                if (linkCount > 0)
                {
                    return BadRequest(new { message = $"Cannot delete wash type #{no} because it is linked in {linkCount} supplier linkage(s)." });
                }

                // A number that does not exist passes both counts as zero and reaches this DELETE,
                // where zero affected rows gives the 404.
                var rows = await connection.ExecuteAsync("DELETE FROM washtypes WHERE `NO` = @No;", new { No = no });
                if (rows == 0)
                {
                    return NotFound(new { message = $"Wash type #{no} not found." });
                }

                return Ok(new { message = "Wash type deleted successfully." });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = "Failed to delete wash type", message = ex.Message });
            }
        }


        /// <summary>
        /// Returns one depot row by its integer code. The column probe runs on every request, and
        /// its result shapes the SELECT that BuildWashbayDepotSelectSql builds with the given WHERE
        /// clause appended.
        /// </summary>
        [HttpGet("{depotCode:int}")]
        public async Task<IActionResult> GetWashbayById(int depotCode)
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();

                var availableColumns = await GetWashbayDepotsColumnsAsync(connection, null);
                var sql = BuildWashbayDepotSelectSql(availableColumns, "WHERE d.DEPOTCODE = @DepotCode;");

                // QueryFirstOrDefaultAsync yields the first row or null. The dynamic row is
                // returned as it is, so the JSON keys follow the column names or aliases in the
                // generated SELECT.
                var rows = await connection.QueryFirstOrDefaultAsync<dynamic>(sql, new { DepotCode = depotCode });

                if (rows == null)
                {
                    return NotFound(new { message = $"Washbay depot with code {depotCode} not found." });
                }

                return Ok(rows);
            }
            catch (Exception ex)
            {
                return StatusCode(500, new
                {
                    error = "Failed to retrieve washbay depot",
                    message = ex.Message
                });
            }
        }

        /// <summary>
        /// Inserts a new depot and returns its generated code. Only DepotName is required.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> CreateWashbay([FromBody] SaveWashbayDepotRequest request)
        {
            if (request == null || string.IsNullOrWhiteSpace(request.DepotName))
            {
                return BadRequest(new { message = "Depot Name is required." });
            }

            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();

                // Normalize flags
                var suspended = (request.Suspended?.Trim()?.ToUpperInvariant() == "Y" || request.Suspended?.Trim()?.ToLowerInvariant() == "true") ? "Y" : "N";
                // Optional text fields become null when blank, otherwise they are trimmed;
                // InventoryGl later turns null into an empty string.
                var pastelInvItem = string.IsNullOrWhiteSpace(request.PastelInvItem) ? null : request.PastelInvItem.Trim();
                var contactPerson = string.IsNullOrWhiteSpace(request.ContactPerson) ? null : request.ContactPerson.Trim();
                var tel = string.IsNullOrWhiteSpace(request.Tel) ? null : request.Tel.Trim();
                var fax = string.IsNullOrWhiteSpace(request.Fax) ? null : request.Fax.Trim();
                var email = string.IsNullOrWhiteSpace(request.Email) ? null : request.Email.Trim();
                var inventoryGl = string.IsNullOrWhiteSpace(request.InventoryGl) ? null : request.InventoryGl.Trim();
                var stOnlineLink = (request.StOnlineLink?.Trim()?.ToUpperInvariant() == "Y" || request.StOnlineLink?.Trim()?.ToLowerInvariant() == "true") ? "Y" : "N";
                var stAutoCreate = (request.StAutoCreate?.Trim()?.ToUpperInvariant() == "Y" || request.StAutoCreate?.Trim()?.ToLowerInvariant() == "true") ? "Y" : "N";
                var ownDepot = (request.OwnDepot?.Trim()?.ToUpperInvariant() == "Y" || request.OwnDepot?.Trim()?.ToLowerInvariant() == "true") ? "Y" : "N";
                var stSupplier = string.IsNullOrWhiteSpace(request.StSupplier) ? null : request.StSupplier.Trim();
                var stDepotCode = string.IsNullOrWhiteSpace(request.StDepotCode) ? null : request.StDepotCode.Trim();
                // The TFN online link is switched on when either TfnOnlineLink or TfnLink is
                // truthy.
                var tfnOnlineLink = (request.TfnOnlineLink?.Trim()?.ToUpperInvariant() == "Y" || request.TfnOnlineLink?.Trim()?.ToLowerInvariant() == "true" || request.TfnLink?.Trim()?.ToUpperInvariant() == "Y" || request.TfnLink?.Trim()?.ToLowerInvariant() == "true") ? "Y" : "N";
                var tfnAutoCreate = (request.TfnAutoCreate?.Trim()?.ToUpperInvariant() == "Y" || request.TfnAutoCreate?.Trim()?.ToLowerInvariant() == "true") ? "Y" : "N";
                // Unlike the st_ fields, the TFN depot code and supplier default to an empty
                // string rather than null.
                var tfnDepotCode = string.IsNullOrWhiteSpace(request.TfnDepotCode) ? "" : request.TfnDepotCode.Trim();
                var tfnSupplier = string.IsNullOrWhiteSpace(request.TfnSupplier) ? "" : request.TfnSupplier.Trim();
                var noSendMessage = (request.NoSendMessage?.Trim()?.ToUpperInvariant() == "Y" || request.NoSendMessage?.Trim()?.ToLowerInvariant() == "true") ? "Y" : "N";

                // Both online links may not be "Y" together. If the TFN side was a literal "Y" (in
                // any case), it wins and the st link is cleared; if the TFN side came only from
                // "true", the st link wins. Example: StOnlineLink "Y" with TfnLink "true" leaves
                // st "Y" and tfn "N".
                if (stOnlineLink == "Y" && tfnOnlineLink == "Y")
                {
                    if (request.TfnOnlineLink?.Trim()?.ToUpperInvariant() == "Y" || request.TfnLink?.Trim()?.ToUpperInvariant() == "Y")
                        stOnlineLink = "N";
                    else
                        tfnOnlineLink = "N";
                }

                // Twelve base columns are always written. Each optional column is appended to
                // columns and values together only when the probed column set contains it, which
                // keeps the two lists aligned position by position.
                var availableColumns = await GetWashbayDepotsColumnsAsync(connection, null);
                var columns = new List<string> { "DEPOTNAME", "PASTELINVITEM", "DEPOTCONTACTPERSONE", "DEPOTTEL", "DEPOTFAX", "DEPOTEMAIL", "INVENTORYGL", "SUSPENDED", "st_onlinelink", "st_autocreate", "st_supplier", "st_depotcode" };
                var values = new List<string> { "@DepotName", "@PastelInvItem", "@ContactPerson", "@Tel", "@Fax", "@Email", "@InventoryGl", "@Suspended", "@StOnlineLink", "@StAutoCreate", "@StSupplier", "@StDepotCode" };

                if (availableColumns.Contains("owndepot")) { columns.Add("owndepot"); values.Add("@OwnDepot"); }
                if (availableColumns.Contains("tfn_onlinelink")) { columns.Add("tfn_onlinelink"); values.Add("@TfnOnlineLink"); }
                if (availableColumns.Contains("tfn_autocreate")) { columns.Add("tfn_autocreate"); values.Add("@TfnAutoCreate"); }
                if (availableColumns.Contains("tfn_depotcode")) { columns.Add("tfn_depotcode"); values.Add("@TfnDepotCode"); }
                if (availableColumns.Contains("tfn_supplier")) { columns.Add("tfn_supplier"); values.Add("@TfnSupplier"); }
                if (availableColumns.Contains("no_send_message")) { columns.Add("no_send_message"); values.Add("@NoSendMessage"); }

                // Only fixed column names and parameter placeholders are interpolated; request
                // values travel as Dapper parameters.
                var sql = $@"
                    INSERT INTO washbay_depots ({string.Join(", ", columns)})
                    VALUES ({string.Join(", ", values)});
                    SELECT LAST_INSERT_ID();";

                // The INSERT and SELECT LAST_INSERT_ID() run as one batch on the same connection,
                // and ExecuteScalarAsync reads the generated key from the SELECT. A blank
                // InventoryGl is stored as an empty string rather than NULL.
                var createdCode = await connection.ExecuteScalarAsync<int>(sql, new
                {
                    DepotName = request.DepotName.Trim(),
                    PastelInvItem = pastelInvItem,
                    ContactPerson = contactPerson,
                    Tel = tel,
                    Fax = fax,
                    Email = email,
                    InventoryGl = inventoryGl ?? "",
                    Suspended = suspended,
                    StOnlineLink = stOnlineLink,
                    StAutoCreate = stAutoCreate,
                    StSupplier = stSupplier,
                    StDepotCode = stDepotCode,
                    OwnDepot = ownDepot,
                    TfnOnlineLink = tfnOnlineLink,
                    TfnAutoCreate = tfnAutoCreate,
                    TfnDepotCode = tfnDepotCode,
                    TfnSupplier = tfnSupplier,
                    NoSendMessage = noSendMessage
                });

                // Success returns 200 with the new depot code, not 201.
                return Ok(new
                {
                    depotCode = createdCode,
                    message = "Washbay depot created successfully."
                });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new
                {
                    error = "Failed to create washbay depot",
                    message = ex.Message
                });
            }
        }

        /// <summary>
        /// Overwrites a depot with the same normalization and conflict rule as CreateWashbay. Every
        /// base column is always set, so a field left out of the request is cleared to null, empty
        /// or "N" rather than kept.
        /// </summary>
        [HttpPut("{depotCode:int}")]
        public async Task<IActionResult> UpdateWashbay(int depotCode, [FromBody] SaveWashbayDepotRequest request)
        {
            if (request == null || string.IsNullOrWhiteSpace(request.DepotName))
            {
                return BadRequest(new { message = "Depot Name is required." });
            }

            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();

                // Normalize flags
                var suspended = (request.Suspended?.Trim()?.ToUpperInvariant() == "Y" || request.Suspended?.Trim()?.ToLowerInvariant() == "true") ? "Y" : "N";
                var pastelInvItem = string.IsNullOrWhiteSpace(request.PastelInvItem) ? null : request.PastelInvItem.Trim();
                var contactPerson = string.IsNullOrWhiteSpace(request.ContactPerson) ? null : request.ContactPerson.Trim();
                var tel = string.IsNullOrWhiteSpace(request.Tel) ? null : request.Tel.Trim();
                var fax = string.IsNullOrWhiteSpace(request.Fax) ? null : request.Fax.Trim();
                var email = string.IsNullOrWhiteSpace(request.Email) ? null : request.Email.Trim();
                var inventoryGl = string.IsNullOrWhiteSpace(request.InventoryGl) ? null : request.InventoryGl.Trim();
                var stOnlineLink = (request.StOnlineLink?.Trim()?.ToUpperInvariant() == "Y" || request.StOnlineLink?.Trim()?.ToLowerInvariant() == "true") ? "Y" : "N";
                var stAutoCreate = (request.StAutoCreate?.Trim()?.ToUpperInvariant() == "Y" || request.StAutoCreate?.Trim()?.ToLowerInvariant() == "true") ? "Y" : "N";
                var ownDepot = (request.OwnDepot?.Trim()?.ToUpperInvariant() == "Y" || request.OwnDepot?.Trim()?.ToLowerInvariant() == "true") ? "Y" : "N";
                var stSupplier = string.IsNullOrWhiteSpace(request.StSupplier) ? null : request.StSupplier.Trim();
                var stDepotCode = string.IsNullOrWhiteSpace(request.StDepotCode) ? null : request.StDepotCode.Trim();
                var tfnOnlineLink = (request.TfnOnlineLink?.Trim()?.ToUpperInvariant() == "Y" || request.TfnOnlineLink?.Trim()?.ToLowerInvariant() == "true" || request.TfnLink?.Trim()?.ToUpperInvariant() == "Y" || request.TfnLink?.Trim()?.ToLowerInvariant() == "true") ? "Y" : "N";
                var tfnAutoCreate = (request.TfnAutoCreate?.Trim()?.ToUpperInvariant() == "Y" || request.TfnAutoCreate?.Trim()?.ToLowerInvariant() == "true") ? "Y" : "N";
                var tfnDepotCode = string.IsNullOrWhiteSpace(request.TfnDepotCode) ? "" : request.TfnDepotCode.Trim();
                var tfnSupplier = string.IsNullOrWhiteSpace(request.TfnSupplier) ? "" : request.TfnSupplier.Trim();
                var noSendMessage = (request.NoSendMessage?.Trim()?.ToUpperInvariant() == "Y" || request.NoSendMessage?.Trim()?.ToLowerInvariant() == "true") ? "Y" : "N";

                // This is the same st/TFN tie-break as on create: a literal "Y" on the TFN side
                // wins, and a "true" on that side loses.
                if (stOnlineLink == "Y" && tfnOnlineLink == "Y")
                {
                    if (request.TfnOnlineLink?.Trim()?.ToUpperInvariant() == "Y" || request.TfnLink?.Trim()?.ToUpperInvariant() == "Y")
                        stOnlineLink = "N";
                    else
                        tfnOnlineLink = "N";
                }

                // Optional SET clauses are added only for columns the probe reports, so the
                // statement still works on a table without the TFN, owndepot or no_send_message
                // columns.
                var availableColumns = await GetWashbayDepotsColumnsAsync(connection, null);
                var setClauses = new List<string> { "DEPOTNAME = @DepotName", "PASTELINVITEM = @PastelInvItem", "DEPOTCONTACTPERSONE = @ContactPerson", "DEPOTTEL = @Tel", "DEPOTFAX = @Fax", "DEPOTEMAIL = @Email", "INVENTORYGL = @InventoryGl", "SUSPENDED = @Suspended", "st_onlinelink = @StOnlineLink", "st_autocreate = @StAutoCreate", "st_supplier = @StSupplier", "st_depotcode = @StDepotCode" };

                if (availableColumns.Contains("owndepot")) setClauses.Add("owndepot = @OwnDepot");
                if (availableColumns.Contains("tfn_onlinelink")) setClauses.Add("tfn_onlinelink = @TfnOnlineLink");
                if (availableColumns.Contains("tfn_autocreate")) setClauses.Add("tfn_autocreate = @TfnAutoCreate");
                if (availableColumns.Contains("tfn_depotcode")) setClauses.Add("tfn_depotcode = @TfnDepotCode");
                if (availableColumns.Contains("tfn_supplier")) setClauses.Add("tfn_supplier = @TfnSupplier");
                if (availableColumns.Contains("no_send_message")) setClauses.Add("no_send_message = @NoSendMessage");

                // The clauses are joined with a comma and a newline, which only affects layout;
                // the result is a single SET list.
                var sql = $@"
                    UPDATE washbay_depots
                    SET {string.Join(",\n                        ", setClauses)}
                    WHERE DEPOTCODE = @DepotCode;";

                var rows = await connection.ExecuteAsync(sql, new
                {
                    DepotCode = depotCode,
                    DepotName = request.DepotName.Trim(),
                    PastelInvItem = pastelInvItem,
                    ContactPerson = contactPerson,
                    Tel = tel,
                    Fax = fax,
                    Email = email,
                    InventoryGl = inventoryGl ?? "",
                    Suspended = suspended,
                    StOnlineLink = stOnlineLink,
                    StAutoCreate = stAutoCreate,
                    StSupplier = stSupplier,
                    StDepotCode = stDepotCode,
                    OwnDepot = ownDepot,
                    TfnOnlineLink = tfnOnlineLink,
                    TfnAutoCreate = tfnAutoCreate,
                    TfnDepotCode = tfnDepotCode,
                    TfnSupplier = tfnSupplier,
                    NoSendMessage = noSendMessage
                });

                // Zero affected rows is read as "depot not found" and answered with 404.
                if (rows == 0)
                {
                    return NotFound(new { message = $"Washbay depot with code {depotCode} not found." });
                }

                return Ok(new
                {
                    depotCode,
                    message = "Washbay depot updated successfully."
                });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new
                {
                    error = "Failed to update washbay depot",
                    message = ex.Message
                });
            }
        }

        /// <summary>
        /// Flips a depot's SUSPENDED flag and reports the new value. 'Y' becomes 'N', and any other
        /// value, including NULL, becomes 'Y'.
        /// </summary>
        [HttpPatch("{depotCode:int}/toggle-suspend")]
        public async Task<IActionResult> ToggleSuspend(int depotCode)
        {
            try
            {
                using var connection = _dbConnectionFactory.CreateConnection();

                // The UPDATE and the read-back SELECT run in one batch, and the scalar comes from
                // the SELECT. For a missing depot the SELECT returns no row, so the result is
                // null.
                var newStatus = await connection.ExecuteScalarAsync<string?>(@"
                    UPDATE washbay_depots
                    SET SUSPENDED = CASE WHEN SUSPENDED = 'Y' THEN 'N' ELSE 'Y' END
                    WHERE DEPOTCODE = @DepotCode;
                    SELECT COALESCE(SUSPENDED, 'N') FROM washbay_depots WHERE DEPOTCODE = @DepotCode;",
                    new { DepotCode = depotCode });

                // Null here can only mean that no depot row matched, because COALESCE keeps an
                // existing row from reading back as null.
                if (newStatus == null)
                {
                    return NotFound(new { message = $"Washbay depot with code {depotCode} not found." });
                }

                // The message is chosen from the value read back after the update, not from the
                // value before it.
                return Ok(new
                {
                    depotCode,
                    suspended = newStatus,
                    message = newStatus == "Y" ? "Washbay depot suspended." : "Washbay depot activated."
                });
            }
            catch (Exception ex)
            {
                // Failures in either statement of the batch end here as a 500 carrying the
                // exception message.
                return StatusCode(500, new
                {
                    error = "Failed to toggle washbay depot status",
                    message = ex.Message
                });
            }
        }
    }
}
