/*
 * Handles a POST that adds an entry to one of five lookup tables, picked by the route segment, or
 * returns the existing entry when a row with the same name is already there. The name is trimmed,
 * a parent number is kept only when positive, and the type is lowercased before the switch picks a
 * branch. Each branch cuts the name to its column length, runs a case-insensitive, trimmed SELECT,
 * and on no match inserts and reads LAST_INSERT_ID in one command, then writes an audit entry.
 * Successful responses carry No, Name and ParentNo, and one connection per request is disposed in
 * finally.
 */
using System;
using System.Threading.Tasks;
using Dapper;
using MySqlConnector;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Dashboard.Backend.Database;
using Talnomex.Dashboard.Backend.Services;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class TransportContractsController : ControllerBase
    {
        /// <summary>
        /// The route type is matched in lower case, so "Country" and "COUNTRIES" reach the same
        /// branch, and unknown types get a 400 from the default case without running any SQL.
        /// </summary>
        [HttpPost("lookup/{type}")]
        public async Task<IActionResult> CreateLookupItem([FromRoute] string type, [FromBody] CreateLookupRequestDto request)
        {
            // A null body or a whitespace-only name is rejected here, so later code can call Trim
            // on Name without a null check.
            if (request == null || string.IsNullOrWhiteSpace(request.Name))
            {
                return BadRequest(new { Error = "Name is required." });
            }

            string name       = request.Name.Trim();
            // Zero and negative parent numbers become null, so ParentNo = 0 is treated as no
            // parent, while 7 stays 7.
            int? parentNo     = (request.ParentNo.HasValue && request.ParentNo.Value > 0) ? request.ParentNo.Value : null;
            // A null route value becomes the empty string, which falls through to the default
            // case.
            string normalized = (type ?? "").Trim().ToLowerInvariant();

            // The connection is created outside the try so that finally can dispose it on every
            // exit path.
            var connection = _dbConnectionFactory.CreateConnection();
            try
            {
                switch (normalized)
                {
                    // ── COUNTRIES ──────────────────────────────────────────
                    case "country":
                    case "countries":
                        {
                            // The same cut name is used for both the duplicate search and the
                            // insert, so a 120-character name keeps its first 100 characters in
                            // both.
                            if (name.Length > 100) name = name[..100];

                            // LOWER(TRIM()) on both sides makes " Spain" and "spain" match, and
                            // LIMIT 1 yields a single row when several differ only by case or
                            // spacing.
                            const string existingSql = @"
                                SELECT NO AS No, NAME AS Name FROM country 
                                WHERE LOWER(TRIM(NAME)) = LOWER(TRIM(@Name)) 
                                LIMIT 1;";
                            var existing = await connection.QueryFirstOrDefaultAsync<GenericLookupDto>(existingSql, new { Name = name });
                            if (existing != null)
                            {
                                // A reused row gets the same 200 status as a new one, so the
                                // status alone does not tell the caller whether anything was
                                // created.
                                return Ok(new { No = existing.No, Name = existing.Name, ParentNo = (int?)null });
                            }

                            // Both statements go in one command so LAST_INSERT_ID reads the id
                            // generated on this connection. The INSERT yields no result set, so
                            // ExecuteScalarAsync returns the SELECT's value.
                            const string insertSql = @"
                                INSERT INTO country (NAME) VALUES (@Name); 
                                SELECT LAST_INSERT_ID();";
                            int newId = await connection.ExecuteScalarAsync<int>(insertSql, new { Name = name });

                            // Audit errors are swallowed so that a logging failure does not turn
                            // an insert that already succeeded into a 500 response.
                            try
                            {
                                await _auditService.LogAsync("Country", newId.ToString(), "CREATE",
                                    HttpContext,
                                    null,
                                    null,
                                    $"Created Country '{name}' (No: {newId})");
                            }
                            catch { }

                            return Ok(new { No = newId, Name = name, ParentNo = (int?)null });
                        }

                    // ── PROVINCES ──────────────────────────────────────────
                    case "provinces":
                    case "province":
                        {
                            if (name.Length > 100) name = name[..100];

                            // With no parent, any province of that name matches. With a parent, a
                            // row under that country or with no country matches: ParentNo = 3
                            // finds rows with COUNTRYNO 3 or NULL, but not 5.
                            const string existingSql = @"
                                SELECT NO AS No, NAME AS Name, COUNTRYNO AS ParentNo 
                                FROM province 
                                WHERE LOWER(TRIM(NAME)) = LOWER(TRIM(@Name)) 
                                  AND (@ParentNo IS NULL OR COUNTRYNO = @ParentNo OR COUNTRYNO IS NULL) 
                                LIMIT 1;";
                            var existing = await connection.QueryFirstOrDefaultAsync<GenericLookupDto>(existingSql, new { Name = name, ParentNo = parentNo });
                            if (existing != null)
                            {
                                // When the matched row has a null COUNTRYNO, the requested parent
                                // is reported instead, although the row itself is left unchanged.
                                return Ok(new { No = existing.No, Name = existing.Name, ParentNo = existing.ParentNo ?? parentNo });
                            }

                            const string insertSql = @"
                                INSERT INTO province (NAME, COUNTRYNO) VALUES (@Name, @CountryNo); 
                                SELECT LAST_INSERT_ID();";
                            // A null parentNo stores NULL in COUNTRYNO.
                            int newId = await connection.ExecuteScalarAsync<int>(insertSql, new { Name = name, CountryNo = parentNo });

                            try
                            {
                                await _auditService.LogAsync("Province", newId.ToString(), "CREATE",
                                    HttpContext,
                                    null,
                                    null,
                                    $"Created Province '{name}' (No: {newId}, CountryNo: {parentNo})");
                            }
                            catch { }

                            return Ok(new { No = newId, Name = name, ParentNo = parentNo });
                        }

                    // ── CITIES / TOWNS ────────────────────────────────────
                    case "city":
                    case "town":
                    case "cities":
                    case "towns":
                        {
                            // Cities take no parent: parentNo is ignored in both the search and
                            // the insert, so the same town name sent with different parents
                            // resolves to one row.
                            if (name.Length > 100) name = name[..100];

                            const string existingSql = @"
                                SELECT NO AS No, NAME AS Name FROM city 
                                WHERE LOWER(TRIM(NAME)) = LOWER(TRIM(@Name)) 
                                LIMIT 1;";
                            var existing = await connection.QueryFirstOrDefaultAsync<GenericLookupDto>(existingSql, new { Name = name });
                            if (existing != null)
                            {
                                return Ok(new { No = existing.No, Name = existing.Name, ParentNo = (int?)null });
                            }

                            const string insertSql = @"
                                INSERT INTO city (NAME) VALUES (@Name); 
                                SELECT LAST_INSERT_ID();";
                            int newId = await connection.ExecuteScalarAsync<int>(insertSql, new { Name = name });

                            try
                            {
                                await _auditService.LogAsync("City", newId.ToString(), "CREATE",
                                    HttpContext,
                                    null,
                                    null,
                                    $"Created City/Town '{name}' (No: {newId})");
                            }
                            catch { }

                            return Ok(new { No = newId, Name = name, ParentNo = (int?)null });
                        }

                    // ── LOCATIONS / LOADING POINTS ────────────────────────
                    case "locations":
                    case "location":
                    case "loadingpoint":
                    case "loadingpoints":
                    case "loadinginfo":
                        {
                            // Locations are cut to 50 characters instead of 100, so a 60-character
                            // name keeps its first 50. The SELECT aliases LOADINGNO to No, so the
                            // response has the same shape as the other branches.
                            if (name.Length > 50) name = name[..50];

                            const string existingSql = @"
                                SELECT LOADINGNO AS No, NAME AS Name, CITYNO AS ParentNo 
                                FROM loadinginfo 
                                WHERE LOWER(TRIM(NAME)) = LOWER(TRIM(@Name)) 
                                  AND (@ParentNo IS NULL OR CITYNO = @ParentNo OR CITYNO IS NULL) 
                                LIMIT 1;";
                            var existing = await connection.QueryFirstOrDefaultAsync<GenericLookupDto>(existingSql, new { Name = name, ParentNo = parentNo });
                            if (existing != null)
                            {
                                return Ok(new { No = existing.No, Name = existing.Name, ParentNo = existing.ParentNo ?? parentNo });
                            }

                            const string insertSql = @"
                                INSERT INTO loadinginfo (NAME, CITYNO) VALUES (@Name, @CityNo); 
                                SELECT LAST_INSERT_ID();";
                            int newId = await connection.ExecuteScalarAsync<int>(insertSql, new { Name = name, CityNo = parentNo });

                            try
                            {
                                await _auditService.LogAsync("LoadingInfo", newId.ToString(), "CREATE",
                                    HttpContext,
                                    null,
                                    null,
                                    $"Created Loading Location '{name}' (LoadingNo: {newId}, CityNo: {parentNo})");
                            }
                            catch { }

                            return Ok(new { No = newId, Name = name, ParentNo = parentNo });
                        }

                    // ── COMMODITIES ────────────────────────────────────────
                    case "commodity":
                    case "commodities":
                        {
                            if (name.Length > 100) name = name[..100];

                            // The optional commodity fields are trimmed and cut like the name. A
                            // null value becomes "" at this step.
                            string itemCode = (request.ItemCode ?? "").Trim();
                            if (itemCode.Length > 20) itemCode = itemCode[..20];

                            string store = (request.Store ?? "").Trim();
                            if (store.Length > 50) store = store[..50];

                            string unitNumber = (request.UnitNumber ?? "").Trim();
                            if (unitNumber.Length > 20) unitNumber = unitNumber[..20];

                            // A missing density defaults to 0.00, which is stored and returned
                            // instead of NULL.
                            decimal density = request.Density ?? 0.00m;

                            const string existingSql = @"
                                SELECT NO AS No, NAME AS Name FROM commodities 
                                WHERE LOWER(TRIM(NAME)) = LOWER(TRIM(@Name)) 
                                LIMIT 1;";
                            var existing = await connection.QueryFirstOrDefaultAsync<GenericLookupDto>(existingSql, new { Name = name });
                            if (existing != null)
                            {
                                // On a name match, ItemCode, Store, UnitNumber and Density are
                                // echoed from this request, not read from the stored row, because
                                // the SELECT returns only No and Name.
                                return Ok(new { No = existing.No, Name = existing.Name, ItemCode = itemCode, Store = store, UnitNumber = unitNumber, Density = density, ParentNo = (int?)null });
                            }

                            const string insertSql = @"
                                INSERT INTO commodities (NAME, ITEMCODE, STORE, UNITNUMBER, DENSITY) 
                                VALUES (@Name, @ItemCode, @Store, @UnitNumber, @Density); 
                                SELECT LAST_INSERT_ID();";
                            // Empty optional strings are stored as NULL, while the audit text and
                            // the response carry the empty string.
                            int newId = await connection.ExecuteScalarAsync<int>(insertSql, new
                            {
                                Name = name,
                                ItemCode = string.IsNullOrWhiteSpace(itemCode) ? null : itemCode,
                                Store = string.IsNullOrWhiteSpace(store) ? null : store,
                                UnitNumber = string.IsNullOrWhiteSpace(unitNumber) ? null : unitNumber,
                                Density = density
                            });

                            try
                            {
                                await _auditService.LogAsync("Commodity", newId.ToString(), "CREATE",
                                    HttpContext,
                                    null,
                                    null,
                                    $"Created Commodity '{name}' (No: {newId}, Code: {itemCode}, Store: {store}, UN: {unitNumber}, Density: {density})");
                            }
                            catch { }

                            return Ok(new { No = newId, Name = name, ItemCode = itemCode, Store = store, UnitNumber = unitNumber, Density = density, ParentNo = (int?)null });
                        }

                    // This case is reached for any type not listed above, including the empty
                    // string that a null route value becomes.
                    default:
                        return BadRequest(new { Error = $"Unsupported lookup type '{type}'. Supported types: country, province, city, location, commodity." });
                }
            }
            catch (Exception ex)
            {
                // Any exception from the queries or inserts becomes a 500 response with the
                // exception message in Error.
                return StatusCode(500, new { Error = $"Failed to create {type}: {ex.Message}" });
            }
            finally
            {
                // This runs after every return, including the early returns inside the switch
                // branches.
                connection?.Dispose();
            }
        }
    }
}
