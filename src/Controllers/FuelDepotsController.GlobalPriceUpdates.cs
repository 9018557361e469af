/*
 * Handles monthly fuel-price maintenance. The batch endpoint runs in one transaction. For each
 * item it closes the depot's active price rows the day before a new start date, inserts an
 * open-ended row and writes an audit entry. The status endpoint takes the later of two "last
 * updated" times, one from the update log and one from confirmed depot prices, and compares it
 * with the first Wednesday of the current month. The confirm endpoint adds a row to that update
 * log, so a later status call can see it. Write endpoints record the caller taken from request
 * headers by GetCurrentUserCode.
 */
using System.Data;
using System.Text.Json;
using Dapper;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class FuelDepotsController : ControllerBase
{
    private static readonly HttpClient _fallbackHttpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(25) };

    [HttpPost("global-prices/batch-update")]
    public async Task<IActionResult> BatchUpdateGlobalPrices([FromBody] GlobalPriceBatchUpdateRequest request)
    {
        // These checks return before any connection is opened, so an empty batch never touches the
        // database.
        if (request == null || request.Items == null || request.Items.Count == 0)
            return BadRequest(new { Message = "No price items provided for update." });

        if (!DateTime.TryParse(request.StartDate, out var startDate))
            return BadRequest(new { Message = "Valid Start Date is required." });

        // The same code is written to both PRICECONFIRMBY and PRICELOADBY on every inserted row.
        var userCode = GetCurrentUserCode();
        using var connection = _dbConnectionFactory.CreateConnection();
        // BeginTransaction needs an open connection, and the factory may hand one back closed.
        if (connection.State != ConnectionState.Open)
            connection.Open();

        using var transaction = connection.BeginTransaction();
        try
        {
            // Each existing row ends the day before the new one starts, so the ranges never
            // overlap: a start on the 5th closes old rows on the 4th.
            var dayBeforeNewStart = startDate.AddDays(-1);
            // This far-future date marks a row as open-ended; the lookup below also treats year
            // 9999 or a NULL TODATE as still open.
            var defaultEndDate = new DateTime(9999, 12, 31);
            var nowUtc = DateTime.UtcNow;
            int updatedCount = 0;

            foreach (var item in request.Items)
            {
                // 1. Fetch currently active row covering startDate (or overlapping)
                var findSql = @"
                        SELECT AUTONO AS AutoNo, DEPOTCODE AS DepotCode, fueltype AS FuelTypeId, FROMDATE AS FromDate, TODATE AS ToDate
                        FROM depot_price_list
                        WHERE DEPOTCODE = @DepotCode AND (TODATE >= @StartDate OR YEAR(TODATE) = 9999 OR TODATE IS NULL)
                          AND (FROMDATE <= @StartDate OR FROMDATE IS NULL) AND fueltype = @FuelTypeId";
                // Rows whose range covers the start date are matched, with NULL bounds treated as
                // unbounded. A fuel type of zero or less falls back to 1 here and in the insert;
                // the two must agree, or the row closed and the row inserted would differ in type.
                var activeRows = (await connection.QueryAsync(findSql, new
                {
                    DepotCode = item.DepotCode,
                    FuelTypeId = item.FuelTypeId > 0 ? item.FuelTypeId : 1,
                    StartDate = startDate.Date
                }, transaction)).ToList();

                // Every matching row is truncated, so several open rows for one depot and fuel
                // type all end on the same day.
                foreach (var row in activeRows)
                {
                    int prevId = Convert.ToInt32(row.AutoNo);
                    var updatePrevSql = "UPDATE depot_price_list SET TODATE = @DayBefore WHERE AUTONO = @PrevId";
                    await connection.ExecuteAsync(updatePrevSql, new
                    {
                        DayBefore = dayBeforeNewStart.Date,
                        PrevId = prevId
                    }, transaction);
                }

                // 2. Insert new price row
                var insertSql = @"
                        INSERT INTO depot_price_list (
                            DEPOTCODE, fueltype, FROMDATE, TODATE, STDPRICE, COSTPRICE, SPECIALPRICE, DEDSUBPRICE,
                            PRICECONFIRMED, PRICECONFIRMDATE, PRICECONFIRMBY, PRICELOADDATE, PRICELOADBY
                        ) VALUES (
                            @DepotCode, @FuelTypeId, @StartDate, @EndDate, @NewStd, @NewCost, @NewSpec, @NewDedi,
                            'Y', @Now, @UserCode, @Now, @UserCode
                        );
                        SELECT LAST_INSERT_ID();";
                // A cost of zero or less takes the standard price instead: NewCost 0 with NewStd
                // 1.25 stores 1.25. Now keeps only the UTC date, so the time of day is dropped.
                var insertParams = new
                {
                    DepotCode = item.DepotCode,
                    FuelTypeId = item.FuelTypeId > 0 ? item.FuelTypeId : 1,
                    StartDate = startDate.Date,
                    EndDate = defaultEndDate,
                    NewStd = item.NewStd,
                    NewCost = item.NewCost > 0 ? item.NewCost : item.NewStd,
                    NewSpec = item.NewSpec,
                    NewDedi = item.NewDedi,
                    Now = nowUtc.Date,
                    UserCode = userCode
                };

                // The second statement returns the new AUTONO (MySQL LAST_INSERT_ID). This works
                // only because both statements run on the same connection.
                int newId = await connection.ExecuteScalarAsync<int>(insertSql, insertParams, transaction);
                // The count is per item, not per distinct depot. Two fuel types for one depot
                // count as 2.
                updatedCount++;

                // Audit logging
                await _auditService.LogAsync(
                    entityName: "depot_price_list",
                    entityId: newId.ToString(),
                    action: "GLOBAL_PRICE_UPDATE",
                    httpContext: HttpContext,
                    preChangeValues: new
                    {
                        CostPrice = item.CurrentCost,
                        StdPrice = item.CurrentStd,
                        DedSubPrice = item.CurrentDedi,
                        SpecialPrice = item.CurrentSpec
                    },
                    postChangeValues: new
                    {
                        CostPrice = item.NewCost,
                        StdPrice = item.NewStd,
                        DedSubPrice = item.NewDedi,
                        SpecialPrice = item.NewSpec,
                        AdjustmentType = request.IncreaseType,
                        AdjustmentValue = request.AdjustmentValue,
                        EffectiveFrom = startDate.ToString("yyyy-MM-dd")
                    },
                    details: $"Global Price Change ({request.IncreaseType} {request.AdjustmentValue}): Depot '{item.DepotName}' (ID {item.DepotCode}) prices updated effective {startDate:yyyy-MM-dd}"
                );
            }

            // Nothing is committed until every item succeeds. An exception in any lookup, update,
            // insert or audit call rolls back all rows closed and inserted.
            transaction.Commit();
            return Ok(new { UpdatedCount = updatedCount, Message = $"Successfully updated prices for {updatedCount} depot(s)." });
        }
        catch (Exception ex)
        {
            transaction.Rollback();
            // The raw exception message is included in the 500 response body.
            return StatusCode(500, new { Message = "Failed to execute global price updates: " + ex.Message });
        }
    }

    [HttpGet("price-update-status")]
    public async Task<IActionResult> GetPriceUpdateStatus()
    {
        using var connection = _dbConnectionFactory.CreateConnection();
        var today = DateTime.Today;
        var firstWednesday = GetFirstWednesdayOfMonth(today.Year, today.Month);

        DateTime? lastUpdate = null;
        try
        {
            // Failures are swallowed so that a missing or unreadable log table leaves the value
            // null and the status still returns.
            lastUpdate = await connection.ExecuteScalarAsync<DateTime?>("SELECT MAX(updatedat) FROM fuel_price_update_log");
        }
        catch { }

        DateTime? latestDepotPriceUpdate = null;
        try
        {
            // Only confirmed depot rows count, and their confirm date is converted to DATETIME so
            // MAX compares them as dates.
            latestDepotPriceUpdate = await connection.ExecuteScalarAsync<DateTime?>(
                "SELECT MAX(CONVERT(PRICECONFIRMDATE, DATETIME)) FROM depot_price_list WHERE PRICECONFIRMED = 'Y'");
        }
        catch { }

        // The later of the two sources wins. If only one exists, it is used; if neither exists,
        // the month counts as not updated.
        var allUpdates = lastUpdate;
        if (latestDepotPriceUpdate.HasValue)
        {
            if (!allUpdates.HasValue || latestDepotPriceUpdate.Value > allUpdates.Value)
                allUpdates = latestDepotPriceUpdate;
        }

        // Before the first Wednesday no reminder is due, whatever the last update was. If that
        // Wednesday is the 3rd, a check on the 10th with the last update on the 1st gives
        // RequiresUpdate true.
        var reminderDue = today >= firstWednesday;
        var isUpdatedThisMonth = allUpdates.HasValue && allUpdates.Value.Date >= firstWednesday.Date;
        var needsUpdate = reminderDue && !isUpdatedThisMonth;

        return Ok(new
        {
            RequiresUpdate = needsUpdate,
            ReminderDue = reminderDue,
            IsUpdatedThisMonth = isUpdatedThisMonth,
            FirstWednesday = firstWednesday.ToString("yyyy-MM-dd"),
            LastUpdatedAt = allUpdates?.ToString("yyyy-MM-dd HH:mm:ss"),
            Message = needsUpdate
                ? $"Monthly fuel price adjustment reminder: Diesel prices have not been updated for this month (First Wednesday adjustment: {firstWednesday:yyyy-MM-dd}). Please update diesel prices in Fuel Depots."
                : "Diesel prices are up to date."
        });
    }

    [HttpPost("confirm-monthly-price-update")]
    public async Task<IActionResult> ConfirmMonthlyPriceUpdate([FromBody] ConfirmPriceUpdateRequest request)
    {
        using var connection = _dbConnectionFactory.CreateConnection();
        var userCode = GetCurrentUserCode();
        // A missing body or null Notes falls back to the default text.
        var notes = request?.Notes ?? "Confirmed monthly diesel price update";

        // updatedat comes from the database clock (NOW()), not the server's. This row is the one
        // the status check's first query reads.
        await connection.ExecuteAsync(
            @"
                INSERT INTO fuel_price_update_log (updatedat, updatedby, notes)
                VALUES (NOW(), @User, @Notes)",
            new { User = userCode, Notes = notes });

        return Ok(new { Success = true, Message = "Monthly diesel price update confirmed successfully." });
    }

    private static DateTime GetFirstWednesdayOfMonth(int year, int month)
    {
        // The offset wraps into 0–6. If the 1st is a Friday (5), (3 - 5 + 7) % 7 = 5 gives the
        // 6th; if the 1st is a Wednesday, the offset is 0.
        var firstDay = new DateTime(year, month, 1);
        // DayOfWeek.Wednesday is 3
        int daysUntilWednesday = ((int)DayOfWeek.Wednesday - (int)firstDay.DayOfWeek + 7) % 7;
        return firstDay.AddDays(daysUntilWednesday);
    }

    private string GetCurrentUserCode()
    {
        // Precedence is user code, then email, then the literal SYSTEM. A blank or whitespace
        // header counts as absent.
        if (Request.Headers.TryGetValue("X-User-Code", out var userCode) && !string.IsNullOrWhiteSpace(userCode))
            return userCode.ToString();

        if (Request.Headers.TryGetValue("X-User-Email", out var email) && !string.IsNullOrWhiteSpace(email))
            return email.ToString();

        return "SYSTEM";
    }
}
