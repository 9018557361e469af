/*
 * Rebuilds the locally stored washbay depots and wash types for one supplier and returns the
 * stored result. It finds the supplier's connection details in intercompany_partners, or else
 * through the supplier master joined with partners and API credentials. It then reads depots and
 * wash types either straight from a partner database or from a REST web server. Both paths produce
 * one flat list of depot and wash-type items. Inside one transaction, that list replaces the
 * supplier's rows in st_washbay_depots and st_washbay_depots_types, and the rows are then read
 * back for the response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Dapper;
using Polly;
using Talnomex.Dashboard.Backend.Data;
using Talnomex.Dashboard.Backend.Models;
using System.Data;
using MySqlConnector;
using System.Net;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class WashbaysController : ControllerBase
{
    /// <summary>
    /// Responses: 400 for a missing supplier or bad configuration, 502 when the web server path
    /// fails, 500 for any other exception, and 200 otherwise. A 200 can still carry Success = false
    /// when the partner database has no active depots.
    /// </summary>
    [HttpPost("refresh-supplier-depots")]
    public async Task<IActionResult> RefreshSupplierDepots([FromBody] RefreshSupplierDepotsRequest request)
    {
        // A null request or a null SupplierCode both give null here, and a whitespace-only code
        // trims to empty, so all three are rejected by the next check.
        var supplierCode = request?.SupplierCode?.Trim();
        if (string.IsNullOrWhiteSpace(supplierCode))
        {
            return BadRequest(new { Message = "No Supplier Was Selected" });
        }

        // Table creation, lookups, remote calls and the sync all sit in this try, so any exception
        // that escapes them ends in the generic 500 at the bottom.
        try
        {
            // Ensure the washbay depot tables exist
            using (var connection = _dbConnectionFactory.CreateConnection())
            {
                // Runs on every call, and IF NOT EXISTS makes repeat runs harmless. The two tables
                // spell the supplier column differently (supplier_code and suppliercode), and the
                // later deletes and reads depend on that spelling.
                await connection.ExecuteAsync(@"
                    CREATE TABLE IF NOT EXISTS st_washbay_depots (
                        depotcode INT NOT NULL,
                        depotname VARCHAR(150) NOT NULL,
                        supplier_code VARCHAR(50) NOT NULL,
                        PRIMARY KEY (depotcode, supplier_code)
                    );
                    CREATE TABLE IF NOT EXISTS st_washbay_depots_types (
                        washtype INT NOT NULL,
                        depotcode INT NOT NULL,
                        suppliercode VARCHAR(50) NOT NULL,
                        washtypename VARCHAR(150) NOT NULL,
                        PRIMARY KEY (washtype, depotcode, suppliercode)
                    );");

                // Query the intercompany_partners master for connection details
                dynamic conn = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT 
                        ip.id,
                        ip.partner_name AS PartnerName,
                        COALESCE(ip.connection_mode, 'DIRECT_DB') AS ConnectionMode,
                        COALESCE(NULLIF(ip.target_database, ''), '') AS TargetDatabase,
                        COALESCE(NULLIF(ip.server_host, ''), '') AS ServerHost,
                        COALESCE(ip.server_port, 3306) AS ServerPort,
                        COALESCE(NULLIF(ip.server_user, ''), '') AS ServerUser,
                        COALESCE(NULLIF(ip.server_password, ''), '') AS ServerPassword,
                        COALESCE(NULLIF(ip.api_url, ''), '') AS ApiUrl,
                        COALESCE(NULLIF(ip.api_key, ''), '') AS ApiKey,
                        COALESCE(NULLIF(ip.api_secret, ''), '') AS ApiSecret,
                        ip.supplier_code AS SupplierCode,
                        ip.washbay_supplier_code AS WashbaySupplierCode
                    FROM intercompany_partners ip
                    WHERE (TRIM(ip.washbay_supplier_code) = @SupplierCode 
                        OR TRIM(ip.supplier_code) = @SupplierCode 
                        OR TRIM(ip.client_code) = @SupplierCode 
                        OR TRIM(ip.partner_name) = @SupplierCode
                        OR TRIM(ip.target_database) = @SupplierCode)
                      AND ip.is_active = 'Y'
                    LIMIT 1;", new { SupplierCode = supplierCode });
                // The fallback starts from subgeneralinfo and uses LEFT JOINs. A supplier with no
                // matching partner therefore still yields a row, whose partner columns go through
                // COALESCE: connection mode becomes 'DIRECT_DB', port becomes 3306 and strings
                // become empty. API key and secret come from external_api_credentials when the
                // partner row lacks them.
                if (conn == null)
                {
                    // Fall back to the supplier master joined with partners and external API credentials
                    conn = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                        SELECT 
                            ip.id,
                            ip.partner_name AS PartnerName,
                            COALESCE(ip.connection_mode, 'DIRECT_DB') AS ConnectionMode,
                            COALESCE(NULLIF(ip.target_database, ''), '') AS TargetDatabase,
                            COALESCE(NULLIF(ip.server_host, ''), '') AS ServerHost,
                            COALESCE(ip.server_port, 3306) AS ServerPort,
                            COALESCE(NULLIF(ip.server_user, ''), '') AS ServerUser,
                            COALESCE(NULLIF(ip.server_password, ''), '') AS ServerPassword,
                            COALESCE(NULLIF(ip.api_url, ''), '') AS ApiUrl,
                            COALESCE(NULLIF(ip.api_key, ''), NULLIF(eac.api_key, ''), '') AS ApiKey,
                            COALESCE(NULLIF(ip.api_secret, ''), NULLIF(eac.api_secret_raw, ''), '') AS ApiSecret,
                            si.CRNUMBER AS SupplierCode,
                            ip.washbay_supplier_code AS WashbaySupplierCode
                        FROM subgeneralinfo si
                        LEFT JOIN intercompany_partners ip 
                            ON (TRIM(ip.washbay_supplier_code) = TRIM(si.CRNUMBER) 
                                OR TRIM(ip.supplier_code) = TRIM(si.CRNUMBER) 
                                OR TRIM(ip.client_code) = TRIM(si.CRNUMBER) 
                                OR TRIM(ip.partner_name) = TRIM(si.CRNUMBER) 
                                OR TRIM(ip.partner_name) = TRIM(si.CRNAME)
                                OR TRIM(ip.target_database) = TRIM(si.CRNUMBER)
                                OR TRIM(ip.target_database) = TRIM(si.CRNAME))
                            AND ip.is_active = 'Y'
                        LEFT JOIN external_api_credentials eac 
                            ON (TRIM(eac.sub_code) = TRIM(si.CRNUMBER) OR TRIM(eac.client_name) = TRIM(si.CRNAME)) 
                            AND eac.is_active = 'Y'
                        WHERE TRIM(si.CRNUMBER) = @SupplierCode
                        LIMIT 1;", new { SupplierCode = supplierCode });
                }

                // conn is still null when neither query matched. The ?. and ?? then make every
                // setting an empty string, which leads to the 400 response further down.
                string targetDatabase = Convert.ToString(conn?.TargetDatabase ?? "").Trim();
                string mode = Convert.ToString(conn?.ConnectionMode ?? "TOKEN_API").Trim();
                // Anything other than REST_API (compared without case) maps to TOKEN_API; for
                // example, the SQL default 'DIRECT_DB' becomes 'TOKEN_API'.
                mode = mode.Equals("REST_API", StringComparison.OrdinalIgnoreCase) ? "REST_API" : "TOKEN_API";

                string serverUrl   = Convert.ToString(conn?.ApiUrl ?? "").Trim();
                string credKey     = Convert.ToString(conn?.ApiKey ?? "").Trim();
                string credSecret  = Convert.ToString(conn?.ApiSecret ?? "").Trim();

                var list = new List<TWashbayDepotItem>();

                // Local specified target_database or web server URL
                if (!string.IsNullOrWhiteSpace(targetDatabase))
                {
                    string peerHost = Convert.ToString(conn?.ServerHost ?? "").Trim();
                    // Both queries default server_port to 3306 through COALESCE, so a matched row
                    // normally has a port here; Convert.ToInt32 turns the database value into an
                    // int.
                    int? peerPort = conn?.ServerPort != null ? (int?)Convert.ToInt32(conn.ServerPort) : null;
                    string peerUser = Convert.ToString(conn?.ServerUser ?? "");
                    string peerPass = Convert.ToString(conn?.ServerPassword ?? "");

                    IDbConnection peerConn;
                    if (!string.IsNullOrWhiteSpace(peerHost) && peerHost != "localhost" && peerHost != "127.0.0.1" && peerPort.HasValue && peerPort.Value > 0)
                    {
                        peerConn = _dbConnectionFactory.CreateConnectionWithCustomSettings(peerHost, peerPort.Value, peerUser, peerPass, targetDatabase);
                    }
                    else
                    {
                        peerConn = _dbConnectionFactory.CreateConnectionForDatabase(targetDatabase);
                    }

                    // Disposes the partner connection once both reads finish, including on the
                    // early return below.
                    using (peerConn)
                    {
                        // Fetch depots from peer target database
                        var peerDepots = (await peerConn.QueryAsync<dynamic>(@"
                            SELECT DEPOTCODE AS DepotCode, DEPOTNAME AS DepotName 
                            FROM washbay_depots 
                            WHERE (SUSPENDED IS NULL OR SUSPENDED != 'Y')
                            ORDER BY DEPOTNAME ASC;")).ToList();

                        // Fetch wash types from peer target database
                        var peerWashTypes = (await peerConn.QueryAsync<dynamic>(@"
                            SELECT `NO` AS WashType, NAME AS WashTypeName 
                            FROM washtypes 
                            WHERE NAME IS NOT NULL AND TRIM(NAME) != ''
                            ORDER BY NAME ASC;")).ToList();

                        // Returns before the sync transaction, so the supplier's existing local
                        // rows stay as they were.
                        if (!peerDepots.Any())
                        {
                            return Ok(new { Success = false, Message = $"Connected to partner database '{targetDatabase}', but no active washbay depots were found.", Depots = new List<object>(), WashTypes = new List<object>() });
                        }

                        // Pairs every depot with every wash type. For example, 3 depots and 4 wash
                        // types give 12 items, each depot repeated once per type.
                        foreach (var d in peerDepots)
                        {
                            int depotCode = Convert.ToInt32(d.DepotCode);
                            // A null DepotName becomes a placeholder built from the code, for
                            // example "Depot #7".
                            string depotName = $"{d.DepotName ?? $"Depot #{depotCode}"}";

                            if (peerWashTypes.Any())
                            {
                                foreach (var wt in peerWashTypes)
                                {
                                    list.Add(new TWashbayDepotItem
                                    {
                                        DepotCode = depotCode,
                                        DepotName = depotName,
                                        Washtype = Convert.ToInt32(wt.WashType),
                                        Washname = $"{wt.WashTypeName ?? $"Wash Type #{wt.WashType}"}"
                                    });
                                }
                            }
                            else
                            {
                                // With no wash types at all, each depot still gets one item, using
                                // wash type 1 named "Standard Wash".
                                list.Add(new TWashbayDepotItem
                                {
                                    DepotCode = depotCode,
                                    DepotName = depotName,
                                    Washtype = 1,
                                    Washname = "Standard Wash"
                                });
                            }
                        }
                    }
                }
                else if (!string.IsNullOrWhiteSpace(serverUrl))
                {
                    string baseUrl = serverUrl;
                    if (!baseUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !baseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    {
                        baseUrl = "http://" + baseUrl;
                    }

                    // The URL must parse as absolute with a non-empty host. Otherwise the request
                    // ends with 400 and the local tables are left alone.
                    if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var serverUri) || string.IsNullOrWhiteSpace(serverUri.Host))
                    {
                        return BadRequest(new { Message = $"Invalid Web Server URL '{serverUrl}' configured for supplier '{supplierCode}'. Hostname could not be parsed." });
                    }

                    bool useHttps = serverUri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase);
                    string host = serverUri.Host;
                    // For an absolute http or https Uri, Port is already filled in, including the
                    // scheme's default. The 443/80 choice only covers a non-positive value.
                    int port = serverUri.Port > 0 ? serverUri.Port : (useHttps ? 443 : 80);
                    string portText = port.ToString();
                    string scheme = useHttps ? "https" : "http";
                    string databasePath = serverUri.AbsolutePath.Trim('/');

                    var handler = new HttpClientHandler();
                    // The 25-second timeout applies to each candidate request separately, so
                    // trying all four can take up to four times that.
                    using (var httpClient = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(25) })
                    {
                        // The key and secret are sent as a Basic Authorization header, base64 of
                        // "key:secret". They also appear as path segments in each candidate URL.
                        var authBytes = Encoding.UTF8.GetBytes(credKey + ":" + credSecret);
                        httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(authBytes));
                        httpClient.DefaultRequestHeaders.Accept.Clear();
                        httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                        // Four URLs are tried in this order: two service class names, each first
                        // with the database segment and then with a fixed literal segment in its
                        // place. EscapeDataString keeps a slash inside the path, key or secret
                        // within a single segment.
                        var candidateUrls = new List<string>
                        {
                            $"{scheme}://{host}:{portText}/datasnap/rest/TServerMethods1/GetWashbayDepots/{Uri.EscapeDataString(databasePath)}/{Uri.EscapeDataString(credKey)}/{Uri.EscapeDataString(credSecret)}",
                            $"{scheme}://{host}:{portText}/datasnap/rest/ServerMethods1/GetWashbayDepots/{Uri.EscapeDataString(databasePath)}/{Uri.EscapeDataString(credKey)}/{Uri.EscapeDataString(credSecret)}",
                            $"{scheme}://{host}:{portText}/datasnap/rest/TServerMethods1/GetWashbayDepots/%22%22/{Uri.EscapeDataString(credKey)}/{Uri.EscapeDataString(credSecret)}",
                            $"{scheme}://{host}:{portText}/datasnap/rest/ServerMethods1/GetWashbayDepots/%22%22/{Uri.EscapeDataString(credKey)}/{Uri.EscapeDataString(credSecret)}"
                        };

                        string lastResponseText = null;
                        Exception lastException = null;
                        // A success status stops the loop. A failure status keeps its body and
                        // moves on, and an exception is remembered and skipped. After the loop,
                        // lastResponseText holds the successful body, or else the last non-success
                        // body that was read.
                        foreach (var url in candidateUrls)
                        {
                            try
                            {
                                var response = await httpClient.GetAsync(url);
                                if (response.IsSuccessStatusCode)
                                {
                                    lastResponseText = await response.Content.ReadAsStringAsync();
                                    break;
                                }
                                lastResponseText = await response.Content.ReadAsStringAsync();
                            }
                            catch (Exception requestEx)
                            {
                                lastException = requestEx;
                            }
                        }

                        // Stays null only when no candidate produced any response body, which in
                        // this loop means every request threw.
                        if (lastResponseText == null)
                        {
                            return StatusCode(502, new { Message = "Error Connection To Web Server : " + (lastException?.Message ?? "Server did not respond") });
                        }

                        // A non-success body can reach the parser as well. It is rejected here
                        // only if it does not parse or FResult is false.
                        var depotsJson = ParseDataSnapWashbayDepots(lastResponseText);
                        if (depotsJson == null || !depotsJson.FResult)
                        {
                            string error = depotsJson?.FError ?? "Error Getting Depots From Supplier";
                            return StatusCode(502, new { Message = error });
                        }

                        // A null FList becomes an empty list. The sync below then deletes all of
                        // this supplier's rows and inserts none.
                        list = depotsJson.FList ?? new List<TWashbayDepotItem>();
                    }
                }
                else
                {
                    // Both the database and the web server setting are empty, which includes the
                    // case where no configuration row was found. Nothing is deleted.
                    return BadRequest(new { Message = $"Supplier '{supplierCode}' has neither an active Target Database nor a Web Server URL configured in Intercompany Hub. Please configure the sister company in Administration -> Intercompany Setup." });
                }

                // Execute database syncing logic (peer database or web server data)
                if (connection.State != ConnectionState.Open) connection.Open();

                // The deletes and inserts commit together. If any statement fails, the rollback
                // keeps the supplier's previous rows, and the rethrow reaches the outer catch as a
                // 500.
                using (var transaction = connection.BeginTransaction())
                {
                    try
                    {
                        // 1. Clear old records for this supplier
                        await connection.ExecuteAsync("DELETE FROM st_washbay_depots WHERE supplier_code = @SupplierCode", new { SupplierCode = supplierCode }, transaction);
                        // Both tables are cleared for this supplier only; other suppliers' rows
                        // are untouched.
                        await connection.ExecuteAsync("DELETE FROM st_washbay_depots_types WHERE suppliercode = @SupplierCode", new { SupplierCode = supplierCode }, transaction);

                        // 2. Insert the fresh depots and wash types
                        var insertedDepotCodes = new HashSet<int>();
                        foreach (var item in list)
                        {
                            // Insert into st_washbay_depots if not already inserted in this call
                            if (!insertedDepotCodes.Contains(item.DepotCode))
                            {
                                await connection.ExecuteAsync(@"
                                    INSERT INTO st_washbay_depots (depotcode, depotname, supplier_code)
                                    VALUES (@DepotCode, @DepotName, @SupplierCode)
                                    ON DUPLICATE KEY UPDATE depotname = @DepotName;",
                                    new
                                    {
                                        DepotCode = item.DepotCode,
                                        DepotName = string.IsNullOrWhiteSpace(item.DepotName) ? $"Depot #{item.DepotCode}" : item.DepotName.Trim(),
                                        SupplierCode = supplierCode
                                    },
                                    transaction);
                                insertedDepotCodes.Add(item.DepotCode);
                            }

                            // Insert into st_washbay_depots_types
                            await connection.ExecuteAsync(@"
                                INSERT INTO st_washbay_depots_types (washtype, depotcode, suppliercode, washtypename)
                                VALUES (@WashType, @DepotCode, @SupplierCode, @WashTypeName)
                                ON DUPLICATE KEY UPDATE washtypename = @WashTypeName;",
                                new
                                {
                                    WashType = item.Washtype,
                                    DepotCode = item.DepotCode,
                                    SupplierCode = supplierCode,
                                    WashTypeName = string.IsNullOrWhiteSpace(item.Washname) ? $"Wash Type #{item.Washtype}" : item.Washname.Trim()
                                },
                                transaction);
                        }

                        transaction.Commit();
                    }
                    catch
                    {
                        transaction.Rollback();
                        throw;
                    }
                }

                // Read after the commit, so the response shows what is now stored for the supplier
                // and not the raw fetched list.
                var updatedDepots = await connection.QueryAsync<dynamic>("SELECT depotcode AS DepotCode, supplier_code AS SupplierCode, depotname AS DepotName FROM st_washbay_depots WHERE supplier_code = @SupplierCode ORDER BY depotname ASC", new { SupplierCode = supplierCode });
                var updatedWashTypes = await connection.QueryAsync<dynamic>("SELECT washtype AS WashType, depotcode AS DepotCode, suppliercode AS SupplierCode, washtypename AS WashTypeName FROM st_washbay_depots_types WHERE suppliercode = @SupplierCode ORDER BY washtypename ASC", new { SupplierCode = supplierCode });

                // Counts distinct depot codes, while list.Count counts every item. For example, 3
                // depots times 4 wash types report "3 depot(s) and 12 wash type record(s)".
                int depotCount = list.Select(i => i.DepotCode).Distinct().Count();

                return Ok(new
                {
                    Success = true,
                    Message = $"Successfully refreshed {depotCount} depot(s) and {list.Count} wash type record(s) for supplier '{supplierCode}'.",
                    Depots = updatedDepots,
                    WashTypes = updatedWashTypes
                });
            }
        }
        catch (Exception ex)
        {
            // Database failures, transaction errors and anything else uncaught all get this same
            // message prefix and status 500.
            return StatusCode(500, new { Message = $"Error Connection To Web Server : {ex.Message}" });
        }
    }
}
