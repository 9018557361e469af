/*
 * Updates the editable details of one fuel order row in dieseltrans, then rebuilds that order's
 * report line and returns it. The row is loaded first and its invoiced state decides whether
 * driver and order date may change. An UPDATE is built only from the fields the request supplies,
 * and the truck's stored odometer is raised to match. Distance and consumption are then recomputed
 * against the vehicle's previous order, and driver, depot and creator names are looked up. An
 * audit entry is written last. All queries share one connection, and the response is assembled
 * from the pre-update row plus the request rather than re-read from the database.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class FuelReportsController : ControllerBase
{
    [HttpPut("orders/{orderNo}")]
    public async Task<IActionResult> UpdateOrderDetail(int orderNo, [FromBody] UpdateFuelOrderDetailDto dto)
    {
        // Rejects zero and negative order numbers before any connection is opened.
        if (orderNo <= 0) return BadRequest("Invalid order number.");
        using var connection = _dbConnectionFactory.CreateConnection();

        var existing = await connection.QueryFirstOrDefaultAsync(@"SELECT * FROM dieseltrans WHERE ODERNO = @OrderNo;", new { OrderNo = orderNo });

        if (existing == null) return NotFound($"Fuel order #{orderNo} was not found.");

        // Dapper's dynamic rows can be read as a dictionary, so TryGetValue tolerates columns that
        // may be absent. With the empty fallback, every lookup misses and defaults to "".
        var existingDict = existing as IDictionary<string, object> ?? new Dictionary<string, object>();
        string isInvoicedStr = existingDict.TryGetValue("INVOICED", out var invVal) ? Convert.ToString(invVal ?? "") ?? "" : "";
        string isSInvoicedStr = existingDict.TryGetValue("SINVOICED", out var sinvVal) ? Convert.ToString(sinvVal ?? "") ?? "" : "";
        string invoiceNo = existingDict.TryGetValue("invoicenumber", out var invNoVal) ? Convert.ToString(invNoVal ?? "") ?? "" : "";
        // Counts as invoiced when INVOICED is "Y" in any case, or when invoicenumber is non-blank
        // and not "0". For example, INVOICED "N" with invoicenumber "1234" gives true.
        bool isSubInvoiced = string.Equals(isInvoicedStr, "Y", StringComparison.OrdinalIgnoreCase) || (!string.IsNullOrWhiteSpace(invoiceNo) && invoiceNo != "0");
        bool isSupInvoiced = string.Equals(isSInvoicedStr, "Y", StringComparison.OrdinalIgnoreCase);
        bool isCompletedOrInvoiced = isSubInvoiced || isSupInvoiced;

        // Old values are captured before the UPDATE so that the audit can show before and after.
        // They are also the fallback for any field the request omits.
        int oldEndOdo = existing.ODOREADING != null ? Convert.ToInt32(existing.ODOREADING) : 0;
        int oldFuelFullType = existingDict.TryGetValue("fuelfulltype", out var fftVal) && fftVal != null ? Convert.ToInt32(fftVal) : 0;
        // The docket prefers externaldocket and only falls back to KWSORDER when externaldocket is
        // null.
        string oldDocket = Convert.ToString(existing.externaldocket ?? existing.KWSORDER ?? "")?.Trim() ?? "";
        string oldDriverNo = Convert.ToString(existing.DRIVERNUMBER ?? "")?.Trim() ?? "";
        // A null order date is treated as today, so the date comparison and the audit always have
        // a value.
        DateTime oldOrderDate = existing.ORDERDATE != null ? Convert.ToDateTime(existing.ORDERDATE).Date : DateTime.Today;

        // RESTRICT EDITABILITY IF COMPLETED/INVOICED
        if (isCompletedOrInvoiced)
        {
            // A change counts only when a value is sent and differs after trimming, ignoring case.
            // The date is compared by day only, so resending the current driver or date on an
            // invoiced order passes this check.
            bool isDriverChanged = dto.DriverNumber != null && !string.Equals(dto.DriverNumber.Trim(), oldDriverNo, StringComparison.OrdinalIgnoreCase);
            bool isDateChanged = dto.OrderDate.HasValue && dto.OrderDate.Value.Date != oldOrderDate;

            if (isDriverChanged || isDateChanged)
            {
                return BadRequest(new
                {
                    message = "Driver and Order Date cannot be changed because the order has already been completed or invoiced."
                });
            }
        }

        // The sets list and the parameters grow in step, so each SET clause has exactly one
        // parameter. Values are never spliced into the SQL text.
        var sets = new List<string>();
        var parameters = new DynamicParameters();
        parameters.Add("OrderNo", orderNo);

        if (dto.EndOdo.HasValue)
        {
            sets.Add("ODOREADING = @EndOdo");
            parameters.Add("EndOdo", dto.EndOdo.Value);
        }

        if (dto.FuelFullType.HasValue)
        {
            // Any value other than 1 is stored as 0.
            int fullTypeValue = dto.FuelFullType.Value == 1 ? 1 : 0;
            sets.Add("fuelfulltype = @FuelFullType");
            parameters.Add("FuelFullType", fullTypeValue);
        }

        // An empty string is not null, so it clears the docket. The value is written to both
        // docket columns so they stay equal.
        if (dto.DocketNo != null)
        {
            sets.Add("externaldocket = @DocketNo");
            sets.Add("KWSORDER = @DocketNo");
            parameters.Add("DocketNo", dto.DocketNo.Trim());
        }

        // On invoiced orders, a driver or date equal to the current one got past the earlier check
        // and is silently not written here.
        if (!isCompletedOrInvoiced && dto.DriverNumber != null)
        {
            sets.Add("DRIVERNUMBER = @DriverNumber");
            parameters.Add("DriverNumber", dto.DriverNumber.Trim());
        }

        if (!isCompletedOrInvoiced && dto.OrderDate.HasValue)
        {
            sets.Add("ORDERDATE = @OrderDate");
            parameters.Add("OrderDate", dto.OrderDate.Value.Date);
        }

        // When the request supplies no field, no UPDATE runs, but the report line and audit are
        // still produced.
        if (sets.Count > 0)
        {
            var sql = $"UPDATE dieseltrans SET {string.Join(", ", sets)} WHERE ODERNO = @OrderNo;";
            await connection.ExecuteAsync(sql, parameters);
        }

        // The registration comes from the pre-update row, since this endpoint never changes it.
        string regNo = existing.HORSEREGNO?.ToString() ?? "";

        int updatedEndOdo = dto.EndOdo ?? oldEndOdo;
        // The truck is only touched when a new end odometer is sent. The WHERE clause only ever
        // raises CURRENTKILOS: a stored 120500 with a new reading of 120300 stays at 120500.
        // Errors here are ignored, so the order update still reports success.
        if (dto.EndOdo.HasValue && updatedEndOdo > 0 && !string.IsNullOrWhiteSpace(regNo))
        {
            try
            {
                await connection.ExecuteAsync(@"
                        UPDATE truckinfo 
                        SET CURRENTKILOS = @Odo 
                        WHERE REGISTRATIONO = @RegNo 
                          AND (CURRENTKILOS IS NULL OR CURRENTKILOS < @Odo)", new { Odo = updatedEndOdo, RegNo = regNo.Trim() });
            }
            catch
            {
            }
        }

        // Invoiced orders keep their stored date, because the earlier steps guarantee it was not
        // written.
        DateTime orderDate = isCompletedOrInvoiced ? oldOrderDate : (dto.OrderDate.HasValue ? dto.OrderDate.Value.Date : oldOrderDate);
        // ORDERTIME may arrive as a TimeSpan or as text. Text that cannot be parsed becomes
        // midnight, which affects which order counts as previous.
        TimeSpan orderTime = existing.ORDERTIME is TimeSpan tsTime ? tsTime : 
                             (TimeSpan.TryParse(Convert.ToString(existing.ORDERTIME ?? ""), out TimeSpan tsParsed) ? tsParsed : TimeSpan.Zero);

        // Finds the latest non-cancelled order for the same registration with a positive reading
        // that sorts strictly before this one by date, then time, then order number. Within the
        // newest date, the highest reading wins before time is considered.
        var prevOrderSql = @"
                SELECT ODOREADING 
                FROM dieseltrans 
                WHERE HORSEREGNO = @RegNo 
                  AND CANCELORDER != 'Y' 
                  AND (ORDERDATE < @OrderDate OR (ORDERDATE = @OrderDate AND ORDERTIME < @OrderTime) OR (ORDERDATE = @OrderDate AND ORDERTIME = @OrderTime AND ODERNO < @OrderNo))
                  AND ODOREADING > 0
                ORDER BY ORDERDATE DESC, ODOREADING DESC, ORDERTIME DESC, ODERNO DESC 
                LIMIT 1";

        // With no earlier order, the start reading is 0 and the distance stays 0.
        var startOdo = await connection.QueryFirstOrDefaultAsync<int?>(prevOrderSql, new { RegNo = regNo, OrderDate = orderDate, OrderTime = orderTime, OrderNo = orderNo }) ?? 0;
        int distanceKm = 0;
        // Distance is set only when both readings are positive and the end is not below the start.
        // For example, start 120000 and end 120450 give 450; an end of 119900 gives 0.
        if (updatedEndOdo > 0 && startOdo > 0 && updatedEndOdo >= startOdo)
        {
            distanceKm = updatedEndOdo - startOdo;
        }

        // Invoiced litres replace ordered litres only when the order is invoiced and the invoiced
        // figure is above zero.
        decimal liters = isSubInvoiced && existing.INVOICELITERS != null && Convert.ToDecimal(existing.INVOICELITERS) > 0
            ? Convert.ToDecimal(existing.INVOICELITERS)
            : (existing.ORDERLITER != null ? Convert.ToDecimal(existing.ORDERLITER) : 0m);

        // The price is read from DEPOTPRICE, and is 0 when that column is null.
        decimal price = isSubInvoiced
            ? (existing.DEPOTPRICE != null ? Convert.ToDecimal(existing.DEPOTPRICE) : 0m)
            : (existing.DEPOTPRICE != null ? Convert.ToDecimal(existing.DEPOTPRICE) : 0m);

        // The amount follows the same rule as the litres, using INVOICEAMOUNT and ORDERAMOUNT.
        decimal amount = isSubInvoiced && existing.INVOICEAMOUNT != null && Convert.ToDecimal(existing.INVOICEAMOUNT) > 0
            ? Convert.ToDecimal(existing.INVOICEAMOUNT)
            : (existing.ORDERAMOUNT != null ? Convert.ToDecimal(existing.ORDERAMOUNT) : 0m);

        int updatedFuelFullType = dto.FuelFullType != null ? (dto.FuelFullType.Value == 1 ? 1 : 0) : oldFuelFullType;
        // A fuelfulltype of 1 means a top up. Every other value, including the 0 default, counts
        // as a full fill, matching the labels built below.
        bool isFullFill = updatedFuelFullType != 1;

        // Consumption is computed only for full fills. For example, 450 km on 150 L gives 3.00
        // km/L and 33.33 L/100km after rounding.
        decimal kmL = isFullFill && liters > 0 && distanceKm > 0 ? (distanceKm / liters) : 0m;
        decimal l100 = isFullFill && distanceKm > 0 && liters > 0 ? ((liters / distanceKm) * 100m) : 0m;

        string updatedDocket = (dto.DocketNo ?? oldDocket).Trim();
        // This is the effective driver after the update, used for the name lookup, the audit and
        // the response.
        string driverNo = isCompletedOrInvoiced ? oldDriverNo : (dto.DriverNumber ?? oldDriverNo).Trim();
        string? driverName = "";
        string? driverSurname = "";
        string? driverFullName = "";
        if (!string.IsNullOrEmpty(driverNo))
        {
            var driverDetailsSql = @"SELECT 
                        COALESCE(DRIVERNAMES, '') AS DriverName,
                        COALESCE(DRIVERSURENAME, '') AS DriverSurname,
                        COALESCE(NULLIF(TRIM(FULLNAMES), ''), CONCAT(COALESCE(DRIVERNAMES, ''), ' ', COALESCE(DRIVERSURENAME, ''))) AS FullName 
                      FROM drivers WHERE DRIVERNO = @DrvNo";
            // With no matching driver row, the names are "" and the full name falls back to the
            // driver number. If a row exists but all its name fields are blank, the SQL yields "
            // ", which trims to "" rather than the number.
            var driverDetails = await connection.QueryFirstOrDefaultAsync(driverDetailsSql, new { DrvNo = driverNo });
            dynamic? dd = driverDetails;
            driverName = dd?.DriverName?.ToString()?.Trim() ?? "";
            driverSurname = dd?.DriverSurname?.ToString()?.Trim() ?? "";
            driverFullName = dd?.FullName?.ToString()?.Trim() ?? driverNo;
        }

        // The depot name is only looked up for positive depot codes; otherwise it stays "".
        int depotCode = existing.DEPOTCODE != null ? Convert.ToInt32(existing.DEPOTCODE) : 0;
        string depotName = "";
        if (depotCode > 0)
        {
            var sqlDepot = "SELECT COALESCE(DEPOTNAME, '') FROM diesel_depots WHERE DEPOTCODE = @DepotCode LIMIT 1";
            depotName = await connection.QueryFirstOrDefaultAsync<string>(sqlDepot, new { DepotCode = depotCode }) ?? "";
        }

        // The order's creator code is resolved to a name through workemail. A blank code or a
        // missing match leaves it "".
        string empCode = existing.ORDERBYCODE?.ToString() ?? "";
        string createdBy = "";
        if (!string.IsNullOrWhiteSpace(empCode))
        {
            var sqlEmail = "SELECT COALESCE(SLNNAME, '') FROM workemail WHERE SLNCODE = @Code LIMIT 1";
            createdBy = await connection.QueryFirstOrDefaultAsync<string>(sqlEmail, new { Code = empCode }) ?? "";
        }

        string oldFillStr = oldFuelFullType == 1 ? "Top Up" : "Full Fill";
        string newFillStr = updatedFuelFullType == 1 ? "Top Up" : "Full Fill";

        string oldDateStr = oldOrderDate.ToString("yyyy-MM-dd");
        string newDateStr = orderDate.ToString("yyyy-MM-dd");

        // A failure while writing the audit is ignored, so the reply still reports the update that
        // already happened.
        try
        {
            await _auditService.LogAsync(
                "DieselOrder", 
                orderNo.ToString(), 
                "UPDATE", 
                HttpContext, 
                new
                {
                    EndOdo = oldEndOdo,
                    FuelFullType = oldFuelFullType,
                    FuelFullTypeName = oldFillStr,
                    DocketNo = oldDocket,
                    DriverNumber = oldDriverNo,
                    OrderDate = oldDateStr
                },
                new
                {
                    EndOdo = updatedEndOdo,
                    FuelFullType = updatedFuelFullType,
                    FuelFullTypeName = newFillStr,
                    DocketNo = updatedDocket,
                    DriverNumber = driverNo,
                    OrderDate = newDateStr
                },
                $"Updated operational details for Fuel Order #{orderNo} ({regNo}): EndOdo {oldEndOdo} -> {updatedEndOdo}, FillType '{oldFillStr}' -> '{newFillStr}', Docket '{oldDocket}' -> '{updatedDocket}', Driver '{oldDriverNo}' -> '{driverNo}', OrderDate '{oldDateStr}' -> '{newDateStr}'"
            );
        }
        catch { }

        // The reply is built from the computed values, with money and consumption rounded to two
        // places. IsCompleted mirrors the SINVOICED flag.
        return Ok(new
        {
            success = true,
            message = "Fuel order details updated successfully.",
            data = new FuelOrderLogDto
            {
                OrderNo = orderNo,
                DocketNo = updatedDocket,
                HasMissingDocket = string.IsNullOrWhiteSpace(updatedDocket),
                OrderDate = orderDate.ToString("yyyy-MM-dd"),
                OrderTime = orderTime.ToString(),
                RegistrationNo = regNo,
                FleetNo = existing.FLEETNO?.ToString() ?? "",
                DepotCode = depotCode,
                DepotName = depotName,
                DriverNumber = driverNo,
                DriverName = driverName,
                DriverSurname = driverSurname,
                DriverFullName = driverFullName,
                StartOdo = startOdo,
                EndOdo = updatedEndOdo,
                DistanceKm = distanceKm,
                Liters = Math.Round(liters, 2),
                PricePerLiter = Math.Round(price, 2),
                Amount = Math.Round(amount, 2),
                KmL = Math.Round(kmL, 2),
                L100km = Math.Round(l100, 2),
                FuelFullType = updatedFuelFullType,
                IsFullFill = isFullFill,
                IsInvoiced = isSubInvoiced,
                IsSInvoiced = isSupInvoiced,
                IsCompleted = isSupInvoiced,
                CreatedBy = createdBy
            }
        });
    }
}
