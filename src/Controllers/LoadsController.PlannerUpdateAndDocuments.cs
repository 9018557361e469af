/*
 * Lets planners edit a load confirmation and manage its scanned documents. UpdatePlannerLoad
 * overwrites the loadcons header row, then reconciles five numbered movement slots: it updates a
 * slot, inserts it, or clears the slot's linked expense and invoice rows, but never deletes a
 * loadconslots row. When a slot row must be created, InsertLoadSlotsAsync first asks
 * IsLoadconslotsAutonoStringAsync how loadconslots.autono is typed, and the endpoint then fills in
 * the new row. Smaller endpoints change only the operation group or the date, with before and
 * after values sent to the audit service. Document upload writes the scancsloads row first so its
 * AUTONO can name the stored file.
 */
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.DTOs;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class LoadsController : ControllerBase
{
    /// <summary>
    /// Returns 404 when the load is missing and 400 when the body is missing. The existence query
    /// runs first, so a missing load with no body gets 404.
    /// </summary>
    [HttpPut("planner/update/{id}")]
    public async Task<IActionResult> UpdatePlannerLoad(int id, [FromBody] CaptureLoadRequest request)
    {
        // The methods here do not share a connection. Each request opens its own, and the
        // statements run one by one without a transaction.
        using var connection = _dbConnectionFactory.CreateConnection();
        
        // 0. Check if load exists and get old status
        var oldStatus = await connection.QueryFirstOrDefaultAsync<int?>(
            "SELECT authorised FROM loadcons WHERE loadconno = @Id", 
            new { Id = id });

        // The authorised value read here is used only at the end, to choose the audit action. The
        // header UPDATE below does not write that column.
        if (oldStatus == null)
            return NotFound(new { message = "Load not found" });

        if (request == null)
            return BadRequest(new { message = "Request body missing" });

        // 1. Update loadcons main table - ALL editable fields
        var sqlCons = @"
            UPDATE loadcons SET
                servicecode = @ServiceCode, consdate = @ConsDate, consdue = @ConsDue, consetd = @ConsEtd,
                unitno = @UnitNo, trailerno = @TrailerNo1, trailerno2 = @TrailerNo2, rfid = @RfIdTag,
                mawb = @Mawb, awb = @Awb, hawb = @Hawb, hawbother = @HawbOther,
                loadtype = @LoadType, loadarea = @LoadArea, cargo = @CargoDescription,
                flightno = @FlightNo, flightdate = @FlightDate, inspleave = @InspLeave, agentleave = @AgentLeave,
                ConsDeparture = @ActualDeparture, ConsComplete = @ConsComplete, clerky = @Clerky,
                plates = @Plates, trailertype = @TrailerType, pallets = @WtPal, physpal = @PhysPal,
                shortname = @WhUserCode, deliveryadd = @TransferAcc, costhandlingatcomp = @CostHandlingAtComp,
                foreigntrailno = @ForeignTrailNo,
                nomanifestsreq = @NoManifestsReq,
                rebilled = @Rebilled,
                safenetdiscount = @SnetDiscPercentage,
                safenet = @SafeNet,
                fixeddisc = @FixedDisc,
                agreeddisc = @AgreedDisc,
                custommanifestadded = @CustomManifestAdded,
                custommanifestcode = @CustomManifestCode,
                vehgroup = @OperationGroup,
                consattempts = @ConsAttempts,
                autodt = @DebtorType
            WHERE loadconno = @Id";

        // Some parameter names differ from the request properties: ConsDate comes from
        // PrefetchDate, ConsDue from DateDue and ConsEtd from AtCompDate. Any request field left
        // null is written as NULL, because every listed column is overwritten.
        await connection.ExecuteAsync(sqlCons, new { 
            Id = id,
            request.ServiceCode,
            ConsDate = request.PrefetchDate,
            ConsDue = request.DateDue,
            ConsEtd = request.AtCompDate,
            request.UnitNo,
            request.TrailerNo1,
            request.TrailerNo2,
            request.RfIdTag,
            request.Mawb,
            request.Awb,
            request.Hawb,
            request.HawbOther,
            request.LoadType,
            request.LoadArea,
            request.CargoDescription,
            request.FlightNo,
            request.FlightDate,
            request.InspLeave,
            request.AgentLeave,
            request.ActualDeparture,
            request.ConsComplete,
            request.Clerky,
            request.Plates,
            request.TrailerType,
            request.WtPal,
            request.PhysPal,
            request.WhUserCode,
            request.TransferAcc,
            request.CostHandlingAtComp,
            request.ForeignTrailNo,
            request.NoManifestsReq,
            request.Rebilled,
            request.SnetDiscPercentage,
            request.SafeNet,
            request.FixedDisc,
            request.AgreedDisc,
            request.CustomManifestAdded,
            request.CustomManifestCode,
            request.OperationGroup,
            request.ConsAttempts,
            request.DebtorType
        });

        // 2. All 5 movements: UPDATE each slot if it exists, INSERT if it doesn't
        var loadType = (request.LoadType ?? "").Trim().ToUpper();
        // These twenty locals hold the code and name of each pickup and delivery for slots 1 to 5.
        // The load type decides which of them take request values and which are blank.
        string p1Code, p1Name, d1Code, d1Name, p2Code, p2Name, d2Code, d2Name, p3Code, p3Name, d3Code, d3Name, p4Code, p4Name, d4Code, d4Name, p5Code, p5Name, d5Code, d5Name;

        // The load type is trimmed and upper-cased first, so " out " matches "OUT". A null
        // LoadType becomes "" and falls to the default case.
        switch (loadType)
        {
            // UK and EU copy slots 1 to 4 from the request and blank slot 5. Any P5/D5 values the
            // client sent for these types are dropped.
            case "UK":
                // First leg = COLLECT (imported into SA), Second = LINEHAUL, Third = LINEHAUL, Fourth = DELIVERY (final)
                p1Code = request.P1Code ?? ""; p1Name = request.P1Name ?? ""; d1Code = request.D1Code ?? ""; d1Name = request.D1Name ?? "";
                p2Code = request.P2Code ?? ""; p2Name = request.P2Name ?? ""; d2Code = request.D2Code ?? ""; d2Name = request.D2Name ?? "";
                p3Code = request.P3Code ?? ""; p3Name = request.P3Name ?? ""; d3Code = request.D3Code ?? ""; d3Name = request.D3Name ?? "";
                p4Code = request.P4Code ?? ""; p4Name = request.P4Name ?? ""; d4Code = request.D4Code ?? ""; d4Name = request.D4Name ?? "";
                p5Code = ""; p5Name = ""; d5Code = ""; d5Name = "";
                break;
                
            case "EU":
                // First leg = COLLECT (imported into SA), Second = LINEHAUL, Third = LINEHAUL, Fourth = DELIVERY (final)
                p1Code = request.P1Code ?? ""; p1Name = request.P1Name ?? ""; d1Code = request.D1Code ?? ""; d1Name = request.D1Name ?? "";
                p2Code = request.P2Code ?? ""; p2Name = request.P2Name ?? ""; d2Code = request.D2Code ?? ""; d2Name = request.D2Name ?? "";
                p3Code = request.P3Code ?? ""; p3Name = request.P3Name ?? ""; d3Code = request.D3Code ?? ""; d3Name = request.D3Name ?? "";
                p4Code = request.P4Code ?? ""; p4Name = request.P4Name ?? ""; d4Code = request.D4Code ?? ""; d4Name = request.D4Name ?? "";
                p5Code = ""; p5Name = ""; d5Code = ""; d5Name = "";
                break;
                
            // Only OUT keeps codes and names for all five slots.
            case "OUT":
                // First leg = LINEHAUL, Second = LINEHAUL, Third = LINEHAUL, Fourth = LINEHAUL, Fifth = DELIVERY (final)
                p1Code = request.P1Code ?? ""; p1Name = request.P1Name ?? ""; d1Code = request.D1Code ?? ""; d1Name = request.D1Name ?? "";
                p2Code = request.P2Code ?? ""; p2Name = request.P2Name ?? ""; d2Code = request.D2Code ?? ""; d2Name = request.D2Name ?? "";
                p3Code = request.P3Code ?? ""; p3Name = request.P3Name ?? ""; d3Code = request.D3Code ?? ""; d3Name = request.D3Name ?? "";
                p4Code = request.P4Code ?? ""; p4Name = request.P4Name ?? ""; d4Code = request.D4Code ?? ""; d4Name = request.D4Name ?? "";
                p5Code = request.P5Code ?? ""; p5Name = request.P5Name ?? ""; d5Code = request.D5Code ?? ""; d5Name = request.D5Name ?? "";
                break;
                
            // For any other load type, every code and name is blank. A slot then counts as having
            // data only if its Km has a value.
            default:
                p1Code = ""; p1Name = ""; d1Code = ""; d1Name = "";
                p2Code = ""; p2Name = ""; d2Code = ""; d2Name = "";
                p3Code = ""; p3Name = ""; d3Code = ""; d3Name = "";
                p4Code = ""; p4Name = ""; d4Code = ""; d4Name = "";
                p5Code = ""; p5Name = ""; d5Code = ""; d5Name = "";
                break;
        }

        // Dates, times and Km are taken from the request whatever the load type. Only codes and
        // names were filtered by the switch above.
        var slots = new[] {
            new { No = 1, PCode = p1Code, PName = p1Name, DCode = d1Code, DName = d1Name, PDate = request.P1Date, PTime = request.P1Time, DDate = request.D1Date, DTime = request.D1Time, Km = request.Km1 },
            new { No = 2, PCode = p2Code, PName = p2Name, DCode = d2Code, DName = d2Name, PDate = request.P2Date, PTime = request.P2Time, DDate = request.D2Date, DTime = request.D2Time, Km = request.Km2 },
            new { No = 3, PCode = p3Code, PName = p3Name, DCode = d3Code, DName = d3Name, PDate = request.P3Date, PTime = request.P3Time, DDate = request.D3Date, DTime = request.D3Time, Km = request.Km3 },
            new { No = 4, PCode = p4Code, PName = p4Name, DCode = d4Code, DName = d4Name, PDate = request.P4Date, PTime = request.P4Time, DDate = request.D4Date, DTime = request.D4Time, Km = request.Km4 },
            new { No = 5, PCode = p5Code, PName = p5Name, DCode = d5Code, DName = d5Name, PDate = request.P5Date, PTime = request.P5Time, DDate = request.D5Date, DTime = request.D5Time, Km = request.Km5 },
        };

        // Editing a load's movements must NOT wipe and re-add existing rows.
        // If any loadconslots row is referenced by a captured expense (tran.slotref)
        // that DELETE fails with a foreign key constraint (MySQL error 1451) on the
        // expense slot ref. So instead:
        //   01. No NEW slot row is saved   -> delete its logistics invoice record and
        //       any expense transactions linked to it; never delete the slot itself.
        //   02. The slot remains           -> update it; if the CWRehouseBranch changed,
        //       the total KMs resets to 0, otherwise the existing total KMs stays.
        //   03. A NEW slot row is saved    -> add it as its own loadconslots row.
        // This keeps tran.slotref valid instead of orphaning/conflicting it.
        foreach (var s in slots)
        {
            // A slot counts as filled if any code or name is non-blank, or Km has a value, even 0.
            // With blank codes and Km1 = 0, slot 1 still counts as filled and goes on to update or
            // insert.
            bool slotHasData = !string.IsNullOrWhiteSpace(s.PCode) || !string.IsNullOrWhiteSpace(s.PName) ||
                               !string.IsNullOrWhiteSpace(s.DCode) || !string.IsNullOrWhiteSpace(s.DName) ||
                               s.Km.HasValue;

            // A slot is found by load number and its position No (1 to 5). Its PCode is read as
            // well, so a changed collection branch can be detected.
            var existingSlot = await connection.QueryFirstOrDefaultAsync<dynamic>(
                "SELECT autono, PCode FROM loadconslots WHERE loadconno = @LoadConNo AND No = @No",
                new { LoadConNo = id, No = s.No });

            if (!slotHasData)
            {
                // 01) Nothing to save for this leg. Remove the leg's invoice/expense
                //     records but keep the loadconslots row so its slotref stays valid.
                if (existingSlot != null)
                {
                    // The row's autono is the key that tran.slotref and logisticsinvoice.slotno
                    // refer to.
                    var existingAutoNo = (int)existingSlot.autono;
                    // Expense rows go before the invoice row. The slot row stays in place, so its
                    // autono is still there if the slot is filled again later.
                    await connection.ExecuteAsync("DELETE FROM tran WHERE slotref = @AutoNo", new { AutoNo = existingAutoNo });
                    await connection.ExecuteAsync("DELETE FROM logisticsinvoice WHERE slotno = @AutoNo", new { AutoNo = existingAutoNo });
                }
                // With no existing row and no data, nothing is written for this slot.
                continue;
            }

            // 02) The slot remains.
            if (existingSlot != null)
            {
                // A changed Collection PCode means a new CWRehouseBranch, which
                // resets the KMs total to 0. Otherwise we leave the existing
                // total KMs untouched (no overwrite).
                bool cwBranchChanged = !string.Equals(
                    (existingSlot.PCode as string ?? "").Trim(),
                    (s.PCode ?? "").Trim(),
                    StringComparison.OrdinalIgnoreCase);

                // The comparison trims and ignores case, so "jnb " and "JNB" count as the same
                // branch and the stored Km is kept. In neither branch is the Km sent in the
                // request written to an existing slot.
                string sqlSlotUpdate = cwBranchChanged
                    ? @"UPDATE loadconslots SET 
                            PCode = @PCode, PName = @PName, DCode = @DCode, DName = @DName, 
                            PDate = @PDate, PTime = @PTime, DDate = @DDate, DTime = @DTime, Km = 0
                        WHERE loadconno = @LoadConNo AND No = @No"
                    : @"UPDATE loadconslots SET 
                            PCode = @PCode, PName = @PName, DCode = @DCode, DName = @DName, 
                            PDate = @PDate, PTime = @PTime, DDate = @DDate, DTime = @DTime
                        WHERE loadconno = @LoadConNo AND No = @No";

                // SafeDateTime turns dates in year 1900 or earlier into NULL rather than storing
                // them.
                await connection.ExecuteAsync(sqlSlotUpdate, new {
                    LoadConNo = id, No = s.No,
                    s.PCode, s.PName, s.DCode, s.DName,
                    PDate = SafeDateTime(s.PDate), PTime = SafeDateTime(s.PTime),
                    DDate = SafeDateTime(s.DDate), DTime = SafeDateTime(s.DTime)
                });
            }
            else
            {
                // 03) The slot doesn't exist yet -> add it as its own loadconslots
                //     row, then fill in the leg's details.
                await InsertLoadSlotsAsync(connection, id, new List<DateTime> { DateTime.Today });

                // InsertLoadSlotsAsync does not set No, so the new row is found as the newest row
                // for this load with No NULL or 0. It is then given its slot number and details.
                // Here Km is written from the request, with null stored as 0.
                await connection.ExecuteAsync(@"
                    UPDATE loadconslots SET 
                        No = @No, PCode = @PCode, PName = @PName, DCode = @DCode, DName = @DName, 
                        PDate = @PDate, PTime = @PTime, DDate = @DDate, DTime = @DTime, Km = @Km
                    WHERE loadconno = @LoadConNo AND (No IS NULL OR No = 0) ORDER BY autono DESC LIMIT 1", new {
                    LoadConNo = id, No = s.No,
                    s.PCode, s.PName, s.DCode, s.DName,
                    PDate = SafeDateTime(s.PDate), PTime = SafeDateTime(s.PTime),
                    DDate = SafeDateTime(s.DDate), DTime = SafeDateTime(s.DTime),
                    Km = s.Km ?? 0
                });
            }
        }

        // The audit action comes from the change in authorised status. Going from 0 to 1 gives
        // AUTHORISE, from 1 to 0 gives UNAUTHORISE, and anything else, including an unchanged
        // value, gives UPDATE_PLANNER.
        string action = oldStatus == 0 && request.Authorised == 1 ? "AUTHORISE" : (oldStatus == 1 && request.Authorised == 0 ? "UNAUTHORISE" : "UPDATE_PLANNER");
        
        // No before or after values are sent here, only a short text naming the load.
        await _auditService.LogAsync("Load", id.ToString(), action, HttpContext,
            null,
            null,
            $"Updated planner load #{id}");

        return Ok(new { success = true, message = "Load updated successfully" });
    }

    [HttpPut("{id}/operation-group")]
    public async Task<IActionResult> UpdateOperationGroup(int id, [FromBody] OperationGroupUpdateRequest request)
    {
        // Zero and negative groups are rejected before any database access.
        if (request == null || request.OperationGroup <= 0)
        {
            return BadRequest("Valid operation group is required.");
        }

        using var connection = _dbConnectionFactory.CreateConnection();

        // The current VEHGROUP is read both to confirm the load exists and to record the old value
        // in the audit entry.
        var existing = await connection.QueryFirstOrDefaultAsync<dynamic>(
            "SELECT VEHGROUP FROM loadcons WHERE LOADCONNO = @Id",
            new { Id = id });

        if (existing is null)
        {
            return NotFound(new { message = "Logistics load transaction not found" });
        }

        await connection.ExecuteAsync(
            "UPDATE loadcons SET VEHGROUP = @VehGroup WHERE LOADCONNO = @Id",
            new { VehGroup = request.OperationGroup, Id = id });

        // The audit entry pairs the old VEHGROUP with the new group, so the change can be traced.
        await _auditService.LogAsync(
            entityName: "Load",
            entityId: id.ToString(),
            action: "UPDATE_OPERATION_GROUP",
            httpContext: HttpContext,
            preChangeValues: new { OperationGroup = existing.VEHGROUP },
            postChangeValues: new { OperationGroup = request.OperationGroup },
            details: $"Updated load #{id} operation group to {request.OperationGroup}");

        return Ok(new { success = true, loadId = id, operationGroup = request.OperationGroup });
    }

    [HttpPut("{id}/date")]
    public async Task<IActionResult> UpdatePlannerLoadDate(int id, [FromBody] DateUpdateRequest request)
    {
        // A default DateTime (0001-01-01) counts as missing.
        if (request == null || request.NewDate == default)
            return BadRequest(new { message = "Target date is required." });

        using var connection = _dbConnectionFactory.CreateConnection();

        var existing = await connection.QueryFirstOrDefaultAsync<dynamic>(
            "SELECT consdate FROM loadcons WHERE LoadConNo = @Id",
            new { Id = id });

        if (existing == null)
            return NotFound(new { message = "Load not found" });

        // A NULL consdate is recorded in the audit as DateTime.MinValue.
        DateTime oldDate = existing.consdate ?? DateTime.MinValue;

        // The full NewDate, including any time part, is stored. The audit entry below records only
        // its date part.
        await connection.ExecuteAsync(
            "UPDATE loadcons SET consdate = @NewDate WHERE LoadConNo = @Id",
            new { Id = id, NewDate = request.NewDate });

        // The audit entity name is LoadConfirmation, not Load, and the reason is kept with the new
        // value. A null reason appears as "None" in the details text.
        await _auditService.LogAsync(
            entityName: "LoadConfirmation",
            entityId: id.ToString(),
            action: "UPDATE_DATE",
            httpContext: HttpContext,
            preChangeValues: new { consdate = oldDate },
            postChangeValues: new { consdate = request.NewDate.Date, Reason = request.Reason },
            details: $"Postponed/changed preload date to {request.NewDate.Date:yyyy-MM-dd}. Reason: {request.Reason ?? "None"}"
        );

        return Ok(new { success = true, message = "Load date updated successfully." });
    }

    // Helper methods for planner logic
    private static decimal ParseDecimal(object? val)
    {
        // Null, DBNull and any value Convert cannot turn into a decimal all give 0, so callers
        // cannot tell a true zero from a failure.
        if (val == null || val == DBNull.Value) return 0m;
        try
        {
            return Convert.ToDecimal(val);
        }
        catch
        {
            return 0m;
        }
    }

    private static int ParseInt(object? val)
    {
        // Same rule as ParseDecimal. Values that cannot be converted, or are out of Int32 range,
        // give 0.
        if (val == null || val == DBNull.Value) return 0;
        try
        {
            return Convert.ToInt32(val);
        }
        catch
        {
            return 0;
        }
    }

    private static int? ParseNullableInt(object? val)
    {
        // Unlike ParseInt, a missing or unconvertible value gives null, so the caller can tell
        // absent from zero.
        if (val == null || val == DBNull.Value) return null;
        try
        {
            return Convert.ToInt32(val);
        }
        catch
        {
            return null;
        }
    }

    private static string FormatDuration(DateTime? start, DateTime? end)
    {
        // Gives "-" when either end is missing, when either year is 1900 or earlier, or when the
        // end comes before the start.
        if (!start.HasValue || !end.HasValue || start.Value.Year <= 1900 || end.Value.Year <= 1900 || end.Value < start.Value)
            return "-";
        var dur = end.Value - start.Value;
        // Casting to int drops the seconds. For example, 125 minutes 50 seconds becomes 125.
        var totalMin = (int)dur.TotalMinutes;
        var hours = totalMin / 60;
        var min = totalMin % 60;
        // For 125 minutes this gives hours 2 and min 5, shown as "2h 5m". For 45 minutes, hours is
        // 0, so only "45m" is shown.
        return hours > 0 ? $"{hours}h {min}m" : $"{min}m";
    }

    // Unset dates (year 1900 or before, as FormatDuration reads them) are stored as NULL.
    private static DateTime? SafeDateTime(DateTime? value) =>
        value.HasValue && value.Value.Year > 1900 ? value : null;

    /// <summary>
    /// Reports whether loadconslots.autono is a text column in the current database. The answer is
    /// cached for each database name.
    /// </summary>
    private static async Task<bool> IsLoadconslotsAutonoStringAsync(System.Data.IDbConnection connection)
    {
        // A connection with no database name shares one cache entry under "default".
        var dbKey = connection.Database ?? "default";
        if (_autonoIsStringByDb.TryGetValue(dbKey, out var cached))
            return cached;

        try
        {
            // Reads the column's type from information_schema for the connection's current schema.
            var dataType = await connection.ExecuteScalarAsync<string>(@"
                    SELECT DATA_TYPE 
                    FROM information_schema.COLUMNS 
                    WHERE TABLE_SCHEMA = DATABASE() 
                      AND TABLE_NAME = 'loadconslots' 
                      AND COLUMN_NAME = 'autono' 
                    LIMIT 1;");

            // Only varchar, char and text count as string types. Any other type, or no matching
            // column (a null result), counts as numeric.
            var isString = string.Equals(dataType, "varchar", StringComparison.OrdinalIgnoreCase)
                || string.Equals(dataType, "char", StringComparison.OrdinalIgnoreCase)
                || string.Equals(dataType, "text", StringComparison.OrdinalIgnoreCase);

            _autonoIsStringByDb[dbKey] = isString;
            return isString;
        }
        catch
        {
            // A failed lookup returns false without caching it, so the next call queries again.
            return false;
        }
    }

    // Helper method for slot inserts, compatible with legacy schema variations.
    private static async Task InsertLoadSlotsAsync(System.Data.IDbConnection connection, int loadConNo, List<DateTime> slotsToInsert)
    {
        // A null or empty list inserts nothing and skips the schema lookup.
        if (slotsToInsert == null || slotsToInsert.Count == 0) return;

        bool isAutonoString = await IsLoadconslotsAutonoStringAsync(connection);

        string insertSlotSql = @"
                INSERT INTO loadconslots (autono, loadconno, Date)
                VALUES (@Autono, @LoadConNo, @Date);";

        // Text keys get a new GUID string for each row. Numeric keys are counted up from the
        // current table-wide maximum.
        if (isAutonoString)
        {
            foreach (var slotDate in slotsToInsert)
            {
                await connection.ExecuteAsync(insertSlotSql, new
                {
                    Autono = Guid.NewGuid().ToString(),
                    LoadConNo = loadConNo,
                    Date = slotDate
                });
            }
        }
        else
        {
            // Numeric autono field
            int nextAutono = 1;
            try
            {
                // The maximum is taken across the whole table, not just this load. COALESCE makes
                // an empty table give 0, so the first key is 1.
                var maxIdRaw = await connection.ExecuteScalarAsync<object>("SELECT COALESCE(MAX(autono), 0) FROM loadconslots");
                nextAutono = Convert.ToInt32(maxIdRaw ?? 0) + 1;
            }
            catch
            {
                // If reading the maximum fails, numbering starts at 1.
                nextAutono = 1;
            }

            foreach (var slotDate in slotsToInsert)
            {
                // The maximum is read once, then incremented for each date. With a maximum of 41
                // and two dates, the keys are 42 and 43.
                await connection.ExecuteAsync(insertSlotSql, new
                {
                    Autono = nextAutono++,
                    LoadConNo = loadConNo,
                    Date = slotDate
                });
            }
        }
    }

    /// <summary>
    /// Both routes map to the same action. Without scanType, every document for the load is
    /// returned.
    /// </summary>
    [HttpGet("{id:int}/documents")]
    [HttpGet("{id:int}/scanned-documents")]
    public async Task<IActionResult> GetLoadDocuments(int id, [FromQuery] int? scanType = null)
    {
        // Ids of zero or less are rejected before a connection is opened.
        if (id <= 0) return BadRequest(new { message = "Valid Load Confirmation number is required" });

        using var connection = _dbConnectionFactory.CreateConnection();

        // The SCANTYPE filter is added only when scanType is given. Results are newest scan date
        // first, with the higher AUTONO first when dates match.
        var sql = @"
                SELECT 
                    AUTONO AS AutoNo,
                    SCANTYPE AS ScanType,
                    LOADCONNO AS LoadConNo,
                    SCANDATE AS ScanDate,
                    FILEDISPLAYNAME AS FileDisplayName,
                    archived AS Archived,
                    archiveddate AS ArchivedDate
                FROM scancsloads
                WHERE LOADCONNO = @LoadConNo " + (scanType.HasValue ? "AND SCANTYPE = @ScanType " : "") + @"
                ORDER BY SCANDATE DESC, AUTONO DESC";

        // ScanType is always passed. When it is null the SQL does not refer to it.
        var docs = await connection.QueryAsync(sql, new { LoadConNo = id, ScanType = scanType });
        return Ok(docs);
    }

    /// <summary>
    /// A scanType of zero or less is replaced by 1, and an empty file is rejected before any
    /// database work.
    /// </summary>
    [HttpPost("{id:int}/documents/upload")]
    [HttpPost("{id:int}/scanned-documents/upload")]
    public async Task<IActionResult> UploadLoadDocument(int id, [FromForm] IFormFile file, [FromForm] int scanType = 1, [FromForm] string? displayName = null)
    {
        if (id <= 0)
            return BadRequest(new { message = "Valid Load Confirmation number is required." });

        if (file == null || file.Length == 0)
            return BadRequest(new { message = "No file was uploaded or file is empty." });

        if (scanType <= 0) scanType = 1;

        // A missing extension becomes ".pdf", and one without a leading dot gets one. So "scan" is
        // stored under ".pdf".
        string ext = Path.GetExtension(file.FileName);
        if (string.IsNullOrWhiteSpace(ext)) ext = ".pdf";
        if (!ext.StartsWith(".")) ext = "." + ext;

        byte[] fileBytes;
        // The whole upload is read into memory before the load is checked, because storage takes a
        // byte array.
        using (var ms = new MemoryStream())
        {
            await file.CopyToAsync(ms);
            fileBytes = ms.ToArray();
        }

        using var connection = _dbConnectionFactory.CreateConnection();

        // 1. Check if Load Confirmation exists
        var loadEntry = await connection.QueryFirstOrDefaultAsync<dynamic>(
            "SELECT LOADCONNO, FLEETNO, REGNO, DEBCODE FROM loadcons WHERE LOADCONNO = @Id",
            new { Id = id });

        // The selected columns serve only to check that the load exists. None of them is used
        // below.
        if (loadEntry == null)
            return NotFound(new { message = $"Load Confirmation #{id} does not exist." });

        // 2. Insert new scanned document record to get a PRIMARY KEY AUTONO
        var now = DateTime.Now;
        // This name is only the first value stored. It is replaced just after the insert.
        var cleanDisplayName = !string.IsNullOrWhiteSpace(displayName) ? displayName.Trim() : file.FileName;

        var sqlInsert = @"
                INSERT INTO scancsloads (
                    SCANTYPE, LOADCONNO, SCANDATE, FILEDISPLAYNAME, archived
                ) VALUES (
                    @ScanType, @LoadConNo, @ScanDate, @DisplayName, 'N'
                );
                SELECT LAST_INSERT_ID();";

        // The INSERT and LAST_INSERT_ID run in one batch on the same connection, so the id
        // returned is this row's AUTONO.
        var autoNo = await connection.ExecuteScalarAsync<int>(sqlInsert, new
        {
            ScanType = scanType,
            LoadConNo = id,
            ScanDate = now.Date,
            DisplayName = cleanDisplayName
        });

        // The stored file name is the AUTONO plus the extension. AUTONO 57 with ".jpg" gives
        // "57.jpg".
        var canonicalFileName = $"{autoNo}{ext}";
        // Without a display name from the caller, the canonical name replaces the original file
        // name saved by the insert.
        var finalDisplayName = !string.IsNullOrWhiteSpace(displayName) ? displayName.Trim() : canonicalFileName;

        // Sync the stored display name with the final name
        await connection.ExecuteAsync(@"
                UPDATE scancsloads 
                SET FILEDISPLAYNAME = @FinalName 
                WHERE AUTONO = @AutoNo",
            new { FinalName = finalDisplayName, AutoNo = autoNo });

        // The database row is already written when storage is called. A storage failure stops the
        // request before the audit entry and the response.
        await _loadDocStorage.UploadLoadDocumentAsync(autoNo, id, finalDisplayName, fileBytes);

        await _auditService.LogAsync("scancsloads", autoNo.ToString(), "UPLOAD", HttpContext,
            details: $"Uploaded load document #{autoNo} ({finalDisplayName}) for Load #{id} under /loads");

        // FileName returns the canonical AUTONO-based name, while DisplayName returns the name
        // stored in FILEDISPLAYNAME. ScanDate is the date part of the current time.
        return Ok(new
        {
            AutoNo = autoNo,
            ScanType = scanType,
            LoadConNo = id,
            FileName = canonicalFileName,
            DisplayName = finalDisplayName,
            ScanDate = now.Date,
            Message = $"Document '{finalDisplayName}' uploaded successfully to /loads."
        });
    }
}
