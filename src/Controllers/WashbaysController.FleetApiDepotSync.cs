/*
 * Pulls depot status rows from a fleet API and upserts them into tblWashbayStatus. Connection
 * settings come from the request body or from environment variables. The public sync-tfn endpoint
 * holds WashbayOperationLockManager for the whole run and releases it in a finally block. The core
 * posts to WashbayDepotAsmx once per service type, merges the returned rows by DepotId, and writes
 * each row inside one MySQL transaction. Each row is inserted, or updates the active row with the
 * same DriverID. The response carries insert and update counts, or a 400, 502 or 500 error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;

namespace Talnomex.Dashboard.Backend.Controllers {
    [ApiController]
    [Route("api/[controller]")]
    public partial class WashbaysController : ControllerBase {
        /// <summary>
        /// Every request field that is null falls back to its environment value. The stored
        /// username, password and secret are used only when the effective address equals ADDRESS,
        /// compared case-insensitively.
        /// </summary>
        private async Task<IActionResult> SyncTfnDepotsCore(SyncTfnDepotsRequest requestParams) {
            string configuredAddress = Environment.GetEnvironmentVariable("ADDRESS");
            string address = requestParams.address ?? configuredAddress;
            // Stored credentials only ever go to the configured fleet API address.
            bool useConfiguredCredentials = string.Equals(address, configuredAddress, StringComparison.OrdinalIgnoreCase);
            // When the address differs from ADDRESS and the request omits a username, this stays
            // null and the request is rejected below with 400.
            string username = requestParams.username ?? (useConfiguredCredentials ? Environment.GetEnvironmentVariable("USERNAME") : null);
            string password = requestParams.password ?? (useConfiguredCredentials ? Environment.GetEnvironmentVariable("PASSWORD") : null);
            string authType = requestParams.authType ?? Environment.GetEnvironmentVariable("AUTH_TYPE") ?? "N";
            string authSecret = requestParams.authSecret ?? (useConfiguredCredentials ? Environment.GetEnvironmentVariable("AUTH_SECRET") : null) ?? string.Empty;
            // Null, empty and whitespace-only values are all rejected here, before any network or
            // database work starts.
            if (string.IsNullOrWhiteSpace(address) ||
                string.IsNullOrWhiteSpace(username) ||
                string.IsNullOrWhiteSpace(password)) {
                return BadRequest(new { success = false, message = "Missing fleet depot API connection settings." });
            }
            // Any other address than the configured one must be an http(s) URL on a host outside this machine and its network.
            if (!useConfiguredCredentials &&
                (!Uri.TryCreate(address, UriKind.Absolute, out var addressUri) ||
                 (addressUri.Scheme != Uri.UriSchemeHttps && addressUri.Scheme != Uri.UriSchemeHttp) ||
                 Services.TfnService.IsDisallowedInternalHost(addressUri.Host))) {
                return BadRequest(new { success = false, message = "Disallowed or invalid fleet depot API address." });
            }

            // Categories derived from AuxType:
            //   BW = Blocking Wiper  (-2)
            //   WM = Windshield Mop  (-1)
            //   CL = Cleanliness     ( 0)
            var serviceTypesToSync = new[]
            {
                new { serviceType = 0,  conditionKey = "ConditionCl" },
                new { serviceType = -1, conditionKey = "ConditionWm" },
                new { serviceType = -2, conditionKey = "ConditionBw" }
            };
            // Gathers the rows from all three API calls so they can be deduplicated together
            // afterwards.
            var allApiRows = new List<JsonElement>();
            // Built from environment variables. An unset variable interpolates as an empty value
            // in its segment, so the failure surfaces later, when the connection is opened inside
            // the try block.
            string connectionString =
                $"Server={Environment.GetEnvironmentVariable("MYSQLHOST")};" +
                $"Port={Environment.GetEnvironmentVariable("MYSQLPORT")};" +
                $"User ID={Environment.GetEnvironmentVariable("MYSQLUSER")};" +
                $"Password={Environment.GetEnvironmentVariable("MYSQLPASSWORD")};" +
                $"Database={Environment.GetEnvironmentVariable("MYSQLDATABASE")};" +
                $"SslMode=None;";
            // These counters are returned in the success response and count processed API rows,
            // not database rows affected.
            int inserted = 0;
            int updated = 0;

            // Any exception in this block is turned into a 500 carrying the exception message. The
            // transaction is then never committed.
            try {
                // One client is created and reused for all three posts. The request's abort token
                // cancels client creation, the posts, body reads and database calls.
                using var httpClient = await WashbayDepotAsmx.CreateClientAsync(address, username, password, HttpContext.RequestAborted);
                // Runs in array order: 0, then -1, then -2. That order decides which row survives
                // deduplication.
                foreach (var st in serviceTypesToSync) {
                    // The call sends a body fragment with the service type and GroupId "*", asking
                    // for all groups.
                    using var response = await WashbayDepotAsmx.PostAsync(
                        httpClient,
                        address,
                        "GetDepotsAllStatusDataEx9",
                        $@"<ServiceType>{st.serviceType}</ServiceType><GroupId>*</GroupId>",
                        HttpContext.RequestAborted);

                    // The first non-success status ends the whole sync with a 502 that carries the
                    // API body. Rows already collected are discarded, and the database has not yet
                    // been touched.
                    if (!response.IsSuccessStatusCode) {
                        var err = await response.Content.ReadAsStringAsync(HttpContext.RequestAborted);
                        return StatusCode(502, new { success = false, message = $"API error (ServiceType {st.serviceType}): {err}" });
                    }

                    var json = await response.Content.ReadAsStringAsync(HttpContext.RequestAborted);
                    // Two response shapes are accepted: a bare JSON array, or an object with a
                    // "data" array. Any other shape adds no rows, and no error is raised.
                    var doc = JsonDocument.Parse(json);
                    if (doc.RootElement.ValueKind == JsonValueKind.Array) allApiRows.AddRange(doc.RootElement.EnumerateArray());
                    else if (doc.RootElement.TryGetProperty("data", out var d) && d.ValueKind == JsonValueKind.Array) allApiRows.AddRange(d.EnumerateArray());
                }

                // Keeps the first row for each DepotId. A depot returned by the ServiceType 0 call
                // therefore wins over its -1 and -2 rows. ToString makes a numeric 12 and a string
                // "12" share one key. A row without DepotId gets a fresh Guid key and is never
                // merged.
                var distinctRows = allApiRows
                    .GroupBy(r => r.TryGetProperty("DepotId", out var d) ? d.ToString() : Guid.NewGuid().ToString())
                    .Select(g => g.First()).ToList();

                // The database connection opens only after every API call has succeeded.
                using var conn = await OpenMySqlConnectionAsync(connectionString);

                // The table check runs before the transaction begins, so the statements below can
                // assume the table exists.
                await EnsureWashbayStatusTableAsync(conn, HttpContext.RequestAborted);

                // All existence checks, inserts and updates share this transaction. They become
                // visible together at the commit after the loop.
                using var transaction = await conn.BeginTransactionAsync(HttpContext.RequestAborted);

                // Reads FactorIn from tblDepotSettings — falls back to 8.33 if not configured
                var depotSettings = await GetDepotSettingsAsync(conn, transaction);
                // Falls back to 8.33 both when no settings row is returned and when FactorIn is
                // null.
                double factorInMetersPerSecond = depotSettings?.FactorIn ?? 8.33;

                // Load depot name/code lookup for the insert/update loop
                var depotNameLookup = await GetDepotNameLookupAsync(conn, transaction);

                foreach (var row in distinctRows) {
                    // A missing DepotId becomes an empty string rather than null.
                    string externalDepotId = JsonGetString(row, "DepotId", "")?.Trim() ?? "";
                    int integrationServiceType = JsonGetInt(row, "ServiceType", 0);
                    int auxType = JsonGetInt(row, "AuxType", 0);
                    // BlockingWiperStatus is a char field — read JSON number directly
                    int blockingWiperStatus = 0;
                    // Numbers are read directly and strings are parsed, so "3" becomes 3 and "x"
                    // becomes 0. A non-integer number such as 1.5 makes GetInt32 throw, which ends
                    // the sync with a 500.
                    if (row.TryGetProperty("BlockingWiperStatus", out var bwProp))
                        blockingWiperStatus = bwProp.ValueKind == System.Text.Json.JsonValueKind.Number
                            ? bwProp.GetInt32()
                            : int.TryParse(bwProp.ToString(), out var bwNum) ? bwNum : 0;
                    int confIndex = JsonGetInt(row, "ConfIndex", 0);
                    int statusFlag = JsonGetInt(row, "StatusFlag", 0);
                    int ackFlag = JsonGetInt(row, "AckFlag", 0);
                    // Both spellings of the key are passed, so either casing in the API payload
                    // reaches the lane id resolution.
                    int agvId = ResolveIdentifierToLaneId(JsonGetNullableInt(row, "AgvId"), JsonGetNullableInt(row, "AgvID"));
                    bool startCond = JsonGetBool(row, "StartCond", false);
                    bool stopCond = JsonGetBool(row, "StopCond", false);
                    bool testCommand = JsonGetBool(row, "TestCommand", false);
                    bool checksumOk = JsonGetBool(row, "CheckSumOk", false);
                    bool msgInProgress = JsonGetBool(row, "MsgInProgress", false);
                    int progressCode = JsonGetInt(row, "ProgressCode", 0);
                    bool reportNow = JsonGetBool(row, "ReportNow", false);
                    int extErrCode = JsonGetInt(row, "ExtErrCode", 0);
                    string internalStates = JsonGetString(row, "InternalStates");
                    string version = JsonGetString(row, "Version");

                    // The trimmed DriverID is the key used to match existing rows. It is null when
                    // the field is absent.
                    string driverId = JsonGetString(row, "DriverID", null)?.Trim();
                    int groupId = JsonGetInt(row, "GroupID", 0);
                    double lat = JsonGetDouble(row, "Latitude", 0);
                    double lon = JsonGetDouble(row, "Longitude", 0);
                    double gisAngle = JsonGetDouble(row, "GISAngle", 0);
                    double speedKph = JsonGetDouble(row, "SpeedKph", 0);

                    double lastMotionSeconds = JsonGetDouble(row, "LastMotionSeconds", 0);
                    // Converts kilometres per hour to metres per second. For example, 36 kph
                    // becomes 10 m/s.
                    double speedMetersPerSecond = speedKph / 3.6;
                    double inTime = 0;

                    // Worked example: 36 kph gives 10 m/s. With the default factor 8.33 and
                    // LastMotionSeconds 5, InTime = 10 / 8.33 + 5 ≈ 6.2. A speed or factor of zero
                    // or below leaves InTime equal to LastMotionSeconds.
                    if (factorInMetersPerSecond > 0 && speedMetersPerSecond > 0) {
                        inTime = (speedMetersPerSecond / factorInMetersPerSecond) + lastMotionSeconds;
                    } else {
                        // Fallback to legacy api logic if speed is 0
                        inTime = lastMotionSeconds;
                    }

                    string commStatus = JsonGetString(row, "CommStatus");
                    string statusMessage = JsonGetString(row, "StatusMessage");
                    var statusAddedTime = JsonGetDateTime(row, "StatusAddedTime");
                    bool confirmed = JsonGetBool(row, "Confirmed", false);
                    int statusAddedBy = JsonGetInt(row, "StatusAddedBy", 0);

                    string vehicleRegNo = JsonGetString(row, "VehicleRegNo");
                    string vehicleName = JsonGetString(row, "VehicleName");
                    string vin = JsonGetString(row, "VIN");
                    string vehicleId = JsonGetString(row, "VehicleID");
                    string axleCount = JsonGetString(row, "axleCount");
                    int axlesCount = JsonGetInt(row, "axlesCount", 0);

                    // PassQty is the per-depot wash count, read directly from the API row.
                    int passQty = JsonGetInt(row, "PassQty", 0);

                    double temperature = JsonGetDouble(row, "Temperature", 0);
                    int vibrationCountsMin = JsonGetInt(row, "VibrationCountsMin", 0);
                    int txReceived = JsonGetInt(row, "TxReceived", 0);
                    int txSent = JsonGetInt(row, "TxSent", 0);
                    int txCorrupted = JsonGetInt(row, "TxCorrupted", 0);
                    int noRxSeconds = JsonGetInt(row, "NoRxSeconds", 0);
                    double detergentTemperature = JsonGetDouble(row, "DetergentTemperature", 0);
                    double vBatt = JsonGetDouble(row, "vBatt", 0);
                    double vCap = JsonGetDouble(row, "vCap", 0);
                    double argonDp = JsonGetDouble(row, "ArgonDP", 0);
                    bool sponge300Pressed = JsonGetBool(row, "Sponge300Pressed", false);
                    bool argonOk = JsonGetBool(row, "ArgonOk", false);
                    double detPower = JsonGetDouble(row, "DetPower", 0);

                    // Window data extraction
                    int winOkRight = JsonGetInt(row, "WinOkRight", 0);
                    int winNOkRight = JsonGetInt(row, "WinNOkRight", 0);
                    int winFoamRight = JsonGetInt(row, "WinFoamRight", 0);
                    int winOkLeft = JsonGetInt(row, "WinOkLeft", 0);
                    int winNOkLeft = JsonGetInt(row, "WinNOkLeft", 0);
                    int winFoamLeft = JsonGetInt(row, "WinFoamLeft", 0);

                    // True only when ConfIndex is positive. Zero or a negative value stores false.
                    bool deptStatus = confIndex > 0;

                    bool washbayExists = false;
                    // A blank or missing DriverID skips the lookup, so the row is always inserted
                    // and counted as inserted. Repeated syncs therefore add a new row each time.
                    if (!string.IsNullOrWhiteSpace(driverId)) {
                        using var existsCmd = conn.CreateCommand();
                        existsCmd.Transaction = transaction;
                        // Only rows with is_active = 1 count, so inactive rows for the same driver
                        // never block an insert.
                        existsCmd.CommandText = "SELECT COUNT(*) FROM tblWashbayStatus WHERE DriverID = @DriverID AND is_active = 1";
                        existsCmd.Parameters.AddWithValue("@DriverID", driverId);
                        long count = Convert.ToInt64(await existsCmd.ExecuteScalarAsync(HttpContext.RequestAborted));
                        washbayExists = count > 0;
                    }

                    // New rows are written with is_active 1 and laneneedsresetflag set to the
                    // database's current timestamp.
                    if (!washbayExists) {
                        using var cmd = conn.CreateCommand();
                        cmd.Transaction = transaction;
                        cmd.CommandText = @"
INSERT INTO tblWashbayStatus (
    Id, DepotId, is_active, laneneedsresetflag, ServiceType, AuxType, BlockingWiperStatus, ConfIndex,
    StatusFlag, AckFlag, AgvId, StartCond, StopCond, TestCommand, CheckSumOk, MsgInProgress,
    ProgressCode, ReportNow, ExtErrCode, InternalStates, version,
    DriverID, GroupID, Latitude, Longitude, GISAngle, SpeedKph, InTime, LastMotionSeconds,
    CommStatus, StatusMessage, StatusAddedTime, Confirmed, StatusAddedBy,
    VehicleRegNo, VehicleName, VIN, VehicleID, axleCount, axlesCount,
    PassQty, Temperature, VibrationCountsMin, TxReceived, TxSent, TxCorrupted,
    NoRxSeconds, DetergentTemperature, vBatt, vCap, ArgonDP, Sponge300Pressed,
    ArgonOk, DetPower, WinOkRight, WinNOkRight, WinFoamRight, WinOkLeft, WinNOkLeft, WinFoamLeft,
    DeptStatus
) VALUES (
    @Id, @DepotId, 1, CURRENT_TIMESTAMP, @ServiceType, @AuxType, @BlockingWiperStatus, @ConfIndex,
    @StatusFlag, @AckFlag, @AgvId, @StartCond, @StopCond, @TestCommand, @CheckSumOk, @MsgInProgress,
    @ProgressCode, @ReportNow, @ExtErrCode, @InternalStates, @Version,
    @DriverID, @GroupID, @Latitude, @Longitude, @GISAngle, @SpeedKph, @InTime, @LastMotionSeconds,
    @CommStatus, @StatusMessage, @StatusAddedTime, @Confirmed, @StatusAddedBy,
    @VehicleRegNo, @VehicleName, @VIN, @VehicleID, @axleCount, @axlesCount,
    @PassQty, @Temperature, @VibrationCountsMin, @TxReceived, @TxSent, @TxCorrupted,
    @NoRxSeconds, @DetergentTemperature, @vBatt, @vCap, @ArgonDP, @Sponge300Pressed,
    @ArgonOk, @DetPower, @WinOkRight, @WinNOkRight, @WinFoamRight, @WinOkLeft, @WinNOkLeft, @WinFoamLeft,
    @DeptStatus
)";
                        // The same helper fills the parameters for both the INSERT and the UPDATE.
                        // Both statements therefore rely on it to supply every placeholder they
                        // use, including @Id, @DepotId and @DriverID.
                        AddDepotParameters(cmd, externalDepotId, integrationServiceType, auxType, blockingWiperStatus,
                            confIndex, statusFlag, ackFlag, agvId, startCond, stopCond, testCommand, checksumOk, msgInProgress,
                            progressCode, reportNow, extErrCode, internalStates, version, driverId, groupId, lat, lon, gisAngle,
                            speedKph, inTime, lastMotionSeconds, commStatus, statusMessage, statusAddedTime, confirmed, statusAddedBy,
                            vehicleRegNo, vehicleName, vin, vehicleId, axleCount, axlesCount, passQty, temperature, vibrationCountsMin,
                            txReceived, txSent, txCorrupted, noRxSeconds, detergentTemperature, vBatt, vCap, argonDp, sponge300Pressed,
                            argonOk, detPower, winOkRight, winNOkRight, winFoamRight, winOkLeft, winNOkLeft, winFoamLeft, deptStatus, depotNameLookup);

                        await cmd.ExecuteNonQueryAsync(HttpContext.RequestAborted);
                        inserted++;
                    } else {
                        // Check for AGV ID changes and reset wash status if necessary
                        using var checkAgvCmd = conn.CreateCommand();
                        checkAgvCmd.Transaction = transaction;
                        checkAgvCmd.CommandText = "SELECT AgvId FROM tblWashbayStatus WHERE DriverID = @DriverID AND is_active = 1";
                        checkAgvCmd.Parameters.AddWithValue("@DriverID", driverId);
                        var existingAgvObj = await checkAgvCmd.ExecuteScalarAsync(HttpContext.RequestAborted);
                        // A stored AgvId that is null or not numeric skips the comparison, so
                        // WashStatus is left as it is.
                        if (existingAgvObj != null && int.TryParse(existingAgvObj.ToString(), out int existingAgvId)) {
                            if (existingAgvId != agvId) {
                                using var clearActiveCmd = conn.CreateCommand();
                                clearActiveCmd.Transaction = transaction;
                                // When the resolved lane id differs from the stored one,
                                // WashStatus is reset to 0 for all active rows of this driver. The
                                // full UPDATE that follows writes the same AgvId again.
                                clearActiveCmd.CommandText = "UPDATE tblWashbayStatus SET AgvId = @AgvId, WashStatus = 0 WHERE DriverID = @DriverID AND is_active = 1";
                                clearActiveCmd.Parameters.AddWithValue("@AgvId", agvId);
                                clearActiveCmd.Parameters.AddWithValue("@DriverID", driverId);
                                await clearActiveCmd.ExecuteNonQueryAsync(HttpContext.RequestAborted);
                            }
                        }

                        using var cmd = conn.CreateCommand();
                        cmd.Transaction = transaction;
                        // DepotId, DriverID and GroupID are not in the SET list, so an existing
                        // row keeps its original values for them. The WHERE clause touches every
                        // active row with this DriverID.
                        cmd.CommandText = @"
UPDATE tblWashbayStatus SET
    is_active=1, laneneedsresetflag=CURRENT_TIMESTAMP, ServiceType=@ServiceType, AuxType=@AuxType, BlockingWiperStatus=@BlockingWiperStatus, ConfIndex=@ConfIndex,
    StatusFlag=@StatusFlag, AckFlag=@AckFlag, AgvId=@AgvId, StartCond=@StartCond, StopCond=@StopCond, TestCommand=@TestCommand, CheckSumOk=@CheckSumOk, MsgInProgress=@MsgInProgress,
    ProgressCode=@ProgressCode, ReportNow=@ReportNow, ExtErrCode=@ExtErrCode, InternalStates=@InternalStates, version=@Version,
    Latitude=@Latitude, Longitude=@Longitude, GISAngle=@GISAngle, SpeedKph=@SpeedKph, InTime=@InTime, LastMotionSeconds=@LastMotionSeconds,
    CommStatus=@CommStatus, StatusMessage=@StatusMessage, StatusAddedTime=@StatusAddedTime, Confirmed=@Confirmed, StatusAddedBy=@StatusAddedBy,
    VehicleRegNo=@VehicleRegNo, VehicleName=@VehicleName, VIN=@VIN, VehicleID=@VehicleID, axleCount=@axleCount, axlesCount=@axlesCount,
    PassQty=@PassQty, Temperature=@Temperature, VibrationCountsMin=@VibrationCountsMin, TxReceived=@TxReceived, TxSent=@TxSent, TxCorrupted=@TxCorrupted,
    NoRxSeconds=@NoRxSeconds, DetergentTemperature=@DetergentTemperature, vBatt=@vBatt, vCap=@vCap, ArgonDP=@ArgonDP, Sponge300Pressed=@Sponge300Pressed,
    ArgonOk=@ArgonOk, DetPower=@DetPower, WinOkRight=@WinOkRight, WinNOkRight=@WinNOkRight, WinFoamRight=@WinFoamRight, WinOkLeft=@WinOkLeft, WinNOkLeft=@WinNOkLeft, WinFoamLeft=@WinFoamLeft,
    DeptStatus=@DeptStatus
WHERE DriverID = @DriverID AND is_active = 1";

                        AddDepotParameters(cmd, externalDepotId, integrationServiceType, auxType, blockingWiperStatus,
                            confIndex, statusFlag, ackFlag, agvId, startCond, stopCond, testCommand, checksumOk, msgInProgress,
                            progressCode, reportNow, extErrCode, internalStates, version, driverId, groupId, lat, lon, gisAngle,
                            speedKph, inTime, lastMotionSeconds, commStatus, statusMessage, statusAddedTime, confirmed, statusAddedBy,
                            vehicleRegNo, vehicleName, vin, vehicleId, axleCount, axlesCount, passQty, temperature, vibrationCountsMin,
                            txReceived, txSent, txCorrupted, noRxSeconds, detergentTemperature, vBatt, vCap, argonDp, sponge300Pressed,
                            argonOk, detPower, winOkRight, winNOkRight, winFoamRight, winOkLeft, winNOkLeft, winFoamLeft, deptStatus, depotNameLookup);

                        await cmd.ExecuteNonQueryAsync(HttpContext.RequestAborted);
                        // Counts once per API row, however many database rows the UPDATE changed.
                        updated++;
                    }
                }

                // The commit happens only after every row is processed. An exception or
                // cancellation before this point leaves none of this sync's writes committed.
                await transaction.CommitAsync(HttpContext.RequestAborted);
                // The message reports the combined total. For example, 3 inserts and 5 updates
                // give "Synced 8 depots".
                return Ok(new { success = true, inserted, updated, message = $"Synced {inserted + updated} depots from Fleet API." });
            } catch (Exception ex) {
                // Every failure after validation, whether a database, parse, network or
                // cancellation error, is reported here as a 500 with the exception text.
                return StatusCode(500, new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// Wraps the core in WashbayOperationLockManager. Another call that reaches this lock waits
        /// here until the current run releases it.
        /// </summary>
        [HttpPost("sync-tfn")]
        public async Task<IActionResult> SyncTfnDepots([FromBody] SyncTfnDepotsRequest? requestParams) {
            // The wait is outside the try block. If the request is cancelled while waiting,
            // Release is not called for a lock that was never acquired.
            await WashbayOperationLockManager.WaitAsync(HttpContext.RequestAborted);
            try {
                // A missing body becomes a default request, so every setting comes from the
                // environment variables.
                return await SyncTfnDepotsCore(requestParams ?? new());
            } finally {
                // Runs on success, on error results and on exceptions, so the lock is released no
                // matter how the core exits.
                WashbayOperationLockManager.Release();
            }
        }
    }
}
