/*
 * Moves one load consignment row, identified by LOADCONNO, to a new stage. The row is read once
 * before any change, and that snapshot feeds both the completeness checks and the audit entry. For
 * completion-type statuses, the snapshot must pass field checks and a docket-uniqueness query
 * before anything is written. One of three UPDATE statements then runs, each followed by a sync
 * call to the intercompany load service, and only a request that gets that far is audited and
 * answered with success.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Data.Contexts;
using Talnomex.Dashboard.Backend.DTOs.Logistics;
using Talnomex.Dashboard.Backend.DTOs.LogisticsItems;
using Dapper;
using Talnomex.Dashboard.Backend.Services;
using Talnomex.Dashboard.Backend.Services.Integrations.Logistics;

namespace Talnomex.Dashboard.Backend.Controllers
{
    /// <summary>
    /// Controller for managing logistics transactions and conditions
    /// </summary>
    public partial class LoadsController : ControllerBase
    {
        /// <summary>
        /// Updates the status of a logistics transaction
        /// </summary>
        [HttpPut("{id}/status")]
        public async Task<IActionResult> UpdateStatus(int id, [FromBody] StatusUpdateRequest request)
        {
            // A null body or a blank status is rejected before any database connection is opened.
            if (request == null || string.IsNullOrWhiteSpace(request.Status))
                return BadRequest("Invalid status update request");

            // This one connection is disposed when the method ends and serves every query below,
            // including the truckinfo lookup and the docket check.
            using var connection = _dbConnectionFactory.CreateConnection();

            // The row is read as a dynamic object so columns can be reached by name, and this
            // pre-change snapshot is later handed unchanged to the audit log.
            var preChangeLoadCons = await connection.QueryFirstOrDefaultAsync<dynamic>(
                "SELECT * FROM loadcons WHERE LOADCONNO = @Id",
                new { Id = id }
            );

            if (preChangeLoadCons == null)
                return NotFound(new { error = "Logistics load transaction not found" });

            // Lowering lets "Completed" or "DISPATCH" match the literals below, but spaces are not
            // trimmed, so " completed" matches none of them.
            var statusLower = request.Status.ToLower();

            // Only these four spellings go through the checks below, while dispatch, loaded,
            // delivered and offloaded skip them.
            if (statusLower == "completed" || statusLower == "ready to invoice" || statusLower == "readytoinvoice" || statusLower == "invoiced")
            {
                // A null text column becomes an empty string and is trimmed, so a column holding
                // only spaces counts as missing below.
                string docket = (preChangeLoadCons.DOCKETNO as string ?? "").Trim();
                string waybill = (preChangeLoadCons.LOADWAYBILL as string ?? "").Trim();
                string offloadWaybill = (preChangeLoadCons.OFFLOADWAYBILL as string ?? "").Trim();
                // A null numeric column converts to 0, which the checks treat as missing; for
                // example, a null KILOREADING gives startKm 0 and adds "Start Kilometers".
                int startKm = Convert.ToInt32(preChangeLoadCons.KILOREADING ?? 0);
                int endKm = Convert.ToInt32(preChangeLoadCons.KILOOFFLOAD ?? 0);
                string fleetReg = (preChangeLoadCons.DEBCODE as string ?? "").Trim();
                int clientId = Convert.ToInt32(preChangeLoadCons.CONTRACTNO ?? 0);
                string driverName = (preChangeLoadCons.DRIVER as string ?? "").Trim();
                decimal quantity = Convert.ToDecimal(preChangeLoadCons.CINVTONS ?? 0);
                decimal rate = Convert.ToDecimal(preChangeLoadCons.CINVRATE ?? 0);

                string subCode = (preChangeLoadCons.SUBCODE as string ?? "").Trim();
                bool bypassDriverValidation = false;
                // A non-blank SUBCODE other than 999999 waives the driver requirement, while a
                // blank SUBCODE or exactly 999999 falls through to the truckinfo lookup.
                if (!string.IsNullOrWhiteSpace(subCode) && subCode != "999999")
                {
                    bypassDriverValidation = true;
                }
                else
                {
                    // Check if the activated truck is categorized as an Intercompany Fleet in truckinfo
                    string reg = (preChangeLoadCons.REGNO as string ?? "").Trim();
                    string fleet = (preChangeLoadCons.FLEETNO as string ?? "").Trim();
                    // When registration and fleet number are both blank, the lookup is skipped and
                    // the driver check stays in force.
                    if (!string.IsNullOrWhiteSpace(reg) || !string.IsNullOrWhiteSpace(fleet))
                    {
                        // NULLIF keeps an empty parameter from matching rows whose column is also
                        // empty, so with reg "" and fleet "F12" only the FLEETNO condition can
                        // match, and LIMIT 1 takes the first CRNUMBER found.
                        var truckRecord = await connection.QueryFirstOrDefaultAsync<string>(@"
                            SELECT CRNUMBER FROM truckinfo 
                            WHERE (NULLIF(@Reg, '') IS NOT NULL AND REGISTRATIONO = @Reg)
                               OR (NULLIF(@Fleet, '') IS NOT NULL AND FLEETNO = @Fleet)
                            LIMIT 1;",
                            new { Reg = reg, Fleet = fleet });

                        // No matching truck row yields null, which keeps the driver requirement,
                        // and the same 999999 exclusion used for SUBCODE applies to CRNUMBER.
                        if (!string.IsNullOrWhiteSpace(truckRecord) && truckRecord != "999999")
                        {
                            bypassDriverValidation = true;
                        }
                    }
                }

                // Every gap is collected so that one response names all missing fields instead of
                // stopping at the first.
                var missingFields = new List<string>();
                if (string.IsNullOrWhiteSpace(fleetReg)) missingFields.Add("Client");
                if (clientId <= 0) missingFields.Add("Contract");
                if (!bypassDriverValidation && string.IsNullOrWhiteSpace(driverName)) missingFields.Add("Driver");
                if (quantity <= 0) missingFields.Add("Tonnage");
                if (rate <= 0) missingFields.Add("Pricing / Rate");
                if (string.IsNullOrWhiteSpace(docket)) missingFields.Add("Docket Number");
                // Either the load waybill or the offload waybill satisfies this check.
                if (string.IsNullOrWhiteSpace(waybill) && string.IsNullOrWhiteSpace(offloadWaybill)) missingFields.Add("Waybill / Slip Number");
                if (startKm <= 0) missingFields.Add("Start Kilometers");
                if (endKm <= 0) missingFields.Add("Closing Kilometers");

                if (missingFields.Count > 0)
                {
                    return BadRequest($"Action Blocked: The load is missing required information for Completed stage from General & Slips/Times: {string.Join(", ", missingFields)}.");
                }

                // Check for duplicate docket number
                var checkDocketSql = "SELECT LOADCONNO FROM loadcons WHERE DOCKETNO = @DocketNo AND LOADCONNO != @Id AND CANCEL != 'Y' LIMIT 1";
                // When no other row clashes, the scalar comes back as 0, so a positive value is
                // the LOADCONNO of another non-cancelled load using the same docket.
                var duplicateId = await connection.ExecuteScalarAsync<int>(checkDocketSql, new { DocketNo = docket, Id = id });
                if (duplicateId > 0)
                {
                    return BadRequest($"Action Blocked: Docket Number '{docket}' has already been used on Load Consignment #{duplicateId}.");
                }
            }

            string sql = "";
            // Each branch also sets the flags of earlier stages, so moving straight to delivered
            // marks the load as loaded too.
            if (statusLower == "dispatch" || statusLower == "loaded")
            {
                sql = @"
                    UPDATE loadcons 
                    SET LOADED = 'Y'
                    WHERE LOADCONNO = @Id";
                await connection.ExecuteAsync(sql, new { Id = id });
                // The local row is written before the sync call with no transaction, so an
                // exception from the sync leaves the update in place and skips the audit.
                await _intercompanyLoadService.SyncClientLoadStatusAsync(id, isLoaded: true, isOffloaded: false);
            }
            else if (statusLower == "delivered" || statusLower == "offloaded")
            {
                sql = @"
                    UPDATE loadcons 
                    SET OFFLOADED = 'Y',
                        LOADED = 'Y',
                        OFFLOADEDDATE = @OffloadedDate
                    WHERE LOADCONNO = @Id";
                // OFFLOADEDDATE is overwritten with the current local time on every delivered or
                // offloaded request.
                await connection.ExecuteAsync(sql, new { Id = id, OffloadedDate = System.DateTime.Now });
                await _intercompanyLoadService.SyncClientLoadStatusAsync(id, isLoaded: true, isOffloaded: true, offloadedDate: System.DateTime.Now);
            }
            else if (statusLower == "completed")
            {
                // COALESCE keeps an offload date already recorded, so completing a delivered load
                // leaves that date alone, though the sync call below still receives the current
                // time.
                sql = @"
                    UPDATE loadcons 
                    SET RECEIVED = 'Y',
                        OFFLOADED = 'Y',
                        LOADED = 'Y',
                        OFFLOADEDDATE = COALESCE(OFFLOADEDDATE, @OffloadedDate)
                    WHERE LOADCONNO = @Id";
                await connection.ExecuteAsync(sql, new { Id = id, OffloadedDate = System.DateTime.Now });
                await _intercompanyLoadService.SyncClientLoadStatusAsync(id, isLoaded: true, isOffloaded: true, offloadedDate: System.DateTime.Now);
            }
            else
            {
                // Returning here skips the audit, so a status with no write branch leaves no audit
                // entry.
                return BadRequest("Invalid status. Supported values are: dispatch, delivered, completed");
            }

            // The before values are the snapshot read at the start, and the after values are the
            // request body, not a re-read of the updated row.
            await _auditService.LogAsync(
                entityName: "LoadConsignment",
                entityId: id.ToString(),
                action: "UPDATE",
                httpContext: this.HttpContext,
                preChangeValues: preChangeLoadCons,
                postChangeValues: request,
                details: $"Updated status of load consignment #{id} to '{request.Status}'"
            );

            // The message repeats the status exactly as sent, before lowering.
            return Ok(new { success = true, message = "Status updated to " + request.Status + " successfully" });
        }
    }
}
