/*
 * Registers a vehicle for a depot in one of two ways: by inserting it straight into a peer
 * database's truckinfo table, or by posting it to an external API as a signed request. The
 * credentials resolved for the depot choose the path and can supply a default SubCode. Exceptions
 * are caught and returned as an unsuccessful result rather than thrown.
 */
using MySqlConnector;
using Talnomex.Dashboard.Backend.Database;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace Talnomex.Dashboard.Backend.Services;

public partial class TalnoMexFmsService : ITalnoMexFmsService
{


    public async Task<JalroDexPushResult> RegisterVehicleAsync(JalroDexVehicleRegistrationDto vehicle, dynamic depot)
    {
        try
        {
            dynamic? cred = await ResolveApiCredentialsAsync(depot);
            // If no credentials come back, this member access throws, and the outer catch reports
            // it as a registration exception.
            string baseUrl = cred.BaseUrl.TrimEnd('/');
            string apiKey = cred.ApiKey;
            string apiSecret = cred.ApiSecret;

            // Automatically read SubCode from the resolved credentials if not provided
            if (string.IsNullOrWhiteSpace(vehicle.SubCode))
            {
                // This changes the caller's DTO, so the filled-in SubCode is also sent in the API
                // request body.
                vehicle.SubCode = cred.MappedSubCode;
            }

            // Check if target is a peer database instead of external API
            if (cred.ConnectionMode.Equals("DIRECT_DB", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(cred.TargetDatabase))
            {
                try
                {
                    using var conn = _dbConnectionFactory.CreateConnectionForDatabase(cred.TargetDatabase);
                    // Spaces are stripped on both sides of the comparison, so "AB 12 CD" matches a
                    // stored "AB12CD".
                    string normalizedInsertReg = (vehicle.RegNo ?? "").Replace(" ", "").Trim();

                    var existingVehicle = await Dapper.SqlMapper.QueryFirstOrDefaultAsync<dynamic>(conn,
                        "SELECT REGISTRATIONO FROM truckinfo WHERE REPLACE(REGISTRATIONO, ' ', '') = @Reg LIMIT 1",
                        new { Reg = normalizedInsertReg });

                    // An existing match skips the insert but still reports success, so calling
                    // this again for the same vehicle adds no duplicate row.
                    if (existingVehicle == null)
                    {
                        // The raw RegNo is stored, spaces included, not the normalized value used
                        // for the lookup.
                        await Dapper.SqlMapper.ExecuteAsync(conn,
                            @"
                                INSERT INTO truckinfo (REGISTRATIONO, FLEETNO, SUBCODE, ACTIVE)
                                VALUES (@Reg, @Fleet, @SubCode, 'Y')",
                            new { Reg = vehicle.RegNo ?? "", Fleet = vehicle.FleetNo ?? "", SubCode = vehicle.SubCode });
                    }

                    return new JalroDexPushResult { Success = true, Message = "Vehicle registered in peer database." };
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[RegisterVehicle Direct DB Error]: {ex.Message}");
                    return new JalroDexPushResult { Success = false, Message = $"Vehicle Registration DB Error: {ex.Message}" };
                }
            }

            // A DIRECT_DB credential with a blank TargetDatabase falls through to here, where a
            // "Direct DB" base URL is rejected instead of being used as an HTTP address.
            if (string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(apiKey) || baseUrl.StartsWith("Direct DB", StringComparison.OrdinalIgnoreCase))
            {
                return new JalroDexPushResult { Success = false, Message = "API configuration missing for vehicle registration" };
            }

            return await SendSignedRequestAsync(
                $"{baseUrl}/api/external/vehicles",
                HttpMethod.Post,
                vehicle,
                apiKey,
                apiSecret);
        }
        catch (Exception ex)
        {
            return new JalroDexPushResult { Success = false, Message = $"Vehicle Registration Exception: {ex.Message}" };
        }
    }
}
