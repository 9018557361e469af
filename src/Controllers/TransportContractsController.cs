/*
 * Serves transport contract API endpoints, and each action opens its own database connection from
 * the connection factory. A private helper reads every commodities row as a dynamic dictionary and
 * matches column names case-insensitively against candidate lists to get a number and a name. When
 * that yields no commodities, the helper falls back to distinct line names from
 * transport_contract_lines. Two diagnostic GET endpoints return raw sample rows as key/value
 * dictionaries and turn errors into JSON error objects. The intercompany endpoint checks the
 * customer's type before handing the contract lookup to the intercompany load service.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    public partial class TransportContractsController : ControllerBase
    {
        /// <summary>
        /// Each action asks this factory for a fresh connection and disposes it before returning,
        /// so no connection is held on the controller between requests.
        /// </summary>
        private readonly DbConnectionFactory _dbConnectionFactory;
        private readonly IAuditService _auditService;
        /// <summary>
        /// Supplies the contract data for customers that pass the type check in
        /// GetIntercompanyContracts.
        /// </summary>
        private readonly IIntercompanyLoadService _intercompanyLoadService;

        public TransportContractsController(DbConnectionFactory dbConnectionFactory, IAuditService auditService, IIntercompanyLoadService intercompanyLoadService)
        {
            _dbConnectionFactory = dbConnectionFactory;
            _auditService = auditService;
            _intercompanyLoadService = intercompanyLoadService;
        }

        /// <summary>
        /// Inspects the columns of each commodity row against candidate names to build the commodity lookup list.
        /// </summary>
        private static async Task<List<CommodityLookupDto>> FetchCommoditiesDynamicAsync(System.Data.IDbConnection connection, System.Data.IDbTransaction? transaction = null)
        {
            // Filled by the dictionary scan or, if that leaves it empty, by the fallback query; an
            // empty list is returned when both produce nothing.
            var commodities = new List<CommodityLookupDto>();

            // Any exception in the scan, including a missing commodities table, is logged and
            // swallowed so the fallback below still runs.
            try
            {
                // 1. Try reading directly from 'commodities' table independent of column-case or names
                var rawRows = (await connection.QueryAsync("SELECT * FROM commodities;", transaction: transaction)).ToList();
                if (rawRows.Any())
                {
                    // Dump keys to log console diagnostic schema
                    var firstRow = (IDictionary<string, object>)rawRows.First();
                    // Column names are logged from the first row only, read from the keys of
                    // Dapper's dynamic row.
                    Console.WriteLine($"[TransportContractsController] commodities table columns: {string.Join(", ", firstRow.Keys)}");

                    // Candidates are tried in array order, so a row with both NO and ID takes a
                    // positive NO. A column counts only if its value parses as an int greater than
                    // zero, otherwise numVal stays 0.
                    var numCandidates = new[] { "NO", "COMMODITIESNO", "COMMODITYNO", "ID", "AUTONO" };
                    // The first candidate column with a non-blank trimmed value supplies the name;
                    // for example, a blank NAME and 'Diesel' in DESCRIPTION gives 'Diesel'.
                    var nameCandidates = new[] { "NAME", "COMMODITY", "COMMODITYNAME", "COMM_NAME", "COMMODITY_NAME", "DESCRIPTION", "DESCR" };

                    foreach (var row in rawRows)
                    {
                        var rDict = (IDictionary<string, object>)row;
                        
                        // Try finding 'No'
                        int numVal = 0;
                        foreach (var nk in numCandidates)
                        {
                            // FirstOrDefault picks the first key equal to the candidate ignoring
                            // case, so a column named 'No' or 'no' matches NO.
                            var key = rDict.Keys.FirstOrDefault(k => k.Equals(nk, StringComparison.OrdinalIgnoreCase));
                            if (key != null && rDict[key] != null && int.TryParse(rDict[key].ToString(), out int parsed) && parsed > 0)
                            {
                                numVal = parsed;
                                break;
                            }
                        }

                        // Try finding 'Name'
                        string nameVal = string.Empty;
                        foreach (var nk in nameCandidates)
                        {
                            var key = rDict.Keys.FirstOrDefault(k => k.Equals(nk, StringComparison.OrdinalIgnoreCase));
                            if (key != null && rDict[key] != null)
                            {
                                var val = rDict[key].ToString()?.Trim() ?? string.Empty;
                                if (!string.IsNullOrWhiteSpace(val))
                                {
                                    nameVal = val;
                                    break;
                                }
                            }
                        }

                        // Extract extra optional properties from the commodities row dictionary
                        string itemCode = null;
                        string store = null;
                        string unitNo = null;
                        decimal? density = null;

                        // One pass over all columns collects the optional fields. Absent columns
                        // leave them null, and DENSITY is kept only if decimal.TryParse accepts it
                        // under the current culture.
                        foreach (var key in rDict.Keys)
                        {
                            if (key.Equals("ITEMCODE", StringComparison.OrdinalIgnoreCase))
                            {
                                itemCode = rDict[key]?.ToString()?.Trim();
                            }
                            else if (key.Equals("STORE", StringComparison.OrdinalIgnoreCase))
                            {
                                store = rDict[key]?.ToString()?.Trim();
                            }
                            else if (key.Equals("UNITNUMBER", StringComparison.OrdinalIgnoreCase))
                            {
                                unitNo = rDict[key]?.ToString()?.Trim();
                            }
                            else if (key.Equals("DENSITY", StringComparison.OrdinalIgnoreCase) && rDict[key] != null)
                            {
                                if (decimal.TryParse(rDict[key]?.ToString(), out var den))
                                {
                                    density = den;
                                }
                            }
                        }

                        // Rows without a usable name are dropped even when they carry a valid
                        // number.
                        if (!string.IsNullOrWhiteSpace(nameVal))
                        {
                            commodities.Add(new CommodityLookupDto
                            {
                                No = numVal,
                                Name = nameVal,
                                ItemCode = itemCode,
                                Store = store,
                                UnitNumber = unitNo,
                                Density = density
                            });
                        }
                    }

                    // Ordered by matched name
                    commodities = commodities.OrderBy(c => c.Name).ToList();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[TransportContractsController] Error reading commodities: {ex.Message}");
            }

            // 2. Secondary Fallback database lookup on transport_contract_lines linename
            if (!commodities.Any())
            {
                try
                {
                    // Reached only when the table scan produced no named rows; DISTINCT plus the
                    // SQL ORDER BY gives a unique, sorted name list.
                    var fallbackQuery = @"
                        SELECT DISTINCT linename AS commodity 
                        FROM transport_contract_lines 
                        WHERE linename IS NOT NULL AND linename != '' 
                        ORDER BY linename ASC;";
                    var fallbackList = (await connection.QueryAsync<string>(fallbackQuery, transaction: transaction)).ToList();
                    // Fallback entries are numbered sequentially from 1 in sorted order, so three
                    // names become 1, 2 and 3. These numbers come from position, not from a
                    // database column.
                    int counter = 1;
                    foreach (var c in fallbackList)
                    {
                        commodities.Add(new CommodityLookupDto { No = counter++, Name = c });
                    }
                }
                catch
                {
                    // Silently skip on fallback exception
                }
            }

            return commodities;
        }

        [HttpGet("debug-commodities")]
        public async Task<IActionResult> DebugCommodities()
        {
            // The using declaration disposes the connection when the method returns, after the
            // response object has been built.
            using var connection = _dbConnectionFactory.CreateConnection();
            try
            {
                // LIMIT 10 caps the sample. Each dynamic row is copied into a plain dictionary so
                // the JSON response writes column names as properties.
                var rawRows = (await connection.QueryAsync("SELECT * FROM commodities LIMIT 10;")).ToList();
                var output = new List<Dictionary<string, object>>();
                foreach (var row in rawRows)
                {
                    var dict = new Dictionary<string, object>();
                    foreach (var kvp in (IDictionary<string, object>)row)
                    {
                        dict[kvp.Key] = kvp.Value;
                    }
                    output.Add(dict);
                }
                return Ok(new { count = output.Count, rows = output });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = ex.Message });
            }
        }

        [HttpGet("debug-tables")]
        public async Task<IActionResult> DebugTables()
        {
            using var connection = _dbConnectionFactory.CreateConnection();
            try
            {
                var result = new Dictionary<string, object>();
                // Each table is queried inside its own try. A failing table records an error
                // object under its name, and the remaining tables are still returned.
                var tables = new[] { "country", "province", "city", "loadinginfo", "contracts" };
                foreach (var tbl in tables)
                {
                    try
                    {
                        // Table names come only from the fixed array above and are wrapped in
                        // backticks; LIMIT 3 keeps each sample small.
                        var rows = (await connection.QueryAsync($"SELECT * FROM `{tbl}` LIMIT 3;")).ToList();
                        var outputRows = new List<Dictionary<string, object>>();
                        foreach (var row in rows)
                        {
                            var dict = new Dictionary<string, object>();
                            foreach (var kvp in (IDictionary<string, object>)row)
                            {
                                dict[kvp.Key] = kvp.Value;
                            }
                            outputRows.Add(dict);
                        }
                        result[tbl] = outputRows;
                    }
                    catch (Exception ex)
                    {
                        result[tbl] = new { error = ex.Message };
                    }
                }
                return Ok(result);
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { error = ex.Message });
            }
        }

        [HttpGet("intercompany-contracts")]
        public async Task<IActionResult> GetIntercompanyContracts([FromQuery] string debCode)
        {
            if (string.IsNullOrWhiteSpace(debCode))
                return BadRequest(new { error = "Customer Code (debCode) is required." });

            // Disposed in the finally block, so the connection is released whether the query
            // throws or a response is returned.
            var conn = _dbConnectionFactory.CreateConnection();
            try
            {
                // Fetch client to verify if this is core transport (Customer Type 0) or other (1/2)
                var clientInfo = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                SELECT cl.DEB_CODE, COALESCE(ci.DEB_TYPE, 0) AS DebType
                FROM clients cl
                LEFT JOIN clients_info ci ON TRIM(ci.DEB_CODE) = TRIM(cl.DEB_CODE)
                WHERE TRIM(cl.DEB_CODE) = @DebCode
                LIMIT 1;", new { DebCode = debCode.Trim() });

                // A client that is not found (null) passes through to the service, as does type 0.
                // Any other type gets a 200 response with IsLinked false rather than an error
                // status.
                if (clientInfo != null && (int)clientInfo.DebType != 0)
                {
                    return Ok(new IntercompanyClientStatusDto
                    {
                        DebCode = debCode,
                        IsLinked = false,
                        Message = "Transport contracts only permit Customer Type 0 (Transport/Debtors). Diesel and Maintenance accounts are excluded."
                    });
                }

                // The untrimmed debCode is passed on here, while the type lookup above used the
                // trimmed value.
                var dto = await _intercompanyLoadService.GetClientContractsAsync(debCode);
                return Ok(dto);
            }
            finally
            {
                conn?.Dispose();
            }
        }
    }
}
