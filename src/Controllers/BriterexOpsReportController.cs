/*
 * Serves a reporting API controller that can be reached under four route prefixes; its shown
 * action returns the option lists a report filter form needs. GetLookups opens one database
 * connection per call and runs three Dapper queries in turn, for operation names, clients and
 * trucks. It returns all three together as one JSON object, or a 500 carrying the error message.
 * ResolveDateRange turns a filter request into an inclusive range of days, and ClassifyOperation
 * maps raw vehicle-group, client and site text onto an operation type and name. Neither helper
 * keeps state; the only shared field is the connection factory.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Controllers;


[ApiController]
[Route("api/[controller]")]
[Route("api/briterex-ops-report")]
[Route("api/operational-slot-report")]
[Route("api/ops-slot-report")]
public partial class BriterexOpsReportController : ControllerBase
{
    /// <summary>
    /// Holds only the factory; each action creates and disposes its own connection instead of
    /// sharing one across requests.
    /// </summary>
    private readonly DbConnectionFactory _dbConnectionFactory;

    public BriterexOpsReportController(DbConnectionFactory dbConnectionFactory)
    {
        _dbConnectionFactory = dbConnectionFactory;
    }

    /// <summary>
    /// An explicit range is used only when both ends are given; if just one end is set, both are
    /// ignored and the month path runs. A missing year or month defaults to today's, so an empty
    /// request covers the whole current month, and a month outside 1 to 12 makes DaysInMonth throw.
    /// </summary>
    private (DateTime StartDate, DateTime EndDate) ResolveDateRange(OpsReportFilterRequest req)
    {
        if (req.StartDate.HasValue && req.EndDate.HasValue)
        {
            // Dropping the time part keeps the range on whole days, so an end at 14:30 becomes
            // midnight of that day.
            return (req.StartDate.Value.Date, req.EndDate.Value.Date);
        }

        int year = req.Year ?? DateTime.Today.Year;
        int month = req.Month ?? DateTime.Today.Month;
        // February of a leap year gives 29, so the range ends on the 29th.
        int daysInMonth = DateTime.DaysInMonth(year, month);
        return (new DateTime(year, month, 1), new DateTime(year, month, daysInMonth));
    }

    /// <summary>
    /// Checks run in a fixed order and the first match returns, so the order of checks sets the
    /// precedence. Each input is trimmed and upper-cased first, so matches ignore case and
    /// surrounding spaces, and null behaves like empty.
    /// </summary>
    private static (string OperationType, string OperationName) ClassifyOperation(
        string? vehGroupDesc, string? debName, string? debCode, string? sites, string? siteDesc = null)
    {
        string normalizedVeh = (vehGroupDesc ?? string.Empty).ToUpperInvariant().Trim();
        string normalizedDeb = (debName ?? string.Empty).ToUpperInvariant().Trim();
        string normalizedCode = (debCode ?? string.Empty).ToUpperInvariant().Trim();
        string normalizedSites = (sites ?? string.Empty).ToUpperInvariant().Trim();
        string normalizedSiteDesc = (siteDesc ?? string.Empty).ToUpperInvariant().Trim();

        // Specific requested consolidation
        if (normalizedVeh.Contains("POWERVILLE") ||
            normalizedSiteDesc.Contains("POWERVILLE") ||
            normalizedDeb.Contains("POWERVILLE") ||
            normalizedDeb.Contains("LIME DISTRIBUTORS"))
        {
            return ("IDWALA", "POWERVILLE");
        }

        // Specific requested consolidation
        if (normalizedVeh.Contains("DANIELSKUIL") ||
            normalizedSiteDesc.Contains("DANIELSKUIL") ||
            normalizedDeb.Contains("DANIELSKUIL") ||
            normalizedDeb.Contains("DKUIL") ||
            normalizedCode == "C-IDW002")
        {
            // Code C-IDW002 is caught here, before the generic C-IDW prefix test below, so it
            // reports as DANIELSKUIL rather than IDWALA; C-IDW003 is claimed by BENONI in the same
            // way.
            return ("IDWALA", "DANIELSKUIL");
        }

        // Specific requested consolidation
        if (normalizedVeh.Contains("MOL") ||
            normalizedSiteDesc.Contains("MOL") ||
            normalizedDeb.Contains("MILK OF LIME") ||
            normalizedDeb.Contains("MOL"))
        {
            // Contains matches substrings, so any vehicle group, site or client text holding the
            // letters MOL lands here.
            return ("IDWALA", "MILK OF LIME");
        }

        // Specific requested consolidation
        if (normalizedDeb.Contains("BENONI") || normalizedCode == "C-IDW003")
        {
            return ("IDWALA", "BENONI");
        }

        // Reached only after the four named Idwala operations fail to match; for example, code
        // C-IDW005 gives IDWALA, or IDWALA (N-FLEET) when the vehicle group also mentions N-FLEET.
        bool isIdwala = normalizedVeh.Contains("IDWALA") || 
                        normalizedSiteDesc.Contains("IDWALA") || 
                        normalizedDeb.Contains("IDWALA") || 
                        normalizedCode.StartsWith("C-IDW") || 
                        normalizedCode.StartsWith("IDW");

        if (isIdwala)
        {
            if (normalizedVeh.Contains("N-FLEET"))
            {
                return ("IDWALA", "IDWALA (N-FLEET)");
            }
            return ("IDWALA", "IDWALA");
        }

        // Priority 1: Use the explicit Veh Group if it exists and is not generic "N-FLEET"
        if (!string.IsNullOrWhiteSpace(normalizedVeh) && normalizedVeh != "N-FLEET" && normalizedVeh != "N - FLEET")
        {
            // Generic N-FLEET groups fall through so that the site or client can name the
            // operation; for example, group N-FLEET with client Sasol Secunda and no site gives
            // OTHER and SASOL.
            return ("OTHER", normalizedVeh);
        }

        // Priority 2: Use Site Description (the explicit destination site name)
        if (!string.IsNullOrWhiteSpace(normalizedSiteDesc))
        {
            return ("OTHER", normalizedSiteDesc);
        }

        // Priority 3: Specific client/customer patterns
        if (normalizedDeb.Contains("BOTSWANA ASH") || normalizedCode.StartsWith("C-BOT") || normalizedDeb.Contains("BOTASH"))
        {
            return ("OTHER", "BOTASH");
        }

        if (normalizedDeb.Contains("SASOL") || normalizedCode.StartsWith("C-SAS"))
        {
            return ("OTHER", "SASOL");
        }

        if (normalizedDeb.Contains("INTECHEM") || normalizedCode.StartsWith("C-INT"))
        {
            return ("OTHER", "INTECHEM");
        }

        if (normalizedDeb.Contains("KWIKBULK") || normalizedCode.StartsWith("C-KWI") || normalizedDeb.Contains("KWIK"))
        {
            return ("OTHER", "KWIK");
        }

        if (normalizedDeb.Contains("CHC GLOBAL") || normalizedCode.StartsWith("C-CHC") || normalizedDeb.Contains("CHC"))
        {
            return ("OTHER", "CHC");
        }

        if (normalizedDeb.Contains("DALISU") || normalizedCode.StartsWith("C-DAL"))
        {
            return ("OTHER", "DALISU");
        }

        if (normalizedDeb.Contains("CURNS") || normalizedCode.StartsWith("C-CUR"))
        {
            return ("OTHER", "CURNS");
        }

        if (normalizedDeb.Contains("SCM") || normalizedCode.StartsWith("C-SCM"))
        {
            return ("OTHER", "SCM");
        }

        if (normalizedDeb.Contains("TATA") || normalizedCode.StartsWith("C-TAT"))
        {
            return ("OTHER", "TATA");
        }

        if (normalizedDeb.Contains("ANDANI") || normalizedCode.StartsWith("C-AND"))
        {
            return ("OTHER", "ANDANI");
        }

        if (normalizedDeb.Contains("NATIONAL SAND") || normalizedCode.StartsWith("C-NAT") || normalizedDeb.Contains("NSSH"))
        {
            return ("OTHER", "NSSH");
        }

        if (normalizedDeb.Contains("UBUNTU"))
        {
            return ("OTHER", "UBUNTU");
        }

        if (normalizedDeb.Contains("ULULA"))
        {
            return ("OTHER", "ULULA");
        }

        if (normalizedDeb.Contains("KP LIME"))
        {
            return ("OTHER", "KP LIME");
        }

        if (normalizedDeb.Contains("PPC"))
        {
            return ("OTHER", "PPC");
        }

        if (normalizedDeb.Contains("BROCHEM"))
        {
            return ("OTHER", "BROCHEM");
        }

        if (normalizedVeh.Contains("TIPPER"))
        {
            return ("OTHER", "TIPPER");
        }

        // Reached only when the normalized group is blank or exactly N-FLEET or N - FLEET and the
        // site is blank. The group therefore wins here only in the N-FLEET case, so group N-FLEET
        // with an unknown client returns N-FLEET. With all three inputs blank the name is OTHER
        // ADHOC.
        string fallbackName = !string.IsNullOrWhiteSpace(vehGroupDesc)
            ? vehGroupDesc!
            : (!string.IsNullOrWhiteSpace(siteDesc)
                ? siteDesc!
                : (!string.IsNullOrWhiteSpace(debName) ? debName! : "OTHER ADHOC"));

        // The fallback picks from the raw inputs, so it is upper-cased and trimmed again here to
        // match the normalized names.
        return ("OTHER", fallbackName.ToUpperInvariant().Trim());
    }

    [HttpGet("lookups")]
    public async Task<IActionResult> GetLookups()
    {
        using var connection = _dbConnectionFactory.CreateConnection();
        try
        {
            // Opening inside the try means a failed connection is also reported as a 500.
            connection.Open();

            // 1. Fetch distinct operations from vehgroups descriptions and sites descriptions
            var operationsQuery = @"
                    SELECT DISTINCT TRIM(DESCRIPTION) AS Description
                    FROM (
                        SELECT DESCRIPTION FROM vehgroups WHERE DESCRIPTION IS NOT NULL AND TRIM(DESCRIPTION) <> ''
                        UNION
                        SELECT DESCRIPTION FROM sites WHERE DESCRIPTION IS NOT NULL AND TRIM(DESCRIPTION) <> ''
                    ) ops
                    ORDER BY Description ASC";
            var operations = (await connection.QueryAsync<string>(operationsQuery)).ToList();

            // 2. Fetch distinct clients
            var clientsQuery = @"
                    SELECT DEB_CODE AS DebCode, DEB_NAME AS DebName 
                    FROM clients 
                    WHERE DEB_NAME IS NOT NULL AND DEB_NAME <> ''
                    ORDER BY DEB_NAME ASC";
            // Rows come back as dynamic objects, so the JSON field names follow the aliases
            // DebCode and DebName.
            var clients = (await connection.QueryAsync<dynamic>(clientsQuery)).ToList();

            // 3. Fetch truck inventory
            var trucksQuery = @"
                    SELECT DISTINCT 
                        COALESCE(NULLIF(FLEETNO, ''), REGISTRATIONO) AS FleetNo,
                        REGISTRATIONO AS RegNo
                    FROM truckinfo
                    WHERE REGISTRATIONO IS NOT NULL AND REGISTRATIONO <> ''
                    ORDER BY FleetNo ASC";
            var trucks = (await connection.QueryAsync<dynamic>(trucksQuery)).ToList();

            // The lists keep their query order, and a failure in any one query discards all three.
            return Ok(new
            {
                operations,
                clients,
                trucks
            });
        }
        catch (Exception ex)
        {
            // The exception message is passed back to the caller in the detail field.
            return StatusCode(500, new { message = "Failed to fetch lookups", detail = ex.Message });
        }
    }
}
