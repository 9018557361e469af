/*
 * Pushes one diesel order from the dieseltrans table to FuelU 2.0 and returns a FuelU2Response
 * describing the outcome. CreateOrderAsync reads the order, returns early if it already carries a
 * FuelU 2.0 order id and OTP, then resolves the depot, credentials, auto-cancel days, fill amount,
 * vehicle and driver from local tables. A vehicle or driver without a stored GUID is registered on
 * FuelU 2.0 first, and the returned id is used in the request. Each validation or provisioning
 * failure after the depot lookup is recorded through MarkOrderPushFailedAsync before a failed
 * response is returned. The final request goes through ExecuteCreateOrderRequestAsync on the same
 * connection.
 */
using System;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Polly;
using Polly.Retry;
using Talnomex.Dashboard.Backend.Models.DieselTransactions;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class FuelU2Service : Talnomex.Dashboard.Backend.Services.IFuelU2Service
    {

        /// <summary>
        /// Returns a failed response rather than throwing for missing data, missing configuration
        /// and provisioning errors; exceptions from the order, truck and driver queries are not
        /// caught here and propagate to the caller.
        /// </summary>
        public async Task<FuelU2Response> CreateOrderAsync(int orderNo, string targetDatabase = null)
        {
            // The connection is disposed when the method returns, and every later query and helper
            // call shares it, so EnsureTablesExistAsync must run before any of them.
            using var connection = OpenConnection(targetDatabase);
            await EnsureTablesExistAsync(connection);

            var orderRow = await connection.QueryFirstOrDefaultAsync<dynamic>(
                "SELECT * FROM dieseltrans WHERE ODERNO = @OrderNo LIMIT 1", new { OrderNo = orderNo });

            // An unknown order number is reported without calling MarkOrderPushFailedAsync, since
            // there is no row to mark.
            if (orderRow == null)
                return new FuelU2Response { Status = false, Msg = $"Order #{orderNo} not found." };

            // Idempotency: check if this order is already authorized on FuelU 2.0
            string existingFuelu2OrderId = Convert.ToString(orderRow.CRE_INVNO ?? "").Trim();
            string existingFuelu2OTP = Convert.ToString(orderRow.PASTELREF ?? "").Trim();
            // Both values must be present: CRE_INVNO must parse to a positive int and PASTELREF
            // must be non-blank. For example, "1234" and "5678" return OrderId 1234 with OTP
            // "5678" and no HTTP call, while "0" or a blank OTP lets the push run again.
            if (!string.IsNullOrWhiteSpace(existingFuelu2OrderId) && int.TryParse(existingFuelu2OrderId, out int parsedOrderId) && parsedOrderId > 0 && !string.IsNullOrWhiteSpace(existingFuelu2OTP))
            {
                return new FuelU2Response
                {
                    Status = true,
                    OrderId = parsedOrderId,
                    Otp = existingFuelu2OTP,
                    Msg = $"Order #{orderNo} is already authorized on FuelU 2.0 (Order #{parsedOrderId})."
                };
            }

            // Resolve depot mapping
            int depotCode = Convert.ToInt32(orderRow.DEPOTCODE ?? 0);
            dynamic depot = await connection.QueryFirstOrDefaultAsync<dynamic>(
                "SELECT * FROM diesel_depots WHERE DEPOTCODE = @DepotCode LIMIT 1", new { DepotCode = depotCode });
            if (depot == null)
            {
                // Fallback to dieseldepot table if the depot is not found in diesel_depots
                try
                {
                    // Any exception from this fallback query is swallowed, leaving depot null so
                    // the not-found branch below handles it.
                    depot = await connection.QueryFirstOrDefaultAsync<dynamic>(
                        "SELECT * FROM dieseldepot WHERE DEPOTCODE = @DepotCode LIMIT 1", new { DepotCode = depotCode });
                }
                catch { }
            }

            if (depot == null)
            {
                string err = $"Depot #{depotCode} not found for Order #{orderNo}.";
                await MarkOrderPushFailedAsync(connection, orderNo, err);
                return new FuelU2Response { Status = false, Msg = err };
            }

            string depotId = Convert.ToString(depot.fuelu2Depot ?? "").Trim();
            string supplierCode = Convert.ToString(depot.fuelu2Supplier ?? "").Trim();

            // Only the depot id must be a non-empty GUID; the supplier code may be blank and is
            // passed as-is to ResolveCredentialsAsync.
            if (!IsValidNonEmptyGuid(depotId))
            {
                string err = $"Depot #{depotCode} ({depot.DEPOTNAME}) does not have a valid Fuel U 2 Supplier Depot Link configured.";
                await MarkOrderPushFailedAsync(connection, orderNo, err);
                await LogApiErrorSafeAsync(connection, "/Orders", "POST", null, "CONFIG_MISSING_DEPOT", err, $"OrderNo={orderNo}, DepotCode={depotCode}", null, "SYSTEM");
                return new FuelU2Response { Status = false, Msg = err };
            }

            // Resolve credentials
            FuelU2Credentials creds;
            // Blank credentials and exceptions from ResolveCredentialsAsync both mark the order
            // failed, but only the blank case is also logged as an API error, and the exception
            // case returns the raw exception message.
            try
            {
                creds = await ResolveCredentialsAsync(connection, supplierCode);
                if (string.IsNullOrWhiteSpace(creds.Email) || string.IsNullOrWhiteSpace(creds.Password))
                {
                    string err = "Fuel U 2 API credentials (Login Email and Password) are not configured in API Servers (apino = 11) or Supplier API Access.";
                    await MarkOrderPushFailedAsync(connection, orderNo, err);
                    await LogApiErrorSafeAsync(connection, "/Users/login", "POST", null, "CONFIG_MISSING_CREDS", err, $"OrderNo={orderNo}, Supplier={supplierCode}", null, "SYSTEM");
                    return new FuelU2Response { Status = false, Msg = err };
                }
            }
            catch (Exception credEx)
            {
                await MarkOrderPushFailedAsync(connection, orderNo, credEx.Message);
                return new FuelU2Response { Status = false, Msg = credEx.Message };
            }

            // Falls back in order: the depot value if positive, then the companyinfo setting (NULL
            // becomes 1), then 1. A missing companyinfo row yields 0 from
            // QueryFirstOrDefaultAsync<int>, and the clamp on the next check turns it into 1.
            int autoCancelDays = Convert.ToInt32(depot.autocanceldays ?? 0);
            if (autoCancelDays <= 0)
            {
                try
                {
                    autoCancelDays = await connection.QueryFirstOrDefaultAsync<int>(
                        "SELECT COALESCE(autocanceldieselordersdays, 1) FROM companyinfo LIMIT 1"
                    );
                }
                catch
                {
                    autoCancelDays = 1;
                }

                if (autoCancelDays <= 0) autoCancelDays = 1;
            }
            // Rounds up and never goes below 1: 250.4 litres gives 251, while 0, 0.3 or a null
            // ORDERLITER gives 1.
            int maxFillAmount = (int)Math.Ceiling(Math.Max(1, Convert.ToDouble(orderRow.ORDERLITER ?? 0)));

            string horseRegNo = Convert.ToString(orderRow.HORSEREGNO ?? "").Trim();
            // Uppercases and drops everything but A-Z and 0-9, so "ab 12-cd" becomes "AB12CD".
            string cleanReg = Regex.Replace(horseRegNo.ToUpperInvariant(), @"[^A-Z0-9]", "");
            // If stripping removes every character, the uppercased raw value is used; if that is
            // blank too, the order fails below.
            if (string.IsNullOrWhiteSpace(cleanReg))
            {
                cleanReg = horseRegNo.ToUpperInvariant();
            }

            if (string.IsNullOrWhiteSpace(cleanReg))
            {
                string err = $"Order #{orderNo} does not have a valid Vehicle Registration Number.";
                await MarkOrderPushFailedAsync(connection, orderNo, err);
                return new FuelU2Response { Status = false, Msg = err };
            }

            // Lookup truck in truckinfo
            string vehicleId = "";
            int tankSize = 0;
            // The stored registration is uppercased with spaces and hyphens removed before
            // comparing, and when several rows match, one that already has a FuelU 2.0 truck id is
            // preferred.
            var truckRow = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                SELECT REGISTRATIONO, COALESCE(tanksize, 0) AS tanksize, COALESCE(fuelu2truckid, '') AS fuelu2truckid
                FROM truckinfo
                WHERE UPPER(REPLACE(REPLACE(COALESCE(REGISTRATIONO, ''), ' ', ''), '-', '')) = @CleanReg
                ORDER BY (TRIM(COALESCE(fuelu2truckid, '')) != '') DESC
                LIMIT 1", new { CleanReg = cleanReg });

            if (truckRow != null)
            {
                vehicleId = Convert.ToString(truckRow.fuelu2truckid ?? "").Trim();
                tankSize = Convert.ToInt32(truckRow.tanksize ?? 0);
            }

            // Uses 800 when no positive tank size is known and never reports less than the fill
            // amount: tank 600 with fill 900 gives 900, tank 0 with fill 251 gives 800.
            int vehicleCapacity = Math.Max(tankSize > 0 ? tankSize : 800, maxFillAmount);

            // Pre-provision vehicle on FuelU 2.0 if ID is missing
            if (!IsValidNonEmptyGuid(vehicleId))
            {
                _logger.LogInformation("Pre-provisioning FuelU2 vehicle {RegNo} (capacity {Cap}L) for Order #{OrderNo}", cleanReg, vehicleCapacity, orderNo);
                // A provisioning call that reports success but returns a non-GUID id is treated as
                // a failure too.
                var (okTruck, truckId, truckErr) = await ProvisionVehicleInternalAsync(connection, creds, cleanReg, vehicleCapacity);
                if (!okTruck || !IsValidNonEmptyGuid(truckId))
                {
                    string err = $"Failed to register vehicle '{horseRegNo}' on FuelU 2.0: {truckErr}";
                    await MarkOrderPushFailedAsync(connection, orderNo, err);
                    return new FuelU2Response { Status = false, Msg = err };
                }
                vehicleId = truckId;
            }

            // Lookup driver/controller in workemail
            string controllerCode = Convert.ToString(orderRow.controllernotification ?? "").Trim();
            string driverSlnCode = "";
            string driverName = "";
            string driverCell = "";
            string driverId = "";
            dynamic driverRow = null;

            // Pass 1: Match on SLNCODE (controllerCode) or on the last digits of the cell number
            if (!string.IsNullOrWhiteSpace(controllerCode))
            {
                // Keeps the last nine digits of the controller code for a suffix match on cell
                // numbers: "+27 82 123 4567" gives "821234567". Codes with fewer than nine digits
                // produce an empty tail, which disables the cell-number condition in the query.
                string ctrlDigits = new string(controllerCode.Where(char.IsDigit).ToArray());
                string ctrlTail = ctrlDigits.Length >= 9 ? ctrlDigits.Substring(ctrlDigits.Length - 9) : "";
                // An exact SLNCODE match sorts ahead of a cell-number match, and among equals a
                // row that already has a FuelU 2.0 driver id wins.
                driverRow = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT SLNCODE, SLNNAME, cellnumber, fuelu2driverid
                    FROM workemail
                    WHERE TRIM(SLNCODE) = @Ctrl
                       OR (@CtrlTail != '' AND REPLACE(REPLACE(REPLACE(COALESCE(cellnumber, ''), ' ', ''), '-', ''), '+', '') LIKE CONCAT('%', @CtrlTail))
                    ORDER BY (TRIM(SLNCODE) = @Ctrl) DESC, (TRIM(COALESCE(fuelu2driverid, '')) != '') DESC
                    LIMIT 1", new { Ctrl = controllerCode, CtrlTail = ctrlTail });
            }

            // Pass 2: Fallback to generic driver code
            if (driverRow == null)
            {
                // Also runs when the controller code is blank, since Pass 1 is skipped and
                // driverRow is still null.
                driverRow = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT SLNCODE, SLNNAME, cellnumber, fuelu2driverid
                    FROM workemail
                    WHERE TRIM(SLNCODE) = @GenericCode
                    LIMIT 1", new { GenericCode = GenericDriverCode });
            }

            // With no row at all, the generic code and mobile are used and driverId stays empty,
            // which forces the provisioning step below.
            driverSlnCode = driverRow != null ? Convert.ToString(driverRow.SLNCODE ?? GenericDriverCode).Trim() : GenericDriverCode;
            // The name falls back to the row's SLNCODE and then to the generic code when SLNNAME
            // is null.
            driverName = driverRow != null ? Convert.ToString(driverRow.SLNNAME ?? driverRow.SLNCODE ?? GenericDriverCode).Trim() : GenericDriverCode;
            driverCell = driverRow != null ? Convert.ToString(driverRow.cellnumber ?? "").Trim() : GenericDriverMobile;
            driverId = driverRow != null ? Convert.ToString(driverRow.fuelu2driverid ?? "").Trim() : "";
            // A row with a blank name or cell number still gets the generic values, so
            // provisioning never receives empty strings for these.
            if (string.IsNullOrWhiteSpace(driverName))
            {
                driverName = GenericDriverCode;
            }
            if (string.IsNullOrWhiteSpace(driverCell))
            {
                driverCell = GenericDriverMobile;
            }

            // Pre-provision driver on FuelU 2.0 if ID is missing
            if (!IsValidNonEmptyGuid(driverId))
            {
                _logger.LogInformation("Pre-provisioning FuelU2 driver '{DriverName}' ({SlnCode}) for Order #{OrderNo}", driverName, driverSlnCode, orderNo);
                // Registers the driver under the resolved SLNCODE, name and cell; a non-GUID id is
                // treated as failure even when the call reports success.
                var (okDriver, driverIdNew, driverErr) = await ProvisionDriverInternalAsync(connection, creds, driverSlnCode, driverName, driverCell);
                if (!okDriver || !IsValidNonEmptyGuid(driverIdNew))
                {
                    string err = $"Failed to register driver/controller '{driverName}' on FuelU 2.0: {driverErr}";
                    await MarkOrderPushFailedAsync(connection, orderNo, err);
                    return new FuelU2Response { Status = false, Msg = err };
                }
                driverId = driverIdNew;
            }

            // Execute HTTP CreateOrder
            var result = await ExecuteCreateOrderRequestAsync(
                connection,
                creds,
                orderNo,
                depotId,
                driverId,
                vehicleId,
                maxFillAmount,
                autoCancelDays,
                driverSlnCode,
                driverName,
                driverCell,
                cleanReg,
                vehicleCapacity,
                false
            );

            // The response from ExecuteCreateOrderRequestAsync is returned unchanged, with no
            // extra failure marking here.
            return result;
        }
    }
}
