/*
 * Serves asset-register reference data and the product links of each trailer as a JSON Web API,
 * running SQL through Dapper. Each action gets its own connection from the injected factory and
 * disposes it when the action ends. Registration numbers from the route are trimmed and
 * uppercased, then compared with UPPER(TRIM(...)) of the stored column, so differences in case and
 * padding still match. The product save replaces a trailer's whole commodity set inside one
 * transaction. GetLookups runs many reference queries one after another on a single connection and
 * returns them as one object.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Dapper;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers;

[ApiController]
[Route("api/[controller]")]
public partial class AssetRegisterController : ControllerBase
{
    /// <summary>
    /// Creates a new connection for each request. No connection is kept between calls.
    /// </summary>
    private readonly DbConnectionFactory _dbConnectionFactory;
    private readonly IAuditService _auditService;

    public AssetRegisterController(DbConnectionFactory dbConnectionFactory, IAuditService auditService)
    {
        _dbConnectionFactory = dbConnectionFactory;
        _auditService = auditService;
    }

    // --- COMMODITIES ---
    [HttpGet("commodities")]
    public async Task<IActionResult> GetCommodities()
    {
        // Dapper opens a closed connection for the query and closes it again. The using statement
        // disposes it when the method returns.
        using var connection = _dbConnectionFactory.CreateConnection();

        // COALESCE turns missing density, store and item code into 0 or an empty string, so every
        // row has a value in each field. Rows are sorted by name.
        var sql = @"
                SELECT 
                    NO as Code, 
                    NAME as Description, 
                    COALESCE(DENSITY, 0) as Density, 
                    COALESCE(STORE, 0) as Store, 
                    COALESCE(ITEMCODE, '') as ItemCode 
                FROM commodities 
                ORDER BY NAME ASC";

        // Dynamic rows are serialized with the aliased column names as their keys.
        var data = await connection.QueryAsync<dynamic>(sql);
        return Ok(data);
    }

    // --- TRAILER COMPARTMENTS ---
    [HttpGet("trailers/{regNo}/compartments")]
    public async Task<IActionResult> GetTrailerCompartments(string regNo)
    {
        // An empty or whitespace-only registration gets a 400 before any database call.
        if (string.IsNullOrWhiteSpace(regNo)) return BadRequest(new { message = "Registration number is required." });
        // Normalizes the input, for example " abc123 " becomes "ABC123". It is matched against the
        // stored value after that value is also trimmed and uppercased.
        var cleanReg = regNo.Trim().ToUpper();

        using var connection = _dbConnectionFactory.CreateConnection();

        // Fetch header max compartments qty
        var compQty = await connection.ExecuteScalarAsync<int?>("SELECT COMPQTY FROM trailerainfo WHERE UPPER(TRIM(REGISTRATIONNO)) = @RegNo", new { RegNo = cleanReg });

        // Fetch compartments
        var compSql = @"
                SELECT 
                    TRIM(REGISTRATIONNO) as RegistrationNo,
                    COMPARTMENT as Compartment,
                    COALESCE(COMPWEIGHT, 0) as CompWeight,
                    COALESCE(COMPVOL, 0) as CompVol
                FROM traileracomp
                WHERE UPPER(TRIM(REGISTRATIONNO)) = @RegNo
                ORDER BY COMPARTMENT ASC";

        // Materialized to a list so the row count can serve as the fallback quantity.
        var comps = (await connection.QueryAsync<dynamic>(compSql, new { RegNo = cleanReg })).ToList();

        // Dynamically fallback to actual distinct row count if header count is empty
        int finalQty = (compQty != null && compQty > 0) ? compQty.Value : comps.Count;

        // CompQty takes the header's COMPQTY only when it is set and positive. If the header has 6
        // and there are 4 compartment rows, it is 6. If the header is null or 0 and there are 3
        // rows, it is 3. If no header row exists, ExecuteScalar gives null and the row count is
        // used.
        return Ok(new
        {
            RegistrationNo = cleanReg,
            CompQty = finalQty,
            Compartments = comps
        });
    }

    // --- TRAILER PRODUCTS ---
    [HttpGet("trailers/{regNo}/products")]
    public async Task<IActionResult> GetTrailerProducts(string regNo)
    {
        // Same validation and normalization as the compartments endpoint.
        if (string.IsNullOrWhiteSpace(regNo)) return BadRequest(new { message = "Registration number is required." });
        var cleanReg = regNo.Trim().ToUpper();

        using var connection = _dbConnectionFactory.CreateConnection();

        // The LEFT JOIN keeps links whose commodity row does not exist. Their name falls back to
        // "Commodity #" plus the code, for example "Commodity #17", and density and store become
        // 0.
        var sql = @"
                SELECT 
                    TRIM(tp.REGISTRATIONNO) as RegistrationNo,
                    tp.COMMODITYCODE as CommodityCode,
                    COALESCE(c.NAME, CONCAT('Commodity #', tp.COMMODITYCODE)) as CommodityName,
                    COALESCE(c.DENSITY, 0) as Density,
                    COALESCE(c.STORE, 0) as Store,
                    COALESCE(c.ITEMCODE, '') as ItemCode
                FROM traileraproducts tp
                LEFT JOIN commodities c ON tp.COMMODITYCODE = c.NO
                WHERE UPPER(TRIM(tp.REGISTRATIONNO)) = @RegNo
                ORDER BY c.NAME ASC";

        var products = (await connection.QueryAsync<dynamic>(sql, new { RegNo = cleanReg })).ToList();
        return Ok(new { RegistrationNo = cleanReg, Products = products });
    }

    /// <summary>
    /// Replaces the full set of commodities linked to a trailer. It does not merge with the
    /// existing set.
    /// </summary>
    [HttpPut("trailers/{regNo}/products")]
    public async Task<IActionResult> SaveTrailerProducts(string regNo, [FromBody] TrailerProductsSaveDto dto)
    {
        if (string.IsNullOrWhiteSpace(regNo)) return BadRequest(new { message = "Registration number is required." });
        var cleanReg = regNo.Trim().ToUpper();

        using var connection = _dbConnectionFactory.CreateConnection();
        // BeginTransaction needs an open connection, so it is opened here rather than left for
        // Dapper to open.
        connection.Open();
        using var tx = connection.BeginTransaction();

        // Delete and inserts share the transaction, so a failure at any step leaves the previous
        // product set in place.
        try
        {
            // 1. Delete existing products
            await connection.ExecuteAsync("DELETE FROM traileraproducts WHERE UPPER(TRIM(REGISTRATIONNO)) = @RegNo", new { RegNo = cleanReg }, tx);

            // 2. Build unique commodity codes to insert
            var uniqueCommodityCodes = new System.Collections.Generic.HashSet<int>();
            // Both input lists are optional and are merged. Codes of zero or below are dropped,
            // and the HashSet removes duplicates. For example, CommodityCodes [3, 0, 5] and
            // Products with codes [5, 7] give {3, 5, 7}, so three rows are inserted. If both lists
            // are missing or empty, the trailer is left with no products.
            if (dto.CommodityCodes != null)
            {
                foreach (var code in dto.CommodityCodes.Where(c => c > 0)) uniqueCommodityCodes.Add(code);
            }
            if (dto.Products != null)
            {
                foreach (var prod in dto.Products.Where(p => p.CommodityCode > 0)) uniqueCommodityCodes.Add(prod.CommodityCode);
            }

            foreach (var code in uniqueCommodityCodes)
            {
                // Stores the normalized uppercase registration, not the caller's original
                // spelling.
                var sql = "INSERT INTO traileraproducts (REGISTRATIONNO, COMMODITYCODE) VALUES (@RegNo, @CommodityCode)";
                await connection.ExecuteAsync(sql, new { RegNo = cleanReg, CommodityCode = code }, tx);
            }

            // Commits only after every insert has succeeded.
            tx.Commit();
            return Ok(new { success = true, message = "Trailer products updated successfully." });
        }
        catch (Exception ex)
        {
            // Rolling back restores the rows deleted in step 1. The 500 response carries the
            // exception message.
            tx.Rollback();
            return StatusCode(500, new { message = "Failed to save trailer products: " + ex.Message });
        }
    }

    /// <summary>
    /// Gathers the reference lists a client needs in one response, each query run in sequence on
    /// the same connection.
    /// </summary>
    [HttpGet("lookups")]
    public async Task<IActionResult> GetLookups()
    {
        using var connection = _dbConnectionFactory.CreateConnection();

        // A null SUSPENDED is treated as 'N', so only rows explicitly marked 'Y' are excluded.
        // Groups, categories and cost groups use the same rule.
        var sitesSql = "SELECT CODE as Code, DESCRIPTION as Description FROM sites WHERE COALESCE(SUSPENDED, 'N') != 'Y' ORDER BY DESCRIPTION ASC";
        var sites = await connection.QueryAsync<SimpleLookupDto>(sitesSql);

        // Rows with a null or blank number are skipped. A blank name falls back to the trimmed
        // number, so Description is never empty.
        var companiesSql = @"
                SELECT 
                    TRIM(s.CRNUMBER) as Code,
                    COALESCE(NULLIF(TRIM(s.CRNAME), ''), TRIM(s.CRNUMBER)) as Description,
                    COALESCE(s.CRE_REG_NO, '') as RegistrationNo
                FROM subgeneralinfo s
                WHERE s.CRNUMBER IS NOT NULL AND TRIM(s.CRNUMBER) != ''
                ORDER BY Description ASC";
        var companies = await connection.QueryAsync<CompanyLookupDto>(companiesSql);

        // Controllers are excluded by a name starting with "SUSPENDED" rather than by a flag. A
        // null name counts as empty and is kept.
        var controllersSql = @"
                SELECT 
                    TRIM(SLNCODE) as Code,
                    TRIM(SLNNAME) as Description
                FROM workemail
                WHERE SLNCODE IS NOT NULL AND TRIM(SLNCODE) != ''
                  AND COALESCE(SLNNAME, '') NOT LIKE 'SUSPENDED%'
                ORDER BY SLNNAME ASC";
        var controllers = await connection.QueryAsync<TextLookupDto>(controllersSql);

        var groupsSql = "SELECT CODE as Code, DESCRIPTION as Description FROM vehgroups WHERE COALESCE(SUSPENDED, 'N') != 'Y' ORDER BY DESCRIPTION ASC";
        var groups = await connection.QueryAsync<SimpleLookupDto>(groupsSql);

        var categoriesSql = "SELECT CODE as Code, DESCRIPTION as Description FROM vehcategories WHERE COALESCE(SUSPENDED, 'N') != 'Y' ORDER BY DESCRIPTION ASC";
        var categories = await connection.QueryAsync<SimpleLookupDto>(categoriesSql);

        var costGroupsSql = "SELECT CODE as Code, DESCRIPTION as Description FROM costgroups WHERE COALESCE(SUSPENDED, 'N') != 'Y' ORDER BY DESCRIPTION ASC";
        var costGroups = await connection.QueryAsync<SimpleLookupDto>(costGroupsSql);

        var makesSql = "SELECT id as Id, name as Name FROM asset_makes WHERE COALESCE(suspended, 'N') != 'Y' ORDER BY name ASC";
        var makes = await connection.QueryAsync<dynamic>(makesSql);

        // Each model carries MakeId so the client can filter models by the chosen make.
        var modelsSql = "SELECT id as Id, make_id as MakeId, name as Name FROM asset_models WHERE COALESCE(suspended, 'N') != 'Y' ORDER BY name ASC";
        var models = await connection.QueryAsync<dynamic>(modelsSql);

        var fuelTypesSql = "SELECT fueltype as Code, fueltypename as Description FROM fueltypes ORDER BY fueltype ASC";
        var fuelTypes = await connection.QueryAsync<SimpleLookupDto>(fuelTypesSql);

        var finHousesSql = "SELECT autono as Code, description as Description FROM finhouse ORDER BY description ASC";
        var finHouses = await connection.QueryAsync<SimpleLookupDto>(finHousesSql);

        var permitTypesSql = "SELECT CODE as Code, DESCRIPTION as Description FROM permittypes ORDER BY DESCRIPTION ASC";
        var permitTypes = await connection.QueryAsync<SimpleLookupDto>(permitTypesSql);

        // For each active trailer, the assigned truck is looked up first in truckinfo, where the
        // trailer appears as TRAILERA or TRAILERB. If none is found, the trucktrailers link table
        // is used, and if that also fails the value is an empty string. LIMIT 1 picks a single
        // truck when several match. Position is 'A' when the trailer matched TRAILERA and 'B'
        // otherwise. It comes only from truckinfo, so a trailer linked only through trucktrailers
        // gets a truck but an empty position. TrailerPos defaults to 1 when null.
        var trailersSql = @"
                SELECT 
                    TRIM(tr.REGISTRATIONNO) as RegistrationNo,
                    TRIM(tr.FLEETNO) as FleetNo,
                    COALESCE(tr.MAKE, '') as Make,
                    COALESCE(tr.model, '') as Model,
                    COALESCE(tr.TAREWEIGHT, 0) as TareWeight,
                    COALESCE(tr.TRAILERPOS, 1) as TrailerPos,
                    COALESCE(tr.COMPANY, '') as CompanyCode,
                    COALESCE((
                        SELECT TRIM(t.REGISTRATIONO) 
                        FROM truckinfo t 
                        WHERE (UPPER(TRIM(t.TRAILERA)) = UPPER(TRIM(tr.REGISTRATIONNO)) 
                            OR UPPER(TRIM(t.TRAILERB)) = UPPER(TRIM(tr.REGISTRATIONNO)))
                        LIMIT 1
                    ), (
                        SELECT TRIM(tt.TRUCKREGNO) 
                        FROM trucktrailers tt 
                        WHERE UPPER(TRIM(tt.TRAILERREGNO)) = UPPER(TRIM(tr.REGISTRATIONNO))
                        LIMIT 1
                    ), '') as AssignedTruckReg,
                    COALESCE((
                        SELECT TRIM(t.FLEETNO) 
                        FROM truckinfo t 
                        WHERE (UPPER(TRIM(t.TRAILERA)) = UPPER(TRIM(tr.REGISTRATIONNO)) 
                            OR UPPER(TRIM(t.TRAILERB)) = UPPER(TRIM(tr.REGISTRATIONNO)))
                        LIMIT 1
                    ), (
                        SELECT TRIM(t2.FLEETNO) 
                        FROM trucktrailers tt 
                        JOIN truckinfo t2 ON UPPER(TRIM(t2.REGISTRATIONO)) = UPPER(TRIM(tt.TRUCKREGNO))
                        WHERE UPPER(TRIM(tt.TRAILERREGNO)) = UPPER(TRIM(tr.REGISTRATIONNO))
                        LIMIT 1
                    ), '') as AssignedTruckFleet,
                    COALESCE((
                        SELECT CASE 
                            WHEN UPPER(TRIM(t.TRAILERA)) = UPPER(TRIM(tr.REGISTRATIONNO)) THEN 'A' 
                            ELSE 'B' 
                        END
                        FROM truckinfo t 
                        WHERE (UPPER(TRIM(t.TRAILERA)) = UPPER(TRIM(tr.REGISTRATIONNO)) 
                            OR UPPER(TRIM(t.TRAILERB)) = UPPER(TRIM(tr.REGISTRATIONNO)))
                        LIMIT 1
                    ), '') as AssignedPosition
                FROM trailerainfo tr
                WHERE COALESCE(tr.SUSPENDED, 'N') != 'Y' AND tr.REGISTRATIONNO IS NOT NULL AND tr.REGISTRATIONNO != ''
                ORDER BY tr.FLEETNO ASC, tr.REGISTRATIONNO ASC";
        var trailers = await connection.QueryAsync<TrailerLookupDto>(trailersSql);

        var glAccountsSql = "SELECT GLCODE as GlCode, GLDESCRIPTION as GlDescription FROM glaccounts WHERE COALESCE(SUSPENDED, 'N') != 'Y' ORDER BY GLCODE ASC";
        // Materialized to a list before the next query runs on the same connection.
        var glAccounts = (await connection.QueryAsync<dynamic>(glAccountsSql)).ToList();

        // Reads one settings row. QueryFirstOrDefault gives null when companyinfo has no rows, so
        // FinSettings is then null in the response.
        var finSettingsSql = "SELECT USEFINLINKSYSTEM as UseFinLinkSystem, FINLINKSYSTEM as FinLinkSystem, FIN1NAME as Fin1Name, FIN2NAME as Fin2Name, FINLINKSYSTEMCOUNT as FinLinkSystemCount, getsageonlinebalance as GetSageOnlineBalance FROM companyinfo LIMIT 1";
        var finSettings = await connection.QueryFirstOrDefaultAsync<dynamic>(finSettingsSql);

        // The same commodity query as GetCommodities, included so one lookup call covers it.
        var commoditiesSql = "SELECT NO as Code, NAME as Description, COALESCE(DENSITY, 0) as Density, COALESCE(STORE, 0) as Store, COALESCE(ITEMCODE, '') as ItemCode FROM commodities ORDER BY NAME ASC";
        var commodities = (await connection.QueryAsync<dynamic>(commoditiesSql)).ToList();

        // Property names here become the keys of the JSON response object.
        return Ok(new
        {
            Sites = sites,
            Companies = companies,
            Controllers = controllers,
            Groups = groups,
            Categories = categories,
            CostGroups = costGroups,
            Makes = makes,
            Models = models,
            FuelTypes = fuelTypes,
            FinHouses = finHouses,
            PermitTypes = permitTypes,
            Trailers = trailers,
            GlAccounts = glAccounts,
            FinSettings = finSettings,
            Commodities = commodities
        });
    }
}
