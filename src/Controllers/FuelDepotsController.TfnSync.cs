/*
 * Creates two lookup tables if they are missing, finds supplier API credentials in the database,
 * fetches depots through the injected service, and upserts depots and products. Credentials come
 * from a supplier row first. Global server rows and child accounts fill any blanks, and each later
 * source only replaces a value when its own field is non-blank. The method returns an anonymous
 * result object, either a failure message or the full refreshed depot and product tables.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using Microsoft.Data.SqlClient;
using System.Data;
using System.Threading.Tasks;
using Talnomex.Dashboard.Backend.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Talnomex.Dashboard.Backend.Controllers
{
    public partial class FuelDepotsController : ControllerBase
    {
        /// <summary>
        /// The SQL uses MySQL syntax (IF NOT EXISTS, LIMIT, ON DUPLICATE KEY UPDATE), so the
        /// connection must reach a MySQL-compatible server. Missing credentials and an empty depot
        /// response do not throw; they return success = false with zero counts.
        /// </summary>
        private async Task<object> PerformTfnSyncAsync(IDbConnection connection, string supplierCode)
        {
            // 1. Create tables if not exists
            await connection.ExecuteAsync(@"
                CREATE TABLE IF NOT EXISTS tfn_depots (
                    number INT PRIMARY KEY,
                    name VARCHAR(255) NOT NULL,
                    region VARCHAR(100) NULL,
                    latitude DOUBLE NULL,
                    longitude DOUBLE NULL,
                    lastupdated DATETIME NULL
                );

                CREATE TABLE IF NOT EXISTS tfn_products (
                    code VARCHAR(50) NOT NULL,
                    name VARCHAR(255) NOT NULL,
                    PRIMARY KEY (code)
                );
            ");

            // 2. Resolve TFN API Credentials
            string apiUrl = "https://api.tfn.co.za";
            string apiUser = "";
            string apiPassword = "";
            string apiAccount = "";

            // A blank supplier code skips the supplier lookup entirely. Both the parameter and the
            // stored crnumber are trimmed, so " 123 " matches "123".
            if (!string.IsNullOrWhiteSpace(supplierCode))
            {
                var supplierQuery = @"
                    SELECT url, username, password, accountno 
                    FROM supplierapiaccessinfo 
                    WHERE apitype = 1 AND TRIM(crnumber) = @Code
                    LIMIT 1";
                var supplierApi = await connection.QueryFirstOrDefaultAsync(supplierQuery, new { Code = supplierCode.Trim() });
                if (supplierApi != null)
                {
                    // Blank columns leave the current value in place, so a supplier row with an
                    // empty url keeps the default URL.
                    if (!string.IsNullOrWhiteSpace(supplierApi.url?.ToString())) apiUrl = supplierApi.url.ToString().Trim();
                    if (!string.IsNullOrWhiteSpace(supplierApi.username?.ToString())) apiUser = supplierApi.username.ToString().Trim();
                    if (!string.IsNullOrWhiteSpace(supplierApi.password?.ToString())) apiPassword = supplierApi.password.ToString().Trim();
                    if (!string.IsNullOrWhiteSpace(supplierApi.accountno?.ToString())) apiAccount = supplierApi.accountno.ToString().Trim();
                }
            }

            // This fallback runs whenever the user or password is still blank. A non-blank
            // apiservers field replaces any value already taken from the supplier row, including
            // the URL and account.
            if (string.IsNullOrWhiteSpace(apiUser) || string.IsNullOrWhiteSpace(apiPassword))
            {
                // Fallback: look up global apiservers (apino = 1)
                var servers = "SELECT * FROM apiservers WHERE apino = 1";
                var apiServer = await connection.QueryFirstOrDefaultAsync(servers);
                if (apiServer != null)
                {
                    if (!string.IsNullOrWhiteSpace(apiServer.apiurl?.ToString())) apiUrl = apiServer.apiurl.ToString().Trim();
                    if (!string.IsNullOrWhiteSpace(apiServer.apiuser?.ToString())) apiUser = apiServer.apiuser.ToString().Trim();
                    if (!string.IsNullOrWhiteSpace(apiServer.apipassword?.ToString())) apiPassword = apiServer.apipassword.ToString().Trim();
                    if (!string.IsNullOrWhiteSpace(apiServer.apiaccount?.ToString())) apiAccount = apiServer.apiaccount.ToString().Trim();
                }
            }

            // An account is only taken from the child table when neither earlier source supplied
            // one.
            if (string.IsNullOrWhiteSpace(apiAccount) )
            {
                var childAccountQuery = "SELECT apiaccountno FROM apiserverschild WHERE apiserverno = 1 AND apiaccountno IS NOT NULL AND apiaccountno != '' LIMIT 1";
                var childAccount = await connection.QueryFirstOrDefaultAsync(childAccountQuery);
                if (childAccount != null && !string.IsNullOrWhiteSpace(childAccount.apiaccountno?.ToString()))
                {
                    apiAccount = childAccount.apiaccountno.ToString().Trim();
                }
            }

            // This constant is the last resort, so from here apiAccount is never blank.
            if (string.IsNullOrWhiteSpace(apiAccount))
            {
                apiAccount = "<TFN_ACCOUNT_NUMBER>";
            }

            // Only the user and password are checked here, because the URL and account always hold
            // a value by now. The tables created above stay in place even when the method returns
            // early.
            if (string.IsNullOrWhiteSpace(apiUser) || string.IsNullOrWhiteSpace(apiPassword))
            {
                return new
                {
                    success = false,
                    depotsUpdated = 0,
                    productsUpdated = 0,
                    message = "TFN credentials (username and password) not found in apiservers or supplierapiaccessinfo."
                };
            }

            // 3. Fetch from TFN API
            var depots = await _tfnService.GetDepotsAsync(apiUrl, apiUser, apiPassword, apiAccount);
            // Nothing has been written to either table yet on this path, because product seeding
            // happens below.
            if (depots == null || depots.Count == 0)
            {
                return new
                {
                    success = false,
                    depotsUpdated = 0,
                    productsUpdated = 0,
                    message = "No depots returned from TFN API."
                };
            }

            // 4. Upsert depots and products
            string upsertDepotSql = @"
                INSERT INTO tfn_depots (number, name, region)
                VALUES (@number, @name, @region)
                ON DUPLICATE KEY UPDATE 
                    name = VALUES(name),
                    region = VALUES(region);";

            // Both upserts key on the primary key. The depot upsert sets only name and region, so
            // latitude, longitude and lastupdated keep their stored values.
            string upsertProductSql = @"
                INSERT INTO tfn_products (code, name)
                VALUES (@code, @name)
                ON DUPLICATE KEY UPDATE name = VALUES(name);";

            // Always seed common default TFN products
            var defaultProducts = GetDefaultTfnProducts();
            // Defaults are written before any discovered products, so a product code returned by
            // the API later overwrites the default name.
            foreach (dynamic dp in defaultProducts)
            {
                await connection.ExecuteAsync(upsertProductSql, new { code = dp.ProductCode, name = dp.ProductName });
            }

            int depotsUpdated = 0;
            // Codes are compared case-insensitively, and the first depot that lists a code decides
            // its name. Later titles for the same code are ignored.
            var discoveredProducts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (var dep in depots)
            {
                // A depot is skipped only when its number is not positive and its title is blank.
                // A depot with number 0 and a title is still upserted under key 0.
                if (dep.Number > 0 || !string.IsNullOrWhiteSpace(dep.Title))
                {
                    // TFN title is often in the format "Region - Depot Name"
                    string region = "";
                    // For the title "North - Depot A", the region is "North". For "A-B-C", only
                    // "A" is kept. A title without a dash yields an empty region, which overwrites
                    // any region already stored.
                    if (!string.IsNullOrWhiteSpace(dep.Title) && dep.Title.Contains('-'))
                    {
                        var parts = dep.Title.Split('-', StringSplitOptions.None);
                        if (parts.Length > 1)
                        {
                            region = parts[0].Trim();
                        }
                    }

                    // A null title becomes "Depot #12" for number 12. A whitespace-only title is
                    // not null, so after Trim it is stored as an empty name.
                    await connection.ExecuteAsync(upsertDepotSql, new 
                    { 
                        number = dep.Number, 
                        name = (dep.Title ?? $"Depot #{dep.Number}").Trim(), 
                        region = region
                    });
                    // This counts upsert calls, not changed rows, so a depot number returned twice
                    // is counted twice.
                    depotsUpdated++;

                    if (dep.Products != null)
                    {
                        foreach (var prod in dep.Products)
                        {
                            if (!string.IsNullOrWhiteSpace(prod.ProductCode))
                            {
                                if (!discoveredProducts.ContainsKey(prod.ProductCode))
                                {
                                    // When the title is blank, the code itself is used as the
                                    // name, because the name column is NOT NULL.
                                    discoveredProducts[prod.ProductCode] = !string.IsNullOrWhiteSpace(prod.ProductTitle) 
                                        ? prod.ProductTitle 
                                        : prod.ProductCode;
                                }
                            }
                        }
                    }
                }
            }

            foreach (var kv in discoveredProducts)
            {
                await connection.ExecuteAsync(upsertProductSql, new 
                { 
                    code = kv.Key, 
                    name = kv.Value 
                });
            }

            // 5. Fetch the updated tables from the database and return them to the client
            var updatedDepots = await connection.QueryAsync<dynamic>(@"
                SELECT number AS DepotCode, name AS DepotName, COALESCE(region, '') AS Region
                FROM tfn_depots
                ORDER BY name ASC");
            // The result is the whole table, not only the rows touched in this run. Rows are
            // ordered by name, and a null region becomes "".
            var updatedDepotsList = updatedDepots.Select(i => new 
            { 
                DepotCode = Convert.ToInt32(i.DepotCode), 
                DepotName = i.DepotName?.ToString() ?? "", 
                Region = (i.Region ?? "").ToString() 
            }).ToList();

            var updatedProductsList = new List<object>();
            var prods = await connection.QueryAsync<dynamic>(@"
                SELECT DISTINCT code AS ProductCode, name AS ProductName
                FROM tfn_products
                ORDER BY name ASC");
            updatedProductsList.AddRange(prods.Select(i => new 
            { 
                ProductCode = i.ProductCode?.ToString() ?? "", 
                ProductName = i.ProductName?.ToString() ?? "" 
            }));

            // productsUpdated is the total number of rows in tfn_products, defaults included, not
            // the number changed in this run.
            return new
            {
                success = true,
                depotsUpdated = depotsUpdated,
                productsUpdated = updatedProductsList.Count,
                depots = updatedDepotsList,
                products = updatedProductsList,
                message = $"Successfully updated {depotsUpdated} TFN depots and {updatedProductsList.Count} products from TFN API."
            };
        }
    }
}
