/*
 * Serves load transactions stored in the loadcons table: paged filtered listing, lookup by key,
 * creation and soft cancellation. Each action opens its own connection from the factory and runs
 * Dapper SQL on it. Rows with CANCEL = 'Y' are hidden from every read and cannot be cancelled
 * again. Create takes a MySQL named lock around key generation and insert, then writes an audit
 * entry and may hand the load to the intercompany service. Delete marks the row cancelled, audits
 * it with the prior values and removes any stored document for that key.
 */
using Microsoft.AspNetCore.Mvc;
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Models;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers;

/// <summary>
/// Controller for managing logistics/shuttle load transactions (loadcons).
/// </summary>
[ApiController]
[Route("api/[controller]")]
public partial class LoadsController : ControllerBase
{
    /// <summary>
    /// Produces a new connection per action; each one is disposed by the action's using
    /// declaration.
    /// </summary>
    private readonly DbConnectionFactory _dbConnectionFactory;
    private readonly IAuditService _auditService;
    private readonly IIntercompanyLoadService _intercompanyLoadService;
    /// <summary>
    /// Used only by Delete, to remove the document stored under a cancelled load's key.
    /// </summary>
    private readonly ILoadDocumentStorageService _loadDocStorage;
    private readonly ILogger<LoadsController> _logger;

    public LoadsController(
        DbConnectionFactory dbConnectionFactory, 
        IAuditService auditService,
        IIntercompanyLoadService intercompanyLoadService,
        ILoadDocumentStorageService loadDocStorage,
        ILogger<LoadsController> logger)
    {
        _dbConnectionFactory = dbConnectionFactory;
        _auditService = auditService;
        _intercompanyLoadService = intercompanyLoadService;
        _loadDocStorage = loadDocStorage;
        _logger = logger;
    }

