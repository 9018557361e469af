/*
 * Serves the api/pretrip HTTP endpoints that manage vehicle pre-trip inspection templates, start
 * daily inspections and read back completed ones. Each request opens its own connection to the
 * company database named by the optional companyDb query value, or to the factory's default
 * database. A template is stored as one pretrip_templates row plus child question rows and
 * truck-assignment rows. Create and update write all three inside one transaction. Dispatch-now
 * reuses or creates today's inspection row for each assigned truck and sends a Telegram message
 * with a start button to trucks that have a chat session. The inspection endpoints list, detail
 * and serve photos from the rows those inspections produce.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Dapper;
using MySqlConnector;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    /// <summary>
    /// Every action shares the api/pretrip prefix. Several read actions also answer on a
    /// templates/... alias, so either path reaches the same method.
    /// </summary>
    [ApiController]
    [Route("api/pretrip")]
    public class PreTripTemplatesController : ControllerBase
    {
        /// <summary>
        /// Opens a connection per request. Its DatabaseName is the fallback whenever companyDb is
        /// blank.
        /// </summary>
        private readonly DbConnectionFactory _dbConnectionFactory;
        private readonly IPreTripMaintenanceService _maintenanceService;
        /// <summary>
        /// Called only by DispatchTemplateNow, to push the inspection prompt to paired truck cabs.
        /// </summary>
        private readonly ITelegramBotService _telegramBotService;
        /// <summary>
        /// Records the exception in CreateTemplate and UpdateTemplate before their rollback and 500
        /// response.
        /// </summary>
        private readonly ILogger<PreTripTemplatesController> _logger;

        public PreTripTemplatesController(
            DbConnectionFactory dbConnectionFactory,
            IPreTripMaintenanceService maintenanceService,
            ITelegramBotService telegramBotService,
            ILogger<PreTripTemplatesController> logger)
        {
            _dbConnectionFactory = dbConnectionFactory;
            _maintenanceService = maintenanceService;
            _telegramBotService = telegramBotService;
            _logger = logger;
        }

        /// <summary>
        /// Returns everything a client needs to pick trucks, trailers, drivers and question
        /// categories in one response. The three queries run one after another on the same
        /// connection.
        /// </summary>
        [HttpGet("lookups")]
        [HttpGet("templates/lookups")]
        public async Task<IActionResult> GetLookups([FromQuery] string? companyDb = null)
        {
            // The same check appears in every action. Null, "" or whitespace-only falls back to
            // the factory default; any other value is used as the database name exactly as sent.
            var db = string.IsNullOrWhiteSpace(companyDb) ? _dbConnectionFactory.DatabaseName : companyDb;
            // `using var` disposes the connection when the method returns, including when a query
            // throws. Dapper opens and closes a closed connection around each query by itself.
            using var conn = _dbConnectionFactory.CreateConnectionForDatabase(db);

            // Lists only trucks that are not suspended and have a non-empty registration; a NULL
            // SUSPENDED counts as not suspended. Description falls back from TRUCKTYPE to MAKE to
            // ''. TRIM keeps MakeModel free of stray spaces, so a missing make with model 'X'
            // gives 'X', and both missing gives ''. The left join on registration sets
            // IsPairedWithTelegram to 1 only when a session row with a non-null chat id exists.
            var truckSql = @"
                SELECT 
                    COALESCE(t.FLEETNO, '') as FleetNo,
                    COALESCE(t.REGISTRATIONO, '') as RegNo,
                    COALESCE(t.TRUCKTYPE, t.MAKE, '') as Description,
                    TRIM(CONCAT(COALESCE(t.MAKE, ''), ' ', COALESCE(t.model, ''))) as MakeModel,
                    CASE WHEN s.telegram_chat_id IS NOT NULL THEN 1 ELSE 0 END as IsPairedWithTelegram,
                    s.driver_name as PairedDriver
                FROM truckinfo t
                LEFT JOIN telegram_truck_sessions s ON t.REGISTRATIONO = s.regno
                WHERE (COALESCE(t.SUSPENDED, 'N') = 'N' OR t.SUSPENDED IS NULL)
                  AND t.REGISTRATIONO IS NOT NULL AND t.REGISTRATIONO != ''
                ORDER BY t.FLEETNO ASC, t.REGISTRATIONO ASC;";
            var trucks = await conn.QueryAsync<PreTripTruckLookupItem>(truckSql);

            // Applies the same suspension and non-empty-registration rules as the truck query.
            // This table's registration column is REGISTRATIONNO, not REGISTRATIONO as in
            // truckinfo.
            var trailerSql = @"
                SELECT 
                    COALESCE(FLEETNO, '') as FleetNo,
                    COALESCE(REGISTRATIONNO, '') as RegNo,
                    COALESCE(TRAILERTYPE, MAKE, '') as Description
                FROM trailerainfo
                WHERE (COALESCE(SUSPENDED, 'N') = 'N' OR SUSPENDED IS NULL)
                  AND REGISTRATIONNO IS NOT NULL AND REGISTRATIONNO != ''
                ORDER BY FLEETNO ASC, REGISTRATIONNO ASC;";
            var trailers = await conn.QueryAsync<PreTripTrailerLookupItem>(trailerSql);

            // NULLIF turns an empty FULLNAMES into NULL, so the COALESCE then joins first name and
            // surname. For example, DRIVERNAMES 'A' and DRIVERSURENAME 'B' gives 'A B'; if both
            // are NULL the result is a single space. ORDER BY uses this computed alias.
            var driverSql = @"
                SELECT 
                    DRIVERNO as DriverNo,
                    COALESCE(NULLIF(FULLNAMES, ''), CONCAT(COALESCE(DRIVERNAMES, ''), ' ', COALESCE(DRIVERSURENAME, ''))) as FullNames,
                    DRIVERLICENSE as LicenseNo,
                    DRIVERCELL as CellPhone
                FROM drivers
                WHERE DRIVERNO IS NOT NULL AND DRIVERNO != ''
                ORDER BY FullNames ASC;";
            var drivers = await conn.QueryAsync<PreTripDriverLookupItem>(driverSql);

            // This category list is fixed in code, not read from the database. It is not used to
            // check saved questions, which store any category sent and store "General" only when
            // the category is blank.
            var standardCategories = new List<string>
            {
                "Engine & Fluids",
                "Tyres & Wheels",
                "Brakes & Air System",
                "Lights & Electrics",
                "Steering & Suspension",
                "Coupling & Trailers",
                "Cab & Safety",
                "General"
            };

            // ToList materialises the Dapper result sequences into the lists the DTO holds.
            var result = new PreTripLookupsDto
            {
                Trucks = trucks.ToList(),
                Trailers = trailers.ToList(),
                Drivers = drivers.ToList(),
                StandardCategories = standardCategories
            };

            return Ok(result);
        }

        /// <summary>
        /// Lists every template, including inactive ones, newest id first.
        /// </summary>
        [HttpGet("templates")]
        public async Task<IActionResult> GetTemplates([FromQuery] string? companyDb = null)
        {
            var db = string.IsNullOrWhiteSpace(companyDb) ? _dbConnectionFactory.DatabaseName : companyDb;
            using var conn = _dbConnectionFactory.CreateConnectionForDatabase(db);

            // The two correlated subqueries count differently: AssignedTrucksCount counts only
            // assignment rows with is_active = 1, while QuestionsCount counts every question row.
            // dispatch_time is cast to text, so it arrives as a string such as '01:00:00'.
            var sql = @"
                SELECT 
                    t.id as Id,
                    t.template_name as TemplateName,
                    t.description as Description,
                    t.is_active as IsActive,
                    CAST(t.dispatch_time AS CHAR) as DispatchTime,
                    t.driver_auth_method as DriverAuthMethod,
                    t.require_trailer_reg as RequireTrailerReg,
                    t.require_odometer as RequireOdometer,
                    t.created_by as CreatedBy,
                    t.created_at as CreatedAt,
                    t.updated_at as UpdatedAt,
                    (SELECT COUNT(1) FROM pretrip_template_trucks trk WHERE trk.template_id = t.id AND trk.is_active = 1) as AssignedTrucksCount,
                    (SELECT COUNT(1) FROM pretrip_template_questions q WHERE q.template_id = t.id) as QuestionsCount
                FROM pretrip_templates t
                ORDER BY t.id DESC;";

            var list = await conn.QueryAsync<PreTripTemplateDto>(sql);
            return Ok(list);
        }

        /// <summary>
        /// Loads the header row first and returns 404 before running the two child queries. The
        /// counts are then recomputed from the loaded lists instead of by subqueries.
        /// </summary>
        [HttpGet("templates/{id:int}")]
        public async Task<IActionResult> GetTemplateDetail(int id, [FromQuery] string? companyDb = null)
        {
            var db = string.IsNullOrWhiteSpace(companyDb) ? _dbConnectionFactory.DatabaseName : companyDb;
            using var conn = _dbConnectionFactory.CreateConnectionForDatabase(db);

            var templateSql = @"
                SELECT 
                    t.id as Id,
                    t.template_name as TemplateName,
                    t.description as Description,
                    t.is_active as IsActive,
                    CAST(t.dispatch_time AS CHAR) as DispatchTime,
                    t.driver_auth_method as DriverAuthMethod,
                    t.require_trailer_reg as RequireTrailerReg,
                    t.require_odometer as RequireOdometer,
                    t.created_by as CreatedBy,
                    t.created_at as CreatedAt,
                    t.updated_at as UpdatedAt
                FROM pretrip_templates t
                WHERE t.id = @Id;";

            // QueryFirstOrDefaultAsync yields null when no row has this id, which becomes the 404
            // below.
            var template = await conn.QueryFirstOrDefaultAsync<PreTripTemplateDetailDto>(templateSql, new { Id = id });
            if (template == null)
            {
                return NotFound(new { Error = $"Pre-Trip Template #{id} not found." });
            }

            // The secondary sort on id gives a stable order when two questions share a
            // sequence_order.
            var questionsSql = @"
                SELECT 
                    id as Id,
                    template_id as TemplateId,
                    sequence_order as SequenceOrder,
                    category as Category,
                    question_text as QuestionText,
                    pass_answer as PassAnswer,
                    problem_trigger_answer as ProblemTriggerAnswer,
                    require_more_info_on as RequireMoreInfoOn,
                    driver_must_type_info as DriverMustTypeInfo,
                    require_photo as RequirePhoto,
                    is_critical_defect as IsCriticalDefect
                FROM pretrip_template_questions
                WHERE template_id = @TemplateId
                ORDER BY sequence_order ASC, id ASC;";
            template.Questions = (await conn.QueryAsync<PreTripTemplateQuestionDto>(questionsSql, new { TemplateId = id })).ToList();

            // Because this is taken from the list just loaded, it always equals the number of
            // questions in the response.
            template.QuestionsCount = template.Questions.Count;

            // The left join keeps assignments whose registration is no longer in truckinfo; their
            // MakeModel and Division come back as ''. Division here is TRUCKTYPE only, unlike the
            // lookup Description, which falls back to MAKE.
            var trucksSql = @"
                SELECT 
                    pt.id as Id,
                    pt.template_id as TemplateId,
                    pt.fleetno as FleetNo,
                    pt.regno as RegNo,
                    pt.is_active as IsActive,
                    TRIM(CONCAT(COALESCE(t.MAKE, ''), ' ', COALESCE(t.model, ''))) as MakeModel,
                    COALESCE(t.TRUCKTYPE, '') as Division
                FROM pretrip_template_trucks pt
                LEFT JOIN truckinfo t ON pt.regno = t.REGISTRATIONO
                WHERE pt.template_id = @TemplateId AND pt.is_active = 1
                ORDER BY pt.fleetno ASC, pt.regno ASC;";
            // Only active assignments are loaded, matching the count GetTemplates shows.
            template.AssignedTrucks = (await conn.QueryAsync<PreTripTemplateTruckDto>(trucksSql, new { TemplateId = id })).ToList();

            template.AssignedTrucksCount = template.AssignedTrucks.Count;

            return Ok(template);
        }

        /// <summary>
        /// Inserts the template, then its questions, then its truck assignments, all in one
        /// transaction. The new template id is returned.
        /// </summary>
        [HttpPost("templates")]
        public async Task<IActionResult> CreateTemplate([FromBody] SavePreTripTemplateRequest request, [FromQuery] string? companyDb = null)
        {
            // A missing body makes request null, so `?.` yields null and `??` yields "". An absent
            // body therefore gets the same 400 as a blank name. Past this check, request is known
            // to be non-null.
            var templateName = request?.GetResolvedTemplateName() ?? "";
            if (string.IsNullOrWhiteSpace(templateName))
            {
                return BadRequest(new { Error = "Template Name is required." });
            }

            var db = string.IsNullOrWhiteSpace(companyDb) ? _dbConnectionFactory.DatabaseName : companyDb;
            using var conn = _dbConnectionFactory.CreateConnectionForDatabase(db);

            // BeginTransaction needs an open connection. Dapper's automatic open-per-command would
            // not keep one connection open across the transaction.
            if (conn.State != System.Data.ConnectionState.Open)
                conn.Open();

            // Every command below passes transaction: tx. MySqlConnector refuses commands that
            // omit the connection's active transaction.
            using var tx = conn.BeginTransaction();
            try
            {
                // created_by comes from the trimmed X-User-Name request header. It is "USER" when
                // the header is absent or blank.
                var operatorName = "USER";
                if (Request.Headers.TryGetValue("X-User-Name", out var nameHeader) && !string.IsNullOrWhiteSpace(nameHeader))
                {
                    operatorName = nameHeader.ToString().Trim();
                }

                // The INSERT and SELECT LAST_INSERT_ID() run as one command on the same session.
                // The returned id therefore belongs to this insert, and QuerySingleAsync reads the
                // single row of the SELECT's result.
                var insertTemplateSql = @"
                    INSERT INTO pretrip_templates 
                    (template_name, description, is_active, dispatch_time, driver_auth_method, require_trailer_reg, require_odometer, created_by, created_at, updated_at)
                    VALUES 
                    (@TemplateName, @Description, @IsActive, @DispatchTime, @DriverAuthMethod, @RequireTrailerReg, @RequireOdometer, @CreatedBy, NOW(), NOW());
                    SELECT LAST_INSERT_ID();";

                // Description is stored as sent and may be null. A blank DispatchTime becomes
                // "01:00:00"; any other text is passed unchanged, so its format is left to the
                // database. Boolean flags are stored as 1 or 0.
                var templateId = await conn.QuerySingleAsync<int>(insertTemplateSql, new
                {
                    TemplateName = templateName,
                    request.Description,
                    IsActive = request.GetResolvedIsActive(),
                    DispatchTime = string.IsNullOrWhiteSpace(request.DispatchTime) ? "01:00:00" : request.DispatchTime,
                    DriverAuthMethod = request.GetResolvedDriverAuthMethod(),
                    RequireTrailerReg = request.GetResolvedRequireTrailerReg() ? 1 : 0,
                    RequireOdometer = request.RequireOdometer ? 1 : 0,
                    CreatedBy = operatorName
                }, transaction: tx);

                // seq++ runs only for questions that are actually inserted, because blank ones
                // `continue` first. For input texts ["Oil?", "", "Tyres?"], GetResolvedOrder
                // receives 1 and then 2.
                int seq = 1;
                foreach (var q in request.Questions ?? new List<SavePreTripQuestionRequest>())
                {
                    // A null or whitespace-only question text is skipped without error and uses no
                    // sequence number.
                    var qText = q.QuestionText?.Trim() ?? "";
                    if (string.IsNullOrWhiteSpace(qText)) continue;

                    var insertQSql = @"
                        INSERT INTO pretrip_template_questions 
                        (template_id, sequence_order, category, question_text, pass_answer, problem_trigger_answer, require_more_info_on, driver_must_type_info, require_photo, is_critical_defect, created_at, updated_at)
                        VALUES 
                        (@TemplateId, @SequenceOrder, @Category, @QuestionText, @PassAnswer, @ProblemTriggerAnswer, @RequireMoreInfoOn, @DriverMustTypeInfo, @RequirePhoto, @IsCriticalDefect, NOW(), NOW());";

                    // A blank Category becomes "General" and a blank RequirePhoto becomes
                    // "ON_PROBLEM". Any other values are stored as sent.
                    await conn.ExecuteAsync(insertQSql, new
                    {
                        TemplateId = templateId,
                        SequenceOrder = q.GetResolvedOrder(seq++),
                        Category = string.IsNullOrWhiteSpace(q.Category) ? "General" : q.Category,
                        QuestionText = qText,
                        PassAnswer = q.GetResolvedPassAnswer(),
                        ProblemTriggerAnswer = q.GetResolvedProblemTrigger(),
                        RequireMoreInfoOn = q.GetResolvedRequireMoreInfo(),
                        DriverMustTypeInfo = q.DriverMustTypeInfo ? 1 : 0,
                        RequirePhoto = !string.IsNullOrWhiteSpace(q.RequirePhoto) ? q.RequirePhoto : "ON_PROBLEM",
                        IsCriticalDefect = q.IsCriticalDefect ? 1 : 0
                    }, transaction: tx);
                }

                // Each entry may be either a registration or a fleet number. The lookup below
                // tries both columns.
                var resolvedTrucks = request.GetResolvedTruckRegs();
                foreach (var reg in resolvedTrucks)
                {
                    if (string.IsNullOrWhiteSpace(reg)) continue;
                    // When the value matches several rows, for example one truck's fleet number
                    // equal to another's registration, LIMIT 1 takes one of them. With no ORDER
                    // BY, which row is taken is not fixed.
                    var truckInfo = await conn.QueryFirstOrDefaultAsync<dynamic>(
                        "SELECT FLEETNO, REGISTRATIONO as REGNO FROM truckinfo WHERE REGISTRATIONO = @Reg OR FLEETNO = @Reg LIMIT 1;",
                        new { Reg = reg.Trim() }, transaction: tx);
                    
                    // A truck not found in truckinfo is still assigned, with both fleetno and
                    // regno set to reg as received. The lookup trims reg but this fallback does
                    // not. A NULL column in a found row also falls back to reg.
                    var fleetNo = (truckInfo != null ? (string)truckInfo.FLEETNO : null) ?? reg;
                    var regNo = (truckInfo != null ? (string)truckInfo.REGNO : null) ?? reg;

                    // On a duplicate-key collision, the existing row is set active instead of the
                    // insert failing. This means a repeated truck does not abort the transaction.
                    var insertTruckSql = @"
                        INSERT INTO pretrip_template_trucks (template_id, fleetno, regno, is_active)
                        VALUES (@TemplateId, @FleetNo, @RegNo, 1)
                        ON DUPLICATE KEY UPDATE is_active = 1;";

                    await conn.ExecuteAsync(insertTruckSql, new { TemplateId = templateId, FleetNo = fleetNo, RegNo = regNo }, transaction: tx);
                }

                // Commit happens only after every insert has succeeded; any exception before this
                // line goes to the catch.
                tx.Commit();
                return Ok(new { Success = true, TemplateId = templateId, Message = "Pre-Trip Template created successfully." });
            }
            catch (Exception ex)
            {
                // Rollback discards the template row and any questions and assignments already
                // inserted. The 500 response body includes the exception message.
                tx.Rollback();
                _logger.LogError(ex, "Failed to create Pre-Trip Template");
                return StatusCode(500, new { Error = "Error creating template: " + ex.Message });
            }
        }

        /// <summary>
        /// Rewrites the header row, then replaces all questions and all truck assignments with the
        /// request's lists, in one transaction. created_by and created_at are not changed.
        /// </summary>
        [HttpPut("templates/{id:int}")]
        public async Task<IActionResult> UpdateTemplate(int id, [FromBody] SavePreTripTemplateRequest request, [FromQuery] string? companyDb = null)
        {
            // Uses the same null-body and blank-name validation as CreateTemplate.
            var templateName = request?.GetResolvedTemplateName() ?? "";
            if (string.IsNullOrWhiteSpace(templateName))
            {
                return BadRequest(new { Error = "Template Name is required." });
            }

            var db = string.IsNullOrWhiteSpace(companyDb) ? _dbConnectionFactory.DatabaseName : companyDb;
            using var conn = _dbConnectionFactory.CreateConnectionForDatabase(db);

            if (conn.State != System.Data.ConnectionState.Open)
                conn.Open();

            using var tx = conn.BeginTransaction();
            try
            {
                var sql = @"
                    UPDATE pretrip_templates 
                    SET template_name = @TemplateName,
                        description = @Description,
                        is_active = @IsActive,
                        dispatch_time = @DispatchTime,
                        driver_auth_method = @DriverAuthMethod,
                        require_trailer_reg = @RequireTrailerReg,
                        require_odometer = @RequireOdometer,
                        updated_at = NOW()
                    WHERE id = @Id;";

                // If no template has this id, the UPDATE affects no rows and raises no error. The
                // deletes and inserts that follow still run, and the response still reports
                // success.
                await conn.ExecuteAsync(sql, new
                {
                    Id = id,
                    TemplateName = templateName,
                    request.Description,
                    IsActive = request.GetResolvedIsActive(),
                    DispatchTime = string.IsNullOrWhiteSpace(request.DispatchTime) ? "01:00:00" : request.DispatchTime,
                    DriverAuthMethod = request.GetResolvedDriverAuthMethod(),
                    RequireTrailerReg = request.GetResolvedRequireTrailerReg() ? 1 : 0,
                    RequireOdometer = request.RequireOdometer ? 1 : 0
                }, transaction: tx);

                // Every save deletes and re-inserts the questions, so they get new ids each time.
                // Inspection answers keep their own category and question_text columns, which this
                // delete does not touch.
                await conn.ExecuteAsync("DELETE FROM pretrip_template_questions WHERE template_id = @Id;", new { Id = id }, transaction: tx);

                int seq = 1;
                foreach (var q in request.Questions ?? new List<SavePreTripQuestionRequest>())
                {
                    var qText = q.QuestionText?.Trim() ?? "";
                    if (string.IsNullOrWhiteSpace(qText)) continue;

                    var insertQSql = @"
                        INSERT INTO pretrip_template_questions 
                        (template_id, sequence_order, category, question_text, pass_answer, problem_trigger_answer, require_more_info_on, driver_must_type_info, require_photo, is_critical_defect, created_at, updated_at)
                        VALUES 
                        (@TemplateId, @SequenceOrder, @Category, @QuestionText, @PassAnswer, @ProblemTriggerAnswer, @RequireMoreInfoOn, @DriverMustTypeInfo, @RequirePhoto, @IsCriticalDefect, NOW(), NOW());";

                    await conn.ExecuteAsync(insertQSql, new
                    {
                        TemplateId = id,
                        SequenceOrder = q.GetResolvedOrder(seq++),
                        Category = string.IsNullOrWhiteSpace(q.Category) ? "General" : q.Category,
                        QuestionText = qText,
                        PassAnswer = q.GetResolvedPassAnswer(),
                        ProblemTriggerAnswer = q.GetResolvedProblemTrigger(),
                        RequireMoreInfoOn = q.GetResolvedRequireMoreInfo(),
                        DriverMustTypeInfo = q.DriverMustTypeInfo ? 1 : 0,
                        RequirePhoto = !string.IsNullOrWhiteSpace(q.RequirePhoto) ? q.RequirePhoto : "ON_PROBLEM",
                        IsCriticalDefect = q.IsCriticalDefect ? 1 : 0
                    }, transaction: tx);
                }

                // Deletes every assignment for the template, inactive ones included, so the
                // request list becomes the complete set. Unlike create, the insert below has no ON
                // DUPLICATE KEY clause. A repeated truck that collides on a key throws, and the
                // whole update rolls back.
                await conn.ExecuteAsync("DELETE FROM pretrip_template_trucks WHERE template_id = @Id;", new { Id = id }, transaction: tx);

                var resolvedTrucks = request.GetResolvedTruckRegs();
                foreach (var reg in resolvedTrucks)
                {
                    if (string.IsNullOrWhiteSpace(reg)) continue;
                    var truckInfo = await conn.QueryFirstOrDefaultAsync<dynamic>(
                        "SELECT FLEETNO, REGISTRATIONO as REGNO FROM truckinfo WHERE REGISTRATIONO = @Reg OR FLEETNO = @Reg LIMIT 1;",
                        new { Reg = reg.Trim() }, transaction: tx);
                    
                    var fleetNo = (truckInfo != null ? (string)truckInfo.FLEETNO : null) ?? reg;
                    var regNo = (truckInfo != null ? (string)truckInfo.REGNO : null) ?? reg;

                    var insertTruckSql = @"
                        INSERT INTO pretrip_template_trucks (template_id, fleetno, regno, is_active)
                        VALUES (@TemplateId, @FleetNo, @RegNo, 1);";

                    await conn.ExecuteAsync(insertTruckSql, new { TemplateId = id, FleetNo = fleetNo, RegNo = regNo }, transaction: tx);
                }

                tx.Commit();
                return Ok(new { Success = true, TemplateId = id, Message = "Pre-Trip Template updated successfully." });
            }
            catch (Exception ex)
            {
                tx.Rollback();
                _logger.LogError(ex, "Failed to update Pre-Trip Template #{Id}", id);
                return StatusCode(500, new { Error = "Error updating template: " + ex.Message });
            }
        }

        /// <summary>
        /// This is a soft delete: it only sets is_active to 'N'. Questions, assignments and
        /// inspections remain, and the template still appears in GetTemplates. Success is reported
        /// even when no row has this id.
        /// </summary>
        [HttpDelete("templates/{id:int}")]
        public async Task<IActionResult> DeleteTemplate(int id, [FromQuery] string? companyDb = null)
        {
            var db = string.IsNullOrWhiteSpace(companyDb) ? _dbConnectionFactory.DatabaseName : companyDb;
            using var conn = _dbConnectionFactory.CreateConnectionForDatabase(db);

            // Runs without a transaction as a single statement.
            var sql = "UPDATE pretrip_templates SET is_active = 'N' WHERE id = @Id;";
            await conn.ExecuteAsync(sql, new { Id = id });

            return Ok(new { Success = true, Message = $"Template #{id} deactivated successfully." });
        }

        /// <summary>
        /// Makes one pass over the active assigned trucks with no transaction. Each inspection
        /// insert takes effect as soon as it runs.
        /// </summary>
        [HttpPost("templates/{id:int}/dispatch-now")]
        public async Task<IActionResult> DispatchTemplateNow(int id, [FromQuery] string? companyDb = null)
        {
            var db = string.IsNullOrWhiteSpace(companyDb) ? _dbConnectionFactory.DatabaseName : companyDb;
            using var conn = _dbConnectionFactory.CreateConnectionForDatabase(db);

            // Only checks that the template exists. is_active is not examined, so a deactivated
            // template can still be dispatched.
            var template = await conn.QueryFirstOrDefaultAsync<dynamic>("SELECT id, template_name, is_active FROM pretrip_templates WHERE id = @Id;", new { Id = id });
            if (template == null)
            {
                return NotFound(new { Error = $"Template #{id} not found." });
            }

            // The left join keeps trucks with no Telegram session, whose chat id is NULL. Those
            // trucks still get an inspection row but no message.
            var trucks = (await conn.QueryAsync<dynamic>(@"
                SELECT pt.fleetno, pt.regno, s.telegram_chat_id
                FROM pretrip_template_trucks pt
                LEFT JOIN telegram_truck_sessions s ON pt.regno = s.regno
                WHERE pt.template_id = @Id AND pt.is_active = 1;", new { Id = id })).ToList();

            int dispatchedCount = 0;
            int pairedCabCount = 0;

            foreach (var truck in trucks)
            {
                // NULL columns cast to a null string, which then becomes "".
                string fleetNo = (string)truck.fleetno ?? "";
                string regNo = (string)truck.regno ?? "";
                // Convert.ToInt64 accepts whichever numeric or string type the driver returns for
                // the chat id column.
                long? chatId = truck.telegram_chat_id != null ? Convert.ToInt64(truck.telegram_chat_id) : null;

                // CURDATE() is the database server's date. A non-EXPIRED inspection for this
                // template and registration today is reused. Dispatching twice in one day
                // therefore adds no second row, but it does send the message again with the same
                // inspection id.
                var existingInsp = await conn.QueryFirstOrDefaultAsync<int?>(@"
                    SELECT id FROM pretrip_inspections 
                    WHERE template_id = @TplId AND regno = @Reg AND inspection_date = CURDATE() AND status != 'EXPIRED'
                    LIMIT 1;", new { TplId = id, Reg = regNo });

                int inspectionId;
                // A returned id of 0 or less is treated as no existing inspection.
                if (existingInsp.HasValue && existingInsp.Value > 0)
                {
                    inspectionId = existingInsp.Value;
                }
                else
                {
                    // New rows start as PENDING with source_channel 'TELEGRAM', even for trucks
                    // that have no paired chat.
                    var insertInsp = @"
                        INSERT INTO pretrip_inspections 
                        (template_id, source_channel, inspection_date, fleetno, regno, status, dispatched_at, created_at)
                        VALUES 
                        (@TplId, 'TELEGRAM', CURDATE(), @FleetNo, @RegNo, 'PENDING', NOW(), NOW());
                        SELECT LAST_INSERT_ID();";

                    inspectionId = await conn.QuerySingleAsync<int>(insertInsp, new { TplId = id, FleetNo = fleetNo, RegNo = regNo });
                }

                // Counts every processed truck, reused or new. After the loop it equals
                // trucks.Count.
                dispatchedCount++;

                // pairedCabCount rises before the token is checked. It counts trucks with a
                // positive chat id even when no message is sent because the token is blank.
                if (chatId.HasValue && chatId.Value > 0)
                {
                    pairedCabCount++;
                    // The token is read from the first companyinfo row on every paired truck and
                    // passed through SanitizeBotToken. A blank result skips the send without any
                    // error.
                    var botToken = TelegramBotService.SanitizeBotToken(await conn.ExecuteScalarAsync<string>("SELECT telegram_bot_token FROM companyinfo LIMIT 1;"));

                    if (!string.IsNullOrWhiteSpace(botToken))
                    {
                        // The * and ` marks are Telegram Markdown formatting. The date line uses
                        // the application server's clock (day name, two-digit day, short month
                        // name, four-digit year), which can differ from the database's CURDATE()
                        // near midnight.
                        var dispatchText = $"🌅 *DAILY VEHICLE PRE-TRIP INSPECTION*\n" +
                                           $"────────────────────────\n" +
                                           $"🚛 *Truck:* `{fleetNo}` ({regNo})\n" +
                                           $"📅 *Date:* {DateTime.Now:dddd, dd MMM yyyy}\n" +
                                           $"────────────────────────\n" +
                                           $"Please perform your daily walkaround safety check before driving.\n\n" +
                                           $"Tap below to begin:";

                        var kb = new TelegramInlineKeyboardMarkup
                        {
                            InlineKeyboard = new List<List<TelegramInlineKeyboardButton>>
                            {
                                new List<TelegramInlineKeyboardButton>
                                {
                                    // The callback string carries the database name and inspection
                                    // id, for example pretrip_start:fleetdb:42. Telegram limits
                                    // callback data to 64 bytes, so a longer database name leaves
                                    // less room.
                                    new TelegramInlineKeyboardButton { Text = "🚀 Start Pre-Trip Inspection", CallbackData = $"pretrip_start:{db}:{inspectionId}" }
                                }
                            }
                        };
                        // Sends are awaited one truck at a time. An exception from a send escapes
                        // the action, and inspection rows already created for earlier trucks stay
                        // in place.
                        await _telegramBotService.SendMessageAsync(botToken, chatId.Value, dispatchText, kb);
                    }
                }
            }

            // TrucksDispatched and DispatchedSuccess both report the number of processed trucks.
            return Ok(new { Success = true, TemplateId = id, TrucksDispatched = trucks.Count, DispatchedSuccess = dispatchedCount, PairedCabsNotified = pairedCabCount, Message = $"Dispatched pre-trip for {dispatchedCount} vehicles ({pairedCabCount} paired cabs)." });
        }

        /// <summary>
        /// Each filter is added only when supplied, and all filters are joined with AND. At most
        /// the 200 highest inspection ids are returned.
        /// </summary>
        [HttpGet("inspections")]
        [HttpGet("templates/inspections")]
        public async Task<IActionResult> GetInspections(
            [FromQuery] string? startDate = null,
            [FromQuery] string? endDate = null,
            [FromQuery] string? regno = null,
            [FromQuery] string? status = null,
            [FromQuery] bool? hasProblems = null,
            [FromQuery] string? channel = null,
            [FromQuery] string? companyDb = null)
        {
            var db = string.IsNullOrWhiteSpace(companyDb) ? _dbConnectionFactory.DatabaseName : companyDb;
            using var conn = _dbConnectionFactory.CreateConnectionForDatabase(db);

            var conditions = new List<string>();
            var parameters = new DynamicParameters();

            // A date that DateTime.TryParse (current culture) cannot read is ignored rather than
            // rejected. .Date drops any time part, so only the day bounds the range, and both
            // bounds are inclusive.
            if (!string.IsNullOrWhiteSpace(startDate) && DateTime.TryParse(startDate, out var parsedStart))
            {
                conditions.Add("i.inspection_date >= @StartDate");
                parameters.Add("StartDate", parsedStart.Date);
            }
            if (!string.IsNullOrWhiteSpace(endDate) && DateTime.TryParse(endDate, out var parsedEnd))
            {
                conditions.Add("i.inspection_date <= @EndDate");
                parameters.Add("EndDate", parsedEnd.Date);
            }
            // This is a substring match on either registration or fleet number, so "12" matches
            // "AB12CD". Because the input is not escaped, % or _ typed by the caller also act as
            // LIKE wildcards.
            if (!string.IsNullOrWhiteSpace(regno))
            {
                conditions.Add("(i.regno LIKE @Reg OR i.fleetno LIKE @Reg)");
                parameters.Add("Reg", "%" + regno.Trim() + "%");
            }
            if (!string.IsNullOrWhiteSpace(status))
            {
                conditions.Add("i.status = @Status");
                parameters.Add("Status", status.Trim());
            }
            // This filter is added only when hasProblems is present; false filters for
            // has_problems = 0 rather than being ignored.
            if (hasProblems.HasValue)
            {
                conditions.Add("i.has_problems = @HasProb");
                parameters.Add("HasProb", hasProblems.Value ? 1 : 0);
            }
            if (!string.IsNullOrWhiteSpace(channel))
            {
                conditions.Add("i.source_channel = @Channel");
                parameters.Add("Channel", channel.Trim());
            }

            // Caller values travel only as Dapper parameters. The interpolated whereClause holds
            // only the fixed fragments built above.
            var whereClause = conditions.Count > 0 ? "WHERE " + string.Join(" AND ", conditions) : "";

            // The left join keeps inspections whose template row is gone; their name falls back to
            // 'Daily Pre-Trip'.
            var sql = $@"
                SELECT 
                    i.id as Id,
                    i.template_id as TemplateId,
                    COALESCE(t.template_name, 'Daily Pre-Trip') as TemplateName,
                    i.source_channel as SourceChannel,
                    i.inspection_date as InspectionDate,
                    i.fleetno as FleetNo,
                    i.regno as RegNo,
                    i.trailer_reg_1 as TrailerReg1,
                    i.trailer_reg_2 as TrailerReg2,
                    i.driver_id as DriverId,
                    i.driver_name as DriverName,
                    i.driver_license_no as DriverLicenseNo,
                    i.driver_phone as DriverPhone,
                    i.odometer_reading as OdometerReading,
                    i.has_problems as HasProblems,
                    i.problem_count as ProblemCount,
                    i.status as Status,
                    i.maintenance_schedule_id as MaintenanceScheduleId,
                    i.dispatched_at as DispatchedAt,
                    i.started_at as StartedAt,
                    i.completed_at as CompletedAt,
                    i.uploaded_document_id as UploadedDocumentId,
                    i.notes as Notes,
                    i.created_at as CreatedAt
                FROM pretrip_inspections i
                LEFT JOIN pretrip_templates t ON i.template_id = t.id
                {whereClause}
                ORDER BY i.id DESC
                LIMIT 200;";

            var items = await conn.QueryAsync<PreTripInspectionDto>(sql, parameters);
            return Ok(items);
        }

        /// <summary>
        /// Returns one inspection plus its linked maintenance schedule's status and notes. Both
        /// come back null when maintenance_schedule_id matches no autono.
        /// </summary>
        [HttpGet("inspections/{id:int}")]
        [HttpGet("templates/inspections/{id:int}")]
        public async Task<IActionResult> GetInspectionDetail(int id, [FromQuery] string? companyDb = null)
        {
            var db = string.IsNullOrWhiteSpace(companyDb) ? _dbConnectionFactory.DatabaseName : companyDb;
            using var conn = _dbConnectionFactory.CreateConnectionForDatabase(db);

            var sql = @"
                SELECT 
                    i.id as Id,
                    i.template_id as TemplateId,
                    COALESCE(t.template_name, 'Daily Pre-Trip') as TemplateName,
                    i.source_channel as SourceChannel,
                    i.inspection_date as InspectionDate,
                    i.fleetno as FleetNo,
                    i.regno as RegNo,
                    i.trailer_reg_1 as TrailerReg1,
                    i.trailer_reg_2 as TrailerReg2,
                    i.driver_id as DriverId,
                    i.driver_name as DriverName,
                    i.driver_license_no as DriverLicenseNo,
                    i.driver_phone as DriverPhone,
                    i.odometer_reading as OdometerReading,
                    i.has_problems as HasProblems,
                    i.problem_count as ProblemCount,
                    i.status as Status,
                    i.maintenance_schedule_id as MaintenanceScheduleId,
                    i.dispatched_at as DispatchedAt,
                    i.started_at as StartedAt,
                    i.completed_at as CompletedAt,
                    i.uploaded_document_id as UploadedDocumentId,
                    i.notes as Notes,
                    i.created_at as CreatedAt,
                    ms.status as MaintenanceScheduleStatus,
                    ms.notes as MaintenanceScheduleNotes
                FROM pretrip_inspections i
                LEFT JOIN pretrip_templates t ON i.template_id = t.id
                LEFT JOIN maintenance_schedules ms ON i.maintenance_schedule_id = ms.autono
                WHERE i.id = @Id;";

            var detail = await conn.QueryFirstOrDefaultAsync<PreTripInspectionDetailDto>(sql, new { Id = id });
            if (detail == null)
            {
                return NotFound(new { Error = $"Inspection #{id} not found." });
            }

            // HasPhoto is true when any of the blob, URL or Telegram file id is present. The blob
            // itself is not selected here; its bytes are fetched separately through
            // GetAnswerPhoto. Ordering by id returns answers in insertion order.
            var answersSql = @"
                SELECT 
                    id as Id,
                    inspection_id as InspectionId,
                    question_id as QuestionId,
                    category as Category,
                    question_text as QuestionText,
                    answer as Answer,
                    is_problem as IsProblem,
                    driver_comment as DriverComment,
                    telegram_file_id as TelegramFileId,
                    photo_url as PhotoUrl,
                    (photo_blob IS NOT NULL OR photo_url IS NOT NULL OR telegram_file_id IS NOT NULL) as HasPhoto,
                    photo_captured_at as PhotoCapturedAt,
                    answered_at as AnsweredAt
                FROM pretrip_inspection_answers
                WHERE inspection_id = @InspectionId
                ORDER BY id ASC;";

            detail.Answers = (await conn.QueryAsync<PreTripInspectionAnswerDto>(answersSql, new { InspectionId = id })).ToList();
            // Defects holds the same answer objects as Answers, filtered to those whose IsProblem
            // is true.
            detail.Defects = detail.Answers.Where(a => a.IsProblem).ToList();

            return Ok(detail);
        }

        /// <summary>
        /// These route segments have no :int constraint. A non-numeric segment still matches the
        /// route and then fails binding, which [ApiController] answers with a 400.
        /// </summary>
        [HttpGet("inspections/{id}/photos/{answerId}")]
        public async Task<IActionResult> GetAnswerPhoto(int id, int answerId, [FromQuery] string? companyDb = null)
        {
            var db = string.IsNullOrWhiteSpace(companyDb) ? _dbConnectionFactory.DatabaseName : companyDb;
            using var conn = _dbConnectionFactory.CreateConnectionForDatabase(db);

            // Requiring both ids means an answer id that belongs to a different inspection returns
            // 404.
            var answer = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                SELECT photo_blob, photo_url, telegram_file_id 
                FROM pretrip_inspection_answers 
                WHERE id = @AnswerId AND inspection_id = @InspectionId;", 
                new { AnswerId = answerId, InspectionId = id });

            if (answer == null)
            {
                return NotFound("Photo not found.");
            }

            // Checked in order: a non-empty stored blob is returned first, always labelled
            // image/jpeg, then a URL, then 404. A row holding only a telegram_file_id therefore
            // gets the 404.
            byte[]? blob = answer.photo_blob as byte[];
            if (blob != null && blob.Length > 0)
            {
                return File(blob, "image/jpeg");
            }

            string? url = (string?)answer.photo_url;
            if (!string.IsNullOrWhiteSpace(url))
            {
                // Sends a 302 redirect to the stored URL exactly as saved.
                return Redirect(url);
            }

            return NotFound("Photo content is unavailable.");
        }
    }
}
