/*
 * Syncs a supplier's depot list from a remote source into the local st_depots and fms_depots
 * tables, then returns the refreshed list. The endpoint creates both tables if they are absent. It
 * resolves the supplier's API URL and key from intercompany_partners first, and from
 * external_api_credentials only when both values are still blank. Depots with a positive code are
 * fetched through the FMS service. The supplier's existing rows in both tables are deleted, each
 * depot is upserted into both tables, and st_depots is read back for the response. One connection,
 * created at the start, serves every local query and is disposed in the finally block.
 */
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Data;
using Talnomex.Dashboard.Backend.Services;
using System.Data;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class FuelDepotsController : ControllerBase
{
    [HttpPost("sync/st-depots")]
    public async Task<IActionResult> SyncStDepots([FromQuery] string? supplierCode = null, [FromQuery] int? depotId = null)
    {
        // The connection is not in a using statement, so the finally block disposes it on every
        // return path, including the early BadRequest returns.
        var connection = _dbConnectionFactory.CreateConnection();
        try
        {
            // Both tables use the composite key (autono, suppliercode), so the same depot code can
            // exist once per supplier. Running this on each call lets the sync work on a database
            // where the tables were never created.
            await connection.ExecuteAsync(@"
                    CREATE TABLE IF NOT EXISTS st_depots (
                        autono INT NOT NULL,
                        depotname VARCHAR(50) NOT NULL,
                        suppliercode VARCHAR(25) NOT NULL,
                        PRIMARY KEY (autono, suppliercode)
                    );
                    CREATE TABLE IF NOT EXISTS fms_depots (
                        autono INT NOT NULL,
                        depotname VARCHAR(50) NOT NULL,
                        suppliercode VARCHAR(25) NOT NULL,
                        PRIMARY KEY (autono, suppliercode)
                    );");

            // A null or blank supplier code becomes an empty string. That skips both lookups, and
            // the request ends in the BadRequest below because nothing was resolved.
            string targetSupp = supplierCode?.Trim() ?? "";
            string baseUrl = "";
            string apiKey = "";
            string? peerDb = null;

            if (!string.IsNullOrWhiteSpace(targetSupp))
            {
                try
                {
                    // Matches the trimmed input against supplier code, client code or partner
                    // name, among active rows only. With several matches, LIMIT 1 without an ORDER
                    // BY returns whichever row the database yields first.
                    var row = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                            SELECT partner_name, connection_mode, target_database, api_url, api_key, supplier_code, client_code
                            FROM intercompany_partners
                            WHERE (TRIM(supplier_code) = @Supp OR TRIM(client_code) = @Supp OR TRIM(partner_name) = @Supp)
                              AND is_active = 'Y'
                            LIMIT 1", new { Supp = targetSupp });

                    if (row != null)
                    {
                        // Null columns become empty strings, so the blank checks below treat
                        // missing and empty values alike.
                        baseUrl = row.api_url != null ? Convert.ToString(row.api_url)!.Trim() : "";
                        apiKey = row.api_key != null ? Convert.ToString(row.api_key)!.Trim() : "";
                    }
                }
                catch (Exception exIp)
                {
                    // Lookup failures are logged and swallowed, so a failing partners query falls
                    // through to the credentials lookup instead of failing the request.
                    Console.WriteLine("[SyncStDepots] Error resolving from intercompany_partners: " + exIp.Message);
                }
            }

            // The credentials table is consulted only when the partner lookup produced neither a
            // URL nor a key. A partner row with just a URL skips this step.
            if (string.IsNullOrWhiteSpace(baseUrl) && string.IsNullOrWhiteSpace(apiKey) && !string.IsNullOrWhiteSpace(targetSupp))
            {
                try
                {
                    var ext = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                            SELECT sub_code, client_name, api_key, api_secret_raw
                            FROM external_api_credentials
                            WHERE (TRIM(sub_code) = @Supp OR TRIM(client_name) = @Supp)
                              AND is_active = 'Y'
                            LIMIT 1", new { Supp = targetSupp });

                    if (ext != null)
                    {
                        // Only the key is taken here and baseUrl stays blank. A supplier resolved
                        // only through this table therefore still fails the endpoint check before
                        // the remote call, because that check needs both values.
                        apiKey = ext.api_key != null ? Convert.ToString(ext.api_key)!.Trim() : "";
                    }
                }
                catch (Exception exExt)
                {
                    Console.WriteLine("[SyncStDepots] Error resolving from external_api_credentials: " + exExt.Message);
                }
            }

            if (string.IsNullOrWhiteSpace(baseUrl) && string.IsNullOrWhiteSpace(apiKey) && string.IsNullOrWhiteSpace(peerDb))
            {
                return BadRequest(new { success = false, message = $"Supplier '{targetSupp}' is not configured in Administration -> Intercompany Setup or External API Hub. Unmigrated legacy fallbacks are retired." });
            }

            // Try to query the peer database directly if database name is specified
            var remoteDepotsList = new List<(int DepotCode, string DepotName)>();
            if (!string.IsNullOrWhiteSpace(peerDb))
            {
                try
                {
                    using var peerConn = _dbConnectionFactory.CreateConnectionForDatabase(peerDb);
                    var peerDepots = await peerConn.QueryAsync<dynamic>(@"
                            SELECT DEPOTCODE AS DepotCode, DEPOTNAME AS DepotName 
                            FROM diesel_depots 
                            WHERE (suspended IS NULL OR suspended != 'Y')
                            ORDER BY DEPOTNAME ASC");
                    foreach (var d in peerDepots)
                    {
                        int dCode = d.DepotCode != null ? Convert.ToInt32(d.DepotCode) : 0;
                        string dName = d.DepotName != null ? Convert.ToString(d.DepotName)! : "";
                        if (dCode > 0)
                        {
                            remoteDepotsList.Add((dCode, dName));
                        }
                    }
                }
                catch (Exception exPeerDb)
                {
                    Console.WriteLine("[SyncStDepots] Direct peer DB query on '" + peerDb + "' error: " + exPeerDb.Message);
                }
            }

            // Fallback to API Call if we didn't get any depots from the database query
            if (remoteDepotsList.Count == 0)
            {
                // Both URL and key are required. For example, a key with no URL returns BadRequest
                // here.
                if (string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(apiKey))
                {
                    return BadRequest(new { success = false, message = "Supplier API endpoint or API Key not configured for TalnoMex FMS." });
                }

                if (_talnoMexFmsService == null)
                {
                    return StatusCode(500, new { success = false, message = "TalnoMex FMS service is not available." });
                }

                // The trimmed supplier code is sent as both supplier and sub code, with own-fleet
                // splitting off and an empty secret.
                var depotsResult = await _talnoMexFmsService.GetRemoteDepotsAsync(new { stsupplier = targetSupp, stsubcode = targetSupp, splitownfleet = "N", ownfleetaccount = "", stremoteurl = baseUrl, stapikey = apiKey, stapisecret = "" });
                var remoteDepots = depotsResult;
                if (remoteDepots != null)
                {
                    foreach (var d in remoteDepots)
                    {
                        // Codes of zero or below are dropped, matching the positive-code filter
                        // applied to peer database rows.
                        if (d.DepotCode > 0)
                        {
                            remoteDepotsList.Add((d.DepotCode, d.DepotName));
                        }
                    }
                }
            }

            // Returning here, before the delete, leaves the existing local rows untouched when the
            // remote returns nothing usable.
            if (remoteDepotsList.Count == 0)
            {
                return Ok(new { success = false, count = 0, message = "No depots returned from supplier." });
            }

            // 3. Update local st_depots and fms_depots tables
            await connection.ExecuteAsync(@"
                    DELETE FROM st_depots WHERE TRIM(suppliercode) = TRIM(@SupplierCode);
                    DELETE FROM fms_depots WHERE TRIM(suppliercode) = TRIM(@SupplierCode);",
                new { SupplierCode = targetSupp });

            // ON DUPLICATE KEY handles a depot code repeated in the remote list. The later entry's
            // name overwrites the earlier one instead of raising a key violation.
            string upsertSql = @"
                    INSERT INTO st_depots (autono, depotname, suppliercode)
                    VALUES (@autono, @depotname, @suppliercode)
                    ON DUPLICATE KEY UPDATE depotname = VALUES(depotname);
                    INSERT INTO fms_depots (autono, depotname, suppliercode)
                    VALUES (@autono, @depotname, @suppliercode)
                    ON DUPLICATE KEY UPDATE depotname = VALUES(depotname);";

            foreach (var d in remoteDepotsList)
            {
                // Each depot is written with its own statement pair, giving one round trip per
                // depot.
                await connection.ExecuteAsync(upsertSql, new { autono = d.DepotCode, depotname = d.DepotName, suppliercode = targetSupp });
            }

            // 4. Reload from local table
            var localEnum = await connection.QueryAsync<dynamic>(@"
                    SELECT autono AS DepotCode, depotname AS DepotName, suppliercode AS SupplierCode
                    FROM st_depots
                    WHERE suppliercode = @Supp
                    ORDER BY depotname ASC", new { Supp = targetSupp });

            // Depot codes are returned as strings, and null names or supplier codes become empty
            // strings.
            var list = localEnum.Select(d => new
            {
                DepotCode = d.DepotCode.ToString(),
                DepotName = d.DepotName?.ToString() ?? "",
                SupplierCode = d.SupplierCode?.ToString() ?? ""
            }).ToList();

            // The count comes from the rows read back from st_depots, not from the number fetched,
            // so duplicate remote codes collapse into one entry. For example, three remote depots
            // where two share code 7 give a count of 2.
            return Ok(new { success = true, count = list.Count, depots = list, message = $"Successfully synced {list.Count} supplier depots from {(peerDb ?? "remote TalnoMex FMS")}." });
        }
        catch (Exception ex)
        {
            // Any unhandled failure, including in table creation, the delete or the upserts,
            // becomes a 500 response carrying the exception message.
            return StatusCode(500, new { success = false, message = "Error syncing supplier depots: " + ex.Message });
        }
        finally
        {
            connection?.Dispose();
        }
    }
}
