/*
 * Builds a read-only preview of what one configured intercompany partner offers: open contracts,
 * fuel depots with per-product selling prices, washbays with wash-type prices, and a fuel product
 * list. The endpoint loads the partner row from the local database and normalises its connection
 * settings. It then fills a set of shared lists and sub-account variables from one of three
 * sources. When the mode is DIRECT_DB and a target database is named, it queries that database
 * directly. Otherwise it calls the partner's intercompany HTTP API with a bearer token, or, when
 * no API address is stored, reads local depot tables matched by supplier code. Most lookups catch
 * their own errors, so a missing table or failed call leaves that one list empty instead of
 * failing the whole preview.
 */
using Dapper;
using FluentValidation;
using FluentValidation.Results;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Text.Json;
using System.Data;
using Microsoft.AspNetCore.Http;

namespace Talnomex.Dashboard.Backend.Controllers;

public partial class IntercompanySetupController : ControllerBase
{
    /// <summary>
    /// GET endpoint keyed by the partner's numeric id. It answers 404 when no partner row exists,
    /// 400 when the target-database token is rejected, 500 on any error not caught by an inner
    /// block, and 200 with the assembled preview otherwise.
    /// </summary>
    [HttpGet("partner/{id}/preview")]
    public async Task<IActionResult> PreviewPartnerEntities(int id)
    {
        // Only exceptions that escape every inner try block reach the outer handler, which turns
        // them into a 500 response carrying the exception message.
        try
        {
            // A single local connection serves the partner lookup and the no-API fallback queries,
            // and is disposed when the method returns.
            using var conn = _dbConnectionFactory.CreateConnection();
            // The partner table is checked for existence before it is read, so a database without
            // it yet does not make the SELECT below throw.
            await EnsurePartnerTableExistsAsync(conn);
            // The row is read as dynamic, and its columns are accessed by name further down, for
            // example connection_mode, api_url, api_key, api_secret, supplier_code and
            // partner_name.
            var partner = await conn.QueryFirstOrDefaultAsync<dynamic>("SELECT * FROM intercompany_partners WHERE id = @Id LIMIT 1;", new { Id = id });
            if (partner == null)
            {
                return NotFound(new { success = false, message = "Partner not found." });
            }

            // Only the text REST_API (any case) survives unchanged, and every other value,
            // including null, becomes TOKEN_API. For example, "rest_api" gives "REST_API", while
            // "" gives "TOKEN_API".
            string connectionMode = Convert.ToString(partner.connection_mode ?? "TOKEN_API").Equals("REST_API", StringComparison.OrdinalIgnoreCase) ? "REST_API" : "TOKEN_API";
            // Starts empty and is echoed back in the response. Both database-based lookups below
            // run only when it is non-blank.
            string targetDb = "";
            string apiUrl = Convert.ToString(partner.api_url ?? "").TrimEnd('/');
            // The supplier code has two uses: it is the fallback sub code in the database path,
            // and it is the st_depots and washbay filter in the no-API path.
            string supplierCode = Convert.ToString(partner.supplier_code ?? "");
            string washbaySupplierCode = Convert.ToString(partner.washbay_supplier_code ?? "");
            // A blank washbay supplier code is replaced with the general supplier code. In that
            // case the local washbay query below compares both of its parameters to the same
            // value.
            if (string.IsNullOrWhiteSpace(washbaySupplierCode))
            {
                washbaySupplierCode = supplierCode; // Backward compatibility fallback
            }

            // Each list starts empty and goes back unchanged in the response if its source fails
            // or returns nothing.
            var contracts = new List<object>();
            var depots = new List<object>();
            var washbays = new List<object>();
            var fuelProducts = new List<object>();

            // Remote Network Variables
            string remoteSubCode = "";
            // Filled from the remote sub-account record or from API fields, and returned as
            // subName.
            string remoteSubName = "";
            // Default price type 1 is the branch the code labels "Standard Price". It stays in
            // effect when the sub record has no DIESELPRICETYPE value.
            int subPriceType = 1;
            // Default custom amount of 0 means "Cost + Custom Price" adds nothing until a sub or
            // depot override supplies a value.
            decimal subCustomPrice = 0;
            // While false, every computed fuel selling price in the database path is 0. It becomes
            // true only when a sub-account is actually resolved.
            bool isSubLinked = false;

            // ==========================================
            // EXTRACT_SIMULATOR (New Database Simulator & Downloader)
            if (string.Equals(connectionMode, "DIRECT_DB", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(targetDb))
            {

                // Opens a separate connection to the named partner database. It is opened
                // explicitly because the token validation that follows runs queries on it straight
                // away.
                using var remoteConn = _dbConnectionFactory.CreateConnectionForDatabase(targetDb);
                remoteConn.Open();
                // In this path the token is api_key alone, trimmed. The API path below appends
                // api_secret instead.
                string providedToken = Convert.ToString(partner.api_key ?? "").Trim();
                // No remote data is read until the token passes validation. A failure returns 400
                // with the validator's own message.
                var tResult = await ValidateTargetDatabaseTokenAsync(remoteConn, providedToken, targetDb, "");
                if (!tResult.IsValid)
                {
                    return BadRequest(new { success = false, message = tResult.Message });
                }

                // The sub code is chosen in order of preference: the CR number linked to the
                // token, then the partner's supplier code, then empty. Surrounding whitespace is
                // trimmed in either case.
                remoteSubCode = !string.IsNullOrWhiteSpace(tResult.LinkedSubCRNumber)
                    ? tResult.LinkedSubCRNumber.Trim()
                    : (!string.IsNullOrWhiteSpace(supplierCode) ? supplierCode.Trim() : "");

                // A blank code and the literal "999999" are both handled as "no sub": the lookup
                // is skipped and the code is cleared.
                if (!string.IsNullOrWhiteSpace(remoteSubCode) && remoteSubCode != "999999")
                {
                    try
                    {
                        // The code may match either the CR number or the CR name, after trimming,
                        // so a supplier code stored as a name still resolves. LIMIT 1 picks a
                        // single record if several match.
                        var remoteSub = await remoteConn.QueryFirstOrDefaultAsync<dynamic>(@"
                                SELECT CRNAME, DIESELPRICETYPE, dieselcustomprice 
                                FROM subgeneralinfo 
                                WHERE TRIM(CRNUMBER) = @SubCode OR TRIM(CRNAME) = @SubCode
                                LIMIT 1", new { SubCode = remoteSubCode });

                        if (remoteSub != null)
                        {
                            // Linking happens only when a matching record exists. Its diesel price
                            // type and custom price then replace the defaults, unless those
                            // columns are null.
                            isSubLinked = true;
                            remoteSubName = Convert.ToString(remoteSub.CRNAME ?? "");
                            if (remoteSub.DIESELPRICETYPE != null)
                                subPriceType = Convert.ToInt32(remoteSub.DIESELPRICETYPE);
                            if (remoteSub.dieselcustomprice != null)
                                subCustomPrice = Convert.ToDecimal(remoteSub.dieselcustomprice);
                        }
                        else
                        {
                            // Clearing the code when no record matches means the depot override
                            // lookup below is skipped.
                            remoteSubCode = "";
                        }
                    }
                    catch { /* skip lookup error silently */ }
                }
                else
                {
                    // The code is cleared here as well, so "999999" never reaches the override
                    // query or the response.
                    remoteSubCode = "";
                }

                // 4. Get sub-specific overrides from subsdepotprice (Diesel pump overrides)
                var depotArrangements = new Dictionary<int, (int pricetype, decimal customprice)>();
                // Per-depot overrides are loaded only for a resolved sub code. Without one, the
                // dictionary stays empty and every depot uses the sub-level defaults.
                if (!string.IsNullOrWhiteSpace(remoteSubCode))
                {
                    try
                    {
                        // The COALESCE calls mean an override row with a null price type reads as
                        // 1 and a null custom price reads as 0.
                        var rows = await remoteConn.QueryAsync<dynamic>(@"
                                SELECT depotcode, COALESCE(pricetype, 1) AS pricetype, COALESCE(customprice, 0) AS customprice
                                FROM subsdepotprice
                                WHERE TRIM(crnumber) = @SubCode", new { SubCode = remoteSubCode });
                        foreach (var row in rows)
                        {
                            int dCode = Convert.ToInt32(row.depotcode);
                            // Depot codes of zero or below are ignored. For a depot listed more
                            // than once, only the first row returned is kept, and the query sets
                            // no order that decides which one that is.
                            if (dCode > 0 && !depotArrangements.ContainsKey(dCode))
                            {
                                depotArrangements[dCode] = (
                                    Convert.ToInt32(row.pricetype),
                                    Convert.ToDecimal(row.customprice)
                                );
                            }
                        }
                    }
                    catch { /* Fallback silently if table missing or query fails */ }
                }


                // 1. Fetch contracts
                try
                {
                    // Fetches contracts that are not completed (COMPLETED = 'N') and have a
                    // non-empty name, sorted by name and capped at 100.
                    var rows = await remoteConn.QueryAsync<dynamic>(@"
                            SELECT 
                                c.CONTRACTNO AS contractNo,
                                c.CONTRACTNAME AS contractName
                            FROM contracts c
                            WHERE c.COMPLETED = 'N' AND c.CONTRACTNAME IS NOT NULL AND c.CONTRACTNAME != ''
                            ORDER BY c.CONTRACTNAME ASC
                            LIMIT 100;");
                    // Replaces the empty list only if the query succeeds. A failure leaves
                    // contracts empty without logging.
                    contracts = rows.ToList();
                }
                catch { }

                try
                {
                    // Depots from both depot tables are keyed by code. Entries from st_depots go
                    // in first, so a diesel_depots row with the same code never replaces them.
                    var depotsDict = new Dictionary<int, dynamic>();

                    // Pre-fetch fuel products from DB simulator/production
                    try
                    {
                        // The fuel product list is fetched on its own, so a failure here does not
                        // stop the depot queries that follow.
                        var prodRows = await remoteConn.QueryAsync<dynamic>(
                            @"SELECT fueltype AS id, fueltypename AS name FROM fueltypes ORDER BY fueltype ASC;");
                        fuelProducts = prodRows.ToList();
                    }
                    catch { }

                    // 2. Fetch st_depots
                    try
                    {
                        // Reads up to 150 named st_depots rows, alphabetically, with standard and
                        // cost price defaulting to 0 when null.
                        var rows = await remoteConn.QueryAsync<dynamic>(@"
                                SELECT 
                                    DepotCode AS depotCode, 
                                    DepotName AS depotName, 
                                    COALESCE(DepotTel, '') AS depotTel, 
                                    COALESCE(DepotEmail, '') AS depotEmail,
                                    COALESCE(StdPrice, 0) AS stdPrice, 
                                    COALESCE(CostPrice, 0) AS costPrice
                                FROM st_depots
                                WHERE DepotName IS NOT NULL AND DepotName != ''
                                ORDER BY DepotName ASC
                                LIMIT 150;");
                        foreach (var r in rows)
                        {
                            int code = Convert.ToInt32(r.depotCode);
                            // Codes of zero or below and repeated codes are skipped, so each depot
                            // gets exactly one entry and one diesel product.
                            if (code > 0 && !depotsDict.ContainsKey(code))
                            {
                                var prods = new List<dynamic>();
                                decimal stdPrice = Convert.ToDecimal(r.stdPrice);
                                decimal costPrice = Convert.ToDecimal(r.costPrice);

                                // The price rule starts from the sub-level settings, and a
                                // matching depot override can then change either part.
                                int resolvedPriceType = subPriceType;
                                decimal resolvedCustomPrice = subCustomPrice;
                                if (depotArrangements.TryGetValue(code, out var arr))
                                {
                                    // An override price type replaces the sub's type only when it
                                    // is zero or above, and an override custom price of 0 keeps
                                    // the sub's amount. Example: the sub has type 1 with custom
                                    // 0.50, and the override is (4, 0). The result is type 4 with
                                    // custom 0.50.
                                    if (arr.pricetype >= 0) resolvedPriceType = arr.pricetype;
                                    if (arr.customprice != 0) resolvedCustomPrice = arr.customprice;
                                }

                                decimal calculatedSellingPrice = 0;
                                // The selling price is picked by price type. Worked example: type
                                // 4 with cost 18.20 and custom 0.50 gives 18.70. A cost of 0 gives
                                // 0 under types 0 and 4, and types 2 and 3 land in the final else,
                                // because an st_depots row carries only standard and cost price.
                                if (!isSubLinked)
                                {
                                    calculatedSellingPrice = 0;
                                }
                                else if (resolvedPriceType == 0) // Cost Price
                                {
                                    calculatedSellingPrice = costPrice > 0 ? costPrice : 0;
                                }
                                else if (resolvedPriceType == 4) // Cost + Custom Price
                                {
                                    calculatedSellingPrice = costPrice > 0 ? costPrice + resolvedCustomPrice : 0;
                                }
                                else if (resolvedPriceType == 1) // Standard Price
                                {
                                    calculatedSellingPrice = stdPrice > 0 ? stdPrice : 0;
                                }
                                else // Others (Special Rate / Custom gantry levels)
                                {
                                    calculatedSellingPrice = 0;
                                }

                                // Rounded to four decimal places. For example, 18.70125 becomes
                                // 18.7013, using Math.Round's default midpoint rule.
                                calculatedSellingPrice = Math.Round(calculatedSellingPrice, 4);

                                // Each st_depot gets a single product with fixed fuel type 1 and a
                                // fixed name. The price, pricePerLitre and stdPrice fields all
                                // carry the computed selling price, while costPrice keeps the raw
                                // cost.
                                prods.Add(new
                                {
                                    fuelTypeId = 1,
                                    productName = "Diesel 50PPM",
                                    price = calculatedSellingPrice,
                                    costPrice = costPrice,
                                    pricePerLitre = calculatedSellingPrice,
                                    stdPrice = calculatedSellingPrice
                                });

                                // The products field is created as List<dynamic>, which the
                                // price-list step relies on when it casts it back.
                                depotsDict[code] = new
                                {
                                    depotCode = code,
                                    depotName = Convert.ToString(r.depotName),
                                    depotTel = Convert.ToString(r.depotTel),
                                    depotEmail = Convert.ToString(r.depotEmail),
                                    products = prods
                                };
                            }
                        }
                    }
                    catch { }


                    // 3. Fetch diesel_depots
                    try
                    {
                        // diesel_depots only adds depots not already present, each with an empty
                        // product list, and is capped at 150 named rows.
                        var rows = await remoteConn.QueryAsync<dynamic>(@"
                                SELECT 
                                    DEPOTCODE AS depotCode, 
                                    DEPOTNAME AS depotName, 
                                    COALESCE(DEPOTTEL, '') AS depotTel, 
                                    COALESCE(DEPOTEMAIL, '') AS depotEmail
                                FROM diesel_depots
                                WHERE DEPOTNAME IS NOT NULL AND DEPOTNAME != ''
                                ORDER BY DEPOTNAME ASC
                                LIMIT 150;");
                        foreach (var r in rows)
                        {
                            int code = Convert.ToInt32(r.depotCode);
                            if (code > 0 && !depotsDict.ContainsKey(code))
                            {
                                depotsDict[code] = new
                                {
                                    depotCode = code,
                                    depotName = Convert.ToString(r.depotName),
                                    depotTel = Convert.ToString(r.depotTel),
                                    depotEmail = Convert.ToString(r.depotEmail),
                                    products = new List<dynamic>()
                                };
                            }
                        }
                    }
                    catch { }

                    // 4. Fetch fuel products assigned to these depots from depot_price_list
                    try
                    {
                        // Reads confirmed (or unflagged) price rows whose date range covers today,
                        // or whose TODATE is '9999-12-31'. They are ordered by newest FROMDATE,
                        // then highest AUTONO, so the first row seen for a depot and fuel type is
                        // the most recent.
                        var rows = await remoteConn.QueryAsync<dynamic>(@"
                                SELECT 
                                    p.DEPOTCODE AS depotCode,
                                    p.fueltype AS fuelTypeId,
                                    COALESCE(f.fueltypename, CONCAT('Fuel Product #', p.fueltype)) AS productName,
                                    COALESCE(p.STDPRICE, 0) AS stdPrice,
                                    COALESCE(p.COSTPRICE, 0) AS costPrice,
                                    COALESCE(p.DEDSUBPRICE, 0) AS dedSubPrice,
                                    COALESCE(p.SPECIALPRICE, 0) AS specialPrice
                                FROM depot_price_list p
                                LEFT JOIN fueltypes f ON f.fueltype = p.fueltype
                                WHERE (p.PRICECONFIRMED = 'Y' OR p.PRICECONFIRMED IS NULL)
                                  AND (p.FROMDATE IS NULL OR DATE(p.FROMDATE) <= CURRENT_DATE())
                                  AND (p.TODATE IS NULL OR DATE(p.TODATE) >= CURRENT_DATE() OR p.TODATE = '9999-12-31')
                                ORDER BY p.FROMDATE DESC, p.AUTONO DESC;");
                        foreach (var r in rows)
                        {
                            int depotCode = Convert.ToInt32(r.depotCode);
                            // Price rows for depots not already collected above are dropped.
                            if (depotsDict.TryGetValue(depotCode, out var existingObj))
                            {
                                var existingDepot = existingObj;
                                // This cast works because both earlier inserts created products as
                                // a List<dynamic>.
                                var products = (List<dynamic>)existingDepot.products;

                                int fuelTypeId = Convert.ToInt32(r.fuelTypeId);
                                // Only the first row per fuel type is added, which given the
                                // ordering is the newest. For an st_depot, fuel type 1 already
                                // exists, so a price-list row for fuel type 1 does not replace the
                                // price computed from st_depots.
                                if (!products.Any(x => (int)x.fuelTypeId == fuelTypeId))
                                {
                                    // The ?? 0m guards cover nulls, although the query already
                                    // replaces null prices with 0 through COALESCE.
                                    decimal rowCostPrice = Convert.ToDecimal(r.costPrice ?? 0m);
                                    decimal rowStdPrice = Convert.ToDecimal(r.stdPrice ?? 0m);
                                    decimal rowDedSubPrice = Convert.ToDecimal(r.dedSubPrice ?? 0m);
                                    decimal rowSpecialPrice = Convert.ToDecimal(r.specialPrice ?? 0m);

                                    // Same override resolution as for st_depots: a price type of
                                    // zero or above replaces the sub's type, and a non-zero custom
                                    // price replaces the sub's amount.
                                    int resolvedPriceType = subPriceType;
                                    decimal resolvedCustomPrice = subCustomPrice;
                                    if (depotArrangements.TryGetValue(depotCode, out var arr))
                                    {
                                        if (arr.pricetype >= 0) resolvedPriceType = arr.pricetype;
                                        if (arr.customprice != 0) resolvedCustomPrice = arr.customprice;
                                    }

                                    // Works like the st_depots rule, but price types 2 and 3 are
                                    // also handled here, using DEDSUBPRICE and SPECIALPRICE.
                                    // Example: type 3 with a special price of 19.05 gives 19.05,
                                    // while a special price of 0 gives 0.
                                    decimal calculatedSellingPrice = 0;
                                    if (!isSubLinked)
                                    {
                                        calculatedSellingPrice = 0;
                                    }
                                    else if (resolvedPriceType == 0) // Cost Price
                                    {
                                        calculatedSellingPrice = rowCostPrice > 0 ? rowCostPrice : 0;
                                    }
                                    else if (resolvedPriceType == 4) // Cost + Custom Price
                                    {
                                        calculatedSellingPrice = rowCostPrice > 0 ? rowCostPrice + resolvedCustomPrice : 0;
                                    }
                                    else if (resolvedPriceType == 2) // Debtor Subsidiary Price
                                    {
                                        calculatedSellingPrice = rowDedSubPrice > 0 ? rowDedSubPrice : 0;
                                    }
                                    else if (resolvedPriceType == 3) // Special Price
                                    {
                                        calculatedSellingPrice = rowSpecialPrice > 0 ? rowSpecialPrice : 0;
                                    }
                                    else if (resolvedPriceType == 1) // Standard Price
                                    {
                                        calculatedSellingPrice = rowStdPrice > 0 ? rowStdPrice : 0;
                                    }
                                    else // Others
                                    {
                                        calculatedSellingPrice = 0;
                                    }

                                    // Rounded to four decimals before it is stored in all three
                                    // price fields.
                                    calculatedSellingPrice = Math.Round(calculatedSellingPrice, 4);

                                    // Appended directly to the depot's shared list, so the change
                                    // shows up in the depotsDict entry without reassigning it.
                                    products.Add(new
                                    {
                                        fuelTypeId = fuelTypeId,
                                        productName = Convert.ToString(r.productName),
                                        price = calculatedSellingPrice, // Display sync selling price
                                        costPrice = rowCostPrice,
                                        pricePerLitre = calculatedSellingPrice,
                                        stdPrice = calculatedSellingPrice
                                    });
                                }
                            }
                        }
                    }
                    catch { }

                    // The final depot list is sorted by name. If an error occurs before this
                    // point, depots stays as it was.
                    depots = depotsDict.Values.OrderBy(d => (string)d.depotName).ToList<object>();
                }
                catch { /* ignore missing columns/tables in simulation */ }

                // 5. Fetch washbays and their assigned wash-type products from remote simulation
                try
                {
                    // Lists each washbay depot paired with every wash type that has a positive
                    // cost, standard or debtor-subsidiary price. A missing wash type name becomes
                    // "Wash Type #" followed by the number.
                    var rows = await remoteConn.QueryAsync<dynamic>(@"
                        SELECT
                            d.DEPOTCODE AS depotCode,
                            d.DEPOTNAME AS depotName,
                            COALESCE(d.DEPOTTEL, '') AS depotTel,
                            COALESCE(d.DEPOTEMAIL, '') AS depotEmail,
                            COALESCE(d.DEPOTCONTACTPERSONE, '') AS contactPerson,
                            wpl.WASHTYPE AS washTypeId,
                            COALESCE(wt.NAME, CONCAT('Wash Type #', wpl.WASHTYPE)) AS productName,
                            COALESCE(wpl.COSTPRICE, 0) AS costPrice,
                            COALESCE(wpl.STDPRICE, 0) AS stdPrice,
                            COALESCE(wpl.DEBSUBPRICE, 0) AS debSubPrice,
                            COALESCE(wpl.SPECIALPRICE, 0) AS specialPrice
                        FROM washbay_depots d
                        INNER JOIN washbay_pricelist wpl ON wpl.DEPOTCODE = d.DEPOTCODE
                        LEFT JOIN washtypes wt ON wt.`NO` = wpl.WASHTYPE
                        WHERE (COALESCE(wpl.COSTPRICE, 0) > 0 OR COALESCE(wpl.STDPRICE, 0) > 0 OR COALESCE(wpl.DEBSUBPRICE, 0) > 0)
                          AND d.DEPOTNAME IS NOT NULL AND d.DEPOTNAME != ''
                        ORDER BY d.DEPOTNAME ASC, wt.NAME ASC;");

                    // Rows are grouped by depot code. The depot's own fields come from the first
                    // row of each group, and each row becomes one product. Prices pass through
                    // raw, with no sub-account adjustment.
                    var grouped = rows.ToList().GroupBy(r => Convert.ToInt32(r.depotCode));
                    washbays = grouped.Select(g => new
                    {
                        depotCode = Convert.ToInt32(g.First().depotCode),
                        depotName = Convert.ToString(g.First().depotName),
                        depotTel = Convert.ToString(g.First().depotTel),
                        depotEmail = Convert.ToString(g.First().depotEmail),
                        contactPerson = Convert.ToString(g.First().contactPerson),
                        products = g.Select(p => new
                        {
                            washTypeId = Convert.ToInt32(p.washTypeId),
                            productName = Convert.ToString(p.productName),
                            costPrice = Convert.ToDecimal(p.costPrice),
                            stdPrice = Convert.ToDecimal(p.stdPrice),
                            debSubPrice = Convert.ToDecimal(p.debSubPrice),
                            specialPrice = Convert.ToDecimal(p.specialPrice)
                        }).ToList()
                    }).ToList<object>();
                }
                catch { /* downgrade silently if missing tables/mappings */ }
            }
            else // TOKEN_API
            {
                // ==========================================
                // EXTRACT_TOKEN_API (HTTPS SIMULATOR)
                // ==========================================
                if (!string.IsNullOrWhiteSpace(apiUrl))
                {
                    // The bearer token is api_key followed directly by api_secret, trimmed. For
                    // example, "abc" and "123" give "abc123", and two blanks give "", which means
                    // no Authorization header is sent.
                    string token = (Convert.ToString(partner.api_key ?? "") + Convert.ToString(partner.api_secret ?? "")).Trim();

                    // 1. Fetch contracts
                    try
                    {
                        // Each endpoint gets its own request message, disposed after use, and all
                        // share the injected HTTP client.
                        using (var cReq = new HttpRequestMessage(HttpMethod.Get, $"{apiUrl}/api/intercompany/v1/contracts"))
                        {
                            // The header is added only when there is a token, so partners without
                            // credentials are called anonymously.
                            if (!string.IsNullOrWhiteSpace(token)) cReq.Headers.Add("Authorization", $"Bearer {token}");
                            var cRes = await _httpClient.SendAsync(cReq);
                            // A non-success status leaves contracts empty without any log entry.
                            // Only exceptions are logged, as warnings.
                            if (cRes.IsSuccessStatusCode)
                            {
                                var cJsonStr = await cRes.Content.ReadAsStringAsync();
                                using var cDoc = System.Text.Json.JsonDocument.Parse(cJsonStr);
                                // The body is expected to be a JSON object whose "contracts"
                                // property is an array. Any other shape yields no contracts.
                                if (cDoc.RootElement.TryGetProperty("contracts", out var contractsArr) && contractsArr.ValueKind == System.Text.Json.JsonValueKind.Array)
                                {
                                    foreach (var c in contractsArr.EnumerateArray())
                                    {
                                        // A numeric contractNo is turned into text, so 1024
                                        // becomes "1024". If an element has an unexpected kind,
                                        // the getter throws and the loop stops. Contracts already
                                        // added stay in the list, and a warning is logged.
                                        contracts.Add(new
                                        {
                                            contractNo = c.TryGetProperty("contractNo", out var no) ? (no.ValueKind == System.Text.Json.JsonValueKind.Number ? no.GetInt32().ToString() : no.GetString() ?? "") : "",
                                            contractName = c.TryGetProperty("contractName", out var name) ? (name.GetString() ?? "") : ""
                                        });
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex) { _logger.LogWarning("HTTPS token contract preview warning: {Message}", ex.Message); }


                    // 2. Fetch depots, subCode, subName, and settings
                    try
                    {
                        // This one response supplies the sub-account fields, the depots with their
                        // products, and the fuel product list.
                        string url = $"{apiUrl}/api/intercompany/v1/depots";
                        using (var cReq = new HttpRequestMessage(HttpMethod.Get, url))
                        {
                            if (!string.IsNullOrWhiteSpace(token)) cReq.Headers.Add("Authorization", $"Bearer {token}");
                            var cRes = await _httpClient.SendAsync(cReq);
                            if (cRes.IsSuccessStatusCode)
                            {
                                var jsonStr = await cRes.Content.ReadAsStringAsync();
                                using var doc = System.Text.Json.JsonDocument.Parse(jsonStr);
                                // Each sub field is taken only when its JSON kind matches what is
                                // expected. Otherwise the defaults set above remain.
                                if (doc.RootElement.TryGetProperty("subCode", out var sCode) && sCode.ValueKind == System.Text.Json.JsonValueKind.String)
                                {
                                    remoteSubCode = sCode.GetString() ?? "";
                                }
                                if (doc.RootElement.TryGetProperty("subName", out var sName) && sName.ValueKind == System.Text.Json.JsonValueKind.String)
                                {
                                    remoteSubName = sName.GetString() ?? "";
                                }
                                // When the API sends a real boolean, that value decides the link.
                                // When the value is missing or of another kind, the link is
                                // inferred: the sub code must be non-blank and not "999999".
                                if (doc.RootElement.TryGetProperty("isSubLinked", out var sLinked))
                                {
                                    if (sLinked.ValueKind == System.Text.Json.JsonValueKind.True || sLinked.ValueKind == System.Text.Json.JsonValueKind.False)
                                    {
                                        isSubLinked = sLinked.GetBoolean();
                                    }
                                    else
                                    {
                                        isSubLinked = !string.IsNullOrWhiteSpace(remoteSubCode) && remoteSubCode != "999999";
                                    }
                                }
                                else
                                {
                                    isSubLinked = !string.IsNullOrWhiteSpace(remoteSubCode) && remoteSubCode != "999999";
                                }
                                // The price type and custom price are reported back in the
                                // response, but in this path they do not change the depot prices,
                                // which are used exactly as sent.
                                if (doc.RootElement.TryGetProperty("subPriceType", out var pType) && pType.ValueKind == System.Text.Json.JsonValueKind.Number)
                                {
                                    subPriceType = pType.GetInt32();
                                }
                                if (doc.RootElement.TryGetProperty("subCustomPrice", out var cPrice) && cPrice.ValueKind == System.Text.Json.JsonValueKind.Number)
                                {
                                    subCustomPrice = cPrice.GetDecimal();
                                }
                                if (doc.RootElement.TryGetProperty("depots", out var depotsArr) && depotsArr.ValueKind == System.Text.Json.JsonValueKind.Array)
                                {
                                    foreach (var d in depotsArr.EnumerateArray())
                                    {
                                        var productsList = new List<dynamic>();
                                        if (d.TryGetProperty("products", out var pArr) && pArr.ValueKind == System.Text.Json.JsonValueKind.Array)
                                        {
                                            foreach (var p in pArr.EnumerateArray())
                                            {
                                                // The price is taken from the first field present,
                                                // in this order: price, pricePerLitre, stdPrice,
                                                // otherwise 0. Example: a product with only stdPrice
                                                // 18.90 gets 18.90 in all three price fields. A
                                                // non-numeric value makes GetDecimal throw, which
                                                // ends the depot parsing.
                                                decimal rawPrice = p.TryGetProperty("price", out var prP) ? prP.GetDecimal() :
                                                                    (p.TryGetProperty("pricePerLitre", out var ppl) ? ppl.GetDecimal() :
                                                                    (p.TryGetProperty("stdPrice", out var sdp) ? sdp.GetDecimal() : 0m));
                                                productsList.Add(new
                                                {
                                                    fuelTypeId = p.TryGetProperty("fuelTypeId", out var ftId) ? (ftId.ValueKind == System.Text.Json.JsonValueKind.Number ? ftId.GetInt32() : 0) : 0,
                                                    productName = p.TryGetProperty("productName", out var prdName) ? (prdName.GetString() ?? "") : "",
                                                    price = rawPrice,
                                                    pricePerLitre = rawPrice,
                                                    stdPrice = rawPrice,
                                                    costPrice = p.TryGetProperty("costPrice", out var cp) ? cp.GetDecimal() : 0m
                                                });
                                            }
                                        }

                                        // depotCode may arrive as a number or as numeric text, so
                                        // "12" becomes 12. Anything else, or a missing value,
                                        // becomes 0.
                                        depots.Add(new
                                        {
                                            depotCode = d.TryGetProperty("depotCode", out var dc) ? (dc.ValueKind == System.Text.Json.JsonValueKind.Number ? dc.GetInt32() : (int.TryParse(dc.GetString(), out var pd) ? pd : 0)) : 0,
                                            depotName = d.TryGetProperty("depotName", out var dnvl) ? (dnvl.GetString() ?? "") : "",
                                            depotTel = d.TryGetProperty("depotTel", out var dt) ? (dt.GetString() ?? "") : "",
                                            depotEmail = d.TryGetProperty("depotEmail", out var de) ? (de.GetString() ?? "") : "",
                                            products = productsList
                                        });
                                    }
                                }

                                // Fuel products come from the same response's "products" array.
                                // Entries without a numeric id get id 0.
                                if (doc.RootElement.TryGetProperty("products", out var productsArr) && productsArr.ValueKind == System.Text.Json.JsonValueKind.Array)
                                {
                                    foreach (var p in productsArr.EnumerateArray())
                                    {
                                        fuelProducts.Add(new
                                        {
                                            id = p.TryGetProperty("id", out var pid) ? (pid.ValueKind == System.Text.Json.JsonValueKind.Number ? pid.GetInt32() : 0) : 0,
                                            name = p.TryGetProperty("name", out var pnvl) ? (pnvl.GetString() ?? "") : ""
                                        });
                                    }
                                }
                            }

                            // If the API gave no remote sub, try resolving it from the target database
                            if (string.IsNullOrWhiteSpace(remoteSubCode) && !string.IsNullOrWhiteSpace(targetDb) && IsValidDatabaseName(targetDb))
                            {
                                // This database lookup runs whether or not the depots call
                                // succeeded, but only when the sub code is still blank and the
                                // target database name passes IsValidDatabaseName.
                                try
                                {
                                    using var remoteConn = _dbConnectionFactory.CreateConnectionForDatabase(targetDb);
                                    remoteConn.Open();
                                    // Validates the same combined token against the target
                                    // database. Only a valid result whose linked CR number is
                                    // non-blank and not "999999" leads to a sub lookup.
                                    var tokenResult = await ValidateTargetDatabaseTokenAsync(remoteConn, token, targetDb, "");
                                    if (tokenResult.IsValid && !string.IsNullOrWhiteSpace(tokenResult.LinkedSubCRNumber) && tokenResult.LinkedSubCRNumber != "999999")
                                    {
                                        var remoteSub = await remoteConn.QueryFirstOrDefaultAsync<dynamic>(@"
                                        SELECT CRNUMBER, CRNAME, DIESELPRICETYPE, dieselcustomprice
                                        FROM subgeneralinfo
                                        WHERE TRIM(CRNUMBER) = @SubCode OR TRIM(CRNAME) = @SubCode
                                        LIMIT 1", new { SubCode = tokenResult.LinkedSubCRNumber.Trim() });

                                        // A matching record links the sub. Its trimmed CRNUMBER
                                        // becomes the code, falling back to the token's linked
                                        // number when that column is null.
                                        if (remoteSub != null)
                                        {
                                            isSubLinked = true;
                                            remoteSubCode = Convert.ToString(remoteSub.CRNUMBER ?? tokenResult.LinkedSubCRNumber).Trim();
                                            remoteSubName = Convert.ToString(remoteSub.CRNAME ?? "");
                                            if (remoteSub.DIESELPRICETYPE != null)
                                                subPriceType = Convert.ToInt32(remoteSub.DIESELPRICETYPE);
                                            if (remoteSub.dieselcustomprice != null)
                                                subCustomPrice = Convert.ToDecimal(remoteSub.dieselcustomprice);
                                        }
                                    }
                                }
                                catch { }
                            }

                            // If we still don't have a remote sub, fall back to the partner company reported by the ping endpoint
                            if (string.IsNullOrWhiteSpace(remoteSubCode))
                            {
                                // Last resort: the ping endpoint is asked for a partner company
                                // name, and only while no sub code has been found.
                                try
                                {
                                    using (var pingReq = new HttpRequestMessage(HttpMethod.Get, $"{apiUrl}/api/intercompany/v1/ping"))
                                    {
                                        if (!string.IsNullOrWhiteSpace(token)) pingReq.Headers.Add("Authorization", $"Bearer {token}");
                                        var pingRes = await _httpClient.SendAsync(pingReq);
                                        if (pingRes.IsSuccessStatusCode)
                                        {
                                            var pingJson = await pingRes.Content.ReadAsStringAsync();
                                            using var pingDoc = JsonDocument.Parse(pingJson);
                                            // Only a string partnerCompany is used, after
                                            // trimming. Blank names are ignored.
                                            if (pingDoc.RootElement.TryGetProperty("partnerCompany", out var pc) && pc.ValueKind == JsonValueKind.String)
                                            {
                                                string pcName = (pc.GetString() ?? "").Trim();
                                                if (!string.IsNullOrWhiteSpace(pcName))
                                                {
                                                    // Match by diesel depot product price
                                                    bool hasDieselPrice = depots.Any(d => ((List<dynamic>)((dynamic)d).products).Any(p => (decimal)p.stdPrice > 0));
                                                    // The company name becomes both the sub code and the
                                                    // sub name, but only if at least one parsed depot
                                                    // product has a stdPrice above 0. Otherwise the sub
                                                    // stays unlinked.
                                                    if (hasDieselPrice)
                                                    {
                                                        isSubLinked = true;
                                                        remoteSubCode = pcName;
                                                        remoteSubName = pcName;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                catch { }
                            }
                        }
                    }
                    catch (Exception ex) { _logger.LogWarning("HTTPS token depot preview warning: {Message}", ex.Message); }

                    // 3. Fetch washbays and their assigned wash-type products
                    try
                    {
                        // Washbay prices from the API are stored exactly as sent, in four separate
                        // price fields, with no selling-price calculation.
                        string url = $"{apiUrl}/api/intercompany/v1/washbays";
                        using (var cReq = new HttpRequestMessage(HttpMethod.Get, url))
                        {
                            if (!string.IsNullOrWhiteSpace(token)) cReq.Headers.Add("Authorization", $"Bearer {token}");
                            var cRes = await _httpClient.SendAsync(cReq);
                            if (cRes.IsSuccessStatusCode)
                            {
                                var jsonStr = await cRes.Content.ReadAsStringAsync();
                                using var doc = JsonDocument.Parse(jsonStr);
                                if (doc.RootElement.TryGetProperty("washbays", out var wArr) && wArr.ValueKind == JsonValueKind.Array)
                                {
                                    foreach (var w in wArr.EnumerateArray())
                                    {
                                        var prods = new List<dynamic>();
                                        if (w.TryGetProperty("products", out var pArr) && pArr.ValueKind == JsonValueKind.Array)
                                        {
                                            foreach (var p in pArr.EnumerateArray())
                                            {
                                                // Missing price fields become 0. A non-numeric value
                                                // makes GetDecimal throw, which ends washbay parsing
                                                // with a logged warning.
                                                prods.Add(new
                                                {
                                                    washTypeId = p.TryGetProperty("washTypeId", out var wid) ? (wid.ValueKind == JsonValueKind.Number ? wid.GetInt32() : 0) : 0,
                                                    productName = p.TryGetProperty("productName", out var pn) ? (pn.GetString() ?? "") : "",
                                                    costPrice = p.TryGetProperty("costPrice", out var cp) ? cp.GetDecimal() : 0m,
                                                    stdPrice = p.TryGetProperty("stdPrice", out var sp) ? sp.GetDecimal() : 0m,
                                                    debSubPrice = p.TryGetProperty("debSubPrice", out var ds) ? ds.GetDecimal() : 0m,
                                                    specialPrice = p.TryGetProperty("specialPrice", out var ssp) ? ssp.GetDecimal() : 0m
                                                });
                                            }
                                        }

                                        // depotCode is parsed the same way as for fuel depots: a
                                        // number, or numeric text, otherwise 0.
                                        washbays.Add(new
                                        {
                                            depotCode = w.TryGetProperty("depotCode", out var dc) ? (dc.ValueKind == JsonValueKind.Number ? dc.GetInt32() : (int.TryParse(dc.GetString(), out var pd) ? pd : 0)) : 0,
                                            depotName = w.TryGetProperty("depotName", out var dn) ? (dn.GetString() ?? "") : "",
                                            depotTel = w.TryGetProperty("depotTel", out var tel) ? (tel.GetString() ?? "") : "",
                                            depotEmail = w.TryGetProperty("depotEmail", out var em) ? (em.GetString() ?? "") : "",
                                            contactPerson = w.TryGetProperty("contactPerson", out var cpn) ? (cpn.GetString() ?? "") : "",
                                            products = prods
                                        });
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex) { _logger.LogWarning("HTTPS token washbay preview warning: {Message}", ex.Message); }
                }
                else
                {
                    // No API address: list local st_depots for the partner's supplier code
                    var row = await conn.QueryAsync<dynamic>(@"
                        SELECT 
                            autono AS depotCode,
                            depotname AS depotName,
                            '' AS depotTel,
                            '' AS depotEmail
                        FROM st_depots
                        WHERE TRIM(suppliercode) = TRIM(@SupplierCode)
                        ORDER BY depotname ASC;", new { SupplierCode = supplierCode });
                    // Local depots use the st_depots autono as their depotCode, with blank phone
                    // and email fields and no products property.
                    depots = row.ToList();

                    // No API address: list local washbay_depots for the partner's supplier codes
                    var rowW = await conn.QueryAsync<dynamic>(@"
                        SELECT 
                            d.DEPOTCODE AS depotCode, 
                            d.DEPOTNAME AS depotName, 
                            COALESCE(d.DEPOTTEL, '') AS depotTel, 
                            COALESCE(d.DEPOTEMAIL, '') AS depotEmail,
                            COALESCE(d.DEPOTCONTACTPERSONE, '') AS contactPerson
                        FROM washbay_depots d
                        INNER JOIN washbay_pricelist wpl ON wpl.DEPOTCODE = d.DEPOTCODE
                        WHERE (TRIM(d.st_supplier) = TRIM(@WashbaySupplierCode) OR TRIM(d.st_supplier) = TRIM(@SupplierCode))
                          AND (COALESCE(wpl.COSTPRICE, 0) > 0 OR COALESCE(wpl.STDPRICE, 0) > 0 OR COALESCE(wpl.DEBSUBPRICE, 0) > 0)
                        GROUP BY d.DEPOTCODE, d.DEPOTNAME, d.DEPOTTEL, d.DEPOTEMAIL, d.DEPOTCONTACTPERSONE
                        ORDER BY d.DEPOTNAME ASC;", new { SupplierCode = supplierCode, WashbaySupplierCode = washbaySupplierCode });
                    // GROUP BY makes each washbay depot appear once, even when it has several
                    // priced wash types. These entries carry contact details but no product list.
                    washbays = rowW.ToList();
                }
            }

            // The response shape is the same in every path. Note that the link flag is returned
            // under the lowercase key islinked.
            return Ok(new
            {
                success = true,
                partnerName = Convert.ToString(partner.partner_name ?? ""),
                connectionMode = connectionMode,
                targetDb = targetDb,
                subCode = remoteSubCode,
                subName = remoteSubName,
                subPriceType = subPriceType,
                subCustomPrice = subCustomPrice,
                islinked = isSubLinked,
                contracts = contracts,
                depots = depots,
                washbays = washbays,
                products = fuelProducts
            });
        }
        catch (Exception ex)
        {
            // The full exception is logged, but the client receives only its message, with status
            // 500.
            _logger.LogError(ex, "Failed to preview partner entities");
            return StatusCode(500, new { success = false, message = ex.Message });
        }
    }
}
