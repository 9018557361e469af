/*
 * Builds the list of diesel depots, each with a per-litre fee, for the depot whose credentials are
 * resolved first. When the connection mode is DIRECT_DB and a target database is named, it reads
 * the sub code's pricing setup and each depot's current price straight from that database. It
 * returns those rows if there are any. Otherwise, including after a database error, it calls the
 * external depots endpoint with the API key and maps the JSON array it returns. Errors are only
 * written to the console, so callers get a list rather than an exception.
 */
using System;
using Dapper;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Text.Json;
using System.Net.Http;
using System.Net.Http.Headers;
using Talnomex.Dashboard.Backend.Controllers;
using Talnomex.Dashboard.Backend.Database;

namespace Talnomex.Dashboard.Backend.Services
{
    public partial class TalnoMexFmsService : ITalnoMexFmsService
    {
        /// <summary>
        /// The returned list is never null; it is empty when both sources fail or return nothing.
        /// </summary>
        public async Task<List<JalroDexRemoteDepotDto>> GetRemoteDepotsAsync(dynamic depot)
        {
            // Both paths add to this one list, and the database path returns it early only when it
            // holds rows.
            var result = new List<JalroDexRemoteDepotDto>();
            try
            {
                JalroDexCredentialInfo creds = await ResolveApiCredentialsAsync(depot);
                string baseUrl = creds.BaseUrl.TrimEnd('/');
                string apiKey = creds.ApiKey;

                // 1. If connection mode is configured to use Direct DB Connections
                if (creds.ConnectionMode.Equals("DIRECT_DB", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(creds.TargetDatabase))
                {
                    // This inner try lets any database failure fall through to the API mode below
                    // instead of ending the method.
                    try
                    {
                        using (var conn = _dbConnectionFactory.CreateConnectionForDatabase(creds.TargetDatabase))
                        {
                            // The mapped sub code picks the pricing; an empty code skips the
                            // pricing lookup entirely.
                            string subCode = creds.MappedSubCode ?? "";
                            // These defaults hold when there is no sub code, no matching row or a
                            // failed lookup, and price type 1 takes the standard-price-first
                            // branch below.
                            int priceType = 1;
                            decimal customPrice = 0;

                            if (!string.IsNullOrWhiteSpace(subCode))
                            {
                                try
                                {
                                    // Matches the trimmed number or name columns against the code;
                                    // LIMIT 1 keeps a single row if several match, and errors are
                                    // swallowed so the defaults stay.
                                    var costConfig = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
                                    SELECT DIESELPRICETYPE, dieselcustomprice 
                                    FROM subgeneralinfo 
                                    WHERE TRIM(CRNUMBER) = @SubCode OR TRIM(CRNAME) = @SubCode
                                    LIMIT 1", new { SubCode = subCode });

                                    if (costConfig != null)
                                    {
                                        // A null column leaves its default in place rather than
                                        // becoming zero.
                                        if (costConfig.DIESELPRICETYPE != null) priceType = Convert.ToInt32(costConfig.DIESELPRICETYPE);
                                        if (costConfig.dieselcustomprice != null) customPrice = Convert.ToDecimal(costConfig.dieselcustomprice);
                                    }
                                }
                                catch { }
                            }

                            // For each depot, the joined price is the row with the highest AUTONO
                            // among rows that are confirmed (or unmarked) and whose date range
                            // covers today. The LEFT JOIN keeps depots with no such row, and
                            // COALESCE gives them zero prices. Suspended depots are left out, and
                            // the rest are sorted by name.
                            var dbResults = await conn.QueryAsync<dynamic>(@"
                            SELECT d.DEPOTCODE AS depotCode, d.DEPOTNAME AS depotName, 
                                   COALESCE(d.DEPOTTEL, '') AS depotTel, COALESCE(d.DEPOTEMAIL, '') AS depotEmail,
                                   COALESCE(p.STDPRICE, 0) AS stdPrice, 
                                   COALESCE(p.COSTPRICE, 0) AS costPrice,
                                   COALESCE(p.DEDSUBPRICE, 0) AS dedSubPrice,
                                   COALESCE(p.SPECIALPRICE, 0) AS specialPrice
                            FROM diesel_depots d
                            LEFT JOIN (
                                SELECT DEPOTCODE, STDPRICE, COSTPRICE, DEDSUBPRICE, SPECIALPRICE
                                FROM depot_price_list
                                WHERE AUTONO IN (
                                    SELECT MAX(AUTONO) FROM depot_price_list 
                                    WHERE (PRICECONFIRMED = 'Y' OR PRICECONFIRMED IS NULL)
                                      AND (FROMDATE IS NULL OR DATE(FROMDATE) <= CURRENT_DATE())
                                      AND (TODATE IS NULL OR DATE(TODATE) >= CURRENT_DATE() OR TODATE = '9999-12-31')
                                    GROUP BY DEPOTCODE
                                )
                            ) p ON d.DEPOTCODE = p.DEPOTCODE
                            WHERE (d.suspended IS NULL OR d.suspended != 'Y')
                            ORDER BY d.DEPOTNAME ASC");

                            foreach (var row in dbResults)
                            {
                                // A null price becomes zero, so the "> 0" tests below act as
                                // fallbacks.
                                decimal costPrice = Convert.ToDecimal(row.costPrice ?? decimal.Zero);
                                decimal stdPrice = Convert.ToDecimal(row.stdPrice ?? decimal.Zero);
                                decimal dedSubPrice = Convert.ToDecimal(row.dedSubPrice ?? decimal.Zero);
                                decimal specialPrice = Convert.ToDecimal(row.specialPrice ?? decimal.Zero);

                                // The price type chooses the fee. For example, type 4 with cost 0,
                                // standard 1.50 and custom 0.10 gives 1.50 + 0.10 = 1.60. Type 2
                                // or 3 whose own price is zero drops to the last branch.
                                decimal finalDepotFee = 0;
                                if (priceType == 0)
                                {
                                    // Type 0 prefers the cost price and falls back to the standard
                                    // price when cost is zero.
                                    finalDepotFee = costPrice > decimal.Zero ? costPrice : stdPrice;
                                }
                                else if (priceType == 4)
                                {
                                    finalDepotFee = (costPrice > decimal.Zero ? costPrice : stdPrice) + customPrice;
                                }
                                else if (priceType == 2 && dedSubPrice > decimal.Zero)
                                {
                                    finalDepotFee = dedSubPrice;
                                }
                                else if (priceType == 3 && specialPrice > decimal.Zero)
                                {
                                    finalDepotFee = specialPrice;
                                }
                                else
                                {
                                    // Type 1, any unlisted type and the zero-price cases of types
                                    // 2 and 3 prefer the standard price and then the cost price.
                                    // Both being zero gives a fee of 0.
                                    finalDepotFee = stdPrice > decimal.Zero ? stdPrice : costPrice;
                                }

                                // Keeps four decimal places, so 1.23456 becomes 1.2346.
                                finalDepotFee = Math.Round(finalDepotFee, 4);

                                // The one chosen fee fills all three price fields, and CostPrice
                                // is set to zero.
                                result.Add(new JalroDexRemoteDepotDto
                                {
                                    DepotCode = Convert.ToInt32(row.depotCode),
                                    DepotName = Convert.ToString(row.depotName ?? ""),
                                    DepotTel = Convert.ToString(row.depotTel ?? ""),
                                    DepotEmail = Convert.ToString(row.depotEmail ?? ""),
                                    Price = finalDepotFee,
                                    PricePerLitre = finalDepotFee,
                                    StdPrice = finalDepotFee,
                                    CostPrice = decimal.Zero, // Hide gross price
                                    HasDiesel = true
                                });
                            }

                            // With no rows, execution continues into the API mode using the same
                            // credentials.
                            if (result.Count > 0) return result;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Only the message is logged, and control moves on to the API attempt.
                        Console.WriteLine($"[GetRemoteDepots Direct DB Error]: {ex.Message}");
                    }
                }

                // 2. Default / External API Proxy Mode
                if (string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(apiKey)) return result;

                // The base URL was already stripped of its trailing slash, so this joins with a
                // single slash.
                var externalUrl = $"{baseUrl}/api/external/depots";
                using var request = new HttpRequestMessage(HttpMethod.Get, externalUrl);
                // The same key is sent twice, as a custom header and as a Bearer token.
                request.Headers.Add("X-API-Key", apiKey);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);

                // A non-success status skips the parsing and returns the list as it stands.
                var response = await _httpClient.SendAsync(request);
                if (response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    using var doc = JsonDocument.Parse(content);
                    // A root that is not an array is ignored.
                    if (doc.RootElement.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var item in doc.RootElement.EnumerateArray())
                        {
                            decimal price = 0;
                            // Price precedence is price, then pricePerLitre, then stdPrice, with 0
                            // when none is present. A non-numeric value throws, and the outer
                            // catch ends the loop.
                            if (item.TryGetProperty("price", out var pProp)) price = pProp.GetDecimal();
                            else if (item.TryGetProperty("pricePerLitre", out var pplProp)) price = pplProp.GetDecimal();
                            else if (item.TryGetProperty("stdPrice", out var stdProp)) price = stdProp.GetDecimal();

                            // Missing fields default to 0 or an empty string, and a JSON null
                            // name, phone or email becomes an empty string.
                            result.Add(new JalroDexRemoteDepotDto
                            {
                                DepotCode = item.TryGetProperty("depotCode", out var dCode) ? dCode.GetInt32() : 0,
                                DepotName = item.TryGetProperty("depotName", out var dName) ? (dName.GetString() ?? "") : "",
                                DepotTel = item.TryGetProperty("depotTel", out var dTel) ? (dTel.GetString() ?? "") : "",
                                DepotEmail = item.TryGetProperty("depotEmail", out var dEmail) ? (dEmail.GetString() ?? "") : "",
                                Price = price,
                                PricePerLitre = price,
                                StdPrice = price,
                                CostPrice = decimal.Zero, // Hide gross price
                                HasDiesel = true
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure outside the inner database try ends here, for example during
                // credential lookup, the HTTP call or JSON parsing.
                Console.WriteLine($"[GetRemoteDepots Error]: {ex.Message}");
            }
            // Reached after the API path or after an error.
            return result;
        }
    }
}
