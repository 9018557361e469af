/*
 * Sends one fuel order to the TFN Orders API and, when TFN rejects it, fixes the likely cause and
 * posts it again, ending with a TfnPushOrderResult whether the push worked, failed or threw. A
 * bearer token is fetched once; the order is posted; then, while the HTTP status still fails,
 * handlers for an unknown vehicle, a tank-capacity error, a rejected D1 product and an unknown
 * driver cellphone run in that order. Once a response returns 2xx, its body is checked for a real
 * validation success, and tank-capacity and driver handlers run again at that level. A retry
 * replaces the kept response only when it succeeds, so each later handler reads the most recent
 * kept failure. The D1 and driver steps change the caller's order entries in place, and every
 * later re-serialized body carries those changes.
 */
using Dapper;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Talnomex.Dashboard.Backend.Models;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class TfnService : ITfnService
    {
        /// <summary>
        /// environment picks the base URL through GetBaseUrl and is passed to every helper call.
        /// The credentials go to the token request and to each vehicle and driver helper.
        /// customerNumber also fills a blank order.CustomerNumber. Every exception inside the body
        /// is turned into a failed result, so callers get a result object and not a throw.
        /// </summary>
        public async Task<TfnPushOrderResult> PushOrderAndLoadAsync(
            TfnOrderSerializable order,
            string environment,
            string username,
            string password,
            string customerNumber)
        {
            // One try block covers the whole flow: token, HTTP calls, database lookups and JSON
            // parsing. An exception anywhere skips all later steps and lands in the EXCEPTION
            // result at the end.
            try
            {
                // ---------------------------------------------------------
                // STEP 1: Request Access Token (OAuth Bearer Token Request)
                // ---------------------------------------------------------
                var tokenResponse = await GetAccessTokenAsync(environment, username, password, customerNumber);

                // A missing response or a blank token stops the method before any order is sent.
                // The one token fetched here authorizes the first POST and every retry below, so
                // no later step asks for another.
                if (tokenResponse == null || string.IsNullOrWhiteSpace(tokenResponse.AccessToken))
                {
                    // ValidationResult is not set here, so it keeps the model's default. The
                    // HTTP_ERROR and EXCEPTION results set it explicitly.
                    return new TfnPushOrderResult
                    {
                        Success = false,
                        Message = "Failed to obtain TFN OAuth Bearer access token."
                    };
                }

                // ---------------------------------------------------------
                // STEP 2: Push Order (POST /api/Orders)
                // Auth: Bearer <access_token>
                // ---------------------------------------------------------
                var baseUrl = GetBaseUrl(environment);
                // Each POST in this method builds a fresh GUID for newRecordIdentifier, so the
                // first attempt and every retry go out under different record identifiers.
                var recordIdentifier = Guid.NewGuid().ToString();
                // The same URL shape, base URL plus /api/Orders with the GUID and api-version=3 in
                // the query, is rebuilt for each retry below.
                var freightPlusUrl = $"{baseUrl}/api/Orders?newRecordIdentifier={recordIdentifier}&api-version=3";

                // Ensure customer number is assigned correctly
                if (string.IsNullOrWhiteSpace(order.CustomerNumber))
                {
                    // A value the caller already set is kept. This change to the caller's object
                    // happens before the first serialization, so the customer number is in the
                    // first body and in every body built later.
                    order.CustomerNumber = customerNumber;
                }

                // These options are reused for every later serialization, so all retry bodies use
                // the same compact, unindented JSON as the first one.
                var serializeOptions = new JsonSerializerOptions
                {
                    WriteIndented = false
                };
                // orderJson holds the order as it is at this point. The vehicle and first
                // tank-capacity retries resend this exact string. The D1, driver and body-level
                // tank-capacity fallbacks re-serialize the changed order instead.
                string orderJson = JsonSerializer.Serialize(order, serializeOptions);

                // An HttpRequestMessage can be sent only once through HttpClient, so each retry
                // below builds its own request and does not reuse this one.
                using var orderRequest = new HttpRequestMessage(HttpMethod.Post, freightPlusUrl);

                // The bearer header goes on this request, not on the shared _httpClient, so the
                // client's default headers stay as they were.
                orderRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokenResponse.AccessToken);
                orderRequest.Content = new StringContent(orderJson, Encoding.UTF8, "application/json");

                // SendAsync does not throw on a 4xx or 5xx status. The body is read either way so
                // the handlers below can match TFN's error text against it.
                var orderResponse = await _httpClient.SendAsync(orderRequest);
                var orderResponseBody = await orderResponse.Content.ReadAsStringAsync();

                // Unknown-vehicle handler. It runs only on an HTTP failure whose body contains
                // "was not found on customer", in any case. It tries to register the vehicle and
                // then resend the order.
                if (!orderResponse.IsSuccessStatusCode && orderResponseBody.Contains("was not found on customer", StringComparison.OrdinalIgnoreCase))
                {
                    // Only the first entry's registration is handled, even when later entries name
                    // other vehicles. A missing entry list or a blank registration skips this
                    // handler, and the original failure goes on to the next check.
                    var firstEntry = order.Entries?.FirstOrDefault();
                    if (firstEntry != null && !string.IsNullOrWhiteSpace(firstEntry.VehicleRegistration))
                    {
                        // 500 litres is the fallback capacity. It stays when there is no
                        // connection factory, no truckinfo row, a non-positive tanksize, or when
                        // the lookup throws, because the empty catch keeps the defaults.
                        int tankSize = 500;
                        string? fleetNo = null;

                        if (_dbConnectionFactory != null)
                        {
                            try
                            {
                                using var conn = _dbConnectionFactory.CreateConnection();
                                // Spaces are removed, then the value is trimmed and upper-cased.
                                // For example, "ab 12 cd" becomes "AB12CD".
                                string regClean = firstEntry.VehicleRegistration.Replace(" ", "").Trim().ToUpper();
                                // A row matches if its space-stripped REGISTRATIONO equals the
                                // normalised value, or if the raw column equals the registration
                                // exactly as given. LIMIT 1 keeps only the first row returned.
                                var truckInfo = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                                    SELECT tanksize, FLEETNO 
                                    FROM truckinfo 
                                    WHERE REPLACE(REGISTRATIONO, ' ', '') = @RegClean 
                                       OR REGISTRATIONO = @Reg 
                                    LIMIT 1",
                                    new { RegClean = regClean, Reg = firstEntry.VehicleRegistration });

                                if (truckInfo != null)
                                {
                                    // A null tanksize becomes 0, and that does not replace the 500
                                    // default. Convert.ToInt32 rounds fractional numeric values to
                                    // the nearest integer rather than truncating them.
                                    int dbTankSize = Convert.ToInt32(truckInfo.tanksize ?? 0);
                                    if (dbTankSize > 0) tankSize = dbTankSize;
                                    // FLEETNO may be null. AddVehicleAsync then receives null as
                                    // the fleet number.
                                    fleetNo = truckInfo.FLEETNO?.ToString();
                                }
                            }
                            catch { }
                        }

                        // The capacity is raised so the new vehicle can hold the order. For
                        // example, with a tank size of 500 and MaxAllocation 612.3, Math.Ceiling
                        // gives 613, and 613 is sent.
                        if (firstEntry.MaxAllocation > tankSize)
                        {
                            tankSize = (int)Math.Ceiling(firstEntry.MaxAllocation);
                        }

                        // AddVehicleAsync gets the credentials, not the token, and receives the
                        // registration as entered, not normalised. A false result means no retry,
                        // and the original failure goes on to the tank-capacity check.
                        bool addedVehicle = await AddVehicleAsync(
                            environment,
                            username,
                            password,
                            customerNumber,
                            firstEntry.VehicleRegistration,
                            fleetNo,
                            tankSize);

                        if (addedVehicle)
                        {
                            // A new GUID keeps this retry from reusing the record identifier of
                            // the rejected first attempt.
                            var newGuid = Guid.NewGuid().ToString();
                            var newApplyUrl = $"{baseUrl}/api/Orders?newRecordIdentifier={newGuid}&api-version=3";

                            using var newRequest = new HttpRequestMessage(HttpMethod.Post, newApplyUrl);
                            newRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokenResponse.AccessToken);
                            // No order fields have changed yet, so resending orderJson is the same
                            // as re-serializing the order.
                            newRequest.Content = new StringContent(orderJson, Encoding.UTF8, "application/json");

                            var newResponse = await _httpClient.SendAsync(newRequest);
                            var newBody = await newResponse.Content.ReadAsStringAsync();

                            // If the retry fails, its response and body are dropped. The tank, D1
                            // and driver checks below then test the original "not found" body, not
                            // this retry's error.
                            if (newResponse.IsSuccessStatusCode)
                            {
                                orderResponse = newResponse;
                                orderResponseBody = newBody;
                            }
                        }
                    }
                }

                // Tank-capacity handler at the HTTP level. It runs if the first post, or the
                // unknown-vehicle retry, still left a failing status and IsTankCapacityError
                // matches the kept body.
                if (!orderResponse.IsSuccessStatusCode && IsTankCapacityError(orderResponseBody))
                {
                    // As in the vehicle handler, only the first entry's registration and
                    // MaxAllocation are used. An entry without a registration skips this handler
                    // entirely.
                    var firstEntry = order.Entries?.FirstOrDefault();
                    if (firstEntry != null && !string.IsNullOrWhiteSpace(firstEntry.VehicleRegistration))
                    {
                        // This normalised registration, not the raw one, is used both in the
                        // lookup and in the PUT through UpdateVehicleAsync.
                        string normalizedReg = firstEntry.VehicleRegistration.Replace(" ", "").Trim().ToUpper();
                        // The starting value is 0 rather than 500, so when the database has no
                        // usable tank size the capacity comes from the order's own litres below.
                        int extractedTankSize = 0;
                        string? extractedFleetNo = null;

                        // Without a connection factory, the lookup is skipped and
                        // extractedTankSize stays 0, which the rule below replaces with the
                        // order's litres.
                        if (_dbConnectionFactory != null)
                        {
                            try
                            {
                                using var conn = _dbConnectionFactory.CreateConnection();
                                var truckInfo = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                                    SELECT tanksize, FLEETNO 
                                    FROM truckinfo 
                                    WHERE REPLACE(REGISTRATIONO, ' ', '') = @RegClean 
                                       OR REGISTRATIONO = @Reg 
                                    LIMIT 1",
                                    new { RegClean = normalizedReg, Reg = firstEntry.VehicleRegistration });

                                if (truckInfo != null)
                                {
                                    int dbTankSize = Convert.ToInt32(truckInfo.tanksize ?? 0);
                                    if (dbTankSize > 0) extractedTankSize = dbTankSize;
                                    extractedFleetNo = truckInfo.FLEETNO?.ToString();
                                }
                            }
                            catch (Exception ex)
                            {
                                // Unlike the vehicle handler, a lookup failure here is logged, and
                                // the method goes on with whatever values were set before the
                                // throw.
                                _logger?.LogWarning(ex, "Could not fetch tanksize from truckinfo for {Reg}", normalizedReg);
                            }
                        }

                        // The database size is used only when it is positive and at least the
                        // ordered litres. For example, a database 0 with MaxAllocation 480.2 gives
                        // 481; a database 600 with MaxAllocation 650 gives 650; a database 600
                        // with MaxAllocation 550 keeps 600.
                        if (extractedTankSize <= 0 || firstEntry.MaxAllocation > extractedTankSize)
                        {
                            extractedTankSize = (int)Math.Ceiling(firstEntry.MaxAllocation);
                        }

                        // If there is no database size and MaxAllocation is zero or negative, the
                        // value stays at or below 0. No update is tried, and the failure
                        // continues.
                        if (extractedTankSize > 0)
                        {
                            _logger?.LogInformation(
                                "TFN rejected order for {Reg} (order liters exceeded tank capacity). Updating tank size to {TankSize}L via PUT /api/Vehicle and retrying...",
                                normalizedReg, extractedTankSize);

                            // The PUT carries the normalised registration, the chosen capacity,
                            // the fixed arguments 4 and null, and the fleet number from truckinfo,
                            // which may be null. A false return skips the retry.
                            bool updatedVehicle = await UpdateVehicleAsync(
                                environment,
                                username,
                                password,
                                customerNumber,
                                normalizedReg,
                                extractedTankSize,
                                4,
                                extractedFleetNo,
                                null);

                            if (updatedVehicle)
                            {
                                // The retry goes out only after the vehicle update reported
                                // success. It uses its own new GUID.
                                var retryGuid = Guid.NewGuid().ToString();
                                var retryUrl = $"{baseUrl}/api/Orders?newRecordIdentifier={retryGuid}&api-version=3";

                                using var retryRequest = new HttpRequestMessage(HttpMethod.Post, retryUrl);
                                retryRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokenResponse.AccessToken);
                                retryRequest.Content = new StringContent(orderJson, Encoding.UTF8, "application/json");

                                var retryResponse = await _httpClient.SendAsync(retryRequest);
                                var retryBody = await retryResponse.Content.ReadAsStringAsync();

                                // On success, the retry becomes the kept response, so the D1 and
                                // driver checks below see a 2xx status and skip.
                                if (retryResponse.IsSuccessStatusCode)
                                {
                                    orderResponse = retryResponse;
                                    orderResponseBody = retryBody;
                                    _logger?.LogInformation("Order successfully created on TFN after updating vehicle tank size to {TankSize}L for {Reg}.", extractedTankSize, normalizedReg);
                                }
                                else
                                {
                                    // A failing retry body is only logged. The kept body is still
                                    // the earlier error, so the next handlers match against that
                                    // text, not this one.
                                    _logger?.LogWarning("Retry order creation on TFN failed after tank size update: {Body}", retryBody);
                                }
                            }
                        }
                    }
                }

                // d0RetryError stays null unless the D0 retry was sent and failed. Its text is
                // later appended to the final HTTP error message so that both rejections are
                // reported.
                string? d0RetryError = null;
                // D1 handler. It runs on a failing status whose body contains "not associated with
                // product D1", and it retries once with D0 in place of D1.
                if (!orderResponse.IsSuccessStatusCode && orderResponseBody.Contains("not associated with product D1", StringComparison.OrdinalIgnoreCase))
                {
                    // With no entries, nothing is changed, yet the request below is still sent
                    // with the unchanged order.
                    if (order.Entries != null)
                    {
                        foreach (var entry in order.Entries)
                        {
                            // Every entry whose ProductCode is D1, in any case, becomes D0, not
                            // only the first entry. The change stays on the order even if this
                            // retry fails, so later driver retries and the body-level tank retry
                            // also send D0.
                            if (string.Equals(entry.ProductCode, "D1", StringComparison.OrdinalIgnoreCase))
                            {
                                entry.ProductCode = "D0";
                            }
                        }
                    }

                    string adaptedJson = JsonSerializer.Serialize(order, serializeOptions);
                    var retryGuid = Guid.NewGuid().ToString();
                    var retryUrl = $"{baseUrl}/api/Orders?newRecordIdentifier={retryGuid}&api-version=3";

                    using var retryRequest = new HttpRequestMessage(HttpMethod.Post, retryUrl);
                    retryRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokenResponse.AccessToken);
                    retryRequest.Content = new StringContent(adaptedJson, Encoding.UTF8, "application/json");

                    // This is a single attempt. There is no further D1 handling whatever the
                    // response is.
                    var retryResponse = await _httpClient.SendAsync(retryRequest);
                    var retryBody = await retryResponse.Content.ReadAsStringAsync();

                    // A successful D0 response replaces the kept response. A failure leaves the
                    // earlier D1 rejection as the kept body, and only its extracted message is
                    // saved.
                    if (retryResponse.IsSuccessStatusCode)
                    {
                        orderResponse = retryResponse;
                        orderResponseBody = retryBody;
                    }
                    else
                    {
                        // The message is built from the failing retry's body, its numeric status
                        // and its reason phrase.
                        d0RetryError = ExtractTfnErrorMessage(retryBody, (int)retryResponse.StatusCode, retryResponse.ReasonPhrase);
                    }
                }

                // Driver handler at the HTTP level. It runs on a failing status when
                // IsDriverNotFoundError matches the kept body. Steps A, B and C are tried in turn,
                // and each step runs only if the one before did not produce a 2xx response.
                if (!orderResponse.IsSuccessStatusCode && IsDriverNotFoundError(orderResponseBody))
                {
                    var firstEntry = order.Entries?.FirstOrDefault();
                    if (firstEntry != null)
                    {
                        // Only the first entry's cellphone is used. A null or blank value skips
                        // step A, so the handler goes straight to the substitution step.
                        string driverCell = firstEntry.DriverCellNumber ?? "";
                        _logger?.LogInformation("TFN rejected order because driver cellphone '{Cell}' was not found for customer {Customer}. Attempting TFN driver fallback...", driverCell, customerNumber);
                        
                        // fallbackSucceeded is set only by a 2xx retry. It is the switch that
                        // stops steps B and C from running after an earlier step worked.
                        bool fallbackSucceeded = false;
                        
                        // ---------------------------------------------------------
                        // FALLBACK STEP A: Local Driver Registration
                        // Look up the driver cellphone in the local database to extract first name & surname,
                        // and then register it on the TFN server.
                        // ---------------------------------------------------------
                        if (!string.IsNullOrWhiteSpace(driverCell))
                        {
                            // These defaults are sent to AddDriverAsync when there is no database,
                            // no match, or a failed lookup. For a cell X, that means first name
                            // "Driver" and surname X.
                            string firstName = "Driver";
                            string lastName = driverCell;

                            // The database only supplies the names. Step A still registers the
                            // driver with the defaults when no connection factory exists.
                            if (_dbConnectionFactory != null)
                            {
                                try
                                {
                                    // One connection serves both lookups. The empty catch below
                                    // means any database error falls back silently to the default
                                    // names.
                                    using var conn = _dbConnectionFactory.CreateConnection();
                                    
                                    // 1. Primary Lookup: workemail
                                    string cleanCell = driverCell.Replace(" ", "").Replace("+", "").Trim();
                                    // cleanCell has spaces and plus signs removed, for example
                                    // "+12 34" becomes "1234". The query strips the same
                                    // characters from the column, so the two sides compare in the
                                    // same format.
                                    var workEmail = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                                        SELECT SLNCODE, SLNNAME, cellnumber 
                                        FROM workemail 
                                        WHERE REPLACE(REPLACE(cellnumber, ' ', ''), '+', '') = @Clean 
                                        LIMIT 1",
                                        new { Clean = cleanCell });

                                    // workemail takes priority. The drivers table is queried only
                                    // when no workemail row matches.
                                    if (workEmail != null)
                                    {
                                        string slnName = Convert.ToString(workEmail.SLNNAME ?? "").Trim();
                                        if (!string.IsNullOrWhiteSpace(slnName))
                                        {
                                            // The name is split at the first space into at most
                                            // two parts. For example, "A B C" gives a first name
                                            // of "A" and a surname of "B C".
                                            var parts = slnName.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
                                            firstName = parts[0];
                                            // A one-word name is used as the first name. The
                                            // surname is then SLNCODE, or "Controller" when that
                                            // code is null.
                                            lastName = parts.Length > 1 ? parts[1] : (workEmail.SLNCODE?.ToString() ?? "Controller");
                                        }
                                        else
                                        {
                                            // When SLNNAME is blank, SLNCODE (or "Controller")
                                            // becomes the first name and "Operations" the surname.
                                            firstName = Convert.ToString(workEmail.SLNCODE ?? "Controller");
                                            lastName = "Operations";
                                        }
                                    }
                                    else
                                    {
                                        // 2. Secondary Lookup: drivers table
                                        var driverRec = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                                            SELECT DRIVERNAMES, DRIVERSURENAME, FULLNAMES 
                                            FROM drivers 
                                            WHERE DRIVERNO = @No 
                                               OR REPLACE(REPLACE(DRIVERCELL, ' ', ''), '+', '') = @Clean 
                                            LIMIT 1",
                                            new { No = driverCell, Clean = cleanCell });

                                        // The drivers row matches on DRIVERNO equal to the raw
                                        // cell, or on DRIVERCELL with spaces and plus signs
                                        // removed. Each name field replaces a default only when it
                                        // is non-blank, so a row with only a surname keeps
                                        // "Driver" as the first name.
                                        if (driverRec != null)
                                        {
                                            if (!string.IsNullOrWhiteSpace(Convert.ToString(driverRec.DRIVERNAMES)))
                                                firstName = Convert.ToString(driverRec.DRIVERNAMES)?.Trim() ?? "Driver";
                                            if (!string.IsNullOrWhiteSpace(Convert.ToString(driverRec.DRIVERSURENAME)))
                                                lastName = Convert.ToString(driverRec.DRIVERSURENAME)?.Trim() ?? cleanCell;
                                        }
                                    }
                                }
                                catch { }
                            }

                            // AddDriverAsync is called with the original cell, whatever names were
                            // found. A null result or a blank Cellphone skips this retry and moves
                            // on to step B.
                            var registeredDriver = await AddDriverAsync(environment, username, password, customerNumber, firstName, lastName, driverCell);
                            if (registeredDriver != null && !string.IsNullOrWhiteSpace(registeredDriver.Cellphone))
                            {
                                // Ensure order uses the registered driver's exact cellphone format
                                if (order.Entries != null)
                                {
                                    foreach (var e in order.Entries)
                                    {
                                        // Every entry, not just the first, gets the cellphone
                                        // exactly as TFN returned it for the registered driver,
                                        // which may differ in format from the original.
                                        e.DriverCellNumber = registeredDriver.Cellphone;
                                    }
                                }

                                // Re-serializing is needed here because orderJson still holds the
                                // original cell number.
                                string driverRegisteredJson = JsonSerializer.Serialize(order, serializeOptions);
                                var retryGuid = Guid.NewGuid().ToString();
                                var retryUrl = $"{baseUrl}/api/Orders?newRecordIdentifier={retryGuid}&api-version=3";

                                using var retryRequest = new HttpRequestMessage(HttpMethod.Post, retryUrl);
                                retryRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokenResponse.AccessToken);
                                retryRequest.Content = new StringContent(driverRegisteredJson, Encoding.UTF8, "application/json");

                                var retryResponse = await _httpClient.SendAsync(retryRequest);
                                var retryBody = await retryResponse.Content.ReadAsStringAsync();

                                // If this retry fails, the entries keep the registered cell. Step
                                // B compares against driverCell, the value from before step A, not
                                // against the entries.
                                if (retryResponse.IsSuccessStatusCode)
                                {
                                    orderResponse = retryResponse;
                                    orderResponseBody = retryBody;
                                    // The kept response is replaced only on a 2xx status.
                                    // Body-level validation of this response happens after the
                                    // HTTP error check.
                                    fallbackSucceeded = true;
                                    _logger?.LogInformation("Order successfully created on TFN after registering driver '{Name} {Surname}' ({Cell}) on TFN.", firstName, lastName, registeredDriver.Cellphone);
                                }
                            }
                        }

                        // ---------------------------------------------------------
                        // FALLBACK STEP B: Registered Driver Substitution
                        // If first fallback failed, fetch registered drivers from TFN and substitute a valid registered cell.
                        // ---------------------------------------------------------
                        if (!fallbackSucceeded)
                        {
                            string substitutedCell = "";
                            try
                            {
                                // GetDriversAsync lists the drivers TFN already holds for this
                                // customer. If it throws, the error is logged, substitutedCell
                                // stays empty and the step B retry is skipped.
                                var drivers = await GetDriversAsync(environment, username, password, customerNumber);
                                if (drivers != null && drivers.Count > 0)
                                {
                                    // The first driver whose cell starts with "+27" or "0" is
                                    // preferred. Otherwise any driver with a non-blank cell is
                                    // used. For example, in ["", "+1 5", "0 6"] the third is
                                    // picked; in ["", "+1 5"] the second is.
                                    var validDriver = drivers.FirstOrDefault(d =>
                                        !string.IsNullOrWhiteSpace(d.Cellphone) &&
                                        (d.Cellphone.StartsWith("+27") || d.Cellphone.StartsWith("0"))) 
                                        ?? drivers.FirstOrDefault(d => !string.IsNullOrWhiteSpace(d.Cellphone));

                                    if (validDriver != null && !string.IsNullOrWhiteSpace(validDriver.Cellphone))
                                    {
                                        substitutedCell = validDriver.Cellphone.Trim();
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                _logger?.LogWarning(ex, "Could not fetch registered drivers from TFN for fallback resolution.");
                            }

                            // No retry is sent when the substitute equals the original cell,
                            // ignoring case, because that would resend the value TFN just
                            // rejected.
                            if (!string.IsNullOrWhiteSpace(substitutedCell) && !string.Equals(substitutedCell, driverCell, StringComparison.OrdinalIgnoreCase))
                            {
                                if (order.Entries != null)
                                {
                                    foreach (var e in order.Entries)
                                    {
                                        // Every entry gets the same substituted cell, replacing
                                        // any value step A wrote.
                                        e.DriverCellNumber = substitutedCell;
                                    }
                                }

                                string substitutedJson = JsonSerializer.Serialize(order, serializeOptions);
                                var retryGuid = Guid.NewGuid().ToString();
                                var retryUrl = $"{baseUrl}/api/Orders?newRecordIdentifier={retryGuid}&api-version=3";

                                using var retryRequest = new HttpRequestMessage(HttpMethod.Post, retryUrl);
                                retryRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokenResponse.AccessToken);
                                retryRequest.Content = new StringContent(substitutedJson, Encoding.UTF8, "application/json");

                                var retryResponse = await _httpClient.SendAsync(retryRequest);
                                var retryBody = await retryResponse.Content.ReadAsStringAsync();

                                if (retryResponse.IsSuccessStatusCode)
                                {
                                    orderResponse = retryResponse;
                                    orderResponseBody = retryBody;
                                    // A 2xx response here ends the handler, and step C is skipped.
                                    fallbackSucceeded = true;
                                    _logger?.LogInformation("Order successfully created on TFN using registered fallback driver ({Cell}) on TFN side.", substitutedCell);
                                }
                            }
                        }

                        // ---------------------------------------------------------
                        // FALLBACK STEP C: Empty Cellphone Fallback
                        // Clear DriverCellNumber completely and retry.
                        // ---------------------------------------------------------
                        if (!fallbackSucceeded)
                        {
                            // Step C is the last fallback. It always sends a retry with every
                            // entry's cell set to an empty string, even when the original cell was
                            // already blank.
                            if (order.Entries != null)
                            {
                                foreach (var e in order.Entries)
                                {
                                    e.DriverCellNumber = "";
                                }
                            }

                            string emptyCellJson = JsonSerializer.Serialize(order, serializeOptions);
                            var retryGuid = Guid.NewGuid().ToString();
                            var retryUrl = $"{baseUrl}/api/Orders?newRecordIdentifier={retryGuid}&api-version=3";

                            using var retryRequest = new HttpRequestMessage(HttpMethod.Post, retryUrl);
                            retryRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokenResponse.AccessToken);
                            retryRequest.Content = new StringContent(emptyCellJson, Encoding.UTF8, "application/json");

                            var retryResponse = await _httpClient.SendAsync(retryRequest);
                            var retryBody = await retryResponse.Content.ReadAsStringAsync();

                            // If this fails too, the kept response is still the driver-not-found
                            // failure, and the HTTP error return below reports it.
                            if (retryResponse.IsSuccessStatusCode)
                            {
                                orderResponse = retryResponse;
                                orderResponseBody = retryBody;
                                fallbackSucceeded = true;
                                _logger?.LogInformation("Order successfully created on TFN using empty driver cellphone fallback on TFN side.");
                            }
                        }
                    }
                }

                // After every HTTP-level handler, a status that still fails ends the method here.
                // The message comes from the kept response, not from a later failed retry.
                if (!orderResponse.IsSuccessStatusCode)
                {
                    var errorMessage = ExtractTfnErrorMessage(orderResponseBody, (int)orderResponse.StatusCode, orderResponse.ReasonPhrase);
                    // The D0 failure is appended whenever it exists, for example "X. Retry with D0
                    // (50PPM) also rejected: Y", even if a later handler's error is the one kept.
                    if (!string.IsNullOrWhiteSpace(d0RetryError))
                    {
                        errorMessage = errorMessage + ". Retry with D0 (50PPM) also rejected: " + d0RetryError;
                    }
                    // RawResponse holds the kept error body so the caller can see TFN's own text.
                    return new TfnPushOrderResult
                    {
                        Success = false,
                        ValidationResult = "HTTP_ERROR",
                        Message = errorMessage,
                        RawResponse = orderResponseBody
                    };
                }

                // Deserialize result
                var freightPlusResult = JsonSerializer.Deserialize<TfnOrderProcessingResult>(orderResponseBody);
                
                // A 2xx status is not enough. The body must deserialize and either report
                // ValidationResult "Successful", in any case, or carry a non-blank order number. A
                // body that deserializes to null counts as a failure, and invalid JSON throws into
                // the EXCEPTION result.
                bool isSuccess = freightPlusResult != null &&
                    (string.Equals(freightPlusResult.ValidationResult, "Successful", StringComparison.OrdinalIgnoreCase) ||
                    (freightPlusResult.Order != null && !string.IsNullOrWhiteSpace(freightPlusResult.Order.OrderNumber)));

                // Body-level tank handler. It runs when TFN answered 2xx but its validation
                // reports a tank-capacity problem. It repeats the HTTP-level lookup and capacity
                // rule, so the vehicle can be updated a second time in one call.
                if (!isSuccess && IsTankCapacityError(orderResponseBody))
                {
                    var firstEntry = order.Entries?.FirstOrDefault();
                    if (firstEntry != null && !string.IsNullOrWhiteSpace(firstEntry.VehicleRegistration))
                    {
                        // The same normalisation as before. For example, "ab 12 cd" gives "AB12CD"
                        // for both the lookup and the PUT.
                        string normalizedReg = firstEntry.VehicleRegistration.Replace(" ", "").Trim().ToUpper();
                        int extractedTankSize = 0;
                        string? extractedFleetNo = null;

                        if (_dbConnectionFactory != null)
                        {
                            try
                            {
                                using var conn = _dbConnectionFactory.CreateConnection();
                                var truckInfo = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                                    SELECT tanksize, FLEETNO 
                                    FROM truckinfo 
                                    WHERE REPLACE(REGISTRATIONO, ' ', '') = @RegClean 
                                       OR REGISTRATIONO = @Reg 
                                    LIMIT 1",
                                    new { RegClean = normalizedReg, Reg = firstEntry.VehicleRegistration });

                                if (truckInfo != null)
                                {
                                    int dbTankSize = Convert.ToInt32(truckInfo.tanksize ?? 0);
                                    if (dbTankSize > 0) extractedTankSize = dbTankSize;
                                    extractedFleetNo = truckInfo.FLEETNO?.ToString();
                                }
                            }
                            catch (Exception ex)
                            {
                                _logger?.LogWarning(ex, "Could not fetch tanksize from truckinfo for {Reg}", normalizedReg);
                            }
                        }

                        // The same rule as the HTTP-level handler: a database size is used only if
                        // positive and not smaller than the ceiling of MaxAllocation.
                        if (extractedTankSize <= 0 || firstEntry.MaxAllocation > extractedTankSize)
                        {
                            extractedTankSize = (int)Math.Ceiling(firstEntry.MaxAllocation);
                        }

                        // A non-positive result skips the update. isSuccess stays false, and the
                        // driver check below still runs.
                        if (extractedTankSize > 0)
                        {
                            _logger?.LogInformation(
                                "TFN validation rejected for {Reg} (tank capacity). Updating tank size to {TankSize}L via PUT /api/Vehicle...",
                                normalizedReg, extractedTankSize);

                            // Same arguments as the HTTP-level update, including the fixed 4 and
                            // null. A false result leaves the rejected validation in place.
                            bool updatedVehicle = await UpdateVehicleAsync(
                                environment,
                                username,
                                password,
                                customerNumber,
                                normalizedReg,
                                extractedTankSize,
                                4,
                                extractedFleetNo,
                                null);

                            // The retry runs only after a successful update and uses its own new
                            // GUID.
                            if (updatedVehicle)
                            {
                                var retryGuid = Guid.NewGuid().ToString();
                                var retryUrl = $"{baseUrl}/api/Orders?newRecordIdentifier={retryGuid}&api-version=3";

                                using var retryRequest = new HttpRequestMessage(HttpMethod.Post, retryUrl);
                                retryRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokenResponse.AccessToken);
                                // The order is re-serialized so D1 and driver changes made
                                // earlier are included in this body.
                                string tankRetryJson = JsonSerializer.Serialize(order, serializeOptions);
                                // This is the only retry in the method that puts a freshly
                                // serialized body into the same request it builds after the
                                // update.
                                retryRequest.Content = new StringContent(tankRetryJson, Encoding.UTF8, "application/json");

                                var retryResponse = await _httpClient.SendAsync(retryRequest);
                                var retryBody = await retryResponse.Content.ReadAsStringAsync();

                                // On a 2xx status, the response and the parsed result are both
                                // replaced and isSuccess is recomputed. A 2xx retry that still
                                // fails validation therefore becomes the body the driver check
                                // below reads.
                                if (retryResponse.IsSuccessStatusCode)
                                {
                                    orderResponse = retryResponse;
                                    orderResponseBody = retryBody;
                                    freightPlusResult = JsonSerializer.Deserialize<TfnOrderProcessingResult>(orderResponseBody);
                                    isSuccess = freightPlusResult != null &&
                                        (string.Equals(freightPlusResult.ValidationResult, "Successful", StringComparison.OrdinalIgnoreCase) ||
                                        (freightPlusResult.Order != null && !string.IsNullOrWhiteSpace(freightPlusResult.Order.OrderNumber)));
                                }
                            }
                        }
                    }
                }

                if (!isSuccess && IsDriverNotFoundError(orderResponseBody))
                {
                    // Body-level driver handler. It follows the same A, B, C order as the
                    // HTTP-level one, but a retry is kept only if it also passes the validation
                    // test, not just a 2xx status.
                    var firstEntry = order.Entries?.FirstOrDefault();
                    if (firstEntry != null)
                    {
                        // The cell is read from the first entry as it stands now. If the
                        // HTTP-level driver handler already ran, that is the cell it wrote, and an
                        // empty one sends this handler straight to step B.
                        string driverCell = firstEntry.DriverCellNumber ?? "";
                        _logger?.LogInformation("TFN order validation rejected driver cellphone '{Cell}'. Attempting TFN driver fallback...", driverCell);

                        bool fallbackSucceeded = false;

                        // Fallback Step A: Local Driver Registration
                        if (!string.IsNullOrWhiteSpace(driverCell))
                        {
                            // Same default names as the HTTP-level step A: "Driver", with the cell
                            // number as the surname.
                            string firstName = "Driver";
                            string lastName = driverCell;

                            if (_dbConnectionFactory != null)
                            {
                                try
                                {
                                    // Same lookup order as before, workemail first and then
                                    // drivers, and the empty catch again keeps the defaults on any
                                    // error.
                                    using var conn = _dbConnectionFactory.CreateConnection();

                                    // Spaces and plus signs are removed, for example "+12 34"
                                    // becomes "1234", matching the cleaning done in the SQL.
                                    string cleanCell = driverCell.Replace(" ", "").Replace("+", "").Trim();
                                    var workEmail = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                                        SELECT SLNCODE, SLNNAME, cellnumber 
                                        FROM workemail 
                                        WHERE REPLACE(REPLACE(cellnumber, ' ', ''), '+', '') = @Clean 
                                        LIMIT 1",
                                        new { Clean = cleanCell });

                                    if (workEmail != null)
                                    {
                                        string slnName = Convert.ToString(workEmail.SLNNAME ?? "").Trim();
                                        if (!string.IsNullOrWhiteSpace(slnName))
                                        {
                                            // The name is split at the first space into at most
                                            // two parts, as in the HTTP-level step.
                                            var parts = slnName.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
                                            firstName = parts[0];
                                            lastName = parts.Length > 1 ? parts[1] : (workEmail.SLNCODE?.ToString() ?? "Controller");
                                        }
                                        else
                                        {
                                            firstName = Convert.ToString(workEmail.SLNCODE ?? "Controller");
                                            lastName = "Operations";
                                        }
                                    }
                                    else
                                    {
                                        // Queried only when no workemail row matched. Each
                                        // non-blank name field replaces its default.
                                        var driverRec = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                                            SELECT DRIVERNAMES, DRIVERSURENAME, FULLNAMES 
                                            FROM drivers 
                                            WHERE DRIVERNO = @No 
                                               OR REPLACE(REPLACE(DRIVERCELL, ' ', ''), '+', '') = @Clean 
                                            LIMIT 1",
                                            new { No = driverCell, Clean = cleanCell });

                                        if (driverRec != null)
                                        {
                                            if (!string.IsNullOrWhiteSpace(Convert.ToString(driverRec.DRIVERNAMES)))
                                                firstName = Convert.ToString(driverRec.DRIVERNAMES)?.Trim() ?? "Driver";
                                            if (!string.IsNullOrWhiteSpace(Convert.ToString(driverRec.DRIVERSURENAME)))
                                                lastName = Convert.ToString(driverRec.DRIVERSURENAME)?.Trim() ?? cleanCell;
                                        }
                                    }
                                }
                                catch { }
                            }

                            // The driver is registered with the cell read above. A null result or
                            // a blank Cellphone skips straight to step B.
                            var registeredDriver = await AddDriverAsync(environment, username, password, customerNumber, firstName, lastName, driverCell);
                            if (registeredDriver != null && !string.IsNullOrWhiteSpace(registeredDriver.Cellphone))
                            {
                                if (order.Entries != null)
                                {
                                    foreach (var e in order.Entries)
                                    {
                                        // Every entry gets the cellphone as TFN returned it,
                                        // before the order is re-serialized.
                                        e.DriverCellNumber = registeredDriver.Cellphone;
                                    }
                                }

                                string driverRegisteredJson = JsonSerializer.Serialize(order, serializeOptions);
                                var retryGuid = Guid.NewGuid().ToString();
                                var retryUrl = $"{baseUrl}/api/Orders?newRecordIdentifier={retryGuid}&api-version=3";

                                using var retryRequest = new HttpRequestMessage(HttpMethod.Post, retryUrl);
                                retryRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokenResponse.AccessToken);
                                retryRequest.Content = new StringContent(driverRegisteredJson, Encoding.UTF8, "application/json");

                                var retryResponse = await _httpClient.SendAsync(retryRequest);
                                var retryBody = await retryResponse.Content.ReadAsStringAsync();

                                if (retryResponse.IsSuccessStatusCode)
                                {
                                    // A 2xx retry whose body fails the validation test is ignored.
                                    // The earlier rejected body and result stay in place, and step
                                    // B runs.
                                    var retryResult = JsonSerializer.Deserialize<TfnOrderProcessingResult>(retryBody);
                                    if (retryResult != null && 
                                        (string.Equals(retryResult.ValidationResult, "Successful", StringComparison.OrdinalIgnoreCase) ||
                                        (retryResult.Order != null && !string.IsNullOrWhiteSpace(retryResult.Order.OrderNumber))))
                                    {
                                        orderResponse = retryResponse;
                                        orderResponseBody = retryBody;
                                        freightPlusResult = retryResult;
                                        // Setting isSuccess here is what makes the final result
                                        // report success. fallbackSucceeded only stops steps B and
                                        // C.
                                        isSuccess = true;
                                        fallbackSucceeded = true;
                                        _logger?.LogInformation("Order successfully created on TFN after registering driver '{Name} {Surname}' ({Cell}) on TFN.", firstName, lastName, registeredDriver.Cellphone);
                                    }
                                }
                            }
                        }

                        // Fallback Step B: Registered Driver Substitution
                        if (!fallbackSucceeded)
                        {
                            string substitutedCell = "";
                            try
                            {
                                // Any error fetching the driver list is swallowed without logging,
                                // and substitutedCell stays empty, which skips the retry.
                                var drivers = await GetDriversAsync(environment, username, password, customerNumber);
                                if (drivers != null && drivers.Count > 0)
                                {
                                    // Same preference as before: a cell starting with "+27" or "0"
                                    // first, otherwise any non-blank cell.
                                    var validDriver = drivers.FirstOrDefault(d =>
                                        !string.IsNullOrWhiteSpace(d.Cellphone) &&
                                        (d.Cellphone.StartsWith("+27") || d.Cellphone.StartsWith("0"))) 
                                        ?? drivers.FirstOrDefault(d => !string.IsNullOrWhiteSpace(d.Cellphone));

                                    if (validDriver != null && !string.IsNullOrWhiteSpace(validDriver.Cellphone))
                                    {
                                        substitutedCell = validDriver.Cellphone.Trim();
                                    }
                                }
                            }
                            catch { }

                            // No retry when the substitute equals the cell read at the start of
                            // this handler, ignoring case.
                            if (!string.IsNullOrWhiteSpace(substitutedCell) && !string.Equals(substitutedCell, driverCell, StringComparison.OrdinalIgnoreCase))
                            {
                                if (order.Entries != null)
                                {
                                    foreach (var e in order.Entries)
                                    {
                                        e.DriverCellNumber = substitutedCell;
                                    }
                                }

                                string substitutedJson = JsonSerializer.Serialize(order, serializeOptions);
                                var retryGuid = Guid.NewGuid().ToString();
                                var retryUrl = $"{baseUrl}/api/Orders?newRecordIdentifier={retryGuid}&api-version=3";

                                using var retryRequest = new HttpRequestMessage(HttpMethod.Post, retryUrl);
                                retryRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokenResponse.AccessToken);
                                retryRequest.Content = new StringContent(substitutedJson, Encoding.UTF8, "application/json");

                                var retryResponse = await _httpClient.SendAsync(retryRequest);
                                var retryBody = await retryResponse.Content.ReadAsStringAsync();

                                if (retryResponse.IsSuccessStatusCode)
                                {
                                    // As in step A, only a 2xx response that also passes
                                    // validation replaces the kept result.
                                    var retryResult = JsonSerializer.Deserialize<TfnOrderProcessingResult>(retryBody);
                                    if (retryResult != null && 
                                        (string.Equals(retryResult.ValidationResult, "Successful", StringComparison.OrdinalIgnoreCase) ||
                                        (retryResult.Order != null && !string.IsNullOrWhiteSpace(retryResult.Order.OrderNumber))))
                                    {
                                        orderResponse = retryResponse;
                                        orderResponseBody = retryBody;
                                        freightPlusResult = retryResult;
                                        isSuccess = true;
                                        fallbackSucceeded = true;
                                        _logger?.LogInformation("Order successfully created on TFN after driver fallback to {Cell}.", substitutedCell);
                                    }
                                }
                            }
                        }

                        // Fallback Step C: Empty Cellphone Fallback
                        if (!fallbackSucceeded)
                        {
                            // The final fallback blanks every entry's cell and sends once more. It
                            // does not set fallbackSucceeded, because no step follows it.
                            if (order.Entries != null)
                            {
                                foreach (var e in order.Entries)
                                {
                                    e.DriverCellNumber = "";
                                }
                            }

                            string emptyCellJson = JsonSerializer.Serialize(order, serializeOptions);
                            var retryGuid = Guid.NewGuid().ToString();
                            var retryUrl = $"{baseUrl}/api/Orders?newRecordIdentifier={retryGuid}&api-version=3";

                            using var retryRequest = new HttpRequestMessage(HttpMethod.Post, retryUrl);
                            retryRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokenResponse.AccessToken);
                            retryRequest.Content = new StringContent(emptyCellJson, Encoding.UTF8, "application/json");

                            var retryResponse = await _httpClient.SendAsync(retryRequest);
                            var retryBody = await retryResponse.Content.ReadAsStringAsync();

                            if (retryResponse.IsSuccessStatusCode)
                            {
                                var retryResult = JsonSerializer.Deserialize<TfnOrderProcessingResult>(retryBody);
                                // If this attempt fails validation, isSuccess stays false and the
                                // kept body is the most recent rejection.
                                if (retryResult != null && 
                                    (string.Equals(retryResult.ValidationResult, "Successful", StringComparison.OrdinalIgnoreCase) ||
                                    (retryResult.Order != null && !string.IsNullOrWhiteSpace(retryResult.Order.OrderNumber))))
                                {
                                    orderResponse = retryResponse;
                                    orderResponseBody = retryBody;
                                    freightPlusResult = retryResult;
                                    isSuccess = true;
                                    _logger?.LogInformation("Order successfully created on TFN after empty driver fallback.");
                                }
                            }
                        }
                    }
                }

                // TFN's own Message is used when present, for success or failure. Otherwise a
                // fixed success text is used, or an error extracted from the kept body and status.
                string message = isSuccess
                    ? (!string.IsNullOrWhiteSpace(freightPlusResult?.Message) ? freightPlusResult!.Message : "Order created successfully on TFN network")
                    : (!string.IsNullOrWhiteSpace(freightPlusResult?.Message) ? freightPlusResult!.Message : ExtractTfnErrorMessage(orderResponseBody, (int)orderResponse.StatusCode, orderResponse.ReasonPhrase));

                // Extract CurrentVirtualCardNumber from the first order entry if present
                string virtualCardNumber = freightPlusResult?.Order?.Entries
                    ?.FirstOrDefault(e => !string.IsNullOrWhiteSpace(e.CurrentVirtualCardNumber))
                    ?.CurrentVirtualCardNumber?.Trim() ?? string.Empty;

                // If no entry in the typed result has a card number, the raw JSON is searched with
                // FindVirtualCardNumberInJson. This also runs for failed orders, and parse errors
                // just leave the value empty.
                if (string.IsNullOrWhiteSpace(virtualCardNumber) && !string.IsNullOrWhiteSpace(orderResponseBody))
                {
                    try
                    {
                        using var doc = JsonDocument.Parse(orderResponseBody);
                        virtualCardNumber = FindVirtualCardNumberInJson(doc.RootElement) ?? string.Empty;
                    }
                    catch { /* ignore parsing error */ }
                }

                // Only for successful orders that still have no card number, a separate lookup by
                // registration is tried.
                if (isSuccess && string.IsNullOrWhiteSpace(virtualCardNumber) && order.Entries.Count > 0)
                {
                    // The first entry with a non-blank registration is used. If none has one, no
                    // lookup is made, and the card number stays empty.
                    var firstReg = order.Entries.FirstOrDefault(e => !string.IsNullOrWhiteSpace(e.VehicleRegistration))
                                   ?.VehicleRegistration ?? "";
                    if (!string.IsNullOrWhiteSpace(firstReg))
                    {
                        // A null from the lookup is stored as an empty string, so
                        // VirtualCardNumber is never null in the result.
                        virtualCardNumber = await GetVirtualCardNumberAsync(environment, username, password, customerNumber, firstReg) ?? string.Empty;
                    }
                }

                // OrderNumber is empty when TFN returned none. ValidationResult falls back to
                // "Successful" or "Failed" from isSuccess, and RawResponse is the body of the
                // response kept last.
                return new TfnPushOrderResult
                {
                    Success = isSuccess,
                    OrderNumber = freightPlusResult?.Order?.OrderNumber ?? string.Empty,
                    VirtualCardNumber = virtualCardNumber,
                    ValidationResult = freightPlusResult?.ValidationResult ?? (isSuccess ? "Successful" : "Failed"),
                    Message = message,
                    RawResponse = orderResponseBody
                };
            }
            catch (Exception ex)
            {
                // Message carries only the exception text, while RawResponse gets ex.ToString()
                // with the stack trace. A throw after TFN accepted the order also ends here, so
                // the result reports failure with no order number.
                return new TfnPushOrderResult
                {
                    Success = false,
                    ValidationResult = "EXCEPTION",
                    Message = ex.Message,
                    RawResponse = ex.ToString()
                };
            }
        }
    }
}
