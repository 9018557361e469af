/*
 * Serves a client portal API over a relational database through Dapper. Clients log in with email
 * and password and receive a token built from their linked debtor codes. They can then read active
 * tonnage allocations, recent load dispatches and proof-of-delivery PDFs fetched from an FTP
 * server, and staff sessions can provision client users. Every read endpoint first passes through
 * GetAuthorizedDebCodes, which turns the verified session and an optional debCode query value into
 * the codes the SQL may filter by. Each action opens its own connection from the factory and
 * disposes it when the action ends.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using FluentFTP;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Hosting;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    [ApiController]
    [Route("api/client-portal")]
    public class ClientPortalController : ControllerBase
    {
        /// <summary>
        /// Creates a fresh connection per request and exposes the database name that is embedded
        /// into client tokens at login.
        /// </summary>
        private readonly DbConnectionFactory _dbConnectionFactory;
        private readonly ICompanySuspensionService _companySuspensionService;
        /// <summary>
        /// Issues client tokens at login and reads the verified session back from the HttpContext
        /// on every later call; the role and debtor codes it returns drive all access decisions
        /// here.
        /// </summary>
        private readonly ISessionTokenService _sessionTokenService;
        /// <summary>
        /// Consulted only by Login, to decide whether the development-only demo account may be
        /// created on the fly.
        /// </summary>
        private readonly IWebHostEnvironment _env;

        public ClientPortalController(
            DbConnectionFactory dbConnectionFactory,
            ICompanySuspensionService companySuspensionService,
            ISessionTokenService sessionTokenService,
            IWebHostEnvironment env)
        {
            _dbConnectionFactory = dbConnectionFactory;
            _companySuspensionService = companySuspensionService;
            _sessionTokenService = sessionTokenService;
            _env = env;
        }

        // =======================================================================
        // DTOs
        // =======================================================================

        public class ClientLoginRequest
        {
            public string Email { get; set; } = string.Empty;
            public string Password { get; set; } = string.Empty;
        }

        public class ClientUserSessionDto
        {
            public int ClientAccessNo { get; set; }
            public string Email { get; set; } = string.Empty;
            public string ContactName { get; set; } = string.Empty;
            public string? CellNo { get; set; }
            /// <summary>
            /// Filled from clientaccess_clients at login, ordered by display name; the same codes
            /// are embedded in the token.
            /// </summary>
            public List<ClientCompanyLinkDto> LinkedClients { get; set; } = new();
            /// <summary>
            /// Token produced by the session token service; later portal calls are authorised from
            /// the session it verifies, not from this DTO.
            /// </summary>
            public string Token { get; set; } = string.Empty;
        }

        public class ClientCompanyLinkDto
        {
            public string DebCode { get; set; } = string.Empty;
            public string DebName { get; set; } = string.Empty;
        }

        /// <summary>
        /// Dapper fills the allocation columns from the routes query, and GetClientRoutes then sets
        /// the load and tonnage counters from loadcons aggregates; the expression-bodied members
        /// are derived from those values whenever they are read.
        /// </summary>
        public class ClientRouteStatusDto
        {
            public int AllocationId { get; set; }
            public int ContractNo { get; set; }
            public string ContractName { get; set; } = string.Empty;
            public string DebCode { get; set; } = string.Empty;
            public string DebName { get; set; } = string.Empty;
            public string Commodity { get; set; } = string.Empty;
            public DateTime StartDate { get; set; }
            public DateTime EndDate { get; set; }
            public decimal TargetTonnage { get; set; }
            public decimal DeliveredTons { get; set; }
            public decimal InTransitTons { get; set; }
            /// <summary>
            /// Clamped at zero so over-delivery never shows a negative balance, e.g. target 1000
            /// and delivered 1200 give 0 rather than -200.
            /// </summary>
            public decimal RemainingTons => Math.Max(0, TargetTonnage - DeliveredTons);
            /// <summary>
            /// Percentage of target delivered, rounded to one decimal, e.g. 450 of 600 tons gives
            /// 75.0; a zero or negative target yields 0 instead of dividing by zero.
            /// </summary>
            public decimal StrikeRate => TargetTonnage > 0 ? Math.Round((DeliveredTons / TargetTonnage) * 100m, 1) : 0m;
            
            public int PlannedLoads { get; set; }
            public int LoadedLoads { get; set; }
            public int OffloadedLoads { get; set; }
            /// <summary>
            /// Loads that left but have not yet been offloaded, e.g. 10 loaded and 7 offloaded give
            /// 3; clamped at zero when offloads outnumber loads in the date window.
            /// </summary>
            public int InTransitLoads => Math.Max(0, LoadedLoads - OffloadedLoads);
            
            public decimal RealizedAvgPayload { get; set; }
            /// <summary>
            /// Rounds up because a part load still needs a whole truck, e.g. 150 remaining tons at
            /// a 34-ton payload give 4.41, so 5 loads; 0 when no payload is known.
            /// </summary>
            public int RemainingLoadsNeeded => RealizedAvgPayload > 0 ? (int)Math.Ceiling(RemainingTons / RealizedAvgPayload) : 0;
            
            /// <summary>
            /// Overwritten by GetClientRoutes whenever load statistics are found; the default only
            /// survives if that step is skipped.
            /// </summary>
            public string PacingStatus { get; set; } = "ON_TRACK"; // AHEAD, ON_TRACK, IN_PROGRESS, COMPLETED
        }

        public class ClientDispatchItemDto
        {
            public int LoadconNo { get; set; }
            public string DebCode { get; set; } = string.Empty;
            public int ContractNo { get; set; }
            public string ContractName { get; set; } = string.Empty;
            public string Commodity { get; set; } = string.Empty;
            public DateTime? LoadedDate { get; set; }
            public DateTime? OffloadedDate { get; set; }
            public string RegNo { get; set; } = string.Empty;
            public decimal CinvTons { get; set; }
            /// <summary>
            /// Replaced by the SQL CASE result (Delivered, In Transit or Dispatched / Loading) for
            /// every row the dispatch query returns.
            /// </summary>
            public string Status { get; set; } = "In Transit";
            public string Waybill { get; set; } = string.Empty;
            /// <summary>
            /// Mapped from an SQL EXISTS result (0 or 1), true when any scan row is linked to the
            /// load.
            /// </summary>
            public bool HasPod { get; set; }
        }

        public class CreateClientUserRequest
        {
            public string Email { get; set; } = string.Empty;
            public string Password { get; set; } = string.Empty;
            public string ContactName { get; set; } = string.Empty;
            public string? CellNo { get; set; }
            /// <summary>
            /// Each non-blank code is linked to the user with INSERT IGNORE, so duplicates, and
            /// links that already exist, are skipped silently.
            /// </summary>
            public List<string> DebCodes { get; set; } = new();
        }

        // =======================================================================
        // ENDPOINTS
        // =======================================================================

        [AllowAnonymous]
        [HttpPost("auth/login")]
        public async Task<IActionResult> Login([FromBody] ClientLoginRequest request)
        {
            // Login runs in a fixed order: input check, company suspension, user lookup, optional
            // demo seeding, password check, active flag, last-login update, linked codes, then the
            // token. Both missing and wrong credentials get the same 401 message.
            if (string.IsNullOrWhiteSpace(request.Email) || string.IsNullOrWhiteSpace(request.Password))
            {
                return BadRequest(new { Message = "Email address and password are required." });
            }

            // Checked before any user lookup, so a suspended company blocks every client login,
            // including valid ones, with a 403.
            var isSuspended = await _companySuspensionService.IsCompanySuspendedAsync();
            if (isSuspended)
            {
                return StatusCode(403, new { Message = "Please contact Talnomex Support for Assistance. The account was suspended." });
            }

            using var connection = _dbConnectionFactory.CreateConnection();
            
            // Matching trims and lowercases both sides, so stored addresses with stray spaces or
            // different casing still match; LIMIT 1 picks an arbitrary row if several normalise to
            // the same value.
            var userSql = @"
                SELECT 
                    client_access_no AS ClientAccessNo,
                    email_address AS Email,
                    password_hash AS PasswordHash,
                    contact_name AS ContactName,
                    cell_no AS CellNo,
                    is_active AS IsActive
                FROM clientaccess
                WHERE LOWER(TRIM(email_address)) = LOWER(TRIM(@Email))
                LIMIT 1";

            var user = await connection.QueryFirstOrDefaultAsync<dynamic>(userSql, new { Email = request.Email.Trim() });

            // Only in the Development environment, and only when no matching user exists and both
            // fixed demo credentials are supplied, a demo client user is created and linked to the
            // first clients row.
            if (user == null && _env.IsDevelopment() && request.Email.Trim().ToLower() == "client@demo.com" && request.Password == "demo123")
            {
                // If the clients table is empty, nothing is seeded and user stays null, so the
                // request falls through to the 401 below.
                var demoDebCode = await connection.QueryFirstOrDefaultAsync<dynamic>("SELECT DEB_CODE, DEB_NAME FROM clients LIMIT 1");
                if (demoDebCode != null)
                {
                    var debCode = (string)demoDebCode.DEB_CODE;
                    // Both statements run in one command, so ExecuteScalarAsync returns the new
                    // row's key from LAST_INSERT_ID on the same connection.
                    var newId = await connection.ExecuteScalarAsync<int>(@"
                        INSERT INTO clientaccess (email_address, password_hash, contact_name, is_active, created_at)
                        VALUES (@Email, @Password, 'Demo Client Executive', 'Y', NOW());
                        SELECT LAST_INSERT_ID();",
                        new { Email = "client@demo.com", Password = PasswordHasherService.HashPassword("demo123") });
                    
                    var id = newId;
                    // INSERT IGNORE keeps a repeated link to the same debtor code from raising a
                    // duplicate-key error.
                    await connection.ExecuteAsync(@"
                        INSERT IGNORE INTO clientaccess_clients (client_access_no, deb_code)
                        VALUES (@Id, @DebCode)",
                        new { Id = id, DebCode = debCode });
                    
                    // Re-reads the row through the normal lookup so the demo user goes through the
                    // same password and active checks as any other user.
                    user = await connection.QueryFirstOrDefaultAsync<dynamic>(userSql, new { Email = "client@demo.com" });
                }
            }

            // Set by VerifyPassword when the stored value matched as a legacy cleartext password;
            // it decides below whether the hash is rewritten.
            var migratePlaintext = false;
            if (user != null)
            {
                // A NULL hash becomes an empty string before verification, so the column is never
                // passed to the hasher as null.
                string storedHash = (string?)user.PasswordHash ?? string.Empty;
                if (!PasswordHasherService.VerifyPassword(request.Password, storedHash, out migratePlaintext))
                {
                    return Unauthorized(new { Message = "Invalid email address or password." });
                }
            }
            else
            {
                return Unauthorized(new { Message = "Invalid email address or password." });
            }

            // The active flag is checked only after the password matches, so an inactive account
            // still has its credentials verified first.
            if ((string?)user.IsActive != "Y")
            {
                return Unauthorized(new { Message = "Your client portal account is deactivated. Please contact logistics support." });
            }

            int clientAccessNo = (int)user.ClientAccessNo;

            // Transparent hash upgrade if legacy cleartext password was verified
            if (migratePlaintext)
            {
                // The verified password is re-hashed and stored in the same statement that records
                // the login time, so the cleartext value is replaced on the first successful
                // login.
                await connection.ExecuteAsync(
                    "UPDATE clientaccess SET last_login = NOW(), password_hash = @PasswordHash WHERE client_access_no = @Id",
                    new { Id = clientAccessNo, PasswordHash = PasswordHasherService.HashPassword(request.Password) });
            }
            else
            {
                await connection.ExecuteAsync("UPDATE clientaccess SET last_login = NOW() WHERE client_access_no = @Id", new { Id = clientAccessNo });
            }

            // The LEFT JOIN keeps links whose code has no clients row, and COALESCE then shows the
            // raw code as the name; ordering uses that resolved name.
            var linkageSql = @"
                SELECT 
                    cac.deb_code AS DebCode,
                    COALESCE(cl.DEB_NAME, cac.deb_code) AS DebName
                FROM clientaccess_clients cac
                LEFT JOIN clients cl ON cac.deb_code = cl.DEB_CODE
                WHERE cac.client_access_no = @Id
                ORDER BY DebName ASC;";

            var links = await connection.QueryAsync<ClientCompanyLinkDto>(linkageSql, new { Id = clientAccessNo });
            var linkedClients = links.ToList();

            // The token carries the email, every linked debtor code and the database name. A user
            // with no links still gets a token, but GetAuthorizedDebCodes will then yield no
            // codes, so the read endpoints return empty lists.
            string clientToken = _sessionTokenService.CreateClientToken((string)user.Email, linkedClients.Select(c => c.DebCode), _dbConnectionFactory.DatabaseName);

            var sessionDto = new ClientUserSessionDto
            {
                ClientAccessNo = clientAccessNo,
                Email = (string)user.Email,
                ContactName = (string)user.ContactName,
                CellNo = (string?)user.CellNo,
                LinkedClients = linkedClients,
                Token = clientToken
            };

            return Ok(sessionDto);
        }

        /// <summary>
        /// Resolves which debtor codes the current request may query. A staff session that passes a
        /// code gets exactly that trimmed code. Otherwise the codes come from the verified session
        /// and are compared case-insensitively. With session codes A and B, a parameter of "b "
        /// returns ["b"], "C" returns an empty list, and no parameter returns both. An empty result
        /// always means no access, and callers return empty data.
        /// </summary>
        private List<string> GetAuthorizedDebCodes(string? debCodeParam = null)
        {
            // OrdinalIgnoreCase makes the membership test below case-insensitive and merges
            // session codes that differ only in case.
            var codes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // 1. Read verified session claims
            var session = _sessionTokenService.GetVerifiedSession(HttpContext);
            // For staff the code is returned without any membership check; a staff session without
            // a code falls through and uses whatever codes its own session carries.
            if (session != null && string.Equals(session.Role, "staff", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(debCodeParam))
            {
                // Staff members have a bypass to filter queries by contractor
                return new List<string> { debCodeParam.Trim() };
            }

            if (session != null && session.DebCodes != null && session.DebCodes.Count > 0)
            {
                // 2. Read authorized contractor codes from the verified session
                foreach (var code in session.DebCodes)
                {
                    // Blank entries are skipped and the rest are trimmed, so padded codes in the
                    // token still match the query parameter.
                    if (!string.IsNullOrWhiteSpace(code)) codes.Add(code.Trim());
                }
            }

            // No session, or a session without usable codes, yields an empty list, which every
            // caller treats as "show nothing".
            if (codes.Count == 0) return new List<string>();

            // 3. Cross-verify subset query parameters (deny IDOR attacks)
            if (!string.IsNullOrWhiteSpace(debCodeParam))
            {
                // A code outside the session's set returns an empty list rather than an error, so
                // the caller answers with empty data instead of a 403.
                if (!codes.Contains(debCodeParam.Trim())) return new List<string>();
                return new List<string> { debCodeParam.Trim() };
            }
            return codes.ToList();
        }

        /// <summary>
        /// Lists the caller's active allocations, newest start date first, each enriched with
        /// delivered, in-transit and pacing figures from loadcons. It runs one statistics query per
        /// allocation, so the number of database round trips grows with the number of routes.
        /// </summary>
        [HttpGet("routes")]
        public async Task<IActionResult> GetClientRoutes([FromQuery] string? debCode = null)
        {
            var debCodes = GetAuthorizedDebCodes(debCode);
            if (debCodes.Count == 0) return Ok(new List<ClientRouteStatusDto>());

            using var connection = _dbConnectionFactory.CreateConnection();

            // Dapper expands IN @DebCodes into one parameter per list entry. The LEFT JOINs keep
            // allocations that have no contract, client or commodity row, and the COALESCE
            // fallbacks supply a generated route name, the raw code or an empty commodity.
            var sql = @"
                SELECT 
                    a.allocation_id AS AllocationId,
                    a.contract_no AS ContractNo,
                    COALESCE(c.CONTRACTNAME, CONCAT('Route #', a.contract_no)) AS ContractName,
                    a.deb_code AS DebCode,
                    COALESCE(cl.DEB_NAME, a.deb_code) AS DebName,
                    COALESCE(cm.NAME, '') AS Commodity,
                    a.start_date AS StartDate,
                    a.end_date AS EndDate,
                    a.target_tonnage AS TargetTonnage,
                    a.total_planned_loads AS PlannedLoads,
                    a.avg_tons_per_load AS AvgTonsPerLoad
                FROM contract_tonnage_allocations a
                LEFT JOIN contracts c ON a.contract_no = c.CONTRACTNO
                LEFT JOIN clients cl ON a.deb_code = cl.DEB_CODE
                LEFT JOIN commodities cm ON c.COMMODITIESNO = cm.NO
                WHERE a.deb_code IN @DebCodes
                  AND a.status = 'Active'
                ORDER BY a.start_date DESC, a.allocation_id DESC;";

            var routesRaw = await connection.QueryAsync<ClientRouteStatusDto>(sql, new { DebCodes = debCodes });
            var routes = routesRaw.ToList();

            // Cross-reference behind the scenes with actual realized execution metrics from loadcons
            foreach (var r in routes)
            {
                // A load counts when its loaded or offloaded timestamp falls inside the allocation
                // window, and cancelled loads are excluded. Tons are taken from CINVTONS: loaded
                // tons for loads marked loaded and delivered tons for loads marked offloaded. The
                // statistics are keyed on contract number and window only, not on debtor code.
                var statsSql = @"
                    SELECT 
                        COUNT(*) AS TotalLoads,
                        SUM(CASE WHEN lc.LOADED = 'Y' THEN 1 ELSE 0 END) AS LoadedLoads,
                        SUM(CASE WHEN lc.OFFLOADED = 'Y' THEN 1 ELSE 0 END) AS OffloadedLoads,
                        COALESCE(SUM(CASE WHEN lc.LOADED = 'Y' THEN lc.CINVTONS ELSE 0 END), 0) AS LoadedTons,
                        COALESCE(SUM(CASE WHEN lc.OFFLOADED = 'Y' THEN lc.CINVTONS ELSE 0 END), 0) AS OffloadedTons
                    FROM loadcons lc
                    WHERE lc.CONTRACTNO = @ContractNo
                      AND lc.CANCEL != 'Y'
                      AND (
                            (lc.LOADEDDATE >= @StartDate AND lc.LOADEDDATE <= @EndDate)
                            OR (lc.OFFLOADEDDATE >= @StartDate AND lc.OFFLOADEDDATE <= @EndDate)
                          );";

                // The end bound is pushed to the last second of the end day, so loads stamped at
                // any time on the final day still fall inside the window.
                var stats = await connection.QueryFirstOrDefaultAsync<dynamic>(statsSql, new { 
                    ContractNo = r.ContractNo, 
                    StartDate = r.StartDate.Date, 
                    EndDate = r.EndDate.Date.AddDays(1).AddSeconds(-1)
                });

                if (stats != null)
                {
                    // When no load matches, the SUMs come back NULL, and the null-coalescing
                    // defaults turn them into zero counts and zero tons.
                    r.LoadedLoads = (int)(stats.LoadedLoads ?? 0);
                    r.OffloadedLoads = (int)(stats.OffloadedLoads ?? 0);
                    r.DeliveredTons = (decimal)(stats.OffloadedTons ?? 0m);
                    decimal tripTons = (decimal)(stats.LoadedTons ?? 0m);
                    // In-transit tons are loaded tons minus delivered tons, clamped at zero,
                    // because offloads inside the window can exceed the loads counted there.
                    r.InTransitTons = Math.Max(0, tripTons - r.DeliveredTons);
                    
                    // Average delivered tons per offloaded load, e.g. 340 tons over 10 offloads
                    // gives 34.00; with no offloads a fixed 34.0 is used so RemainingLoadsNeeded
                    // still produces an estimate.
                    r.RealizedAvgPayload = r.OffloadedLoads > 0 ? Math.Round(r.DeliveredTons / r.OffloadedLoads, 2) : 34.0m;

                    // Pacing engine
                    if (r.DeliveredTons >= r.TargetTonnage && r.TargetTonnage > 0) r.PacingStatus = "COMPLETED";
                    else if (r.StrikeRate >= 90) r.PacingStatus = "AHEAD";
                    else if (r.StrikeRate >= 60) r.PacingStatus = "ON_TRACK";
                    else r.PacingStatus = "IN_PROGRESS";
                }
            }

            return Ok(routes);
        }

        /// <summary>
        /// Returns the caller's non-cancelled loads loaded within the last 60 days, newest first,
        /// with a derived status and waybill.
        /// </summary>
        [HttpGet("dispatches")]
        public async Task<IActionResult> GetClientDispatches([FromQuery] string? debCode = null, [FromQuery] int limit = 100)
        {
            var debCodes = GetAuthorizedDebCodes(debCode);
            if (debCodes.Count == 0) return Ok(new List<ClientDispatchItemDto>());

            using var connection = _dbConnectionFactory.CreateConnection();

            // Status prefers the offloaded flag over the loaded flag, and Waybill prefers the
            // offload waybill, then the load waybill, then an empty string. Loads with no loaded
            // date fail the 60-day filter, so they never appear.
            var sql = @"
                SELECT 
                    lc.LOADCONNO AS LoadconNo,
                    lc.DEBCODE AS DebCode,
                    lc.CONTRACTNO AS ContractNo,
                    COALESCE(c.CONTRACTNAME, CONCAT('Contract #', lc.CONTRACTNO)) AS ContractName,
                    COALESCE(cm.NAME, '') AS Commodity,
                    lc.LOADEDDATE AS LoadedDate,
                    lc.OFFLOADEDDATE AS OffloadedDate,
                    COALESCE(lc.REGNO, '') AS RegNo,
                    COALESCE(lc.CINVTONS, 0) AS CinvTons,
                    CASE 
                        WHEN lc.OFFLOADED = 'Y' THEN 'Delivered'
                        WHEN lc.LOADED = 'Y' THEN 'In Transit'
                        ELSE 'Dispatched / Loading'
                    END AS Status,
                    COALESCE(lc.OFFLOADWAYBILL, lc.LOADWAYBILL, '') AS Waybill,
                    EXISTS (SELECT 1 FROM scancsloads sl WHERE sl.LOADCONNO = lc.LOADCONNO LIMIT 1) AS HasPod
                FROM loadcons lc
                LEFT JOIN contracts c ON lc.CONTRACTNO = c.CONTRACTNO
                LEFT JOIN commodities cm ON c.COMMODITIESNO = cm.NO
                WHERE lc.DEBCODE IN @DebCodes
                  AND lc.CANCEL != 'Y'
                  AND lc.LOADEDDATE >= DATE_SUB(CURDATE(), INTERVAL 60 DAY)
                ORDER BY lc.LOADEDDATE DESC, lc.LOADCONNO DESC
                LIMIT @Limit;";

            // The requested limit is only capped from above, e.g. 500 becomes 300 while 50 stays
            // 50.
            var dispatches = await connection.QueryAsync<ClientDispatchItemDto>(sql, new { DebCodes = debCodes, Limit = Math.Min(limit, 300) });
            return Ok(dispatches);
        }

        /// <summary>
        /// Streams the newest proof-of-delivery scan for a load as an inline PDF. Existence is
        /// checked before ownership, so a missing load gets a 404 for every caller, while a
        /// non-staff caller who does not own an existing load gets Forbid.
        /// </summary>
        [HttpGet("loads/{loadconno}/pod")]
        public async Task<IActionResult> DownloadPod(int loadconno)
        {
            // Called without a parameter, so the caller's full set of session codes is returned
            // for the ownership test below.
            var debCodes = GetAuthorizedDebCodes();

            using var connection = _dbConnectionFactory.CreateConnection();

            // 1. Verify load belongs to allowed set
            var loadCheckSql = "SELECT LOADCONNO, DEBCODE FROM loadcons WHERE LOADCONNO = @LoadconNo LIMIT 1";
            var loadCheck = await connection.QueryFirstOrDefaultAsync<dynamic>(loadCheckSql, new { LoadconNo = loadconno });
            
            if (loadCheck == null)
            {
                return NotFound(new { Message = $"Load #{loadconno} does not exist." });
            }

            string ownerDebCode = (string)loadCheck.DEBCODE;
            var session = _sessionTokenService.GetVerifiedSession(HttpContext);
            var isStaff = session != null && string.Equals(session.Role, "staff", StringComparison.OrdinalIgnoreCase);

            // Staff skip the ownership test entirely; everyone else must hold the load's debtor
            // code, compared case-insensitively.
            if (!isStaff && (debCodes.Count == 0 || !debCodes.Contains(ownerDebCode, StringComparer.OrdinalIgnoreCase)))
            {
                return Forbid();
            }

            // 2. Lookup document in scancsloads scan logs
            var scanLogSql = @"
                SELECT AUTONO, SCANTYPE, LOADCONNO, FILEDISPLAYNAME, archived 
                FROM scancsloads 
                WHERE LOADCONNO = @LoadconNo 
                ORDER BY AUTONO DESC 
                LIMIT 1";

            var scanLog = await connection.QueryFirstOrDefaultAsync<dynamic>(scanLogSql, new { LoadconNo = loadconno });
            if (scanLog == null)
            {
                return NotFound(new { Message = $"No electronic document/POD scan is linked to Load #{loadconno} yet." });
            }

            int autoNo = (int)scanLog.AUTONO;
            // A NULL archived flag is treated as "N", so the first candidate path points at the
            // live folder.
            string archived = (string?)scanLog.archived ?? "N";

            // 3. Fetch company FTP credentials
            var ftpConfigSql = "SELECT ftpserver, ftpport, ftpuser, ftppassword FROM companyinfo LIMIT 1";
            // Dapper maps the columns onto CompanyFtpConfig by name, which is why its properties
            // use the lowercase column names; only the first companyinfo row is read.
            var ftpConfig = await connection.QueryFirstOrDefaultAsync<CompanyFtpConfig>(ftpConfigSql);

            if (ftpConfig == null || string.IsNullOrWhiteSpace(ftpConfig.ftpserver) || string.IsNullOrWhiteSpace(ftpConfig.ftpuser))
            {
                return StatusCode(500, new { Message = "FTP server credentials are not configured in system parameters." });
            }

            string ftpHost = ftpConfig.ftpserver;
            // A missing port falls back to 21, and a zero or negative port is reset to 21 as well.
            int ftpPort = ftpConfig.ftpport ?? 21;
            if (ftpPort <= 0) ftpPort = 21;
            string ftpUser = ftpConfig.ftpuser;
            // A NULL password becomes an empty string instead of reaching the FTP client as null.
            string ftpPass = ftpConfig.ftppassword ?? string.Empty;

            try
            {
                using var ftpClient = new AsyncFtpClient(ftpHost, ftpUser, ftpPass, ftpPort);
                // Both timeouts are in milliseconds, so the control and data connections each give
                // up after 10 seconds.
                ftpClient.Config.ConnectTimeout = 10000;
                ftpClient.Config.DataConnectionConnectTimeout = 10000;

                // AutoConnect tries connection profiles until one works; any failure here or later
                // is caught below and returned as a 500.
                await ftpClient.AutoConnect();

                // Possible path storage mappings
                string[] pathsToTry = new string[]
                {
                    archived == "Y" ? $"/loads/archive/{autoNo}.pdf" : $"/loads/{autoNo}.pdf",
                    $"/loads/{autoNo}.pdf",
                    $"/loads/archive/{autoNo}.pdf",
                    $"/loads/{loadconno}.pdf",
                    $"/loads/archive/{loadconno}.pdf"
                };

                string? foundPath = null;
                foreach (var path in pathsToTry)
                {
                    if (await ftpClient.FileExists(path))
                    {
                        foundPath = path;
                        break;
                    }
                }

                if (foundPath == null)
                {
                    return NotFound(new { Message = $"POD scan document for Load #{loadconno} was not found on the file server." });
                }

                // Download bytes
                var bytes = await ftpClient.DownloadBytes(foundPath, CancellationToken.None);
                // A zero-length download is reported as an error rather than sent back as an empty
                // PDF.
                if (bytes == null || bytes.Length == 0)
                {
                    return StatusCode(500, new { Message = "POD document file was empty on the file server." });
                }

                // "inline" asks the browser to display the PDF rather than save it, under a
                // filename built from the load number.
                Response.Headers["Content-Disposition"] = $"inline; filename=\"POD_Load_{loadconno}.pdf\"";
                return File(bytes, "application/pdf");
            }
            catch (Exception ex)
            {
                // The exception message is passed back in Details alongside the generic text.
                return StatusCode(500, new { Message = "Error streaming POD document from file server.", Details = ex.Message });
            }
        }

        /// <summary>
        /// Property names match the companyinfo column names exactly so Dapper can bind them
        /// without aliases.
        /// </summary>
        public class CompanyFtpConfig
        {
            public string? ftpserver { get; set; }
            public int? ftpport { get; set; }
            public string? ftpuser { get; set; }
            public string? ftppassword { get; set; }
        }

        /// <summary>
        /// Creates or updates a client user and links it to debtor codes; only a verified staff
        /// session may call it.
        /// </summary>
        [HttpPost("admin/create-client-user")]
        public async Task<IActionResult> CreateClientUser([FromBody] CreateClientUserRequest req)
        {
            // Strict staff administrator authentication check for provisioning client users
            var session = _sessionTokenService.GetVerifiedSession(HttpContext);
            if (session == null || !string.Equals(session.Role, "staff", StringComparison.OrdinalIgnoreCase))
            {
                return Unauthorized(new { Message = "Administrative staff authentication is required to provision client users." });
            }

            if (string.IsNullOrWhiteSpace(req.Email) || string.IsNullOrWhiteSpace(req.Password))
            {
                return BadRequest(new { Message = "Email and password are required." });
            }

            // The password is always stored hashed here, never as cleartext.
            string hashedPassword = PasswordHasherService.HashPassword(req.Password);

            using var connection = _dbConnectionFactory.CreateConnection();

            // On a duplicate key, the existing row's password, contact name and cell number are
            // replaced and the account is reactivated, so this endpoint also resets passwords and
            // re-enables deactivated users. The trailing SELECT returns the key for both the
            // inserted and the updated case.
            var sql = @"
                INSERT INTO clientaccess (email_address, password_hash, contact_name, cell_no, is_active, created_at)
                VALUES (@Email, @Password, @ContactName, @CellNo, 'Y', NOW())
                ON DUPLICATE KEY UPDATE 
                    password_hash = VALUES(password_hash),
                    contact_name = VALUES(contact_name),
                    cell_no = VALUES(cell_no),
                    is_active = 'Y';
                SELECT client_access_no FROM clientaccess WHERE email_address = @Email;";

            int accessNo = await connection.ExecuteScalarAsync<int>(sql, new {
                Email = req.Email.Trim(),
                Password = hashedPassword,
                ContactName = string.IsNullOrWhiteSpace(req.ContactName) ? req.Email.Trim() : req.ContactName.Trim(),
                CellNo = req.CellNo?.Trim()
            });

            // Links are only ever added: codes missing from the request are not removed, so
            // existing links stay in place on an update.
            if (req.DebCodes != null && req.DebCodes.Count > 0)
            {
                foreach (var code in req.DebCodes.Where(c => !string.IsNullOrWhiteSpace(c)))
                {
                    await connection.ExecuteAsync(@"
                        INSERT IGNORE INTO clientaccess_clients (client_access_no, deb_code)
                        VALUES (@AccessNo, @DebCode)",
                        new { AccessNo = accessNo, DebCode = code.Trim() });
                }
            }

            // ClientAccessNo is the key of the created or updated row.
            return Ok(new { Message = "Client user provisioned successfully.", ClientAccessNo = accessNo });
        }
    }
}
