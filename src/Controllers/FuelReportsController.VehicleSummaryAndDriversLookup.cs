/*
 * Serves two read-only GET endpoints: a fuel summary for one vehicle over a date range, and a list
 * of active drivers. The summary matches the truck on registration or fleet number. It takes its
 * orders from GetVehicleConsumptionOrders, defined elsewhere in this class, and totals them. Both
 * endpoints open their own connection from the shared _dbConnectionFactory.
 */
using Dapper;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Models;
using Microsoft.AspNetCore.Mvc;
using System.Text.Json;
using Talnomex.Dashboard.Backend.Database;
using System.Data;

#nullable disable

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class FuelReportsController : ControllerBase
{
    [HttpGet("vehicles/{regNo}/summary")]
    public async Task<IActionResult> GetVehicleDetailSummary(string regNo, [FromQuery] DateTime? startDate = null, [FromQuery] DateTime? endDate = null)
    {
        if (string.IsNullOrWhiteSpace(regNo))
        {
            return BadRequest("Registration number is required.");
        }

        // Without a startDate, the range starts on the first day of the current month, so a
        // request on the 17th covers the 1st through today.
        var start = startDate ?? new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        var end = endDate ?? DateTime.Today;

        using var connection = _dbConnectionFactory.CreateConnection();

        // Fetch basic vehicle details
        var vehicleDetailsCommand = @"
            SELECT 
                t.REGISTRATIONO AS RegistrationNo,
                COALESCE(t.FLEETNO, '') AS FleetNo,
                COALESCE(t.MAKE, '') AS Make,
                COALESCE(t.MODEL, '') AS Model,
                COALESCE(t.ENGINENO, '') AS EngineNo,
                COALESCE(t.VINNO, '') AS VinNo
            FROM truckinfo t
            WHERE t.REGISTRATIONO = @RegNo OR t.FLEETNO = @RegNo
            LIMIT 1";

        // Returns null when no truck matches; the response then echoes regNo and blank vehicle
        // fields instead of failing.
        var vehicle = await connection.QueryFirstOrDefaultAsync(vehicleDetailsCommand, new { RegNo = regNo });

        // Fetch detailed orders using GetVehicleConsumptionOrders logic
        var ordersResult = await GetVehicleConsumptionOrders(regNo, start, end);
        // Any result other than an Ok wrapping a List<FuelOrderLogDto>, such as an error result,
        // is treated as zero orders rather than passed back to the caller.
        var okObjectResult = ordersResult as OkObjectResult;
        var orders = okObjectResult?.Value as List<FuelOrderLogDto> ?? new List<FuelOrderLogDto>();

        var totalTrips = orders.Count;
        var totalDistance = orders.Sum(o => o.DistanceKm);
        var totalLiters = orders.Sum(o => o.Liters);
        var totalAmount = orders.Sum(o => o.Amount);
        // The zero guards avoid division by zero. For example, 500 km on 50 L gives 10 km per
        // litre and 10 L per 100 km.
        var avgEconomy = totalLiters > 0 ? totalDistance / totalLiters : 0m;
        var avgConsumption = totalDistance > 0 ? (totalLiters / totalDistance) * 100 : 0m;

        return Ok(new 
        {
            RegistrationNo = vehicle?.RegistrationNo?.ToString() ?? regNo,
            FleetNo = vehicle?.FleetNo?.ToString() ?? "",
            Make = vehicle?.Make?.ToString() ?? "",
            Model = vehicle?.Model?.ToString() ?? "",
            StartDate = start.ToString("yyyy-MM-dd"),
            EndDate = end.ToString("yyyy-MM-dd"),
            TotalOrders = totalTrips,
            TotalDistance = totalDistance,
            TotalLitersActual = Math.Round(totalLiters, 2),
            TotalAmount = Math.Round(totalAmount, 2),
            AverageEconomy = Math.Round(avgEconomy, 2), // km per liter
            AverageConsumption = Math.Round(avgConsumption, 2), // L per 100km
            Orders = orders
        });
    }

    [HttpGet("drivers-lookup")]
    public async Task<IActionResult> GetDriversLookup()
    {
        using var connection = _dbConnectionFactory.CreateConnection();
        // A null suspension flag counts as 'N', and 'y' or ' Y ' counts as suspended. A blank
        // FULLNAMES falls back to the given names joined with the surname.
        var command = @"SELECT 
                    DRIVERNO AS DriverNumber,
                    COALESCE(NULLIF(TRIM(FULLNAMES), ''), CONCAT(DRIVERNAMES, ' ', DRIVERSURENAME)) AS FullName,
                    COALESCE(DRIVERCELL, '') AS CellNumber
                  FROM drivers
                  WHERE UPPER(TRIM(COALESCE(DRIVERSUSPENDED, 'N'))) != 'Y'
                  ORDER BY FullName ASC";
        
        var results = await connection.QueryAsync(command);
        // Rows are dynamic, so the casts to string only succeed while those columns come back as
        // text or null.
        return Ok(results.Select(r => new
        {
            DriverNumber = (string)r.DriverNumber,
            FullName = (string)r.FullName
        }));
    }
}
