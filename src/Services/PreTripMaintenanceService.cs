/*
 * Turns a pre-trip inspection that reports problems into a maintenance schedule entry.
 * ProcessPreTripDefectsAsync reads the inspection header and its problem answers, formats them
 * into one text block, then either appends that block to the newest open schedule for the same
 * fleet or registration number or inserts a new PLANNED schedule. It then writes that schedule id
 * back onto the inspection. EnsurePreTripServiceTypeAsync supplies the service type id for new
 * schedules, creating the type row when none matches. Every query in one call runs on the same
 * connection.
 */
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using System.Text;

namespace Talnomex.Dashboard.Backend.Services;

public class PreTripMaintenanceService : IPreTripMaintenanceService
{
    private readonly DbConnectionFactory _dbConnectionFactory;
    private readonly ILogger<PreTripMaintenanceService> _logger;

    public PreTripMaintenanceService(DbConnectionFactory dbConnectionFactory, ILogger<PreTripMaintenanceService> logger)
    {
        _dbConnectionFactory = dbConnectionFactory;
        _logger = logger;
    }

    /// <summary>
    /// Returns the linked schedule id, or null when the inspection row is missing or has neither
    /// the problem flag nor a problem count. A flagged inspection with no problem answer rows still
    /// gets a schedule, and its block then ends at the "Reported Defects:" header.
    /// </summary>
    public async Task<int?> ProcessPreTripDefectsAsync(string companyDb, int inspectionId)
    {
        // A blank or whitespace-only companyDb falls back to the factory's default database name.
        string db = string.IsNullOrWhiteSpace(companyDb) ? _dbConnectionFactory.DatabaseName : companyDb;

        using var conn = _dbConnectionFactory.CreateConnectionForDatabase(db);

        // 1. Retrieve Inspection Header
        var inspection = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                SELECT id, template_id, source_channel, inspection_date, fleetno, regno,
                       trailer_reg_1, trailer_reg_2, driver_id, driver_name, driver_phone,
                       odometer_reading, has_problems, problem_count, status, notes
                FROM pretrip_inspections
                WHERE id = @Id;", new { Id = inspectionId });

        if (inspection == null)
        {
            _logger.LogWarning("PreTripMaintenanceService: Inspection #{InspectionId} not found in database {Db}", inspectionId, db);
            return null;
        }

        // Either value alone is enough to continue, so has_problems 0 with problem_count 2 still
        // proceeds. Null columns count as 0.
        int problemCount = Convert.ToInt32(inspection.problem_count ?? 0);
        int hasProblems = Convert.ToInt32(inspection.has_problems ?? 0);
        if (hasProblems == 0 && problemCount == 0)
        {
            _logger.LogInformation("PreTripMaintenanceService: Inspection #{InspectionId} has 0 defects. No maintenance action required.", inspectionId);
            return null;
        }

        // 2. Fetch Failed/Defect Answers
        var defects = (await conn.QueryAsync<dynamic>(@"
                SELECT category, question_text, answer, driver_comment, photo_url, photo_blob IS NOT NULL as has_photo
                FROM pretrip_inspection_answers
                WHERE inspection_id = @InspectionId AND is_problem = 1
                ORDER BY id ASC;", new { InspectionId = inspectionId })).ToList();

        // Nulls become empty strings; an empty field is not used to match schedules in the
        // lookup below.
        string fleetNo = (string)(inspection.fleetno ?? "");
        string regNo = (string)(inspection.regno ?? "");
        string driverName = (string)(inspection.driver_name ?? "Unknown Driver");
        string driverId = (string)(inspection.driver_id ?? "");
        string trailerA = (string)(inspection.trailer_reg_1 ?? "");
        string trailerB = (string)(inspection.trailer_reg_2 ?? "");
        int odo = Convert.ToInt32(inspection.odometer_reading ?? 0);
        string source = (string)(inspection.source_channel ?? "TELEGRAM");
        // Uses the server's local clock, not UTC.
        string loggedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm");

        // 3. Build Standardized Defect Text Block
        var sb = new StringBuilder();
        sb.AppendLine($"=== PRE-TRIP DEFECT LOG [Inspection #{inspectionId}] ===");
        sb.AppendLine($"Logged At: {loggedAt} | Source: {source}");
        // N0 adds group separators in the current culture, so 123456 prints as "123,456" under
        // en-US.
        sb.AppendLine($"Vehicle: Fleet #{fleetNo} ({regNo}) | Odo: {odo:N0} km");
        // The ID suffix appears only when driverId is non-blank, giving for example "Driver:
        // Unknown Driver (ID: 42)".
        sb.AppendLine($"Driver: {driverName}{(string.IsNullOrWhiteSpace(driverId) ? "" : " (ID: " + driverId + ")")}");
        
        // The line appears when either trailer is present, and the missing one prints as an empty
        // value after its label.
        if (!string.IsNullOrWhiteSpace(trailerA) || !string.IsNullOrWhiteSpace(trailerB))
        {
            sb.AppendLine($"Trailers: Trailer A: {trailerA} | Trailer B: {trailerB}");
        }

        sb.AppendLine("Reported Defects:");
        // Numbering starts at 1 and follows the answer id order of the query.
        int idx = 1;
        foreach (var d in defects)
        {
            string category = (string)(d.category ?? "General");
            string q = (string)(d.question_text ?? "");
            string ans = (string)(d.answer ?? "");
            string notes = (string)(d.driver_comment ?? "");
            // has_photo is computed in SQL from photo_blob, and photo_url does not appear in the
            // block.
            bool hasPhoto = Convert.ToBoolean(d.has_photo ?? false);

            sb.Append($"  {idx}. [{category}] {q} -> Answer: {ans}");
            if (!string.IsNullOrWhiteSpace(notes)) sb.Append($" | Notes: {notes}");
            if (hasPhoto) sb.Append($" [📷 Photo Captured]");
            sb.AppendLine();
            idx++;
        }

        // TrimEnd drops the final line break, so the "\n\n" join below leaves exactly one blank
        // line between blocks.
        string defectBlock = sb.ToString().TrimEnd();

        // 4. Check for a matching open maintenance schedule
        var maintenanceTable = "maintenance_schedules";
        // An empty fleet or registration number never matches because of the <> '' guards, and if
        // both are empty a new schedule is always created. A null status counts as PLANNED and so
        // as open. When several schedules are open, the highest autono wins. Only the table name
        // is interpolated; the values go through parameters.
        var existingSchedule = await conn.QueryFirstOrDefaultAsync<dynamic>($@"
                SELECT autono, notes, scheduledate, status, trailera_regno, trailerb_regno
                FROM {maintenanceTable}
                WHERE ((fleetno = @FleetNo AND @FleetNo <> '') OR (regno = @RegNo AND @RegNo <> ''))
                  AND UPPER(COALESCE(status, 'PLANNED')) NOT IN ('COMPLETED', 'CANCELLED', 'SKIPPED', 'CLOSED')
                ORDER BY autono DESC
                LIMIT 1;", new { FleetNo = fleetNo, RegNo = regNo });

        int scheduleId;

        // Both branches set scheduleId. The insert branch gets its id from LAST_INSERT_ID() in the
        // same command batch, stores the odometer reading as estimatedkilos and dates the schedule
        // today.
        if (existingSchedule != null)
        {
            // Append to pending open schedule
            scheduleId = Convert.ToInt32(existingSchedule.autono);
            string existingNotes = (string)(existingSchedule.notes ?? "");
            
            // Blank existing notes are replaced by the block; otherwise the block is added after
            // them.
            string updatedNotes = string.IsNullOrWhiteSpace(existingNotes)
                ? defectBlock
                : existingNotes + "\n\n" + defectBlock;

            // NULLIF and COALESCE keep the stored trailer registrations when the inspection has
            // none, so empty values never erase them.
            await conn.ExecuteAsync($@"
                    UPDATE {maintenanceTable}
                    SET notes = @Notes,
                        updateddate = NOW(),
                        trailera_regno = COALESCE(NULLIF(@TrailerA, ''), trailera_regno),
                        trailerb_regno = COALESCE(NULLIF(@TrailerB, ''), trailerb_regno)
                    WHERE autono = @AutoNo;", new { Notes = updatedNotes, TrailerA = trailerA, TrailerB = trailerB, AutoNo = scheduleId });

            _logger.LogInformation("PreTripMaintenanceService: Appended {Count} defects from Pre-Trip #{InspectionId} onto existing open Maintenance Schedule #{ScheduleId}", defects.Count, inspectionId, scheduleId);
        }
        else
        {
            // Assign or fetch standard Service Type for pre-trip repairs
            int serviceTypeId = await EnsurePreTripServiceTypeAsync(conn);

            // Create new maintenance schedule immediately (Planned status so admin can edit/approve)
            scheduleId = await conn.QuerySingleAsync<int>($@"
                    INSERT INTO {maintenanceTable}
                    (fleetno, regno, vehicletype, scheduledate, servicetypeid, servicetypename,
                     status, notes, estimatedkilos, trailera_regno, trailerb_regno, createdby, createddate, updateddate)
                    VALUES
                    (@FleetNo, @RegNo, 'TRUCK', CURDATE(), @ServiceTypeId, 'Pre-Trip Defect Repair',
                     'PLANNED', @Notes, @EstimatedKilos, @TrailerA, @TrailerB, 'PRE-TRIP AUTOMATION', NOW(), NOW());
                    SELECT LAST_INSERT_ID();", new
            {
                FleetNo = fleetNo,
                RegNo = regNo,
                ServiceTypeId = serviceTypeId,
                Notes = defectBlock,
                EstimatedKilos = odo,
                TrailerA = trailerA,
                TrailerB = trailerB
            });

            _logger.LogInformation("PreTripMaintenanceService: Created NEW Maintenance Schedule #{ScheduleId} with {Count} defects from Pre-Trip #{InspectionId}", scheduleId, defects.Count, inspectionId);
        }

        // 5. Update the Pre-Trip Inspection record with the linked schedule ID
        await conn.ExecuteAsync(@"
                UPDATE pretrip_inspections
                SET maintenance_schedule_id = @ScheduleId
                WHERE id = @InspectionId;", new { ScheduleId = scheduleId, InspectionId = inspectionId });

        // This is the id just stored in maintenance_schedule_id.
        return scheduleId;
    }

    /// <summary>
    /// Looks for a service type whose lowercased name contains "pre-trip" or "pretrip". With no
    /// ORDER BY, the row returned among several matches is up to the database. If none exists, it
    /// inserts 'Pre-Trip Defect Repair' with zero intervals and returns the new id. That name
    /// matches the search pattern, so later calls find it rather than inserting again.
    /// </summary>
    private static async Task<int> EnsurePreTripServiceTypeAsync(System.Data.IDbConnection conn)
    {
        int? existing = await conn.QueryFirstOrDefaultAsync<int?>(@"
                SELECT autono FROM maintenance_service_types
                WHERE LOWER(name) LIKE '%pre-trip%' OR LOWER(name) LIKE '%pretrip%'
                LIMIT 1;");

        // The nullable result separates "no row" from a real id.
        if (existing.HasValue) return existing.Value;

        // Create it
        int id = await conn.QuerySingleAsync<int>(@"
                INSERT INTO maintenance_service_types (name, intervaldays, intervalkilos, color, description)
                VALUES ('Pre-Trip Defect Repair', 0, 0, '#ef4444', 'Auto-generated repairs from Vehicle Daily Pre-Trip inspections');
                SELECT LAST_INSERT_ID();");

        return id;
    }
}