    /// <summary>
    /// Gets all load transactions with pagination and filtering.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> Get([FromQuery] int page = 1, [FromQuery] int pageSize = 15,
        [FromQuery] string? fleetNo = null, [FromQuery] string? controller = null,
        [FromQuery] string? completed = null,
        [FromQuery] DateTime? startDate = null, [FromQuery] DateTime? endDate = null)
    {
        // Out-of-range paging falls back to defaults instead of failing: page 0 becomes 1, and
        // pageSize 0 or 250 becomes 15.
        if (page < 1) page = 1;
        if (pageSize < 1 || pageSize > 100) pageSize = 15;

        // Rows to skip, e.g. page 3 with pageSize 15 skips 30.
        int offset = (page - 1) * pageSize;

        using var connection = _dbConnectionFactory.CreateConnection();
        
        var conditions = new List<string>();
        var parameters = new DynamicParameters();

        // Base constraints: ignore cancelled loads
        conditions.Add("CANCEL != 'Y'");

        // Support searching by FLEETNO or by the registration number of that unit
        if (!string.IsNullOrWhiteSpace(fleetNo))
        {
            // Find the registration number of the unit
            var regNo = await connection.QueryFirstOrDefaultAsync<string?>(
                "SELECT REGISTRATIONO FROM truckinfo WHERE FLEETNO = @FleetNo LIMIT 1",
                new { FleetNo = fleetNo.Trim() });
            
            // A fleet number with no truckinfo row, or with a null registration, falls through to
            // the fleet-only filter.
            var regNoStr = regNo ?? "";
            if (!string.IsNullOrEmpty(regNoStr))
            {
                // Match either the exact fleet number in loadcons OR the registration number of that unit
                conditions.Add("(FLEETNO = @FleetNo OR REGNO = @RegNo)");
                // Lets loads captured by registration, without a fleet number, still match the
                // unit.
                parameters.Add("RegNo", regNoStr);
            }
            else
            {
                conditions.Add("FLEETNO = @FleetNo");
            }
            // Added after both branches because both filter forms reference @FleetNo.
            parameters.Add("FleetNo", fleetNo.Trim());
        }

        if (!string.IsNullOrWhiteSpace(controller))
        {
            conditions.Add("CONTROLLER = @Controller");
            parameters.Add("Controller", controller.Trim());
        }

        // Filter by delivery completion status
        if (!string.IsNullOrWhiteSpace(completed))
        {
            conditions.Add("COMPLETED = @Completed");
            // Upper-cased so a query value of "y" matches a stored 'Y'.
            parameters.Add("Completed", completed.Trim().ToUpper());
        }

        if (startDate.HasValue)
        {
            // Both date bounds are inclusive.
            conditions.Add("LOADEDDATE >= @StartDate");
            parameters.Add("StartDate", startDate.Value);
        }

        if (endDate.HasValue)
        {
            conditions.Add("LOADEDDATE <= @EndDate");
            parameters.Add("EndDate", endDate.Value);
        }

        // The cancel condition is always present, so the clause is never empty in practice.
        string whereClause = conditions.Count > 0 ? "WHERE " + string.Join(" AND ", conditions) : "";

        // Count query
        string countSql = $"SELECT COUNT(*) FROM loadcons {whereClause}";
        // Counted with the same filters as the data query, so totalRecords describes the filtered
        // set rather than the whole table.
        int totalRecords = await connection.ExecuteScalarAsync<int>(countSql, parameters);

        // Data query
        string dataSql = $@"
                SELECT * FROM loadcons 
                {whereClause} 
                ORDER BY LOADEDDATE DESC, LOADCONNO DESC
                LIMIT @Limit OFFSET @Offset";
        
        // Added only after the count has run, since the count query has no LIMIT or OFFSET.
        parameters.Add("Limit", pageSize);
        parameters.Add("Offset", offset);

        var items = await connection.QueryAsync<LoadCons>(dataSql, parameters);

        // totalPages rounds up, e.g. 31 records at 15 per page gives 3 pages; zero records gives
        // 0.
        return Ok(new
        {
            totalRecords,
            page,
            pageSize,
            totalPages = (int)Math.Ceiling((double)totalRecords / pageSize),
            data = items
        });
    }

    /// <summary>
    /// Gets a single load transaction by its LOADCONNO ID.
    /// </summary>
    [HttpGet("{id}")]
    public async Task<IActionResult> GetById(int id)
    {
        using var connection = _dbConnectionFactory.CreateConnection();

        // A cancelled load returns 404 exactly as if it did not exist.
        string sql = "SELECT * FROM loadcons WHERE LOADCONNO = @Id AND CANCEL != 'Y'";
        var item = await connection.QueryFirstOrDefaultAsync<LoadCons>(sql, new { Id = id });

        if (item == null)
        {
            return NotFound(new { message = "Logistics load transaction not found" });
        }

        return Ok(item);
    }

    /// <summary>
    /// Creates a new load transaction record.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> Create([FromBody] LoadCons item)
    {
        using var connection = _dbConnectionFactory.CreateConnection();

        // The named lock is held until the insert is done, so concurrent creates read the lowest key one at a time.
        if (connection.State != System.Data.ConnectionState.Open) connection.Open();
        // Dapper closes a connection after each call only if it opened it, so the explicit Open
        // above keeps one session alive. MySQL named locks belong to a session, so this keeps the
        // lock held across the MIN read and the insert, waiting up to 30 seconds.
        await connection.ExecuteAsync("SELECT GET_LOCK('loadcons_loadconno', 30)");
        try
        {
            if (item.LOADCONNO == 0)
            {
                // Generate a negative surrogate key below the current lowest LOADCONNO.
                string maxSql = "SELECT MIN(LOADCONNO) FROM loadcons";
                int minId = await connection.ExecuteScalarAsync<int>(maxSql);
                // Keys are generated downward: a lowest key of 5 gives -1, and a lowest key of -3
                // gives -4. A nonzero LOADCONNO from the body is inserted as given.
                item.LOADCONNO = Math.Min(minId, 0) - 1;
            }

            // Auto-provision missing external subcontractor truck for legacy Logistics POST compatibility
            await VehicleProvisioningHelper.EnsureSubcontractorVehicleExistsAsync(connection,
                item.REGNO, item.FLEETNO, item.SUBCODE);

            // CANCEL, BATCHIMPORT and INVVAT are forced to 'N', and CANCELBY and CANCELREASON to
            // empty strings, whatever the body contains.
            string sql = @"
                INSERT INTO loadcons (LOADCONNO, CONTRACTNO, ALLOCATED, LOADED, OFFLOADED, RECEIVED, LOADEDDATE, OFFLOADEDDATE, REGNO, CONTROLLER, FLEETNO, CINVTONS, CINVRATE, CINVSUBT, CINVTOTAL, DRIVER, TRAILERA, TRAILERB, SUBCODE, COMPLETED, CANCEL, BATCHIMPORT, INVVAT, CORDERNO, CANCELBY, CANCELREASON)
                VALUES (@LOADCONNO, @CONTRACTNO, @ALLOCATED, @LOADED, @OFFLOADED, @RECEIVED, @LOADEDDATE, @OFFLOADEDDATE, @REGNO, @CONTROLLER, @FLEETNO, @CINVTONS, @CINVRATE, @CINVSUBT, @CINVTOTAL, @DRIVER, @TRAILERA, @TRAILERB, @SUBCODE, @COMPLETED, 'N', 'N', 'N', @CORDERNO, '', '');";

            await connection.ExecuteAsync(sql, item);
        }
        finally
        {
            // Runs even if provisioning or the insert throws, so the lock is not left held by this
            // session.
            await connection.ExecuteAsync("SELECT RELEASE_LOCK('loadcons_loadconno')");
        }
        
        // Audited only after the lock is released and the insert has succeeded; a failed insert
        // throws before reaching this line.
        await _auditService.LogAsync("Load", item.LOADCONNO.ToString(), "CREATE", HttpContext, 
            postChangeValues: item, details: $"Created load #{item.LOADCONNO} for vehicle {(item.FLEETNO ?? item.REGNO)}");

        // Auto-trigger intercompany dispatch if the load has a contract number but no order number (CORDERNO)
        if (item.CONTRACTNO > 0 && string.IsNullOrWhiteSpace(item.CORDERNO))
        {
            try
            {
                // Missing dates default to today and missing text fields to empty strings before
                // the request is sent.
                await _intercompanyLoadService.CreateClientLoadAsync(item.LOADCONNO, item.CONTRACTNO, new CaptureLoadRequest
                {
                    ContractNo = item.CONTRACTNO,
                    LoadedDate = item.LOADEDDATE ?? DateTime.Today,
                    OffloadedDate = item.OFFLOADEDDATE ?? DateTime.Today,
                    RegNo = item.REGNO ?? string.Empty,
                    FleetNo = item.FLEETNO ?? string.Empty,
                    Driver = item.DRIVER ?? string.Empty,
                    TrailerA = item.TRAILERA ?? string.Empty,
                    TrailerB = item.TRAILERB ?? string.Empty,
                    Controller = item.CONTROLLER ?? string.Empty,
                    CorderNo = item.CORDERNO ?? string.Empty,
                    CinvTons = item.CINVTONS,
                    CinvRate = item.CINVRATE,
                    CinvSubt = item.CINVSUBT,
                    CinvTotal = item.CINVTOTAL
                });
            }
            catch (Exception ex)
            {
                // A dispatch failure is only logged; the load stays created and the response is
                // still 201.
                _logger.LogWarning(ex, "Failed to auto-dispatch load #{LoadConNo} to client system via Create endpoint", item.LOADCONNO);
            }
        }

        // The Location header points at GetById with the stored key, including a generated
        // negative one.
        return CreatedAtAction(nameof(GetById), new { id = item.LOADCONNO }, item);
    }

    /// <summary>
    /// Soft-deletes a load transaction by setting CANCEL = 'Y' and capturing CANCELBY/CANCELREASON.
    /// </summary>
    [HttpDelete("{id}")]
    public async Task<IActionResult> Delete(int id, [FromQuery] string? reason = null)
    {
        using var connection = _dbConnectionFactory.CreateConnection();

        var existing = await connection.QueryFirstOrDefaultAsync<LoadCons>(
            "SELECT * FROM loadcons WHERE LOADCONNO = @Id AND CANCEL != 'Y'",
            new { Id = id });
        if (existing == null)
            return NotFound(new { message = "Logistics load transaction not found" });

        // The acting user comes from the authenticated identity first, then the X-User header,
        // then the literal "System".
        string cancelBy = User?.Identity?.Name ?? Request.Headers["X-User"].FirstOrDefault() ?? "System";

        // With no reason, the row stores "Cancelled" while the audit text below says "None".
        await connection.ExecuteAsync(
            "UPDATE loadcons SET CANCEL = 'Y', CANCELBY = @By, CANCELREASON = @Reason WHERE LOADCONNO = @Id",
            new { By = cancelBy, Reason = reason ?? "Cancelled", Id = id });

        // The row read before the update is logged as the pre-change state, so the audit keeps the
        // values as they were before cancellation.
        await _auditService.LogAsync("Load", id.ToString(), "CANCEL", HttpContext,
            preChangeValues: existing, details: $"Load {id} cancelled by {cancelBy}. Reason: {reason ?? "None"}");

        // Clean up uploaded document if any
        _loadDocStorage.Delete(id);

        return NoContent();
    }
}
